using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.Core.Steam;

namespace Launcher.GameAdapters.Arma3;

/// <summary>
/// Builds the Arma 3 command line from a manifest: connect address and port, the Workshop mods
/// as their content folders in load order, and the one-launch server password when one is set.
/// </summary>
public sealed class Arma3LaunchAdapter : IGameLaunchAdapter
{
    public string GameId => "arma3";

    public StructuredLaunchConfiguration CreateLaunchConfiguration(LaunchManifest manifest)
    {
        var fields = manifest.Fields;
        var arguments = new List<string> { $"-connect={fields.Address}", $"-port={fields.Port}" };
        var mods = fields.Mods.Where(mod => mod.Required).OrderBy(mod => mod.LoadOrder)
            .Select(mod => WorkshopContentPath(Arma3SteamworksSession.AppIdValue, mod.ExternalId))
            .ToList();
        if (mods.Count > 0)
            arguments.Add("-mod=" + string.Join(';', mods));
        if (Arma3LocalLaunchSecrets.TryGetServerPassword(manifest.ServerId, out var password))
            arguments.Add("-password=" + password);
        arguments.AddRange(fields.ExtraAllowlistedFlags);
        return new StructuredLaunchConfiguration(Arma3InstallDetector.LauncherExecutable, null, arguments, $"{fields.Address}:{fields.Port}");
    }

    /// <summary>The installed folder of an item, or where the first library would hold it.</summary>
    internal static string WorkshopContentPath(uint appId, string workshopId)
    {
        var roots = SteamLibraryLocator.WorkshopContentRoots(appId).ToList();
        return roots.Select(root => Path.Combine(root, workshopId)).FirstOrDefault(Directory.Exists)
               ?? Path.Combine(roots.FirstOrDefault() ?? "", workshopId);
    }
}
