/*
 * Tests the compact server catalogue. They add, update and remove rows and look rows up by id, by
 * position and by query endpoint. They also check the lists of distinct games, regions and maps,
 * filtering, sorting and the result window, the packed binary format (including older versions and
 * corrupt input), and writing a JSON row that reads back. Each catalogue comes from Build, which
 * adds rows in argument order, so row positions follow that order. Several tests call TrimExcess
 * first, so the later reads, adds and writes run against a trimmed catalogue.
 */
using System.Text;
using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Tests.Core;

public sealed class CompactServerCatalogueTests
{
    /// <summary>
    /// A GUID-shaped id, so tests can check that other spellings of the same GUID (upper case, no
    /// dashes, in braces) reach the same row.
    /// </summary>
    private const string GuidId = "6f9619ff-8b86-d011-b42d-00c04fc964ff";

    /// <summary>
    /// Builds a summary with fixed defaults: status "online", game port 2302, query port 27016, no
    /// tags and no queue. The helper is internal because the servers page tests reuse it to seed
    /// the catalogue cache.
    /// </summary>
    internal static ServerSummary Server(
        string id, string name, int players = 10, int max = 60, string region = "EU", string map = "Chernarus",
        string host = "10.0.0.1", bool verified = false, bool modded = false, int mods = 0, string game = "dayz",
        int? queryPort = 27016, int? queue = null) =>
        new(id, name, "online", region, map, players, max, new ServerEndpoint(host, 2302, queryPort),
            verified, modded, mods, game, DayZServerTags.None, queue);

    /// <summary>
    /// The capacity is the row count, and rows are added in argument order, so in the tests below
    /// GetAt(0) is the first server passed in.
    /// </summary>
    private static CompactServerCatalogue Build(params ServerSummary[] servers)
    {
        var catalogue = new CompactServerCatalogue(servers.Length);
        foreach (var server in servers)
            catalogue.AddOrUpdate(server);
        return catalogue;
    }

    [Fact]
    public void AddUpdateRemoveAndLookups()
    {
        var catalogue = Build(
            Server(GuidId, "Alpha", region: "EU", map: "Chernarus"),
            Server("text-id", "Bravo", region: "NA", map: "Livonia", game: "arma3", host: "play.example.net"),
            Server("Text-ID", "Charlie", region: "eu", map: "Sakhal"));

        // The same GUID in another spelling updates the row; text ids are case-sensitive.
        catalogue.AddOrUpdate(Server(GuidId.ToUpperInvariant().Replace("-", ""), "Alpha 2"));
        // Count stays at 3. The dashless upper-case GUID matched Alpha's row, while "text-id" and
        // "Text-ID" stay two separate rows.
        Assert.Equal(3, catalogue.Count);
        Assert.Equal("Alpha 2", catalogue.Get("{" + GuidId + "}")!.Name);
        Assert.True(catalogue.TryGet("Text-ID", out var charlie));
        Assert.Equal("Charlie", charlie!.Name);
        Assert.Null(catalogue.Get("missing"));

        // The host matches regardless of case, and the port must be the query port (27016 by
        // default), so 27017 on the next line finds nothing.
        Assert.True(catalogue.TryFindByQueryEndpoint("PLAY.example.net", 27016, out var byHost));
        Assert.Equal("Bravo", byHost!.Name);
        Assert.False(catalogue.TryFindByQueryEndpoint("play.example.net", 27017, out _));

        // The lists come back sorted and without duplicates. Regions merge "EU" and "eu" into one
        // entry, which shows the "EU" spelling while Alpha is present.
        Assert.Equal(["arma3", "dayz"], catalogue.GetGames());
        Assert.Equal(["EU", "NA"], catalogue.GetRegions());
        Assert.Equal(["Chernarus", "Livonia", "Sakhal"], catalogue.GetMaps());

        // Removing the first row moves the last one into its slot, and lookups still find it.
        Assert.True(catalogue.Remove(GuidId));
        // The second remove returns false because no row has that id any more.
        Assert.False(catalogue.Remove(GuidId));
        // Charlie was at index 2, the last row, and now fills Alpha's slot 0.
        Assert.Equal("Charlie", catalogue.GetAt(0).Name);
        Assert.Equal("Charlie", catalogue.Get("Text-ID")!.Name);
        // With Alpha gone, only Charlie's "eu" spelling is left for that region, so the list
        // reports it that way.
        Assert.Equal(["eu", "NA"], catalogue.GetRegions());
    }

