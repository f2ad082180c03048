namespace Launcher.Api;

/// <summary>
/// Where the platform API lives: the setting TALDANO_API_BASE_URL (environment) points the
/// launcher at another server, such as the stand-in on this machine.
/// </summary>
public static class LauncherApiDefaults
{
    public const string BaseUrlSetting = "TALDANO_API_BASE_URL";
    public const string ProductionBaseUrl = "https://api.valrora.example";

    public static string Resolve() => ConfiguredBaseUrl() ?? ProductionBaseUrl;

    /// <summary>
    /// The static server list: beside the configured API when the setting is given, otherwise the
    /// production address.
    /// </summary>
    public static string ResolveStaticServerListUrl(string productionUrl) =>
        ConfiguredBaseUrl() is { } baseUrl ? baseUrl.TrimEnd('/') + "/serverlist/serverlist.json" : productionUrl;

    private static string? ConfiguredBaseUrl()
    {
        var configured = Environment.GetEnvironmentVariable(BaseUrlSetting)?.Trim();
        return string.IsNullOrEmpty(configured) ? null : configured;
    }
}
