using Launcher.Core.Steam;

namespace Launcher.GameAdapters.Arma3;

/// <summary>
/// Arma 3's Workshop content (app 107410), through Steamworks first and SteamCMD as the fallback.
/// </summary>
public sealed class Arma3WorkshopContentService(
    IEnumerable<string>? installedWorkshopIds = null,
    bool allowDownloads = true,
    string? steamCmdPath = null,
    bool preferSteamworks = true)
    : SteamWorkshopContentService(
        "arma3",
        "Arma 3",
        new Arma3SteamworksSession(ownsInstance: false),
        installedWorkshopIds,
        allowDownloads,
        steamCmdPath,
        preferSteamworks);
