using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace SysaTix.Desktop.Services;

// Shapes the engine sends and takes (JSON camelCase), as EngineClient and the views read them.

/// <summary>GET /api/version.</summary>
public sealed record VersionInfo(string Current, string? Latest, bool UpdateAvailable, string DownloadUrl);

/// <summary>
/// One streaming destination, field for field the engine's MountPoint. PreEncodeEq is carried
/// through untouched, so a PUT of the mount list keeps each mount's pre-encode EQ.
/// </summary>
public sealed class MountInfo
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "HLS";
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Path { get; set; } = "/";
    public string User { get; set; } = string.Empty;
    public string Pass { get; set; } = string.Empty;
    public string Bitrate { get; set; } = "128k";
    public string Codec { get; set; } = string.Empty;
    public bool Active { get; set; } = true;
    public int RetryIntervalSeconds { get; set; } = 1;
    public int MaxRetries { get; set; } = 10;
    public int ReconnectDelaySeconds { get; set; } = 20;
    public int SegmentSeconds { get; set; } = 10;
    public List<string>? FuturiNodes { get; set; }
    public JsonObject? PreEncodeEq { get; set; }
}

/// <summary>One value of GET /api/mounts/status, keyed by mount name.</summary>
public sealed record MountStatusEntry(bool Ok, string? Error, DateTime? ConnectedAtUtc);

/// <summary>GET /api/workers.</summary>
public sealed class WorkerStatusDto
{
    public bool AudioRunning { get; set; }
    public bool AutomationRunning { get; set; }
    public bool DeliveryRunning { get; set; }
}

/// <summary>GET /api/license.</summary>
public sealed record LicenseInfo(string Tier, int TrialDaysRemaining, bool IsExpired, string? Key, bool ShouldNag);

/// <summary>One entry of GET /api/profiles (the engine's ProfileSummary).</summary>
public sealed record ProfileSummaryDto(string Name, string? Description, DateTime CreatedAt);

/// <summary>Hub NowPlaying card; every field may be missing.</summary>
public sealed record NowPlayingDto(
    string? Title,
    string? Artist,
    string? Album,
    string? Publisher,
    string? Category,
    string? AlbumArtUrl,
    string? BuyLink);

/// <summary>
/// Hub ProcessorMetrics, in the order of its 17 wire arguments (BandGr and BandGated take four
/// each). AgcGated has no wire slot and stays false.
/// </summary>
public sealed record ProcessorMetricsDto(
    float InL, float InR,
    float MomentaryLufs, float ShortTermLufs, float IntegratedLufs,
    float GainReductionDb, float AgcGainDb,
    float[] BandGr, bool[] BandGated,
    int ClipsRepaired, bool IsWarmingUp)
{
    public bool AgcGated { get; init; }
}

/// <summary>One cloud settings backup (the engine's LicenseService.SettingsBackupInfo).</summary>
public sealed record CloudBackupSummary(int Id, DateTime CreatedAt, string? Label);

/// <summary>GET /api/license/settings/backups.</summary>
public sealed record CloudBackupsListResponse(List<CloudBackupSummary>? Backups);

/// <summary>GET /api/categories.</summary>
public sealed class CategoriesDto
{
    public List<string> Seen { get; set; } = new();
    public List<string> FlipBit { get; set; } = new();
}

/// <summary>One capture or render device.</summary>
public sealed record AudioDevice(string Id, string Name);
