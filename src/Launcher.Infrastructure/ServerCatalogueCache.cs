/*
 * Persists the server catalogue as one packed binary file and imports older cache formats into it.
 * One base path yields three paths: a binary .dzc file, a gzip JSON .json.gz file and a plain
 * .json file. Saving always writes the binary form through a .tmp file that is then moved over the
 * target, and afterwards removes the JSON forms. Loading tries the binary file first, then the
 * compressed JSON, the plain JSON and finally the legacy locations. Anything imported from a JSON
 * or legacy source is rewritten as binary, and a failed rewrite still returns the loaded data.
 */
using System.IO.Compression;
using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

public sealed class ServerCatalogueCache
{
    internal const byte FormatVersion = 1;
    /// <summary>
    /// These four bytes followed by FormatVersion form the 5-byte header that
    /// OpenCataloguePayloadAsync treats as a gzip payload.
    /// </summary>
    internal static ReadOnlySpan<byte> Magic => "DZCC"u8;

    private readonly string _binaryPath;
    private readonly string _compressedPath;
    private readonly string _uncompressedPath;
    private readonly string[] _legacyCachePaths;

    /// <summary>
    /// Only the default location also searches legacy paths; an explicit cachePath gets an empty
    /// legacy list.
    /// </summary>
    public ServerCatalogueCache(string? cachePath = null)
        : this(cachePath, cachePath is null ? DefaultLegacyCachePaths() : Array.Empty<string>())
    {
    }

    internal ServerCatalogueCache(string? cachePath, IEnumerable<string> legacyCachePaths)
    {
        // The default base ends in .json, which ResolveCachePaths strips before adding the three
        // extensions.
        var cacheBasePath = cachePath ?? Path.Combine(LauncherProductProfile.ResolveDataDirectory(), "servers-cache.json");
        var paths = ResolveCachePaths(cacheBasePath);
        _binaryPath = paths.Binary;
        _compressedPath = paths.CompressedJson;
        _uncompressedPath = paths.UncompressedJson;
        // Blank entries are dropped, and duplicates are removed ignoring case.
        _legacyCachePaths = legacyCachePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The cache directory is created once here, so the File.Create call in SaveAsync can rely
        // on it existing.
        Directory.CreateDirectory(Path.GetDirectoryName(_binaryPath)!);
    }

    public string CachePath => _binaryPath;
    public string UncompressedCachePath => _uncompressedPath;
    public string CompressedCachePath => _compressedPath;

    public async Task SaveAsync(IReadOnlyList<ServerSummary> servers, CancellationToken ct = default)
    {
        var catalogue = new CompactServerCatalogue(servers.Count);
        foreach (var server in servers)
        {
            catalogue.AddOrUpdate(server);
        }

        await SaveAsync(catalogue, ct);
    }

    public async Task SaveAsync(CompactServerCatalogue catalogue, CancellationToken ct = default)
    {
        // Writing to a .tmp file first means a failed write never touches the existing binary
        // cache.
        var tmp = _binaryPath + ".tmp";

        await using (var file = File.Create(tmp))
        {
            catalogue.WritePacked(file, DateTimeOffset.UtcNow);
            await file.FlushAsync(ct);
        }

        // The JSON forms are deleted only after the binary file has been committed; if the move
        // throws, they stay on disk.
        CommitCacheFile(tmp, _binaryPath);
        TryDelete(_compressedPath);
        TryDelete(_uncompressedPath);
        TryDelete(_compressedPath + ".tmp");
        TryDelete(_uncompressedPath + ".tmp");
    }

    public async Task<CatalogueCacheSnapshot> LoadAsync(CancellationToken ct = default)
    {
        var compact = await LoadCompactAsync(ct);

        return new CatalogueCacheSnapshot(compact.Catalogue.ToList(), compact.SavedAt);
    }

