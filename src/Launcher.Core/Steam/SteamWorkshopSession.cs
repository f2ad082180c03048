using Steamworks;

namespace Launcher.Core.Steam;

/// <summary>
/// What Steam reports about one Workshop item.
/// </summary>
public sealed record SteamWorkshopItemMetadata(
    string Title,
    string? PreviewImageUrl,
    bool IsSubscribed,
    bool IsInstalled,
    bool NeedsUpdate,
    long SizeBytes);

/// <summary>
/// A Steamworks connection for one app's Workshop. A session that does not own the client
/// instance leaves it running when disposed.
/// </summary>
public class SteamWorkshopSession(uint appId, bool ownsInstance = true) : IDisposable
{
    private bool _initializedHere;

    public uint AppId => appId;

    /// <summary>Connects to the running Steam client; error says why not.</summary>
    public bool TryInitialize(out string? error)
    {
        error = null;
        if (SteamClient.IsValid && SteamClient.AppId == appId)
            return true;
        try
        {
            SteamClient.Init(appId);
            _initializedHere = true;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Metadata by Workshop id for the items Steam knows; unknown ids are left out.</summary>
    public async Task<IReadOnlyDictionary<string, SteamWorkshopItemMetadata>> GetWorkshopItemMetadataAsync(
        IReadOnlyList<ulong> publishedFileIds,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<string, SteamWorkshopItemMetadata>(StringComparer.Ordinal);
        foreach (var id in publishedFileIds)
        {
            if (await SteamUGC.QueryItemAsync(id, cancellationToken) is { } item)
            {
                result[id.ToString()] = new SteamWorkshopItemMetadata(
                    item.Title, item.PreviewImageUrl, item.IsSubscribed, item.IsInstalled, item.NeedsUpdate, item.SizeBytes);
            }
        }
        return result;
    }

    /// <summary>
    /// Subscribes to the item and downloads it unless it is installed and current; progress runs
    /// from 0 to 1.
    /// </summary>
    public async Task<bool> EnsureWorkshopItemAsync(
        ulong publishedFileId,
        Action<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var item = await SteamUGC.QueryItemAsync(publishedFileId, cancellationToken);
        if (item is null || !await SteamUGC.SubscribeAsync(publishedFileId))
            return false;
        if (item is { IsInstalled: true, NeedsUpdate: false })
        {
            progress?.Invoke(1);
            return true;
        }
        return await SteamUGC.DownloadAsync(publishedFileId, value => progress?.Invoke(value), cancellationToken);
    }

    public Task<bool> UnsubscribeWorkshopItemAsync(ulong publishedFileId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return SteamUGC.UnsubscribeAsync(publishedFileId);
    }

    public void Dispose()
    {
        if (ownsInstance && _initializedHere)
            SteamClient.Shutdown();
        _initializedHere = false;
        GC.SuppressFinalize(this);
    }
}
