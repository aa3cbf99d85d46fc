using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SysaTix.Desktop.Views;

/// <summary>
/// One cloud backup in the settings page's list (DataContext: a CloudBackupRow). Its Restore
/// button hands the click, with the backup id in Tag, to the owning page's handler.
/// </summary>
public partial class CloudBackupRowView : Border
{
    private readonly EventHandler<RoutedEventArgs>? _restore;

    public CloudBackupRowView() => InitializeComponent();

    public CloudBackupRowView(EventHandler<RoutedEventArgs> restore) : this() => _restore = restore;

    private void OnRestoreCloudBackup(object? sender, RoutedEventArgs e) => _restore?.Invoke(sender, e);
}
