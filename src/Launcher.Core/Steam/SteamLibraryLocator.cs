using System.Text.RegularExpressions;

namespace Launcher.Core.Steam;

/// <summary>
/// Finds Steam library folders from the default Steam roots and each root's
/// libraryfolders.vdf, and the game and Workshop folders inside them.
/// </summary>
public static class SteamLibraryLocator
{
    /// <summary>
    /// The Workshop content folder of an app in every library; not checked for existence.
    /// </summary>
    public static IEnumerable<string> WorkshopContentRoots(uint appId)
    {
        foreach (var library in SteamLibraryFolders())
            yield return Path.Combine(library, "steamapps", "workshop", "content", appId.ToString());
    }

    /// <summary>
    /// The folder a game installs into under steamapps/common in every library.
    /// </summary>
    public static IEnumerable<string> CommonInstallDirectories(string installFolderName)
    {
        foreach (var library in SteamLibraryFolders())
            yield return Path.Combine(library, "steamapps", "common", installFolderName);
    }

    public static IEnumerable<string> SteamLibraryFolders()
    {
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var steamRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        if (Directory.Exists(steamRoot))
            folders.Add(steamRoot);

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfile))
        {
            // The Linux-style and macOS-style roots are added without an existence check, and the
            // libraryfolders.vdf check below filters them.
            folders.Add(Path.Combine(userProfile, ".steam", "steam"));
            folders.Add(Path.Combine(userProfile, "Library", "Application Support", "Steam"));
        }

        // ToList takes a snapshot because the loop adds to the set, and changing a HashSet while
        // enumerating it throws.
        foreach (var root in folders.ToList())
        {
            var libraryFile = Path.Combine(root, "steamapps", "libraryfolders.vdf");

            if (!File.Exists(libraryFile))
                continue;

            try
            {
                var text = File.ReadAllText(libraryFile);
                foreach (Match match in Regex.Matches(text, "\"path\"\\s+\"([^\"]+)\""))
                {
                    // Doubled backslashes in the file, as in D:\\Games, become single ones before
                    // the existence check.
                    var path = match.Groups[1].Value.Replace("\\\\", "\\");
                    if (Directory.Exists(path))
                        folders.Add(path);
                }
            }
            catch
            {
                // Best-effort only.
            }
        }

        // May still contain the profile-based roots even when they don't exist.
        return folders;
    }
}
