using System.Globalization;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;
using SysaTix.Delivery.Encoding;
using SysaTix.Pipeline;

namespace SysaTix.Delivery.Segmenting;

/// <summary>
/// Feeds PCM into an FFmpeg encoder and cuts the encoded output into segments when a valid token
/// asks for a cut (after the minimum length) or when the maximum length is reached.
/// </summary>
public sealed class HlsSegmenter
{
    private readonly HlsSegmenterConfig _config;
    private readonly FfmpegEncoderConfig _encConfig;
    private readonly SegmentNamer _namer;
    private readonly ILogger<HlsSegmenter> _logger;
    private FfmpegEncoder? _encoder;
    private double _currentSegmentStartTime;
    private double _currentSegmentBytes;
    private Token? _currentToken;
    private bool _flushRequested;
    private volatile Card? _currentCard;
    private long _lastConsumedSeq;
    private long _consumed;
    private long _gaps;

    public void UpdateCard(Card card) => _currentCard = card;

    public (long Consumed, long Gaps, long LastSequenceNumber) GetLedgerSnapshot()
    {
        return (
            Interlocked.Read(in _consumed),
            Interlocked.Read(in _gaps),
            Interlocked.Read(in _lastConsumedSeq)
        );
    }

    /// <summary>
    /// The period appears in the label only when it differs from the 10 s default, e.g.
    /// "aac/128/6s".
    /// </summary>
    public string LedgerLabel => _config.MaxPeriodSeconds != 10
        ? $"{_encConfig.Codec}/{_encConfig.Bitrate}/{_config.MaxPeriodSeconds:0.#}s"
        : $"{_encConfig.Codec}/{_encConfig.Bitrate}";

