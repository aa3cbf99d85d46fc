/*
 * Builds the processor page's whole control tree in code: a five-row root grid holding a header,
 * the torment card, a four-column module strip, the multiband card and a footer. Every builder
 * takes the one NameScope and registers its switches, sliders, bars and value texts by name
 * through Register. InitializeComponent attaches that scope to the view and completes it only
 * after every builder has run. The small helpers (rows, sliders, toggles, cards, brushes) fix the
 * repeated shapes, so each card states only its captions, names, ranges and defaults. Only the
 * footer wires events, and it wires them to the view's own click handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SysaTix.Desktop.Views
{
    public partial class ProcessorView : UserControl
    {
        /// <summary>
        /// Colours are 32-bit ARGB values with alpha in the highest byte, turned into brushes by
        /// Solid; FF there means opaque.
        /// </summary>
        private const uint White = 0xFFFFFFFF;
        private const uint TextPrimary = 0xFF1D1D1F;
        private const uint TextSecondary = 0xFF6E6E73;
        private const uint TextMuted = 0xFFAEAEB2;
        private const uint CardBorder = 0xFFD1D1D6;
        private const uint TrackColor = 0xFFF2F2F7;
        private const uint MeterGreen = 0xFF34C759;
        private const uint InputBlue = 0xFF00B0FF;
        /// <summary>
        /// Shared by the torment badge text, the Greed label and the description. The badge's
        /// tinted fill and border repeat its RGB as literal values with lower alpha, so they do not
        /// follow a change here.
        /// </summary>
        private const uint GreedColor = 0xFF997700;

        /// <summary>
        /// Rows run header, torment card, modules, multiband and footer, each placed by its own
        /// builder's Grid.SetRow rather than by the add order. Only the module row is star-sized,
        /// so it takes whatever height the others leave.
        /// </summary>
        private void InitializeComponent()
        {
            var scope = new NameScope();

            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
                Margin = new Thickness(14, 10, 14, 10)
            };
            Content = root;

            root.Children.Add(BuildHeader(scope));
            root.Children.Add(BuildTormentCard(scope));
            root.Children.Add(BuildModules(scope));
            root.Children.Add(BuildMultibandCard(scope));
            root.Children.Add(BuildFooter(scope));

            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// The title sits in the star column and the master EnabledToggle in the Auto column, so
        /// the switch stays at the right edge however wide the view is.
        /// </summary>
        private static Grid BuildHeader(NameScope scope)
        {
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetRow(header, 0);

            var title = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);
            title.Children.Add(new TextBlock
            {
                Text = "The Level Devil",
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(TextPrimary)
            });
            // Bottom alignment plus a 2-px bottom margin seat the small caption on the lower edge
            // of the larger title.
            title.Children.Add(new TextBlock
            {
                Text = "(broadcast processor)",
                FontSize = 11,
                Foreground = Solid(TextMuted),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2)
            });
            header.Children.Add(title);

            var enabledPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(enabledPanel, 1);
            enabledPanel.Children.Add(new TextBlock
            {
                Text = "Enabled",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(TextSecondary)
            });
            enabledPanel.Children.Add(Toggle(scope, "EnabledToggle"));
            header.Children.Add(enabledPanel);

            return header;
        }

        /// <summary>
        /// Warm-toned card in root row 1: a title row with the TormentEnabled switch and the named
        /// badge, the TormentSlider from 0 to 100 starting at 83.3, seven sin labels under it and
        /// the named description. The badge, its text and the description all start with Greed's
        /// text and colour.
        /// </summary>
        private static Border BuildTormentCard(NameScope scope)
        {
            var content = new StackPanel { Spacing = 4 };
            var card = new Border
            {
                Margin = new Thickness(0, 8, 0, 0),
                Background = Solid(0xFFFFFBE6),
                BorderBrush = Solid(0xFFDD9933),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Child = content
            };
            Grid.SetRow(card, 1);

            // The titles take the spare width while the switch and badge size to their content;
            // the switch's right margin keeps 8 px between them.
            var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

            var titles = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(titles, 0);
            titles.Children.Add(new TextBlock
            {
                Text = "Torment Level",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(TextPrimary)
            });
            titles.Children.Add(new TextBlock
            {
                Text = "SEVEN DEADLY SINS OF BROADCAST PROCESSING",
                FontSize = 8,
                Foreground = Solid(0xFF664422)
            });
            top.Children.Add(titles);

            var tormentEnabled = Toggle(scope, "TormentEnabled");
            tormentEnabled.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(tormentEnabled, 1);
            top.Children.Add(tormentEnabled);

            // The text block and the border that wraps it are registered under separate names, so
            // the text and its frame can each be reached through the scope.
            var badgeText = Register(scope, "TormentBadgeText", new TextBlock
            {
                Text = "GREED",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(GreedColor)
            });
            var badge = Register(scope, "TormentBadge", new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 2, 9, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Solid(0x22997700),
                BorderBrush = Solid(0x55997700),
                BorderThickness = new Thickness(1),
                Child = badgeText
            });
            Grid.SetColumn(badge, 2);
            top.Children.Add(badge);

            content.Children.Add(top);

            var slider = NamedSlider(scope, "TormentSlider", 0, 100, 1, 83.3);
            slider.Height = 22;
            content.Children.Add(slider);

            // Seven equal star columns, one per label. The first label is left-aligned and the
            // last right-aligned, so the outer labels sit at the slider's ends, and the five
            // between are centred in their columns.
            var sinsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*") };
            var sins = new (string Name, uint Color, HorizontalAlignment Alignment)[]
            {
                ("Sloth", 0xFF884433, HorizontalAlignment.Left),
                ("Envy", 0xFFAA4422, HorizontalAlignment.Center),
                ("Pride", 0xFFCC2200, HorizontalAlignment.Center),
                ("Lust", 0xFFDD3300, HorizontalAlignment.Center),
                ("Wrath", 0xFFCC5500, HorizontalAlignment.Center),
                ("Greed", GreedColor, HorizontalAlignment.Center),
                ("Gluttony", 0xFF2266AA, HorizontalAlignment.Right)
            };
            for (int i = 0; i < sins.Length; i++)
            {
                var label = new TextBlock
                {
                    Text = sins[i].Name,
                    FontSize = 9,
                    Foreground = Solid(sins[i].Color),
                    HorizontalAlignment = sins[i].Alignment
                };
                Grid.SetColumn(label, i);
                sinsGrid.Children.Add(label);
            }
            content.Children.Add(sinsGrid);

            content.Children.Add(Register(scope, "TormentDesc", new TextBlock
            {
                Text = "Take everything. Maximum loudness. The audience gets what you hoard.",
                FontSize = 10,
                Foreground = Solid(GreedColor),
                TextWrapping = TextWrapping.Wrap
            }));

            return card;
        }

        /// <summary>
        /// Module cards go in columns 0, 2, 4 and 6, and the odd columns are fixed 8-px gutters.
        /// The fourth column is a nested grid that stacks the limiter card at its natural height
        /// over the stereo card, which fills the rest, with an 8-px row between them.
        /// </summary>
        private static Grid BuildModules(NameScope scope)
        {
            var modules = new Grid
            {
                Margin = new Thickness(0, 8, 0, 0),
                ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*,8,*")
            };
            Grid.SetRow(modules, 2);

            var meters = BuildMetersCard(scope);
            Grid.SetColumn(meters, 0);
            modules.Children.Add(meters);

            var inputOutput = BuildInputOutputCard(scope);
            Grid.SetColumn(inputOutput, 2);
            modules.Children.Add(inputOutput);

            var agc = BuildAgcCard(scope);
            Grid.SetColumn(agc, 4);
            modules.Children.Add(agc);

            var rightColumn = new Grid { RowDefinitions = new RowDefinitions("Auto,8,*") };
            Grid.SetColumn(rightColumn, 6);

            var limiter = BuildLimiterCard(scope);
            Grid.SetRow(limiter, 0);
            rightColumn.Children.Add(limiter);

            var stereo = BuildStereoCard(scope);
            Grid.SetRow(stereo, 2);
            rightColumn.Children.Add(stereo);

            modules.Children.Add(rightColumn);

            return modules;
        }

        /// <summary>
        /// Three loudness rows (M, S, I), then a gain-reduction row in its own grid. All use the
        /// same 14-px caption, star bar and 42-px value layout, so the columns line up. Below them
        /// come the de-clipper switch and the ClipRate text, which starts empty.
        /// </summary>
        private static Border BuildMetersCard(NameScope scope)
        {
            var content = new StackPanel { Spacing = 4 };
            content.Children.Add(CardTitle("Live Meters"));

            // Rows 0, 2 and 4 carry the meters and rows 1 and 3 are 2-px spacers, which is why
            // AddLevelRow is called with those row numbers.
            var levels = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("14,*,42"),
                RowDefinitions = new RowDefinitions("Auto,2,Auto,2,Auto")
            };
            AddLevelRow(levels, scope, 0, "M", TextSecondary, "MBar", MeterGreen, "MVal");
            AddLevelRow(levels, scope, 2, "S", TextSecondary, "SBar", MeterGreen, "SVal");
            AddLevelRow(levels, scope, 4, "I", TextSecondary, "IBar", MeterGreen, "IVal");
            content.Children.Add(levels);

            var gainReduction = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("14,*,42"),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // GR gets a red caption and an orange bar, where the loudness rows use grey captions
            // and green bars.
            AddLevelRow(gainReduction, scope, 0, "GR", 0xFFFF3B30, "GrBar", 0xFFFF9500, "GrVal");
            content.Children.Add(gainReduction);

            var declip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };
            declip.Children.Add(new TextBlock
            {
                Text = "De-Clipper",
                FontSize = 10,
                Foreground = Solid(TextSecondary),
                Width = 64
            });
            declip.Children.Add(Toggle(scope, "DeclipToggle"));
            declip.Children.Add(Register(scope, "ClipRate", new TextBlock
            {
                Text = "",
                FontSize = 10,
                Foreground = Solid(TextMuted)
            }));
            content.Children.Add(declip);

            return Card(content);
        }

        /// <summary>
        /// Input gain with L/R input meters, then the target loudness, then the output control with
        /// L/R output meters. The value texts are only starting strings and are matched to the
        /// sliders' defaults by hand, as with "-16.0" for a TargetLufs of -16.
        /// </summary>
        private static Border BuildInputOutputCard(NameScope scope)
        {
            var content = new StackPanel { Spacing = 3 };
            content.Children.Add(CardTitle("Input / Output"));

            content.Children.Add(LabelValueRow(scope, "Input Gain (dB)", "InputGainVal", "0.0"));
            content.Children.Add(NamedSlider(scope, "InputGain", -20, 20, 0.5, 0));

            var inputMeters = ChannelGrid();
            // AddChannelRow derives three names from its bar name, so "InL" registers InL, InLPeak
            // and InLVal; the output rows likewise give OutL, OutLPeak, OutLVal and their R
            // counterparts.
            AddChannelRow(inputMeters, scope, 0, "L", "InL", InputBlue);
            AddChannelRow(inputMeters, scope, 2, "R", "InR", InputBlue);
            content.Children.Add(inputMeters);

            // The 4-px top margin sets the target section apart from the input meters above it.
            var targetRow = LabelValueRow(scope, "Target LUFS", "TargetLufsVal", "-16.0");
            targetRow.Margin = new Thickness(0, 4, 0, 0);
            content.Children.Add(targetRow);
            content.Children.Add(NamedSlider(scope, "TargetLufs", -40, -6, 0.5, -16));

            // The caption reads Output Gain, but the slider and its value are registered as
            // OutputCeiling and OutputCeilingVal, and a lookup must use those names. The slider
            // runs from -12 to 6 with a default of -1.
            content.Children.Add(LabelValueRow(scope, "Output Gain (dB)", "OutputCeilingVal", "-1.0"));
            content.Children.Add(NamedSlider(scope, "OutputCeiling", -12, 6, 0.1, -1));

            var outputMeters = ChannelGrid();
            AddChannelRow(outputMeters, scope, 0, "L", "OutL", MeterGreen);
            AddChannelRow(outputMeters, scope, 2, "R", "OutR", MeterGreen);
            content.Children.Add(outputMeters);

            return Card(content);
        }

        /// <summary>
        /// A section header with the AgcEnabled switch, six slider rows on an 80-px caption column,
        /// a display-only AGC gain meter, the gate switch with its indicator, and the gate
        /// threshold.
        /// </summary>
        private static Border BuildAgcCard(NameScope scope)
        {
            var content = new StackPanel { Spacing = 3 };
            content.Children.Add(SectionHeader(scope, "Wideband AGC", "AgcEnabled"));

            content.Children.Add(SliderRow(scope, "80,*,42", "Target RMS", null, "AgcTarget", -40, 0, 0.5, -18, "AgcTargetVal", "-18.0"));
            content.Children.Add(SliderRow(scope, "80,*,42", "Attack", null, "AgcAttack", 1, 2000, 1, 500, "AgcAttackVal", "500"));
            content.Children.Add(SliderRow(scope, "80,*,42", "Release", null, "AgcRelease", 50, 10000, 50, 2000, "AgcReleaseVal", "2000"));
            content.Children.Add(SliderRow(scope, "80,*,42", "Max Gain", null, "AgcMaxGain", 0, 30, 1, 12, "AgcMaxGainVal", "12"));
            content.Children.Add(SliderRow(scope, "80,*,42", "Min Gain", null, "AgcMinGain", -30, 0, 1, -20, "AgcMinGainVal", "-20"));
            content.Children.Add(SliderRow(scope, "80,*,42", "Drive",
                "Drive into the AGC — sets how hard the signal hits the AGC input.",
                "AgcDrive", -20, 20, 0.5, 0, "AgcDriveVal", "0.0"));

            // This caption column is 22 px, narrower than the slider rows' 80 px. The bar sits on
            // a Canvas inside a clipping track, so a width set on AgcBar grows from the left and
            // cannot spill past the track.
            var agcMeter = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("22,*,42"),
                Margin = new Thickness(0, 2, 0, 0)
            };
            var agcCaption = new TextBlock
            {
                Text = "AGC",
                FontSize = 9,
                Foreground = Solid(TextSecondary),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(agcCaption, 0);
            agcMeter.Children.Add(agcCaption);

            var agcCanvas = new Canvas();
            agcCanvas.Children.Add(Register(scope, "AgcBar", new Border
            {
                Height = 8,
                Width = 0,
                Background = Solid(MeterGreen)
            }));
            var agcTrack = new Border
            {
                Background = Solid(TrackColor),
                CornerRadius = new CornerRadius(2),
                Height = 8,
                ClipToBounds = true,
                Child = agcCanvas
            };
            Grid.SetColumn(agcTrack, 1);
            agcMeter.Children.Add(agcTrack);

            var agcValue = Register(scope, "AgcVal", new TextBlock
            {
                Text = "—",
                FontSize = 10,
                Foreground = Solid(TextPrimary),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(agcValue, 2);
            agcMeter.Children.Add(agcValue);
            content.Children.Add(agcMeter);

            // Uses the same 80-px caption column and 42-px end column as the slider rows, so the
            // gate row lines up with them. The switch takes its natural width, the LED sits at the
            // left of the star column, and the last column stays empty.
            var gateRow = new Grid { ColumnDefinitions = new ColumnDefinitions("80,Auto,*,42") };
            var gateLabel = new TextBlock
            {
                Text = "Gate",
                FontSize = 10,
                Foreground = Solid(TextSecondary),
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTip.SetTip(gateLabel, "Freeze AGC gain when input drops below the threshold. Stops the AGC from amplifying a noise floor on dead air.");
            Grid.SetColumn(gateLabel, 0);
            gateRow.Children.Add(gateLabel);

            var gateToggle = Toggle(scope, "AgcGateEnabled");
            gateToggle.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(gateToggle, 1);
            gateRow.Children.Add(gateToggle);

            // Starts grey (TextMuted) and carries a name, so its Fill can be reached through the
            // scope.
            var gateLed = Register(scope, "AgcGateLed", new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = Solid(TextMuted),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(6, 0, 0, 0)
            });
            ToolTip.SetTip(gateLed, "Lit when the AGC gate is actively freezing gain.");
            Grid.SetColumn(gateLed, 2);
            gateRow.Children.Add(gateLed);
            content.Children.Add(gateRow);

            content.Children.Add(SliderRow(scope, "80,*,42", "Gate Thr",
                "Below this input level (dBFS), gain is frozen. Default −50 dBFS sits below program audio and above the noise floor.",
                "AgcGateThr", -80, -20, 1, -50, "AgcGateThrVal", "-50"));

            return Card(content);
        }

        private static Border BuildLimiterCard(NameScope scope)
        {
            var content = new StackPanel { Spacing = 3 };
            content.Children.Add(SectionHeader(scope, "Brick-Wall Limiter", "LimEnabled"));
            content.Children.Add(SliderRow(scope, "78,*,40", "Threshold", null, "LimThreshold", -12, 0, 0.1, -1, "LimThresholdVal", "-1.0"));
            content.Children.Add(SliderRow(scope, "78,*,40", "Lookahead", null, "LimLookahead", 0.5, 20, 0.5, 3, "LimLookaheadVal", "3.0"));
            content.Children.Add(SliderRow(scope, "78,*,40", "Release",
                "Time constant for gain recovery after a peak. ~50 ms = denser/louder but more distortion; ~200 ms = smoother but quieter on busy material. Broadcast default 100 ms.",
                "LimRelease", 10, 500, 5, 100, "LimReleaseVal", "100"));
            return Card(content);
        }

        private static Border BuildStereoCard(NameScope scope)
        {
            var content = new StackPanel { Spacing = 3 };
            content.Children.Add(SectionHeader(scope, "Stereo Enhancer", "StereoEnabled"));
            // Values are shown as percent ("50%", "18%") or with a unit ("5.0 ms") while the
            // sliders hold 0.5, 0.18 and 5, so a new default needs its text changed to match in
            // the same form.
            content.Children.Add(SliderRow(scope, "78,*,40", "Width", null, "StereoWidth", 0, 1, 0.01, 0.5, "StereoWidthVal", "50%"));
            content.Children.Add(SliderRow(scope, "78,*,40", "Diffusion", null, "StereoDiffusion", 0, 0.4, 0.01, 0.18, "StereoDiffusionVal", "18%"));
            content.Children.Add(SliderRow(scope, "78,*,40", "Depth", null, "StereoDepth", 1, 20, 0.5, 5, "StereoDepthVal", "5.0 ms"));
            return Card(content);
        }

        /// <summary>
        /// Goes in root row 3, below the modules. BandsHost is registered empty; its columns give
        /// four star cells separated by 8-px gutters, the same pattern as the module strip. The
        /// card's zero margin is replaced afterwards to open an 8-px gap above.
        /// </summary>
        private static Border BuildMultibandCard(NameScope scope)
        {
            var content = new StackPanel { Spacing = 4 };
            content.Children.Add(SectionHeader(scope, "Multiband Compressor", "MbEnabled"));
            content.Children.Add(Register(scope, "BandsHost", new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*,8,*")
            }));

            var card = Card(content);
            card.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(card, 3);
            return card;
        }

        /// <summary>
        /// The only instance builder, because it subscribes the view's own OnSavePresetClicked,
        /// OnLoadPresetClicked and OnSaveClicked handlers, which a static method could not reach.
        /// FooterMessage starts empty.
        /// </summary>
        private StackPanel BuildFooter(NameScope scope)
        {
            var footer = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            Grid.SetRow(footer, 4);

            var savePreset = Register(scope, "SavePresetBtn", new Button
            {
                Content = "Save Preset…",
                Padding = new Thickness(10, 4, 10, 4)
            });
            savePreset.Click += OnSavePresetClicked;
            footer.Children.Add(savePreset);

            var loadPreset = Register(scope, "LoadPresetBtn", new Button
            {
                Content = "Restore Preset…",
                Padding = new Thickness(10, 4, 10, 4)
            });
            loadPreset.Click += OnLoadPresetClicked;
            footer.Children.Add(loadPreset);

            var save = Register(scope, "SaveBtn", new Button
            {
                Content = "Save Processor",
                Background = Solid(0xFF007AFF),
                Foreground = Solid(White),
                Padding = new Thickness(12, 4, 12, 4)
            });
            save.Click += OnSaveClicked;
            footer.Children.Add(save);

            footer.Children.Add(Register(scope, "FooterMessage", new TextBlock
            {
                Text = "",
                FontSize = 10,
                Foreground = Solid(TextMuted),
                VerticalAlignment = VerticalAlignment.Center
            }));

            return footer;
        }

        /// <summary>
        /// Adds one meter row to a caller's three-column grid: the caption in column 0, a clipping
        /// 8-px track holding the named bar in column 1, and the named value text, starting as "—",
        /// in column 2. The bar is left-aligned with width 0, so it shows nothing until a width is
        /// set and then grows from the left.
        /// </summary>
        private static void AddLevelRow(Grid grid, NameScope scope, int row, string label, uint labelColor,
            string barName, uint barColor, string valueName)
        {
            var caption = new TextBlock
            {
                Text = label,
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(labelColor)
            };
            Grid.SetRow(caption, row);
            Grid.SetColumn(caption, 0);
            grid.Children.Add(caption);

            var track = new Border
            {
                Background = Solid(TrackColor),
                CornerRadius = new CornerRadius(2),
                Height = 8,
                ClipToBounds = true,
                Child = Register(scope, barName, new Border
                {
                    Background = Solid(barColor),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 0
                })
            };
            Grid.SetRow(track, row);
            Grid.SetColumn(track, 1);
            grid.Children.Add(track);

            var value = Register(scope, valueName, new TextBlock
            {
                Text = "—",
                FontSize = 10,
                Foreground = Solid(TextPrimary),
                HorizontalAlignment = HorizontalAlignment.Right
            });
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 2);
            grid.Children.Add(value);
        }

        private static Grid ChannelGrid()
        {
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("22,*,42"),
                RowDefinitions = new RowDefinitions("Auto,2,Auto")
            };
        }

        /// <summary>
        /// The meter bar and a 2-px white peak marker share one Canvas, and both stay at its left
        /// edge until they are positioned. The track clips anything that reaches past its width.
        /// </summary>
        private static void AddChannelRow(Grid grid, NameScope scope, int row, string label, string barName, uint barColor)
        {
            var caption = new TextBlock
            {
                Text = label,
                FontSize = 9,
                Foreground = Solid(TextSecondary),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(caption, row);
            Grid.SetColumn(caption, 0);
            grid.Children.Add(caption);

            var canvas = new Canvas();
            canvas.Children.Add(Register(scope, barName, new Border
            {
                Background = Solid(barColor),
                Height = 6,
                Width = 0
            }));
            canvas.Children.Add(Register(scope, barName + "Peak", new Border
            {
                Background = Solid(White),
                Height = 6,
                Width = 2
            }));

            var track = new Border
            {
                Background = Solid(TrackColor),
                CornerRadius = new CornerRadius(2),
                Height = 6,
                ClipToBounds = true,
                Child = canvas
            };
            Grid.SetRow(track, row);
            Grid.SetColumn(track, 1);
            grid.Children.Add(track);

            var value = Register(scope, barName + "Val", new TextBlock
            {
                Text = "—",
                FontSize = 9,
                Foreground = Solid(TextPrimary),
                HorizontalAlignment = HorizontalAlignment.Right
            });
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 2);
            grid.Children.Add(value);
        }

        /// <summary>
        /// Puts a caption on the left and a 40-px right-aligned value text above a full-width
        /// slider, which the caller adds separately.
        /// </summary>
        private static Grid LabelValueRow(NameScope scope, string label, string valueName, string valueText)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,40") };

            var caption = new TextBlock
            {
                Text = label,
                FontSize = 10,
                Foreground = Solid(TextSecondary)
            };
            Grid.SetColumn(caption, 0);
            grid.Children.Add(caption);

            var value = Register(scope, valueName, new TextBlock
            {
                Text = valueText,
                FontSize = 10,
                Foreground = Solid(TextPrimary),
                HorizontalAlignment = HorizontalAlignment.Right
            });
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);

            return grid;
        }

        /// <summary>
        /// columns is a ColumnDefinitions string whose three entries size the caption, slider and
        /// value, such as "80,*,42". value sets the slider's start and valueText the shown text;
        /// nothing ties the two together, so both must change together. The tooltip is attached
        /// only when tip is not null.
        /// </summary>
        private static Grid SliderRow(NameScope scope, string columns, string label, string? tip,
            string sliderName, double minimum, double maximum, double tick, double value,
            string valueName, string valueText)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };

            var caption = new TextBlock
            {
                Text = label,
                FontSize = 10,
                Foreground = Solid(TextSecondary),
                VerticalAlignment = VerticalAlignment.Center
            };
            if (tip != null)
            {
                ToolTip.SetTip(caption, tip);
            }
            Grid.SetColumn(caption, 0);
            grid.Children.Add(caption);

            var slider = NamedSlider(scope, sliderName, minimum, maximum, tick, value);
            Grid.SetColumn(slider, 1);
            grid.Children.Add(slider);

            var valueBlock = Register(scope, valueName, new TextBlock
            {
                Text = valueText,
                FontSize = 10,
                Foreground = Solid(TextPrimary),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(valueBlock, 2);
            grid.Children.Add(valueBlock);

            return grid;
        }

        /// <summary>
        /// Every slider is named and 20 px high; TormentSlider is the one caller that then raises
        /// its Height to 22.
        /// </summary>
        private static Slider NamedSlider(NameScope scope, string name, double minimum, double maximum, double tick, double value)
        {
            return Register(scope, name, new Slider
            {
                Minimum = minimum,
                Maximum = maximum,
                TickFrequency = tick,
                Value = value,
                Height = 20
            });
        }

        /// <summary>
        /// Puts a card title on the left and a named switch on the right; it is used for the AGC,
        /// limiter, stereo and multiband cards.
        /// </summary>
        private static Grid SectionHeader(NameScope scope, string title, string toggleName)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var caption = CardTitle(title);
            Grid.SetColumn(caption, 0);
            grid.Children.Add(caption);

            var toggle = Toggle(scope, toggleName);
            Grid.SetColumn(toggle, 1);
            grid.Children.Add(toggle);

            return grid;
        }

        private static TextBlock CardTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(TextPrimary)
            };
        }

        /// <summary>
        /// Empty on and off content leaves the switch with no text label beside it, and Register
        /// gives it its name.
        /// </summary>
        private static ToggleSwitch Toggle(NameScope scope, string name)
        {
            return Register(scope, name, new ToggleSwitch
            {
                OnContent = "",
                OffContent = ""
            });
        }

        /// <summary>
        /// A white card with a 1-px border, 8-px rounding and 10/8 padding; callers that need outer
        /// spacing set Margin on the returned border.
        /// </summary>
        private static Border Card(Control child)
        {
            return new Border
            {
                Background = Solid(White),
                BorderBrush = Solid(CardBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Child = child
            };
        }

        /// <summary>
        /// Sets Name and registers the element under the same string in the shared scope, then
        /// returns it typed so callers can go on configuring it. Names must stay unique across the
        /// whole view because every builder registers into this one scope.
        /// </summary>
        private static T Register<T>(NameScope scope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Makes a fresh immutable brush on each call, taking the colour from the ARGB value as it
        /// is.
        /// </summary>
        private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);
    }
}
