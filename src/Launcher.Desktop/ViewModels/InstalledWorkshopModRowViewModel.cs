using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Core.Models;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// One installed Workshop mod on the Mods page. A mod that no recorded join has used is a
/// cleanup candidate.
/// </summary>
public sealed partial class InstalledWorkshopModRowViewModel(WorkshopInstalledMod mod, WorkshopUsageRecord? lastUse)
    : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public WorkshopInstalledMod Mod { get; } = mod;
    public string Name => Mod.Name;
    public string SizeLabel => FormatBytes(Mod.SizeBytes);
    public string PathLabel => string.IsNullOrWhiteSpace(Mod.Path) ? "No folder on disk" : Mod.Path;
    public bool IsCleanupCandidate => lastUse is null;

    public string LastUseLabel => lastUse is null
        ? "Not used by any join"
        : $"Last used {lastUse.LastUsedAt.ToLocalTime():d MMM yyyy} on {lastUse.ServerName}";

    public static string FormatBytes(long bytes) => ServersViewModel.FormatBytes(bytes);
}
