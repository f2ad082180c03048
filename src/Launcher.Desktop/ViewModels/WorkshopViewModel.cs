/*
 * Backs the Mods page. LoadAsync pairs each installed Workshop mod with its recorded usage and
 * fills Mods. Cleanup takes two steps: RequestCleanup picks the targets and builds a confirmation,
 * then ConfirmCleanupAsync unsubscribes and deletes each target and reloads the list. The pending
 * targets, HasPendingCleanup and ConfirmationText are set together and cleared together by
 * CancelCleanup. Both commands check the browse-only policy first, and EnsurePreloadedAsync and
 * RefreshAsync share one cached load task.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Abstractions;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// The Mods page: the launcher game's installed Workshop mods, which of them no join has used,
/// and their cleanup (unsubscribe, then delete after confirmation). Under a browse-only policy it
/// lists but changes nothing.
/// </summary>
public sealed partial class WorkshopViewModel : ViewModelBase, IDisposable
{
    private readonly IWorkshopContentService _workshop;
    private readonly WorkshopUsageStore _usage;
    private readonly LauncherAccessPolicy _policy;
    /// <summary>
    /// Holds the latest load. EnsurePreloadedAsync reuses it and RefreshAsync replaces it, so a
    /// later EnsurePreloadedAsync awaits the refreshed load rather than starting another.
    /// </summary>
    private Task? _preload;
    /// <summary>
    /// A snapshot taken by RequestCleanup. It stays paired with HasPendingCleanup and
    /// ConfirmationText until CancelCleanup resets all three.
    /// </summary>
    private IReadOnlyList<InstalledWorkshopModRowViewModel> _pendingTargets = [];

    [ObservableProperty] private InstalledWorkshopModRowViewModel? _highlightedMod;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isCleaning;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _confirmationText = "";
    [ObservableProperty] private bool _hasPendingCleanup;

    /// <summary>
    /// Takes the launcher game's Workshop service from the servers page and starts with a fresh
    /// usage store.
    /// </summary>
    public WorkshopViewModel(ServersViewModel servers, LauncherAccessPolicy policy)
        : this(servers.LauncherGameWorkshop, new WorkshopUsageStore(), policy)
    {
    }

    /// <summary>
    /// Lets the Workshop service and usage store be supplied directly.
    /// </summary>
    internal WorkshopViewModel(IWorkshopContentService workshop, WorkshopUsageStore usage, LauncherAccessPolicy policy)
    {
        _workshop = workshop;
        _usage = usage;
        _policy = policy;
    }

    public ObservableCollection<InstalledWorkshopModRowViewModel> Mods { get; } = [];
    public ObservableCollection<string> CleanupLog { get; } = [];

    /// <summary>
    /// This is recomputed on every read, and changes to Mods do not raise its notification, so
    /// LoadAsync raises it explicitly.
    /// </summary>
    public IReadOnlyList<InstalledWorkshopModRowViewModel> CleanupCandidates => WorkshopCleanupPlanner.CleanupCandidates(Mods);
    public string CandidatesSummary => $"{Mods.Count} installed · {CleanupCandidates.Count} not used by any join";
    public bool IsBrowseOnly => !_policy.CanAccessGame(_workshop.GameId);
    public string BrowseOnlyMessage => _policy.GetAccessBlockReason(_workshop.GameId) ?? "";
    /// <summary>
    /// Its change notification comes from OnIsCleaningChanged, not from the generated IsCleaning
    /// setter.
    /// </summary>
    public bool CanChangeMods => !IsBrowseOnly && !IsCleaning;

    /// <summary>Loads the list on the first visit and keeps it afterwards.</summary>
    public Task EnsurePreloadedAsync() => _preload ??= LoadAsync();

    [RelayCommand]
    private Task RefreshAsync() => _preload = LoadAsync();

    private async Task LoadAsync()
    {
        IsLoading = true;
        Status = "Reading installed Workshop mods…";
        try
        {
            // Keys use ordinal comparison. ToDictionary throws on a duplicate Workshop id, which
            // lands in the catch below as a read error.
            var usage = (await _usage.LoadAsync()).ToDictionary(record => record.WorkshopId, StringComparer.Ordinal);
            // Recorded names are handed to the service as hints, keyed by the same ids.
            var hints = usage.ToDictionary(pair => pair.Key, pair => pair.Value.Name, StringComparer.Ordinal);
            var installed = await _workshop.GetInstalledModsAsync(hints);
            // Mods is cleared only after both reads succeed, so a failed load keeps the previous
            // list on screen.
            Mods.Clear();
            foreach (var mod in installed)
                Mods.Add(new InstalledWorkshopModRowViewModel(mod, usage.GetValueOrDefault(mod.WorkshopId)));
            // The old row objects are gone, so a highlight pointing at one of them is dropped.
            HighlightedMod = null;
            Status = installed.Count == 0 ? "No Workshop mods are installed." : "";
        }
        catch (Exception ex)
        {
            Status = "Installed mods could not be read: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
            // These run even after a failure, so the summary always matches the list that is
            // showing.
            OnPropertyChanged(nameof(CleanupCandidates));
            OnPropertyChanged(nameof(CandidatesSummary));
        }
    }

    /// <summary>Checked rows, else the highlighted one, become the targets awaiting confirmation.</summary>
    [RelayCommand]
    private void RequestCleanup()
    {
        if (IsBrowseOnly)
        {
            Status = BrowseOnlyMessage;
            return;
        }

        // Targets come from the checked rows, or else from the highlighted row.
        _pendingTargets = WorkshopCleanupPlanner.Targets(Mods, HighlightedMod);
        ConfirmationText = WorkshopCleanupPlanner.BuildConfirmation(_pendingTargets);
        HasPendingCleanup = _pendingTargets.Count > 0;
        if (!HasPendingCleanup)
            Status = "Check mods or select one to clean up.";
    }

    [RelayCommand]
    private void CancelCleanup()
    {
        _pendingTargets = [];
        HasPendingCleanup = false;
        ConfirmationText = "";
    }

    /// <summary>
    /// Per target: unsubscribe, then delete with confirmation; a refused delete stops the run.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmCleanupAsync()
    {
        // The targets are copied first, because CancelCleanup below empties the field.
        var targets = _pendingTargets;
        if (IsBrowseOnly || !WorkshopCleanupPlanner.CanConfirm(HasPendingCleanup, targets.Count))
            return;

        // The confirmation is cleared before any await, so the pending state is gone while the run
        // is in progress.
        CancelCleanup();
        IsCleaning = true;
        CleanupLog.Clear();
        var deleted = 0;
        try
        {
            foreach (var target in targets)
            {
                // The unsubscribe result is only logged; the delete is attempted whatever it says.
                var unsubscribed = await _workshop.UnsubscribeAsync(target.Mod.WorkshopId);
                CleanupLog.Add($"{target.Name}: {unsubscribed.Message}");
                var result = await _workshop.DeleteInstalledModAsync(target.Mod.WorkshopId, confirmed: true);
                CleanupLog.Add($"{target.Name}: {result.Message}");
                // Only deletions from disk are counted. A failed delete either stops the run or
                // moves on to the next target, as ShouldAbortAfterFailure decides.
                if (result.DeletedFromDisk)
                    deleted++;
                else if (WorkshopCleanupPlanner.ShouldAbortAfterFailure(result))
                    break;
            }
        }
        finally
        {
            // The finally resets IsCleaning even if a service call throws, though an exception
            // then skips the refresh and the summary.
            IsCleaning = false;
        }

        await RefreshAsync();
        // This is set after the refresh so it replaces LoadAsync's status. For example, 3 targets
        // where the second delete stops the run gives "Cleaned up 1 of 3 mod(s)."
        Status = $"Cleaned up {deleted} of {targets.Count} mod(s).";
    }

    partial void OnIsCleaningChanged(bool value) => OnPropertyChanged(nameof(CanChangeMods));

    /// <summary>
    /// Disposing only drops any pending cleanup.
    /// </summary>
    public void Dispose() => CancelCleanup();
}
