/*
 * Updates the installed launcher on Windows in place. It validates the update metadata, downloads
 * the bundle zip into a per-version temp folder, checks the SHA-256 when one is given, and
 * extracts the zip into a stage folder. It then writes and starts a batch script that waits for
 * this process id to disappear, copies the stage over the install directory, relaunches the
 * executable and deletes the work folder. Progress runs 0.02, up to 0.82 while downloading, then
 * 0.85, 0.90, 0.95 and 1.0.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Launcher.Core.Abstractions;
using System.IO.Compression;

namespace Launcher.Infrastructure;

/// <summary>
/// Downloads a published launcher bundle, then hands off to a detached
/// <c>apply-update.cmd</c> that swaps the files while this process exits.
/// </summary>
public sealed class LauncherUpdateApplier
{
    private readonly IDiagnosticLogger _logger;
    private readonly HttpClient _http;

    public static string UpdatesRoot =>
        Path.Combine(Path.GetTempPath(), "DayZPlatform", "updates");

    public LauncherUpdateApplier(IDiagnosticLogger logger, HttpClient? http = null)
    {
        _logger = logger;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// Downloads the update zip, verifies SHA256 when present, stages it, and launches
    /// the swap script. The caller should shut down immediately after this returns.
    /// </summary>
    public async Task ApplyAsync(
        UpdateCheckResult update,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("Auto-apply is only supported on Windows.");
        if (string.IsNullOrWhiteSpace(update.DownloadUrl))
            throw new InvalidOperationException("No download URL in update metadata.");
        if (string.IsNullOrWhiteSpace(update.LatestVersion))
            throw new InvalidOperationException("No version in update metadata.");

        // Old work folders are cleared before staging, so the temp root keeps only recent
        // attempts.
        CleanupStaleUpdates(TimeSpan.FromHours(24), _logger);

        // Trailing separators are removed so that the quoted install path in the script does not
        // end with a separator.
        var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var currentExe = Path.GetFileName(Environment.ProcessPath);
        // The running executable's name is tried first, then the known names; the name found is
        // reused when searching the stage.
        var installExeName = LauncherUpdatePackage.FindExecutable(installDir, currentExe)
                             ?? throw new InvalidOperationException(
                                 $"Could not find a TALDANO launcher executable in {installDir}");

        var version = update.LatestVersion;
        // The version becomes a folder name and is also written into the script. Invalid file-name
        // characters and '%' are refused because cmd expands '%' in batch text. Versions made only
        // of dots (".", "..") are refused because they would resolve to the updates root or above
        // it.
        if (version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || version.Contains('%') || version.Trim('.').Length == 0)
            throw new InvalidOperationException("Invalid version in update metadata.");
        var workRoot = Path.Combine(UpdatesRoot, version);
        var zipPath = Path.Combine(workRoot, "update.zip");
        var stageDir = Path.Combine(workRoot, "stage");

        Directory.CreateDirectory(workRoot);
        // The stage is recreated empty so that files left by an earlier attempt at the same
        // version are not copied in.
        if (Directory.Exists(stageDir))
            Directory.Delete(stageDir, recursive: true);
        Directory.CreateDirectory(stageDir);

        _logger.Info($"Downloading update {version} from {update.DownloadUrl}");
        progress?.Report(0.02);

        await DownloadAsync(update.DownloadUrl, zipPath, progress, cancellationToken);

        progress?.Report(0.85);
        // The hash is checked only when the metadata supplies one, and the comparison ignores
        // case.
        if (!string.IsNullOrWhiteSpace(update.Sha256))
        {
            var hash = await Sha256FileAsync(zipPath, cancellationToken);
            if (!string.Equals(hash, update.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"SHA256 mismatch (expected {update.Sha256}, got {hash}).");
            }
            _logger.Info("Update zip sha256 verified");
        }

        progress?.Report(0.90);
        ZipFile.ExtractToDirectory(zipPath, stageDir, overwriteFiles: true);

        // Only a file name comes back; the script joins it with the install directory to relaunch.
        var stagedExe = LauncherUpdatePackage.FindExecutable(stageDir, installExeName)
                        ?? throw new InvalidOperationException(
                            "Staged zip does not contain a TALDANO launcher executable.");

        progress?.Report(0.95);

        var pid = Environment.ProcessId;
        var scriptPath = Path.Combine(workRoot, "apply-update.cmd");
        await File.WriteAllTextAsync(
            scriptPath,
            BuildApplyScript(pid, stageDir, installDir, stagedExe, workRoot),
            cancellationToken);

        // With /c, cmd strips the outer pair of quotes, which leaves the script path quoted even
        // when it contains spaces.
        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"\"{scriptPath}\"\"",
            WorkingDirectory = workRoot,
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // The script is not awaited; it keeps polling until this process exits, so the caller must
        // shut down.
        Process.Start(startInfo);
        _logger.Info($"Update staged; apply script started (pid wait {pid})");
        progress?.Report(1.0);
    }

    private async Task DownloadAsync(
        string url,
        string destPath,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // The body is streamed instead of buffered, which allows progress reports while it
        // arrives.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length the total is -1, and progress stays at 0.02 until the download
        // ends.
        var total = response.Content.Headers.ContentLength ?? -1L;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = File.Create(destPath);

        var buffer = new byte[81920];
        var readTotal = 0L;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            readTotal += read;
            if (total > 0)
                progress?.Report(0.02 + 0.80 * (readTotal / (double)total));
        }
    }

    private static async Task<string> Sha256FileAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        // Lower-case hex, 64 characters, for comparison with the metadata value.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string BuildApplyScript(
        int pid,
        string stageDir,
        string installDir,
        string exeName,
        string workRoot)
    {
        // Wait for the launcher to exit, then overwrite the installed files and relaunch.
        // robocopy returns non-zero on success too, so we never fail the script on it.
        var script = new StringBuilder();
        script.AppendLine("@echo off");
        script.AppendLine("setlocal");
        script.AppendLine(":wait");
        // find sets errorlevel 0 when the pid appears in tasklist output, so the script sleeps one
        // second and loops while this process is alive.
        script.AppendLine($"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL");
        script.AppendLine("if not errorlevel 1 (");
        script.AppendLine("  timeout /t 1 /nobreak >NUL");
        script.AppendLine("  goto wait");
        script.AppendLine(")");
        // /E includes subfolders, /R:2 /W:1 retry locked files twice one second apart, and the
        // remaining switches suppress output.
        script.AppendLine($"robocopy \"{stageDir}\" \"{installDir}\" /E /R:2 /W:1 /NFL /NDL /NJH /NJS /nc /ns /np");
        script.AppendLine($"start \"\" \"{Path.Combine(installDir, exeName)}\"");
        // The script runs with workRoot as its working directory, so it moves out before removing
        // that folder.
        script.AppendLine($"cd /d \"{Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}\"");
        script.AppendLine($"rmdir /s /q \"{workRoot}\"");
        script.AppendLine("endlocal");
        return script.ToString();
    }

    /// <summary>
    /// Removes update staging folders under the shared temp update root that are older than
    /// the supplied retention window. Call at launcher start and before staging.
    /// </summary>
    public static void CleanupStaleUpdates(
        TimeSpan maxAge,
        IDiagnosticLogger? logger = null,
        string? updatesRoot = null,
        DateTimeOffset? utcNow = null)
    {
        var root = updatesRoot ?? UpdatesRoot;
        if (!Directory.Exists(root))
            return;

        var now = utcNow ?? DateTimeOffset.UtcNow;
        // Each subfolder is one version's work folder; a failure on one folder is logged and the
        // loop continues.
        foreach (var dir in Directory.GetDirectories(root))
        {
            try
            {
                var modified = Directory.GetLastWriteTimeUtc(dir);
                // Age comes from the last write time; with a 24-hour window, a folder written 30
                // hours ago is deleted and one written 2 hours ago is kept.
                if (now - modified < maxAge)
                    continue;
                Directory.Delete(dir, recursive: true);
                logger?.Info($"Removed leftover launcher update staging directory {dir}");
            }
            catch (Exception ex)
            {
                logger?.Warn($"Could not remove leftover update directory {dir}: {ex.Message}");
            }
        }
    }

}
