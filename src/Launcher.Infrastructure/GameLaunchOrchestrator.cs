/*
 * Launches a game server by resolving a launch manifest, checking that its workshop mods are
 * present, turning it into a process plan and handing that plan to the process launcher. A server
 * id is resolved through the live API first and then through the static server list, and each
 * result is checked by the manifest verifier. Servers found by discovery skip that step and join
 * the shared path in LaunchPreparedAsync. That path runs in a fixed order: access check, adapter
 * lookup, mod check, plan creation, install detection, player-name check, launch. Adapters,
 * workshop services and install detectors are each looked up by the manifest's game id, ignoring
 * case.
 */
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Orchestrates launch flow: verify the server's launch manifest via the API,
/// hand it to the matching per-game adapter to build a real OS launch plan,
/// then start/preview the process.
/// </summary>
public sealed class GameLaunchOrchestrator
{
    private readonly PlatformApiClient _api;
    private readonly IManifestVerifier _verifier;
    private readonly IReadOnlyDictionary<string, IGameLaunchAdapter> _adapters;
    private readonly IReadOnlyDictionary<string, IWorkshopContentService> _workshop;
    private readonly IReadOnlyDictionary<string, IGameInstallDetector> _installDetectors;
    private readonly IProcessLauncher _processLauncher;
    private readonly IDiagnosticLogger _logger;
    /// <summary>
    /// Called again on every launch rather than read once, so a change to the setting applies to
    /// the next join without rebuilding the orchestrator.
    /// </summary>
    private readonly Func<bool>? _forceWorkshopDownloads;
    private readonly LauncherAccessPolicy _accessPolicy;
    private readonly StaticServerListJoinResolver _staticJoinResolver;

    public GameLaunchOrchestrator(
        PlatformApiClient api,
        IManifestVerifier verifier,
        IEnumerable<IGameLaunchAdapter> adapters,
        IProcessLauncher processLauncher,
        IDiagnosticLogger logger,
        IEnumerable<IWorkshopContentService>? workshopServices = null,
        IEnumerable<IGameInstallDetector>? installDetectors = null,
        Func<bool>? forceWorkshopDownloads = null,
        LauncherAccessPolicy? accessPolicy = null,
        StaticServerListJoinResolver? staticJoinResolver = null)
    {
        _api = api;
        _verifier = verifier;
        // ToDictionary throws ArgumentException on duplicate keys, so two adapters whose game ids
        // differ only in case, such as "DayZ" and "dayz", make construction fail.
        _adapters = adapters.ToDictionary(adapter => adapter.GameId, StringComparer.OrdinalIgnoreCase);
        _workshop = (workshopServices ?? []).ToDictionary(service => service.GameId, StringComparer.OrdinalIgnoreCase);
        _installDetectors = (installDetectors ?? []).ToDictionary(
            detector => detector.GameId,
            StringComparer.OrdinalIgnoreCase);
        _processLauncher = processLauncher;
        _logger = logger;
        _forceWorkshopDownloads = forceWorkshopDownloads;
        // A missing policy falls back to LauncherAccessPolicy.Full.
        _accessPolicy = accessPolicy ?? LauncherAccessPolicy.Full;
        // Without an injected resolver, a resolver built from two null arguments is used, so the
        // fallback path always has an object to call.
        _staticJoinResolver = staticJoinResolver ?? new StaticServerListJoinResolver(null, null);
    }

    public async Task<ServerLaunchResult> LaunchServerAsync(
        string serverId,
        bool allowRealLaunch,
        IProgress<WorkshopDownloadProgress>? workshopProgress = null,
        CancellationToken ct = default)
    {
        // Live launcher_state can revoke a subscription after the UI has shown
        // an "unlocked" game.  Spend a little extra time refreshing the signed
        // manifest/watermark before joining instead of relying only on local DPAPI
        // cache, so revoked users are less likely to keep stale game access.
        var (manifest, warning) = await ResolveJoinManifestAsync(serverId, ct);
        // Warnings are sent through the workshop progress channel as a "warning" phase with an
        // empty workshop id and no percentage, so the UI shows them where it shows mod progress.
        if (!string.IsNullOrWhiteSpace(warning))
        {
            _logger.Warn(warning);
            workshopProgress?.Report(new WorkshopDownloadProgress(string.Empty, "warning", null, warning));
        }

        return await LaunchPreparedAsync(manifest, serverId, allowRealLaunch, workshopProgress, ct);
    }

