/*
 * Gives the server list a template for a virtualizing vertical panel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Launcher.Desktop.Views;

public partial class ServersView : UserControl
{
    /// <summary>
    /// Each build of the template creates a new VirtualizingStackPanel, so no panel instance is
    /// shared.
    /// </summary>
    private static ITemplate<Panel?> CreateServersItemsPanel() =>
        new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());
}
