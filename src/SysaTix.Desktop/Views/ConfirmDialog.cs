/*
 * Builds a fixed-size modal window in code with a title, wrapped body text and right-aligned
 * Cancel and Yes buttons. Callers get an instance from Build, subscribe to Confirmed, then await
 * ShowDialog with an owner window that the dialog centres on.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SysaTix.Desktop.Views;

/// <summary>Minimal modal with Yes / Cancel. Calls Confirmed on Yes before closing.</summary>
public sealed class ConfirmDialog
{
    /// <summary>
    /// Shared by both button handlers, which close it.
    /// </summary>
    private readonly Window _win;

    public event System.Action? Confirmed;

    public static ConfirmDialog Build(string title, string body) =>
        new(title, body);

    private ConfirmDialog(string title, string body)
    {
        _win = new Window { Title = title, Width = 420, Height = 180,
            CanResize = false, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };

        var yes = new Button { Content = "Yes",
            Background = Brush.Parse("#007aff"), Foreground = Brushes.White };
        var cancel = new Button { Content = "Cancel" };

        // Confirmed runs before Close, so its handlers finish before the ShowDialog task
        // completes.
        yes.Click += (_, _) => { Confirmed?.Invoke(); _win.Close(); };
        cancel.Click += (_, _) => { _win.Close(); };

        _win.Content = new StackPanel {
            Children = {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Margin = new Thickness(20, 16, 20, 4) },
                new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 0, 20, 12) },
                new StackPanel {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Thickness(20, 8, 20, 16),
                    Children = { cancel, yes }
                }
            }
        };
    }

    /// <summary>
    /// The task completes on any close; closing without Yes, such as from the title bar, never
    /// raises Confirmed.
    /// </summary>
    public Task ShowDialog(Window owner) => _win.ShowDialog(owner);
}