    /// <summary>
    /// Launch an official Steam server discovered by the client. No signed
    /// manifest exists for these entries, but the adapter still receives only
    /// allowlisted scalar launch fields.
    /// </summary>
    public Task<ServerLaunchResult> LaunchDiscoveredServerAsync(
        ServerSummary server,
        IReadOnlyList<ModReference> mods,
        bool allowRealLaunch,
        IProgress<WorkshopDownloadProgress>? workshopProgress = null,
        CancellationToken ct = default)
    {
        // Builds the manifest locally, so this path never reaches the API, the verifier or the
        // static-list fallback.
        var manifest = LaunchManifest.ForSteamServer(server, mods);
        return LaunchPreparedAsync(manifest, server.Id, allowRealLaunch, workshopProgress, ct);
    }

    private async Task<ServerLaunchResult> LaunchPreparedAsync(
        LaunchManifest manifest,
        string serverId,
        bool allowRealLaunch,
        IProgress<WorkshopDownloadProgress>? workshopProgress,
        CancellationToken ct)
    {
        // Runs before any adapter, workshop or install work, so a game the policy does not allow
        // fails before mods are checked or downloaded.
        _accessPolicy.EnsureGameAccess(manifest.GameId);

        if (!_adapters.TryGetValue(manifest.GameId, out var adapter))
            throw new InvalidOperationException($"No launcher adapter is available for {DisplayGameName(manifest.GameId)}.");

        // Ensure every required mod is on disk. Official server discovery entries
        // (steam-direct:*) legitimately lack a web manifest.json; the Workshop
        // service may still resolve install paths from the Steam path index.
        if (_workshop.TryGetValue(manifest.GameId, out var workshop))
        {
            // When in-app downloads are disabled, we still run a fast local
            // inventory check so the user sees which mods Steam has not
            // materialized yet.
            var downloadsEnabled =
                (_forceWorkshopDownloads?.Invoke() ?? false) ||
                string.Equals(Environment.GetEnvironmentVariable("DAYZ_WORKSHOP_DOWNLOADS"), "1", StringComparison.Ordinal);

            // Downloads are enabled if the injected delegate returns true, if
            // DAYZ_WORKSHOP_DOWNLOADS is exactly "1", or if the remote config turns on
            // WorkshopDownloads. The remote config is only fetched when neither local source has
            // already enabled them.
            if (!downloadsEnabled)
            {
                // Only a cancellation requested by the caller is rethrown. Any other failure,
                // including an OperationCanceledException raised while the token is not cancelled,
                // is logged and leaves downloads disabled.
                try
                {
                    var launcherConfig = await _api.GetConfigAsync(ct);
                    downloadsEnabled = launcherConfig?.Features.WorkshopDownloads == true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception configError)
                {
                    // downloadsEnabled stays false here, so the launch falls through to the local
                    // inventory check instead of failing.
                    _logger.Warn("Workshop feature configuration unavailable; continuing with local defaults: " + configError.Message);
                }
            }

            if (downloadsEnabled)
            {
                await foreach (var progress in workshop.EnsureModsAsync(manifest.Fields.Mods, ct))
                {
                    workshopProgress?.Report(progress);
                    _logger.Info($"[workshop:{manifest.GameId}] {progress.Phase} {progress.WorkshopId} {progress.Message}");
                    // A "failed" phase stops the launch even in preview mode, unlike "missing"
                    // below.
                    if (progress.Phase == "failed")
                        throw new InvalidOperationException(progress.Message);

                    // Whole-batch refusal: if any mod isn't on disk after the
                    // service's passes, stop here instead of launching a client
                    // that is bound to fail.
                    // In preview mode (no executable) we warn but don't block,
                    // so the command-plan can still be inspected.
                    if (progress.Phase == "missing" && allowRealLaunch)
                        throw new InvalidOperationException(progress.Message);
                }
            }
            else
            {
                // With downloads disabled, the mods are only checked, not fetched. Missing mods
                // block only a real launch, so a preview still produces a plan.
                var missingMods = await workshop.GetMissingModsAsync(manifest.Fields.Mods, ct);
                if (missingMods.Count > 0)
                {
                    // Lists at most eight mods. For example, 11 missing mods give eight "Name
                    // (id)" entries followed by " (+3 more)".
                    var preview = string.Join(
                        ", ",
                        missingMods.Take(8).Select(mod => $"{mod.Name} ({mod.ExternalId})"));
                    var remainder = missingMods.Count > 8 ? $" (+{missingMods.Count - 8} more)" : string.Empty;
                    var message =
                        $"Missing {missingMods.Count} workshop mod(s): {preview}{remainder}. " +
                        "Install or update them in Steam, then retry.";
                    workshopProgress?.Report(new WorkshopDownloadProgress(string.Empty, "missing", null, message));
                    _logger.Warn(message);

                    if (allowRealLaunch)
                        throw new InvalidOperationException(message);
                }
                else
                {
                    workshopProgress?.Report(new WorkshopDownloadProgress(string.Empty, "done", 100, "All required mods installed"));
                }
            }
        }

        // Pass the declarative payload to the game adapter to build the actual
        // Process.Start plan.
        var plan = adapter.CreateLaunchConfiguration(manifest);

        // Steam / game root discovery (if this game has a detector).
        if (_installDetectors.TryGetValue(manifest.GameId, out var detector))
        {
            var install = await detector.DetectAsync(ct);
            if (install is not null)
            {
                // The detector's prefix arguments are placed before the adapter's arguments. When
                // there is no prefix, the adapter's list is kept as it is.
                var arguments = install.LaunchPrefixArguments is { Count: > 0 }
                    ? install.LaunchPrefixArguments.Concat(plan.Arguments).ToList()
                    : plan.Arguments;

                // The with expression produces a new plan record, so the plan returned by the
                // adapter is left unchanged. The detected executable and install path replace the
                // adapter's hints.
                plan = plan with
                {
                    ExecutableHint = install.ExecutablePath,
                    WorkingDirectoryHint = install.InstallPath,
                    Arguments = arguments,
                };
            }
            else if (allowRealLaunch)
            {
                // No install detected — refuse now with an actionable message
                // instead of bubbling a Win32 error.
                var name = DisplayGameName(manifest.GameId);
                throw new InvalidOperationException(
                    $"A launchable {name} Steam installation was not found. " +
                    "Verify the game files and Steam installation, then retry.");
            }
        }

        // DayZ needs a player name on the command line; the user must supply
        // one in Settings before we spawn the EXE.
        if (allowRealLaunch && string.Equals(manifest.GameId, "dayz", StringComparison.OrdinalIgnoreCase))
        {
            // This check runs after the prefix arguments are merged, so a "-name=" argument from
            // either the detector or the adapter counts. The match is case-sensitive, and preview
            // launches skip the check.
            var hasName = plan.Arguments.Any(argument => argument.StartsWith("-name=", StringComparison.Ordinal));
            if (!hasName)
            {
                throw new InvalidOperationException(
                    "Set a player name in Settings before joining DayZ.");
            }
        }

        // allowRealLaunch is passed through, so the process launcher decides whether to start the
        // process or only return a preview. The result carries whatever it returns as started.
        var started = await _processLauncher.LaunchAsync(plan, allowRealLaunch, ct);
        _logger.Info($"Launch plan prepared for {DisplayGameName(manifest.GameId)} server {serverId}: {plan.ConnectSummary}");
        return new ServerLaunchResult(plan.ConnectSummary, started);
    }

