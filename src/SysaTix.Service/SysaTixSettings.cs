using SysaTix.Audio.Chain;
using SysaTix.Metadata.Listeners;

namespace SysaTix.Service;

/// <summary>
/// Properties marked Sensitive are masked on redacted export and restored by SentinelPreserver.
/// </summary>
public sealed class SysaTixSettings
{
    // ── Audio source ──

    public string? StationName { get; set; }
    public AudioSourceType AudioSource { get; set; }
    public AudioBackend AudioBackend { get; set; }
    public string? AudioDeviceId { get; set; }

    /// <summary>Multi-channel mixer mode.</summary>
    public bool MixerEnabled { get; set; }

    /// <summary>Ordered list of mixer inputs.</summary>
    public List<MixerChannelSettings> MixerChannels { get; set; } = new();

    /// <summary>
    /// The JockMonitor group is separate from the AudioOutputDeviceId and MonitorLevelDb monitor
    /// below.
    /// </summary>
    public bool JockMonitorEnabled { get; set; }

    /// <summary>Device ID for the local monitor output.</summary>
    public string? JockMonitorDeviceId { get; set; }

    /// <summary>Where the local monitor tap is fed from.</summary>
    public MonitorTapPoint JockMonitorTapPoint { get; set; } = MonitorTapPoint.PreLimiter;

    public bool JockMonitorExclusive { get; set; } = true;

    /// <summary>Monitor output trim, dB.</summary>
    public float JockMonitorLevelDb { get; set; }

    public bool RtpRelayEnabled { get; set; }
    /// <summary>
    /// RtpPort and RtpRelayPort each default to 5004 on their own.
    /// </summary>
    public int RtpPort { get; set; } = 5004;
    public string? RtpRelayHost { get; set; }
    public int RtpRelayPort { get; set; } = 5004;

    // ── Audio monitor (optional side-output to a playback device) ──

    public string? AudioOutputDeviceId { get; set; }

    /// <summary>Monitor output trim, dB.</summary>
    public float MonitorLevelDb { get; set; }

    // ── Metadata ──

    public double TokenDelayMs { get; set; } = 0;
    public string? MetaApiUrl { get; set; }
    /// <summary>
    /// MetaApiKey and the other root secrets must each have a matching branch in
    /// SentinelPreserver.Apply, or a sentinel value is saved verbatim.
    /// </summary>
    [Sensitive] public string? MetaApiKey { get; set; }

    public string? SupportBundleUrl { get; set; }

    // ── S3 archive ──

    public bool S3Enabled { get; set; } = true;
    public string? S3Bucket { get; set; }
    [Sensitive] public string? S3AccessKey { get; set; }
    [Sensitive] public string? S3SecretKey { get; set; }
    /// <summary>
    /// This default applies when the value is absent from the JSON.
    /// </summary>
    public string S3Region { get; set; } = "us-east-1";

    // ── Custom GET/POST listener ──

    public bool PostApiEnabled { get; set; } = true;

    // ── Streaming mounts ──

    public List<MountPoint>? MountPoints { get; set; }

    // ── Category filters ──

    public List<CategoryRewriteRule>? CategoryRewriteRules { get; set; }
    /// <summary>
    /// Null lists mean the setting is unset, which is different from an empty list.
    /// </summary>
    public List<string>? DropCategories { get; set; }
    public List<string>? FlipBitCategories { get; set; }
    public string? IcyCategoryReplacement { get; set; }
    public string? IcyFlipBitReplacement { get; set; }

    // ── Automation ──

    public AutomationSettings Automation { get; set; } = new();

    // ── Custom HTTP listener ──

    public CustomListenerConfig Custom { get; set; } = new();

    // ── Audio DSP chain ──

    public ProcessorSettings Processor { get; set; } = new();

    /// <summary>
    /// Defaults to true, the same fallback LogVerificationSummary uses when the value is missing.
    /// </summary>
    public bool ProcessorEnabled { get; set; } = true;

    // ── GPIO ──

    public GpioSettings Gpio { get; set; } = new();

    // ── Advanced ──

