/*
 * Keeps an ordered list of entries, each holding a PCM chunk, an optional word clock and named
 * tokens that mark positions in the audio. Entries join at the tail and leave from the head.
 * Tokens can be attached by word clock, removed by name, or shifted by a byte distance, which
 * splits the entry where the token lands. PcmView joins the audio before, and from, a given token.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

using SysaTix.Core.Models;

namespace SysaTix.Core.Pipeline;

public sealed class BufferEntry
{
  public double? WordClock { get; }
  public byte[] Pcm { get; }
  public IReadOnlyList<Token> Tokens { get { return this._tokens; } }
  private readonly List<Token> _tokens;

  public BufferEntry(double? wordClock, byte[] pcm, IEnumerable<Token>? tokens = null)
  {
    WordClock = wordClock;
    Pcm = pcm ?? [];
    _tokens = tokens?.ToList() ?? [];
  }

  public static BufferEntry FromPcm(double wordClock, byte[] pcm) => new(wordClock, pcm);

  public static BufferEntry FromToken(Token token) => new(null, [], [token]);

  public void AddToken(Token token)
  {
    _tokens.Add(token);
  }

  public void RemoveToken(Token token)
  {
    // Matches by name, so every token sharing that name is removed.
    _tokens.RemoveAll(t => t.Name == token.Name);
  }
}

public sealed class MarkedPcmBuffer()
{
  /// <summary>
  /// Summed over every entry on each read.
  /// </summary>
  public int Length { get { return this._buff.Sum(e => e.Pcm.Length); } }

  private readonly List<BufferEntry> _buff = [];

  public void Append(BufferEntry entry)
  {
    // Token names must be unique across the buffer; any clash throws before the entry is added.
    foreach (Token t in entry.Tokens)
    {
      foreach (Token token in GetTokens())
      {
        if (token.Name == t.Name)
        {
          throw new InvalidOperationException("Token " + t.Name + " already in buffer.");
        }
      }
    }
    _buff.Add(entry);
  }

  public void AppendTokenAt(double wordClock, Token token)
  {
    // Picks the last audio entry whose clock is at or below wordClock, skipping token-only and
    // clockless entries and stopping at the first later clock. Example: clocks 1.0, 2.0, 3.0 and
    // wordClock 2.5 give index 1.
    int? targetIndex = null;
    for (int i = 0; i < _buff.Count; i++)
    {
      BufferEntry entry = _buff[i];
      if (entry.WordClock is null || entry.Pcm.Length == 0)
      {
        continue;
      }

      if (!(wordClock >= entry.WordClock!.Value))
      {
        break;
      }

      targetIndex = i;
    }

    if (targetIndex is int index)
    {
      // Adding to an existing entry skips the duplicate-name check that Append makes.
      _buff[index].AddToken(token);
      return;
    }

    // With no match (an empty buffer, or wordClock before the first clock) the token gets its own
    // token-only entry at the tail.
    Append(BufferEntry.FromToken(token));
  }

  public BufferEntry Peek()
  {
    if (_buff.Count == 0) throw new InvalidOperationException("Buffer is empty.");
    return _buff[0];
  }

  public BufferEntry Pop()
  {
    if (_buff.Count == 0) throw new InvalidOperationException("Buffer is empty.");
    BufferEntry e = _buff[0];
    _buff.RemoveAt(0);
    return e;
  }

  public bool TryPop([MaybeNullWhen(false)] out BufferEntry entry)
  {
    if (_buff.Count == 0) { entry = null; return false; }
    entry = _buff[0];
    _buff.RemoveAt(0);
    return true;
  }

  public IReadOnlyList<Token> GetTokens()
  {
    return _buff.SelectMany(e => e.Tokens).ToList();
  }

  public void RemoveToken(Token token)
  {
    foreach (BufferEntry entry in _buff)
    {
      entry.RemoveToken(token);
    }
  }

  public (byte[] before, byte[] after) PcmView(Token? token = null)
  {
    List<byte[]> before = [];
    List<byte[]>? after = token is null ? null : [];
    // Without a token every chunk goes to before and after is empty. With one, chunks switch to
    // after from the entry carrying that token, that entry's own PCM included; if no entry carries
    // it, everything stays in before.
    bool started = token is null;

    foreach (BufferEntry entry in _buff)
    {
      if (!started)
      {
        started = entry.Tokens.Any(t => t.Name == token!.Name);
      }

      if (entry.Pcm.Length == 0) continue;
      if (!started || token is null)
      {
        before.Add(entry.Pcm);
      }
      else
      {
        after?.Add(entry.Pcm);
      }
    }

    return ([.. before.SelectMany(b => b)], after?.SelectMany(b => b).ToArray() ?? []);
  }

  public void MoveToken(Token token, int deltaBytes)
  {
    BufferEntry? srcEntry = null;
    foreach (BufferEntry entry in _buff)
    {
      if (entry.Tokens.Any(t => t.Name == token.Name))
      {
        srcEntry = entry;
        entry.RemoveToken(token);
        break;
      }
    }

    if (srcEntry is null) return;
    // The token is already off its entry; it is re-added only on the new split entry, or on the
    // source when it cannot move back.
    int entryIndex = _buff.IndexOf(srcEntry);

    int offset = 0;
    int absDelta = Math.Abs(deltaBytes);

    // Moving back, the bytes before the token start in the entry before it; with none, the token
    // is already at the buffer start and stays.
    int i = deltaBytes < 0 ? entryIndex - 1 : entryIndex;
    if (i < 0)
    {
      srcEntry.AddToken(token);
      return;
    }
    BufferEntry current;

    while (true)
    {
      current = _buff[i];
      // A move past either end of the buffer stops at that end.
      if (offset + current.Pcm.Length >= absDelta || i == (deltaBytes < 0 ? 0 : _buff.Count - 1))
      {
        break;
      }

      offset += current.Pcm.Length;
      i += deltaBytes < 0 ? -1 : 1;
    }

    // With deltaBytes 150 and offset 100, splitPoint is 50. Moving back it counts from the entry's
    // end: deltaBytes -30 into a 100-byte entry gives 70.
    int splitPoint = deltaBytes >= 0
      ? Math.Min(deltaBytes - offset, current.Pcm.Length)
      : Math.Max(current.Pcm.Length + deltaBytes + offset, 0);

    byte[] before = current.Pcm[..splitPoint];
    byte[] after = current.Pcm[splitPoint..];

    // Both halves keep the entry's word clock. The first half keeps the tokens the entry already
    // had, and the second half starts at the moved token.
    _buff.RemoveAt(i);

    _buff.Insert(i, new(current.WordClock, after, [token]));
    // Inserting twice at one index puts the before half ahead of the after half.
    _buff.Insert(i, new(current.WordClock, before, [.. current.Tokens]));
  }
}
