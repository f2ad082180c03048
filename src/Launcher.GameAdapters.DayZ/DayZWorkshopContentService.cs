using Launcher.Core.Steam;

namespace Launcher.GameAdapters.DayZ;

/// <summary>
/// DayZ's Workshop content (app 221100, the folders DayZPaths lists), through Steamworks first.
/// The anonymous fallback is SteamCMD (STEAMCMD_PATH); without it a missing mod is reported.
/// </summary>
public sealed class DayZWorkshopContentService(bool allowAnonymousFallback)
    : SteamWorkshopContentService(
        "dayz",
        "DayZ",
        new DayZSteamworksSession(ownsInstance: false),
        // An empty path turns the SteamCMD fallback off; null reads STEAMCMD_PATH.
        steamCmdPath: allowAnonymousFallback ? null : "");