    public async Task<CompactCatalogueCacheSnapshot> LoadCompactAsync(CancellationToken ct = default)
    {
        // An interrupted earlier save can leave .tmp files behind, so they are removed before any
        // read.
        CleanupLocalTemps();

        if (File.Exists(_binaryPath))
        {
            // When a binary cache exists, any JSON files are leftovers from before migration and
            // are dropped.
            TryDelete(_compressedPath);
            TryDelete(_uncompressedPath);

            return await LoadBinaryAsync(_binaryPath, ct);
        }

        CompactCatalogueCacheSnapshot imported;
        if (File.Exists(_compressedPath))
        {
            imported = await LoadFromFileAsync(_compressedPath, ct);
            // A successful migration writes the binary file and deletes both JSON files, so the
            // next load takes the binary branch.
            await TryMigrateAsync(imported.Catalogue, ct);
            return imported;
        }

        if (File.Exists(_uncompressedPath))
        {
            imported = await LoadFromFileAsync(_uncompressedPath, ct);
            await TryMigrateAsync(imported.Catalogue, ct);
            return imported;
        }

        // Only the first legacy path that exists is imported here, and deleted once it is rewritten
        // as binary; any others stay until CleanupLeftoverFiles runs with a binary cache present.
        foreach (var legacy in UniqueLegacyPaths())
        {
            if (!File.Exists(legacy))
            {
                continue;
            }

            // Legacy .dzc files are read as packed binary; all others go through header detection,
            // so both gzip and plain JSON are accepted.
            imported = legacy.EndsWith(".dzc", StringComparison.OrdinalIgnoreCase)
                ? await LoadBinaryAsync(legacy, ct)
                : await LoadFromFileAsync(legacy, ct);
            if (await TryMigrateAsync(imported.Catalogue, ct))
            {
                TryDelete(legacy);
                TryDelete(legacy + ".tmp");
            }
            return imported;
        }

        // When no cache exists anywhere, the shared Empty snapshot is returned with a null
        // SavedAt.
        return CompactCatalogueCacheSnapshot.Empty;
    }

    public void CleanupLeftoverFiles()
    {
        CleanupLocalTemps();

        // Without a binary cache, the JSON and legacy files may hold the only data, so nothing
        // beyond temp files is deleted.
        if (!File.Exists(_binaryPath))
        {
            return;
        }

        TryDelete(_compressedPath);
        TryDelete(_uncompressedPath);

        foreach (var legacy in UniqueLegacyPaths())
        {
            TryDelete(legacy);
            TryDelete(legacy + ".tmp");
        }
    }

    private static Task<CompactCatalogueCacheSnapshot> LoadBinaryAsync(string path, CancellationToken ct)
    {
        // Reading is synchronous, so the token is checked only once, before the file is opened.
        ct.ThrowIfCancellationRequested();
        using var file = File.OpenRead(path);
        var (catalogue, savedAtUtc) = CompactServerCatalogue.ReadPacked(file);
        catalogue.TrimExcess();
        return Task.FromResult(new CompactCatalogueCacheSnapshot(catalogue, savedAtUtc));
    }

    private static async Task<CompactCatalogueCacheSnapshot> LoadFromFileAsync(string path, CancellationToken ct)
    {
        await using var file = File.OpenRead(path);
        var (payload, compressed) = await OpenCataloguePayloadAsync(file, ct);

        await using (payload)
        {
            // file.Length is the size on disk, so a compressed file is scaled up inside
            // EstimateServerCount.
            var estimatedCapacity = EstimateServerCount(file.Length, compressed);
            var document = await CatalogueJsonStreamReader.ReadAsync(payload, estimatedCapacity, null, ct);
            // A JSON file that has no server array is rejected as invalid rather than loaded as an
            // empty catalogue.
            if (!document.FoundCatalogueArray)
            {
                throw new JsonException("Catalogue cache did not contain a server array.");
            }

            return new CompactCatalogueCacheSnapshot(document.Catalogue, document.SavedAt);
        }
    }

