using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.GameAdapters.DayZ;

/// <summary>
/// The user's DayZ launch settings, as Settings saves them.
/// </summary>
public sealed record DayZUserLaunchOptions(
    string PlayerName,
    string ProfilesPath,
    bool SkipIntro,
    bool NoSplash,
    bool NoPause,
    bool Windowed,
    bool DoLogs);

/// <summary>
/// Builds the DayZ command line from a manifest and the current launch settings, read again for
/// every launch: connect address and port, player name, profiles folder, options and the
/// Workshop mods as their content folders in load order.
/// </summary>
public sealed class DayZLaunchAdapter(Func<DayZUserLaunchOptions> options) : IGameLaunchAdapter
{
    public string GameId => "dayz";

    public StructuredLaunchConfiguration CreateLaunchConfiguration(LaunchManifest manifest)
    {
        var fields = manifest.Fields;
        var settings = options();
        var arguments = new List<string> { $"-connect={fields.Address}", $"-port={fields.Port}" };
        if (!string.IsNullOrWhiteSpace(settings.PlayerName))
            arguments.Add("-name=" + settings.PlayerName.Trim());
        if (!string.IsNullOrWhiteSpace(settings.ProfilesPath))
            arguments.Add("-profiles=" + settings.ProfilesPath.Trim());
        if (settings.SkipIntro) arguments.Add("-skipIntro");
        if (settings.NoSplash) arguments.Add("-noSplash");
        if (settings.NoPause) arguments.Add("-noPause");
        if (settings.Windowed) arguments.Add("-window");
        if (settings.DoLogs) arguments.Add("-doLogs");
        var mods = fields.Mods.Where(mod => mod.Required).OrderBy(mod => mod.LoadOrder)
            .Select(mod => DayZPaths.ResolveWorkshopContentPath(mod.ExternalId))
            .ToList();
        if (mods.Count > 0)
            arguments.Add("-mod=" + string.Join(';', mods));
        arguments.AddRange(fields.ExtraAllowlistedFlags);
        return new StructuredLaunchConfiguration(DayZInstallDetector.BattlEyeExecutable, null, arguments, $"{fields.Address}:{fields.Port}");
    }
}
