/*
 * Joins the selected server. A deep link first finds or loads the server and selects it.
 * PrepareAndLaunchAsync then checks readiness, asks for an Arma 3 password when one is required,
 * launches through LaunchSelectedAsync, and records a visit snapshot that the history panels later
 * compare against. Two row view models turn preflight checks and Workshop plan items into labels
 * and glyphs for the lists.
 */
using CommunityToolkit.Mvvm.Input;
using Launcher.Core;
using Launcher.Core.Models;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    private static readonly TimeSpan CacheRefreshInterval = TimeSpan.FromMinutes(5);
    private static readonly LauncherProductProfile ProductProfile = LauncherProductProfile.Current;

    /// <summary>
    /// Reads the settings store on each call, so every join picks up settings changed since the
    /// previous one.
    /// </summary>
    private DayZUserLaunchOptions BuildUserLaunchOptions() => new(
        SettingsStore.Current.PlayerName,
        SettingsStore.Current.ProfilesPath,
        SettingsStore.Current.SkipIntro,
        SettingsStore.Current.NoSplash,
        SettingsStore.Current.NoPause,
        SettingsStore.Current.Windowed,
        SettingsStore.Current.DoLogs);

    public async Task OpenDeepLinkAsync(string uri)
    {
        if (!DeepLinkParser.TryParseServerId(uri, out var serverId))
        {
            Error = "Invalid deep link";
            return;
        }

        // A server already in the list is reused. Otherwise the local catalogue is tried before
        // the API. A server found either way is inserted at the top, selected and pinged before
        // the join starts.
        var row = Servers.FirstOrDefault(server => server.Id == serverId);
        if (row is null)
        {
            // The cached route launches immediately and returns without calling the API.
            if (_catalogue.TryGet(serverId, out var cachedServer) && cachedServer is not null)
            {
                var cachedRow = new ServerRowViewModel(cachedServer, _favoriteIds.Contains(cachedServer.Id));
                Servers.Insert(0, cachedRow);
                IsEmpty = false;
                SelectedServer = cachedRow;
                _ = PingVisibleServersAsync();
                await LaunchSelectedAsync();
                return;
            }

            try
            {
                var server = await _api.GetServerAsync(serverId);
                // An unknown id or a failed request sets Error, and no join is attempted.
                if (server is null)
                {
                    Error = "Server not found for deep link";
                    return;
                }

                var newRow = new ServerRowViewModel(server, _favoriteIds.Contains(server.Id));
                Servers.Insert(0, newRow);
                IsEmpty = false;
                SelectedServer = newRow;
                _catalogue.AddOrUpdate(server);
                _ = PingVisibleServersAsync();
            }
            catch (Exception ex)
            {
                Error = $"Deep link failed: {ex.Message}";
                return;
            }
        }
        else
        {
            SelectedServer = row;
        }

        await LaunchSelectedAsync();
    }

    [RelayCommand]
    private async Task PrepareAndLaunchAsync()
    {
        var selectedServer = SelectedServer;
        if (selectedServer is null) return;
        // Readiness is refreshed when it is missing or belongs to another server, so a check from
        // an earlier selection is not reused.
        if (_preflightServerId != selectedServer.Id || _currentPreflight is null)
            await RefreshSelectionExperienceAsync();

        var preflight = _currentPreflight;
        // Only a preflight that reports it cannot launch stops the join here, and the first
        // blocking check's detail becomes the error. When no preflight is available, the join goes
        // ahead.
        if (preflight is not null && !preflight.CanPrepareAndLaunch)
        {
            Error = preflight.Checks
                .FirstOrDefault(check => check.State == PreflightCheckState.Block)?
                .Detail ?? "Resolve the readiness issues before joining.";
            Status = "Server is not ready to join";
            return;
        }

        var shouldClearArma3Secrets = false;
        // The prompt appears only for Arma 3 servers whose preflight has a server-password check.
        // Cancelling the prompt ends the join.
        if (string.Equals(selectedServer.GameId, "arma3", StringComparison.OrdinalIgnoreCase) &&
            _currentPreflight?.Checks.Any(check => check.Key == "server-password") == true)
        {
            var password = await Arma3PasswordPrompt.ShowAsync(selectedServer.Name);
            if (password is null)
            {
                Status = "Join cancelled";
                return;
            }
            try
            {
                // SetServerPassword can reject the value with an ArgumentException, which is shown
                // as the error and ends the join.
                Arma3LocalLaunchSecrets.SetServerPassword(selectedServer.Id, password);
                shouldClearArma3Secrets = true;
            }
            catch (ArgumentException ex)
            {
                Error = ex.Message;
                Status = "Invalid server password";
                return;
            }
        }

        var server = selectedServer.Server;
        // Mod ids are captured before launching. Invalid entries and blank or "0" ids are left
        // out, and the rest are deduplicated and sorted so the snapshot has a stable order.
        var workshopModIds = _currentPreflight?.WorkshopPlan.Items
            .Where(item => item.State != WorkshopModPlanState.Invalid)
            .Select(item => item.WorkshopId)
            .Where(id => !string.IsNullOrWhiteSpace(id) && id != "0")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList() ?? [];

        try
        {
            await LaunchSelectedAsync();
        }
        finally
        {
            // The password is cleared in finally, so it is removed even when LaunchSelectedAsync
            // throws.
            if (shouldClearArma3Secrets)
                Arma3LocalLaunchSecrets.Clear(selectedServer.Id);
        }
        // A join counts as successful only when no error was set and the Workshop status shows the
        // starting-game text for this game. Only then is the visit recorded.
        if (!string.IsNullOrWhiteSpace(Error) || WorkshopStatus != StartingGameStatus(server.GameId)) return;

        try
        {
            await _visitSnapshots.RecordAsync(
                new ServerVisitSnapshot(
                    server.Id,
                    server.Name,
                    server.Map,
                    server.MaxPlayers,
                    workshopModIds,
                    DateTimeOffset.UtcNow));
        }
        catch (Exception exception)
        {
            // A failed snapshot write is only logged and does not affect the launch.
            _logger.Warn($"Could not record last-played snapshot for {server.Id}: {exception.Message}");
        }
    }
}