    [Fact]
    public void FrozenCatalogueStillFindsPackedHostsAndTakesNewGuids()
    {
        var catalogue = Build(Server(GuidId, "Alpha", host: "192.168.10.20"));
        // After the trim, an IPv4 host still matches by endpoint, and adding a new GUID id leaves
        // the earlier row's host unchanged.
        catalogue.TrimExcess();
        Assert.True(catalogue.TryFindByQueryEndpoint("192.168.10.20", 27016, out _));
        var other = Guid.NewGuid().ToString();
        catalogue.AddOrUpdate(Server(other, "Late"));
        Assert.Equal("Late", catalogue.Get(other)!.Name);
        Assert.Equal("192.168.10.20", catalogue.Get(GuidId)!.Endpoint!.Host);
    }

    [Fact]
    public void FilterSearchesNameMapRegionAndHost()
    {
        var catalogue = Build(
            Server("a", "Deer Isle PvE", map: "DeerIsle", host: "1.2.3.4"),
            Server("b", "Vanilla", map: "Chernarus", region: "Asia", host: "asia.host.example"),
            Server("c", "Other", map: "Namalsk", host: "5.6.7.8"));
        catalogue.TrimExcess();
        // Passes no favourites, no recent ids and a default filter, so only the search text
        // narrows the rows.
        string[] Search(string text) => catalogue.Filter(text, new HashSet<string>(), [], new CatalogueFilter())
            .Select(server => server.Id).ToArray();

        // Matching is a case-insensitive substring test over name, map, region and host. For
        // example, "deer" hits a's name and map, and "asia" hits b's region.
        Assert.Equal(["a"], Search("deer"));
        Assert.Equal(["c"], Search("NAMAL"));
        Assert.Equal(["b"], Search("asia"));
        Assert.Equal(["b"], Search("host.example"));
        // A partial IPv4 address matches the host text.
        Assert.Equal(["c"], Search("5.6.7"));
        // Text that is only whitespace counts as no search, so all three rows come back.
        Assert.Equal(3, Search("  ").Length);
    }

    [Fact]
    public void FilterViewsFavouritesFirstAndRecentOrder()
    {
        var catalogue = Build(Server("a", "A", players: 50), Server("b", "B", players: 5), Server("c", "C", players: 20));
        var favorites = new HashSet<string> { "b" };

        // In the All view favourites come first (b), then the rest by players descending (a with
        // 50, c with 20). The recent list ["c"] does not narrow this view.
        var all = catalogue.Filter(null, favorites, ["c"], new CatalogueFilter());
        Assert.Equal(["b", "a", "c"], all.Select(s => s.Id));
        // The Favorites view keeps only ids in the favourites set.
        var onlyFavorites = catalogue.Filter(null, favorites, [], new CatalogueFilter(CatalogueView.Favorites));
        Assert.Equal(["b"], onlyFavorites.Select(s => s.Id));
        // The Recent view keeps only ids in the recent list, here b and c, and drops a.
        var recent = catalogue.Filter(null, favorites, ["b", "c"], new CatalogueFilter(CatalogueView.Recent, CatalogueSort.Name));
        Assert.Equal(["b", "c"], recent.Select(s => s.Id));
    }

