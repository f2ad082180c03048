using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Core.Contracts;
using Launcher.Core.Enums;
using Launcher.Core.Models;
using Launcher.Desktop.Controls;
using Launcher.Desktop.Models;
using Launcher.Desktop.Services;

namespace Launcher.Desktop.ViewModels
{
    public partial class ServersViewModel : ViewModelBase, IDisposable
    {
        [ObservableProperty]
        private string _emptyBody = "Try a broader query, remove one filter, or refresh the live browser.";

        [ObservableProperty]
        private bool _isSearching;

        [ObservableProperty]
        private bool _isRefreshingServer;

        [ObservableProperty]
        private string _selectedView = "All Servers";

        [ObservableProperty]
        private string _selectedRegion = "Europe";

        [ObservableProperty]
        private string _selectedMap = "Any";

        [ObservableProperty]
        private string _selectedServerType = "Any";

        [ObservableProperty]
        private string _selectedSort;

        [ObservableProperty]
        private bool _hasPlayersOnly;

        [ObservableProperty]
        private bool _hasAvailableSlotsOnly;

        [ObservableProperty]
        private bool _verifiedOnly;

        [ObservableProperty]
        private bool _hasActiveFilters;

        [ObservableProperty]
        private int _activeFilterCount;

        [ObservableProperty]
        private bool _isSortEnabled;

        [ObservableProperty]
        private bool _isDayZUpdateRequired;

        [ObservableProperty]
        private bool _isDayZUpdateChecking;

        [ObservableProperty]
        private string _dayZUpdateBannerText = "Please make sure you're using the latest version of DayZ before running this mod.";

        [ObservableProperty]
        private string _dayZBuildLabel = "--";

        [ObservableProperty]
        private bool _showSteamUpdateAction;

        [ObservableProperty]
        private string _selectedGame;

        [ObservableProperty]
        private bool _isArma3Available;

        [ObservableProperty]
        private bool _isPreflightLoading;

        [ObservableProperty]
        private bool _hasPreflight;

        [ObservableProperty]
        private bool _canPrepareAndLaunch;

        [ObservableProperty]
        private string _preflightSummary = "Checking compatibility...";

        [ObservableProperty]
        private bool _hasModPlan;

        [ObservableProperty]
        private string _modPlanSummary = "";

        [ObservableProperty]
        private string _modDownloadSizeLabel = "";

        [ObservableProperty]
        private string _modPlanOverflowLabel = "";

        [ObservableProperty]
        private bool _hasServerHistory;

        [ObservableProperty]
        private string _serverHistorySummary = "";

        [ObservableProperty]
        private string _serverHistorySubline = "";

        [ObservableProperty]
        private string _serverHistorySparkline = "";

        [ObservableProperty]
        private string _serverHistoryCurrentPlayersLabel = "";
    }
}
