/*
 * Runs the launcher's main window. It owns the servers page, creates the workshop and settings
 * pages, and switches between them while setting the three nav flags together. A first-run
 * tutorial walks through a fixed list of steps. Each step moves the shell to the page it
 * describes, and finishing or skipping records completion in the tutorial store. For direct
 * distribution, the release updater checks for a newer version at startup and on demand, then
 * fills the banner properties. It can then download and stage the update and shut the app down.
 * Dispose tears down the workshop page, the servers page and the presence service.
 */
using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Abstractions;
using Launcher.Core.Platform;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

public partial class ShellViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Built once per instance and indexed by _tutorialStepIndex; its Count drives the step label,
    /// the progress value and the last-step check.
    /// </summary>
    private readonly IReadOnlyList<TutorialStep> _tutorialSteps;
    /// <summary>
    /// Null unless the public constructor runs under direct distribution, and every update path
    /// returns early when it is null.
    /// </summary>
    private readonly ReleaseUpdater? _updater;
    /// <summary>
    /// The internal constructor leaves this null, so Dispose must use the null-conditional call.
    /// </summary>
    private readonly DiscordPresenceService? _discord;
    private readonly LauncherSettingsStore _settingsStore;
    private readonly LauncherTutorialStore _tutorialStore;
    private readonly LauncherAccessPolicy _accessPolicy;
    /// <summary>
    /// Created lazily by the Settings property unless the internal constructor supplies it.
    /// </summary>
    private SettingsViewModel? _settings;
    private WorkshopViewModel? _workshop;
    /// <summary>
    /// Result of the last update check, kept so ApplyUpdateAsync stages exactly what the banner
    /// announced; DismissUpdate clears it.
    /// </summary>
    private UpdateCheckResult? _pendingUpdate;

    /// <summary>
    /// Servers is built first because the workshop page, the updater and the analytics call all
    /// take it or its ApiClient. A missing policy falls back to LauncherAccessPolicy.Full.
    /// </summary>
    public ShellViewModel(LauncherAccessPolicy? accessPolicy = null)
    {
        _accessPolicy = accessPolicy ?? LauncherAccessPolicy.Full;
        var logger = new FileDiagnosticLogger();
        _settingsStore = new LauncherSettingsStore();
        _tutorialStore = new LauncherTutorialStore();
        _discord = new DiscordPresenceService(logger);
        Servers = new ServersViewModel(_settingsStore, _discord, _accessPolicy);
        _workshop = new WorkshopViewModel(Servers, _accessPolicy);
        _tutorialSteps = BuildTutorialSteps();
        CurrentPage = Servers;
        CurrentVersion = LauncherVersion.Current;
        IsDirectDistribution = !LauncherDistributionContext.IsMicrosoftStore;
        // Both conditions must hold; a direct build on a non-Windows host ends up with
        // RequiresManualUpdate true.
        CanApplyUpdates = IsDirectDistribution && LauncherHostPlatform.Current.IsWindows;

        if (!_tutorialStore.IsCompleted)
        {
            // Runs before the updater exists; SetTutorialStep(0) forces the Servers page, which
            // CurrentPage already shows.
            StartTutorialCore();
        }

        if (IsDirectDistribution)
        {
            _updater = new ReleaseUpdater(Servers.ApiClient, logger);
            // Not awaited, and showResult is false, so a startup check never writes
            // UpdateCheckStatus; its exceptions are caught inside the method.
            _ = CheckForUpdatesCoreAsync(false);
        }

        // The returned task is discarded, so construction does not wait on the report.
        _ = LauncherInstallAnalytics.ReportOnceAsync(Servers.ApiClient);
    }

    /// <summary>
    /// Used with prebuilt pages. It has no updater and no presence service, uses full access, and
    /// keeps both update flags false. The tutorial opens only when showTutorial is true and the
    /// store says it is not completed.
    /// </summary>
    internal ShellViewModel(
        ServersViewModel servers,
        SettingsViewModel settings,
        WorkshopViewModel workshop,
        LauncherSettingsStore settingsStore,
        LauncherTutorialStore? tutorialStore = null,
        bool showTutorial = false)
    {
        _accessPolicy = LauncherAccessPolicy.Full;
        _settingsStore = settingsStore;
        _tutorialStore = tutorialStore ?? new LauncherTutorialStore();
        _discord = null;
        Servers = servers;
        _settings = settings;
        _workshop = workshop;
        _tutorialSteps = BuildTutorialSteps();
        CurrentPage = Servers;
        CurrentVersion = LauncherVersion.Current;
        IsDirectDistribution = false;
        CanApplyUpdates = false;
        if (showTutorial && !_tutorialStore.IsCompleted)
        {
            StartTutorialCore();
        }
    }

    /// <summary>
    /// Returns six steps: four on Servers, one on Mods and one on Settings. Only the last step's
    /// wording depends on ProductProfile.IsDayZ, and the game name is read once for the
    /// interpolated strings.
    /// </summary>
    private static IReadOnlyList<TutorialStep> BuildTutorialSteps()
    {
        var game = ProductProfile.GameDisplayName;
        return new[]
        {
            new TutorialStep(
                "Find servers here",
                "This is the main screen. Type a server name, pick a result, then press Join.",
                "The server list is on the left.",
                "The selected server and Join button are on the right.",
                TutorialPage.Servers),
            new TutorialStep(
                "Search first",
                "Search is the fastest way to find a server you already know.",
                "Try a server name, map name, or region.",
                "TALDANO keeps normal names as they are. It does not rename server brands.",
                TutorialPage.Servers),
            new TutorialStep(
                "Use simple filters",
                "Filters are only there when search gives too many results.",
                "Use Favorites for servers you want to keep.",
                "Use Recent to get back to a server you already joined.",
                TutorialPage.Servers),
            new TutorialStep(
                "Press Join",
                $"After you pick a server, TALDANO checks the important things before starting {game}.",
                "If everything is ready, press Join.",
                $"If {game} or mods need attention, TALDANO tells you what to do in plain language.",
                TutorialPage.Servers),
            new TutorialStep(
                "Mods are automatic",
                "You usually do not need the Mods page. TALDANO prepares required Workshop mods when you join.",
                "Open Mods only if you want to see what is installed on this PC.",
                "Cleanup actions ask before removing anything.",
                TutorialPage.Mods),
            ProductProfile.IsDayZ
                ? new TutorialStep(
                    "Set your player name",
                    "Settings are intentionally small. Most people only need a player name.",
                    "Leave optional settings alone unless you know you want them.",
                    "Save settings, then go back to Find servers.",
                    TutorialPage.Settings)
                : new TutorialStep(
                    "Launch settings",
                    "Arma 3 uses your existing Steam and in-game profile, so TALDANO does not need a separate player name.",
                    "Leave optional launch settings alone unless you know you want them.",
                    "Save settings, then go back to Find servers.",
                    TutorialPage.Settings),
        };
    }

    /// <summary>
    /// The page the window shows, and the target that every navigation path and tutorial step
    /// assigns.
    /// </summary>
    [ObservableProperty]
    private ViewModelBase _currentPage;

    [ObservableProperty]
    private bool _serversSelected = true;

    [ObservableProperty]
    private bool _workshopSelected;

    [ObservableProperty]
    private bool _settingsSelected;

    [ObservableProperty]
    private string _currentVersion = "0.0.0";

    [ObservableProperty]
    private bool _updateAvailable;

    [ObservableProperty]
    private string _updateBanner = "";

    [ObservableProperty]
    private string? _updateDownloadUrl;

    [ObservableProperty]
    private string? _updateSha256;

    [ObservableProperty]
    private string _updateStatus = "";

    /// <summary>
    /// NotifyCanExecuteChangedFor re-evaluates CanCheckForUpdates whenever this flips, so the check
    /// button disables while a download runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    private bool _updateBusy;

    [ObservableProperty]
    private double _updateProgress;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    private bool _isCheckingForUpdates;

    [ObservableProperty]
    private string _updateCheckButtonLabel = "Check for updates";

    [ObservableProperty]
    private string _updateCheckStatus = "";

    /// <summary>
    /// Kept separate from the text so the status line can be hidden without clearing it first.
    /// </summary>
    [ObservableProperty]
    private bool _hasUpdateCheckStatus;

    [ObservableProperty]
    private bool _isTutorialOpen;

    [ObservableProperty]
    private string _tutorialStepLabel = "";

    [ObservableProperty]
    private string _tutorialTitle = "";

    [ObservableProperty]
    private string _tutorialBody = "";

    [ObservableProperty]
    private string _tutorialPoint1 = "";

    [ObservableProperty]
    private string _tutorialPoint2 = "";

    /// <summary>
    /// One-based, matching the step number, so it runs from 1 to TutorialStepCount.
    /// </summary>
    [ObservableProperty]
    private int _tutorialProgress;

    [ObservableProperty]
    private bool _tutorialCanGoBack;

    [ObservableProperty]
    private string _tutorialNextButtonLabel = "Next";

    public ServersViewModel Servers { get; }

    /// <summary>
    /// Created on first read; ShowSettings and SetShowcasePage rely on this getter to build the
    /// page.
    /// </summary>
    public SettingsViewModel Settings =>
        _settings ?? (_settings = new SettingsViewModel(_settingsStore));

    public WorkshopViewModel Workshop =>
        _workshop ?? (_workshop = new WorkshopViewModel(Servers, _accessPolicy));

    /// <summary>
    /// When the combined runtime has no runtime game selection, this falls back to the "dayz"
    /// profile; otherwise it uses the current profile. It is evaluated on each access.
    /// </summary>
    private static LauncherProductProfile ProductProfile =>
        LauncherProductProfile.IsCombinedRuntime && !LauncherProductProfile.HasRuntimeGameSelection
            ? LauncherProductProfile.ForGame("dayz")
            : LauncherProductProfile.Current;
    /// <summary>
    /// True when the policy refuses the profile's GameId; a missing reason string becomes empty.
    /// </summary>
    public bool IsBrowseOnly => !_accessPolicy.CanAccessGame(ProductProfile.GameId);
    public string BrowseOnlyMessage => _accessPolicy.GetAccessBlockReason(ProductProfile.GameId) ?? "";
    public string ProductName => ProductProfile.ProductName;
    public string ProductSubtitle => ProductProfile.Subtitle;

    public string OwnershipNoticeTitle => ProductProfile.GameDisplayName + " not verified";

    public string BrowseOnlyGameMessage =>
        ProductProfile.GameDisplayName +
        " ownership could not be verified. Browsing is available, but joining and Workshop changes are disabled.";

    public bool IsDirectDistribution { get; }

    public bool IsMicrosoftStoreDistribution => !IsDirectDistribution;

    public bool CanApplyUpdates { get; }

    /// <summary>
    /// Direct builds that cannot self-apply must send the user to the download link instead.
    /// </summary>
    public bool RequiresManualUpdate => IsDirectDistribution && !CanApplyUpdates;

    public int TutorialStepCount => _tutorialSteps.Count;

    /// <summary>
    /// Writes all three flags on each call, so the previously selected tab is cleared.
    /// </summary>
    private void SelectNav(bool servers, bool workshop, bool settings)
    {
        ServersSelected = servers;
        WorkshopSelected = workshop;
        SettingsSelected = settings;
    }

    /// <summary>
    /// Reading Workshop and Settings for the comparisons creates those pages if they do not exist
    /// yet.
    /// </summary>
    internal void SetShowcasePage(ViewModelBase page)
    {
        CurrentPage = page;
        SelectNav(ReferenceEquals(page, Servers), ReferenceEquals(page, Workshop), ReferenceEquals(page, Settings));
    }

    private void StartTutorialCore()
    {
        IsTutorialOpen = true;
        SetTutorialStep(0);
    }

    private void SetTutorialStep(int index)
    {
        // Clamps into range; with six steps, 7 becomes 5 and -1 becomes 0.
        _tutorialStepIndex = Math.Clamp(index, 0, _tutorialSteps.Count - 1);
        var step = _tutorialSteps[_tutorialStepIndex];
        // Index 2 of six steps gives "3 / 6".
        TutorialStepLabel = $"{_tutorialStepIndex + 1} / {_tutorialSteps.Count}";
        TutorialTitle = step.Title;
        TutorialBody = step.Body;
        TutorialPoint1 = step.Point1;
        TutorialPoint2 = step.Point2;
        TutorialProgress = _tutorialStepIndex + 1;
        TutorialCanGoBack = _tutorialStepIndex > 0;
        // Only the final step shows "Finish", which matches NextTutorialAsync completing on that
        // index.
        TutorialNextButtonLabel = _tutorialStepIndex == _tutorialSteps.Count - 1 ? "Finish" : "Next";

        switch (step.Page)
        {
            case TutorialPage.Servers:
                CurrentPage = Servers;
                SelectNav(servers: true, workshop: false, settings: false);
                break;
            case TutorialPage.Mods:
                CurrentPage = Workshop;
                // The preload task is not awaited, so the page switches before loading ends.
                Workshop.EnsurePreloadedAsync();
                SelectNav(servers: false, workshop: true, settings: false);
                break;
            case TutorialPage.Settings:
                var settings = Settings;
                // Loading starts before the page is shown and is not awaited.
                _ = settings.LoadAsync();
                CurrentPage = settings;
                SelectNav(servers: false, workshop: false, settings: true);
                break;
        }
    }

    /// <summary>
    /// Any failure while saving completion is swallowed, so finishing or skipping still closes the
    /// overlay.
    /// </summary>
    private async Task MarkTutorialCompletedAsync()
    {
        try
        {
            await _tutorialStore.MarkCompletedAsync();
        }
        catch
        {
        }
    }

    private void CloseTutorial()
    {
        IsTutorialOpen = false;
    }

    [RelayCommand]
    private void StartTutorial()
    {
        StartTutorialCore();
    }

    [RelayCommand]
    private void PreviousTutorial()
    {
        // Already on the first step, so there is nothing to go back to.
        if (_tutorialStepIndex <= 0)
        {
            return;
        }

        SetTutorialStep(_tutorialStepIndex - 1);
    }

    [RelayCommand]
    private async Task NextTutorialAsync()
    {
        // Advance while not on the last step; from the last step, record completion and close.
        if (_tutorialStepIndex < _tutorialSteps.Count - 1)
        {
            SetTutorialStep(_tutorialStepIndex + 1);
            return;
        }

        await MarkTutorialCompletedAsync();
        CloseTutorial();
    }

    [RelayCommand]
    private async Task SkipTutorialAsync()
    {
        // Skipping records completion exactly like finishing, so the tutorial does not reopen on
        // its own.
        await MarkTutorialCompletedAsync();
        CloseTutorial();
    }

    [RelayCommand]
    private void ShowServers()
    {
        CurrentPage = Servers;
        SelectNav(servers: true, workshop: false, settings: false);
    }

    [RelayCommand]
    private void ShowWorkshop()
    {
        var workshop = Workshop;
        workshop.EnsurePreloadedAsync();
        CurrentPage = workshop;
        SelectNav(servers: false, workshop: true, settings: false);
    }

    [RelayCommand]
    private void ShowSettings()
    {
        // Only an existing page is reloaded; a page first created by the Settings getter below is
        // not loaded here.
        if (_settings is not null)
        {
            _ = _settings.LoadAsync();
        }

        CurrentPage = Settings;
        SelectNav(servers: false, workshop: false, settings: true);
    }

    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdatesAsync()
    {
        // Repeats the CanExecute test for callers that run the command without checking it.
        if (IsCheckingForUpdates || UpdateBusy)
        {
            return;
        }

        await CheckForUpdatesCoreAsync(showResult: true);
    }

    private bool CanCheckForUpdates() => !IsCheckingForUpdates && !UpdateBusy;

    /// <summary>
    /// showResult false keeps the user-facing status line untouched and is used for the silent
    /// startup check.
    /// </summary>
    private async Task CheckForUpdatesCoreAsync(bool showResult)
    {
        if (_updater is null)
        {
            return;
        }

        IsCheckingForUpdates = true;
        UpdateCheckButtonLabel = "Checking…";
        if (showResult)
        {
            UpdateCheckStatus = "Checking for updates…";
            HasUpdateCheckStatus = true;
        }

        try
        {
            var update = await _updater.CheckForUpdatesAsync();
            _pendingUpdate = update;
            // Falls back to the built-in version when the updater reports none.
            CurrentVersion = update.CurrentVersion ?? LauncherVersion.Current;

            // A new version needs both the flag and a non-blank LatestVersion, otherwise it is
            // treated as up to date.
            if (update.UpdateAvailable && !string.IsNullOrWhiteSpace(update.LatestVersion))
            {
                UpdateAvailable = true;
                UpdateDownloadUrl = update.DownloadUrl;
                UpdateSha256 = update.Sha256;
                UpdateBanner = $"Update {update.LatestVersion} available (you have {CurrentVersion}).";
                // Release notes take priority; without them the text depends on whether this host
                // can self-apply.
                UpdateStatus = string.IsNullOrWhiteSpace(update.Notes)
                    ? (CanApplyUpdates ? "Ready to install" : "Ready to download")
                    : update.Notes;
                UpdateCheckStatus = "";
                HasUpdateCheckStatus = false;
                return;
            }

            UpdateAvailable = false;
            UpdateBanner = "";
            UpdateStatus = "";
            UpdateDownloadUrl = null;
            UpdateSha256 = null;
            if (showResult)
            {
                // A null LatestVersion means the check returned no usable answer, so it reads as a
                // failure, not as up to date.
                UpdateCheckStatus = update.LatestVersion is null
                    ? "Could not check for updates."
                    : $"TALDANO Launcher {CurrentVersion} is up to date.";
                HasUpdateCheckStatus = true;
            }
        }
        catch
        {
            // Errors are silent for background checks and only surface when the user asked.
            if (showResult)
            {
                UpdateCheckStatus = "Could not check for updates.";
                HasUpdateCheckStatus = true;
            }
        }
        finally
        {
            // Runs on every path, including the early return for an available update.
            IsCheckingForUpdates = false;
            UpdateCheckButtonLabel = "Check for updates";
        }
    }

    [RelayCommand]
    private void OpenDiscordCommunity()
    {
        try
        {
            // Any error opening the link is ignored so the command never throws.
            LauncherCommunityLinks.OpenUrl("https://community.example/discord");
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void OpenUpdateDownload()
    {
        // Nothing to open until a check has set a download link.
        if (string.IsNullOrWhiteSpace(UpdateDownloadUrl))
        {
            return;
        }

        try
        {
            // UseShellExecute hands the link to the system's default handler rather than treating
            // it as an executable.
            Process.Start(new ProcessStartInfo(UpdateDownloadUrl) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task ApplyUpdateAsync()
    {
        // Store builds and non-Windows hosts cannot stage updates, so they open the download link
        // instead.
        if (!CanApplyUpdates)
        {
            OpenUpdateDownload();
            return;
        }

        if (_updater is null)
        {
            return;
        }

        // Requires a prior successful check; after DismissUpdate this returns without doing
        // anything.
        if (_pendingUpdate is null || !_pendingUpdate.UpdateAvailable)
        {
            return;
        }

        if (UpdateBusy)
        {
            return;
        }

        UpdateBusy = true;
        UpdateStatus = "Downloading…";
        UpdateProgress = 0;

        try
        {
            // The value p is a fraction from 0 to 1. For example, p = 0.9 gives progress 90 and
            // "Verifying…", while 0.97 gives "Staging…".
            var progress = new Progress<double>(p =>
            {
                UpdateProgress = Math.Clamp(p * 100, 0, 100);
                UpdateStatus = p < 0.85 ? "Downloading…" : p < 0.95 ? "Verifying…" : "Staging…";
            });

            await _updater.ApplyUpdateAsync(_pendingUpdate, progress);
            UpdateStatus = "Restarting…";

            // A classic desktop lifetime shuts down through Avalonia; any other host ends the
            // process directly.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
            else
            {
                Environment.Exit(0);
            }
        }
        catch (Exception ex)
        {
            // Shows the error text and clears the busy flag so the user can retry.
            UpdateStatus = ex.Message;
            UpdateBusy = false;
        }
    }

    [RelayCommand]
    private void DismissUpdate()
    {
        // Hides the banner and drops the pending result, but keeps UpdateDownloadUrl and
        // UpdateSha256.
        UpdateAvailable = false;
        UpdateBanner = "";
        UpdateStatus = "";
        _pendingUpdate = null;
    }

    public void Dispose()
    {
        _workshop?.Dispose();
        Servers.Dispose();
        // Blocks on the async dispose so teardown finishes before this method returns.
        _discord?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Deep links are handled entirely by the servers page.
    /// </summary>
    public Task OpenDeepLinkAsync(string uri) => Servers.OpenDeepLinkAsync(uri);

    /// <summary>
    /// Zero-based position in _tutorialSteps, set only through SetTutorialStep.
    /// </summary>
    private int _tutorialStepIndex;

    /// <summary>
    /// Tells SetTutorialStep which page and nav tab a step should show.
    /// </summary>
    private enum TutorialPage
    {
        Servers,
        Mods,
        Settings,
    }

    /// <summary>
    /// Holds one tutorial screen's text and the page shown behind it.
    /// </summary>
    private sealed record TutorialStep(
        string Title,
        string Body,
        string Point1,
        string Point2,
        TutorialPage Page);
}
