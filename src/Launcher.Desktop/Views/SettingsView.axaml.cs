/*
 * Code-behind for the settings view that only loads its markup.
 */
using Avalonia.Controls;

namespace Launcher.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
