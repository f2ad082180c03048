/*
 * Holds the state of the server browser screen: the catalogue, favorite and recent ids, filter
 * selections, preflight, history and intelligence labels, and cancellation sources for background
 * work. The constructor builds the API client, local stores and a launch orchestrator that shares
 * this instance's verifier, workshop services and install detectors. It subscribes to settings and
 * Discord events and, by default, starts InitializeAsync without awaiting it. InitializeAsync
 * loads local data and the cached catalogue, applies the local filter, and refreshes from the
 * network only when the cache is empty, undated or older than CacheRefreshInterval. Dispose
 * cancels pending work and removes the constructor's event handlers.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Api;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Launcher.Core.Security;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;
namespace Launcher.Desktop.ViewModels;
public partial class ServersViewModel : ViewModelBase, IDisposable
{
    private readonly PlatformApiClient _api;
    private readonly ServerCatalogueCache _cache;
    private readonly FavoritesStore _favorites;
    private readonly RecentServersStore _recent;
    private readonly WorkshopUsageStore _workshopUsage;
    private readonly GameLaunchOrchestrator _orchestrator;
    private readonly FileDiagnosticLogger _logger;
    private readonly DayZWorkshopContentService _workshop;
    /// <summary>
    /// Null when no presence service was passed; each use here checks for null first.
    /// </summary>
    private readonly DiscordPresenceService? _discord;
    private readonly LauncherAccessPolicy _accessPolicy;
    private readonly bool _showcaseMode;
    /// <summary>
    /// StartDiscordInitialization treats a source that is present and not cancelled as a start
    /// already under way, and does not begin another.
    /// </summary>
    private CancellationTokenSource? _discordInitCts;
    private CancellationTokenSource? _pingCts;
    private CancellationTokenSource? _searchCts;
    private int _loadGeneration;
    /// <summary>
    /// Ids compare ordinally, so ids that differ only in letter case count as different favorites.
    /// </summary>
    private HashSet<string> _favoriteIds = new(StringComparer.Ordinal);
    private List<string> _recentIds = new();
    /// <summary>
    /// Replaced in InitializeAsync by the catalogue read from the cache.
    /// </summary>
    private CompactServerCatalogue _catalogue = new(0);
    private DateTimeOffset? _cacheSavedAt;
    /// <summary>
    /// While true, changes to Search update the filter state but start no debounced search.
    /// </summary>
    private bool _suppressFilterRefresh;
    private int _activeLaunchGeneration;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _status = "Loading…";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private ServerRowViewModel? _selectedServer;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private double _workshopPercent;
    [ObservableProperty] private string _workshopStatus = "";
    [ObservableProperty] private bool _workshopBusy;
    [ObservableProperty] private bool _realLaunchEnabled;
    [ObservableProperty] private bool _workshopDownloadsEnabled;
    [ObservableProperty] private string _launchButtonLabel = "Join server";
    [ObservableProperty] private bool _hasWorkshopLog;
    [ObservableProperty] private bool _hasSelection;
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _favoriteButtonLabel = "Favorite";
    [ObservableProperty] private string _emptyTitle = "No servers yet";
    [ObservableProperty] private string _emptyBody = "Refresh the list once while online to enable offline search.";
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private bool _isRefreshingServer;
    [ObservableProperty] private string _selectedView = "All";
    [ObservableProperty] private string _selectedRegion = "All regions";
    [ObservableProperty] private string _selectedMap = "All maps";
    [ObservableProperty] private string _selectedServerType = "Any";
    [ObservableProperty] private string _selectedSort = "Players";
    [ObservableProperty] private bool _hasPlayersOnly;
    [ObservableProperty] private bool _hasAvailableSlotsOnly;
    [ObservableProperty] private bool _verifiedOnly;
    [ObservableProperty] private bool _hasActiveFilters;
    [ObservableProperty] private int _activeFilterCount;
    [ObservableProperty] private bool _isSortEnabled = true;

    private readonly DayZUpdateChecker _dayZUpdateChecker = new();
    /// <summary>
    /// Initial and maximum count of 1 let only one holder through at a time.
    /// </summary>
    private readonly SemaphoreSlim _dayZUpdateGate = new(1, 1);
    private DayZUpdateStatus? _cachedDayZUpdateStatus;
    private DateTimeOffset _cachedDayZUpdateAt = DateTimeOffset.MinValue;
    private string? _cachedDayZInstallPath;
    [ObservableProperty] private bool _isDayZUpdateRequired;
    [ObservableProperty] private bool _isDayZUpdateChecking;
    [ObservableProperty] private string _dayZUpdateBannerText = "";
    [ObservableProperty] private string _dayZBuildLabel = "";
    [ObservableProperty] private bool _showSteamUpdateAction;

    private const string UserVisibleManifestVerificationError =
        "TALDANO could not verify this server's join data. Update TALDANO or try again later.";

    /// <summary>
    /// Isolated game builds fix the default to the profile's display name; other builds start on
    /// DayZ.
    /// </summary>
    [ObservableProperty] private string _selectedGame = ProductProfile.IsIsolatedGameBuild
        ? ProductProfile.GameDisplayName
        : "DayZ";
    [ObservableProperty] private bool _isArma3Available = true;

    private readonly ServerVisitSnapshotStore _visitSnapshots = new();
    private readonly DayZInstallDetector _joinDayZInstallDetector = new();
    private readonly Arma3InstallDetector _joinArma3InstallDetector = new();
    private readonly Arma3WorkshopContentService _arma3Workshop = new();
    /// <summary>
    /// This instance is also handed to the launch orchestrator, so every manifest check runs
    /// against one key set and one signature setting.
    /// </summary>
    private readonly LaunchManifestVerifier _joinManifestVerifier = new(
        LauncherTrustedKeys.ManifestPublicKeys,
        allowInsecureMissingSignatures: false);
    private CancellationTokenSource? _selectionExperienceCts;
    private string? _preflightServerId;
    private ServerPreflightResult? _currentPreflight;
    [ObservableProperty] private bool _isPreflightLoading;
    [ObservableProperty] private bool _hasPreflight;
    [ObservableProperty] private bool _canPrepareAndLaunch;
    [ObservableProperty] private string _preflightSummary = "Select a server to check readiness.";
    [ObservableProperty] private bool _hasModPlan;
    [ObservableProperty] private string _modPlanSummary = "";
    [ObservableProperty] private string _modDownloadSizeLabel = "";
    [ObservableProperty] private string _modPlanOverflowLabel = "";
    [ObservableProperty] private bool _hasServerHistory;
    [ObservableProperty] private string _serverHistorySummary = "";
    [ObservableProperty] private string _serverHistorySubline = "";
    [ObservableProperty] private string _serverHistorySparkline = "";
    [ObservableProperty] private string _serverHistoryCurrentPlayersLabel = "—";
    [ObservableProperty] private string _serverHistoryAverage24hLabel = "—";
    [ObservableProperty] private string _serverHistoryPeak24hLabel = "—";
    [ObservableProperty] private string _serverHistoryAvailability7dLabel = "—";
    [ObservableProperty] private string _serverHistoryBusiestHourLabel = "—";
    [ObservableProperty] private string _serverHistoryGraphTopLabel = "—";
    [ObservableProperty] private string _serverHistoryGraphMiddleLabel = "—";
    [ObservableProperty] private string _serverHistoryGraphBottomLabel = "0";
    [ObservableProperty] private string _serverHistoryGraphLeftLabel = "Oldest";
    [ObservableProperty] private string _serverHistoryGraphRightLabel = "Now";
    [ObservableProperty] private string _capacityChangeLabel = "";
    [ObservableProperty] private bool _hasVisitBaseline;
    [ObservableProperty] private string _serverChangesSummary = "";

    private CancellationTokenSource? _serverIntelligenceCts;
    private ServerIntelligence? _serverIntelligence;
    /// <summary>
    /// Starts at "24h" to match IsIntelligence24Hours being true by default.
    /// </summary>
    private string _serverIntelligenceRange = "24h";
    [ObservableProperty] private bool _hasServerIntelligence;
    [ObservableProperty] private string _intelligence24HourSummary = "";
    [ObservableProperty] private string _intelligence7DaySummary = "";
    [ObservableProperty] private string _intelligence30DaySummary = "";
    [ObservableProperty] private string _intelligenceCurrentSummary = "";
    [ObservableProperty] private string _intelligenceTypicalSummary = "";
    [ObservableProperty] private string _intelligenceTrackingSummary = "";
    /// <summary>
    /// An empty array rather than null, so chart bindings always receive a list.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ServerHistoryPoint> _intelligenceChartPoints = Array.Empty<ServerHistoryPoint>();
    [ObservableProperty] private bool _isIntelligence24Hours = true;
    [ObservableProperty] private bool _isIntelligence7Days;
    [ObservableProperty] private bool _isIntelligence30Days;

    public ObservableCollection<ServerRowViewModel> Servers { get; } = new();
    public ObservableCollection<string> WorkshopLog { get; } = new();

    /// <summary>
    /// Each flag compares SelectedView with an exact string from ViewOptions; a value outside that
    /// list makes all three false.
    /// </summary>
    public bool IsAllView => SelectedView == "All";
    public bool IsFavoritesView => SelectedView == "Favorites";
    public bool IsRecentView => SelectedView == "Recent";

    /// <summary>
    /// Only a count of exactly 1 is singular; 0 reads "0 active filters".
    /// </summary>
    public string ActiveFilterLabel => ActiveFilterCount == 1
        ? "1 active filter"
        : $"{ActiveFilterCount} active filters";

    public IReadOnlyList<string> ViewOptions { get; } = ["All", "Favorites", "Recent"];
    public IReadOnlyList<string> ServerTypeOptions { get; } = ["Any", "Vanilla", "Modded"];
    public IReadOnlyList<string> SortOptions { get; } = ["Players", "Name", "Map", "Region", "Mods"];
    /// <summary>
    /// Each list begins with its catch-all entry, which equals the default SelectedRegion or
    /// SelectedMap.
    /// </summary>
    public ObservableCollection<string> RegionOptions { get; } = ["All regions"];
    public ObservableCollection<string> MapOptions { get; } = ["All maps"];

    public LauncherSettingsStore SettingsStore { get; }
    public PlatformApiClient ApiClient => _api;
    public DayZWorkshopContentService Workshop => _workshop;
    /// <summary>The Workshop service of the game this launcher runs for, which the Mods page lists.</summary>
    public IWorkshopContentService LauncherGameWorkshop => ProductProfile.IsArma3 ? _arma3Workshop : _workshop;

    /// <summary>
    /// All parameters are optional. A null settings store or access policy falls back to a new
    /// store or LauncherAccessPolicy.Full, and initialize set to false skips the background load
    /// and leaves the catalogue empty.
    /// </summary>
    public ServersViewModel(
        LauncherSettingsStore? settingsStore = null,
        DiscordPresenceService? discord = null,
        LauncherAccessPolicy? accessPolicy = null,
        bool initialize = true,
        bool showcaseMode = false)
    {
        SettingsStore = settingsStore ?? new LauncherSettingsStore();
        _discord = discord;
        _accessPolicy = accessPolicy ?? LauncherAccessPolicy.Full;
        _showcaseMode = showcaseMode;

        // The base URL is resolved once, so the client keeps that URL for the lifetime of the
        // instance.
        var baseUrl = LauncherApiDefaults.Resolve();
        _api = PlatformApiClient.Create(baseUrl);
        _cache = new ServerCatalogueCache();
        _favorites = new FavoritesStore();
        _recent = new RecentServersStore();
        _workshopUsage = new WorkshopUsageStore();
        _logger = new FileDiagnosticLogger();
        _workshop = new DayZWorkshopContentService(allowAnonymousFallback: true);

        // The DayZ adapter gets BuildUserLaunchOptions as a callback, and forceWorkshopDownloads
        // is a lambda that reads SettingsStore.Current on each call, so later settings changes
        // reach the orchestrator without rebuilding it.
        _orchestrator = new GameLaunchOrchestrator(
            _api,
            _joinManifestVerifier,
            new IGameLaunchAdapter[]
            {
                new DayZLaunchAdapter(BuildUserLaunchOptions),
                new Arma3LaunchAdapter()
            },
            new SafeProcessLauncher(_logger),
            logger: _logger,
            workshopServices: new IWorkshopContentService[]
            {
                _workshop,
                _arma3Workshop
            },
            installDetectors: new IGameInstallDetector[]
            {
                _joinDayZInstallDetector,
                _joinArma3InstallDetector
            },
            forceWorkshopDownloads: () => SettingsStore.Current.ForceWorkshopDownloads,
            accessPolicy: _accessPolicy);

        // These overwrite the field initializers: the button label becomes "Join" and the status
        // "Loading servers…".
        RealLaunchEnabled = true;
        WorkshopDownloadsEnabled = true;
        LaunchButtonLabel = "Join";
        Status = "Loading servers…";

        // Every subscription made here is removed in Dispose; any new one needs a matching removal
        // there.
        SettingsStore.Changed += OnSettingsChanged;
        if (_discord is not null)
        {
            _discord.JoinRequested += OnDiscordJoinRequested;
            // Join requests are wired whenever a Discord service exists, but initialization starts
            // only if presence is enabled at construction.
            if (SettingsStore.Current.DiscordPresenceEnabled)
                StartDiscordInitialization();
        }
        // Not awaited; failures inside InitializeAsync are caught there and reported through Error
        // and Status.
        if (initialize)
            _ = InitializeAsync();
    }

    public void Dispose()
    {
        // Each source is cancelled before it is disposed, so running tasks that hold its token see
        // the cancellation.
        _discordInitCts?.Cancel();
        _discordInitCts?.Dispose();
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _pingCts?.Cancel();
        _pingCts?.Dispose();
        CancelSelectionExperience();
        _serverIntelligenceCts?.Cancel();
        _serverIntelligenceCts?.Dispose();
        SettingsStore.Changed -= OnSettingsChanged;
        if (_discord is not null)
            _discord.JoinRequested -= OnDiscordJoinRequested;
        // Disposes the DayZ workshop service built in the constructor.
        _workshop.Dispose();
    }

    private void PushWorkshopLog(string line)
    {
        // Newest lines go to the top; trimming from the end keeps at most 40, so inserting a 41st
        // line drops the oldest.
        WorkshopLog.Insert(0, line);
        while (WorkshopLog.Count > 40) WorkshopLog.RemoveAt(WorkshopLog.Count - 1);
        HasWorkshopLog = WorkshopLog.Count > 0;
    }

    /// <summary>
    /// The steps run in sequence: local favorites and recents, game options with a 10-second limit,
    /// the compact cache, saved-server restore with a 15-second limit, then filter options,
    /// filtering and buffer release. The method returns early when the cache is fresh, and
    /// otherwise falls through to RefreshAsync.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            _favoriteIds = await _favorites.LoadAsync();
            _recentIds = await _recent.LoadAsync();

            // The using block disposes the timeout source as soon as the options call finishes.
            using (var configCts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                await RefreshGameOptionsSafeAsync(configCts.Token);

            // The allocation counter is sampled before the cache load, so the "cache-loaded" log
            // covers the load, restore, filtering and buffer release.
            var cacheAllocationStart = MemoryDiagnostics.AllocatedBytes;
            var cached = await _cache.LoadCompactAsync();
            _catalogue = cached.Catalogue;
            _cacheSavedAt = cached.SavedAt;

            using (var restoreCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                await RestoreMissingSavedServersAsync(new CompactServerCatalogue(0), restoreCts.Token);
            RefreshFilterOptions();
            ApplyLocalFilter();
            ReleaseCatalogueImportBuffers();
            MemoryDiagnostics.Log(_logger, "cache-loaded", cacheAllocationStart);

            // An empty catalogue means nothing can be shown offline, so the status announces the
            // coming sync.
            Status = _catalogue.Count == 0 ? "No cache yet — syncing…" : VisibleStatusLabel("loaded");

            if (_catalogue.Count > 0)
            {
                // A non-empty cache younger than CacheRefreshInterval returns without contacting
                // the network; a null SavedAt fails the pattern and so forces a refresh.
                if (_cacheSavedAt is { } savedAt
                    && DateTimeOffset.UtcNow - savedAt < CacheRefreshInterval)
                {
                    return;
                }
            }

            // Reached when the cache is empty, undated or stale.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // Any exception from the steps above ends initialization here; its message becomes
            // Error and the status shows the failure.
            Error = ex.Message;
            Status = "Failed to initialize";
        }
    }

    /// <summary>
    /// Returns early when there is no Discord service, it is already initialized, or a start is
    /// under way. Otherwise it creates a new token source and starts InitializeDiscordAsync without
    /// awaiting it.
    /// </summary>
    private void StartDiscordInitialization()
    {
        if (_discord is null)
            return;
        if (_discord.IsInitialized)
            return;
        if (_discordInitCts is { IsCancellationRequested: false })
            return;
        _discordInitCts = new CancellationTokenSource();
        _ = InitializeDiscordAsync(_discordInitCts.Token);
    }
}
