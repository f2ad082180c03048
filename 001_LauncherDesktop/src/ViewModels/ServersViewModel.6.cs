using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Models;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty]
    public partial string ServerHistoryAverage24hLabel { get; set; } = "-";

    [ObservableProperty]
    public partial string ServerHistoryPeak24hLabel { get; set; } = "-";

    [ObservableProperty]
    public partial string ServerHistoryAvailability7dLabel { get; set; } = "-";

    [ObservableProperty]
    public partial string ServerHistoryBusiestHourLabel { get; set; } = "-";

    [ObservableProperty]
    public partial string ServerHistoryGraphTopLabel { get; set; } = "-";

    [ObservableProperty]
    public partial string ServerHistoryGraphMiddleLabel { get; set; } = "-";

    [ObservableProperty]
    public partial string ServerHistoryGraphBottomLabel { get; set; } = "-";

    [ObservableProperty]
    public partial string ServerHistoryGraphLeftLabel { get; set; } = "12h ago";

    [ObservableProperty]
    public partial string ServerHistoryGraphRightLabel { get; set; } = "Now";

    [ObservableProperty]
    public partial string CapacityChangeLabel { get; set; } = "-";

    [ObservableProperty]
    public partial bool HasVisitBaseline { get; set; }

    [ObservableProperty]
    public partial string ServerChangesSummary { get; set; } = "-";

    [ObservableProperty]
    public partial bool HasServerIntelligence { get; set; }

    [ObservableProperty]
    public partial string Intelligence24HourSummary { get; set; } = "-";

    [ObservableProperty]
    public partial string Intelligence7DaySummary { get; set; } = "-";

    [ObservableProperty]
    public partial string Intelligence30DaySummary { get; set; } = "-";

    [ObservableProperty]
    public partial string IntelligenceCurrentSummary { get; set; } = "-";

    [ObservableProperty]
    public partial string IntelligenceTypicalSummary { get; set; } = "-";

    [ObservableProperty]
    public partial string IntelligenceTrackingSummary { get; set; } = "-";

    [ObservableProperty]
    public partial IReadOnlyList<ServerHistoryPoint> IntelligenceChartPoints { get; set; } = [];

    [ObservableProperty]
    public partial bool IsIntelligence24Hours { get; set; } = true;

    [ObservableProperty]
    public partial bool IsIntelligence7Days { get; set; }

    [ObservableProperty]
    public partial bool IsIntelligence30Days { get; set; }

    partial void OnSearchChanged(string value)
    {
        UpdateFilterState();
        if (_suppressFilterRefresh)
            return;

        _ = SearchDebouncedAsync();
    }

    partial void OnSelectedServerChanged(ServerRowViewModel? value)
    {
        HasSelection = value is not null;
        FavoriteButtonLabel = value?.IsFavorite == true ? "Unfavorite" : "Favorite";
        RefreshSelectedCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsRefreshingServerChanged(bool value)
    {
        RefreshSelectedCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedViewChanged(string value)
    {
        IsSortEnabled = value != "Recent";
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
        OnPropertyChanged(nameof(ActiveFilterLabel));
    }

    partial void OnSelectedGameChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedGameId));
        RefreshFilterOptions();

        FilterValueChanged();
    }

    [RelayCommand]
    private void SetView(string? view)
    {
        SelectedView = string.IsNullOrWhiteSpace(view) ? "List" : view;
    }

    [RelayCommand]
    private void ClearFilters()
    {
        ResetFilters();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await RefreshServerListAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRefreshSelected))]
    private async Task RefreshSelectedAsync()
    {
        await RefreshSelectedServerAsync();
    }

    [RelayCommand]
    private async Task LaunchSelectedAsync()
    {
        await LaunchSelectedServerAsync();
    }

    [RelayCommand]
    private void OpenDiscordCommunity()
    {
        RequestOpenUrl?.Invoke("https://community.example/invite");
    }

    [RelayCommand]
    private async Task ToggleFavoriteAsync()
    {
        await ToggleFavoriteForSelectedServerAsync();
    }

    [RelayCommand]
    private async Task RefreshDayZUpdateAsync()
    {
        await RefreshDayZUpdateInfoAsync();
    }
}
