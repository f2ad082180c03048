/*
 * Exercises the DayZ and Arma 3 Workshop content services on a TestHome that holds installed item
 * folders under the Steam library and Workshop items served through the SteamUGC class. Tests
 * cover listing installed mods, building a preparation plan with per-mod states, size and disk
 * totals, preparing mods through Steam or through SteamCMD when Steam is closed, and unsubscribing
 * and deleting. SteamUGC keeps subscriptions in a subscribed.txt file and copies downloads into
 * ~/.steam/steam/steamapps/workshop/content/<appId>/<itemId>, and the assertions here read that
 * same state back through the services.
 */
using Launcher.Core.Models;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Tests.Support;

namespace Launcher.Tests.Adapters;

public sealed class WorkshopContentServiceTests : IDisposable
{
    private const uint DayZ = 221100;
    private const uint Arma3 = 107410;
    private readonly TestHome _home = new();

    public void Dispose() => _home.Dispose();

    /// <summary>
    /// Defaults to a required steam_workshop mod named "Mod &lt;id&gt;"; tests pass another
    /// provider or required: false to build unsupported or optional entries.
    /// </summary>
    private static ModReference Mod(string id, int order = 1, string provider = "steam_workshop", bool required = true) =>
        new(provider, id, "Mod " + id, required, order, []);

    /// <summary>
    /// Drains the EnsureModsAsync stream into a list so tests can assert on the whole phase
    /// sequence and on its last step.
    /// </summary>
    private static async Task<List<WorkshopDownloadProgress>> Prepare(DayZWorkshopContentService service, params ModReference[] mods)
    {
        var steps = new List<WorkshopDownloadProgress>();
        await foreach (var step in service.EnsureModsAsync(mods))
            steps.Add(step);
        return steps;
    }

    [Fact]
    public async Task InstalledModsForBothGames()
    {
        var changed = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        // Gives item 111 a fixed size and write time so the reported size and last-change time can
        // be compared exactly.
        _home.Installed(DayZ, "111", bytes: 1234, writtenUtc: changed);
        _home.Installed(DayZ, "222");
        _home.Installed(DayZ, "333");
        // A folder whose name is not numeric is skipped: the installed ids below are only 111, 222
        // and 333.
        Directory.CreateDirectory(Path.Combine(_home.ContentRoot(DayZ), "not-a-mod"));
        _home.SteamItem(DayZ, "111", "Community Framework");
        _home.Installed(Arma3, "450814997");

        using var dayz = new DayZWorkshopContentService(allowAnonymousFallback: false);
        var mods = await dayz.GetInstalledModsAsync(new Dictionary<string, string> { ["222"] = "Hinted Name" });
        Assert.Equal(["111", "222", "333"], await dayz.GetInstalledWorkshopIdsAsync());
        // Each name has its own source: 111 takes its Steam title, 222 takes the hint passed in,
        // and 333 falls back to its id. The expected order follows the names, not the ids.
        Assert.Equal(["333", "Community Framework", "Hinted Name"], mods.Select(mod => mod.Name));
        var framework = mods.Single(mod => mod.WorkshopId == "111");
        Assert.Equal((1234L, changed), (framework.SizeBytes, framework.LastChangedAt!.Value.UtcDateTime));

        using var arma = new Arma3WorkshopContentService();
        Assert.Equal("450814997", Assert.Single(await arma.GetInstalledModsAsync()).Name);
    }

    [Fact]
    public async Task ModPlanStates()
    {
        _home.Installed(DayZ, "10");
        // Item 20 was written ten days ago while Steam reports it updated one day ago, so
        // SteamUGC's NeedsUpdate (installed and newest write earlier than updated) is true and the
        // plan marks it Outdated.
        _home.Installed(DayZ, "20", writtenUtc: DateTime.UtcNow.AddDays(-10));
        _home.SteamItem(DayZ, "20", "Outdated", updated: DateTimeOffset.UtcNow.AddDays(-1));
        _home.SteamItem(DayZ, "30", "Missing", bytes: 4096);
        using var service = new DayZWorkshopContentService(allowAnonymousFallback: false);

        // Covers installed (10), outdated (20), missing but known to Steam (30), missing and
        // unknown (40), a non-numeric id (x), another provider (50) and an optional mod (60); only
        // six states are expected, so the optional mod does not appear among the plan items.
        var plan = await service.BuildPlanAsync([Mod("10", 1), Mod("20", 2), Mod("30", 3), Mod("40", 4), Mod("x", 5), Mod("50", 6, "mod_io"), Mod("60", 7, required: false)]);
        Assert.Equal(
            [WorkshopModPlanState.Ready, WorkshopModPlanState.Outdated, WorkshopModPlanState.Missing, WorkshopModPlanState.Missing, WorkshopModPlanState.Invalid, WorkshopModPlanState.Invalid],
            plan.Items.Select(item => item.State));
        // Counts match the states: one Ready, two Missing, one Outdated, and two Invalid counted
        // as unsupported.
        Assert.Equal((1, 2, 1, 2), (plan.InstalledCount, plan.MissingCount, plan.UpdateCount, plan.UnsupportedCount));
        // Steam knows the sizes of 20 and 30; 40 is unknown to it.
        Assert.Equal((250L + 4096, 1), (plan.KnownDownloadBytes, plan.UnknownDownloadSizeCount));
        Assert.True(plan.NeedsPreparation);
        Assert.NotNull(plan.AvailableDiskBytes);

        var vanilla = await service.BuildPlanAsync([]);
        Assert.Equal((0, false), (vanilla.RequiredCount, vanilla.NeedsPreparation));
        // Known downloads total 4346 bytes, so 1000 free bytes is too little, while unknown free
        // space (null) does not count as a shortfall.
        Assert.False((plan with { AvailableDiskBytes = 1000 }).HasEnoughKnownDiskSpace);
        Assert.True((plan with { AvailableDiskBytes = null }).HasEnoughKnownDiskSpace);
    }

