using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Core.Security;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;
using Launcher.Tests.Support;

namespace Launcher.Tests.Infrastructure;

[Collection(PlatformCollection.Name)]
public sealed class LaunchFlowTests(PlatformStandIn platform) : IDisposable
{
    private const string Vanilla = "3f2504e0-4f89-41d3-9a0c-0305e82c3301";
    private const string DeerIsle = "8c6d2f1a-1b2c-4d3e-8f90-a1b2c3d4e5f6";
    private readonly TestHome _home = new();
    /// <summary>
    /// Not readonly so a test can blank the player name; the adapter reads it through a lambda, so
    /// the change reaches orchestrators built afterwards.
    /// </summary>
    private DayZUserLaunchOptions _options = new("Survivor", "", true, true, false, false, false);

    public void Dispose() => _home.Dispose();

    private string LogPath => Path.Combine(_home.Root, "launcher.log");

    /// <summary>
    /// Every call builds a fresh orchestrator; answer can fail or replace single requests, policy
    /// stays null unless given, and forceDownloads is read through a lambda.
    /// </summary>
    private GameLaunchOrchestrator Orchestrator(
        Func<HttpRequestMessage, HttpResponseMessage?>? answer = null,
        LauncherAccessPolicy? policy = null,
        bool forceDownloads = false)
    {
        // The third URL is the static server list that StaticServerListJoinResolver falls back to;
        // the "neither" case fails that path too.
        var api = new PlatformApiClient(new HttpClient(new CountingHandler(answer)), platform.BaseUrl, platform.BaseUrl + "/serverlist/serverlist.json");
        var logger = new FileDiagnosticLogger(LogPath);
        return new GameLaunchOrchestrator(
            api,
            new LaunchManifestVerifier(LauncherTrustedKeys.ManifestPublicKeys, allowInsecureMissingSignatures: false),
            [new DayZLaunchAdapter(() => _options), new Arma3LaunchAdapter()],
            new SafeProcessLauncher(logger),
            logger,
            [new DayZWorkshopContentService(allowAnonymousFallback: false), new Arma3WorkshopContentService()],
            [new DayZInstallDetector(), new Arma3InstallDetector()],
            () => forceDownloads,
            policy,
            new StaticServerListJoinResolver(api, null));
    }

    /// <summary>
    /// Returns a 500 for a matching path and null otherwise, so CountingHandler forwards the
    /// request; two checks chain with ??.
    /// </summary>
    private static HttpResponseMessage? Fail(HttpRequestMessage request, string pathEnd) =>
        request.RequestUri!.AbsolutePath.EndsWith(pathEnd) ? new HttpResponseMessage(HttpStatusCode.InternalServerError) : null;

    /// <summary>
    /// Progress goes through Inline, which calls steps.Add on the reporting thread, so every step
    /// is in the list when the await returns; Progress&lt;T&gt; would post to a captured context
    /// instead.
    /// </summary>
    private static async Task<(ServerLaunchResult Result, List<WorkshopDownloadProgress> Steps)> Launch(
        GameLaunchOrchestrator orchestrator, string serverId, bool real = true)
    {
        var steps = new List<WorkshopDownloadProgress>();
        var result = await orchestrator.LaunchServerAsync(serverId, real, new Inline<WorkshopDownloadProgress>(steps.Add));
        // Waiting for the started game to exit makes sure game.log is fully written before a test
        // reads it.
        if (result.Process is not null)
            await result.Process.Exited;
        return (result, steps);
    }

