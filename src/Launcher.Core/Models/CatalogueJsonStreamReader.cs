/*
 * Reads a server catalogue from JSON into a CompactServerCatalogue, one server object at a time,
 * using a pooled byte buffer and a Utf8JsonReader that resumes across buffer refills. The JSON may
 * be a cache envelope, an API envelope or a bare array. ReadAsync refills the buffer, walks the
 * envelope's tokens to find the catalogue array, and hands each element object to TryReadServer,
 * which gathers its fields and adds the server through AddOrUpdateParsed. When a server object is
 * cut off at the end of the buffer, ReadAsync rewinds to the reader state saved before that object
 * and parses it again after the next refill. The Get*Property helpers turn property names in
 * either casing into small enums, so the parse loops switch on enum values instead of comparing
 * strings.
 */
using System.Buffers;
using System.Text.Json;

namespace Launcher.Core.Models;

/// <summary>
/// The result of reading a catalogue file or body incrementally.
/// </summary>
/// <param name="Catalogue">The parsed server catalogue.</param>
/// <param name="SavedAt">The save time recorded in the file, when the envelope carries it.</param>
/// <param name="FoundCatalogueArray">True when the parser found a catalogue array before the stream ended.</param>
public sealed record CatalogueStreamDocument(
    CompactServerCatalogue Catalogue,
    DateTimeOffset? SavedAt,
    bool FoundCatalogueArray);

/// <summary>
/// Incremental, forward-only reader for the cache envelope and the API response envelope.
/// It scans the document left to right, parses each server object as it arrives, and then
/// releases it, so a catalogue of any size reads in a fixed amount of memory.
/// </summary>
/// <remarks>
/// String values are interned into the catalogue as the parser sees them, so the raw
/// character data never outlives a refill of the parse buffer. The reader accepts both the
/// camelCase wire contract and the PascalCase body the cache service writes, and ignores
/// envelope properties it does not know about.
/// </remarks>
public static class CatalogueJsonStreamReader
{
    // The wire contract's named properties at each level of the envelope.
    private enum ServerProperty { None, Id, GameId, Name, State, Region, Map, Players, MaxPlayers, Endpoint, Verified, Modded, ModCount, Tags, QueuedPlayers }
    /// <summary>
    /// Names inside a server's endpoint object; None marks a property whose value is skipped.
    /// </summary>
    private enum EndpointProperty { None, Host, GamePort, QueryPort }
    /// <summary>
    /// Names at depth 1 of the envelope; anything else maps to None and its value is ignored.
    /// </summary>
    private enum RootProperty { None, Catalogue, SavedAt, Total }

