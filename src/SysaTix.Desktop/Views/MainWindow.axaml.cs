using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SysaTix.Desktop.Services;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SysaTix.Desktop.Views;

/// <summary>
/// Avalonia MainWindow. The sidebar nav loads each of the native pages into the
/// content area. Each page receives the same EngineClient and reads its own state
/// from the engine.
/// </summary>
public partial class MainWindow : Window
{
    public EngineClient Engine => _engine;
    private readonly EngineClient _engine;
    private readonly MonitorListener _monitor;
    private DispatcherTimer? _renderTimer;
    private string? _lastArtUrl;

    // Cache the most recent NowPlaying + decoded album-art bytes so the card and
    // bitmap survive an app restart (the hub re-fires only on track change, which can
    // be a while after relaunch).
    private static string CacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SysaTix", "Desktop");
    private static string CacheJson => Path.Combine(CacheDir, "last-now-playing.json");
    private static string CacheArt => Path.Combine(CacheDir, "last-album-art.bin");

    // Animation clock for the render timer.
    private DateTime _startTime = DateTime.UtcNow;

    // VU state, per channel.
    private float _vuLInput, _vuLDisp, _vuLPeak;
    private DateTime _vuLPeakUntil;
    private DateTime _vuLLast = DateTime.UtcNow;

    private float _vuRInput, _vuRDisp, _vuRPeak;
    private DateTime _vuRPeakUntil;
    private DateTime _vuRLast = DateTime.UtcNow;

    // 8 flame columns per channel; each one's height follows the channel level
    // plus a little per-column flicker.
    private const int FlameColumns = 8;
    /// <summary>
    /// One shared client serves both iTunes lookups and art downloads. The 10 s timeout turns a
    /// hang into an exception, and the caller catches it.
    /// </summary>
    private static readonly HttpClient _artHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly Dictionary<string, Border[]> _flameColumns = new();
    private readonly Dictionary<string, Canvas> _vuCanvas = new();
    private static readonly Random _flicker = new();

    // Page cache. Navigating back to a page restores its filter/scroll state instead
    // of rebuilding from scratch (which dropped the user's in-progress filter text).
    private readonly Dictionary<string, Control> _pageCache = new();

    public MainWindow()
    {
        InitializeComponent();

        _engine = new EngineClient();
        _monitor = new MonitorListener(TokenLoader.Read());
        // Stopped may fire off the UI thread, so it is marshalled to the UI thread before the
        // button changes.
        _monitor.Stopped += msg => Dispatcher.UIThread.Post(() => UpdateListenButton(false, msg));

        Loaded += OnLoaded;
        Closing += OnClosing;

        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);

        // Sidebar selection drives the content area.
        var nav = this.FindControl<ListBox>("NavList");
        if (nav != null) nav.SelectionChanged += OnNavChanged;

        // Default page.
        var pageHost = this.FindControl<ContentControl>("PageHost");
        // This default StatusView is not stored in _pageCache, so selecting "status" later builds
        // a second instance.
        if (pageHost != null) pageHost.Content = new StatusView(_engine);

        // Engine pushes audio VU levels over the SignalR hub. Our local render timer
        // decays each channel's display value so the ballistics stay smooth at 30 Hz.
        _engine.AudioLevels += OnEngineAudioLevels;
        _engine.NowPlaying += OnNowPlayingPush;

        _renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _renderTimer.Tick += OnRenderTick;
        _renderTimer.Start();

