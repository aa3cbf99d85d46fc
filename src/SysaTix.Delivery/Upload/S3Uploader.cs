/*
 * Uploads encoded segments to S3, holding them in a bounded in-memory queue of 500 and spilling to
 * files in a spool directory when that queue is full or on shutdown. A single loop in RunCoreAsync
 * takes the next in-memory segment, or else the oldest spooled file, and retries its upload with
 * exponential backoff until it succeeds, pausing while uploading is disabled. Upload settings are
 * re-read from a delegate on every attempt, and the S3 client is cached until region or keys
 * change. Callers learn of retry-state transitions and finished uploads through the two callbacks.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System.Net;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SysaTix.Delivery.Encoding;
using SysaTix.Delivery.Segmenting;

namespace SysaTix.Delivery.Upload;

public sealed class S3Uploader
{
    /// <summary>
    /// Invoked on every enable check and every upload, so live config edits apply to the next
    /// attempt.
    /// </summary>
    private readonly Func<S3UploaderConfig> _configSource;
    /// <summary>
    /// Taken once at construction; only the spool directory and spool size limit are read from it.
    /// </summary>
    private readonly S3UploaderConfig _config;
    private readonly ILogger<S3Uploader> _logger;
    private readonly Channel<Segment> _queue = Channel.CreateBounded<Segment>(
        new BoundedChannelOptions(500)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true
        });
    private readonly Lock _spoolLock = new();
    /// <summary>
    /// -1 means the spool size has not been measured yet; EnsureSpoolSizeLocked fills it in on the
    /// first spill.
    /// </summary>
    private long _spoolBytes = -1;
    // Client is kept across segments and only rebuilt when credentials/region
    // actually change — a new AmazonS3Client per upload leaks its HTTP pool.
    private IAmazonS3? _s3;
    /// <summary>
    /// Compared by value as a tuple; any change in region, access key or secret key forces a new
    /// client.
    /// </summary>
    private (string Region, string Key, string Secret) _clientKey;
    private DateTime _lastSpoolFullLog;
    /// <summary>
    /// Lets OnRetryStateChanged fire only when the state flips, not on every failed attempt.
    /// </summary>
    private volatile bool _isRetrying;
    private bool _pausedLogged;
    /// <summary>
    /// Starts at the default DateTime, so the first credentials error is always logged.
    /// </summary>
    private DateTime _lastCredsLog;

    public Func<Segment, Task>? OnSegmentUploaded { get; set; }
    public Action<bool>? OnRetryStateChanged { get; set; }

    public S3Uploader(S3UploaderConfig config, ILogger<S3Uploader> logger)
        : this(() => config, logger) { }

    public S3Uploader(Func<S3UploaderConfig> configSource, ILogger<S3Uploader> logger)
    {
        _configSource = configSource;
        _config = configSource();
        _logger = logger;
    }

    /// <summary>
    /// Explicit keys are used only when both are non-empty; otherwise the SDK's own credential
    /// resolution applies. The old client is disposed only after the new one is built.
    /// </summary>
    private IAmazonS3 ClientFor(S3UploaderConfig cfg)
    {
        var key = (cfg.Region, cfg.AccessKey, cfg.SecretKey);
        if (_s3 is not null && key == _clientKey)
            return _s3;
        var region = RegionEndpoint.GetBySystemName(cfg.Region);
        var client = !string.IsNullOrEmpty(cfg.AccessKey) && !string.IsNullOrEmpty(cfg.SecretKey)
            ? new AmazonS3Client(cfg.AccessKey, cfg.SecretKey, region)
            : new AmazonS3Client(region);
        // Rebuild on a region/key change and say so.
        if (_s3 is not null)
            _logger.LogInformation("S3 region/credentials changed; rebuilt S3 client ({Region}).", cfg.Region);
        _s3?.Dispose();
        _s3 = client;
        _clientKey = key;
        return client;
    }

    /// <summary>
    /// Never waits: with 500 segments already queued, the new one goes straight to disk.
    /// </summary>
    public void Enqueue(Segment segment)
    {
        // Drop-oldest semantics would atomically replace, but try-write then
        // spill-to-disk keeps continuity for short S3 outages.
        if (!_queue.Writer.TryWrite(segment))
            Spill(segment);
    }

    /// <summary>
    /// Cancellation ends the loop quietly; the finally then moves whatever is still queued to the
    /// spool so it can be uploaded on a later run.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await RunCoreAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
        finally
        {
            while (_queue.Reader.TryRead(out var pending))
                Spill(pending);
        }
    }

    // Uploading disabled → hold. Chunks stay in the bounded queue (or spill
    // to disk) and upload the moment S3 is turned back on.
    private async Task<bool> WaitWhileDisabledAsync(CancellationToken ct)
    {
        // Returns true after a 5 second wait so callers loop back and check again; cancellation
        // during the wait throws.
        if (_configSource().Enabled)
        {
            _pausedLogged = false;
            return false;
        }
        // Logs once per disabled period; the flag resets as soon as uploading is enabled again.
        if (!_pausedLogged)
        {
            _pausedLogged = true;
            _logger.LogInformation("S3 upload is disabled; holding queued/spooled segments until it is re-enabled.");
        }
        await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        return true;
    }

    private async Task RunCoreAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (await WaitWhileDisabledAsync(ct).ConfigureAwait(false)) continue;
            string? spoolPath = null;
            Segment segment;
            // The in-memory queue is always served first; spooled files are taken only when it is
            // empty.
            if (_queue.Reader.TryRead(out var next))
            {
                segment = next;
            }
            else if (TryTakeSpooled(out var fromDisk, out spoolPath))
            {
                segment = fromDisk;
            }
            else
            {
                // Nothing queued and nothing spooled: sleep until a segment is written, then go
                // round to pick it up.
                if (!await _queue.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                    return;
                continue;
            }

            int attempt = 0;
            bool uploaded = false;
            while (!ct.IsCancellationRequested)
            {
                // Disabled mid-retry: stop burning doomed attempts (and their
                // failure logs / UI toggles); the flag is never stuck on.
                try
                {
                    // Resetting attempt means backoff restarts at 1 second once uploading is
                    // enabled again.
                    if (await WaitWhileDisabledAsync(ct).ConfigureAwait(false))
                    {
                        attempt = 0;
                        continue;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                if (await TryPutAudioAsync(segment, ct).ConfigureAwait(false))
                {
                    uploaded = true;
                    if (_isRetrying)
                    {
                        _isRetrying = false;
                        OnRetryStateChanged?.Invoke(false);
                    }
                    break;
                }
                else
                {
                    if (!_isRetrying)
                    {
                        _isRetrying = true;
                        OnRetryStateChanged?.Invoke(true);
                    }
                }
                // Delay is 2 to the power of the attempt, capped at exponent 8: attempts 0, 1, 2
                // wait 1, 2, 4 seconds, and attempt 8 and later wait 256 seconds, so the 300 cap
                // is never reached.
                int delay = Math.Min(300, 1 << Math.Min(attempt++, 8));
                _logger.LogWarning("S3 retry in {Delay}s for {Name}.", delay, segment.Name);
                try { await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }

            // Reaching here without an upload means cancellation. A spooled segment's file is left
            // in place; an in-memory one is written to the spool. Either way the outer loop ends.
            if (!uploaded)
            {
                // Spooled segments get retried next pass (the DeleteSpooled is
                // skipped); in-memory ones spill.
                if (spoolPath is not null) break; // keep the spooled file, retry next pass
                Spill(segment);
                break;
            }
            // The spooled file is deleted only after a confirmed upload, so a crash mid-upload
            // leaves it for the next pass.
            if (spoolPath is not null) DeleteSpooled(spoolPath);

            if (OnSegmentUploaded is not null)
            {
                // A failing callback is only logged; the segment still counts as uploaded and is
                // not retried.
                try { await OnSegmentUploaded(segment).ConfigureAwait(false); }
                catch (Exception ex) { _logger.LogWarning(ex, "Post API notify failed for {Name}.", segment.Name); }
            }
            spoolPath = null;
        }
    }

    /// <summary>
    /// Without a spool directory the segment is dropped. The file name is Codec~Name, which
    /// TryTakeSpooled splits at the first '~'.
    /// </summary>
    private void Spill(Segment segment)
    {
        var dir = _config.SpoolDirectory;
        if (string.IsNullOrEmpty(dir))
        {
            _logger.LogError("S3 queue full and no spool directory configured; segment {Name} lost.", segment.Name);
            return;
        }
        try
        {
            lock (_spoolLock)
            {
                EnsureSpoolSizeLocked(dir);
                // With the 10 GiB default and the spool 100 KB short of it, a 200 KB segment is
                // discarded.
                if (_spoolBytes + segment.Data.Length > _config.MaxSpoolBytes)
                {
                    // Logged at most once a minute while the spool stays full.
                    if (DateTime.UtcNow - _lastSpoolFullLog > TimeSpan.FromMinutes(1))
                    {
                        _lastSpoolFullLog = DateTime.UtcNow;
                        _logger.LogError("S3 spool full ({Bytes} bytes at {Dir}); discarding segment {Name}.", _spoolBytes, dir, segment.Name);
                    }
                    return;
                }
                var path = Path.Combine(dir, $"{segment.Codec}~{segment.Name}");
                File.WriteAllBytes(path, segment.Data);
                _spoolBytes += segment.Data.Length;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to spool S3 segment {Name}; segment lost.", segment.Name);
        }
    }

    /// <summary>
    /// Picks the oldest file by creation time without removing it. "aac~seg1.aac" yields codec aac
    /// and name seg1.aac; a name with no '~' or a leading '~' keeps the whole name and defaults the
    /// codec to aac. Only codec, name and data are restored on the segment.
    /// </summary>
    private bool TryTakeSpooled(out Segment segment, out string? path)
    {
        segment = null!;
        path = null;
        var dir = _config.SpoolDirectory;
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return false;
        try
        {
            var oldest = new DirectoryInfo(dir).EnumerateFiles()
                .OrderBy(f => f.CreationTimeUtc)
                .FirstOrDefault();
            if (oldest is null)
                return false;
            var idx = oldest.Name.IndexOf('~');
            segment = new Segment
            {
                Codec = idx > 0 ? oldest.Name[..idx] : "aac",
                Name = idx > 0 ? oldest.Name[(idx + 1)..] : oldest.Name,
                Data = File.ReadAllBytes(oldest.FullName)
            };
            path = oldest.FullName;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read S3 spool at {Dir}.", dir);
            return false;
        }
    }

    private void DeleteSpooled(string path)
    {
        try
        {
            lock (_spoolLock)
            {
                // Length is read before deleting so the running spool total can be reduced; it is
                // kept at zero or above.
                var len = new FileInfo(path).Length;
                File.Delete(path);
                if (_spoolBytes >= 0) _spoolBytes = Math.Max(0, _spoolBytes - len);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete spooled S3 segment {Path}.", path);
        }
    }

    /// <summary>
    /// Scans the directory only once; after that the total is kept up to date by Spill and
    /// DeleteSpooled.
    /// </summary>
    private void EnsureSpoolSizeLocked(string dir)
    {
        if (_spoolBytes >= 0) return;
        // Creates the directory so the first spill can write into it.
        Directory.CreateDirectory(dir);
        _spoolBytes = new DirectoryInfo(dir).EnumerateFiles().Sum(f => f.Length);
    }

    /// <summary>
    /// Turns every failure, cancellation included, into false so the caller's retry loop handles
    /// it.
    /// </summary>
    private async Task<bool> TryPutAudioAsync(Segment segment, CancellationToken ct)
    {
        var contentType = CodecInfo.ContentType(segment.Codec);
        try
        {
            if (!await PutObjectAsync(segment.Name, segment.Data, contentType, ct).ConfigureAwait(false))
                return false;
            _logger.LogInformation("S3 audio {Name} ({Bytes} bytes).", segment.Name, segment.Data.Length);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Amazon.Runtime.AmazonClientException cex)
            when (cex.Message.StartsWith("Failed to resolve AWS credentials", StringComparison.Ordinal))
        {
            // No creds are configured at all (enabled, but AccessKey/SecretKey
            // are empty) — say so once per 10 min instead of a flood.
            if (DateTime.UtcNow - _lastCredsLog > TimeSpan.FromMinutes(10))
            {
                // The SDK reports missing credentials only by message text, so the filter matches
                // its prefix; the error is logged at most once every 10 minutes.
                _lastCredsLog = DateTime.UtcNow;
                _logger.LogError("S3 upload has no credentials: the S3 access key or secret key is empty. " +
                                 "Enter both in Upload → S3 and press Save. Holding {Name} until then.", segment.Name);
            }
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "S3 audio upload failed for {Name}.", segment.Name);
            return false;
        }
    }

    private async Task<bool> PutObjectAsync(string key, byte[] data, string contentType, CancellationToken ct)
    {
        // Always reads the CURRENT config: editing a live outlet's S3 settings
        // in the UI must take effect on the next segment.
        var cfg = _configSource();
        // Built from the same config snapshot as the request, so bucket and credentials always
        // agree.
        var s3 = ClientFor(cfg);
        using var body = new MemoryStream(data);
        try
        {
            var request = new PutObjectRequest
            {
                BucketName = cfg.Bucket,
                Key = key,
                InputStream = body,
                ContentType = contentType,
                // The body is already in memory: sign it whole rather than as aws-chunked, which
                // S3-compatible stores such as s3rver would keep verbatim.
                UseChunkEncoding = false
            };
            await s3.PutObjectAsync(request, ct).ConfigureAwait(false);
            return true;
        }
        catch (AmazonS3Exception s3Ex) when (s3Ex.StatusCode == HttpStatusCode.Forbidden)
        {
            // Rethrown, so TryPutAudioAsync also logs its general warning and returns false.
            _logger.LogError("S3 403 Forbidden on {Key}. Check credentials/bucket policy.", key);
            throw;
        }
    }
}