    public Channel<Segment> Output { get; } = Channel.CreateBounded<Segment>(
        new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = true
        });

    /// Pre-encode conditioning; null = off.
    private readonly PreEncodeProcessor? _preEncode;
    private byte[] _preBuf = [];

    public HlsSegmenter(
        HlsSegmenterConfig config,
        FfmpegEncoderConfig encConfig,
        SegmentNamer namer,
        ILogger<HlsSegmenter> logger)
    {
        _config = config;
        _encConfig = encConfig;
        _namer = namer;
        _logger = logger;
        if (encConfig.PreEncode is { } pe)
        {
            _preEncode = new PreEncodeProcessor(pe, encConfig.SampleRate);
            // Grown on demand when a chunk is larger.
            _preBuf = new byte[96000];
        }
    }

    public async Task RunAsync(ChannelReader<MarkedPcmChunk> input, CancellationToken ct)
    {
        _encoder = new FfmpegEncoder(_encConfig, TypedLogger.For<FfmpegEncoder>(_logger));
        _encoder.Start();
        // Start time in Unix seconds with millisecond precision, used for naming until a token
        // supplies the event time.
        _currentSegmentStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        _currentSegmentBytes = 0;

        try
        {
            await foreach (var chunk in input.ReadAllAsync(ct))
                await ProcessChunkAsync(chunk, ct).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                // If the input stream ends OR the task is stopped (outlet disabled in config),
                // ensure remaining PCM is encoded and the final segment is emitted
                // so it still gets uploaded to S3.
                await _encoder.FlushAsync().ConfigureAwait(false);

                // Output is drained without waiting for the length limits, so a short final segment is
                // still emitted.
                var seg = DrainSegment(_currentSegmentBytes);
                if (seg is not null)
                    await Output.Writer.WriteAsync(seg, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                // A failed flush or final write still releases the encoder and ends the output.
                _encoder!.Dispose();
                Output.Writer.Complete();
            }
        }
    }

    private async Task ProcessChunkAsync(MarkedPcmChunk chunk, CancellationToken ct)
    {
        // Sequence numbers are expected to rise by one per chunk; a jump adds the missing count to
        // the gap total, e.g. 7 after 4 adds 2. A prior of 0 means no chunk yet.
        var prior = Interlocked.Exchange(ref _lastConsumedSeq, chunk.Sequence);
        Interlocked.Increment(ref _consumed);

        if (prior > 0 && chunk.Sequence > prior + 1)
            Interlocked.Add(ref _gaps, chunk.Sequence - prior - 1);

        foreach (var tok in chunk.Tokens)
        {
            if (tok.IsValid)
            {
                // A later valid token in the same chunk or segment replaces the earlier one.
                _flushRequested = true;
                _currentToken = tok;
                _logger.LogDebug("Segment cut requested at token {Name}.", tok.Name);
            }
        }

        if (chunk.Pcm.Length > 0)
        {
            if (_preEncode is not null)
            {
                if (_preBuf.Length < chunk.Pcm.Length) _preBuf = new byte[chunk.Pcm.Length];
                // Processed in a copy so the caller's chunk buffer is left unchanged.
                System.Buffer.BlockCopy(chunk.Pcm, 0, _preBuf, 0, chunk.Pcm.Length);
                _preEncode.Process(_preBuf, 0, chunk.Pcm.Length);
                await _encoder!.WriteAsync(_preBuf, 0, chunk.Pcm.Length, ct).ConfigureAwait(false);
            }
            else
            {
                await _encoder!.WriteAsync(chunk.Pcm, ct).ConfigureAwait(false);
            }
            _currentSegmentBytes += chunk.Pcm.Length;
        }

        // Duration counts the PCM fed in, not encoded bytes, since the encoder output lags its
        // input.
        var durationSec = _config.Format.BytesToSeconds((int)_currentSegmentBytes);
        var forceFlush = durationSec >= _config.MaxPeriodSeconds;
        var tokenFlush = _flushRequested && durationSec >= _config.MinPeriodSeconds;

        if (forceFlush || tokenFlush)
        {
            if (_currentToken is not null)
            {
                // The token name must parse as a number (event time in seconds, '.' as decimal
                // point whatever the host culture); otherwise this throws and ends the run.
                var eventTime = double.Parse(_currentToken.Name, CultureInfo.InvariantCulture);
                _currentSegmentStartTime = eventTime;
            }

            // Takes only what the encoder has produced so far, so segment edges follow encoder
            // output, not exact PCM positions.
            var seg = DrainSegment(_currentSegmentBytes);
            if (seg is not null)
                await Output.Writer.WriteAsync(seg, ct).ConfigureAwait(false);

            _currentSegmentBytes = 0;
            _currentToken = null;
            _flushRequested = false;
        }
    }

    private Segment? DrainSegment(double pcmBytes)
    {
        var chunks = new List<byte[]>();
        while (_encoder!.Output.TryRead(out var c))
            chunks.Add(c);

        if (chunks.Count == 0)
        {
            _logger.LogWarning("Segment had zero bytes, discarding.");
            return null;
        }

        var data = Concat(chunks);
        // Prefer the pipeline's authoritative card over the token's (which
        // can lag or be invalid); always set Card on the segment.
        var card = _currentCard ?? _currentToken?.Card;
        // Only ADTS frames carry the flipped header bit.
        if (IsAdtsCodec(_encConfig.Codec))
        {
            if (_config.FlipBitCheck?.Invoke(card) == true) FlipAdtsCopyrightBit(data);
        }
        var name = _namer.Next(_currentSegmentStartTime);
        // Assumes 8192 PCM bytes per frame, e.g. 163,840 bytes gives 20.
        var frames = (int)(pcmBytes / 8192);
        _logger.LogInformation("Segment {Name} — {Bytes} bytes.", name, data.Length);

        return new Segment
        {
            Name = name,
            Data = data,
            Codec = _encConfig.Codec,
            Bitrate = _encConfig.Bitrate,
            EventId = _currentSegmentStartTime,
            FrameCount = frames,
            Card = _currentCard ?? _currentToken?.Card
        };
    }

    private static bool IsAdtsCodec(string codec) =>
        codec.Equals("aac", StringComparison.OrdinalIgnoreCase) ||
        codec.Equals("heaac", StringComparison.OrdinalIgnoreCase);

    /// <summary>Flips bit 0x20 of the fourth header byte on every well-formed
    /// ADTS frame in <paramref name="data"/>.</summary>
    private static void FlipAdtsCopyrightBit(byte[] data)
    {
        // Walk frame by frame: a header is FF followed by F0/F1/F8/F9 and a
        // plausible aac_frame_length. A byte pair that is not a header is
        // never flipped.
        int i = 0;
        // Needs bytes i..i+6 so the 7-byte header fields below can be read.
        while (i + 6 < data.Length)
        {
            // The mask ignores the MPEG version bit and layer bit 0, so second bytes F0, F1, F8
            // and F9 all pass.
            if (data[i] != 0xFF || (data[i + 1] & 0b11110110) != 0b11110000)
            {
                i++;
                continue;
            }
            // 13-bit aac_frame_length spread over header bytes 3 to 5; it covers the header, so
            // under 7 cannot be a real frame.
            int frameLen = ((data[i + 3] & 0x03) << 11) | (data[i + 4] << 3) | (data[i + 5] >> 5);
            if (frameLen < 7) { i++; continue; } // emulated syncword
            if (i + frameLen > data.Length) break; // truncated tail
            // Flips (toggles) the bit, so running this twice on the same data restores it.
            data[i + 3] ^= 0x20;
            i += frameLen; // jump to the next frame
        }
    }

    private static byte[] Concat(List<byte[]> chunks)
    {
        var total = chunks.Sum(c => c.Length);
        var buf = new byte[total];
        int offset = 0;
        foreach (var c in chunks)
        {
            System.Buffer.BlockCopy(c, 0, buf, offset, c.Length);
            offset += c.Length;
        }
        return buf;
    }
}
