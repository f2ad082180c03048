/*
 * Shows a modal window asking for an Arma 3 server password and returns what was entered, or null
 * when the user cancels or closes the window. The window is built in code. A TaskCompletionSource
 * links the button and close handlers to the awaiting caller: the first handler to set the result
 * wins, and later attempts do nothing. Only a non-empty password of at most 256 characters with no
 * carriage return, line feed or NUL completes the task. Anything else shows an inline message and
 * keeps the window open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Launcher.Desktop.ViewModels;

internal static class Arma3PasswordPrompt
{
    public static async Task<string?> ShowAsync(string serverName)
    {
        // RunContinuationsAsynchronously stops the caller's continuation from running inline
        // inside a click or close handler.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var password = new TextBox { PasswordChar = '●', PlaceholderText = "Server password", MinWidth = 320 };
        var validation = new TextBlock { Text = "", IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var join = new Button { Content = "Join", HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 100 };
        var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 100 };
        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8
        };
        buttons.Children.Add(cancel);
        Grid.SetColumn(join, 1);
        buttons.Children.Add(join);

        var content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = "Password required",
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text = $"“{serverName}” requires an Arma 3 server password. It is used once for this launch and is not saved.",
                    TextWrapping = TextWrapping.Wrap
                },
                password,
                validation,
                buttons
            }
        };
        var window = new Window
        {
            Title = "Arma 3 server password",
            Width = 430,
            Height = 245,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };

        void Complete(string? value)
        {
            // If the result is already set, this returns early, so a late click does not try to
            // close the window a second time.
            if (!completion.TrySetResult(value))
            {
                return;
            }

            window.Close();
        }
        join.Click += (_, _) =>
        {
            var value = password.Text ?? "";
            if (value.Length == 0)
            {
                validation.Text = "Enter the server password to continue.";
                validation.IsVisible = true;
                return;
            }

            // For example, a 300-character password, or one pasted with a trailing newline, is
            // rejected here and the window stays open.
            if (value.Length > 256 || value.IndexOfAny(['\r', '\n', '\0']) >= 0)
            {
                validation.Text = "That password contains unsupported characters.";
                validation.IsVisible = true;
                return;
            }

            Complete(value);
        };
        cancel.Click += (_, _) => Complete(null);
        // Closing the window from the title bar counts as a cancel. If Join or Cancel has already
        // set the result, this call does nothing.
        window.Closed += (_, _) => completion.TrySetResult(null);

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
            lifetime.MainWindow is not null)
        {
            // ShowDialog is not awaited. The method waits on the completion task instead, so the
            // result always comes from the handlers. Without a main window, the prompt falls back
            // to a non-modal window.
            window.ShowDialog(lifetime.MainWindow);
        }
        else
        {
            window.Show();
        }
        // Focus is posted to the UI thread so that it runs after the window has been shown.
        Dispatcher.UIThread.Post(
            () => password.Focus());
        return await completion.Task;
    }
}
