using Launcher.Core.Steam;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;
using Steamworks;

namespace Launcher.Desktop.Services;

/// <summary>
/// Asks Steam at start whether the signed-in account owns the launcher's game. This is a purchase
/// check: without verified ownership the launcher runs browse-only for that game.
/// </summary>
internal static class StartupOwnershipGate
{
    public static (StartupGateResult Result, LauncherAccessPolicy Policy) Run(LauncherProductProfile profile)
    {
        var appId = profile.IsArma3 ? Arma3SteamworksSession.AppIdValue : DayZSteamworksSession.AppIdValue;
        StartupGateResult result;
        using (var session = new SteamWorkshopSession(appId, ownsInstance: false))
        {
            try
            {
                result = !session.TryInitialize(out var error)
                    ? StartupGateResult.VerificationFailed(profile.GameDisplayName, error)
                    : SteamApps.IsSubscribedToApp(appId)
                        ? StartupGateResult.Allowed()
                        : StartupGateResult.GameNotOwned(profile.GameDisplayName);
            }
            catch (Exception ex)
            {
                result = StartupGateResult.VerificationFailed(profile.GameDisplayName, ex.Message);
            }
        }

        var policy = result.OwnershipVerified
            ? LauncherAccessPolicy.Full
            : LauncherAccessPolicy.BrowseOnly(profile.GameId, result.DialogTitle + ". " + result.DialogMessage);
        return (result, policy);
    }
}
