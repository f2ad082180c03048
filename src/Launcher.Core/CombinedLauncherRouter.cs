using System.Diagnostics.CodeAnalysis;

namespace Launcher.Core;

/// <summary>
/// Picks the game a combined launcher runs for from its <c>--launcher-game=</c> argument.
/// </summary>
public static class CombinedLauncherRouter
{
    private const string Prefix = "--launcher-game=";
    private static readonly string[] SupportedGames = ["dayz", "arma3"];

    /// <summary>
    /// The lower-cased value of the last routing argument, or null when none is given.
    /// </summary>
    public static string? ResolveRequestedGame(IEnumerable<string> args)
    {
        string? requested = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                requested = arg[Prefix.Length..].Trim().ToLowerInvariant();
        }
        return string.IsNullOrEmpty(requested) ? null : requested;
    }

    public static bool IsSupportedGame([NotNullWhen(true)] string? gameId) =>
        gameId is not null && SupportedGames.Contains(gameId, StringComparer.OrdinalIgnoreCase);
}
