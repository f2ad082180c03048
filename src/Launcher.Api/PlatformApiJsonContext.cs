using System.Text.Json.Serialization;

namespace Launcher.Api;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(LauncherConfigDto))]
[JsonSerializable(typeof(List<AnnouncementDto>))]
[JsonSerializable(typeof(LauncherReleaseDto))]
[JsonSerializable(typeof(PaginatedServersDto))]
[JsonSerializable(typeof(ServerDto))]
[JsonSerializable(typeof(List<ModReferenceDto>))]
[JsonSerializable(typeof(ServerHistoryDto))]
[JsonSerializable(typeof(ServerIntelligenceDto))]
[JsonSerializable(typeof(ServerRefreshDto))]
[JsonSerializable(typeof(LaunchManifestDto))]
[JsonSerializable(typeof(StaticServerListDto))]
[JsonSerializable(typeof(AnalyticsEventRequestDto))]
public sealed partial class PlatformApiJsonContext : JsonSerializerContext;
