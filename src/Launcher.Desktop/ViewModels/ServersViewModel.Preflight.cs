/*
 * Checks whether the selected server can be joined. It builds preflight rows covering the game
 * being enabled, access, player name, local install, a verified launch manifest, required mods and
 * disk space, and it shows the mod plan. RefreshSelectionExperienceAsync loads the preflight,
 * history and previous-visit snapshot in parallel and applies them only if the same server is
 * still selected. DayZ joins are also gated on a build check that is cached for two minutes per
 * install path behind a semaphore. Its "DayZ version" row is layered onto an already applied
 * preflight.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.GameAdapters.DayZ;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Starts with only the default game, so the selector has a value before any config is applied.
    /// </summary>
    public ObservableCollection<string> GameOptions { get; } = [DefaultGameSelectionName];

    /// <summary>
    /// Add returns false when the id is already present, which makes this a toggle: a present id is
    /// removed and an absent one is added. The set is saved before the row, button label and list
    /// refresh, so the Favorites view gains or drops the server immediately.
    /// </summary>
    [RelayCommand]
    private async Task ToggleFavoriteAsync()
    {
        if (SelectedServer is null) return;
        var id = SelectedServer.Id;
        var name = SelectedServer.Name;

        if (!_favoriteIds.Add(id)) _favoriteIds.Remove(id);
        await _favorites.SaveAsync(_favoriteIds);
        var isFavorite = _favoriteIds.Contains(id);
        SelectedServer.IsFavorite = isFavorite;
        FavoriteButtonLabel = isFavorite ? "Unfavorite" : "Favorite";
        ApplyLocalFilter();
        Status = isFavorite ? $"Favorited “{name}”" : $"Removed “{name}” from favorites";
    }

    /// <summary>Re-checks whether the detected DayZ install is current enough to join the selected server.</summary>
    public async Task RefreshDayZUpdateGateAsync(bool force = false)
    {
        // With no selection, or a game other than dayz, the build banner and its preflight row are
        // cleared.
        var server = SelectedServer;
        if (server is null || !IsDayZ(server.GameId))
        {
            ResetDayZUpdateUi();
            return;
        }

        var selectedServerId = server.Id;
        IsDayZUpdateChecking = true;
        // The launch state is remembered so a cancelled or failed check can restore it when no
        // preflight has been stored.
        var baseCanLaunch = CanPrepareAndLaunch;
        // Do not expose the stale ready state while the current install is checked.
        CanPrepareAndLaunch = false;
        LaunchButtonLabel = "Checking DayZ…";

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var detectedInstall = await _joinDayZInstallDetector.DetectAsync(cts.Token);
            // No install was found, or the user moved to another server, so the build check is
            // skipped.
            if (detectedInstall is null || SelectedServer?.Id != selectedServerId)
            {
                RestoreBasePreflight(baseCanLaunch);
                return;
            }

            var status = await GetDayZUpdateStatusAsync(detectedInstall.InstallPath, cts.Token, force);
            if (SelectedServer?.Id != selectedServerId) return;

            // The stored preflight is re-applied first because ApplyPreflight clears the rows and
            // resets the button. The version row and any block are then added on top of it.
            if (_currentPreflight is not null)
                ApplyPreflight(_currentPreflight);
            else
                RestoreBasePreflight(baseCanLaunch);

            ApplyDayZUpdateStatus(status);
            AddDayZVersionCheck(status);

            // A required update overrides even a fully ready preflight.
            if (status.BlocksLaunch)
            {
                CanPrepareAndLaunch = false;
                LaunchButtonLabel = "Update DayZ";
                PreflightSummary = "DayZ must be updated in Steam before joining this server.";
            }
        }
        catch (OperationCanceledException)
        {
            RestoreBasePreflight(baseCanLaunch);
        }
        catch (Exception ex)
        {
            _logger.Warn($"DayZ update check failed: {ex.Message}");
            RestoreBasePreflight(baseCanLaunch);
        }
        finally
        {
            IsDayZUpdateChecking = false;
        }
    }

    /// <summary>
    /// Gates the launch itself and always forces a fresh build check. It returns false only when
    /// the check reports a blocking status. No detected install, a timeout or an error all return
    /// true, leaving the decision to the other launch checks.
    /// </summary>
    private async Task<bool> EnsureDayZCurrentForLaunchAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var detectedInstall = await _joinDayZInstallDetector.DetectAsync(cts.Token);
            if (detectedInstall is null) return true;

            var status = await GetDayZUpdateStatusAsync(detectedInstall.InstallPath, cts.Token, force: true);
            ApplyDayZUpdateStatus(status);
            AddDayZVersionCheck(status);

            if (!status.BlocksLaunch) return true;

            CanPrepareAndLaunch = false;
            LaunchButtonLabel = "Update DayZ";
            PreflightSummary = "DayZ must be updated in Steam before joining this server.";
            Error = status.Detail;
            Status = "DayZ update required";
            return false;
        }
        catch (OperationCanceledException)
        {
            _logger.Warn("DayZ launch-time update check timed out; allowing the existing launch checks to continue.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn($"DayZ launch-time update check failed: {ex.Message}; allowing launch checks to continue.");
            return true;
        }
    }

    /// <summary>
    /// Returns the cached status when the call is not forced, the install path matches
    /// case-insensitively, and the entry is under 2 minutes old. The same test runs again inside
    /// the semaphore, so callers queued behind a running check reuse its result. Forced calls
    /// always run the checker, but still one at a time.
    /// </summary>
    private async Task<DayZUpdateStatus> GetDayZUpdateStatusAsync(
        string installPath,
        CancellationToken cancellationToken,
        bool force)
    {
        if (!force
            && _cachedDayZUpdateStatus is not null
            && string.Equals(_cachedDayZInstallPath, installPath, StringComparison.OrdinalIgnoreCase)
            && DateTimeOffset.UtcNow - _cachedDayZUpdateAt < TimeSpan.FromMinutes(2))
        {
            return _cachedDayZUpdateStatus;
        }

        await _dayZUpdateGate.WaitAsync(cancellationToken);
        try
        {
            if (!force
                && _cachedDayZUpdateStatus is not null
                && string.Equals(_cachedDayZInstallPath, installPath, StringComparison.OrdinalIgnoreCase)
                && DateTimeOffset.UtcNow - _cachedDayZUpdateAt < TimeSpan.FromMinutes(2))
            {
                return _cachedDayZUpdateStatus;
            }

            // Only a successful check replaces the cache; an exception leaves the previous entry
            // in place.
            var status = await _dayZUpdateChecker.CheckAsync(installPath, cancellationToken);
            _cachedDayZUpdateStatus = status;
            _cachedDayZUpdateAt = DateTimeOffset.UtcNow;
            _cachedDayZInstallPath = installPath;
            return status;
        }
        finally
        {
            _dayZUpdateGate.Release();
        }
    }

    /// <summary>
    /// Prefers the stored preflight. Only without one does it fall back to the remembered flag,
    /// labelling the button Join when that flag is true and Resolve issues otherwise.
    /// </summary>
    private void RestoreBasePreflight(bool fallbackCanLaunch)
    {
        if (_currentPreflight is not null)
        {
            ApplyPreflight(_currentPreflight);
            return;
        }

        CanPrepareAndLaunch = fallbackCanLaunch;
        LaunchButtonLabel = fallbackCanLaunch ? "Join" : "Resolve issues";
    }

    /// <summary>
    /// Removes every "DayZ version" row, iterating backwards so that RemoveAt does not skip the
    /// next item.
    /// </summary>
    private void ResetDayZUpdateUi()
    {
        IsDayZUpdateRequired = false;
        IsDayZUpdateChecking = false;
        ShowSteamUpdateAction = false;
        DayZUpdateBannerText = "";
        DayZBuildLabel = "";

        for (var i = PreflightChecks.Count - 1; i >= 0; i--)
        {
            if (string.Equals(PreflightChecks[i].Label, "DayZ version", StringComparison.Ordinal))
                PreflightChecks.RemoveAt(i);
        }
    }

    /// <summary>
    /// Build label cases: when both ids are known and differ, e.g. 100 installed and 105 required,
    /// it reads "Installed build 100 · current build 105". An equal or unknown required id shows
    /// only the installed build, and an unknown installed id shows "Build unknown".
    /// </summary>
    private void ApplyDayZUpdateStatus(DayZUpdateStatus status)
    {
        DayZBuildLabel = status.InstalledBuildId is uint installed
            ? status.RequiredBuildId is uint required && required != installed
                ? $"Installed build {installed} · current build {required}"
                : $"Installed build {installed}"
            : "Build unknown";

        IsDayZUpdateRequired = status.State == DayZUpdateState.UpdateRequired;
        ShowSteamUpdateAction = IsDayZUpdateRequired;
        // Any state other than UpdateRequired or Current shows the unavailable banner.
        DayZUpdateBannerText = IsDayZUpdateRequired
            ? "DayZ update required before joining"
            : status.State == DayZUpdateState.Current
                ? "DayZ is up to date"
                : "DayZ update status unavailable";
    }

    /// <summary>
    /// Replaces any earlier version row with exactly one new row, so repeated checks never stack
    /// rows. An unknown state maps to Unknown, and its text tells the user joining is still
    /// possible.
    /// </summary>
    private void AddDayZVersionCheck(DayZUpdateStatus status)
    {
        for (var i = PreflightChecks.Count - 1; i >= 0; i--)
        {
            if (string.Equals(PreflightChecks[i].Label, "DayZ version", StringComparison.Ordinal))
                PreflightChecks.RemoveAt(i);
        }

        var state = status.State switch
        {
            DayZUpdateState.Current => PreflightCheckState.Pass,
            DayZUpdateState.UpdateRequired => PreflightCheckState.Block,
            _ => PreflightCheckState.Unknown
        };

        var detail = status.State == DayZUpdateState.Unknown
            ? $"{status.Detail} You can still join."
            : status.Detail;

        // For the dayz id, BuildPreflightAsync adds the game, ownership and player-name rows
        // first, so index 3 places the version row just before the install row; a shorter list
        // gets it at the end.
        var insertAt = Math.Min(3, PreflightChecks.Count);
        PreflightChecks.Insert(insertAt, new PreflightCheckRowViewModel(
            new PreflightCheck("dayz-update", "DayZ version", state, detail)));
    }

    [RelayCommand]
    private async Task RefreshDayZUpdateAsync()
    {
        // Forced, so the button always bypasses the two-minute cache.
        await RefreshDayZUpdateGateAsync(force: true);
    }

    [RelayCommand]
    private void OpenSteamDownloads()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "steam://open/downloads",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Error = $"Could not open Steam downloads: {ex.Message}";
        }
    }

    /// <summary>The catalogue id of the chosen game filter, or null for "all games".</summary>
    public string? SelectedGameId => ProductProfile.IsIsolatedGameBuild
        ? ProductProfile.GameId
        : SelectedGame switch
        {
            "DayZ" => "dayz",
            "Arma 3" => "arma3",
            "All games" => null,
            _ => "dayz",
        };

    /// <summary>
    /// Single-game builds hide the selector because SelectedGameId always returns
    /// ProductProfile.GameId there.
    /// </summary>
    public bool ShowGameSelector => !ProductProfile.IsIsolatedGameBuild;

    /// <summary>
    /// Used by ClearFilters and by the filter count. In a multi-game build it is "DayZ", so the
    /// default game never counts as an active filter.
    /// </summary>
    internal static string DefaultGameSelectionName =>
        ProductProfile.IsIsolatedGameBuild
            ? ProductProfile.GameDisplayName
            : "DayZ";

    /// <summary>
    /// Case-insensitive comparison; a null id gives false.
    /// </summary>
    internal static bool IsDayZ(string? gameId) =>
        string.Equals(gameId, "dayz", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ids other than dayz and arma3 are shown as the raw id.
    /// </summary>
    internal static string DisplayGameName(string gameId) =>
        gameId.ToLowerInvariant() switch
        {
            "dayz" => "DayZ",
            "arma3" => "Arma 3",
            _ => gameId,
        };

    internal static string StartingGameStatus(string gameId) =>
        $"Starting {DisplayGameName(gameId)}…";

    /// <summary>
    /// Never throws. A timeout from the passed token and any other failure are only logged, and the
    /// current game options stay in place.
    /// </summary>
    private async Task RefreshGameOptionsSafeAsync(CancellationToken ct = default)
    {
        try
        {
            var config = await _api.GetConfigAsync(ct);
            if (config is not null)
                ApplyLauncherConfig(config);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.Warn("Launcher configuration check timed out; keeping built-in game support available.");
        }
        catch (Exception ex)
        {
            _logger.Warn($"Could not refresh launcher configuration: {ex.Message}");
        }
    }

    /// <summary>
    /// Rebuilds the game list only when it differs, so the bound selector is not cleared
    /// unnecessarily and the current selection can survive. Single-game builds are pinned to their
    /// one game. Other builds get three fixed options, and an unrecognised selection resets to
    /// DayZ.
    /// </summary>
    private void ApplyLauncherConfig(LauncherConfigDto config)
    {
        IsArma3Available = true;

        if (ProductProfile.IsIsolatedGameBuild)
        {
            // A game-specific binary must not enumerate or launch another game,
            // even if the website flag says it is available.
            var supportedOnly = ProductProfile.GameDisplayName;
            // Compared first so the collection is touched only when its contents would actually
            // change.
            if (GameOptions.Count != 1 || !string.Equals(GameOptions[0], supportedOnly, StringComparison.Ordinal))
            {
                GameOptions.Clear();
                GameOptions.Add(supportedOnly);
            }
            if (!string.Equals(SelectedGame, supportedOnly, StringComparison.Ordinal))
                SelectedGame = supportedOnly;
            return;
        }

        var supported = new[] { "DayZ", "Arma 3", "All games" };
        if (!GameOptions.SequenceEqual(supported, StringComparer.Ordinal))
        {
            GameOptions.Clear();
            foreach (var option in supported) GameOptions.Add(option);
        }

        if (!GameOptions.Contains(SelectedGame, StringComparer.Ordinal))
            SelectedGame = "DayZ";
    }

    /// <summary>
    /// A synchronous rule wrapped in a Task; it throws at once if the token is already cancelled.
    /// Single-game builds accept only their own game id, and otherwise only dayz and arma3 pass,
    /// case-insensitively.
    /// </summary>
    private Task<bool> IsGameEnabledForLauncherAsync(string gameId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (ProductProfile.IsIsolatedGameBuild &&
            !string.Equals(gameId, ProductProfile.GameId, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(
            string.Equals(gameId, "dayz", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(gameId, "arma3", StringComparison.OrdinalIgnoreCase));
    }

    public ObservableCollection<PreflightCheckRowViewModel> PreflightChecks { get; } = [];
    public ObservableCollection<WorkshopPlanRowViewModel> PlannedMods { get; } = [];
    public ObservableCollection<string> ServerChanges { get; } = [];

    /// <summary>Refreshes all selection-specific readiness and history information.</summary>
    public async Task RefreshSelectionExperienceAsync()
    {
        // Each call cancels the previous run and starts a new 30-second budget. All selection
        // panels are then cleared, so data from the previous server does not show while the new
        // checks run.
        _selectionExperienceCts?.Cancel();
        _selectionExperienceCts?.Dispose();
        _selectionExperienceCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ct = _selectionExperienceCts.Token;

        var row = SelectedServer;
        if (row is null)
        {
            ResetSelectionExperience();
            return;
        }

        var serverId = row.Id;
        IsPreflightLoading = true;
        HasPreflight = false;
        CanPrepareAndLaunch = false;
        PreflightSummary = $"Checking {row.GameName}, manifest, mods and disk space…";
        LaunchButtonLabel = "Checking…";
        PreflightChecks.Clear();
        PlannedMods.Clear();
        ServerChanges.Clear();
        ResetHistory();
        HasVisitBaseline = false;
        ServerChangesSummary = "";
        ModPlanOverflowLabel = "";

        try
        {
            // All three loads start before any await, so they run concurrently, and results are
            // applied only after all three finish.
            var preflightTask = BuildPreflightAsync(row, ct);
            var historyTask = LoadHistorySafeAsync(serverId, ct);
            var visitTask = _visitSnapshots.GetAsync(serverId, ct);

            var preflight = await preflightTask;
            var history = await historyTask;
            var previousVisit = await visitTask;
            // The selection may have changed during the awaits. Applying the results then would
            // show this server's data under another server.
            if (ct.IsCancellationRequested || SelectedServer?.Id != serverId) return;

            // Stored so the build check can re-apply this preflight later without repeating the
            // network work.
            _currentPreflight = preflight;
            _preflightServerId = serverId;
            ApplyPreflight(preflight);
            ApplyHistory(history, row);
            ApplyChanges(row.Server, previousVisit, preflight.WorkshopPlan);
        }
        catch (OperationCanceledException)
        {
            // Another selection began. Already-started service reads may ignore
            // cancellation, so never overwrite the newer selection.
        }
        catch (Exception ex)
        {
            // On an unexpected failure the button is left enabled, so joining still goes through
            // the launch-time checks.
            if (SelectedServer?.Id != serverId) return;
            _logger.Warn($"Selection preflight failed for {serverId}: {ex.Message}");
            PreflightSummary = "Readiness check could not be completed.";
            CanPrepareAndLaunch = true;
            LaunchButtonLabel = "Join";
        }
        finally
        {
            // Only the still-selected server clears the spinner, so a stale run cannot hide a
            // newer run's loading state.
            if (SelectedServer?.Id == serverId)
                IsPreflightLoading = false;
        }
    }

    /// <summary>
    /// Cancels and drops the running selection work; the next refresh creates a fresh source.
    /// </summary>
    public void CancelSelectionExperience()
    {
        _selectionExperienceCts?.Cancel();
        _selectionExperienceCts?.Dispose();
        _selectionExperienceCts = null;
    }

    /// <summary>
    /// Runs every check in a fixed order and collects them all instead of stopping at the first
    /// Block, so the user sees every problem at once. Any Block sets blocked, and blocked feeds
    /// both the summary and the result flags.
    /// </summary>
    private async Task<ServerPreflightResult> BuildPreflightAsync(
        ServerRowViewModel row,
        CancellationToken ct)
    {
        var checks = new List<PreflightCheck>();
        var blocked = false;
        var gameId = row.GameId;
        var gameName = row.GameName;
        var passwordRequired = false;

        // Catalogue / configuration.
        if (!await IsGameEnabledForLauncherAsync(gameId, ct))
        {
            checks.Add(new PreflightCheck("game-enabled", gameName, PreflightCheckState.Block,
                $"{gameName} is not enabled by the platform configuration."));
            blocked = true;
        }
        else
        {
            checks.Add(new PreflightCheck("game-enabled", gameName, PreflightCheckState.Pass,
                $"{gameName} is enabled for this launcher."));
        }

        // Game ownership.
        var accessBlock = _accessPolicy.GetAccessBlockReason(gameId);
        if (accessBlock is not null)
        {
            checks.Add(new PreflightCheck("ownership", $"Steam / {gameName}", PreflightCheckState.Block, accessBlock));
            blocked = true;
        }
        else
        {
            checks.Add(new PreflightCheck("ownership", $"Steam / {gameName}", PreflightCheckState.Pass,
                IsDayZ(gameId)
                    ? "DayZ ownership verified for this launcher session."
                    : "Arma 3 access is validated through the local Steam installation and launch path."));
        }

        // The player name is checked only for the dayz id.
        if (IsDayZ(gameId))
        {
            if (string.IsNullOrWhiteSpace(SettingsStore.Current.PlayerName))
            {
                checks.Add(new PreflightCheck("player-name", "Player name", PreflightCheckState.Block,
                    "Set your player name in Settings before joining DayZ."));
                blocked = true;
            }
            else
            {
                checks.Add(new PreflightCheck("player-name", "Player name", PreflightCheckState.Pass,
                    SettingsStore.Current.PlayerName.Trim()));
            }
        }

        // Local install detection.
        IGameInstallDetector? detector = gameId.ToLowerInvariant() switch
        {
            "dayz" => _joinDayZInstallDetector,
            "arma3" => _joinArma3InstallDetector,
            _ => null,
        };
        // Only the dayz and arma3 ids have install detectors; any other game is blocked at this
        // step.
        if (detector is null)
        {
            checks.Add(new PreflightCheck("game-install", $"{gameName} install", PreflightCheckState.Block,
                $"DZC does not have an install detector for {gameName}."));
            blocked = true;
        }
        else
        {
            var install = await detector.DetectAsync(ct);
            if (install is null)
            {
                checks.Add(new PreflightCheck("game-install", $"{gameName} + BattlEye", PreflightCheckState.Block,
                    $"BattlEye-enabled {gameName} installation was not found in any Steam library."));
                blocked = true;
            }
            else
            {
                checks.Add(new PreflightCheck("game-install", $"{gameName} + BattlEye", PreflightCheckState.Pass,
                    install.InstallPath));
            }
        }

        // Server manifest and its verification.
        LaunchManifest? manifest = null;
        // A missing, unverifiable or wrong-game manifest throws into the catch below. The catch
        // turns it into one Block row with a generic message and writes the detail to the log.
        // Cancellation is excluded from that catch, so it reaches the caller.
        try
        {
            manifest = await _api.GetLaunchManifestAsync(row.Id, ct);
            if (manifest is null) throw new InvalidOperationException("Server did not return a launch manifest.");

            var verification = _joinManifestVerifier.Verify(manifest);
            if (!verification.Ok)
                throw new InvalidOperationException(verification.Reason ?? "Manifest verification failed.");

            if (!string.Equals(manifest.GameId, gameId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Server game mismatch: catalogue={gameId}, manifest={manifest.GameId}");
            }

            checks.Add(new PreflightCheck("manifest", "Server join data", PreflightCheckState.Pass,
                $"Verified · expires {manifest.ExpiresAt.ToLocalTime():HH:mm:ss}"));

            // The password warning applies only to arma3 and is a Warning, so it never blocks
            // joining.
            passwordRequired = string.Equals(gameId, "arma3", StringComparison.OrdinalIgnoreCase)
                && manifest.Fields.PasswordRequired;
            if (passwordRequired)
            {
                checks.Add(new PreflightCheck("server-password", "Server password", PreflightCheckState.Warning,
                    "This protected Arma 3 server will ask for its password when you press Join. The password is used once and is never saved."));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warn($"Launch manifest verification failed for {row.Id}: {ex.Message}");
            checks.Add(new PreflightCheck("manifest", "Server join data", PreflightCheckState.Block,
                UserVisibleManifestVerificationError));
            blocked = true;
        }

        // Required mods and free disk space.
        var plan = WorkshopModPlan.Empty;
        // Without a manifest no mod or disk rows are added, and the plan stays empty.
        if (manifest is not null)
        {
            IWorkshopContentService? workshop = manifest.GameId.ToLowerInvariant() switch
            {
                "dayz" => _workshop,
                "arma3" => _arma3Workshop,
                _ => null,
            };
            if (workshop is null)
            {
                checks.Add(new PreflightCheck("mods", "Required mods", PreflightCheckState.Block,
                    $"DZC does not have Workshop support for {gameName}."));
                blocked = true;
            }
            else
            {
                plan = await workshop.BuildPlanAsync(manifest.Fields.Mods, ct);
                if (plan.UnsupportedCount > 0)
                {
                    checks.Add(new PreflightCheck("mods", "Required mods", PreflightCheckState.Block,
                        $"{plan.UnsupportedCount} required mod(s) use an unsupported provider or invalid Workshop ID."));
                    blocked = true;
                }
                else if (plan.NeedsPreparation)
                {
                    checks.Add(new PreflightCheck("mods", "Required mods", PreflightCheckState.Warning,
                        BuildPreparationDetail(plan)));
                }
                else
                {
                    checks.Add(new PreflightCheck("mods", "Required mods", PreflightCheckState.Pass,
                        plan.RequiredCount == 0
                            ? "Vanilla server — no Workshop content required."
                            : $"All {plan.RequiredCount} required mods are installed and current."));
                }

                // The disk check runs whatever the mod row's outcome. While preparation is needed,
                // an unknown free-space value produces an Unknown row instead of Pass.
                if (!plan.HasEnoughKnownDiskSpace)
                {
                    checks.Add(new PreflightCheck("disk", "Disk space", PreflightCheckState.Block,
                        $"Need at least {FormatBytes(plan.KnownDownloadBytes)}; only {FormatBytes(plan.AvailableDiskBytes.GetValueOrDefault())} is free."));
                    blocked = true;
                }
                else if (plan.NeedsPreparation)
                {
                    var sizeText = plan.KnownDownloadBytes > 0
                        ? FormatBytes(plan.KnownDownloadBytes)
                        : "unknown download size";
                    var unknown = plan.UnknownDownloadSizeCount > 0
                        ? $" · {plan.UnknownDownloadSizeCount} item(s) have unknown remote size"
                        : "";
                    checks.Add(new PreflightCheck("disk", "Disk space",
                        plan.AvailableDiskBytes is null ? PreflightCheckState.Unknown : PreflightCheckState.Pass,
                        $"{sizeText}{unknown} · {FormatAvailableDisk(plan.AvailableDiskBytes)}"));
                }
                else
                {
                    checks.Add(new PreflightCheck("disk", "Disk space", PreflightCheckState.Pass,
                        FormatAvailableDisk(plan.AvailableDiskBytes)));
                }
            }
        }

        // canPrepare is false whenever any check blocked or the plan still needs preparation.
        var canPrepare = !blocked && !plan.NeedsPreparation;
        // Summary priority runs as follows: any block first, then pending preparation, then the
        // password note, and finally plain ready.
        var summary = blocked
            ? "Resolve the blocked checks before joining."
            : plan.NeedsPreparation
                ? $"DZC can prepare the required Workshop content, then launch {gameName}."
                : passwordRequired
                    ? $"Ready to join {gameName}; the server password will be requested at launch."
                    : $"Ready to join {gameName}.";

        return new ServerPreflightResult(row.Id, checks, plan, !blocked,
            canPrepare, summary);
    }

    /// <summary>
    /// History is optional, so failures become null and the panel stays empty. Cancellation is
    /// rethrown so the caller's cancellation path still runs.
    /// </summary>
    private async Task<ServerHistory?> LoadHistorySafeAsync(string serverId, CancellationToken ct)
    {
        try { return await _api.GetServerHistoryAsync(serverId, 168, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _logger.Warn($"Could not load history for {serverId}: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Replaces the check rows and button state from a result, then fills in the mod plan panel.
    /// The button reads Resolve issues when the result cannot launch; otherwise it reads Prepare
    /// &amp; Join when mods are pending, or Join.
    /// </summary>
    private void ApplyPreflight(ServerPreflightResult preflight)
    {
        PreflightChecks.Clear();
        foreach (var check in preflight.Checks)
            PreflightChecks.Add(new PreflightCheckRowViewModel(check));

        PreflightSummary = preflight.Summary;
        HasPreflight = true;
        CanPrepareAndLaunch = preflight.CanPrepareAndLaunch;
        LaunchButtonLabel = !preflight.CanPrepareAndLaunch
            ? "Resolve issues"
            : preflight.WorkshopPlan.NeedsPreparation ? "Prepare & Join" : "Join";

        var plan = preflight.WorkshopPlan;
        HasModPlan = plan.RequiredCount > 0;
        if (!HasModPlan)
        {
            ModPlanSummary = "Vanilla server";
            ModDownloadSizeLabel = "No Workshop downloads required";
            PlannedMods.Clear();
            ModPlanOverflowLabel = "";
            return;
        }

        ModPlanSummary = $"{plan.InstalledCount} ready · {plan.MissingCount} missing · {plan.UpdateCount} update";
        ModDownloadSizeLabel = !plan.NeedsPreparation ? "Everything is current"
            : plan.KnownDownloadBytes > 0 ? $"Known download: {FormatBytes(plan.KnownDownloadBytes)}"
            : "Download size is not available from Steam yet";

        // Mods that still need work sort before ready ones, then by load order. Only the first 12
        // are shown; for example, 15 mods show 12 rows plus "+3 more required mods".
        var ordered = plan.Items
            .OrderBy(item => item.State == WorkshopModPlanState.Ready ? 1 : 0)
            .ThenBy(item => item.LoadOrder)
            .ToList();

        PlannedMods.Clear();
        foreach (var item in ordered.Take(12)) PlannedMods.Add(new WorkshopPlanRowViewModel(item));
        ModPlanOverflowLabel = ordered.Count > 12 ? $"+{ordered.Count - 12} more required mods" : "";
    }
}
