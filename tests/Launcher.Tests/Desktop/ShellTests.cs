using Launcher.Desktop.Services;
using Launcher.Desktop.ViewModels;
using Launcher.Infrastructure;
using Launcher.Tests.Support;

namespace Launcher.Tests.Desktop;

/// <summary>
/// Every test in this collection shares one PlatformStandIn, and xUnit does not run them in
/// parallel with each other, which matters because they set process-wide environment variables.
/// </summary>
[Collection(PlatformCollection.Name)]
public sealed class ShellTests(PlatformStandIn platform)
{
    [Fact]
    public Task StartNavigationTutorialAndUpdates() => Ui.Run(async () =>
    {
        // The fresh TestHome is why the shell below treats this as a first start and opens the
        // tutorial.
        using var home = new TestHome();
        Environment.SetEnvironmentVariable("TALDANO_API_BASE_URL", platform.BaseUrl);
        var shell = new ShellViewModel();
        try
        {
            Assert.Same(shell.Servers, shell.CurrentPage);
            Assert.True(shell.ServersSelected);
            Assert.Equal(("TALDANO DayZ Launcher", false), (shell.ProductName, shell.IsBrowseOnly));

            // First start shows the tutorial; its steps move between the pages.
            Assert.True(shell.IsTutorialOpen);
            Assert.Equal("1 / 6", shell.TutorialStepLabel);
            // Four Next steps from step 1 reach step 5, which shows the workshop page.
            for (var step = 0; step < 4; step++)
                await shell.NextTutorialCommand.ExecuteAsync(null);
            Assert.IsType<WorkshopViewModel>(shell.CurrentPage);
            // The fifth Next reaches the last step, where the button reads Finish and the settings
            // page is selected.
            await shell.NextTutorialCommand.ExecuteAsync(null);
            Assert.Equal(("6 / 6", "Finish", true), (shell.TutorialStepLabel, shell.TutorialNextButtonLabel, shell.SettingsSelected));
            shell.PreviousTutorialCommand.Execute(null);
            Assert.True(shell.WorkshopSelected);
            // Previous went back to step 5, so one Next returns to step 6 and the second one acts
            // as Finish, closing the tutorial; a new store instance then reads completion from
            // disk.
            await shell.NextTutorialCommand.ExecuteAsync(null);
            await shell.NextTutorialCommand.ExecuteAsync(null);
            Assert.False(shell.IsTutorialOpen);
            Assert.True(new LauncherTutorialStore().IsCompleted);
            // After completion the tutorial can be reopened by hand, and skipping closes it so the
            // navigation below is not driven by tutorial steps.
            shell.StartTutorialCommand.Execute(null);
            Assert.True(shell.IsTutorialOpen);
            await shell.SkipTutorialCommand.ExecuteAsync(null);

            shell.ShowWorkshopCommand.Execute(null);
            Assert.Same(shell.Workshop, shell.CurrentPage);
            shell.ShowSettingsCommand.Execute(null);
            Assert.Same(shell.Settings, shell.CurrentPage);
            shell.ShowServersCommand.Execute(null);
            // Selection flags are exclusive: only the current page's flag is true.
            Assert.Equal((true, false, false), (shell.ServersSelected, shell.WorkshopSelected, shell.SettingsSelected));

            // The stand-in's release is newer: the banner shows, and on Linux Apply opens the download.
            await Ui.Until(() => shell.UpdateAvailable);
            Assert.Equal($"Update 99.0.0 available (you have {LauncherVersion.Current}).", shell.UpdateBanner);
            await shell.ApplyUpdateCommand.ExecuteAsync(null);
            var opened = Path.Combine(home.Root, "xdg-open.log");
            // Waiting for the trailing newline keeps the test from reading the log before the
            // opened URL is fully written.
            await Ui.Until(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith('\n'));
            Assert.EndsWith("/downloads/launcher-99.0.0.zip", File.ReadAllText(opened).Trim());
            shell.DismissUpdateCommand.Execute(null);
            Assert.False(shell.UpdateAvailable);
        }
        finally
        {
            // Disposed in finally so the shell is released even when an assertion above fails.
            shell.Dispose();
        }

        // FreePort's listener is closed when it returns, so this address has nothing listening and
        // every API call fails.
        Environment.SetEnvironmentVariable("TALDANO_API_BASE_URL", $"http://127.0.0.1:{PlatformStandIn.FreePort()}");
        var offline = new ShellViewModel();
        // The same TestHome is still in scope and records the tutorial as completed, so this
        // second shell does not open it.
        Assert.False(offline.IsTutorialOpen);
        // Waiting for the startup check to end means the manual check below is the one whose
        // status is asserted.
        await Ui.Until(() => !offline.IsCheckingForUpdates);
        await offline.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("Could not check for updates.", offline.UpdateCheckStatus);
        offline.Dispose();
    });

    [Fact]
    public Task OwnershipGateMakesTheLauncherBrowseOnly() => Ui.Run(async () =>
    {
        using var home = new TestHome();
        Environment.SetEnvironmentVariable("TALDANO_API_BASE_URL", platform.BaseUrl);
        // With Steam not running, the gate cannot verify ownership at all and reports a
        // verification failure rather than "not owned".
        home.SteamRunning = false;
        var (failed, _) = StartupOwnershipGate.Run(LauncherProductProfile.Current);
        Assert.Equal("Steam verification failed", failed.DialogTitle);
        Assert.Contains("could not verify DayZ ownership", failed.DialogMessage);

        home.SteamRunning = true;
        // With Steam running but the game not owned, the returned policy still allows "arma3", so
        // the block applies to one game only.
        var (notOwned, policy) = StartupOwnershipGate.Run(LauncherProductProfile.Current);
        Assert.Equal((false, "DayZ ownership required"), (notOwned.OwnershipVerified, notOwned.DialogTitle));
        Assert.True(policy.CanAccessGame("arma3"));

        // A player name is saved first so a missing name is not what stops the join attempt below.
        await new LauncherSettingsStore().SaveAsync(new LauncherSettings { PlayerName = "Survivor" });
        var shell = new ShellViewModel(policy);
        try
        {
            Assert.True(shell.IsBrowseOnly);
            Assert.Equal(policy.GetAccessBlockReason("dayz"), shell.BrowseOnlyMessage);
            Assert.True(shell.Workshop.IsBrowseOnly);
            var servers = shell.Servers;
            // The server list loads asynchronously, so rows only appear after a wait.
            await Ui.Until(() => servers.Servers.Count > 0);
            servers.SelectedServer = servers.Servers.First(row => row.Name == "Chernarus Vanilla | EU #1");
            // The join is refused with the policy's own message as the error, and the status stays
            // "not ready to join".
            await servers.PrepareAndLaunchCommand.ExecuteAsync(null);
            Assert.Equal(shell.BrowseOnlyMessage, servers.Error);
            Assert.Equal("Server is not ready to join", servers.Status);
        }
        finally
        {
            shell.Dispose();
        }
    });
}
