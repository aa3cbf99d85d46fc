/*
 * Builds six channel strips plus a mixer switch, master meters and headphone monitor controls,
 * then keeps them in step with the engine's settings. The constructor builds the strips and wires
 * every control handler once. Each Loaded event reloads settings and device lists into the
 * controls and then subscribes to engine level events, which Unloaded removes again. Two pieces of
 * state are shared: _suppressApply silences the handlers while a load writes to the controls, and
 * _applyDebounce holds the one pending timer. Fader moves and on/off clicks post a live
 * per-channel change at once. Every edit also restarts that timer, which later sends the whole
 * mixer state as one settings patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;
using System.Text.Json.Nodes;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

/// <summary>
/// Mixer view: the 6 channel strips (source/name/gain/on), the mixer enable switch,
/// the master meters and the headphone monitor output (device, tap point, exclusive
/// mode, level).
/// </summary>
public partial class MixerView : UserControl
{
    /// <summary>
    /// Sizes the strip array and every build, wire and load loop, and sets the host names Ch1Host
    /// to Ch6Host.
    /// </summary>
    private const int ChannelCount = 6;
    /// <summary>
    /// Supplies settings, device lists and level events, and receives the settings patches and live
    /// per-channel posts.
    /// </summary>
    private readonly EngineClient _engine;
    // Set until a load has filled the controls, so the defaults they start with are never saved
    // over the engine's settings when loading fails.
    private bool _suppressApply = true;
    // ONE outstanding mixer-change timer — restarted on every change, it applies all
    // controls 250 ms after the last one.
    private System.Threading.Timer? _applyDebounce;

    // Per-strip widget handles, by 0-based index. The strips are built in C# so each
    // channel gets its OWN handles.
    private readonly Strip[] _strips = new Strip[ChannelCount];

    /// <summary>Widget handles of one channel strip.</summary>
    private sealed class Strip
    {
        public Border Container = null!;
        public ComboBox SourceCombo = null!;
        public TextBox NameInput = null!;
        public Slider Fader = null!;
        public TextBlock FaderVal = null!;
        public Button OnButton = null!;
        /// <summary>
        /// The button itself holds no on/off state, so this flag is the only record of it;
        /// PaintOnButton, the live post and BuildPatch all read it.
        /// </summary>
        public bool On = true;
    }

    /// <summary>
    /// Creates its own EngineClient for callers that do not pass one.
    /// </summary>
    public MixerView() : this(new EngineClient()) { }

    public MixerView(EngineClient engine)
    {
        _engine = engine;
        // Must run before BuildStrips, which finds the strip hosts by name in the loaded markup.
        InitializeComponent();
        // Strips must exist before wiring, because WireLiveApply attaches handlers to each _strips
        // entry.
        BuildStrips();
        // Handlers are wired once, before any load. During a load they fire, but _suppressApply
        // makes them do nothing. The page is cached, so Loaded runs on every revisit.
        WireLiveApply();
        // Each visit reloads, so settings changed elsewhere show up again.
        Loaded += async (_, _) => await LoadAsync();
        // Loaded subscribes after each successful load, so unsubscribing here keeps a revisit from
        // adding a second handler.
        Unloaded += (_, _) =>
        {
            _engine.ProcessorMetrics -= OnProcessorMetrics;
            _engine.MixerLevels -= OnMixerLevels;
        };
    }

    /// <summary>
    /// Builds the six channel strips into their host slots.
    /// </summary>
    private void BuildStrips()
    {
        for (int i = 0; i < ChannelCount; i++)
        {
            // A host that is not found is skipped and its strip slot stays empty.
            var host = this.FindControl<ContentControl>($"Ch{i + 1}Host");
            if (host is null) continue;
            var sourceCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            var nameInput = new TextBox { Watermark = "Channel name", FontSize = 10 };
            // The −60 to +12 dB range has its floor at the −60 that FormatFader shows as −∞ and
            // ToDb uses as silence.
            var fader = new Slider
            {
                Orientation = Orientation.Vertical, Minimum = -60, Maximum = 12,
                TickFrequency = 3, Value = 0,
                HorizontalAlignment = HorizontalAlignment.Center,
                MinHeight = 220,
            };
            fader.Classes.Add("fader");   // 52×28 flat thumb from the fader style
            var faderVal = new TextBlock
            {
                Text = "0.0 dB", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(174, 174, 178)),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 6),
            };
            // ONE wide toggle button per strip, so each channel can be on or off
            // independently. The Mixer-enable switch keeps the track+thumb.
            var onBtn = new Button
            {
                Content = "ON", FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(0, 10, 0, 10), Margin = new Thickness(0, 4, 0, 0),
            };
            onBtn.Classes.Add("channel-onoff");
            var chanLabel = new TextBlock
            {
                Text = $"CH {i + 1}", FontSize = 11, FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(174, 174, 178)),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Grid (not StackPanel): the fader row is star-sized, so the fader fills
            // the remaining column height.
            var stack = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
            };
            Grid.SetRow(chanLabel, 0); stack.Children.Add(chanLabel);
            Grid.SetRow(sourceCombo, 1); stack.Children.Add(sourceCombo);
            Grid.SetRow(nameInput, 2);   stack.Children.Add(nameInput);
            fader.MinHeight = 220;
            Grid.SetRow(fader, 3);  stack.Children.Add(fader);
            Grid.SetRow(faderVal, 4); stack.Children.Add(faderVal);
            Grid.SetRow(onBtn, 5);   stack.Children.Add(onBtn);
            // keep the combo at its own height; only the fader track stretches to fill.
            sourceCombo.Margin = new Thickness(0, 6, 0, 8);
            nameInput.Margin = new Thickness(0, 0, 0, 8);

            // Min width 110 keeps the strip's controls readable.
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x1D, 0x1D, 0x1F)), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6), Margin = new Thickness(2, 0, 2, 0),
                MinWidth = 110,
                Child = stack,
            };
            host.Content = border;
            // Keeps the handles so the load, wiring and patch code can reach this channel's
            // controls by index.
            _strips[i] = new Strip
            { Container = border, SourceCombo = sourceCombo, NameInput = nameInput,
              Fader = fader, FaderVal = faderVal, OnButton = onBtn };
            // Paints the button to match the Strip default of On = true.
            PaintOnButton(onBtn, true);
        }
    }

    /// <summary>
    /// Dims the channel strips while the mixer is off.
    /// </summary>
    private void UpdateStripDimming(bool mixerEnabled)
    {
        foreach (var s in _strips)
        {
            if (s?.Container is null) continue;
            // 0.45 keeps the controls legible; the Mixer-enable switch and the
            // Headphones block stay at full opacity.
            s.Container.Opacity = mixerEnabled ? 1.0 : 0.45;
        }
    }

    // --- Loading + binding ---

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            // Settings are fetched first because the rest of the load depends on them.
            var settings = await _engine.GetSettingsAsync();
            // Null settings leave every control at its default, unsaved, and subscribe to no engine
            // events.
            if (settings is null) return;
            // Both device lists are requested together; once WhenAll completes, reading Result
            // returns at once.
            var (captureTask, renderTask) = (_engine.GetAudioDevicesAsync(), _engine.GetAudioOutputDevicesAsync());
            await System.Threading.Tasks.Task.WhenAll(captureTask, renderTask);
            var capture = captureTask.Result;
            var render = renderTask.Result;
            // Missing keys fall back to defaults: mixer off, monitor off, tap PreLimiter,
            // exclusive on, level 0 dB.
            bool mixerEnabled = settings["mixerEnabled"]?.GetValue<bool?>() ?? false;
            var channels = settings["mixerChannels"] as JsonArray ?? new JsonArray();
            // Headphone monitor settings: enable / device / tap / exclusive / level.
            bool monEn        = settings["jockMonitorEnabled"]?.GetValue<bool?>() ?? false;
            string? monDev    = settings["jockMonitorDeviceId"]?.GetValue<string?>();
            string monTap     = settings["jockMonitorTapPoint"]?.GetValue<string?>() ?? "PreLimiter";
            bool monExc       = settings["jockMonitorExclusive"]?.GetValue<bool?>() ?? true;
            float monLvl      = settings["jockMonitorLevelDb"]?.GetValue<float?>() ?? 0f;

            // Writes to controls run on the UI thread. Suppression is set again here because each
            // write below raises the change handlers.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                _suppressApply = true;
                try
                {
                    // Mixer enable switch first.
                    var mixToggle = this.FindControl<ToggleSwitch>("MixerEnableToggle");
                    if (mixToggle is not null) mixToggle.IsChecked = mixerEnabled;
                    UpdateMixerStateLabel(mixerEnabled);
                    UpdateStripDimming(mixerEnabled);

                    for (int i = 0; i < ChannelCount; i++)
                    {
                        // A short or missing array leaves the rest at defaults. For example, with
                        // 2 entries, strips 3 to 6 get source None, 0 dB, on, and an empty name.
                        var ch = i < channels.Count ? channels[i] as JsonObject : null;
                        string type = ch?["source"]?.GetValue<string>() ?? "None";
                        string? devId = ch?["deviceId"]?.GetValue<string?>();
                        float gain = ch?["gainDb"]?.GetValue<float?>() ?? 0f;
                        bool on = ch?["on"]?.GetValue<bool?>() ?? true;
                        string savedName = ch?["name"]?.GetValue<string?>() ?? "";

                        // Setting the selection raises SelectionChanged, but Schedule returns at
                        // once while suppressed.
                        PopulateSourceCombo(_strips[i].SourceCombo, capture, render, type, devId);
                        // The fader's handler also updates the label but skips the live post and
                        // Schedule while suppressed. The explicit label write below keeps the two
                        // in step.
                        _strips[i].Fader.Value = gain;
                        _strips[i].FaderVal.Text = FormatFader(gain);
                        _strips[i].NameInput.Text = savedName;
                        _strips[i].On = on;
                        PaintOnButton(_strips[i].OnButton, on);
                    }
                    // Headphone monitor controls.
                    PopulateMonitorDeviceCombo(render, monDev);
                    var monEnT = this.FindControl<ToggleSwitch>("MonEnableToggle");
                    if (monEnT is not null) monEnT.IsChecked = monEn;
                    var monTapC = this.FindControl<ComboBox>("MonTapCombo");
                    if (monTapC is not null)
                    {
                        // Tags are matched exactly. An unknown saved tap point falls back to the
                        // first item in the list.
                        var tapItem = monTapC.Items.OfType<ComboBoxItem>()
                                                   .FirstOrDefault(i => string.Equals((string?)i.Tag, monTap, StringComparison.Ordinal));
                        monTapC.SelectedItem = tapItem ?? monTapC.Items.OfType<ComboBoxItem>().FirstOrDefault();
                    }
                    var monExT = this.FindControl<CheckBox>("MonExclusiveBox");
                    if (monExT is not null) monExT.IsChecked = monExc;
                    var monLvlS = this.FindControl<Slider>("MonLevelSlider");
                    if (monLvlS is not null) monLvlS.Value = monLvl;
                    SetMonLevelLabel(monLvl);
                }
                finally { _suppressApply = false; }
            });

            // Subscriptions happen only after a successful load. A null result or an exception
            // leaves the view unsubscribed.
            _engine.ProcessorMetrics += OnProcessorMetrics;
            _engine.MixerLevels += OnMixerLevels;
        }
        catch (Exception ex)
        {
            // The view stays empty and says why in place of the mixer state.
            var lbl = this.FindControl<TextBlock>("MixerStateLabel");
            // The exception text takes the place of "Active"/"Bypassed" in the state label.
            if (lbl is not null) lbl.Text = $"✗ {ex.Message}";
        }
    }

    private void OnProcessorMetrics(ProcessorMetricsDto m) { }

    // Mixer level updates: the last two peaks are master L and master R and drive the
    // two master meters.
    private void OnMixerLevels(float[] peaks)
    {
        // Arrays with fewer than two entries carry no master pair and are ignored.
        if (peaks.Length < 2) return;
        // Indexes are counted from the end. For an 8-entry array, these read entries 6 and 7,
        // whatever channel count comes before them.
        var masterL = peaks[^2];
        var masterR = peaks[^1];
        // Meter writes are posted to the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var mL = this.FindControl<Controls.SegmentedPeakMeter>("MasterMeterL");
            var mR = this.FindControl<Controls.SegmentedPeakMeter>("MasterMeterR");
            if (mL is not null) mL.ValueDb = ToDb(masterL);
            if (mR is not null) mR.ValueDb = ToDb(masterR);
        });
    }

    /// <summary>
    /// Converts a linear peak to decibels. At or below 1e-6 it clamps to the −60 dB meter floor,
    /// since that input would give −120. Example: 0.5 gives about −6.02 dB, and 1.0 gives 0 dB.
    /// </summary>
    private static double ToDb(float linear) => linear <= 1e-6f ? -60.0 : 20.0 * Math.Log10(linear);

    // --- Live apply wiring ---

    private void WireLiveApply()
    {
        var mixToggle = this.FindControl<ToggleSwitch>("MixerEnableToggle");
        if (mixToggle is not null)
            mixToggle.IsCheckedChanged += (_, _) =>
            {
                // The label and dimming update even during a load, where they repeat what
                // LoadAsync sets; only Schedule is skipped then.
                bool en = mixToggle.IsChecked == true;
                UpdateMixerStateLabel(en);
                UpdateStripDimming(en);
                Schedule();
            };
        for (int i = 0; i < ChannelCount; i++)
        {
            // The for-loop variable is shared across iterations, so each closure needs its own
            // copy of the channel index.
            int idx = i; // capture
            var s = _strips[i];
            s.SourceCombo.SelectionChanged += (_, _) => Schedule();
            // Names are saved when the box loses focus, not on every keystroke.
            s.NameInput.LostFocus += (_, _) => Schedule();
            s.Fader.PropertyChanged += (_, ev) =>
            {
                if (ev.Property != RangeBase.ValueProperty) return;
                s.FaderVal.Text = FormatFader(s.Fader.Value);
                // The live post sends the gain at once, without awaiting it. The debounced patch
                // then sends the full state.
                if (!_suppressApply) _ = _engine.PostMixerLiveAsync(idx, (float)s.Fader.Value);
                Schedule();
            };
            s.OnButton.Click += (_, _) =>
            {
                // Flips and repaints the flag, then posts only the on state, with a null gain.
                // Unlike the fader, this does not check _suppressApply.
                s.On = !s.On; PaintOnButton(s.OnButton, s.On);
                _ = _engine.PostMixerLiveAsync(idx, null, s.On); Schedule();
            };
        }
        var monEnT = this.FindControl<ToggleSwitch>("MonEnableToggle");
        if (monEnT is not null) monEnT.IsCheckedChanged += (_, _) => Schedule();
        var monDevC = this.FindControl<ComboBox>("MonDeviceCombo");
        if (monDevC is not null) monDevC.SelectionChanged += (_, _) => Schedule();
        var monTapC = this.FindControl<ComboBox>("MonTapCombo");
        if (monTapC is not null) monTapC.SelectionChanged += (_, _) => Schedule();
        var monExT = this.FindControl<CheckBox>("MonExclusiveBox");
        if (monExT is not null) monExT.IsCheckedChanged += (_, _) => Schedule();
        var monLvl = this.FindControl<Slider>("MonLevelSlider");
        // The monitor level has no live post; it reaches the engine only through the debounced
        // patch.
        if (monLvl is not null) monLvl.PropertyChanged += (_, ev) =>
        {
            if (ev.Property != RangeBase.ValueProperty) return;
            SetMonLevelLabel(monLvl.Value); Schedule();
        };
    }

    private void Schedule()
    {
        // Loads write to controls and fire these handlers, so nothing is sent while suppressed.
        if (_suppressApply) return;
        // Disposing the previous timer drops its pending apply. With a 250 ms due time and an
        // infinite period, only the last change in a burst fires, once.
        _applyDebounce?.Dispose();
        // The timer fires on a pool thread, so the work is posted to the UI thread, where
        // BuildPatch can read the controls.
        _applyDebounce = new System.Threading.Timer(_ => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            JsonObject patch;
            // If BuildPatch throws, this apply is dropped silently. A failed PatchSettingsAsync is
            // swallowed as well.
            try { patch = BuildPatch(); }
            catch { return; }
            try { await _engine.PatchSettingsAsync(patch); } catch { }
        }), null, 250, System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// Reads every mixer and monitor control, so each patch carries the full state rather than only
    /// the field that changed.
    /// </summary>
    private JsonObject BuildPatch()
    {
        var mixToggle   = this.FindControl<ToggleSwitch>("MixerEnableToggle");
        var monEnT      = this.FindControl<ToggleSwitch>("MonEnableToggle");
        var monDevC     = this.FindControl<ComboBox>("MonDeviceCombo");
        var monTapC     = this.FindControl<ComboBox>("MonTapCombo");
        var monExT      = this.FindControl<CheckBox>("MonExclusiveBox");
        var monLvl      = this.FindControl<Slider>("MonLevelSlider");

        // The "Default" item has a null Tag, so choosing it sends a null deviceId.
        string? monDev   = (monDevC?.SelectedItem as ComboBoxItem)?.Tag as string;
        string monTap    = (monTapC?.SelectedItem as ComboBoxItem)?.Tag as string ?? "PreLimiter";

        var channelsArr = new JsonArray();
        foreach (var s in _strips)
        {
            // A strip with no selection is sent as source None.
            string tag = (s.SourceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "none:";
            var (type, id) = ParseSourceTag(tag);
            channelsArr.Add(new JsonObject
            {
                ["source"]   = type,
                ["deviceId"] = id,
                ["gainDb"]   = (float)s.Fader.Value,
                ["on"]       = s.On,
                ["name"]     = s.NameInput.Text ?? "",
            });
        }

        // Uses the same keys LoadAsync reads, so a saved patch loads back into the same control
        // values.
        return new JsonObject
        {
            ["mixerEnabled"]           = mixToggle?.IsChecked == true,
            ["mixerChannels"]          = channelsArr,
            ["jockMonitorEnabled"]     = monEnT?.IsChecked == true,
            ["jockMonitorDeviceId"]    = monDev,
            ["jockMonitorTapPoint"]    = monTap,
            ["jockMonitorExclusive"]   = monExT?.IsChecked == true,
            ["jockMonitorLevelDb"]     = (float)(monLvl?.Value ?? 0),
        };
    }

    // --- Combo population ---

    private void PopulateSourceCombo(ComboBox combo, IReadOnlyList<AudioDevice> capture, IReadOnlyList<AudioDevice> render,
        string currentType, string? currentDev)
    {
        // Tags take the form "kind:id". None and RTP have an empty id part, which is why they
        // match by their exact text.
        var items = new List<ComboBoxItem>
        {
            new() { Tag = "none:", Content = "— None —" },
            new() { Tag = "rtp:",  Content = "RTP" },
        };
        // Capture devices become direct sources, and output devices become loopback sources of the
        // same device id.
        foreach (var d in capture)
            items.Add(new() { Tag = $"wasapi:{d.Id}", Content = d.Name });
        foreach (var d in render)
            items.Add(new() { Tag = $"loopback:{d.Id}", Content = d.Name + " (Loopback)" });
        // The item list is rebuilt on every load, so newly added or removed devices show up.
        combo.ItemsSource = items;
        // Rebuilds the saved tag, for example Wasapi with id "abc" gives "wasapi:abc". A device no
        // longer listed finds no match and falls back to None.
        string saved = SourceTag(currentType, currentDev);
        combo.SelectedItem = items.FirstOrDefault(i => string.Equals((string?)i.Tag, saved, StringComparison.Ordinal))
                             ?? items[0];
    }

    private void PopulateMonitorDeviceCombo(IReadOnlyList<AudioDevice> render, string? currentDev)
    {
        var combo = this.FindControl<ComboBox>("MonDeviceCombo");
        if (combo is null) return;
        var items = new List<ComboBoxItem>
        {
            new() { Tag = null, Content = "— Default —" },
        };
        foreach (var d in render)
            items.Add(new() { Tag = d.Id, Content = d.Name });
        combo.ItemsSource = items;
        // A null saved id matches the Default item, because string.Equals treats two nulls as
        // equal.
        combo.SelectedItem = items.FirstOrDefault(i => string.Equals(i.Tag as string, currentDev, StringComparison.Ordinal))
                             ?? items[0];
    }

    // --- Visual helpers ---

    /// <summary>
    /// Repaints the channel's on/off pill: green "ON" = the output takes the channel,
    /// grey "OFF" = the output skips it.
    /// </summary>
    private static void PaintOnButton(Button b, bool on)
    {
        // The label and background both follow the flag: green for ON, grey for OFF.
        b.Content = on ? "ON" : "OFF";
        b.Background = on
            ? new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59))
            : new SolidColorBrush(Color.FromRgb(0x7A, 0x7A, 0x7A));
    }

    private void UpdateMixerStateLabel(bool enabled)
    {
        var lbl = this.FindControl<TextBlock>("MixerStateLabel");
        // The label reads "Active" when the mixer is enabled and "Bypassed" when it is off.
        if (lbl is not null) lbl.Text = enabled ? "Active" : "Bypassed";
    }

    private void SetMonLevelLabel(double db)
    {
        var lbl = this.FindControl<TextBlock>("MonLevelVal");
        // Shares the fader's dB formatting, so 0 shows as "+0.0 dB" and −60 or below shows as −∞.
        if (lbl is not null) lbl.Text = FormatFader(db);
    }

    // --- Static helpers ---

    private static string FormatFader(double db)
        => db <= -60 ? "−∞ dB" : (db >= 0 ? "+" : "") + db.ToString("F1") + " dB";

    /// <summary>
    /// Only None and Rtp drop the id. Any other type, including Wasapi or an unknown one, builds a
    /// "wasapi:" tag.
    /// </summary>
    private static string SourceTag(string type, string? id) => type switch
    {
        "None"             => "none:",
        "Rtp"              => "rtp:",
        "WasapiLoopback"   => "loopback:" + id,
        _                  => "wasapi:" + id,
    };

    /// <summary>
    /// Reverses SourceTag. For example, "loopback:abc" gives ("WasapiLoopback", "abc"). A tag with
    /// an unknown prefix gives None with a null id.
    /// </summary>
    private static (string type, string? id) ParseSourceTag(string tag) => tag switch
    {
        "none:"    => ("None", null),
        "rtp:"     => ("Rtp", null),
        _ => tag.StartsWith("loopback:") ? ("WasapiLoopback", tag["loopback:".Length..])
           : tag.StartsWith("wasapi:")   ? ("Wasapi", tag["wasapi:".Length..])
           : ("None", null),
    };
}
