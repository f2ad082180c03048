/*
 * Drives the settings view model against LauncherSettingsStore in a TestHome. It covers the
 * default launch preview, editing and saving, resetting and reloading, opening the external links
 * and exporting diagnostics.
 */
using Launcher.Desktop.ViewModels;
using Launcher.Infrastructure;
using Launcher.Tests.Support;

namespace Launcher.Tests.Desktop;

public sealed class SettingsTests
{
    [Fact]
    public Task EditSaveReloadAndLinks() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        var store = new LauncherSettingsStore();
        // Loading is deferred and then awaited, so the defaults are in place before the first
        // preview check.
        var settings = new SettingsViewModel(store, load: false);
        await settings.LoadAsync();
        Assert.Equal("DayZ_BE.exe -exe DayZ_x64.exe -skipIntro -noSplash", settings.LaunchPreview);

        settings.PlayerName = "Night Owl";
        settings.UseDefaultProfilesPathCommand.Execute(null);
        settings.Windowed = true;
        settings.FastStartup = false;
        Assert.True(settings.HasUnsavedChanges);
        // The space in the name becomes an underscore, and the profiles path shows as "…". With
        // FastStartup off, -skipIntro and -noSplash are gone.
        Assert.Equal("DayZ_BE.exe -exe DayZ_x64.exe -name=Night_Owl -profiles=… -window", settings.LaunchPreview);
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Settings saved", false), (settings.StatusMessage, settings.HasUnsavedChanges));
        // A new store instance reads the saved file, which shows the save reached storage.
        Assert.Equal("Night Owl", new LauncherSettingsStore().Current.PlayerName);
        Assert.EndsWith("DayZ", store.Current.ProfilesPath);

        settings.PlayerName = "Changed";
        // Reset changes only the launch options in memory. Reload then brings back every saved
        // value, including Windowed.
        settings.ResetLaunchOptionsCommand.Execute(null);
        Assert.Equal((true, true, false), (settings.SkipIntro, settings.NoSplash, settings.Windowed));
        settings.ReloadCommand.Execute(null);
        await Ui.Until(() => settings.PlayerName == "Night Owl");
        Assert.True(settings.Windowed);

        settings.OpenPrivacyPolicyCommand.Execute(null);
        settings.OpenHelpWebsiteCommand.Execute(null);
        settings.OpenDiscordCommunityCommand.Execute(null);
        // Each opened link appends a line to xdg-open.log in the test home, so the test waits for
        // all three lines.
        var opened = Path.Combine(home.Root, "xdg-open.log");
        await Ui.Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 3);
        Assert.Contains("https://valrora.example/privacy", File.ReadAllLines(opened));

        await settings.ExportDiagnosticsCommand.ExecuteAsync(null);
        // The bundle path is the status text after the "Diagnostics saved to " prefix.
        var bundle = settings.StatusMessage["Diagnostics saved to ".Length..];
        Assert.True(File.Exists(bundle), settings.StatusMessage + settings.ErrorMessage);
    });
}
