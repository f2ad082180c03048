using System.Diagnostics;

namespace Launcher.Infrastructure;

/// <summary>
/// Opens web links in the system's URL handler (xdg-open on Linux, open on macOS, the shell on
/// Windows).
/// </summary>
public static class LauncherCommunityLinks
{
    /// <exception cref="ArgumentException">The link is not an absolute http or https URL.</exception>
    public static void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException($"Not a web link: {url}", nameof(url));

        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { uri.AbsoluteUri }, UseShellExecute = false };
        using var process = Process.Start(start);
    }
}
