namespace Launcher.Infrastructure;

/// <summary>
/// Which games this launcher session may join or change mods for. The startup ownership gate
/// blocks the launcher's game with its reason when ownership was not verified; browsing stays open.
/// </summary>
public sealed class LauncherAccessPolicy
{
    private readonly IReadOnlyDictionary<string, string> _blockedGames;

    private LauncherAccessPolicy(IReadOnlyDictionary<string, string> blockedGames) => _blockedGames = blockedGames;

    public static LauncherAccessPolicy Full { get; } = new(new Dictionary<string, string>());

    public static LauncherAccessPolicy BrowseOnly(string gameId, string reason) =>
        new(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [gameId] = reason });

    public bool CanAccessGame(string gameId) => GetAccessBlockReason(gameId) is null;

    public string? GetAccessBlockReason(string gameId) =>
        _blockedGames.TryGetValue(gameId, out var reason) ? reason : null;

    /// <exception cref="InvalidOperationException">The game is blocked; the message is the reason.</exception>
    public void EnsureGameAccess(string gameId)
    {
        if (GetAccessBlockReason(gameId) is { } reason)
            throw new InvalidOperationException(reason);
    }
}
