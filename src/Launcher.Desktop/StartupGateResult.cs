/*
 * Builds the outcome of the startup ownership check. The outcome is either an allowed result with
 * no dialog, or a blocked result that carries a dialog title and message naming the game.
 */
namespace Launcher.Desktop;

/// <summary>
/// Result of the startup ownership gate.
/// </summary>
internal sealed record StartupGateResult(
    bool OwnershipVerified,
    string? DialogTitle,
    string? DialogMessage)
{
    public static StartupGateResult Allowed() => new(true, null, null);

    /// <summary>
    /// The game name appears in both the title and the body.
    /// </summary>
    public static StartupGateResult GameNotOwned(string gameName) => new(
        false,
        $"{gameName} ownership required",
        $"ValroRa requires {gameName} on the currently signed-in Steam account. " +
        $"Purchase or activate {gameName} in Steam, then restart ValroRa. " +
        $"You can still browse servers without joining or downloading mods.");

    /// <summary>
    /// A null error becomes a generic Steamworks message in the details line.
    /// </summary>
    public static StartupGateResult VerificationFailed(string gameName, string? error) => new(
        false,
        "Steam verification failed",
        $"ValroRa could not verify {gameName} ownership. Make sure Steam is running and signed in, " +
        $"then restart ValroRa. You can still browse servers without joining or downloading mods.\n\n" +
        $"Details: {error ?? "Unknown Steamworks error."}");
}
