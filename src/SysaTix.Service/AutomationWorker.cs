using System.Globalization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using SysaTix.Core.Models;
using SysaTix.Metadata;
using SysaTix.Metadata.Listeners;
using SysaTix.Metadata.WideOrbit;
using SysaTix.Pipeline;
using SysaTix.Service.Hubs;

namespace SysaTix.Service;

/// <summary>
/// Runs the listener for the configured automation system and fans each card out: a token on the
/// audio timeline (TokenizerService), the desktop's NowPlaying, the LDR push and the list of seen
/// categories. Rebuilt when a restart is requested or the automation settings change.
/// </summary>
public sealed class AutomationWorker : BackgroundService
{
    private readonly IOptionsMonitor<SysaTixSettings> _settings;
    private readonly TokenizerService _tokenizer;
    private readonly WorkerController _workers;
    private readonly LicenseService _license;
    private readonly IHubContext<SysaTixHub, ISysaTixClient> _hub;
    private readonly ItunesArtService _art;
    private readonly LdrPusher _ldr;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AutomationWorker> _logger;
    private readonly SortedSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _lock = new();

    public AutomationWorker(IOptionsMonitor<SysaTixSettings> settings, TokenizerService tokenizer, WorkerController workers,
        LicenseService license, IHubContext<SysaTixHub, ISysaTixClient> hub, ItunesArtService art, LdrPusher ldr,
        ILoggerFactory loggerFactory)
    {
        _settings = settings;
        _tokenizer = tokenizer;
        _workers = workers;
        _license = license;
        _hub = hub;
        _art = art;
        _ldr = ldr;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AutomationWorker>();

        string built = BuildKey(settings.CurrentValue);
        settings.OnChange(s =>
        {
            string key = BuildKey(s);
            if (key == built) return;
            built = key;
            _workers.RequestAutomationRestart();
        });
    }

    /// <summary>The card on air, from the automation system or the desktop's override.</summary>
    public Card? CurrentCard { get; private set; }

    /// <summary>Why no listener runs, or null while one does.</summary>
    public string? Note { get; private set; }

    public IReadOnlyList<string> SeenCategories
    {
        get { using (_lock.EnterScope()) return _seen.ToList(); }
    }

    public bool ForgetCategory(string category)
    {
        using (_lock.EnterScope()) return _seen.Remove(category);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await WorkerController.RunUntilStoppedAsync(() => _workers.AutomationResetToken, RunOnceAsync, ex =>
        {
            _workers.AutomationStatus = WorkerStatus.Stopped;
            Note = ex.Message;
            _logger.LogError(ex, "Automation listener failed; retrying in 2 s.");
        }, stoppingToken);
        _workers.AutomationStatus = WorkerStatus.Stopped;
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        if (!_license.IsAllowed(LicenseFeature.AutomationNowPlaying))
        {
            _workers.AutomationStatus = WorkerStatus.Stopped;
            Note = $"Now-playing from the automation system is not included in the {_license.Tier} licence.";
            _logger.LogWarning("{Note}", Note);
            await Task.Delay(Timeout.Infinite, ct);
            return;
        }

        var s = _settings.CurrentValue;
        var mapper = new CategoryMapper(
            (s.CategoryRewriteRules ?? []).Select(r => (r.Output, r.Prefix)),
            s.DropCategories);
        var listener = CreateListener(s.Automation, s.Custom, mapper);
        listener.CardsReady += cards =>
        {
            foreach (var card in cards.Where(c => !mapper.ShouldDrop(c.Category)))
                Publish(card, s.Automation.Type.ToString());
        };

        try
        {
            _workers.AutomationStatus = WorkerStatus.Running;
            Note = null;
            _logger.LogInformation("Automation listener {Type} running.", s.Automation.Type);
            await listener.RunAsync(ct);
            // A listener that returns on its own has stopped listening.
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException($"The {s.Automation.Type} listener stopped.");
        }
        finally
        {
            (listener as IDisposable)?.Dispose();
            _workers.AutomationStatus = WorkerStatus.Restarting;
        }
    }

    /// <summary>The listener for the configured automation system; LocalhostOnly binds 127.0.0.1.</summary>
    public IAutomationListener CreateListener(AutomationSettings a, CustomListenerConfig custom, CategoryMapper mapper)
    {
        string? bindIp = a.LocalhostOnly ? "127.0.0.1" : a.BindIp;
        int port = a.Port;
        var f = _loggerFactory;
        return a.Type switch
        {
            AutomationType.WideOrbit => new WideOrbitListener(port,
                new WideOrbitXmlParser(f.CreateLogger<WideOrbitXmlParser>()),
                new WideOrbitTranslator(f.CreateLogger<WideOrbitTranslator>(), mapper),
                f.CreateLogger<WideOrbitListener>(), bindIp),
            AutomationType.Enco => new EncoListener(port, mapper, f.CreateLogger<EncoListener>(), bindIp),
            AutomationType.NexGen => new NexGenListener(port, mapper, f.CreateLogger<NexGenListener>(), bindIp),
            AutomationType.Zetta => new ZettaListener(port, mapper, f.CreateLogger<ZettaListener>(), bindIp),
            AutomationType.Rivendell => new RivendellListener(port, mapper, f.CreateLogger<RivendellListener>(), bindIp),
            AutomationType.RadioBoss => new RadioBossListener(port, mapper, f.CreateLogger<RadioBossListener>(), bindIp),
            AutomationType.IMediaTouch => new IMediaTouchListener(port, mapper, f.CreateLogger<IMediaTouchListener>(), bindIp),
            AutomationType.AudioVault => new AudioVaultListener(port, mapper, f.CreateLogger<AudioVaultListener>(), bindIp),
            AutomationType.Maestro => new MaestroListener(port, mapper, f.CreateLogger<MaestroListener>(), bindIp),
            AutomationType.Faai => new FaaiListener(port, mapper, f.CreateLogger<FaaiListener>(), bindIp),
            AutomationType.Custom => new CustomListener(custom, mapper, f.CreateLogger<CustomListener>()),
            _ => new NoneListener(f.CreateLogger<NoneListener>()),
        };
    }

    /// <summary>
    /// One card through the fan-out: a token named by its Unix-seconds time onto the audio
    /// timeline, the seen categories, the LDR push and the desktop's NowPlaying (with album art).
    /// </summary>
    public void Publish(Card card, string source)
    {
        CurrentCard = card;
        if (!string.IsNullOrEmpty(card.Category))
            using (_lock.EnterScope()) _seen.Add(card.Category);

        var name = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0).ToString("F3", CultureInfo.InvariantCulture);
        // The card is a confirmed event, so its token is placed already valid; a pending token
        // would expire before it reached the output.
        _tokenizer.OnTokenValidated(new Token(name, source) { Card = card });
        _ldr.Push(card);
        _ = SendNowPlayingAsync(card);
    }

    private async Task SendNowPlayingAsync(Card card)
    {
        try
        {
            string? art = string.IsNullOrEmpty(card.AlbumArtUrl)
                ? await _art.LookupAsync(card.Title, card.Artist, CancellationToken.None)
                : card.AlbumArtUrl;
            await _hub.Clients.All.NowPlaying(new NowPlayingDto(card.Title, card.Artist, card.Album, card.Publisher,
                card.Category, art, card.BuyLink));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NowPlaying push failed.");
        }
    }

    /// <summary>What the listener is built from; a change of any of these restarts it.</summary>
    private static string BuildKey(SysaTixSettings s) => System.Text.Json.JsonSerializer.Serialize(
        new { s.Automation, s.Custom, s.CategoryRewriteRules, s.DropCategories });
}
