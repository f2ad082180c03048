namespace Launcher.Infrastructure;

/// <summary>
/// Stores launcher-wide onboarding state separately from diagnostics, update checks,
/// and server/mod/session engine caches. Deleting the current marker makes the
/// tutorial appear again on the next launcher start.
/// </summary>
public sealed class LauncherTutorialStore
{
    private const string CurrentMarkerFileName = "tutorial-v4-beginner.complete";

    private readonly string _path;

    public LauncherTutorialStore(string? path = null)
    {
        _path = path ?? Path.Combine(LauncherProductProfile.Current.DataDirectory, CurrentMarkerFileName);
    }

    public bool IsCompleted => File.Exists(_path);

    public async Task MarkCompletedAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, DateTimeOffset.UtcNow.ToString("O"), ct);
    }
}
