/*
 * Opens every desktop window and page on the headless platform and checks their named controls,
 * then drives dialogs, the sniffer grid, the status, mixer and processor views, the tray exit and
 * the meters. Tests that need no engine replies share one EngineClient with nothing behind it; the
 * others use FakeEngine, which scripts replies, records requests and raises hub events. Because UI
 * work is queued, each step drains the dispatcher through Open, Click, FakeEngine.Until or Settle
 * before it asserts.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using SysaTix.Desktop.Services;
using SysaTix.Desktop.Views;

namespace SysaTix.Desktop.Tests;

// No engine runs here: every page opens, its loads fail quietly, and its named controls resolve.
public class ViewTests
{
    /// <summary>
    /// This client is shared by every test here and never gets a reply, so page loads fail and the
    /// pages fall back to their empty states.
    /// </summary>
    private static readonly EngineClient Engine = new();

    /// <summary>
    /// A control that is not a Window is wrapped in a 1280×900 window. Draining the jobs after Show
    /// runs the Loaded handlers and bindings before anything is asserted.
    /// </summary>
    private static Window Open(Control content)
    {
        var window = content as Window ?? new Window { Content = content, Width = 1280, Height = 900 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static void AssertNamed(Control root, string names)
    {
        // Names are separated by spaces and looked up in the root's name scope; a failure message
        // names the view type and the missing control.
        foreach (var name in names.Split(' '))
            Assert.True(root.FindControl<Control>(name) is not null, $"{root.GetType().Name}: no control named {name}");
    }

    /// <summary>
    /// Only buttons whose Content equals the given string match, and First throws when none does.
    /// </summary>
    private static Button ButtonWith(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content));

    private static void Click(Button b)
    {
        // Raising the routed Click event runs the handlers without pointer input, and RunJobs then
        // runs any continuations they posted.
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void MainWindowOpens() => AssertNamed(Open(new MainWindow()),
        "VersionLabel ListenBtn ListenLowDelayBox NpArt NpArtFallback NpTitle NpArtist NpCategory NavList PageHost " +
        "VuL VuR VuLPeak VuRPeak VuLDb VuRDb CauldronLava CauldronGlow Ember1 Ember5 EyesWatermark");

    [AvaloniaTheory]
    [InlineData("status", "MeterInL MeterInR DotAudio DotAutomation DotDelivery MountsList NoMountsLabel SegmentCounter SegmentsList NoSegmentsLabel")]
    [InlineData("settings", "FooterMessage TierBadge LicenseStatus StationNameInput AudioInputCombo RtpPortRow MonitorLevelSlider SupportStatusLabel " +
        "InstallUpdateBtn CloudBackupsList NoCloudBackupsLabel ProfilesList LdrEnabledToggle LdrFieldsPanel LdrTestButton CategoriesList IcyCategoryReplacementInput")]
    [InlineData("mixer", "MixerEnableToggle Ch1Host Ch6Host MasterMeterL MasterMeterR MonEnableToggle MonDeviceCombo MonTapCombo MonExclusiveBox MonLevelSlider")]
    [InlineData("processor", "EnabledToggle TormentSlider InputGain AgcEnabled LimEnabled MbEnabled StereoEnabled DeclipToggle BandsHost " +
        "MBar SBar IBar GrBar AgcBar AgcGateLed ClipRate InL InR OutL OutR FooterMessage")]
    [InlineData("mounts", "AddMountBtn MountsList EmptyLabel FooterMessage")]
    [InlineData("automation", "TileList CfgTitle CfgPort CfgPortRow SnifferPanel SniffNicCombo SniffStartBtn SniffFieldsList FooterMessage")]
    [InlineData("upload", "LockHeader LockOverlay UnlockInput UnlockError UnlockedContent CodecCombo BitrateCombo TokenDelayInput WatchdogToggle " +
        "WdLeftInput WdRightInput StreamApplyStatus StationIdInput S3Enabled S3Bucket S3Region S3AccessKey S3SecretKey TestS3Result GpioEnabled " +
        "GpioBody GpioComCombo GpioModeCombo GpioActiveCombo GpioDebounceInput GpioOnLabel GpioOffLabel GpioOnList GpioOffList GpioOffGroup FooterMessage")]
    public void PageOpens(string page, string names)
    {
        // Any page not listed, here "upload", falls through to UploadView.
        Control view = page switch
        {
            "status" => new StatusView(Engine),
            "settings" => new SettingsView(Engine),
            "mixer" => new MixerView(Engine),
            "processor" => new ProcessorView(Engine),
            "mounts" => new MountPointsView(Engine),
            "automation" => new AutomationView(Engine),
            _ => new UploadView(Engine),
        };
        Open(view);
        AssertNamed(view, names);
    }

    [AvaloniaFact]
    public void SetupWizardOpens() => AssertNamed(Open(new SetupWizardWindow(Engine)),
        "Step1 Step2 Step3 Step4 StationNameInput InputWasapi InputLoopback InputRtp DeviceRow InputDeviceCombo RtpRow " +
        "DestFuturi DestAis DestIcecast DestShoutcast MountNameInput HostInput PortRow PortInput UserInput PathInput PassInput " +
        "CodecCombo BitrateCombo StepLabel StatusLabel BackBtn SkipBtn NextBtn");

    [AvaloniaFact]
    public void ConfirmDialogReportsYes()
    {
        var owner = Open(new Window());
        // The prompt is a separate window owned by owner, so the test looks for it among the
        // owner's owned windows.
        var dialog = ConfirmDialog.Build("Delete mount “m”?", "This cannot be undone.");
        var confirmed = false;
        dialog.Confirmed += () => confirmed = true;
        var shown = dialog.ShowDialog(owner);
        Dispatcher.UIThread.RunJobs();

        // Clicking Yes must both fire Confirmed and close the dialog, which completes the
        // ShowDialog task.
        Click(ButtonWith(owner.OwnedWindows.Single(), "Yes"));
        Assert.True(confirmed);
        Assert.True(shown.IsCompleted);
    }

    [AvaloniaFact]
    public void CloudBackupRowCarriesItsId() // no click: Restore would POST to an engine that may be running
    {
        var settings = new SettingsView(Engine);
        Open(settings);
        // Builds one row straight from the list's item template, so the row can be checked without
        // any backups loaded.
        var row = settings.FindControl<ItemsControl>("CloudBackupsList")!.ItemTemplate!.Build(null)!;
        row.DataContext = new CloudBackupRow(7, "nightly", "Created now");
        Open(row);
        // The Restore button carries the row's id in Tag; 7 here comes from the CloudBackupRow.
        Assert.Equal(7, ButtonWith(row, "▶ Restore").Tag);
    }

    [AvaloniaFact]
    public void UploadPinRowsBindBothWays()
    {
        var upload = new UploadView(Engine);
        Open(upload);
        var list = upload.FindControl<ItemsControl>("GpioOnList")!;
        // The unlock and the GPIO toggle have to be set first, or the pin lists and the add button
        // stay hidden.
        upload.FindControl<StackPanel>("UnlockedContent")!.IsVisible = true;
        upload.FindControl<ToggleSwitch>("GpioEnabled")!.IsChecked = true; // shows the pin lists
        Click(ButtonWith(upload, "＋ Pin"));
        var pin = list.GetLogicalDescendants().OfType<NumericUpDown>().Single();
        // Writing the NumericUpDown must reach GpioPinRow.Pin, which shows the binding goes from
        // control to row.
        pin.Value = 5;
        Assert.Equal(5, Assert.IsType<GpioPinRow>(list.Items[0]).Pin);

        // The added row's single button removes it, leaving the list empty.
        Click(list.GetLogicalDescendants().OfType<Button>().Single());
        Assert.Empty(list.Items);
    }

    // ── Mount edit dialog: tier gates in their fixed order, and what a save carries ──

    [AvaloniaTheory]
    [InlineData("Icecast", "mp3", 20, 1, "Basic", "Multiple Streams Require Standard")]
    [InlineData("Icecast", "mp3", 20, 1, "Standard", null)]
    [InlineData("AIS", "aac", 20, 0, "Standard", "AAC Codec Requires Pro")]
    [InlineData("AIS", "aac", 20, 0, "Pro", null)]
    [InlineData("Icecast", "mp3", 30, 0, "Trial", "Adjustable Reconnect Requires Standard")]
    [InlineData("AIS", "mp3", 30, 0, "Expired", null)]   // ungated: HLS ignores reconnect, MP3 is free
    [InlineData("AIS", "flac", 20, 0, null, "")]         // tier unreadable: nothing saved, no prompt
    public void MountEditGates(string type, string codec, int reconnect, int otherIcy, string? tier, string? prompt)
    {
        // The existing mount starts as mp3 with one EQ value and a password, so a save can be
        // checked for keeping the fields the dialog did not touch. The InlineData rows run through
        // the gates in order: otherIcy 1 on Basic hits the multiple-streams gate, aac below Pro
        // hits the codec gate, and reconnect 30 on Trial hits the reconnect gate. AIS with mp3
        // passes even when Expired, and a null tier saves nothing and prompts nothing.
        var existing = new MountInfo
        {
            Name = "m", Type = type, Host = "localhost", Path = "/live", User = "u", Pass = "***REDACTED***",
            Codec = "mp3", PreEncodeEq = new JsonObject { ["bassDb"] = 2 },
        };
        // The tier comes from an async provider, so the Save handler awaits it before it picks a
        // gate.
        var dialog = new MountEditDialog(existing, () => Task.FromResult(tier), otherIcy);
        MountInfo? saved = null;
        dialog.Saved += m => saved = m;
        Open(dialog);
        // The private combo and input are set through reflection, bypassing the dialog's own
        // change handling.
        Field<ComboBox>(dialog, "_codecCombo").SelectedItem = codec;
        Field<NumericUpDown>(dialog, "_reconnectInput").Value = reconnect;

        Click(ButtonWith(dialog, "Save"));

        // A null prompt means the save must go through.
        if (prompt is null)
        {
            Assert.NotNull(saved);
            // The saved mount carries the chosen codec and reconnect value, and the password comes
            // back exactly as the existing mount had it.
            Assert.Equal((codec, reconnect, "***REDACTED***"), (saved.Codec, saved.ReconnectDelaySeconds, saved.Pass));
            Assert.Equal(2, (int)saved.PreEncodeEq!["bassDb"]!);
            return;
        }
        Assert.Null(saved);
        var shown = dialog.OwnedWindows.SingleOrDefault();
        // When no window was opened, as with the null tier, the expected title is the empty
        // string.
        Assert.Equal(prompt, shown?.Title ?? "");
        shown?.Close(); // the Save handler awaits the prompt; xunit waits for that handler
        // A rejected reconnect value is set back to 20, so only rows that asked for another value
        // check it.
        if (reconnect != 20) Assert.Equal(20, Field<NumericUpDown>(dialog, "_reconnectInput").Value); // reset for the retry
    }

    // ── Automation sniffer: what the mapping grid saves and what the engine's mapping shows ──

    private static (FakeEngine Fake, AutomationView View, List<ComboBox> Roles) SnifferWithPacket()
    {
        // The settings reply selects the Custom automation type, which the sniffer panel works
        // with. The last-packet reply has two fields, so the mapping grid should show two rows,
        // each with a role ComboBox. Unlisted calls get "{}" rather than 503, so those loads
        // succeed with empty data.
        var fake = new FakeEngine
        {
            Reply = call => call switch
            {
                "GET /api/settings" => """{"automation":{"type":"Custom","port":9100}}""",
                "GET /api/sniffer/nics" => "[]",
                "GET /api/sniffer/last-packet" => """
                    {"seq":1,"protocol":"TCP","raw":"Night Drive|Mo Vega|MUS","format":"Delimited",
                     "fields":[{"key":"[0]","value":"Night Drive"},{"key":"[1]","value":"Mo Vega"}]}
                    """,
                _ => "{}",
            },
        };
        var view = new AutomationView(fake.Client);
        Open(view);
        // After the reanalyze click the grid is filled from the last-packet reply, asynchronously,
        // so the helper waits for both role boxes.
        Click(view.FindControl<Button>("SniffReanalyzeBtn")!);
        var list = view.FindControl<ItemsControl>("SniffFieldsList")!;
        FakeEngine.Until(() => list.GetLogicalDescendants().OfType<ComboBox>().Count() == 2);
        return (fake, view, list.GetLogicalDescendants().OfType<ComboBox>().ToList());
    }

    [AvaloniaFact]
    public void SniffMappingSavesTheRoleNames()
    {
        var (fake, view, roles) = SnifferWithPacket();
        // The saved names show the role order: index 1 is Title and index 2 is Artist.
        roles[0].SelectedIndex = 1;
        roles[1].SelectedIndex = 2;

        Click(view.FindControl<Button>("SniffSaveBtn")!);

        FakeEngine.Until(() => fake.Requests.Any(r => r.Call == "POST /api/sniffer/save"));
        // The body is read from the recorded request; each field's mapsTo goes under config.fields
        // in row order.
        var sent = JsonNode.Parse(fake.Requests.Single(r => r.Call == "POST /api/sniffer/save").Body)!;
        Assert.Equal(["Title", "Artist"], sent["config"]!["fields"]!.AsArray().Select(f => (string)f!["mapsTo"]!));
    }

    [AvaloniaFact]
    public void SniffMappingFromTheEngineFillsTheRowsAndShowsItsError()
    {
        var (fake, view, roles) = SnifferWithPacket();
        var rows = view.FindControl<ItemsControl>("SniffFieldsList")!.Items.Cast<SniffFieldRow>().ToList();
        // The row is set to Cart first, so the test can show that the engine's mapping overwrites
        // a local choice.
        rows[1].MapsTo = "Cart";

        // The engine's "(ignore)" appears in the grid as "(unmapped)", as the next assertion shows
        // for row 1.
        fake.Raise("SnifferAiMapping", JsonNode.Parse("""{"seq":2,"fieldMappings":{"[0]":"Title","[1]":"(ignore)"},"error":null}""")!);
        FakeEngine.Until(() => rows[0].MapsTo == "Title");
        Assert.Equal(("Title", "(unmapped)"), (roles[0].SelectedItem, roles[1].SelectedItem));

        // A mapping that carries only an error must leave the rows as they are and put the error
        // in the footer, prefixed with ✗.
        fake.Raise("SnifferAiMapping", JsonNode.Parse("""{"seq":3,"fieldMappings":null,"error":"No active license."}""")!);
        var footer = view.FindControl<TextBlock>("FooterMessage")!;
        FakeEngine.Until(() => footer.Text == "✗ No active license.");
        Assert.Equal("Title", rows[0].MapsTo);
    }

    [AvaloniaFact]
    public void StatusReloadsWorkersAndMountsWhenTheHubConnects()
    {
        var fake = new FakeEngine(); // the engine is away: every call fails
        var status = new StatusView(fake.Client);
        Open(status);
        // Waits for the first, failing workers load, so the later count covers exactly one reload.
        FakeEngine.Until(() => fake.Requests.Any(r => r.Call == "GET /api/workers"));
        fake.Reply = call => call switch
        {
            "GET /api/workers" => """{"audioRunning":true,"automationRunning":false,"deliveryRunning":true}""",
            "GET /api/mounts" => """[{"name":"m","type":"Icecast","active":true},{"name":"off","active":false}]""",
            _ => null,
        };

        // The reload must follow a change into Connected: the Reconnecting then Connected pair
        // makes it happen once, giving two workers requests in all.
        fake.Raise("HubStateChanged", HubConnectionState.Reconnecting);
        fake.Raise("HubStateChanged", HubConnectionState.Connected);

        var mounts = status.FindControl<ItemsControl>("MountsList")!;
        // Of the two mounts in the reply only the active one is listed, so the list should hold
        // one item.
        FakeEngine.Until(() => mounts.Items.Count == 1);
        Color Dot(string name) => ((ISolidColorBrush)status.FindControl<Ellipse>(name)!.Fill!).Color;
        // The audio dot takes one colour for a running worker and the automation dot another for a
        // stopped one, matching audioRunning true and automationRunning false.
        Assert.Equal((Color.Parse("#34c759"), Color.Parse("#aeaeb2")), (Dot("DotAudio"), Dot("DotAutomation")));
        Assert.Equal(2, fake.Requests.Count(r => r.Call == "GET /api/workers"));
    }

    /// <summary>
    /// Reads a private instance field through reflection; a missing field throws at the ! rather
    /// than returning null.
    /// </summary>
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    // ── Tray, mixer, processor and VU meter ──

    [AvaloniaFact]
    public void TrayExitShutsDownWhereTheEngineIsStoppedByHand()
    {
        if (OperatingSystem.IsWindows()) return; // there Exit confirms and stops the service itself
        var app = Avalonia.Application.Current!;
        // DispatchProxy builds an object that implements the lifetime interface and sends every
        // call to TrayLifetime.Invoke.
        var lifetime = DispatchProxy.Create<Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime, TrayLifetime>();
        var tray = (TrayLifetime)(object)lifetime;
        tray.Main = Open(new MainWindow());
        // Single requires exactly one private IApplicationLifetime field on Application. The proxy
        // is put in for this test, and the finally block clears it again.
        var lifetimeField = typeof(Avalonia.Application).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(f => f.FieldType == typeof(Avalonia.Controls.ApplicationLifetimes.IApplicationLifetime)); // set once at start-up
        lifetimeField.SetValue(app, lifetime);
        try
        {
            // Calls the tray's private Exit handler with a null sender, as a menu click would but
            // without the tray.
            typeof(App).GetMethod("OnTrayExitClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(app, [null, EventArgs.Empty]);
            // On this platform Exit shows a "Stop Engine" notice owned by the main window; closing
            // it must lead to exactly one Shutdown call.
            FakeEngine.Until(() => tray.Main.OwnedWindows.Any(w => w.Title == "Stop Engine"));
            tray.Main.OwnedWindows.First(w => w.Title == "Stop Engine").Close();
            FakeEngine.Until(() => tray.Shutdowns == 1);
        }
        finally { lifetimeField.SetValue(app, null); }
    }

    /// <summary>
    /// Opens a MixerView on a scripted FakeEngine and waits until the state label starts with
    /// loadedLabel: "Active" after a successful load, "✗" after a failed one.
    /// </summary>
    private static (FakeEngine Fake, MixerView View, Window Host) MixerWith(Func<string, string?> reply, string loadedLabel)
    {
        var fake = new FakeEngine { Reply = reply };
        var view = new MixerView(fake.Client);
        var host = Open(view);
        var label = view.FindControl<TextBlock>("MixerStateLabel")!;
        FakeEngine.Until(() => label.Text!.StartsWith(loadedLabel));
        return (fake, view, host);
    }

    private static void Settle(TimeSpan time)
    {
        // Keeps draining UI jobs every 10 ms for the whole span, so timers and debounces can fire
        // before the assertions.
        for (var end = DateTime.UtcNow + time; DateTime.UtcNow < end; Thread.Sleep(10))
            Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// One enabled mixer with a single RTP channel that is on, empty device lists, and "{}" for any
    /// other call.
    /// </summary>
    private static string? MixerSettings(string call) => call switch
    {
        "GET /api/settings" => """{"mixerEnabled":true,"mixerChannels":[{"source":"Rtp","gainDb":-3,"on":true,"name":"Mic"}]}""",
        "GET /api/audio-devices" or "GET /api/audio-output-devices" => "[]",
        _ => "{}",
    };

    [AvaloniaFact]
    public void MixerOnButtonTogglesOnceAfterAReload()
    {
        var (fake, view, host) = MixerWith(MixerSettings, "Active");
        // Detaching and reattaching the view makes it load a second time, which the second
        // audio-output-devices request confirms.
        host.Content = null;
        host.Content = view;
        FakeEngine.Until(() => fake.Requests.Count(r => r.Call == "GET /api/audio-output-devices") == 2);
        Dispatcher.UIThread.RunJobs();

        // Channel 1's host holds a single button, its on/off switch.
        var ch1 = view.FindControl<ContentControl>("Ch1Host")!.GetLogicalDescendants().OfType<Button>().Single();
        Click(ch1);

        Assert.Equal("OFF", ch1.Content);
        FakeEngine.Until(() => fake.Requests.Any(r => r.Call == "POST /api/mixer/live"));
        Settle(TimeSpan.FromMilliseconds(400));
        // The settle window leaves room for any repeat, so one click must yield exactly one live
        // POST even after two loads.
        Assert.Single(fake.Requests, r => r.Call == "POST /api/mixer/live");
    }

    [AvaloniaFact]
    public void MixerKeepsItsDefaultsUnsavedWhenTheLoadFails()
    {
        var (fake, view, _) = MixerWith(_ => null, "✗"); // the engine is away: the load fails and says so
        fake.Reply = MixerSettings; // the engine is back, with real mixer settings

        // After the failed load the monitor toggle is changed, and this must not cause a settings
        // PUT even though the engine now answers.
        view.FindControl<ToggleSwitch>("MonEnableToggle")!.IsChecked = true;

        Settle(TimeSpan.FromSeconds(1)); // well past the 250 ms save debounce
        Assert.DoesNotContain(fake.Requests, r => r.Call == "PUT /api/settings");
    }

    [AvaloniaFact]
    public async Task ProcessorMetersRunAgainAfterAReload()
    {
        var fake = new FakeEngine();
        var view = new ProcessorView(fake.Client);
        var host = Open(view);
        // The view is reattached before the level event, so the meters must work again after a
        // reload.
        host.Content = null;
        host.Content = view;
        Dispatcher.UIThread.RunJobs();

        // A level of 0.5 is 20·log10(0.5) ≈ −6.02 dB, shown as "-6 dB".
        fake.Raise("AudioLevels", 0.5f, 0.5f, 0f, 0f);

        var outL = view.FindControl<TextBlock>("OutLVal")!;
        // Polls for up to 100 × 20 ms = 2 s with real delays instead of pumping the dispatcher.
        for (var i = 0; i < 100 && outL.Text != "-6 dB"; i++) await Task.Delay(20);
        Assert.Equal("-6 dB", outL.Text);
    }

    [AvaloniaTheory]
    [InlineData("vu")]
    [InlineData("peak")]
    public void MeterDrawsInsideItselfAwayFromTheOrigin(string kind)
    {
        Control Meter() => kind == "vu"
            ? new Controls.AnalogVuMeter { Width = 200, Height = 120 }
            : new Controls.SegmentedPeakMeter { Width = 200, Height = 120 };
        // Two meters are placed side by side, each 200 wide, so the second one sits at X = 200 in
        // its parent.
        var second = Meter();
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        row.Children.Add(Meter());
        row.Children.Add(second);
        Open(row);
        Assert.Equal(200, second.Bounds.X);

        var drawing = new DrawingGroup();
        // Renders only the second meter into a drawing to capture the geometry it emits.
        using (var ctx = drawing.Open()) second.Render(ctx);

        var drawn = drawing.GetBounds();
        // Everything drawn must fall inside the meter's own 200×120 rectangle at the origin, so a
        // meter that drew at its parent offset of 200 would fail.
        Assert.True(new Avalonia.Rect(second.Bounds.Size).Contains(drawn), $"drawn at {drawn}");
    }

    // The lifetime interface is not implementable in code, so a runtime proxy stands in; it counts Shutdown calls.
    public class TrayLifetime : DispatchProxy
    {
        /// <summary>
        /// Returned for the MainWindow getter; Shutdowns counts the calls to Shutdown.
        /// </summary>
        public Window Main = null!;
        public int Shutdowns;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method!.Name == "get_MainWindow") return Main;
            if (method.Name == "Shutdown") Shutdowns++;
            // Value-type results get a default instance, while void and reference types get null.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
