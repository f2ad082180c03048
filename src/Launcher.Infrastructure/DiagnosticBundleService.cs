using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Launcher.Infrastructure;

/// <summary>
/// What a diagnostics bundle says about this launcher and machine.
/// </summary>
public sealed record DiagnosticDetails(
    string Version,
    string ApiBase,
    string OperatingSystem,
    string Runtime,
    IReadOnlyList<string> GameInstallCandidates,
    DateTimeOffset CreatedAt);

/// <summary>
/// Writes a zip for support: details.json and the launcher log (with its rolled-over part).
/// </summary>
public sealed class DiagnosticBundleService(string? dataDirectory = null)
{
    /// <summary>Creates the bundle under the data folder's diagnostics folder and returns its path.</summary>
    public async Task<string> CreateAsync(
        string version,
        string apiBase,
        IEnumerable<string> gameInstallCandidates,
        CancellationToken ct = default)
    {
        var root = dataDirectory ?? LauncherProductProfile.ResolveDataDirectory();
        var output = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "diagnostics")).FullName,
            $"diagnostics-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}.zip");
        var details = new DiagnosticDetails(
            version,
            apiBase,
            RuntimeInformation.OSDescription,
            RuntimeInformation.FrameworkDescription,
            gameInstallCandidates.ToList(),
            DateTimeOffset.UtcNow);

        await using (var file = File.Create(output))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            await using (var entry = zip.CreateEntry("details.json").Open())
                await JsonSerializer.SerializeAsync(entry, details, InfrastructureJsonContext.Default.DiagnosticDetails, ct);
            foreach (var log in new[] { "launcher.log", "launcher.log.1" }.Select(name => Path.Combine(root, name)).Where(File.Exists))
            {
                // The logger keeps appending, so the log is read with sharing instead of locked.
                await using var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                await using var entry = zip.CreateEntry(Path.GetFileName(log)).Open();
                await source.CopyToAsync(entry, ct);
            }
        }
        return output;
    }
}
