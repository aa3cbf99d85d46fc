/*
 * Holds one row of a field mapping table as Avalonia styled properties: the source field, a sample
 * value seen for it, and the target it maps to. The constructor sets all three, so the registered
 * default on MapsTo shows only after that value is cleared.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public sealed class SniffFieldRow : AvaloniaObject
{
    public string Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public string Sample
    {
        get => GetValue(SampleProperty);
        set => SetValue(SampleProperty, value);
    }

    public string MapsTo
    {
        get => GetValue(MapsToProperty);
        set => SetValue(MapsToProperty, value);
    }

    public SniffFieldRow(string source, string sample, string mapsTo)
    {
        Source = source;
        Sample = sample;
        MapsTo = mapsTo;
    }

    public static readonly StyledProperty<string> SourceProperty =
        AvaloniaProperty.Register<SniffFieldRow, string>(nameof(Source));
    public static readonly StyledProperty<string> SampleProperty =
        AvaloniaProperty.Register<SniffFieldRow, string>(nameof(Sample));
    /// <summary>
    /// Because the constructor always sets MapsTo, a null or empty mapsTo argument is stored as it
    /// is and does not fall back to this default.
    /// </summary>
    public static readonly StyledProperty<string> MapsToProperty =
        AvaloniaProperty.Register<SniffFieldRow, string>(nameof(MapsTo), "(unmapped)");
}
