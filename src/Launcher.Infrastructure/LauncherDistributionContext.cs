namespace Launcher.Infrastructure;

/// <summary>
/// How this copy was installed. A Microsoft Store copy runs from the WindowsApps folder and is
/// updated by the Store, not by the launcher.
/// </summary>
public static class LauncherDistributionContext
{
    public static bool IsMicrosoftStore =>
        OperatingSystem.IsWindows()
        && AppContext.BaseDirectory.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase);
}
