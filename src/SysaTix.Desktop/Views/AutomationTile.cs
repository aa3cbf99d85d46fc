/*
 * Holds the display state of one selectable tile as Avalonia styled properties, so bindings see
 * changes made through the CLR wrappers. The constructor fills the type name, icon and label text.
 * SetSelected later swaps the background and border brushes between a highlighted pair and the
 * plain pair that the property defaults already hold.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public sealed class AutomationTile : AvaloniaObject
{
    public string TypeName
    {
        get => GetValue(TypeNameProperty);
        set => SetValue(TypeNameProperty, value);
    }

    public string Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public IBrush TileBackground
    {
        get => GetValue(TileBackgroundProperty);
        set => SetValue(TileBackgroundProperty, value);
    }

    public IBrush TileBorder
    {
        get => GetValue(TileBorderProperty);
        set => SetValue(TileBorderProperty, value);
    }

    public AutomationTile(string typeName, string icon, string label)
    {
        TypeName = typeName;
        Icon = icon;
        Label = label;
    }

    /// <summary>
    /// Sets every text property to an empty string rather than leaving it at the registered
    /// default, which for these string properties is null.
    /// </summary>
    public AutomationTile() : this("", "", "") { }

    /// <summary>
    /// Both brushes are parsed anew on each call. Passing false restores the same colours the
    /// properties are registered with, so a tile that was never selected looks the same as one that
    /// was deselected.
    /// </summary>
    public void SetSelected(bool selected)
    {
        TileBackground = selected
            ? Brush.Parse("#e8f0fe")
            : Brush.Parse("#ffffff");
        TileBorder = selected
            ? Brush.Parse("#007aff")
            : Brush.Parse("#d1d1d6");
    }

    public static readonly StyledProperty<string> TypeNameProperty =
        AvaloniaProperty.Register<AutomationTile, string>(nameof(TypeName));
    public static readonly StyledProperty<string> IconProperty =
        AvaloniaProperty.Register<AutomationTile, string>(nameof(Icon));
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<AutomationTile, string>(nameof(Label));
    public static readonly StyledProperty<IBrush> TileBackgroundProperty =
        AvaloniaProperty.Register<AutomationTile, IBrush>(nameof(TileBackground),
            Brush.Parse("#ffffff"));
    public static readonly StyledProperty<IBrush> TileBorderProperty =
        AvaloniaProperty.Register<AutomationTile, IBrush>(nameof(TileBorder),
            Brush.Parse("#d1d1d6"));
}