    [Fact]
    public void FilterRulesSortsAndWindow()
    {
        var catalogue = Build(
            Server("a", "alpha", players: 0, max: 10, region: "EU", map: "Livonia", mods: 3, verified: true),
            Server("b", "Bravo", players: 10, max: 10, region: "NA", map: "Chernarus"),
            Server("c", "charlie", players: 4, max: 10, region: "eu", map: "Banov", modded: true, mods: 1),
            Server("d", "Delta", players: 4, max: 10, region: "EU", map: "Chernarus", game: "arma3"));
        // Passes no favourites or recent ids. The window size max defaults to 10, which is larger
        // than the four rows.
        IEnumerable<string> Ids(CatalogueFilter filter, int max = 10) =>
            catalogue.Filter(null, new HashSet<string>(), [], filter, max).Select(s => s.Id);

        // Region and game compare without regard to case. "eu" keeps a and c, and "DAYZ" drops d
        // (arma3). Players descending puts c (4) before a (0).
        Assert.Equal(["c", "a"], Ids(new CatalogueFilter(Region: "eu", GameId: "DAYZ")));
        // Chernarus matches b and d, but d is arma3, so only b is left.
        Assert.Equal(["b"], Ids(new CatalogueFilter(Map: "chernarus", GameId: "dayz")));
        // Vanilla excludes a even though its modded flag is false, because it lists 3 mods. Modded
        // on the next line therefore returns c (flag set) and a (3 mods).
        Assert.Equal(["b", "d"], Ids(new CatalogueFilter(ServerType: CatalogueServerType.Vanilla)));
        Assert.Equal(["c", "a"], Ids(new CatalogueFilter(ServerType: CatalogueServerType.Modded)));
        // HasPlayers drops a, which has 0 players. Adding the slots rule on the next line also
        // drops b, which is full at 10 of 10.
        Assert.Equal(["b", "c", "d"], Ids(new CatalogueFilter(HasPlayers: true)));
        Assert.Equal(["c", "d"], Ids(new CatalogueFilter(HasPlayers: true, HasAvailableSlots: true)));
        Assert.Equal(["a"], Ids(new CatalogueFilter(VerifiedOnly: true)));

        // Players descending with name breaking ties, then each other key.
        Assert.Equal(["b", "c", "d", "a"], Ids(new CatalogueFilter()));
        Assert.Equal(["a", "b", "c", "d"], Ids(new CatalogueFilter(Sort: CatalogueSort.Name)));
        // The maps sort Banov (c), then Chernarus (b and d), then Livonia (a).
        Assert.Equal(["c", "b", "d", "a"], Ids(new CatalogueFilter(Sort: CatalogueSort.Map)));
        // "EU" and "eu" form one group. Within it the names order the rows (alpha, charlie, Delta)
        // rather than players, and then comes b in NA.
        Assert.Equal(["a", "c", "d", "b"], Ids(new CatalogueFilter(Sort: CatalogueSort.Region)));
        // Mod counts descending: a has 3, c has 1, and b and d have 0.
        Assert.Equal(["a", "c", "b", "d"], Ids(new CatalogueFilter(Sort: CatalogueSort.Mods)));
        // The window keeps the best rows, best first.
        Assert.Equal(["b", "c"], Ids(new CatalogueFilter(), max: 2));
    }

    [Fact]
    public void PackedRoundTripKeepsRowsAndHosts()
    {
        // The rows cover a non-ASCII name, a queue count, the modded and verified flags, a missing
        // query port, a missing endpoint and the Pinned tag.
        var catalogue = Build(
            Server(GuidId, "Ålpha ✓", host: "10.1.2.3", queue: 4, modded: true, mods: 7, verified: true),
            Server("text", "Bravo", host: "dns.example", queryPort: null),
            new ServerSummary("none", "No endpoint", "offline", "EU", "Chernarus", 0, 0, null, false, false, 0, "arma3",
                DayZServerTags.Pinned));
        catalogue.TrimExcess();
        // A whole-millisecond timestamp, so the saved time can be compared exactly after the round
        // trip.
        var savedAt = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000);

        using var stream = new MemoryStream();
        catalogue.WritePacked(stream, savedAt);
        // The stream must be rewound, or ReadPacked would start at the end of the written bytes.
        stream.Position = 0;
        var (read, readAt) = CompactServerCatalogue.ReadPacked(stream);