    [Fact]
    public async Task PreparingModsThroughSteamThenSteamCmd()
    {
        _home.SteamItem(DayZ, "70", "Through Steam");
        using var service = new DayZWorkshopContentService(allowAnonymousFallback: true);
        // Steam is running, so the item goes through Steamworks and ends up with its addon.pbo
        // copied into the content root.
        var steps = await Prepare(service, Mod("70"));
        Assert.Equal(["checking", "steamworks", "download", "installed", "done"], steps.Select(step => step.Phase));
        Assert.True(File.Exists(Path.Combine(_home.ContentRoot(DayZ), "70", "addon.pbo")));

        // With Steam closed, SteamCMD fetches the item instead.
        _home.SteamItem(DayZ, "80", "Through SteamCMD");
        // Environment variables set here are process-wide and stay set for the rest of this test,
        // so every service built after this point sees them.
        Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_DIR", _home.SteamItems);
        _home.SteamRunning = false;
        Environment.SetEnvironmentVariable("STEAMCMD_PATH", Path.Combine(Repo.Root, "stubs", "steamcmd", "steamcmd"));
        using var fallback = new DayZWorkshopContentService(allowAnonymousFallback: true);
        steps = await Prepare(fallback, Mod("80"));
        Assert.Contains(steps, step => step.Phase == "steamworks" && step.Message.Contains("Steam is not running"));
        Assert.Equal("done", steps[^1].Phase);
        Assert.True(Directory.Exists(Path.Combine(_home.ContentRoot(DayZ), "80")));

        // SteamCMD without the item fails; without SteamCMD the mod is reported missing.
        Assert.Equal("failed", (await Prepare(fallback, Mod("90")))[^1].Phase);
        // Mod 90 has no Steam item; without the anonymous fallback the last step reports it
        // missing instead of failing.
        using var noFallback = new DayZWorkshopContentService(allowAnonymousFallback: false);
        var missing = (await Prepare(noFallback, Mod("90")))[^1];
        Assert.Equal(("missing", "90"), (missing.Phase, missing.WorkshopId));

        // The first invalid mod stops preparation before anything is fetched.
        var invalid = await Prepare(fallback, Mod("91"), Mod("bad", 2));
        // The last step names the invalid mod, and folder 91 is never created, so nothing before
        // it was fetched either.
        Assert.Equal(("failed", "bad"), (invalid[^1].Phase, invalid[^1].WorkshopId));
        Assert.False(Directory.Exists(Path.Combine(_home.ContentRoot(DayZ), "91")));
    }

    [Fact]
    public async Task UnsubscribeAndDelete()
    {
        _home.SteamItem(DayZ, "55", "Subscribed");
        var folder = _home.Installed(DayZ, "55");
        using var service = new DayZWorkshopContentService(allowAnonymousFallback: false);
        // Subscribing writes the id to SteamUGC's subscriptions file, which is where IsSubscribed
        // is read back from.
        await service.RequestSubscribeAsync("55");
        Assert.True((await service.GetInstalledModsAsync()).Single().IsSubscribed);

        var unsubscribed = await service.UnsubscribeAsync("55");
        Assert.True(unsubscribed.UnsubscribeApplied);
        Assert.False((await service.GetInstalledModsAsync()).Single().IsSubscribed);

        // Without confirmed: true nothing is deleted and the folder is still on disk.
        var refused = await service.DeleteInstalledModAsync("55", confirmed: false);
        Assert.False(refused.DeletedFromDisk);
        Assert.True(Directory.Exists(folder));
        Assert.True((await service.DeleteInstalledModAsync("55", confirmed: true)).DeletedFromDisk);
        Assert.False(Directory.Exists(folder));
        // An id containing a path step is not resolved outside the content root; the result
        // reports it as not found.
        Assert.Contains("not found", (await service.DeleteInstalledModAsync("../55", confirmed: true)).Message);

        // A numeric folder outside the Workshop content root fails the safety check, while one
        // inside it passes.
        var outside = Directory.CreateDirectory(Path.Combine(_home.Root, "12345")).FullName;
        Assert.False(DayZPaths.IsSafeWorkshopContentPath(outside));
        Assert.True(DayZPaths.IsSafeWorkshopContentPath(_home.Installed(DayZ, "56")));
    }
}
