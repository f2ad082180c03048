/*
 * Backs a settings screen: launch options live in observable properties that are loaded from and
 * saved to the injected settings store. Every edit runs through a generated change hook into
 * MarkChanged, which rebuilds a command-line preview and flags unsaved changes. While LoadAsync or
 * SetShowcase assign values in bulk, _loadingSettings is raised so those assignments refresh the
 * preview without marking the form dirty. The product profile read at type initialisation decides
 * which executable and flags the preview shows and which install folders diagnostics collect.
 * Commands report failures through ErrorMessage instead of throwing.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Api;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly LauncherSettingsStore _store;
    private readonly DiagnosticBundleService _diagnostics = new();
    /// <summary>
    /// True only while values are assigned programmatically; MarkChanged then still refreshes the
    /// preview but leaves HasUnsavedChanges and StatusMessage untouched.
    /// </summary>
    private bool _loadingSettings;

    [ObservableProperty]
    private string _playerName = "";

    [ObservableProperty]
    private string _profilesPath = "";

    [ObservableProperty]
    private bool _skipIntro = true;

    [ObservableProperty]
    private bool _noSplash = true;

    [ObservableProperty]
    private bool _noPause;

    [ObservableProperty]
    private bool _windowed;

    [ObservableProperty]
    private bool _doLogs;

    [ObservableProperty]
    private bool _discordPresenceEnabled;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private bool _hasUnsavedChanges;

    [ObservableProperty]
    private string _launchPreview = "";

    /// <summary>
    /// With load true, loading is fire-and-forget: the constructor returns before the store
    /// answers, and a failure shows up only as ErrorMessage because LoadAsync catches it. Passing
    /// false leaves population to the caller, for example SetShowcase.
    /// </summary>
    public SettingsViewModel(LauncherSettingsStore store, bool load = true)
    {
        _store = store;
        if (load)
            _ = LoadAsync();
    }

    public string GameDisplayName => ProductProfile.GameDisplayName;
    public bool IsDayZ => ProductProfile.IsDayZ;
    public bool IsArma3 => ProductProfile.IsArma3;
    public string SettingsIntro => IsDayZ
        ? "Most people only need a player name. TALDANO handles the server address, mods and BattlEye automatically."
        : "TALDANO handles the server address, Workshop mods and BattlEye automatically for Arma 3.";
    public string FastStartupLabel => $"Start {GameDisplayName} faster";
    public string BackgroundLabel => $"Keep {GameDisplayName} running in background";
    public string WindowedLabel => $"Start {GameDisplayName} windowed";

    /// <summary>
    /// The common “just play” option. It simultaneously skips both game splash screens.
    /// </summary>
    public bool FastStartup
    {
        // Reads true only when both flags are set; one on and one off reads false.
        get => SkipIntro && NoSplash;
        set
        {
            // Returning early when both flags already match avoids redundant change notifications.
            if (SkipIntro == value && NoSplash == value)
                return;

            SkipIntro = value;
            NoSplash = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A whitespace-only path counts as empty and shows the default label; otherwise the trimmed
    /// path is shown.
    /// </summary>
    public string EffectiveProfilesPathLabel =>
        string.IsNullOrWhiteSpace(ProfilesPath)
            ? "DayZ default profile folder"
            : ProfilesPath.Trim();

    public async Task LoadAsync()
    {
        ErrorMessage = "";
        // Raised before the first assignment so the property hooks skip the dirty flag; the
        // finally block lowers it even when the store throws.
        _loadingSettings = true;
        try
        {
            var settings = await _store.LoadAsync();
            PlayerName = settings.PlayerName;
            ProfilesPath = settings.ProfilesPath;
            SkipIntro = settings.SkipIntro;
            NoSplash = settings.NoSplash;
            NoPause = settings.NoPause;
            Windowed = settings.Windowed;
            DoLogs = settings.DoLogs;
            DiscordPresenceEnabled = settings.DiscordPresenceEnabled;
            RefreshLaunchPreview();
            // Clears dirty state left by edits made before a reload; the hooks above never set it
            // while loading.
            HasUnsavedChanges = false;
            StatusMessage = "";
        }
        catch (Exception ex)
        {
            // Properties assigned before the exception keep their new values, so the form can end
            // up partly loaded.
            ErrorMessage = ex.Message;
        }
        finally
        {
            _loadingSettings = false;
        }
    }

    partial void OnPlayerNameChanged(string value) => MarkChanged(true);

    partial void OnProfilesPathChanged(string value)
    {
        OnPropertyChanged(nameof(EffectiveProfilesPathLabel));
        MarkChanged(true);
    }

    partial void OnSkipIntroChanged(bool value)
    {
        OnPropertyChanged(nameof(FastStartup));
        MarkChanged(true);
    }

    partial void OnNoSplashChanged(bool value)
    {
        OnPropertyChanged(nameof(FastStartup));
        MarkChanged(true);
    }

    partial void OnNoPauseChanged(bool value) => MarkChanged(true);

    partial void OnWindowedChanged(bool value) => MarkChanged(true);

    partial void OnDoLogsChanged(bool value) => MarkChanged(true);

    /// <summary>
    /// Discord presence does not appear on the command line, so it marks the form dirty without
    /// rebuilding the preview.
    /// </summary>
    partial void OnDiscordPresenceEnabledChanged(bool value) => MarkChanged(false);

    private void MarkChanged(bool refreshPreview = false)
    {
        // The preview refresh comes before the loading check, so it also runs during bulk
        // assignments.
        if (refreshPreview) RefreshLaunchPreview();
        if (_loadingSettings) return;
        HasUnsavedChanges = true;
        StatusMessage = "";
    }

    private void RefreshLaunchPreview()
    {
        // Builds a display string only. Example under the IsDayZ profile: PlayerName " Night Owl
        // ", empty ProfilesPath, SkipIntro and NoSplash on gives the executable, -exe with the
        // game binary, then "-name=Night_Owl -skipIntro -noSplash".
        var parts = new List<string> { ProductProfile.IsArma3 ? Arma3InstallDetector.LauncherExecutable : DayZInstallDetector.BattlEyeExecutable };
        if (ProductProfile.IsArma3) { parts.Add("-noLauncher"); parts.Add("-useBE"); }
        else { parts.Add("-exe"); parts.Add("DayZ_x64.exe"); }
        if (ProductProfile.IsDayZ)
        {
            if (!string.IsNullOrWhiteSpace(PlayerName)) parts.Add($"-name={PreviewToken(PlayerName)}");
            // Only the presence of a profiles path is shown; the path itself is replaced by an
            // ellipsis.
            if (!string.IsNullOrWhiteSpace(ProfilesPath)) parts.Add("-profiles=…");
        }
        if (SkipIntro) parts.Add("-skipIntro");
        if (NoSplash) parts.Add("-noSplash");
        if (NoPause) parts.Add("-noPause");
        if (Windowed) parts.Add("-window");
        // -doLogs appears only under the IsDayZ profile, even if DoLogs is true under IsArma3.
        if (ProductProfile.IsDayZ && DoLogs) parts.Add("-doLogs");
        LaunchPreview = string.Join(' ', parts);
    }

    /// <summary>
    /// Applies fixed demo values under the loading flag so nothing counts as unsaved, and sets a
    /// ready status without touching the store.
    /// </summary>
    internal void SetShowcase()
    {
        _loadingSettings = true;
        try
        {
            PlayerName = ProductProfile.IsDayZ ? "Survivor" : "";
            ProfilesPath = "";
            SkipIntro = true;
            NoSplash = true;
            NoPause = true;
            Windowed = false;
            DoLogs = false;
            DiscordPresenceEnabled = false;
            RefreshLaunchPreview();
            HasUnsavedChanges = false;
            StatusMessage = "Settings are ready";
            ErrorMessage = "";
        }
        finally { _loadingSettings = false; }
    }

    /// <summary>
    /// Trims, drops control characters, double and single quotes and semicolons, then turns spaces
    /// into underscores; for example ` "A b;c" ` becomes `A_bc`.
    /// </summary>
    private static string PreviewToken(string value) =>
        new string(value.Trim().Where(c => !char.IsControl(c) && c is not ('"' or '\'' or ';')).ToArray()).Replace(' ', '_');

    private static string DefaultProfilesPath
    {
        get
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // If the documents folder cannot be resolved, a relative fallback path is returned
            // instead.
            return string.IsNullOrWhiteSpace(documents)
                ? @"Documents\DayZ"
                : Path.Combine(documents, "DayZ");
        }
    }

    /// <summary>
    /// Read once when the type initialises and shared by every instance; IsDayZ, IsArma3 and the
    /// preview all depend on it.
    /// </summary>
    private static readonly LauncherProductProfile ProductProfile = LauncherProductProfile.Current;

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessage = "";
        try
        {
            // Strings are trimmed only in the saved copy; the bound properties keep what the user
            // typed. Borderless, ForceWorkshopDownloads and ForceRealLaunch are always written as
            // fixed values.
            var settings = new LauncherSettings
            {
                PlayerName = PlayerName.Trim(),
                ProfilesPath = ProfilesPath.Trim(),
                SkipIntro = SkipIntro,
                NoSplash = NoSplash,
                NoPause = NoPause,
                Windowed = Windowed,
                Borderless = false,
                DoLogs = DoLogs,
                DiscordPresenceEnabled = DiscordPresenceEnabled,
                ForceWorkshopDownloads = true,
                ForceRealLaunch = true
            };
            await _store.SaveAsync(settings);
            RefreshLaunchPreview();
            HasUnsavedChanges = false;
            // Under the IsDayZ profile, an empty name still saves, but the status warns about it.
            StatusMessage = IsDayZ && string.IsNullOrWhiteSpace(settings.PlayerName)
                ? "Saved — set a player name before joining DayZ"
                : "Settings saved";
        }
        catch (Exception ex)
        {
            // HasUnsavedChanges is left as it was, so a failed save keeps the form dirty.
            ErrorMessage = ex.Message;
            StatusMessage = "";
        }
    }

    [RelayCommand]
    private void Reload() => _ = LoadAsync();

    [RelayCommand]
    private void UseDefaultProfilesPath()
    {
        // Outside the IsDayZ profile the command does nothing.
        if (IsDayZ)
            ProfilesPath = DefaultProfilesPath;
    }

    [RelayCommand]
    private void ClearProfilesPath() => ProfilesPath = "";

    [RelayCommand]
    private void ResetLaunchOptions()
    {
        // Sets both SkipIntro and NoSplash through the FastStartup setter; each change marks the
        // form dirty.
        FastStartup = true;
        NoPause = false;
        Windowed = false;
        DoLogs = false;
    }

    [RelayCommand]
    private void OpenPrivacyPolicy()
    {
        // A failure to open the page becomes ErrorMessage; the two link commands below follow the
        // same pattern.
        try
        {
            LauncherCommunityLinks.OpenUrl("https://valrora.example/privacy");
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Privacy Policy could not be opened: {ex.Message}";
        }
    }

    [RelayCommand]
    private void OpenDiscordCommunity()
    {
        try
        {
            LauncherCommunityLinks.OpenUrl("https://discord.gg/INVITE_CODE");
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Discord could not be opened: {ex.Message}";
        }
    }

    [RelayCommand]
    private void OpenHelpWebsite()
    {
        try
        {
            LauncherCommunityLinks.OpenUrl("https://valrora.example/help");
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Help page could not be opened: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ExportDiagnosticsAsync()
    {
        ErrorMessage = "";
        StatusMessage = "Creating diagnostic bundle…";
        try
        {
            string[] installCandidates;
            // Under IsArma3, the detector yields at most one path; otherwise candidate directories
            // are kept only if they contain the BattlEye executable.
            if (ProductProfile.IsArma3)
            {
                var install = await new Arma3InstallDetector().DetectAsync();
                installCandidates = install is null ? [] : [install.InstallPath];
            }
            else
            {
                installCandidates = DayZPaths.CandidateInstallDirectories()
                    .Where(path => File.Exists(Path.Combine(path, DayZInstallDetector.BattlEyeExecutable)))
                    .ToArray();
            }

            var output = await _diagnostics.CreateAsync(
                version: LauncherVersion.Current,
                apiBase: LauncherApiDefaults.ProductionBaseUrl,
                gameInstallCandidates: installCandidates);
            StatusMessage = $"Diagnostics saved to {output}";
            // The file is selected in Explorer only on Windows; elsewhere the status message
            // carries the path. If Explorer fails to start, the catch replaces that status with an
            // error even though the bundle was written.
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{output}\"",
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Diagnostics could not be created: {ex.Message}";
            StatusMessage = "";
        }
    }
}
