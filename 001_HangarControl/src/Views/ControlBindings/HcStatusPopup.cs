using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HangarControl.Services;
using Forms = System.Windows.Forms;

namespace HangarControl.Views
{
    /// <summary>
    /// The small value popup shown when a flag or HC variable changes (and the monitor picker the
    /// Bravo page uses). One popup at a time: a new value replaces the one on screen.
    /// </summary>
    public static class HcStatusPopup
    {
        public sealed record MonitorInfo(int DisplayNumber, bool IsPrimary, int Width, int Height, Forms.Screen Screen);

        public static bool DataPopupsEnabled { get; set; }
        public static bool DataPopupsOnlyWhenSimInFront { get; set; }
        /// <summary>Index into <see cref="GetMonitors"/> for value popups.</summary>
        public static int DataMonitorIndex { get; set; }
        /// <summary>Index into <see cref="GetMonitors"/> for the Bravo popups.</summary>
        public static int BravoMonitorIndex { get; set; }

        private const int VisibleMs = 2000;
        private static Window? _window;
        private static TextBlock? _text;
        private static DispatcherTimer? _hideTimer;

        static HcStatusPopup()
        {
            // The saved choices apply from the first popup on, before the settings page is opened.
            try
            {
                var ui = new SettingsStore().LoadUiSettings();
                DataPopupsEnabled = ui.StatusPopupsEnabled;
                DataPopupsOnlyWhenSimInFront = ui.StatusPopupsOnlyWhenSimInFront;
                DataMonitorIndex = ui.StatusPopupMonitorIndex;
                BravoMonitorIndex = ui.BravoPopupMonitorIndex;
            }
            catch { }
        }

        /// <summary>The monitors, primary first, numbered as Windows numbers them in display order.</summary>
        public static List<MonitorInfo> GetMonitors()
        {
            var screens = Forms.Screen.AllScreens;
            return screens
                .Select((s, i) => new MonitorInfo(i + 1, s.Primary, s.Bounds.Width, s.Bounds.Height, s))
                .OrderByDescending(m => m.IsPrimary)
                .ToList();
        }

        /// <summary>Shows "name: text" for a moment; key identifies the value (FLAG:x, HCVAR:x).</summary>
        public static void ShowData(string name, string text, string key)
        {
            if (!DataPopupsEnabled) return;
            if (DataPopupsOnlyWhenSimInFront && !SimForeground.IsSimInFront()) return;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() => Show(name + ": " + text, DataMonitorIndex)));
        }

        private static void Show(string message, int monitorIndex)
        {
            if (_window == null)
            {
                _text = new TextBlock { FontSize = 20, Foreground = Brushes.White, Margin = new Thickness(18, 10, 18, 10) };
                _window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Focusable = false,
                    IsHitTestVisible = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Content = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x1C, 0x1C, 0x1C)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(0xC0, 0x40, 0x00)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Child = _text
                    }
                };
                _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(VisibleMs) };
                _hideTimer.Tick += (_, __) => { _hideTimer!.Stop(); _window?.Hide(); };
            }

            _text!.Text = message;
            _window.Show();
            _window.UpdateLayout();

            // Bottom centre of the chosen monitor's work area; an index past the list uses the first.
            var monitors = GetMonitors();
            var screen = (monitorIndex >= 0 && monitorIndex < monitors.Count ? monitors[monitorIndex] : monitors.FirstOrDefault())?.Screen;
            if (screen != null)
            {
                var dpi = VisualTreeHelper.GetDpi(_window);
                var area = screen.WorkingArea;
                _window.Left = area.Left / dpi.DpiScaleX + (area.Width / dpi.DpiScaleX - _window.ActualWidth) / 2;
                _window.Top = area.Bottom / dpi.DpiScaleY - _window.ActualHeight - 80;
            }

            _hideTimer!.Stop();
            _hideTimer.Start();
        }
    }
}
