/*
 * STAND-IN for the Steam client API (namespace Steamworks): only the members the launcher's
 * Steamworks sessions and its startup ownership gate call. Without the setting STEAM_STANDIN_DIR
 * it answers as Steam not running. With it, it acts as a running Steam client whose Workshop items
 * are folders $STEAM_STANDIN_DIR/<appId>/<itemId>/, each with <itemId>.json beside it
 * ({"title", "previewUrl", "updated"}). Subscriptions are kept in <appId>/subscribed.txt and
 * downloads are copied into the Steam library under HOME (~/.steam/steam). Game ownership always
 * answers not owned: it is a purchase check.
 */
using System.Text.Json;

namespace Steamworks;

public static class SteamClient
{
    private static bool _initialized;

    /// <summary>True while initialized and the client is still running.</summary>
    public static bool IsValid => _initialized && RunningDirectory is not null;
    public static uint AppId { get; private set; }

    private static string? RunningDirectory =>
        Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR") is { Length: > 0 } directory && Directory.Exists(directory)
            ? directory
            : null;

    internal static string StandInDirectory => RunningDirectory ?? throw new InvalidOperationException("Steam is not running.");

    /// <summary>Connects to the running client for an app; throws when Steam is not running.</summary>
    public static void Init(uint appId)
    {
        _ = StandInDirectory;
        AppId = appId;
        _initialized = true;
    }

    public static void Shutdown() => _initialized = false;
}

public static class SteamApps
{
    /// <summary>Whether the signed-in account owns the app. The stand-in owns nothing.</summary>
    public static bool IsSubscribedToApp(uint appId)
    {
        EnsureValid();
        return false;
    }

    internal static void EnsureValid()
    {
        if (!SteamClient.IsValid)
            throw new InvalidOperationException("SteamClient is not initialized.");
    }
}

/// <summary>A Workshop item as the client reports it.</summary>
public sealed record WorkshopItem(
    ulong Id,
    string Title,
    string? PreviewImageUrl,
    long SizeBytes,
    DateTimeOffset Updated,
    bool IsSubscribed,
    bool IsInstalled,
    bool NeedsUpdate);

public static class SteamUGC
{
    /// <summary>The item's details, or null when the Workshop has no such item.</summary>
    public static Task<WorkshopItem?> QueryItemAsync(ulong id, CancellationToken cancellationToken = default)
    {
        SteamApps.EnsureValid();
        cancellationToken.ThrowIfCancellationRequested();
        var source = SourceDirectory(id);
        if (!Directory.Exists(source))
            return Task.FromResult<WorkshopItem?>(null);

        var details = File.Exists(source + ".json")
            ? JsonSerializer.Deserialize<ItemDetails>(File.ReadAllText(source + ".json"), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            : null;
        var updated = details?.Updated ?? Directory.GetLastWriteTimeUtc(source);
        var installed = InstalledDirectory(id);
        var isInstalled = Directory.Exists(installed);
        var installedAt = isInstalled ? NewestWrite(installed) : DateTimeOffset.MinValue;
        return Task.FromResult<WorkshopItem?>(new WorkshopItem(
            id,
            details?.Title ?? id.ToString(),
            details?.PreviewUrl,
            Files(source).Sum(file => new FileInfo(file).Length),
            updated,
            Subscriptions().Contains(id.ToString()),
            isInstalled,
            isInstalled && installedAt < updated));
    }

    public static Task<bool> SubscribeAsync(ulong id)
    {
        SteamApps.EnsureValid();
        if (!Directory.Exists(SourceDirectory(id)))
            return Task.FromResult(false);
        var subscriptions = Subscriptions();
        subscriptions.Add(id.ToString());
        File.WriteAllLines(SubscriptionsFile, subscriptions);
        return Task.FromResult(true);
    }

    public static Task<bool> UnsubscribeAsync(ulong id)
    {
        SteamApps.EnsureValid();
        var subscriptions = Subscriptions();
        var removed = subscriptions.Remove(id.ToString());
        File.WriteAllLines(SubscriptionsFile, subscriptions);
        return Task.FromResult(removed);
    }

    /// <summary>
    /// Copies a subscribed item into the Steam library's content folder, reporting 0..1 per file.
    /// </summary>
    public static async Task<bool> DownloadAsync(ulong id, Action<float>? progress = null, CancellationToken cancellationToken = default)
    {
        SteamApps.EnsureValid();
        var source = SourceDirectory(id);
        if (!Directory.Exists(source) || !Subscriptions().Contains(id.ToString()))
            return false;

        var target = InstalledDirectory(id);
        if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);
        var files = Files(source).ToList();
        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = Path.Combine(target, Path.GetRelativePath(source, files[i]));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (var input = File.OpenRead(files[i]))
            await using (var output = File.Create(destination))
                await input.CopyToAsync(output, cancellationToken);
            progress?.Invoke((i + 1f) / files.Count);
        }
        Directory.CreateDirectory(target);
        return true;
    }

    private static string AppDirectory => Path.Combine(SteamClient.StandInDirectory, SteamClient.AppId.ToString());
    private static string SubscriptionsFile => Path.Combine(AppDirectory, "subscribed.txt");
    private static string SourceDirectory(ulong id) => Path.Combine(AppDirectory, id.ToString());

    private static string InstalledDirectory(ulong id) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".steam", "steam", "steamapps", "workshop", "content", SteamClient.AppId.ToString(), id.ToString());

    private static HashSet<string> Subscriptions() =>
        File.Exists(SubscriptionsFile) ? File.ReadAllLines(SubscriptionsFile).Where(line => line.Length > 0).ToHashSet() : [];

    private static IEnumerable<string> Files(string directory) =>
        Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories);

    private static DateTimeOffset NewestWrite(string directory) =>
        Files(directory).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(Directory.GetLastWriteTimeUtc(directory)).Max();

    private sealed record ItemDetails(string? Title, string? PreviewUrl, DateTimeOffset? Updated);
}
