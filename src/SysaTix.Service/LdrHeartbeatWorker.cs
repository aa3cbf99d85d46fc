using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SysaTix.Service;

/// <summary>
/// Keepalive for the LDR HeartBeat transport. Every LdrHeartbeatIntervalSeconds it asks
/// LdrPusher to send a heartbeat; LdrPusher owns the log.
/// </summary>
public sealed class LdrHeartbeatWorker : BackgroundService
{
	private readonly LdrPusher _pusher;
	private readonly IOptionsMonitor<SysaTixSettings> _options;
	private readonly ILogger<LdrHeartbeatWorker> _logger;

	private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(20);

	// LDR disabled or heartbeat set to 0 → keepalive is off; re-check settings this often.
	private static readonly TimeSpan FallbackPoll = TimeSpan.FromSeconds(15);

	public LdrHeartbeatWorker(LdrPusher pusher, IOptionsMonitor<SysaTixSettings> options,
		ILogger<LdrHeartbeatWorker> logger)
	{
		_pusher = pusher;
		_options = options;
		_logger = logger;
	}

	protected override async Task ExecuteAsync(CancellationToken ct)
	{
		// Cancellation during the startup wait ends the worker before any heartbeat is sent.
		try { await Task.Delay(StartupDelay, ct); } catch (OperationCanceledException) { return; }
		while (!ct.IsCancellationRequested)
		{
			// Settings are re-read on every pass, so changes to LdrEnabled or the interval apply
			// from the next tick without a restart.
			SysaTixSettings s = _options.CurrentValue;
			TimeSpan interval = s.LdrEnabled && s.LdrHeartbeatIntervalSeconds > 0
				? TimeSpan.FromSeconds(s.LdrHeartbeatIntervalSeconds)
				: FallbackPoll;

			if (s.LdrEnabled && s.LdrHeartbeatIntervalSeconds > 0)
			{
				// A failed heartbeat is logged and the loop keeps running, so one fault does not
				// stop later ticks.
				try { await _pusher.HeartbeatAsync(ct); }
				catch (Exception ex) { _logger.LogWarning(ex, "LDR heartbeat tick faulted."); }
			}

			// With keepalive off, this waits FallbackPoll (15 s) before checking settings again.
			try { await Task.Delay(interval, ct); }
			catch (OperationCanceledException) { break; }
		}
	}
}
