/*
 * Builds, in code rather than markup, the item controls for the settings view's profile, category
 * and cloud-backup lists. Each row control binds its text, checkbox and button Tag to the list
 * item set as its DataContext. It wires its buttons to handler methods of the owning SettingsView,
 * so one handler serves every row and tells rows apart by the Tag of the clicked button. The
 * cloud-backup row receives only the restore handler instead of the whole view.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace SysaTix.Desktop.Views;

public partial class SettingsView : UserControl
{
    // Item templates of the profile, category and cloud-backup lists.
    private Control ProfileRowTemplate() => new ProfileRowControl(this);
    /// <summary>
    /// Each call makes a fresh control, and the owner is passed so the row can reach the view's
    /// private handlers.
    /// </summary>
    private Control CategoryRowTemplate() => new CategoryRowControl(this);
    private Control CloudBackupRowTemplate() => new CloudBackupRowView(OnRestoreCloudBackup);

    // ── Profile row inline control (name + subtitle, Load / Export / × buttons tagged with the name) ──
    private sealed class ProfileRowControl : UserControl
    {
        public ProfileRowControl(SettingsView owner)
        {
            // Bindings here set only a Path, so they resolve against the row's DataContext, the
            // ProfileRow the list is showing.
            var name = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = nameof(ProfileRow.Name) },
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#1D1D1F")),
            };
            var subtitle = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = nameof(ProfileRow.Subtitle) },
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.Parse("#AEAEB2")),
            };
            // Name and subtitle stack vertically with 1 pixel between them and together fill the
            // first grid column.
            var info = new StackPanel { Spacing = 1 };
            info.Children.Add(name);
            info.Children.Add(subtitle);

            var load = new Button
            {
                Content = "▶ Load",
                Background = new SolidColorBrush(Color.Parse("#007AFF")),
                Foreground = Brushes.White,
                FontSize = 10,
                Padding = new Avalonia.Thickness(8, 3, 8, 3),
            };
            // Load, export and delete all use the same Name binding on Tag, so renaming a profile
            // item updates the Tag of every button without rebuilding the row.
            load.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(owner.OnLoadProfile));
            load[!Control.TagProperty] = new Avalonia.Data.Binding { Path = nameof(ProfileRow.Name) };

            var export = new Button
            {
                Content = "⬇",
                FontSize = 10,
                Padding = new Avalonia.Thickness(8, 3, 8, 3),
                Margin = new Avalonia.Thickness(4, 0, 0, 0),
            };
            export.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(owner.OnExportProfile));
            export[!Control.TagProperty] = new Avalonia.Data.Binding { Path = nameof(ProfileRow.Name) };

            var del = new Button
            {
                Content = "×",
                FontSize = 10,
                Padding = new Avalonia.Thickness(8, 3, 8, 3),
                Margin = new Avalonia.Thickness(4, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.Parse("#FF3B30")),
            };
            del.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(owner.OnDeleteProfile));
            del[!Control.TagProperty] = new Avalonia.Data.Binding { Path = nameof(ProfileRow.Name) };

            var grid = new Grid();
            // Column 0 is star-sized and takes whatever width the three auto-sized buttons leave,
            // so the buttons stay at the right edge and the text column gives up width first.
            grid.ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) };
            grid.Children.Add(info);    Grid.SetColumn(info, 0);
            grid.Children.Add(load);    Grid.SetColumn(load, 1);
            grid.Children.Add(export);  Grid.SetColumn(export, 2);
            grid.Children.Add(del);     Grid.SetColumn(del, 3);

            // Only a bottom border is drawn, giving one divider line under each profile row.
            Content = new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#D1D1D6")),
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                Padding = new Avalonia.Thickness(0, 5, 0, 5),
                Child = grid,
            };
        }
    }

    // ── Category row inline control (bind Label→name, checkbox→FlipBit, × deletes) ──
    private sealed class CategoryRowControl : UserControl
    {
        public CategoryRowControl(SettingsView owner)
        {
            // TwoWay lets a click write back into the item's FlipBit property instead of only
            // showing it. The tooltip text is the same for every row.
            var check = new CheckBox
            {
                [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding { Path = nameof(CategoryRow.FlipBit), Mode = Avalonia.Data.BindingMode.TwoWay },
                [ToolTip.TipProperty] = "Flip ADTS copyright bit on this category (Premium)",
            };
            var label = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = nameof(CategoryRow.Name) },
                FontSize = 11,
                FontFamily = new Avalonia.Media.FontFamily("Consolas, monospace"),
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#1D1D1F")),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(6, 0, 0, 0),
            };
            var del = new Button
            {
                Content = "×",
                FontSize = 10,
                Padding = new Avalonia.Thickness(6, 1, 6, 1),
                Foreground = new SolidColorBrush(Color.Parse("#FF3B30")),
            };
            del.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(owner.OnDeleteCategory));
            // The delete button carries the category name in Tag, the same pattern as the profile
            // row buttons.
            del[!Control.TagProperty] = new Avalonia.Data.Binding { Path = nameof(CategoryRow.Name) };

            var grid = new Grid { Margin = new Avalonia.Thickness(0, 2, 0, 2) };
            // The checkbox and delete button are auto-sized at either end, leaving the label the
            // remaining width.
            grid.ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) };
            grid.Children.Add(check);   Grid.SetColumn(check, 0);
            grid.Children.Add(label);   Grid.SetColumn(label, 1);
            grid.Children.Add(del);     Grid.SetColumn(del, 2);

            Content = grid;
        }
    }
}