        // This is posted at Loaded priority so the named controls exist before the cached card is
        // written into them.
        Dispatcher.UIThread.Post(RestoreCachedNowPlaying, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Sets the NP fields directly, without the cache write that OnNowPlayingPush
    /// does, so a restored (on-disk) card isn't immediately re-written for nothing.
    /// </summary>
    private void RestoreCachedNowPlaying()
    {
        try
        {
            if (!File.Exists(CacheJson)) return;
            var json = File.ReadAllText(CacheJson);
            // Case-insensitive matching lets this read files written with default (PascalCase)
            // serializer settings, as well as any camelCase form.
            var card = JsonSerializer.Deserialize<NowPlayingDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (card == null) return;

            var title = this.FindControl<TextBlock>("NpTitle");
            var artist = this.FindControl<TextBlock>("NpArtist");
            var category = this.FindControl<TextBlock>("NpCategory");
            if (title != null) title.Text = string.IsNullOrEmpty(card.Title) ? "(no title)" : card.Title;
            if (artist != null) artist.Text = string.IsNullOrEmpty(card.Artist) ? "—" : card.Artist;
            if (category != null) category.Text = string.IsNullOrEmpty(card.Category) ? "" : card.Category.ToUpperInvariant();

            if (File.Exists(CacheArt))
            {
                var bytes = File.ReadAllBytes(CacheArt);
                if (bytes.Length > 0)
                {
                    using var ms = new MemoryStream(bytes);
                    var bitmap = new Bitmap(ms);
                    SetArt(bitmap);
                    // Treat the cached art's URL as already-loaded so a subsequent
                    // engine push with the same URL doesn't refetch.
                    _lastArtUrl = card.AlbumArtUrl;
                }
            }
        }
        catch
        {
            // Cache load is best-effort; a missing/corrupt cache file just means
            // the UI starts on the "Waiting…" placeholder.
        }
    }

    private void WriteNowPlayingCache(NowPlayingDto card)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(CacheJson, JsonSerializer.Serialize(card));
        }
        catch
        {
            // Best-effort.
        }
    }

    private void WriteAlbumArtCache(byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            File.WriteAllBytes(CacheArt, bytes);
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// This only stores the latest values. The render tick reads them, so hub pushes arriving off
    /// the UI thread never touch controls. The third and fourth arguments are ignored.
    /// </summary>
    private void OnEngineAudioLevels(float l, float r, float _, float __)
    {
        _vuLInput = l;
        _vuRInput = r;
    }

    // ── Now Playing card: live hub push + album art ───────────────────

    private void OnNowPlayingPush(NowPlayingDto card)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var title = this.FindControl<TextBlock>("NpTitle");
            var artist = this.FindControl<TextBlock>("NpArtist");
            var category = this.FindControl<TextBlock>("NpCategory");
            if (title != null) title.Text = string.IsNullOrEmpty(card.Title) ? "(no title)" : card.Title;
            if (artist != null) artist.Text = string.IsNullOrEmpty(card.Artist) ? "—" : card.Artist;
            if (category != null) category.Text = string.IsNullOrEmpty(card.Category) ? "" : card.Category.ToUpperInvariant();
        });
        // The cache is written for every push, while the UI update above is only posted. This runs
        // on the caller's thread, not the UI thread.
        WriteNowPlayingCache(card);
        // Fire-and-forget. LoadAlbumArtAsync is not awaited, and its UI changes go through the
        // dispatcher.
        _ = LoadAlbumArtAsync(card.AlbumArtUrl, card.Title, card.Artist);
    }

    private async Task LoadAlbumArtAsync(string? url, string? title, string? artist)
    {
        // Skip if the URL is unchanged (e.g. engine pushed metadata-only update).
        if (string.Equals(url, _lastArtUrl, StringComparison.Ordinal) && !string.IsNullOrEmpty(url)) return;

        // No URL from upstream: fall back to iTunes search by artist+title so
        // those tracks still get a cover.
        if (string.IsNullOrWhiteSpace(url))
        {
            var fallback = await ItunesLookupAsync(title, artist);
            // _lastArtUrl is set before the fetch, so a second push for the same URL arriving
            // mid-download is skipped. A failed fetch is not retried until the URL changes.
            _lastArtUrl = fallback;
            if (!string.IsNullOrEmpty(fallback)) await FetchAndShowAsync(fallback);
            else await Dispatcher.UIThread.InvokeAsync(() => SetArt(null));
            return;
        }

        _lastArtUrl = url;
        await FetchAndShowAsync(url);
    }

    /// <summary>
    /// Queries iTunes Search for a song matching artist+title and returns a 600x600
    /// artwork URL (swapped from the standard 100x100bb). Null when nothing matches
    /// or the API is unreachable. Used when upstream metadata carries no AlbumArtUrl.
    /// </summary>
    private async Task<string?> ItunesLookupAsync(string? title, string? artist)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;
        try
        {
            // Artist may be null, which concatenates as empty; Trim then removes the leading
            // space. Title was already required to be non-blank.
            var term = System.Uri.EscapeDataString((artist + " " + title).Trim());
            var apiUrl = $"https://itunes.apple.com/search?term={term}&entity=song&media=music&limit=5";
            using var resp = await _artHttp.GetAsync(apiUrl);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            foreach (var r in doc.RootElement.GetProperty("results").EnumerateArray())
            {
                if (!r.TryGetProperty("artworkUrl100", out var art)) continue;
                var art100 = art.GetString();
                if (string.IsNullOrEmpty(art100)) continue;
                // Only the first result with artwork is used. The size token is rewritten in
                // place; if the token is absent, the 100px URL is returned unchanged.
                return art100.Replace("100x100bb", "600x600bb");
            }
        }
        catch { }
        return null;
    }

    private async Task FetchAndShowAsync(string url)
    {
        try
        {
            using var resp = await _artHttp.GetAsync(url);
            // A newer track has asked for other art since this fetch began, so this older result
            // must not overwrite it on screen or in the cache.
            if (!string.Equals(url, _lastArtUrl, StringComparison.Ordinal)) return;
            if (!resp.IsSuccessStatusCode)
            {
                await Dispatcher.UIThread.InvokeAsync(() => SetArt(null));
                return;
            }

            var bytes = await resp.Content.ReadAsByteArrayAsync();
            if (!string.Equals(url, _lastArtUrl, StringComparison.Ordinal)) return;
            // The art bytes are cached before decoding. Bytes that fail to decode are still
            // written, and a later restore will then throw and be swallowed by its catch.
            WriteAlbumArtCache(bytes);
            using var ms = new MemoryStream(bytes);
            var bmp = new Bitmap(ms);
            await Dispatcher.UIThread.InvokeAsync(() => SetArt(bmp));
        }
        catch
        {
            if (string.Equals(url, _lastArtUrl, StringComparison.Ordinal))
                await Dispatcher.UIThread.InvokeAsync(() => SetArt(null));
        }
    }

    /// <summary>
    /// Writes "L -5.2" / "R -5.2" (or "L —" when no signal) into the matching readout.
    /// </summary>
    private void SetDbReadout(string name, string channel, float linear)
    {
        var tb = this.FindControl<TextBlock>(name);
        if (tb == null) return;
        if (linear <= 0f)
        {
            tb.Text = $"{channel} —";
            return;
        }
        // Example: linear 0.5 gives about -6.0 dB, shown as "L -6.0". Values of 1 or more show 0.0
        // or positive numbers.
        double db = 20.0 * Math.Log10(linear);
        tb.Text = $"{channel} {db:F1}";
    }

    private void SetArt(Avalonia.Media.Imaging.Bitmap? bmp)
    {
        var img = this.FindControl<Image>("NpArt");
        var fallback = this.FindControl<TextBlock>("NpArtFallback");
        if (img != null)
        {
            // The replaced bitmap is shown nowhere else, so its native memory is released here.
            var previous = img.Source as Avalonia.Media.Imaging.Bitmap;
            img.Source = bmp;
            img.IsVisible = bmp != null;
            if (!ReferenceEquals(previous, bmp)) previous?.Dispose();
        }
        if (fallback != null) fallback.IsVisible = bmp == null;
    }

    // ── Lifecycle ──────────────────────────────────────────────────────

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        var versionLabel = this.FindControl<TextBlock>("VersionLabel");
        var result = await EngineLauncher.EnsureRunningAsync(_engine,
            status => Dispatcher.UIThread.Post(() =>
            {
                if (versionLabel != null) versionLabel.Text = status;
            }));

        if (!result.EngineUp)
        {
            var (title, body) = EngineLauncher.Describe(result);
            // Even when the engine is not up, startup continues so the version and hub attempts
            // below can update the label.
            await LicenseGate.ShowNoticeAsync(this, title, body);
        }

        try
        {
            var info = await _engine.GetVersionAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (versionLabel != null) versionLabel.Text = $"v{info.Current}";
            });
        }
        catch
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (versionLabel != null) versionLabel.Text = "engine unreachable";
            });
        }

        try { await _engine.ConnectHubAsync(); }
        catch { /* UI still renders */ }

        // First run: if the engine has no profiles and no mounts yet, open the
        // setup wizard so the user is one click from setting up.
        try
        {
            var profiles = await _engine.GetProfilesAsync();
            var mounts = await _engine.GetMountsAsync();
            // The wizard opens only when both lists are empty. If either request throws, the
            // wizard is skipped.
            if (profiles.Count == 0 && mounts.Count == 0)
                await Dispatcher.UIThread.InvokeAsync(async () => await new SetupWizardWindow(_engine).ShowDialog(this));
        }
        catch
        {
            // If we can't reach the engine, the status page will show the right error.
        }
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing via the title bar only hides the window. The monitor is disposed only when the
        // close comes from another reason, such as application shutdown.
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        try { _monitor.Dispose(); } catch { }
    }

    /// <summary>
    /// Metadata Override card [✎] click: open a small modal collecting manual
    /// title/artist/album/category/cart fields and push them via the engine.
    /// On success closes; on failure surfaces the error inline and stays open
    /// so the user can correct without retyping.
    /// </summary>
    private async void OnEditOverrideClicked(object? sender, RoutedEventArgs e)
    {
        var dialog = new Window
        {
            Title = "Push Now Playing Override",
            Width = 420,
            Height = 320,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var titleIn = new TextBox { Watermark = "Title (required)" };
        var artistIn = new TextBox { Watermark = "Artist" };
        var albumIn = new TextBox { Watermark = "Album" };
        var catIn = new TextBox { Watermark = "Category (default SONG)" };
        var cartIn = new TextBox { Watermark = "Cart (auto if blank)" };
        var status = new TextBlock { FontSize = 10, Foreground = Avalonia.Media.Brush.Parse("#ff3b30") };

        var push = new Button { Content = "Push", Background = Avalonia.Media.Brush.Parse("#007aff"), Foreground = Avalonia.Media.Brushes.White, Padding = new Avalonia.Thickness(14, 6) };
        var cancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(14, 6), Margin = new Avalonia.Thickness(0, 0, 8, 0) };

        push.Click += async (_, _) =>
        {
            var t = titleIn.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(t)) { status.Text = "Title is required."; return; }
            try
            {
                // Optional fields pass null when left empty, and the engine applies its own
                // defaults, as the watermarks describe. Only the title is checked here.
                var resp = await _engine.PushMetadataOverrideAsync(t, artistIn.Text?.Trim(), albumIn.Text?.Trim(), catIn.Text?.Trim(), cartIn.Text?.Trim());
                // On a non-success status the dialog stays open with its fields intact, so the
                // user can retry.
                if (resp.IsSuccessStatusCode) { dialog.Close(); }
                else { status.Text = $"Push failed: HTTP {(int)resp.StatusCode}"; }
            }
            catch (Exception ex) { status.Text = $"Push failed: {ex.Message}"; }
        };
        cancel.Click += (_, _) => dialog.Close();

        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { cancel, push } };
        var layout = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Push Now Playing Override", FontSize = 14, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Avalonia.Media.Brush.Parse("#1d1d1f") },
                titleIn, artistIn, albumIn, catIn, cartIn, status, buttons,
            },
        };
        dialog.Content = layout;
        dialog.Opened += (_, _) => titleIn.Focus();

        await dialog.ShowDialog(this);
    }

    // ── Profile import (drag-drop .json) ──────────────────────────────

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (!e.Data.Contains(DataFormats.Files)) return;
        var files = e.Data.GetFiles();
        if (files == null) return;

        foreach (var item in files)
        {
            if (item is not IStorageFile file) continue;
            // Only .json files are sent. Other files are silently skipped, and each file is
            // imported independently.
            if (!file.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;

            try
            {
                await using var stream = await file.OpenReadAsync();
                using var reader = new StreamReader(stream);
                var json = await reader.ReadToEndAsync();
                var resp = await _engine.ImportProfileAsync(json);
                if (!resp.IsSuccessStatusCode)
                {
                    // The engine's error body is shown, so a failed import is not taken for a
                    // success.
                    var error = await resp.Content.ReadAsStringAsync();
                    await LicenseGate.ShowNoticeAsync(this, "Profile Import Failed", $"{file.Name}: HTTP {(int)resp.StatusCode} {error}");
                }
            }
            catch (Exception ex)
            {
                await LicenseGate.ShowNoticeAsync(this, "Profile Import Failed", $"{file.Name}: {ex.Message}");
            }
        }
    }

    // ── Listen toggle ──────────────────────────────────────────────────

    private async void OnListenClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_monitor.IsListening)
            {
                await _monitor.StopAsync();
                UpdateListenButton(false, null);
            }
            else
            {
                var cb = this.FindControl<CheckBox>("ListenLowDelayBox");
                // Low-delay is read only when starting, so changing the checkbox mid-listen has no
                // effect until the next start.
                _monitor.LowDelay = cb?.IsChecked == true;
                await _monitor.StartAsync();
                UpdateListenButton(true, null);
            }
        }
        catch (Exception ex)
        {
            UpdateListenButton(false, ex.Message);
        }
    }

    private void UpdateListenButton(bool listening, string? error)
    {
        var btn = this.FindControl<Button>("ListenBtn");
        if (btn == null) return;
        btn.Content = listening ? "■  Stop" : string.IsNullOrEmpty(error) ? "▶  Listen" : "▶  Listen (error)";
        btn.Foreground = listening
            ? Avalonia.Media.Brush.Parse("#ff3b30")
            : Avalonia.Media.Brush.Parse("#1d1d1f");
        // The tooltip is set only on error and never cleared, so an earlier error message remains
        // after a successful start.
        if (!string.IsNullOrEmpty(error)) ToolTip.SetTip(btn, error);
    }

    // ── VU ballistics + cauldron pulse + eyes glow ─────────────────────

    private void OnRenderTick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        double t = (now - _startTime).TotalSeconds;

        DrawVuBar("VuL", "VuLPeak", ref _vuLInput, ref _vuLDisp, ref _vuLPeak, ref _vuLPeakUntil, ref _vuLLast, now);
        DrawVuBar("VuR", "VuRPeak", ref _vuRInput, ref _vuRDisp, ref _vuRPeak, ref _vuRPeakUntil, ref _vuRLast, now);

        // dB readout: peak-hold value per channel, same signal the bar visually
        // reflects. Unplugged input → "L —" / "R —" (no ghost values).
        SetDbReadout("VuLDb", "L", _vuLPeak);
        SetDbReadout("VuRDb", "R", _vuRPeak);

        // Cauldron lava: opacity pulse + scale breathing.
        var lava = this.FindControl<Border>("CauldronLava");
        if (lava != null)
        {
            // Period 2 s, since sin(πt) repeats every 2. The glow below uses 1.8 s, so the two
            // drift in and out of phase.
            double lp = (Math.Sin(t * Math.PI / 1.0) + 1) * 0.5;
            lava.Opacity = 0.7 + 0.3 * lp;
            lava.RenderTransform = new Avalonia.Media.ScaleTransform(0.96 + 0.08 * lp, 1);
        }
        var glow = this.FindControl<Border>("CauldronGlow");
        if (glow != null)
        {
            double lp = (Math.Sin(t * Math.PI / 0.9) + 1) * 0.5;
            glow.Opacity = 0.45 + 0.3 * lp;
        }

        // Embers: rise-and-fade from the cauldron.
        UpdateEmber("Ember1", t, 1.1, 0.0, -6, -22);
        UpdateEmber("Ember2", t, 1.4, 0.3, 3, -28);
        UpdateEmber("Ember3", t, 1.0, 0.15, -4, -24);
        UpdateEmber("Ember4", t, 1.3, 0.55, 7, -20);
        UpdateEmber("Ember5", t, 1.6, 0.7, -2, -30);

        // The Watchers (eyes): glow cycle while Listen is on.
        var eyes = this.FindControl<Image>("EyesWatermark");
        if (eyes != null)
        {
            bool listening = _monitor.IsListening;
            double lp = (Math.Sin(t * Math.PI / 0.9) + 1) * 0.5;
            // When not listening, opacity holds at the XAML value of 0.6. When listening, it
            // cycles between 0.6 and 0.95.
            eyes.Opacity = listening ? 0.6 + 0.35 * lp : 0.6;
        }
    }

    private void UpdateEmber(string name, double t, double period, double offset, double dx, double dy)
    {
        var ember = this.FindControl<Avalonia.Controls.Shapes.Ellipse>(name);
        if (ember == null) return;
        // Phase is in the range 0..1. Each ember repeats every `period` seconds, and `offset`
        // staggers the embers so they do not rise in unison.
        double phase = ((t / period) + offset) % 1.0;
        // translate(0,0) → translate(dx,dy) as phase goes 0→1 while opacity fades 1 → 0.
        ember.RenderTransform = new Avalonia.Media.TranslateTransform(phase * dx, phase * dy);
        ember.Opacity = 1.0 - phase;
    }

    private void DrawVuBar(string barName, string peakName, ref float input, ref float disp, ref float peak, ref DateTime peakUntil, ref DateTime last, DateTime now)
    {
        var peakBar = this.FindControl<Border>(peakName);

        // The canvas is looked up once and cached, because the bar's parent stays the same for the
        // life of the window.
        if (!_vuCanvas.TryGetValue(barName, out var canvas))
        {
            var bar = this.FindControl<Border>(barName);
            if (bar?.Parent is not Canvas c) return;
            _vuCanvas[barName] = c;
            canvas = c;
        }

        double h = canvas.Bounds.Height;
        double w = canvas.Bounds.Width;
        // Before the first layout the canvas has zero size. Returning here also skips column
        // creation until real bounds exist, and it leaves `last` unchanged.
        if (h <= 0 || w <= 0) return;

        // Frame gaps are capped at 0.1 s so that after a stall (window hidden, UI thread busy) the
        // decay jumps by at most one small step instead of dropping the bar to the floor in one
        // tick.
        double dt = Math.Min(0.1, (now - last).TotalSeconds);
        last = now;

        // Ballistics: instant rise, linear decay.
        disp = Math.Max(input, disp - 0.7f * (float)dt);

        // Peak hold: a new high latches and holds for 1.5 s, then falls at 0.4 per second in
        // linear units but never below the current input. At 30 Hz, dt is about 0.033, so the fall
        // is about 0.013 per tick.
        if (input >= peak) { peak = input; peakUntil = now.AddSeconds(1.5); }
        else if (now > peakUntil) peak = Math.Max(input, peak - 0.4f * (float)dt);

        // Log mapping: -60..0 dB → 0..1. Unplugged input clips to 0.
        double dB = disp <= 0f ? -100.0 : 20.0 * Math.Log10(disp);
        double peakDb = peak <= 0f ? -100.0 : 20.0 * Math.Log10(peak);
        // Maps -60..0 dB onto 0..1. Example: disp 0.5 is about -6.0 dB, giving (54/60) = 0.9.
        // Anything at or below -60 dB, including zero input (-100), clamps to 0.
        double level = Math.Clamp((dB + 60.0) / 60.0, 0.0, 1.0);
        double peakLevel = Math.Clamp((peakDb + 60.0) / 60.0, 0.0, 1.0);

        // Build the flame columns once per channel. They're z-ordered under
        // the peak bar (peakBar is moved to the end so it renders on top).
        if (!_flameColumns.TryGetValue(barName, out var cols))
        {
            var bar = this.FindControl<Border>(barName);
            // The XAML bar is hidden once the columns replace it. Its only remaining use is
            // locating the parent canvas, which is cached in _vuCanvas.
            if (bar != null) bar.IsVisible = false;
            cols = new Border[FlameColumns];
            for (int i = 0; i < FlameColumns; i++)
            {
                cols[i] = new Border { Background = Avalonia.Media.Brush.Parse("#060000") };
                canvas.Children.Add(cols[i]);
            }
            // The peak bar is moved to the end of Children so it draws above the newly added flame
            // columns.
            if (peakBar != null && canvas.Children.Contains(peakBar))
            {
                canvas.Children.Remove(peakBar);
                canvas.Children.Add(peakBar);
            }
            _flameColumns[barName] = cols;
        }

        // Each column flickers with a slow sine + finer per-frame jitter so the fire feels 'alive'.
        double tNow = (now - _startTime).TotalSeconds;
        double cw = w / FlameColumns;
        for (int i = 0; i < FlameColumns; i++)
        {
            // Flicker is a sine term of about ±1.8 px plus random jitter of ±1.2 px. The columns
            // are dark masks drawn from the top, so the flicker moves the visible gradient edge.
            double flick = Math.Sin(i * 0.9 + tNow * 7) * 1.8 + (_flicker.NextDouble() - 0.5) * 2.4;
            double colLevel = level * h + flick;
            // A column covers the unlit part of the gradient. Height is h minus the lit level, and
            // it never goes negative when flicker pushes the level past h.
            double colH = Math.Max(0, h - colLevel);
            var col = cols[i];
            // The extra 1 px of width overlaps the neighbouring column so no gradient seams show
            // between columns at fractional widths.
            col.Width = cw + 1;
            col.Height = colH;
            Canvas.SetLeft(col, i * cw);
            Canvas.SetTop(col, 0);
        }
        if (peakBar != null)
        {
            peakBar.Width = w;
            // Positions the 2 px peak line at the peak level. The -1 keeps it inside the canvas at
            // full scale; peakLevel 1 puts it at top -1.
            Canvas.SetTop(peakBar, h - peakLevel * h - 1);
        }
    }

    // ── Navigation ──────────────────────────────────────────────────────

    private void OnNavChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count == 0) return;
        var item = e.AddedItems[0] as ListBoxItem;
        // An item without a Tag falls back to the status page.
        var tag = item?.Tag?.ToString() ?? "status";

        var pageHost = this.FindControl<ContentControl>("PageHost");
        if (pageHost == null) return;

        // Return the cached instance when we've opened this page before, preserving
        // filter text / scroll position / search results across nav round-trips.
        if (!_pageCache.TryGetValue(tag, out var page))
        {
            // Each tag builds its page once. Unknown tags get a placeholder page, which is cached
            // like any other.
            page = tag switch
            {
                "status" => new StatusView(_engine),
                "settings" => new SettingsView(_engine),
                "mixer" => new MixerView(_engine),
                "mounts" => new MountPointsView(_engine),
                "automation" => new AutomationView(_engine),
                "processor" => new ProcessorView(_engine),
                "upload" => new UploadView(_engine),
                _ => new Border
                {
                    Background = Avalonia.Media.Brush.Parse("#f2f2f7"),
                    Child = new TextBlock
                    {
                        Text = $"{tag} — native page coming in Phase 1.5",
                        FontSize = 16,
                        Foreground = Avalonia.Media.Brush.Parse("#6e6e73"),
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    },
                },
            };
            // Cached pages are never disposed and hold the shared EngineClient for the life of the
            // window.
            _pageCache[tag] = page;
        }
        pageHost.Content = page;
    }
}
