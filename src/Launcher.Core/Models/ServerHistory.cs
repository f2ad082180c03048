namespace Launcher.Core.Models;

public sealed record ServerHistoryPoint(DateTimeOffset At, int Players, int MaxPlayers, bool Online);

public sealed record ServerCapacityChange(DateTimeOffset At, int From, int To);

/// <summary>
/// Aggregates of one history window; the nullable values are unknown without samples.
/// </summary>
public sealed record ServerHistoryWindow(
    int SampleCount,
    double? AvailabilityPercent,
    double? AveragePlayers,
    int? PeakPlayers,
    DateTimeOffset? PeakAt,
    int? BusiestHourUtc);

public sealed record ServerHistory(
    DateTimeOffset GeneratedAt,
    int RangeHours,
    ServerHistoryWindow Last24Hours,
    ServerHistoryWindow Last7Days,
    IReadOnlyList<ServerHistoryPoint> Points,
    IReadOnlyList<ServerCapacityChange> CapacityChanges);

public sealed record ServerIntelligenceWindow(
    int SampleCount,
    int OnlineSampleCount,
    double? AvailabilityPercent,
    double? AveragePlayers,
    int? PeakPlayers,
    DateTimeOffset? PeakAt,
    int? BusiestHourUtc);

/// <summary>
/// The latest sample against the usual population at this hour; Trend is rising, falling,
/// steady or unknown.
/// </summary>
public sealed record ServerIntelligenceCurrent(
    int? Players,
    int? MaxPlayers,
    double? TypicalPlayersThisHour,
    double? DeltaFromTypical,
    string Trend);

public sealed record ServerHourlyProfile(
    int HourUtc,
    int SampleCount,
    double? AvailabilityPercent,
    double? AveragePlayers,
    int? PeakPlayers);

public sealed record ServerIntelligence(
    DateTimeOffset GeneratedAt,
    DateTimeOffset? CollectedSince,
    ServerIntelligenceWindow Last24Hours,
    ServerIntelligenceWindow Last7Days,
    ServerIntelligenceWindow Last30Days,
    ServerIntelligenceCurrent Current,
    IReadOnlyList<ServerHourlyProfile> HourlyProfile,
    IReadOnlyList<ServerHistoryPoint> Last24HourPoints,
    IReadOnlyList<ServerHistoryPoint> Last7DayPoints,
    IReadOnlyList<ServerHistoryPoint> Last30DayPoints,
    IReadOnlyList<ServerCapacityChange> CapacityChanges);
