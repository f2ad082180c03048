/*
 * Code-behind for the Workshop view that only loads its markup.
 */
using Avalonia.Controls;

namespace Launcher.Desktop.Views;

public partial class WorkshopView : UserControl
{
    public WorkshopView()
    {
        InitializeComponent();
    }
}
