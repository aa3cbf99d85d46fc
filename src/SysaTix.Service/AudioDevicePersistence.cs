using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;

namespace SysaTix.Service;

/// <summary>
/// Non-fatal, best-effort persistence of the <em>resolved</em> capture device
/// id into the operator override JSON (<c>appsettings.override.json</c> under
/// <c>ContentRootPath</c>). When <c>AudioDeviceId</c> is blank the capture
/// backend picks a device on its own. Persisting the chosen id means every
/// subsequent run boots to the same, explicitly-named device without the
/// operator copying device identity strings by hand.
///
/// Scope is strictly first-run: <c>PersistAsync</c> returns immediately when
/// <c>settings.CurrentValue.AudioDeviceId</c> (primary) or
/// <c>MixerChannels[i].DeviceId</c> is already non-blank — we never silently
/// overwrite an operator-set value. A failed write is logged (warning) but
/// never throws out of the audio path; audio runs fine without being pinned.
/// </summary>
public sealed class AudioDevicePersistence
{
    private readonly IOptionsMonitor<SysaTixSettings> _settings;
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<AudioDevicePersistence> _logger;

    public AudioDevicePersistence(IOptionsMonitor<SysaTixSettings> settings,
                                  IWebHostEnvironment env,
                                  ILogger<AudioDevicePersistence> logger)
    {
        _settings = settings;
        _env      = env;
        _logger   = logger;
    }

    /// <summary>Persists the resolved primary device id. No-op if the operator
    /// has already set <c>SysaTix:AudioDeviceId</c> in any layer.</summary>
    public Task PersistPrimaryAsync(string deviceId)
        => PersistAsync(
            () => !string.IsNullOrEmpty(_settings.CurrentValue.AudioDeviceId),
            "primary",
            root => PatchPath(root, ["SysaTix", "AudioDeviceId"], deviceId));

    /// <summary>Persists the resolved id into <c>SysaTix:MixerChannels[idx]:DeviceId</c>.
    /// No-op if already set. The channel list is padded as needed to reach the index.</summary>
    public Task PersistMixerChannelAsync(int idx, string deviceId)
        => PersistAsync(
            () =>
            {
                var s = _settings.CurrentValue;
                // The Count check comes first so a list shorter than idx counts as not set instead
                // of throwing; the padding in PatchMixerChannel covers that case.
                return s.MixerChannels.Count > idx
                    && !string.IsNullOrEmpty(s.MixerChannels[idx].DeviceId);
            },
            $"mixer[{idx}]",
            root => PatchMixerChannel(root, idx, deviceId));

    /// <summary>
    /// Shared guard + write. <paramref name="isAlreadySet"/> is evaluated
    /// against the <i>live</i> settings snapshot so a value pinned by the
    /// operator at any layer is never clobbered.
    /// </summary>
    private async Task PersistAsync(
        Func<bool> isAlreadySet,
        string scope,
        Action<JsonObject> mutate)
    {
        // The guard runs before any file access, so an operator-set value costs no disk write and
        // is never overwritten.
        if (isAlreadySet())
        {
            _logger.LogDebug("Skip persisting {Scope} device id — operator value already set.", scope);
            return;
        }

        var path = Path.Combine(_env.ContentRootPath, Program.OverrideFileName);
        try
        {
            // The mutate delegate only adds or replaces the targeted leaf, so other keys in the
            // override file are kept as they are.
            await OverrideJsonStore.PatchAsync(path, mutate);
            _logger.LogInformation("Persisted resolved {Scope} device id to override.json.", scope);
        }
        catch (Exception ex)
        {
            // Every exception is swallowed after logging, so a read-only content root or a
            // malformed override file never stops capture.
            _logger.LogWarning(ex, "Failed to persist {Scope} device id (non-fatal — audio still runs).", scope);
        }
    }

    // ---- structural JsonNode helpers ----

    private static JsonObject EnsureObject(JsonObject parent, string key)
        => parent[key] as JsonObject ?? (JsonObject)(parent[key] = new JsonObject());

    private static void PatchPath(JsonObject root, string[] keys, string value)
    {
        var node = root;
        // Walks every key but the last, creating missing objects. For ["SysaTix",
        // "AudioDeviceId"] that yields {"SysaTix"...} only at the first level, then the
        // leaf is set on it.
        for (var i = 0; i < keys.Length - 1; i++)
            node = EnsureObject(node, keys[i]);
        node[keys[^1]] = value;   // implicit string conversion -> JsonValue
    }

    /// <summary>Pads the channel list with blank entries if needed, then sets
    /// the index-scoped DeviceId leaf. Every other leaf under
    /// <c>SysaTix:MixerChannels[idx]</c> is left exactly as the operator
    /// wrote it — this is a pure union merge.</summary>
    private static void PatchMixerChannel(JsonObject root, int idx, string deviceId)
    {
        var section = EnsureObject(root, "SysaTix");
        // A missing MixerChannels node, or one that is not an array, is replaced with an empty
        // array.
        var channels = section["MixerChannels"] as JsonArray ?? new JsonArray();
        section["MixerChannels"] = channels;

        // Padding with empty objects keeps array positions matched to channel indexes. For idx 3
        // on a two-entry array, entries 2 and 3 are added.
        while (channels.Count <= idx)
            channels.Add(new JsonObject());

        // A null or non-object slot, such as a bare string, is replaced so DeviceId has an object
        // to live on.
        if (channels[idx] is not JsonObject entry)
            channels[idx] = entry = new JsonObject();

        entry["DeviceId"] = deviceId;
    }
}
