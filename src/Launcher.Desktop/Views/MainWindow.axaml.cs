/*
 * Code-behind for the main window that only loads its markup.
 */
using Avalonia.Controls;

namespace Launcher.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
