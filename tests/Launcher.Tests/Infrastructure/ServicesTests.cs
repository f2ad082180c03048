using System.IO.Compression;
using System.Net;
using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Infrastructure;
using Launcher.Tests.Support;

namespace Launcher.Tests.Infrastructure;

[Collection(PlatformCollection.Name)]
public sealed class ServicesTests(PlatformStandIn platform) : IDisposable
{
    private readonly TestHome _home = new();

    public void Dispose() => _home.Dispose();

    private PlatformApiClient Api(CountingHandler handler) => new(new HttpClient(handler), platform.BaseUrl);

    /// <summary>
    /// Builds a 200 response whose body is a release record with the given version.
    /// </summary>
    private static HttpResponseMessage Release(string version) => new(HttpStatusCode.OK)
    {
        Content = new StringContent($$"""{"version":"{{version}}","downloadUrl":"http://127.0.0.1:1/x.zip","publishedAt":"2026-01-01T00:00:00Z"}"""),
    };

    [Fact]
    public async Task UpdateCheckAndApply()
    {
        var logger = new FileDiagnosticLogger(Path.Combine(_home.Root, "launcher.log"));
        var release = await new ReleaseUpdater(Api(new CountingHandler()), logger).CheckForUpdatesAsync();
        Assert.EndsWith("/downloads/launcher-99.0.0.zip", release.DownloadUrl);
        Assert.Equal(64, release.Sha256!.Length);
        var newer = await new ReleaseUpdater(Api(new CountingHandler(_ => Release("999.0"))), logger).CheckForUpdatesAsync();
        Assert.Equal((true, "999.0"), (newer.UpdateAvailable, newer.LatestVersion));

        // An equal version is not an update, but the latest version is still reported.
        var same = await new ReleaseUpdater(Api(new CountingHandler(_ => Release(LauncherVersion.Current))), logger).CheckForUpdatesAsync();
        Assert.Equal((false, LauncherVersion.Current), (same.UpdateAvailable, same.LatestVersion));
        // A 404 means no release: no exception, and the latest version stays null.
        var none = await new ReleaseUpdater(Api(new CountingHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound))), logger).CheckForUpdatesAsync();
        Assert.Null(none.LatestVersion);

        // On this platform apply refuses before doing anything with the release.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new ReleaseUpdater(Api(new CountingHandler()), logger).ApplyUpdateAsync(newer));
        Assert.Equal("Auto-apply is only supported on Windows.", refused.Message);

        var updates = Path.Combine(_home.Root, "updates");
        var stale = Directory.CreateDirectory(Path.Combine(updates, "1.9.0")).FullName;
        var fresh = Directory.CreateDirectory(Path.Combine(updates, "2.0.0")).FullName;
        // Aged two days against a 24-hour limit, so only this folder is removed.
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));
        LauncherUpdateApplier.CleanupStaleUpdates(TimeSpan.FromHours(24), logger, updates);
        Assert.Equal((false, true), (Directory.Exists(stale), Directory.Exists(fresh)));
    }

    [Fact]
    public async Task DiagnosticsReportingLoggingAndCleanup()
    {
        var data = LauncherProductProfile.ResolveDataDirectory();
        // With a 1024-byte limit, 30 lines of about 70 bytes each (about 2 KB) force at least one
        // rotation to ".1".
        var logger = new FileDiagnosticLogger(maxBytes: 1024);
        for (var i = 0; i < 30; i++)
            logger.Info("line " + i + new string('x', 60));
        Assert.True(File.Exists(logger.LogPath + ".1"));

        var bundle = await new DiagnosticBundleService().CreateAsync("1.2.3", "http://127.0.0.1:5080", ["/games/DayZ"]);
        using (var zip = ZipFile.OpenRead(bundle))
        {
            Assert.Equal(["details.json", "launcher.log", "launcher.log.1"], zip.Entries.Select(entry => entry.Name).Order());
            using var details = new StreamReader(zip.GetEntry("details.json")!.Open());
            Assert.Contains("\"gameInstallCandidates\":[\"/games/DayZ\"]", details.ReadToEnd());
        }

        var handler = new CountingHandler();
        // The second report sends nothing: only one POST reaches the handler, and a marker file in
        // the data directory records the report.
        await LauncherInstallAnalytics.ReportOnceAsync(Api(handler));
        await LauncherInstallAnalytics.ReportOnceAsync(Api(handler));
        Assert.Equal(["POST /v1/analytics/events"], handler.Requests);
        Assert.True(File.Exists(Path.Combine(data, "install-reported")));

        var temp = Directory.CreateDirectory(Path.Combine(_home.Root, "tmp")).FullName;
        var old = Directory.CreateDirectory(Path.Combine(temp, "launcher-old")).FullName;
        var recent = Directory.CreateDirectory(Path.Combine(temp, "launcher-new")).FullName;
        var other = Directory.CreateDirectory(Path.Combine(temp, "other-old")).FullName;
        // Both get an age of three days, but only names starting with "launcher-" are eligible, so
        // old goes, recent stays because it is new, and other stays despite its age.
        foreach (var directory in new[] { old, other })
            Directory.SetLastWriteTimeUtc(directory, DateTime.UtcNow.AddDays(-3));
        LauncherTempCleanup.CleanupStaleDirectories("launcher-", TimeSpan.FromDays(1), logger, temp);
        Assert.Equal((false, true, true), (Directory.Exists(old), Directory.Exists(recent), Directory.Exists(other)));

        // A path with a space and quotes checks Exec escaping: the whole path is quoted and inner
        // quotes become \".
        var exe = Path.Combine(_home.Root, "launcher \"app\"");
        File.WriteAllText(exe, "");
        Assert.True(ProtocolRegistrar.EnsureRegistered(exe));
        var entry = File.ReadAllText(Path.Combine(_home.Root, ".local", "share", "applications", "taldano-dayzplatform.desktop"));
        Assert.Contains("Exec=\"" + exe.Replace("\"", "\\\"") + "\" %u", entry);
        Assert.Contains("MimeType=x-scheme-handler/dayzplatform;", entry);
        Assert.False(ProtocolRegistrar.EnsureDiscordApplicationRegistered("12345", exe));
    }

    [Fact]
    public async Task DiscordPresenceAgainstTheClientStandIn()
    {
        using var discord = new DiscordStandIn(_home);
        var service = new DiscordPresenceService(new FileDiagnosticLogger());
        var joins = new List<string>();
        // Joins arrive on another thread, so the list is written and read under a lock.
        service.JoinRequested += id => { lock (joins) joins.Add(id); };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await service.InitializeAsync(new DiscordLauncherConfig(true, "123456789012345678", "launcher"), true, timeout.Token);
        Assert.True(service.IsInitialized);

        await service.SetBrowsingAsync();
        await Until(() => discord.Lines.Any(line => line.Contains("Browsing DayZ servers")));
        var server = new ServerSummary("srv-1", "Deer Isle Survival", "online", "NA", "deerisle", 40, 80, null, true, true, 2);
        await service.SetPlayingAsync(server, DateTimeOffset.UtcNow);
        await Until(() => discord.Lines.Any(line => line.Contains("Playing on Deer Isle Survival") && line.Contains("\"join\":\"srv-1\"")));

        await discord.SendJoinAsync("srv-1");
        await Until(() => Lines(joins).Contains("srv-1"));
        await service.DisposeAsync();
    }

    private static string[] Lines(List<string> lines)
    {
        lock (lines) return lines.ToArray();
    }

    /// <summary>
    /// Polls up to 200 × 50 ms, about 10 seconds, then asserts once more so a timeout fails the
    /// test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
