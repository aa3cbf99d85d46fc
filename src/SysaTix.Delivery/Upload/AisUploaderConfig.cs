/*
 * Settings for one uploader: host, radio and mount paths, source password, and retry pacing.
 */
namespace SysaTix.Delivery.Upload;

public sealed record AisUploaderConfig
{
    public string Name { get; init; } = string.Empty;
    public string Host { get; init; } = string.Empty;
    public string RadioId { get; init; } = string.Empty;
    public string MountPoint { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public int RetryIntervalSeconds { get; init; } = 1;
    /// <summary>
    /// Retries follow the first try, so 10 allows eleven attempts per segment.
    /// </summary>
    public int MaxRetries { get; init; } = 10;
}
