/*
 * Groups search text, favourites, recent entries and a catalogue filter into one value.
 */
namespace Launcher.Desktop.ViewModels;

internal readonly record struct CatalogueFilterQuery(
    string Search,
    HashSet<string> Favorites,
    List<string> Recents,
    Launcher.Core.Models.CatalogueFilter Filter);
