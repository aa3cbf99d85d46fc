/*
 * Backs the settings screen's category, support, backup, license, update and profile sections by
 * calling the engine client in _engine and writing results into named controls. Most handlers
 * await an engine call and report the outcome through ShowFooter, the support status label or the
 * license message; work that may run off the UI thread is marshalled through Dispatcher.UIThread.
 * Loader methods clear and rebuild their collection or labels, and mutating handlers re-run them
 * so the view mirrors the engine. Shared state is the _categories, _cloudBackups and _profiles
 * collections, the _suppressIcyRepl flag, the debounce timer and _latestVersion. Installing an
 * update first starts a detached relauncher, then asks the engine to update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Debounced save for IcyCategoryReplacement. The text edit is
    /// debounced on a 500ms timer and PATCHed directly.
    /// </summary>
    private System.Threading.Timer? _icyReplDebounce;

    /// <summary>
    /// Raised for every property change on the replacement box; only Text changes schedule a save.
    /// </summary>
    private void OnIcyReplacementChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // While the flag is set, text that code writes into the box returns here and is not
        // PATCHed back to the engine.
        if (_suppressIcyRepl) return;
        if (e.Property != Avalonia.Controls.TextBox.TextProperty) return;

        // Disposing the pending timer before it fires cancels that save. A burst of keystrokes
        // therefore yields one PATCH 500ms after the last one; typing "a", "b", "c" 100ms apart
        // sends only "abc".
        _icyReplDebounce?.Dispose();
        // Due time 500ms with period Infinite makes the timer fire once. The callback runs on a
        // thread-pool thread, so it cannot touch controls directly.
        _icyReplDebounce = new System.Threading.Timer(async _ =>
        {
            try
            {
                string text = "";
                // The box is read on the UI thread when the timer fires, so the latest text is
                // sent rather than the text at the moment the change was raised.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var box = this.FindControl<TextBox>("IcyCategoryReplacementInput");
                    text = box?.Text ?? "";
                });

                var patch = new JsonObject
                {
                    ["IcyCategoryReplacement"] = text,
                };
                // A failure is shown in the footer; the value is only retried on the next edit.
                var resp = await _engine.PatchSettingsAsync(patch);
                // The footer is posted to the UI thread because this code runs on the timer's
                // thread.
                if (!resp.IsSuccessStatusCode)
                    Dispatcher.UIThread.Post(() => ShowFooter($"✗ Category replacement save failed: HTTP {(int)resp.StatusCode}", true));
            }
            catch (Exception ex)
            {
                // Engine offline etc. — user can re-edit to retry.
                Dispatcher.UIThread.Post(() => ShowFooter($"✗ Category replacement: {ex.Message}", true));
            }
        }, null, 500, System.Threading.Timeout.Infinite);
    }

    // ---- Categories ------------------------------------------------

    /// <summary>
    /// Fetch the seen categories and the flip-bit list and rebuild the
    /// row list. Categories not in the flip-bit list show flip-bit off.
    /// </summary>
    private async System.Threading.Tasks.Task LoadCategoriesAsync()
    {
        try
        {
            // One call returns both the seen categories (dto.Seen) and the flip-bit names
            // (dto.FlipBit).
            var dto = await _engine.GetCategoriesAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Clearing first lets a reload after a delete rebuild the list without duplicate
                // rows.
                _categories.Clear();
                // The lookup ignores case, so a flip-bit entry "Rock" turns on the seen category
                // "rock". Flip-bit names that are not in Seen get no row.
                var flipSet = new HashSet<string>(dto.FlipBit, StringComparer.OrdinalIgnoreCase);
                // Rows are ordered alphabetically, ignoring case.
                foreach (var c in dto.Seen.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
                {
                    bool flip = flipSet.Contains(c);
                    var row = new CategoryRow(c, flip);
                    // Subscribing each row makes a toggle send the whole flip-bit list to the
                    // engine.
                    row.PropertyChanged += OnCategoryRowChanged;
                    _categories.Add(row);
                }
                var noCats = this.FindControl<TextBlock>("NoCatsLabel");
                // The label is shown only when no categories were returned.
                if (noCats is not null) noCats.IsVisible = _categories.Count == 0;
            });
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ Categories: {ex.Message}", true);
        }
    }

    private async void OnCategoryRowChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Changes to any row property other than FlipBit are ignored.
        if (e.Property != CategoryRow.FlipBitProperty) return;
        // Snapshot the full flip-list and PUT it, always sending the
        // canonical list.
        var names = _categories.Where(r => r.FlipBit).Select(r => r.Name).ToList();
        try
        {
            // The whole list goes out, not a delta. With rows A on, B off and C on, the PUT
            // carries ["A","C"] no matter which row was toggled.
            var resp = await _engine.PutFlipBitCategoriesAsync(names);
            if (!resp.IsSuccessStatusCode)
            {
                // On an HTTP failure the toggle that raised the event is flipped back, so the UI
                // matches the engine's unchanged state.
                if (sender is CategoryRow row)
                {
                    // Unsubscribing around the revert stops the reverted value from raising this
                    // handler again and sending another PUT.
                    row.PropertyChanged -= OnCategoryRowChanged;
                    row.FlipBit = !row.FlipBit;  // revert
                    row.PropertyChanged += OnCategoryRowChanged;
                    ShowFooter($"✗ Flip-bit save failed: HTTP {(int)resp.StatusCode}", true);
                }
            }
        }
        catch (Exception ex)
        {
            // On an exception the row keeps its new value and only the footer reports the failure.
            ShowFooter($"✗ Flip-bit save: {ex.Message}", true);
        }
    }

    private async void OnDeleteCategory(object? sender, RoutedEventArgs e)
    {
        // Each delete button carries its category name in Tag. Any other sender or tag type is
        // ignored.
        if (sender is not Button btn || btn.Tag is not string name) return;
        try
        {
            await _engine.DeleteCategoryAsync(name);
            // After the delete, the rows are rebuilt from the engine rather than removed one by
            // one here.
            await LoadCategoriesAsync();
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ Delete category: {ex.Message}", true);
        }
    }

    // ---- Support ---------------------------------------------------

    /// <summary>
    /// One-click path: collect the support bundle and send it to support
    /// together with the user's optional note, no manual file-transfer
    /// step on the user's end.
    /// </summary>
    private async void OnSendSupportBundle(object? sender, RoutedEventArgs e)
    {
        // The button is disabled while the send runs so it cannot start twice. The finally block
        // re-enables it on every path.
        var btn = sender as Button;
        if (btn is not null) btn.IsEnabled = false;
        // A missing note box or empty text sends an empty note.
        string note = SupportNoteInput?.Text ?? string.Empty;

        SupportStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#6e6e73"));
        SupportStatusLabel.Text = "Collecting and uploading bundle…";

        try
        {
            // Failures the engine reports come back in the tuple (ok false plus err). Thrown
            // exceptions go to the catch below.
            var (ok, id, size, err) = await _engine.SendSupportBundleAsync(note);
            if (ok)
            {
                SupportStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#34c759"));
                // The id suffix is added only when the engine returned a non-empty id.
                string tail = string.IsNullOrEmpty(id) ? "" : $"  (id: {id})";
                SupportStatusLabel.Text = $"✓ Sent {size / 1024} KB to support.{tail}";
                // The note is cleared only after a successful send, so a failed attempt keeps what
                // the user typed.
                if (SupportNoteInput is not null) SupportNoteInput.Text = string.Empty;
            }
            else
            {
                SupportStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#ff3b30"));
                // A null error text is shown as "unknown error".
                SupportStatusLabel.Text = $"✗ Send failed: {err ?? "unknown error"}";
            }
        }
        catch (Exception ex)
        {
            SupportStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#ff3b30"));
            SupportStatusLabel.Text = $"✗ Send failed: {ex.Message}";
        }
        finally
        {
            if (btn is not null) btn.IsEnabled = true;
        }
    }

    /// <summary>Save-to-disk fallback when the user prefers manual
    /// handoff.</summary>
    private async void OnDownloadSupportBundle(object? sender, RoutedEventArgs e)
    {
        // Without a top-level there is no storage provider, so the handler returns without a
        // message.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var storage = topLevel.StorageProvider;
        // The picker runs before the bundle is collected, so cancelling costs no engine call. The
        // suggested name carries local time to the second.
        var pick = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Support Bundle",
            SuggestedFileName = $"SysaTix-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            DefaultExtension = "zip",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("ZIP archive") { Patterns = new[] { "*.zip" } },
            },
        });
        // A null result means the user cancelled the dialog.
        if (pick is null) return;

        try
        {
            // Length is an int, so the KB figure below uses integer division; a 5000-byte bundle
            // shows as "4 KB".
            var bytes = await _engine.CollectSupportBundleAsync();
            // await using disposes the write stream when the try block exits, including when
            // WriteAsync throws.
            await using var stream = await pick.OpenWriteAsync();
            await stream.WriteAsync(bytes);
            SupportStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#34c759"));
            SupportStatusLabel.Text = $"✓ Saved {bytes.Length / 1024} KB to disk.";
        }
        catch (Exception ex)
        {
            SupportStatusLabel.Foreground = new SolidColorBrush(Color.Parse("#ff3b30"));
            SupportStatusLabel.Text = $"✗ Save failed: {ex.Message}";
        }
    }

    // ---- Backup ----------------------------------------------------

    private async void OnExportSettings(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var storage = topLevel.StorageProvider;
        var pick = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export settings.json",
            SuggestedFileName = $"sysatix-settings-{DateTime.Now:yyyyMMdd}.json",
            DefaultExtension = "json",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Settings JSON") { Patterns = new[] { "*.json" } },
            },
        });
        if (pick is null) return;

        try
        {
            // If the engine returns null, the file gets "{}".
            var settings = await _engine.GetSettingsAsync();
            string json = settings?.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) ?? "{}";
            await using var stream = await pick.OpenWriteAsync();
            // GetBytes produces no byte-order mark, so the file starts directly with the JSON
            // text.
            await stream.WriteAsync(Encoding.UTF8.GetBytes(json));
            ShowFooter("✓ Settings exported", false);
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ Export failed: {ex.Message}", true);
        }
    }

    private async void OnImportSettings(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var storage = topLevel.StorageProvider;
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import settings.json",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Settings JSON") { Patterns = new[] { "*.json" } },
            },
        });
        // An empty list means the user cancelled the dialog.
        if (picked.Count == 0) return;

        try
        {
            // The file is read whole and sent as-is. No JSON parsing happens here, so an invalid
            // file shows up only as a non-success status from the engine.
            await using var stream = await picked[0].OpenReadAsync();
            using var sr = new StreamReader(stream);
            string json = await sr.ReadToEndAsync();
            var resp = await _engine.PutRawSettingsAsync(json);
            // The second argument marks the footer as an error only for a non-success status.
            ShowFooter(resp.IsSuccessStatusCode
                ? "✓ Settings imported (workers restarting)"
                : $"✗ Import failed: HTTP {(int)resp.StatusCode}", !resp.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ Import failed: {ex.Message}", true);
        }
    }

    private async void OnCloudBackup(object? sender, RoutedEventArgs e)
    {
        try
        {
            var resp = await _engine.CloudBackupAsync(null);
            ShowFooter(resp.IsSuccessStatusCode
                ? "✓ Settings backed up to cloud"
                : $"✗ Backup failed: HTTP {(int)resp.StatusCode}", !resp.IsSuccessStatusCode);
            // The backup list is reloaded only after a successful backup, so the new entry
            // appears.
            if (resp.IsSuccessStatusCode) await LoadCloudBackupsAsync();
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ Backup failed: {ex.Message}", true);
        }
    }

    private async void OnRefreshCloudBackups(object? sender, RoutedEventArgs e)
    {
        await LoadCloudBackupsAsync();
    }

    private async void OnRestoreCloudBackup(object? sender, RoutedEventArgs e)
    {
        // The restore button's Tag must hold the backup id as an int. Any other sender or tag type
        // is ignored.
        if (sender is not Button btn || btn.Tag is not int id) return;
        // The display name comes from the loaded rows. If no row matches, the id is used, so id 42
        // shows as "Restoring "42"…".
        CloudBackupRow? row = _cloudBackups.FirstOrDefault(b => b.Id == id);
        string label = row?.Name ?? id.ToString();
        try
        {
            // The progress text is set before awaiting, so it stays visible while the restore
            // runs.
            ShowFooter($"Restoring \"{label}\"…", false);
            var resp = await _engine.CloudRestoreAsync(id);
            ShowFooter(resp.IsSuccessStatusCode
                ? $"✓ Restored from {label} (workers restarting)"
                : $"✗ Restore failed: HTTP {(int)resp.StatusCode}", !resp.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ Restore failed: {ex.Message}", true);
        }
    }

    private async System.Threading.Tasks.Task LoadCloudBackupsAsync()
    {
        try
        {
            var list = await _engine.ListCloudBackupsAsync();
            // ShowCloudBackups is called only on success. After a failed fetch it is not called at
            // all.
            await Dispatcher.UIThread.InvokeAsync(() => ShowCloudBackups(list));
        }
        catch
        {
            // No-op, Backup tab will just show empty.
        }
    }

    private async void OnRunWizard(object? sender, RoutedEventArgs e)
    {
        // The wizard needs an owning Window for ShowDialog; when hosted otherwise, nothing
        // happens.
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window is null) return;
        var wizard = new SetupWizardWindow(_engine);
        // Awaiting the modal dialog delays the reloads below until the wizard closes.
        await wizard.ShowDialog(window);
        // Refresh station name in case the wizard wrote one.
        await LoadStationNameAsync();
        // Profiles list may have changed if the user imported / saved a
        // profile during the wizard.
        await LoadProfilesAsync();
    }

    // ---- License management ----------------------------------------

    private async System.Threading.Tasks.Task LoadStationNameAsync()
    {
        try
        {
            // Returns quietly when the engine gives no settings object.
            var settings = await _engine.GetSettingsAsync();
            if (settings is null) return;
            // A missing stationName gives an empty string. A value that is not a JSON string
            // throws and is swallowed by the empty catch, leaving the box unchanged.
            string name = settings["stationName"]?.GetValue<string>() ?? "";
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var box = this.FindControl<TextBox>("StationNameInput");
                if (box is not null) box.Text = name;
            });
        }
        catch { }
    }

    private async void OnSaveStationName(object? sender, RoutedEventArgs e)
    {
        var box = this.FindControl<TextBox>("StationNameInput");
        if (box is null) return;
        // The name is trimmed, and an empty result is still sent, which clears the stored name.
        string name = box.Text?.Trim() ?? "";
        var patch = new JsonObject { ["stationName"] = name };
        try
        {
            var resp = await _engine.PatchSettingsAsync(patch);
            ShowFooter(resp.IsSuccessStatusCode ? "✓ Station name saved" : $"✗ Save failed: HTTP {(int)resp.StatusCode}", !resp.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            ShowFooter($"✗ {ex.Message}", true);
        }
    }

    private async System.Threading.Tasks.Task LoadLicenseAsync()
    {
        try
        {
            var lic = await _engine.GetLicenseAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Expiry wins over tier. An expired trial reads "Trial expired", tier "Trial" with
                // 3 days reads "Trial (3 days left)", and tier "Pro" reads "Pro licensed".
                string status = lic.IsExpired ? "Trial expired"
                              : lic.Tier == "Trial" ? $"Trial ({lic.TrialDaysRemaining} days left)"
                              : $"{lic.Tier} licensed";
                Set("LicenseStatus", status);
                // The key is never shown in full; an empty key leaves the field blank.
                Set("LicenseKey", string.IsNullOrEmpty(lic.Key) ? "" : MaskKey(lic.Key));
                Set("TierText", lic.Tier);
                ApplyTierBadge(lic.Tier);

                // Exactly one of the two rows is visible: the activate row when no key is stored,
                // the active row when one is.
                bool hasKey = !string.IsNullOrEmpty(lic.Key);
                var activate = this.FindControl<StackPanel>("ActivateRow");
                var active = this.FindControl<StackPanel>("ActiveRow");
                if (activate is not null) activate.IsVisible = !hasKey;
                if (active is not null) active.IsVisible = hasKey;
            });
        }
        catch { }
    }

    private async void OnActivateLicense(object? sender, RoutedEventArgs e)
    {
        var box = this.FindControl<TextBox>("LicenseKeyInput");
        // The key is trimmed. An empty key stops here with a message and no engine call.
        string key = box?.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(key))
        {
            SetLicenseMessage("Please enter your license key.", true);
            return;
        }
        SetLicenseMessage("Activating…", false);
        try
        {
            var resp = await _engine.ActivateLicenseAsync(key);
            if (resp.IsSuccessStatusCode)
            {
                SetLicenseMessage("✓ Activated.", false);
                // License details are reloaded only after a successful activation.
                await LoadLicenseAsync();
            }
            else
            {
                // On failure the response body is shown verbatim after the status code.
                string body = await resp.Content.ReadAsStringAsync();
                SetLicenseMessage($"✗ HTTP {(int)resp.StatusCode}: {body}", true);
            }
        }
        catch (Exception ex) { SetLicenseMessage($"✗ {ex.Message}", true); }
    }

    private async void OnDeactivateLicense(object? sender, RoutedEventArgs e)
    {
        SetLicenseMessage("Deactivating…", false);
        try
        {
            var resp = await _engine.DeactivateLicenseAsync();
            SetLicenseMessage(resp.IsSuccessStatusCode ? "✓ Deactivated. Your key can now be activated on another machine." : $"✗ HTTP {(int)resp.StatusCode}", !resp.IsSuccessStatusCode);
            // The license display is reloaded even when deactivation failed, so it reflects the
            // engine's current state.
            await LoadLicenseAsync();
        }
        catch (Exception ex) { SetLicenseMessage($"✗ {ex.Message}", true); }
    }

    private async void OnRefreshLicense(object? sender, RoutedEventArgs e)
    {
        try
        {
            var resp = await _engine.RefreshLicenseAsync();
            // As with deactivation, the reload below runs whatever the status was.
            SetLicenseMessage(resp.IsSuccessStatusCode ? "✓ Refreshed from server." : $"✗ HTTP {(int)resp.StatusCode}", !resp.IsSuccessStatusCode);
            await LoadLicenseAsync();
        }
        catch (Exception ex) { SetLicenseMessage($"✗ {ex.Message}", true); }
    }

    /// <summary>
    /// Colors the tier badge and its text. Unknown tiers, including "Trial", fall to the default
    /// pair.
    /// </summary>
    private void ApplyTierBadge(string tier)
    {
        var badge = this.FindControl<Border>("TierBadge");
        var tierText = this.FindControl<TextBlock>("TierText");
        // Returns without change if either control is missing.
        if (badge is null || tierText is null) return;
        var (bg, fg) = tier switch
        {
            "Premium" => ("#fff3cd", "#856404"),
            "Pro"     => ("#d6d8ff", "#1a006e"),
            "Standard"=> ("#cce5ff", "#004085"),
            "Basic"   => ("#d4edda", "#155724"),
            _         => ("#eeeeee", "#555555"),
        };
        badge.Background = Brush.Parse(bg);
        tierText.Foreground = Brush.Parse(fg);
    }

    /// <summary>
    /// Keeps only the last four characters. "ABCD-1234" (9 chars) becomes five bullets plus "1234".
    /// Keys of four characters or fewer become "****", whatever their length.
    /// </summary>
    private static string MaskKey(string key) =>
        key.Length > 4 ? new string('•', key.Length - 4) + key.Substring(key.Length - 4) : "****";

    private void SetLicenseMessage(string text, bool isError)
    {
        // Does nothing when the message control is missing.
        var tb = this.FindControl<TextBlock>("LicenseMessage");
        if (tb is not null)
        {
            tb.Text = text;
            tb.Foreground = isError ? Brush.Parse("#ff3b30") : Brush.Parse("#007aff");
        }
    }

    // ---- Updates ---------------------------------------------------

    private async System.Threading.Tasks.Task CheckForUpdatesAsync(bool initial)
    {
        try
        {
            // The latest version is stored in _latestVersion before the UI is updated.
            var info = await _engine.GetVersionAsync();
            _latestVersion = info.Latest;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // With Current 1.2.0 and Latest 1.3.0 this reads "Installed: 1.2.0 · Latest:
                // 1.3.0". With no Latest, only the installed part is shown.
                Set("UpdateVersionLine", $"Installed: {info.Current}" + (info.Latest is null ? "" : $" · Latest: {info.Latest}"));
                var installBtn = this.FindControl<Button>("InstallUpdateBtn");
                if (installBtn is not null) installBtn.IsVisible = info.UpdateAvailable;
                var msg = this.FindControl<TextBlock>("UpdateMessage");
                if (msg is not null)
                {
                    // An available update always shows its notice. When nothing is newer, the
                    // first check clears the message, while a later check says "Up to date."
                    if (info.UpdateAvailable)
                    {
                        msg.Text = "A newer build is available.";
                        msg.Foreground = Brush.Parse("#007aff");
                    }
                    else if (initial)
                    {
                        msg.Text = "";
                    }
                    else
                    {
                        msg.Text = "Up to date.";
                        msg.Foreground = Brush.Parse("#aeaeb2");
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // Failure text replaces the update message.
            await Dispatcher.UIThread.InvokeAsync(() => Set("UpdateMessage", "Check failed: " + ex.Message));
        }
    }

    // ---- One-click update ------------------------------------------

    /// <summary>
    /// Triggers the engine's auto-update flow.
    ///
    /// Before triggering, we spawn an independent PowerShell process that
    /// waits for the service to come back up and launches the new
    /// SysaTix.Desktop.exe. That way no UI has to stay alive across
    /// the upgrade to do the relaunch.
    /// </summary>
    private async void OnInstallUpdate(object? sender, RoutedEventArgs e)
    {
        var msg = this.FindControl<TextBlock>("UpdateMessage");
        var btn = sender as Button;
        // The button is re-enabled only in the catch. On success this process is expected to be
        // replaced, so it stays disabled.
        if (btn is not null) btn.IsEnabled = false;
        if (msg is not null)
        {
            msg.Text = "Downloading installer and starting update…";
            msg.Foreground = Brush.Parse("#007aff");
        }

        try
        {
            // Spawn the relauncher BEFORE the service goes down so it's
            // already running when the install process shuts us down.
            SpawnPostUpdateRelauncher();

            // An exception from this call, as from the spawn before it, lands in the catch below.
            // The spawn itself swallows its own start failures.
            await _engine.TriggerSelfUpdateAsync();
            // No success-path UI update; the relauncher will restart this
            // Desktop process against the new service.
        }
        catch (Exception ex)
        {
            if (msg is not null)
            {
                msg.Text = $"Update launch failed: {ex.Message}";
                msg.Foreground = Brush.Parse("#ff3b30");
            }
            if (btn is not null) btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Spawn a detached PowerShell that waits for the engine to restart with
    /// a new version, then re-launches SysaTix.Desktop. Detached from
    /// this process so it survives our own shutdown.
    /// </summary>
    private static void SpawnPostUpdateRelauncher()
    {
        // Off Windows no relauncher starts, but the caller still triggers the update.
        if (!OperatingSystem.IsWindows()) return;
        // Capture the version BEFORE the update so we know what to wait FOR.
        string before = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3) ?? "0.0.0";

        // Path to our own EXE so the relauncher knows what to start.
        string exePath = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "SysaTix.Desktop.exe");

        // PowerShell that polls /api/version up to ~5 min for a version
        // different from $before, then spawns the exe. If none shows up in time,
        // the exe is spawned only when this desktop process has gone, never beside it.
        string psScript = $@"
$cur = '{before}'
$exe = '{exePath.Replace("'", "''")}'
# Wait up to 5 min for the service to come back up reporting a different
# version than what was running when the update was triggered.
$deadline = (Get-Date).AddMinutes(5)
$updated = $false
while ((Get-Date) -lt $deadline) {{
    try {{
        $r = Invoke-WebRequest -Uri 'http://localhost:5100/api/version' -UseBasicParsing -TimeoutSec 3
        if ($r.StatusCode -eq 200) {{
            $v = ($r.Content | ConvertFrom-Json).current
            if ($v -and $v -ne $cur) {{ $updated = $true; break }}
        }}
    }} catch {{ }}
    Start-Sleep -Seconds 2
}}
Start-Sleep -Seconds 2
if ($updated -or -not (Get-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue)) {{
    Start-Process -FilePath $exe
}}
";
        // The script is passed as one -Command argument; its double quotes are backslash-escaped
        // so they survive the quoted argument. Single quotes in the exe path were doubled above,
        // so the path stays a valid PowerShell single-quoted literal. The script receives the
        // process id of this desktop process; if no newer version appears, it checks whether that
        // process is still alive before starting the exe.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -Command \"" +
                        psScript.Replace("\"", "\\\"") + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Start failures are swallowed, so the update goes ahead without a relauncher.
        try { System.Diagnostics.Process.Start(psi); }
        catch { /* best-effort, manual relaunch still works */ }
    }

    // ---- Profiles --------------------------------------------------

    private async System.Threading.Tasks.Task LoadProfilesAsync()
    {
        try
        {
            var list = await _engine.GetProfilesAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The list is rebuilt from scratch on each load.
                _profiles.Clear();
                foreach (var p in list)
                    _profiles.Add(new ProfileRow(p.Name, $"Saved {p.CreatedAt.ToLocalTime():g}" + (string.IsNullOrEmpty(p.Description) ? "" : " — " + p.Description)));
                var noProfiles = this.FindControl<TextBlock>("NoProfilesLabel");
                // The label is shown only when no profiles were returned.
                if (noProfiles is not null) noProfiles.IsVisible = _profiles.Count == 0;
            });
        }
        catch { }
    }
}
