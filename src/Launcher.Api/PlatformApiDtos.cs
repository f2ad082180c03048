namespace Launcher.Api;

// Wire shapes of the platform API, read and written through PlatformApiJsonContext (camelCase).

public sealed record ServerEndpointDto(string Host, int GamePort, int? QueryPort);

public sealed record ServerDto(
    string Id,
    string Name,
    string State,
    string Region,
    string Map,
    int Players,
    int MaxPlayers,
    ServerEndpointDto? Endpoint,
    bool Verified,
    bool Modded,
    int ModCount,
    string GameId = "dayz",
    int? QueuedPlayers = null);

public sealed record ModReferenceDto(
    string Provider,
    string ExternalId,
    string Name,
    bool Required,
    int LoadOrder,
    List<string>? Dependencies);

public sealed record DiscordConfigDto(bool Enabled, string? ApplicationId, string? LargeImageKey);

public sealed record LauncherFeaturesDto(bool WorkshopDownloads);

public sealed record LauncherConfigDto(DiscordConfigDto? Discord, LauncherFeaturesDto Features);

public sealed record AnnouncementDto(string Id, string Title, string Body, DateTimeOffset PublishedAt);

/// <summary>
/// The newest published launcher release; Sha256 is the hex digest of the download.
/// </summary>
public sealed record LauncherReleaseDto(string Version, string? DownloadUrl, string? Sha256, string? Notes, DateTimeOffset PublishedAt);

public sealed record ServerHistoryPointDto(DateTimeOffset At, int Players, int MaxPlayers, bool Online);

public sealed record ServerCapacityChangeDto(DateTimeOffset At, int From, int To);

public sealed record ServerHistoryWindowDto(
    int SampleCount,
    double? AvailabilityPercent,
    double? AveragePlayers,
    int? PeakPlayers,
    DateTimeOffset? PeakAt,
    int? BusiestHourUtc);

public sealed record ServerHistoryDto(
    DateTimeOffset GeneratedAt,
    int RangeHours,
    ServerHistoryWindowDto Last24Hours,
    ServerHistoryWindowDto Last7Days,
    List<ServerHistoryPointDto> Points,
    List<ServerCapacityChangeDto> CapacityChanges);

public sealed record ServerIntelligenceWindowDto(
    int SampleCount,
    int OnlineSampleCount,
    double? AvailabilityPercent,
    double? AveragePlayers,
    int? PeakPlayers,
    DateTimeOffset? PeakAt,
    int? BusiestHourUtc);

public sealed record ServerIntelligenceWindowsDto(
    ServerIntelligenceWindowDto Last24Hours,
    ServerIntelligenceWindowDto Last7Days,
    ServerIntelligenceWindowDto Last30Days);

public sealed record ServerIntelligenceCurrentDto(
    int? Players,
    int? MaxPlayers,
    double? TypicalPlayersThisHour,
    double? DeltaFromTypical,
    string Trend);

public sealed record ServerHourlyProfileDto(
    int HourUtc,
    int SampleCount,
    double? AvailabilityPercent,
    double? AveragePlayers,
    int? PeakPlayers);

public sealed record ServerIntelligenceSeriesDto(
    List<ServerHistoryPointDto> Last24Hours,
    List<ServerHistoryPointDto> Last7Days,
    List<ServerHistoryPointDto> Last30Days);

public sealed record ServerIntelligenceDto(
    DateTimeOffset GeneratedAt,
    DateTimeOffset? CollectedSince,
    ServerIntelligenceWindowsDto Windows,
    ServerIntelligenceCurrentDto Current,
    List<ServerHourlyProfileDto> HourlyProfile,
    ServerIntelligenceSeriesDto Series,
    List<ServerCapacityChangeDto> CapacityChanges);

public sealed record ServerRefreshDto(bool Online, int ModCount, string? RulesError, ServerDto? Server);

public sealed record LaunchFieldsDto(
    string Address,
    int Port,
    bool PasswordRequired,
    List<ModReferenceDto> Mods,
    string? ConnectProfile,
    List<string>? ExtraAllowlistedFlags);

public sealed record LaunchManifestSignatureDto(string KeyId, string Value);

public sealed record LaunchManifestDto(
    int Version,
    string Id,
    string ServerId,
    string GameId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    LaunchFieldsDto Fields,
    LaunchManifestSignatureDto? Signature);

/// <summary>
/// The platform's static server list: the catalogue rows and a signed manifest per server.
/// </summary>
public sealed record StaticServerListDto(DateTimeOffset GeneratedAt, List<ServerDto> Servers, List<LaunchManifestDto>? Manifests);

public sealed record AnalyticsEventRequestDto(
    string EventName,
    string? ServerId,
    string? GameId,
    string? SessionId,
    string? LauncherVariant,
    string? LauncherVersion,
    string? LauncherOs);
