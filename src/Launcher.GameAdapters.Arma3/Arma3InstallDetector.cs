using Launcher.Core.Abstractions;
using Launcher.Core.Steam;

namespace Launcher.GameAdapters.Arma3;

/// <summary>
/// Finds Arma 3 in the Steam libraries by its launcher, which starts the game with BattlEye.
/// </summary>
public sealed class Arma3InstallDetector : IGameInstallDetector
{
    public const string LauncherExecutable = "arma3launcher.exe";

    public string GameId => "arma3";

    public Task<GameInstallation?> DetectAsync(CancellationToken cancellationToken = default) =>
        GameInstallation.FindAsync(SteamLibraryLocator.CommonInstallDirectories("Arma 3"), LauncherExecutable, ["-noLauncher", "-useBE"], cancellationToken);
}
