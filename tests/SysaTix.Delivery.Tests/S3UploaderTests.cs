/*
 * Drives S3Uploader through an outage and a recovery against a local s3rver on one fixed port. The
 * first uploader has no server to reach: it takes a segment, reports that it is retrying, and on
 * cancellation leaves the segment in the spool directory. The second uploader shares that spool
 * and uploads the spooled segment and a newly queued one once the server is up.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using SysaTix.Delivery.Segmenting;
using SysaTix.Delivery.Upload;

namespace SysaTix.Delivery.Tests;

/// <summary>
/// S3Uploader against a real s3rver (npm) that this test starts and stops itself, so S3 can be down.
/// The client reaches it through the SDK's own endpoint setting, AWS_ENDPOINT_URL_S3.
/// </summary>
public class S3UploaderTests
{
    private const int Port = 14569;

    [Fact]
    public async Task Spools_while_s3_is_down_and_uploads_queue_and_spool_once_it_is_up()
    {
        // This is set for the whole process before any uploader is built. In the first phase
        // nothing listens on this port, so every upload attempt fails.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", $"http://127.0.0.1:{Port}");
        var root = Directory.CreateTempSubdirectory("sysatix-s3-").FullName;
        var spool = Path.Combine(root, "spool");
        var config = new S3UploaderConfig
        {
            Bucket = "sysatix-test", AccessKey = "S3RVER", SecretKey = "S3RVER", SpoolDirectory = spool
        };

        // Down: the upload fails, the uploader says it is retrying, and on stop the segment is spooled.
        var down = new S3Uploader(config, NullLogger<S3Uploader>.Instance);
        var retrying = new TaskCompletionSource<bool>();
        // TrySetResult stops later retry-state calls from throwing, and the first value reported
        // is the one the assertion checks.
        down.OnRetryStateChanged = r => retrying.TrySetResult(r);
        using (var cts = new CancellationTokenSource())
        {
            var run = down.RunAsync(cts.Token);
            down.Enqueue(new Segment { Name = "segment-00000001-1700000000.aac", Codec = "aac", Data = [1, 2, 3] });
            Assert.True(await retrying.Task.WaitAsync(TimeSpan.FromSeconds(20)));
            cts.Cancel();
            await run.WaitAsync(TimeSpan.FromSeconds(10));
        }
        // A spool file is named by codec, a tilde, then the segment name, for example
        // aac~segment-00000001-1700000000.aac.
        Assert.Equal(["aac~segment-00000001-1700000000.aac"], Directory.GetFiles(spool).Select(Path.GetFileName));

        using var s3rver = await StartS3rverAsync(Path.Combine(root, "data"));
        try
        {
            var up = new S3Uploader(() => config, NullLogger<S3Uploader>.Instance);
            var uploaded = new List<string>();
            var both = new TaskCompletionSource();
            // The task completes on the second report, one for the spooled segment and one for the
            // queued one.
            up.OnSegmentUploaded = s => { uploaded.Add(s.Name); if (uploaded.Count == 2) both.TrySetResult(); return Task.CompletedTask; };
            using var cts = new CancellationTokenSource();
            var run = up.RunAsync(cts.Token);
            up.Enqueue(new Segment { Name = "segment-00000002-1700000010.aac", Codec = "aac", Data = [4, 5] });
            await both.Task.WaitAsync(TimeSpan.FromSeconds(30));
            cts.Cancel();
            await run.WaitAsync(TimeSpan.FromSeconds(10));

            // Order() sorts the names, so the check holds whichever of spool or queue uploads
            // first.
            Assert.Equal(["segment-00000001-1700000000.aac", "segment-00000002-1700000010.aac"], uploaded.Order());
            Assert.Empty(Directory.GetFiles(spool));
            using var http = new HttpClient();
            // Reading the object back by bucket and key shows the spooled bytes reached the server
            // unchanged.
            Assert.Equal(new byte[] { 1, 2, 3 },
                await http.GetByteArrayAsync($"http://127.0.0.1:{Port}/sysatix-test/segment-00000001-1700000000.aac"));
        }
        finally
        {
            // The server is killed and awaited before root, which holds its data directory, is
            // deleted.
            s3rver.Kill();
            await s3rver.WaitForExitAsync();
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Starts s3rver on the loopback port with its data under dir and the test bucket configured.
    /// It then gives Loopback.Within a 20 s limit and a TCP probe that yields null while the port
    /// refuses connections.
    /// </summary>
    private static async Task<Process> StartS3rverAsync(string dir)
    {
        Directory.CreateDirectory(dir);
        var psi = new ProcessStartInfo("s3rver") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-d", dir, "-a", "127.0.0.1", "-p", Port.ToString(), "-s", "--configure-bucket", "sysatix-test" })
            psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        await Loopback.Within(TimeSpan.FromSeconds(20), async () =>
        {
            using var tcp = new TcpClient();
            try { await tcp.ConnectAsync("127.0.0.1", Port); return tcp; }
            catch (SocketException) { return null; }
        });
        return p;
    }
}
