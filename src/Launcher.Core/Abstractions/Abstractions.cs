using Launcher.Core.Models;

namespace Launcher.Core.Abstractions;

public interface IDiagnosticLogger
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}

/// <summary>
/// Starts a launch plan, or only logs it when a real launch is not allowed.
/// </summary>
public interface IProcessLauncher
{
    Task<ProcessLaunchSession?> LaunchAsync(
        StructuredLaunchConfiguration configuration,
        bool allowRealLaunch,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Turns a verified manifest into the process plan of one game.
/// </summary>
public interface IGameLaunchAdapter
{
    string GameId { get; }
    StructuredLaunchConfiguration CreateLaunchConfiguration(LaunchManifest manifest);
}

/// <summary>
/// A detected local install: its folder, the executable to start and arguments that go first.
/// </summary>
public sealed record GameInstallation(
    string InstallPath,
    string ExecutablePath,
    IReadOnlyList<string> LaunchPrefixArguments)
{
    /// <summary>The first candidate folder that holds the executable, or null.</summary>
    public static Task<GameInstallation?> FindAsync(
        IEnumerable<string> candidateDirectories,
        string executable,
        IReadOnlyList<string> launchPrefixArguments,
        CancellationToken cancellationToken)
    {
        foreach (var directory in candidateDirectories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.Combine(directory, executable);
            if (File.Exists(path))
                return Task.FromResult<GameInstallation?>(new GameInstallation(directory, path, launchPrefixArguments));
        }
        return Task.FromResult<GameInstallation?>(null);
    }
}

public interface IGameInstallDetector
{
    string GameId { get; }
    Task<GameInstallation?> DetectAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Installed Workshop content of one game: listing, plans, preparation and cleanup.
/// </summary>
public interface IWorkshopContentService
{
    string GameId { get; }
    Task<IReadOnlyList<string>> GetInstalledWorkshopIdsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkshopInstalledMod>> GetInstalledModsAsync(
        IReadOnlyDictionary<string, string>? nameHints = null,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ModReference>> GetMissingModsAsync(IReadOnlyList<ModReference> required, CancellationToken cancellationToken = default);
    Task<WorkshopModPlan> BuildPlanAsync(IReadOnlyList<ModReference> required, CancellationToken cancellationToken = default);
    Task RequestSubscribeAsync(string workshopId, CancellationToken cancellationToken = default);
    IAsyncEnumerable<WorkshopDownloadProgress> EnsureModsAsync(
        IReadOnlyList<ModReference> required,
        CancellationToken cancellationToken = default);
    Task<WorkshopCleanupResult> UnsubscribeAsync(string workshopId, CancellationToken cancellationToken = default);
    Task<WorkshopCleanupResult> DeleteInstalledModAsync(string workshopId, bool confirmed, CancellationToken cancellationToken = default);
}

/// <summary>
/// Ok, or the reason a manifest failed; "Manifest expired" is the advisory reason.
/// </summary>
public sealed record ManifestVerificationResult(bool Ok, string? Reason)
{
    public static ManifestVerificationResult Success { get; } = new(true, null);
    public static ManifestVerificationResult Fail(string reason) => new(false, reason);
}

public interface IManifestVerifier
{
    ManifestVerificationResult Verify(LaunchManifest manifest);
}

/// <summary>
/// The outcome of a release check; LatestVersion is null when no release was found.
/// </summary>
public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    string? CurrentVersion,
    string? LatestVersion,
    string? DownloadUrl,
    string? Sha256,
    string? Notes);
