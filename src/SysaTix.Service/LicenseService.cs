/*
 * Tracks which license tier the application runs under and gates features by it, keeping state in
 * a license.json file beside the executable and calling a remote licensing API over HTTP.
 * InitAsync must run first: it loads or creates the file, turns a trial with no days left into
 * Expired, and starts a fire-and-forget re-validation when a key is cached. ActivateAsync,
 * DeactivateAsync and the background validation each post the key plus a hashed machine id, then
 * update the in-memory tier and key under one semaphore and rewrite the file. The other server
 * methods reuse the same key and machine id for settings backups, a proxied model request and a
 * telemetry heartbeat.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaTix.Service
{
    /// <summary>
    /// Manages license validation, trial period, and tier persistence.
    ///
    /// On first launch: starts a 30-day Trial.
    /// When a key is entered: hits the API to validate, caches the result to license.json.
    /// On each subsequent launch: loads the cached tier and re-validates in the background.
    ///
    /// license.json format:
    ///   { "installDate": "…", "key": "…", "tier": "Pro", "lastValidated": "…" }
    /// </summary>
    public sealed class LicenseService : IDisposable
    {
        /// <summary>
        /// Shared by license.json and by every server response parse. Case-insensitive names let a
        /// response or hand-edited file with "Tier" or "VALID" still bind. The enum converter only
        /// matters if a LicenseTier value is serialized directly, because the tier is stored as a
        /// string here.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            WriteIndented    = true,
            PropertyNameCaseInsensitive = true,
            Converters       = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// On-disk shape of license.json. Tier is a string holding the enum name written by
        /// SaveLockedAsync, and LoadAsync parses it back.
        /// </summary>
        private sealed class LicenseFile
        {
            [JsonPropertyName("installDate")]   public DateTime InstallDate   { get; set; }
            [JsonPropertyName("key")]            public string?  Key           { get; set; }
            [JsonPropertyName("tier")]           public string?  Tier          { get; set; }
            [JsonPropertyName("lastValidated")]  public DateTime LastValidated { get; set; }
        }

        /// <summary>
        /// Body returned by the validate endpoint. A missing "valid" field binds to false, so a
        /// response without it is treated as a rejection.
        /// </summary>
        private sealed class LicenseValidateResponse
        {
            [JsonPropertyName("valid")]  public bool    Valid { get; set; }
            [JsonPropertyName("tier")]   public string? Tier  { get; set; }
            [JsonPropertyName("error")]  public string? Error { get; set; }
        }

        /// <summary>
        /// Body returned by the deactivate endpoint. A missing "success" field binds to false,
        /// which DeactivateAsync reports as a failure.
        /// </summary>
        private sealed class LicenseDeactivateResponse
        {
            [JsonPropertyName("success")] public bool    Success { get; set; }
            [JsonPropertyName("error")]   public string? Error   { get; set; }
        }

        private readonly string _licenseFilePath;
        private readonly ILogger<LicenseService> _logger;
        private readonly HttpClient _http;
        /// <summary>
        /// Async-friendly mutex (one slot) held around every change to tier, key and validation
        /// time together with the file write. The public properties read the fields without taking
        /// it.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        /// <summary>
        /// Trial until LoadAsync runs, so IsAllowed before InitAsync answers as for a trial.
        /// </summary>
        private LicenseTier _tier = LicenseTier.Trial;
        private string? _licenseKey;
        /// <summary>
        /// Initialized at construction so TrialDaysRemaining has a value before LoadAsync;
        /// LoadAsync overwrites it from the file or with the new install time.
        /// </summary>
        private DateTime _installDate = DateTime.UtcNow;
        private DateTime _lastValidated;

        public LicenseTier Tier => _tier;
        /// <summary>
        /// Whole days elapsed are truncated, not rounded. Example: installed 25.6 days ago gives
        /// (int)25.6 = 25, so 30 - 25 = 5 days left; after 31.2 days 30 - 31 = -1 is clamped to 0.
        /// </summary>
        public int TrialDaysRemaining => Math.Max(0, 30 - (int)(DateTime.UtcNow - _installDate).TotalDays);
        /// <summary>
        /// Only a Trial tier can report expiry here; once InitAsync has switched the tier to
        /// Expired this property returns false and IsExpiredOrNone returns true.
        /// </summary>
        public bool IsTrialExpired => _tier == LicenseTier.Trial && TrialDaysRemaining == 0;
        /// <summary>
        /// True for remaining counts 1 through 10. Example: 5 days left gives true, while 0 and 11
        /// both give false.
        /// </summary>
        public bool ShouldNag => _tier == LicenseTier.Trial && TrialDaysRemaining <= 10 && TrialDaysRemaining > 0;
        public string? LicenseKey => _licenseKey;

        public bool IsExpiredOrNone => _tier == LicenseTier.Expired;

        /// <summary>Is the given feature allowed under the current tier?</summary>
        public bool IsAllowed(LicenseFeature feature)
        {
            // Expired is checked first so no feature passes, whatever its position in the enum
            // ordering below.
            if (_tier == LicenseTier.Expired) return false;

            // Each arm compares tiers with >=, so the answer follows the underlying numeric order
            // of LicenseTier; a feature missing from the switch falls to the last arm and is
            // denied.
            return feature switch
            {
                // Trial + Basic + Standard + Pro + Premium
                LicenseFeature.IcyStreaming          => _tier >= LicenseTier.Trial,
                LicenseFeature.SingleMp3Stream       => _tier >= LicenseTier.Trial,
                LicenseFeature.WasapiLoopbackInput   => _tier >= LicenseTier.Trial,   // loopback audio = Trial+
                LicenseFeature.WasapiOutput          => _tier >= LicenseTier.Trial,   // WASAPI direct output = all tiers

                // Standard + Pro + Premium
                LicenseFeature.MultipleStreams        => _tier >= LicenseTier.Standard,
                LicenseFeature.NonMp3Codecs           => _tier >= LicenseTier.Standard,
                LicenseFeature.AdjustableReconnect    => _tier >= LicenseTier.Standard,

                // Pro + Premium
                LicenseFeature.Processor             => _tier >= LicenseTier.Pro,
                LicenseFeature.AacCodec              => _tier >= LicenseTier.Pro,
                LicenseFeature.AutomationNowPlaying  => _tier >= LicenseTier.Pro,

                // Premium only
                LicenseFeature.AdInsertion           => _tier >= LicenseTier.Premium,
                LicenseFeature.DeClipper             => _tier >= LicenseTier.Premium,
                LicenseFeature.S3Upload              => _tier >= LicenseTier.Premium,

                _ => false
            };
        }

        public LicenseService(ILogger<LicenseService> logger)
        {
            _logger       = logger;
            // AppContext.BaseDirectory is the application folder, so the file lives beside the
            // executable rather than in a per-user location.
            _licenseFilePath = Path.Combine(AppContext.BaseDirectory, "license.json");
            // This timeout applies to every request this service sends, including the heartbeat
            // and backup calls.
            _http         = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        public async Task InitAsync()
        {
            // LoadAsync takes the lock itself, so no lock is held here.
            await LoadAsync();

            // Expiry is decided only at startup; a trial whose last day passes while running keeps
            // the Trial tier until the next InitAsync.
            if (_tier == LicenseTier.Trial && TrialDaysRemaining == 0)
            {
                _tier = LicenseTier.Expired;
                _logger.LogWarning("Trial period has expired.");
            }

            // Re-validate in the background so startup is never blocked by network.
            if (_licenseKey is not null)
                _ = Task.Run(ValidateAsync);
        }

        // ---------- public operations ----------

        /// <summary>Called when the user enters a key.</summary>
        public async Task<(bool ok, string? error)> ActivateAsync(string key)
        {
            // Trim first so a key with surrounding whitespace is sent and stored without it, and a
            // key of only spaces is refused as empty.
            key = key.Trim();
            if (string.IsNullOrEmpty(key))
                return (false, "License key is required.");

            try
            {
                var payload = JsonSerializer.Serialize(new { licenseKey = key, machineId = GetMachineId() });
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                // The HTTP round trip runs before the lock is taken, so a slow server never blocks
                // other state changes or the loader.
                using var response = await _http.PostAsync("https://api.licensing.example/api/license/validate", content);

                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("License activation failed ({Status}): {Body}", (int)response.StatusCode, body);
                    // The raw response body is passed back in the error text so the caller can
                    // show the server's message.
                    return (false, $"Server returned {(int)response.StatusCode}: {body}");
                }

                var json = await response.Content.ReadAsStringAsync();
                // A body of literal JSON null deserializes to null and is reported below as an
                // invalid key.
                var result = JsonSerializer.Deserialize<LicenseValidateResponse>(json, _jsonOpts);

                if (result is null || !result.Valid)
                    return (false, result?.Error ?? "Invalid license key.");

                // An unknown tier name leaves the previous key and tier untouched, because nothing
                // is assigned before this check.
                if (!Enum.TryParse<LicenseTier>(result.Tier, ignoreCase: true, out var newTier))
                    return (false, $"Unrecognized tier '{result.Tier}' returned by server.");

                // Key, tier and validation time change together with the file write so a
                // concurrent save never writes a half-updated state; the install date is kept, so
                // trial days still count from the original install.
                await _lock.WaitAsync();
                try
                {
                    _licenseKey = key;
                    _tier       = newTier;
                    _lastValidated = DateTime.UtcNow;
                    await SaveLockedAsync();
                }
                finally { _lock.Release(); }

                _logger.LogInformation("License activated. Tier={Tier}", _tier);
                return (true, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception during license activation.");
                // Any failure, including timeouts and malformed JSON, is caught here and returned
                // as a message instead of thrown.
                return (false, "Could not reach license server: " + ex.Message);
            }
        }

        /// <summary>
        /// Exposes the background re-validation for callers to await; it has the same
        /// swallow-and-log behavior and returns without a request when no key is held.
        /// </summary>
        public Task RefreshAsync() => ValidateAsync();

        /// <summary>
        /// Unlike the other server calls, this one throws: with no key, on a non-success status,
        /// and on network errors or cancellation. On success it returns the raw response body
        /// without parsing it.
        /// </summary>
        public async Task<string> CallClaudeAsync(string model, int maxTokens, string prompt)
        {
            if (_licenseKey is null)
                throw new InvalidOperationException("No active license.");

            // Property names like max_tokens and messages are sent exactly as written here because
            // the anonymous type is serialized without the shared options.
            var payload = JsonSerializer.Serialize(new
            {
                licenseKey = _licenseKey,
                machineId  = GetMachineId(),
                model,
                max_tokens = maxTokens,
                messages   = new[] { new { role = "user", content = prompt } }
            });

            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.licensing.example/api/license/claude")
            {
                Content = content
            };
            // This token allows up to 60 seconds, but the client's own 10-second Timeout is also
            // in force, and whichever expires first cancels the request.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using var response = await _http.SendAsync(req, cts.Token);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"License proxy returned {(int)response.StatusCode}: {json}");
            return json;
        }

        /// <summary>Re-validates the stored key against the server.</summary>
        private async Task ValidateAsync()
        {
            // Returns early so InitAsync's background task and RefreshAsync are no-ops without a
            // key.
            if (_licenseKey is null) return;

            try
            {
                var payload = JsonSerializer.Serialize(new { licenseKey = _licenseKey, machineId = GetMachineId() });
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync("https://api.licensing.example/api/license/validate", content);

                // An HTTP error status is treated as a temporary outage: the cached tier stays and
                // nothing is written.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Background license re-validation failed ({Status}). Keeping cached tier.", (int)response.StatusCode);
                    return;
                }

                var json   = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<LicenseValidateResponse>(json, _jsonOpts);

                // A definite rejection clears the key and persists Trial, so later launches start
                // without a key and InitAsync no longer schedules re-validation.
                if (result is null || !result.Valid)
                {
                    _logger.LogWarning("Background re-validation: server rejected key. Reverting to Trial.");
                    await _lock.WaitAsync();
                    try { _tier = LicenseTier.Trial; _licenseKey = null; _lastValidated = DateTime.UtcNow; await SaveLockedAsync(); }
                    finally { _lock.Release(); }
                    return;
                }

                // An unknown tier name is treated like an outage and keeps the cached tier rather
                // than downgrading.
                if (!Enum.TryParse<LicenseTier>(result.Tier, ignoreCase: true, out var newTier))
                {
                    _logger.LogWarning("Background re-validation: unrecognized tier '{Tier}'. Keeping cached tier.", result.Tier);
                    return;
                }

                await _lock.WaitAsync();
                try   { _tier = newTier; _lastValidated = DateTime.UtcNow; await SaveLockedAsync(); }
                finally { _lock.Release(); }

                _logger.LogInformation("Background license re-validation succeeded. Tier={Tier}", _tier);
            }
            catch (Exception ex)
            {
                // Network errors and parse failures are swallowed here so the fire-and-forget task
                // from InitAsync never surfaces an unobserved exception.
                _logger.LogWarning(ex, "Background license re-validation threw. Keeping cached tier.");
            }
        }

        /// <summary>Deactivate this machine's license and revert to Trial.</summary>
        public async Task<(bool ok, string? error)> DeactivateAsync()
        {
            // Without a key there is nothing to release on the server, so no request is made.
            if (_licenseKey is null) return (false, "No active license.");

            try
            {
                var payload = JsonSerializer.Serialize(new { licenseKey = _licenseKey, machineId = GetMachineId() });
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync("https://api.licensing.example/api/license/deactivate", content);

                if (!response.IsSuccessStatusCode)
                    return (false, $"Server returned {(int)response.StatusCode}.");

                var json   = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<LicenseDeactivateResponse>(json, _jsonOpts);

                if (result is null || !result.Success)
                    return (false, result?.Error ?? "Deactivation failed.");

                // Local state is cleared only after the server confirms success, so a failed call
                // leaves the key active on this machine.
                await _lock.WaitAsync();
                try
                {
                    _licenseKey    = null;
                    _tier          = LicenseTier.Trial;
                    // Reset to default rather than the current time, since no key has been
                    // validated any more; the install date is kept, so TrialDaysRemaining still
                    // counts from the original install.
                    _lastValidated = default;
                    await SaveLockedAsync();
                }
                finally { _lock.Release(); }

                _logger.LogInformation("License deactivated.");
                return (true, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception during license deactivation.");
                return (false, "Could not reach license server: " + ex.Message);
            }
        }

        /// <summary>Upload settings JSON to the server as a backup.</summary>
        public async Task<(bool ok, string? error)> BackupSettingsAsync(string settingsJson, string? label)
        {
            if (_licenseKey is null) return (false, "No active license.");
            try
            {
                var payload = System.Text.Json.JsonSerializer.Serialize(new
                {
                    licenseKey   = _licenseKey,
                    machineId    = GetMachineId(),
                    settingsJson = settingsJson,
                    label        = label
                });
                using var content = new System.Net.Http.StringContent(payload, Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(
                    "https://api.licensing.example/api/license/settings", content);

                if (!response.IsSuccessStatusCode)
                    return (false, $"Server returned {(int)response.StatusCode}.");

                var respJson = await response.Content.ReadAsStringAsync();
                // Parsed to a loose JsonElement instead of a typed class, so each field is looked
                // up by exact name with GetProperty.
                var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(respJson, _jsonOpts);
                // When the server reports failure without an "error" field, the generic "Backup
                // failed." text is used.
                return doc.GetProperty("success").GetBoolean() ? (true, null) : (false, doc.TryGetProperty("error", out var e) ? e.GetString() : "Backup failed.");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>List backups for this license (across all machines).</summary>
        public async Task<(bool ok, List<SettingsBackupInfo> backups, string? error)> ListSettingsBackupsAsync()
        {
            if (_licenseKey is null) return (false, new(), "No active license.");
            try
            {
                // Both values are escaped because the key forms a path segment and the id a query
                // value, so characters like '/' or '&' cannot change the URL.
                var machineId = Uri.EscapeDataString(GetMachineId());
                var licKey    = Uri.EscapeDataString(_licenseKey);
                using var response = await _http.GetAsync(
                    "https://api.licensing.example/api/license/settings/" + licKey + "?machineId=" + machineId);

                if (!response.IsSuccessStatusCode)
                    return (false, new(), $"Server returned {(int)response.StatusCode}.");

                var json = await response.Content.ReadAsStringAsync();
                var doc  = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json, _jsonOpts);
                if (!doc.GetProperty("success").GetBoolean())
                    return (false, new(), doc.TryGetProperty("error", out var e) ? e.GetString() : "Failed.");

                // Each array item needs an integer "id" and a date "createdAt"; a missing or
                // mistyped one throws and the whole listing fails through the catch. The label may
                // be absent or JSON null, and both yield null.
                var list = doc.GetProperty("backups").EnumerateArray().Select(b => new SettingsBackupInfo(
                    b.GetProperty("id").GetInt32(),
                    b.GetProperty("createdAt").GetDateTime(),
                    b.TryGetProperty("label", out var lbl) && lbl.ValueKind != System.Text.Json.JsonValueKind.Null ? lbl.GetString() : null
                )).ToList();
                return (true, list, null);
            }
            catch (Exception ex) { return (false, new(), ex.Message); }
        }

        /// <summary>Download a specific backup by ID.</summary>
        public async Task<(bool ok, string? settingsJson, string? error)> DownloadSettingsBackupAsync(int backupId)
        {
            if (_licenseKey is null) return (false, null, "No active license.");
            try
            {
                var machineId = Uri.EscapeDataString(GetMachineId());
                var licKey    = Uri.EscapeDataString(_licenseKey);
                // The backup id goes into the path as a plain integer, so it needs no escaping.
                using var response = await _http.GetAsync(
                    $"https://api.licensing.example/api/license/settings/{licKey}/{backupId}?machineId={machineId}");

                if (!response.IsSuccessStatusCode)
                    return (false, null, $"Server returned {(int)response.StatusCode}.");

                var json = await response.Content.ReadAsStringAsync();
                var doc  = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json, _jsonOpts);
                if (!doc.GetProperty("success").GetBoolean())
                    return (false, null, doc.TryGetProperty("error", out var e) ? e.GetString() : "Failed.");

                // settingsJson comes back as a string holding JSON, not a nested object; a JSON
                // null here yields a null settings string with ok still true.
                return (true, doc.GetProperty("settingsJson").GetString(), null);
            }
            catch (Exception ex) { return (false, null, ex.Message); }
        }

        /// <summary>Best-effort telemetry ping. Never throws — failures are logged at debug.</summary>
        public async Task SendHeartbeatAsync(string stationName, CancellationToken ct = default)
        {
            if (_licenseKey is null) return;
            try
            {
                using var proc = Process.GetCurrentProcess();
                // StartTime is local time, so it is converted to UTC before subtracting from
                // UtcNow.
                var uptime = DateTime.UtcNow - proc.StartTime.ToUniversalTime();
                // Bytes to whole megabytes by integer division, truncated. Example: 524,288,000
                // bytes / 1024 / 1024 = 500.
                int workingSetMb = (int)(proc.WorkingSet64 / 1024 / 1024);
                int gcMemoryMb   = (int)(GC.GetTotalMemory(forceFullCollection: false) / 1024 / 1024);
                int threadCount  = proc.Threads.Count;
                int handleCount  = proc.HandleCount;
                int gen2        = GC.CollectionCount(2);
                // Healthy only when all three stay under their limits. Example: 500 MB, 150
                // threads, 6000 handles is unhealthy because of the handle count alone.
                bool healthy     = workingSetMb < 800 && threadCount < 200 && handleCount < 5000;
                // Falls back to "0.0.0" when the assembly carries no version.
                string appVersion = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "0.0.0";

                var payload = JsonSerializer.Serialize(new
                {
                    licenseKey  = _licenseKey,
                    machineId   = GetMachineId(),
                    version     = appVersion,
                    stationName = stationName,
                    uptimeHours = (int)uptime.TotalHours,
                    workingSetMb, gcMemoryMb, threadCount, handleCount, gen2CollectionCount = gen2,
                    healthy
                });

                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                // Disposing the response right away is all that is needed; the body is not read
                // and the status is not checked.
                using var _ = await _http.PostAsync("https://api.licensing.example/api/license/heartbeat", content, ct);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Heartbeat post failed (will retry next tick).");
            }
        }

        // ---------- helpers ----------

        public static string GetMachineId()
        {
            // Stable per-machine fingerprint. Not a security identifier, just enough
            // to bind a key to one live copy at a time.
            var seed = Environment.MachineName + "|" + Environment.UserName;
            // SHA-256 of "machine|user" gives 32 bytes, rendered as 64 lowercase hex characters.
            // The user name is part of the seed, so two accounts on one computer produce different
            // ids.
            var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(seed));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Holds the lock for the whole load so no save can interleave with reading or creating the
        /// file.
        /// </summary>
        async Task LoadAsync()
        {
            await _lock.WaitAsync();
            try
            {
                if (!File.Exists(_licenseFilePath))
                {
                    // First ever launch.
                    _installDate = DateTime.UtcNow;
                    _tier        = LicenseTier.Trial;
                    // Writes the file at once so the install date is fixed from the first launch
                    // onward.
                    await SaveLockedAsync();
                    _logger.LogInformation("New installation. Trial started {Date:yyyy-MM-dd}.", _installDate);
                    return;
                }

                var json = await File.ReadAllTextAsync(_licenseFilePath);
                var lic  = JsonSerializer.Deserialize<LicenseFile>(json, _jsonOpts);

                // A file holding just JSON null leaves the constructor defaults in place and
                // writes nothing, so the install date is this launch's construction time.
                if (lic is null) return;

                // A missing or default installDate is replaced by now, which restarts the trial
                // count from this launch.
                _installDate   = lic.InstallDate == default ? DateTime.UtcNow : lic.InstallDate;
                _licenseKey    = lic.Key;
                _lastValidated = lic.LastValidated;

                // A cached tier is trusted only when a key is also stored; a tier with no key, or
                // a name that does not parse, falls back to Trial. The parse is case-sensitive,
                // which matches the names SaveLockedAsync writes.
                if (lic.Key is not null && lic.Tier is not null &&
                    Enum.TryParse<LicenseTier>(lic.Tier, out var tier))
                    _tier = tier;  // already validated earlier; re-check happens in background
                else
                    _tier = LicenseTier.Trial;
            }
            catch (Exception ex)
            {
                // A read or parse failure keeps whatever install date and key were set before the
                // exception; only the tier is forced to Trial.
                _logger.LogWarning(ex, "Failed to load license.json — running as Trial.");
                _tier = LicenseTier.Trial;
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Wrapper that takes the lock for callers that do not already hold it.
        /// </summary>
        async Task SaveAsync()
        {
            await _lock.WaitAsync();
            try { await SaveLockedAsync(); }
            finally { _lock.Release(); }
        }

        // Caller must hold _lock.
        async Task SaveLockedAsync()
        {
            // Snapshot of the current fields; the whole file is rewritten each time, so every
            // field must be set here or it is lost.
            var lic  = new LicenseFile
            {
                InstallDate   = _installDate,
                Key           = _licenseKey,
                Tier          = _tier.ToString(),
                LastValidated = _lastValidated
            };
            var json = JsonSerializer.Serialize(lic, _jsonOpts);
            // Overwrites license.json in place; an I/O exception propagates to the caller, which
            // still releases the lock in its finally block.
            await File.WriteAllTextAsync(_licenseFilePath, json);
        }

        // ---------- IDisposable ----------

        public void Dispose()
        {
            // After disposal every network method fails, and any method that takes the lock throws
            // because the semaphore is disposed.
            _http.Dispose();
            _lock.Dispose();
        }
    }

    /// <summary>
    /// One entry from the backup listing; Label is null when the server sent none.
    /// </summary>
    public record SettingsBackupInfo(int Id, DateTime CreatedAt, string? Label);
}