    public double WatchdogThresholdLeftSeconds { get; set; } = 1.0;
    public double WatchdogThresholdRightSeconds { get; set; } = 1.0;
    public bool WatchdogEnabled { get; set; } = true;
    /// <summary>
    /// Bitrate and Codec here are service-wide; each MountPoint has its own values.
    /// </summary>
    public string Bitrate { get; set; } = "48k";
    public string Codec { get; set; } = "aac";
    public string FfmpegPath { get; set; } = "ffmpeg";
    public int CaptureJitterBufferMs { get; set; } = 500;
    /// <summary>
    /// Presumably should not be lower than CaptureJitterBufferMs; nothing here enforces that.
    /// </summary>
    public int CaptureJitterBufferMaxMs { get; set; } = 1500;

    // ── LDR Hub co-feed ──

    public bool LdrEnabled { get; set; }
    [Sensitive] public string? LdrApiKey { get; set; }
    public string? LdrStationId { get; set; }
    public string? LdrUsername { get; set; }
    [Sensitive] public string? LdrPassword { get; set; }
    /// <summary>
    /// Default endpoints apply only when the value is absent from the stored JSON.
    /// </summary>
    public string LdrApiUrl { get; set; } = "http://new.api.ldrhub.com/";
    public string LdrNowPlayingUrl { get; set; } = "http://stations.ldrhub.com/index.php";
    public int LdrHeartbeatIntervalSeconds { get; set; } = 60;

    // ── Station identity ──

    public string Station { get; set; } = string.Empty;

    // ── Monitor (operator-facing toggle) ──

    public MonitorSettings Monitor { get; set; } = new();
}

public sealed class MonitorSettings
{
    /// <summary>
    /// Off by default.
    /// </summary>
    public bool Enabled { get; set; }
}

/// <summary>Per-channel mixer source.</summary>
public sealed class MixerChannelSettings
{
    /// <summary>What this channel reads from.</summary>
    public AudioSourceType Source { get; set; } = AudioSourceType.None;

    /// <summary>
    /// Only relevant for sources that read from a device.
    /// </summary>
    public string? DeviceId { get; set; }

    public string? Name { get; set; }

    /// <summary>Whether this channel is being mixed into the output.</summary>
    public bool On { get; set; } = true;

    /// <summary>Per-channel gain in dB.</summary>
    public float GainDb { get; set; }
}

/// <summary>Automation / cart machine listener configuration.</summary>
public sealed class AutomationSettings
{
    public AutomationType Type { get; set; }

    public string? BindIp { get; set; }

    /// <summary>
    /// Used when the JSON does not set a port.
    /// </summary>
    public int Port { get; set; } = 9999;

    public string? Host { get; set; }

    public bool LocalhostOnly { get; set; }
}

/// <summary>
/// One streaming-destination configuration entry.
/// </summary>
public sealed class MountPoint
{
    /// <summary>Default segmented-output chunk length in seconds.</summary>
    public const int DefaultSegmentSeconds = 10;

    /// <summary>Lower bound for the segment length.</summary>
    public const int MinSegmentSeconds = 2;

    /// <summary>Upper bound for the segment length.</summary>
    public const int MaxSegmentSeconds = 10;

    /// <summary>
    /// SentinelPreserver matches mounts by Name, so renaming a mount counts as adding a new one.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "HLS";
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Path { get; set; } = "/";
    public string User { get; set; } = string.Empty;
    /// <summary>
    /// Masked on redacted export; a sentinel with no matching current Name is blanked and
    /// deactivates the mount.
    /// </summary>
    [Sensitive] public string Pass { get; set; } = string.Empty;
    public string Bitrate { get; set; } = "128k";
    public string Codec { get; set; } = string.Empty;
    public bool Active { get; set; } = true;
    public int RetryIntervalSeconds { get; set; } = 1;
    public int MaxRetries { get; set; } = 10;
    public int ReconnectDelaySeconds { get; set; } = 20;
    /// <summary>
    /// The bounds constants are not applied to this setter.
    /// </summary>
    public int SegmentSeconds { get; set; } = DefaultSegmentSeconds;

    public List<string>? FuturiNodes { get; set; }

    public MountPreEncodeEq? PreEncodeEq { get; set; }
}
