/*
 * Connects the desktop UI to a local engine through its HTTP API and its SignalR hub. The
 * constructor reads an API token once and adds it as an X-Api-Token header to two HttpClients and
 * to the hub connection. One client has an 8 s timeout for ordinary calls and the other has a 5
 * min timeout for support bundles. Hub messages are passed on to the public events at the bottom
 * of the class, but only after ConnectHubAsync has started the hub; the REST methods do not need
 * the hub. Most REST methods either return deserialized data with an empty fallback, or hand back
 * the raw HttpResponseMessage for the caller to inspect and dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace SysaTix.Desktop.Services;

public sealed class EngineClient : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Fixed loopback address that also builds the hub URL and ProfileExportUrl, so changing it
    /// moves all three.
    /// </summary>
    public const string BaseUrl = "http://localhost:5100";
    /// <summary>
    /// General client; any call that takes longer than 8 s is cancelled by HttpClient and throws
    /// TaskCanceledException.
    /// </summary>
    private readonly HttpClient _http;
    private readonly HttpClient _bundleHttp;
    private readonly HubConnection _hub;
    /// <summary>
    /// Read once in the constructor, so a token that changes later is not picked up until a new
    /// EngineClient is built.
    /// </summary>
    private readonly string _token;

    /// <summary>
    /// True only in the Connected state; Connecting and Reconnecting both count as not connected.
    /// </summary>
    public bool HubConnected => _hub.State == HubConnectionState.Connected;
    public string HubState => _hub.State.ToString();

    public EngineClient()
    {
        // A null or empty token means no X-Api-Token header is sent on either client or on the
        // hub.
        _token = TokenLoader.Read();
        _http = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(8) };
        if (!string.IsNullOrEmpty(_token)) _http.DefaultRequestHeaders.Add("X-Api-Token", _token);
        // Larger HTTP client for support-bundle downloads (zip can be several MB).
        _bundleHttp = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(5) };
        if (!string.IsNullOrEmpty(_token)) _bundleHttp.DefaultRequestHeaders.Add("X-Api-Token", _token);

        // Uses the same token as the REST clients, so hub and REST authenticate alike.
        _hub = new HubConnectionBuilder()
            .WithUrl(BaseUrl + "/hub", options =>
            {
                // Headers set here go on the hub's connection requests, matching what the
                // HttpClients send.
                if (!string.IsNullOrEmpty(_token)) options.Headers.Add("X-Api-Token", _token);
            })
            // Reconnect indefinitely so the connection heals on its own
            // once the engine comes back.
            .WithAutomaticReconnect(new NeverGiveUpRetryPolicy())
            .Build();

        // The wire carries only left and right levels; the event has four floats, and the last two
        // are always passed as 0.
        _hub.On<float, float>("AudioLevels", (l, r) => AudioLevels?.Invoke(l, r, 0f, 0f));
        // Level array for the mixer visualization.
        _hub.On<float[]>("MixerLevels", peaks => MixerLevels?.Invoke(peaks));
        _hub.On<NowPlayingDto>("NowPlaying", c => NowPlaying?.Invoke(c));
        // Payload order is name, size, sequence, codec, bitrate, and it is forwarded unchanged to
        // SegmentUploaded.
        _hub.On<string, int, int, string, string>("SegmentUploaded",
            (name, size, seq, codec, bitrate) => SegmentUploaded?.Invoke(name, size, seq, codec, bitrate));
        // Forwards the mount name, an ok flag and an error text.
        _hub.On<string, bool, string>("MountStatus", (n, ok, err) => MountStatus?.Invoke(n, ok, err));
        // The sniffer's field mapping for a packet or a re-analyze: { seq, fieldMappings, error }.
        _hub.On<JsonObject>("SnifferAiMapping", m => SnifferAiMapping?.Invoke(m));
        // 17 args: 11 floats + 4 bools + 1 int + 1 bool isWarmingUp.
        _hub.On("ProcessorMetrics",
            new[] { typeof(float), typeof(float), typeof(float), typeof(float), typeof(float),
                    typeof(float), typeof(float), typeof(float), typeof(float), typeof(float),
                    typeof(float), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
                    typeof(int), typeof(bool) },
            args => HandleProcessorMetrics(args));

        // Closed, Reconnected and Reconnecting all report the state current at that moment, so the
        // UI follows transitions without polling.
        _hub.Closed += _ => { HubStateChanged?.Invoke(_hub.State); return Task.CompletedTask; };
        _hub.Reconnected += _ => { HubStateChanged?.Invoke(_hub.State); return Task.CompletedTask; };
        _hub.Reconnecting += _ => { HubStateChanged?.Invoke(_hub.State); return Task.CompletedTask; };
    }

    public async Task ConnectHubAsync(CancellationToken ct = default)
    {
        // Only a Disconnected hub is started, so calling this while connecting, reconnecting or
        // connected does nothing.
        if (_hub.State == HubConnectionState.Disconnected)
        {
            // A failed start throws to the caller, and HubStateChanged is then not raised.
            await _hub.StartAsync(ct);
            HubStateChanged?.Invoke(_hub.State);
        }
    }

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-success status; the fallback covers
    /// only a JSON null body.
    /// </summary>
    public async Task<VersionInfo> GetVersionAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<VersionInfo>("/api/version", ct) ?? new VersionInfo("unknown", null, false, "");

    public async Task<List<MountInfo>> GetMountsAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<MountInfo>>("/api/mounts", ct) ?? new();

    /// <summary>
    /// The caller owns the returned response and must check its status and dispose it.
    /// </summary>
    public async Task<HttpResponseMessage> PutMountsAsync(List<MountInfo> mounts, CancellationToken ct = default)
        => await _http.PutAsJsonAsync("/api/mounts", mounts, ct);

    public async Task<Dictionary<string, MountStatusEntry>> GetMountStatusAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<Dictionary<string, MountStatusEntry>>("/api/mounts/status", ct) ?? new();

    public async Task<JsonObject?> GetPreEncodeDefaultsAsync(CancellationToken ct = default)
    {
        // No blank-body check here, so an empty response makes JsonNode.Parse throw instead of
        // returning null.
        var s = await _http.GetStringAsync("/api/preencode-defaults", ct);
        // A valid body whose root is not an object, such as an array, gives null.
        return JsonNode.Parse(s) as JsonObject;
    }

    public async Task<HttpResponseMessage> ApplyPreEncodeAsync(JsonObject byCodec, CancellationToken ct = default)
    {
        // The content is disposed when this method returns, after the post has finished.
        using var content = new StringContent(byCodec.ToJsonString(), Encoding.UTF8, "application/json");
        return await _http.PostAsync("/api/mounts/preencode", content, ct);
    }

    public async Task<WorkerStatusDto> GetWorkersAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<WorkerStatusDto>("/api/workers", ct) ?? new WorkerStatusDto();

    /// <summary>
    /// If the body is JSON null, the method returns a Trial licence with zero and false fields.
    /// </summary>
    public async Task<LicenseInfo> GetLicenseAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<LicenseInfo>("/api/license", ct) ?? new LicenseInfo("Trial", 0, false, null, false);

    /// <summary>
    /// Sends the body {"key": "..."} built from the anonymous object.
    /// </summary>
    public async Task<HttpResponseMessage> ActivateLicenseAsync(string key, CancellationToken ct = default)
        => await _http.PostAsJsonAsync("/api/license/activate", new { key }, ct);

    public async Task<HttpResponseMessage> DeactivateLicenseAsync(CancellationToken ct = default)
        => await _http.PostAsync("/api/license/deactivate", null, ct);

    public async Task<HttpResponseMessage> RefreshLicenseAsync(CancellationToken ct = default)
        => await _http.PostAsync("/api/license/refresh", null, ct);

    // ---- Profiles ------------------------------------------------------
    public async Task<List<ProfileSummaryDto>> GetProfilesAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<ProfileSummaryDto>>("/api/profiles", ct) ?? new();

    /// <summary>
    /// The name is escaped into a single path segment, e.g. "A/B" becomes "A%2FB", so a slash
    /// cannot change the route.
    /// </summary>
    public async Task<HttpResponseMessage> SaveProfileAsync(string name, string description, CancellationToken ct = default)
        => await _http.PostAsJsonAsync($"/api/profiles/{Uri.EscapeDataString(name)}", new { description }, ct);

    public async Task<HttpResponseMessage> LoadProfileAsync(string name, CancellationToken ct = default)
        => await _http.PostAsync($"/api/profiles/{Uri.EscapeDataString(name)}/load", null, ct);

    public async Task<HttpResponseMessage> DeleteProfileAsync(string name, CancellationToken ct = default)
        => await _http.DeleteAsync($"/api/profiles/{Uri.EscapeDataString(name)}", ct);

    /// Raw export URL of a profile's JSON download.
    public string ProfileExportUrl(string name)
        => BaseUrl + "/api/profiles/" + Uri.EscapeDataString(name) + "/export";

    /// Import a JSON body for a new profile.
    public async Task<HttpResponseMessage> ImportProfileAsync(string json, CancellationToken ct = default)
        => await _http.PostAsync("/api/profiles/import",
            new StringContent(json, Encoding.UTF8, "application/json"), ct);

    public async Task<JsonObject?> GetSettingsAsync(CancellationToken ct = default)
    {
        var body = await _http.GetStringAsync("/api/settings", ct);
        // An empty or whitespace body returns null instead of throwing in the parser.
        if (string.IsNullOrWhiteSpace(body)) return null;
        return JsonNode.Parse(body) as JsonObject;
    }

    /// <summary>
    /// A null gainDb or on is still sent as an explicit JSON null, e.g.
    /// {"channel":2,"gainDb":null,"on":true}.
    /// </summary>
    public async Task<HttpResponseMessage> PostMixerLiveAsync(int channel, float? gainDb, bool? on = null, CancellationToken ct = default)
    {
        var payload = new JsonObject
        {
            ["channel"] = channel,
            ["gainDb"]  = gainDb,
            ["on"]      = on,
        };
        var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        return await _http.PostAsync("/api/mixer/live", content, ct);
    }

    /// Partial PATCH of /api/settings: pulls the current settings tree,
    /// overlays each property in `patch` verbatim, then PUTs the merged
    /// document back.
    public async Task<HttpResponseMessage> PatchSettingsAsync(JsonObject patch, CancellationToken ct = default)
    {
        // If the engine returns an empty body, the merge starts from an empty object, so the PUT
        // carries only the patch keys.
        var current = await GetSettingsAsync(ct) ?? new JsonObject();
        foreach (var kvp in patch)
        {
            // A JsonNode can have only one parent, so each value is re-parsed into a copy before
            // being attached to current; a null value writes the key as JSON null and does not
            // remove it.
            var clone = kvp.Value is null ? null : JsonNode.Parse(kvp.Value.ToJsonString());
            // The merge is top-level only: patching {"audio":{"gain":3}} replaces the whole
            // "audio" object and drops its other keys.
            current[kvp.Key] = clone;
        }
        var content = new StringContent(current.ToJsonString(), Encoding.UTF8, "application/json");
        // The GET and the PUT are separate requests, so the PUT writes the tree as it was read
        // plus the patch.
        return await _http.PutAsync("/api/settings", content, ct);
    }

    /// "Apply and restart engine" — POST /api/update lets the engine run the
    /// update. Beforehand a hidden helper is scheduled that waits ~90 s and
    /// relaunches this UI unless it is already running.
    public async Task<HttpResponseMessage> TriggerSelfUpdateAsync(CancellationToken ct = default)
    {
        // Only the helper launch is guarded; any failure there is swallowed so the update request
        // still goes out.
        try
        {
            // ProcessPath can be null, so the fallback points at the exe name under the app's base
            // directory.
            var ourExe = Environment.ProcessPath
                ?? Path.Combine(AppContext.BaseDirectory, "SysaTix.Desktop.exe");
            // ping -n 91 sends 91 echoes about one second apart, giving the ~90 s wait.
            // tasklist|findstr succeeds when a SysaTix.Desktop.exe process exists, and "||" runs
            // start only when it fails. The exe path is quoted but not escaped, so a path
            // containing a quote breaks the command.
            var cmdLine =
                "/c ping -n 91 127.0.0.1 >nul" +
                " & tasklist /FI \"IMAGENAME eq SysaTix.Desktop.exe\" /NH | findstr /I \"SysaTix.Desktop.exe\" >nul" +
                " || start \"\" \"" + ourExe + "\"";
            // The helper is started before the update POST and is not awaited or tracked
            // afterwards.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = cmdLine,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch { /* worst case: user restarts manually */ }
        // Sent whether or not the helper started.
        return await _http.PostAsync("/api/update", null, ct);
    }

    public async Task<HttpResponseMessage> TestS3Async(CancellationToken ct = default)
        => await _http.PostAsync("/api/s3/test", null, ct);

    public async Task<JsonObject?> TestLdrAsync(CancellationToken ct = default)
    {
        using var resp = await _http.PostAsync("/api/ldr/test", null, ct);
        // A non-success status becomes an exception carrying the numeric code, e.g. "Engine
        // returned HTTP 503.".
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Engine returned HTTP {(int)resp.StatusCode}.");
        // A response body whose root is not a JSON object gives null.
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct)) as JsonObject;
    }

    // POST /api/license/settings/backup, labelled with the given text or the
    // current local time.
    public async Task<HttpResponseMessage> CloudBackupAsync(string? label = null, CancellationToken ct = default)
        => await _http.PostAsJsonAsync("/api/license/settings/backup",
            new { label = label ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm") }, ct);

    /// Fetch a support-bundle zip built by the engine. Response is a
    /// binary zip; the caller decides where to write it.
    public async Task<byte[]> CollectSupportBundleAsync(CancellationToken ct = default)
    {
        // Use the dedicated high-timeout client — the zip can be several MB.
        using var resp = await _bundleHttp.PostAsync("/api/diagnostics/collect", null, ct);
        // Throws for any non-2xx status before the body is read.
        resp.EnsureSuccessStatusCode();
        // The whole zip is held in memory as one array before it is returned.
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// POST /api/diagnostics/send with the user's note text. Returns the
    /// bundle id + size so the UI can show a success line.
    public async Task<(bool Ok, string? BundleId, long Bytes, string? Error)> SendSupportBundleAsync(
        string note, CancellationToken ct = default)
    {
        // A null note is sent as an empty text/plain body.
        using var content = new StringContent(note ?? string.Empty, Encoding.UTF8, "text/plain");
        using var resp = await _bundleHttp.PostAsync("/api/diagnostics/send", content, ct);
        // The body is read whatever the status, so a JSON error from the engine still reaches the
        // caller.
        var body = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            // A missing "ok" counts as false; an "ok" or "bytes" of the wrong JSON kind makes the
            // getter throw, and the catch below handles it.
            var doc = JsonDocument.Parse(body).RootElement;
            bool ok = doc.TryGetProperty("ok", out var o) && o.GetBoolean();
            string? id = doc.TryGetProperty("bundleId", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : null;
            long bytes = doc.TryGetProperty("bytes", out var bb) ? bb.GetInt64() : 0;
            string? err = doc.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            return (ok, id, bytes, err);
        }
        catch
        {
            // Used when the body is not the expected JSON; for example, an HTTP 500 with an HTML
            // body returns (false, null, 0, "HTTP 500").
            return (resp.IsSuccessStatusCode, null, 0, resp.IsSuccessStatusCode ? null : $"HTTP {(int)resp.StatusCode}");
        }
    }

    /// <summary>
    /// Returns null on any failure, including network errors, timeouts, non-success status or a
    /// null Backups list.
    /// </summary>
    public async Task<List<CloudBackupSummary>?> ListCloudBackupsAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.GetFromJsonAsync<CloudBackupsListResponse>(
                "/api/license/settings/backups", ct);
            return resp?.Backups;
        }
        catch
        {
            return null;
        }
    }

    // ---- Categories panel REST aliases ------------------------------
    public async Task<CategoriesDto> GetCategoriesAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<CategoriesDto>("/api/categories", ct) ?? new();

    public async Task<HttpResponseMessage> DeleteCategoryAsync(string name, CancellationToken ct = default)
        => await _http.DeleteAsync($"/api/categories/{Uri.EscapeDataString(name)}", ct);

    /// <summary>
    /// Serialized as a JSON array of strings.
    /// </summary>
    public async Task<HttpResponseMessage> PutFlipBitCategoriesAsync(IEnumerable<string> cats, CancellationToken ct = default)
        => await _http.PutAsJsonAsync("/api/categories/flip-bit", cats, ct);

    /// Pushes a track override to `POST /api/metadata/override`.
    public async Task<HttpResponseMessage> PushMetadataOverrideAsync(
        string title, string artist, string album, string category, string cart,
        CancellationToken ct = default)
        => await _http.PostAsJsonAsync("/api/metadata/override",
            new { title, artist, album, category, cart }, ct);

    // Serial port names as reported by the engine.
    public async Task<List<string>> GetComPortsAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<string>>("/api/com-ports", ct) ?? new();

    // Sniffer endpoints — the UI polls /api/sniffer/last-packet.

    public async Task<JsonNode?> GetSnifferNicsAsync(CancellationToken ct = default)
    {
        // Returns any JSON kind, such as an array, because it is not cast to JsonObject like the
        // other getters.
        var body = await _http.GetStringAsync("/api/sniffer/nics", ct);
        return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
    }

    public async Task<HttpResponseMessage> SnifferStartAsync(
        string bindIp, int port, bool tcp, bool udp, CancellationToken ct = default)
        => await _http.PostAsJsonAsync("/api/sniffer/start",
            new { bindIp, port, tcp, udp }, ct);

    public async Task<HttpResponseMessage> SnifferStopAsync(CancellationToken ct = default)
        => await _http.PostAsync("/api/sniffer/stop", null, ct);

    public async Task<JsonObject?> GetSnifferLastPacketAsync(CancellationToken ct = default)
    {
        // An empty body means there is no packet to show and returns null, not an error.
        var body = await _http.GetStringAsync("/api/sniffer/last-packet", ct);
        return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject;
    }

    public async Task<HttpResponseMessage> SnifferReanalyzeAsync(CancellationToken ct = default)
        => await _http.PostAsync("/api/sniffer/reanalyze", null, ct);

    /// <summary>
    /// Since config is typed object, System.Text.Json serializes it by its runtime type, so all its
    /// public properties are sent.
    /// </summary>
    public async Task<HttpResponseMessage> SnifferSaveAsync(
        int port, object config, CancellationToken ct = default)
        => await _http.PostAsJsonAsync("/api/sniffer/save", new { port, config }, ct);

    /// <summary>
    /// Sends {"backupId": n}, using an id taken from ListCloudBackupsAsync results.
    /// </summary>
    public async Task<HttpResponseMessage> CloudRestoreAsync(int backupId, CancellationToken ct = default)
        => await _http.PostAsJsonAsync("/api/license/settings/restore",
            new { backupId }, ct);

    /// PUT /api/settings with an explicit JSON body, forwarded verbatim.
    public async Task<HttpResponseMessage> PutRawSettingsAsync(
        string json, CancellationToken ct = default)
        => await _http.PutAsync("/api/settings",
            new StringContent(json, Encoding.UTF8, "application/json"), ct);

    // ---- Inputs panel REST aliases ---------------------------------------
    public async Task<List<AudioDevice>> GetAudioDevicesAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AudioDevice>>("/api/audio-devices", ct) ?? new();

    public async Task<List<AudioDevice>> GetAudioOutputDevicesAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<AudioDevice>>("/api/audio-output-devices", ct) ?? new();

    /// <summary>
    /// The response is discarded, so a non-success status is not reported; only transport errors
    /// and timeouts throw.
    /// </summary>
    public async Task SetMonitorLevelAsync(float levelDb, CancellationToken ct = default)
        => await _http.PutAsJsonAsync("/api/monitor-level", new { levelDb }, ct);

    /// <summary>
    /// The name is inserted without escaping, unlike profile and category names, so it must already
    /// be a plain single path segment.
    /// </summary>
    public async Task<HttpResponseMessage> RestartWorkerAsync(string name, CancellationToken ct = default)
        => await _http.PostAsync($"/api/workers/{name}/restart", null, ct);

    // ---- Audio Processor REST aliases ------------------------------------
    /// Fetch the current Processor Settings tree. Returns null on an empty body.
    public async Task<JsonObject?> GetProcessorAsync(CancellationToken ct = default)
    {
        var body = await _http.GetStringAsync("/api/processor/settings", ct);
        // Same blank-body rule as GetSettingsAsync, and a non-object root also gives null.
        return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject;
    }

    /// PUT the full processor settings tree.
    public async Task<HttpResponseMessage> PutProcessorAsync(JsonObject payload, CancellationToken ct = default)
    {
        // Sends the full tree; unlike PatchSettingsAsync, nothing is merged with the engine's
        // current values.
        var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        return await _http.PutAsync("/api/processor/settings", content, ct);
    }

    /// <summary>
    /// Synchronous path; it blocks until the hub's asynchronous disposal completes.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _bundleHttp.Dispose();
        _hub.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        _bundleHttp.Dispose();
        // Awaits hub shutdown instead of blocking, for callers that can use await using.
        await _hub.DisposeAsync();
    }

    // Reassemble the 17-arg wire tuple into a ProcessorMetricsDto.
    // A shorter tuple without the trailing isWarmingUp bool is accepted;
    // the field then defaults to false.
    private Task HandleProcessorMetrics(object?[] args)
    {
        // Index 16 is read only when present and boolean, so a 16-element tuple gives false.
        bool isWarmingUp = args.Length > 16 && args[16] is bool warming && warming;
        // Wire positions map as follows: 0–6 are single floats, 7–10 fill the float array, 11–14
        // fill the bool array and 15 is the int.
        ProcessorMetricsDto dto = new(
            (float)args[0]!, (float)args[1]!, (float)args[2]!, (float)args[3]!,
            (float)args[4]!, (float)args[5]!, (float)args[6]!,
            new[] { (float)args[7]!, (float)args[8]!, (float)args[9]!, (float)args[10]! },
            new[] { (bool)args[11]!, (bool)args[12]!, (bool)args[13]!, (bool)args[14]! },
            (int)args[15]!,
            isWarmingUp);
        // Raised on the hub's callback thread, like the other events, so UI handlers may need to
        // marshal to the UI thread.
        ProcessorMetrics?.Invoke(dto);
        return Task.CompletedTask;
    }

    // Events for the UI
    public event Action<float, float, float, float>? AudioLevels;
    public event Action<float[]>? MixerLevels;
    public event Action<NowPlayingDto>? NowPlaying;
    public event Action<string, int, int, string, string>? SegmentUploaded;
    public event Action<string, bool, string>? MountStatus;
    public event Action<ProcessorMetricsDto>? ProcessorMetrics;
    public event Action<JsonObject>? SnifferAiMapping;
    /// <summary>
    /// Raised after a successful ConnectHubAsync start and on every Closed, Reconnecting and
    /// Reconnected hub event.
    /// </summary>
    public event Action<HubConnectionState>? HubStateChanged;
}
