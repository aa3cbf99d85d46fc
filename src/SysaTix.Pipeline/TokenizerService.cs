/*
 * Buffers incoming PCM with its word clocks, inserts tokens at the current wall-clock time,
 * settles whether each token is valid, and releases audio in order through a delay stage to
 * broadcast subscribers. Each public input method takes one lock, records its input and runs Tick.
 * Tick applies queued commands, expires or invalidates tokens, moves audio to the output buffer
 * once enough is buffered, runs the delay, then broadcasts what comes out with rising sequence
 * numbers. Audio from an entry holding a pending token onward is held back until that token
 * resolves or expires.
 */
using System.Globalization;
using System.Threading;
using SysaTix.Core.Models;
using SysaTix.Core.Pipeline;
using SysaTix.Audio;
using Microsoft.Extensions.Logging;

namespace SysaTix.Pipeline;

public sealed class TokenizerService
{
    public ChunkBroadcaster Broadcaster { get; } = new();
    private readonly TokenizerConfig _config;
    private readonly ILogger<TokenizerService> _logger;
    private readonly MarkedPcmBuffer _inBuff = new();
    private readonly MarkedPcmBuffer _outBuff = new();
    private readonly MarkedPcmBuffer _postDelay = new();
    private readonly TokenDelay _delay;
    private readonly List<TokenCommand> _cmdBuffer = new();
    private readonly Lock _lock = new();
    private Token? _previousToken;
    private long _nextSequence;
    private PcmJitterBuffer? _jitterBuffer;

    public TokenizerService(TokenizerConfig config, ILogger<TokenizerService> logger)
    {
        _config = config;
        _logger = logger;
        // The delay stage reads from _outBuff and writes into _postDelay, which FlushOutput
        // drains.
        _delay = new TokenDelay(config.TokenDelaySeconds, _outBuff, _postDelay, logger.For<TokenDelay>(), null);
    }

    public void UpdateDelay(double delaySeconds)
    {
        lock (_lock)
        {
            // Taken under the same lock as Tick, so a delay change never interleaves with Process.
            _delay.Update(delaySeconds, null);
        }
    }

    public void OnPcm(double wordClock, byte[] pcm)
    {
        lock (_lock)
        {
            _inBuff.Append(BufferEntry.FromPcm(wordClock, pcm));
            // Output only advances when an input method runs Tick; with no calls nothing moves.
            Tick();
        }
    }

    public void OnToken(Token token)
    {
        lock (_lock)
        {
            _cmdBuffer.Add(new TokenCommand(TokenCommandType.Token, token));
            Tick();
        }
    }

    public void OnTokenValidated(Token token)
    {
        lock (_lock)
        {
            // Queuing the Validate right after the insert means it runs in the same pass and finds
            // the new token, along with any other buffered token of that name.
            _cmdBuffer.Add(new TokenCommand(TokenCommandType.Token, token));
            _cmdBuffer.Add(new TokenCommand(TokenCommandType.Validate, new Token(token.Name, "", false)));
            Tick();
        }
    }

    public void OnValidate(string tokenName, bool valid)
    {
        lock (_lock)
        {
            var cmd = valid
                ? new TokenCommand(TokenCommandType.Validate, new Token(tokenName, "", false))
                : new TokenCommand(TokenCommandType.Invalidate, new Token(tokenName, "", false));
            _cmdBuffer.Add(cmd);
            Tick();
        }
    }

    private void Tick()
    {
        ProcessCommands();
        RemoveExpiredTokens();
        if (_config.WatchdogEnabled)
            ValidateWatchdogTokens();
        RemoveInvalidTokens();
        var lastValid = FillOutput();
        if (lastValid != null)
        {
            _logger.LogDebug("Previous token updated: {Name}", lastValid.Name);
            // _previousToken persists across ticks and changes only when FillOutput passed a
            // non-pending token.
            _previousToken = lastValid;
        }
        ProcessDelay();
        FlushOutput();
    }

    private void ProcessCommands()
    {
        var count = _cmdBuffer.Count;
        if (count == 0) return;

        for (var i = 0; i < count; i++)
        {
            var cmd = _cmdBuffer[i];
            switch (cmd.Type)
            {
                case TokenCommandType.Token:
                    // The token goes in at current Unix time in seconds, with millisecond
                    // precision, not at a PCM word clock; for example 1234567 ms becomes 1234.567.
                    var wordClock = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                    _inBuff.AppendTokenAt(wordClock, cmd.Token);
                    _logger.LogInformation("Token {Name} from {Source} inserted at {WC:F3}.", cmd.Token.Name, cmd.Token.Source, wordClock);
                    break;
                case TokenCommandType.Validate:
                    foreach (var t in _inBuff.GetTokens())
                    {
                        if (t.Name == cmd.Token.Name)
                        {
                            t.Validate();
                            _logger.LogInformation("Validated {Name}.", t.Name);
                        }
                    }
                    break;
                case TokenCommandType.Invalidate:
                    foreach (var t in _inBuff.GetTokens())
                    {
                        if (t.Name == cmd.Token.Name)
                        {
                            t.Invalidate();
                            _logger.LogInformation("Invalidated {Name}.", t.Name);
                        }
                    }
                    break;
            }
        }
        _cmdBuffer.RemoveRange(0, count);
    }

