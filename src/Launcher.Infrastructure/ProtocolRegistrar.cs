/*
 * Registers the launcher executable as the per-user handler for a custom URL scheme. On Windows it
 * writes the scheme's key under HKCU\Software\Classes with an open command that passes the URL as
 * %1. On Linux it writes a hidden .desktop file under ~/.local/share/applications and asks
 * xdg-mime to make it the default. Both public entry points check the executable first and return
 * false instead of throwing, and any other platform gets false.
 */
using System.Diagnostics;
using System.Text;
using Launcher.Core.Platform;
using Microsoft.Win32;

namespace Launcher.Infrastructure;

/// <summary>
/// Registers Windows URL protocol handlers under HKCU\Software\Classes (no admin needed).
/// </summary>
public static class ProtocolRegistrar
{
    public const string Scheme = "dayzplatform";

    public static string BuildOpenCommand(string exePath)
    {
        // Both the path and %1 are quoted so that spaces survive; Windows substitutes the clicked
        // URL for %1.
        return $"\"{exePath}\" \"%1\"";
    }

    public static string BuildDiscordOpenCommand(string exePath) => BuildOpenCommand(exePath);

    /// <summary>
    /// Ensures the per-user protocol registration points at the running launcher executable.
    /// Returns true when the required values were written or were already up to date.
    /// </summary>
    public static bool EnsureRegistered(
        string? exePath = null,
        string? scheme = null,
        string? description = null)
    {
        var host = LauncherHostPlatform.Current;
        exePath ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return false;

        // Custom schemes are trimmed and lower-cased so that registry keys and MIME types use one
        // form.
        scheme = string.IsNullOrWhiteSpace(scheme)
            ? Scheme
            : scheme.Trim().ToLowerInvariant();
        description = string.IsNullOrWhiteSpace(description)
            ? "TALDANO Launcher Protocol"
            : description.Trim();

        if (host.IsWindows)
        {
            if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return false;
            return WriteHkcu(exePath, scheme, description);
        }

        // Any platform other than Windows or Linux returns false.
        return host.IsLinux && WriteLinuxDesktopHandler(exePath, scheme, description);
    }

    public static bool EnsureDiscordApplicationRegistered(string applicationId, string? exePath = null)
    {
        // Discord application IDs are Snowflakes: 64-bit unsigned decimal values of up to 20 digits.
        if (applicationId.Length is < 17 or > 20 || !applicationId.All(char.IsAsciiDigit))
            return false;
        exePath ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return false;

        var scheme = $"discord-{applicationId}";
        var description = $"TALDANO Discord application {applicationId}";
        var host = LauncherHostPlatform.Current;
        if (host.IsWindows)
        {
            if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return false;
            // On Windows the key's default value uses a "URL:" label rather than the description
            // used for the Linux entry.
            return WriteProtocolHkcu(scheme, $"URL:Run Discord application {applicationId}", exePath, BuildDiscordOpenCommand(exePath));
        }

        return host.IsLinux && WriteLinuxDesktopHandler(exePath, scheme, description);
    }

    public static string BuildLinuxDesktopEntry(string exePath, string scheme, string description)
    {
        // Line breaks would end the Name entry early, so they become spaces.
        var name = description.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Backslashes are escaped first so that the backslashes added for quotes and backticks are
        // not doubled again.
        var exec = exePath
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("`", "\\`", StringComparison.Ordinal);
        // The trailing empty element makes the text end with a newline.
        return string.Join('\n',
            "[Desktop Entry]",
            "Type=Application",
            $"Name={name}",
            $"Exec=\"{exec}\" %u",
            "Terminal=false",
            "NoDisplay=true",
            $"MimeType=x-scheme-handler/{scheme};",
            string.Empty);
    }

    private static bool WriteLinuxDesktopHandler(string exePath, string scheme, string description)
    {
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home))
                return false;

            var applicationsDir = Path.Combine(home, ".local", "share", "applications");
            Directory.CreateDirectory(applicationsDir);
            // Only ASCII letters, digits, '-' and '_' are kept, so "discord-123" stays unchanged
            // and "a/b" becomes "ab".
            var desktopFileName = $"taldano-{SanitizeFileComponent(scheme)}.desktop";
            var desktopPath = Path.Combine(applicationsDir, desktopFileName);
            File.WriteAllText(
                desktopPath,
                BuildLinuxDesktopEntry(exePath, scheme, description),
                new UTF8Encoding(false));
            // The method returns true even when xdg-mime is missing or fails, because the desktop
            // file is already written.
            TryRunXdgMime(desktopFileName, scheme);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryRunXdgMime(string desktopFileName, string scheme)
    {
        try
        {
            var xdgMime = FindOnPath("xdg-mime");
            if (xdgMime is null)
                return;

            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = xdgMime,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "default", desktopFileName, $"x-scheme-handler/{scheme}" },
            });
            // Waits up to five seconds and then moves on without stopping the process.
            process?.WaitForExit(5000);
        }
        catch
        {
            // The desktop file is still usable; xdg-mime merely selects default application.
        }
    }

    private static string? FindOnPath(string executable)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // The first PATH directory holding the file wins; only existence is checked.
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory, executable);
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    private static string SanitizeFileComponent(string value) =>
        new(value.Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_').ToArray());

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool WriteHkcu(string exePath, string scheme, string description)
    {
        try
        {
            return WriteProtocolHkcu(scheme, description, exePath, BuildOpenCommand(exePath));
        }
        catch
        {
            return false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool WriteProtocolHkcu(string scheme, string description, string exePath, string command)
    {
        try
        {
            // CreateSubKey opens the key when it exists, so repeated calls update one
            // registration.
            using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}")
                             ?? throw new InvalidOperationException("Could not open HKCU Classes");
            root.SetValue(null, description);
            // The empty "URL Protocol" value is what marks the key as a URL scheme handler.
            root.SetValue("URL Protocol", string.Empty);
            using (var icon = root.CreateSubKey("DefaultIcon"))
                icon?.SetValue(null, $"{exePath},0");

            using var shell = root.CreateSubKey(@"shell\open\command");
            // The command is written only when it differs, ignoring case, from the stored one.
            if (!string.Equals(shell?.GetValue(null) as string, command, StringComparison.OrdinalIgnoreCase))
                shell?.SetValue(null, command);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