    internal static async Task<(Stream Payload, bool Compressed)> OpenCataloguePayloadAsync(
        FileStream file,
        CancellationToken ct)
    {
        var header = new byte[5];
        var read = await file.ReadAsync(header.AsMemory(0, header.Length), ct);
        // A file that starts with Magic and the current FormatVersion holds gzip data after those
        // 5 header bytes, and decompression continues from there.
        if (read >= 5 && header.AsSpan(0, 4).SequenceEqual(Magic) && header[4] == FormatVersion)
        {
            // leaveOpen keeps the FileStream usable, because LoadFromFileAsync disposes it
            // separately.
            return (new GZipStream(file, CompressionMode.Decompress, leaveOpen: true), true);
        }

        // Any other file is read again from the start: the two bytes 0x1F 0x8B are the standard
        // gzip signature, and anything else is treated as plain JSON.
        file.Position = 0;
        if (read >= 2 && header[0] == 0x1F && header[1] == 0x8B)
        {
            return (new GZipStream(file, CompressionMode.Decompress, leaveOpen: true), true);
        }

        return (file, false);
    }

    internal static void CommitCacheFile(string tmpPath, string destinationPath)
    {
        File.Move(tmpPath, destinationPath, overwrite: true);
    }

    internal static (string Binary, string CompressedJson, string UncompressedJson) ResolveCachePaths(string path)
    {
        // A known extension is stripped ignoring case, with .json.gz tested before .gz and .json
        // so the double extension goes as a whole. For example, "servers-cache.json.gz" gives
        // servers-cache.dzc, servers-cache.json.gz and servers-cache.json. An unknown extension is
        // kept, and the suffixes are appended after it.
        var basePath = path;

        if (basePath.EndsWith(".json.gz", StringComparison.OrdinalIgnoreCase))
        {
            basePath = basePath[..^8];
        }
        else if (basePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
        {
            basePath = basePath[..^3];
        }
        else if (basePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            basePath = basePath[..^5];
        }
        else if (basePath.EndsWith(".dzc", StringComparison.OrdinalIgnoreCase))
        {
            basePath = basePath[..^4];
        }

        return (basePath + ".dzc", basePath + ".json.gz", basePath + ".json");
    }

    private async Task<bool> TryMigrateAsync(CompactServerCatalogue catalogue, CancellationToken ct)
    {
        // Every exception is swallowed, including cancellation, so LoadCompactAsync still returns
        // the imported snapshot; the result tells whether the binary cache was written.
        try
        {
            await SaveAsync(catalogue, ct);
            return true;
        }
        catch
        {
            // A loaded snapshot is still usable if binary migration fails.
            return false;
        }
    }

    private void CleanupLocalTemps()
    {
        TryDelete(_binaryPath + ".tmp");
        TryDelete(_compressedPath + ".tmp");
        TryDelete(_uncompressedPath + ".tmp");
    }

    private IEnumerable<string> UniqueLegacyPaths()
    {
        foreach (var path in _legacyCachePaths)
        {
            // A legacy path that resolves to one of the current cache paths (full path, ignoring
            // case) is skipped, so the live cache is never imported or deleted as legacy.
            if (!PathsEqual(path, _binaryPath)
                && !PathsEqual(path, _compressedPath)
                && !PathsEqual(path, _uncompressedPath))
            {
                yield return path;
            }
        }
    }

    internal static string[] DefaultLegacyCachePaths()
    {
        var legacy = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DayZPlatform",
            "servers-cache.json");
        var paths = ResolveCachePaths(legacy);

        return [paths.Binary, paths.CompressedJson, paths.UncompressedJson];
    }

    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }

    private static int EstimateServerCount(long fileLength, bool compressed)
    {
        // For example, a 3,000,000-byte gzip file gives 18,000,000 / 300 = 60,000 servers. The
        // 1,000,000 cap keeps the checked cast to int from overflowing.
        var inflatedEstimate = compressed ? fileLength * 6 : fileLength;
        return checked((int)Math.Min(1_000_000, Math.Max(0, inflatedEstimate / 300)));
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cache file cleanup is best-effort.
        }
    }
}