    /// <summary>
    /// Resolve join endpoint data for an active server, preserving safety while
    /// avoiding dead-end launches when the live manifest endpoint is unavailable.
    ///
    /// The API remains authoritative when reachable. If it is not, a row from
    /// the static server list may be used as a best-effort fallback as long as
    /// it still passes manifest verification.
    /// </summary>
    private async Task<(LaunchManifest Manifest, string? Warning)> ResolveJoinManifestAsync(string serverId, CancellationToken ct)
    {
        LaunchManifest? apiManifest = null;
        Exception? apiError = null;
        try
        {
            // The live API is tried first. A verified manifest is returned with no warning.
            apiManifest = await _api.GetLaunchManifestAsync(serverId, ct);
            if (apiManifest is not null)
            {
                var verification = _verifier.Verify(apiManifest);
                if (verification.Ok)
                    return (apiManifest, null);

                // Prefer deterministic-fallback mode for expired-but-rest-valid
                // data instead of refusing to join. Other verification failures
                // fall through to the static server list below.
                if (IsAdvisoryVerificationFailure(verification.Reason))
                    return (apiManifest, BuildManifestWarning(verification.Reason));

                // The verifier's reason is kept so that, if the fallback is used, it appears in
                // the warning, or it becomes an inner exception if the fallback also fails.
                apiError = new InvalidOperationException(verification.Reason ?? "Manifest verification failed");
            }
            else
            {
                apiError = new InvalidOperationException("No launch manifest returned");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception apiException)
        {
            apiError = apiException;
        }

        try
        {
            // Reached whenever the live manifest is missing, fails verification for a reason other
            // than expiry, or the API call throws anything other than caller cancellation.
            var fallbackManifest = await _staticJoinResolver.ResolveAsync(serverId, ct);
            if (fallbackManifest is null)
                throw new InvalidOperationException("Server is not present in the static server list");

            var verification = _verifier.Verify(fallbackManifest);
            // The same expiry exception as the API path applies, so an expired static entry can
            // still be joined. Any other verification failure is thrown and then wrapped by the
            // catch below.
            if (!verification.Ok && !IsAdvisoryVerificationFailure(verification.Reason))
            {
                throw new InvalidOperationException(
                    verification.Reason ?? "Static server-list join data is invalid");
            }

            // The warning always states that the server list is being used, and includes the live
            // failure reason when there is one.
            var reason = apiError?.Message;
            var warning = string.IsNullOrWhiteSpace(reason)
                ? "Live join data is unavailable. Joining from the last-known-good server list; server details may be stale."
                : "DZC could not use the live join data (" + reason + "). Joining from the last-known-good server list; server details may be stale.";
            return (fallbackManifest, warning);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception fallbackError)
        {
            // Both failures are kept as inner exceptions through AggregateException. A placeholder
            // error takes the API's place if none was recorded. Errors thrown inside the fallback
            // block, such as the "not present" one, end up here as fallbackError.
            throw new InvalidOperationException(
                "Could not obtain safe join data from either the live API or the static server list.",
                new AggregateException(apiError ?? new InvalidOperationException("Live API join data unavailable"), fallbackError));
        }
    }

    /// <summary>
    /// Exact, case-sensitive comparison: if the verifier's wording changes, expired manifests stop
    /// counting as advisory and are treated like any other verification failure.
    /// </summary>
    private static bool IsAdvisoryVerificationFailure(string? reason)
        => reason == "Manifest expired";

    private static string BuildManifestWarning(string? reason)
        => "DZC could not verify this server's join data" +
           (string.IsNullOrWhiteSpace(reason) ? "" : " (" + reason + ")") +
           ". The server details may be stale, changed, or misconfigured. Joining anyway using the launcher's safe allowlisted fields.";

    /// <summary>
    /// Matches on the lowercased id. Unknown ids are returned in their original casing.
    /// </summary>
    private static string DisplayGameName(string gameId)
        => gameId.ToLowerInvariant() switch
        {
            "dayz" => "DayZ",
            "arma3" => "Arma 3",
            _ => gameId,
        };
}
