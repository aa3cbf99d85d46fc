/*
 * Tests the timeline pieces. They cover PcmFormat conversions between seconds and bytes,
 * TokenDelay holding a token back behind a set amount of passing PCM, MarkedPcmBuffer placing,
 * moving and removing tokens among PCM entries, and Token.Age. Each test builds its own buffers.
 * Only the last test changes shared state, the current culture, and it restores that state in a
 * finally block.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Core.Models;
using SysaTix.Core.Pipeline;

namespace SysaTix.Tests;

public class TimelineTests
{
    private static readonly PcmFormat Format = PcmFormat.Default;

    [Fact]
    public void Pcm_format_converts_seconds_and_bytes_both_ways()
    {
        // 19200 bytes per 100 ms means 192000 bytes per second for the default format.
        Assert.Equal(19200, Format.SecondsToBytes(0.1));
        // Compared to nine decimal places because the division back to seconds is floating point.
        Assert.Equal(0.1, Format.BytesToSeconds(19200), 9);
        // With only the rate overridden, one second is expected to be 2 × 2 × 44100 bytes.
        Assert.Equal(2 * 2 * 44100, new PcmFormat { SampleRate = 44100 }.SecondsToBytes(1));
    }

    [Fact]
    public void Token_delay_releases_the_token_after_the_configured_audio_and_passes_pcm_on_at_once()
    {
        var input = new MarkedPcmBuffer();
        var output = new MarkedPcmBuffer();
        var delay = new TokenDelay(0.5, input, output, NullLogger<TokenDelay>.Instance);
        var token = new Token("1700000000.5", "test");
        byte[] chunk = new byte[Format.SecondsToBytes(0.1)];

        // The token rides on the first of ten 100 ms chunks, so one second of PCM follows it
        // against a 0.5 s delay.
        input.Append(new BufferEntry(null, chunk, [token]));
        for (int i = 1; i < 10; i++) input.Append(new BufferEntry(null, chunk));
        delay.Process();

        var entries = new List<BufferEntry>();
        while (output.TryPop(out var e)) entries.Add(e);
        int tokenAt = entries.FindIndex(e => e.Tokens.Count > 0);
        // Eleven entries means the ten PCM chunks plus a separate entry split off to carry the
        // token.
        Assert.Equal(11, entries.Count);
        Assert.Equal(5, tokenAt);                      // after 5 × 100 ms of PCM
        Assert.Same(token, Assert.Single(entries[tokenAt].Tokens));
        // The released token entry carries no PCM of its own.
        Assert.Empty(entries[tokenAt].Pcm);
    }

    [Fact]
    public void Token_delay_update_changes_the_delay_for_tokens_that_follow()
    {
        var input = new MarkedPcmBuffer();
        var output = new MarkedPcmBuffer();
        var delay = new TokenDelay(5, input, output, NullLogger<TokenDelay>.Instance);
        // Called before Process, so 0.2 s replaces 5 s for the token appended below.
        delay.Update(0.2);
        byte[] chunk = new byte[Format.SecondsToBytes(0.1)];

        input.Append(new BufferEntry(null, chunk, [new Token("1")]));
        for (int i = 0; i < 3; i++) input.Append(new BufferEntry(null, chunk));
        delay.Process();

        var entries = new List<BufferEntry>();
        while (output.TryPop(out var e)) entries.Add(e);
        // 0.2 s divided by 0.1 s chunks gives two chunks ahead of the token, so index 2.
        Assert.Equal(2, entries.FindIndex(e => e.Tokens.Count > 0));
    }

    [Fact]
    public void Buffer_places_tokens_by_word_clock_and_refuses_a_duplicate_name()
    {
        var buffer = new MarkedPcmBuffer();
        buffer.Append(BufferEntry.FromPcm(100, new byte[4]));
        buffer.Append(BufferEntry.FromPcm(101, new byte[8]));
        var token = new Token("100.5");

        // 100.5 is expected on the entry stamped 100, with no PCM ahead of the token and all 12
        // bytes after it.
        buffer.AppendTokenAt(100.5, token);

        Assert.Equal(12, buffer.Length);
        Assert.Same(token, Assert.Single(buffer.Peek().Tokens));
        var (before, after) = buffer.PcmView(token);
        Assert.Empty(before);
        Assert.Equal(12, after.Length);
        // A second token with the same name is refused.
        Assert.Throws<InvalidOperationException>(() => buffer.Append(BufferEntry.FromToken(new Token("100.5"))));

        // Removing the token leaves the PCM entries in place, so the first entry still pops with
        // its 4 bytes.
        buffer.RemoveToken(token);
        Assert.Empty(buffer.GetTokens());
        Assert.Equal(4, buffer.Pop().Pcm.Length);
    }

    [Fact]
    public void Buffer_moves_a_token_back_and_stops_a_move_at_either_end()
    {
        var buffer = new MarkedPcmBuffer();
        var token = new Token("1");
        buffer.Append(BufferEntry.FromPcm(1, new byte[100]));
        buffer.Append(new BufferEntry(2, new byte[100], [token]));

        // The token starts at byte 100, so moving it by −30 bytes leaves 70 bytes before it.
        buffer.MoveToken(token, -30);
        Assert.Equal(70, buffer.PcmView(token).before.Length);

        // +500 is clamped to the end of the 200 bytes.
        buffer.MoveToken(token, 500);
        Assert.Equal(200, buffer.PcmView(token).before.Length);

        // −500 is clamped to the start, and a further move back stays there.
        buffer.MoveToken(token, -500);
        Assert.Empty(buffer.PcmView(token).before);
        buffer.MoveToken(token, -10);
        Assert.Empty(buffer.PcmView(token).before);
        Assert.Equal(200, buffer.PcmView(token).after.Length);
        // Moves never duplicate the token.
        Assert.Same(token, Assert.Single(buffer.GetTokens()));
    }

    [Fact]
    public void Token_age_reads_its_name_on_a_comma_decimal_culture_and_counts_a_non_numeric_name_from_creation()
    {
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, while the name below uses a dot, so Age must parse
        // the name independently of the culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var token = new Token((now - 30).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));

            Assert.InRange(token.Age, 29, 31);
            // A name that isn't a number counts age from creation, so it is near zero.
            Assert.InRange(new Token("break-1").Age, 0, 1);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }
}
