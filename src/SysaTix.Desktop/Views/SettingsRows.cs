/*
 * Holds the data items shown as rows in the settings lists. Each class stores its values in
 * Avalonia styled properties, so item templates can bind to them by property name and pick up
 * later changes.
 */
namespace SysaTix.Desktop.Views;

// ── Profile row ────────────────────────────────────────────────────────

public sealed class ProfileRow : Avalonia.AvaloniaObject
{
    /// <summary>
    /// These keys are registered against ProfileRow, so they are separate from the same-named ones
    /// on CloudBackupRow. The CLR wrappers below only forward to GetValue and SetValue.
    /// </summary>
    public static readonly Avalonia.StyledProperty<string?> NameProperty =
        Avalonia.AvaloniaProperty.Register<ProfileRow, string?>(nameof(Name));
    public static readonly Avalonia.StyledProperty<string?> SubtitleProperty =
        Avalonia.AvaloniaProperty.Register<ProfileRow, string?>(nameof(Subtitle));
    public string? Name     { get => GetValue(NameProperty);     set => SetValue(NameProperty,     value); }
    public string? Subtitle { get => GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public ProfileRow(string name, string subtitle) { Name = name; Subtitle = subtitle; }
}

public sealed class CloudBackupRow : Avalonia.AvaloniaObject
{
    /// <summary>
    /// Id is what this row has beyond ProfileRow's name and subtitle, and the constructor sets all
    /// three.
    /// </summary>
    public static readonly Avalonia.StyledProperty<int>     IdProperty       = Avalonia.AvaloniaProperty.Register<CloudBackupRow, int>(nameof(Id));
    public static readonly Avalonia.StyledProperty<string?> NameProperty     = Avalonia.AvaloniaProperty.Register<CloudBackupRow, string?>(nameof(Name));
    public static readonly Avalonia.StyledProperty<string?> SubtitleProperty = Avalonia.AvaloniaProperty.Register<CloudBackupRow, string?>(nameof(Subtitle));

    public int     Id       { get => GetValue(IdProperty);       set => SetValue(IdProperty,       value); }
    public string? Name     { get => GetValue(NameProperty);     set => SetValue(NameProperty,     value); }
    public string? Subtitle { get => GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public CloudBackupRow(int id, string name, string subtitle) { Id = id; Name = name; Subtitle = subtitle; }
}
