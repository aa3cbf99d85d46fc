/*
 * Holds the display state of one mount row as one-way Avalonia styled properties, so a bound view
 * redraws whenever a setter runs. Update applies each new connection report, and Seed sets the
 * initial state and can take a known connect time. Both set the brush and status text, record or
 * clear the connection start, and then call RefreshUptime. A caller can also call RefreshUptime on
 * its own to advance the clock text. It changes nothing while no start time is recorded.
 */
using System;
using Avalonia.Media;

namespace SysaTix.Desktop.Views;

/// <summary>
/// Observable row for one FTL mount in the Stream inspector, with an Icecast-style green/red
/// connection dot, a status text and a running uptime clock while connected.
/// </summary>
public sealed class MountRow : Avalonia.AvaloniaObject
{
    public static readonly Avalonia.StyledProperty<string?> NameProperty =
        Avalonia.AvaloniaProperty.Register<MountRow, string?>(nameof(Name), null, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly Avalonia.StyledProperty<string?> SubtitleProperty =
        Avalonia.AvaloniaProperty.Register<MountRow, string?>(nameof(Subtitle), null, false, Avalonia.Data.BindingMode.OneWay);
    public static readonly Avalonia.StyledProperty<string> StatusTextProperty =
        Avalonia.AvaloniaProperty.Register<MountRow, string>(nameof(StatusText), "—", false, Avalonia.Data.BindingMode.OneWay);
    public static readonly Avalonia.StyledProperty<string> UptimeTextProperty =
        Avalonia.AvaloniaProperty.Register<MountRow, string>(nameof(UptimeText), "", false, Avalonia.Data.BindingMode.OneWay);
    public static readonly Avalonia.StyledProperty<IBrush> StatusColorProperty =
        Avalonia.AvaloniaProperty.Register<MountRow, IBrush>(nameof(StatusColor), Brush.Parse("#aeaeb2"), false, Avalonia.Data.BindingMode.OneWay);

    public string? Name
    {
        get => GetValue(NameProperty);
        set => SetValue(NameProperty, value);
    }

    public string? Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string StatusText
    {
        get => GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public string UptimeText
    {
        get => GetValue(UptimeTextProperty);
        set => SetValue(UptimeTextProperty, value);
    }

    public IBrush StatusColor
    {
        get => GetValue(StatusColorProperty);
        set => SetValue(StatusColorProperty, value);
    }

    /// <summary>
    /// UTC start of the current connection. It is null while disconnected, and RefreshUptime then
    /// returns without touching UptimeText.
    /// </summary>
    private DateTime? _connectedSince;

    public MountRow(string name, string? subtitle)
    {
        Name = name;
        Subtitle = subtitle;
    }

    public void Update(bool ok, string? error)
    {
        StatusColor = ok ? Brush.Parse("#34c759") : Brush.Parse("#ff3b30");
        if (ok)
        {
            // The ??= keeps the start time from the first successful report, so repeated ok
            // reports don't reset the uptime to zero.
            _connectedSince ??= DateTime.UtcNow;
            StatusText = "Connected";
        }
        else
        {
            _connectedSince = null;
            StatusText = error ?? "Error";
            // UptimeText must be blanked here because RefreshUptime returns early once
            // _connectedSince is null and would leave the old clock showing.
            UptimeText = "";
        }
        RefreshUptime();
    }

    /// <summary>
    /// Seeds connection state.
    /// Prefers <paramref name="connectedAtUtc"/> for uptime when available;
    /// falls back to <see cref="DateTime.UtcNow"/> so the row still shows a running clock.
    /// </summary>
    public void Seed(bool ok, string? error, DateTime? connectedAtUtc)
    {
        StatusColor = ok ? Brush.Parse("#34c759") : Brush.Parse("#ff3b30");
        if (ok)
        {
            // Unlike Update, Seed overwrites any earlier start time, so seeding a connected row
            // restarts its clock from the given or current time.
            _connectedSince = connectedAtUtc ?? DateTime.UtcNow;
            StatusText = "Connected";
        }
        else
        {
            _connectedSince = null;
            // The fallback here is the property's default "—", whereas Update falls back to
            // "Error".
            StatusText = error ?? "—";
            UptimeText = "";
        }
        RefreshUptime();
    }

    public void RefreshUptime()
    {
        if (_connectedSince is not { } since) return;
        var d = DateTime.UtcNow - since;
        // Past one day the seconds are dropped. For example, 1 day 2h 3m 4s gives "1d 02:03", and
        // 2h 3m 4s gives "02:03:04".
        UptimeText = d.TotalDays >= 1
            ? $"{(int)d.TotalDays}d {d.Hours:00}:{d.Minutes:00}"
            : $"{(int)d.TotalHours:00}:{d.Minutes:00}:{d.Seconds:00}";
    }
}
