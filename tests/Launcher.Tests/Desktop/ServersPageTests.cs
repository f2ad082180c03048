/*
 * Drives the servers page view model, and at times its view, inside an isolated TestHome against
 * the API at the platform fixture's BaseUrl. Open sets the API base, saves a player name, builds
 * the view model and waits until loading ends with a "showing" status. Select picks a row and
 * waits for preflight and the DayZ update check to finish. The tests cover cache-first loading and
 * the offline fallback, search, filters, sorting and favourites, readiness and mod plans, the DayZ
 * update gate, a join with mods and Discord presence, password prompts and deep links.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Launcher.Desktop.Views;
using Launcher.GameAdapters.Arma3;
using Launcher.Infrastructure;
using Launcher.Tests.Core;
using Launcher.Tests.Support;

namespace Launcher.Tests.Desktop;

[Collection(PlatformCollection.Name)]
public sealed class ServersPageTests(PlatformStandIn platform)
{
    /// <summary>
    /// The id of the Deer Isle Survival row, used for its visit snapshot and its entry in the
    /// recent servers list.
    /// </summary>
    private const string DeerIsle = "8c6d2f1a-1b2c-4d3e-8f90-a1b2c3d4e5f6";

    /// <summary>
    /// The API base variable is set before the view model is built. The apiBase argument lets one
    /// test point at a port where nothing listens.
    /// </summary>
    private async Task<ServersViewModel> Open(TestHome home, DiscordPresenceService? discord = null, string? apiBase = null)
    {
        Environment.SetEnvironmentVariable("TALDANO_API_BASE_URL", apiBase ?? platform.BaseUrl);
        await new LauncherSettingsStore().SaveAsync(new LauncherSettings { PlayerName = "Survivor" });
        var servers = new ServersViewModel(new LauncherSettingsStore(), discord);
        // Waits for the first load to finish, so callers start from a settled list.
        await Ui.Until(() => !servers.IsLoading && servers.Status.Contains("showing"));
        return servers;
    }

    /// <summary>Selects a row through the page's own list, as a click does.</summary>
    private static async Task Select(ServersViewModel servers, string name)
    {
        var row = servers.Servers.First(server => server.Name == name);
        servers.SelectedServer = row;
        // Preflight, its loading flag and the DayZ update check all settle after the selection, so
        // the wait covers all three.
        await Ui.Until(() => servers.HasPreflight && !servers.IsPreflightLoading && !servers.IsDayZUpdateChecking);
    }

    private static Window Show(ServersViewModel servers)
    {
        // Hosts the page in a real window, so behaviour tied to the view runs: the list's items
        // panel and password prompts.
        var window = new Window { Content = new ServersView { DataContext = servers }, Width = 1200, Height = 800 };
        window.Show();
        return window;
    }

    [Fact]
    public Task LoadingSearchFiltersAndFavourites() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        // Seeds the cache with a row the platform does not return. Before any refresh the page
        // shows only that cached row.
        await new ServerCatalogueCache().SaveAsync([CompactServerCatalogueTests.Server("cached-only", "Cached Only")]);
        var cachedFirst = await Open(home);
        Assert.Equal(["Cached Only"], cachedFirst.Servers.Select(row => row.Name));
        await cachedFirst.RefreshCommand.ExecuteAsync(null);
        // The refresh replaces the cache with 8 rows. 5 are DayZ rows and are shown, and 3 are
        // Arma 3 rows, as the game switch below shows.
        Assert.StartsWith("8 servers · cached for offline search · showing 5", cachedFirst.Status);
        cachedFirst.Dispose();

        // No server listens on this free port, so the refresh fails. The page falls back to the 5
        // rows cached by the previous refresh, with no error.
        var offline = await Open(home, apiBase: $"http://127.0.0.1:{PlatformStandIn.FreePort()}");
        await offline.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(("", 5), (offline.Error, offline.Servers.Count));
        Assert.Contains("offline cache", offline.Status);
        offline.Dispose();

        var servers = await Open(home);
        servers.Search = "deer";
        // The search is applied asynchronously, so the test waits for the list to shrink.
        await Ui.Until(() => servers.Servers.Count == 1);
        Assert.Equal(("Deer Isle Survival", "1 active filter"), (servers.Servers[0].Name, servers.ActiveFilterLabel));
        // Deer Isle Survival is not in EU, so the search and region together match nothing, which
        // makes 2 active filters.
        servers.SelectedRegion = "EU";
        Assert.Equal(("No matching servers", 2), (servers.EmptyTitle, servers.ActiveFilterCount));
        servers.ClearFiltersCommand.Execute(null);
        Assert.Equal((0, 5), (servers.ActiveFilterCount, servers.Servers.Count));

        // Typing while the catalogue syncs keeps the synced catalogue and ends the loading.
        void TypeWhileSyncing(object? sender, PropertyChangedEventArgs e)
        {
            // The handler runs once, when the status reports syncing. It unhooks itself and then
            // types a search in the middle of the refresh.
            if (e.PropertyName == nameof(servers.Status) && servers.Status.StartsWith("Syncing catalogue…"))
            {
                servers.PropertyChanged -= TypeWhileSyncing;
                servers.Search = "livonia";
            }
        }
        servers.PropertyChanged += TypeWhileSyncing;
        await servers.RefreshCommand.ExecuteAsync(null);
        // The refresh still ends loading, and its result applies the typed search, which leaves 1
        // row shown.
        Assert.False(servers.IsLoading);
        Assert.StartsWith("8 servers · cached for offline search · showing 1", servers.Status);
        servers.Search = "";

        servers.SelectedSort = "Name";
        Assert.Equal("Chernarus Vanilla | EU #1", servers.Servers[0].Name);
        servers.VerifiedOnly = true;
        servers.HasAvailableSlotsOnly = true;
        // Only these two rows are verified and also have free slots.
        Assert.Equal(["Chernarus Vanilla | EU #1", "Deer Isle Survival"], servers.Servers.Select(row => row.Name));
        servers.ClearFiltersCommand.Execute(null);
        servers.SelectedGame = "Arma 3";
        // The Arma 3 game shows its 3 rows. Switching back to DayZ restores the 5.
        Assert.Equal(3, servers.Servers.Count);
        servers.SelectedGame = "DayZ";

        servers.SetViewCommand.Execute("Favorites");
        Assert.Equal(("No favorites yet", true), (servers.EmptyTitle, servers.IsEmpty));
        servers.SetViewCommand.Execute("All");
        servers.SelectedServer = servers.Servers.First(row => row.Name == "Livonia PvE Community");
        // The new favourite moves to the top of the All view and the button label flips. The id
        // "livonia-pve" is saved in FavoritesStore.
        await servers.ToggleFavoriteCommand.ExecuteAsync(null);
        Assert.Equal(("Unfavorite", "Livonia PvE Community"), (servers.FavoriteButtonLabel, servers.Servers[0].Name));
        Assert.Contains("livonia-pve", await new FavoritesStore().LoadAsync());
        servers.SetViewCommand.Execute("Favorites");
        Assert.Equal(["Livonia PvE Community"], servers.Servers.Select(row => row.Name));

        servers.SelectedServer = servers.Servers[0];
        // Refreshing queries only the selected server and updates its status line and ping.
        await servers.RefreshSelectedCommand.ExecuteAsync(null);
        Assert.StartsWith("Updated “Livonia PvE Community” · online · ", servers.Status);
        Assert.EndsWith("ms", servers.SelectedServer!.PingDisplay);
        servers.Dispose();
    });

    [Fact]
    public Task SelectionShowsReadinessPlanHistoryAndChanges() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        // Installs DayZ and mod 1559212036 in the test home, so one required mod is ready and the
        // other must be downloaded.
        home.Game("DayZ", "DayZ_BE.exe");
        home.Installed(221100, "1559212036");
        // A visit snapshot from two days ago, with an older name and map, 60 max players and mods
        // 1559212036 and 99. Comparing it with the current row produces ServerChanges.
        await new ServerVisitSnapshotStore().RecordAsync(new ServerVisitSnapshot(DeerIsle, "Deer Isle", "deerisle", 60, ["1559212036", "99"], DateTimeOffset.UtcNow.AddDays(-2)));
        var servers = await Open(home);
        var window = Show(servers);
        await Select(servers, "Deer Isle Survival");

        // The readiness checks appear in this fixed order.
        Assert.Equal(
            ["DayZ", "Steam / DayZ", "Player name", "DayZ version", "DayZ + BattlEye", "Server join data", "Required mods", "Disk space"],
            servers.PreflightChecks.Select(check => check.Label));
        Assert.Equal("Prepare & Join", servers.LaunchButtonLabel);
        Assert.Equal("1 ready · 1 missing · 0 update", servers.ModPlanSummary);
        Assert.Equal(["Download", "Ready"], servers.PlannedMods.Select(mod => mod.Status));
        Assert.True(servers.HasServerHistory);
        Assert.StartsWith("24h average", servers.ServerHistorySummary);
        // 60 becomes 80 max players. "+1" is a required mod that the snapshot lacks, and "−1" is
        // mod 99, which the server no longer requires.
        Assert.Equal(["Server name changed: Deer Isle → Deer Isle Survival", "Max players changed: 60 → 80", "+1 required mod", "−1 required mod"], servers.ServerChanges);

        await Ui.Until(() => servers.HasServerIntelligence);
        // The 24h point count, used to check that the 30-day range gives more points.
        var day = servers.IntelligenceChartPoints.Count;
        servers.SetIntelligenceRangeCommand.Execute("30d");
        Assert.True(servers.IsIntelligence30Days);
        Assert.True(servers.IntelligenceChartPoints.Count > day);
        // The server list renders through a virtualizing panel.
        Assert.IsType<VirtualizingStackPanel>(window.GetLogicalDescendants().OfType<ListBox>().First().ItemsPanelRoot);
        window.Close();
        servers.Dispose();
    });

    [Fact]
    public Task DayZUpdateGateBlocksTheJoin() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        home.Game("DayZ", "DayZ_BE.exe");
        // The manifest's installed buildid 100 trails its TargetBuildID 101, which marks DayZ as
        // needing an update.
        File.WriteAllText(Path.Combine(home.Library, "steamapps", "appmanifest_221100.acf"),
            "\"AppState\"\n{\n\t\"buildid\"\t\t\"100\"\n\t\"TargetBuildID\"\t\t\"101\"\n}\n");
        var servers = await Open(home);
        var window = Show(servers);
        await Select(servers, "Chernarus Vanilla | EU #1");
        // The join button turns into "Update DayZ" and cannot launch.
        Assert.Equal(("Update DayZ", false, true), (servers.LaunchButtonLabel, servers.CanPrepareAndLaunch, servers.IsDayZUpdateRequired));
        await servers.PrepareAndLaunchCommand.ExecuteAsync(null);
        Assert.Equal("DayZ update required", servers.Status);
        // No game.log means the game was never started.
        Assert.False(File.Exists(Path.Combine(home.Root, "game.log")));
        window.Close();
        servers.Dispose();
    });

    [Fact]
    public Task JoinPreparesModsStartsTheGameAndRecordsTheVisit() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        using var discord = new DiscordStandIn(home);
        home.Game("DayZ", "DayZ_BE.exe");
        // Both required mods are Steam items already, so preparing the join has nothing to
        // download.
        home.SteamItem(221100, "1559212036", "Community Framework");
        home.SteamItem(221100, "1602372402", "Deer Isle");
        var presence = new DiscordPresenceService(new FileDiagnosticLogger());
        // Presence is enabled with an application id, so a successful join should report what is
        // being played.
        await presence.InitializeAsync(new DiscordLauncherConfig(true, "123456789012345678", null), true);
        var servers = await Open(home, presence);
        var window = Show(servers);
        await Select(servers, "Deer Isle Survival");

        await servers.PrepareAndLaunchCommand.ExecuteAsync(null);
        Assert.Equal(("", "Starting DayZ…"), (servers.Error, servers.WorkshopStatus));
        Assert.Contains("Ready: Deer Isle", servers.WorkshopLog);
        var log = Path.Combine(home.Root, "game.log");
        // Waits until the log's last line is complete before reading the arguments.
        await Ui.Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith('\n'));
        // The arguments carry the server's address and game port and the saved player name.
        Assert.Contains("-connect=127.0.0.2 -port=2402 -name=Survivor", File.ReadAllText(log));
        // The join records the visit in three places: the server first in the recent list, a
        // snapshot of its mod ids, and one usage record per mod.
        Assert.Equal(DeerIsle, (await new RecentServersStore().LoadAsync())[0]);
        Assert.Equal(["1559212036", "1602372402"], (await new ServerVisitSnapshotStore().GetAsync(DeerIsle))!.WorkshopModIds);
        Assert.Equal(2, (await new WorkshopUsageStore().LoadAsync()).Count(record => record.ServerName == "Deer Isle Survival"));
        await Ui.Until(() => discord.Lines.Any(line => line.Contains("Playing on Deer Isle Survival")));
        window.Close();
        servers.Dispose();
        await presence.DisposeAsync();
    });

    [Fact]
    public Task PasswordPromptAndDeepLink() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        // Installs Arma 3 so its password-protected server can be joined.
        home.Game("Arma 3", "arma3launcher.exe");
        var servers = await Open(home);
        servers.SelectedGame = "Arma 3";
        var window = Show(servers);
        await Select(servers, "Tanoa Private Ops");
        // A server that needs a password adds a "Server password" check.
        Assert.Contains(servers.PreflightChecks, check => check.Label == "Server password");

        var prompts = new List<Window>();
        // Every window opened other than the page's own counts as a password prompt.
        Window.WindowOpenedEvent.AddClassHandler<Window>((sender, _) => { if (sender != window) prompts.Add(sender); });

        var cancelled = servers.PrepareAndLaunchCommand.ExecuteAsync(null);
        await Ui.Until(() => prompts.Count == 1);
        Click(prompts[0], "Cancel");
        await cancelled;
        // Cancelling the prompt ends the join with this status and does not start the game.
        Assert.Equal("Join cancelled", servers.Status);

        var joining = servers.PrepareAndLaunchCommand.ExecuteAsync(null);
        await Ui.Until(() => prompts.Count == 2);
        // Pressing Join with an empty box keeps the prompt open and shows the hint checked on the
        // next line.
        Click(prompts[1], "Join");
        Assert.Contains(prompts[1].GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "Enter the server password to continue." && text.IsVisible);
        prompts[1].GetLogicalDescendants().OfType<TextBox>().Single().Text = "hunter2";
        Click(prompts[1], "Join");
        await joining;
        var log = Path.Combine(home.Root, "game.log");
        await Ui.Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith('\n'));
        // The password reaches the game's arguments. The check that follows shows it is no longer
        // held in the local launch secrets.
        Assert.Contains("-connect=127.0.0.6 -port=2302 -password=hunter2", File.ReadAllText(log));
        Assert.False(Arma3LocalLaunchSecrets.TryGetServerPassword("a3-tanoa-private", out _));

        // A deep link to a server the list does not show opens it and starts the join.
        servers.SelectedGame = "DayZ";
        // Deleting the old log means the wait below sees only this launch.
        File.Delete(log);
        await servers.OpenDeepLinkAsync("dayzplatform://server/a3-malden-vanilla");
        // The deep link selects the server by id and starts its join without a prompt.
        Assert.Equal(("a3-malden-vanilla", "Starting Arma 3…"), (servers.SelectedServer!.Id, servers.WorkshopStatus));
        await Ui.Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith('\n'));
        Assert.Contains("-connect=127.0.0.7", File.ReadAllText(log));
        window.Close();
        servers.Dispose();
    });

    /// <summary>
    /// Finds the one button with that content and raises its Click event directly, as a mouse click
    /// would.
    /// </summary>
    private static void Click(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
