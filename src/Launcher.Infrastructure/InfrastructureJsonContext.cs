using System.Text.Json.Serialization;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(DiagnosticDetails))]
[JsonSerializable(typeof(List<ServerVisitSnapshot>))]
[JsonSerializable(typeof(List<WorkshopUsageRecord>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(CatalogueCacheWriteDocument))]
internal partial class InfrastructureJsonContext : JsonSerializerContext;
