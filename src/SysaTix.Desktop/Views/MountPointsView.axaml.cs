/*
 * Lists the mount definitions fetched from the engine and lets the user add, edit, toggle and
 * delete them. Each action changes the in-memory _mounts list, sends the whole list with
 * PutMountsAsync, then reloads from the engine so the rows show what it returns. Render rebuilds
 * the rows on the UI thread from _mounts plus an optional live-status map. The engine's
 * MountStatus event then updates single rows in place. Save results and load errors are shown in
 * the footer label.
 */
using Avalonia.Controls;
using Avalonia.Media;
using SysaTix.Desktop.Services;
using System.Collections.ObjectModel;

namespace SysaTix.Desktop.Views;

public partial class MountPointsView : UserControl
{
    private readonly EngineClient _engine;
    /// <summary>
    /// Bound to the MountsList control; Render clears and refills it, so row objects do not survive
    /// a reload.
    /// </summary>
    private readonly ObservableCollection<MountListRow> _rows = [];
    /// <summary>
    /// Working copy of the mount definitions: action handlers change it before saving, and each
    /// successful fetch replaces it.
    /// </summary>
    private List<MountInfo> _mounts = [];

    public MountPointsView(EngineClient engine)
    {
        InitializeComponent();
        _engine = engine;

        var list = this.FindControl<ItemsControl>("MountsList");
        if (list != null) list.ItemsSource = _rows;

        var addBtn = this.FindControl<Button>("AddMountBtn");
        if (addBtn != null)
            addBtn.Click += async (_, _) => await EditMountAsync(null);

        Loaded += async (_, _) => await ReloadAsync();
        _engine.MountStatus += OnMountStatus;
    }

    public MountPointsView() : this(new EngineClient()) { }

    async Task ReloadAsync()
    {
        try
        {
            _mounts = await _engine.GetMountsAsync();
            Dictionary<string, MountStatusEntry>? statusMap = null;
            // A failed status fetch is ignored so the list still renders without live status; a
            // failed GetMountsAsync goes to the footer and leaves the old rows in place.
            try { statusMap = await _engine.GetMountStatusAsync(); } catch { }
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                Render(statusMap));
        }
        catch (Exception ex)
        {
            ShowFooter("✗ " + ex.Message, true);
        }
    }

    void Render(Dictionary<string, MountStatusEntry>? statusMap)
    {
        _rows.Clear();
        foreach (var m in _mounts)
        {
            var row = MountListRow.From(m);
            // Only active mounts whose name is a key in the status map get live status; other rows
            // keep what MountListRow.From set.
            if (m.Active && statusMap != null &&
                statusMap.TryGetValue(m.Name, out var entry))
                row.UpdateLiveStatus(entry.Ok, entry.Error);
            _rows.Add(row);
        }
        var emptyLbl = this.FindControl<TextBlock>("EmptyLabel");
        if (emptyLbl != null) emptyLbl.IsVisible = _mounts.Count == 0;
    }

    void OnMountStatus(string name, bool ok, string error)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // This name match ignores case, unlike the exact == lookups in the action handlers.
            var row = _rows.FirstOrDefault(r => string.Equals(r.Name, name,
                StringComparison.OrdinalIgnoreCase));
            row?.UpdateLiveStatus(ok, error);
        });
    }

    // ── Actions ───────────────────────────────────────────────────────────────

    async void OnToggleMount(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string name) return;
        var m = _mounts.FirstOrDefault(m2 => m2.Name == name);
        if (m == null) return;
        // The row's button is updated at once, before the save round trip; the reload that follows
        // rebuilds the row anyway.
        m.Active = !m.Active;
        _rows.FirstOrDefault(r => r.Name == name)?.UpdateButtonState(m.Active);
        await SaveMountsAsync();
        await ReloadAsync();
    }

    async void OnEditMount(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string name) return;
        var m = _mounts.FirstOrDefault(m2 => m2.Name == name);
        if (m == null) return;
        await EditMountAsync(m);
    }

    async void OnDeleteMount(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string name) return;
        var win = TopLevel.GetTopLevel(this) as Window;
        if (win == null) return;
        var dlg = ConfirmDialog.Build($"Delete mount “{name}”?", "This cannot be undone.");
        bool confirmed = false;
        dlg.Confirmed += () => confirmed = true;
        await dlg.ShowDialog(win);
        // Closing the dialog without raising Confirmed leaves the list unchanged.
        if (!confirmed) return;

        // RemoveAll drops every mount with this name, so duplicates are deleted together.
        _mounts.RemoveAll(m => m.Name == name);
        await SaveMountsAsync();
        await ReloadAsync();
    }

    async Task EditMountAsync(MountInfo? existing)
    {
        var win = TopLevel.GetTopLevel(this) as Window;
        if (win == null) return;
        // Counts active Icecast or SHOUTcast mounts other than the one being edited: with active
        // Icecast mounts A and B, editing A gives 1 and adding a new mount gives 2.
        var activeCount = _mounts.Count(m2 => m2.Active &&
            (m2.Type == "Icecast" || m2.Type == "SHOUTcast") &&
            (existing == null || m2.Name != existing.Name));
        // The variable is declared before the dialog is built so the lambda can capture it; the
        // lambda only reads it after the assignment.
        MountEditDialog? dlg = null;
        dlg = new MountEditDialog(existing,
            () => LicenseGate.FetchTierOrWarnAsync(_engine, dlg!),
            activeCount);

        MountInfo? saved = null;
        dlg.Saved += m => saved = m;
        await dlg.ShowDialog(win);

        if (saved == null) return;
        if (existing == null) _mounts.Add(saved);
        else
        {
            // If the edited mount's name is no longer in the list, the saved mount is appended
            // instead.
            var idx = _mounts.FindIndex(m => m.Name == existing.Name);
            if (idx >= 0) _mounts[idx] = saved;
            else _mounts.Add(saved);
        }
        await SaveMountsAsync();
        await ReloadAsync();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    async Task SaveMountsAsync()
    {
        try
        {
            var r = await _engine.PutMountsAsync(_mounts);
            // A non-success reply shows its code, e.g. "✗ Save failed: HTTP 500"; callers still
            // reload afterwards.
            ShowFooter(r.IsSuccessStatusCode ? "✓ Mounts saved" : $"✗ Save failed: HTTP {(int)r.StatusCode}", !r.IsSuccessStatusCode);
        }
        catch (Exception ex) { ShowFooter("✗ " + ex.Message, true); }
    }

    void ShowFooter(string text, bool isError)
    {
        var lbl = this.FindControl<TextBlock>("FooterMessage");
        if (lbl != null)
        {
            lbl.Text = text;
            lbl.Foreground = isError ? Brush.Parse("#ff3b30") : Brush.Parse("#007aff");
        }
    }
}
