/*
 * A WPF window edits the headset placement of one panel, identified by a Guid, and shows that
 * panel's live state. It reads and writes everything through the shared VrOverlayService. The
 * constructor builds every control and wires each one to Change, which passes a small edit lambda
 * to the service's ChangePanel for this panel. When the service raises Changed, LoadFromSettings
 * and RefreshStatus rewrite all controls from the stored settings. The _loading flag stops that
 * rewrite from being sent back to the service as new edits. The subscription is removed when the
 * window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services.VR;

namespace HangarControl.Views.VR
{
    /// <summary>
    /// Where one panel goes when the headset shows it, how it is turned, and a live view of what it
    /// is doing.
    /// </summary>
    public sealed class VrPanelDialog : Window
    {
        /// <summary>
        /// _id keys every service call. The canvas size is used only to work out the frame size
        /// that RefreshStatus reports.
        /// </summary>
        private readonly Guid _id;
        private readonly int _canvasW, _canvasH;
        /// <summary>
        /// True only while LoadFromSettings writes the controls. Change ignores any edit raised
        /// during that time.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// RefreshStatus changes these two buttons after construction: it hides the start button
        /// and relabels the mouse button.
        /// </summary>
        private readonly Button _btnStart, _btnMouse;

        /// <summary>
        /// These brushes come from ThemePalette each time the property is read. Accent is a single
        /// brush that is created once.
        /// </summary>
        private static SolidColorBrush Bg => ThemePalette.Bg(13, 13, 13);
        private static SolidColorBrush BgCard => ThemePalette.Bg(20, 20, 20);
        private static SolidColorBrush Fg => ThemePalette.Fg(220);
        private static SolidColorBrush FgDim => ThemePalette.Fg(153);
        private static SolidColorBrush Line => ThemePalette.Line(51, 51, 51);
        private static readonly SolidColorBrush Accent = new(Color.FromRgb(0xC0, 0x40, 0x00));

        /// <summary>Ask for the panel to be started.</summary>
        public event Action StartPanelRequested;

        /// <summary>
        /// The same service instance is used for reading settings, writing edits, status queries
        /// and the Changed subscription.
        /// </summary>
        private readonly VrOverlayService _vr = VrOverlayService.Instance;
        private readonly TextBlock _status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        private readonly TextBlock _note = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly CheckBox _chkEnabled = new() { Content = "Show in VR" };
        private readonly CheckBox _chkVisible = new() { Content = "Showing now" };
        private readonly CheckBox _chkInteractive = new() { Content = "Hand controllers can press it" };
        private readonly ComboBox _cmbEye = new() { Width = 110 };
        private readonly ComboBox _cmbAnchor = new() { Width = 170 };
        private readonly ComboBox _cmbSize = new() { Width = 110 };
        /// <summary>
        /// Each slider is paired with the value label in the same position on the next declaration,
        /// and AddSlider lays out each pair together.
        /// </summary>
        private readonly Slider _width = new(), _distance = new(), _x = new(), _y = new(),
            _tilt = new(), _turn = new(), _rotate = new(), _opacity = new();
        private readonly TextBlock _widthV = new(), _distanceV = new(), _xV = new(), _yV = new(),
            _tiltV = new(), _turnV = new(), _rotateV = new(), _opacityV = new();

        public VrPanelDialog(Guid panelId, string panelName, int canvasW, int canvasH)
        {
            _id = panelId;
            _canvasW = canvasW;
            _canvasH = canvasH;

            Title = "VR: " + panelName;
            Width = 560; SizeToContent = SizeToContent.Height; MinHeight = 400;
            ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Bg; Foreground = Fg;
            // The dialog style is applied only when the application defines that resource;
            // otherwise the window keeps its default look.
            if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style s) Style = s;

            var root = new StackPanel { Margin = new Thickness(16) };

            root.Children.Add(new TextBlock { Text = "IN THE HEADSET", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Accent, Margin = new Thickness(0, 0, 0, 6) });
            _status.Foreground = FgDim;
            root.Children.Add(_status);

            // ---------- the three switches ----------
            var switches = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var c in new[] { _chkEnabled, _chkVisible, _chkInteractive })
            {
                c.Foreground = Fg; c.VerticalAlignment = VerticalAlignment.Center; c.Margin = new Thickness(0, 0, 16, 0);
                switches.Children.Add(c);
            }
            _chkEnabled.ToolTip = "Put this panel in the headset while its profile runs";
            _chkVisible.ToolTip = "Hide it for a while without taking it down (a voice command or button can do the same)";
            _chkInteractive.ToolTip = "Off makes it a display only: hand controllers point through it";
            // LoadFromSettings sets IsChecked, which also fires these handlers, but Change drops
            // those calls while _loading is set.
            _chkEnabled.Checked += (_, _) => Change(p => p.Enabled = true);
            _chkEnabled.Unchecked += (_, _) => Change(p => p.Enabled = false);
            _chkVisible.Checked += (_, _) => Change(p => p.Visible = true);
            _chkVisible.Unchecked += (_, _) => Change(p => p.Visible = false);
            _chkInteractive.Checked += (_, _) => Change(p => p.Interactive = true);
            _chkInteractive.Unchecked += (_, _) => Change(p => p.Interactive = false);
            root.Children.Add(switches);

            var combos = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            combos.Children.Add(Lbl("Eye:"));
            foreach (var t in new[] { "Both eyes", "Left eye", "Right eye" }) _cmbEye.Items.Add(t);
            _cmbEye.ToolTip = "One eye keeps the cockpit clear in the other, like a real kneeboard glanced at";
            // SelectedIndex is -1 when nothing is selected, so Math.Max turns that into 0, Both
            // eyes. The stored Eye value is the item's position in the list above.
            _cmbEye.SelectionChanged += (_, _) => Change(p => p.Eye = Math.Max(0, _cmbEye.SelectedIndex));
            combos.Children.Add(_cmbEye);

            combos.Children.Add(Lbl("Sits:"));
            foreach (var t in new[] { "Follows my head", "Fixed in the cockpit" }) _cmbAnchor.Items.Add(t);
            _cmbAnchor.SelectionChanged += (_, _) => Change(p =>
            {
                // Anchor 0 is the first item, Follows my head. For example, a fixed panel at 10 cm
                // switched to following the head is stored at 0.7 m. The Distance slider shows
                // that value only when LoadFromSettings runs again.
                p.Anchor = Math.Max(0, _cmbAnchor.SelectedIndex);
                // A panel that follows the head needs some distance in front of it to be seen.
                if (p.Anchor == 0 && p.Distance < 0.15f) p.Distance = 0.7f;
            });
            combos.Children.Add(_cmbAnchor);

            combos.Children.Add(Lbl("Sharpness:"));
            foreach (var t in new[] { "512 px", "768 px", "1024 px", "1536 px", "2048 px" }) _cmbSize.Items.Add(t);
            _cmbSize.ToolTip = "Pixels along the panel's longer side. More is sharper and costs more; 1024 suits most panels";
            _cmbSize.SelectionChanged += (_, _) =>
            {
                // Index 2 and an empty selection (-1) both fall to the default branch, so each
                // maps to 1024 px.
                int px = _cmbSize.SelectedIndex switch { 0 => 512, 1 => 768, 3 => 1536, 4 => 2048, _ => 1024 };
                Change(p => p.SizePx = px);
            };
            combos.Children.Add(_cmbSize);

            root.Children.Add(combos);

            // ---------- where it goes ----------
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            // Distances are shown in centimetres and stored in metres, so 35 on the slider is
            // stored as 0.35f. Degrees and percent are stored as the slider shows them.
            AddSlider(grid, "Width", _width, _widthV, 5, 200, 1, "cm", "How wide the panel is, in centimetres", (p, v) => p.WidthMeters = (float)(v / 100));
            // The range includes negative values: -20 stores a Distance of -0.2 m.
            AddSlider(grid, "Distance", _distance, _distanceV, -100, 300, 1, "cm", "How far in front of you. Fixed in the cockpit it can come level with your head, or behind it", (p, v) => p.Distance = (float)(v / 100));
            AddSlider(grid, "Right / left", _x, _xV, -200, 200, 1, "cm", "Sideways: + is to your right", (p, v) => p.OffsetX = (float)(v / 100));
            AddSlider(grid, "Up / down", _y, _yV, -200, 200, 1, "cm", "Height: + is up", (p, v) => p.OffsetY = (float)(v / 100));
            AddSlider(grid, "Tilt", _tilt, _tiltV, -90, 90, 1, "°", "The top edge leans away from you (+), like a kneeboard on your leg, or toward you (-)", (p, v) => p.TiltDeg = (float)v);
            AddSlider(grid, "Turn", _turn, _turnV, -180, 180, 1, "°", "Turned to face your right (+) or left (-)", (p, v) => p.TurnDeg = (float)v);
            AddSlider(grid, "Rotate", _rotate, _rotateV, -180, 180, 1, "°", "Spun in its own plane, clockwise (+)", (p, v) => p.RotateDeg = (float)v);
            AddSlider(grid, "Solid", _opacity, _opacityV, 20, 100, 1, "%", "100 is solid; lower lets the cockpit show through", (p, v) => p.Opacity = (int)v);
            root.Children.Add(grid);

            // ---------- spots ----------
            root.Children.Add(new TextBlock { Text = "QUICK SPOTS", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Accent, Margin = new Thickness(0, 8, 0, 4) });
            var spots = new WrapPanel();
            // Each pair holds the button text and the spot id that is handed to the settings' Spot
            // method.
            foreach (var (label, id) in new[]
                     { ("Straight ahead", "straightAhead"), ("Lower corner", "lowerCorner"),
                       ("Left knee", "leftKnee"), ("Right knee", "rightKnee"),
                       ("Below instruments", "belowInstruments"), ("Left side", "leftSide"),
                       ("Right side", "rightSide"), ("Level", "level") })
            {
                var b = MakeButton(label, false);
                // Each loop pass captures its own id, so each button applies its own spot.
                b.Click += (_, _) => Change(p => p.Spot(id));
                spots.Children.Add(b);
            }
            root.Children.Add(spots);

            root.Children.Add(new TextBlock { Text = "IN THE COCKPIT", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Accent, Margin = new Thickness(0, 12, 0, 4) });
            var actions = new WrapPanel();
            var where = MakeButton("Put it where I'm looking", true);
            where.ToolTip = "Look where you want it in the headset, click this, and it goes there facing you, fixed in the cockpit. Needs the panel showing in VR";
            where.Click += (_, _) => _vr.PlaceWhereLooking(_id);
            actions.Children.Add(where);
            _btnStart = MakeButton("Start panel", false);
            _btnStart.ToolTip = "The panel has to be running to show in the headset";
            // With no subscriber attached, clicking does nothing.
            _btnStart.Click += (_, _) => StartPanelRequested?.Invoke();
            actions.Children.Add(_btnStart);
            _btnMouse = MakeButton("Mouse on panel", false);
            _btnMouse.ToolTip = "Hands your mouse to this panel in the headset (the sim doesn't see it) until you click this again, hide the panels or leave the sim. For pilots without hand controllers";
            // The mouse is toggled by the panel's name, while every other call uses the Guid.
            _btnMouse.Click += (_, _) => _vr.ToggleMouse(panelName);
            actions.Children.Add(_btnMouse);
            root.Children.Add(actions);

            root.Children.Add(new TextBlock { FontSize = 11, Foreground = FgDim, TextWrapping = TextWrapping.Wrap,
                Text = "With hand controllers: point at the panel and pull the trigger to press it, push the stick up or down to scroll, squeeze the grip to move it and let go where it should stay.",
                Margin = new Thickness(0, 8, 0, 0) });
            _note.Foreground = FgDim;
            root.Children.Add(_note);

            var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0) };
            var close = MakeButton("Close", false);
            close.Click += (_, _) => Close();
            bottom.Children.Add(close);
            root.Children.Add(bottom);

            // The content sits in a scroll viewer, so lower rows can still be reached if the
            // window cannot show the whole stack.
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // The singleton service holds this handler for as long as it stays subscribed.
            // Unsubscribing on Closed stops a closed window from being reloaded.
            _vr.Changed += OnVrChanged;
            Closed += (_, _) => _vr.Changed -= OnVrChanged;

            // The controls are filled before status is shown, so the window opens showing the
            // current settings rather than blank sliders.
            LoadFromSettings();
            RefreshStatus();
        }

        // ------------------------------------------------------------------ live view

        private void OnVrChanged()
        {
            // The reload is queued onto the window's dispatcher so it runs on the UI thread
            // whatever thread raised Changed. Any exception from queuing is discarded.
            try { Dispatcher.BeginInvoke(new Action(() => { LoadFromSettings(); RefreshStatus(); })); } catch { }
        }

        /// <summary>
        /// This is the single gate between control events and the service. Every edit from a
        /// checkbox, combo box, slider or spot button passes through here.
        /// </summary>
        private void Change(Action<VrPanelSettings> change)
        {
            if (_loading) return;
            _vr.ChangePanel(_id, change);
        }

        private void LoadFromSettings()
        {
            var p = _vr.GetPanel(_id);
            // The flag is cleared in finally, so an exception part-way through cannot leave the
            // dialog ignoring edits for good.
            _loading = true;
            try
            {
                _chkEnabled.IsChecked = p.Enabled;
                _chkVisible.IsChecked = p.Visible;
                _chkInteractive.IsChecked = p.Interactive;
                _cmbEye.SelectedIndex = p.Eye;
                _cmbAnchor.SelectedIndex = p.Anchor;
                // Stored sizes are bucketed to the smallest option that is at least as large. For
                // example, 900 selects 1024 (index 2), and anything above 1536 selects 2048.
                _cmbSize.SelectedIndex = p.SizePx <= 512 ? 0 : p.SizePx <= 768 ? 1 : p.SizePx <= 1024 ? 2 : p.SizePx <= 1536 ? 3 : 4;
                // Metres are turned back into centimetres and rounded, so 0.347 m becomes 35.
                Set(_width, _widthV, Math.Round(p.WidthMeters * 100), "cm");
                Set(_distance, _distanceV, Math.Round(p.Distance * 100), "cm");
                Set(_x, _xV, Math.Round(p.OffsetX * 100), "cm");
                Set(_y, _yV, Math.Round(p.OffsetY * 100), "cm");
                Set(_tilt, _tiltV, Math.Round(p.TiltDeg), "°");
                Set(_turn, _turnV, Math.Round(p.TurnDeg), "°");
                Set(_rotate, _rotateV, Math.Round(p.RotateDeg), "°");
                Set(_opacity, _opacityV, p.Opacity, "%");
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Writes one slider and its label from a stored value. The slider is clamped to its range,
        /// but the label shows the unclamped number. For example, a Distance of 4 m puts the slider
        /// at 300 but reads 400 cm.
        /// </summary>
        private static void Set(Slider s, TextBlock v, double value, string unit)
        {
            // The slider is left alone when it already holds the value, so a value matching to
            // within 0.01 is not rewritten. Any write fires ValueChanged, which Change ignores
            // while loading.
            if (Math.Abs(s.Value - value) > 0.01) s.Value = Math.Clamp(value, s.Minimum, s.Maximum);
            // The degree sign follows the number directly (45°), while other units take a space
            // (45 cm).
            v.Text = $"{value:0}{(unit == "°" ? "" : " ")}{unit}";
        }

        /// <summary>
        /// Picks one status line in priority order: VR off, then panel not running, then running
        /// with its frame size and frame rate. It also updates the start button, the mouse button's
        /// text and the placement note.
        /// </summary>
        private void RefreshStatus()
        {
            string line;
            var color = FgDim;
            if (!_vr.Enabled) line = "VR is off. Turn it on under Settings > VR Headset, then this panel shows in DCS or MSFS.";
            else if (!_vr.IsPanelRunning(_id))
                line = _vr.GetPanel(_id).Enabled ? "Not running. Start the panel (or select its profile) and it goes to the headset." : "Not in the headset: tick Show in VR.";
            else
            {
                int fps = _vr.PanelFps(_id);
                // The frame size is computed from the panel settings and this dialog's canvas
                // dimensions.
                var (w, h) = _vr.GetPanel(_id).FrameSize(_canvasW, _canvasH);
                line = fps > 0 ? $"In the headset: {w}x{h}, {fps} frames a second." : $"In the headset: {w}x{h}, waiting for the first frame.";
                // The line turns green only when the panel is running and there is no problem
                // text.
                if (_vr.Problem.Length > 0) line += " " + _vr.Problem; else color = ThemePalette.Fg(0x4C, 0xAF, 0x50);
            }
            // This adds the problem text in the not-running case. The Contains check avoids
            // repeating it after the running branch has already added it.
            if (_vr.Enabled && _vr.Problem.Length > 0 && !line.Contains(_vr.Problem)) line += " " + _vr.Problem;
            _status.Text = line; _status.Foreground = color;
            _btnStart.Visibility = _vr.IsPanelRunning(_id) ? Visibility.Collapsed : Visibility.Visible;
            _btnMouse.Content = _vr.MouseOn ? "Mouse back to the sim" : "Mouse on panel";
            _note.Text = _vr.PlaceNote;
        }

        // ------------------------------------------------------------------ helpers

        private void AddSlider(Grid grid, string label, Slider slider, TextBlock value, double min, double max,
            double step, string unit, string tip, Action<VrPanelSettings, double> apply)
        {
            // Each call adds a new row, and the row index is the count before adding. For example,
            // the fourth call fills row 3.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = label, Foreground = Fg, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, ToolTip = tip };
            Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0); grid.Children.Add(lbl);

            // A step of 1 with snapping keeps values whole. Page keys move 10 steps, so 10 cm or
            // 10 degrees.
            slider.Minimum = min; slider.Maximum = max; slider.SmallChange = step; slider.LargeChange = step * 10;
            slider.TickFrequency = step; slider.IsSnapToTickEnabled = true;
            slider.Margin = new Thickness(0, 3, 8, 3); slider.VerticalAlignment = VerticalAlignment.Center; slider.ToolTip = tip;
            // This also fires while loading. The label still updates there, but Change discards
            // the edit.
            slider.ValueChanged += (_, e) =>
            {
                value.Text = $"{e.NewValue:0}{(unit == "°" ? "" : " ")}{unit}";
                // The new value is copied into a local variable before it is captured in the edit
                // lambda.
                double v = e.NewValue;
                Change(p => apply(p, v));
            };
            Grid.SetRow(slider, row); Grid.SetColumn(slider, 1); grid.Children.Add(slider);

            value.Foreground = FgDim; value.FontSize = 12; value.VerticalAlignment = VerticalAlignment.Center;
            value.TextAlignment = TextAlignment.Right;
            Grid.SetRow(value, row); Grid.SetColumn(value, 2); grid.Children.Add(value);
        }

        /// <summary>
        /// Builds a small dimmed caption that sits to the left of a combo box.
        /// </summary>
        private static TextBlock Lbl(string text) => new() { Text = text, Foreground = FgDim, FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };

        /// <summary>
        /// Primary buttons use the accent colour with white text. All others use a dark grey
        /// background and the normal text colour.
        /// </summary>
        private static Button MakeButton(string text, bool isPrimary) => new()
        {
            Content = text, MinWidth = 70, Height = 28, Margin = new Thickness(0, 2, 6, 2),
            Background = isPrimary ? Accent : ThemePalette.Bg(48, 48, 48),
            Foreground = isPrimary ? Brushes.White : Fg,
            BorderBrush = isPrimary ? Accent : Line, BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, Padding = new Thickness(12, 2, 12, 2)
        };
    }
}
