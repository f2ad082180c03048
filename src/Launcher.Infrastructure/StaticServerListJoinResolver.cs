using Launcher.Api;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Join data from the platform's static server list, for when the live manifest is unavailable.
/// Without arguments it uses a client for the default base URL, whose setting also moves the list.
/// </summary>
public sealed class StaticServerListJoinResolver(PlatformApiClient? api, string? baseUrl)
{
    private readonly PlatformApiClient _api = api ?? PlatformApiClient.Create(baseUrl ?? LauncherApiDefaults.Resolve());

    /// <summary>The list's signed manifest for the server, or null when the list lacks it.</summary>
    public Task<LaunchManifest?> ResolveAsync(string serverId, CancellationToken ct = default) =>
        _api.GetStaticLaunchManifestAsync(serverId, ct);
}
