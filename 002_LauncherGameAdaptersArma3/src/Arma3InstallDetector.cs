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

    public Task<GameInstallation?> DetectAsync(CancellationToken cancellationToken = default)
    {
        foreach (var directory in SteamLibraryLocator.CommonInstallDirectories("Arma 3"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var executable = Path.Combine(directory, LauncherExecutable);
            if (File.Exists(executable))
                return Task.FromResult<GameInstallation?>(new GameInstallation(directory, executable, ["-noLauncher", "-useBE"]));
        }
        return Task.FromResult<GameInstallation?>(null);
    }
}
