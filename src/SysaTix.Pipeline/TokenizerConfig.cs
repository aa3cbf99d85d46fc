/*
 * Settings for TokenizerService in seconds: audio held before output, the token delay, the
 * pending-token timeout, and the two watchdog proximity thresholds.
 */
using SysaTix.Core.Models;

namespace SysaTix.Pipeline;

public sealed record TokenizerConfig
{
    public PcmFormat Format { get; init; } = PcmFormat.Default;
    public double MinBufferSeconds { get; init; } = 1.0;
    public double TokenDelaySeconds { get; init; } = 1.0;
    public double TokenTimeoutSeconds { get; init; } = 0.5;
    public bool WatchdogEnabled { get; init; } = true;
    public double WatchdogThresholdLeft { get; init; } = 1.0;
    public double WatchdogThresholdRight { get; init; } = 1.0;
}
