/*
 * Reports the running launcher's version and decides whether a published version is newer,
 * comparing numerically when both strings parse and by case-insensitive text order otherwise.
 */
using System.Reflection;

namespace Launcher.Infrastructure;

public static class LauncherVersion
{
    public static string Current
    {
        get
        {
            // GetEntryAssembly can return null; the assembly holding this code is used then.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // AssemblyInformationalVersion often includes "+git.sha" metadata.
                var plus = informational.IndexOf('+');
                // "1.4.2+abc" becomes "1.4.2"; a '+' at index 0 keeps the whole string.
                return plus > 0 ? informational[..plus] : informational;
            }

            var version = assembly.GetName().Version;
            return version?.ToString(3) ?? "0.0.0";
        }
    }

    /// <summary>True when <paramref name="latest"/> is strictly newer than <paramref name="current"/>.</summary>
    public static bool IsNewer(string? latest, string current)
    {
        if (string.IsNullOrWhiteSpace(latest) || string.IsNullOrWhiteSpace(current))
            return false;

        if (!TryParse(latest, out var latestVersion) || !TryParse(current, out var currentVersion))
        {
            // Fallback ordering: "beta" vs "alpha" counts as newer, and equal text never does.
            return !string.Equals(latest.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase)
                   && string.Compare(latest.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase) > 0;
        }

        return latestVersion > currentVersion;
    }

    private static bool TryParse(string raw, out Version version)
    {
        version = new Version(0, 0, 0);
        var trimmed = raw.Trim();
        // A leading v is dropped, so "v1.2.3" parses as 1.2.3.
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
            trimmed = trimmed[1..];

        // Drop pre-release metadata (1.2.3-beta.1).
        var dash = trimmed.IndexOf('-');
        if (dash > 0)
            trimmed = trimmed[..dash];

        var parts = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return false;

        try
        {
            int major = int.Parse(parts[0]);
            int minor = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            int patch = parts.Length > 2 ? int.Parse(parts[2]) : 0;
            version = new Version(major, minor, patch);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
