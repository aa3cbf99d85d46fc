/*
 * Sends a license heartbeat naming this station, first after a random start-up wait and then every
 * five minutes until the host stops.
 */
using Microsoft.Extensions.Options;

namespace SysaTix.Service;

/// <summary>
/// Background worker that sends a heartbeat after a short random start-up
/// delay and then every 5 minutes.
/// </summary>
public sealed class HeartbeatWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly LicenseService _license;
    private readonly IOptionsMonitor<SysaTixSettings> _settings;
    private readonly ILogger<HeartbeatWorker> _logger;

    public HeartbeatWorker(
        LicenseService license,
        IOptionsMonitor<SysaTixSettings> settings,
        ILogger<HeartbeatWorker> logger)
    {
        _license   = license;
        _settings  = settings;
        _logger    = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Random.Shared.Next(5, 60) gives a wait of 5 to 59 whole seconds. If the host stops
        // during this wait, the method returns without sending any heartbeat.
        try { await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(5, 60)), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            var station = _settings.CurrentValue;
            // StationName is used when it has text, otherwise Station. Settings are read fresh
            // each round, so a change applies to the next heartbeat.
            var stationName = !string.IsNullOrWhiteSpace(station.StationName) ? station.StationName : station.Station;
            await _license.SendHeartbeatAsync(stationName, stoppingToken);
            // Cancellation during the wait ends the loop instead of throwing out of the service.
            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
