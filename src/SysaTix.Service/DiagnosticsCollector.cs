using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace SysaTix.Service;

/// <summary>
/// Builds the support bundle: a zip of the engine's log files and its current settings, exported
/// with every [Sensitive] value masked, plus a short summary of version and licence tier.
/// </summary>
public sealed class DiagnosticsCollector
{
    /// <summary>Days of daily log files that go into a bundle.</summary>
    private const int LogDays = 7;

    private readonly IOptionsMonitor<SysaTixSettings> _settings;
    private readonly LicenseService _license;
    private readonly string _logDir;

    public DiagnosticsCollector(IOptionsMonitor<SysaTixSettings> settings, IWebHostEnvironment env, LicenseService license)
    {
        _settings = settings;
        _license = license;
        _logDir = LogDirectory(env.ContentRootPath);
    }

    /// <summary>The folder FileLoggerProvider writes into.</summary>
    public static string LogDirectory(string contentRoot) => Path.Combine(contentRoot, "logs");

    public async Task<byte[]> BuildAsync(CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var cutoff = DateTime.Now.AddDays(-LogDays);
            if (Directory.Exists(_logDir))
            {
                foreach (var file in Directory.EnumerateFiles(_logDir, "*.log").Where(f => File.GetLastWriteTime(f) >= cutoff))
                {
                    // The logger appends while the bundle is built, so the file is opened shared.
                    await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    await using var entry = zip.CreateEntry("logs/" + Path.GetFileName(file)).Open();
                    await source.CopyToAsync(entry, ct);
                }
            }

            await WriteTextAsync(zip, "settings.json", JsonSerializer.Serialize(_settings.CurrentValue, SensitiveRedactingResolver.ExportOptions), ct);
            await WriteTextAsync(zip, "summary.txt",
                $"engine={typeof(DiagnosticsCollector).Assembly.GetName().Version}\n" +
                $"os={Environment.OSVersion}\n" +
                $"license={_license.Tier} trialDaysRemaining={_license.TrialDaysRemaining}\n" +
                $"collectedUtc={DateTime.UtcNow:o}\n", ct);
        }
        return buffer.ToArray();
    }

    private static async Task WriteTextAsync(ZipArchive zip, string name, string text, CancellationToken ct)
    {
        await using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        await writer.WriteAsync(text.AsMemory(), ct);
    }
}
