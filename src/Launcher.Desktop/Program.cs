/*
 * Reads the requested game from the command-line arguments and, when it is supported, stores it in
 * an environment variable and selects it in the product profile for combined runtimes. It then
 * removes the game argument and hands the rest to the Avalonia desktop lifetime.
 */
using Avalonia;
using Avalonia.Logging;
using Launcher.Core;
using Launcher.Infrastructure;

namespace Launcher.Desktop;

internal sealed class Program
{
    private const string LauncherGameArgumentPrefix = "--launcher-game=";

    [STAThread]
    public static void Main(string[] args)
    {
        var requestedGame = CombinedLauncherRouter.ResolveRequestedGame(args);
        if (CombinedLauncherRouter.IsSupportedGame(requestedGame))
        {
            Environment.SetEnvironmentVariable("TALDANO_LAUNCHER_DEBUG_GAME", requestedGame);
        }

        if (LauncherProductProfile.IsCombinedRuntime && CombinedLauncherRouter.IsSupportedGame(requestedGame))
        {
            LauncherProductProfile.SelectRuntimeGame(requestedGame);
        }

        // Arguments starting with the game prefix are dropped before App and Avalonia see them.
        // The match ignores case, so "--LAUNCHER-GAME=x" is removed as well.
        App.StartupArguments = args
            .Where(arg => !arg.StartsWith(LauncherGameArgumentPrefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        App.RequestedGame = requestedGame;

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(App.StartupArguments);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace(LogEventLevel.Warning);
}