    private void RemoveExpiredTokens()
    {
        foreach (var t in _inBuff.GetTokens())
        {
            // Watchdog tokens never expire by age; ValidateWatchdogTokens resolves them instead.
            if (!t.IsWatchdog && t.IsPending && t.Age > _config.TokenTimeoutSeconds)
            {
                _inBuff.RemoveToken(t);
                _logger.LogInformation("Expired token {Name} (age {Age:F2}s).", t.Name, t.Age);
            }
        }
    }

    /// <summary>
    /// Watchdog tokens are named by their timestamp.
    /// They are invalidated if their timestamp is within a threshold of the previous token
    /// or any valid token already in the input buffer.
    /// </summary>
    private void ValidateWatchdogTokens()
    {
        foreach (var wd in _inBuff.GetTokens().Where(t => t.IsWatchdog && t.IsPending))
        {
            var watchdogInvalidated = false;
            // Watchdog names and valid token names must parse as numbers, or double.Parse throws
            // and the tick aborts inside the lock. They are read the same on every culture.
            var watchdogTime = double.Parse(wd.Name, CultureInfo.InvariantCulture);

            if (_previousToken != null)
            {
                var distLeft = watchdogTime - double.Parse(_previousToken.Name, CultureInfo.InvariantCulture);
                // Only a watchdog that comes after the previous token by less than the right
                // threshold is rejected; with threshold 1.0, previous 100.0 and watchdog 100.4
                // gives 0.4, so it is invalidated, while a watchdog at 99.6 gives -0.4 and passes.
                if (distLeft < _config.WatchdogThresholdRight && distLeft > 0)
                {
                    wd.Invalidate();
                    _logger.LogInformation("Watchdog {Name} invalidated — previous token too close.", wd.Name);
                    watchdogInvalidated = true;
                }
            }

            if (!watchdogInvalidated)
            {
                foreach (var t in _inBuff.GetTokens().Where(t => !t.IsWatchdog && t.IsValid))
                {
                    var diff = Math.Abs(watchdogTime - double.Parse(t.Name, CultureInfo.InvariantCulture));
                    // Either threshold suffices, so the effective window is the larger of the two
                    // on both sides; with both at 1.0, a valid token at 50.2 and a watchdog at
                    // 50.9 give 0.7, so the watchdog is invalidated.
                    if (diff < _config.WatchdogThresholdLeft || diff < _config.WatchdogThresholdRight)
                    {
                        wd.Invalidate();
                        watchdogInvalidated = true;
                        break;
                    }
                }
            }

            if (!watchdogInvalidated)
            {
                // A watchdog that passes both checks is validated in the same tick, so it never
                // blocks output.
                wd.Validate();
                _logger.LogInformation("Watchdog {Name} validated.", wd.Name);
            }
        }
    }

    private void RemoveInvalidTokens()
    {
        // Runs after the watchdog pass, so watchdogs invalidated this tick are dropped before
        // FillOutput can move them.
        foreach (var t in _inBuff.GetTokens().Where(t => t.IsInvalid))
        {
            _inBuff.RemoveToken(t);
            _logger.LogInformation("Removed invalid token {Name}.", t.Name);
        }
    }

    /// <summary>
    /// Move entries from the input buffer into the output buffer while it holds at least
    /// the minimum buffered length, stopping at the first entry with a pending token.
    /// Returns the last token found in the moved entries (for watchdog tracking).
    /// </summary>
    private Token? FillOutput()
    {
        Token? lastValid = null;
        // Entries move only while the input holds at least this many bytes, so one move can leave
        // the input below the minimum.
        var minBytes = _config.Format.SecondsToBytes(_config.MinBufferSeconds);

        while (_inBuff.Length >= minBytes)
        {
            BufferEntry entry;
            // A failing Peek is treated as an empty buffer and ends the loop.
            try { entry = _inBuff.Peek(); }
            catch { break; }

            foreach (var t in entry.Tokens)
            {
                // A pending token stops the move without popping, holding this entry and all later
                // ones in the input.
                if (t.IsPending) return lastValid;
                // Tokens that come before a pending token in the held entry also set lastValid,
                // even though that entry is not moved.
                lastValid = t;
            }

            _inBuff.Pop();
            _outBuff.Append(entry);
        }

        return lastValid;
    }

    private void ProcessDelay() => _delay.Process();

    /// <summary>
    /// Drain the post-delay buffer, assign sequence numbers,
    /// and broadcast MarkedPcmChunk records to subscribers.
    /// </summary>
    private void FlushOutput()
    {
        while (_postDelay.TryPop(out var entry))
        {
            // Interlocked lets EmittedSequenceCount read the counter outside the lock; the first
            // chunk gets 1.
            var seq = Interlocked.Increment(ref _nextSequence);
            var chunk = new MarkedPcmChunk(entry.WordClock, entry.Pcm, entry.Tokens, seq);
            Broadcaster.Broadcast(chunk);
        }
    }

    /// <summary>
    /// Equals the number of chunks broadcast so far.
    /// </summary>
    public long EmittedSequenceCount => Interlocked.Read(ref _nextSequence);

    /// <summary>
    /// Only stored and exposed for callers; Tick never uses it.
    /// </summary>
    public void AttachJitterBuffer(PcmJitterBuffer buf) => _jitterBuffer = buf;

    public PcmJitterBuffer? JitterBuffer => _jitterBuffer;
}
