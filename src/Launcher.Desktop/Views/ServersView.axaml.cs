/*
 * Code-behind that reacts to a server selection by refreshing view model data and launches on
 * double-tap; both handlers do nothing unless DataContext is a ServersViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Launcher.Desktop.ViewModels;

namespace Launcher.Desktop.Views;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        InitializeComponent();
    }

    private async void OnServerSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not ServersViewModel vm)
        {
            return;
        }

        // Started without awaiting so it runs alongside the two sequential refreshes below, and is
        // awaited last.
        var intelligenceTask = vm.RefreshServerIntelligenceAsync();
        await vm.RefreshSelectionExperienceAsync();
        await vm.RefreshDayZUpdateGateAsync(false);
        await intelligenceTask;
    }

    private void OnServerDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ServersViewModel viewModel)
        {
            return;
        }

        // Both the view model flag and the command's CanExecute must allow the launch.
        if (viewModel.CanPrepareAndLaunch && viewModel.PrepareAndLaunchCommand.CanExecute(null))
        {
            viewModel.PrepareAndLaunchCommand.Execute(null);
        }
    }
}
