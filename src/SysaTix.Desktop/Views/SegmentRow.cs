/*
 * Keeps the text of one Record-inspector row as one-way Avalonia styled properties. The
 * constructor sets the fixed codec badge and counts the first report by calling UpdateLatest. Each
 * later UpdateLatest call increments a private counter and replaces the time, name and size with
 * the newest values. Sizes are shown in 1024-based units.
 */
using System;

namespace SysaTix.Desktop.Views;

/// <summary>
/// Single observable row for the Record inspector — one per output codec and bitrate. Repeat
/// reports are coalesced into the same row, updating time/name/size/count in place.
/// </summary>
public sealed class SegmentRow : Avalonia.AvaloniaObject
{
    public static readonly Avalonia.StyledProperty<string?> TimeTextProperty =
        Avalonia.AvaloniaProperty.Register<SegmentRow, string?>(nameof(TimeText), null, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly Avalonia.StyledProperty<string?> NameProperty =
        Avalonia.AvaloniaProperty.Register<SegmentRow, string?>(nameof(Name), null, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly Avalonia.StyledProperty<string?> CodecBadgeProperty =
        Avalonia.AvaloniaProperty.Register<SegmentRow, string?>(nameof(CodecBadge), null, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly Avalonia.StyledProperty<string?> SizeTextProperty =
        Avalonia.AvaloniaProperty.Register<SegmentRow, string?>(nameof(SizeText), null, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly Avalonia.StyledProperty<string?> CountTextProperty =
        Avalonia.AvaloniaProperty.Register<SegmentRow, string?>(nameof(CountText), null, false, Avalonia.Data.BindingMode.OneWay);

    public string? TimeText { get => GetValue(TimeTextProperty); set => SetValue(TimeTextProperty, value); }
    public string? Name { get => GetValue(NameProperty); set => SetValue(NameProperty, value); }
    public string? CodecBadge { get => GetValue(CodecBadgeProperty); set => SetValue(CodecBadgeProperty, value); }
    public string? SizeText { get => GetValue(SizeTextProperty); set => SetValue(SizeTextProperty, value); }
    public string? CountText { get => GetValue(CountTextProperty); set => SetValue(CountTextProperty, value); }

    /// <summary>
    /// Number of reports folded into this row, including the constructor's. It starts at 0 so that
    /// the constructor's UpdateLatest call makes it 1.
    /// </summary>
    private int _count;

    public SegmentRow(DateTime when, string name, string codec, string bitrate, int size)
    {
        // The codec is upper-cased and the bitrate is appended as given, so "aac" and "128k" give
        // "AAC 128k".
        CodecBadge = codec.ToUpperInvariant() + " " + bitrate;
        UpdateLatest(when, name, size);
    }

    public void UpdateLatest(DateTime when, string name, int size)
    {
        _count++;
        // Only the time of day is shown, so the date part of when is dropped.
        TimeText = when.ToString("HH:mm:ss");
        Name = name;
        CountText = _count == 1 ? "1 segment" : $"{_count} segments";
        // The thresholds are 1024² and 1024. For example, 1572864 gives "1.5 MB", 2048 gives "2.0
        // KB" and 500 gives "500 B". The one-decimal F1 format uses the current culture's decimal
        // separator.
        SizeText = size >= 1048576 ? $"{size / 1048576.0:F1} MB"
            : size >= 1024 ? $"{size / 1024.0:F1} KB"
            : $"{size} B";
    }
}
