using System.Text.Json;

namespace Launcher.Infrastructure;

/// <summary>
/// Persists <see cref="LauncherSettings"/> as JSON in the platform application-data directory.
/// </summary>
public sealed class LauncherSettingsStore
{
    private readonly string _path;
    private LauncherSettings _current;

    public LauncherSettingsStore(string? path = null)
    {
        // Initialize the product before resolving the storage path so every
        // cached snapshot below belongs to this app identity.
        if (path is null)
            _ = LauncherProductProfile.Current;
        _path = path ?? LauncherProductProfile.ResolveDataFile("settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        _current = LoadSync();
    }

    /// <summary>Latest settings written via <see cref="SaveAsync"/> or returned from <see cref="LoadAsync"/>.</summary>
    public LauncherSettings Current => _current;

    public event Action? Changed;

    /// <summary>
    /// Synchronous file read for early startup paths that must decide before
    /// the main window is shown.
    /// </summary>
    public LauncherSettings LoadSync()
    {
        try
        {
            if (!File.Exists(_path))
                return new LauncherSettings();
            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize(json, LauncherSettingsJsonContext.Default.LauncherSettings)
                ?? new LauncherSettings();
        }
        catch
        {
            return new LauncherSettings();
        }
    }

    public async Task<LauncherSettings> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(_path))
            {
                _current = new LauncherSettings();
                return _current;
            }

            await using var stream = File.OpenRead(_path);
            var loaded = await JsonSerializer.DeserializeAsync(
                stream,
                LauncherSettingsJsonContext.Default.LauncherSettings,
                ct);
            _current = loaded ?? new LauncherSettings();
            return _current;
        }
        catch (JsonException)
        {
            _current = new LauncherSettings();
            return _current;
        }
    }

    public async Task SaveAsync(LauncherSettings settings, CancellationToken ct = default)
    {
        settings.Borderless = false;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(
                stream,
                settings,
                LauncherSettingsJsonContext.Default.LauncherSettings,
                ct);
            await stream.FlushAsync(ct);
        }

        File.Move(tmp, _path, overwrite: true);
        _current = settings;
        Changed?.Invoke();
    }
}
