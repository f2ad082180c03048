/*
 * Drives the server browser. It keeps a compact server catalogue in memory and filters it locally
 * into the bound Servers rows. It syncs that catalogue from the API and falls back to the offline
 * cache when the sync fails. It also launches the selected server, showing Workshop progress and
 * setting Discord presence. Filter property changes pass through FilterValueChanged into
 * ApplyLocalFilter, which rebuilds the rows and starts a bounded background ping.
 * _suppressFilterRefresh lets a batch set many filters and rebuild once at the end, and each full
 * sync bumps _loadGeneration so that late results, progress reports and debounced searches from an
 * older run stand down.
 */
using System.Collections.ObjectModel;
using System.Runtime;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Models;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Retries Discord setup every 10 seconds until one of three things happens: the client reports
    /// it is initialized, the server config leaves presence off, or shutdown is requested. Each
    /// attempt gets its own 10-second budget linked to the shutdown token. A hung config or
    /// presence call therefore counts as a timeout and is retried, while shutdown cancellation ends
    /// the loop.
    /// </summary>
    private async Task InitializeDiscordAsync(CancellationToken shutdownToken)
    {
        // No presence client was supplied, so there is nothing to set up and no retry loop runs.
        if (_discord is null)
        {
            return;
        }

        while (!shutdownToken.IsCancellationRequested)
        {
            try
            {
                using var initCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken);
                initCts.CancelAfter(TimeSpan.FromSeconds(10));
                var config = await _api.GetConfigAsync(initCts.Token);
                var discord = config?.Discord;
                // A missing config or a disabled Discord block ends the loop rather than retrying,
                // since waiting would not change the answer until settings change.
                if (discord is null || !discord.Enabled)
                {
                    return;
                }

                await _discord.InitializeAsync(
                    new DiscordLauncherConfig(discord.Enabled, discord.ApplicationId, discord.LargeImageKey),
                    SettingsStore.Current.DiscordPresenceEnabled,
                    initCts.Token);
                await _discord.SetBrowsingAsync(initCts.Token);
                // Completing the awaited calls is not enough on its own. Only IsInitialized ends
                // the loop; otherwise the attempt is logged and the loop waits before trying
                // again.
                if (_discord.IsInitialized)
                {
                    return;
                }

                _logger.Warn("Discord initialization did not complete; retrying.");
            }
            catch (OperationCanceledException) when (shutdownToken.IsCancellationRequested)
            {
                // Cancellation caused by shutdown exits quietly. The when filter separates it from
                // the per-attempt timeout, which is caught by the next clause and retried.
                return;
            }
            catch (OperationCanceledException)
            {
                // Only the 10-second per-attempt timeout lands here, because shutdown cancellation
                // was filtered out by the clause above.
                _logger.Warn("Discord initialization timed out; retrying.");
            }
            catch (Exception ex)
            {
                _logger.Warn($"Discord initialization skipped: {ex.Message}; retrying.");
            }

            try
            {
                // The back-off delay also observes the shutdown token, so closing the app does not
                // have to wait out the remaining seconds.
                await Task.Delay(TimeSpan.FromSeconds(10), shutdownToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Turning presence on starts initialization again, in case earlier attempts ended while it was
    /// off. The user-enabled flag is pushed either way without awaiting, so this settings handler
    /// never waits on Discord.
    /// </summary>
    private void OnSettingsChanged()
    {
        if (_discord is not null)
        {
            if (SettingsStore.Current.DiscordPresenceEnabled)
            {
                StartDiscordInitialization();
            }

            _ = _discord.SetUserEnabledAsync(SettingsStore.Current.DiscordPresenceEnabled);
        }
    }

    /// <summary>
    /// The work is posted to the UI thread because it touches window state and bound view-model
    /// properties. It brings the main window forward from a minimized state, then sends the join
    /// through the same server deep-link handling that an external link would use.
    /// </summary>
    private void OnDiscordJoinRequested(string serverId)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow is { } window)
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Show();
                window.Activate();
            }

            // The deep link is built from the raw server id and is not awaited, so the posted
            // callback returns as soon as it starts.
            OpenDeepLinkAsync($"dayzplatform://server/{serverId}");
        });
    }

    /// <summary>
    /// Builds the catalogue part of the status text. The age suffix appears only when a cache save
    /// time is known, and the synced mode never shows it. For example, 12345 servers saved three
    /// minutes ago in offline mode read "12,345 servers · offline cache · saved 3m ago" under an
    /// English culture.
    /// </summary>
    private string CacheStatusLabel(string mode)
    {
        var age = _cacheSavedAt is { } savedAt ? $" · saved {FormatCacheAge(savedAt)}" : "";
        return mode switch
        {
            "offline" => $"{_catalogue.Count:N0} servers · offline cache{age}",
            "synced" => $"{_catalogue.Count:N0} servers · cached for offline search",
            _ => $"{_catalogue.Count:N0} cached{age}"
        };
    }

    /// <summary>
    /// Appends the number of rows actually shown. This can be smaller than the catalogue count
    /// because filters apply and ApplyLocalFilter caps results at 400.
    /// </summary>
    private string VisibleStatusLabel(string mode)
        => $"{CacheStatusLabel(mode)} · showing {Servers.Count:N0}";

    /// <summary>
    /// Truncates the age to the largest whole unit below the next boundary. 90 seconds gives "1m
    /// ago", 23.5 hours gives "23h ago" and 25 hours gives "1d ago". A save time in the future
    /// yields a negative age and reads "just now".
    /// </summary>
    private static string FormatCacheAge(DateTimeOffset savedAt)
    {
        var age = DateTimeOffset.UtcNow - savedAt;
        if (age.TotalMinutes < 1)
        {
            return "just now";
        }

        if (age.TotalHours < 1)
        {
            return $"{(int)age.TotalMinutes}m ago";
        }

        if (age.TotalDays < 1)
        {
            return $"{(int)age.TotalHours}h ago";
        }

        return $"{(int)age.TotalDays}d ago";
    }

    /// <summary>
    /// Rebuilds the visible rows purely from the in-memory catalogue, using the current search text
    /// and filter properties, so it works offline and makes no network call.
    /// </summary>
    private void ApplyLocalFilter()
    {
        var search = Search.Trim();
        // Dropdown text is parsed into enums case-insensitively, and unrecognised text falls back
        // to All, Players or Any. The "All regions" and "All maps" sentinels become null, which
        // means no restriction on that field.
        var filter = new CatalogueFilter(
            ParseEnum(SelectedView, CatalogueView.All),
            ParseEnum(SelectedSort, CatalogueSort.Players),
            SelectedRegion == "All regions" ? null : SelectedRegion,
            SelectedMap == "All maps" ? null : SelectedMap,
            ParseEnum(SelectedServerType, CatalogueServerType.Any),
            HasPlayersOnly,
            HasAvailableSlotsOnly,
            VerifiedOnly,
            SelectedGameId);

        // At most 400 rows come back, so very broad searches show only the first 400 the catalogue
        // returns.
        var rows = _catalogue.Filter(
            search,
            _favoriteIds,
            _recentIds,
            filter,
            maxResults: 400);

        // The order matters here. Rows are replaced first so that IsEmpty is current, then the
        // filter count is updated, and UpdateEmptyState reads both to choose its message.
        ReplaceServers(rows);
        UpdateFilterState();
        UpdateEmptyState();
        // With no filters and an empty catalogue, Status is left untouched so an existing sync or
        // error message stays visible.
        if (HasActiveFilters)
        {
            Status = $"Showing {rows.Count:N0} matches · {_catalogue.Count:N0} cached";
        }
        else if (_catalogue.Count > 0)
        {
            Status = VisibleStatusLabel("loaded");
        }
    }

    /// <summary>
    /// Case-insensitive parse. As with Enum.TryParse generally, numeric strings are accepted too,
    /// so "0" maps to the first member.
    /// </summary>
    private static T ParseEnum<T>(string value, T fallback) where T : struct, Enum
        => Enum.TryParse(value, true, out T result) ? result : fallback;

    /// <summary>
    /// Runs on each filter property change. The count badge updates even during a batch, but the
    /// rebuild is skipped while _suppressFilterRefresh is set, so the code running the batch can
    /// rebuild once at the end.
    /// </summary>
    private void FilterValueChanged()
    {
        UpdateFilterState();
        if (!_suppressFilterRefresh)
        {
            ApplyLocalFilter();
        }
    }

    /// <summary>
    /// Counts filters that differ from their defaults, for the badge and for HasActiveFilters. A
    /// non-Players sort is not counted while the Recent view is selected. Example: search "abc"
    /// with the Favorites view and verified-only gives a count of 3.
    /// </summary>
    private void UpdateFilterState()
    {
        var count = 0;
        if (!string.IsNullOrWhiteSpace(Search)) count++;
        if (SelectedView != "All") count++;
        if (SelectedGame != DefaultGameSelectionName) count++;
        if (SelectedRegion != "All regions") count++;
        if (SelectedMap != "All maps") count++;
        if (SelectedServerType != "Any") count++;
        if (SelectedSort != "Players" && SelectedView != "Recent") count++;
        if (HasPlayersOnly) count++;
        if (HasAvailableSlotsOnly) count++;
        if (VerifiedOnly) count++;

        ActiveFilterCount = count;
        HasActiveFilters = count > 0;
    }

    /// <summary>
    /// Sets the empty-state text only when the list is empty. Under Favorites or Recent, a count of
    /// 1 means the view itself is the only active filter, so the message talks about having nothing
    /// saved yet rather than about filters.
    /// </summary>
    private void UpdateEmptyState()
    {
        if (!IsEmpty)
        {
            return;
        }

        if (SelectedView == "Favorites" && ActiveFilterCount == 1)
        {
            EmptyTitle = "No favorites yet";
            EmptyBody = "Servers you favorite will appear here.";
            return;
        }

        if (SelectedView == "Recent" && ActiveFilterCount == 1)
        {
            EmptyTitle = "No recent servers yet";
            EmptyBody = "Servers you join will appear here.";
            return;
        }

        if (HasActiveFilters)
        {
            EmptyTitle = "No matching servers";
            EmptyBody = "Try clearing your filters to see more servers.";
            return;
        }

        EmptyTitle = "No servers yet";
        EmptyBody = "Refresh the list once while online to enable offline search.";
    }

    /// <summary>
    /// Rebuilds the region and map dropdowns from the catalogue with refresh suppressed.
    /// ReplaceOptions clears each collection and reassigns the selection, which would otherwise
    /// trigger a rebuild per change; the callers shown here run ApplyLocalFilter afterwards.
    /// </summary>
    private void RefreshFilterOptions()
    {
        _suppressFilterRefresh = true;
        try
        {
            ReplaceOptions(RegionOptions, "All regions", _catalogue.GetRegions(), selected => SelectedRegion = selected, SelectedRegion);
            ReplaceOptions(MapOptions, "All maps", _catalogue.GetMaps(), selected => SelectedMap = selected, SelectedMap);
        }
        finally
        {
            _suppressFilterRefresh = false;
        }
    }

    /// <summary>
    /// Trims the values, drops blanks, removes case-insensitive duplicates and sorts them, then
    /// places the default option first. The previous selection is kept using the casing found in
    /// the new list, so "chernarus" becomes "Chernarus" if only that form appears. A value that is
    /// no longer present falls back to the default.
    /// </summary>
    private static void ReplaceOptions(
        ObservableCollection<string> target,
        string defaultValue,
        IEnumerable<string> values,
        Action<string> select,
        string current)
    {
        var options = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();

        target.Clear();
        target.Add(defaultValue);
        foreach (var option in options)
        {
            target.Add(option);
        }

        select(target.Any(value => string.Equals(value, current, StringComparison.OrdinalIgnoreCase))
            ? target.First(value => string.Equals(value, current, StringComparison.OrdinalIgnoreCase))
            : defaultValue);
    }

    /// <summary>
    /// Accepts only views listed in ViewOptions, compared ordinally and case-sensitively, so a null
    /// or unknown command parameter leaves the view unchanged.
    /// </summary>
    [RelayCommand]
    private void SetView(string? view)
    {
        if (view is not null && ViewOptions.Contains(view, StringComparer.Ordinal))
        {
            SelectedView = view;
        }
    }

    /// <summary>
    /// Cancels any pending debounced search first, so it cannot re-filter with the old text after
    /// the reset. All properties are then reset under suppression and the list is rebuilt once.
    /// </summary>
    [RelayCommand]
    private void ClearFilters()
    {
        _searchCts?.Cancel();
        _suppressFilterRefresh = true;
        try
        {
            Search = "";
            SelectedView = "All";
            SelectedGame = DefaultGameSelectionName;
            SelectedRegion = "All regions";
            SelectedMap = "All maps";
            SelectedServerType = "Any";
            SelectedSort = "Players";
            HasPlayersOnly = false;
            HasAvailableSlotsOnly = false;
            VerifiedOnly = false;
        }
        finally
        {
            _suppressFilterRefresh = false;
        }

        ApplyLocalFilter();
    }

    /// <summary>
    /// Replaces every row and copies the current favorite flag into each one. The previous
    /// selection is found again by id; if filtering removed it, the selection becomes null.
    /// </summary>
    private void ReplaceServers(IReadOnlyList<ServerSummary> items)
    {
        var selectedId = SelectedServer?.Id;
        Servers.Clear();
        foreach (var server in items)
        {
            Servers.Add(new ServerRowViewModel(server, _favoriteIds.Contains(server.Id)));
        }

        IsEmpty = Servers.Count == 0;
        if (selectedId is not null)
        {
            SelectedServer = Servers.FirstOrDefault(server => server.Id == selectedId);
        }

        // Showcase mode skips real network pings because SetShowcaseCatalogue assigns fixed ping
        // values to its rows.
        if (!_showcaseMode)
        {
            // Fire-and-forget: bounded to 48 rows × 8 concurrent.
            _ = PingVisibleServersAsync();
        }
    }

    /// <summary>
    /// Replaces the catalogue with the given servers and applies the supplied filter values in one
    /// suppressed batch. The view and sort are left as they are.
    /// </summary>
    internal void SetShowcaseCatalogue(
        IReadOnlyList<ServerSummary> servers,
        string? selectedServerId = null,
        string search = "",
        string selectedGame = "DayZ",
        string region = "All regions",
        string map = "All maps",
        string serverType = "Any",
        bool hasPlayersOnly = false,
        bool hasAvailableSlotsOnly = false,
        bool verifiedOnly = false)
    {
        _catalogue = new CompactServerCatalogue(servers.Count);
        foreach (var server in servers)
        {
            _catalogue.AddOrUpdate(server);
        }

        // Options are rebuilt from the new catalogue before the requested region and map are
        // applied, so the lists reflect the new servers.
        RefreshFilterOptions();
        _suppressFilterRefresh = true;
        try
        {
            Search = search;
            SelectedGame = selectedGame;
            SelectedRegion = region;
            SelectedMap = map;
            SelectedServerType = serverType;
            HasPlayersOnly = hasPlayersOnly;
            HasAvailableSlotsOnly = hasAvailableSlotsOnly;
            VerifiedOnly = verifiedOnly;
        }
        finally
        {
            _suppressFilterRefresh = false;
        }

        ApplyLocalFilter();
        // Pings cycle through the eight values, so the ninth row gets the first value again.
        var demoPings = new[] { 38, 46, 53, 61, 72, 84, 97, 112 };
        for (var i = 0; i < Servers.Count; i++)
        {
            Servers[i].SetPing(demoPings[i % demoPings.Length]);
        }

        // Falls back to the first row when the requested id is null or not among the visible rows.
        SelectedServer = Servers.FirstOrDefault(server => server.Id == selectedServerId) ?? Servers.FirstOrDefault();
        Status = HasActiveFilters
            ? $"Showing {Servers.Count:N0} matches · {servers.Count:N0} servers"
            : $"{servers.Count:N0} servers · ready to browse";
    }

    /// <summary>
    /// Pings the first 48 visible rows, at most 8 at a time, each with a 2.5-second timeout.
    /// Starting a new round cancels the previous one, so a fast series of filter changes leaves
    /// only the latest round writing results.
    /// </summary>
    private async Task PingVisibleServersAsync()
    {
        _pingCts?.Cancel();
        _pingCts?.Dispose();
        _pingCts = new CancellationTokenSource();
        var ct = _pingCts.Token;
        var toPing = Servers.Take(48).ToList();
        using var gate = new SemaphoreSlim(8);
        try
        {
            var tasks = toPing.Select(async row =>
            {
                await gate.WaitAsync(ct);
                try
                {
                    var endpoint = row.Server.Endpoint;
                    // Rows without an endpoint get an explicit null ping, so any earlier value is
                    // not left showing.
                    if (endpoint is null)
                    {
                        row.SetPing(null);
                        return;
                    }
                    var ms = await HostPingClient.PingAsync(endpoint.Host, timeoutMs: 2500, ct);
                    // Checked again after the await, because a ping can complete after a newer
                    // round has already cancelled this one.
                    if (!ct.IsCancellationRequested)
                    {
                        row.SetPing(ms);
                    }
                }
                catch (OperationCanceledException) { }
                finally { gate.Release(); }
            });
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Debounces search typing by 160 ms. Each call cancels the previous delay, so only the last
    /// keystroke in a burst runs the filter. The captured generation lets a full sync that started
    /// during the delay take precedence; in that case neither the filter nor IsSearching is
    /// touched.
    /// </summary>
    private async Task SearchDebouncedAsync()
    {
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;
        var generation = _loadGeneration;
        try
        {
            await Task.Delay(160, ct);
            if (generation != _loadGeneration)
            {
                return;
            }

            IsSearching = true;
            Error = "";
            ApplyLocalFilter();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the same generation clears IsSearching, because a newer RefreshAsync manages
            // that flag itself.
            if (generation == _loadGeneration)
            {
                IsSearching = false;
            }
        }
    }

    /// <summary>
    /// Runs a full sync. It bumps _loadGeneration so that in-flight searches, progress reports and
    /// older syncs stand down, then loads config and downloads the whole compact catalogue under a
    /// 5-minute budget. It swaps the new catalogue in, restores saved servers missing from it,
    /// saves the cache, and rebuilds the options and rows. On failure the previous catalogue stays,
    /// labelled as offline when it has any servers.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        _searchCts?.Cancel();
        var generation = Interlocked.Increment(ref _loadGeneration);
        IsLoading = true;
        IsSearching = false;
        Error = "";
        Status = _catalogue.Count > 0 ? $"Syncing catalogue… ({_catalogue.Count:N0} cached)" : "Syncing catalogue…";
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            try
            {
                var config = await _api.GetConfigAsync(timeout.Token);
                if (config is not null)
                {
                    ApplyLauncherConfig(config);
                }
            }
            catch
            {
                // Config unavailable — keep last known feature flags.
            }
            RealLaunchEnabled = true;
            WorkshopDownloadsEnabled = true;
            LaunchButtonLabel = "Join";
            // Progress<T> posts each report to the context it was created on, so a report can
            // still arrive after the sync ends; the check inside the callback discards those late
            // reports.
            var progress = new Progress<(int Loaded, int? Expected)>(p =>
            {
                // Reports are posted, so one can arrive after the sync has already finished.
                if (generation != _loadGeneration || !IsLoading)
                {
                    return;
                }
                Status = p.Expected is { } expected
                    ? $"Syncing catalogue… {p.Loaded:N0} / {expected:N0}"
                    : $"Syncing catalogue… {p.Loaded:N0}";
            });
            // The allocation counter is read before the download, so the diagnostics log reports
            // the bytes allocated by this import.
            var syncAllocationStart = MemoryDiagnostics.AllocatedBytes;
            var all = await _api.SyncCompactCatalogueAsync(progress, timeout.Token);
            // A newer refresh started while this one was downloading, so this result is dropped
            // without touching any state.
            if (generation != _loadGeneration)
            {
                return;
            }

            _favoriteIds = await _favorites.LoadAsync();
            _recentIds = await _recent.LoadAsync();
            // The previous catalogue is kept only to resolve saved servers that are missing from
            // the new download.
            var fallbackCatalogue = _catalogue;
            _catalogue = all;
            await RestoreMissingSavedServersAsync(fallbackCatalogue, timeout.Token);
            await _cache.SaveAsync(_catalogue, timeout.Token);
            _cacheSavedAt = DateTimeOffset.UtcNow;
            RefreshFilterOptions();
            ApplyLocalFilter();
            // Runs after the new rows are built, so the old catalogue is no longer referenced by
            // _catalogue when the compacting collection runs.
            ReleaseCatalogueImportBuffers();
            MemoryDiagnostics.Log(_logger, "catalogue-synced", syncAllocationStart);
            Status = VisibleStatusLabel("synced");
        }
        catch (OperationCanceledException)
        {
            // Timeout or cancellation. With cached servers present, the error is hidden and the
            // current rows stay in place, labelled as offline data.
            if (generation == _loadGeneration)
            {
                Error = _catalogue.Count > 0 ? "" : "Sync timed out";
                Status = _catalogue.Count > 0 ? VisibleStatusLabel("offline") : "Sync timed out";
            }
        }
        catch (Exception ex)
        {
            if (generation != _loadGeneration)
            {
                return;
            }

            _logger.Error("Catalogue sync failed", ex);
            // Depending on where the failure happened, the current catalogue is either the old one
            // or the new one. If it has any servers, it is re-filtered and labelled offline.
            if (_catalogue.Count > 0)
            {
                Error = "";
                ApplyLocalFilter();
                Status = VisibleStatusLabel("offline");
            }
            else
            {
                Error = ex.Message;
                Status = "Sync failed — no cache yet";
            }
        }
        finally
        {
            // Only the latest run clears IsLoading, so an older run that finishes late does not
            // hide the spinner of a newer one.
            if (generation == _loadGeneration)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Forces a blocking full collection that also compacts the large object heap. With
    /// CompactOnce, the runtime resets the setting after that one collection.
    /// </summary>
    private static void ReleaseCatalogueImportBuffers()
    {
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    /// <summary>
    /// Finds favorite and recent ids that are absent from the new catalogue but present in the old
    /// one. Favorites always qualify, and recents qualify only when the old entry was pinned. Up to
    /// 4 are resolved at once, and an id whose lookup throws is simply left out.
    /// </summary>
    private async Task RestoreMissingSavedServersAsync(CompactServerCatalogue fallbackCatalogue, CancellationToken ct)
    {
        var savedIds = _favoriteIds.Concat(_recentIds)
            .Distinct(StringComparer.Ordinal)
            .Where(id => _catalogue.Get(id) is null
                && fallbackCatalogue.Get(id) is { } fallback
                && (fallback.IsPinned || _favoriteIds.Contains(id)))
            .ToList();
        if (savedIds.Count == 0)
        {
            return;
        }

        using var gate = new SemaphoreSlim(4);
        var resolved = await Task.WhenAll(savedIds.Select(async id =>
        {
            await gate.WaitAsync(ct);
            try
            {
                return (id, _api.GetCompactServer(fallbackCatalogue, id, requireRules: false));
            }
            catch
            {
                return (id, (ServerSummary?)null);
            }
            finally
            {
                gate.Release();
            }
        }));
        foreach (var (id, server) in resolved)
        {
            // The lookup returned the server under a different id, so the saved favorite and
            // recent lists are rewritten to that id before the server is added.
            if (server is not null && server.Id != id)
            {
                await MigrateSavedServerIdAsync(id, server.Id);
            }

            if (server is not null)
            {
                _catalogue.AddOrUpdate(server);
            }
        }
    }

    /// <summary>
    /// Rewrites one id in both saved lists and saves each list only if it contained the old id.
    /// Recents keep their order, drop a duplicate if the new id was already present, and stay
    /// capped at 20. Example: [a, b, old] with old mapped to a becomes [a, b].
    /// </summary>
    private async Task MigrateSavedServerIdAsync(string previousId, string canonicalId)
    {
        if (string.Equals(previousId, canonicalId, StringComparison.Ordinal))
        {
            return;
        }

        // Remove returns true only when the old id was present, so an unchanged favorite set is
        // never written.
        if (_favoriteIds.Remove(previousId))
        {
            _favoriteIds.Add(canonicalId);
            await _favorites.SaveAsync(_favoriteIds);
        }

        if (_recentIds.Contains(previousId, StringComparer.Ordinal))
        {
            _recentIds = _recentIds
                .Select(id => string.Equals(id, previousId, StringComparison.Ordinal) ? canonicalId : id)
                .Distinct(StringComparer.Ordinal)
                .Take(20)
                .ToList();
            await _recent.SaveAsync(_recentIds);
        }
    }

    /// <summary>
    /// Re-queries one server with a 20-second limit, then updates the catalogue, saved ids, the row
    /// and the cache before pinging the server. The row is captured up front so later updates go to
    /// that same row even if the selection changes during the awaits.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshSelected))]
    private async Task RefreshSelectedAsync()
    {
        if (SelectedServer is null)
        {
            return;
        }

        if (IsRefreshingServer)
        {
            return; // already busy; button should be disabled
        }

        var row = SelectedServer;
        IsRefreshingServer = true;
        row.IsRefreshing = true;
        Error = "";
        Status = $"Refreshing “{row.Name}”…";
        try
        {
            var originalId = row.Id;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var result = await _api.RefreshServerAsync(originalId, cts.Token);
            if (result is null)
            {
                Error = "Refresh returned no data";
                Status = "Server refresh failed";
                return;
            }

            // The server came back under a new id, so the old entry is removed and the catalogue
            // does not hold both.
            if (!string.Equals(originalId, result.Server.Id, StringComparison.Ordinal))
            {
                _catalogue.Remove(originalId);
            }

            _catalogue.AddOrUpdate(result.Server);
            await MigrateSavedServerIdAsync(originalId, result.Server.Id);
            row.ApplyServer(result.Server);
            row.IsFavorite = _favoriteIds.Contains(result.Server.Id);
            // The cache save receives no token, so it is not bound by the 20-second limit.
            await _cache.SaveAsync(_catalogue);

            if (result.Server.Endpoint is { } endpoint)
            {
                // No cancellation token is passed; the ping is bounded only by its own 2.5-second
                // timeout.
                var pingMs = await HostPingClient.PingAsync(endpoint.Host, timeoutMs: 2500, CancellationToken.None);
                row.SetPing(pingMs);
            }
            else
            {
                row.SetPing(null);
            }

            var verdict = result.Online ? "online" : "offline";
            var rulesNote = string.IsNullOrWhiteSpace(result.RulesError) ? "" : $" · rules: {result.RulesError}";
            // The list is rebuilt only when the id changed, so that reselecting by the new id
            // finds a matching row.
            if (!string.Equals(originalId, result.Server.Id, StringComparison.Ordinal))
            {
                ApplyLocalFilter();
                SelectedServer = Servers.FirstOrDefault(server => server.Id == result.Server.Id);
            }
            Status = $"Updated “{row.Name}” · {verdict} · {row.Players} · {result.ModCount} mods{rulesNote}";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Status = "Server refresh failed";
            _logger.Error("Server refresh failed", ex);
        }
        finally
        {
            row.IsRefreshing = false;
            IsRefreshingServer = false;
        }
    }

    /// <summary>
    /// Disables the command while a refresh runs, and the method itself repeats the same guard.
    /// </summary>
    private bool CanRefreshSelected()
        => SelectedServer is not null && !IsRefreshingServer;

    /// <summary>
    /// Checks access and the player name, and for the dayz id also checks that the installed build
    /// is current. It then asks the orchestrator to prepare mods and launch, streaming progress
    /// into the Workshop status and log. On success it records Workshop usage, moves the server to
    /// the front of the recents, sets Discord to playing and watches the game process.
    /// </summary>
    [RelayCommand]
    private async Task LaunchSelectedAsync()
    {
        var selected = SelectedServer;
        if (selected is null)
        {
            Error = "Select a server first";
            return;
        }

        if (!_accessPolicy.CanAccessGame(selected.GameId))
        {
            Error = _accessPolicy.GetAccessBlockReason(selected.GameId) ?? $"{selected.GameName} is not available for this launcher session.";
            Status = "Browsing only";
            return;
        }

        if (IsDayZ(selected.GameId) && string.IsNullOrWhiteSpace(SettingsStore.Current.PlayerName))
        {
            Error = "Set your player name in Settings before joining DayZ.";
            return;
        }

        // The build check sets its own Error and button state, so a false result just returns.
        if (IsDayZ(selected.GameId) && !await EnsureDayZCurrentForLaunchAsync())
        {
            return;
        }

        IsLoading = true;
        WorkshopBusy = true;
        Error = "";
        WorkshopLog.Clear();
        HasWorkshopLog = false;
        WorkshopPercent = 0;
        WorkshopStatus = "Checking mods…";
        // The id, name and game are copied now because SelectedServer can change during the long
        // awaits below.
        var serverId = selected.Id;
        var serverName = selected.Name;
        var gameId = selected.GameId;
        try
        {
            IReadOnlyList<ModReference> usedMods = Array.Empty<ModReference>();
            // The mod list only feeds the usage history, so if it cannot be fetched the launch
            // still continues.
            try
            {
                usedMods = await _api.GetServerModsAsync(serverId);
            }
            catch (Exception modEx)
            {
                _logger.Warn($"Could not load server mods for Workshop usage history: {modEx.Message}");
            }

            // Progress<T> posts reports to the context it was created on, so these bound
            // properties are written there rather than on the orchestrator's thread.
            var progress = new Progress<WorkshopDownloadProgress>(p =>
            {
                if (p.Percent is { } percent)
                {
                    WorkshopPercent = percent;
                }

                WorkshopStatus = p.Message;
                if (!string.IsNullOrWhiteSpace(p.Message))
                {
                    PushWorkshopLog(p.Message);
                }
            });
            var launchedServer = selected.Server;
            var launchedAt = DateTimeOffset.UtcNow;
            var result = await _orchestrator.LaunchServerAsync(serverId, true, progress);
            if (usedMods.Count > 0)
            {
                await _workshopUsage.RecordUseAsync(usedMods, serverName);
            }
            // The stored recents are updated first, and the in-memory copy mirrors that change:
            // the server moves to the front and the list is capped at 20.
            await _recent.AddAsync(serverId);
            _recentIds.Remove(serverId);
            _recentIds.Insert(0, serverId);
            if (_recentIds.Count > 20)
            {
                _recentIds.RemoveRange(20, _recentIds.Count - 20);
            }

            if (SelectedView == "Recent")
            {
                ApplyLocalFilter();
            }

            Status = $"Launching {serverName}";
            WorkshopStatus = StartingGameStatus(gameId);
            // A launch path that never reports a percentage still ends with a full progress bar.
            if (WorkshopPercent <= 0)
            {
                WorkshopPercent = 100;
            }

            if (_discord is not null)
            {
                await _discord.SetPlayingAsync(launchedServer, launchedAt);
            }

            // Every launch bumps the generation, including one without a process, so only the most
            // recent launch's watcher resets presence.
            var launchGeneration = Interlocked.Increment(ref _activeLaunchGeneration);
            if (result.Process is not null)
            {
                _ = ResetPresenceWhenGameExitsAsync(result.Process, launchGeneration);
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            WorkshopStatus = "Launch failed";
            _logger.Error("Launch failed", ex);
        }
        finally
        {
            IsLoading = false;
            WorkshopBusy = false;
        }
    }

    /// <summary>
    /// Waits for the launched process to exit, then switches presence back to browsing unless a
    /// newer launch has taken over. Volatile.Read pairs with the Interlocked increment because this
    /// continuation can run on another thread.
    /// </summary>
    private async Task ResetPresenceWhenGameExitsAsync(ProcessLaunchSession process, int launchGeneration)
    {
        try
        {
            await process.Exited;

            if (launchGeneration == Volatile.Read(ref _activeLaunchGeneration) && _discord is not null)
            {
                await _discord.SetBrowsingAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.Warn($"Could not observe launched game process {process.ProcessId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the community invite in the browser. Any error is shown in the status text instead of
    /// propagating.
    /// </summary>
    [RelayCommand]
    private void OpenDiscordCommunity()
    {
        try
        {
            LauncherCommunityLinks.OpenUrl("https://discord.gg/example-invite");
        }
        catch (Exception ex)
        {
            Status = "Discord could not be opened: " + ex.Message;
        }
    }
}
