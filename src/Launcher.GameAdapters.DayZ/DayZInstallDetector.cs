using Launcher.Core.Abstractions;

namespace Launcher.GameAdapters.DayZ;

/// <summary>
/// Finds a BattlEye-enabled DayZ install (DayZ_BE.exe) in the Steam libraries; the BattlEye
/// launcher starts the game executable named after -exe.
/// </summary>
public sealed class DayZInstallDetector : IGameInstallDetector
{
    public const string BattlEyeExecutable = "DayZ_BE.exe";

    public string GameId => "dayz";

    public Task<GameInstallation?> DetectAsync(CancellationToken cancellationToken = default) =>
        GameInstallation.FindAsync(DayZPaths.CandidateInstallDirectories(), BattlEyeExecutable, ["-exe", "DayZ_x64.exe"], cancellationToken);
}
