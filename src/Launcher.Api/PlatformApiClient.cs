/*
 * Wraps the platform's JSON endpoints for the launcher and turns the DTOs, read through the
 * source-generated PlatformApiJsonContext, into core model records via the private Map overloads.
 * Every request URL is built by Absolute from the normalized base URL, which SetBaseUrl can
 * replace at runtime. Two caches live in instance state: the launcher config task is shared by
 * concurrent callers and reused for sixty seconds, and the compact catalogue snapshot is reused
 * for thirty seconds and then revalidated with its ETag. Catalogue loading tries the streamed
 * snapshot endpoint first and, on an HTTP or JSON failure, pages through the server list 500 rows
 * at a time instead.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Api;

/// <summary>
/// Talks to the platform API. No authentication is required for any endpoint the custom
/// launcher uses — browsing, server details, the launch manifest and install reports all work
/// anonymously.
/// </summary>
public sealed partial class PlatformApiClient
{
    private const string ProductionBackupCatalogueUrl = "https://catalogue.example/serverlist/serverlist.json";

    /// <summary>
    /// Inside this window a cached snapshot is returned with no request at all; once it passes, the
    /// next load sends a conditional GET.
    /// </summary>
    private static readonly TimeSpan CatalogueSnapshotMaxAge = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Age is measured from when the request started (_configRequestedAt), not from when it
    /// finished.
    /// </summary>
    private static readonly TimeSpan ConfigMaxAge = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly Uri? _backupCatalogueUri;
    private string _baseUrl;
    /// <summary>
    /// These four snapshot fields are set together only after a snapshot has been fully parsed, and
    /// the snapshot is reused only when the requested URI equals _catalogueSnapshotUri.
    /// </summary>
    private CompactServerCatalogue? _catalogueSnapshot;
    private Uri? _catalogueSnapshotUri;
    private string? _catalogueSnapshotEtag;
    private DateTimeOffset? _catalogueSnapshotFetchedAt;
    /// <summary>
    /// Holds the in-flight or most recently finished config task so that concurrent callers share
    /// one HTTP request; read and written only under _configGate.
    /// </summary>
    private Task<LauncherConfigDto>? _configRequest;
    private DateTimeOffset _configRequestedAt;
    private readonly object _configGate = new();

    public PlatformApiClient(HttpClient http, string baseUrl, string? backupCatalogueUrl = null)
    {
        _http = http;
        // Normalizing once means Absolute can always join the base and a path with exactly one
        // slash.
        _baseUrl = NormalizeBaseUrl(baseUrl);
        _backupCatalogueUri = string.IsNullOrWhiteSpace(backupCatalogueUrl)
            ? null
            : new Uri(backupCatalogueUrl, UriKind.Absolute);
    }

    public string BaseUrl => _baseUrl;

    /// <summary>
    /// Cached state is not cleared: a snapshot from the old base misses because its URI differs,
    /// but a config task started under the old base is still returned until ConfigMaxAge passes.
    /// </summary>
    public void SetBaseUrl(string baseUrl) => _baseUrl = NormalizeBaseUrl(baseUrl);

    public static PlatformApiClient Create(string baseUrl)
    {
        // Decompression is set on the handler, so compressed catalogue bodies are inflated before
        // the stream reader sees them.
        var client = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
        });
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return new PlatformApiClient(client, baseUrl, LauncherApiDefaults.ResolveStaticServerListUrl(ProductionBackupCatalogueUrl));
    }

    // ---- Launcher config & announcements ------------------------------------

    public Task<LauncherConfigDto> GetConfigAsync(CancellationToken ct = default)
    {
        Task<LauncherConfigDto> request;
        lock (_configGate)
        {
            // Three cases: a successful task younger than sixty seconds is reused, an unfinished
            // task is shared, and anything else (none yet, faulted, cancelled or stale) starts a
            // new request. Example: a request started at t=0 that finishes at t=2 is served from
            // cache until t=60.
            if (_configRequest is { IsCompletedSuccessfully: true } completed
                && DateTimeOffset.UtcNow - _configRequestedAt < ConfigMaxAge)
            {
                request = completed;
            }
            else if (_configRequest is { IsCompleted: false } inFlight)
            {
                request = inFlight;
            }
            else
            {
                _configRequestedAt = DateTimeOffset.UtcNow;
                // The shared request deliberately ignores the caller's token, so one caller
                // cancelling cannot fail the task that every other caller is awaiting.
                _configRequest = _http.GetFromJsonAsync(
                    Absolute("v1/launcher/config"),
                    PlatformApiJsonContext.Default.LauncherConfigDto,
                    CancellationToken.None)!;
                request = _configRequest;
            }
        }

        // WaitAsync applies this caller's token only to its own wait; cancelling abandons the wait
        // while the shared request keeps running.
        return request.WaitAsync(ct);
    }

    public Task<List<AnnouncementDto>> ListAnnouncementsAsync(CancellationToken ct = default)
        => _http.GetFromJsonAsync(Absolute("v1/announcements?surface=launcher"), PlatformApiJsonContext.Default.ListAnnouncementDto, ct)!;

    /// <summary>Latest signed launcher release for the update banner. May throw if no release is published.</summary>
    public Task<LauncherReleaseDto> GetLatestReleaseAsync(CancellationToken ct = default)
        => _http.GetFromJsonAsync(Absolute("v1/launcher/releases/latest?channel=stable"), PlatformApiJsonContext.Default.LauncherReleaseDto, ct)!;

    // ---- Browsing ----------------------------------------------------------

    public async Task<PaginatedServers> ListServersAsync(
        string? search = null,
        string? cursor = null,
        int limit = 50,
        string sort = "players",
        bool onlineOnly = true,
        string? gameId = null,
        CancellationToken ct = default)
    {
        // Keeps the page size between 1 and 500, so 0 becomes 1 and 1000 becomes 500.
        limit = Math.Clamp(limit, 1, 500);
        // Optional parameters are appended only when given; a whitespace-only search, cursor or
        // game id is left out rather than sent empty.
        var path = $"v1/servers?sort={Uri.EscapeDataString(sort)}&limit={limit}";
        if (!string.IsNullOrWhiteSpace(gameId))
        {
            path += "&game=" + Uri.EscapeDataString(gameId);
        }

        if (onlineOnly)
        {
            path += "&online=true";
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            path += "&search=" + Uri.EscapeDataString(search);
        }

        if (!string.IsNullOrWhiteSpace(cursor))
        {
            path += "&cursor=" + Uri.EscapeDataString(cursor);
        }

        // A JSON null body becomes an empty page with no cursor, which also ends the paging loop
        // in the catalogue fallback.
        var dto = await _http.GetFromJsonAsync(Absolute(path), PlatformApiJsonContext.Default.PaginatedServersDto, ct)
                  ?? new PaginatedServersDto(new List<ServerDto>(), null, null);
        return new PaginatedServers(dto.Items.Select(Map).ToList(), dto.NextCursor, dto.TotalEstimate);
    }

    /// <summary>
    /// Cover-only sync that returns the catalogue as a plain list. It does not request rules/mod
    /// enrichment.
    /// </summary>
    public async Task<IReadOnlyList<ServerSummary>> SyncCatalogueAsync(
        IProgress<(int Loaded, int? Total)>? progress = null,
        CancellationToken ct = default)
    {
        // Copies the compact catalogue into a new list, so callers get a snapshot that later syncs
        // do not change.
        return (await SyncCompactCatalogueAsync(progress, ct)).ToList();
    }

    /// <summary>
    /// Loads the full public index into the native compact model. When the snapshot cannot be
    /// used, each 500-row page is mapped and dropped as it arrives, so the transient DTO list
    /// never has to hold the whole catalogue.
    /// </summary>
    private async Task<CompactServerCatalogue> SyncCompactCatalogueFromApiAsync(
        IProgress<(int Loaded, int? Total)>? progress,
        CancellationToken ct)
    {
        // Only HttpRequestException and JsonException lead to the paging fallback; cancellation by
        // the caller's token is rethrown, and any other exception propagates.
        try
        {
            return await DownloadCompactCatalogueSnapshotAsync(
                Absolute("v1/servers/catalogue.json"),
                progress,
                ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (HttpRequestException)
        {
            // Fall back to paging through the server list below.
        }
        catch (JsonException)
        {
            // Fall back to paging through the server list below.
        }

        // Starts with room for 4096 entries and is trimmed to its final size once paging ends.
        var all = new CompactServerCatalogue(4096);
        string? cursor = null;
        int? total = null;
        // Counts pages so the loop stops after at most 500 of them, which is 250,000 rows at 500
        // rows a page.
        var guard = 0;
        PaginatedServers page;
        do
        {
            ct.ThrowIfCancellationRequested();
            // Pages are requested sorted by id, with the default online-only filter still applied.
            page = await ListServersAsync(cursor: cursor, limit: 500, sort: "id", ct: ct);
            if (page.TotalEstimate is { } estimate)
            {
                total = estimate;
            }

            foreach (var item in page.Items)
            {
                // Each row goes straight into the compact model, so a page's DTO list can be
                // dropped as soon as it has been mapped.
                all.AddOrUpdate(item);
            }

            // Total stays at the last estimate the server sent; it is null until some page carries
            // one.
            progress?.Report((all.Count, total));
            cursor = page.NextCursor;
            guard++;
        } while (page.Items.Count != 0 && !string.IsNullOrEmpty(cursor) && guard < 500);

        all.TrimExcess();
        return all;
    }

    private async Task<CompactServerCatalogue> DownloadCompactCatalogueSnapshotAsync(
        Uri uri,
        IProgress<(int Loaded, int? Total)>? progress,
        CancellationToken ct)
    {
        // A fresh cached snapshot for the same URI is returned at once, and progress reports it as
        // fully loaded.
        if (_catalogueSnapshot is not null
            && uri == _catalogueSnapshotUri
            && _catalogueSnapshotFetchedAt is { } fetchedAt
            && DateTimeOffset.UtcNow - fetchedAt < CatalogueSnapshotMaxAge)
        {
            progress?.Report((_catalogueSnapshot.Count, _catalogueSnapshot.Count));
            return _catalogueSnapshot;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The ETag is sent only when a snapshot for this exact URI is already cached, so a 304 can
        // always be answered from memory.
        if (_catalogueSnapshot is not null
            && uri == _catalogueSnapshotUri
            && !string.IsNullOrWhiteSpace(_catalogueSnapshotEtag))
        {
            request.Headers.TryAddWithoutValidation("If-None-Match", _catalogueSnapshotEtag);
        }

        // ResponseHeadersRead lets the body be streamed into the reader instead of being buffered
        // whole; disposing the response releases the stream.
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct);

        // 304 means the cached snapshot is still current, so it is returned without reading a
        // body.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            if (_catalogueSnapshot is null)
            {
                // Raised as HttpRequestException so the caller falls back to paging.
                throw new HttpRequestException("Catalogue server returned 304 without a cached snapshot.");
            }

            // Refreshing the fetch time starts a new thirty-second window in which no request is
            // sent.
            _catalogueSnapshotFetchedAt = DateTimeOffset.UtcNow;
            progress?.Report((_catalogueSnapshot.Count, _catalogueSnapshot.Count));
            return _catalogueSnapshot;
        }

        // Any other non-success status throws HttpRequestException, which also sends the caller to
        // the paging fallback.
        response.EnsureSuccessStatusCode();

        int? snapshotTotal = null;
        // The server's posted row count becomes the progress total; a missing or non-numeric
        // header leaves it null.
        if (response.Headers.TryGetValues("X-Catalogue-Server-Count", out var countValues)
            && int.TryParse(countValues.FirstOrDefault(), out var postedCount))
        {
            snapshotTotal = postedCount;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var read = await CatalogueJsonStreamReader.ReadAsync(stream, snapshotTotal, progress, ct);
        // A body without the catalogue array is treated as malformed, which triggers the paging
        // fallback rather than returning an empty catalogue.
        if (!read.FoundCatalogueArray)
        {
            throw new JsonException("Catalogue snapshot did not contain an items array.");
        }

        // Because the cache is replaced only here, a failed or partial download leaves any earlier
        // snapshot in place.
        _catalogueSnapshot = read.Catalogue;
        _catalogueSnapshotUri = uri;
        // With no ETag header this is null, and the next load after expiry sends an unconditional
        // GET.
        _catalogueSnapshotEtag = response.Headers.ETag?.Tag;
        _catalogueSnapshotFetchedAt = DateTimeOffset.UtcNow;
        return read.Catalogue;
    }

    public async Task<ServerSummary?> GetServerAsync(string id, CancellationToken ct = default)
    {
        var dto = await _http.GetFromJsonAsync(Absolute($"v1/servers/{id}"), PlatformApiJsonContext.Default.ServerDto, ct);
        // A JSON null body yields null rather than throwing.
        return dto is null ? null : Map(dto);
    }

    public async Task<IReadOnlyList<ModReference>> GetServerModsAsync(string id, CancellationToken ct = default)
    {
        var list = await _http.GetFromJsonAsync(
            Absolute($"v1/servers/{Uri.EscapeDataString(id)}/mods"),
            PlatformApiJsonContext.Default.ListModReferenceDto,
            ct);
        // Null or empty results return a shared empty array; a mod's null dependency list is
        // mapped to an empty one.
        if (list is null || list.Count == 0) return Array.Empty<ModReference>();
        return list.Select(mod => new ModReference(mod.Provider, mod.ExternalId, mod.Name, mod.Required, mod.LoadOrder, mod.Dependencies ?? [])).ToList();
    }

    public async Task<ServerHistory?> GetServerHistoryAsync(
        string id,
        int hours = 7 * 24,
        CancellationToken ct = default)
    {
        // Limits the window to between one and thirty days: 1 becomes 24, 1000 becomes 720, and
        // the default stays at 168.
        hours = Math.Clamp(hours, 24, 720);
        var dto = await _http.GetFromJsonAsync(
            Absolute($"v1/servers/{Uri.EscapeDataString(id)}/history?hours={hours}"),
            PlatformApiJsonContext.Default.ServerHistoryDto,
            ct);
        if (dto is null) return null;

        return new ServerHistory(
            dto.GeneratedAt,
            dto.RangeHours,
            Map(dto.Last24Hours),
            Map(dto.Last7Days),
            dto.Points.Select(Map).ToList(),
            dto.CapacityChanges.Select(Map).ToList());
    }

    public async Task<ServerIntelligence?> GetServerIntelligenceAsync(
        string id,
        CancellationToken ct = default)
    {
        var dto = await _http.GetFromJsonAsync(
            Absolute($"v1/servers/{Uri.EscapeDataString(id)}/intelligence"),
            PlatformApiJsonContext.Default.ServerIntelligenceDto,
            ct);
        if (dto is null) return null;

        // Each window and series from the DTO is mapped one-to-one into the model; no values are
        // computed here.
        return new ServerIntelligence(
            dto.GeneratedAt,
            dto.CollectedSince,
            Map(dto.Windows.Last24Hours),
            Map(dto.Windows.Last7Days),
            Map(dto.Windows.Last30Days),
            new ServerIntelligenceCurrent(
                dto.Current.Players,
                dto.Current.MaxPlayers,
                dto.Current.TypicalPlayersThisHour,
                dto.Current.DeltaFromTypical,
                dto.Current.Trend),
            dto.HourlyProfile.Select(item => new ServerHourlyProfile(
                item.HourUtc,
                item.SampleCount,
                item.AvailabilityPercent,
                item.AveragePlayers,
                item.PeakPlayers)).ToList(),
            dto.Series.Last24Hours.Select(Map).ToList(),
            dto.Series.Last7Days.Select(Map).ToList(),
            dto.Series.Last30Days.Select(Map).ToList(),
            dto.CapacityChanges.Select(Map).ToList());
    }

    /// <summary>
    /// Asks the API to refresh the server's rules/reported mods server-side.
    /// Throws if the refresh itself failed.
    /// </summary>
    public async Task<ServerRefreshResult?> RefreshServerAsync(string id, CancellationToken ct = default)
    {
        // The refresh endpoint takes no payload, so an empty body is posted.
        using var emptyBody = new ByteArrayContent(Array.Empty<byte>());
        using var response = await _http.PostAsync(
            Absolute($"v1/servers/{Uri.EscapeDataString(id)}/refresh"),
            emptyBody,
            ct);
        // A failed refresh throws here, before any body is read.
        response.EnsureSuccessStatusCode();
        var dto = await response.Content.ReadFromJsonAsync(PlatformApiJsonContext.Default.ServerRefreshDto, ct);
        // A successful response without a server object yields null, and the other refresh fields
        // are dropped.
        if (dto?.Server == null) return null;
        return new ServerRefreshResult(dto.Online, dto.ModCount, dto.RulesError, Map(dto.Server));
    }

    public async Task<LaunchManifest?> GetLaunchManifestAsync(string serverId, CancellationToken ct = default)
    {
        var dto = await _http.GetFromJsonAsync(Absolute($"v1/servers/{serverId}/launch-manifest"), PlatformApiJsonContext.Default.LaunchManifestDto, ct);
        // A JSON null body yields null rather than throwing.
        return dto is null ? null : Map(dto);
    }

    public async Task<bool> ReportInstallAsync(string launcherVariant, string launcherVersion, string launcherOs, CancellationToken ct = default)
    {
        // Sent as a launcher_install event with three null fields; the launcher variant, version
        // and OS identify the install.
        var payload = JsonSerializer.Serialize(
            new AnalyticsEventRequestDto("launcher_install", null, null, null, launcherVariant, launcherVersion, launcherOs),
            PlatformApiJsonContext.Default.AnalyticsEventRequestDto);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(Absolute("v1/analytics/events"), content, ct);
        // An HTTP error status is returned as false instead of throwing, though connection
        // failures still throw.
        return response.IsSuccessStatusCode;
    }

    // ---- Helpers -----------------------------------------------------------

    private Uri Absolute(string relativePath) => new(_baseUrl + "/" + relativePath.TrimStart('/'));

    /// <summary>
    /// Rejects blank input, then trims whitespace and trailing slashes, so " x/ " becomes "x" and
    /// Absolute can add its own separator.
    /// </summary>
    private static string NormalizeBaseUrl(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("API base URL is required.", nameof(baseUrl));
        return baseUrl.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Tags are never read from the DTO; every summary gets the None value, and a missing endpoint
    /// stays null.
    /// </summary>
    private static ServerSummary Map(ServerDto server) => new(
        server.Id,
        server.Name,
        server.State,
        server.Region,
        server.Map,
        server.Players,
        server.MaxPlayers,
        server.Endpoint is null ? null : new ServerEndpoint(server.Endpoint.Host, server.Endpoint.GamePort, server.Endpoint.QueryPort),
        server.Verified,
        server.Modded,
        server.ModCount,
        server.GameId,
        DayZServerTags.None,
        server.QueuedPlayers);

    /// <summary>
    /// Copies each history sample's time, player counts and online flag unchanged.
    /// </summary>
    private static ServerHistoryPoint Map(ServerHistoryPointDto point) => new(
        point.At,
        point.Players,
        point.MaxPlayers,
        point.Online);

    /// <summary>
    /// Records a capacity change as its time with the old and new values.
    /// </summary>
    private static ServerCapacityChange Map(ServerCapacityChangeDto change) => new(
        change.At,
        change.From,
        change.To);

    private static ServerHistoryWindow Map(ServerHistoryWindowDto window) => new(
        window.SampleCount,
        window.AvailabilityPercent,
        window.AveragePlayers,
        window.PeakPlayers,
        window.PeakAt,
        window.BusiestHourUtc);

    /// <summary>
    /// Unlike the history window, this also carries the count of samples taken while the server was
    /// online.
    /// </summary>
    private static ServerIntelligenceWindow Map(ServerIntelligenceWindowDto window) => new(
        window.SampleCount,
        window.OnlineSampleCount,
        window.AvailabilityPercent,
        window.AveragePlayers,
        window.PeakPlayers,
        window.PeakAt,
        window.BusiestHourUtc);

    /// <summary>
    /// Mods are mapped the same way as in GetServerModsAsync, a null allowlisted-flag list
    /// becomes empty, and the signature is carried for the verifier.
    /// </summary>
    private static LaunchManifest Map(LaunchManifestDto manifest) => new(
        manifest.Version,
        manifest.Id,
        manifest.ServerId,
        manifest.GameId,
        manifest.IssuedAt,
        manifest.ExpiresAt,
        new StructuredLaunchFields(
            Address: manifest.Fields.Address,
            Port: manifest.Fields.Port,
            PasswordRequired: manifest.Fields.PasswordRequired,
            Mods: manifest.Fields.Mods.Select(mod => new ModReference(mod.Provider, mod.ExternalId, mod.Name, mod.Required, mod.LoadOrder, mod.Dependencies ?? [])).ToList(),
            ConnectProfile: manifest.Fields.ConnectProfile,
            ExtraAllowlistedFlags: manifest.Fields.ExtraAllowlistedFlags ?? []),
        manifest.Signature is null ? null : new LaunchManifestSignature(manifest.Signature.KeyId, manifest.Signature.Value));
}

/// <summary>
/// Wire shape of one server page: a null NextCursor ends paging, and a null TotalEstimate keeps the
/// previous total.
/// </summary>
public sealed record PaginatedServersDto(
    List<ServerDto> Items,
    string? NextCursor,
    int? TotalEstimate);
