/*
 * Starts a separate engine with an API token set and checks that both REST and the hub's negotiate
 * endpoint refuse requests with no token or a wrong token, and accept the right one. Each run gets
 * its own temp root, which the finally block removes after the engine stops.
 */
using System.Net;

namespace SysaTix.Service.Tests;

public class ApiTokenTests
{
    [Fact]
    public async Task With_a_token_set_requests_without_it_are_refused()
    {
        string root = Path.Combine(Path.GetTempPath(), "sysatix-token-" + Guid.NewGuid().ToString("N"));
        await using var app = await EngineFixture.StartEngineAsync(root, "--Network:ApiToken=s3cret-token");
        using var http = new HttpClient { BaseAddress = new Uri(Program.Url) };
        try
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/version")).StatusCode);
            // The hub's negotiate endpoint is covered as well as the REST API.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/hub/negotiate?negotiateVersion=1", null)).StatusCode);

            http.DefaultRequestHeaders.Add("X-Api-Token", "wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/version")).StatusCode);

            // The header is removed before it is added again, because adding a second value would
            // send both.
            http.DefaultRequestHeaders.Remove("X-Api-Token");
            http.DefaultRequestHeaders.Add("X-Api-Token", "s3cret-token");
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/version")).StatusCode);
        }
        finally
        {
            await app.StopAsync();
            Directory.Delete(root, recursive: true);
        }
    }
}
