/*
 * Builds a fixed-width modal window in code, centered on the owner, showing the result's title and
 * message with one button that closes it. The returned task completes when the dialog closes,
 * whether through the button or the window's own close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Launcher.Desktop.Views;

/// <summary>
/// Tells the user at start that game ownership was not verified and the launcher is browse-only.
/// </summary>
internal static class StartupGateDialog
{
    public static Task ShowAsync(Window owner, StartupGateResult result)
    {
        var ok = new Button { Content = "Browse servers", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 120 };
        var window = new Window
        {
            Title = result.DialogTitle ?? "",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = result.DialogTitle, FontSize = 20, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = result.DialogMessage, TextWrapping = TextWrapping.Wrap },
                    ok,
                },
            },
        };
        // The button and the window refer to each other, so the handler is attached after both
        // exist.
        ok.Click += (_, _) => window.Close();
        return window.ShowDialog(owner);
    }
}
