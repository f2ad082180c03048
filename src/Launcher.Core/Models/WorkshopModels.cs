namespace Launcher.Core.Models;

/// <summary>
/// Where a required mod stands on this PC.
/// </summary>
public enum WorkshopModPlanState
{
    Missing,
    Outdated,
    Ready,
    Invalid,
    /// <summary>Listed by the server but needed only by clients that choose it.</summary>
    ClientOnly,
}

public sealed record WorkshopModPlanItem(
    string WorkshopId,
    string Name,
    WorkshopModPlanState State,
    long LocalSizeBytes,
    long? RemoteSizeBytes,
    string? PreviewImageUrl,
    int LoadOrder)
{
    public bool NeedsPreparation => State is WorkshopModPlanState.Missing or WorkshopModPlanState.Outdated;
}

/// <summary>
/// The required mods of a server against what is installed, with the free space of the
/// Workshop drive when it could be read.
/// </summary>
public sealed record WorkshopModPlan(IReadOnlyList<WorkshopModPlanItem> Items, long? AvailableDiskBytes)
{
    public static WorkshopModPlan Empty { get; } = new([], null);

    public int RequiredCount => Items.Count(item => item.State != WorkshopModPlanState.ClientOnly);
    public int InstalledCount => Count(WorkshopModPlanState.Ready);
    public int MissingCount => Count(WorkshopModPlanState.Missing);
    public int UpdateCount => Count(WorkshopModPlanState.Outdated);
    public int UnsupportedCount => Count(WorkshopModPlanState.Invalid);
    public bool NeedsPreparation => Items.Any(item => item.NeedsPreparation);

    /// <summary>Items to download whose remote size Steam did not report.</summary>
    public int UnknownDownloadSizeCount => Items.Count(item => item.NeedsPreparation && item.RemoteSizeBytes is null);

    public long KnownDownloadBytes => Items
        .Where(item => item.NeedsPreparation)
        .Sum(item => item.RemoteSizeBytes.GetValueOrDefault());

    /// <summary>False only when the free space is known and smaller than the known download.</summary>
    public bool HasEnoughKnownDiskSpace => AvailableDiskBytes is not { } available || KnownDownloadBytes <= available;

    private int Count(WorkshopModPlanState state) => Items.Count(item => item.State == state);
}

/// <summary>
/// An installed Workshop folder; Path is empty for an item recorded without a folder.
/// </summary>
public sealed record WorkshopInstalledMod(
    string WorkshopId,
    string Name,
    string? PreviewImageUrl,
    string Path,
    long SizeBytes,
    DateTimeOffset? LastChangedAt,
    bool IsSubscribed,
    bool IsInstalled);

/// <summary>
/// One step of mod preparation; Phase is checking, steamworks, download, installed, missing,
/// failed, warning or done.
/// </summary>
public sealed record WorkshopDownloadProgress(string WorkshopId, string Phase, double? Percent, string Message);

public sealed record WorkshopCleanupResult(
    string WorkshopId,
    bool UnsubscribeApplied,
    bool DeletedFromDisk,
    string Message);

/// <summary>
/// Which mods a join used, on which server and when; the Mods page reads names and last use.
/// </summary>
public sealed record WorkshopUsageRecord(
    string WorkshopId,
    string Name,
    string ServerName,
    DateTimeOffset LastUsedAt);
