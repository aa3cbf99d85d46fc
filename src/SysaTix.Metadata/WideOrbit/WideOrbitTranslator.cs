/*
 * Tracks what the automation system is playing and has queued, and turns that into cards whose
 * times run end to end from the moment the packet arrived. Queued records collect in a stack that
 * is flushed when positions wrap around or five entries build up. A now-playing record builds
 * cards at once, from the current stack or from the last flushed one. After the first now-playing
 * record, flushes stop producing cards, so from then on only start events produce output, and
 * every result goes through a duplicate check on its first card before CardsReady is raised.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using SysaTix.Core.Models;

namespace SysaTix.Metadata.WideOrbit;

/// <summary>
/// Translates parsed WOMS records into a player stack of timed cards.
/// </summary>
public sealed class WideOrbitTranslator
{
    private readonly ILogger<WideOrbitTranslator> _logger;
    private readonly CategoryMapper _categoryMapper;

    private bool _ignoreStackUpdates;
    private bool _startEventsMode;
    private WideOrbitRecord? _currentlyPlaying;
    private readonly List<WideOrbitRecord> _stack = [];
    private List<WideOrbitRecord> _previousStack = [];
    private string? _prevPlayingIdentifier;

    public event Action<IReadOnlyList<Card>>? CardsReady;

    public WideOrbitTranslator(
        ILogger<WideOrbitTranslator> logger,
        CategoryMapper categoryMapper)
    {
        _logger      = logger;
        _categoryMapper = categoryMapper;
    }

    public void Process(IReadOnlyList<WideOrbitRecord> records, DateTimeOffset arrivedAt)
    {
        IReadOnlyList<Card>? cards = null;

        foreach (var r in records)
        {
            if (r.IsCurrentlyPlaying)
            {
                // Nothing in this class sets this flag back to false, so from the first
                // now-playing record onward FlushStack returns null.
                _ignoreStackUpdates = true;
                if (_currentlyPlaying is null)
                {
                    _currentlyPlaying = r;
                    // Because of the ??=, only the first start event in a packet builds cards. A
                    // second now-playing record in the same packet is stored here without being
                    // translated.
                    cards ??= ProcessStartEvent(r, arrivedAt);
                }
            }
            else
            {
                // Flush if stack_pos loops back
                if (_stack.Count > 0
                    && int.TryParse(_stack.Last().StackPos, out var lastPos)
                    && int.TryParse(r.StackPos, out var newPos)
                    && lastPos >= newPos
                    && cards is null)
                {
                    // A position that is not above the last one, for example "3" followed by "1",
                    // begins a new stack, so the old stack is flushed before the record is added;
                    // this happens at most once per packet.
                    cards = FlushStack(arrivedAt);
                }

                _stack.Add(r);
                _logger.LogDebug("Stack update pos {Pos}: {Cat}{Cart}", r.StackPos, r.Category, r.Cart);
            }
        }

        if (_stack.Count == 5 && cards is null)
            cards = FlushStack(arrivedAt);

        if (cards is not null)
        {
            cards = Deduplicate(cards);
            if (cards is not null) CardsReady?.Invoke(cards);
        }
    }

    private IReadOnlyList<Card> ProcessStartEvent(WideOrbitRecord playing, DateTimeOffset arrivedAt)
    {
        _startEventsMode = true;

        var buildStack = _stack.Count > 0
            ? new List<WideOrbitRecord>(_stack)
            : new List<WideOrbitRecord>(_previousStack);

        // Insert now-playing at front, extend by intro.
        var leading = playing;
        // The intro is added to the length, so an intro of "8000" with a duration of "180000"
        // gives a leading record of 188000 ms.
        if (playing.IntroMs > 0)
            leading = playing with
            {
                DurationMs = (playing.IntroMs + (int)(playing.DurationSeconds * 1000))
                    .ToString(CultureInfo.InvariantCulture)
            };

        buildStack.Insert(0, leading);

        // Collapse duplicates
        while (buildStack.Count > 1
            && (buildStack[0].Category + buildStack[0].Cart)
            == (buildStack[1].Category + buildStack[1].Cart))
            buildStack.RemoveAt(1);

        _stack.Clear();
        _currentlyPlaying = null;

        return TranslateStack(buildStack, arrivedAt);
    }

    private IReadOnlyList<Card>? FlushStack(DateTimeOffset arrivedAt)
    {
        // Makes the first entry a position-0 slot: if the stack lacks one, a STOP record with the
        // default 20-second length is put in front.
        if (_stack.Count == 0 || _stack[0].StackPos != "0")
            _stack.Insert(0, BlankRecord());

        IReadOnlyList<Card>? cards = _startEventsMode
            ? null
            : TranslateStack(_stack, arrivedAt);

        // Saved together with any STOP record that was inserted, so that a later start event
        // arriving with an empty stack can rebuild from it.
        _previousStack = new List<WideOrbitRecord>(_stack);
        _stack.Clear();
        _currentlyPlaying = null;

        return _ignoreStackUpdates ? null : cards;
    }

    private IReadOnlyList<Card> TranslateStack(
        IReadOnlyList<WideOrbitRecord> stack, DateTimeOffset arrivedAt)
    {
        var result = new List<Card>();
        var offset = arrivedAt;

        foreach (var r in stack)
        {
            var startsAt = offset;
            // Cards run back to back, so lengths of 20 and 180 seconds starting at arrival time t
            // give the spans t to t+20 and t+20 to t+200.
            var endsAt   = offset.AddSeconds(r.DurationSeconds);
            offset = endsAt;

            var category = _categoryMapper.Map(r.Category, r.Cart, r.MediaType);
            var identifier = r.Category + r.Cart;

            result.Add(new Card
            {
                Title         = r.Title,
                Artist        = r.Artist,
                Album         = r.Album,
                Publisher     = string.IsNullOrEmpty(r.Publisher) ? r.Label : r.Publisher,
                Category      = category,
                OriginalCategory = r.Category,
                Cart          = r.Cart,
                Identifier    = identifier,
                DurationMs    = r.DurationSeconds * 1000,
                StartsAt      = startsAt,
                EndsAt        = endsAt,
            });
        }

        return result;
    }

    private IReadOnlyList<Card>? Deduplicate(IReadOnlyList<Card> cards)
    {
        if (cards.Count == 0) return null;

        var current = cards[0].Identifier;
        // Only the first card's identifier is compared with the last one emitted, so a repeat of
        // the same leading item drops the whole list even if the later entries changed.
        if (current == _prevPlayingIdentifier)
        {
            _logger.LogWarning("Dropping duplicate packet: {Id}", current);
            return null;
        }

        _prevPlayingIdentifier = current;
        return cards;
    }

    private static WideOrbitRecord BlankRecord() => new() { StackPos = "0", Category = "STOP" };
}
