/*
 * Holds back the tokens passing from one buffer to another by a delay, while audio passes straight
 * through. Process drains the input, strips the tokens off each entry into a pending list and
 * counts the PCM bytes that pass after each. Once a token's delay has elapsed, it is re-emitted to
 * the output as a token-only entry ahead of the next audio. The delay is judged by word clock when
 * one is known, otherwise by byte count.
 */
using Microsoft.Extensions.Logging;

using SysaTix.Core.Models;

namespace SysaTix.Core.Pipeline;

public sealed class TokenDelay
{
  private readonly MarkedPcmBuffer _in;
  private readonly MarkedPcmBuffer _out;
  private readonly List<TokenDelayEntry> _pending = [];
  private readonly Queue<Token> _ready = new();
  private readonly ILogger<TokenDelay> _logger;

  private double _delaySeconds;
  private int _delayBytes;
  private double? _lastWordClock;

  public TokenDelay(double delaySeconds, MarkedPcmBuffer input, MarkedPcmBuffer output, ILogger<TokenDelay> logger, PcmFormat? format = null)
  {
    _delaySeconds = delaySeconds;
    _delayBytes = (format ?? PcmFormat.Default).SecondsToBytes(delaySeconds);
    _in = input;
    _out = output;
    _logger = logger;
  }

  public void Update(double delaySeconds, PcmFormat? format = null)
  {
    // Pending tokens are checked against the new delay on their next check, so lowering it can
    // release several at once.
    _delaySeconds = delaySeconds;
    _delayBytes = (format ?? PcmFormat.Default).SecondsToBytes(delaySeconds);
    _logger.LogInformation("Token delay updated to {Delay:F3}s.", delaySeconds);
  }

  public void Process()
  {
    while (_in.TryPop(out BufferEntry? entry))
    {
      // Tokens that became ready on the previous entry are written ahead of this entry's audio;
      // tokens ready after the last entry wait for the next Process call.
      FlushReadyTokens();
      ProcessEntry(entry);

      if (entry.Pcm.Length > 0)
      {
        _out.Append(entry);
      }
    }
  }

  private void ProcessEntry(BufferEntry entry)
  {
    if (entry.WordClock is not null)
    {
      _lastWordClock = entry.WordClock.Value;
    }

    foreach (Token token in entry.Tokens.ToList())
    {
      entry.RemoveToken(token);

      TokenDelayEntry delayEntry = new(token, _lastWordClock);
      // Newest first at index 0, so the tail always holds the oldest token.
      _pending.Insert(0, delayEntry);

      _logger.LogInformation("Token {Name} queued for {Delay}s delay.", token.Name, _delaySeconds);
    }

    foreach (TokenDelayEntry p in _pending)
    {
      // The bytes of the entry a token arrived on count toward its delay too.
      p.DelayedBytes += entry.Pcm.Length;
    }

    // Walks from the oldest and stops at the first token not yet ready, so tokens leave in arrival
    // order. Example: with a 2.0 s delay, a token queued at clock 10.0 is released once an entry
    // with clock 12.0 or later arrives.
    for (int i = _pending.Count - 1; i >= 0; i--)
    {
      if (!IsReady(_pending[i])) break;

      _ready.Enqueue(_pending[i].Token);
      _pending.RemoveAt(i);
    }
  }

  private bool IsReady(TokenDelayEntry entry)
  {
    // _lastWordClock is never cleared once set, so the byte count applies only to tokens queued
    // before any clock was seen, or before any clock at all.
    if (_lastWordClock is not null && entry.StartWordClock is not null)
    {
      return (_lastWordClock.Value - entry.StartWordClock.Value) >= _delaySeconds;
    }

    return entry.DelayedBytes >= _delayBytes;
  }

  private void FlushReadyTokens()
  {
    while (_ready.TryDequeue(out Token? token))
    {
      _out.Append(BufferEntry.FromToken(token));
      _logger.LogInformation("Released delayed token {Name} from {Source}.", token.Name, token.Source);
    }
  }

  private sealed class TokenDelayEntry(Token token, double? startWordClock)
  {
    public Token Token { get; } = token;
    public double? StartWordClock { get; } = startWordClock;
    public int DelayedBytes { get; set; }
  }
}
