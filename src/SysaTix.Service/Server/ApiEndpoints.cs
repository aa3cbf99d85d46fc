/*
 * Maps the engine's HTTP surface: an /api group whose handlers take services from dependency
 * injection and hand the work to SettingsStore, LicenseService, ProfileService, the workers and
 * the sniffer, plus two WebSocket routes that stream PCM from a ChunkBroadcaster. Settings leave
 * through SettingsApiOpts, so sensitive values are masked. Changes go through
 * SettingsStore.SaveAsync or UpdateAsync. Restoring a backup and loading a profile then ask all
 * three workers to restart. Private helpers shape replies for the desktop and turn a sniffer
 * mapping into a Custom listener config.
 */
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Net.WebSockets;
using SysaTix.Audio;
using SysaTix.Audio.Chain;
using SysaTix.Core.Models;
using SysaTix.Metadata.Listeners;
using SysaTix.Pipeline;

namespace SysaTix.Service.Server;

/// <summary>
/// The REST API the desktop's EngineClient calls (JSON camelCase, enums as strings).
/// </summary>
internal static class ApiEndpoints
{
    /// <summary>How the desktop reads and writes settings: camelCase, secrets masked on the way out.</summary>
    private static readonly JsonSerializerOptions SettingsApiOpts = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = new SensitiveRedactingResolver(),
        Converters = { new JsonStringEnumConverter() },
    };

    public static void MapSysaTixApi(this WebApplication app)
    {
        // The group prefix also places every route below under the /api guard of the token
        // middleware.
        var api = app.MapGroup("/api");

        // ── version / update ──
        api.MapGet("/version", () => new
        {
            current = typeof(ApiEndpoints).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            // No update feed is named anywhere, so no newer version is ever reported.
            latest = (string?)null,
            updateAvailable = false,
            downloadUrl = "",
        });
        // Always answers 409, in line with /version never reporting an update.
        api.MapPost("/update", () => Results.Conflict(new { error = "No update is available." }));

        // ── licence ──
        api.MapGet("/license", (LicenseService l) => LicenseDto(l));
        // A missing key is passed on as an empty string. Outcome turns the (ok, error) pair into
        // 200 with the licence state after the call, or 400 with the error.
        api.MapPost("/license/activate", async (LicenseActivateRequest req, LicenseService l) =>
            Outcome(await l.ActivateAsync(req.Key ?? ""), l));
        api.MapPost("/license/deactivate", async (LicenseService l) => Outcome(await l.DeactivateAsync(), l));
        api.MapPost("/license/refresh", async (LicenseService l) =>
        {
            // The refresh result is not inspected; the reply is always the licence state
            // afterwards.
            await l.RefreshAsync();
            return Results.Ok(LicenseDto(l));
        });
        // The backup is serialized with default options, in PascalCase. On restore it is read with
        // SettingsApiOpts, whose Web defaults match names case-insensitively, so those names still
        // bind.
        api.MapPost("/license/settings/backup", async (SettingsBackupRequest req, LicenseService l, SettingsStore store) =>
            Outcome(await l.BackupSettingsAsync(JsonSerializer.Serialize(store.Current), req.Label), l));
        api.MapGet("/license/settings/backups", async (LicenseService l) =>
        {
            var (ok, backups, error) = await l.ListSettingsBackupsAsync();
            return ok ? Results.Ok(new { backups }) : Results.BadRequest(new { error });
        });
        api.MapPost("/license/settings/restore", async (RestoreRequest req, LicenseService l, SettingsStore store, WorkerController workers) =>
        {
            var (ok, json, error) = await l.DownloadSettingsBackupAsync(req.BackupId);
            // restored is null when the download failed, returned no text, or held the JSON
            // literal null; each of these gives 400 with the service's error or the fallback
            // message.
            var restored = ok && json is not null ? JsonSerializer.Deserialize<SysaTixSettings>(json, SettingsApiOpts) : null;
            if (restored is null) return Results.BadRequest(new { error = error ?? "The backup holds no settings." });
            // Saved before the restarts are requested, so the workers come back on the restored
            // settings.
            await store.SaveAsync(restored);
            RestartWorkers(workers);
            return Results.Ok();
        });

        // ── settings ──
        api.MapGet("/settings", (SettingsStore store) => Results.Json(store.Current, SettingsApiOpts));
        api.MapPut("/settings", async (HttpRequest request, SettingsStore store) =>
        {
            // A key the desktop patched in PascalCase stands after its camelCase twin, and the
            // later of two keys wins, so the value that was sent is the one applied.
            var incoming = await JsonSerializer.DeserializeAsync<SysaTixSettings>(request.Body, SettingsApiOpts);
            if (incoming is null) return Results.BadRequest(new { error = "No settings in the body." });
            // Unlike restore and profile load, this route requests no worker restart itself; it
            // passes on what SaveAsync reports as deactivated mounts.
            var deactivated = await store.SaveAsync(incoming);
            return Results.Ok(new { deactivatedMounts = deactivated });
        });

        // ── profiles ──
        api.MapGet("/profiles", (ProfileService p) => p.List());
        api.MapPost("/profiles/import", async (HttpRequest request, ProfileService p) =>
        {
            using var reader = new StreamReader(request.Body);
            // The whole body is read as text and handed to ImportAsync, which decides whether it
            // is valid.
            var (ok, error, name) = await p.ImportAsync(await reader.ReadToEndAsync());
            return ok ? Results.Ok(new { name }) : Results.BadRequest(new { error });
        });
        // Stores the current settings under the name; the body is optional, and the description is
        // null when it is absent.
        api.MapPost("/profiles/{name}", async (string name, ProfileSaveRequest? req, ProfileService p, SettingsStore store) =>
        {
            await p.SaveAsync(name, store.Current, req?.Description);
            return Results.Ok();
        });
        api.MapPost("/profiles/{name}/load", async (string name, ProfileService p, SettingsStore store, WorkerController workers) =>
        {
            // Load gives null for an unknown name, which becomes 404 before anything is saved.
            var settings = p.Load(name);
            if (settings is null) return Results.NotFound(new { error = $"No profile named '{name}'." });
            await store.SaveAsync(settings);
            RestartWorkers(workers);
            return Results.Ok();
        });
        api.MapDelete("/profiles/{name}", (string name, ProfileService p) =>
            p.Delete(name) ? Results.Ok() : Results.NotFound());
        // ExportOptions masks sensitive values in the file. The download name comes from SlugOf
        // rather than the raw profile name.
        api.MapGet("/profiles/{name}/export", (string name, ProfileService p) =>
            p.Export(name, SensitiveRedactingResolver.ExportOptions) is { } bytes
                ? Results.File(bytes, "application/json", ProfileService.SlugOf(name) + ".json")
                : Results.NotFound());

        // Returns one entry per listed codec, mapping each codec name to its default pre-encode
        // EQ.
        api.MapGet("/preencode-defaults", () =>
            new[] { "heaac", "mp3", "aac", "ogg", "opus", "flac" }.ToDictionary(c => c, MountPreEncodeEq.DefaultsForCodec));

        // ── diagnostics ──
        api.MapPost("/diagnostics/collect", async (DiagnosticsCollector collector, CancellationToken ct) =>
            Results.File(await collector.BuildAsync(ct), "application/zip", $"sysatix-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip"));
        // The body is passed to the sender as raw text, and the sender's result is returned
        // unchanged.
        api.MapPost("/diagnostics/send", async (HttpRequest request, DiagnosticsSender sender, CancellationToken ct) =>
        {
            using var reader = new StreamReader(request.Body);
            return await sender.SendAsync(await reader.ReadToEndAsync(ct), ct);
        });

        // ── devices ──
        api.MapGet("/com-ports", () => SerialPort.GetPortNames());
        // Devices reshapes each (id, display) pair into {id, name}.
        api.MapGet("/audio-devices", (IAudioDeviceProvider devices) => Devices(devices.ListInputDevices()));
        api.MapGet("/audio-output-devices", (IAudioDeviceProvider devices) => Devices(devices.ListOutputDevices()));

        // ── audio worker ──
        api.MapGet("/workers", (WorkerController w, AutomationWorker automation) => new
        {
            audioRunning = w.AudioStatus == WorkerStatus.Running,
            automationRunning = w.AutomationStatus == WorkerStatus.Running,
            deliveryRunning = w.DeliveryStatus == WorkerStatus.Running,
            automationNote = automation.Note,
        });
        api.MapPost("/workers/{name}/restart", (string name, WorkerController w) =>
        {
            // The name is lowered first, so Audio and AUDIO also match; any other name gives 404.
            Action? restart = name.ToLowerInvariant() switch
            {
                "audio" => w.RequestAudioRestart,
                "automation" => w.RequestAutomationRestart,
                "delivery" => w.RequestDeliveryRestart,
                _ => null,
            };
            if (restart is null) return Results.NotFound(new { error = $"No worker named '{name}'." });
            restart();
            return Results.Ok();
        });
        api.MapPost("/mixer/live", (MixerLiveRequest req, LiveMixerState mixer) =>
        {
            // The unsigned cast turns a negative channel into a huge value, so one comparison
            // rejects both ends: -1 becomes 4294967295. Checking here gives 400 instead of the
            // exception Set would throw.
            if ((uint)req.Channel >= AudioSourceFactory.MixerChannelCount)
                return Results.BadRequest(new { error = $"Channel must be 0..{AudioSourceFactory.MixerChannelCount - 1}." });
            // A null GainDb or On leaves that override as it was.
            mixer.Set(req.Channel, req.GainDb, req.On);
            return Results.Ok();
        });
        api.MapPut("/monitor-level", async (MonitorLevelRequest req, SettingsStore store) =>
        {
            await store.UpdateAsync(s => s.MonitorLevelDb = req.LevelDb);
            return Results.Ok();
        });
        api.MapGet("/processor/settings", (SettingsStore store) => store.Current.Processor);
        api.MapPut("/processor/settings", async (ProcessorSettings processor, SettingsStore store) =>
        {
            await store.UpdateAsync(s => s.Processor = processor);
            return Results.Ok();
        });

        // ── delivery worker ──
        api.MapGet("/mounts", (SettingsStore store) => Results.Json(store.Current.MountPoints ?? [], SettingsApiOpts));
        // A masked password keeps the stored one (SentinelPreserver); the change restarts delivery.
        api.MapPut("/mounts", async (List<MountPoint> mounts, SettingsStore store) =>
            Results.Ok(new { deactivatedMounts = await store.UpdateAsync(s => s.MountPoints = mounts) }));
        api.MapGet("/mounts/status", (DeliveryWorker delivery) => delivery.Status);
        api.MapPost("/mounts/preencode", async (Dictionary<string, MountPreEncodeEq> byCodec, SettingsStore store) =>
        {
            // The copy compares keys without regard to case, so a body key MP3 still reaches a
            // mount whose codec is mp3. Mounts whose codec is not in the body keep their EQ.
            var eq = new Dictionary<string, MountPreEncodeEq>(byCodec, StringComparer.OrdinalIgnoreCase);
            await store.UpdateAsync(s =>
            {
                foreach (var m in s.MountPoints ?? [])
                    if (eq.TryGetValue(m.Codec, out var e)) m.PreEncodeEq = e;
            });
            return Results.Ok();
        });
        api.MapPost("/s3/test", async (SettingsStore store, CancellationToken ct) =>
        {
            // The test writes, then deletes, one small object with the configured bucket, region
            // and keys.
            var cfg = DeliveryWorker.S3Config(store.Current);
            try
            {
                var region = Amazon.RegionEndpoint.GetBySystemName(cfg.Region);
                // Without both keys, the client falls back to the AWS SDK's default credential
                // chain.
                using var s3 = cfg.AccessKey.Length > 0 && cfg.SecretKey.Length > 0
                    ? new Amazon.S3.AmazonS3Client(cfg.AccessKey, cfg.SecretKey, region)
                    : new Amazon.S3.AmazonS3Client(region);
                // A fresh GUID in N format gives each test its own key, so runs never overwrite
                // each other's object.
                string key = $"sysatix-test-{Guid.NewGuid():N}.txt";
                await s3.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest { BucketName = cfg.Bucket, Key = key, ContentBody = "test" }, ct);
                await s3.DeleteObjectAsync(cfg.Bucket, key, ct);
                return Results.Ok(new { ok = true, error = (string?)null });
            }
            catch (Exception ex)
            {
                // Failures still answer 200; the caller must read ok and error from the body.
                return Results.Ok(new { ok = false, error = ex.Message });
            }
        });

        // ── automation worker ──
        api.MapGet("/categories", (AutomationWorker automation, SettingsStore store) => new
        {
            seen = automation.SeenCategories,
            flipBit = store.Current.FlipBitCategories ?? [],
        });
        // ForgetCategory returning false becomes 404.
        api.MapDelete("/categories/{name}", (string name, AutomationWorker automation) =>
            automation.ForgetCategory(name) ? Results.Ok() : Results.NotFound());
        api.MapPut("/categories/flip-bit", async (List<string> categories, SettingsStore store) =>
        {
            await store.UpdateAsync(s => s.FlipBitCategories = categories);
            return Results.Ok();
        });
        api.MapPost("/metadata/override", (MetadataOverrideRequest req, AutomationWorker automation) =>
        {
            // Blank fields of the override dialog arrive as null; as its watermarks say, the
            // category defaults to SONG and the cart is made up.
            var now = DateTimeOffset.UtcNow;
            // Blank category and cart are filled in. At Unix second 1000, an empty cart becomes
            // OVR1000 and the identifier SONGOVR1000. StartsAt equals EndsAt, so the card has no
            // length.
            string category = string.IsNullOrEmpty(req.Category) ? "SONG" : req.Category;
            string cart = string.IsNullOrEmpty(req.Cart) ? $"OVR{now.ToUnixTimeSeconds()}" : req.Cart;
            automation.Publish(new Card
            {
                Title = req.Title ?? "",
                Artist = req.Artist ?? "",
                Album = req.Album ?? "",
                Category = category,
                OriginalCategory = category,
                Cart = cart,
                Identifier = category + cart,
                StartsAt = now,
                EndsAt = now,
            }, "override");
            return Results.Ok();
        });
        api.MapPost("/ldr/test", async (LdrPusher ldr, AutomationWorker automation, CancellationToken ct) =>
            await ldr.TestAsync(automation.CurrentCard, ct));
        api.MapPost("/sniffer/save", async (SnifferSaveRequest req, DiagnosticSniffer sniffer, SettingsStore store) =>
        {
            // The sniffer holds the port the Custom listener is about to take.
            sniffer.Stop();
            // Config arrives untyped; bound from JSON, it is a JsonElement.
            var custom = CustomConfigFromSniff(req.Port, (JsonElement)req.Config);
            // The Custom config and the switch to the Custom automation type are applied in one
            // update.
            await store.UpdateAsync(s =>
            {
                s.Custom = custom;
                s.Automation.Type = AutomationType.Custom;
            });
            return Results.Ok();
        });

        // ── sniffer ──
        api.MapGet("/sniffer/nics", () => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => new { name = n.Name, ip = a.Address.ToString() })));
        api.MapPost("/sniffer/start", (SnifferStartRequest req, DiagnosticSniffer sniffer) =>
        {
            sniffer.Start(req.BindIp, req.Port, req.Tcp, req.Udp);
            return Results.Ok();
        });
        api.MapPost("/sniffer/stop", (DiagnosticSniffer sniffer) =>
        {
            sniffer.Stop();
            return Results.Ok();
        });
        api.MapGet("/sniffer/last-packet", (DiagnosticSniffer sniffer) => LastPacket(sniffer.LastPacket));
        api.MapPost("/sniffer/reanalyze", async (DiagnosticSniffer sniffer) =>
        {
            await sniffer.ReanalyzeAsync();
            return Results.Ok();
        });
    }

    /// <summary>/ws/monitor (after the token delay) and /ws/monitor-lowdelay (before it): raw 48 kHz 16-bit stereo PCM frames.</summary>
    public static void MapMonitorSockets(this WebApplication app)
    {
        // The tokenizer's broadcaster carries audio after the token delay; the worker's low-delay
        // feed carries it before.
        app.Map("/ws/monitor", (HttpContext ctx, TokenizerService tokenizer) => StreamPcmAsync(ctx, tokenizer.Broadcaster));
        app.Map("/ws/monitor-lowdelay", (HttpContext ctx, AudioWorker audio) => StreamPcmAsync(ctx, audio.LowDelayFeed));
    }

    private static async Task StreamPcmAsync(HttpContext ctx, ChunkBroadcaster feed)
    {
        // A plain HTTP request gets 400 and no stream.
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        // Subscribe returns an id and a channel reader. The finally block unsubscribes on every
        // exit, so no reader is left attached after a listener leaves.
        var (id, reader) = feed.Subscribe();
        try
        {
            // The loop ends when the request is aborted or the feed completes the channel.
            await foreach (var chunk in reader.ReadAllAsync(ctx.RequestAborted))
            {
                // Empty chunks are skipped; each non-empty chunk goes out as one complete binary
                // message.
                if (chunk.Pcm.Length > 0)
                    await socket.SendAsync(chunk.Pcm, WebSocketMessageType.Binary, true, ctx.RequestAborted);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
        {
            // The listener went away.
        }
        finally
        {
            feed.Unsubscribe(id);
        }
    }

    /// <summary>
    /// The desktop's sniffer mapping <c>{fields:[{source, mapsTo}]}</c> as a Custom listener
    /// config: XML keys <c>&lt;title&gt;</c> / <c>Elem@Title</c> and JSON paths name the field by
    /// their last part; delimited keys <c>[n]</c> name column n.
    /// </summary>
    private static CustomListenerConfig CustomConfigFromSniff(int port, JsonElement config)
    {
        // Roles match regardless of case. TryAdd keeps the first source given for a role and
        // ignores later ones.
        var roles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var columns = new SortedDictionary<int, string>();
        // The format starts as JSON. A delimited key sets Delimited and an XML-looking key sets
        // Xml, so whichever of the two appears last wins.
        var format = CustomParserFormat.Json;
        if (config.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in fields.EnumerateArray())
            {
                string source = row.TryGetProperty("source", out var src) ? src.GetString() ?? "" : "";
                string role = row.TryGetProperty("mapsTo", out var to) ? to.GetString() ?? "" : "";
                // A key like [3] maps column 3. A key like [x] fails to parse and is treated as a
                // field name.
                if (source.StartsWith('[') && int.TryParse(source.Trim('[', ']'), out int column))
                {
                    format = CustomParserFormat.Delimited;
                    columns[column] = role;
                    continue;
                }
                if (source.StartsWith('<') || source.Contains('@')) format = CustomParserFormat.Xml;
                // The name is the last part of the key: <title> gives title, Elem@Title gives
                // Title, and now.song.title gives title.
                string name = source.Trim('<', '>').Split('@')[^1].Split('.')[^1];
                roles.TryAdd(role, name);
            }
        }
        // A role with no mapping gets an empty field name.
        string Field(string role) => roles.TryGetValue(role, out var name) ? name : "";
        // DelimitedFields fills gaps with Skip up to the highest column. {0: Title, 2: Artist}
        // gives [Title, Skip, Artist]; with no columns it is null.
        return new CustomListenerConfig
        {
            Port = port,
            Format = format,
            TitleField = Field("Title"),
            ArtistField = Field("Artist"),
            CategoryField = Field("Category"),
            TypeField = Field("Type"),
            CartField = Field("Cart"),
            DurationField = Field("Duration"),
            DelimitedFields = columns.Count == 0 ? null
                : Enumerable.Range(0, columns.Keys.Max() + 1).Select(i => columns.GetValueOrDefault(i, "Skip")).ToList(),
        };
    }

    /// <summary>
    /// isExpired is true when either the licence is expired or missing, or the trial has run out.
    /// </summary>
    private static object LicenseDto(LicenseService l) => new
    {
        tier = l.Tier.ToString(),
        trialDaysRemaining = l.TrialDaysRemaining,
        isExpired = l.IsExpiredOrNone || l.IsTrialExpired,
        key = l.LicenseKey,
        shouldNag = l.ShouldNag,
    };

    private static IResult Outcome((bool ok, string? error) result, LicenseService l) =>
        result.ok ? Results.Ok(LicenseDto(l)) : Results.BadRequest(new { error = result.error });

    private static IEnumerable<object> Devices(IReadOnlyList<(string id, string display)> list) =>
        list.Select(d => new { id = d.id, name = d.display });

    /// <summary>
    /// The sniffer's last packet as the desktop reads it: its fields as an array of
    /// <c>{key, value}</c> rows instead of an object. Nothing captured yet gives an empty reply.
    /// </summary>
    private static IResult LastPacket(object? packet)
    {
        if (packet is null) return Results.NoContent();
        // Serialized with SettingsApiOpts, so the property is named fields in camelCase and is
        // found on the next line.
        var json = JsonSerializer.SerializeToNode(packet, SettingsApiOpts)!.AsObject();
        // Each property becomes a {key, value} row: {"fields":{"title":"X"}} turns into
        // {"fields":[{"key":"title","value":"X"}]}. Values are deep-cloned because a JsonNode can
        // have only one parent.
        if (json["fields"] is JsonObject fields)
            json["fields"] = new JsonArray(fields.Select(f => (JsonNode)new JsonObject
            {
                ["key"] = f.Key,
                ["value"] = f.Value?.DeepClone(),
            }).ToArray());
        return Results.Json(json);
    }

    private static void RestartWorkers(WorkerController workers)
    {
        // The three restarts are only requested, one after another; the handler does not wait for
        // the workers to come back.
        workers.RequestAudioRestart();
        workers.RequestAutomationRestart();
        workers.RequestDeliveryRestart();
    }
}
