namespace Launcher.Infrastructure;

/// <summary>
/// The game the launcher runs for and the names and data folder that go with it. This build is
/// combined: it serves DayZ until <c>--launcher-game=</c> selects DayZ or Arma 3 at start, after
/// which it behaves as that game's own launcher.
/// </summary>
public sealed class LauncherProductProfile
{
    private const string DataFolderName = "TALDANO Launcher";
    private static LauncherProductProfile? _runtimeSelection;

    private static readonly LauncherProductProfile Combined = new(
        "dayz", "DayZ", "TALDANO Launcher", "DayZ and Arma 3 servers, mods and joining", isIsolatedGameBuild: false);

    private LauncherProductProfile(string gameId, string gameDisplayName, string productName, string subtitle, bool isIsolatedGameBuild)
    {
        GameId = gameId;
        GameDisplayName = gameDisplayName;
        ProductName = productName;
        Subtitle = subtitle;
        IsIsolatedGameBuild = isIsolatedGameBuild;
    }

    /// <summary>The selected game's profile, or the combined one before any selection.</summary>
    public static LauncherProductProfile Current => _runtimeSelection ?? Combined;

    public static bool IsCombinedRuntime => true;

    public static bool HasRuntimeGameSelection => _runtimeSelection is not null;

    public string GameId { get; }
    public string GameDisplayName { get; }
    public string ProductName { get; }
    public string Subtitle { get; }

    /// <summary>True when the launcher serves one game only and must not list or launch another.</summary>
    public bool IsIsolatedGameBuild { get; }

    public bool IsDayZ => GameId == "dayz";
    public bool IsArma3 => GameId == "arma3";

    /// <summary>Every game shares the launcher's folder under the user's local application data.</summary>
    public string DataDirectory => ResolveDataDirectory();

    /// <exception cref="ArgumentException">The game is neither dayz nor arma3.</exception>
    public static LauncherProductProfile ForGame(string gameId) => gameId.ToLowerInvariant() switch
    {
        "dayz" => new("dayz", "DayZ", "TALDANO DayZ Launcher", "Find DayZ servers, prepare mods and join", true),
        "arma3" => new("arma3", "Arma 3", "TALDANO Arma 3 Launcher", "Find Arma 3 servers, prepare mods and join", true),
        _ => throw new ArgumentException($"Unsupported game '{gameId}'.", nameof(gameId)),
    };

    public static void SelectRuntimeGame(string gameId) => _runtimeSelection = ForGame(gameId);

    public static string ResolveDataDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        DataFolderName);

    public static string ResolveDataFile(string fileName) => Path.Combine(ResolveDataDirectory(), fileName);
}
