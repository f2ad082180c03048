using System.Text.Json.Serialization;

namespace Launcher.Infrastructure;

/// <summary>
/// What the Settings page saves: the DayZ launch options, Discord presence and the launch switches.
/// </summary>
public sealed class LauncherSettings
{
    public string PlayerName { get; set; } = "";
    public string ProfilesPath { get; set; } = "";
    public bool SkipIntro { get; set; } = true;
    public bool NoSplash { get; set; } = true;
    public bool NoPause { get; set; }
    public bool Windowed { get; set; }
    public bool Borderless { get; set; }
    public bool DoLogs { get; set; }
    public bool DiscordPresenceEnabled { get; set; }
    /// <summary>Prepares missing Workshop mods on join even when the platform config does not.</summary>
    public bool ForceWorkshopDownloads { get; set; }
    public bool ForceRealLaunch { get; set; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true)]
[JsonSerializable(typeof(LauncherSettings))]
public sealed partial class LauncherSettingsJsonContext : JsonSerializerContext;