    /// <summary>Reads the catalogue envelope from a stream, a server at a time.</summary>
    /// <param name="stream">
    /// A stream containing either the cache envelope (an object with an "items" or "Items"
    /// array), the API response envelope (an object with a "servers" or "Servers" array), or a
    /// bare array of server objects.
    /// </param>
    /// <param name="totalHint">An expected server count, used to pre-size the catalogue.</param>
    /// <param name="progress">
    /// Reports the running count of servers parsed, every 500 servers and once at the end.
    /// </param>
    /// <param name="ct">Cancels the read between buffer refills.</param>
    /// <exception cref="JsonException">
    /// The stream ended inside a value or a server object, or a server object is missing a
    /// required field.
    /// </exception>
    public static async Task<CatalogueStreamDocument> ReadAsync(
        Stream stream,
        int? totalHint = null,
        IProgress<(int Parsed, int? Total)>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // A missing hint starts the catalogue at capacity zero; a "total" property read later can
        // still pre-size it.
        var catalogue = new CompactServerCatalogue(totalHint ?? 0);
        // The rented buffer may be larger than 64 KiB, so buffer.Length, not the requested size,
        // decides when it is full.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        int filled = 0;
        // JsonReaderState carries the reader's position in the JSON structure from one buffer to
        // the next. With these options, a trailing comma or a comment anywhere in the stream makes
        // the reader throw JsonException.
        JsonReaderState state = new(new JsonReaderOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
        bool isFinalBlock = false;

        // The array depth lets the loop tell a server object (one level deeper than the array)
        // from objects nested inside a server, and tell the array's own EndArray from inner
        // arrays.
        var inCatalogueArray = false;
        var catalogueArrayDepth = -1;
        var foundCatalogueArray = false;
        // Remembers which envelope property the next value belongs to; it is reset after every
        // value, so it only applies to the value that directly follows the name.
        var currentRoot = RootProperty.None;
        DateTimeOffset? savedAt = null;

        try
        {
            while (true)
            {
                // Cancellation is checked once per refill, never in the middle of a server object.
                ct.ThrowIfCancellationRequested();

                if (!isFinalBlock)
                {
                    // The buffer is full only when the previous pass consumed nothing, meaning one
                    // token or server object is larger than the buffer. For example, a 70 KiB
                    // server object in a 64 KiB buffer moves to a buffer of at least 128 KiB,
                    // keeping the bytes already read.
                    if (filled == buffer.Length)
                    {
                        // One value is larger than the buffer; grow and refill.
                        byte[] bigger = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                        buffer.AsSpan(0, filled).CopyTo(bigger);
                        ArrayPool<byte>.Shared.Return(buffer);
                        buffer = bigger;
                    }

                    // New bytes are appended after the carried-over tail, so the unparsed
                    // remainder of the last pass stays in front of them.
                    int read = await stream.ReadAsync(buffer.AsMemory(filled, buffer.Length - filled), ct).ConfigureAwait(false);
                    filled += read;
                    // A zero-byte read marks end of stream. From then on the reader runs in
                    // final-block mode and no further reads are made.
                    isFinalBlock = read == 0;
                }

                int consumed = 0;
                // A new reader is built for each pass over the same buffer; only the saved state
                // links one pass to the next.
                var reader = new Utf8JsonReader(buffer.AsSpan(0, filled), isFinalBlock, state);

                while (true)
                {
                    // The state and offset are captured before every Read, so a server object that
                    // fails to complete can be rewound to just before its StartObject token.
                    JsonReaderState safeState = reader.CurrentState;
                    int safePosition = checked((int)reader.BytesConsumed);
                    // Read returns false when the remaining bytes do not hold a whole token;
                    // BytesConsumed then marks where the next pass must resume.
                    if (!reader.Read())
                    {
                        consumed = checked((int)reader.BytesConsumed);
                        state = reader.CurrentState;
                        break;
                    }

                    // Only objects that are direct elements of the catalogue array are parsed as
                    // servers. For {"items":[{...}]} the array sits at depth 1 and each server
                    // starts at depth 2; for a bare array the depths are 0 and 1.
                    if (inCatalogueArray && reader.TokenType == JsonTokenType.StartObject && reader.CurrentDepth == catalogueArrayDepth + 1)
                    {
                        if (!TryReadServer(ref reader, catalogue))
                        {
                            // Nothing of the partial object counts as consumed, so its bytes move
                            // to the front of the buffer and the whole object is parsed again once
                            // more data arrives.
                            consumed = safePosition;
                            state = safeState;
                            break;
                        }

                        // Released as soon as it is interned; bounds resident memory at refill.
                        if (catalogue.Count % 500 == 0)
                        {
                            progress?.Report((catalogue.Count, totalHint));
                        }

                        // TryReadServer has already consumed through the server's EndObject, so
                        // none of the token handling below applies to this token.
                        continue;
                    }

                    switch (reader.TokenType)
                    {
                        case JsonTokenType.PropertyName:
                            // Property names deeper than the envelope root clear currentRoot, so
                            // names inside nested objects can never select the catalogue, save
                            // time or total.
                            currentRoot = reader.CurrentDepth == 1 ? GetRootProperty(ref reader) : RootProperty.None;
                            break;
                        case JsonTokenType.StartArray:
                            // A depth-0 array is a bare catalogue; otherwise the array must be the
                            // value of an items or servers property.
                            if (reader.CurrentDepth == 0 || currentRoot == RootProperty.Catalogue)
                            {
                                inCatalogueArray = true;
                                catalogueArrayDepth = reader.CurrentDepth;
                                foundCatalogueArray = true;
                            }

                            currentRoot = RootProperty.None;
                            break;
                        case JsonTokenType.EndArray:
                            if (inCatalogueArray && reader.CurrentDepth == catalogueArrayDepth)
                            {
                                inCatalogueArray = false;
                                catalogueArrayDepth = -1;
                            }

                            currentRoot = RootProperty.None;
                            break;
                        case JsonTokenType.String:
                            // A savedAt string that TryGetDateTimeOffset cannot parse is ignored,
                            // and the result's SavedAt stays null.
                            if (currentRoot == RootProperty.SavedAt && reader.TryGetDateTimeOffset(out DateTimeOffset parsedSavedAt))
                            {
                                savedAt = parsedSavedAt;
                            }

                            currentRoot = RootProperty.None;
                            break;
                        case JsonTokenType.Number:
                            // A total that is negative or outside the Int32 range is ignored
                            // rather than rejected. An accepted total also replaces totalHint, so
                            // later progress reports carry it.
                            if (currentRoot == RootProperty.Total && reader.TryGetInt32(out int announcedTotal) && announcedTotal >= 0)
                            {
                                totalHint = announcedTotal;
                                // Pre-size the catalogue for the announced total so it does
                                // not outgrow its storage while loading, but no further than
                                // the stream can hold: every server object takes at least two bytes.
                                if (stream.CanSeek)
                                {
                                    // For example, a total of 10,000 in a seekable 12,000-byte
                                    // stream reserves 6,000 slots. Network streams that cannot
                                    // seek skip pre-sizing entirely.
                                    catalogue.EnsureCapacity((int)Math.Min(announcedTotal, stream.Length / 2));
                                }
                            }

                            currentRoot = RootProperty.None;
                            break;
                        case JsonTokenType.True:
                        case JsonTokenType.False:
                        case JsonTokenType.Null:
                            currentRoot = RootProperty.None;
                            break;
                        default:
                            break;
                    }
                }

                if (consumed > 0)
                {
                    // Slide the unconsumed tail to the front before the next refill.
                    buffer.AsSpan(consumed, filled - consumed).CopyTo(buffer);
                    filled -= consumed;
                }

                // On the final pass every byte must have been consumed; leftover bytes mean the
                // document stopped inside a value.
                if (isFinalBlock)
                {
                    if (filled != 0)
                    {
                        throw new JsonException("Catalogue JSON ended with an incomplete value.");
                    }

                    break;
                }
            }
        }
        finally
        {
            // Returns whichever buffer is current. Smaller buffers were already returned to the
            // pool when the buffer grew.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // Trimming releases capacity reserved from a hint or total that turned out larger than the
        // servers actually read.
        catalogue.TrimExcess();
        progress?.Report((catalogue.Count, totalHint));
        return new CatalogueStreamDocument(catalogue, savedAt, foundCatalogueArray);
    }

    // Entered at the server object's StartObject token; returns at its matching EndObject,
    // having consumed the object and added it to the catalogue. Returns false when the stream
    // ended inside the object, so the caller can carry the partial bytes to the next buffer.
    private static bool TryReadServer(ref Utf8JsonReader reader, CompactServerCatalogue catalogue)
    {
        // All depth checks below are relative to this depth, so the method works the same for
        // envelope arrays and bare arrays.
        int serverDepth = reader.CurrentDepth;
        ServerProperty currentServer = ServerProperty.None;
        EndpointProperty currentEndpoint = EndpointProperty.None;
        var inEndpoint = false;
        int endpointDepth = -1;

        var idSet = false;
        Guid id = default;
        string? idText = null;
        // Defaults to "dayz" when the object has no gameId property, and to "online" below when it
        // has no state property.
        int gameId = catalogue.InternGame("dayz");
        int nameId = -1;
        int stateId = catalogue.InternState("online");
        int regionId = -1;
        int mapId = -1;
        int players = 0;
        int maxPlayers = 0;
        var hasEndpoint = false;
        int hostId = -1;
        int gamePort = 0;
        int? queryPort = null;
        var verified = false;
        var modded = false;
        int modCount = 0;
        DayZServerTags tags = DayZServerTags.None;
        // Required fields start at -1 or unset, and the EndObject check rejects the object if they
        // are still unset.
        int? queuedPlayers = null;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                // Inside the endpoint object, only names one level below it select endpoint
                // fields; names deeper down are ignored.
                if (inEndpoint && reader.CurrentDepth == endpointDepth + 1)
                {
                    currentEndpoint = GetEndpointProperty(ref reader);
                }
                else if (!inEndpoint && reader.CurrentDepth == serverDepth + 1)
                {
                    currentServer = GetServerProperty(ref reader);
                }

                continue;
            }

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                // An object value under the endpoint property opens the endpoint scope. Any other
                // object value clears the pending names, so its contents are never mistaken for
                // server fields.
                if (!inEndpoint && currentServer == ServerProperty.Endpoint)
                {
                    inEndpoint = true;
                    endpointDepth = reader.CurrentDepth;
                    hasEndpoint = true;
                    currentServer = ServerProperty.None;
                    continue;
                }

                currentServer = ServerProperty.None;
                currentEndpoint = EndpointProperty.None;
                continue;
            }

            if (reader.TokenType == JsonTokenType.EndObject)
            {
                // Closing the endpoint returns to server scope; fields that follow it are still
                // read at serverDepth + 1.
                if (inEndpoint && reader.CurrentDepth == endpointDepth)
                {
                    inEndpoint = false;
                    endpointDepth = -1;
                    currentEndpoint = EndpointProperty.None;
                    continue;
                }

                if (reader.CurrentDepth == serverDepth)
                {
                    // The id, name, region and map fields are required; gameId, state, counts,
                    // flags, tags and queuedPlayers fall back to the defaults set above.
                    if (!idSet || nameId < 0 || regionId < 0 || mapId < 0)
                    {
                        throw new JsonException("Catalogue server is missing a required field.");
                    }

                    // An endpoint object without a host string is rejected, while an endpoint of
                    // null, or no endpoint at all, is accepted and passed on as host -1.
                    if (hasEndpoint && hostId < 0)
                    {
                        throw new JsonException("Catalogue endpoint is missing its host.");
                    }

                    catalogue.AddOrUpdateParsed(id, idText, gameId, nameId, stateId, regionId, mapId, players, maxPlayers,
                        hasEndpoint ? hostId : -1, gamePort, queryPort, verified, modded, modCount, tags, queuedPlayers);
                    return true;
                }

                continue;
            }

            // An array value clears the pending name, so a known name holding an array is skipped.
            // The array's elements are deeper than serverDepth + 1 and are dropped by the depth
            // check below.
            if (reader.TokenType is JsonTokenType.StartArray or JsonTokenType.EndArray)
            {
                currentServer = ServerProperty.None;
                currentEndpoint = EndpointProperty.None;
                continue;
            }

            // Endpoint values only apply when their token type matches the named field; a host
            // given as a number, for example, leaves hostId at -1 and triggers the host check.
            if (inEndpoint && reader.CurrentDepth == endpointDepth + 1)
            {
                switch (currentEndpoint)
                {
                    case EndpointProperty.Host when reader.TokenType == JsonTokenType.String:
                        hostId = catalogue.InternHost(ref reader);
                        break;
                    // GetInt32 throws instead of skipping when a port number is fractional or
                    // outside the Int32 range.
                    case EndpointProperty.GamePort when reader.TokenType == JsonTokenType.Number:
                        gamePort = reader.GetInt32();
                        break;
                    case EndpointProperty.QueryPort when reader.TokenType == JsonTokenType.Number:
                        queryPort = reader.GetInt32();
                        break;
                    case EndpointProperty.QueryPort when reader.TokenType == JsonTokenType.Null:
                        queryPort = null;
                        break;
                }

                currentEndpoint = EndpointProperty.None;
                continue;
            }

            // Values nested below the server's own properties, such as elements of an unknown
            // array or fields of an unknown object, are skipped here.
            if (reader.CurrentDepth != serverDepth + 1)
            {
                continue;
            }

            switch (currentServer)
            {
                case ServerProperty.Id when reader.TokenType == JsonTokenType.String:
                    // A GUID-formatted id fills id. Any other string is kept as idText and id
                    // stays the empty Guid; either case counts as having an id.
                    if (reader.TryGetGuid(out Guid parsedId))
                    {
                        id = parsedId;
                    }
                    else
                    {
                        idText = reader.GetString() ?? throw new JsonException("Catalogue server ID was null.");
                    }

                    idSet = true;
                    break;
                case ServerProperty.GameId when reader.TokenType == JsonTokenType.String:
                    gameId = catalogue.InternGame(ref reader);
                    break;
                case ServerProperty.Name when reader.TokenType == JsonTokenType.String:
                    nameId = catalogue.InternName(ref reader);
                    break;
                case ServerProperty.State when reader.TokenType == JsonTokenType.String:
                    stateId = catalogue.InternState(ref reader);
                    break;
                case ServerProperty.Region when reader.TokenType == JsonTokenType.String:
                    regionId = catalogue.InternRegion(ref reader);
                    break;
                case ServerProperty.Map when reader.TokenType == JsonTokenType.String:
                    mapId = catalogue.InternMap(ref reader);
                    break;
                case ServerProperty.Players when reader.TokenType == JsonTokenType.Number:
                    players = reader.GetInt32();
                    break;
                case ServerProperty.MaxPlayers when reader.TokenType == JsonTokenType.Number:
                    maxPlayers = reader.GetInt32();
                    break;
                // Stores hasEndpoint as false when the endpoint property is null, so no host check
                // applies.
                case ServerProperty.Endpoint when reader.TokenType == JsonTokenType.Null:
                    hasEndpoint = false;
                    break;
                case ServerProperty.Verified when reader.TokenType is JsonTokenType.True or JsonTokenType.False:
                    verified = reader.GetBoolean();
                    break;
                case ServerProperty.Modded when reader.TokenType is JsonTokenType.True or JsonTokenType.False:
                    modded = reader.GetBoolean();
                    break;
                case ServerProperty.ModCount when reader.TokenType == JsonTokenType.Number:
                    modCount = reader.GetInt32();
                    break;
                case ServerProperty.Tags when reader.TokenType == JsonTokenType.Number:
                    // The unchecked cast keeps only the low 16 bits, so a tags value of 65537
                    // becomes 1.
                    tags = (DayZServerTags)(ushort)reader.GetInt32();
                    break;
                case ServerProperty.QueuedPlayers when reader.TokenType == JsonTokenType.Number:
                    // Unlike players and maxPlayers, a negative or out-of-range queuedPlayers is
                    // stored as null instead of throwing.
                    queuedPlayers = reader.TryGetInt32(out int parsedQueuedPlayers) && parsedQueuedPlayers >= 0
                        ? parsedQueuedPlayers
                        : null;
                    break;
            }

            currentServer = ServerProperty.None;
        }