    [Fact]
    public async Task JoinDataComesFromTheLiveManifestOrTheStaticList()
    {
        _home.Game("DayZ", "DayZ_BE.exe");
        // With real: false, join data is resolved and summarised but no game is started.
        var (live, liveSteps) = await Launch(Orchestrator(), Vanilla, real: false);
        Assert.Equal("127.0.0.1:2302", live.ConnectSummary);
        Assert.DoesNotContain(liveSteps, step => step.Phase == "warning");

        // An expired manifest that is otherwise valid is joined with a warning.
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(Repo.Root, "stubs", "PlatformApi", "manifest-signing-key.pem")));
        var expired = Orchestrator(request => request.RequestUri!.AbsolutePath.EndsWith("launch-manifest") ? ExpiredManifest(key) : null);
        var (_, expiredSteps) = await Launch(expired, Vanilla, real: false);
        Assert.Contains(expiredSteps, step => step.Phase == "warning" && step.Message.Contains("(Manifest expired)"));

        var fallback = Orchestrator(request => Fail(request, "launch-manifest"));
        var (fromList, fallbackSteps) = await Launch(fallback, Vanilla, real: false);
        Assert.Equal("127.0.0.1:2302", fromList.ConnectSummary);
        Assert.Contains(fallbackSteps, step => step.Phase == "warning" && step.Message.Contains("last-known-good server list"));

        // With both sources failing the launch throws, and the inner AggregateException holds two
        // errors, one per source.
        var neither = Orchestrator(request => Fail(request, "launch-manifest") ?? Fail(request, "serverlist.json"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Launch(neither, Vanilla, real: false));
        Assert.Equal(2, Assert.IsType<AggregateException>(error.InnerException).InnerExceptions.Count);
    }

    private HttpResponseMessage ExpiredManifest(ECDsa key)
    {
        // Issued two hours ago and expired one hour ago.
        var manifest = new LaunchManifest(1, "old", Vanilla, "dayz", DateTimeOffset.UtcNow.AddHours(-2), DateTimeOffset.UtcNow.AddHours(-1),
            new StructuredLaunchFields("127.0.0.1", 2302, false, [], null, []));
        // The signature covers the canonical payload of the model, and the DTO carries the same
        // field values, so the verifier can rebuild the same bytes.
        var signature = Convert.ToBase64String(key.SignData(LaunchManifestVerifier.CanonicalPayload(manifest), HashAlgorithmName.SHA256));
        var dto = new LaunchManifestDto(1, "old", Vanilla, "dayz", manifest.IssuedAt, manifest.ExpiresAt,
            new LaunchFieldsDto("127.0.0.1", 2302, false, [], null, []), new LaunchManifestSignatureDto("platform-standin-2026", signature));
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(dto, PlatformApiJsonContext.Default.LaunchManifestDto)),
        };
    }

    [Fact]
    public async Task LaunchPreparesModsAndStartsTheDetectedGame()
    {
        // Game places a fake install with the given executable and returns its folder, used later
        // to check the working directory.
        var install = _home.Game("DayZ", "DayZ_BE.exe");
        // Both mods are already in place, so the launch reports them installed without
        // downloading.
        _home.SteamItem(221100, "1559212036", "Community Framework");
        _home.SteamItem(221100, "1602372402", "Deer Isle");
        var (result, steps) = await Launch(Orchestrator(), DeerIsle);

        Assert.NotNull(result.Process);
        Assert.Contains(steps, step => step.Phase == "installed" && step.WorkshopId == "1602372402");
        var content = _home.ContentRoot(221100);
        var started = File.ReadAllText(Path.Combine(_home.Root, "game.log")).Trim();
        // The expected command line lists the mod folders joined by ';' in the order the manifest
        // gives them.
        Assert.Equal(
            $"DayZ_BE.exe -exe DayZ_x64.exe -connect=127.0.0.2 -port=2402 -name=Survivor -skipIntro -noSplash -mod={content}/1559212036;{content}/1602372402",
            started);
        Assert.Contains($"cwd={install}", File.ReadAllText(LogPath));

        // Arma 3: the one-launch password reaches the game but not the log.
        _home.Game("Arma 3", "arma3launcher.exe");
        // The password is set for one launch and cleared straight after, so it does not leak into
        // later launches.
        Arma3LocalLaunchSecrets.SetServerPassword("a3-tanoa-private", "hunter2");
        await Launch(Orchestrator(), "a3-tanoa-private");
        Arma3LocalLaunchSecrets.Clear("a3-tanoa-private");
        Assert.Contains("arma3launcher.exe -noLauncher -useBE -connect=127.0.0.6 -port=2302 -password=hunter2", File.ReadAllText(Path.Combine(_home.Root, "game.log")));
        Assert.Contains("-password=<redacted>", File.ReadAllText(LogPath));
        Assert.DoesNotContain("hunter2", File.ReadAllText(LogPath));

        // A password argument in double quotes, which the launcher unwraps, is masked as well.
        await new SafeProcessLauncher(new FileDiagnosticLogger(LogPath)).LaunchAsync(
            new StructuredLaunchConfiguration(null, null, ["\"-password=hunter3\""], "127.0.0.6:2302"), allowRealLaunch: false);
        Assert.DoesNotContain("hunter3", File.ReadAllText(LogPath));
    }

    [Fact]
    public async Task LaunchRefusals()
    {
        _home.SteamItem(221100, "1559212036", "Community Framework");
        // forceDownloads would fetch mods, but the browse-only refusal comes first, so the content
        // folder is never created.
        var blocked = Orchestrator(policy: LauncherAccessPolicy.BrowseOnly("dayz", "DayZ ownership was not verified."), forceDownloads: true);
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => Launch(blocked, DeerIsle));
        Assert.Equal("DayZ ownership was not verified.", refusal.Message);
        Assert.False(Directory.Exists(_home.ContentRoot(221100)));

        // With downloads off, missing mods block a real launch but not a preview.
        var checkOnly = Orchestrator(request => request.RequestUri!.AbsolutePath.EndsWith("config")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"features\":{\"workshopDownloads\":false}}") }
            : null);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Launch(checkOnly, DeerIsle));
        Assert.StartsWith("Missing 2 workshop mod(s): Community Framework (1559212036)", missing.Message);
        // A preview with missing mods still succeeds, just with no process.
        Assert.Null((await Launch(checkOnly, DeerIsle, real: false)).Result.Process);

        // A real launch needs an install, and DayZ a player name.
        var noInstall = await Assert.ThrowsAsync<InvalidOperationException>(() => Launch(Orchestrator(), Vanilla));
        Assert.Contains("Steam installation was not found", noInstall.Message);
        _home.Game("DayZ", "DayZ_BE.exe");
        // A name of only whitespace counts as no name.
        _options = _options with { PlayerName = " " };
        var noName = await Assert.ThrowsAsync<InvalidOperationException>(() => Launch(Orchestrator(), Vanilla));
        Assert.Equal("Set a player name in Settings before joining DayZ.", noName.Message);
    }
}

/// <summary>
/// An IProgress that calls the callback at once on the reporting thread, with no context switch.
/// </summary>
public sealed class Inline<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
