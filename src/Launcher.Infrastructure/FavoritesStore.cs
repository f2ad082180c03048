/*
 * Keeps favourite server ids as a JSON string array file, read back as a set and written back
 * without duplicates.
 */
using System.Text.Json;

namespace Launcher.Infrastructure;

public sealed class FavoritesStore
{
    private readonly string _path;

    public FavoritesStore(string? path = null)
    {
        _path = path ?? LauncherProductProfile.ResolveDataFile("favorites.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public async Task<HashSet<string>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
        {
            // A missing file yields an empty set, and no file is created.
            return new HashSet<string>();
        }

        var json = await File.ReadAllTextAsync(_path, ct);
        // A file holding JSON null also yields an empty list. Duplicate ids in the file collapse
        // when the list is turned into a set.
        var ids = JsonSerializer.Deserialize(json, InfrastructureJsonContext.Default.ListString) ?? new List<string>();
        return ids.ToHashSet();
    }

    public async Task SaveAsync(IEnumerable<string> ids, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(ids.Distinct().ToList(), InfrastructureJsonContext.Default.ListString);
        // The whole file is overwritten directly, without a temp file.
        await File.WriteAllTextAsync(_path, json, ct);
    }
}