        // Reached only when the buffer ran out before the server's EndObject. In final-block mode
        // the reader itself reports a truncated object instead.
        return false;
    }

    private static RootProperty GetRootProperty(ref Utf8JsonReader reader)
    {
        // Both items and servers select the catalogue, so one reader handles the cache envelope
        // and the API response.
        if (Matches(ref reader, "items"u8, "Items"u8) || Matches(ref reader, "servers"u8, "Servers"u8))
        {
            return RootProperty.Catalogue;
        }

        if (Matches(ref reader, "savedAt"u8, "SavedAt"u8))
        {
            return RootProperty.SavedAt;
        }

        return Matches(ref reader, "total"u8, "Total"u8)
            ? RootProperty.Total
            : RootProperty.None;
    }

    /// <summary>
    /// Checks names one after another, in order; an unrecognised name returns None, so its value is
    /// read past and discarded.
    /// </summary>
    private static ServerProperty GetServerProperty(ref Utf8JsonReader reader)
    {
        if (Matches(ref reader, "id"u8, "Id"u8))
        {
            return ServerProperty.Id;
        }

        if (Matches(ref reader, "gameId"u8, "GameId"u8))
        {
            return ServerProperty.GameId;
        }

        if (Matches(ref reader, "name"u8, "Name"u8))
        {
            return ServerProperty.Name;
        }

        if (Matches(ref reader, "state"u8, "State"u8))
        {
            return ServerProperty.State;
        }

        if (Matches(ref reader, "region"u8, "Region"u8))
        {
            return ServerProperty.Region;
        }

        if (Matches(ref reader, "map"u8, "Map"u8))
        {
            return ServerProperty.Map;
        }

        if (Matches(ref reader, "players"u8, "Players"u8))
        {
            return ServerProperty.Players;
        }

        if (Matches(ref reader, "maxPlayers"u8, "MaxPlayers"u8))
        {
            return ServerProperty.MaxPlayers;
        }

        if (Matches(ref reader, "endpoint"u8, "Endpoint"u8))
        {
            return ServerProperty.Endpoint;
        }

        if (Matches(ref reader, "verified"u8, "Verified"u8))
        {
            return ServerProperty.Verified;
        }

        if (Matches(ref reader, "modded"u8, "Modded"u8))
        {
            return ServerProperty.Modded;
        }

        if (Matches(ref reader, "modCount"u8, "ModCount"u8))
        {
            return ServerProperty.ModCount;
        }

        if (Matches(ref reader, "tags"u8, "Tags"u8))
        {
            return ServerProperty.Tags;
        }

        if (Matches(ref reader, "queuedPlayers"u8, "QueuedPlayers"u8))
        {
            return ServerProperty.QueuedPlayers;
        }

        return ServerProperty.None;
    }

    /// <summary>
    /// Unknown endpoint names return None, and their values are skipped by the endpoint branch of
    /// TryReadServer.
    /// </summary>
    private static EndpointProperty GetEndpointProperty(ref Utf8JsonReader reader)
    {
        if (Matches(ref reader, "host"u8, "Host"u8))
        {
            return EndpointProperty.Host;
        }

        if (Matches(ref reader, "gamePort"u8, "GamePort"u8))
        {
            return EndpointProperty.GamePort;
        }

        return Matches(ref reader, "queryPort"u8, "QueryPort"u8) ? EndpointProperty.QueryPort : EndpointProperty.None;
    }

    // Property-name comparison that accepts the camelCase wire contract or the PascalCase body
    // the cache service writes.
    private static bool Matches(ref Utf8JsonReader reader, ReadOnlySpan<byte> camelCase, ReadOnlySpan<byte> pascalCase)
    {
        // ValueTextEquals compares the unescaped name, so an escaped spelling of a property still
        // matches. Other casings, such as ITEMS, do not.
        return reader.ValueTextEquals(camelCase) || reader.ValueTextEquals(pascalCase);
    }
}
