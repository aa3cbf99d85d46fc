using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace SysaTix.Delivery.Encoding;

/// <summary>
/// Runs ffmpeg as a child process: 16-bit little-endian stereo PCM goes in on stdin, the configured
/// codec comes out on stdout and is handed on as whole codec frames (ADTS frames for aac/heaac, MPEG
/// audio frames for mp3, Ogg pages for ogg, opus and flac) on <see cref="Output"/>, so a consumer
/// that cuts between items never splits a frame.
/// </summary>
public sealed class FfmpegEncoder : IDisposable
{
    private readonly FfmpegEncoderConfig _config;
    private readonly ILogger<FfmpegEncoder> _logger;
    private readonly Channel<byte[]> _output = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    private Process? _proc;
    private Stream? _stdin;
    private Task _readTask = Task.CompletedTask;
    private volatile string? _lastError;

    /// <summary>Encoded frames; completed when ffmpeg's stdout ends.</summary>
    public ChannelReader<byte[]> Output => _output.Reader;

    public FfmpegEncoder(FfmpegEncoderConfig config, ILogger<FfmpegEncoder> logger)
    {
        _config = config;
        _logger = logger;
    }

    public void Start()
    {
        var psi = new ProcessStartInfo(_config.FfmpegPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var a in Arguments()) psi.ArgumentList.Add(a);

        _proc = new Process { StartInfo = psi };
        _proc.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            _lastError = e.Data;
            _logger.LogError("ffmpeg ({Codec}): {Line}", _config.Codec, e.Data);
        };
        _proc.Start();
        _proc.BeginErrorReadLine();
        _stdin = _proc.StandardInput.BaseStream;
        _readTask = Task.Run(ReadLoopAsync);
        _logger.LogInformation("ffmpeg started: {Codec} {Bitrate} (pid {Pid}).", _config.Codec, _config.Bitrate, _proc.Id);
    }

    private List<string> Arguments()
    {
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error",
            "-f", "s16le", "-ar", _config.SampleRate.ToString(), "-ac", "2", "-i", "pipe:0"
        };
        string[] codec = _config.Codec.ToLowerInvariant() switch
        {
            "aac"   => ["-c:a", "aac", "-b:a", _config.Bitrate, "-f", "adts"],
            // Needs an ffmpeg built with libfdk_aac; without it ffmpeg's error is logged and
            // reported by WriteAsync, nothing is substituted.
            "heaac" => ["-c:a", "libfdk_aac", "-profile:a", "aac_he", "-b:a", _config.Bitrate, "-f", "adts"],
            "mp3"   => ["-c:a", "libmp3lame", "-b:a", _config.Bitrate, "-id3v2_version", "0", "-write_xing", "0", "-f", "mp3"],
            "ogg"   => ["-c:a", "libvorbis", "-b:a", _config.Bitrate, "-f", "ogg"],
            "opus"  => ["-c:a", "libopus", "-b:a", _config.Bitrate, "-f", "ogg"],
            "flac"  => ["-c:a", "flac", "-f", "ogg"],
            _ => throw new NotSupportedException($"Unknown codec '{_config.Codec}'.")
        };
        args.AddRange(codec);
        args.AddRange(["-flush_packets", "1", "pipe:1"]);
        return args;
    }

    public Task WriteAsync(byte[] pcm, CancellationToken ct) => WriteAsync(pcm, 0, pcm.Length, ct);

    public async Task WriteAsync(byte[] buf, int offset, int count, CancellationToken ct)
    {
        try
        {
            await _stdin!.WriteAsync(buf.AsMemory(offset, count), ct).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            // ffmpeg has quit: let its stderr drain so the error names ffmpeg's own reason.
            using (var wait = new CancellationTokenSource(2000))
                try { await _proc!.WaitForExitAsync(wait.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
            throw new IOException($"ffmpeg is not accepting input: {_lastError ?? ex.Message}", ex);
        }
    }

    /// <summary>
    /// Closes stdin so ffmpeg encodes what it holds and exits, then waits until all of its output
    /// is in <see cref="Output"/>.
    /// </summary>
    public async Task FlushAsync()
    {
        try { _stdin?.Close(); }
        catch (IOException) { } // ffmpeg already gone
        await _readTask.ConfigureAwait(false);
    }

    private async Task ReadLoopAsync()
    {
        var stdout = _proc!.StandardOutput.BaseStream;
        // Large enough for the largest Ogg page (65,307 bytes) plus a read.
        var buf = new byte[1 << 17];
        int filled = 0;
        try
        {
            int n;
            while ((n = await stdout.ReadAsync(buf.AsMemory(filled)).ConfigureAwait(false)) > 0)
            {
                filled += n;
                int start = 0;
                while (start < filled)
                {
                    int len = FrameLength(buf, start, filled);
                    if (len == 0) break;              // frame not complete yet
                    if (len < 0) { start++; continue; } // no frame starts here: resync
                    _output.Writer.TryWrite(buf.AsSpan(start, len).ToArray());
                    start += len;
                }
                filled -= start;
                Buffer.BlockCopy(buf, start, buf, 0, filled);
            }
            await _proc.WaitForExitAsync().ConfigureAwait(false);
            if (_proc.ExitCode != 0)
                _logger.LogError("ffmpeg ({Codec}) exited with code {Code}: {Err}", _config.Codec, _proc.ExitCode, _lastError);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _logger.LogWarning("ffmpeg ({Codec}) output ended: {Err}", _config.Codec, ex.Message);
        }
        finally
        {
            _output.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Length of the codec frame starting at <paramref name="i"/>: 0 when more bytes are needed,
    /// -1 when no frame header starts there.
    /// </summary>
    private int FrameLength(byte[] b, int i, int end)
    {
        switch (_config.Codec.ToLowerInvariant())
        {
            case "aac" or "heaac":
                // ADTS: 12-bit syncword, 13-bit frame length in header bytes 3 to 5.
                if (end - i < 7) return 0;
                if (b[i] != 0xFF || (b[i + 1] & 0xF6) != 0xF0) return -1;
                int adts = ((b[i + 3] & 0x03) << 11) | (b[i + 4] << 3) | (b[i + 5] >> 5);
                return adts < 7 ? -1 : end - i < adts ? 0 : adts;

            case "mp3":
                // MPEG audio Layer III: 11-bit sync, then version, bitrate, rate and padding.
                if (end - i < 4) return 0;
                if (b[i] != 0xFF || (b[i + 1] & 0xE0) != 0xE0 || ((b[i + 1] >> 1) & 3) != 1) return -1;
                int version = (b[i + 1] >> 3) & 3, brIdx = b[i + 2] >> 4, srIdx = (b[i + 2] >> 2) & 3;
                if (version == 1 || brIdx is 0 or 15 || srIdx == 3) return -1;
                bool mpeg1 = version == 3;
                int kbps = (mpeg1 ? Mpeg1Kbps : Mpeg2Kbps)[brIdx];
                int rate = Mp3Rates[srIdx] >> (mpeg1 ? 0 : version == 2 ? 1 : 2);
                int mp3 = (mpeg1 ? 144 : 72) * kbps * 1000 / rate + ((b[i + 2] >> 1) & 1);
                return end - i < mp3 ? 0 : mp3;

            default:
                // Ogg page: "OggS", 27-byte header, segment table, then the segments.
                if (end - i < 27) return 0;
                if (b[i] != 'O' || b[i + 1] != 'g' || b[i + 2] != 'g' || b[i + 3] != 'S') return -1;
                int segs = b[i + 26];
                if (end - i < 27 + segs) return 0;
                int page = 27 + segs;
                for (int s = 0; s < segs; s++) page += b[i + 27 + s];
                return end - i < page ? 0 : page;
        }
    }

    private static readonly int[] Mpeg1Kbps = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mpeg2Kbps = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
    private static readonly int[] Mp3Rates = [44100, 48000, 32000];

    /// <summary>Ends ffmpeg if it is still running.</summary>
    public void Dispose()
    {
        try
        {
            if (_proc is { HasExited: false }) _proc.Kill();
        }
        catch (InvalidOperationException) { }
        _proc?.Dispose();
    }
}
