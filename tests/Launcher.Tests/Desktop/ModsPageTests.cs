/*
 * Tests the workshop mods page: how it lists installed mods with their usage history, picks
 * cleanup targets, confirms and runs a cleanup, and refuses changes under a browse-only policy.
 * Each test sets up a TestHome first. Open then records an earlier use of mod 100 and preloads the
 * page, so the lists are ready before any assertion. The listing test runs the DayZ workshop
 * service over files in the test home. ScriptedWorkshop fixes which deletes fail, to reach the
 * branch that stops a run.
 */
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;
using Launcher.Tests.Support;

namespace Launcher.Tests.Desktop;

public sealed class ModsPageTests
{
    /// <summary>
    /// Access defaults to full. Mod 100 gets a recorded use, which gives "Used Mod" a last-use
    /// label and keeps it out of the cleanup candidates.
    /// </summary>
    private static async Task<WorkshopViewModel> Open(IWorkshopContentService workshop, LauncherAccessPolicy? policy = null)
    {
        // This runs before the page preloads, and the page reads it through a new store instance,
        // so the record has to pass through storage.
        await new WorkshopUsageStore().RecordUseAsync([new ModReference("steam_workshop", "100", "Used Mod", true, 1, [])], "Deer Isle Survival");
        var page = new WorkshopViewModel(workshop, new WorkshopUsageStore(), policy ?? LauncherAccessPolicy.Full);
        await page.EnsurePreloadedAsync();
        return page;
    }

    [Fact]
    public Task ListingTargetsAndCleanup() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        // Three items are installed under app 221100, at 2048, 1024 and 10 bytes. Only item 200
        // also gets a Steam name, "Old Map".
        home.Installed(221100, "100", bytes: 2048);
        home.Installed(221100, "200", bytes: 1024);
        home.Installed(221100, "300", bytes: 10);
        home.SteamItem(221100, "200", "Old Map");
        using var workshop = new DayZWorkshopContentService(allowAnonymousFallback: false);
        var page = await Open(workshop);

        // The names come from different places: 300 has none and shows its id, 200 shows its Steam
        // name, and 100 shows the name in its usage record. The list is in name order.
        Assert.Equal(["300", "Old Map", "Used Mod"], page.Mods.Select(mod => mod.Name));
        var used = page.Mods.Single(mod => mod.Name == "Used Mod");
        // 2048 bytes shows as "2 KB". The recorded use keeps this mod from being a cleanup
        // candidate.
        Assert.Equal(("2 KB", false), (used.SizeLabel, used.IsCleanupCandidate));
        Assert.StartsWith("Last used", used.LastUseLabel);
        Assert.EndsWith("/221100/100", used.PathLabel);
        // The candidates are the mods with no recorded use.
        Assert.Equal(["300", "Old Map"], page.CleanupCandidates.Select(mod => mod.Name));

        // No row is checked or highlighted, so the request leaves nothing pending.
        page.RequestCleanupCommand.Execute(null);
        Assert.False(page.HasPendingCleanup);

        // Checked rows win over the highlighted one.
        page.HighlightedMod = used;
        // Checks 300 (10 bytes) and Old Map (1024 bytes). Together that is 1034 bytes, which shows
        // as "1 KB".
        page.Mods[0].IsSelected = true;
        page.Mods[1].IsSelected = true;
        page.RequestCleanupCommand.Execute(null);
        Assert.StartsWith("Confirm cleanup for 2 mods (1 KB).", page.ConfirmationText);
        page.CancelCleanupCommand.Execute(null);
        Assert.False(page.HasPendingCleanup);

        // Cancelling left both rows checked, so this request targets them again.
        page.RequestCleanupCommand.Execute(null);
        await page.ConfirmCleanupCommand.ExecuteAsync(null);
        Assert.Equal("Cleaned up 2 of 2 mod(s).", page.Status);
        // Each mod logs its unsubscribe result and then its delete result. A failed unsubscribe
        // does not stop the delete or count against the total of 2.
        Assert.Equal(["300: Could not unsubscribe 300.", "300: Deleted 300 from disk.", "Old Map: Could not unsubscribe 200.", "Old Map: Deleted 200 from disk."], page.CleanupLog);
        // Deleted mods drop out of the list, which leaves only Used Mod.
        Assert.Equal(["Used Mod"], page.Mods.Select(mod => mod.Name));

