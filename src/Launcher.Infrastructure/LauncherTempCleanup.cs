/*
 * Scans one temp root for directories whose names start with a prefix and deletes each one whose
 * last write time is at least maxAge old; one failing directory is logged and does not stop the
 * others.
 */
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure;

/// <summary>
/// Removes leftover temp directories with a given prefix once they are older than a given age.
/// </summary>
public static class LauncherTempCleanup
{
    public static void CleanupStaleDirectories(
        string prefix,
        TimeSpan maxAge,
        IDiagnosticLogger? logger = null,
        string? root = null,
        DateTimeOffset? utcNow = null)
    {
        // A blank prefix returns early, because the pattern "*" would otherwise match every
        // directory in the root.
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return;
        }

        var temp = root ?? Path.GetTempPath();
        if (!Directory.Exists(temp))
        {
            return;
        }

        // root and utcNow can be passed in to replace the system temp path and clock.
        var now = utcNow ?? DateTimeOffset.UtcNow;
        foreach (var dir in Directory.GetDirectories(temp, prefix + "*"))
        {
            try
            {
                var modified = Directory.GetLastWriteTimeUtc(dir);
                // An age exactly equal to maxAge counts as stale; for example, with maxAge of 24
                // h, a directory last written 25 h ago is deleted.
                if (now - modified < maxAge)
                {
                    continue;
                }

                Directory.Delete(dir, recursive: true);
                logger?.Info("Removed leftover temp directory " + dir);
            }
            catch (Exception ex)
            {
                logger?.Warn("Could not remove leftover temp directory " + dir + ": " + ex.Message);
            }
        }
    }
}
