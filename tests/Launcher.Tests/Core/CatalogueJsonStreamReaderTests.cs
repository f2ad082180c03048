/*
 * Feeds JSON documents to CatalogueJsonStreamReader and checks the three shapes it accepts: a
 * saved cache envelope with items, an API envelope with servers and total, and a bare array. It
 * also checks that rows split across reads are parsed whole and that servers missing required
 * fields, or a cut-off document, raise JsonException.
 */
using System.Text;
using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Tests.Core;

public sealed class CatalogueJsonStreamReaderTests
{
    private static Task<CatalogueStreamDocument> Read(string json, IProgress<(int, int?)>? progress = null) =>
        CatalogueJsonStreamReader.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)), progress: progress);

    [Fact]
    public async Task ReadsEachEnvelope()
    {
        // Cache rows use PascalCase keys; unknown members such as Extra are skipped, and Tags 1
        // maps to Pinned.
        var cache = await Read("""
            {"version":1,"savedAt":"2026-01-02T03:04:05+00:00","items":[
              {"Id":"a","Name":"A","Region":"EU","Map":"Chernarus","Players":3,"MaxPlayers":60,
               "Endpoint":{"Host":"1.2.3.4","GamePort":2302,"QueryPort":27016},"Extra":{"name":"ignored"},"Tags":1}]}
            """);
        Assert.Equal(DateTimeOffset.Parse("2026-01-02T03:04:05+00:00"), cache.SavedAt);
        var a = cache.Catalogue.Get("a")!;
        // With no gameId or state given, the row defaults to dayz and online.
        Assert.Equal(("A", "dayz", "online", 27016, DayZServerTags.Pinned), (a.Name, a.GameId, a.State, a.Endpoint!.QueryPort, a.Tags));

        var reported = new List<(int, int?)>();
        // A queuedPlayers of -1 becomes null, and a null endpoint stays null.
        var api = await Read("""
            {"total":2,"servers":[{"id":"b","gameId":"arma3","name":"B","state":"offline","region":"NA","map":"Altis","endpoint":null,"queuedPlayers":-1},
            {"id":"c","name":"C","region":"NA","map":"Altis","modded":true,"modCount":4}]}
            """, new SyncProgress(reported));
        Assert.Equal(2, api.Catalogue.Count);
        Assert.Null(api.Catalogue.Get("b")!.Endpoint);
        Assert.Equal(("arma3", "offline", (int?)null), (api.Catalogue.Get("b")!.GameId, api.Catalogue.Get("b")!.State, api.Catalogue.Get("b")!.QueuedPlayers));
        // The last progress report pairs the rows read with the envelope's total, here (2, 2).
        Assert.Equal((2, (int?)2), reported[^1]);

        var bare = await Read("""[{"id":"d","name":"D","region":"EU","map":"Sakhal"}]""");
        Assert.True(bare.FoundCatalogueArray);
        Assert.Equal("D", bare.Catalogue.Get("d")!.Name);

        // An object with no recognised array reads without error but reports that no catalogue
        // array was found.
        Assert.False((await Read("""{"other":[]}""")).FoundCatalogueArray);
    }

    [Fact]
    public async Task ServerCutByBufferRefillIsParsedWhole()
    {
        // Each row is long enough that several fall across the 64 KiB buffer boundary.
        var name = new string('n', 700);
        // Each row is about 760 bytes, so 400 rows come to roughly 300 KB, more than four buffer
        // fills.
        var rows = Enumerable.Range(0, 400).Select(i =>
            $"{{\"id\":\"id-{i}\",\"name\":\"{name}{i}\",\"region\":\"EU\",\"map\":\"Map\",\"players\":{i}}}");
        var document = await CatalogueJsonStreamReader.ReadAsync(
            new TrickleStream(Encoding.UTF8.GetBytes("{\"items\":[" + string.Join(",", rows) + "]}")));
        Assert.Equal(400, document.Catalogue.Count);
        Assert.Equal(name + "399", document.Catalogue.Get("id-399")!.Name);
        Assert.Equal(250, document.Catalogue.Get("id-250")!.Players);
    }

    /// <summary>
    /// The cases are a missing map, an endpoint without a host, and a document that stops before
    /// its closing brackets.
    /// </summary>
    [Theory]
    [InlineData("""{"items":[{"id":"a","name":"A","region":"EU"}]}""")]
    [InlineData("""{"items":[{"id":"a","name":"A","region":"EU","map":"M","endpoint":{"gamePort":1}}]}""")]
    [InlineData("""{"items":[{"id":"a","name":"A","region":"EU","map":"M"}""")]
    public async Task RefusesIncompleteServers(string json)
    {
        await Assert.ThrowsAnyAsync<JsonException>(() => Read(json));
    }

    /// <summary>Hands out a few KiB a read, as a network body does.</summary>
    private sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        /// <summary>
        /// Caps each read at 3001 bytes, which does not divide the buffer size, so rows and tokens
        /// arrive split at odd points.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            base.ReadAsync(buffer[..Math.Min(buffer.Length, 3_001)], cancellationToken);
    }

    /// <summary>
    /// Records reports synchronously, unlike Progress&lt;T&gt;, which posts them through the
    /// synchronization context, so the list is complete when ReadAsync returns.
    /// </summary>
    private sealed class SyncProgress(List<(int, int?)> reports) : IProgress<(int, int?)>
    {
        public void Report((int, int?) value) => reports.Add(value);
    }
}
