/*
 * Reacts to the change callbacks that the generated observable-property setters call after a value
 * changes. Selection and refresh changes update button state. Every filter input (view, region,
 * map, server type, sort, the three toggles and the game) ends in FilterValueChanged. Search text
 * updates filter state first and then starts a debounced search unless _suppressFilterRefresh is
 * set.
 */
namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    partial void OnSearchChanged(string value)
    {
        UpdateFilterState();
        // With the flag on, the filter state still updates but no search task starts.
        if (_suppressFilterRefresh)
            return;

        // The task is discarded rather than awaited, so the setter returns at once.
        _ = SearchDebouncedAsync();
    }

    partial void OnSelectedServerChanged(ServerRowViewModel? value)
    {
        HasSelection = value is not null;
        // A null selection gives "Favorite", since a null IsFavorite is not equal to true.
        FavoriteButtonLabel = value?.IsFavorite == true ? "Unfavorite" : "Favorite";
        RefreshSelectedCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsRefreshingServerChanged(bool value)
    {
        RefreshSelectedCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedViewChanged(string value)
    {
        // Sorting is off only for "Recent"; any other string, even one outside ViewOptions, turns
        // it on.
        IsSortEnabled = value != "Recent";
        // The three view flags are computed from SelectedView and get no notification of their
        // own, so each is raised here.
        OnPropertyChanged(nameof(IsAllView));
        OnPropertyChanged(nameof(IsFavoritesView));
        OnPropertyChanged(nameof(IsRecentView));
        FilterValueChanged();
    }

    partial void OnSelectedRegionChanged(string value) => FilterValueChanged();

    partial void OnSelectedMapChanged(string value) => FilterValueChanged();

    partial void OnSelectedServerTypeChanged(string value) => FilterValueChanged();

    partial void OnSelectedSortChanged(string value) => FilterValueChanged();

    partial void OnHasPlayersOnlyChanged(bool value) => FilterValueChanged();

    partial void OnHasAvailableSlotsOnlyChanged(bool value) => FilterValueChanged();

    partial void OnVerifiedOnlyChanged(bool value) => FilterValueChanged();

    partial void OnActiveFilterCountChanged(int value)
    {
        // ActiveFilterLabel is derived from the count, so its binding needs this explicit
        // notification.
        OnPropertyChanged(nameof(ActiveFilterLabel));
    }

    partial void OnSelectedGameChanged(string value)
    {
        // SelectedGameId is raised by hand because the generated setter notifies only
        // SelectedGame.
        OnPropertyChanged(nameof(SelectedGameId));
        RefreshFilterOptions();

        FilterValueChanged();
    }
}
