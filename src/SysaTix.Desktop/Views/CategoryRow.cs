/*
 * Stores a name and a boolean flag as Avalonia styled properties, so both values live in
 * Avalonia's property store; the constructor fills both.
 */
using Avalonia;
using Avalonia.Controls;

namespace SysaTix.Desktop.Views;

public sealed class CategoryRow : AvaloniaObject
{
    public static readonly StyledProperty<string?> NameProperty =
        AvaloniaProperty.Register<CategoryRow, string?>(nameof(Name), defaultValue: null);

    public static readonly StyledProperty<bool> FlipBitProperty =
        AvaloniaProperty.Register<CategoryRow, bool>(nameof(FlipBit), defaultValue: false);

    public string? Name
    {
        get => GetValue(NameProperty);
        set => SetValue(NameProperty, value);
    }

    public bool FlipBit
    {
        get => GetValue(FlipBitProperty);
        set => SetValue(FlipBitProperty, value);
    }

    /// <summary>
    /// Both arguments go through the property setters, so they replace the registered defaults of
    /// null and false.
    /// </summary>
    public CategoryRow(string name, bool flipBit)
    {
        Name = name;
        FlipBit = flipBit;
    }
}
