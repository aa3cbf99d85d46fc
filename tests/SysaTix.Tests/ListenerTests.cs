/*
 * End-to-end tests for every automation listener over real loopback sockets. Create builds the
 * listener for a system name. FirstCardAsync runs it, sends through a callback and waits for the
 * first card, then cancels it. Wire samples per system, including fractional durations, must turn
 * into the expected title, category and millisecond duration while a comma-decimal culture is in
 * effect. Further tests cover TCP reads split after an XML declaration, a blank keepalive line in
 * front of a Faai line, and the WideOrbit listener releasing its port on cancellation.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Core.Models;
using SysaTix.Metadata;
using SysaTix.Metadata.Listeners;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Tests;

public class ListenerTests
{
    private const string Loopback = "127.0.0.1";

    private static int FreePort(bool udp = false)
    {
        // UDP and TCP ports are separate spaces, so the caller picks the one matching the
        // listener's transport.
        if (udp)
        {
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
        }
        // The TCP probe is stopped at once, so the port is only known to have been free when it
        // was read.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs the listener, sends through <paramref name="send"/> and waits for its first card.</summary>
    private static async Task<Card> FirstCardAsync(IAutomationListener listener, Func<Task> send)
    {
        // TrySetResult keeps the first card and quietly ignores any later batches.
        var got = new TaskCompletionSource<Card>(TaskCreationOptions.RunContinuationsAsynchronously);
        listener.CardsReady += cards => got.TrySetResult(cards[0]);
        using var cts = new CancellationTokenSource();
        Task run = listener.RunAsync(cts.Token);
        try
        {
            await send();
            // Waits at most 10 seconds; a listener that never produces a card fails with a
            // timeout.
            return await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            cts.Cancel();
            // Cancellation ending the run task is expected here; other exceptions from the
            // listener still fail the test.
            try { await run; } catch (OperationCanceledException) { }
        }
    }

    private static async Task SendTcpAsync(int port, params string[] parts)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(Loopback, port);
        var stream = client.GetStream();
        foreach (var part in parts)
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(part));
            // Each part is followed by a 300 ms pause, so separate parts arrive as separate reads
            // and the connection stays open until the last pause ends.
            await Task.Delay(300);
        }
    }

    private static async Task SendUdpAsync(int port, string text)
    {
        using var udp = new UdpClient();
        await udp.SendAsync(Encoding.UTF8.GetBytes(text), new IPEndPoint(IPAddress.Loopback, port));
    }

    /// <summary>
    /// Each row holds system, transport, wire text, expected title, expected category and expected
    /// duration in ms. Framing follows each system: a trailing NUL, CRLF, LF or nothing. Units
    /// differ too. WideOrbit adds intro to duration (215000 + 5000 = 220000), Faai gives seconds
    /// (354 → 354000), and Enco gives milliseconds.
    /// </summary>
    public static TheoryData<string, string, string, string, string, double> WireSamples => new()
    {
        { "WideOrbit", "tcp", "<?xml version=\"1.0\"?><list><item><stack_pos></stack_pos><category>MUS</category><cart>1234</cart><title>Song A</title><artist>Band A</artist><duration>215000</duration><intro>5000</intro><media_type>Song</media_type></item></list>\0", "Song A", "SONG", 220000 },
        { "Enco", "tcp", "Bohemian Rhapsody|Queen|SONG|M1234|354000\r\n", "Bohemian Rhapsody", "SONG", 354000 },
        { "Faai", "tcp", "|Queen|Bohemian Rhapsody|Song|MUS|354\r\n", "Bohemian Rhapsody", "MUS", 354000 },
        { "AudioVault", "tcp", "<NowPlaying Status=\"Playing\" Title=\"Imagine\" Artist=\"John Lennon\" Category=\"MUS\" Cart=\"0042\" Duration=\"183\"/>\0", "Imagine", "MUS", 183000 },
        { "IMediaTouch", "tcp", "<Event StackPosition=\"0\" Title=\"Hey Jude\" Artist=\"The Beatles\" Category=\"SONG\" Cart=\"B001\" Duration=\"431000\"/>\0", "Hey Jude", "SONG", 431000 },
        { "Maestro", "tcp", "<Event><NowPlaying Title=\"Yesterday\" Artist=\"The Beatles\" Category=\"MUS\" Cart=\"C777\" Duration=\"125\"/></Event>", "Yesterday", "MUS", 125000 },
        { "RadioBoss", "tcp", "<NowPlaying><Title>Africa</Title><Artist>Toto</Artist><Category>MUSIC</Category><CartName>toto_africa.mp3</CartName><Duration>295</Duration></NowPlaying>\r\n", "Africa", "MUSIC", 295000 },
        { "NexGen", "udp", "<Event><Title>Take On Me</Title><Artist>a-ha</Artist><Category>MUS</Category><Cart>55512</Cart><Duration>225.5</Duration></Event>", "Take On Me", "MUS", 225500 },
        { "Zetta", "udp", "<Zetta SongTitle=\"Running Up That Hill\" ArtistName=\"Kate Bush\" Category=\"MUS\" CutID=\"9001\" Length=\"298\"/>", "Running Up That Hill", "MUS", 298000 },
        { "Rivendell", "udp", "{\"title\":\"Wonderwall\",\"artist\":\"Oasis\",\"group_name\":\"MUSIC\",\"cart_number\":100123,\"length\":258000}", "Wonderwall", "MUSIC", 258000 },
        { "CustomTcpAuto", "tcp", "<NowPlaying><title>Song X</title><artist>Artist X</artist><category>MUS</category><cart>77</cart><duration>200000</duration></NowPlaying>\n", "Song X", "MUS", 200000 },
        { "CustomUdpDelimited", "udp", "Artist Z|Song Z|MUS|79|200", "Song Z", "MUS", 200000 },
    };

    /// <summary>
    /// Each name maps to its listener on the given port, bound to loopback with a fresh
    /// CategoryMapper; an unknown name throws.
    /// </summary>
    private static IAutomationListener Create(string system, int port)
    {
        var mapper = new CategoryMapper();
        return system switch
        {
            "WideOrbit" => new WideOrbitListener(port,
                new WideOrbitXmlParser(NullLogger<WideOrbitXmlParser>.Instance),
                new WideOrbitTranslator(NullLogger<WideOrbitTranslator>.Instance, mapper),
                NullLogger<WideOrbitListener>.Instance, Loopback),
            "Enco" => new EncoListener(port, mapper, NullLogger<EncoListener>.Instance, Loopback),
            "Faai" => new FaaiListener(port, mapper, NullLogger<FaaiListener>.Instance, Loopback),
            "AudioVault" => new AudioVaultListener(port, mapper, NullLogger<AudioVaultListener>.Instance, Loopback),
            "IMediaTouch" => new IMediaTouchListener(port, mapper, NullLogger<IMediaTouchListener>.Instance, Loopback),
            "Maestro" => new MaestroListener(port, mapper, NullLogger<MaestroListener>.Instance, Loopback),
            "RadioBoss" => new RadioBossListener(port, mapper, NullLogger<RadioBossListener>.Instance, Loopback),
            "NexGen" => new NexGenListener(port, mapper, NullLogger<NexGenListener>.Instance, Loopback),
            "Zetta" => new ZettaListener(port, mapper, NullLogger<ZettaListener>.Instance, Loopback),
            "Rivendell" => new RivendellListener(port, mapper, NullLogger<RivendellListener>.Instance, Loopback),
            "CustomTcpAuto" => new CustomListener(new CustomListenerConfig
            {
                Mode = CustomSourceMode.TcpServer, Port = port, BindIp = Loopback,
                TitleField = "title", ArtistField = "artist", CategoryField = "category",
                CartField = "cart", DurationField = "duration",
            }, mapper, NullLogger<CustomListener>.Instance),
            "CustomUdpDelimited" => new CustomListener(new CustomListenerConfig
            {
                Mode = CustomSourceMode.Udp, Port = port, BindIp = Loopback, Format = CustomParserFormat.Delimited,
                DelimitedFields = ["Artist", "Title", "Category", "Cart", "Duration"], DurationUnit = DurationUnit.Seconds,
            }, mapper, NullLogger<CustomListener>.Instance),
            _ => throw new ArgumentOutOfRangeException(nameof(system)),
        };
    }

    /// <summary>
    /// Runs over both data sets, so each system is checked with whole and fractional durations.
    /// </summary>
    [Theory]
    [MemberData(nameof(WireSamples))]
    [MemberData(nameof(FractionalDurations))]
    public async Task Listener_turns_its_wire_sample_into_a_card(
        string system, string transport, string wire, string title, string category, double durationMs)
    {
        // On a comma-decimal host a duration with a dot still reads the same.
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as the decimal separator, so a parser that relied on the current
        // culture would misread values such as "225.5". The original culture is restored in
        // finally.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            int port = FreePort(transport == "udp");
            var listener = Create(system, port);

            Card card = await FirstCardAsync(listener,
                () => transport == "udp" ? SendUdpAsync(port, wire) : SendTcpAsync(port, wire));

            Assert.Equal(title, card.Title);
            Assert.Equal(category, card.Category);
            // Durations must match exactly, and EndsAt must be StartsAt plus that duration.
            Assert.Equal(durationMs, card.DurationMs);
            Assert.Equal(card.StartsAt.AddMilliseconds(durationMs), card.EndsAt);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Systems sending seconds turn a .5 into an extra 500 ms (354.5 → 354500). Those sending
    /// milliseconds keep the fraction (354000.5).
    /// </summary>
    public static TheoryData<string, string, string, string, string, double> FractionalDurations => new()
    {
        { "Enco", "tcp", "Bohemian Rhapsody|Queen|SONG|M1234|354000.5\r\n", "Bohemian Rhapsody", "SONG", 354000.5 },
        { "Faai", "tcp", "|Queen|Bohemian Rhapsody|Song|MUS|354.5\r\n", "Bohemian Rhapsody", "MUS", 354500 },
        { "AudioVault", "tcp", "<NowPlaying Status=\"Playing\" Title=\"Imagine\" Artist=\"John Lennon\" Category=\"MUS\" Cart=\"0042\" Duration=\"183.5\"/>\0", "Imagine", "MUS", 183500 },
        { "IMediaTouch", "tcp", "<Event StackPosition=\"0\" Title=\"Hey Jude\" Artist=\"The Beatles\" Category=\"SONG\" Cart=\"B001\" Duration=\"431000.5\"/>\0", "Hey Jude", "SONG", 431000.5 },
        { "Maestro", "tcp", "<Event><NowPlaying Title=\"Yesterday\" Artist=\"The Beatles\" Category=\"MUS\" Cart=\"C777\" Duration=\"125.5\"/></Event>", "Yesterday", "MUS", 125500 },
        { "RadioBoss", "tcp", "<NowPlaying><Title>Africa</Title><Artist>Toto</Artist><Category>MUSIC</Category><CartName>toto_africa.mp3</CartName><Duration>295.5</Duration></NowPlaying>\r\n", "Africa", "MUSIC", 295500 },
        { "Zetta", "udp", "<Zetta SongTitle=\"Running Up That Hill\" ArtistName=\"Kate Bush\" Category=\"MUS\" CutID=\"9001\" Length=\"298.5\"/>", "Running Up That Hill", "MUS", 298500 },
        { "CustomUdpDelimited", "udp", "Artist Z|Song Z|MUS|79|200.5", "Song Z", "MUS", 200500 },
    };

    [Fact]
    public async Task Xml_listener_keeps_the_connection_when_a_read_ends_after_the_xml_declaration()
    {
        int port = FreePort();
        var listener = Create("RadioBoss", port);
        using var client = new TcpClient();

        Card card = await FirstCardAsync(listener, async () =>
        {
            await client.ConnectAsync(Loopback, port);
            var stream = client.GetStream();
            // This first read ends right after the XML declaration; the document itself follows
            // 300 ms later on the same connection.
            await stream.WriteAsync(Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>"));
            await Task.Delay(300);
            await stream.WriteAsync(Encoding.UTF8.GetBytes("<NowPlaying><Title>Late</Title><Artist>Band</Artist><Cart>9</Cart></NowPlaying>"));
        });

        Assert.Equal("Late", card.Title);
    }

    [Fact]
    public async Task Faai_line_behind_a_blank_keepalive_is_handled_without_waiting_for_more_data()
    {
        int port = FreePort();
        var listener = Create("Faai", port);
        using var client = new TcpClient();

        // The connection stays open: the card must come from the read that held the line.
        Card card = await FirstCardAsync(listener, async () =>
        {
            await client.ConnectAsync(Loopback, port);
            // A blank CRLF comes before the real line, and the connection is not closed, so the
            // card must come from this single read.
            await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes("\r\n|Artist K|Title K|Song|MUS|200\r\n"));
        });

        Assert.Equal("Artist K", card.Artist);
    }

    [Fact]
    public async Task WideOrbit_listener_frees_its_port_when_cancelled()
    {
        int port = FreePort();
        // The second run binds the same port, so it starts only if the first run released it.
        for (int run = 0; run < 2; run++)
        {
            var listener = Create("WideOrbit", port);
            using var cts = new CancellationTokenSource();
            Task task = listener.RunAsync(cts.Token);
            // Gives the listener 100 ms to start listening before it is cancelled.
            await Task.Delay(100);
            cts.Cancel();
            // Unlike FirstCardAsync, this awaits without catching, so the run must end on
            // cancellation without throwing.
            await task;
        }
    }
}
