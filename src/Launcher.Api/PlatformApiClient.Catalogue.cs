using System.Net.Http.Json;
using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Api;

public sealed partial class PlatformApiClient
{
    /// <summary>
    /// Loads the whole catalogue from the API (snapshot, else paging); when both fail, the static
    /// server list at the backup address is read instead.
    /// </summary>
    public async Task<CompactServerCatalogue> SyncCompactCatalogueAsync(
        IProgress<(int Loaded, int? Total)>? progress = null,
        CancellationToken ct = default)
    {
        try
        {
            return await SyncCompactCatalogueFromApiAsync(progress, ct);
        }
        catch (Exception ex) when (_backupCatalogueUri is not null && ex is HttpRequestException or JsonException
                                   && !ct.IsCancellationRequested)
        {
            return await DownloadCompactCatalogueSnapshotAsync(_backupCatalogueUri, progress, ct);
        }
    }

    /// <summary>
    /// The summary for an id from the given catalogue. A <c>steam:host:queryPort</c> id is found
    /// by its query endpoint. With requireRules, a modded row whose mods were never read (no mod
    /// count) is not returned.
    /// </summary>
    public ServerSummary? GetCompactServer(CompactServerCatalogue catalogue, string id, bool requireRules)
    {
        var server = catalogue.Get(id);
        if (server is null && id.StartsWith("steam:", StringComparison.OrdinalIgnoreCase))
        {
            var separator = id.LastIndexOf(':');
            var host = id[6..Math.Max(6, separator)];
            if (separator > 6 && int.TryParse(id[(separator + 1)..], out var queryPort)
                && catalogue.TryFindByQueryEndpoint(host, queryPort, out var found))
            {
                server = found;
            }
        }

        return requireRules && server is { Modded: true, ModCount: 0 } ? null : server;
    }

    /// <summary>
    /// Signed join data for a server from the static server list, or null when the list lacks it.
    /// </summary>
    public async Task<LaunchManifest?> GetStaticLaunchManifestAsync(string serverId, CancellationToken ct = default)
    {
        if (_backupCatalogueUri is null)
            return null;
        var list = await _http.GetFromJsonAsync(_backupCatalogueUri, PlatformApiJsonContext.Default.StaticServerListDto, ct);
        var manifest = list?.Manifests?.FirstOrDefault(item => string.Equals(item.ServerId, serverId, StringComparison.Ordinal));
        return manifest is null ? null : Map(manifest);
    }
}
