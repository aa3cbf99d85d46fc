/*
 * Runs one delivery pipeline per active mount, each fed by its own subscription to the tokenizer's
 * broadcaster. Each run checks the licence per mount, then either streams over ICY or segments,
 * uploads and optionally copies to S3. Per-mount results are kept by mount name and pushed to hub
 * clients. Streamers and segmenters are kept by subscription id so snapshots can be read while a
 * run is live. Everything a run creates is released in its finally block before the next run
 * starts.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using SysaTix.Core.Models;
using SysaTix.Core.Monitoring;
using SysaTix.Delivery.Encoding;
using SysaTix.Delivery.Segmenting;
using SysaTix.Delivery.Upload;
using SysaTix.Pipeline;
using SysaTix.Service.Hubs;

namespace SysaTix.Service;

/// <summary>The state of one mount, as GET /api/mounts/status reports it.</summary>
public sealed record MountState(bool Ok, string? Error, DateTime? ConnectedAtUtc);

/// <summary>
/// Delivers the delayed audio: every active mount subscribes to the tokenizer's broadcaster and
/// runs an IcyStreamer (Icecast / SHOUTcast) or an HlsSegmenter whose segments go to the mount's
/// host (AisUploader), to S3 and to the Post API. Rebuilt when a restart is requested or the
/// delivery settings change.
/// </summary>
public sealed class DeliveryWorker : BackgroundService
{
    /// <summary>The reconnect delay of the tiers without AdjustableReconnect.</summary>
    private const int FixedReconnectSeconds = 20;

    private readonly IOptionsMonitor<SysaTixSettings> _settings;
    private readonly TokenizerService _tokenizer;
    private readonly WorkerController _workers;
    private readonly LicenseService _license;
    private readonly IHubContext<SysaTixHub, ISysaTixClient> _hub;
    private readonly IEncoderTap _tap;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<DeliveryWorker> _logger;
    /// <summary>
    /// Keyed by mount name, so two mounts with the same name share one entry and the last write
    /// wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, MountState> _status = new();
    /// <summary>
    /// Keyed by the broadcaster subscription id; filled only during a run and emptied in its
    /// finally block, as is the segmenter map below.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IcyStreamer> _icy = new();
    private readonly ConcurrentDictionary<Guid, HlsSegmenter> _hls = new();

    public DeliveryWorker(IOptionsMonitor<SysaTixSettings> settings, TokenizerService tokenizer, WorkerController workers,
        LicenseService license, IHubContext<SysaTixHub, ISysaTixClient> hub, IEncoderTap tap, ILoggerFactory loggerFactory)
    {
        _settings = settings;
        _tokenizer = tokenizer;
        _workers = workers;
        _license = license;
        _hub = hub;
        _tap = tap;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<DeliveryWorker>();

        // S3 on/off, the flip-bit categories and the ICY replacement text are read live; anything
        // else that changes what is built restarts the worker.
        string built = BuildKey(settings.CurrentValue);
        // The closure owns `built`. It is updated before the restart request, so a later
        // notification with the same key requests nothing.
        settings.OnChange(s =>
        {
            string key = BuildKey(s);
            if (key == built) return;
            built = key;
            _workers.RequestDeliveryRestart();
        });
    }

    /// <summary>
    /// Exposes the live concurrent dictionary rather than a copy, so readers see updates as
    /// SetStatus makes them.
    /// </summary>
    public IReadOnlyDictionary<string, MountState> Status => _status;

    /// <summary>
    /// Copied into a list so a caller can enumerate while a run adds to or clears the map.
    /// </summary>
    public IEnumerable<(Guid id, IcyStreamer icy)> IcyStreamerSnapshot() =>
        _icy.Select(p => (p.Key, p.Value)).ToList();

    public IEnumerable<(Guid id, HlsSegmenter seg, string label)> HlsSegmenterSnapshot() =>
        _hls.Select(p => (p.Key, p.Value, p.Value.LedgerLabel)).ToList();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await WorkerController.RunUntilStoppedAsync(() => _workers.DeliveryResetToken, RunOnceAsync, ex =>
        {
            _workers.DeliveryStatus = WorkerStatus.Stopped;
            _logger.LogError(ex, "Delivery failed; retrying in 2 s.");
        }, stoppingToken);
        _workers.DeliveryStatus = WorkerStatus.Stopped;
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        var s = _settings.CurrentValue;
        // Cleared first so mounts refused or removed in an earlier run leave no stale entries.
        _status.Clear();
        var runs = new List<Task>();
        var subscriptions = new List<Guid>();
        var disposables = new List<IDisposable>();
        int icyMounts = 0;
        try
        {
            foreach (var mount in (s.MountPoints ?? []).Where(m => m.Active))
            {
                bool icy = IsIcy(mount);
                // Checked before subscribing, so a refused mount holds no subscription. icyMounts
                // counts only ICY mounts that passed: with two Icecast mounts, the first is
                // checked against SingleMp3Stream (count 0) and the second against MultipleStreams
                // (count 1).
                string? refusal = Refusal(mount, icy, icyMounts);
                if (refusal is not null)
                {
                    _logger.LogWarning("[{Name}] not started: {Reason}", mount.Name, refusal);
                    SetStatus(mount.Name, false, refusal);
                    continue;
                }
                // The id keys the streamer or segmenter maps and is unsubscribed in the finally
                // block.
                var (id, reader) = _tokenizer.Broadcaster.Subscribe();
                subscriptions.Add(id);
                var enc = EncoderConfig(mount, s);
                if (icy)
                {
                    icyMounts++;
                    var streamer = new IcyStreamer(IcyConfig(mount, s, enc), _loggerFactory.CreateLogger<IcyStreamer>());
                    disposables.Add(streamer);
                    // The mount's status comes from the streamer's own callback, not from the run
                    // task.
                    streamer.OnStatusChanged = (ok, error) => SetStatus(mount.Name, ok, error);
                    _icy[id] = streamer;
                    // WithCards hands each token's card to UpdateCard before the streamer receives
                    // the chunk that carries it.
                    runs.Add(RunMountAsync(mount.Name, () => streamer.RunAsync(WithCards(reader, streamer.UpdateCard, ct), ct)));
                }
                else
                {
                    runs.Add(RunMountAsync(mount.Name, () => RunSegmentedAsync(mount, s, enc, id, reader, disposables, ct)));
                }
            }

            _workers.DeliveryStatus = WorkerStatus.Running;
            _logger.LogInformation("Delivery running: {Count} mount(s).", subscriptions.Count);
            // The infinite delay only ends through cancellation, so the run stays up even when
            // every mount has stopped, or when no mount was started.
            await Task.WhenAll(runs.Append(Task.Delay(Timeout.Infinite, ct)));
        }
        finally
        {
            // Subscriptions are dropped first, then the snapshot maps are emptied, then streamers
            // and uploaders are disposed.
            foreach (var id in subscriptions) _tokenizer.Broadcaster.Unsubscribe(id);
            _icy.Clear();
            _hls.Clear();
            foreach (var d in disposables) d.Dispose();
            _workers.DeliveryStatus = WorkerStatus.Restarting;
        }
    }

    /// <summary>A mount that fails (ffmpeg missing or refusing the codec) says why and leaves the others running.</summary>
    private async Task RunMountAsync(string name, Func<Task> run)
    {
        try
        {
            // Cancellation passes through as shutdown. Any other exception is recorded in the
            // mount's status and swallowed, so the other mounts keep running.
            await run();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "[{Name}] delivery stopped.", name);
            SetStatus(name, false, ex.Message);
        }
    }

    /// <summary>Why the tier does not allow this mount, or null when it may run.</summary>
    private string? Refusal(MountPoint mount, bool icy, int icyMountsRunning)
    {
        // Lowercased so that, for example, "MP3" counts as mp3. Because the non-MP3 check comes
        // first, aac on a tier without NonMp3Codecs gets the "MP3 only" message.
        string codec = mount.Codec.ToLowerInvariant();
        string tier = _license.Tier.ToString();
        if (icy && !_license.IsAllowed(LicenseFeature.IcyStreaming))
            return $"Icecast/SHOUTcast streaming is not included in the {tier} licence.";
        if (icy && !_license.IsAllowed(icyMountsRunning == 0 ? LicenseFeature.SingleMp3Stream : LicenseFeature.MultipleStreams))
            return $"The {tier} licence allows one active Icecast/SHOUTcast stream.";
        if (codec != "mp3" && !_license.IsAllowed(LicenseFeature.NonMp3Codecs))
            return $"The {mount.Codec} codec needs a licence above {tier}; {tier} streams MP3 only.";
        if (codec is "aac" or "heaac" && !_license.IsAllowed(LicenseFeature.AacCodec))
            return $"The {mount.Codec} codec is not included in the {tier} licence.";
        return null;
    }

    private static bool IsIcy(MountPoint mount) =>
        mount.Type.Equals("Icecast", StringComparison.OrdinalIgnoreCase)
        || mount.Type.Equals("SHOUTcast", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When the EQ is enabled, the shelf is always switched on. The width and dither flags are
    /// copied from the mount, and no pre-encode stage is set when the EQ is off.
    /// </summary>
    private static FfmpegEncoderConfig EncoderConfig(MountPoint mount, SysaTixSettings s) => new()
    {
        FfmpegPath = s.FfmpegPath,
        Codec = mount.Codec.ToLowerInvariant(),
        Bitrate = mount.Bitrate,
        PreEncode = mount.PreEncodeEq is { Enabled: true } eq
            ? new PreEncodeProcessorConfig
            {
                ShelfEnabled = true, ShelfFreqHz = eq.ShelfFreqHz, ShelfGainDb = eq.ShelfGainDb,
                MsWidthEnabled = eq.MsWidthEnabled, MsBlend = eq.MsBlend, DitherEnabled = eq.DitherEnabled,
            }
            : null,
    };

    /// <summary>
    /// ReconnectDelaySeconds uses the mount's value only with AdjustableReconnect, otherwise 20.
    /// CategoryReplacement reads settings on each call and prefers IcyCategoryReplacement when it
    /// is non-empty, then IcyFlipBitReplacement, then an empty string.
    /// </summary>
    private IcyStreamerConfig IcyConfig(MountPoint mount, SysaTixSettings s, FfmpegEncoderConfig enc) => new()
    {
        Name = mount.Name,
        Host = mount.Host,
        Port = mount.Port,
        MountPoint = mount.Path,
        User = mount.User,
        Password = mount.Pass,
        StationName = s.StationName ?? string.Empty,
        Protocol = mount.Type.Equals("SHOUTcast", StringComparison.OrdinalIgnoreCase) ? IcyProtocol.SHOUTcast : IcyProtocol.Icecast,
        ReconnectDelaySeconds = _license.IsAllowed(LicenseFeature.AdjustableReconnect) ? mount.ReconnectDelaySeconds : FixedReconnectSeconds,
        EncConfig = enc,
        Tap = _tap,
        FlipBitCheck = IsFlipBit,
        CategoryReplacement = () => _settings.CurrentValue is var now && !string.IsNullOrEmpty(now.IcyCategoryReplacement)
            ? now.IcyCategoryReplacement : now.IcyFlipBitReplacement ?? string.Empty,
    };

    /// <summary>Read live, so editing the flip-bit categories does not drop the streams.</summary>
    private bool IsFlipBit(Card card) =>
        (_settings.CurrentValue.FlipBitCategories ?? []).Contains(card.Category, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// AIS / Futuri / HLS: segments of the mount's codec, each uploaded to the mount's host, to S3
    /// when it is on and licensed (then announced to the Post API when MetaApiUrl is set).
    /// </summary>
    private async Task RunSegmentedAsync(MountPoint mount, SysaTixSettings s, FfmpegEncoderConfig enc, Guid id,
        ChannelReader<MarkedPcmChunk> reader, List<IDisposable> disposables, CancellationToken ct)
    {
        // Segment length is clamped to the MountPoint bounds, and a chunk with no card never
        // counts as flip-bit.
        var segmenter = new HlsSegmenter(new HlsSegmenterConfig
        {
            MaxPeriodSeconds = Math.Clamp(mount.SegmentSeconds, MountPoint.MinSegmentSeconds, MountPoint.MaxSegmentSeconds),
            FlipBitCheck = card => card is not null && IsFlipBit(card),
        }, enc, new SegmentNamer(enc.Codec), _loggerFactory.CreateLogger<HlsSegmenter>());
        // The mount's User field serves as RadioId, and the path is stripped of leading and
        // trailing slashes.
        var uploader = new AisUploader(new AisUploaderConfig
        {
            Name = mount.Name,
            Host = mount.Host,
            RadioId = mount.User,
            MountPoint = mount.Path.Trim('/'),
            Password = mount.Pass,
            RetryIntervalSeconds = mount.RetryIntervalSeconds,
            MaxRetries = mount.MaxRetries,
        }, _loggerFactory.CreateLogger<AisUploader>());
        // Only the uploader goes into the run's disposables; the segmenter is recorded in the map
        // for snapshots.
        disposables.Add(uploader);
        _hls[id] = segmenter;

        S3Uploader? s3 = null;
        // With S3 enabled but unlicensed, the mount still segments and uploads to its host. Only
        // the S3 copy is skipped.
        if (s.S3Enabled && !_license.IsAllowed(LicenseFeature.S3Upload))
            _logger.LogWarning("[{Name}] S3 upload is not included in the {Tier} licence.", mount.Name, _license.Tier);
        else if (s.S3Enabled)
        {
            // Created only if S3Enabled is set when the run starts. It gets its config through a
            // factory over the current settings rather than a fixed copy.
            s3 = new S3Uploader(() => S3Config(_settings.CurrentValue), _loggerFactory.CreateLogger<S3Uploader>());
            if (!string.IsNullOrEmpty(s.MetaApiUrl))
            {
                var meta = new MetaApiClient(new MetaApiConfig { Url = s.MetaApiUrl, Station = s.StationName ?? "", ApiKey = s.MetaApiKey ?? "" },
                    _loggerFactory.CreateLogger<MetaApiClient>());
                // Each segment S3 reports as uploaded is announced to the Post API with this run's
                // token.
                s3.OnSegmentUploaded = segment => meta.NotifyAsync(segment, ct);
            }
        }

        // Segmenting runs alongside the loop below, and every card reaches both the segmenter and
        // the uploader.
        var segmenting = segmenter.RunAsync(WithCards(reader, card => { segmenter.UpdateCard(card); uploader.UpdateCard(card); }, ct), ct);
        var s3Run = s3?.RunAsync(ct) ?? Task.CompletedTask;
        // Counts successful host uploads in this run only, so the first segment reported is 1 and
        // the count restarts with the worker.
        int mediaSequence = 0;
        await foreach (var segment in segmenter.Output.Reader.ReadAllAsync(ct))
        {
            // Queued for S3 before and regardless of the host upload result.
            s3?.Enqueue(segment);
            if (await uploader.UploadAsync(segment, ct))
            {
                // Written only on a change to ok, so a run of successes sends one status message.
                // After a failure, the next success writes ok with a new ConnectedAtUtc.
                if (!_status.TryGetValue(mount.Name, out var st) || !st.Ok) SetStatus(mount.Name, true, null);
                await _hub.Clients.All.SegmentUploaded(segment.Name, segment.Data.Length, ++mediaSequence, segment.Codec, segment.Bitrate);
            }
            else
            {
                SetStatus(mount.Name, false, uploader.LastError ?? $"Upload of {segment.Name} failed.");
            }
        }
        // Reached once the segmenter's output ends. Awaiting both tasks lets their exceptions
        // reach RunMountAsync.
        await Task.WhenAll(segmenting, s3Run);
    }

    /// <summary>
    /// An empty bucket falls back to the default of a fresh config, and null keys become empty
    /// strings.
    /// </summary>
    internal static S3UploaderConfig S3Config(SysaTixSettings s) => new()
    {
        Bucket = string.IsNullOrEmpty(s.S3Bucket) ? new S3UploaderConfig().Bucket : s.S3Bucket,
        Region = s.S3Region,
        AccessKey = s.S3AccessKey ?? "",
        SecretKey = s.S3SecretKey ?? "",
        Enabled = s.S3Enabled,
    };

    /// <summary>The chunks of a subscription, with each token's card handed to <paramref name="onCard"/> on the way.</summary>
    private static ChannelReader<MarkedPcmChunk> WithCards(ChannelReader<MarkedPcmChunk> reader, Action<Card> onCard, CancellationToken ct)
    {
        // Unbounded with one reader and one writer, so the pump never waits on the consumer.
        var feed = Channel.CreateUnbounded<MarkedPcmChunk>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        // The pump stops through the token on ReadAllAsync. Its finally completes the feed, so the
        // consumer's loop ends when the source ends or is cancelled.
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var chunk in reader.ReadAllAsync(ct))
                {
                    // Cards are handed on before the chunk is forwarded, so the consumer's card is
                    // current when it reads that chunk.
                    foreach (var token in chunk.Tokens)
                        if (token.Card is { } card) onCard(card);
                    feed.Writer.TryWrite(chunk);
                }
            }
            catch (OperationCanceledException) { }
            finally { feed.Writer.TryComplete(); }
        }, CancellationToken.None);
        return feed.Reader;
    }

    private void SetStatus(string name, bool ok, string? error)
    {
        // ConnectedAtUtc is refreshed on every ok call and cleared on failure.
        _status[name] = new MountState(ok, error, ok ? DateTime.UtcNow : null);
        // Sent without awaiting, so a slow or failing hub never holds up delivery.
        _ = _hub.Clients.All.MountStatus(name, ok, error);
    }

    /// <summary>What delivery is built from; a change of any of these restarts it.</summary>
    private static string BuildKey(SysaTixSettings s) => System.Text.Json.JsonSerializer.Serialize(new
    {
        s.MountPoints, s.StationName, s.FfmpegPath, s.S3Bucket, s.S3Region, s.S3AccessKey, s.S3SecretKey, s.MetaApiUrl, s.MetaApiKey,
    });
}
