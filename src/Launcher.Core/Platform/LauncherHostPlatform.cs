using System.Runtime.Versioning;

namespace Launcher.Core.Platform;

/// <summary>
/// The operating system the launcher runs on.
/// </summary>
public sealed record LauncherHostPlatform(
    [property: SupportedOSPlatformGuard("windows")] bool IsWindows,
    bool IsLinux)
{
    public static LauncherHostPlatform Current { get; } = new(OperatingSystem.IsWindows(), OperatingSystem.IsLinux());
}