        Assert.Equal(savedAt, readAt);
        // The two row lists are compared element by element with value equality, in order.
        Assert.Equal(catalogue.ToList(), read.ToList());
        Assert.Equal("10.1.2.3", read.Get(GuidId)!.Endpoint!.Host);
        Assert.True(read.Get("none")!.IsPinned);
    }

    [Fact]
    public void OlderPackedVersionsReadWithDefaults()
    {
        // `with` sets Tags on the copy, so the packed row carries both a tag and a queue of 3.
        var catalogue = Build(Server("x", "X", queue: 3) with { Tags = DayZServerTags.Pinned });
        using var stream = new MemoryStream();
        catalogue.WritePacked(stream, DateTimeOffset.UnixEpoch);
        var bytes = stream.ToArray();

        // Version 2 rows lack the queue (2 bytes); version 1 rows also lack the tags byte.
        var v2 = bytes[..^2];
        // Byte 4 holds the format version. This single-row file ends with that row's queue, so
        // removing the last 2 bytes leaves a valid version 2 file.
        v2[4] = 2;
        var server = CompactServerCatalogue.ReadPacked(new MemoryStream(v2)).Catalogue.Get("x")!;
        // The tag survives, and the missing queue reads back as null.
        Assert.Equal((DayZServerTags.Pinned, (int?)null), (server.Tags, server.QueuedPlayers));

        // Removing 3 bytes drops both the queue and the tags byte. The tags then read back as
        // None.
        var v1 = bytes[..^3];
        v1[4] = 1;
        server = CompactServerCatalogue.ReadPacked(new MemoryStream(v1)).Catalogue.Get("x")!;
        Assert.Equal(DayZServerTags.None, server.Tags);
    }

    [Fact]
    public void PackedReaderRefusesBadInput()
    {
        var catalogue = Build(Server("x", "X"));
        using var stream = new MemoryStream();
        catalogue.WritePacked(stream, DateTimeOffset.UnixEpoch);
        var bytes = stream.ToArray();

        var badMagic = (byte[])bytes.Clone();
        // Changing the first byte breaks the header that the reader checks.
        badMagic[0] = (byte)'X';
        var badVersion = (byte[])bytes.Clone();
        // Version 9 is not a version the reader accepts.
        badVersion[4] = 9;
        // The row's name index is the int after 16 GUID bytes and the text-id index.
        var badIndex = (byte[])bytes.Clone();
        // The single row is taken to be the last 51 bytes. Offset 20 skips the 16 GUID bytes and
        // the 4-byte text-id index, and writing 5 there gives a name index the reader rejects.
        BitConverter.TryWriteBytes(badIndex.AsSpan(bytes.Length - 51 + 20), 5);

        // Each corrupted copy must throw InvalidDataException instead of returning a catalogue.
        foreach (var bad in new[] { badMagic, badVersion, badIndex })
            Assert.Throws<InvalidDataException>(() => CompactServerCatalogue.ReadPacked(new MemoryStream(bad)));
    }

    [Fact]
    public async Task WriteJsonRowReadsBack()
    {
        // The quotes in the name make the writer escape it, and the round trip checks that the
        // escaping reads back intact.
        var catalogue = Build(Server(GuidId, "Alpha \"quoted\"", host: "10.0.0.9", queue: 2, mods: 2, verified: true, game: "arma3"));
        catalogue.TrimExcess();
        using var buffer = new MemoryStream();
        // The using block disposes the writer, which flushes its bytes into the buffer before the
        // buffer is rewound and read.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartArray();
            // Writes row 0 as one object inside the array, the shape CatalogueJsonStreamReader
            // reads.
            catalogue.WriteJson(writer, 0);
            writer.WriteEndArray();
        }

        buffer.Position = 0;
        var document = await CatalogueJsonStreamReader.ReadAsync(buffer);
        Assert.Equal(catalogue.GetAt(0), document.Catalogue.GetAt(0));
        // The queue count is written as a number under the property name QueuedPlayers.
        Assert.Contains("\"QueuedPlayers\":2", Encoding.UTF8.GetString(buffer.ToArray()));
    }
}
