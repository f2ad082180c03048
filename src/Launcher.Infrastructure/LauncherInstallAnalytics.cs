using Launcher.Api;

namespace Launcher.Infrastructure;

/// <summary>
/// Sends one anonymous install report per data folder; a marker file records that it was accepted.
/// </summary>
public static class LauncherInstallAnalytics
{
    private const string MarkerFileName = "install-reported";

    public static async Task ReportOnceAsync(PlatformApiClient api, string? dataDirectory = null, CancellationToken ct = default)
    {
        var marker = Path.Combine(dataDirectory ?? LauncherProductProfile.ResolveDataDirectory(), MarkerFileName);
        if (File.Exists(marker))
            return;
        try
        {
            var variant = LauncherProductProfile.HasRuntimeGameSelection ? LauncherProductProfile.Current.GameId : "combined";
            var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
            if (await api.ReportInstallAsync(variant, LauncherVersion.Current, os, ct))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
                await File.WriteAllTextAsync(marker, DateTimeOffset.UtcNow.ToString("O"), ct);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            // The report is retried at the next start.
        }
    }
}
