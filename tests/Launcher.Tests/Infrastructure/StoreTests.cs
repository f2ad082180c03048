/*
 * Saves and reads back each file store under the data directory, which resolves inside the test
 * home, and checks their rules: damaged files load as empty or defaults, duplicates collapse, the
 * recent list is capped, and snapshots move to new keys. It also checks that ServerCatalogueCache
 * round-trips servers and imports older gzip or plain JSON caches, including one from the older
 * launcher's folder, into its binary cache file.
 */
using System.IO.Compression;
using System.Text;
using Launcher.Core.Models;
using Launcher.Infrastructure;
using Launcher.Tests.Core;
using Launcher.Tests.Support;

namespace Launcher.Tests.Infrastructure;

/// <summary>
/// Not in the platform collection because no API call is made.
/// </summary>
public sealed class StoreTests : IDisposable
{
    private readonly TestHome _home = new();

    public void Dispose() => _home.Dispose();

    private string DataFile(string name) => LauncherProductProfile.ResolveDataFile(name);

    [Fact]
    public async Task StoresSaveAndReadBack()
    {
        Assert.StartsWith(_home.Root, LauncherProductProfile.ResolveDataDirectory());
        var settings = new LauncherSettingsStore();
        await settings.SaveAsync(new LauncherSettings { PlayerName = "Survivor", Borderless = true, NoPause = true });
        var loaded = new LauncherSettingsStore().Current;
        // The expected tuple lists NoPause before Borderless, matching the order of the loaded
        // fields.
        Assert.Equal(("Survivor", true, false), (loaded.PlayerName, loaded.NoPause, loaded.Borderless));
        // A damaged settings file loads as defaults, with an empty player name, instead of
        // throwing.
        File.WriteAllText(DataFile("settings.json"), "{ damaged");
        Assert.Equal("", (await settings.LoadAsync()).PlayerName);

        var favorites = new FavoritesStore();
        // "a" is saved twice but stored once; order is not kept, hence Order().
        await favorites.SaveAsync(["a", "b", "a"]);
        Assert.Equal(["a", "b"], (await favorites.LoadAsync()).Order());

        var recent = new RecentServersStore();
        // Adds go to the front with a cap of 20, so after s0..s21 the list is s21..s2; re-adding
        // s5 moves it to the front, and s1 and s0 are gone.
        for (var i = 0; i < 22; i++)
            await recent.AddAsync("s" + i);
        await recent.AddAsync("s5");
        var recentIds = await recent.LoadAsync();
        Assert.Equal(20, recentIds.Count);
        Assert.Equal(["s5", "s21", "s20"], recentIds.Take(3));
        Assert.DoesNotContain("s1", recentIds);

        var visits = new ServerVisitSnapshotStore();
        await visits.RecordAsync(new ServerVisitSnapshot("steam:1.2.3.4:27016", "Old", "Map", 60, ["1"], DateTimeOffset.UtcNow));
        // Migrating moves the snapshot to the new key and leaves nothing under the old one.
        await visits.MigrateAsync("steam:1.2.3.4:27016", "canonical");
        Assert.Null(await visits.GetAsync("steam:1.2.3.4:27016"));
        Assert.Equal(["1"], (await visits.GetAsync("canonical"))!.WorkshopModIds);
        File.WriteAllText(DataFile("server-visits.json"), "[{");
        Assert.Empty(await visits.LoadAsync());

        var usage = new WorkshopUsageStore();
        await usage.RecordUseAsync([new ModReference("steam_workshop", "11", "CF", true, 1, [])], "Server A");
        // One row per workshop id, with the latest server name: "11" moves from Server A to Server
        // B.
        await usage.RecordUseAsync([new ModReference("steam_workshop", "11", "CF", true, 1, []), new ModReference("steam_workshop", "12", "DI", true, 2, [])], "Server B");
        Assert.Equal([("11", "Server B"), ("12", "Server B")], (await usage.LoadAsync()).Select(r => (r.WorkshopId, r.ServerName)).Order());
        File.WriteAllText(DataFile("workshop-usage.json"), "not json");
        Assert.Empty(await usage.LoadAsync());
    }

    [Fact]
    public async Task CatalogueCacheImportsEveryFormatAsBinary()
    {
        var servers = new[]
        {
            CompactServerCatalogueTests.Server("a", "Alpha"),
            CompactServerCatalogueTests.Server("b", "Bravo", host: "dns.example"),
        };
        var cachePath = Path.Combine(_home.Root, "cache", "servers-cache.json");
        var cache = new ServerCatalogueCache(cachePath);
        await cache.SaveAsync(servers);
        Assert.Equal(servers, (await cache.LoadAsync()).Servers);
        // A missing cache file loads as an empty list instead of throwing.
        Assert.Empty((await new ServerCatalogueCache(Path.Combine(_home.Root, "none", "x.json")).LoadAsync()).Servers);

        const string json = """{"savedAt":"2026-05-01T00:00:00Z","items":[{"id":"a","name":"Alpha","region":"EU","map":"M"}]}""";
        void WriteGzip(string path)
        {
            using var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest);
            gzip.Write(Encoding.UTF8.GetBytes(json));
        }

        // Each pass deletes the binary cache and writes one older format; loading imports it,
        // writes the binary cache and deletes the old file.
        foreach (var write in new Action[]
                 {
                     () => WriteGzip(cache.CompressedCachePath),
                     () => File.WriteAllText(cache.UncompressedCachePath, json),
                 })
        {
            File.Delete(cache.CachePath);
            write();
            var snapshot = await cache.LoadCompactAsync();
            Assert.Equal((1, DateTimeOffset.Parse("2026-05-01T00:00:00Z")), (snapshot.Catalogue.Count, snapshot.SavedAt!.Value));
            Assert.True(File.Exists(cache.CachePath));
            Assert.False(File.Exists(cache.CompressedCachePath) || File.Exists(cache.UncompressedCachePath));
        }

        // The default cache also imports the older launcher's cache from its own folder.
        var legacy = Path.Combine(_home.Root, ".local", "share", "DayZPlatform", "servers-cache.json.gz");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        WriteGzip(legacy);
        var fromLegacy = new ServerCatalogueCache();
        Assert.Equal("Alpha", (await fromLegacy.LoadCompactAsync()).Catalogue.Get("a")!.Name);
        Assert.True(File.Exists(fromLegacy.CachePath));
        Assert.False(File.Exists(legacy));
    }
}
