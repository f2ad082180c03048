using Launcher.Core.Steam;

namespace Launcher.GameAdapters.DayZ;

/// <summary>
/// The Steamworks connection for DayZ (app 221100).
/// </summary>
public sealed class DayZSteamworksSession(bool ownsInstance = true)
    : SteamWorkshopSession(DayZSteamworksSession.AppIdValue, ownsInstance)
{
    public const uint AppIdValue = 221100;
}
