namespace Launcher.Core.Models;

/// <summary>
/// The state of one readiness check.
/// </summary>
public enum PreflightCheckState
{
    Pass,
    Warning,
    Block,
    Unknown,
}

public sealed record PreflightCheck(string Key, string Label, PreflightCheckState State, string Detail);

/// <summary>
/// The readiness of a server: CanPrepareAndLaunch is false when a check blocks, and
/// IsReady is true when nothing needs preparing either.
/// </summary>
public sealed record ServerPreflightResult(
    string ServerId,
    IReadOnlyList<PreflightCheck> Checks,
    WorkshopModPlan WorkshopPlan,
    bool CanPrepareAndLaunch,
    bool IsReady,
    string Summary);

/// <summary>
/// What a server looked like at the last successful join, for "changes since your visit".
/// </summary>
public sealed record ServerVisitSnapshot(
    string ServerId,
    string Name,
    string Map,
    int MaxPlayers,
    IReadOnlyList<string> WorkshopModIds,
    DateTimeOffset RecordedAt);
