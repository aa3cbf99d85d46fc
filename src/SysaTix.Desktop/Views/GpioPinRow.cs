using Avalonia;

namespace SysaTix.Desktop.Views;

/// <summary>
/// One GPIO pin in the upload page's on/off lists. A styled property, so the row's
/// NumericUpDown binds to Pin both ways.
/// </summary>
public sealed class GpioPinRow : AvaloniaObject
{
    public static readonly StyledProperty<int> PinProperty =
        AvaloniaProperty.Register<GpioPinRow, int>(nameof(Pin));

    public int Pin
    {
        get => GetValue(PinProperty);
        set => SetValue(PinProperty, value);
    }

    public GpioPinRow(int pin)
    {
        Pin = pin;
    }
}
