/*
 * Keeps up to 200 visit snapshots in one JSON file, most recent first, matched by ordinal server
 * id. A single-slot semaphore serializes every public load, record and migrate in this instance,
 * so read-modify-write cycles do not interleave; the Unsafe helpers expect the caller to hold it.
 * A missing file or malformed JSON reads as an empty list.
 */
using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>Persists compact "your visit" details by canonical server id.</summary>
public sealed class ServerVisitSnapshotStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ServerVisitSnapshotStore(string? path = null)
    {
        _path = path ?? LauncherProductProfile.ResolveDataFile("server-visits.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<ServerVisitSnapshot?> GetAsync(string serverId, CancellationToken cancellationToken = default)
    {
        var snapshots = await LoadAsync(cancellationToken);
        // RecordAsync keeps one entry per id, so the first match is that entry.
        return snapshots.FirstOrDefault(snapshot => string.Equals(snapshot.ServerId, serverId, StringComparison.Ordinal));
    }

    public async Task RecordAsync(ServerVisitSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var snapshots = await LoadUnsafeAsync(cancellationToken);
            // Removing before inserting at the front moves a repeat visit to the top instead of
            // duplicating it.
            snapshots.RemoveAll(existing => string.Equals(existing.ServerId, snapshot.ServerId, StringComparison.Ordinal));
            snapshots.Insert(0, snapshot);
            // With 201 entries, the last (oldest) one is dropped.
            if (snapshots.Count > 200)
                snapshots.RemoveRange(200, snapshots.Count - 200);

            await SaveUnsafeAsync(snapshots, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Keeps "your visit" with a server after the protocol response proves that
    /// the preferred stable endpoint is the same authoritative server.
    /// </summary>
    public async Task MigrateAsync(string previousId, string canonicalId, CancellationToken cancellationToken = default)
    {
        if (string.Equals(previousId, canonicalId, StringComparison.Ordinal))
            return;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var snapshots = await LoadUnsafeAsync(cancellationToken);
            var previous = snapshots.FirstOrDefault(snapshot =>
                string.Equals(snapshot.ServerId, previousId, StringComparison.Ordinal));
            // With nothing stored under the old id, any canonical entry is left untouched.
            if (previous is null)
                return;

            // Both ids are removed, so the migrated snapshot replaces any entry already stored
            // under the canonical id.
            snapshots.RemoveAll(snapshot =>
                string.Equals(snapshot.ServerId, previousId, StringComparison.Ordinal)
                || string.Equals(snapshot.ServerId, canonicalId, StringComparison.Ordinal));
            // The record's with-expression gives a copy carrying the new id, placed first.
            snapshots.Insert(0, previous with { ServerId = canonicalId });
            await SaveUnsafeAsync(snapshots, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<List<ServerVisitSnapshot>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await LoadUnsafeAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<ServerVisitSnapshot>> LoadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
            return [];

        try
        {
            return JsonSerializer.Deserialize(
                       await File.ReadAllTextAsync(_path, cancellationToken),
                       InfrastructureJsonContext.Default.ListServerVisitSnapshot)
                   ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private async Task SaveUnsafeAsync(List<ServerVisitSnapshot> snapshots, CancellationToken cancellationToken)
    {
        var temp = _path + ".tmp";
        var json = JsonSerializer.Serialize(snapshots, InfrastructureJsonContext.Default.ListServerVisitSnapshot);
        // The target is overwritten only after the full text has been written to the temp file.
        await File.WriteAllTextAsync(temp, json, cancellationToken);
        File.Copy(temp, _path, overwrite: true);
        File.Delete(temp);
    }
}
