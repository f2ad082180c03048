using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Launcher.Desktop.Services;
using Launcher.Desktop.ViewModels;
using Launcher.Desktop.Views;
using Launcher.Infrastructure;

namespace Launcher.Desktop;

/// <summary>
/// Starts the launcher: registers the dayzplatform:// handler, removes stale update folders,
/// runs the startup ownership gate and opens the main window over the shell, which is disposed
/// at exit. A dayzplatform://server/{id} argument opens that server and starts its join.
/// </summary>
public sealed partial class App : Application
{
    /// <summary>The command line without the routing argument, as Program sets it.</summary>
    public static string[] StartupArguments { get; set; } = [];

    /// <summary>The game asked for with --launcher-game=, if any.</summary>
    public static string? RequestedGame { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ProtocolRegistrar.EnsureRegistered();
            LauncherUpdateApplier.CleanupStaleUpdates(TimeSpan.FromHours(24));
            var (gate, policy) = StartupOwnershipGate.Run(LauncherProductProfile.Current);
            var shell = new ShellViewModel(policy);
            var window = new MainWindow { DataContext = shell };
            desktop.MainWindow = window;
            desktop.Exit += (_, _) => shell.Dispose();

            var deepLink = StartupArguments.FirstOrDefault(argument =>
                argument.StartsWith(ProtocolRegistrar.Scheme + "://", StringComparison.OrdinalIgnoreCase));
            window.Opened += async (_, _) =>
            {
                if (!gate.OwnershipVerified)
                    await StartupGateDialog.ShowAsync(window, gate);
                if (deepLink is not null)
                    await shell.OpenDeepLinkAsync(deepLink);
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
