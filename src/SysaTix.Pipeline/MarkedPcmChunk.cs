/*
 * Immutable record pairing a PCM block with its word clock, tokens and sequence number.
 */
using SysaTix.Core.Models;

namespace SysaTix.Pipeline;

public sealed record MarkedPcmChunk(double? WordClock, byte[] Pcm, IReadOnlyList<Token> Tokens, long Sequence = 0);
