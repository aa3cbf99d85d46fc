/*
 * Lets the user pick a broadcast automation system from a tile grid, shows that system's setup
 * text and port, and saves the choice to the engine. The engine's saved settings are loaded
 * whenever the view loads, and a Pro licence tier is checked before any type other than "None" is
 * saved. When "Custom" is chosen, a sniffer panel appears. It lists network interfaces, starts a
 * capture on the engine, polls the last captured packet once a second into `_sniffFields`, applies
 * AI role mappings pushed by the engine, and saves the mapped fields as a custom listener.
 * `SelectTile` sets `_currentType`, which `OnSaveClicked` sends. The poll timer is made in
 * `OnSniffStart` and stopped by `OnSniffStop` or by unloading the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views
{
    public partial class AutomationView : UserControl
    {
        // ── Tile grid ─────────────────────────────────────────────────────────
        private readonly ObservableCollection<AutomationTile> _tiles = new();
        /// <summary>
        /// Stays "WideOrbit" until `LoadAsync` or a tile click calls `SelectTile`. `OnSaveClicked`
        /// saves whatever this holds.
        /// </summary>
        private string _currentType = "WideOrbit";

        // ── Sniffer ───────────────────────────────────────────────────────────
        private readonly ObservableCollection<SniffFieldRow> _sniffFields = new();
        /// <summary>
        /// Null until the first successful sniffer start. Each start builds a new timer in this
        /// field.
        /// </summary>
        private DispatcherTimer? _sniffPollTimer;

        private readonly EngineClient _engine;

        // Default ports for each built-in system.
        private static readonly System.Collections.Generic.Dictionary<string, int> DefaultPorts = new()
        {
            ["WideOrbit"]  = 9999,
            ["Enco"]       = 4001,
            ["NexGen"]     = 9000,
            ["Zetta"]      = 9000,
            ["Rivendell"]  = 4950,
            ["RadioBoss"]  = 9000,
            ["IMediaTouch"]= 9999,
            ["AudioVault"] = 9999,
            ["Maestro"]    = 9999,
            ["Faai"]       = 5150,
            ["Custom"]     = 9999,
            ["None"]       = 0,
        };

        /// <summary>
        /// Everything that talks to the engine goes through the client passed in here.
        /// </summary>
        public AutomationView(EngineClient engine)
        {
            InitializeComponent();
            _engine = engine;

            var tileList = this.FindControl<ItemsControl>("TileList");
            // The grid is bound to the collection before `BuildTiles` fills it, so the added tiles
            // reach the UI through collection change notifications.
            if (tileList is not null) tileList.ItemsSource = _tiles;

            BuildTiles();
            // Posting runs `ApplyAiMapping` on the UI thread whichever thread raises the event,
            // because it changes bound rows and footer controls.
            _engine.SnifferAiMapping += m => Dispatcher.UIThread.Post(() => ApplyAiMapping(m));
            // `Loaded` can fire each time the view is attached, so the saved settings are reloaded
            // and the selection is redrawn on every attach.
            Loaded += async (_, _) => await LoadAsync();
            // A running sniffer's poll pauses while the view is detached and resumes when it is
            // attached again.
            Unloaded += (_, _) => _sniffPollTimer?.Stop();
            // The Stop button's visibility serves as the "sniffer running" flag. It is only
            // visible between a successful start and a stop.
            Loaded += (_, _) => { if (this.FindControl<Button>("SniffStopBtn")?.IsVisible == true) _sniffPollTimer?.Start(); };
        }

        /// <summary>
        /// Builds its own `EngineClient` when no client is supplied.
        /// </summary>
        public AutomationView() : this(new EngineClient()) { }

        private void BuildTiles()
        {
            // Clearing first keeps repeated calls from adding duplicate tiles.
            _tiles.Clear();
            _tiles.Add(new AutomationTile("AudioVault",   "🗄\uFE0F", "AudioVault"));
            _tiles.Add(new AutomationTile("Custom",       "🤖", "AI Detect"));
            _tiles.Add(new AutomationTile("Enco",         "🎙\uFE0F", "ENCO DAD"));
            _tiles.Add(new AutomationTile("Faai",         "📡", "FAAI"));
            _tiles.Add(new AutomationTile("IMediaTouch",  "📲", "iMediaTouch"));
            _tiles.Add(new AutomationTile("Maestro",      "🎼", "Maestro"));
            _tiles.Add(new AutomationTile("None",         "✋", "None"));
            _tiles.Add(new AutomationTile("RadioBoss",    "🎚\uFE0F", "RadioBoss"));
            _tiles.Add(new AutomationTile("NexGen",       "🔊", "RCS NexGen"));
            _tiles.Add(new AutomationTile("Zetta",        "⚡", "RCS Zetta"));
            _tiles.Add(new AutomationTile("Rivendell",    "🎛\uFE0F", "Rivendell"));
            _tiles.Add(new AutomationTile("WideOrbit",    "📻", "WideOrbit"));
        }

        private async Task LoadAsync()
        {
            try
            {
                var root = await _engine.GetSettingsAsync();
                // If the settings have no "automation" object, the type falls back to "WideOrbit"
                // and the port to that type's default.
                var auto = root?["automation"] as JsonObject;
                string type = auto?["type"]?.ToString() ?? "WideOrbit";
                // A stored port wins. Otherwise the type's default is used, and an unknown type
                // gets 9999; for example, "Rivendell" with no port gives 4950. A non-numeric port
                // throws and is reported in the footer.
                int port    = auto?["port"]?.GetValue<int>() ?? DefaultPorts.GetValueOrDefault(type, 9999);

                // The continuation after the await may not be on the UI thread, so the control
                // updates are marshalled there.
                await Dispatcher.UIThread.InvokeAsync(() => SelectTile(type, port));
            }
            catch (Exception ex) { ShowFooter($"✗ {ex.Message}", true); }
        }

        // ── Tile selection ────────────────────────────────────────────────────

        private void OnTileClicked(object? sender, RoutedEventArgs e)
        {
            // The tile button's `Tag` carries the type name. Any other sender or tag is ignored.
            if (sender is not Button btn || btn.Tag is not string type) return;
            // A click always shows the type's default port rather than the saved one; clicking
            // FAAI shows 5150.
            SelectTile(type, DefaultPorts.GetValueOrDefault(type, 9999));
        }

        /// <summary>
        /// Only updates the view. Nothing is persisted until `OnSaveClicked`.
        /// </summary>
        private void SelectTile(string type, int port)
        {
            _currentType = type;

            // At most one tile is marked. A type with no tile leaves none selected.
            foreach (var t in _tiles) t.SetSelected(t.TypeName == type);

            var (title, blurb, hasPort) = DescribeSystem(type);

            var cfgTitle      = this.FindControl<TextBlock>("CfgTitle");
            var cfgBlurb      = this.FindControl<TextBlock>("CfgBlurb");
            var cfgPortRow    = this.FindControl<StackPanel>("CfgPortRow");
            var cfgPort       = this.FindControl<NumericUpDown>("CfgPort");
            var cfgNoneNote   = this.FindControl<TextBlock>("CfgNoneNote");
            var cfgCustomNote = this.FindControl<TextBlock>("CfgCustomNote");

            if (cfgTitle is not null) cfgTitle.Text = title;
            if (cfgBlurb is not null)
            {
                cfgBlurb.Text      = blurb;
                // The blurb is hidden for "Custom", "None" and unrecognised types, which all have
                // an empty blurb.
                cfgBlurb.IsVisible = !string.IsNullOrEmpty(blurb);
            }
            if (cfgPortRow is not null) cfgPortRow.IsVisible = hasPort;
            // For types without a port row the control keeps its previous value, and
            // `OnSaveClicked` still reads and sends it.
            if (cfgPort is not null && hasPort) cfgPort.Value = port;
            if (cfgNoneNote is not null)   cfgNoneNote.IsVisible   = type == "None";
            if (cfgCustomNote is not null) cfgCustomNote.IsVisible = type == "Custom";

            // Custom shows the sniffer; built-ins hide it.
            var snifferPanel = this.FindControl<Border>("SnifferPanel");
            if (snifferPanel is not null) snifferPanel.IsVisible = type == "Custom";
            // Fire-and-forget. `LoadSnifferNicsAsync` catches its own errors and reports them in
            // the footer.
            if (type == "Custom") _ = LoadSnifferNicsAsync();
        }

        /// <summary>
        /// An unrecognised type uses its own name as the title, has no blurb and still shows the
        /// port row.
        /// </summary>
        private static (string Title, string Blurb, bool HasPort) DescribeSystem(string type) => type switch
        {
            "WideOrbit"    => ("WideOrbit — WOAFR TCP Server",
                               "Streamin' Demon listens on the port below for WOAFR XML connections.",
                               true),
            "Enco"         => ("ENCO DAD — TCP Server",
                               "Configure ENCO DAD to connect outbound and stream pipe-delimited now-playing lines (TITLE|ARTIST|CATEGORY|CART|DURATION_MS).",
                               true),
            "NexGen"       => ("RCS NexGen — UDP",
                               "Configure NexGen to send UDP now-playing XML datagrams to this machine on the port below.",
                               true),
            "Zetta"        => ("RCS Zetta — UDP",
                               "Configure Zetta to send UDP now-playing XML datagrams to this machine on the port below.",
                               true),
            "Rivendell"    => ("Rivendell — PyPAD UDP",
                               "Configure a PyPAD script on the Rivendell server to send UDP JSON datagrams to this machine.",
                               true),
            "RadioBoss"    => ("RadioBoss — TCP Server",
                               "Configure RadioBoss to connect outbound and stream now-playing XML events.",
                               true),
            "IMediaTouch"  => ("iMediaTouch — TCP Server",
                               "Configure iMediaTouch to connect outbound and stream now-playing XML events.",
                               true),
            "AudioVault"   => ("AudioVault — TCP Server",
                               "Configure AudioVault to connect outbound and stream now-playing XML events.",
                               true),
            "Maestro"      => ("Scott Studios Maestro — TCP Server",
                               "Configure Maestro to connect outbound and stream now-playing XML events.",
                               true),
            "Faai"         => ("FAAI — TCP",
                               "Configure FAAI to connect outbound and send pipe-delimited lines (ARTIST | TITLE | TYPE | CATEGORY | DURATION_S).",
                               true),
            "Custom"       => ("Custom Listener", "", false),
            "None"         => ("No Automation", "", false),
            _              => (type, "", true),
        };

        /// <summary>
        /// An async void event handler, so every step sits inside the try to keep exceptions from
        /// escaping to the dispatcher.
        /// </summary>
        private async void OnSaveClicked(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Automation requires at least the Pro tier. Gate before saving.
                if (_currentType != "None")
                {
                    // The window may be null. The tier is still fetched, but no upgrade dialog can
                    // be shown.
                    var win = TopLevel.GetTopLevel(this) as Window;
                    var tier = await LicenseGate.FetchTierOrWarnAsync(_engine, win);
                    // A null tier stops the save with no further message from this method.
                    if (tier is null) return;
                    if (!LicenseGate.TierAtLeast(tier, "Pro"))
                    {
                        // Below Pro the save is always abandoned, with the dialog shown only when
                        // a window was found.
                        if (win is not null)
                            await LicenseGate.ShowUpgradeAsync(win,
                                "Automation / Now Playing Requires Pro",
                                "Configuring automation and Now Playing metadata sources requires the Pro tier.",
                                "Pro");
                        return;
                    }
                }

                var portInput = this.FindControl<NumericUpDown>("CfgPort");
                // The control's decimal value is cast to int. If the control is missing, 0 is
                // sent.
                int port = (int)(portInput?.Value ?? 0);

                // The PATCH carries only the automation section. Every save writes null host and
                // bindIp and sets localhostOnly to false.
                var body = new JsonObject
                {
                    ["automation"] = new JsonObject
                    {
                        ["type"]          = _currentType,
                        ["port"]          = port,
                        ["host"]          = null,
                        ["bindIp"]        = null,
                        ["localhostOnly"] = false,
                    },
                };

                var resp = await _engine.PatchSettingsAsync(body);
                // A success message is green and a failure shows the HTTP status code in red.
                ShowFooter(resp.IsSuccessStatusCode
                    ? "✓ Saved — automation restarting"
                    : $"✗ Save failed: HTTP {(int)resp.StatusCode}",
                    !resp.IsSuccessStatusCode);
            }
            catch (Exception ex) { ShowFooter($"✗ {ex.Message}", true); }
        }

        private void ShowFooter(string text, bool isError)
        {
            // If the footer control is missing, the message is dropped.
            var f = this.FindControl<TextBlock>("FooterMessage");
            if (f is null) return;
            f.Text       = text;
            f.Foreground = isError ? Brush.Parse("#ff3b30") : Brush.Parse("#34c759");
        }

        // ── Sniffer ───────────────────────────────────────────────────────────

        private async Task LoadSnifferNicsAsync()
        {
            // Rebinding the field list on each call makes sure the rows render once the sniffer
            // panel is shown.
            var combo = this.FindControl<ComboBox>("SniffNicCombo");
            var list  = this.FindControl<ItemsControl>("SniffFieldsList");
            if (list is not null) list.ItemsSource = _sniffFields;
            // Without the NIC combo box, nothing is fetched.
            if (combo is null) return;

            try
            {
                var nics = await _engine.GetSnifferNicsAsync();
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Clearing first keeps a refresh from appending duplicate entries.
                    combo.Items.Clear();
                    if (nics is JsonArray arr)
                    {
                        foreach (var nic in arr)
                        {
                            if (nic is not JsonObject obj) continue;
                            // A NIC with no "ip" gets an empty `Tag`, and a missing name falls
                            // back to the IP. The entry text has the form "name (ip)".
                            var ip   = obj["ip"]?.GetValue<string>()   ?? "";
                            var name = obj["name"]?.GetValue<string>() ?? ip;
                            combo.Items.Add(new ComboBoxItem { Tag = ip, Content = $"{name} ({ip})" });
                        }
                    }
                    // After `Clear` the selection is normally -1, so the first NIC ends up
                    // selected.
                    if (combo.Items.Count > 0 && combo.SelectedIndex < 0)
                        combo.SelectedIndex = 0;
                });
            }
            catch (Exception ex) { ShowFooter($"✗ NIC list: {ex.Message}", true); }
        }

        private async void OnSniffRefreshNics(object? sender, RoutedEventArgs e)
            => await LoadSnifferNicsAsync();

        private async void OnSniffStart(object? sender, RoutedEventArgs e)
        {
            var combo    = this.FindControl<ComboBox>("SniffNicCombo");
            var portInput= this.FindControl<NumericUpDown>("SniffPort");
            var tcpCheck = this.FindControl<CheckBox>("SniffTcp");
            var udpCheck = this.FindControl<CheckBox>("SniffUdp");

            // A missing checkbox, or an indeterminate (null) check state, counts as enabled.
            bool tcp = tcpCheck?.IsChecked ?? true;
            bool udp = udpCheck?.IsChecked ?? true;

            // With no NIC selected, an empty string is sent to the engine.
            string nic = (combo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            // A missing port control falls back to 9999.
            int port   = (int)(portInput?.Value ?? 9999);

            try
            {
                var resp = await _engine.SnifferStartAsync(nic, port, tcp, udp);
                if (!resp.IsSuccessStatusCode)
                {
                    ShowFooter($"✗ Sniffer start: HTTP {(int)resp.StatusCode}", true);
                    return;
                }

                // The `!` assumes both buttons exist. If either is missing, the resulting
                // exception lands in the catch and is shown in the footer.
                this.FindControl<Button>("SniffStartBtn")!.IsVisible = false;
                this.FindControl<Button>("SniffStopBtn")!.IsVisible  = true;
                var status = this.FindControl<TextBlock>("SniffStatus");
                if (status is not null) status.Text = "Listening… point your automation system here.";

                // Polls the engine's last packet once per second on the UI thread until stopped.
                _sniffPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _sniffPollTimer.Tick += async (_, _) => await PollLastPacketAsync();
                _sniffPollTimer.Start();
            }
            catch (Exception ex) { ShowFooter($"✗ {ex.Message}", true); }
        }

        private async void OnSniffStop(object? sender, RoutedEventArgs e)
        {
            try
            {
                // The timer is stopped before the engine call, so no poll runs during or after the
                // stop request.
                _sniffPollTimer?.Stop();
                await _engine.SnifferStopAsync();
            }
            catch { /* best effort */ }

            // The buttons and status are reset even if the engine call failed, because that
            // failure is swallowed above.
            this.FindControl<Button>("SniffStartBtn")!.IsVisible = true;
            this.FindControl<Button>("SniffStopBtn")!.IsVisible  = false;
            var status = this.FindControl<TextBlock>("SniffStatus");
            if (status is not null) status.Text = "Stopped.";
        }

        private async Task PollLastPacketAsync()
        {
            try
            {
                var pkt = await _engine.GetSnifferLastPacketAsync();
                // A null packet means nothing has been captured yet, so the view is left as it
                // was.
                if (pkt is null) return;
                // Any poll error is swallowed, so a failed poll simply waits for the next tick.
                await Dispatcher.UIThread.InvokeAsync(() => RenderPacket(pkt));
            }
            catch { }
        }

        private void RenderPacket(JsonObject pkt)
        {
            string raw    = pkt["raw"]?.GetValue<string>()    ?? "";
            string format = pkt["format"]?.GetValue<string>() ?? "";

            var rawTextCtl  = this.FindControl<TextBlock>("SniffRawText");
            var protoCtl    = this.FindControl<TextBlock>("SniffProtoLabel");
            var saveBtn     = this.FindControl<Button>("SniffSaveBtn");
            var reanalyzeBtn= this.FindControl<Button>("SniffReanalyzeBtn");

            // An empty raw payload keeps the previously shown text.
            if (rawTextCtl is not null && !string.IsNullOrEmpty(raw))
                rawTextCtl.Text = raw;
            if (protoCtl is not null)
                protoCtl.Text = string.IsNullOrEmpty(format) ? "" : $"Detected protocol: {format}";
            // The Save and Re-analyse buttons appear once any raw payload arrives, and this method
            // never hides them again.
            if (saveBtn is not null && !string.IsNullOrEmpty(raw))
                saveBtn.IsVisible = true;
            if (reanalyzeBtn is not null && !string.IsNullOrEmpty(raw))
                reanalyzeBtn.IsVisible = true;

            // The rows are rebuilt from each packet, so any `MapsTo` set by `ApplyAiMapping` lasts
            // only until the next poll replaces the rows with the engine's values.
            _sniffFields.Clear();
            if (pkt["fields"] is JsonArray fields)
            {
                foreach (var ev in fields)
                {
                    if (ev is not JsonObject o) continue;
                    // Two key spellings are accepted per column. A field `{ "key":"t",
                    // "value":"Song" }` becomes Source "t" and Sample "Song", with MapsTo
                    // "(unmapped)".
                    string source = o["source"]?.GetValue<string>() ?? o["key"]?.GetValue<string>() ?? "";
                    string sample = o["sample"]?.GetValue<string>() ?? o["value"]?.GetValue<string>() ?? "";
                    string mapsTo = o["mapsTo"]?.GetValue<string>() ?? o["maps_to"]?.GetValue<string>() ?? "(unmapped)";
                    _sniffFields.Add(new SniffFieldRow(source, sample, mapsTo));
                }
            }
        }

        /// <summary>
        /// The engine's mapping for the latest packet: each row whose Source it names takes that
        /// role ("(ignore)" shows as unmapped); an error goes to the footer.
        /// </summary>
        private void ApplyAiMapping(JsonObject mapping)
        {
            // The error is reported, but any mappings in the same message are still applied below.
            if (mapping["error"]?.GetValue<string>() is { Length: > 0 } error)
                ShowFooter($"✗ {error}", true);
            if (mapping["fieldMappings"] is not JsonObject roles) return;
            foreach (var row in _sniffFields)
            {
                // Rows whose `Source` is not a key in the mapping keep their current `MapsTo`.
                if (roles[row.Source]?.GetValue<string>() is not { } role) continue;
                row.MapsTo = role == "(ignore)" ? "(unmapped)" : role;
            }
        }

        private async void OnSniffReanalyze(object? sender, RoutedEventArgs e)
        {
            try
            {
                // The engine is asked to re-analyse, given 500 ms, then polled once so the result
                // shows without waiting for a timer tick. This also works while the timer is
                // stopped.
                await _engine.SnifferReanalyzeAsync();
                await Task.Delay(500);
                await PollLastPacketAsync();
            }
            catch (Exception ex) { ShowFooter($"✗ {ex.Message}", true); }
        }

        private async void OnSniffSaveCustom(object? sender, RoutedEventArgs e)
        {
            var portInput = this.FindControl<NumericUpDown>("SniffPort");
            // The listener port comes from the sniffer's port field, not from the configuration
            // panel's port, and falls back to 9999.
            int port = (int)(portInput?.Value ?? 9999);

            // This is a snapshot of the rows as they are now, "(unmapped)" rows included.
            var mappings = _sniffFields.Select(r => new { source = r.Source, mapsTo = r.MapsTo }).ToArray();

            try
            {
                // The engine receives `{ fields: [ { source, mapsTo }, ... ] }` with the port.
                var resp = await _engine.SnifferSaveAsync(port, new { fields = mappings });
                if (resp.IsSuccessStatusCode)
                {
                    ShowFooter("✓ Saved as Custom listener — restarting automation worker", false);
                    // Selecting "Custom" shows the sniffer panel again and reloads the NIC list.
                    // Because "Custom" has no port row, the port field in the configuration panel
                    // is not changed.
                    SelectTile("Custom", port);
                }
                else
                {
                    ShowFooter($"✗ Save failed: HTTP {(int)resp.StatusCode}", true);
                }
            }
            catch (Exception ex) { ShowFooter($"✗ {ex.Message}", true); }
        }
    }
}
