/*
 * Builds the settings screen in code rather than markup. Most named controls are field
 * initializers, and many of them get their grid column and row up front through At.
 * InitializeComponent then fills the container controls, attaches item templates, tooltips and
 * click handlers, and arranges everything into cards. The cards sit in two scrolling columns under
 * a header row, and the method finishes by registering the named parts in a NameScope. The static
 * helpers at the bottom build grids, stacks, cards, labels and buttons from the shared immutable
 * brush palette.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SysaTix.Desktop.Views;

public partial class SettingsView : UserControl
{
    // ---- Palette ---------------------------------------------------------

    private static readonly IBrush PrimaryText    = new ImmutableSolidColorBrush(0xFF1D1D1F);
    /// <summary>
    /// Immutable brushes hold no mutable state, so one static instance can be assigned to any
    /// number of controls across views.
    /// </summary>
    private static readonly IBrush SecondaryText  = new ImmutableSolidColorBrush(0xFF6E6E73);
    private static readonly IBrush MutedText      = new ImmutableSolidColorBrush(0xFFAEAEB2);
    private static readonly IBrush Accent         = new ImmutableSolidColorBrush(0xFF007AFF);
    private static readonly IBrush OnAccent       = new ImmutableSolidColorBrush(0xFFFFFFFF);
    private static readonly IBrush DangerText     = new ImmutableSolidColorBrush(0xFFFF3B30);
    private static readonly IBrush CardBackground = new ImmutableSolidColorBrush(0xFFFFFFFF);
    private static readonly IBrush CardBorder     = new ImmutableSolidColorBrush(0xFFD1D1D6);
    private static readonly IBrush BadgeBackground = new ImmutableSolidColorBrush(0xFFE8F0FE);
    /// <summary>
    /// A comma-separated family list, so a fallback font is used when the first family is not
    /// installed.
    /// </summary>
    private static readonly FontFamily Monospace  = new("Consolas, monospace");

    // ---- Header ----------------------------------------------------------

    internal TextBlock FooterMessage = At(new TextBlock
    {
        Text = "", FontSize = 11, Foreground = MutedText, VerticalAlignment = VerticalAlignment.Center,
    }, 1);

    // ---- License ---------------------------------------------------------

    internal Border TierBadge = At(new Border
    {
        Background = BadgeBackground, CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 2),
    }, 1);
    /// <summary>
    /// This text has no cell of its own; InitializeComponent makes it the single child of
    /// TierBadge, and the dash shows until the text is replaced.
    /// </summary>
    internal TextBlock TierText = new() { Text = "—", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Accent };
    internal TextBlock LicenseStatus = new() { Text = "Loading…", FontSize = 12, Foreground = PrimaryText };
    internal TextBlock LicenseKey = new() { Text = "", FontSize = 10, Foreground = MutedText, FontFamily = Monospace };
    /// <summary>
    /// Column 1 of the "100,*,4,Auto" row: a 100-pixel label, this stretching input, a 4-pixel gap
    /// and the Save button in column 3.
    /// </summary>
    internal TextBox StationNameInput = At(new TextBox { MaxLength = 64, Watermark = "WXYZ-FM" }, 1);
    internal Button StationNameSaveBtn = At(ActionButton("Save", primary: true), 3);
    /// <summary>
    /// Gets its label, key input and Activate button in InitializeComponent; ActiveRow below starts
    /// hidden.
    /// </summary>
    internal StackPanel ActivateRow = new() { Spacing = 4 };
    internal TextBox LicenseKeyInput = At(new TextBox { Watermark = "XXXX-XXXX-XXXX-XXXX", FontFamily = Monospace }, 1);
    internal Button ActivateBtn = At(ActionButton("Activate", primary: true), 3);
    internal StackPanel ActiveRow = new() { IsVisible = false, Orientation = Orientation.Horizontal, Spacing = 6 };
    /// <summary>
    /// Built directly rather than through ActionButton, so it keeps the theme background and gets
    /// only the danger foreground.
    /// </summary>
    internal Button DeactivateBtn = new() { Content = "Deactivate", Foreground = DangerText, Padding = new Thickness(10, 4) };
    internal Button RefreshLicenseBtn = ActionButton("🔄 Refresh");
    internal TextBlock LicenseMessage = new() { Text = "", FontSize = 10, Foreground = Accent };

    // ---- Audio -----------------------------------------------------------

    internal ComboBox AudioInputCombo = At(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, 1);
    /// <summary>
    /// Starts hidden; InitializeComponent adds a column-0 label and the column-1 port input, so the
    /// whole row can be shown or hidden as one.
    /// </summary>
    internal Grid RtpPortRow = new() { ColumnDefinitions = new ColumnDefinitions("100,*"), IsVisible = false };
    /// <summary>
    /// Decimal bounds 1 to 65535 cover the valid UDP port range; the value starts at 5004.
    /// </summary>
    internal NumericUpDown RtpPortInput = At(new NumericUpDown { Minimum = 1m, Maximum = 65535m, Value = 5004m }, 1);
    internal TextBox RtpRelayHostInput = At(new TextBox(), 1);
    internal Grid RtpRelayPortRow = new() { ColumnDefinitions = new ColumnDefinitions("100,*"), IsVisible = false };
    internal NumericUpDown RtpRelayPortInput = At(new NumericUpDown { Minimum = 1m, Maximum = 65535m, Value = 5004m }, 1);
    internal TextBox FfmpegPathInput = At(new TextBox { Watermark = "ffmpeg" }, 1);
    internal ComboBox OutputDeviceCombo = At(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, 1);
    /// <summary>
    /// Range is -60 to 0 with a tick every 3 units. MonitorLevelLabel sits in the 42-pixel third
    /// column of the same "100,*,42" row.
    /// </summary>
    internal Slider MonitorLevelSlider = At(new Slider { Minimum = -60, Maximum = 0, Value = 0, TickFrequency = 3 }, 1);
    internal TextBlock MonitorLevelLabel = At(new TextBlock
    {
        Text = "0 dB", FontSize = 10, Foreground = PrimaryText,
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
    }, 2);
    internal TextBlock AudioApplyStatus = new() { Text = "", FontSize = 9, Foreground = MutedText };

    // ---- Support ---------------------------------------------------------

    internal TextBox SupportNoteInput = new()
    {
        Watermark = "Optional note (e.g. 'Stream dropped at 2:15 PM CT, ~30s gap')",
        AcceptsReturn = true, Height = 40, FontSize = 11,
    };
    internal Button SendSupportBundleBtn = ActionButton("✉ Send Support Bundle", primary: true);
    internal Button DownloadSupportBundleBtn = ActionButton("⬇ Save Locally");
    internal TextBlock SupportStatusLabel = new() { Text = "", FontSize = 10, Foreground = Accent, TextWrapping = TextWrapping.Wrap };

    // ---- Software updates ------------------------------------------------

    internal TextBlock UpdateVersionLine = new() { Text = "Checking installed version…", FontSize = 12, Foreground = PrimaryText };
    internal Button CheckUpdatesBtn = ActionButton("🔄 Check for Updates");
    internal Button InstallUpdateBtn = ActionButton("⬇ Install Update Now", primary: true);
    internal TextBlock UpdateMessage = new() { Text = "", FontSize = 10, Foreground = MutedText };

    // ---- Profiles --------------------------------------------------------

    internal Button SaveProfileBtn = ActionButton("💾 Save profile", primary: true);
    internal Button ImportProfileBtn = ActionButton("⬆ Import");
    internal Button RunWizardBtn = ActionButton("🪄 Setup wizard");
    internal Button ExportSettingsBtn = ActionButton("⬇ Settings JSON");
    internal Button ImportSettingsBtn = ActionButton("⬆ Settings JSON");
    internal Button CloudBackupBtn = ActionButton("☁ Backup");
    internal Button CloudRefreshBtn = ActionButton("↻ Refresh cloud");
    /// <summary>
    /// The list and its empty-state label both sit in the profiles card. InitializeComponent sets
    /// the list's item template.
    /// </summary>
    internal ItemsControl CloudBackupsList = new();
    internal TextBlock NoCloudBackupsLabel = new() { Text = "No cloud backups for this license.", FontSize = 10, Foreground = MutedText };
    internal ItemsControl ProfilesList = new();
    internal TextBlock NoProfilesLabel = new() { Text = "No profiles yet.", FontSize = 10, Foreground = MutedText };

    // ---- Now playing push ------------------------------------------------

    internal CheckBox LdrEnabledToggle = new() { Content = "Enable Futuri Now Playing push", FontSize = 11 };
    /// <summary>
    /// Starts hidden; InitializeComponent fills it with the credential, endpoint and heartbeat
    /// fields and the test controls.
    /// </summary>
    internal StackPanel LdrFieldsPanel = new() { Spacing = 6, IsVisible = false };
    /// <summary>
    /// Column 1, rows 0 to 2 of the three-row Form grid, matching the FieldLabel rows; the 4-pixel
    /// bottom margin spaces every row but the last.
    /// </summary>
    internal TextBox LdrStationIdInput = At(new TextBox
    {
        Watermark = "LDR station id", FontSize = 11, Margin = new Thickness(0, 0, 0, 4),
    }, 1, 0);
    internal TextBox LdrUsernameInput = At(new TextBox
    {
        Watermark = "auth_username", FontSize = 11, Margin = new Thickness(0, 0, 0, 4),
    }, 1, 1);
    internal TextBox LdrPasswordInput = At(new TextBox
    {
        PasswordChar = '•', Watermark = "auth_password", FontFamily = Monospace, FontSize = 11,
    }, 1, 2);
    /// <summary>
    /// Not placed with At because it goes straight into LdrFieldsPanel, a StackPanel that ignores
    /// grid positions.
    /// </summary>
    internal TextBox LdrApiKeyInput = new()
    {
        PasswordChar = '•', Watermark = "key= query param on Station.HeartbeatEcho", FontFamily = Monospace, FontSize = 11,
    };
    /// <summary>
    /// Column 1, rows 0 and 1 of the two-row endpoint Form.
    /// </summary>
    internal TextBox LdrApiUrlInput = At(new TextBox
    {
        Watermark = "http://new.api.ldrhub.com/", FontSize = 11, Margin = new Thickness(0, 0, 0, 4),
    }, 1, 0);
    internal TextBox LdrNowPlayingUrlInput = At(new TextBox
    {
        Watermark = "http://stations.ldrhub.com/index.php", FontSize = 11,
    }, 1, 1);
    /// <summary>
    /// Column 1 of the "Auto,Auto,*" heartbeat row; 0 to 3600 seconds, with 0 labelled as off.
    /// </summary>
    internal NumericUpDown LdrHeartbeatInput = At(new NumericUpDown { Minimum = 0m, Maximum = 3600m, Value = 60m, Width = 120 }, 1);
    internal Button LdrTestButton = new()
    {
        Content = "Test now playing push", Padding = new Thickness(10, 4),
        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0),
    };
    /// <summary>
    /// Empty until filled elsewhere; the three test result lines wrap so long responses stay inside
    /// the card width.
    /// </summary>
    internal TextBlock LdrTestHeartbeat = new() { Text = "", FontSize = 11, TextWrapping = TextWrapping.Wrap };
    internal TextBlock LdrTestNowPlaying = new() { Text = "", FontSize = 11, TextWrapping = TextWrapping.Wrap };
    internal TextBlock LdrTestSent = new() { Text = "", FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = MutedText };
    internal TextBlock LdrStatusLabel = new() { Text = "", FontSize = 10, Foreground = Accent, TextWrapping = TextWrapping.Wrap };

    // ---- Categories ------------------------------------------------------

    internal Button RefreshCatsBtn = At(new Button { Content = "↻", Padding = new Thickness(6, 2), FontSize = 10 }, 1);
    internal ItemsControl CategoriesList = new() { MaxHeight = 180 };
    internal TextBlock NoCatsLabel = new() { Text = "No categories seen yet.", FontSize = 10, Foreground = MutedText };
    /// <summary>
    /// Column 1 of the "Auto,*" ICY row beside its tooltip label.
    /// </summary>
    internal TextBox IcyCategoryReplacementInput = At(new TextBox { Watermark = "(leave empty to disable)", FontSize = 11 }, 1);

    /// <summary>
    /// Assembles the tree in order: first the container children and templates, then tooltips and
    /// click handlers. Next it builds the cards, then a root grid with rows "Auto,8,*,8,Auto" and
    /// columns "*,12,*". The header sits in row 0 spanning all three columns; the left and right
    /// ScrollViewers sit in row 2, columns 0 and 2. Last, each listed part gets its Name, is
    /// registered, and Complete is called once the scope is set. A control can have only one
    /// parent, so each field is added in exactly one place. A new named control must be added to
    /// the list to be found by name.
    /// </summary>
    private void InitializeComponent()
    {
        // Named parts that carry children or templates of their own.
        TierBadge.Child = TierText;
        ActivateRow.Children.Add(Columns("100,*,4,Auto", FieldLabel("License key"), LicenseKeyInput, ActivateBtn));
        ActiveRow.Children.AddRange(new Control[] { DeactivateBtn, RefreshLicenseBtn });
        RtpPortRow.Children.AddRange(new Control[] { FieldLabel("RTP listen port"), RtpPortInput });
        RtpRelayPortRow.Children.AddRange(new Control[] { FieldLabel("Relay port"), RtpRelayPortInput });

        CloudBackupsList.ItemTemplate = new FuncDataTemplate<CloudBackupRow>((_, _) => CloudBackupRowTemplate());
        ProfilesList.ItemTemplate = new FuncDataTemplate<ProfileRow>((_, _) => ProfileRowTemplate());
        CategoriesList.ItemTemplate = new FuncDataTemplate<CategoryRow>((_, _) => CategoryRowTemplate());

        ToolTip.SetTip(DownloadSupportBundleBtn, "Build the ZIP and save it to disk instead of uploading — for offline troubleshooting");
        ToolTip.SetTip(ExportSettingsBtn, "Save the full settings file to disk");
        ToolTip.SetTip(ImportSettingsBtn, "Replace settings from a JSON file");
        ToolTip.SetTip(CloudBackupBtn, "Push current settings to the licensing cloud");
        ToolTip.SetTip(CloudRefreshBtn, "Reload the cloud-backup list for this license");

        SendSupportBundleBtn.Click += OnSendSupportBundle;
        DownloadSupportBundleBtn.Click += OnDownloadSupportBundle;
        RunWizardBtn.Click += OnRunWizard;
        ExportSettingsBtn.Click += OnExportSettings;
        ImportSettingsBtn.Click += OnImportSettings;
        CloudBackupBtn.Click += OnCloudBackup;
        CloudRefreshBtn.Click += OnRefreshCloudBackups;
        LdrTestButton.Click += OnLdrTestClick;
        RefreshCatsBtn.Click += OnRefreshCategories;

        // Header row
        var header = Columns("*,Auto",
            new TextBlock { Text = "Settings", FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = PrimaryText },
            FooterMessage);
        Grid.SetRow(header, 0);
        Grid.SetColumnSpan(header, 3);

        // Left column: license, audio, support
        var licenseHeader = SectionHeader("LICENSE");
        licenseHeader.VerticalAlignment = VerticalAlignment.Center;
        var licenseCard = Card(
            Columns("*,Auto", licenseHeader, TierBadge),
            LicenseStatus,
            LicenseKey,
            Columns("100,*,4,Auto", FieldLabel("Station ID"), StationNameInput, StationNameSaveBtn),
            ActivateRow,
            ActiveRow,
            LicenseMessage);

        var audioCard = Card(
            SectionHeader("AUDIO"),
            Columns("100,*", FieldLabel("Input"), AudioInputCombo),
            RtpPortRow,
            Columns("100,*", FieldLabel("RTP relay host"), RtpRelayHostInput),
            RtpRelayPortRow,
            Columns("100,*", FieldLabel("ffmpeg path"), FfmpegPathInput),
            Columns("100,*", FieldLabel("Output device"), OutputDeviceCombo),
            Columns("100,*,42", FieldLabel("Output level"), MonitorLevelSlider, MonitorLevelLabel),
            AudioApplyStatus);

        var supportCard = Card(
            SectionHeader("SUPPORT"),
            new TextBlock
            {
                Text = "If something doesn't sound right, send a diagnostics bundle. Adds the last 14 days of engine logs + system info to a support ticket — no audio, no credentials.",
                FontSize = 10, Foreground = SecondaryText, TextWrapping = TextWrapping.Wrap,
            },
            SupportNoteInput,
            Row(SendSupportBundleBtn, DownloadSupportBundleBtn),
            SupportStatusLabel);

        // Right column: updates, profiles, now playing push, categories
        var updatesCard = Card(
            SectionHeader("SOFTWARE UPDATES"),
            UpdateVersionLine,
            Row(CheckUpdatesBtn, InstallUpdateBtn),
            UpdateMessage);

        var profilesCard = Card(
            SectionHeader("PROFILES"),
            Row(SaveProfileBtn, ImportProfileBtn, RunWizardBtn),
            Row(ExportSettingsBtn, ImportSettingsBtn, CloudBackupBtn, CloudRefreshBtn),
            CloudBackupsList,
            NoCloudBackupsLabel,
            ProfilesList,
            NoProfilesLabel);

        var heartbeatRow = Columns("Auto,Auto,*",
            FieldLabel("Heartbeat (seconds, 0 = off)", margin: new Thickness(0, 0, 8, 0)),
            LdrHeartbeatInput);
        heartbeatRow.Margin = new Thickness(0, 6, 0, 0);

        LdrFieldsPanel.Children.AddRange(new Control[]
        {
            Note("Now-playing credentials (separate from the method API key)", 0),
            Form("Auto,Auto,Auto",
                FieldLabel("Station ID", 0, new Thickness(0, 0, 8, 4)), LdrStationIdInput,
                FieldLabel("Username", 1, new Thickness(0, 0, 8, 4)), LdrUsernameInput,
                FieldLabel("Password", 2, new Thickness(0, 0, 8, 0)), LdrPasswordInput),
            Note("Method-API key (used by heartbeat)", 6),
            LdrApiKeyInput,
            Note("Endpoints (leave blank for defaults)", 6),
            Form("Auto,Auto",
                FieldLabel("API URL", 0, new Thickness(0, 0, 8, 4)), LdrApiUrlInput,
                FieldLabel("Now-playing URL", 1, new Thickness(0, 0, 8, 0)), LdrNowPlayingUrlInput),
            heartbeatRow,
            new TextBlock
            {
                Text = "Posts to LDR's now-playing endpoint with station-id/auth-username/auth-password (matches EchoSE). Cards without a real cut id get a deterministic 10-hex-char UID — SHA-256 of lowercase 'title|artist', same algorithm Echo uses so cross-product joins line up.",
                FontSize = 10, Foreground = MutedText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            },
            LdrTestButton,
            LdrTestHeartbeat,
            LdrTestNowPlaying,
            LdrTestSent,
        });

        var nowPlayingCard = Card(
            SectionHeader("FUTURI NOW PLAYING"),
            LdrEnabledToggle,
            LdrFieldsPanel,
            LdrStatusLabel);

        var icyLabel = new TextBlock
        {
            Text = "ICY replace", FontSize = 10, Foreground = SecondaryText,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        };
        ToolTip.SetTip(icyLabel, "When a flip-bit category card plays, the ICY StreamTitle becomes this value instead of Artist - Title. Empty = no substitution.");
        var icyRow = Columns("Auto,*", icyLabel, IcyCategoryReplacementInput);
        icyRow.Margin = new Thickness(0, 4, 0, 0);

        var categoriesCard = Card(
            Columns("*,Auto", SectionHeader("CATEGORIES"), RefreshCatsBtn),
            CategoriesList,
            NoCatsLabel,
            icyRow);

        var left = At(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Stack(8, licenseCard, audioCard, supportCard),
        }, 0, 2);

        var right = At(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Stack(8, updatesCard, profilesCard, nowPlayingCard, categoriesCard),
        }, 2, 2);

        Content = new Grid
        {
            Margin = new Thickness(14, 10),
            RowDefinitions = new RowDefinitions("Auto,8,*,8,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,12,*"),
            Children = { header, left, right },
        };

        // Register every named part so lookups by name resolve inside this view.
        var names = new NameScope();
        foreach (var (name, element) in new (string, StyledElement)[]
        {
            (nameof(FooterMessage), FooterMessage),
            (nameof(TierBadge), TierBadge),
            (nameof(TierText), TierText),
            (nameof(LicenseStatus), LicenseStatus),
            (nameof(LicenseKey), LicenseKey),
            (nameof(StationNameInput), StationNameInput),
            (nameof(StationNameSaveBtn), StationNameSaveBtn),
            (nameof(ActivateRow), ActivateRow),
            (nameof(LicenseKeyInput), LicenseKeyInput),
            (nameof(ActivateBtn), ActivateBtn),
            (nameof(ActiveRow), ActiveRow),
            (nameof(DeactivateBtn), DeactivateBtn),
            (nameof(RefreshLicenseBtn), RefreshLicenseBtn),
            (nameof(LicenseMessage), LicenseMessage),
            (nameof(AudioInputCombo), AudioInputCombo),
            (nameof(RtpPortRow), RtpPortRow),
            (nameof(RtpPortInput), RtpPortInput),
            (nameof(RtpRelayHostInput), RtpRelayHostInput),
            (nameof(RtpRelayPortRow), RtpRelayPortRow),
            (nameof(RtpRelayPortInput), RtpRelayPortInput),
            (nameof(FfmpegPathInput), FfmpegPathInput),
            (nameof(OutputDeviceCombo), OutputDeviceCombo),
            (nameof(MonitorLevelSlider), MonitorLevelSlider),
            (nameof(MonitorLevelLabel), MonitorLevelLabel),
            (nameof(AudioApplyStatus), AudioApplyStatus),
            (nameof(SupportNoteInput), SupportNoteInput),
            (nameof(SendSupportBundleBtn), SendSupportBundleBtn),
            (nameof(DownloadSupportBundleBtn), DownloadSupportBundleBtn),
            (nameof(SupportStatusLabel), SupportStatusLabel),
            (nameof(UpdateVersionLine), UpdateVersionLine),
            (nameof(CheckUpdatesBtn), CheckUpdatesBtn),
            (nameof(InstallUpdateBtn), InstallUpdateBtn),
            (nameof(UpdateMessage), UpdateMessage),
            (nameof(SaveProfileBtn), SaveProfileBtn),
            (nameof(ImportProfileBtn), ImportProfileBtn),
            (nameof(RunWizardBtn), RunWizardBtn),
            (nameof(ExportSettingsBtn), ExportSettingsBtn),
            (nameof(ImportSettingsBtn), ImportSettingsBtn),
            (nameof(CloudBackupBtn), CloudBackupBtn),
            (nameof(CloudRefreshBtn), CloudRefreshBtn),
            (nameof(CloudBackupsList), CloudBackupsList),
            (nameof(NoCloudBackupsLabel), NoCloudBackupsLabel),
            (nameof(ProfilesList), ProfilesList),
            (nameof(NoProfilesLabel), NoProfilesLabel),
            (nameof(LdrEnabledToggle), LdrEnabledToggle),
            (nameof(LdrFieldsPanel), LdrFieldsPanel),
            (nameof(LdrStationIdInput), LdrStationIdInput),
            (nameof(LdrUsernameInput), LdrUsernameInput),
            (nameof(LdrPasswordInput), LdrPasswordInput),
            (nameof(LdrApiKeyInput), LdrApiKeyInput),
            (nameof(LdrApiUrlInput), LdrApiUrlInput),
            (nameof(LdrNowPlayingUrlInput), LdrNowPlayingUrlInput),
            (nameof(LdrHeartbeatInput), LdrHeartbeatInput),
            (nameof(LdrTestButton), LdrTestButton),
            (nameof(LdrTestHeartbeat), LdrTestHeartbeat),
            (nameof(LdrTestNowPlaying), LdrTestNowPlaying),
            (nameof(LdrTestSent), LdrTestSent),
            (nameof(LdrStatusLabel), LdrStatusLabel),
            (nameof(RefreshCatsBtn), RefreshCatsBtn),
            (nameof(CategoriesList), CategoriesList),
            (nameof(NoCatsLabel), NoCatsLabel),
            (nameof(IcyCategoryReplacementInput), IcyCategoryReplacementInput),
        })
        {
            element.Name = name;
            names.Register(name, element);
        }
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    // ---- Layout helpers --------------------------------------------------

    private static T At<T>(T control, int column, int row = 0) where T : Control
    {
        // Returns the same control, so it can wrap a field initializer inline; row defaults to 0,
        // which matches the grid's own default.
        Grid.SetColumn(control, column);
        Grid.SetRow(control, row);
        return control;
    }

    /// <summary>
    /// Primary buttons get the accent background with the OnAccent foreground; others keep the
    /// theme's default colours and only share the padding.
    /// </summary>
    private static Button ActionButton(string content, bool primary = false)
    {
        var button = new Button { Content = content, Padding = new Thickness(10, 4) };
        if (primary)
        {
            button.Background = Accent;
            button.Foreground = OnAccent;
        }
        return button;
    }

    /// <summary>
    /// Small muted semibold caption used as the first line of each card.
    /// </summary>
    private static TextBlock SectionHeader(string text) => new()
    {
        Text = text, FontSize = 9, FontWeight = FontWeight.SemiBold, Foreground = MutedText,
    };

    /// <summary>
    /// Always column 0. Row only matters inside Form grids, and the default margin is a zero
    /// thickness.
    /// </summary>
    private static TextBlock FieldLabel(string text, int row = 0, Thickness margin = default) => At(new TextBlock
    {
        Text = text, FontSize = 11, Foreground = SecondaryText,
        VerticalAlignment = VerticalAlignment.Center, Margin = margin,
    }, 0, row);

    /// <summary>
    /// Sub-heading inside a card; topMargin separates groups, such as 6 between the LDR credential,
    /// key and endpoint blocks.
    /// </summary>
    private static TextBlock Note(string text, double topMargin) => new()
    {
        Text = text, FontSize = 10, Foreground = SecondaryText, Margin = new Thickness(0, topMargin, 0, 0),
    };

    /// <summary>
    /// Columns come from the string; rows are not defined, so everything lands in one row. A child
    /// not passed through At stays in column 0. For example, the header puts the title in column 0
    /// of "*,Auto" and FooterMessage, placed by At, in column 1.
    /// </summary>
    private static Grid Columns(string columns, params Control[] children)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        grid.Children.AddRange(children);
        return grid;
    }

    /// <summary>
    /// Reuses Columns with a fixed label/input split, labels "Auto" and inputs "*". Row positions
    /// come from each FieldLabel's row and each input's At row, so the rows string must have at
    /// least as many entries as the highest row used plus one.
    /// </summary>
    private static Grid Form(string rows, params Control[] children)
    {
        var grid = Columns("Auto,*", children);
        grid.RowDefinitions = new RowDefinitions(rows);
        return grid;
    }

    /// <summary>
    /// Vertical stack; Card uses it with spacing 6 and the two scrolling columns with spacing 8.
    /// </summary>
    private static StackPanel Stack(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// Horizontal button row with a fixed 6-pixel gap and no wrapping, so a long row can run past
    /// the card width.
    /// </summary>
    private static StackPanel Row(params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// White rounded card with a 1-pixel border; its children are stacked vertically 6 pixels apart
    /// inside 12 by 10 padding.
    /// </summary>
    private static Border Card(params Control[] children) => new()
    {
        Background = CardBackground,
        BorderBrush = CardBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12, 10),
        Child = Stack(6, children),
    };
}
