/*
 * Helper methods for the upload view. They cover a modal password prompt, loading engine settings
 * and COM ports into the view, selecting combo items by text or tag, setting text boxes, handling
 * the save click, and showing a coloured footer message. The methods share the `_engine` field and
 * find controls by name with `FindControl`. If a named control is absent, the helper does nothing.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class UploadView : UserControl
{
    /// <summary>
    /// Modal text prompt for the lock password.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> PromptForPasswordAsync(Window owner, string title)
    {
        Window dialog = new Window { Title = title, Width = 360, Height = 160, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        TextBox input = new TextBox { PasswordChar = '•', Width = 280, Margin = new Avalonia.Thickness(0, 0, 0, 12) };
        Button ok = new Button { Content = "OK", Background = Avalonia.Media.Brush.Parse("#007aff"), Foreground = Avalonia.Media.Brushes.White,
            Padding = new Avalonia.Thickness(14, 6) };
        Button cancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(14, 6), Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        // The result stays null unless OK or Enter sets it, so closing the window from its frame
        // returns null, just as Cancel does.
        string? result = null;
        ok.Click += (_, _) => { result = input.Text; dialog.Close(); };
        cancel.Click += (_, _) => { result = null; dialog.Close(); };
        input.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { result = input.Text; dialog.Close(); } };
        StackPanel buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { cancel, ok } };
        StackPanel panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 8, Children = {
            new TextBlock { Text = title, FontSize = 13, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Avalonia.Media.Brush.Parse("#1d1d1f") },
            input, buttons } };
        dialog.Content = panel;
        // Focus is given once the window has opened, so the user can type the password straight
        // away.
        dialog.Opened += (_, _) => input.Focus();
        // `ShowDialog` completes only when the dialog closes, so `result` holds the value set by
        // whichever handler closed it.
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Does nothing when the engine returns no settings.
    /// </summary>
    private async System.Threading.Tasks.Task LoadFromSettingsAsync()
    {
        JsonObject? s = await _engine.GetSettingsAsync();
        if (s == null) return;
        // Settings applied to UI on the UI thread.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => PopulateFromStatus(s));
    }

/// <summary>Scan COM ports and select the given one.</summary>
private async System.Threading.Tasks.Task ScanComPortsAndSelectAsync(string? select)
{
    try
    {
        var ports = await _engine.GetComPortsAsync();
        // The port list is fetched first, then the combo is rebuilt through the dispatcher,
        // because UI controls must be changed on the UI thread.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
        var c = this.FindControl<ComboBox>("GpioComCombo");
        if (c == null) return;
        // The combo is cleared first so a rescan does not duplicate entries.
        c.Items.Clear();
        foreach (var p in ports)
        {
            var item = new ComboBoxItem { Tag = p, Content = p };
            c.Items.Add(item);
            // The port match ignores case, so `select` "com3" selects "COM3". If several items
            // match, the last one stays selected.
            if (string.Equals(p, select, StringComparison.OrdinalIgnoreCase)) c.SelectedItem = item;
        }
        });
    }
    catch { /* not critical */ }
}

    private void SetComboText(string controlName, string text)
    {
        ComboBox combo = this.FindControl<ComboBox>(controlName);
        if (combo is null) return;
        foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
        {
            // Content that is not a string counts as null here. The first match wins.
            if (Equals(item.Content as string, text)) { combo.SelectedItem = item; break; }
        }
    }

    private void SetText(string name, string value)
    {
        TextBox tb = this.FindControl<TextBox>(name);
        if (tb is not null) tb.Text = value;
    }

    private void SetSelectedTag(string comboName, string tag)
    {
        ComboBox combo = this.FindControl<ComboBox>(comboName);
        if (combo is null) return;
        foreach (object item in combo.Items)
        {
            ComboBoxItem ci = item as ComboBoxItem;
            // Items that are not a `ComboBoxItem`, or whose Tag is not a string, are skipped. The
            // Tag is compared case-sensitively, unlike the COM port match.
            if (ci is not null && ci.Tag as string == tag)
            {
                combo.SelectedItem = ci;
                break;
            }
        }
    }

    private async void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        // The handler is async void to fit the Click event signature, so no caller awaits the
        // save.
        await SaveAsync();
    }

    private void ShowFooter(string text, bool isError)
    {
        TextBlock footer = this.FindControl<TextBlock>("FooterMessage");
        if (footer is not null)
        {
            footer.Text = text;
            // Errors show in red and other messages in green.
            footer.Foreground = isError
                ? Avalonia.Media.Brush.Parse("#ff3b30")
                : Avalonia.Media.Brush.Parse("#34c759");
        }
    }
}
