/*
 * Holds the display state of one mount row as Avalonia styled properties that views can bind to.
 * From builds a row from a MountInfo. UpdateButtonState switches the connect button between its
 * two looks and sets LiveActive. UpdateLiveStatus changes the status dot and text only while
 * LiveActive is true, so it has an effect only after UpdateButtonState(true).
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SysaTix.Desktop.Services;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SysaTix.Desktop.Views;

public sealed class MountListRow : Avalonia.AvaloniaObject
{
    public static readonly Avalonia.StyledProperty<string> NameProperty =
        Avalonia.AvaloniaProperty.Register<MountListRow, string>(nameof(Name));
    public static readonly Avalonia.StyledProperty<string> TypeLabelProperty =
        Avalonia.AvaloniaProperty.Register<MountListRow, string>(nameof(TypeLabel));
    public static readonly Avalonia.StyledProperty<string> SubtitleProperty =
        Avalonia.AvaloniaProperty.Register<MountListRow, string>(nameof(Subtitle));
    /// <summary>
    /// The grey default matches the reset that UpdateButtonState applies when a row goes inactive.
    /// </summary>
    public static readonly Avalonia.StyledProperty<IBrush> StatusColorProperty =
        Avalonia.AvaloniaProperty.Register<MountListRow, IBrush>(nameof(StatusColor),
            Brush.Parse("#aeaeb2"));
    public static readonly Avalonia.StyledProperty<string> ConnectButtonTextProperty =
        Avalonia.AvaloniaProperty.Register<MountListRow, string>(nameof(ConnectButtonText),
            "▶ Connect");
    public static readonly Avalonia.StyledProperty<IBrush> ConnectButtonForegroundProperty =
        Avalonia.AvaloniaProperty.Register<MountListRow, IBrush>(nameof(ConnectButtonForeground),
            Brush.Parse("#34c759"));
    public static readonly Avalonia.StyledProperty<string> StatusTextProperty =
        Avalonia.AvaloniaProperty.Register<MountListRow, string>(nameof(StatusText),
            "Disconnected");

    public string Name { get => GetValue(NameProperty);
        set => SetValue(NameProperty, value); }
    public string TypeLabel { get => GetValue(TypeLabelProperty);
        set => SetValue(TypeLabelProperty, value); }
    public string Subtitle { get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value); }
    public IBrush StatusColor { get => GetValue(StatusColorProperty);
        set => SetValue(StatusColorProperty, value); }
    public string ConnectButtonText { get => GetValue(ConnectButtonTextProperty);
        set => SetValue(ConnectButtonTextProperty, value); }
    public IBrush ConnectButtonForeground { get => GetValue(ConnectButtonForegroundProperty);
        set => SetValue(ConnectButtonForegroundProperty, value); }
    public string StatusText { get => GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value); }
    /// <summary>
    /// Set only by From and UpdateButtonState; UpdateLiveStatus reads it as its gate.
    /// </summary>
    public bool LiveActive { get; private set; }

    public static MountListRow From(MountInfo m)
    {
        var row = new MountListRow
        {
            Name = m.Name,
            TypeLabel = m.Type.ToUpperInvariant(),
            Subtitle = $"{(m.Type == "Futuri" ? string.Join(", ", m.FuturiNodes ?? new List<string>()) : m.Host)}  ·  {m.Codec}/{m.Bitrate}"
        };
        row.LiveActive = m.Active;
        row.UpdateButtonState(m.Active);
        return row;
    }

    public void UpdateButtonState(bool active)
    {
        LiveActive = active;
        ConnectButtonText = active ? "⏹ Disconnect" : "▶ Connect";
        ConnectButtonForeground =
            active ? Brush.Parse("#ff3b30") : Brush.Parse("#34c759");
        // When active is true, the status is left unchanged until UpdateLiveStatus reports.
        if (!active)
        {
            StatusColor = Brush.Parse("#aeaeb2");
            StatusText = "Disconnected";
        }
    }

    public void UpdateLiveStatus(bool ok, string? error)
    {
        // Reports arriving after a disconnect are dropped, so they cannot overwrite
        // "Disconnected".
        if (!LiveActive) return;
        StatusColor = ok ? Brush.Parse("#34c759") : Brush.Parse("#ff3b30");
        // With ok false, a null or blank error shows "Error", and an error of "timeout" shows
        // "Error: timeout".
        StatusText = ok ? "Connected"
            : string.IsNullOrWhiteSpace(error) ? "Error"
            : $"Error: {error}";
    }
}
