/*
 * Handles the LDR section of the settings view, which controls the Futuri Now Playing push, and
 * the list of cloud backups. Saved values are written into the form controls, and change handlers
 * are attached while _suppressLdr is raised. The current form state is read back as one tuple.
 * Save responses and engine test results are shown in status text blocks. The backup list from the
 * service is rebuilt into the _cloudBackups collection, newest first.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Returns an empty string when settings is null, the key is missing, or the node is not a
    /// JsonValue.
    /// </summary>
    private static string ReadSetting(JsonObject? settings, string key)
    {
        return (settings?[key] as JsonValue)?.GetValue<string>() ?? "";
    }

    private void ApplyLdrSettings(bool enabled, string apiKey, string apiUrl, string nowPlayUrl,
        string stationId, string username, string password, int heartbeat)
    {
        // The flag stays raised while every control is filled, and the finally block lowers it
        // even if an assignment throws.
        _suppressLdr = true;
        try
        {
            var enabledToggle = this.FindControl<CheckBox>("LdrEnabledToggle");
            var fieldsPanel = this.FindControl<StackPanel>("LdrFieldsPanel");
            var apiKeyInput = this.FindControl<TextBox>("LdrApiKeyInput");
            var apiUrlInput = this.FindControl<TextBox>("LdrApiUrlInput");
            var nowPlayingUrlInput = this.FindControl<TextBox>("LdrNowPlayingUrlInput");
            var stationIdInput = this.FindControl<TextBox>("LdrStationIdInput");
            var usernameInput = this.FindControl<TextBox>("LdrUsernameInput");
            var passwordInput = this.FindControl<TextBox>("LdrPasswordInput");
            var heartbeatInput = this.FindControl<NumericUpDown>("LdrHeartbeatInput");

            if (enabledToggle != null) enabledToggle.IsChecked = enabled;
            // The field panel is shown only while the feature is enabled, so a disabled push hides
            // its inputs.
            if (fieldsPanel != null) fieldsPanel.IsVisible = enabled;
            if (apiKeyInput != null) apiKeyInput.Text = apiKey;
            if (apiUrlInput != null) apiUrlInput.Text = apiUrl;
            if (nowPlayingUrlInput != null) nowPlayingUrlInput.Text = nowPlayUrl;
            if (stationIdInput != null) stationIdInput.Text = stationId;
            if (usernameInput != null) usernameInput.Text = username;
            if (passwordInput != null) passwordInput.Text = password;
            if (heartbeatInput != null) heartbeatInput.Value = heartbeat;

            if (enabledToggle != null)
            {
                // Removing the handler before adding it keeps exactly one subscription per
                // control, even when this method runs many times.
                enabledToggle.IsCheckedChanged -= OnLdrEnabledChanged;
                enabledToggle.IsCheckedChanged += OnLdrEnabledChanged;
            }
            // Any control that FindControl cannot locate is skipped, both here and in the
            // assignments above.
            foreach (var box in new[] { apiKeyInput, apiUrlInput, nowPlayingUrlInput, stationIdInput, usernameInput, passwordInput })
            {
                if (box != null)
                {
                    box.PropertyChanged -= OnLdrFieldChanged;
                    box.PropertyChanged += OnLdrFieldChanged;
                }
            }
            if (heartbeatInput != null)
            {
                heartbeatInput.PropertyChanged -= OnLdrFieldChanged;
                heartbeatInput.PropertyChanged += OnLdrFieldChanged;
            }
        }
        finally
        {
            _suppressLdr = false;
        }
    }

    private (bool enabled, string apiKey, string apiUrl, string nowPlayUrl, string stationId,
        string username, string password, int heartbeat) ReadLdrFields()
    {
        var enabledToggle = this.FindControl<CheckBox>("LdrEnabledToggle");
        // An indeterminate checkbox (IsChecked null) and a missing checkbox both count as
        // disabled.
        bool enabled = enabledToggle != null && enabledToggle.IsChecked.GetValueOrDefault();
        string apiKey = this.FindControl<TextBox>("LdrApiKeyInput")?.Text ?? "";
        string apiUrl = this.FindControl<TextBox>("LdrApiUrlInput")?.Text ?? "";
        string nowPlayUrl = this.FindControl<TextBox>("LdrNowPlayingUrlInput")?.Text ?? "";
        string stationId = this.FindControl<TextBox>("LdrStationIdInput")?.Text ?? "";
        string username = this.FindControl<TextBox>("LdrUsernameInput")?.Text ?? "";
        string password = this.FindControl<TextBox>("LdrPasswordInput")?.Text ?? "";
        // A null NumericUpDown value becomes 60, and the cast drops the decimal fraction, so 45.7
        // becomes 45.
        int heartbeat = (int)this.FindControl<NumericUpDown>("LdrHeartbeatInput")?.Value.GetValueOrDefault(60m);
        return (enabled, apiKey, apiUrl, nowPlayUrl, stationId, username, password, heartbeat);
    }

    /// <summary>
    /// Only the status code is read, never the body. On failure the label shows the numeric code,
    /// such as "HTTP 500".
    /// </summary>
    private void ShowLdrSaveResult(HttpResponseMessage resp, bool enabled)
    {
        var statusLabel = this.FindControl<TextBlock>("LdrStatusLabel");
        if (statusLabel == null)
        {
            return;
        }
        if (resp.IsSuccessStatusCode)
        {
            statusLabel.Foreground = new SolidColorBrush(Color.Parse("#34c759"));
            statusLabel.Text = enabled
                ? "✓ Futuri Now Playing push enabled — pushing on next card transition."
                : "Futuri Now Playing push disabled.";
            return;
        }
        statusLabel.Foreground = new SolidColorBrush(Color.Parse("#ff3b30"));
        statusLabel.Text = $"✗ Save failed: HTTP {(int)resp.StatusCode}";
    }

    private void ShowCloudBackups(List<CloudBackupSummary>? list)
    {
        // The collection is cleared first, so a null list leaves it empty and the no-backups label
        // appears.
        _cloudBackups.Clear();
        if (list != null)
        {
            // Rows are ordered newest first by CreatedAt, and each timestamp is converted to local
            // time for display.
            foreach (var backup in list.OrderByDescending(b => b.CreatedAt))
            {
                // A blank or whitespace label falls back to the local creation time in the short
                // "g" format, so that row's name and subtitle show the same time.
                string name = string.IsNullOrWhiteSpace(backup.Label)
                    ? backup.CreatedAt.ToLocalTime().ToString("g")
                    : backup.Label;
                string subtitle = $"Created {backup.CreatedAt.ToLocalTime():g}";
                _cloudBackups.Add(new CloudBackupRow(backup.Id, name, subtitle));
            }
        }
        var noBackupsLabel = this.FindControl<TextBlock>("NoCloudBackupsLabel");
        if (noBackupsLabel != null)
        {
            noBackupsLabel.IsVisible = _cloudBackups.Count == 0;
        }
    }

    /// <summary>
    /// Exceptions from the save or the test are caught below, because an async void handler has no
    /// caller to receive them.
    /// </summary>
    private async void OnLdrTestClick(object? sender, RoutedEventArgs e)
    {
        var testButton = this.FindControl<Button>("LdrTestButton");
        var heartbeatLine = this.FindControl<TextBlock>("LdrTestHeartbeat");
        var nowPlayingLine = this.FindControl<TextBlock>("LdrTestNowPlaying");
        var sentLine = this.FindControl<TextBlock>("LdrTestSent");
        if (testButton != null)
        {
            // The button stays disabled until the finally block, which blocks overlapping test
            // runs.
            testButton.IsEnabled = false;
        }
        SetStatusText(heartbeatLine, "Testing…", null);
        // The other two lines are blanked so results from an earlier run are not shown next to the
        // new one.
        SetStatusText(nowPlayingLine, "", null);
        SetStatusText(sentLine, "", null);
        try
        {
            // The engine test runs only after the save succeeds. A failed save ends the handler
            // early, and the finally block still re-enables the button.
            if (!await SaveLdrNowAsync())
            {
                SetStatusText(heartbeatLine, "✗ Couldn't save the settings, so nothing was tested.", false);
                return;
            }
            JsonObject? result = await _engine.TestLdrAsync();
            JsonNode? heartbeat = result?["heartbeat"];
            JsonNode? nowPlaying = result?["nowPlaying"];
            // A missing result, a missing check, or a missing "ok" value is reported as a failure.
            bool heartbeatOk = (heartbeat?["ok"] as JsonValue)?.GetValue<bool>() ?? false;
            bool nowPlayingOk = (nowPlaying?["ok"] as JsonValue)?.GetValue<bool>() ?? false;
            // A null detail adds nothing to the string, so the line then ends right after its
            // label.
            SetStatusText(heartbeatLine, (heartbeatOk ? "✓" : "✗") + " Heartbeat (API key): " + heartbeat?["detail"]?.GetValue<string>(), heartbeatOk);
            SetStatusText(nowPlayingLine, (nowPlayingOk ? "✓" : "✗") + " Now playing: " + nowPlaying?["detail"]?.GetValue<string>(), nowPlayingOk);
            string? sent = result?["sent"]?.GetValue<string>();
            SetStatusText(sentLine, string.IsNullOrEmpty(sent) ? "" : "The now-playing check sent " + sent + ".", null);
        }
        catch (Exception ex)
        {
            // Any exception is shown on the heartbeat line, and the other two lines stay blank.
            SetStatusText(heartbeatLine, "✗ " + ex.Message, false);
        }
        finally
        {
            if (testButton != null)
            {
                testButton.IsEnabled = true;
            }
        }
    }
}
