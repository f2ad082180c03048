/*
 * Data shapes for the server cache: two JSON document forms that pair a save time with a server
 * list, and the two snapshot records returned by loading, one holding plain summaries and one a
 * compact catalogue.
 */
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

public sealed class CatalogueCacheDocument
{
    public DateTimeOffset SavedAt { get; set; }
    public List<ServerSummary> Servers { get; set; } = new();
}

public sealed record CatalogueCacheWriteDocument(
    DateTimeOffset SavedAt,
    IReadOnlyList<ServerSummary> Servers);

public sealed record CatalogueCacheSnapshot(
    IReadOnlyList<ServerSummary> Servers,
    DateTimeOffset? SavedAt)
{
    /// <summary>
    /// A null SavedAt marks that no cache was loaded. IsEmpty checks only the count, so a loaded
    /// but empty cache also reports empty.
    /// </summary>
    public static CatalogueCacheSnapshot Empty { get; } = new(Array.Empty<ServerSummary>(), null);
    public bool IsEmpty => Servers.Count == 0;
}

public sealed record CompactCatalogueCacheSnapshot(
    CompactServerCatalogue Catalogue,
    DateTimeOffset? SavedAt)
{
    /// <summary>
    /// Each access returns the same instance, so callers must not add to its catalogue.
    /// </summary>
    public static CompactCatalogueCacheSnapshot Empty { get; } = new(new CompactServerCatalogue(0), null);
    public bool IsEmpty => Catalogue.Count == 0;
}
