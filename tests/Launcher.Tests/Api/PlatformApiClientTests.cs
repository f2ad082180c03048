/*
 * Runs PlatformApiClient against the shared PlatformStandIn server, passing every request through
 * a CountingHandler so tests can count requests, read the logged request lines, or answer chosen
 * paths with a canned error. Tests cover one shared config request, catalogue caching and
 * revalidation, the fallbacks from the catalogue file to the paged list and then to the static
 * server list, the server endpoints, the install report, launch-manifest signature checks and
 * compact-server lookup.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Core.Security;
using Launcher.Tests.Support;

namespace Launcher.Tests.Api;

/// <summary>
/// The collection fixture supplies one platform server shared by every test in the collection, so
/// its data (eight servers, one of them offline) is the same across tests.
/// </summary>
[Collection(PlatformCollection.Name)]
public sealed class PlatformApiClientTests(PlatformStandIn platform)
{
    /// <summary>
    /// The third argument is the static server-list URL that the client uses only when the /v1/ API
    /// fails.
    /// </summary>
    private PlatformApiClient Client(CountingHandler handler) =>
        new(new HttpClient(handler), platform.BaseUrl, platform.BaseUrl + "/serverlist/serverlist.json");

    private static HttpResponseMessage Status(HttpStatusCode code, string body = "") =>
        new(code) { Content = new StringContent(body) };

    [Fact]
    public async Task ConfigIsOneSharedRequestReused()
    {
        var handler = new CountingHandler();
        var client = Client(handler);
        // Three concurrent calls plus a later one cost a single request, so both in-flight and
        // completed results are shared.
        var configs = await Task.WhenAll(client.GetConfigAsync(), client.GetConfigAsync(), client.GetConfigAsync());
        await client.GetConfigAsync();
        Assert.Equal(1, handler.Count);
        Assert.True(configs[0].Features.WorkshopDownloads);
        Assert.Equal("123456789012345678", configs[2].Discord!.ApplicationId);
    }

    [Fact]
    public async Task CatalogueSyncCachesThenRevalidates()
    {
        var handler = new CountingHandler();
        var client = Client(handler);
        var reports = new List<(int, int?)>();
        // Inline forwards progress reports straight into the list; the last one is (8, 8), the
        // item count and the total.
        var first = await client.SyncCompactCatalogueAsync(new Launcher.Tests.Infrastructure.Inline<(int, int?)>(reports.Add));
        Assert.Equal(8, first.Count);
        Assert.Equal((8, (int?)8), reports[^1]);

        // Within the freshness window the same snapshot instance comes back with no new request.
        Assert.Same(first, await client.SyncCompactCatalogueAsync());
        Assert.Equal(1, handler.Count);

        // Once the thirty seconds are over, a conditional request gets 304 and the same snapshot.
        typeof(PlatformApiClient).GetField("_catalogueSnapshotFetchedAt", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(client, DateTimeOffset.UtcNow.AddSeconds(-31));
        Assert.Same(first, await client.SyncCompactCatalogueAsync());
        Assert.Equal(2, handler.Count);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "")]
    [InlineData(HttpStatusCode.OK, "{\"servers\":null}")]
    public async Task CatalogueFallsBackToPagedList(HttpStatusCode code, string body)
    {
        // Only the catalogue.json request gets the canned answer; returning null leaves every
        // other request to the platform.
        var handler = new CountingHandler(request =>
            request.RequestUri!.AbsolutePath.EndsWith("catalogue.json") ? Status(code, body) : null);
        var catalogue = await Client(handler).SyncCompactCatalogueAsync();
        // The paged list is online-only: the offline server is not in it.
        Assert.Equal(7, catalogue.Count);
        // Both a server error and a null servers array send the client to the paged list, which is
        // why seven servers arrive instead of eight.
        Assert.Contains("GET /v1/servers?sort=id&limit=500&online=true", handler.Requests);
    }

    [Fact]
    public async Task CatalogueFallsBackToStaticListWhenTheApiIsDown()
    {
        // Every /v1/ path answers 503, so both the catalogue file and the paged list fail and the
        // static list is the last request made.
        var handler = new CountingHandler(request =>
            request.RequestUri!.AbsolutePath.StartsWith("/v1/") ? Status(HttpStatusCode.ServiceUnavailable) : null);
        var catalogue = await Client(handler).SyncCompactCatalogueAsync();
        Assert.Equal(8, catalogue.Count);
        Assert.Equal("GET /serverlist/serverlist.json", handler.Requests[^1]);
    }

    [Fact]
    public async Task ServerEndpoints()
    {
        var client = Client(new CountingHandler());
        var page = await client.ListServersAsync(limit: 2, sort: "name");
        // The cursor from the first page continues the name-sorted listing; the total estimate
        // counts the seven online servers.
        var next = await client.ListServersAsync(cursor: page.NextCursor, limit: 2, sort: "name");
        Assert.Equal(["Altis King of the Hill", "Chernarus Vanilla | EU #1"], page.Items.Select(s => s.Name));
        Assert.Equal(["Deer Isle Survival", "Livonia PvE Community"], next.Items.Select(s => s.Name));
        Assert.Equal(7, page.TotalEstimate);

        var deer = (await client.GetServerAsync("8c6d2f1a-1b2c-4d3e-8f90-a1b2c3d4e5f6"))!;
        Assert.Equal((2, true, "127.0.0.2"), (deer.ModCount, deer.Modded, deer.Endpoint!.Host));
        var mods = await client.GetServerModsAsync(deer.Id);
        Assert.Equal(["1559212036"], mods[1].Dependencies);

        // Requested ranges are clamped: 1 hour becomes 24 and 1000 hours becomes 720.
        Assert.Equal(24, (await client.GetServerHistoryAsync("livonia-pve", 1))!.RangeHours);
        var history = (await client.GetServerHistoryAsync("livonia-pve", 1000))!;
        Assert.Equal(720, history.RangeHours);
        Assert.Equal((50, 64), (history.CapacityChanges[0].From, history.CapacityChanges[0].To));

        var intelligence = (await client.GetServerIntelligenceAsync("b7e1c2d3-0a4b-4c5d-9e6f-7a8b9c0d1e2f"))!;
        Assert.Equal(24, intelligence.HourlyProfile.Count);
        // This server has no online samples in the last day but does have some across thirty days.
        Assert.Equal(0, intelligence.Last24Hours.OnlineSampleCount);
        Assert.True(intelligence.Last30Days.OnlineSampleCount > 0);

        var refreshed = (await client.RefreshServerAsync("b7e1c2d3-0a4b-4c5d-9e6f-7a8b9c0d1e2f"))!;
        Assert.False(refreshed.Online);
        Assert.Equal("offline", refreshed.Server.State);
        // An unknown server id throws HttpRequestException instead of returning null.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.RefreshServerAsync("no-such-server"));
    }

    [Fact]
    public async Task InstallReportIsFalseOnHttpError()
    {
        Assert.True(await Client(new CountingHandler()).ReportInstallAsync("combined", "1.0.0", "linux"));
        Assert.Contains(platform.Output.ToArray(), line => line.Contains("launcher_install") && line.Contains("linux"));
        // A 502 turns into false rather than an exception.
        var failing = new CountingHandler(_ => Status(HttpStatusCode.BadGateway));
        Assert.False(await Client(failing).ReportInstallAsync("combined", "1.0.0", "linux"));
    }

    [Fact]
    public async Task LaunchManifestIsVerified()
    {
        var manifest = (await Client(new CountingHandler()).GetLaunchManifestAsync("a3-tanoa-private"))!;
        // Unsigned manifests are rejected here; the last assertion builds a second verifier that
        // accepts them.
        var verifier = new LaunchManifestVerifier(LauncherTrustedKeys.ManifestPublicKeys, allowInsecureMissingSignatures: false);
        Assert.True(verifier.Verify(manifest).Ok);
        Assert.True(manifest.Fields.PasswordRequired);

        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var platformKey = ECDsa.Create();
        platformKey.ImportFromPem(File.ReadAllText(Path.Combine(Repo.Root, "stubs", "PlatformApi", "manifest-signing-key.pem")));
        // Re-signs the canonical payload with ECDSA over SHA-256, so a test can change a field and
        // still carry a valid signature from the chosen key.
        LaunchManifest Sign(LaunchManifest value, ECDsa key) => value with
        {
            Signature = new LaunchManifestSignature("platform-standin-2026",
                Convert.ToBase64String(key.SignData(LaunchManifestVerifier.CanonicalPayload(value), HashAlgorithmName.SHA256))),
        };

        string? Reason(LaunchManifest value) => verifier.Verify(value).Reason;
        // Changing the port after signing breaks the signature.
        Assert.Equal("Manifest signature is invalid", Reason(manifest with { Fields = manifest.Fields with { Port = 2400 } }));
        // A correct-looking signature from an untrusted P-256 key is still invalid.
        Assert.Equal("Manifest signature is invalid", Reason(Sign(manifest, otherKey)));
        Assert.Equal("Manifest signed by an unknown key", Reason(manifest with { Signature = manifest.Signature! with { KeyId = "other" } }));
        Assert.Equal("Manifest is not signed", Reason(manifest with { Signature = null }));
        // Expiry and version are re-signed with the platform key, so these reasons come from
        // checks that run after the signature passes.
        Assert.Equal("Manifest expired", Reason(Sign(manifest with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) }, platformKey)));
        Assert.Equal("Unsupported manifest version 2", Reason(Sign(manifest with { Version = 2 }, platformKey)));
        Assert.True(new LaunchManifestVerifier(LauncherTrustedKeys.ManifestPublicKeys, true).Verify(manifest with { Signature = null }).Ok);
    }

    [Fact]
    public async Task CompactServerByIdOrQueryEndpoint()
    {
        var client = Client(new CountingHandler());
        var catalogue = await client.SyncCompactCatalogueAsync();
        // A lookup accepts either a server id or a steam:host:queryport key.
        Assert.Equal("Livonia PvE Community", client.GetCompactServer(catalogue, "livonia-pve", requireRules: false)!.Name);
        Assert.Equal("a3-altis-koth", client.GetCompactServer(catalogue, "steam:127.0.0.5:2303", requireRules: true)!.Id);
        // A known host with an unknown query port returns null.
        Assert.Null(client.GetCompactServer(catalogue, "steam:127.0.0.5:9999", requireRules: false));
    }
}
