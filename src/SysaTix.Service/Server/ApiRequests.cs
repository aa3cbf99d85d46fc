/*
 * Declares immutable positional records, each bundling the inputs of one request; they hold no
 * logic, and the record type supplies value equality and constructor-set init-only properties.
 */
namespace SysaTix.Service.Server;

internal record MetadataOverrideRequest(string Title, string Artist, string Album, string Category, string Cart);

internal record ProfileSaveRequest(string Description);

internal record TokenDelayRequest(double DelayMs);

internal record MonitorLevelRequest(float LevelDb);

/// <summary>
/// GainDb and On are nullable, so a request can carry either, both or neither.
/// </summary>
internal record MixerLiveRequest(int Channel, float? GainDb, bool? On);

internal record SnifferStartRequest(string BindIp, int Port, bool Tcp, bool Udp);

internal record SnifferAnalyzeFileRequest(string Content);

internal record SnifferSaveRequest(int Port, object Config);

internal record LicenseActivateRequest(string Key);

internal record SettingsBackupRequest(string Label);

internal record RestoreRequest(int BackupId);
