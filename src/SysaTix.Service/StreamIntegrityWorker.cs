/*
 * Runs as a hosted background loop that, when monitoring is enabled, subscribes to the encoder tap
 * and logs one line per packet with its codec, bitrate, kind, index and payload length until
 * shutdown. The subscription id returned by Subscribe is kept so the finally block can release it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SysaTix.Core.Monitoring;

namespace SysaTix.Service;

/// <summary>
/// Reference / development-time subscriber to <see cref="IEncoderTap"/>.
/// Drains every published encoder packet, logs codec / bitrate / kind,
/// index and payload byte count.
/// Proves the tap mechanism works end-to-end.
/// </summary>
public sealed class StreamIntegrityWorker : BackgroundService
{
    private readonly IEncoderTap _tap;
    private readonly IOptionsMonitor<SysaTixSettings> _options;
    private readonly ILogger<StreamIntegrityWorker> _logger;

    public StreamIntegrityWorker(
        IEncoderTap tap,
        IOptionsMonitor<SysaTixSettings> options,
        ILogger<StreamIntegrityWorker> logger)
    {
        _tap = tap;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Read once at startup, so enabling monitoring later has no effect until the worker is
        // started again.
        if (!_options.CurrentValue.Monitor.Enabled)
        {
            _logger.LogInformation("StreamIntegrityWorker disabled (Monitor.Enabled=false).");
            return;
        }

        var reader = _tap.Subscribe(out var sub);
        _logger.LogInformation("StreamIntegrityWorker subscribed to encoder tap (sub={Sub}).", sub);

        try
        {
            // Ends when the channel completes or ct is cancelled; cancellation surfaces as
            // OperationCanceledException, which is caught below.
            await foreach (var pkt in reader.ReadAllAsync(ct))
            {
                _logger.LogInformation(
                    "tap [{Codec}/{Bitrate}] {Kind} idx={Idx} bytes={Bytes}",
                    pkt.Key.Codec, pkt.Key.Bitrate, pkt.Kind, pkt.MonotonicIndex, pkt.Payload.Length);
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown path — fine.
        }
        finally
        {
            // Runs on every exit path, including a logging failure, so the subscription is always
            // released.
            _tap.Unsubscribe(sub);
        }
    }
}
