/*
 * Plans a Workshop mod cleanup from installed-mod rows: it finds candidate rows, decides which
 * rows to act on, builds the confirmation text and decides whether confirmation is allowed. The
 * message lists each target when there is more than one.
 */
using Launcher.Core.Models;

namespace Launcher.Desktop.ViewModels;

public static class WorkshopCleanupPlanner
{
    public static IReadOnlyList<InstalledWorkshopModRowViewModel> CleanupCandidates(IEnumerable<InstalledWorkshopModRowViewModel> mods)
        => mods.Where(mod => mod.IsCleanupCandidate).ToList();

    public static IReadOnlyList<InstalledWorkshopModRowViewModel> Targets(IEnumerable<InstalledWorkshopModRowViewModel> mods, InstalledWorkshopModRowViewModel? highlighted)
    {
        var selected = mods.Where(mod => mod.IsSelected).ToList();
        // Checked rows take priority. The highlighted row is used only when none are checked, so
        // two checked rows plus a different highlighted row returns just the two.
        if (selected.Count > 0)
            return selected;
        return highlighted is null ? Array.Empty<InstalledWorkshopModRowViewModel>() : new[] { highlighted };
    }

    public static string BuildConfirmation(IReadOnlyList<InstalledWorkshopModRowViewModel> targets)
    {
        if (targets.Count == 0)
            return string.Empty;
        if (targets.Count == 1)
        {
            var target = targets[0];
            return $"Confirm cleanup for {target.Name}: unsubscribe from Steam and delete {target.SizeLabel} from {target.PathLabel}.";
        }

        // Raw byte counts are summed before formatting, so the total is not built from rounded
        // per-row labels.
        var totalSize = InstalledWorkshopModRowViewModel.FormatBytes(targets.Sum(mod => mod.Mod.SizeBytes));
        var items = targets.Select(mod => $"• {mod.Name} — {mod.SizeLabel} — {mod.PathLabel}");
        return $"Confirm cleanup for {targets.Count} mods ({totalSize}). Unsubscribe from Steam and delete these Workshop folders:{Environment.NewLine}{string.Join(Environment.NewLine, items)}";
    }

    public static bool CanConfirm(bool hasPendingCleanup, int targetCount)
        => hasPendingCleanup && targetCount > 0;

    /// <summary>
    /// True only when nothing was deleted and the message contains "Refusing", ignoring case.
    /// </summary>
    public static bool ShouldAbortAfterFailure(WorkshopCleanupResult result)
        => !result.DeletedFromDisk && result.Message.Contains("Refusing", StringComparison.OrdinalIgnoreCase);
}
