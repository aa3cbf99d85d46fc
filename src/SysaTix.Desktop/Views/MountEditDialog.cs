/*
 * Builds a modal Avalonia window that edits a working copy of one MountInfo, shows only the fields
 * that fit the selected mount type, and on Save raises Saved with a newly built MountInfo before
 * closing. The constructor clones the incoming mount or seeds defaults for a new one, builds the
 * controls from that copy, wires the type, name and button handlers, and then calls ApplyType so
 * the first layout matches the stored type. TrySaveAsync reads the controls and validates them. It
 * then checks license tiers through the caller's tier fetcher and the count of other active ICY
 * mounts. A stored password arrives masked, and its state is tracked in the password box's Tag.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Views;

/// <summary>Modal dialog for adding or editing one streaming mount, with codec/tier
/// gates and per-mount reconnect / segment fields. On save fires <see cref="Saved"/>
/// with the built MountInfo.</summary>
public sealed class MountEditDialog : Window
{
    /// <summary>
    /// Raised once per successful save, just before Close. Cancel, a validation error or a failed
    /// tier gate raises nothing. The argument is always a new object, never the instance passed to
    /// the constructor.
    /// </summary>
    public event System.Action<MountInfo>? Saved;

    /// <summary>
    /// True when the constructor got null. It picks the title and sets the reconnect baseline to 20
    /// instead of the stored delay.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// Controls are seeded from this copy. After construction, TrySaveAsync reads it only for
    /// ReconnectDelaySeconds and PreEncodeEq.
    /// </summary>
    private readonly MountInfo _model;
    /// <summary>
    /// Awaited only when a gated option is in use. A null result aborts the save without changing
    /// the error label.
    /// </summary>
    private readonly System.Func<Task<string?>> _fetchTier;
    /// <summary>
    /// Any value above zero makes an active Icecast/SHOUTcast mount count as an additional ICY
    /// stream for the Standard gate.
    /// </summary>
    private readonly int _otherActiveIcyMounts;

    private readonly TextBox _nameInput;
    private readonly ComboBox _typeCombo;
    private readonly TextBox _hostInput;
    private readonly NumericUpDown _portInput;
    private readonly TextBox _pathInput;
    private readonly TextBox _userInput;
    private readonly TextBox _passInput;
    private readonly ComboBox _codecCombo;
    private readonly ComboBox _bitrateCombo;
    /// <summary>
    /// NumericUpDown values are nullable decimals; TrySaveAsync casts them to int and falls back to
    /// the new-mount defaults when null.
    /// </summary>
    private readonly NumericUpDown _retryInput, _maxRetriesInput, _reconnectInput, _segmentInput;
    private readonly ToggleSwitch _activeToggle;
    private readonly TextBlock _errorLabel;
    /// <summary>
    /// Kept as fields so ApplyType can toggle whole rows, each holding its label and input.
    /// </summary>
    private readonly StackPanel _hostRow, _portRow, _futuriPanel, _reconnectRow, _segmentRow;
    /// <summary>
    /// Keyed by the FuturiNodes keys and filled once in the constructor, so TrySaveAsync can index
    /// it with any key from that array.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, CheckBox> _futuriChecks = new();

    /// <summary>
    /// The key is what MountInfo.FuturiNodes stores and the label is the checkbox text. The array
    /// order also sets the order of the saved list.
    /// </summary>
    private static readonly (string key, string label)[] FuturiNodes =
    {
        ("ais", "Primary"),
        ("ais-east", "East"),
        ("ais-west", "West"),
        ("ais-north", "North"),
    };

    public MountEditDialog(MountInfo? existing, System.Func<Task<string?>> fetchTier, int otherActiveIcyMounts)
    {
        _isNew = existing is null;
        _fetchTier = fetchTier;
        _otherActiveIcyMounts = otherActiveIcyMounts;

        // New mounts start with an empty Codec, so the codec box shows "(select)" and Save demands
        // a choice.
        _model = existing is not null ? Clone(existing) : new MountInfo
        {
            Active = true,
            Codec = "",
            Bitrate = "128k",
            RetryIntervalSeconds = 1,
            MaxRetries = 10,
            ReconnectDelaySeconds = 20,
            SegmentSeconds = 10,
        };

        Title = _isNew ? "Add Mount" : "Edit Mount";
        Width = 520;
        Height = 620;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _nameInput = new TextBox { Watermark = "Name", Text = _model.Name };

        _typeCombo = new ComboBox { ItemsSource = new[] { "Futuri", "AIS", "Icecast", "SHOUTcast" }, SelectedItem = _model.Type };

        _hostInput = new TextBox { Text = _model.Host };
        // A stored port of 0 is treated as unset and shown as 8000.
        _portInput = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = _model.Port == 0 ? 8000 : _model.Port };
        _pathInput = new TextBox { Text = _model.Path };
        _userInput = new TextBox { Text = _model.User };
        _passInput = new TextBox { PasswordChar = '•', Text = _model.Pass };
        // From here the Tag holds the password state read by the name handler and TrySaveAsync. It
        // is null for a normal password, "redacted" for a kept stored one, and "renamed" once
        // re-entry is required.
        if (string.Equals(_model.Pass, "***REDACTED***", System.StringComparison.Ordinal))
        {
            // Leave blank to keep the stored credential; surface the masked state
            // as a placeholder rather than echoing the sentinel back in.
            _passInput.Text = "";
            _passInput.Watermark = "(stored — leave blank to keep)";
            _passInput.Tag = "redacted";
        }

        _codecCombo = new ComboBox { ItemsSource = new[] { "(select)", "aac", "heaac", "mp3", "flac", "opus", "ogg" }, SelectedItem = string.IsNullOrEmpty(_model.Codec) ? "(select)" : _model.Codec };
        _bitrateCombo = new ComboBox { ItemsSource = new[] { "32k", "48k", "64k", "96k", "128k", "192k", "256k", "320k" }, SelectedItem = _model.Bitrate };
        _retryInput = new NumericUpDown { Minimum = 1, Maximum = 60, Value = _model.RetryIntervalSeconds };
        _maxRetriesInput = new NumericUpDown { Minimum = 1, Maximum = 100, Value = _model.MaxRetries };
        _reconnectInput = new NumericUpDown { Minimum = 1, Maximum = 300, Value = _model.ReconnectDelaySeconds };
        // Out-of-range stored lengths fall back to 10. For example, a stored 0 or 15 shows as 10,
        // while a stored 4 stays 4. Increment 1 and format "0" keep whole seconds.
        _segmentInput = new NumericUpDown { Minimum = 2, Maximum = 10, Increment = 1, FormatString = "0", Value = (_model.SegmentSeconds is >= 2 and <= 10) ? _model.SegmentSeconds : 10 };
        _activeToggle = new ToggleSwitch { IsChecked = _model.Active };
        _errorLabel = new TextBlock { Foreground = Brush.Parse("#ff3b30"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0) };

        _hostRow = LabeledRow("Ingest Host URL", _hostInput);
        _portRow = LabeledRow("Port", _portInput);
        _reconnectRow = LabeledRow("Reconnect Delay (s)", _reconnectInput);
        _segmentRow = LabeledRow("HLS Segment Length (s)", _segmentInput);
        ToolTip.SetTip(_segmentRow, "Seconds of audio per HLS segment (2–10). Shorter segments mean shorter stalls and lower latency, but more uploads. Default 10.");

        _futuriPanel = new StackPanel { Spacing = 6, IsVisible = false };
        _futuriPanel.Children.Add(new TextBlock
        {
            Text = "Ingest nodes",
            FontWeight = FontWeight.SemiBold,
            FontSize = 11,
            Foreground = Brush.Parse("#6e6e73"),
        });
        foreach (var (key, label) in FuturiNodes)
        {
            // A null node list leaves every box unchecked.
            var cb = new CheckBox { Content = label, IsChecked = _model.FuturiNodes?.Contains(key) ?? false };
            _futuriChecks[key] = cb;
            _futuriPanel.Children.Add(cb);
        }

        _typeCombo.SelectionChanged += (_, _) => ApplyType();
        // Once the operator types a new name, "leave blank to keep" no longer applies,
        // so force re-entry of the password then.
        _nameInput.TextChanged += (_, _) =>
        {
            // This is a one-way switch out of "redacted". Typing the original name back does not
            // restore it, and the comparison uses the untrimmed text.
            if (existing != null
                && !string.Equals(_nameInput.Text, existing.Name, System.StringComparison.Ordinal)
                && _passInput.Tag is string tag && tag == "redacted")
            {
                _passInput.Tag = "renamed";
                _passInput.Watermark = "(re-enter on rename)";
            }
        };

        var save = new Button { Content = "Save", Background = Brush.Parse("#007aff"), Foreground = Brushes.White };
        var cancel = new Button { Content = "Cancel" };
        save.Click += async (_, _) => await TrySaveAsync();
        cancel.Click += (_, _) => Close();

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 10,
                Children =
                {
                    LabeledRow("Name", _nameInput),
                    LabeledRow("Type", _typeCombo),
                    _hostRow,
                    _futuriPanel,
                    _portRow,
                    LabeledRow("Mount / Stream Name", _pathInput),
                    LabeledRow("Radio ID / Username", _userInput),
                    LabeledRow("Password", _passInput),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                        Children =
                        {
                            Add0(LabeledRow("Codec", _codecCombo)),
                            Add2(LabeledRow("Bitrate", _bitrateCombo)),
                        },
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                        Children =
                        {
                            Add0(LabeledRow("Retry interval (s)", _retryInput)),
                            Add2(LabeledRow("Max retries", _maxRetriesInput)),
                        },
                    },
                    _reconnectRow,
                    _segmentRow,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children =
                        {
                            new TextBlock { Text = "Active", FontWeight = FontWeight.SemiBold, FontSize = 11, Foreground = Brush.Parse("#6e6e73"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) },
                            Add1(_activeToggle),
                        },
                    },
                    _errorLabel,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 12, 0, 0),
                        Children = { cancel, save } },
                },
            },
        };

        // Runs after the layout exists, so the rows and the hidden node panel match the model's
        // type before the window is shown.
        ApplyType();
    }

    /// <summary>
    /// The node list is copied into a new List so the caller's list is not shared. Every other
    /// member is copied by assignment.
    /// </summary>
    private static MountInfo Clone(MountInfo m) => new()
    {
        Name = m.Name,
        Type = m.Type,
        Host = m.Host,
        Port = m.Port,
        Path = m.Path,
        User = m.User,
        Pass = m.Pass,
        Codec = m.Codec,
        Bitrate = m.Bitrate,
        Active = m.Active,
        RetryIntervalSeconds = m.RetryIntervalSeconds,
        MaxRetries = m.MaxRetries,
        ReconnectDelaySeconds = m.ReconnectDelaySeconds,
        SegmentSeconds = m.SegmentSeconds,
        FuturiNodes = m.FuturiNodes is null ? null : new System.Collections.Generic.List<string>(m.FuturiNodes),
        PreEncodeEq = m.PreEncodeEq,
    };

    private void ApplyType()
    {
        // With no selection the type is treated as AIS. Futuri shows the node panel in place of
        // the host row. AIS shows host and segment length. Icecast/SHOUTcast show host, port and
        // reconnect delay but no segment length.
        var type = (string?)_typeCombo.SelectedItem ?? "AIS";
        var futuri = type == "Futuri";
        var icy = type is "Icecast" or "SHOUTcast";
        _hostRow.IsVisible = !futuri;
        _futuriPanel.IsVisible = futuri;
        _portRow.IsVisible = icy;
        _reconnectRow.IsVisible = icy;
        // AIS is HLS (uses the per-mount segment length); Icecast/SHOUTcast stream continuously.
        _segmentRow.IsVisible = !icy;
    }

    /// <summary>
    /// Checks run in a fixed order: required fields, then ingest nodes, then tier gates. The first
    /// failure either writes the error label or shows an upgrade dialog, and the method returns
    /// without saving.
    /// </summary>
    private async Task TrySaveAsync()
    {
        var type = (string?)_typeCombo.SelectedItem ?? "AIS";
        var codec = (string?)_codecCombo.SelectedItem ?? "(select)";
        var bitrate = (string?)_bitrateCombo.SelectedItem ?? "128k";
        var name = _nameInput.Text?.Trim() ?? "";
        var host = _hostInput.Text?.Trim() ?? "";
        var path = _pathInput.Text?.Trim() ?? "";
        var user = _userInput.Text?.Trim() ?? "";
        var passNew = _passInput.Text ?? "";

        // Only the first problem is reported. With both name and codec empty, only "Name is
        // required." appears. Host is not required for Futuri.
        if (name.Length == 0) { _errorLabel.Text = "Name is required."; return; }
        if (codec == "(select)") { _errorLabel.Text = "Codec is required."; return; }
        if (type != "Futuri" && host.Length == 0) { _errorLabel.Text = "Host is required."; return; }
        if (user.Length == 0) { _errorLabel.Text = "Radio ID / Username is required."; return; }
        if (path.Length == 0) { _errorLabel.Text = "Mount / Stream Name is required."; return; }
        if (_passInput.Tag is "renamed" && passNew.Length == 0) { _errorLabel.Text = "Re-enter the password for the renamed mount."; return; }

        // The list follows the FuturiNodes array order, whatever order the boxes were ticked.
        System.Collections.Generic.List<string>? futuriNodes = type == "Futuri"
            ? FuturiNodes
                .Where(n => _futuriChecks[n.key].IsChecked == true)
                .Select(n => n.key)
                .ToList()
            : null;
        if (type == "Futuri" && (futuriNodes is null || futuriNodes.Count == 0))
        {
            _errorLabel.Text = "Select at least one ingest node.";
            return;
        }

        // Gate against the operator's current tier, fetched only when a gated option is used.
        var codecReq = LicenseGate.RequiredTierForCodec(codec);
        var isIcyType = type is "Icecast" or "SHOUTcast";
        // A change counts only for ICY types when the value differs from 20 and, on an existing
        // mount, from the stored delay. A stored 45 left at 45 fetches nothing, and 30 triggers
        // the gate. A new mount left at 20 does not trigger it.
        var reconnectNow = (int)(_reconnectInput.Value ?? 20);
        // HLS ignores ReconnectDelaySeconds; only Icecast/SHOUTcast honor it.
        var reconnectChanged = isIcyType && reconnectNow != 20 && (_isNew || reconnectNow != _model.ReconnectDelaySeconds);
        // For example, with one other active ICY mount, saving this Icecast mount as active sets
        // this to true, while saving it inactive does not.
        var addsIcyStream = isIcyType && (_activeToggle.IsChecked ?? true) && _otherActiveIcyMounts > 0;
        // Every gate below passes against this default, so no fetch is needed when nothing gated
        // is used.
        var tier = "Premium"; // permissive unless a gated option needs the actual tier
        if (codecReq is not null || reconnectChanged || addsIcyStream)
        {
            var inventoryTier = await _fetchTier();
            if (inventoryTier is null) return; // fetch failed — refuse to save
            tier = inventoryTier;
        }

        // Gates are checked in this order: extra ICY stream, codec, reconnect delay. Only the
        // first failing gate shows a dialog.
        if (addsIcyStream && !LicenseGate.TierAtLeast(tier, "Standard"))
        {
            await LicenseGate.ShowUpgradeAsync(this, "Multiple Streams Require Standard",
                "The Trial and Basic tiers support one active ICY (Icecast/SHOUTcast) stream. Deactivate the other stream or upgrade to Standard.",
                "Standard");
            return;
        }
        if (codecReq is not null && !LicenseGate.TierAtLeast(tier, codecReq.Tier))
        {
            await LicenseGate.ShowUpgradeAsync(this, codecReq.Title, codecReq.Message, codecReq.Tier);
            return;
        }
        if (reconnectChanged && !LicenseGate.TierAtLeast(tier, "Standard"))
        {
            // The value is reset before the message is built, so the text shows the reset number.
            // On the next Save the value equals the baseline, reconnectChanged is false, and this
            // gate passes.
            _reconnectInput.Value = _isNew ? 20 : _model.ReconnectDelaySeconds;
            await LicenseGate.ShowUpgradeAsync(this, "Adjustable Reconnect Requires Standard",
                $"A fixed 20-second reconnect delay is enforced on Trial and Basic. Standard unlocks custom reconnect timing. The field has been reset to {_reconnectInput.Value} seconds — click Save again to keep it.",
                "Standard");
            return;
        }

        // A stored password is kept only while the tag still says "redacted" and the box is empty;
        // once the name changes the tag says "renamed" and a blank box is refused above, so the
        // password typed then is submitted instead of the sentinel.
        var passSubmitted = (_passInput.Tag is string tag && tag == "redacted" && passNew.Length == 0)
            ? "***REDACTED***"
            : passNew;

        // Port is saved even when its row is hidden. FuturiNodes is null for non-Futuri types, so
        // switching away drops any ticked nodes.
        var saved = new MountInfo
        {
            Name = name,
            Type = type,
            Host = type == "Futuri" ? "" : host,
            Port = (int)(_portInput.Value ?? 8000),
            Path = path,
            User = user,
            Pass = passSubmitted,
            Codec = codec,
            Bitrate = bitrate,
            RetryIntervalSeconds = (int)(_retryInput.Value ?? 1),
            MaxRetries = (int)(_maxRetriesInput.Value ?? 10),
            ReconnectDelaySeconds = (int)(_reconnectInput.Value ?? 20),
            SegmentSeconds = (int)(_segmentInput.Value ?? 10),
            FuturiNodes = futuriNodes,
            Active = _activeToggle.IsChecked ?? true,
            // Not edited here; carried through so saving the list keeps the mount's EQ.
            PreEncodeEq = _model.PreEncodeEq,
        };
        // Handlers run synchronously while the window is still open; Close follows only after they
        // return.
        Saved?.Invoke(saved);
        Close();
    }

    /// <summary>
    /// Puts the label above the input in one panel, so hiding the returned panel hides both.
    /// </summary>
    private static StackPanel LabeledRow(string label, Control input)
    {
        var sp = new StackPanel { Spacing = 4 };
        sp.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, FontSize = 11, Foreground = Brush.Parse("#6e6e73") });
        sp.Children.Add(input);
        return sp;
    }

    /// <summary>
    /// Targets column 0 of the "*,12,*" grids; column 1 is the 12-pixel gap.
    /// </summary>
    private static Control Add0(Control c) { Grid.SetColumn(c, 0); return c; }

    /// <summary>
    /// Puts the toggle in the star column beside the Auto-width "Active" label.
    /// </summary>
    private static Control Add1(Control c) { Grid.SetColumn(c, 1); return c; }

    /// <summary>
    /// Targets the right-hand star column of the "*,12,*" grids.
    /// </summary>
    private static Control Add2(Control c) { Grid.SetColumn(c, 2); return c; }
}
