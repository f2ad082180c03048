/*
 * Finds Steam library folders by probing a few default Steam roots and reading the "path" entries
 * of each root's libraryfolders.vdf. From every library it derives the game install folder and the
 * workshop content folder 221100. Installed mods are the numeric subfolders of those workshop
 * roots, and the lookup, path check, size and time methods build on that listing. Nothing is
 * cached, so each call scans the disk again. I/O failures are swallowed and come back as null,
 * zero, false or a skipped entry.
 */
using Launcher.Core.Steam;

namespace Launcher.GameAdapters.DayZ;

public static class DayZPaths
{
    /// <summary>
    /// Candidates are yielded lazily and are not checked for existence, and a fallback can repeat a
    /// path already produced from a detected library.
    /// </summary>
    public static IEnumerable<string> CandidateInstallDirectories()
    {
        foreach (var library in SteamLibraryFolders())
            yield return Path.Combine(library, "steamapps", "common", "DayZ");

        // Fallbacks for non-detected cases.
        yield return "C:\\Program Files (x86)\\Steam\\steamapps\\common\\DayZ";
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steamapps", "common", "DayZ");
    }

    public static string ResolveWorkshopContentPath(string workshopId)
    {
        foreach (var workshopRoot in WorkshopContentRoots())
        {
            var candidate = Path.Combine(workshopRoot, workshopId);
            if (Directory.Exists(candidate))
                return candidate;
        }

        // On a miss the id itself comes back instead of a path, so callers can only tell a hit by
        // checking that the result exists.
        return workshopId;
    }

    public static IEnumerable<string> WorkshopContentRoots()
    {
        foreach (var library in SteamLibraryFolders())
            yield return Path.Combine(library, "steamapps", "workshop", "content", DayZSteamworksSession.AppIdValue.ToString());
    }

    public static long? GetWorkshopAvailableDiskBytes()
    {
        // The root does not have to exist, because only its drive root is used below.
        var writableRoot = PreferredWorkshopContentRoot();
        if (string.IsNullOrWhiteSpace(writableRoot))
            return null;

        try
        {
            // GetFullPath resolves a relative path first, so for example
            // D:\SteamLibrary\steamapps\workshop\content\221100 yields D:\ for DriveInfo.
            var rootPath = Path.GetPathRoot(Path.GetFullPath(writableRoot));
            if (string.IsNullOrWhiteSpace(rootPath))
                return null;
            return new DriveInfo(rootPath).AvailableFreeSpace;
        }
        catch
        {
            return null;
        }
    }

    private static string? PreferredWorkshopContentRoot()
    {
        foreach (var installDir in CandidateInstallDirectories())
        {
            if (!Directory.Exists(installDir))
                continue;
            try
            {
                // The install dir is <library>\steamapps\common\DayZ, so Parent.Parent is
                // steamapps and the result is <library>\steamapps\workshop\content\221100.
                var steamapps = Directory.GetParent(installDir)?.Parent;
                if (steamapps is not null)
                    return Path.Combine(steamapps.FullName, "workshop", "content", DayZSteamworksSession.AppIdValue.ToString());
            }
            catch (Exception)
            {
                // Keep scanning candidate roots if this candidate is malformed.
            }
        }

        // This fallback may not exist on disk, and it is null only when no library folder was
        // found at all.
        return WorkshopContentRoots().FirstOrDefault();
    }

    public static IEnumerable<(string WorkshopId, string Path)> InstalledWorkshopContentDirectories()
    {
        // Ordinal dedup keeps the first folder seen for an id, in SteamLibraryFolders order, when
        // several libraries hold the same mod.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var root in WorkshopContentRoots())
        {
            if (!Directory.Exists(root))
                continue;

            IEnumerable<string> entries;
            try
            {
                entries = Directory.GetDirectories(root);
            }
            catch
            {
                // An unreadable root is skipped so the other libraries are still listed.
                continue;
            }

            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // Steam workshop item folders are numeric (e.g. 1559212036).
                if (!name.All(char.IsDigit) || !seen.Add(name))
                    continue;

                yield return (name, entry);
            }
        }
    }

    public static bool TryGetInstalledWorkshopContentDirectory(string workshopId, out string path)
    {
        // Uses the same first-wins order as the listing, and path is "" when the method returns
        // false.
        foreach (var item in InstalledWorkshopContentDirectories())
        {
            if (!string.Equals(item.WorkshopId, workshopId, StringComparison.Ordinal))
                continue;

            path = item.Path;
            return true;
        }

        path = "";
        return false;
    }

    /// <summary>
    /// Accepts only an existing folder with an all-digit name that is a direct child of the first
    /// existing workshop root containing it. For root R, R\123 passes, R\1\2 fails with two
    /// segments, and R itself fails as ".".
    /// </summary>
    public static bool IsSafeWorkshopContentPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return false;

        var fullPath = Path.GetFullPath(path);
        var name = Path.GetFileName(fullPath);
        if (string.IsNullOrWhiteSpace(name) || !name.All(char.IsDigit))
            return false;

        foreach (var root in WorkshopContentRoots())
        {
            if (!Directory.Exists(root))
                continue;

            var fullRoot = Path.GetFullPath(root);
            var relative = Path.GetRelativePath(fullRoot, fullPath);
            if (relative == ".")
                return false;
            // A relative path starting with ".." lies outside this root, and a rooted one means a
            // different drive, so the next root is tried.
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
                continue;

            return relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]).Length == 1;
        }

        return false;
    }

    /// <summary>
    /// Adds file lengths recursively and skips files whose length can't be read. An error raised by
    /// the lazy enumeration discards the partial total and returns 0, so 0 also means missing or
    /// failed.
    /// </summary>
    public static long DirectorySizeBytes(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return 0;
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try { total += new FileInfo(file).Length; }
                catch { }
            }
            return total;
        }
        catch
        {
            return 0;
        }
    }

    public static DateTimeOffset? DirectoryLastChangedAt(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return null;
            // Starting from the folder's own time gives an empty folder a value, and files at any
            // depth can only raise it.
            var latest = Directory.GetLastWriteTimeUtc(path);
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var changed = File.GetLastWriteTimeUtc(file);
                    if (changed > latest) latest = changed;
                }
                catch { }
            }

            // DateTime.MinValue is treated as having no timestamp.
            return latest == DateTime.MinValue ? null : new DateTimeOffset(latest, TimeSpan.Zero);
        }
        catch
        {
            return null;
        }
    }

    public static IEnumerable<string> SteamLibraryFolders() => SteamLibraryLocator.SteamLibraryFolders();
}
