using Launcher.Core.Steam;

namespace Launcher.GameAdapters.Arma3;

/// <summary>
/// The Steamworks connection for Arma 3 (app 107410).
/// </summary>
public sealed class Arma3SteamworksSession(bool ownsInstance = true)
    : SteamWorkshopSession(Arma3SteamworksSession.AppIdValue, ownsInstance)
{
    public const uint AppIdValue = 107410;
}
