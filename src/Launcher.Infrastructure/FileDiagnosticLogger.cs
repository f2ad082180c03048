/*
 * Appends UTC-timestamped, level-tagged lines to one log file and keeps a single backup beside it.
 * Before each append, the file size is checked, and once it reaches the limit the file is renamed
 * to the ".1" backup. The check and the append share one lock, so concurrent writers in this
 * process cannot interleave a rename with a write. Rotation errors are swallowed so that logging
 * carries on.
 */
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure;

/// <summary>
/// Persistent launcher log (<c>launcher.log</c>) in the launcher data directory,
/// rolled over to <c>launcher.log.1</c> once it reaches the size limit.
/// </summary>
public sealed class FileDiagnosticLogger : IDiagnosticLogger
{
    public const long DefaultMaxBytes = 8 * 1024 * 1024;

    private readonly string _path;
    private readonly long _maxBytes;
    private readonly object _gate = new();

    public FileDiagnosticLogger(string? path = null, long maxBytes = DefaultMaxBytes)
    {
        _path = path
              ?? Path.Combine(
                  LauncherProductProfile.ResolveDataDirectory(),
                  "launcher.log");
        // Limits under 1024 are raised to 1024, so a zero or negative argument still gives a
        // working limit (0 becomes 1024).
        _maxBytes = Math.Max(1024, maxBytes);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public string LogPath => _path;

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} :: {exception}");

    private void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.UtcNow:o} [{level}] {message}{Environment.NewLine}";
        lock (_gate)
        {
            // Rotation runs before the append, so the live file can end up at most one line over
            // the limit.
            RotateIfNeeded();
            File.AppendAllText(_path, line);
        }
    }

    internal static void RotateIfNeeded(string path, long maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < maxBytes)
                return;
            var rolled = path + ".1";
            // The old backup is deleted first because File.Move without overwrite throws when the
            // destination exists.
            if (File.Exists(rolled))
                File.Delete(rolled);
            File.Move(path, rolled);
        }
        catch
        {
            // Logging must never crash the launcher.
        }
    }

    private void RotateIfNeeded() => RotateIfNeeded(_path, _maxBytes);
}
