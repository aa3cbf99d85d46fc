using Text = System.Text.Encoding;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Core.Models;
using SysaTix.Delivery.Segmenting;
using SysaTix.Delivery.Upload;

namespace SysaTix.Delivery.Tests;

/// <summary>AisUploader and MetaApiClient against the HTTP stand-in stubs/ingest/ingest.py.</summary>
public class IngestTests
{
    /// <summary>
    /// Recorded requests keep their order, and each body arrives base64-encoded and is decoded back
    /// to bytes.
    /// </summary>
    private static async Task<List<(string Path, string ContentType, string Auth, byte[] Body)>> PostedAsync(string prefix)
    {
        using var http = new HttpClient();
        using var doc = JsonDocument.Parse(await http.GetStringAsync(Loopback.Ingest + "/_requests"));
        return doc.RootElement.EnumerateArray()
            .Select(r => (r.GetProperty("path").GetString()!, r.GetProperty("contentType").GetString()!,
                r.GetProperty("authorization").GetString()!, Convert.FromBase64String(r.GetProperty("body").GetString()!)))
            .Where(r => r.Item1.StartsWith(prefix)).ToList();
    }

    [Fact]
    public async Task Ais_posts_master_segments_and_playlist_with_real_durations_and_quoted_codecs()
    {
        // Eight hex characters of a fresh GUID make the radio id, and with it every path, unique.
        var radio = "r" + Guid.NewGuid().ToString("N")[..8];
        using var ais = new AisUploader(new AisUploaderConfig
        {
            Name = "ais", Host = Loopback.Ingest, RadioId = radio, MountPoint = "m", Password = "pw"
        }, NullLogger<AisUploader>.Instance);
        var card = new Card { Title = "Café", Artist = "Ñu" };
        // For i = 1 the name ends in 1700000010; the data is a bare 4-byte ADTS header.
        for (int i = 1; i <= 3; i++)
            Assert.True(await ais.UploadAsync(new Segment
            {
                Name = $"segment-0000000{i}-17000000{i}0.aac", Data = [0xFF, 0xF1, 0x50, 0x80], Codec = "aac",
                Bitrate = "64k", FrameCount = 234, Card = card
            }, CancellationToken.None));

        var posted = await PostedAsync("/" + radio);
        // The master playlist at the radio level is posted before any segment.
        Assert.Equal("/" + radio + "/playlist.m3u8", posted[0].Path);
        // "64k" becomes BANDWIDTH=64000, and the aac codec is given as a quoted mp4a.40.2.
        Assert.Contains("BANDWIDTH=64000,CODECS=\"mp4a.40.2\"", Text.UTF8.GetString(posted[0].Body));
        // The Basic user is "source" with the configured password.
        Assert.Equal("Basic " + Convert.ToBase64String(Text.ASCII.GetBytes("source:pw")), posted[0].Auth);

        var audio = posted[1];
        Assert.Equal($"/{radio}/m/segment-00000001-1700000010.aac", audio.Path);
        Assert.Equal("audio/aac", audio.ContentType);
        // ID3v2.4 header, since its text frames carry encoding byte 3 (UTF-8): TIT2 "Café".
        Assert.Equal("ID3"u8.ToArray().Concat(new byte[] { 4, 0 }), audio.Body[..5]);
        // The first frame starts right after the 10-byte tag header.
        Assert.Equal("TIT2"u8.ToArray(), audio.Body[10..14]);
        // The frame header takes bytes 10 to 19, so byte 20 is the text encoding.
        Assert.Equal(3, audio.Body[20]);
        // Byte 17 is the low byte of the frame size, which counts the encoding byte too: "Café" is
        // 5 UTF-8 bytes, so the size is 6.
        Assert.Equal("Café", Text.UTF8.GetString(audio.Body, 21, audio.Body[17] - 1));
        // The segment data follows the tag unchanged, at its end.
        Assert.Equal(new byte[] { 0xFF, 0xF1, 0x50, 0x80 }, audio.Body[^4..]);

        // 234 frames of 2048 samples at 48 kHz = 9.984 s.
        var playlist = Text.UTF8.GetString(posted.Last(p => p.Path == $"/{radio}/m/playlist.m3u8").Body);
        // 9.984 s rounds up to a target duration of 10.
        Assert.Contains("#EXT-X-TARGETDURATION:10\n", playlist);
        // The number of split parts minus one counts the entries: all three segments are listed at
        // 9.984 s.
        Assert.Equal(3, playlist.Split("#EXTINF:9.984,\n").Length - 1);
    }

    [Fact]
    public async Task Post_api_gets_segment_metadata_and_closes_the_previous_event()
    {
        var path = "/meta-" + Guid.NewGuid().ToString("N")[..8];
        var client = new MetaApiClient(new MetaApiConfig { Url = Loopback.Ingest + path, Station = "WXYZ", ApiKey = "k" },
            NullLogger<MetaApiClient>.Instance);
        await client.NotifyAsync(new Segment
        {
            Name = "segment-00000001-1700000000.5.aac", Data = new byte[100], FrameCount = 234, EventId = 1700000000.5,
            Card = new Card { Title = "A", Artist = "B", Category = "SONG" }
        }, CancellationToken.None);
        await client.NotifyAsync(new Segment
        {
            Name = "segment-00000002-1700000010.aac", Data = new byte[100], FrameCount = 234, EventId = 1700000010,
            Card = new Card { Title = "C", Artist = "D", Cart = "X1" }
        }, CancellationToken.None);

        var posted = await PostedAsync(path);
        Assert.Equal(2, posted.Count);
        // The posts go to the configured URL with a trailing slash.
        Assert.Equal(path + "/", posted[0].Path);
        // The Basic user is the station name in lowercase plus "-appliance": WXYZ gives
        // wxyz-appliance.
        Assert.Equal("Basic " + Convert.ToBase64String(Text.ASCII.GetBytes("wxyz-appliance:k")), posted[0].Auth);
        using var first = JsonDocument.Parse(posted[0].Body);
        var seg = first.RootElement.GetProperty("segment");
        // The event id is written with six decimals: 1700000000.5 gives "1700000000.500000".
        Assert.Equal("1700000000.500000", seg.GetProperty("id").GetString());
        // 234 frames × 2048 samples / 48000 Hz = 9.984 s.
        Assert.Equal(9.984, seg.GetProperty("duration").GetDouble(), 3);
        // The first card's Category gives category_id; the second card has no Category, and its
        // Cart "X1" is sent instead.
        Assert.Equal("SONG", first.RootElement.GetProperty("cart").GetProperty("category_id").GetString());
        using var second = JsonDocument.Parse(posted[1].Body);
        // The second post names the previous segment's event in last_event_info.
        Assert.Equal("1700000000.500000", second.RootElement.GetProperty("last_event_info").GetProperty("event_id").GetString());
        Assert.Equal("X1", second.RootElement.GetProperty("cart").GetProperty("category_id").GetString());
    }
}
