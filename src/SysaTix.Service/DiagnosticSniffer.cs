/*
 * Runs a temporary packet sniffer for the Diagnostics page. Start cancels any earlier session and
 * launches one sniff-only CustomListener per chosen protocol, and their packets flow through
 * PushPacket. AnalyzeContentAsync sends supplied text down the same path with protocol "File".
 * Each packet or file takes the next number from one shared sequence and is broadcast as
 * "SnifferPacket". It then goes to a language model, whose field-to-role answer is broadcast as
 * "SnifferAiMapping" under the same number so the page can pair the two messages.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using SysaTix.Service.Hubs;
using SysaTix.Metadata.Listeners;
using SysaTix.Metadata.WideOrbit;

namespace SysaTix.Service;

/// <summary>
/// Temporary listener for the Diagnostics page that can stream either TCP or
/// UDP packets and forwards them to the page through SignalR.
/// </summary>
public sealed class DiagnosticSniffer : IDisposable
{
    private readonly IHubContext<SysaTixHub> _hub;
    private readonly ILoggerFactory _loggerFactory;
    private readonly LicenseService _license;
    private CancellationTokenSource? _cts;
    private Task? _runTask;
    /// <summary>
    /// Listener callbacks, file analysis and reanalysis all draw from this counter, so it only
    /// advances through Interlocked.Increment; Start sets it back to 0.
    /// </summary>
    private int _packetSeq;
    private string? _lastRaw;
    private Dictionary<string, string>? _lastFields;
    private readonly object _lastLock = new();

    public bool IsRunning { get; private set; }
    public string? BindIp { get; private set; }
    public int Port { get; private set; }
    public object? LastPacket { get; private set; }

    public DiagnosticSniffer(IHubContext<SysaTixHub> hub, ILoggerFactory loggerFactory, LicenseService license)
    {
        _hub = hub;
        _loggerFactory = loggerFactory;
        _license = license;
    }

    public void Start(string bindIp, int port, bool tcp, bool udp)
    {
        // Stop runs first so the previous session's token is cancelled and its stopped status is
        // broadcast before the new listeners start on the port.
        Stop();
        BindIp = bindIp;
        Port = port;
        IsRunning = true;
        _packetSeq = 0;
        _cts = new CancellationTokenSource();
        _runTask = RunAsync(bindIp, port, tcp, udp, _cts.Token);
        _ = _hub.Clients.All.SendAsync("SnifferStatus", true, bindIp, port);
    }

    public void Stop()
    {
        // This returns when nothing was started or it is already stopped, so Dispose after Stop
        // does not broadcast a second stopped status.
        if (_cts is null)
            return;

        IsRunning = false;
        _cts.Cancel();
        _cts.Dispose();
        _cts = null;
        _ = _hub.Clients.All.SendAsync("SnifferStatus", false, BindIp, Port);
    }

    private async Task RunAsync(string bindIp, int port, bool tcp, bool udp, CancellationToken ct)
    {
        var tasks = new List<Task>();
        // When both TCP and UDP are sniffed on the same address and port, the two listeners share
        // this one mapper.
        var mapper = new CategoryMapper();

        if (tcp)
        {
            var config = new CustomListenerConfig
            {
                Mode = CustomSourceMode.TcpServer,
                Port = port,
                BindIp = bindIp,
                Format = CustomParserFormat.Auto,
                SniffOnly = true,
                SniffPacketLimit = 0,
            };
            var listener = new CustomListener(config, mapper, _loggerFactory.CreateLogger<CustomListener>());
            listener.SniffReceived += packet => PushPacket(packet, "TCP");
            tasks.Add(listener.RunAsync(ct));
        }

        if (udp)
        {
            var config = new CustomListenerConfig
            {
                Mode = CustomSourceMode.Udp,
                Port = port,
                BindIp = bindIp,
                Format = CustomParserFormat.Auto,
                SniffOnly = true,
                SniffPacketLimit = 0,
            };
            var listener = new CustomListener(config, mapper, _loggerFactory.CreateLogger<CustomListener>());
            listener.SniffReceived += packet => PushPacket(packet, "UDP");
            tasks.Add(listener.RunAsync(ct));
        }

        // With neither protocol selected, the task completes at once and no listener runs.
        if (tasks.Count > 0)
            await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    public async Task AnalyzeContentAsync(string content)
    {
        var seq = Interlocked.Increment(ref _packetSeq);
        // A file arrives without any parser output, so its format, fields, system guess and
        // suggested config are all derived here in turn. The config starts from a default
        // CustomListenerConfig.
        var format = RawFieldExtractor.DetectFormat(content);
        var fields = RawFieldExtractor.SniffAllFields(content, format);
        var sys = RawFieldExtractor.IdentifySystem(fields, format);
        var suggestedConfig = RawFieldExtractor.SuggestConfig(format, fields, new CustomListenerConfig());
        // The confidence fraction becomes a whole percentage; for example, 0.834 rounds to 83.
        var result = new
        {
            seq,
            protocol = "File",
            raw = content,
            format = format.ToString(),
            fields,
            system = sys.System,
            confidence = (int)Math.Round(sys.Confidence * 100),
            evidence = sys.Evidence,
            suggestedConfig,
        };
        // Remembered so ReanalyzeAsync can resend the most recent packet or file; the raw text and
        // its fields are written and read together under a lock, so they always belong to one packet.
        lock (_lastLock) { _lastRaw = content; _lastFields = fields; }
        LastPacket = result;
        await _hub.Clients.All.SendAsync("SnifferPacket", result);
        // This is awaited after the packet broadcast, so the page already holds the packet before
        // the mapping with the same seq arrives.
        await AnalyzeWithClaudeAsync(content, fields, seq);
    }

    public async Task ReanalyzeAsync()
    {
        string? raw; Dictionary<string, string>? fields;
        lock (_lastLock) { raw = _lastRaw; fields = _lastFields; }
        if (raw == null || fields == null) return;
        // A fresh number is taken, so the repeated mapping is reported under a new seq rather than
        // the packet's original one.
        var seq = Interlocked.Increment(ref _packetSeq);
        await AnalyzeWithClaudeAsync(raw, fields, seq);
    }

    private void PushPacket(SniffPacketData packet, string protocol)
    {
        var seq = Interlocked.Increment(ref _packetSeq);
        // Format names the listener does not recognise fall back to Raw rather than failing
        // the packet.
        var format = Enum.TryParse<CustomParserFormat>(packet.Format, out var fmt) ? fmt : CustomParserFormat.Raw;
        // The listener has already supplied the fields and a suggested config, so only the system
        // guess is computed here, from the parsed format.
        var sys = RawFieldExtractor.IdentifySystem(packet.Fields, format);
        var result = new
        {
            seq,
            protocol,
            raw = packet.Raw,
            format = packet.Format,
            fields = packet.Fields,
            system = sys.System,
            confidence = (int)Math.Round(sys.Confidence * 100),
            evidence = sys.Evidence,
            suggestedConfig = packet.SuggestedConfig,
        };
        lock (_lastLock) { _lastRaw = packet.Raw; _lastFields = packet.Fields; }
        LastPacket = result;
        // Both sends start without being awaited because this runs inside the listener's void
        // event handler. The mapping follows later, keyed by seq.
        _ = _hub.Clients.All.SendAsync("SnifferPacket", result);
        _ = AnalyzeWithClaudeAsync(packet.Raw, packet.Fields, seq);
    }

    private async Task AnalyzeWithClaudeAsync(string raw, Dictionary<string, string> fields, int seq)
    {
        // Without a license key, no model call is made, but the page still gets a mapping message
        // for this seq that carries only an error.
        if (_license.LicenseKey is null)
        {
            await _hub.Clients.All.SendAsync("SnifferAiMapping", new { seq, fieldMappings = (object?)null, error = (string?)"No active license." });
            return;
        }

        try
        {
            var fieldsJson = JsonSerializer.Serialize(fields);
            // The prompt lists the allowed roles and asks for JSON only. It includes the extracted
            // fields and the raw text so the model can match keys to values.
            var prompt = "Map these broadcast automation fields to roles. Reply with ONLY JSON: {\"fieldMappings\":{\"key\":\"Role\"}}\n" +
                         "Roles: Title, Artist, Category, Type, Cart, Duration, Album, Year, (ignore)\n" +
                         $"Fields: {fieldsJson}\nRaw: {raw}";

            var response = await _license.CallClaudeAsync("claude-haiku-4-5-20251001", 128, prompt);
            using var doc = JsonDocument.Parse(response);
            // The reply must be JSON whose first "content" entry holds the model's text; a missing
            // property throws and is handled by the catch below.
            var text = doc.RootElement.GetProperty("content")[0].GetProperty("text").GetString() ?? "";
            // The match is greedy, running from the first "{" to the last "}", so any prose around
            // the JSON is dropped. For example, 'Sure: {"fieldMappings":{"f1":"Title"}} done'
            // yields just the braces part.
            var match = System.Text.RegularExpressions.Regex.Match(text, @"\{[\s\S]*\}");
            if (!match.Success)
            {
                await _hub.Clients.All.SendAsync("SnifferAiMapping", new { seq, fieldMappings = (object?)null, error = (string?)"Could not parse Claude response." });
                return;
            }

            using var mapDoc = JsonDocument.Parse(match.Value);
            var mappings = new Dictionary<string, string>();
            if (mapDoc.RootElement.TryGetProperty("fieldMappings", out var fm))
            {
                foreach (var prop in fm.EnumerateObject())
                    mappings[prop.Name] = prop.Value.GetString() ?? "(ignore)";
            }

            await _hub.Clients.All.SendAsync("SnifferAiMapping", new { seq, fieldMappings = (object?)mappings, error = (string?)null });
        }
        catch (Exception ex)
        {
            // Any failure, whether network, parsing or an unexpected shape, becomes an error
            // message for this seq instead of escaping to callers.
            await _hub.Clients.All.SendAsync("SnifferAiMapping", new { seq, fieldMappings = (object?)null, error = (string?)ex.Message });
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
