using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class StatusView : UserControl
{
    private readonly EngineClient _engine;
    private readonly ObservableCollection<MountRow>    _mounts    = new();
    private readonly ObservableCollection<SegmentRow>  _segments  = new();

    // Key: "codec/bitrate" → most-recent row for that encoding tier.
    private readonly System.Collections.Generic.Dictionary<string, SegmentRow> _segmentByCodec = new();

    // Total segment count tracking
    private int _segmentTotal;

    // 1-second timer to drive the live uptime counter
    private DispatcherTimer? _uptimeTimer;

    // Input meter decay state (0..1)
    private float _peakL, _peakR;
    private DateTime _lastTick = DateTime.UtcNow;

    // Guard against duplicate initial loads when multiple signals fire at startup.
    private bool _initialLoadDone;

    public StatusView(EngineClient engine)
    {
        InitializeComponent();
        _engine = engine;

        // Bind collections
        var mountsList = this.FindControl<ItemsControl>("MountsList");
        if (mountsList is not null) mountsList.ItemsSource = _mounts;
        var segmentsList = this.FindControl<ItemsControl>("SegmentsList");
        if (segmentsList is not null) segmentsList.ItemsSource = _segments;

        // Wire engine events
        _engine.ProcessorMetrics += OnProcessorMetricsForInput;
        _engine.MountStatus      += OnMountStatus;
        _engine.SegmentUploaded  += OnSegmentUploaded;
        _engine.HubStateChanged  += OnHubStateChanged;

        // Start a 1-second timer to tick per-mount uptime counters
        _uptimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Ticks on the UI thread, so rows can update their uptime text directly.
        _uptimeTimer.Tick += (_, _) =>
        {
            foreach (var m in _mounts)
                m.RefreshUptime();
        };
        _uptimeTimer.Start();

        // Start from OnLoaded so the visual tree is fully constructed before
        // any async access.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Parameterless constructor for XAML loading in the design-time Previewer.
    /// Runtime resolution goes through the DI constructor.
    /// </summary>
    public StatusView() : this(new EngineClient()) { }

    private async void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Loaded can fire again when the view is re-attached; the full load runs only once per
        // instance.
        if (_initialLoadDone) return;
        _initialLoadDone = true;
        // Full initial load here; SegmentUploaded handles incremental updates.
        await LoadMountsAsync();
        await LoadWorkersAsync();
    }

    /// <summary>
    /// Called when a segment upload notification arrives.
    /// Groups segments by codec+bitrate tier: one row per encoding tier, updated
    /// in place. Also increments the running total counter.
    /// </summary>
    private void OnSegmentUploaded(string name, int size, int seq, string codec, string bitrate)
    {
        // The upload event may arrive off the UI thread, and the bound collections and controls
        // must only change on it.
        Dispatcher.UIThread.Post(() =>
        {
            // Counts every upload, including ones that only update an existing tier row.
            _segmentTotal++;

            // One row per codec/bitrate tier. The first upload for a tier adds a row and later
            // uploads update that row in place, so _segments never holds two rows for the same
            // tier.
            string key = $"{codec}/{bitrate}";
            if (_segmentByCodec.TryGetValue(key, out var existing))
            {
                existing.UpdateLatest(DateTime.Now, name, size);
            }
            else
            {
                var row = new SegmentRow(DateTime.Now, name, codec, bitrate, size);
                _segmentByCodec[key] = row;
                _segments.Add(row);
            }

            var counter = this.FindControl<TextBlock>("SegmentCounter");
            if (counter is not null)
                counter.Text = $"{_segmentTotal} total";

            // Any upload means at least one row exists, so the placeholder is hidden for good.
            var noSegs = this.FindControl<TextBlock>("NoSegmentsLabel");
            if (noSegs is not null) noSegs.IsVisible = false;
        });
    }

    private void OnProcessorMetricsForInput(ProcessorMetricsDto m)
    {
        // Decay the held peak at 0.6/s, then latch up to the incoming peak reading.
        var now = DateTime.UtcNow;
        // Elapsed time since the last metrics callback scales the decay. For example, with 0.5 s
        // elapsed the decay is 0.3, so a held 0.9 drops to 0.6. An incoming 0.4 then still shows
        // 0.6, and an incoming 0.8 replaces it.
        var dt = (now - _lastTick).TotalSeconds;
        _lastTick = now;
        var decay = (float)(dt * 0.6);
        // Levels are expected in 0..1. SetMeter clamps the width, but the colour thresholds see
        // the unclamped value.
        _peakL = Math.Max(m.InL, _peakL - decay);
        _peakR = Math.Max(m.InR, _peakR - decay);

        Dispatcher.UIThread.Post(() =>
        {
            SetMeter("MeterInL", _peakL);
            SetMeter("MeterInR", _peakR);
        });
    }

    private void SetMeter(string name, float level)
    {
        var meter = this.FindControl<Border>(name);
        // The named meter sits inside a track Border, and its width is a fraction of that track's
        // width. With no parent track there is nothing to scale against, so the update is skipped.
        var parent = meter?.Parent as Border;
        if (parent is null) return;
        var w = parent.Bounds.Width * Math.Clamp(level, 0f, 1f);
        meter!.Width = w;
        meter.Background = level switch
        {
            >= 0.85f => Brush.Parse("#ff3b30"),  // red
            >= 0.70f => Brush.Parse("#ffcc00"),  // yellow
            _        => Brush.Parse("#00b0ff"),  // blue
        };
    }

    private void OnMountStatus(string name, bool ok, string? error)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Status for a mount without a row, such as an inactive one, is dropped.
            var row = _mounts.FirstOrDefault(m =>
                string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            row?.Update(ok, error);
        });
    }

    private async void OnHubStateChanged(Microsoft.AspNetCore.SignalR.Client.HubConnectionState state)
    {
        // Back in touch with the engine (first connect or reconnect): what was loaded while it
        // was away is read again.
        if (state != Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected) return;
        await LoadWorkersAsync();
        await LoadMountsAsync();
    }

    private async System.Threading.Tasks.Task LoadMountsAsync()
    {
        try
        {
            var mounts = await _engine.GetMountsAsync();

            // Pre-fetch known statuses before the UI bounce so the first paint
            // carries them.
            Dictionary<string, MountStatusEntry>? statusMap = null;
            // If statuses cannot be fetched, rows start unseeded and wait for MountStatus events.
            try { statusMap = await _engine.GetMountStatusAsync(); } catch { /* non-fatal */ }

            // Clear and refill happen in one UI-thread pass so the list never shows a partial mix
            // of old and new rows.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _mounts.Clear();
                // Only active mounts get rows. The empty label therefore shows when no mount is
                // active, even if inactive ones exist.
                foreach (var m in mounts.Where(m => m.Active))
                {
                    var row = new MountRow(m.Name,
                        $"{m.Type} · {m.Codec ?? "—"} · {m.Bitrate ?? "—"}");
                    if (statusMap is not null && statusMap.TryGetValue(m.Name, out var status))
                        row.Seed(status.Ok, status.Error, status.ConnectedAtUtc);
                    _mounts.Add(row);
                }
                var empty = this.FindControl<TextBlock>("NoMountsLabel");
                if (empty is not null)
                    empty.IsVisible = _mounts.Count == 0;
            });
        }
        catch { /* non-fatal: panel stays at placeholder */ }
    }

    private async System.Threading.Tasks.Task LoadWorkersAsync()
    {
        try
        {
            var w = await _engine.GetWorkersAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SetWorkerDot("DotAudio",      w.AudioRunning);
                SetWorkerDot("DotAutomation", w.AutomationRunning);
                SetWorkerDot("DotDelivery",   w.DeliveryRunning);
            });
        }
        catch { /* non-fatal */ }
    }

    private void SetWorkerDot(string name, bool running)
    {
        var dot = this.FindControl<Avalonia.Controls.Shapes.Ellipse>(name);
        if (dot is not null)
            dot.Fill = running ? Brush.Parse("#34c759") : Brush.Parse("#aeaeb2");
    }

    private async void OnRestartWorker(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The worker name comes from the button's Tag in the XAML: audio, automation or delivery.
        if (sender is not Button btn || btn.Tag is not string worker) return;
        try
        {
            await _engine.RestartWorkerAsync(worker);
            // A short pause before re-reading worker state, so the dots are not refreshed the
            // instant the restart call returns.
            await System.Threading.Tasks.Task.Delay(500);
            await LoadWorkersAsync();
        }
        catch { /* non-fatal */ }
    }
}
