using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests.Support;

/// <summary>
/// A HOME made for one test, with a Steam library at ~/.steam/steam and the Steam stand-in's
/// item folder; the settings it changes are put back when it is disposed.
/// </summary>
public sealed class TestHome : IDisposable
{
    private static readonly string[] Settings =
        ["HOME", "XDG_DATA_HOME", "XDG_RUNTIME_DIR", "STEAM_STANDIN_DIR", "STEAMCMD_PATH", "STEAMCMD_STANDIN_DIR", "TALDANO_API_BASE_URL", "PATH", "XDG_OPEN_LOG", "GAME_STANDIN_LOG"];
    private readonly Dictionary<string, string?> _saved = Settings.ToDictionary(name => name, Environment.GetEnvironmentVariable);

    public TestHome()
    {
        Root = Directory.CreateTempSubdirectory("launcher-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("STEAMCMD_PATH", null);
        Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_DIR", null);
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", Path.Combine(Root, "xdg-open.log"));
        Environment.SetEnvironmentVariable("GAME_STANDIN_LOG", Path.Combine(Root, "game.log"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Root, "stubs", "bin") + Path.PathSeparator + _saved["PATH"]);
        Directory.CreateDirectory(Library);
        SteamRunning = true;
    }

    public string Root { get; }
    public string Library => Path.Combine(Root, ".steam", "steam");
    public string SteamItems => Path.Combine(Root, "steam-standin");

    /// <summary>Points STEAM_STANDIN_DIR at the item folder, or takes it away.</summary>
    public bool SteamRunning
    {
        set => Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", value ? Directory.CreateDirectory(SteamItems).FullName : null);
    }

    public string ContentRoot(uint appId) => Path.Combine(Library, "steamapps", "workshop", "content", appId.ToString());

    /// <summary>An installed Workshop folder with one file of the given size, last written at the given time.</summary>
    public string Installed(uint appId, string id, int bytes = 100, DateTime? writtenUtc = null)
    {
        var folder = Directory.CreateDirectory(Path.Combine(ContentRoot(appId), id)).FullName;
        var file = Path.Combine(folder, "addon.pbo");
        File.WriteAllBytes(file, new byte[bytes]);
        if (writtenUtc is { } time)
        {
            File.SetLastWriteTimeUtc(file, time);
            Directory.SetLastWriteTimeUtc(folder, time);
        }
        return folder;
    }

    /// <summary>An item the Steam stand-in (and the SteamCMD one) can hand out.</summary>
    public void SteamItem(uint appId, string id, string title, int bytes = 250, DateTimeOffset? updated = null)
    {
        var folder = Directory.CreateDirectory(Path.Combine(SteamItems, appId.ToString(), id)).FullName;
        File.WriteAllBytes(Path.Combine(folder, "addon.pbo"), new byte[bytes]);
        File.WriteAllText(folder + ".json", JsonSerializer.Serialize(new
        {
            title,
            previewUrl = $"https://images.example/{id}.png",
            updated = updated ?? DateTimeOffset.UtcNow.AddDays(-1),
        }));
    }

    /// <summary>A game folder under steamapps/common holding a copy of the executable stand-in.</summary>
    public string Game(string folder, string executable)
    {
        var directory = Directory.CreateDirectory(Path.Combine(Library, "steamapps", "common", folder)).FullName;
        var target = Path.Combine(directory, executable);
        File.Copy(Path.Combine(Repo.Root, "stubs", "bin", executable), target, overwrite: true);
        File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute);
        return directory;
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
