using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Axis calibration for one controller: move each axis end to end, then save the seen range
    /// (and the invert choice) to the calibration store the device page and runtime read.
    /// </summary>
    public class CalibrateAxisView : UserControl
    {
        private sealed class Row
        {
            public int SourceIndex;
            public int Min = int.MaxValue, Max = int.MinValue, Raw;
            public TextBlock Text = null!;
            public CheckBox Invert = null!;
        }

        private readonly Guid _profileId;
        private readonly ComboBox _devices = new() { Width = 320 };
        private readonly StackPanel _rows = new();
        private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0) };
        private readonly List<Row> _axisRows = new();
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
        private readonly CalibrationStore _store = new();
        private DirectInputReader? _reader;
        private Guid _deviceId;

        public CalibrateAxisView(Guid profileId, string profileName)
        {
            _profileId = profileId;
            var root = new DockPanel { Margin = new Thickness(16) };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            var back = new Button { Content = "← Back", Padding = new Thickness(10, 4, 10, 4) };
            back.Click += (_, __) => { StopReader(); (Window.GetWindow(this) as MainWindow)?.NavigateBack(); };
            header.Children.Add(back);
            header.Children.Add(new TextBlock
            {
                Text = "CALIBRATE AXES — " + profileName, FontSize = 16, FontWeight = FontWeights.Bold,
                Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
                Foreground = ThemePalette.Fg(0xC0, 0x40, 0x00)
            });
            header.Children.Add(_devices);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var reset = new Button { Content = "Reset ranges", Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 4, 10, 4) };
            reset.Click += (_, __) => { foreach (var r in _axisRows) { r.Min = int.MaxValue; r.Max = int.MinValue; } };
            var clear = new Button { Content = "Clear calibration", Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 4, 10, 4) };
            clear.Click += (_, __) => { if (_deviceId != Guid.Empty) { _store.Save(_deviceId, Array.Empty<CalibrationStore.AxisCal>()); _status.Text = "Calibration cleared."; } };
            var save = new Button { Content = "Save", Padding = new Thickness(16, 4, 16, 4) };
            save.Click += (_, __) => Save();
            footer.Children.Add(reset);
            footer.Children.Add(clear);
            footer.Children.Add(save);
            footer.Children.Add(_status);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            root.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            _devices.SelectionChanged += (_, __) => OpenSelected();
            _timer.Tick += (_, __) => Poll();
            Loaded += (_, __) => FillDevices();
            Unloaded += (_, __) => StopReader();
        }

        private void FillDevices()
        {
            _devices.Items.Clear();
            // The profile's controllers; without a profile, every connected controller.
            IEnumerable<(Guid Id, string Name)> list = _profileId != Guid.Empty
                ? DeviceConfigCache.Instance.GetDevices(_profileId).Select(d => (d.Id, string.IsNullOrWhiteSpace(d.FriendlyName) ? d.DisplayName : d.FriendlyName!))
                : DevicePresenceCache.Instance.GetPresentDevicesWithNames().Select(kv => (kv.Key, kv.Value));
            foreach (var (id, name) in list.Where(d => ProfileImportMatcher.IsDirectInputId(d.Id)))
                _devices.Items.Add(new ComboBoxItem { Content = name, Tag = id });
            if (_devices.Items.Count > 0) _devices.SelectedIndex = 0;
            else _status.Text = "No joystick in this profile to calibrate.";
        }

        private void OpenSelected()
        {
            StopReader();
            _rows.Children.Clear();
            _axisRows.Clear();
            if ((_devices.SelectedItem as ComboBoxItem)?.Tag is not Guid id) return;
            _deviceId = id;
            var reader = new DirectInputReader(id);
            var hwnd = Window.GetWindow(this) is { } w ? new WindowInteropHelper(w).Handle : IntPtr.Zero;
            if (!reader.TryOpen(hwnd, out var error))
            {
                reader.Dispose();
                _status.Text = error ?? "The controller could not be opened (is it connected?).";
                return;
            }
            _reader = reader;
            var saved = _store.Load(id).ToDictionary(c => c.SourceIndex);
            foreach (var ax in reader.AxesOrder)
            {
                var row = new Row { SourceIndex = ax.SourceIndex };
                var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                line.Children.Add(new TextBlock { Text = ax.Label, Width = 120 });
                row.Text = new TextBlock { Width = 320 };
                row.Invert = new CheckBox { Content = "Invert", IsChecked = saved.TryGetValue(ax.SourceIndex, out var c) && c.Invert };
                line.Children.Add(row.Text);
                line.Children.Add(row.Invert);
                _rows.Children.Add(line);
                _axisRows.Add(row);
            }
            _status.Text = "Move every axis from end to end, then Save.";
            _timer.Start();
        }

        private void Poll()
        {
            var snap = _reader?.Poll();
            if (snap?.Axes == null) return;
            foreach (var r in _axisRows)
            {
                if (r.SourceIndex < 0 || r.SourceIndex >= snap.Axes.Length) continue;
                r.Raw = snap.Axes[r.SourceIndex];
                r.Min = Math.Min(r.Min, r.Raw);
                r.Max = Math.Max(r.Max, r.Raw);
                r.Text.Text = $"now {r.Raw}   min {r.Min}   max {r.Max}";
            }
        }

        private void Save()
        {
            if (_deviceId == Guid.Empty) return;
            // Axes that were not moved keep the calibration they had.
            var cals = _store.Load(_deviceId).ToDictionary(c => c.SourceIndex);
            foreach (var r in _axisRows)
            {
                if (r.Max > r.Min && _reader != null)
                    cals[r.SourceIndex] = SavedCalibration(_reader, r.SourceIndex, r.Min, r.Max, r.Invert.IsChecked == true);
                else if (cals.TryGetValue(r.SourceIndex, out var c))
                    cals[r.SourceIndex] = c with { Invert = r.Invert.IsChecked == true };
            }
            _store.Save(_deviceId, cals.Values.OrderBy(c => c.SourceIndex));
            _status.Text = "Calibration saved.";
        }

        /// <summary>
        /// An axis seen between <paramref name="min"/> and <paramref name="max"/>. Its CapturedMax is the top of
        /// the reader's effective range for that axis, the range the runtime compares it with, so it loads unchanged.
        /// </summary>
        internal static CalibrationStore.AxisCal SavedCalibration(DirectInputReader reader, int sourceIndex, int min, int max, bool invert)
            => new(sourceIndex, min, max, invert, reader.EffectiveAxisRanges.TryGetValue(sourceIndex, out var eff) ? eff.Max : 0);

        private void StopReader()
        {
            _timer.Stop();
            _reader?.Dispose();
            _reader = null;
        }
    }
}
