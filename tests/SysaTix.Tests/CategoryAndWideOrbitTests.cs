/*
 * Tests for category handling and the WideOrbit path. CategoryMapper rewrite and drop rules are
 * checked, along with how Card normalizes a category. WideOrbitXmlParser is tested on list roots,
 * single-record roots and broken XML. WideOrbitTranslator is tested on when it emits cards and how
 * it orders and times them. The Rec helper builds a MUS record whose title is "T" plus the cart,
 * with a 10-second default duration and an empty intro.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Core.Models;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Tests;

public class CategoryAndWideOrbitTests
{
    [Fact]
    public void Rewrite_rules_match_category_plus_cart_first_then_media_type_then_raw_category()
    {
        // Each rule pairs a result category with a prefix matched against the category joined to
        // the cart.
        var mapper = new CategoryMapper(
            rewriteRules: [("SPOT", "AD12"), ("LINER", "ad")],
            dropCategories: ["liner"]);

        // "AD" plus "1234" gives "AD1234", which starts with "AD12", so the first rule gives SPOT.
        Assert.Equal("SPOT", mapper.Map("AD", "1234"));          // first matching prefix wins
        // "AD9999" fails "AD12" but starts with "ad" when case is ignored, so LINER.
        Assert.Equal("LINER", mapper.Map("AD", "9999"));         // case-insensitive prefix
        Assert.Equal("COM", mapper.Map("X", "1", "Commercial")); // media type fallback
        // Media type LINER maps to HIDDEN; an unknown media type, or none at all, leaves the raw
        // category X.
        Assert.Equal("HIDDEN", mapper.Map("X", "1", "LINER"));
        Assert.Equal("X", mapper.Map("X", "1", "Unknown"));
        Assert.Equal("X", mapper.Map("X", "1"));
        // The drop list holds "liner", so a match on "LINER" ignores case.
        Assert.True(mapper.ShouldDrop("LINER"));
        Assert.False(mapper.ShouldDrop("SONG"));
    }

    [Theory]
    [InlineData("MUS", CardCategory.Music)]
    [InlineData("com3", CardCategory.Advert)]
    [InlineData("PROMO", CardCategory.Hidden)]
    [InlineData("NEWS", CardCategory.Unknown)]
    public void Card_category_normalizes(string category, CardCategory expected)
        => Assert.Equal(expected, new Card { Category = category }.NormalizedCategory);

    private static WideOrbitRecord Rec(string pos, string cart, string duration = "10000", string intro = "") =>
        new() { StackPos = pos, Category = "MUS", Cart = cart, Title = "T" + cart, DurationMs = duration, Intro = intro };

    [Fact]
    public void Parser_reads_a_list_of_records_and_a_single_record_root()
    {
        var parser = new WideOrbitXmlParser(NullLogger<WideOrbitXmlParser>.Instance);

        var list = parser.Parse("<list><item><stack_pos>0</stack_pos><category>COM</category><cart>1</cart><title>A</title></item>"
                              + "<item><stack_pos>1</stack_pos><category>MUS</category><cart>2</cart><title>B</title></item></list>");
        // A root that is one item without a stack_pos counts as currently playing, and 5000 ms of
        // duration reads as 5 seconds.
        var single = parser.Parse("<item><category>MUS</category><cart>3</cart><title>C</title><duration>5000</duration></item>");

        Assert.Equal(["A", "B"], list.Select(r => r.Title));
        Assert.Equal("1", list[1].StackPos);
        Assert.True(Assert.Single(single).IsCurrentlyPlaying);
        Assert.Equal(5, single[0].DurationSeconds);
        // Malformed XML yields an empty list rather than an exception.
        Assert.Empty(parser.Parse("<broken"));
    }

    [Fact]
    public void Stack_flushes_on_wrap_with_a_stop_placeholder_and_cards_laid_end_to_end()
    {
        var translator = new WideOrbitTranslator(NullLogger<WideOrbitTranslator>.Instance, new CategoryMapper());
        var emitted = new List<IReadOnlyList<Card>>();
        translator.CardsReady += emitted.Add;
        var t0 = DateTimeOffset.UnixEpoch;

        // Positions 1 and 2 are only buffered; nothing is emitted until the position wraps.
        translator.Process([Rec("1", "10"), Rec("2", "20")], t0);
        Assert.Empty(emitted);
        translator.Process([Rec("1", "30")], t0);  // position wraps: the stack so far flushes

        var cards = Assert.Single(emitted);
        Assert.Equal(["STOP", "MUS", "MUS"], cards.Select(c => c.Category)); // no position 0: placeholder first
        Assert.Equal(t0, cards[0].StartsAt);
        Assert.Equal(t0.AddSeconds(20), cards[1].StartsAt);                 // placeholder lasts 20 s
        // Each card starts where the previous one ends.
        Assert.Equal(cards[1].EndsAt, cards[2].StartsAt);
    }

    [Fact]
    public void Now_playing_record_leads_with_its_intro_and_later_stacks_only_feed_the_next_start()
    {
        var translator = new WideOrbitTranslator(NullLogger<WideOrbitTranslator>.Instance, new CategoryMapper());
        var emitted = new List<IReadOnlyList<Card>>();
        translator.CardsReady += emitted.Add;
        var t0 = DateTimeOffset.UnixEpoch;

        // The empty stack position marks the now-playing record, and its duration includes the
        // intro: 180000 + 5000 = 185000 ms.
        translator.Process([Rec("", "1", "180000", "5000"), Rec("0", "2")], t0);
        var first = Assert.Single(emitted);
        Assert.Equal("T1", first[0].Title);
        Assert.Equal(185000, first[0].DurationMs);

        translator.Process([Rec("0", "3"), Rec("1", "4"), Rec("2", "5"), Rec("3", "6"), Rec("4", "7")], t0);
        Assert.Single(emitted);                                   // start-event mode: stack alone emits nothing

        translator.Process([Rec("", "8")], t0);
        // The new now-playing record leads, followed by the five stacked records in order.
        Assert.Equal(["T8", "T3", "T4", "T5", "T6", "T7"], emitted[1].Select(c => c.Title));

        translator.Process([Rec("", "8")], t0);
        Assert.Equal(2, emitted.Count);                           // same current item: dropped
    }
}
