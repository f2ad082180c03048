/*
 * Stores a server browser's catalogue as fixed-size Entry structs whose text fields are indexes
 * into interned pools, so large catalogues avoid a string object per row. AddOrUpdate,
 * AddOrUpdateParsed and Remove keep the entry list and the two identity indexes (GuidIndex for
 * GUID ids, a text dictionary otherwise) pointing at the same positions. TrimExcess freezes a
 * built catalogue: it shrinks buffers, packs dotted IPv4 hosts into the Host field, turns the GUID
 * dictionary into sorted arrays and stops name and host interning. Filter scans every entry, keeps
 * a bounded best-first window ordered by EntryComparer, and creates ServerSummary objects only for
 * the rows it returns. WritePacked and ReadPacked round-trip pools and entries through a versioned
 * binary layout that must be read in exactly the order it is written.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Launcher.Core.Models;

/// <summary>
/// Unique DayZ servers compacted for independent scrolling. Fixed-size metadata lives in
/// structs; unavoidable string data is UTF-8 and interned. A portable server catalogue has
/// at most 65,535 distinct games/states/regions, so those indexes are uint16.
/// </summary>
public sealed partial class CompactServerCatalogue
{
    /// <summary>
    /// Written right after the magic bytes; ReadPacked accepts 1 up to this value, where version 1
    /// rows carry no Tags byte and version 2 rows carry no queue field.
    /// </summary>
    internal const byte PackedFormatVersion = 3;
    // Incoming JSON and packed caches are untrusted input. They may grow the live set,
    // but never reserve unbounded address space merely by declaring a giant count.
    private const int MaximumPreallocation = 1_000_000;
    internal static ReadOnlySpan<byte> PackedMagic => "DZCB"u8;
    /// <summary>
    /// Sentinel stored in Entry.QueryPort when an endpoint has no query port; WriteJson omits the
    /// field and Materialize turns it back into null.
    /// </summary>
    private const ushort NoQueryPort = ushort.MaxValue;
    private const byte VerifiedFlag = 1 << 0;
    private const byte ModdedFlag = 1 << 1;
    /// <summary>
    /// When set, Entry.Host holds the IPv4 address itself (first octet in the top byte) instead of
    /// a _hosts index; packed rows are always written with this bit cleared.
    /// </summary>
    private const byte HostIsIpv4Flag = 1 << 2;

    /// <summary>
    /// Rows stay in insertion order, except that Remove moves the last row into the freed slot, so
    /// positions are not stable across removals.
    /// </summary>
    private readonly List<Entry> _entries;
    /// <summary>
    /// Maps GUID identities to positions in _entries.
    /// </summary>
    private readonly GuidIndex _guidIndex;
    /// <summary>
    /// Maps identities that do not parse as a GUID to positions; ordinal, so ids differing only in
    /// case are different servers.
    /// </summary>
    private readonly Dictionary<string, int> _textIndex;
    /// <summary>
    /// Holds the text identities themselves; Entry.TextId indexes into it, and -1 there marks a
    /// GUID identity.
    /// </summary>
    private readonly StringPool _textIds;
    private readonly StringPool _games;
    private readonly Utf8BlobPool _names;
    private readonly StringPool _states;
    private readonly StringPool _regions;
    private readonly StringPool _maps;
    /// <summary>
    /// Not readonly because CompactIpv4Hosts swaps in a rebuilt pool.
    /// </summary>
    private Utf8BlobPool _hosts;
    /// <summary>
    /// Sorted distinct lists built lazily by GetGames, GetRegions and GetMaps; every mutation
    /// resets them to null.
    /// </summary>
    private IReadOnlyList<string>? _cachedGames;
    private IReadOnlyList<string>? _cachedRegions;
    private IReadOnlyList<string>? _cachedMaps;

    public CompactServerCatalogue(int capacity = 0)
    {
        // A negative request becomes 0 and anything above 1,000,000 becomes 1,000,000 before any
        // buffer is reserved.
        capacity = Math.Clamp(capacity, 0, MaximumPreallocation);
        var initial = CapacityWithUpdateHeadroom(capacity);
        _entries = new List<Entry>(initial);
        _guidIndex = new(initial);
        // Text identities and the small lookup pools get at most a few initial slots regardless of
        // capacity, while names and hosts below reserve one slot per expected row.
        _textIndex = new(Math.Min(capacity, 16), StringComparer.Ordinal);
        _textIds = new(Math.Min(capacity, 16));
        // The portable API contains a few hundred gameId values even in large catalogues.
        // Starting at 512-deep Dictionary buckets consumes tens of megabytes per pool before
        // the pool contains anything; trusted responses can grow the pools when needed.
        _games = new(Math.Min(capacity, 8));
        _names = new(Math.Max(0, capacity));
        _states = new(Math.Min(capacity, 16));
        _regions = new(Math.Min(capacity, 64));
        _maps = new(Math.Min(capacity, 128));
        _hosts = new(Math.Max(0, capacity));
    }

    public int Count => _entries.Count;

    /// <summary>
    /// Only grows the entry list and the GUID dictionary; once GuidIndex has been frozen by
    /// TrimExcess its part is a no-op.
    /// </summary>
    internal void EnsureCapacity(int capacity)
    {
        var target = CapacityWithUpdateHeadroom(Math.Clamp(capacity, 0, MaximumPreallocation));
        _entries.EnsureCapacity(target);
        _guidIndex.EnsureCapacity(target);
    }

    /// <summary>
    /// Call after a full import or merge: besides shrinking, it packs IPv4 hosts, freezes the GUID
    /// index into sorted arrays and turns off interning in the name and host pools, so later Adds
    /// append duplicate name or host bytes instead of reusing them.
    /// </summary>
    public void TrimExcess()
    {
        // Leave a little room for the next incremental data version. This avoids a second O(n)
        // copy for every normal poll while preventing the high-water mark caused by an initial
        // capacity estimate.
        var target = CapacityWithUpdateHeadroom(_entries.Count);
        // Shrinks only when capacity exceeds the headroom target by more than a quarter; for
        // 10,000 rows the target is 10,100, so capacity is cut only above 12,625.
        if (_entries.Capacity > target + target / 4)
            _entries.Capacity = target;
        // Runs before _hosts.TrimExcess because it may replace _hosts; the trim below then applies
        // to the replacement pool.
        CompactIpv4Hosts();
        // After this call GUID inserts and removals shift sorted arrays instead of using a
        // dictionary.
        _guidIndex.Compact(target);
        _textIndex.TrimExcess();
        _textIds.TrimExcess();
        _games.TrimExcess();
        _names.TrimExcess();
        _states.TrimExcess();
        _regions.TrimExcess();
        _maps.TrimExcess();
        _hosts.TrimExcess();
    }

    private static int CapacityWithUpdateHeadroom(int count)
    {
        if (count == 0) return 0;
        // Adds 1% headroom bounded to 16..4096 slots: 500 rows give 516, 10,000 give 10,100,
        // 1,000,000 give 1,004,096; checked arithmetic throws rather than wrap.
        return checked(count + Math.Min(4096, Math.Max(16, count / 100)));
    }

    /// <summary>
    /// Interns every string of the summary into the pools, then replaces the row in place when the
    /// identity is known or appends it and indexes its new position; pool values of a replaced row
    /// are not released, so pools only grow.
    /// </summary>
    public void AddOrUpdate(ServerSummary server)
    {
        ArgumentNullException.ThrowIfNull(server);
        // An id that parses as a GUID is keyed by the GUID value, so differently formatted
        // spellings of the same GUID address the same row.
        var identity = Identity.Parse(server.Id);
        var entry = CreateEntry(identity, server);
        if (TryGetIndex(identity, out var index))
        {
            _entries[index] = entry;
        }
        else
        {
            var newIndex = _entries.Count;
            _entries.Add(entry);
            AddIndex(identity, newIndex);
        }
        // Any row change may alter the distinct game, region or map lists.
        InvalidateDistinctCaches();
    }

    /// <summary>
    /// Inserts a parsed server without first materializing a transient ServerSummary.
    /// The caller must provide strings already interned by this catalogue instance.
    /// </summary>
    internal void AddOrUpdateParsed(
        Guid id,
        string? textId,
        int game,
        int name,
        int state,
        int region,
        int map,
        int players,
        int maxPlayers,
        int endpointHost,
        int gamePort,
        int? queryPort,
        bool verified,
        bool modded,
        int modCount,
        DayZServerTags tags = DayZServerTags.None,
        int? queuedPlayers = null)
    {
        // A null textId selects the GUID identity; otherwise the row is keyed by the text and the
        // GUID argument is ignored.
        var identity = textId is null
            ? new Identity(id, "", true)
            : new Identity(Guid.Empty, textId, false);
        // Parsed endpoints are already interned host indexes; a negative index means the
        // server has no endpoint.
        var flags = (byte)((verified ? VerifiedFlag : (byte)0) | (modded ? ModdedFlag : (byte)0));
        // Name, map and host are stored as given, so they must be indexes returned by this
        // instance's Intern methods; game, state and region are clamped into 0..65535.
        var entry = new Entry(
            identity.Guid,
            identity.IsGuid ? -1 : _textIds.Add(identity.Text),
            ToPoolIndex(game),
            name,
            ToPoolIndex(state),
            ToPoolIndex(region),
            map,
            endpointHost,
            ToU16(players),
            ToU16(maxPlayers),
            endpointHost >= 0 ? ToU16(gamePort) : (ushort)0,
            endpointHost >= 0 ? ToQueryPort(queryPort) : NoQueryPort,
            ToModCount(modCount),
            flags,
            (byte)tags,
            ToQueue(queuedPlayers));
        if (TryGetIndex(identity, out var index))
        {
            _entries[index] = entry;
        }
        else
        {
            var newIndex = _entries.Count;
            _entries.Add(entry);
            AddIndex(identity, newIndex);
        }
        InvalidateDistinctCaches();
    }

    /// <summary>
    /// These return pool indexes for AddOrUpdateParsed; the reader overloads intern straight from
    /// the JSON token.
    /// </summary>
    internal int InternGame(string value) => _games.Add(value);
    internal int InternGame(ref Utf8JsonReader reader) => _games.Add(ref reader);
    internal int InternName(string value) => _names.Add(value);
    internal int InternName(ref Utf8JsonReader reader) => _names.Add(ref reader);
    internal int InternState(string value) => _states.Add(value);
    internal int InternState(ref Utf8JsonReader reader) => _states.Add(ref reader);
    internal int InternRegion(string value) => _regions.Add(value);
    internal int InternRegion(ref Utf8JsonReader reader) => _regions.Add(ref reader);
    internal int InternMap(string value) => _maps.Add(value);
    internal int InternMap(ref Utf8JsonReader reader) => _maps.Add(ref reader);
    internal int InternHost(string value) => _hosts.Add(value);
    internal int InternHost(ref Utf8JsonReader reader) => _hosts.Add(ref reader);

    /// <summary>
    /// Removal swaps the last row into the freed slot: removing position 2 of 5 moves the row at 4
    /// to 2, re-points its identity to 2 and drops the tail, so no other row moves.
    /// </summary>
    public bool Remove(string id)
    {
        var identity = Identity.Parse(id);
        if (!TryGetIndex(identity, out var remove))
            return false;

        // The removed identity is unindexed first so the later SetIndex for the moved row cannot
        // collide with it.
        RemoveIndex(identity);
        var last = _entries.Count - 1;
        // When the removed row is already last, only the tail is dropped and no identity needs
        // re-pointing.
        if (remove != last)
        {
            var replacement = _entries[last];
            _entries[remove] = replacement;
            SetIndex(GetIdentity(replacement), remove);
        }
        _entries.RemoveAt(last);
        InvalidateDistinctCaches();
        return true;
    }

    /// <summary>
    /// Builds a fresh ServerSummary from the packed row; edits to it do not flow back into the
    /// catalogue.
    /// </summary>
    public bool TryGet(string id, out ServerSummary? server)
    {
        if (TryGetIndex(Identity.Parse(id), out var index))
        {
            server = Materialize(_entries[index]);
            return true;
        }
        server = null;
        return false;
    }

    /// <summary>
    /// Finds a currently advertised game endpoint by its query port and host. The
    /// query port exists only on ServerEndpoint.
    /// </summary>
    public bool TryFindByQueryEndpoint(string host, int queryPort, out ServerSummary? server)
    {
        server = null;
        // Ports 0 or below, and 65535 or above (the NoQueryPort sentinel), can never match a
        // stored query port.
        if (string.IsNullOrWhiteSpace(host) || queryPort is <= 0 or >= NoQueryPort)
            return false;

        host = host.Trim();
        var expectedPort = (ushort)queryPort;
        // The host is parsed once here so packed IPv4 rows can be compared as integers inside the
        // loop.
        var hasIp = TryParseIPv4(host, out var expectedIp);
        var entries = CollectionsMarshal.AsSpan(_entries);
        // Linear scan over all rows; the first row in list order that matches is returned.
        for (var i = 0; i < entries.Length; i++)
        {
            var candidate = entries[i];
            if (candidate.QueryPort != expectedPort || !HasEndpoint(candidate))
                continue;
            if (((candidate.Flags & HostIsIpv4Flag) != 0
                    ? hasIp && candidate.Host == unchecked((int)expectedIp)
                    : string.Equals(GetHostString(candidate), host, StringComparison.OrdinalIgnoreCase)))
            {
                server = Materialize(candidate);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Valid for 0..Count-1; because Remove relocates rows, an index taken before a removal may
    /// refer to a different server afterwards.
    /// </summary>
    public ServerSummary GetAt(int index) => Materialize(_entries[index]);

    /// <summary>
    /// Emits one row in the JSON shape, leaving out fields that carry their default so the output
    /// stays small.
    /// </summary>
    public void WriteJson(Utf8JsonWriter writer, int index)
    {
        ArgumentNullException.ThrowIfNull(writer);
        var entry = _entries[index];
        writer.WriteStartObject();
        // A GUID identity is written through the writer's GUID overload, which gives the standard
        // hyphenated form.
        if (entry.TextId < 0)
            writer.WriteString("Id", entry.Id);
        else
            writer.WriteString("Id", _textIds[entry.TextId]);
        // Preserve the wire contract's defaults: absent GameId/State means dayz/online.
        if (!IsDefaultGame(_games[entry.Game]))
            writer.WriteString("GameId", _games[entry.Game]);
        // Copies the stored UTF-8 bytes directly, without creating a string.
        writer.WriteString("Name", _names.GetUtf8(entry.Name));
        if (!IsDefaultState(_states[entry.State]))
            writer.WriteString("State", _states[entry.State]);
        writer.WriteString("Region", _regions[entry.Region]);
        writer.WriteString("Map", _maps[entry.Map]);
        writer.WriteNumber("Players", entry.Players);
        writer.WriteNumber("MaxPlayers", entry.MaxPlayers);
        // The whole Endpoint object is left out when the row has no host.
        if (HasEndpoint(entry))
        {
            writer.WriteStartObject("Endpoint");
            writer.WriteString("Host", GetHostString(entry));
            writer.WriteNumber("GamePort", entry.GamePort);
            if (entry.QueryPort != NoQueryPort)
                writer.WriteNumber("QueryPort", entry.QueryPort);
            writer.WriteEndObject();
        }
        if ((entry.Flags & VerifiedFlag) != 0)
            writer.WriteBoolean("Verified", true);
        if ((entry.Flags & ModdedFlag) != 0)
            writer.WriteBoolean("Modded", true);
        if (entry.ModCount > 0)
            writer.WriteNumber("ModCount", entry.ModCount);
        if (entry.Tags != 0)
            writer.WriteNumber("Tags", entry.Tags);
        // NoQueue means no queue value was known, so QueuedPlayers is left out rather than written
        // as 65535.
        if (entry.Queue != NoQueue)
            writer.WriteNumber("QueuedPlayers", entry.Queue);
        writer.WriteEndObject();
    }

    /// <summary>Writes a compact, versioned binary cache without serializing a server object per row.</summary>
    public void WritePacked(Stream stream, DateTimeOffset savedAt)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // leaveOpen keeps the caller's stream usable after the writer is disposed.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(PackedMagic);
        writer.Write(PackedFormatVersion);
        // The save time is stored as Unix milliseconds, so sub-millisecond precision and the
        // original offset are not kept.
        writer.Write(savedAt.ToUnixTimeMilliseconds());
        writer.Write(_entries.Count);
        // Pool order here must match ReadPacked: games, states, regions, maps, names, hosts, text
        // ids, then rows.
        _games.WritePacked(writer);
        _states.WritePacked(writer);
        _regions.WritePacked(writer);
        _maps.WritePacked(writer);
        _names.WritePacked(writer);

        // Emit a compact host pool. Packed IPv4 endpoints are written back as dotted text and
        // stored once per distinct host rather than once per row.
        var packedHosts = new Utf8BlobPool(_entries.Count);
        // The rented array may be longer than Count; only the first Count slots are written and
        // read.
        var entryHosts = ArrayPool<int>.Shared.Rent(Math.Max(1, _entries.Count));
        try
        {
            for (var i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                // Rows without an endpoint get -1, which is what HasEndpoint treats as "no host"
                // after loading.
                entryHosts[i] = HasEndpoint(entry) ? InternPackedHost(entry, packedHosts) : -1;
            }

            packedHosts.WritePacked(writer);
            _textIds.WritePacked(writer);

            for (var i = 0; i < _entries.Count; i++)
                _entries[i].WritePacked(writer, entryHosts[i]);
        }
        finally
        {
            ArrayPool<int>.Shared.Return(entryHosts);
        }
        // Flushes buffered bytes into the caller's stream before the writer is disposed.
        writer.Flush();
    }

    public static (CompactServerCatalogue Catalogue, DateTimeOffset SavedAt) ReadPacked(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        // A short stream yields fewer bytes than the magic, which also fails this comparison.
        if (!reader.ReadBytes(PackedMagic.Length).AsSpan().SequenceEqual(PackedMagic))
            throw new InvalidDataException("Catalogue cache did not start with the packed magic header.");
        var version = reader.ReadByte();
        if (version is < 1 or > PackedFormatVersion)
            throw new InvalidDataException($"Unsupported packed catalogue version {version}.");
        // Times come back with a zero offset, since only Unix milliseconds were stored.
        var savedAt = DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64());
        var count = reader.ReadInt32();
        // Negative counts and counts above the preallocation limit are rejected before anything is
        // allocated.
        if (count < 0 || count > MaximumPreallocation)
            throw new InvalidDataException("Packed catalogue count is out of range.");
        var catalogue = new CompactServerCatalogue(count);
        catalogue._games.ReadPacked(reader);
        catalogue._states.ReadPacked(reader);
        catalogue._regions.ReadPacked(reader);
        catalogue._maps.ReadPacked(reader);
        catalogue._names.ReadPacked(reader);
        // Packed rows never carry the IPv4 flag, so every Host in a freshly loaded catalogue is an
        // index into this text pool until TrimExcess packs them again.
        catalogue._hosts.ReadPacked(reader);
        catalogue._textIds.ReadPacked(reader);
        for (var i = 0; i < count; i++)
        {
            // Older versions read fewer trailing bytes per row; see Entry.ReadPacked.
            var entry = Entry.ReadPacked(reader, version);
            // Each row is checked against the pools that have just been read, so a cache pointing
            // past the end of a pool fails here instead of during a later lookup.
            if (!catalogue.HasValidPoolIndexes(entry))
                throw new InvalidDataException("Packed catalogue entry references a missing pool value.");
            catalogue._entries.Add(entry);
            // The GUID index is still in its dictionary form here, so a cache holding two rows
            // with the same identity throws from the dictionary Add.
            catalogue.AddIndex(catalogue.GetIdentity(entry), i);
        }
        return (catalogue, savedAt);
    }

    /// <summary>
    /// Materializes every row in current list order.
    /// </summary>
    public IReadOnlyList<ServerSummary> ToList()
    {
        var items = new List<ServerSummary>(_entries.Count);
        foreach (var entry in _entries)
            items.Add(Materialize(entry));
        return items;
    }

    public CataloguePoolSizes PoolSizes => new(
        _textIds.Count,
        _games.Count,
        _names.Count,
        _states.Count,
        _regions.Count,
        _maps.Count,
        _hosts.Count);

    /// <summary>
    /// The result is shared until the next mutation; repeated calls return the same list instance.
    /// </summary>
    public IReadOnlyList<string> GetGames() =>
        _cachedGames ??= GetDistinctValues(entry => _games[entry.Game]);

    public IReadOnlyList<string> GetRegions() =>
        _cachedRegions ??= GetDistinctValues(entry => _regions[entry.Region]);

    public IReadOnlyList<string> GetMaps() =>
        _cachedMaps ??= GetDistinctValues(entry => _maps[entry.Map]);

    public IReadOnlyList<ServerSummary> Filter(
        string? search,
        IReadOnlySet<string> favoriteIds,
        IReadOnlyList<string> recentIds,
        CatalogueFilter filter,
        int maxResults = 8_000)
    {
        // Values below 1 become 1, so at least one row can always be returned.
        maxResults = Math.Max(1, maxResults);
        var query = CatalogueSearch.Query.Create(search);
        // Favourites and recent ids are parsed into GUID and text sets once so each row check is a
        // hash lookup.
        var favorites = IdentitySet.Create(favoriteIds);
        var recent = IdentityRanks.Create(recentIds);
        var comparer = new EntryComparer(this, filter, favorites, recent);

        // Keep an exact top-window instead of materializing and sorting every matching
        // entry. The queue head is the comparison-worst retained row.
        var topIds = new PriorityQueue<int, int>(Comparer<int>.Create((left, right) => -comparer.Compare(left, right)));
        for (var i = 0; i < _entries.Count; i++)
        {
            var entry = _entries[i];
            var identity = GetIdentity(entry);
            // Game, region and map filters are skipped when blank and otherwise compared
            // case-insensitively.
            if (!string.IsNullOrWhiteSpace(filter.GameId)
                && !string.Equals(_games[entry.Game], filter.GameId, StringComparison.OrdinalIgnoreCase))
                continue;
            if (filter.View == CatalogueView.Favorites && !favorites.Contains(identity))
                continue;
            // Only rows listed in recentIds pass in the Recent view; EntryComparer depends on this
            // because it looks up recent ranks without checking membership.
            if (filter.View == CatalogueView.Recent && !recent.Contains(identity))
                continue;
            // With a search query, a row passes when the name, map, region or host text matches.
            if (!query.IsEmpty
                && !NameMatchesQuery(query, entry.Name)
                && !query.MatchesText(_maps[entry.Map])
                && !query.MatchesText(_regions[entry.Region])
                && !HostMatchesQuery(query, entry))
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(filter.Region)
                && !string.Equals(_regions[entry.Region], filter.Region, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(filter.Map)
                && !string.Equals(_maps[entry.Map], filter.Map, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A row counts as modded when either the flag is set or it reports at least one mod.
            var modded = (entry.Flags & ModdedFlag) != 0 || entry.ModCount > 0;
            if (filter.ServerType == CatalogueServerType.Vanilla && modded)
                continue;
            if (filter.ServerType == CatalogueServerType.Modded && !modded)
                continue;
            if (filter.HasPlayers && entry.Players <= 0)
                continue;
            // A row with MaxPlayers 0 never has free slots; with 40 of 40 players it is full and
            // excluded.
            if (filter.HasAvailableSlots && (entry.MaxPlayers <= 0 || entry.Players >= entry.MaxPlayers))
                continue;
            if (filter.VerifiedOnly && (entry.Flags & VerifiedFlag) == 0)
                continue;
            // Tag checks receive the verified bit too, so tag filtering can take it into account.
            if (!CatalogueSearch.PassesServerTags((entry.Flags & VerifiedFlag) != 0, (DayZServerTags)entry.Tags, filter))
                continue;

            // The row position is both element and priority; ordering comes from the comparer
            // applied to the priority.
            topIds.Enqueue(i, i);
            // With maxResults 2 and three matches, the third enqueue makes Count 3 and the worst
            // of the three is dequeued.
            if (topIds.Count > maxResults)
                topIds.Dequeue();
        }

        // The queue's internal order is heap order, so the kept rows are sorted again, best first,
        // before materializing.
        var sortedIds = topIds.UnorderedItems.Select(item => item.Element).ToList();
        sortedIds.Sort(comparer);
        return sortedIds.Select(index => Materialize(_entries[index])).ToList();
    }

    /// <summary>
    /// Decodes the stored UTF-8 name into chars only for matching, without allocating a string.
    /// </summary>
    private bool NameMatchesQuery(CatalogueSearch.Query query, int nameIndex)
    {
        var utf8 = _names.GetUtf8(nameIndex);
        // The maximum char count for n UTF-8 bytes is n + 1 here, so names of up to 127 bytes
        // decode on the stack.
        var maxCharacters = Encoding.UTF8.GetMaxCharCount(utf8.Length);
        char[]? pooled = null;
        // Longer names rent a pooled array; it may be larger than needed, so only the written
        // prefix is matched.
        Span<char> buffer = maxCharacters <= Utf8BlobPool.StackDecodeChars
            ? stackalloc char[maxCharacters]
            : (pooled = ArrayPool<char>.Shared.Rent(maxCharacters));

        try
        {
            var written = Encoding.UTF8.GetChars(utf8, buffer);
            return query.MatchesText(buffer[..written]);
        }
        finally
        {
            // Only a rented array goes back to the pool; stack memory needs no cleanup.
            if (pooled is not null)
                ArrayPool<char>.Shared.Return(pooled);
        }
    }

    /// <summary>
    /// Once a catalogue is fully built (TrimExcess has run), re-encode the text-host pool:
    /// dotted IPv4 strings are packed as UInt32 values and read back as canonical dotted
    /// decimal through FormatIPv4; all other hosts are copied into a fresh pool.
    /// </summary>
    private void CompactIpv4Hosts()
    {
        // Walks the text host pool once, records which hosts parse as dotted IPv4 and copies the
        // rest into a new pool.
        if (_hosts.Count == 0)
            return;

        // Parsed addresses per old host index; null marks a host that stays text.
        var parsedHosts = new uint?[_hosts.Count];
        // New index of each text host in the compacted pool; -1 for hosts that became packed
        // addresses.
        var remaps = new int[_hosts.Count];
        Array.Fill(remaps, -1);
        var compacted = new Utf8BlobPool(_hosts.Count);
        var anyParsed = false;
        for (var oldHost = 0; oldHost < _hosts.Count; oldHost++)
        {
            if (TryParseIPv4(_hosts.GetUtf8(oldHost), out var parsed))
            {
                parsedHosts[oldHost] = parsed;
                anyParsed = true;
            }
            else
            {
                // The new pool is still interning at this point, so equal host text keeps a single
                // copy.
                remaps[oldHost] = compacted.Add(_hosts.GetUtf8(oldHost));
            }
        }
        // When no host parses as IPv4, the current pool and all rows are left unchanged.
        if (!anyParsed)
            return;

        for (var entryIndex = 0; entryIndex < _entries.Count; entryIndex++)
        {
            var entry = _entries[entryIndex];
            // Rows already packed or without an endpoint keep their current Host value.
            if ((entry.Flags & HostIsIpv4Flag) != 0 || entry.Host < 0)
                continue;
            if (parsedHosts[entry.Host] is { } packed)
                _entries[entryIndex] = entry.WithHost(unchecked((int)packed), (byte)(entry.Flags | HostIsIpv4Flag));
            else
                _entries[entryIndex] = entry.WithHost(remaps[entry.Host], (byte)(entry.Flags & ~HostIsIpv4Flag));
        }

        // Only reclaim the originally reserved headroom. Without headroom this returns the
        // buffer unchanged; with headroom it copies once after load/merge, not per query.
        compacted.TrimExcess();
        // The old pool is dropped only after every row has been re-pointed, so no row refers to an
        // index from the wrong pool.
        _hosts = compacted;
    }

    /// <summary>
    /// Returns the row's index in the export pool, turning a packed address back into dotted text
    /// so it is stored as a plain host.
    /// </summary>
    private int InternPackedHost(in Entry entry, Utf8BlobPool pool)
    {
        if ((entry.Flags & HostIsIpv4Flag) != 0)
        {
            Span<char> temporary = stackalloc char[15];
            var length = FormatIPv4((uint)entry.Host, temporary);
            Span<byte> bytes = stackalloc byte[15];
            // Dotted decimal is pure ASCII, so one byte per char.
            var byteLength = Encoding.ASCII.GetBytes(temporary[..length], bytes);
            return pool.Add(bytes[..byteLength]);
        }

        return pool.Add(_hosts.GetUtf8(entry.Host));
    }

    /// <summary>
    /// Produces a new string on each call; packed rows are formatted from the address value.
    /// </summary>
    private string GetHostString(in Entry entry)
    {
        if ((entry.Flags & HostIsIpv4Flag) != 0)
        {
            Span<char> temporary = stackalloc char[15];
            var length = FormatIPv4((uint)entry.Host, temporary);
            return new string(temporary[..length]);
        }
        return _hosts.GetString(entry.Host);
    }

    private static bool HasEndpoint(in Entry entry) =>
        (entry.Flags & HostIsIpv4Flag) != 0 || entry.Host >= 0;

    /// <summary>
    /// Name and Map are compared as unsigned so negative values fail; TextId -1 and a negative Host
    /// pass because they mean a GUID identity and no endpoint, and packed addresses skip the host
    /// check entirely.
    /// </summary>
    private bool HasValidPoolIndexes(in Entry entry) =>
        entry.TextId < _textIds.Count
        && entry.Game < _games.Count
        && (uint)entry.Name < (uint)_names.Count
        && entry.State < _states.Count
        && entry.Region < _regions.Count
        && (uint)entry.Map < (uint)_maps.Count
        && ((entry.Flags & HostIsIpv4Flag) != 0 || entry.Host < _hosts.Count);

    /// <summary>
    /// Packs dotted IPv4 text into the returned int and sets the flag; any other host is interned
    /// as text and the flag is cleared.
    /// </summary>
    private static int EncodeEndpointHost(string host, Utf8BlobPool pool, ref byte flags)
    {
        if (TryParseIPv4(host, out var ip))
        {
            flags |= HostIsIpv4Flag;
            return unchecked((int)ip);
        }

        flags &= unchecked((byte)~HostIsIpv4Flag);
        return pool.Add(host);
    }

    // Produces the canonical dotted decimal text without allocating during ordering or
    // display.
    private static int FormatIPv4(uint ip, Span<char> destination)
    {
        var offset = 0;
        offset = WriteOctet(destination, offset, (byte)(ip >> 24));
        destination[offset++] = '.';
        offset = WriteOctet(destination, offset, (byte)(ip >> 16));
        destination[offset++] = '.';
        offset = WriteOctet(destination, offset, (byte)(ip >> 8));
        destination[offset++] = '.';
        return WriteOctet(destination, offset, (byte)ip);
    }

    /// <summary>
    /// Writes one to three digits without leading zeros: 7 gives "7", 42 gives "42", 200 gives
    /// "200"; returns the next free offset.
    /// </summary>
    private static int WriteOctet(Span<char> destination, int offset, byte value)
    {
        if (value >= 100)
            destination[offset++] = (char)('0' + value / 100);
        if (value >= 10)
            destination[offset++] = (char)('0' + (value / 10) % 10);
        destination[offset++] = (char)('0' + value % 10);
        return offset;
    }

    /// <summary>
    /// Text overload used for caller-supplied hosts; it delegates through the string's UTF-8 bytes.
    /// </summary>
    private static bool TryParseIPv4(string value, out uint ip) =>
        TryParseIPv4(Encoding.UTF8.GetBytes(value), out ip);

    /// <summary>
    /// Accepts exactly four dot-separated groups of one to three decimal digits, each no more than
    /// 255; no sign, spaces, or empty groups.
    /// </summary>
    private static bool TryParseIPv4(ReadOnlySpan<byte> utf8, out uint ip)
    {
        ip = 0;
        if (utf8.IsEmpty || utf8.Length > 15)
            return false;
        uint octet = 0, address = 0;
        var digits = 0;
        var octets = 0;
        foreach (var value in utf8)
        {
            if (value == (byte)'.')
            {
                // Rejects a leading or doubled dot, and a fourth dot.
                if (digits == 0 || octets == 3)
                    return false;
                address = (address << 8) | octet;
                octets++;
                octet = 0;
                digits = 0;
                continue;
            }
            if (value is < (byte)'0' or > (byte)'9')
                return false;
            var digit = (uint)(value - (byte)'0');
            octet = (octet * 10) + digit;
            // Rejected as soon as the running value passes 255, so "256" fails at its third digit.
            if (octet > 255)
                return false;
            digits++;
            // Caps each group at three digits, including leading zeros: "010" is accepted as 10
            // but "0010" fails.
            if (digits > 3)
                return false;
        }
        // A trailing dot or fewer than three dots fails here.
        if (digits == 0 || octets != 3)
            return false;
        ip = (address << 8) | octet;
        return true;
    }

    private void InvalidateDistinctCaches()
    {
        _cachedGames = null;
        _cachedRegions = null;
        _cachedMaps = null;
    }

    /// <summary>
    /// Blank values are skipped and the rest trimmed; when values differ only in case, the first
    /// one met in row order is the one kept.
    /// </summary>
    private IReadOnlyList<string> GetDistinctValues(Func<Entry, string> selector) =>
        _entries
            .Select(selector)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Interns each string of the summary and encodes the endpoint, so the resulting Entry holds
    /// only indexes, counters and flags.
    /// </summary>
    private Entry CreateEntry(Identity identity, ServerSummary server)
    {
        var endpoint = server.Endpoint;
        var flags = (byte)((server.Verified ? VerifiedFlag : (byte)0) |
                           (server.Modded ? ModdedFlag : (byte)0));
        // flags is passed by reference so the encoder can set or clear the IPv4 bit for this row.
        var host = endpoint is null ? -1 : EncodeEndpointHost(endpoint.Host, _hosts, ref flags);
        return new Entry(
            identity.Guid,
            identity.IsGuid ? -1 : _textIds.Add(identity.Text),
            ToPoolIndex(_games.Add(server.GameId)),
            _names.Add(server.Name),
            ToPoolIndex(_states.Add(server.State)),
            ToPoolIndex(_regions.Add(server.Region)),
            _maps.Add(server.Map),
            host,
            ToU16(server.Players),
            ToU16(server.MaxPlayers),
            endpoint is null ? (ushort)0 : ToU16(endpoint.GamePort),
            endpoint is null ? NoQueryPort : ToQueryPort(endpoint.QueryPort),
            ToModCount(server.ModCount),
            flags,
            (byte)server.Tags,
            ToQueue(server.QueuedPlayers));
    }

    /// <summary>
    /// Rebuilds a ServerSummary from pool values; the queue and query-port sentinels become null
    /// again.
    /// </summary>
    private ServerSummary Materialize(Entry entry) => new(
        GetIdentity(entry).ToString(),
        _names.GetString(entry.Name),
        _states[entry.State],
        _regions[entry.Region],
        _maps[entry.Map],
        entry.Players,
        entry.MaxPlayers,
        HasEndpoint(entry)
            ? new ServerEndpoint(
                GetHostString(entry),
                entry.GamePort,
                entry.QueryPort == NoQueryPort ? null : entry.QueryPort)
            : null,
        (entry.Flags & VerifiedFlag) != 0,
        (entry.Flags & ModdedFlag) != 0,
        entry.ModCount,
        _games[entry.Game],
        (DayZServerTags)entry.Tags,
        entry.Queue == NoQueue ? null : entry.Queue);

    /// <summary>
    /// A non-negative TextId means a text identity; otherwise the row's GUID is the identity.
    /// </summary>
    private Identity GetIdentity(Entry entry) => entry.TextId >= 0
        ? new Identity(Guid.Empty, _textIds[entry.TextId], false)
        : new Identity(entry.Id, "", true);

    /// <summary>
    /// GUID and text identities use separate indexes, so a text id and a GUID id never collide.
    /// </summary>
    private bool TryGetIndex(Identity identity, out int index) =>
        identity.IsGuid ? _guidIndex.TryGet(identity.Guid, out index)
                        : _textIndex.TryGetValue(identity.Text, out index);

    private void AddIndex(Identity identity, int index)
    {
        if (identity.IsGuid)
            _guidIndex.Add(identity.Guid, index);
        else
            _textIndex.Add(identity.Text, index);
    }

    /// <summary>
    /// Used when Remove relocates a row; updates the position of an identity that is already
    /// indexed.
    /// </summary>
    private void SetIndex(Identity identity, int index)
    {
        if (identity.IsGuid)
            _guidIndex.Set(identity.Guid, index);
        else
            _textIndex[identity.Text] = index;
    }

    private void RemoveIndex(Identity identity)
    {
        if (identity.IsGuid)
            _guidIndex.Remove(identity.Guid);
        else
            _textIndex.Remove(identity.Text);
    }

    /// <summary>
    /// Out-of-range counts and ports are clamped rather than rejected: -3 becomes 0 and 70,000
    /// becomes 65,535.
    /// </summary>
    private static ushort ToU16(int value) => (ushort)Math.Clamp(value, 0, ushort.MaxValue);
    private static ushort ToPoolIndex(int value) => (ushort)Math.Clamp(value, 0, ushort.MaxValue);
    private static ushort ToQueryPort(int? queryPort) =>
        queryPort is >= 0 ? ToU16(queryPort.Value) : NoQueryPort;
    private const ushort NoQueue = ushort.MaxValue;
    private static ushort ToQueue(int? queued) =>
        queued is >= 0 ? (ushort)Math.Min(queued.Value, NoQueue - 1) : NoQueue;
    private static byte ToModCount(int value) => (byte)Math.Clamp(value, 0, byte.MaxValue);
    /// <summary>
    /// Matches the defaults that WriteJson leaves out; the comparison ignores case.
    /// </summary>
    private static bool IsDefaultGame(string game) =>
        string.Equals(game, "dayz", StringComparison.OrdinalIgnoreCase);
    private static bool IsDefaultState(string state) =>
        string.Equals(state, "online", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One packed row: string-valued fields are pool indexes, and Host is either a pool index or a
    /// packed IPv4 address depending on HostIsIpv4Flag.
    /// </summary>
    private readonly struct Entry
    {
        public Entry(
            Guid id,
            int textId,
            ushort game,
            int name,
            ushort state,
            ushort region,
            int map,
            int host,
            ushort players,
            ushort maxPlayers,
            ushort gamePort,
            ushort queryPort,
            byte modCount,
            byte flags,
            byte tags = 0,
            ushort queue = NoQueue)
        {
            Id = id;
            TextId = textId;
            Name = name;
            Host = host;
            Map = map;
            Players = players;
            MaxPlayers = maxPlayers;
            GamePort = gamePort;
            QueryPort = queryPort;
            Game = game;
            State = state;
            Region = region;
            ModCount = modCount;
            Flags = flags;
            Tags = tags;
            Queue = queue;
        }

        public readonly Guid Id;
        /// <summary>
        /// Index into _textIds, or -1 when the identity is the GUID in Id.
        /// </summary>
        public readonly int TextId;
        public readonly int Name;
        /// <summary>
        /// Negative without the IPv4 flag means the row has no endpoint.
        /// </summary>
        public readonly int Host;
        public readonly int Map;
        public readonly ushort Players;
        public readonly ushort MaxPlayers;
        public readonly ushort GamePort;
        public readonly ushort QueryPort;
        public readonly ushort Game;
        public readonly ushort State;
        public readonly ushort Region;
        public readonly byte ModCount;
        public readonly byte Flags;
        public readonly byte Tags;
        /// <summary>
        /// NoQueue means no queue length is known.
        /// </summary>
        public readonly ushort Queue;

        /// <summary>
        /// Copies every field except Host and Flags, which change together when hosts are
        /// compacted.
        /// </summary>
        public Entry WithHost(int host, byte flags) => new(
            Id, TextId, Game, Name, State, Region, Map, host,
            Players, MaxPlayers, GamePort, QueryPort, ModCount, flags, Tags, Queue);

        /// <summary>
        /// Writes the fixed row layout: 16 GUID bytes, four int32 indexes, seven uint16 values,
        /// three bytes and the uint16 queue, in exactly the order ReadPacked reads them.
        /// </summary>
        public void WritePacked(BinaryWriter writer, int packedHost)
        {
            Span<byte> id = stackalloc byte[16];
            // GUID bytes are written in the layout that new Guid(byte[]) reads back.
            Id.TryWriteBytes(id);
            writer.Write(id);
            writer.Write(TextId);
            writer.Write(Name);
            writer.Write(packedHost);
            writer.Write(Map);
            writer.Write(Players);
            writer.Write(MaxPlayers);
            writer.Write(GamePort);
            writer.Write(QueryPort);
            writer.Write(Game);
            writer.Write(State);
            writer.Write(Region);
            writer.Write(ModCount);
            // The IPv4 bit is cleared because packedHost is always an index into the text host
            // pool being written.
            writer.Write((byte)(Flags & ~HostIsIpv4Flag));
            writer.Write(Tags);
            writer.Write(Queue);
        }

        /// <summary>
        /// Reads the layout written by WritePacked; the default version assumes the newest layout
        /// with tags and queue.
        /// </summary>
        public static Entry ReadPacked(BinaryReader reader, byte version = PackedFormatVersion)
        {
            var id = reader.ReadBytes(16);
            // A short read of the GUID bytes is reported as truncation; later fields rely on
            // BinaryReader throwing at end of stream.
            if (id.Length != 16)
                throw new EndOfStreamException("Packed catalogue entry truncated.");
            var guid = new Guid(id);
            var textId = reader.ReadInt32();
            var name = reader.ReadInt32();
            var host = reader.ReadInt32();
            var map = reader.ReadInt32();
            var players = reader.ReadUInt16();
            var maxPlayers = reader.ReadUInt16();
            var gamePort = reader.ReadUInt16();
            var queryPort = reader.ReadUInt16();
            var game = reader.ReadUInt16();
            var state = reader.ReadUInt16();
            var region = reader.ReadUInt16();
            var modCount = reader.ReadByte();
            var flags = reader.ReadByte();
            // Rows from older versions get no tags and an unknown queue.
            var tags = version >= 2 ? reader.ReadByte() : (byte)0;
            var queue = version >= 3 ? reader.ReadUInt16() : NoQueue;
            return new Entry(
                guid,
                textId,
                game,
                name,
                state,
                region,
                map,
                host,
                players,
                maxPlayers,
                gamePort,
                queryPort,
                modCount,
                flags,
                tags,
                queue);
        }
    }

    private readonly record struct Identity(Guid Guid, string Text, bool IsGuid)
    {
        /// <summary>
        /// Anything that does not parse as a GUID, including empty text, becomes a text identity.
        /// </summary>
        public static Identity Parse(string value) =>
            Guid.TryParse(value, out var guid)
                ? new Identity(guid, "", true)
                : new Identity(Guid.Empty, value, false);

        /// <summary>
        /// GUIDs print in the hyphenated "D" form, so output may differ from the caller's spelling.
        /// </summary>
        public override string ToString() => IsGuid ? Guid.ToString("D") : Text;
    }

    /// <summary>
    /// Identity lookup needs O(1) inserts across full catalogue imports. Keep a Guid dictionary
    /// while mutating, then freeze it into a sorted compact key array with int32 positions.
    /// Sorted BinarySearch preserves a compact key array plus a valid entry position for every
    /// guid key; later membership changes insert into or remove from the sorted arrays.
    /// </summary>
    private sealed class GuidIndex
    {
        // Singular field storage switches between mutable and sorted representations.
        private Dictionary<Guid, int>? _mutable;
        /// <summary>
        /// Sorted GUIDs after freezing, searched with BinarySearch.
        /// </summary>
        private Guid[]? _keys;
        /// <summary>
        /// Entry positions aligned element by element with _keys.
        /// </summary>
        private int[]? _slots;

        /// <summary>
        /// Starts in mutable dictionary form; Compact is the only way to switch to the sorted form.
        /// </summary>
        public GuidIndex(int capacity) => _mutable = new(capacity);

        public void EnsureCapacity(int capacity) => _mutable?.EnsureCapacity(capacity);

        /// <summary>
        /// Uses the dictionary while mutable, otherwise binary-searches the sorted keys and returns
        /// the aligned slot.
        /// </summary>
        public bool TryGet(Guid id, out int index)
        {
            if (_mutable is not null)
                return _mutable.TryGetValue(id, out index);
            if (_keys is null || _slots is null)
            {
                index = 0;
                return false;
            }

            var search = Array.BinarySearch(_keys, id);
            if (search < 0)
            {
                index = 0;
                return false;
            }
            index = _slots[search];
            return true;
        }

        /// <summary>
        /// In sorted form an existing key is overwritten instead of rejected, unlike the
        /// dictionary's Add.
        /// </summary>
        public void Add(Guid id, int index)
        {
            if (_mutable is not null)
            {
                _mutable.Add(id, index);
                return;
            }
            Insert(id, index);
        }

        /// <summary>
        /// Updates the position of a known key, or inserts it when absent.
        /// </summary>
        public void Set(Guid id, int index)
        {
            if (_mutable is not null)
            {
                _mutable[id] = index;
                return;
            }
            if (_keys is null || _slots is null)
            {
                Insert(id, index);
                return;
            }

            var search = Array.BinarySearch(_keys, id);
            if (search >= 0)
                _slots[search] = index;
            else
                Insert(id, index);
        }

        /// <summary>
        /// Closes the gap by shifting later keys and slots down one place and shrinking both
        /// arrays, which copies the whole array on every removal.
        /// </summary>
        public void Remove(Guid id)
        {
            if (_mutable is not null)
            {
                _mutable.Remove(id);
                return;
            }
            if (_keys is null || _slots is null)
                return;

            var search = Array.BinarySearch(_keys, id);
            if (search < 0)
                return;

            // Number of elements after the removed one; for 5 keys and a hit at 1 that is 3
            // elements shifted left.
            var moved = _keys.Length - search - 1;
            if (moved > 0)
            {
                Array.Copy(_keys, search + 1, _keys, search, moved);
                Array.Copy(_slots, search + 1, _slots, search, moved);
            }
            Array.Resize(ref _keys, _keys.Length - 1);
            Array.Resize(ref _slots, _slots.Length - 1);
        }

        /// <summary>
        /// Freezes the dictionary into sorted arrays and discards it; later calls do nothing
        /// because _mutable is already null.
        /// </summary>
        public void Compact(int capacity)
        {
            if (_mutable is null)
                return;
            if (_mutable.Count == 0)
            {
                // An empty index still freezes, so lookups use the sorted path and return false.
                _keys = [];
                _slots = [];
                _mutable = null;
                return;
            }

            _keys = new Guid[_mutable.Count];
            _slots = new int[_mutable.Count];
            var write = 0;
            foreach (var pair in _mutable)
            {
                _keys[write] = pair.Key;
                _slots[write] = pair.Value;
                write++;
            }
            // Sorts the keys and moves each slot with its key, keeping the two arrays aligned.
            Array.Sort(_keys, _slots);
            _mutable = null;
        }

        /// <summary>
        /// Keeps the arrays sorted: overwrites an existing key's slot, otherwise grows both arrays
        /// by one and shifts larger keys up.
        /// </summary>
        private void Insert(Guid id, int index)
        {
            _keys ??= [];
            _slots ??= [];
            var search = _keys.Length == 0 ? -1 : Array.BinarySearch(_keys, id);
            if (search >= 0)
            {
                _slots[search] = index;
                return;
            }

            // A miss returns the bitwise complement of the insertion point; ~(-3) gives position
            // 2.
            var position = search < 0 ? ~search : search;
            var grownKeys = _keys;
            var grownSlots = _slots;
            // Grows by exactly one element, so each insertion copies the whole array.
            Array.Resize(ref grownKeys, grownKeys.Length + 1);
            Array.Resize(ref grownSlots, grownSlots.Length + 1);
            var moved = grownKeys.Length - position - 1;
            if (moved > 0)
            {
                Array.Copy(grownKeys, position, grownKeys, position + 1, moved);
                Array.Copy(grownSlots, position, grownSlots, position + 1, moved);
            }
            grownKeys[position] = id;
            grownSlots[position] = index;
            _keys = grownKeys;
            _slots = grownSlots;
        }
    }

    private sealed partial class Utf8BlobPool
    {
        // Names up to 128 chars decode on the stack; longer outliers use ArrayPool.
        internal const int StackDecodeChars = 128;

        // A UTF-8-only pool for server names and hosts. The blob is a single byte array with
        // offset/length lists, and the hash-bucket side arrays are allocated only when
        // Add is called. Read/probe-only pools never consume intern memory.
        private const int AverageUtf8Bytes = 24;
        /// <summary>
        /// All strings concatenated back to back; entries are described by _offsets and _lengths.
        /// </summary>
        private byte[] _blob;
        /// <summary>
        /// Bytes of _blob in use; everything after it is spare capacity.
        /// </summary>
        private int _used;
        private readonly List<int> _offsets;
        private readonly List<int> _lengths;
        /// <summary>
        /// Per hash bucket, the most recently linked item index, or -1 when empty.
        /// </summary>
        private int[]? _buckets;
        /// <summary>
        /// Per item, the next item in the same bucket, or -1 at the end of the chain.
        /// </summary>
        private int[]? _chain;
        /// <summary>
        /// Set false by TrimExcess and never turned back on, so a trimmed pool only appends.
        /// </summary>
        private bool _internEnabled = true;

        public Utf8BlobPool(int capacity = 0)
        {
            capacity = Math.Max(0, capacity);
            _offsets = new(capacity);
            _lengths = new(capacity);
            // Reserves 24 bytes per expected string, never less than 256: a capacity of 10 gives
            // 256 bytes, 1,000 gives 24,000.
            _blob = new byte[Math.Max(256, capacity * AverageUtf8Bytes)];
        }

        public int Count => _offsets.Count;
        /// <summary>
        /// Returned spans point into _blob and become stale once a later Add reallocates it.
        /// </summary>
        public ReadOnlySpan<byte> GetUtf8(int index) => _blob.AsSpan(_offsets[index], _lengths[index]);
        public string GetString(int index) => Encoding.UTF8.GetString(_blob, _offsets[index], _lengths[index]);

        /// <summary>
        /// While interning is on, equal byte sequences return the index already stored; afterwards
        /// every call appends a new item.
        /// </summary>
        public int Add(ReadOnlySpan<byte> utf8)
        {
            if (_internEnabled)
            {
                EnsureInternStarted();
                if (TryFind(utf8, out var existing))
                    return existing;
            }
            return Append(utf8);
        }

        /// <summary>
        /// Drops the hash structures to save memory, which permanently stops interning for this
        /// pool.
        /// </summary>
        public void TrimExcess()
        {
            _internEnabled = false;
            _buckets = null;
            _chain = null;
            var target = CapacityWithUpdateHeadroom(_offsets.Count);
            if (_offsets.Capacity > target + target / 4)
                _offsets.Capacity = target;
            if (_lengths.Capacity > target + target / 4)
                _lengths.Capacity = target;

            // Reallocates only when spare bytes exceed max(256, a quarter of the used bytes); with
            // 1,000 used bytes that means a blob longer than 1,256.
            if (_blob.Length > _used + Math.Max(256, _used / 4))
            {
                var trimmed = new byte[Math.Max(_used, 0)];
                if (_used > 0)
                    Buffer.BlockCopy(_blob, 0, trimmed, 0, _used);
                _blob = trimmed;
            }
        }

        /// <summary>
        /// Format: item count, then for each item its int32 length followed by its raw bytes.
        /// </summary>
        public void WritePacked(BinaryWriter writer)
        {
            writer.Write(_offsets.Count);
            for (var i = 0; i < _offsets.Count; i++)
            {
                var length = _lengths[i];
                writer.Write(length);
                writer.Write(_blob, _offsets[i], length);
            }
        }

        /// <summary>
        /// Appends items to whatever the pool already holds; the hash structures are not built
        /// here, only on the first later Add.
        /// </summary>
        public void ReadPacked(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            if (count < 0)
                throw new InvalidDataException("Packed string pool count is negative.");
            // The declared count is capped before reserving, so a huge count cannot allocate
            // memory up front.
            var reserve = Math.Min(count, MaximumPreallocation);
            _offsets.EnsureCapacity(reserve);
            _lengths.EnsureCapacity(reserve);
            EnsureBlobCapacity(reserve * AverageUtf8Bytes);
            for (var i = 0; i < count; i++)
            {
                var length = reader.ReadInt32();
                if (length < 0)
                    throw new InvalidDataException("Packed string length is negative.");
                // Prevents the running byte total from overflowing an int.
                if (length > int.MaxValue - _used)
                    throw new InvalidDataException("Packed string pool is too large.");
                EnsureBlobCapacity(_used + length);
                // A stream may return fewer bytes per read, so reading goes on until length bytes
                // or the stream's end; only a stream that ends early gives fewer.
                if (reader.BaseStream.ReadAtLeast(_blob.AsSpan(_used, length), length, throwOnEndOfStream: false) != length)
                    throw new EndOfStreamException("Packed name bytes truncated.");
                _offsets.Add(_used);
                _lengths.Add(length);
                _used += length;
            }
        }

        /// <summary>
        /// Stores the bytes at the end of the blob and links the new item into its bucket when
        /// hashing has started.
        /// </summary>
        private int Append(ReadOnlySpan<byte> utf8)
        {
            EnsureBlobCapacity(_used + utf8.Length);
            utf8.CopyTo(_blob.AsSpan(_used));
            var index = _offsets.Count;
            _offsets.Add(_used);
            _lengths.Add(utf8.Length);
            _used += utf8.Length;
            if (_internEnabled && _buckets is not null)
                Link(index, Hash(utf8));
            return index;
        }

        private bool TryFind(ReadOnlySpan<byte> utf8, out int index)
        {
            var buckets = _buckets;
            var chain = _chain;
            if (buckets is not null && chain is not null)
            {
                // The hash is cast to unsigned so negative hashes still give a bucket in range.
                var bucketIndex = (int)((uint)Hash(utf8) % (uint)buckets.Length);
                for (var item = buckets[bucketIndex]; item >= 0; item = chain[item])
                {
                    // Hash collisions are resolved by comparing the stored bytes exactly.
                    if (GetUtf8(item).SequenceEqual(utf8))
                    {
                        index = item;
                        return true;
                    }
                }
            }
            index = -1;
            return false;
        }

        /// <summary>
        /// Pushes the item onto the front of its bucket's chain after making sure the arrays are
        /// large enough.
        /// </summary>
        private void Link(int index, int hash)
        {
            EnsureInternCapacity(index + 1);
            var buckets = _buckets!;
            var chain = _chain!;
            var bucketIndex = (int)((uint)hash % (uint)buckets.Length);
            chain[index] = buckets[bucketIndex];
            buckets[bucketIndex] = index;
        }

        /// <summary>
        /// Builds the hash table on the first Add after construction or loading, linking every item
        /// already stored.
        /// </summary>
        private void EnsureInternStarted()
        {
            if (_buckets is not null || !_internEnabled)
                return;
            // Sized for at least eight items so small pools do not resize straight away.
            var count = Math.Max(8, _offsets.Count);
            _buckets = CreateBuckets(count);
            _chain = CreateChain(count);
            for (var i = 0; i < _offsets.Count; i++)
                Link(i, Hash(GetUtf8(i)));
        }

        /// <summary>
        /// Grows the chain by doubling; when the item count exceeds the bucket count, builds a
        /// larger bucket array and relinks older items.
        /// </summary>
        private void EnsureInternCapacity(int count)
        {
            if (_chain is null || _buckets is null)
                return;
            if (count > _chain.Length)
            {
                var grownChain = CreateChain(Math.Max(count, _chain.Length * 2));
                Array.Copy(_chain, grownChain, _chain.Length);
                _chain = grownChain;
            }
            if (count <= _buckets.Length)
                return;

            // Items 0 to count-2 are relinked here; item count-1 is the one Link is about to add
            // itself.
            var buckets = CreateBuckets(count);
            Array.Fill(buckets, -1);
            var existing = Math.Min(_offsets.Count, count) - 1;
            for (var index = 0; index < existing; index++)
            {
                var bucket = (int)((uint)Hash(GetUtf8(index)) % (uint)buckets.Length);
                _chain[index] = buckets[bucket];
                buckets[bucket] = index;
            }
            _buckets = buckets;
        }

        private void EnsureBlobCapacity(int required)
        {
            if (required <= _blob.Length)
                return;
            // Doubles the blob, or grows straight to the required size when that is larger, so
            // appends stay amortized linear.
            var grown = new byte[Math.Max(required, _blob.Length * 2)];
            Buffer.BlockCopy(_blob, 0, grown, 0, _used);
            _blob = grown;
        }

        /// <summary>
        /// Rounds up to a power of two: a capacity of 100 gives 128 buckets, and anything of 8 or
        /// below gives 8.
        /// </summary>
        private static int[] CreateBuckets(int capacity)
        {
            // Power-of-two bucket count of at least eight and at least the requested capacity.
            var size = 8;
            while (size < Math.Max(8, capacity))
                size *= 2;
            var buckets = new int[size];
            Array.Fill(buckets, -1);
            return buckets;
        }

        private static int[] CreateChain(int capacity)
        {
            var chain = new int[capacity];
            Array.Fill(chain, -1);
            return chain;
        }

        /// <summary>
        /// A 32-bit multiply-xor hash over every byte; unchecked so the multiplication wraps
        /// instead of throwing.
        /// </summary>
        private static int Hash(ReadOnlySpan<byte> utf8)
        {
            unchecked
            {
                var value = 2166136261u;
                foreach (var b in utf8)
                    value = (value ^ b) * 16777619u;
                return (int)value;
            }
        }
    }

    private sealed partial class StringPool
    {
        /// <summary>
        /// Values in insertion order; a value's position is its pool index.
        /// </summary>
        private readonly List<string> _values;
        /// <summary>
        /// Reverse lookup used by Add to return an existing index for an exact ordinal match.
        /// </summary>
        private readonly Dictionary<string, int> _indexes;

        public StringPool(int capacity = 0)
        {
            _values = new(capacity);
            _indexes = new(capacity, StringComparer.Ordinal);
        }

        public int Count => _values.Count;
        public string this[int index] => _values[index];

        // Return bounded uint16-compatible values at the call site. Managed indexes still
        // give safe IndexOutOfRange behavior; no pointer-backed field is exposed beyond scans.
        public int Add(string value)
        {
            // Equal strings always map to one index, so a pool never stores the same value twice
            // through Add.
            if (_indexes.TryGetValue(value, out var index))
                return index;
            index = _values.Count;
            _values.Add(value);
            _indexes.Add(value, index);
            return index;
        }

        public void TrimExcess()
        {
            var target = CapacityWithUpdateHeadroom(_values.Count);
            if (_values.Capacity > target + target / 4)
                _values.Capacity = target;
            // EnsureCapacity(0) only reports the current capacity, which decides whether trimming
            // is worthwhile.
            if (_indexes.Count > 0 && _indexes.EnsureCapacity(0) > target + target / 4)
                _indexes.TrimExcess(target);
        }

        /// <summary>
        /// Format: value count, then for each value its UTF-8 byte length and bytes.
        /// </summary>
        public void WritePacked(BinaryWriter writer)
        {
            writer.Write(_values.Count);
            foreach (var value in _values)
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
        }

        /// <summary>
        /// Appends values in stored order, so pool indexes from the cache stay valid.
        /// </summary>
        public void ReadPacked(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            if (count < 0)
                throw new InvalidDataException("Packed string pool count is negative.");
            var reserve = Math.Min(count, MaximumPreallocation);
            _values.EnsureCapacity(reserve);
            _indexes.EnsureCapacity(reserve);
            for (var i = 0; i < count; i++)
            {
                var length = reader.ReadInt32();
                if (length < 0)
                    throw new InvalidDataException("Packed string length is negative.");
                var value = Encoding.UTF8.GetString(reader.ReadBytes(length));
                _values.Add(value);
                // When a cache repeats a value, the value list keeps both positions but lookups by
                // text return the first.
                _indexes.TryAdd(value, i);
            }
        }
    }

    /// <summary>
    /// Splits ids into GUID and text identities using the same parsing as the catalogue, so a
    /// favourite stored in another GUID spelling still matches.
    /// </summary>
    private sealed class IdentitySet
    {
        private readonly HashSet<Guid> _guids = [];
        private readonly HashSet<string> _texts = new(StringComparer.Ordinal);

        public static IdentitySet Create(IEnumerable<string> values)
        {
            var set = new IdentitySet();
            foreach (var value in values)
            {
                var identity = Identity.Parse(value);
                if (identity.IsGuid)
                    set._guids.Add(identity.Guid);
                else
                    set._texts.Add(identity.Text);
            }
            return set;
        }

        public bool Contains(Identity identity) => identity.IsGuid
            ? _guids.Contains(identity.Guid)
            : _texts.Contains(identity.Text);
    }

    private sealed class IdentityRanks
    {
        private readonly Dictionary<Guid, int> _guids = [];
        private readonly Dictionary<string, int> _texts = new(StringComparer.Ordinal);

        /// <summary>
        /// Assigns each id its position in the input as its rank; a repeated id keeps its first,
        /// lower rank.
        /// </summary>
        public static IdentityRanks Create(IEnumerable<string> values)
        {
            var ranks = new IdentityRanks();
            var rank = 0;
            foreach (var value in values)
            {
                var identity = Identity.Parse(value);
                if (identity.IsGuid)
                    ranks._guids.TryAdd(identity.Guid, rank);
                else
                    ranks._texts.TryAdd(identity.Text, rank);
                // The rank advances even for duplicates, so ranks can skip numbers; only their
                // relative order matters.
                rank++;
            }
            return ranks;
        }

        public bool Contains(Identity identity) => identity.IsGuid
            ? _guids.ContainsKey(identity.Guid)
            : _texts.ContainsKey(identity.Text);

        /// <summary>
        /// Throws KeyNotFoundException for ids not in the list; Filter only compares recent rows
        /// when the Recent view uses this.
        /// </summary>
        public int Get(Identity identity) => identity.IsGuid
            ? _guids[identity.Guid]
            : _texts[identity.Text];
    }

    // Comparisons stay on an integer comparer so the generic sort does not box interface calls.
    private sealed class EntryComparer(
        CompactServerCatalogue owner,
        CatalogueFilter filter,
        IdentitySet favorites,
        IdentityRanks recentRanks) : IComparer<int>
    {
        /// <summary>
        /// Orders rows best first: view-specific grouping, then the chosen sort key, then name,
        /// then identity, so no two distinct rows compare equal.
        /// </summary>
        public int Compare(int leftIndex, int rightIndex)
        {
            var left = owner._entries[leftIndex];
            var right = owner._entries[rightIndex];
            var leftIdentity = owner.GetIdentity(left);
            var rightIdentity = owner.GetIdentity(right);

            // In the Recent view a lower rank, meaning earlier in recentIds, sorts first.
            if (filter.View == CatalogueView.Recent)
            {
                var recent = recentRanks.Get(leftIdentity).CompareTo(recentRanks.Get(rightIdentity));
                if (recent != 0)
                    return recent;
            }
            else if (filter.View == CatalogueView.All)
            {
                // Operands are swapped so true sorts before false: favourites come first in the
                // default view.
                var favorite = favorites.Contains(rightIdentity).CompareTo(favorites.Contains(leftIdentity));
                if (favorite != 0)
                    return favorite;
            }

            // Name, map and region sort ascending ignoring case; mods and the default player count
            // sort descending, so 40 players come before 12.
            var primary = filter.Sort switch
            {
                CatalogueSort.Name => owner._names.CompareOrdinalIgnoreCase(left.Name, right.Name),
                CatalogueSort.Map => StringComparer.OrdinalIgnoreCase.Compare(owner._maps[left.Map], owner._maps[right.Map]),
                CatalogueSort.Region => StringComparer.OrdinalIgnoreCase.Compare(owner._regions[left.Region], owner._regions[right.Region]),
                CatalogueSort.Mods => right.ModCount.CompareTo(left.ModCount),
                _ => right.Players.CompareTo(left.Players)
            };
            if (primary != 0)
                return primary;

            // Name breaks ties of the primary key, so servers with equal player counts appear
            // alphabetically.
            var name = owner._names.CompareOrdinalIgnoreCase(left.Name, right.Name);
            if (name != 0)
                return name;

            if (leftIdentity.IsGuid && rightIdentity.IsGuid)
            {
                Span<byte> leftBytes = stackalloc byte[16];
                Span<byte> rightBytes = stackalloc byte[16];
                // Big-endian bytes make the comparison follow the GUID's written hex order.
                leftIdentity.Guid.TryWriteBytes(leftBytes, bigEndian: true, out _);
                rightIdentity.Guid.TryWriteBytes(rightBytes, bigEndian: true, out _);
                return leftBytes.SequenceCompareTo(rightBytes);
            }
            // Mixed GUID and text pairs, or two text ids, fall back to ordinal comparison of their
            // string forms.
            return StringComparer.Ordinal.Compare(leftIdentity.ToString(), rightIdentity.ToString());
        }
    }
}
