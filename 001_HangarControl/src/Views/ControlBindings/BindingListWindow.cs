using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using HangarControl.Helpers;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views
{
    /// <summary>Every binding of a profile in one searchable table (from the profile menu and Tools), with an
    /// always-on-top option; Export hands on to the kneeboard export for the same profile.</summary>
    public class BindingListWindow : Window
    {
        private readonly Guid _profileId;
        private readonly DataGrid _grid;
        private readonly TextBox _search;
        private readonly TextBlock _count = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        private List<BindingListService.BindingRow> _rows = new();

        public BindingListWindow(Guid profileId, string profileName, bool topmost)
        {
            _profileId = profileId;
            Title = "Bindings — " + profileName;
            Width = 1000;
            Height = 640;
            Topmost = topmost;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = ThemePalette.Bg(0x14, 0x14, 0x14);
            Foreground = ThemePalette.Fg(0xFF);

            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            top.Children.Add(new TextBlock { Text = "Search:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _search = new TextBox { Width = 260 };
            _search.TextChanged += (_, __) => ApplyFilter();
            top.Children.Add(_search);
            top.Children.Add(_count);
            var onTop = new CheckBox { Content = "Always on top", IsChecked = topmost, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            onTop.Click += (_, __) => Topmost = onTop.IsChecked == true;
            top.Children.Add(onTop);
            var export = new Button { Content = "Export…", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(12, 0, 0, 0) };
            export.Click += (_, __) => new Tools.KneeboardExportWindow(_profileId, profileName) { Owner = this }.ShowDialog();
            top.Children.Add(export);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
            foreach (var (header, path) in new[]
            {
                ("Device", nameof(BindingListService.BindingRow.DeviceName)),
                ("Layer", nameof(BindingListService.BindingRow.Layer)),
                ("Control", nameof(BindingListService.BindingRow.Control)),
                ("Press", nameof(BindingListService.BindingRow.PressType)),
                ("Action", nameof(BindingListService.BindingRow.Action)),
                ("Description", nameof(BindingListService.BindingRow.Description)),
            })
                _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
            root.Children.Add(_grid);
            Content = root;

            Loaded += async (_, __) =>
            {
                try { _rows = await Task.Run(() => new BindingListService().CollectForProfile(_profileId)); }
                catch (Exception ex) { _count.Text = "The bindings could not be read: " + ex.Message; return; }
                ApplyFilter();
            };
        }

        private void ApplyFilter()
        {
            var q = _search.Text.Trim();
            var shown = q.Length == 0
                ? _rows
                : _rows.Where(r => new[] { r.DeviceName, r.Layer, r.Control, r.PressType, r.Action, r.Description, r.UserName }
                        .Any(s => s != null && s.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
            _grid.ItemsSource = shown;
            _count.Text = $"{shown.Count} of {_rows.Count} bindings";
        }
    }
}
