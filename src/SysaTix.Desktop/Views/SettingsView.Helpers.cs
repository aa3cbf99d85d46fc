/*
 * Helpers for the settings view: a yes/no dialog built in code, a check for whether a secret sent
 * by the server really holds a value, and a status-line setter that colors its text by outcome.
 * The dialog keeps its answer in a local captured by its button handlers, and none of the helpers
 * keep state between calls.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace SysaTix.Desktop.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Show a simple yes/no confirmation.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string body)
    {
        var box = new Window
        {
            Title = title,
            Width = 420,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false
        };

        // Stays false unless the Yes button runs, so closing the window any other way counts as a
        // decline.
        bool result = false;

        var yes = new Button { Content = "Yes", Background = Avalonia.Media.Brush.Parse("#007aff"), Foreground = Avalonia.Media.Brushes.White };
        var no = new Button { Content = "Cancel" };

        // The handlers write to the captured result before closing the window, and ShowDialog
        // completes after Close, so the return reads the value they set.
        yes.Click += (_, _) => { result = true; box.Close(); };
        no.Click += (_, _) => { result = false; box.Close(); };

        box.Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(20, 16, 20, 4) },
                new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(20, 0, 20, 12) },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Avalonia.Thickness(20, 8, 20, 16),
                    Children = { no, yes }
                }
            }
        };

        // The view's top level must be a Window to act as owner, and CenterOwner centers the
        // dialog on that owner.
        var parentWindow = TopLevel.GetTopLevel(this) as Window;
        if (parentWindow != null)
            await box.ShowDialog(parentWindow);
        else
            box.Show();

        return result;
    }

    /// <summary>
    /// Redacted secrets arrive from the server as the literal string
    /// "***REDACTED***". Returns true when the value is neither blank nor
    /// that placeholder.
    /// </summary>
    internal static bool IsSecretActuallySet(string? value)
        => !string.IsNullOrWhiteSpace(value) && value != "***REDACTED***";

    internal static void SetStatusText(TextBlock? tb, string text, bool? ok)
    {
        // A missing text block is ignored rather than treated as an error.
        if (tb == null) return;
        tb.Text = text;
        // The brush color is picked by ok: true and false each get their own color, and null gets
        // a third.
        tb.Foreground = new SolidColorBrush(Color.Parse(ok switch
        {
            true  => "#34c759",
            false => "#ff3b30",
            null  => "#aeaeb2"
        }));
    }
}