        // With no checked rows, the highlighted mod becomes the target. The confirmation then
        // names it with its size and its path.
        page.HighlightedMod = page.Mods[0];
        page.RequestCleanupCommand.Execute(null);
        Assert.Equal($"Confirm cleanup for Used Mod: unsubscribe from Steam and delete 2 KB from {used.PathLabel}.", page.ConfirmationText);
    });

    [Fact]
    public Task RefusedDeleteStopsTheRunOtherFailuresDoNot() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        // Four mods are listed. Deleting 1 fails with an ordinary error, and deleting 2 fails with
        // the refusal message.
        var workshop = new ScriptedWorkshop(["1", "2", "3", "4"], failing: new() { ["1"] = "Could not delete 1: busy", ["2"] = "Refusing to delete a path outside DayZ Steam Workshop content." });
        var page = await Open(workshop);
        foreach (var mod in page.Mods)
            mod.IsSelected = true;
        page.RequestCleanupCommand.Execute(null);
        await page.ConfirmCleanupCommand.ExecuteAsync(null);
        // After mod 1 fails the run goes on, but the refusal for 2 ends it, so 3 and 4 are never
        // tried.
        Assert.Equal(["1", "2"], workshop.DeleteAttempts);
        Assert.Equal("Cleaned up 0 of 4 mod(s).", page.Status);
    });

    [Fact]
    public Task BrowseOnlyListsButChangesNothing() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        var workshop = new ScriptedWorkshop(["1"], failing: []);
        // A browse-only policy lists mods but should block every change, giving the policy's
        // message instead.
        var page = await Open(workshop, LauncherAccessPolicy.BrowseOnly("dayz", "DayZ ownership required."));
        Assert.Equal((1, false, "DayZ ownership required."), (page.Mods.Count, page.CanChangeMods, page.BrowseOnlyMessage));
        page.Mods[0].IsSelected = true;
        page.RequestCleanupCommand.Execute(null);
        await page.ConfirmCleanupCommand.ExecuteAsync(null);
        // The request and confirm produce only the policy message, leave nothing pending and never
        // call delete.
        Assert.Equal(("DayZ ownership required.", false), (page.Status, page.HasPendingCleanup));
        Assert.Empty(workshop.DeleteAttempts);
    });

    /// <summary>Installed mods that delete as scripted, to reach the cleanup's failure branches.</summary>
    private sealed class ScriptedWorkshop(string[] ids, Dictionary<string, string> failing) : IWorkshopContentService
    {
        /// <summary>
        /// Records every delete call in order. Listing also reads it, so successful deletes
        /// disappear from later lists.
        /// </summary>
        public List<string> DeleteAttempts { get; } = [];
        public string GameId => "dayz";

        /// <summary>
        /// Lists the ids that have no successful delete yet. Each row uses its id as its name, path
        /// "/w/" plus the id, and size 1.
        /// </summary>
        public Task<IReadOnlyList<WorkshopInstalledMod>> GetInstalledModsAsync(IReadOnlyDictionary<string, string>? nameHints = null, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<WorkshopInstalledMod>>(ids.Except(DeleteAttempts.Where(id => !failing.ContainsKey(id)))
                .Select(id => new WorkshopInstalledMod(id, id, null, "/w/" + id, 1, null, true, true)).ToList());

        /// <summary>
        /// Unsubscribing always reports success, so only the delete results shape the run.
        /// </summary>
        public Task<WorkshopCleanupResult> UnsubscribeAsync(string workshopId, CancellationToken cancellationToken = default) =>
            Task.FromResult(new WorkshopCleanupResult(workshopId, true, false, "Unsubscribed."));

        public Task<WorkshopCleanupResult> DeleteInstalledModAsync(string workshopId, bool confirmed, CancellationToken cancellationToken = default)
        {
            DeleteAttempts.Add(workshopId);
            // A scripted id returns a failed result carrying its message. Any other id reports a
            // successful delete.
            return Task.FromResult(failing.TryGetValue(workshopId, out var message)
                ? new WorkshopCleanupResult(workshopId, false, false, message)
                : new WorkshopCleanupResult(workshopId, false, true, "Deleted."));
        }

        /// <summary>
        /// The remaining members throw, so any call the cleanup flow makes to them fails the test.
        /// </summary>
        public Task<IReadOnlyList<string>> GetInstalledWorkshopIdsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ModReference>> GetMissingModsAsync(IReadOnlyList<ModReference> required, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<WorkshopModPlan> BuildPlanAsync(IReadOnlyList<ModReference> required, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task RequestSubscribeAsync(string workshopId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<WorkshopDownloadProgress> EnsureModsAsync(IReadOnlyList<ModReference> required, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
