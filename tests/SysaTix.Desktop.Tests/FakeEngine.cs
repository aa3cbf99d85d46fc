/*
 * Stands in for the engine's HTTP side by being put, through reflection, into EngineClient's
 * private _http field, so every client call reaches SendAsync. SendAsync records each call as
 * "METHOD /path" with its body and answers with the JSON that Reply returns, or 503 when it
 * returns null. Raise fires the client's hub events directly, and Until pumps the UI dispatcher so
 * async handlers can finish.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Avalonia.Threading;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Tests;

/// <summary>
/// An EngineClient whose HTTP calls are answered here ("GET /api/workers" → JSON, null → 503) and
/// whose hub events a test raises itself.
/// </summary>
internal sealed class FakeEngine : HttpMessageHandler
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    public Func<string, string?> Reply { get; set; } = _ => null;
    public List<(string Call, string Body)> Requests { get; } = [];
    public EngineClient Client { get; } = new();

    /// <summary>
    /// This needs a private instance field named _http on EngineClient; the ! turns its absence
    /// into an exception. BaseAddress lets the client's relative paths resolve.
    /// </summary>
    public FakeEngine() => typeof(EngineClient).GetField("_http", Private)!
        .SetValue(Client, new HttpClient(this) { BaseAddress = new Uri(EngineClient.BaseUrl) });

    /// <summary>
    /// Reads the private delegate field named after the event. When nothing is subscribed it is
    /// null and the raise is skipped; args must match the delegate's parameters.
    /// </summary>
    public void Raise(string hubEvent, params object[] args) =>
        ((Delegate?)typeof(EngineClient).GetField(hubEvent, Private)!.GetValue(Client))?.DynamicInvoke(args);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // AbsolutePath drops any query string, so keys look like "GET /api/workers".
        var call = $"{request.Method} {request.RequestUri!.AbsolutePath}";
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add((call, body));
        return Reply(call) is { } json
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") }
            : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
    }

    /// <summary>Runs the UI jobs until the condition holds (async handlers finish on the dispatcher).</summary>
    public static void Until(Func<bool> condition)
    {
        // Polls the condition, draining queued UI work every 10 ms, and fails the test after 10 s.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in 10 s");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }
}
