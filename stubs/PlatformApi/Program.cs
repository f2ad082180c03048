/*
 * STAND-IN for the platform API: a small ASP.NET Core minimal API that plays the platform on this
 * machine (start it with --urls http://127.0.0.1:PORT and point TALDANO_API_BASE_URL at it). Every
 * answer is computed from platform-data.json: servers with their mods and timestamped player
 * samples, the launcher config and the latest release. The samples are replayed as if the newest
 * one was taken when the stand-in started. Launch manifests are signed with the stand-in's own
 * key (manifest-signing-key.pem), whose public half is the one Launcher.Core trusts. Analytics
 * events are printed to standard output.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Core.Security;

// At start it reads the data file, imports the ECDSA signing key and builds the release zip and
// catalogue body once, tagging the catalogue with the first 16 hex digits of its SHA-256 so a
// matching If-None-Match gets 304. Per-server routes find a server by exact ordinal id and answer
// 404 otherwise. The list route filters by game, online flag and name or map text, sorts by
// current players unless sort is name or id, and pages by a numeric offset cursor with a limit
// clamped to 1..500. History and intelligence summarise sample windows through Window,
// CapacityChanges and Trend.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var dataPath = Environment.GetEnvironmentVariable("PLATFORM_STANDIN_DATA") ?? Path.Combine(AppContext.BaseDirectory, "platform-data.json");
var data = PlatformData.Load(dataPath);
var signingKey = ECDsa.Create();
signingKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "manifest-signing-key.pem")));
var json = PlatformApiJsonContext.Default;

var releaseZip = BuildReleaseZip(data.Release.Version);
var catalogue = BuildCatalogueBody();
var catalogueEtag = "\"" + Convert.ToHexString(SHA256.HashData(catalogue))[..16] + "\"";

app.MapGet("/v1/launcher/config", () => Results.Json(
    new LauncherConfigDto(data.Discord, new LauncherFeaturesDto(data.WorkshopDownloads)), json.LauncherConfigDto));

app.MapGet("/v1/announcements", () => Results.Json(data.Announcements, json.ListAnnouncementDto));

app.MapGet("/v1/launcher/releases/latest", (HttpRequest request) => Results.Json(
    new LauncherReleaseDto(
        data.Release.Version,
        $"{request.Scheme}://{request.Host}/downloads/launcher-{data.Release.Version}.zip",
        Convert.ToHexString(SHA256.HashData(releaseZip)).ToLowerInvariant(),
        data.Release.Notes,
        data.Now),
    json.LauncherReleaseDto));

app.MapGet("/downloads/{file}", (string file) =>
    file == $"launcher-{data.Release.Version}.zip" ? Results.File(releaseZip, "application/zip") : Results.NotFound());

app.MapGet("/v1/servers", (string? sort, int? limit, string? cursor, string? game, bool? online, string? search) =>
{
    IEnumerable<PlatformServer> rows = data.Servers;
    if (!string.IsNullOrWhiteSpace(game))
        rows = rows.Where(server => string.Equals(server.GameId, game, StringComparison.OrdinalIgnoreCase));
    if (online == true)
        rows = rows.Where(server => server.IsOnline);
    if (!string.IsNullOrWhiteSpace(search))
        rows = rows.Where(server => server.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                                    || server.Map.Contains(search, StringComparison.OrdinalIgnoreCase));
    rows = sort switch
    {
        "name" => rows.OrderBy(server => server.Name, StringComparer.OrdinalIgnoreCase),
        "id" => rows.OrderBy(server => server.Id, StringComparer.Ordinal),
        _ => rows.OrderByDescending(server => server.Latest(data.Now).Players).ThenBy(server => server.Id, StringComparer.Ordinal),
    };
    var matching = rows.ToList();
    var offset = int.TryParse(cursor, out var parsed) ? Math.Max(0, parsed) : 0;
    var size = Math.Clamp(limit ?? 50, 1, 500);
    var page = matching.Skip(offset).Take(size).Select(ToDto).ToList();
    var next = offset + size < matching.Count ? (offset + size).ToString() : null;
    return Results.Json(new PaginatedServersDto(page, next, matching.Count), json.PaginatedServersDto);
});

app.MapGet("/v1/servers/catalogue.json", (HttpRequest request, HttpResponse response) =>
{
    response.Headers.ETag = catalogueEtag;
    if (request.Headers.IfNoneMatch.ToString() == catalogueEtag)
        return Results.StatusCode(StatusCodes.Status304NotModified);
    response.Headers["X-Catalogue-Server-Count"] = data.Servers.Count.ToString();
    return Results.Bytes(catalogue, "application/json");
});

app.MapGet("/v1/servers/{id}", (string id) =>
    Find(id) is { } server ? Results.Json(ToDto(server), json.ServerDto) : Results.NotFound());

app.MapGet("/v1/servers/{id}/mods", (string id) =>
    Find(id) is { } server ? Results.Json(server.Mods, json.ListModReferenceDto) : Results.NotFound());

app.MapGet("/v1/servers/{id}/history", (string id, int? hours) =>
{
    if (Find(id) is not { } server)
        return Results.NotFound();
    var range = Math.Clamp(hours ?? 168, 24, 720);
    var points = server.Since(data.Now, TimeSpan.FromHours(range));
    return Results.Json(new ServerHistoryDto(
        data.Now,
        range,
        ToHistoryWindow(Window(server.Since(data.Now, TimeSpan.FromHours(24)))),
        ToHistoryWindow(Window(server.Since(data.Now, TimeSpan.FromDays(7)))),
        points.Select(ToPoint).ToList(),
        CapacityChanges(points)), json.ServerHistoryDto);
});

app.MapGet("/v1/servers/{id}/intelligence", (string id) =>
{
    if (Find(id) is not { } server)
        return Results.NotFound();
    var day = server.Since(data.Now, TimeSpan.FromHours(24));
    var week = server.Since(data.Now, TimeSpan.FromDays(7));
    var month = server.Since(data.Now, TimeSpan.FromDays(30));
    var latest = server.Latest(data.Now);
    var typical = AveragePlayers(month.Where(sample => sample.At.UtcDateTime.Hour == data.Now.UtcDateTime.Hour));
    return Results.Json(new ServerIntelligenceDto(
        data.Now,
        month.Count > 0 ? month[0].At : null,
        new ServerIntelligenceWindowsDto(Window(day), Window(week), Window(month)),
        new ServerIntelligenceCurrentDto(
            latest.Players,
            latest.MaxPlayers,
            typical,
            typical is { } usual ? latest.Players - usual : null,
            Trend(month)),
        Enumerable.Range(0, 24).Select(hour =>
        {
            var atHour = month.Where(sample => sample.At.UtcDateTime.Hour == hour).ToList();
            var window = Window(atHour);
            return new ServerHourlyProfileDto(hour, atHour.Count, window.AvailabilityPercent, window.AveragePlayers, window.PeakPlayers);
        }).ToList(),
        new ServerIntelligenceSeriesDto(day.Select(ToPoint).ToList(), week.Select(ToPoint).ToList(), month.Select(ToPoint).ToList()),
        CapacityChanges(month)), json.ServerIntelligenceDto);
});

app.MapPost("/v1/servers/{id}/refresh", (string id) =>
    Find(id) is { } server
        ? Results.Json(new ServerRefreshDto(server.IsOnline, server.Mods.Count, server.IsOnline ? null : "Server did not answer the rules query", ToDto(server)), json.ServerRefreshDto)
        : Results.NotFound());

app.MapGet("/v1/servers/{id}/launch-manifest", (string id) =>
    Find(id) is { } server ? Results.Json(SignedManifest(server, TimeSpan.FromMinutes(5)), json.LaunchManifestDto) : Results.NotFound());

app.MapGet("/serverlist/serverlist.json", () => Results.Json(
    new StaticServerListDto(
        data.Now,
        data.Servers.Select(ToDto).ToList(),
        data.Servers.Select(server => SignedManifest(server, TimeSpan.FromDays(1))).ToList()),
    json.StaticServerListDto));

app.MapPost("/v1/analytics/events", async (HttpRequest request) =>
{
    var analyticsEvent = await request.ReadFromJsonAsync(json.AnalyticsEventRequestDto);
    if (analyticsEvent is null)
        return Results.BadRequest();
    Console.WriteLine("analytics: " + JsonSerializer.Serialize(analyticsEvent, json.AnalyticsEventRequestDto));
    return Results.Accepted();
});

app.Run();

PlatformServer? Find(string id) => data.Servers.FirstOrDefault(server => string.Equals(server.Id, id, StringComparison.Ordinal));

ServerDto ToDto(PlatformServer server)
{
    var latest = server.Latest(data.Now);
    return new ServerDto(
        server.Id, server.Name, server.IsOnline ? "online" : "offline", server.Region, server.Map,
        server.IsOnline ? latest.Players : 0, latest.MaxPlayers,
        new ServerEndpointDto(server.Host, server.GamePort, server.QueryPort),
        server.Verified, server.Mods.Count > 0, server.Mods.Count, server.GameId, server.QueuedPlayers);
}

LaunchManifestDto SignedManifest(PlatformServer server, TimeSpan lifetime)
{
    var manifest = new LaunchManifest(
        LaunchManifestVerifier.SupportedVersion,
        $"manifest-{server.Id}-{data.Now.ToUnixTimeSeconds()}",
        server.Id,
        server.GameId,
        DateTimeOffset.UtcNow,
        DateTimeOffset.UtcNow.Add(lifetime),
        new StructuredLaunchFields(
            server.Host,
            server.GamePort,
            server.PasswordRequired,
            server.Mods.Select(mod => new ModReference(mod.Provider, mod.ExternalId, mod.Name, mod.Required, mod.LoadOrder, mod.Dependencies ?? [])).ToList(),
            null,
            []));
    var signature = signingKey.SignData(LaunchManifestVerifier.CanonicalPayload(manifest), HashAlgorithmName.SHA256);
    return new LaunchManifestDto(
        manifest.Version, manifest.Id, manifest.ServerId, manifest.GameId, manifest.IssuedAt, manifest.ExpiresAt,
        new LaunchFieldsDto(server.Host, server.GamePort, server.PasswordRequired, server.Mods, null, []),
        new LaunchManifestSignatureDto(data.SigningKeyId, Convert.ToBase64String(signature)));
}

byte[] BuildCatalogueBody()
{
    using var buffer = new MemoryStream();
    using (var writer = new Utf8JsonWriter(buffer))
    {
        writer.WriteStartObject();
        writer.WriteString("generatedAt", data.Now);
        writer.WriteNumber("total", data.Servers.Count);
        writer.WriteStartArray("servers");
        foreach (var server in data.Servers)
            JsonSerializer.Serialize(writer, ToDto(server), json.ServerDto);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
    return buffer.ToArray();
}

static byte[] BuildReleaseZip(string version)
{
    using var buffer = new MemoryStream();
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
    {
        using var writer = new StreamWriter(zip.CreateEntry("RELEASE.txt").Open(), Encoding.UTF8);
        writer.Write($"Stand-in launcher release {version}");
    }
    return buffer.ToArray();
}

static ServerHistoryPointDto ToPoint(PlatformSample sample) => new(sample.At, sample.Players, sample.MaxPlayers, sample.Online);

static ServerHistoryWindowDto ToHistoryWindow(ServerIntelligenceWindowDto window) => new(
    window.SampleCount, window.AvailabilityPercent, window.AveragePlayers, window.PeakPlayers, window.PeakAt, window.BusiestHourUtc);

static double? AveragePlayers(IEnumerable<PlatformSample> samples)
{
    var online = samples.Where(sample => sample.Online).ToList();
    return online.Count == 0 ? null : Math.Round(online.Average(sample => sample.Players), 1);
}

static ServerIntelligenceWindowDto Window(IReadOnlyList<PlatformSample> samples)
{
    var online = samples.Where(sample => sample.Online).ToList();
    var peak = online.MaxBy(sample => sample.Players);
    int? busiestHour = online.Count == 0
        ? null
        : online.GroupBy(sample => sample.At.UtcDateTime.Hour).MaxBy(hour => hour.Average(sample => sample.Players))!.Key;
    return new ServerIntelligenceWindowDto(
        samples.Count,
        online.Count,
        samples.Count == 0 ? null : Math.Round(online.Count * 100.0 / samples.Count, 1),
        AveragePlayers(online),
        peak?.Players,
        peak?.At,
        busiestHour);
}

static List<ServerCapacityChangeDto> CapacityChanges(IReadOnlyList<PlatformSample> samples) =>
    samples.Zip(samples.Skip(1))
        .Where(pair => pair.First.MaxPlayers != pair.Second.MaxPlayers)
        .Select(pair => new ServerCapacityChangeDto(pair.Second.At, pair.First.MaxPlayers, pair.Second.MaxPlayers))
        .ToList();

// Compares the mean of the newest three online samples with the three before them.
static string Trend(IReadOnlyList<PlatformSample> samples)
{
    var online = samples.Where(sample => sample.Online).TakeLast(6).ToList();
    if (online.Count < 6)
        return "unknown";
    var delta = online.Skip(3).Average(sample => sample.Players) - online.Take(3).Average(sample => sample.Players);
    return delta > 2 ? "rising" : delta < -2 ? "falling" : "steady";
}

internal sealed record PlatformSample(DateTimeOffset At, int Players, int MaxPlayers, bool Online);

internal sealed record PlatformServer(
    string Id, string GameId, string Name, bool IsOnline, string Region, string Map, string Host, int GamePort,
    int? QueryPort, bool Verified, bool PasswordRequired, int? QueuedPlayers, List<ModReferenceDto> Mods,
    List<PlatformSample> Samples)
{
    /// <summary>Samples taken within the window before now, oldest first.</summary>
    public List<PlatformSample> Since(DateTimeOffset now, TimeSpan window) =>
        Samples.Where(sample => sample.At > now - window && sample.At <= now).ToList();

    public PlatformSample Latest(DateTimeOffset now) =>
        Samples.LastOrDefault(sample => sample.At <= now) ?? new PlatformSample(now, 0, 0, false);
}

internal sealed record PlatformRelease(string Version, string? Notes);

internal sealed record PlatformData(
    string SigningKeyId, DiscordConfigDto Discord, bool WorkshopDownloads, PlatformRelease Release,
    List<AnnouncementDto> Announcements, List<PlatformServer> Servers)
{
    public DateTimeOffset Now { get; private init; }

    /// <summary>
    /// Reads the data file and moves every sample forward so the newest one is now.
    /// </summary>
    public static PlatformData Load(string path)
    {
        var loaded = JsonSerializer.Deserialize<PlatformData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                     ?? throw new InvalidDataException("Empty platform data file.");
        var now = DateTimeOffset.UtcNow;
        var newest = loaded.Servers.SelectMany(server => server.Samples).Max(sample => sample.At);
        var shift = now - newest;
        return loaded with
        {
            Now = now,
            Servers = loaded.Servers
                .Select(server => server with
                {
                    Samples = server.Samples.Select(sample => sample with { At = sample.At + shift }).OrderBy(sample => sample.At).ToList(),
                })
                .ToList(),
        };
    }
}
