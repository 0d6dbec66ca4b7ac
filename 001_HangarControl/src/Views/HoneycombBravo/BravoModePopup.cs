using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace HangarControl.Views.HoneycombBravo
{
    /// <summary>
    /// Briefly shows the autopilot mode the Bravo's selector knob was turned to (buttons 16-20:
    /// ALT, VS, HDG, CRS, IAS) on the monitor chosen for Bravo popups. Off unless IsEnabled.
    /// </summary>
    public static class BravoModePopup
    {
        private static readonly string[] Modes = { "ALT", "VS", "HDG", "CRS", "IAS" };
        private static Window? _window;
        private static TextBlock? _text;
        private static DispatcherTimer? _hideTimer;

        public static bool IsEnabled { get; set; }

        /// <summary>Safe from any thread; other button indexes are ignored.</summary>
        public static void ShowMode(int buttonIndex)
        {
            if (!IsEnabled || buttonIndex < 16 || buttonIndex >= 16 + Modes.Length) return;
            var mode = Modes[buttonIndex - 16];
            Application.Current?.Dispatcher.BeginInvoke(() => Show(mode));
        }

        private static void Show(string mode)
        {
            if (_window == null)
            {
                _text = new TextBlock { FontSize = 40, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(28, 12, 28, 12) };
                _window = new Window
                {
                    WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                    Topmost = true, ShowActivated = false, ShowInTaskbar = false, SizeToContent = SizeToContent.WidthAndHeight,
                    Content = new Border { Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x20, 0x20, 0x20)), CornerRadius = new CornerRadius(10), Child = _text },
                };
                _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                _hideTimer.Tick += (_, _) => { _hideTimer!.Stop(); _window?.Hide(); };
            }
            _text!.Text = mode;
            _window.Show();
            _window.UpdateLayout();
            var screens = System.Windows.Forms.Screen.AllScreens;
            int index = HcStatusPopup.BravoMonitorIndex;
            var area = (index >= 0 && index < screens.Length ? screens[index] : System.Windows.Forms.Screen.PrimaryScreen!).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(_window);
            _window.Left = area.Left / dpi.DpiScaleX + (area.Width / dpi.DpiScaleX - _window.ActualWidth) / 2;
            _window.Top = area.Top / dpi.DpiScaleY + area.Height / dpi.DpiScaleY * 0.75;
            _hideTimer!.Stop();
            _hideTimer.Start();
        }
    }
}
