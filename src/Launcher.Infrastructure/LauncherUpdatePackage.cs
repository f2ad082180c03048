namespace Launcher.Infrastructure;

/// <summary>
/// Helpers for locating or naming per-game launcher bundles.
/// </summary>
public static class LauncherUpdatePackage
{
    public static string ArtifactMarker(bool combined, bool arma3) =>
        !combined
            ? (arma3
                ? "TALDANO-Launcher-Arma3-"
                : "TALDANO-Launcher-DayZ-")
            : "TALDANO-Launcher-Combined-";

    /// <summary>Windows executables we may ship, in preference order.</summary>
    public static readonly string[] KnownWindowsExeNames =
    {
        "TALDANOLauncher.exe",
        "TALDANOLauncher.DayZ.exe",
        "TALDANOLauncher.Arma3.exe",
        "DayZPlatform.Launcher.exe",
    };

    /// <summary>First known executable file name present in <paramref name="directory"/>.</summary>
    public static string? FindExecutable(string directory, string? preferredName = null)
    {
        foreach (var name in NamesToTry(preferredName))
        {
            if (File.Exists(Path.Combine(directory, name)))
                return name;
        }

        return null;
    }

    private static IEnumerable<string> NamesToTry(string? preferredName)
    {
        if (!string.IsNullOrWhiteSpace(preferredName))
            yield return preferredName;

        foreach (var known in KnownWindowsExeNames)
            yield return known;
    }
}
