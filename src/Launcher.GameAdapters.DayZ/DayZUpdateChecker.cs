using System.Text.RegularExpressions;

namespace Launcher.GameAdapters.DayZ;

public enum DayZUpdateState { Current, UpdateRequired, Unknown }

/// <summary>
/// The installed DayZ build against the build Steam wants; only a required update blocks a join.
/// </summary>
public sealed record DayZUpdateStatus(
    DayZUpdateState State,
    uint? InstalledBuildId,
    uint? RequiredBuildId,
    string Detail)
{
    public bool BlocksLaunch => State == DayZUpdateState.UpdateRequired;
}

/// <summary>
/// Reads Steam's app manifest for DayZ (appmanifest_221100.acf) in the install's library: the
/// installed build (buildid), the build Steam is updating to (TargetBuildID) and the update flag
/// of StateFlags.
/// </summary>
public sealed class DayZUpdateChecker
{
    private const int StateUpdateRequired = 2;

    public async Task<DayZUpdateStatus> CheckAsync(string installPath, CancellationToken cancellationToken = default)
    {
        // The install is <library>/steamapps/common/DayZ, so the manifest sits in steamapps.
        var steamApps = Directory.GetParent(Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar))?.Parent?.FullName;
        var manifest = steamApps is null ? null : Path.Combine(steamApps, $"appmanifest_{DayZSteamworksSession.AppIdValue}.acf");
        if (manifest is null || !File.Exists(manifest))
            return new DayZUpdateStatus(DayZUpdateState.Unknown, null, null, "Steam's DayZ manifest was not found.");

        var text = await File.ReadAllTextAsync(manifest, cancellationToken);
        var installed = ReadUInt(text, "buildid");
        if (installed is null)
            return new DayZUpdateStatus(DayZUpdateState.Unknown, null, null, "Steam's DayZ manifest has no build number.");

        var target = ReadUInt(text, "TargetBuildID") is { } value and not 0 ? value : installed.Value;
        var flagged = ((ReadUInt(text, "StateFlags") ?? 0) & StateUpdateRequired) != 0;
        return target != installed || flagged
            ? new DayZUpdateStatus(DayZUpdateState.UpdateRequired, installed, target,
                $"Steam has a DayZ update (build {target}) that is not installed yet. Update DayZ in Steam, then join.")
            : new DayZUpdateStatus(DayZUpdateState.Current, installed, target, $"DayZ build {installed} is current.");
    }

    private static uint? ReadUInt(string acf, string key)
    {
        var match = Regex.Match(acf, $"\"{key}\"\\s+\"(\\d+)\"", RegexOptions.IgnoreCase);
        return match.Success && uint.TryParse(match.Groups[1].Value, out var value) ? value : null;
    }
}
