namespace Launcher.Core.Models;

/// <summary>Which rows a catalogue pass starts from; All lists favourites first.</summary>
public enum CatalogueView { All, Favorites, Recent }

/// <summary>The primary sort key; Players and Mods sort descending, the rest by text.</summary>
public enum CatalogueSort { Players, Name, Map, Region, Mods }

/// <summary>Vanilla and Modded split rows by their modded flag or mod count.</summary>
public enum CatalogueServerType { Any, Vanilla, Modded }

/// <summary>
/// The choices a catalogue filter pass applies; blank Region, Map and GameId match every row.
/// </summary>
public sealed record CatalogueFilter(
    CatalogueView View = CatalogueView.All,
    CatalogueSort Sort = CatalogueSort.Players,
    string? Region = null,
    string? Map = null,
    CatalogueServerType ServerType = CatalogueServerType.Any,
    bool HasPlayers = false,
    bool HasAvailableSlots = false,
    bool VerifiedOnly = false,
    string? GameId = null,
    DayZServerTags RequiredTags = DayZServerTags.None);

/// <summary>
/// Counts of the catalogue's interned pools, for memory diagnostics.
/// </summary>
public readonly record struct CataloguePoolSizes(
    int TextIds,
    int Games,
    int Names,
    int States,
    int Regions,
    int Maps,
    int Hosts);
