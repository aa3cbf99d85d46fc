/*
 * Tests for the custom automation listener and RawFieldExtractor. They cover format detection from
 * packet text and field extraction from JSON, XML and delimited packets. Two tests run
 * CustomListener on real loopback sockets: a UDP sniff-only run whose suggested config is read
 * back and used to extract the same packet, and a TCP run whose XML document arrives in two
 * writes. The last test covers identifying the sending system from field names.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Core.Models;
using SysaTix.Metadata.Listeners;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Tests;

public class CustomListenerTests
{
    /// <summary>
    /// Leading whitespace before "&lt;" still detects XML. A pipe inside XML stays XML, a pipe or
    /// tab alone means delimited, and a comma alone falls back to Raw.
    /// </summary>
    [Theory]
    [InlineData("  <NowPlaying/>", CustomParserFormat.Xml)]
    [InlineData("{\"title\":\"a\"}", CustomParserFormat.Json)]
    [InlineData("[{\"title\":\"a\"}]", CustomParserFormat.Json)]
    [InlineData("<x>a|b</x>", CustomParserFormat.Xml)]
    [InlineData("a|b|c", CustomParserFormat.Delimited)]
    [InlineData("a\tb", CustomParserFormat.Delimited)]
    [InlineData("a,b", CustomParserFormat.Raw)]
    public void Format_is_detected_from_the_packet(string raw, CustomParserFormat expected)
        => Assert.Equal(expected, RawFieldExtractor.DetectFormat(raw));

    [Fact]
    public void Fields_are_found_by_name_at_any_depth_with_the_type_field_as_category_fallback()
    {
        var config = new CustomListenerConfig
        {
            TitleField = "title", ArtistField = "artist", CategoryField = "category", TypeField = "kind",
            CartField = "cart", DurationField = "len", DurationUnit = DurationUnit.Seconds,
        };

        // Names are found inside the nested evt object. The numeric cart 42 comes back as the
        // string "42", and "180.5" seconds becomes 180500 ms.
        var json = RawFieldExtractor.ExtractCardFields(
            "{\"evt\":{\"title\":\"T\",\"artist\":\"A\",\"kind\":\"MUS\",\"cart\":42,\"len\":\"180.5\"}}",
            CustomParserFormat.Json, config);
        // The title comes from an attribute on Track and the rest from elements; with no cart or
        // duration present, the result has "" and 0.
        var xml = RawFieldExtractor.ExtractCardFields(
            "<Event><Track title=\"T2\"/><artist>A2</artist><category>COM</category></Event>",
            CustomParserFormat.Xml, config);

        Assert.Equal(("T", "A", "MUS", "42", 180500d), json);
        Assert.Equal(("T2", "A2", "COM", "", 0d), xml);
        // Without a title the result is null, and so is Raw text.
        Assert.Null(RawFieldExtractor.ExtractCardFields("{\"category\":\"MUS\"}", CustomParserFormat.Json, config));
        Assert.Null(RawFieldExtractor.ExtractCardFields("just text", CustomParserFormat.Raw, config));
    }

    [Fact]
    public void Delimited_packet_without_configured_fields_gives_no_card()
    {
        var config = new CustomListenerConfig { Format = CustomParserFormat.Delimited };

        // A delimited packet with no DelimitedFields configured gives null, so no card.
        Assert.Null(RawFieldExtractor.ExtractCardFields("Artist|Title|MUS", CustomParserFormat.Delimited, config));
    }

    [Fact]
    public async Task Sniffer_reports_the_packet_and_its_suggested_config_loads_back_and_extracts_the_card()
    {
        int port;
        // Binding port 0 lets the OS choose a free port, which is released again when the probe is
        // disposed.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var listener = new CustomListener(
            new CustomListenerConfig { Mode = CustomSourceMode.Udp, Port = port, BindIp = "127.0.0.1", SniffOnly = true },
            new CategoryMapper(), NullLogger<CustomListener>.Instance);
        // Continuations run asynchronously so the test's code after the await does not run inline
        // on the listener's receive path.
        var sniffed = new TaskCompletionSource<SniffPacketData>(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.SniffReceived += sniffed.SetResult;
        // Throwing here turns any card raised in sniff-only mode into a failure.
        listener.CardsReady += _ => throw new InvalidOperationException("sniffing raises no cards");
        const string packet = "Song Q|Artist Q|MUS|5|200000";

        using var cts = new CancellationTokenSource();
        Task run = listener.RunAsync(cts.Token);
        using (var udp = new UdpClient())
            await udp.SendAsync(Encoding.UTF8.GetBytes(packet), new IPEndPoint(IPAddress.Loopback, port));
        SniffPacketData data = await sniffed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        cts.Cancel();
        await run;

        Assert.Equal(1, data.PacketNumber);
        Assert.Equal("Delimited", data.Format);
        // Delimited fields are keyed by zero-based position, so "[1]" is the second field, "Artist
        // Q".
        Assert.Equal("Artist Q", data.Fields["[1]"]);
        // SuggestedConfig is JSON with the listener config under a "Custom" property.
        var suggested = JsonDocument.Parse(data.SuggestedConfig).RootElement.GetProperty("Custom")
            .Deserialize<CustomListenerConfig>()!;
        Assert.Equal(CustomSourceMode.Udp, suggested.Mode);
        Assert.Equal(port, suggested.Port);
        // The suggested config must map the fields back to title, artist, category, cart and a
        // duration of 200000 ms.
        Assert.Equal(("Song Q", "Artist Q", "MUS", "5", 200000d),
            RawFieldExtractor.ExtractCardFields(packet, suggested.Format, suggested));
    }

    [Fact]
    public async Task Tcp_xml_document_split_after_an_inner_closing_tag_waits_for_its_root_end()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Starting and stopping a listener on port 0 reserves nothing; it only reads back a port
        // that was free at that moment.
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new CustomListener(
            new CustomListenerConfig
            {
                Mode = CustomSourceMode.TcpServer, Port = port, BindIp = "127.0.0.1",
                TitleField = "title", ArtistField = "artist",
            },
            new CategoryMapper(), NullLogger<CustomListener>.Instance);
        var got = new TaskCompletionSource<Card>(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.CardsReady += cards => got.TrySetResult(cards[0]);

        using var cts = new CancellationTokenSource();
        Task run = listener.RunAsync(cts.Token);
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        var stream = client.GetStream();
        // The first write ends after the inner </title>, so a complete element has arrived but the
        // root is still open.
        await stream.WriteAsync(Encoding.UTF8.GetBytes("<NowPlaying><title>Split</title>"));
        // The pause lets the listener read the first part on its own before the rest arrives.
        await Task.Delay(300);
        // The connection stays open: the card must come from the reads, not the final flush.
        await stream.WriteAsync(Encoding.UTF8.GetBytes("<artist>Band</artist></NowPlaying>"));
        var card = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        cts.Cancel();
        await run;

        Assert.Equal(("Split", "Band"), (card.Title, card.Artist));
    }

    [Fact]
    public void System_is_identified_from_its_field_names()
    {
        // Field names are collected from the packet; cart_number and group_name are what match the
        // Rivendell profile.
        var fields = RawFieldExtractor.SniffAllFields(
            "{\"title\":\"W\",\"cart_number\":1,\"group_name\":\"MUSIC\"}", CustomParserFormat.Json);

        Assert.Equal("Rivendell", RawFieldExtractor.IdentifySystem(fields, CustomParserFormat.Json).System);
        Assert.Equal("Unknown", RawFieldExtractor.IdentifySystem(new() { ["x"] = "1" }, CustomParserFormat.Json).System);
    }
}
