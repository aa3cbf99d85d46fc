/*
 * Builds the web host in a fixed order. The override file is migrated first, then layered into
 * configuration and watched for changes. Services are registered, with the audio, automation and
 * delivery workers also run as hosted services. After the build, the licence is initialised before
 * middleware and endpoints are mapped. BuildAsync returns the app without running it, and its
 * content root can be chosen by the caller. RequireApiToken returns an inline middleware that
 * reads the token once, when the app is built.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using SysaTix.Audio;
using SysaTix.Core.Models;
using SysaTix.Core.Monitoring;
using SysaTix.Pipeline;
using SysaTix.Service.Hubs;
using SysaTix.Service.Server;

namespace SysaTix.Service;

/// <summary>
/// The engine's start: settings from appsettings.json and the operator's appsettings.override.json
/// beside the engine, every service registered, the licence loaded, then the API, hub and
/// WebSockets served on http://localhost:5100.
/// </summary>
public static class Program
{
    public const string Url = "http://localhost:5100";
    public const string OverrideFileName = "appsettings.override.json";

    public static async Task Main(string[] args)
    {
        var app = await BuildAsync(args);
        await app.RunAsync();
    }

    /// <summary>Builds the engine with its content root in <paramref name="contentRoot"/> (default: the engine's own folder).</summary>
    public static async Task<WebApplication> BuildAsync(string[] args, string? contentRoot = null)
    {
        // AppContext.BaseDirectory is the folder of the engine's assembly, so the override file
        // and the log folder sit beside the executable whatever the working directory is.
        contentRoot ??= AppContext.BaseDirectory;
        var overridePath = Path.Combine(contentRoot, OverrideFileName);
        var migrationLog = new List<string>();
        // The migration runs before the builder reads the override file, so configuration loads
        // the migrated content. Its messages are held in a list because no logger exists yet; they
        // are written out after the build.
        SettingsMigrator.RunIfNeeded(overridePath, migrationLog.Add);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = contentRoot });
        // Added after the default builder's sources, so its keys win over appsettings.json and the
        // rest. reloadOnChange lets a rewritten file reach IOptionsMonitor without a restart.
        builder.Configuration.AddJsonFile(overridePath, optional: true, reloadOnChange: true);
        ServiceHost.Configure(builder.Host);
        builder.WebHost.UseUrls(Url);
        // Uses the same helper as DiagnosticsCollector, so the support bundle reads the folder
        // this logger writes into.
        builder.Logging.AddProvider(new FileLoggerProvider(DiagnosticsCollector.LogDirectory(contentRoot)));

        var services = builder.Services;
        services.Configure<SysaTixSettings>(builder.Configuration.GetSection("SysaTix"));
        services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        // SettingsStore is given the same override path that configuration watches, so its saves
        // flow back through the reload above.
        services.AddSingleton(sp => new SettingsStore(
            sp.GetRequiredService<IOptionsMonitor<SysaTixSettings>>(), sp.GetRequiredService<IConfiguration>(), overridePath));
        services.AddSingleton(PcmFormat.Default);
        services.AddSingleton<LicenseService>();
        services.AddSingleton<LdrPusher>();
        services.AddSingleton<WorkerController>();
        services.AddSingleton<ProfileService>();
        services.AddSingleton<ItunesArtService>();
        services.AddSingleton<DiagnosticSniffer>();
        services.AddSingleton<DiagnosticsCollector>();
        services.AddSingleton<DiagnosticsSender>();
        services.AddSingleton<AudioDevicePersistence>();
        services.AddSingleton<LiveMixerState>();
        services.AddSingleton<CaptureHealthState>();
        services.AddSingleton<AudioSourceFactory>();
        services.AddSingleton<IAudioDeviceProvider>(_ =>
            OperatingSystem.IsWindows() ? new WasapiDeviceProvider() : new PortAudioDeviceProvider());
        // Monitor.Enabled is read once, when the tap is first resolved; changing it later does not
        // swap the tap while the process runs.
        services.AddSingleton<IEncoderTap>(sp =>
            sp.GetRequiredService<IOptionsMonitor<SysaTixSettings>>().CurrentValue.Monitor.Enabled
                ? new EncoderTap() : new NoopEncoderTap());
        services.AddSingleton(sp =>
        {
            var settings = sp.GetRequiredService<IOptionsMonitor<SysaTixSettings>>();
            var s = settings.CurrentValue;
            var tokenizer = new TokenizerService(new TokenizerConfig
            {
                Format = sp.GetRequiredService<PcmFormat>(),
                // The settings hold milliseconds; the tokenizer counts seconds.
                TokenDelaySeconds = s.TokenDelayMs / 1000,
                WatchdogEnabled = s.WatchdogEnabled,
                WatchdogThresholdLeft = s.WatchdogThresholdLeftSeconds,
                WatchdogThresholdRight = s.WatchdogThresholdRightSeconds,
            }, sp.GetRequiredService<ILogger<TokenizerService>>());
            // Only the delay follows later changes; the watchdog values keep what they were at
            // startup.
            settings.OnChange(changed => tokenizer.UpdateDelay(changed.TokenDelayMs / 1000));
            return tokenizer;
        });

        services.AddSingleton<CaptureRestartHistory>();
        services.AddSingleton<AudioWorker>();
        // The factory hands the host the same singleton that endpoints and WorkerController
        // resolve; AddHostedService<AudioWorker>() alone would create a second, separate instance.
        services.AddHostedService(sp => sp.GetRequiredService<AudioWorker>());
        services.AddSingleton<AutomationWorker>();
        services.AddHostedService(sp => sp.GetRequiredService<AutomationWorker>());
        services.AddSingleton<DeliveryWorker>();
        services.AddHostedService(sp => sp.GetRequiredService<DeliveryWorker>());
        services.AddHostedService<ChunkLedgerWorker>();
        services.AddHostedService<HeartbeatWorker>();
        services.AddHostedService<LdrHeartbeatWorker>();
        services.AddHostedService<StreamIntegrityWorker>();

        var app = builder.Build();
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("SysaTix.Service.Program");
        foreach (var line in migrationLog) log.LogInformation("{Line}", line);

        var license = app.Services.GetRequiredService<LicenseService>();
        // Awaited before the verification summary, because that summary reads Tier and IsAllowed.
        await license.InitAsync();
        SettingsMigrator.LogVerificationSummary(overridePath, license.Tier, license.IsAllowed(LicenseFeature.Processor),
            line => log.LogInformation("{Line}", line));

        app.UseWebSockets();
        // The token is read once here, so a later change to Network:ApiToken in the reloaded
        // configuration takes effect only after a restart.
        app.Use(RequireApiToken(app.Configuration["Network:ApiToken"]));
        app.MapHub<SysaTixHub>("/hub");
        app.MapSysaTixApi();
        app.MapMonitorSockets();
        return app;
    }

    /// <summary>
    /// With Network:ApiToken set, /api, /hub and /ws answer 401 unless the request carries that
    /// token in X-Api-Token; with none set, no header is required.
    /// </summary>
    private static Func<HttpContext, RequestDelegate, Task> RequireApiToken(string? token)
    {
        // A null or empty token gives a zero-length array, which switches the check off.
        var expected = Encoding.UTF8.GetBytes(token ?? string.Empty);
        return (context, next) =>
        {
            var path = context.Request.Path;
            // StartsWithSegments matches whole segments, ignoring case: /API/x is guarded, /apix
            // is not.
            bool guarded = path.StartsWithSegments("/api") || path.StartsWithSegments("/hub") || path.StartsWithSegments("/ws");
            if (expected.Length == 0 || !guarded)
                return next(context);
            // A missing header becomes an empty string and then an empty array, which never equals
            // a non-empty expected token. FixedTimeEquals does not stop at the first byte that
            // differs.
            var sent = Encoding.UTF8.GetBytes(context.Request.Headers["X-Api-Token"].ToString());
            if (CryptographicOperations.FixedTimeEquals(sent, expected))
                return next(context);
            // next is not called, so the request ends here with an empty 401 body.
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        };
    }
}
