/*
 * Tracks one Steam app's Workshop items: what is installed on disk, what a launch needs, and
 * getting missing or outdated items onto disk. Installed state comes from digit-named folders
 * under each library's Workshop content root, merged with an in-memory ID set that the constructor
 * seeds and that successful downloads, unsubscribes and deletions update. When Steamworks is
 * preferred and initializes, its metadata adds titles, previews, subscription state and update
 * flags, and it performs downloads. SteamCMD is the fallback. BuildPlanAsync classifies each
 * required mod, and EnsureModsAsync runs that plan and reports it as a stream of progress events.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Core.Steam;

/// <summary>
/// The installed Workshop content of one Steam app across the Steam libraries: listing, mod
/// plans, preparation through Steamworks with SteamCMD as the fallback, and cleanup. Each game's
/// service names its app, its game and its Steamworks session.
/// </summary>
public class SteamWorkshopContentService : IWorkshopContentService, IDisposable
{
    /// <summary>
    /// Read from the session so that folder lookups, Steamworks calls and SteamCMD arguments all
    /// use the same app.
    /// </summary>
    private readonly uint _appId;
    /// <summary>
    /// Used only in user-facing progress and result messages.
    /// </summary>
    private readonly string _gameName;
    /// <summary>
    /// IDs treated as installed even without a folder on disk, compared ordinally. It starts from
    /// the constructor list and changes as items are prepared, requested, unsubscribed or deleted,
    /// so listings and plans reflect those actions before Steam's folders catch up.
    /// </summary>
    private readonly HashSet<string> _seedInstalled;
    /// <summary>
    /// The game's service creates the session with ownsInstance set to false, and Dispose hands
    /// on to it.
    /// </summary>
    private readonly SteamWorkshopSession _steamworks;
    /// <summary>
    /// When false, EnsureModsAsync reports what is missing but never downloads, and
    /// RequestSubscribeAsync only records the ID.
    /// </summary>
    private readonly bool _allowDownloads;
    /// <summary>
    /// When false, no metadata is fetched, Steamworks is never initialized, and downloads go
    /// straight to SteamCMD.
    /// </summary>
    private readonly bool _preferSteamworks;
    /// <summary>
    /// Only checked for existence when the SteamCMD fallback runs.
    /// </summary>
    private readonly string? _steamCmdPath;

    /// <summary>
    /// Protected, so each game supplies its own subclass that fixes the arguments.
    /// </summary>
    protected SteamWorkshopContentService(
        string gameId,
        string gameName,
        SteamWorkshopSession steamworks,
        IEnumerable<string>? installedWorkshopIds = null,
        bool allowDownloads = true,
        string? steamCmdPath = null,
        bool preferSteamworks = true)
    {
        GameId = gameId;
        _gameName = gameName;
        _steamworks = steamworks;
        _appId = steamworks.AppId;
        // A null list gives an empty set.
        _seedInstalled = new HashSet<string>(installedWorkshopIds ?? [], StringComparer.Ordinal);
        _allowDownloads = allowDownloads;
        _preferSteamworks = preferSteamworks;
        // An explicit path wins; otherwise STEAMCMD_PATH is read and trimmed, and an unset
        // variable leaves this null.
        _steamCmdPath = steamCmdPath ?? Environment.GetEnvironmentVariable("STEAMCMD_PATH")?.Trim();
    }

    public string GameId { get; }

    /// <summary>
    /// The result is the union of the seed set and every digit-only folder name found. It is sorted
    /// ordinally, so "10" comes before "9".
    /// </summary>
    public Task<IReadOnlyList<string>> GetInstalledWorkshopIdsAsync(CancellationToken cancellationToken = default)
    {
        var installed = new HashSet<string>(_seedInstalled, StringComparer.Ordinal);
        foreach (var contentRoot in SteamLibraryLocator.WorkshopContentRoots(_appId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(contentRoot))
                continue;
            IEnumerable<string> directories;
            try
            {
                // An unreadable library is skipped so that one bad root does not hide the others.
                directories = Directory.GetDirectories(contentRoot);
            }
            catch
            {
                continue;
            }
            foreach (var folder in directories)
            {
                var id = Path.GetFileName(folder);
                if (!string.IsNullOrWhiteSpace(id) && id.All(char.IsDigit))
                    installed.Add(id);
            }
        }

        // The work runs synchronously, so the task is already complete when it is returned.
        return Task.FromResult<IReadOnlyList<string>>(installed.Order(StringComparer.Ordinal).ToList());
    }

    public async Task<IReadOnlyList<WorkshopInstalledMod>> GetInstalledModsAsync(
        IReadOnlyDictionary<string, string>? nameHints = null,
        CancellationToken cancellationToken = default)
    {
        var installed = InstalledDirectories();
        // Metadata is only requested for IDs that parse as a nonzero ulong, for example "0" or a
        // name too long for ulong is still listed but gets no Steam data.
        var knownIds = installed.Keys
            .Concat(_seedInstalled)
            .Where(id => ulong.TryParse(id, out var value) && value != 0)
            .Select(ulong.Parse)
            .Distinct()
            .ToArray();
        IReadOnlyDictionary<string, SteamWorkshopItemMetadata> metadata =
            new Dictionary<string, SteamWorkshopItemMetadata>(StringComparer.Ordinal);
        // If Steamworks is disabled or fails to start, the dictionary stays empty and every lookup
        // below yields a null item, so the fallbacks apply.
        if (_preferSteamworks && knownIds.Length > 0 && _steamworks.TryInitialize(out _))
            metadata = await _steamworks.GetWorkshopItemMetadataAsync(knownIds, cancellationToken);

        var result = new List<WorkshopInstalledMod>(installed.Count + _seedInstalled.Count);
        foreach (var (id, path) in installed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            metadata.TryGetValue(id, out var item);
            // Size and last change are read in parallel for one folder, but the folders themselves
            // are processed one after another.
            var sizeTask = Task.Run(() => DirectorySizeBytes(path), cancellationToken);
            var changedTask = Task.Run(() => DirectoryLastChangedAt(path), cancellationToken);
            await Task.WhenAll(sizeTask, changedTask);
            result.Add(new WorkshopInstalledMod(
                id,
                FirstNonEmpty(item?.Title, ResolveName(id, nameHints), id),
                item?.PreviewImageUrl,
                path,
                await sizeTask,
                await changedTask,
                item?.IsSubscribed ?? false,
                item?.IsInstalled ?? true));
        }

        // Seed IDs with no folder are still listed, with an empty path, zero size and no change
        // time.
        foreach (var id in _seedInstalled.Where(id => !installed.ContainsKey(id)))
        {
            metadata.TryGetValue(id, out var item);
            result.Add(new WorkshopInstalledMod(
                id,
                FirstNonEmpty(item?.Title, ResolveName(id, nameHints), id),
                item?.PreviewImageUrl,
                "",
                0,
                null,
                item?.IsSubscribed ?? false,
                item?.IsInstalled ?? true));
        }

        // Sorted by name ignoring case, with the ID as the tie-break so that equal names keep a
        // stable order.
        return result
            .OrderBy(mod => mod.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(mod => mod.WorkshopId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Only disk folders and the seed set are consulted, not Steam metadata, so an installed but
    /// outdated item is not reported here.
    /// </summary>
    public async Task<IReadOnlyList<ModReference>> GetMissingModsAsync(IReadOnlyList<ModReference> required, CancellationToken cancellationToken = default)
    {
        var installed = await GetInstalledWorkshopIdsAsync(cancellationToken);
        var set = installed.ToHashSet(StringComparer.Ordinal);
        return required
            .Where(mod => IsRequiredWorkshopMod(mod) && !set.Contains(mod.ExternalId))
            .OrderBy(mod => mod.LoadOrder)
            .ToList();
    }

    public async Task<WorkshopModPlan> BuildPlanAsync(IReadOnlyList<ModReference> required, CancellationToken cancellationToken = default)
    {
        // Optional mods are dropped before anything else, so they never appear in the plan.
        var mods = required
            .Where(mod => mod.Required)
            .OrderBy(mod => mod.LoadOrder)
            .ToList();
        // An empty plan still carries the free disk space.
        if (mods.Count == 0)
            return new WorkshopModPlan([], GetAvailableDiskBytes());

        var directories = InstalledDirectories();
        // ulong.Parse cannot throw here because IsRequiredWorkshopMod has already checked the ID
        // with TryParse.
        var ids = mods.Where(IsRequiredWorkshopMod).Select(mod => ulong.Parse(mod.ExternalId)).Distinct().ToArray();
        IReadOnlyDictionary<string, SteamWorkshopItemMetadata> metadata =
            new Dictionary<string, SteamWorkshopItemMetadata>(StringComparer.Ordinal);
        if (_preferSteamworks && ids.Length > 0 && _steamworks.TryInitialize(out _))
            metadata = await _steamworks.GetWorkshopItemMetadataAsync(ids, cancellationToken);

        var items = new List<WorkshopModPlanItem>(mods.Count);
        foreach (var mod in mods)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Required mods from another provider, or with a zero or non-numeric ID, become
            // Invalid, which makes EnsureModsAsync stop before downloading anything.
            if (!IsRequiredWorkshopMod(mod))
            {
                items.Add(new WorkshopModPlanItem(
                    mod.ExternalId,
                    mod.Name,
                    WorkshopModPlanState.Invalid,
                    0,
                    null,
                    null,
                    mod.LoadOrder));
                continue;
            }

            directories.TryGetValue(mod.ExternalId, out var path);
            metadata.TryGetValue(mod.ExternalId, out var item);
            // Any one of three sources counts as installed: a folder on disk, the seed set, or
            // Steam's installed flag.
            var installed = !string.IsNullOrWhiteSpace(path)
                            || _seedInstalled.Contains(mod.ExternalId)
                            || item?.IsInstalled == true;
            // Missing takes priority over Outdated, and Outdated requires Steam metadata, so
            // without Steamworks an installed item is always Ready.
            var state = !installed
                ? WorkshopModPlanState.Missing
                : item?.NeedsUpdate == true
                    ? WorkshopModPlanState.Outdated
                    : WorkshopModPlanState.Ready;
            var size = string.IsNullOrWhiteSpace(path)
                ? 0
                : await Task.Run(() => DirectorySizeBytes(path), cancellationToken);
            items.Add(new WorkshopModPlanItem(
                mod.ExternalId,
                FirstNonEmpty(item?.Title, mod.Name, mod.ExternalId),
                state,
                size,
                item is { SizeBytes: > 0 } ? item.SizeBytes : null,
                item?.PreviewImageUrl,
                mod.LoadOrder));
        }

        return new WorkshopModPlan(items, GetAvailableDiskBytes());
    }

    public async Task RequestSubscribeAsync(string workshopId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The ID is recorded before any Steamworks check, so later plans treat it as installed
        // even when no download starts.
        _seedInstalled.Add(workshopId);
        if (!_allowDownloads || !_preferSteamworks)
            return;
        if (!_steamworks.TryInitialize(out _) || !ulong.TryParse(workshopId, out var publishedFileId) || publishedFileId == 0)
            return;

        await _steamworks.EnsureWorkshopItemAsync(publishedFileId, cancellationToken: cancellationToken);
    }

    public async IAsyncEnumerable<WorkshopDownloadProgress> EnsureModsAsync(
        IReadOnlyList<ModReference> required,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Events carry an item ID (empty for overall status), a stage, an optional percent and a
        // message. Every failure or missing case ends the stream right after its event.
        yield return new WorkshopDownloadProgress("", "checking", 5, $"Checking {_gameName} Steam Workshop content…");

        var plan = await BuildPlanAsync(required, cancellationToken);
        var invalid = plan.Items.Where(item => item.State == WorkshopModPlanState.Invalid).ToList();
        if (invalid.Count > 0)
        {
            yield return new WorkshopDownloadProgress(
                invalid[0].WorkshopId,
                "failed",
                null,
                $"{invalid.Count} required mod(s) are not valid Steam Workshop items.");
            yield break;
        }

        // The IDs are mapped back to the caller's references so that downloads run in load order
        // and use the caller's names.
        var pendingIds = plan.Items.Where(item => item.NeedsPreparation).Select(item => item.WorkshopId).ToHashSet(StringComparer.Ordinal);
        var missing = required
            .Where(mod => pendingIds.Contains(mod.ExternalId))
            .OrderBy(mod => mod.LoadOrder)
            .ToList();
        if (missing.Count == 0)
        {
            yield return new WorkshopDownloadProgress("", "done", 100, $"All required {_gameName} Workshop mods are installed and current");
            yield break;
        }

        if (!_allowDownloads)
        {
            yield return new WorkshopDownloadProgress(
                missing[0].ExternalId,
                "missing",
                null,
                $"{missing.Count} {_gameName} Workshop mod(s) need download or update.");
            yield break;
        }

        string? steamworksFallback = null;
        // When Steamworks is disabled, the && skips TryInitialize, so steamworksFallback stays
        // null and no "unavailable" event is sent below.
        if (_preferSteamworks && _steamworks.TryInitialize(out steamworksFallback))
        {
            yield return new WorkshopDownloadProgress("", "steamworks", 8, $"Steamworks connected — preparing {_gameName} mods…");
            for (var i = 0; i < missing.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var mod = missing[i];
                if (!ulong.TryParse(mod.ExternalId, out var publishedFileId) || publishedFileId == 0)
                {
                    yield return new WorkshopDownloadProgress(mod.ExternalId, "failed", null, $"Invalid Workshop ID {mod.ExternalId}");
                    yield break;
                }

                // Each item gets an equal slice of 0 to 100. With 4 items and i = 1, the slice
                // starts at 25 and spans 25, so a callback value of 0.5 gives 37.5.
                var basePercent = (i * 100.0) / missing.Count;
                var span = 100.0 / missing.Count;
                yield return new WorkshopDownloadProgress(mod.ExternalId, "download", basePercent, $"Preparing {mod.Name} ({i + 1}/{missing.Count})");

                var progressValue = basePercent;
                var ok = false;
                string? error = null;
                try
                {
                    // The callback can't yield, so its latest value is only reported if this item
                    // fails.
                    ok = await _steamworks.EnsureWorkshopItemAsync(
                        publishedFileId,
                        progress: progress => progressValue = basePercent + (progress * span),
                        cancellationToken: cancellationToken);
                }
                catch (Exception ex)
                {
                    // An exception is turned into a failed event that carries its message, instead
                    // of ending the enumeration with an error.
                    error = ex.Message;
                }

                if (!ok)
                {
                    yield return new WorkshopDownloadProgress(mod.ExternalId, "failed", progressValue, error ?? $"Steam could not prepare {mod.Name}");
                    yield break;
                }

                _seedInstalled.Add(mod.ExternalId);
                // Success reports the end of this item's slice, for example 50 for the second of
                // four.
                yield return new WorkshopDownloadProgress(mod.ExternalId, "installed", ((i + 1) * 100.0) / missing.Count, $"Ready: {mod.Name}");
            }

            yield return new WorkshopDownloadProgress("", "done", 100, $"All required {_gameName} Workshop mods are installed and current");
            yield break;
        }

        if (!string.IsNullOrWhiteSpace(steamworksFallback))
        {
            yield return new WorkshopDownloadProgress("", "steamworks", null, $"Steamworks unavailable ({steamworksFallback}); trying SteamCMD fallback…");
        }

        // Without a usable SteamCMD there is no way to prepare content, so the caller is told what
        // is missing.
        if (string.IsNullOrWhiteSpace(_steamCmdPath) || !File.Exists(_steamCmdPath))
        {
            yield return new WorkshopDownloadProgress(
                missing[0].ExternalId,
                "missing",
                null,
                $"{missing.Count} {_gameName} Workshop mod(s) need download or update. Start Steam, then retry.");
            yield break;
        }

        for (var i = 0; i < missing.Count; i++)
        {
            var mod = missing[i];
            yield return new WorkshopDownloadProgress(
                mod.ExternalId,
                "download",
                (i * 100.0) / missing.Count,
                $"SteamCMD preparing {mod.Name} ({i + 1}/{missing.Count})");

            // Each item gets its own SteamCMD run, and the first failure stops the remaining
            // items.
            var ok = await RunSteamCmdDownloadAsync(mod.ExternalId, cancellationToken);
            if (!ok)
            {
                yield return new WorkshopDownloadProgress(
                    mod.ExternalId,
                    "failed",
                    ((i + 1) * 100.0) / missing.Count,
                    $"SteamCMD could not download or update {mod.Name}");
                yield break;
            }

            _seedInstalled.Add(mod.ExternalId);
            yield return new WorkshopDownloadProgress(
                mod.ExternalId,
                "installed",
                ((i + 1) * 100.0) / missing.Count,
                $"Ready: {mod.Name}");
        }

        yield return new WorkshopDownloadProgress("", "done", 100, $"All required {_gameName} Workshop mods are prepared");
    }

    public async Task<WorkshopCleanupResult> UnsubscribeAsync(string workshopId, CancellationToken cancellationToken = default)
    {
        // The checks run in this order, so a disabled or unavailable Steamworks is reported even
        // when the ID is also invalid.
        if (!_preferSteamworks)
            return new WorkshopCleanupResult(workshopId, false, false, "Steamworks is disabled.");
        if (!_steamworks.TryInitialize(out var reason))
            return new WorkshopCleanupResult(workshopId, false, false, $"Steamworks unavailable: {reason ?? "Steam is not running."}");
        if (!ulong.TryParse(workshopId, out var publishedFileId) || publishedFileId == 0)
            return new WorkshopCleanupResult(workshopId, false, false, "Invalid Workshop ID.");

        // Only the subscription changes here; files on disk stay, so DeletedFromDisk is always
        // false.
        var ok = await _steamworks.UnsubscribeWorkshopItemAsync(publishedFileId, cancellationToken);
        if (ok)
            _seedInstalled.Remove(workshopId);
        return new WorkshopCleanupResult(
            workshopId,
            UnsubscribeApplied: ok,
            DeletedFromDisk: false,
            ok ? $"Unsubscribed {workshopId}." : $"Could not unsubscribe {workshopId}.");
    }

    public Task<WorkshopCleanupResult> DeleteInstalledModAsync(string workshopId, bool confirmed, CancellationToken cancellationToken = default)
    {
        if (!confirmed)
            return Task.FromResult(new WorkshopCleanupResult(workshopId, false, false, "Deletion requires explicit confirmation."));

        // Only the first library that holds a folder with this ID is deleted.
        var path = FindInstalledDirectory(workshopId);
        if (path is null)
            return Task.FromResult(new WorkshopCleanupResult(workshopId, false, false, $"Installed {_gameName} Workshop folder was not found."));
        // The found folder must still resolve to a path inside one of this app's content roots
        // before the recursive delete runs.
        if (!IsSafeWorkshopContentPath(path))
            return Task.FromResult(new WorkshopCleanupResult(workshopId, false, false, $"Refusing to delete a path outside {_gameName} Steam Workshop content."));

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Delete(path, recursive: true);
            // The ID leaves the seed set only after the delete succeeds, so a failed delete leaves
            // listings unchanged.
            _seedInstalled.Remove(workshopId);
            return Task.FromResult(new WorkshopCleanupResult(workshopId, false, true, $"Deleted {workshopId} from disk."));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new WorkshopCleanupResult(workshopId, false, false, $"Could not delete {workshopId}: {ex.Message}"));
        }
    }

    private async Task<bool> RunSteamCmdDownloadAsync(string workshopId, CancellationToken ct)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = _steamCmdPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Runs as an anonymous login with one download-and-validate command for this app and
            // item, then quits.
            startInfo.ArgumentList.Add("+login");
            startInfo.ArgumentList.Add("anonymous");
            startInfo.ArgumentList.Add("+workshop_download_item");
            startInfo.ArgumentList.Add(_appId.ToString());
            startInfo.ArgumentList.Add(workshopId);
            startInfo.ArgumentList.Add("validate");
            startInfo.ArgumentList.Add("+quit");

            using var process = Process.Start(startInfo);
            if (process is null)
                return false;
            // Cancellation makes this wait throw, and the catch below turns that into false, so a
            // cancelled run reads as a failed download.
            await process.WaitForExitAsync(ct);
            // Success is judged only by a zero exit code; the redirected output is not read.
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsRequiredWorkshopMod(ModReference mod)
    {
        // All three conditions must hold: required, the exact provider string, and a nonzero ulong
        // ID.
        return mod.Required
               && string.Equals(mod.Provider, "steam_workshop", StringComparison.Ordinal)
               && ulong.TryParse(mod.ExternalId, out var id)
               && id != 0;
    }

    /// <summary>
    /// Maps each digit-only folder name to its full path across all libraries.
    /// </summary>
    private Dictionary<string, string> InstalledDirectories()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var contentRoot in SteamLibraryLocator.WorkshopContentRoots(_appId))
        {
            if (!Directory.Exists(contentRoot))
                continue;
            IEnumerable<string> directories;
            try
            {
                directories = Directory.GetDirectories(contentRoot);
            }
            catch
            {
                continue;
            }
            foreach (var dir in directories)
            {
                var id = Path.GetFileName(dir);
                if (!string.IsNullOrWhiteSpace(id) && id.All(char.IsDigit))
                    result.TryAdd(id, dir);
            }
        }

        return result;
    }

    private static string ResolveName(string workshopId, IReadOnlyDictionary<string, string>? nameHints)
    {
        // A blank hint is treated as no hint.
        return nameHints != null && nameHints.TryGetValue(workshopId, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : workshopId;
    }

    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    private string? FindInstalledDirectory(string workshopId)
    {
        // Requiring a digit-only name stops separators or ".." in the ID from reaching
        // Path.Combine.
        if (string.IsNullOrWhiteSpace(workshopId) || !workshopId.All(char.IsDigit))
            return null;
        foreach (var root in SteamLibraryLocator.WorkshopContentRoots(_appId))
        {
            var path = Path.Combine(root, workshopId);
            if (Directory.Exists(path))
                return path;
        }

        return null;
    }

    private bool IsSafeWorkshopContentPath(string path)
    {
        // GetFullPath resolves ".." segments, and trimming trailing separators lets the prefix
        // test below compare paths in the same form.
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (var root in SteamLibraryLocator.WorkshopContentRoots(_appId))
        {
            var rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator appended to the root means the root itself and sibling folders such as
            // content\40001 for a root content\4000 are rejected; only real subfolders pass. The
            // comparison ignores case.
            if (fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static long DirectorySizeBytes(string path)
    {
        try
        {
            // Unreadable files count as 0 bytes, and any failure to enumerate gives 0 for the
            // whole folder.
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Sum(file =>
                {
                    try
                    {
                        return new FileInfo(file).Length;
                    }
                    catch
                    {
                        return 0;
                    }
                });
        }
        catch
        {
            return 0;
        }
    }

    private static DateTimeOffset? DirectoryLastChangedAt(string path)
    {
        try
        {
            // The newest file write time wins, and an empty folder falls back to its own write
            // time.
            var newest = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                             .Select(file =>
                             {
                                 try
                                 {
                                     return new FileInfo(file).LastWriteTimeUtc;
                                 }
                                 catch
                                 {
                                     // An unreadable file gives MinValue, so it never wins, and if
                                     // every file is unreadable the result below is null.
                                     return DateTime.MinValue;
                                 }
                             })
                             .DefaultIfEmpty(Directory.GetLastWriteTimeUtc(path))
                             .Max();
            return newest == DateTime.MinValue ? null : new DateTimeOffset(newest, TimeSpan.Zero);
        }
        catch
        {
            return null;
        }
    }

    private long? GetAvailableDiskBytes()
    {
        try
        {
            // Free space is measured on the drive of the first content root that exists. If none
            // exists, the first candidate path is used, even though it is missing.
            var path = SteamLibraryLocator.WorkshopContentRoots(_appId).FirstOrDefault(Directory.Exists)
                       ?? SteamLibraryLocator.WorkshopContentRoots(_appId).FirstOrDefault();
            if (path is null)
                return null;
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // No drive root, no libraries, or any exception all yield null, meaning the free space
            // is unknown.
            return string.IsNullOrWhiteSpace(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        _steamworks.Dispose();
    }
}