public sealed class PreflightCheckRowViewModel
{
    public PreflightCheckRowViewModel(PreflightCheck check)
    {
        Label = check.Label;
        Detail = check.Detail;
        State = check.State;
    }

    public string Label { get; }
    public string Detail { get; }
    public PreflightCheckState State { get; }

    public string Glyph => State switch
    {
        PreflightCheckState.Pass => "✓",
        PreflightCheckState.Warning => "↓",
        PreflightCheckState.Block => "!",
        _ => "?"
    };

    public string Status => State switch
    {
        PreflightCheckState.Pass => "Ready",
        PreflightCheckState.Warning => "Prepare",
        PreflightCheckState.Block => "Blocked",
        _ => "Unknown"
    };
}

public sealed class WorkshopPlanRowViewModel
{
    public WorkshopPlanRowViewModel(WorkshopModPlanItem item)
    {
        Name = item.Name;
        WorkshopId = item.WorkshopId;
        State = item.State;
        // Prefers the remote size when it is positive, then a positive local size, and otherwise
        // shows a dash.
        Size = item.RemoteSizeBytes is > 0 ? ServersViewModel.FormatBytes(item.RemoteSizeBytes.Value) : item.LocalSizeBytes > 0 ? ServersViewModel.FormatBytes(item.LocalSizeBytes) : "—";
    }

    public string Name { get; }
    public string WorkshopId { get; }
    public WorkshopModPlanState State { get; }
    public string Size { get; }

    /// <summary>
    /// Any state other than Ready, Missing or Outdated, such as Invalid, shows as Unsupported.
    /// </summary>
    public string Status => State switch
    {
        WorkshopModPlanState.Ready => "Ready",
        WorkshopModPlanState.Missing => "Download",
        WorkshopModPlanState.Outdated => "Update",
        _ => "Unsupported"
    };

    public string Glyph => State switch
    {
        WorkshopModPlanState.Ready => "✓",
        WorkshopModPlanState.Missing => "+",
        WorkshopModPlanState.Outdated => "↻",
        _ => "!"
    };
}
