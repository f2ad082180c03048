using System.Text.Json.Serialization;

namespace Launcher.Core.Models;

/// <summary>
/// Where a server accepts game connections; QueryPort is the Steam query port when known.
/// </summary>
public sealed record ServerEndpoint(string Host, int GamePort, int? QueryPort = null);

/// <summary>
/// Flags a catalogue row carries beside its counters; stored in one byte per row.
/// </summary>
[Flags]
public enum DayZServerTags : byte
{
    None = 0,
    /// <summary>Kept by the platform for saved servers even when it drops out of the live list.</summary>
    Pinned = 1 << 0,
}

/// <summary>
/// One server of the browser's catalogue, in the order the API mapping and the compact
/// catalogue build it.
/// </summary>
public sealed record ServerSummary(
    string Id,
    string Name,
    string State,
    string Region,
    string Map,
    int Players,
    int MaxPlayers,
    ServerEndpoint? Endpoint,
    bool Verified,
    bool Modded,
    int ModCount,
    string GameId = "dayz",
    DayZServerTags Tags = DayZServerTags.None,
    int? QueuedPlayers = null)
{
    [JsonIgnore]
    public bool IsPinned => (Tags & DayZServerTags.Pinned) != 0;
}

/// <summary>
/// One page of the server list; a null NextCursor ends paging.
/// </summary>
public sealed record PaginatedServers(
    IReadOnlyList<ServerSummary> Items,
    string? NextCursor,
    int? TotalEstimate);

/// <summary>
/// What a server-side refresh reported, with the refreshed row.
/// </summary>
public sealed record ServerRefreshResult(
    bool Online,
    int ModCount,
    string? RulesError,
    ServerSummary Server);
