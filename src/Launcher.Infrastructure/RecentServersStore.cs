/*
 * Keeps up to 20 recently played server ids as a JSON string array file, newest first, read back
 * as a list that keeps that order.
 */
using System.Text.Json;

namespace Launcher.Infrastructure;

public sealed class RecentServersStore
{
    private readonly string _path;

    public RecentServersStore(string? path = null)
    {
        _path = path ?? LauncherProductProfile.ResolveDataFile("recent.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<List<string>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
        {
            return new List<string>();
        }

        var json = await File.ReadAllTextAsync(_path, ct);
        return JsonSerializer.Deserialize(json, InfrastructureJsonContext.Default.ListString) ?? new List<string>();
    }

    public async Task AddAsync(string serverId, CancellationToken ct = default)
    {
        // Every add reads the file and rewrites it in full, so calls that overlap can overwrite
        // each other's changes.
        var recent = await LoadAsync(ct);
        // Remove drops only the first match before the id is reinserted at the front. For example,
        // an id at index 5 moves to index 0. A full list of 20 plus a new id grows to 21, and the
        // oldest entry is then trimmed.
        recent.Remove(serverId);
        recent.Insert(0, serverId);

        if (recent.Count > 20)
        {
            recent = recent.Take(20).ToList();
        }

        var json = JsonSerializer.Serialize(recent, InfrastructureJsonContext.Default.ListString);
        await File.WriteAllTextAsync(_path, json, ct);
    }

    public async Task SaveAsync(IEnumerable<string> ids, CancellationToken ct = default)
    {
        // Distinct keeps the first occurrence of each id in input order, and then the list is cut
        // to 20 entries.
        var normalized = ids.Distinct().Take(20).ToList();
        var json = JsonSerializer.Serialize(normalized, InfrastructureJsonContext.Default.ListString);
        await File.WriteAllTextAsync(_path, json, ct);
    }
}
