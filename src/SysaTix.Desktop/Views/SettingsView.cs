/*
 * A settings panel that loads configuration from an engine client and writes user edits back to
 * it. The constructor binds three observable collections to named item lists, attaches button
 * click handlers by control name, and hooks the audio controls so that edits schedule an apply.
 * Once the control raises Loaded, each section's loader is awaited in turn. Suppression flags keep
 * values set by code from being sent back as user edits. Now-playing fields save through a 500 ms
 * one-shot timer, which reads the controls on the UI dispatcher and patches the engine settings.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class SettingsView : UserControl {
    /// <summary>
    /// Every read and write of settings goes through this client, which is either supplied by the
    /// caller or created by the parameterless constructor.
    /// </summary>
    private readonly EngineClient _engine;

    private string? _latestVersion;

    /// <summary>
    /// These collections are readonly and bound once in the constructor, so the lists update only
    /// when these same collections are changed.
    /// </summary>
    private readonly ObservableCollection<ProfileRow> _profiles = new();
    private readonly ObservableCollection<CategoryRow> _categories = new();
    private readonly ObservableCollection<CloudBackupRow> _cloudBackups = new();

    public SettingsView(EngineClient engine) {
        InitializeComponent();
        _engine = engine;

        // Wire ItemsControls to typed collection properties.
        var profilesItemsControl = this.FindControl<ItemsControl>("ProfilesList");
        // Each lookup is null-checked, so a layout without one of these lists skips that binding
        // instead of throwing.
        if (profilesItemsControl is not null) {
            profilesItemsControl.ItemsSource = _profiles;
        }
        var categoriesItemsControl = this.FindControl<ItemsControl>("CategoriesList");
        if (categoriesItemsControl is not null) {
            categoriesItemsControl.ItemsSource = _categories;
        }
        var cloudList = this.FindControl<ItemsControl>("CloudBackupsList");
        if (cloudList is not null) {
            cloudList.ItemsSource = _cloudBackups;
        }

        // Wire skips any button name that the layout does not contain.
        Wire("StationNameSaveBtn", OnSaveStationName);
        Wire("ActivateBtn", OnActivateLicense);
        Wire("DeactivateBtn", OnDeactivateLicense);
        Wire("RefreshLicenseBtn", OnRefreshLicense);
        // Passing false marks this as a user-triggered check, while the startup call in OnLoaded
        // passes true.
        Wire("CheckUpdatesBtn", async (_, _) => await CheckForUpdatesAsync(false));
        Wire("InstallUpdateBtn", OnInstallUpdate);
        Wire("SaveProfileBtn", OnSaveProfile);
        Wire("ImportProfileBtn", OnImportProfile);

        // Slider needs an explicit PropertyChanged handler since it
        // lacks a SelectionChanged-style event in Avalonia 11.
        var ms = this.FindControl<Slider>("MonitorLevelSlider");
        if (ms is not null) {
            // PropertyChanged fires for every slider property, so the handler returns unless Value
            // changed.
            ms.PropertyChanged += async (_, ev) => {
                if (ev.Property.Name != nameof(Slider.Value)) return;
                var lbl = this.FindControl<TextBlock>("MonitorLevelLabel");
                // The cast truncates toward zero, so a value of -12.7 is shown as "-12 dB".
                if (lbl is not null) lbl.Text = $"{(int)ms.Value} dB";
                // The label still updates while audio settings load, but the level is not sent to
                // the engine during that time.
                if (_suppressAudioApply) return;
                // Engine errors are swallowed so that dragging the slider never throws on the UI
                // thread.
                try { await _engine.SetMonitorLevelAsync((float)ms.Value); } catch { }
            };
        }

        WireAudioApply();

        // Loading waits until the control is loaded instead of running in the constructor.
        Loaded += OnLoaded;
    }

    private Timer? _audioApplyTimer;
    /// <summary>
    /// This is true only while OnLoaded runs LoadAudioAsync, and the monitor slider handler checks
    /// it before calling the engine.
    /// </summary>
    private bool _suppressAudioApply;
    /// <summary>
    /// When this is true, the now-playing toggle and field handlers return without saving.
    /// </summary>
    private bool _suppressLdr;
    /// <summary>
    /// A one-shot timer for the debounced now-playing save; each change replaces it with a new 500
    /// ms countdown.
    /// </summary>
    private Timer? _ldrSaveDebounce;
    /// <summary>
    /// This is true only while LoadIcyReplacementAsync assigns the loaded text, so that assignment
    /// can be told apart from typing.
    /// </summary>
    private bool _suppressIcyRepl;

    /// <summary>Hook the Audio panel controls so changing anything
    /// schedules an apply. The audio‑input combo's tag determines
    /// whether the RTP port row is shown.</summary>
    private void WireAudioApply() {
        var inputCombo = this.FindControl<ComboBox>("AudioInputCombo");
        if (inputCombo is not null) {
            inputCombo.SelectionChanged += (_, _) => {
                // Show/hide relevant conditional rows based on the new selection.
                if (inputCombo.SelectedItem is ComboBoxItem item
                    && item.Tag is string tag) {
                    var rtpRow = this.FindControl<Grid>("RtpPortRow");
                    // The RTP port row is visible only when the selected item's tag is exactly
                    // "rtp:". Items without a string tag leave the row as it is but still schedule
                    // an apply.
                    if (rtpRow is not null) rtpRow.IsVisible = (tag == "rtp:");
                }
                ScheduleAudioApply();
            };
        }
        var outputCombo = this.FindControl<ComboBox>("OutputDeviceCombo");
        if (outputCombo is not null) {
            outputCombo.SelectionChanged += (_, _) => ScheduleAudioApply();
        }

        // RTP relay host toggles the second row visibility then schedules an apply.
        HookText("RtpRelayHostInput", (text) => {
            var relayRow = this.FindControl<Grid>("RtpRelayPortRow");
            // The relay port row appears once the host has non-whitespace text, so a host of "   "
            // keeps it hidden.
            if (relayRow is not null) relayRow.IsVisible = !string.IsNullOrWhiteSpace(text);
            ScheduleAudioApply();
        });
        HookNumeric("RtpPortInput", () => ScheduleAudioApply());
        HookNumeric("RtpRelayPortInput", () => ScheduleAudioApply());
        HookText("FfmpegPathInput", (_) => ScheduleAudioApply());
    }

    private void HookText(string name, Action<string> onChange) {
        var tb = this.FindControl<TextBox>(name);
        if (tb is null) return;
        tb.PropertyChanged += (_, ev) => {
            // Null text is passed on as an empty string, so callbacks need no null check.
            if (ev.Property == TextBox.TextProperty) onChange(tb.Text ?? "");
        };
    }
    private void HookNumeric(string name, Action onChange) {
        var n = this.FindControl<NumericUpDown>(name);
        if (n is null) return;
        n.ValueChanged += (_, _) => onChange();
    }

    /// <summary>
    /// This constructor supplies a newly created EngineClient.
    /// </summary>
    public SettingsView() : this(new EngineClient()) { }

    private void Wire(string buttonName, EventHandler<RoutedEventArgs> handler) {
        var btn = this.FindControl<Button>(buttonName);
        if (btn is not null) btn.Click += handler;
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e) {
        // Load station name + license + audio in order.
        await LoadStationNameAsync();
        await LoadLicenseAsync();
        await CheckForUpdatesAsync(true);
        await LoadProfilesAsync();
        await LoadCloudBackupsAsync();
        await LoadCategoriesAsync();
        await LoadIcyReplacementAsync();
        await LoadLdrAsync();
        // The flag is raised before the audio values load and cleared in finally, so applies
        // resume even if loading throws.
        _suppressAudioApply = true;
        try { await LoadAudioAsync(); }
        finally { _suppressAudioApply = false; }
    }

    // ---------- Futuri Now Playing ----------

    private async Task LoadLdrAsync() {
        try {
            var s = await _engine.GetSettingsAsync();
            // A missing key, a non-string value or a conversion error all yield "".
            string ReadLdrSetting(string key) {
                try { return (s?[key] as JsonValue)?.GetValue<string>() ?? ""; }
                catch { return ""; }
            }
            // The enabled flag defaults to false and the heartbeat to 60 seconds. A value of the
            // wrong JSON type throws, and the outer catch reports it in the footer.
            var enabled = (s?["ldrEnabled"] as JsonValue)?.GetValue<bool>() ?? false;
            var apiKey = ReadLdrSetting("ldrApiKey");
            var apiUrl = ReadLdrSetting("ldrApiUrl");
            var nowPlayUrl = ReadLdrSetting("ldrNowPlayingUrl");
            var stationId = ReadLdrSetting("ldrStationId");
            var username = ReadLdrSetting("ldrUsername");
            var password = ReadLdrSetting("ldrPassword");
            var heartbeat = (s?["ldrHeartbeatIntervalSeconds"] as JsonValue)?.GetValue<int>() ?? 60;
            await Dispatcher.UIThread.InvokeAsync(() => {
                ApplyLdrSettings(enabled, apiKey, apiUrl, nowPlayUrl, stationId, username, password, heartbeat);
                var key = this.FindControl<TextBox>("LdrApiKeyInput");
                if (key is not null) {
                    // The watermark shows whether a secret is stored without showing it: an empty
                    // stored key gives the prompt, and any other value gives the saved label.
                    key.Watermark = string.IsNullOrEmpty(apiKey)
                        ? "paste NAYYeah API key"
                        : "Saved (Encrypted)";
                }
                var pw = this.FindControl<TextBox>("LdrPasswordInput");
                if (pw is not null) {
                    pw.Watermark = string.IsNullOrEmpty(password)
                        ? "station login password"
                        : "Saved (Encrypted)";
                }
            });
        } catch (Exception ex) {
            ShowFooter("✗ Futuri Now Playing load: " + ex.Message, true);
        }
    }

    private void OnLdrEnabledChanged(object? sender, RoutedEventArgs e) {
        if (_suppressLdr) return;
        var fields = this.FindControl<StackPanel>("LdrFieldsPanel");
        var toggle = this.FindControl<CheckBox>("LdrEnabledToggle");
        if (fields is not null && toggle is not null) {
            // The fields panel is shown only for a checked state, so an unchecked or indeterminate
            // (null) toggle hides it.
            fields.IsVisible = toggle.IsChecked == true;
        }
        SaveLdrDebounced();
    }

    private void OnLdrFieldChanged(object? sender, AvaloniaPropertyChangedEventArgs e) {
        if (_suppressLdr) return;
        // Only text and numeric value changes lead to a save; other property notifications are
        // ignored.
        if (e.Property != TextBox.TextProperty && e.Property != NumericUpDown.ValueProperty) return;
        SaveLdrDebounced();
    }

    private void SaveLdrDebounced() {
        // Disposing the pending timer cancels its save, so several quick edits produce one save
        // 500 ms after the last change.
        _ldrSaveDebounce?.Dispose();
        // With an infinite period the timer fires once. Its callback runs off the UI thread, which
        // is why SaveLdrNowAsync reads the controls through the dispatcher.
        _ldrSaveDebounce = new Timer(async _ => {
            await SaveLdrNowAsync();
        }, null, dueTime: 500, period: Timeout.Infinite);
    }

    private async Task<bool> SaveLdrNowAsync() {
        // A direct call also cancels any pending debounced save, so the same state is not saved
        // twice.
        _ldrSaveDebounce?.Dispose();
        try {
            bool enabled = false;
            string apiKey = "", apiUrl = "", nowPlayUrl = "", stationId = "", username = "", password = "";
            int heartbeat = 60;
            // Values are copied into locals on the UI thread, and the defaults above remain when a
            // control is missing.
            await Dispatcher.UIThread.InvokeAsync(() => {
                var cb = this.FindControl<CheckBox>("LdrEnabledToggle");
                enabled = cb?.IsChecked == true;
                apiKey = this.FindControl<TextBox>("LdrApiKeyInput")?.Text ?? "";
                apiUrl = this.FindControl<TextBox>("LdrApiUrlInput")?.Text ?? "";
                nowPlayUrl = this.FindControl<TextBox>("LdrNowPlayingUrlInput")?.Text ?? "";
                stationId = this.FindControl<TextBox>("LdrStationIdInput")?.Text ?? "";
                username = this.FindControl<TextBox>("LdrUsernameInput")?.Text ?? "";
                password = this.FindControl<TextBox>("LdrPasswordInput")?.Text ?? "";
                var hbVal = this.FindControl<NumericUpDown>("LdrHeartbeatInput")?.Value;
                // The cast truncates the decimal value, so 90.9 becomes 90.
                if (hbVal != null) heartbeat = (int)hbVal;
            });
            // These four keys are always sent, even when empty, so clearing the station id or
            // username is saved.
            var payload = new JsonObject {
                ["ldrEnabled"] = enabled,
                ["ldrHeartbeatIntervalSeconds"] = heartbeat,
                ["ldrStationId"] = stationId,
                ["ldrUsername"] = username,
            };
            // Blank URLs are left out of the patch rather than sent as empty strings.
            if (!string.IsNullOrWhiteSpace(apiUrl)) payload["ldrApiUrl"] = apiUrl;
            if (!string.IsNullOrWhiteSpace(nowPlayUrl)) payload["ldrNowPlayingUrl"] = nowPlayUrl;
            // Only send secret fields when the user actually typed
            // something.
            if (!string.IsNullOrEmpty(apiKey)) payload["ldrApiKey"] = apiKey;
            if (!string.IsNullOrEmpty(password)) payload["ldrPassword"] = password;
            // The response decides the status label; for example, a 400 reply shows "✗ Save failed
            // (HTTP 400)".
            var resp = await _engine.PatchSettingsAsync(payload);
            await Dispatcher.UIThread.InvokeAsync(() => {
                var status = this.FindControl<TextBlock>("LdrStatusLabel");
                if (status is not null) {
                    status.Foreground = resp.IsSuccessStatusCode
                        ? new SolidColorBrush(Color.Parse("#34c759"))
                        : new SolidColorBrush(Color.Parse("#ff3b30"));
                    status.Text = resp.IsSuccessStatusCode
                        ? "✓ Saved"
                        : $"✗ Save failed (HTTP {(int)resp.StatusCode})";
                }
            });
            return resp.IsSuccessStatusCode;
        } catch (Exception ex) {
            await Dispatcher.UIThread.InvokeAsync(() => {
                var status = this.FindControl<TextBlock>("LdrStatusLabel");
                if (status is not null) {
                    status.Foreground = new SolidColorBrush(Color.Parse("#ff3b30"));
                    status.Text = "✗ " + ex.Message;
                }
            });
            // An exception is shown in the status label and reported as false, in the same way as
            // an unsuccessful response.
            return false;
        }
    }

    private async void OnRefreshCategories(object? sender, RoutedEventArgs e) {
        // This reloads the category list on demand with the same loader that OnLoaded uses.
        await LoadCategoriesAsync();
    }

    private async Task LoadIcyReplacementAsync() {
        try {
            var s = await _engine.GetSettingsAsync();
            // Both casings of the key are accepted, with the PascalCase key checked first, and ""
            // is used when neither key is present.
            var raw = (s?["IcyCategoryReplacement"] as JsonValue)?.GetValue<string>()
                      ?? (s?["icyCategoryReplacement"] as JsonValue)?.GetValue<string>()
                      ?? "";
            await Dispatcher.UIThread.InvokeAsync(() => {
                var tb = this.FindControl<TextBox>("IcyCategoryReplacementInput");
                if (tb is null) return;
                _suppressIcyRepl = true;
                // The flag is cleared in finally, so a throwing assignment cannot leave change
                // handling suppressed.
                try { tb.Text = raw; }
                finally { _suppressIcyRepl = false; }
                // Removing the handler before adding it keeps exactly one subscription, even when
                // this loader runs more than once.
                tb.PropertyChanged -= OnIcyReplacementChanged;
                tb.PropertyChanged += OnIcyReplacementChanged;
            });
        } catch (Exception ex) {
            ShowFooter("✗ ICY replace: " + ex.Message, true);
        }
    }
}
