/*
 * Shows a floating, borderless, always-on-top WPF panel listing each HC variable name with its
 * formatted live value, followed by a flags section showing ON or OFF. The static Toggle and
 * SetVisible calls run on the UI thread through SetVisibleCore, which keeps the open window in a
 * static field. The Closed handler clears that field, stops the timer and raises
 * VisibilityChanged(false). The constructor builds the whole visual tree in code: a header with
 * drag, transparency and text-size sliders and a close button, a scrolling readout, and a corner
 * resize grip. A 200 ms DispatcherTimer then rebuilds the readout text from HcVariableRuntime and
 * FlagRuntimeService on every tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HangarControl.Services.Remote;
using HangarControl.Services.ControlBindings;
using HangarControl.Helpers;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// OSD panel listing named HC Variables with their current live values.
    /// </summary>
    public class HcVariableOsdWindow : Window
    {
        /// <summary>
        /// The window opened by SetVisibleCore, or null when none is open; the Closed handler
        /// resets it.
        /// </summary>
        private static HcVariableOsdWindow _instance;
        public static bool IsOpen => _instance != null;

        /// <summary>
        /// Raised when the OSD opens or closes. Invoked on the WPF UI thread.
        /// </summary>
        public static event Action<bool> VisibilityChanged;

        public static void Toggle()
        {
            var app = Application.Current;
            if (app == null) return;
            // The _instance check runs inside the dispatcher call, so deciding and opening or
            // closing happen together on the UI thread; Invoke blocks the caller until that is
            // done. Without a running Application nothing happens.
            app.Dispatcher.Invoke(() => SetVisibleCore(_instance == null));
        }

        public static void SetVisible(bool visible)
        {
            var app = Application.Current;
            if (app == null) return;
            app.Dispatcher.Invoke(() => SetVisibleCore(visible));
        }

        /// <summary>
        /// Opening while already open and closing while already closed both do nothing, so
        /// VisibilityChanged fires once per real change. Exceptions from subscribers are swallowed
        /// so they cannot break the open.
        /// </summary>
        private static void SetVisibleCore(bool visible)
        {
            if (visible)
            {
                if (_instance != null) return;   // already visible — no-op to prevent loop
                _instance = new HcVariableOsdWindow();
                _instance.Show();
                try { VisibilityChanged?.Invoke(true); } catch { }
            }
            else
            {
                // Close raises Closed, so the false notification comes from the one handler
                // whether the window is closed here or by its own close button.
                _instance?.Close();   // _instance is set to null by the Closed handler below
            }
        }

        /// <summary>
        /// Only read once in the constructor; RefreshValues replaces _names from HcVariableRuntime
        /// on its first call.
        /// </summary>
        private readonly HcVariableStore _store = new HcVariableStore();
        private readonly TextBlock _readout;
        private readonly List<string> _names = new List<string>();
        private readonly List<string> _flagNames = new List<string>();
        private DispatcherTimer _liveTimer;
        /// <summary>
        /// Screen position of the pointer at the previous grip move; each move resizes by the
        /// difference from it.
        /// </summary>
        private Point _resizeLast;

        public HcVariableOsdWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ShowInTaskbar = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            // Starts fitted to content; the size slider and the resize grip switch this to Manual.
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = 40;
            Top = 40;
            Opacity = 0.9;

            // These minimums also clamp the grip resize in the MouseMove handler.
            MinWidth = 160;
            MinHeight = 90;

            // The alpha of 0xCC only shows through because AllowsTransparency is on.
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x10, 0x12, 0x15));
            var accentBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x28));   // HC orange
            var border = new Border
            {
                BorderBrush = accentBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ── Header: title (drag handle) + transparency slider + size slider + close ──
            var header = new DockPanel
            {
                Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0x8C, 0x28)),
                LastChildFill = true
            };
            // DragMove throws when the left button is no longer down, so the error is ignored.
            header.MouseLeftButtonDown += (_, __) => { try { DragMove(); } catch { } };

            var closeBtn = new Button
            {
                Content = "✕", Width = 22, Height = 22,
                Margin = new Thickness(6, 4, 6, 4),
                Background = Brushes.Transparent,
                Foreground = ThemePalette.Fg(220),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                FontWeight = FontWeights.Bold
            };
            closeBtn.Click += (_, __) => Close();
            DockPanel.SetDock(closeBtn, Dock.Right);

            var opacitySlider = new Slider
            {
                Minimum = 0.25, Maximum = 1.0, Value = 0.9,
                Width = 70, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0),
                ToolTip = "Transparency"
            };
            // A floor of 0.25 keeps the panel from becoming invisible; the starting 0.9 matches
            // the window Opacity set above.
            opacitySlider.ValueChanged += (_, e) => Opacity = e.NewValue;
            DockPanel.SetDock(opacitySlider, Dock.Right);

            var sizeSlider = new Slider
            {
                Minimum = 10,
                Maximum = 30,
                Value = 14,
                Width = 70,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0),
                ToolTip = "Text size"
            };
            DockPanel.SetDock(sizeSlider, Dock.Right);

            var title = new TextBlock
            {
                Text = "HC VARIABLES & FLAGS",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = accentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 4, 8, 4)
            };

            // Right-docked children stack inward in the order added: close is rightmost, then
            // transparency, then size. The title is last, so LastChildFill gives it the remaining
            // space.
            header.Children.Add(closeBtn);
            header.Children.Add(opacitySlider);
            header.Children.Add(sizeSlider);
            header.Children.Add(title);

            // ── Readout body ──
            _readout = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 14,
                Foreground = ThemePalette.Fg(220),
                Margin = new Thickness(12, 8, 14, 10),
                Text = "(loading...)"
            };
            sizeSlider.ValueChanged += (_, e) =>
            {
                // Switch off SizeToContent and re-freeze the current
                // dimensions BEFORE changing the font — otherwise the window
                // re-fits its content on every slider move and the resize
                // grip jumps around under the cursor.
                if (SizeToContent != SizeToContent.Manual)
                {
                    // Width and Height are NaN while sized to content, so the rendered ActualWidth
                    // and ActualHeight are copied in to freeze the current size.
                    if (double.IsNaN(Width))  Width  = ActualWidth;
                    if (double.IsNaN(Height)) Height = ActualHeight;
                    SizeToContent = SizeToContent.Manual;
                }
                // Slider range is 10 to 30; text that outgrows the frozen window scrolls inside
                // the ScrollViewer.
                _readout.FontSize = e.NewValue;
            };

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _readout
            };

            Grid.SetRow(header, 0);
            Grid.SetRow(scroll, 1);
            grid.Children.Add(header);
            grid.Children.Add(scroll);

            var resizeGrip = new Border
            {
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = accentBrush,
                Opacity = 0.55,
                CornerRadius = new CornerRadius(0, 0, 4, 0),
                Cursor = Cursors.SizeNWSE
            };
            resizeGrip.MouseLeftButtonDown += (_, e) =>
            {
                // Manual sizing and fixed Width and Height must be in place before the first move,
                // since the move handler adds deltas to Width and Height.
                SizeToContent = SizeToContent.Manual;
                if (double.IsNaN(Width))  Width  = ActualWidth;
                if (double.IsNaN(Height)) Height = ActualHeight;
                // The position is taken relative to the grip, which moves as the window grows, so
                // it is converted to screen coordinates to give a stable delta.
                _resizeLast = resizeGrip.PointToScreen(RemotePointer.GetPosition(e, resizeGrip));
                // Capture keeps MouseMove arriving after the pointer leaves the 16-pixel grip.
                resizeGrip.CaptureMouse();
                e.Handled = true;
            };
            resizeGrip.MouseMove += (_, e) =>
            {
                if (!resizeGrip.IsMouseCaptured) return;
                var cur = resizeGrip.PointToScreen(RemotePointer.GetPosition(e, resizeGrip));
                // Example: pointer moves from screen x 500 to 512, so Width grows by 12; at Width
                // 170 a move of -20 gives max(160, 150) = 160.
                Width = Math.Max(MinWidth, Width + (cur.X - _resizeLast.X));
                Height = Math.Max(MinHeight, Height + (cur.Y - _resizeLast.Y));
                _resizeLast = cur;
            };
            resizeGrip.MouseLeftButtonUp += (_, __) => resizeGrip.ReleaseMouseCapture();

            var rootGrid = new Grid();
            rootGrid.Children.Add(grid);
            // Added after the content grid, so the grip draws on top at the bottom-right of the
            // same cell.
            rootGrid.Children.Add(resizeGrip);

            border.Child = rootGrid;
            Content = border;

            // Initial lists; the RefreshValues call below clears and refills both.
            foreach (var v in _store.LoadAll().OrderBy(v => v.Name))
                _names.Add(v.Name);

            // Populate names from FlagRuntimeService
            try
            {
                // If the flag service throws, the flag list simply stays empty.
                foreach (var name in FlagRuntimeService.Instance.GetAllFlagNames())
                    _flagNames.Add(name);
            }
            catch { }

            RefreshValues();

            // Ticks run on the UI thread five times per second, each rebuilding the whole readout.
            _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _liveTimer.Tick += (_, __) => RefreshValues();
            _liveTimer.Start();

            this.Closed += (_, __) =>
            {
                _liveTimer?.Stop();
                // Only cleared if the static field still points at this window, so a closing
                // window does not wipe out a different one.
                if (_instance == this) _instance = null;
                try { VisibilityChanged?.Invoke(false); } catch { }
            };
        }

        /// <summary>
        /// Reloads both name lists on every call, so added or removed variables and flags appear
        /// within one tick. A flag-service failure leaves no flags shown for that tick.
        /// </summary>
        private void RefreshValues()
        {
            _names.Clear();
            _names.AddRange(HcVariableRuntime.Instance.GetAllNames());
            // Refresh flag names (picks up newly saved flags)
            _flagNames.Clear();
            try
            {
                _flagNames.AddRange(FlagRuntimeService.Instance.GetAllFlagNames());
            }
            catch { }

            // With neither variables nor flags, a placeholder is shown instead of an empty panel.
            if (_names.Count == 0 && _flagNames.Count == 0)
            {
                _readout.Text = "No HC variables or flags defined.";
                return;
            }

            var sb = new StringBuilder();

            // ── Regular Variables ──
            for (int i = 0; i < _names.Count; i++)
            {
                var name = _names[i];
                var v = HcVariableRuntime.Instance.Get(name);
                var formatted = HcVariableRuntime.Instance.FormatValue(name, v);
                // Newlines go only between entries, so the text has no leading blank line.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(name).Append("  =  ").Append(formatted);
            }

            // ── Feature Flags ──
            if (_flagNames.Count > 0)
            {
                // A blank line separates flags from variables. With no variables, sb is still
                // empty and the text starts directly with "-- FLAGS --".
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append("-- FLAGS --");
                foreach (var name in _flagNames)
                {
                    var on = FlagRuntimeService.Instance.GetFlagState(name);
                    // Example: variable A and flag F switched on give "A  =  <formatted>\n\n--
                    // FLAGS --\nF  =  ON".
                    sb.Append('\n').Append(name).Append("  =  ").Append(on ? "ON" : "OFF");
                }
            }

            _readout.Text = sb.ToString();
        }
    }
}
