/*
 * Keeps Workshop mod usage in a JSON file in the launcher's data folder, or at a given path. Both
 * public methods hold a one-slot semaphore, so RecordUseAsync's read, merge and rewrite of the
 * file cannot interleave with another call on the same instance. LoadUnsafeAsync does the reading
 * and relies on its caller holding that gate.
 */
using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Remembers which Workshop mods a join used, on which server and when: one record per mod,
/// replaced on every use. A damaged file reads as empty.
/// </summary>
public sealed class WorkshopUsageStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkshopUsageStore(string? path = null)
    {
        _path = path ?? LauncherProductProfile.ResolveDataFile("workshop-usage.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<List<WorkshopUsageRecord>> LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return await LoadUnsafeAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RecordUseAsync(IEnumerable<ModReference> mods, string serverName, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Keys are compared ordinally, so ids that differ only in case stay separate records.
            var records = (await LoadUnsafeAsync(ct)).ToDictionary(record => record.WorkshopId, StringComparer.Ordinal);
            // Blank ids are skipped, and a mod listed twice keeps its last entry. Every record
            // written in one call gets the same time.
            foreach (var mod in mods.Where(mod => !string.IsNullOrWhiteSpace(mod.ExternalId)))
                records[mod.ExternalId] = new WorkshopUsageRecord(mod.ExternalId, mod.Name, serverName, now);
            var json = JsonSerializer.Serialize(records.Values.ToList(), InfrastructureJsonContext.Default.ListWorkshopUsageRecord);
            await File.WriteAllTextAsync(_path, json, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<WorkshopUsageRecord>> LoadUnsafeAsync(CancellationToken ct)
    {
        if (!File.Exists(_path))
            return [];
        try
        {
            // A file holding JSON null also yields an empty list.
            return JsonSerializer.Deserialize(await File.ReadAllTextAsync(_path, ct), InfrastructureJsonContext.Default.ListWorkshopUsageRecord) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
