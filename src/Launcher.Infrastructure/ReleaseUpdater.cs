using Launcher.Api;
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure;

/// <summary>
/// Compares the platform's latest release with this build and applies an update through
/// LauncherUpdateApplier.
/// </summary>
public sealed class ReleaseUpdater(PlatformApiClient api, IDiagnosticLogger logger)
{
    /// <summary>LatestVersion is null when no release could be read.</summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        var current = LauncherVersion.Current;
        try
        {
            // A JSON null body means no release is published.
            if (await api.GetLatestReleaseAsync(ct) is not { } release)
                return new UpdateCheckResult(false, current, null, null, null, null);
            return new UpdateCheckResult(
                LauncherVersion.IsNewer(release.Version, current),
                current,
                release.Version,
                release.DownloadUrl,
                release.Sha256,
                release.Notes);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            logger.Warn("Update check failed: " + ex.Message);
            return new UpdateCheckResult(false, current, null, null, null, null);
        }
    }

    /// <summary>Downloads, verifies and stages the update; the caller exits afterwards.</summary>
    public Task ApplyUpdateAsync(UpdateCheckResult update, IProgress<double>? progress = null, CancellationToken ct = default) =>
        new LauncherUpdateApplier(logger).ApplyAsync(update, progress, ct);
}
