/*
 * Shows a WPF window for picking a color on a saturation/value square and a hue bar, by typing it
 * into a text box, or from preset swatches. The mouse handlers and SetFromHex write the shared
 * fields _hue, _sat and _val and then call UpdateFromHsv. That method rewrites the hex box,
 * redraws the markers and the New preview through UpdateVisuals, and raises ColorChanged. Text
 * typed into the box is parsed back into HSV by TxtHex_Changed, and _suppressHexUpdate keeps text
 * the code writes itself from being parsed a second time. OK stores the trimmed box text in
 * SelectedHex, while the Old preview keeps showing the constructor's starting color.
 */
using HangarControl.Helpers;

namespace HangarControl.Views
{
    /// <summary>
    /// 256x256 HSV color picker with hue bar + live preview + hex input.
    /// x-axis = saturation, y-axis (inverted) = brightness, right bar = hue
    /// 0-360. Hex textbox syncs bidirectionally. Theme-aware chrome.
    /// </summary>
    public class ColorPickerDialog : System.Windows.Window
    {
        /// <summary>
        /// Side length in pixels of the saturation/value square; the hue bar uses the same height,
        /// so both map mouse Y over 0..256.
        /// </summary>
        private const int SV_SIZE = 256;
        private const int HUE_BAR_W = 24;

        // State
        private double _hue; // 0-360

        /// <summary>
        /// Set while code assigns _txtHex.Text so that TxtHex_Changed returns at once instead of
        /// re-parsing the value just produced from HSV.
        /// </summary>
        private bool _suppressHexUpdate;

        // UI
        private readonly System.Windows.Controls.Canvas _svCanvas;
        private readonly System.Windows.Shapes.Rectangle _svHueFill;
        private readonly System.Windows.Shapes.Ellipse _svMarker;
        private readonly System.Windows.Controls.Canvas _hueCanvas;
        private readonly System.Windows.Shapes.Rectangle _hueMarker;
        private readonly System.Windows.Controls.Border _previewOld;
        private readonly System.Windows.Controls.Border _previewNew;
        private readonly System.Windows.Controls.TextBox _txtHex;
        /// <summary>
        /// Filled only by the OK button, so it stays null after Cancel or closing the window.
        /// </summary>
        public string? SelectedHex { get; private set; }

        /// <summary>
        /// Receives "#RRGGBB" from UpdateFromHsv or the literal "transparent" from the transparent
        /// swatch. It is a public field, so it can only be attached after construction and misses
        /// the call the constructor makes.
        /// </summary>
        public System.Action<string>? ColorChanged;

        // Theme-aware brushes
        private static System.Windows.Media.SolidColorBrush BgWindow =>
            Helpers.ThemePalette.Bg(13, 13, 13);
        /// <summary>
        /// These brushes are properties, so ThemePalette is asked again on every access rather than
        /// once per type.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush BgInput =>
            Helpers.ThemePalette.Bg(26, 26, 26);
        private static System.Windows.Media.SolidColorBrush BdInput =>
            Helpers.ThemePalette.Line(58, 58, 58);
        private static System.Windows.Media.SolidColorBrush FgNormal =>
            Helpers.ThemePalette.Fg(220);
        private static System.Windows.Media.SolidColorBrush FgDim =>
            Helpers.ThemePalette.Fg(136);
        private static readonly System.Windows.Media.SolidColorBrush AccentBrush = new(
            System.Windows.Media.Color.FromRgb(0xC0, 0x40, 0x00));

        /// <summary>
        /// Together with _hue's default of 0, this means that with no usable starting color the New
        /// preview opens as pure red, #FF0000.
        /// </summary>
        private double _sat = 1, _val = 1;

        /// <summary>
        /// Builds the whole visual tree in code, then loads initialHex into HSV and renders once. A
        /// null owner leaves the window unowned, so CenterOwner has nothing to centre on.
        /// </summary>
        public ColorPickerDialog(string initialHex, System.Windows.Window owner)
        {
            Title = "Color Picker";
            Width = 550;
            Height = 480;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            Background = BgWindow;
            Foreground = FgNormal;
            if (owner != null)
                Owner = owner;

            // The style is applied after Background and Foreground are set locally, and in WPF
            // local values win over style setters, so the style cannot replace those two.
            if (System.Windows.Application.Current.TryFindResource("App.ChromeDialogStyle") is System.Windows.Style dialogStyle)
                Style = dialogStyle;

            // Main layout
            var outer = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(16), LastChildFill = true };

            // The window is fixed at 550x480 with NoResize, so this viewer lets taller content
            // scroll vertically instead of being cut off.
            var canvasPanel = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            };

            // Inner: canvas + hue bar side by side
            var content = new System.Windows.Controls.StackPanel();
            var canvasRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 12) };

            // SV Canvas
            var svBorder = new System.Windows.Controls.Border { BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(2), ClipToBounds = true };
            // Mouse positions are read relative to this canvas, so X and Y run over 0..SV_SIZE
            // before clamping.
            _svCanvas = new System.Windows.Controls.Canvas { Width = SV_SIZE, Height = SV_SIZE, ClipToBounds = true, Cursor = System.Windows.Input.Cursors.Cross };
            // Pure hue fill, overlaid with gradients below
            _svHueFill = new System.Windows.Shapes.Rectangle { Width = SV_SIZE, Height = SV_SIZE };
            // The layers stack in insertion order: the pure hue goes at the bottom, then a white
            // fade from left to right that lowers saturation, then a black fade from top to bottom
            // that lowers brightness.
            _svCanvas.Children.Add(_svHueFill);
            // Overlay: white -> transparent (left to right)
            var whiteOverlay = new System.Windows.Shapes.Rectangle { Width = SV_SIZE, Height = SV_SIZE, Fill = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Colors.White, System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0) };
            _svCanvas.Children.Add(whiteOverlay);
            // Overlay: transparent -> black (top to bottom)
            var blackOverlay = new System.Windows.Shapes.Rectangle { Width = SV_SIZE, Height = SV_SIZE, Fill = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), System.Windows.Media.Colors.Black, 90) };
            _svCanvas.Children.Add(blackOverlay);

            // The marker ignores hit testing so that clicks on it still reach the canvas handlers
            // underneath.
            _svMarker = new System.Windows.Shapes.Ellipse { Width = 14, Height = 14, Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2, Fill = System.Windows.Media.Brushes.Transparent, IsHitTestVisible = false };
            _svCanvas.Children.Add(_svMarker);

            // The button-down handler captures the mouse and the button-up handler releases it, so
            // a drag that leaves the square keeps updating with clamped values.
            _svCanvas.MouseLeftButtonDown += SvCanvas_MouseDown;
            _svCanvas.MouseMove += SvCanvas_MouseMove;
            _svCanvas.MouseLeftButtonUp += (_, __) => _svCanvas.ReleaseMouseCapture();
            svBorder.Child = _svCanvas;

            canvasRow.Children.Add(svBorder);
            // An empty 10-pixel element acts as a spacer between the square and the hue bar.
            canvasRow.Children.Add(new System.Windows.FrameworkElement { Width = 10 });

            // Hue bar
            var hueBorder = new System.Windows.Controls.Border { BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(2), ClipToBounds = true };
            // Top-to-bottom position maps to hue 0..360, matching the gradient stops below, which
            // place red at both ends.
            _hueCanvas = new System.Windows.Controls.Canvas { Width = HUE_BAR_W, Height = SV_SIZE, ClipToBounds = true, Cursor = System.Windows.Input.Cursors.Hand };
            // Hue rainbow, topmost = hue 0 = red
            var hueGrad = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(0, 1),
                GradientStops =
                {
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 0, 0), 0.0),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 255, 0), 1.0/6),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(0, 255, 0), 2.0/6),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(0, 255, 255), 3.0/6),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(0, 0, 255), 4.0/6),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 0, 255), 5.0/6),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 0, 0), 1.0),
                }
            };
            var hueFillRect = new System.Windows.Shapes.Rectangle { Width = HUE_BAR_W, Height = SV_SIZE, Fill = hueGrad };
            _hueCanvas.Children.Add(hueFillRect);
            // The marker is 4 pixels high, and UpdateVisuals offsets its Top by -2 so that it is
            // centred on the current hue row.
            _hueMarker = new System.Windows.Shapes.Rectangle { Width = HUE_BAR_W + 4, Height = 4, Fill = System.Windows.Media.Brushes.Transparent, Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2, IsHitTestVisible = false };
            System.Windows.Controls.Canvas.SetLeft(_hueMarker, -2);
            _hueCanvas.Children.Add(_hueMarker);

            _hueCanvas.MouseLeftButtonDown += HueCanvas_MouseDown;
            _hueCanvas.MouseMove += HueCanvas_MouseMove;
            _hueCanvas.MouseLeftButtonUp += (_, __) => _hueCanvas.ReleaseMouseCapture();
            hueBorder.Child = _hueCanvas;
            canvasRow.Children.Add(hueBorder);

            content.Children.Add(canvasRow);

            // Preview + hex
            var previewHexRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            // Old preview
            previewHexRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Old:",
                Foreground = FgDim,
                FontSize = 11,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 4, 0),
            });
            // Gets its background once, in the constructor's final block, and is never changed
            // afterwards.
            _previewOld = new System.Windows.Controls.Border { Width = 36, Height = 28, CornerRadius = new System.Windows.CornerRadius(3), BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(0, 0, 14, 0) };
            previewHexRow.Children.Add(_previewOld);

            // New preview
            previewHexRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "New:",
                Foreground = FgDim,
                FontSize = 11,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 4, 0),
            });
            _previewNew = new System.Windows.Controls.Border { Width = 36, Height = 28, CornerRadius = new System.Windows.CornerRadius(3), BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(0, 0, 14, 0) };
            previewHexRow.Children.Add(_previewNew);

            // Hex input
            previewHexRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Hex:",
                Foreground = FgDim,
                FontSize = 11,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 4, 0),
            });
            _txtHex = new System.Windows.Controls.TextBox
            {
                Width = 80,
                Background = BgInput,
                Foreground = FgNormal,
                BorderBrush = BdInput,
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(4, 2, 4, 2),
                CaretBrush = FgNormal,
                FontSize = 13,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // Fires on every keystroke and also on code assignments, which is why
            // _suppressHexUpdate exists.
            _txtHex.TextChanged += TxtHex_Changed;
            previewHexRow.Children.Add(_txtHex);

            content.Children.Add(previewHexRow);

            // Presets
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = "Presets", Foreground = FgDim, FontSize = 11, Margin = new System.Windows.Thickness(0, 0, 0, 4) });

            // The transparent swatch is added first and the parsed hex colors after it, in array
            // order.
            var presets = new System.Windows.Controls.WrapPanel
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 14),
                Orientation = System.Windows.Controls.Orientation.Horizontal,
            };
            // Transparent preset
            var transparentSwatch = new System.Windows.Controls.Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new System.Windows.CornerRadius(2),
                Margin = new System.Windows.Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = BdInput,
                BorderThickness = new System.Windows.Thickness(1),
                Background = new System.Windows.Media.DrawingBrush { TileMode = System.Windows.Media.TileMode.Tile, Viewport = new System.Windows.Rect(0, 0, 10, 10), ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute, Drawing = new System.Windows.Media.DrawingGroup { Children = { new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.White, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 10, 10))), new System.Windows.Media.GeometryDrawing(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC)), null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 5, 5))), new System.Windows.Media.GeometryDrawing(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC)), null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(5, 5, 5, 5))) } } },
                ToolTip = "Transparent / No Color",
            };
            // Writes the text under suppression, so the HSV fields and markers keep their old
            // values and only the New preview and ColorChanged see "transparent". OK then returns
            // "transparent", unless a later drag or swatch overwrites the box.
            transparentSwatch.MouseLeftButtonDown += (_, __) => { _suppressHexUpdate = true; _txtHex.Text = "transparent"; _suppressHexUpdate = false; _previewNew.Background = System.Windows.Media.Brushes.Transparent; ColorChanged?.Invoke("transparent"); };
            presets.Children.Add(transparentSwatch);
            string[] presetColors =
            {
                "#000000","#111111","#1A1A1A","#2D2D30","#444444","#666666","#888888","#AAAAAA","#CCCCCC","#FFFFFF",
                "#C04000","#FF4400","#FF0000","#CC0000","#880000","#FF6600","#FFAA00","#FFFF00","#00FF00","#00CC00",
                "#008800","#004400","#00CCCC","#0088CC","#0044CC","#0000FF","#8800CC","#CC00CC","#FF00FF","#FF6699",
            };
            foreach (var hex in presetColors)
            {
                System.Windows.Media.Color col;
                // A string that ColorConverter cannot parse is skipped, so it produces no swatch
                // rather than an exception.
                try { col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
                catch { continue; }
                var swatch = new System.Windows.Controls.Border
                {
                    Width = 20,
                    Height = 20,
                    Background = new System.Windows.Media.SolidColorBrush(col),
                    CornerRadius = new System.Windows.CornerRadius(2),
                    Margin = new System.Windows.Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderBrush = BdInput,
                    BorderThickness = new System.Windows.Thickness(1),
                };
                // The lambda captures each loop's own hex string, because C# foreach variables are
                // scoped per iteration.
                swatch.MouseLeftButtonDown += (_, __) => SetFromHex(hex);
                presets.Children.Add(swatch);
            }

            content.Children.Add(presets);
            canvasPanel.Content = content;

            // OK / Cancel
            var buttonRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            // The button row is docked to the bottom and added before the scroll viewer. With
            // LastChildFill set, the viewer added last fills the remaining space above the
            // buttons.
            System.Windows.Controls.DockPanel.SetDock(buttonRow, System.Windows.Controls.Dock.Bottom);
            outer.Children.Add(buttonRow);
            var okBtn = new System.Windows.Controls.Button { Content = "OK", MinWidth = 70, Height = 28, Margin = new System.Windows.Thickness(0, 0, 4, 0), Background = AccentBrush, Foreground = System.Windows.Media.Brushes.White, BorderBrush = AccentBrush, BorderThickness = new System.Windows.Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, Padding = new System.Windows.Thickness(12, 2, 12, 2) };
            // Setting DialogResult is only valid when the window was opened with ShowDialog. The
            // saved value is the box's text, not a value rebuilt from HSV.
            okBtn.Click += (_, __) => { SelectedHex = _txtHex.Text.Trim(); DialogResult = true; Close(); };
            var cancelBtn = new System.Windows.Controls.Button { Content = "Cancel", MinWidth = 70, Height = 28, Background = Helpers.ThemePalette.Bg(48, 48, 48), Foreground = FgNormal, BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, Padding = new System.Windows.Thickness(12, 2, 12, 2) };
            cancelBtn.Click += (_, __) => { DialogResult = false; Close(); };
            buttonRow.Children.Add(okBtn);
            buttonRow.Children.Add(cancelBtn);

            outer.Children.Add(canvasPanel);
            Content = outer;

            // Set initial colors
            if (!string.IsNullOrWhiteSpace(initialHex))
            {
                try
                {
                    // ColorConverter also accepts named colors and #ARGB forms. RgbToHsv ignores
                    // alpha, so a semi-transparent start turns opaque in the New color.
                    var initCol = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(initialHex);
                    _previewOld.Background = new System.Windows.Media.SolidColorBrush(initCol);
                    // A parse failure leaves the HSV fields at their defaults, red at full
                    // saturation and brightness, while the Old preview shows white.
                    RgbToHsv(initCol.R, initCol.G, initCol.B, out _hue, out _sat, out _val);
                }
                catch { _previewOld.Background = System.Windows.Media.Brushes.White; }
            }
            else
            {
                _previewOld.Background = System.Windows.Media.Brushes.White;
            }

            // Renders the first state and writes normalized text into the box, so "#abc" or "red"
            // appears as "#AABBCC" or "#FF0000". The ColorChanged call inside reaches no handler
            // at this point.
            UpdateFromHsv();
        }

        private void SvCanvas_MouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _svCanvas.CaptureMouse();
            // Handles a single click as well as the start of a drag, updating the color at the
            // press point.
            UpdateSvFromMouse(Services.Remote.RemotePointer.GetPosition(e, _svCanvas));
        }
        private void SvCanvas_MouseMove(object? sender, System.Windows.Input.MouseEventArgs e)
        {
            // Moves without the left button held are ignored, so hovering never changes the color.
            if (!Services.Remote.RemotePointer.IsLeftDown(e)) return;
            UpdateSvFromMouse(Services.Remote.RemotePointer.GetPosition(e, _svCanvas));
        }

        private void UpdateSvFromMouse(System.Windows.Point pos)
        {
            // The Y axis is inverted so the top edge is full brightness. For example, the point
            // (128, 64) gives saturation 0.5 and value 1 - 0.25 = 0.75.
            _sat = System.Math.Clamp(pos.X / SV_SIZE, 0, 1);
            _val = System.Math.Clamp(1 - (pos.Y / SV_SIZE), 0, 1);
            UpdateFromHsv();
        }

        private void HueCanvas_MouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _hueCanvas.CaptureMouse();
            UpdateHueFromMouse(Services.Remote.RemotePointer.GetPosition(e, _hueCanvas));
        }
        private void HueCanvas_MouseMove(object? sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!Services.Remote.RemotePointer.IsLeftDown(e)) return;
            UpdateHueFromMouse(Services.Remote.RemotePointer.GetPosition(e, _hueCanvas));
        }

        private void UpdateHueFromMouse(System.Windows.Point pos)
        {
            // For example, Y=128 gives hue 180, which is cyan. Y at or below 256 clamps to 360,
            // which HsvToRgb renders as red, the same as 0.
            _hue = System.Math.Clamp(pos.Y / SV_SIZE * 360, 0, 360);
            UpdateFromHsv();
        }

        private void TxtHex_Changed(object? sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Text written by UpdateFromHsv or the transparent swatch is skipped here.
            if (_suppressHexUpdate) return;
            try
            {
                // Partial input such as "#12" fails to parse and is ignored by the empty catch, so
                // typing can pass through invalid states.
                var col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_txtHex.Text.Trim());
                RgbToHsv(col.R, col.G, col.B, out _hue, out _sat, out _val);
                _suppressHexUpdate = true;
                // Only the visuals are refreshed. The typed text is not rewritten, so the caret
                // stays put, and ColorChanged is not raised for typed input.
                UpdateVisuals();
                _suppressHexUpdate = false;
            }
            catch { }
        }

        /// <summary>
        /// Used by the preset swatches. Unlike typing, this path goes through UpdateFromHsv, so it
        /// rewrites the box and raises ColorChanged.
        /// </summary>
        private void SetFromHex(string hex)
        {
            try
            {
                var col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                RgbToHsv(col.R, col.G, col.B, out _hue, out _sat, out _val);
                UpdateFromHsv();
            }
            catch { }
        }

        private void UpdateFromHsv()
        {
            HsvToRgb(_hue, _sat, _val, out byte r, out byte g, out byte b);
            // Because the text is rebuilt from HSV, it always has the uppercase "#RRGGBB" form.
            var hex = $"#{r:X2}{g:X2}{b:X2}";
            _suppressHexUpdate = true;
            _txtHex.Text = hex;
            _suppressHexUpdate = false;
            UpdateVisuals();
            ColorChanged?.Invoke(hex);
        }

        private void UpdateVisuals()
        {
            // Update SV background to pure hue
            HsvToRgb(_hue, 1, 1, out byte hr, out byte hg, out byte hb);
            // The square's base layer always shows the hue at full saturation and brightness, and
            // the overlays supply the S and V shading.
            _svHueFill.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(hr, hg, hb));

            // Move markers
            System.Windows.Controls.Canvas.SetLeft(_svMarker, _sat * SV_SIZE - 7);
            // The 14-pixel ellipse is shifted by half its size (7) so that its centre sits on the
            // selected point.
            System.Windows.Controls.Canvas.SetTop(_svMarker, (1 - _val) * SV_SIZE - 7);
            System.Windows.Controls.Canvas.SetTop(_hueMarker, _hue / 360 * SV_SIZE - 2);

            // Update preview
            HsvToRgb(_hue, _sat, _val, out byte ar, out byte ag, out byte ab);
            // The preview is computed again from HSV rather than from the hex text, so it also
            // follows typed input that never reaches the box through code.
            _previewNew.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(ar, ag, ab));
        }

        // ── HSV <-> RGB conversion ──

        private static void HsvToRgb(double h, double s, double v, out byte r, out byte g, out byte b)
        {
            // h=0-360, s=0-1, v=0-1
            var c = v * s;
            // x is the second-largest channel within a 60-degree sector. For example, h=30, s=1,
            // v=1 gives c=1 and x = 1 - |0.5 - 1| = 0.5.
            var x = c * (1 - System.Math.Abs(((h / 60) % 2) - 1));
            // m lifts all three channels to account for brightness; for fully saturated input it
            // is 0.
            var m = v - c;
            double r1, g1, b1;
            // Each branch covers a 60-degree sector. Hue 360 falls into the last branch, where x
            // is 0, so it yields pure red like hue 0.
            if (h < 60) { r1 = c; g1 = x; b1 = 0; }
            else if (h < 120) { r1 = x; g1 = c; b1 = 0; }
            else if (h < 180) { r1 = 0; g1 = c; b1 = x; }
            else if (h < 240) { r1 = 0; g1 = x; b1 = c; }
            else if (h < 300) { r1 = x; g1 = 0; b1 = c; }
            else { r1 = c; g1 = 0; b1 = x; }
            // Adding 0.5 before the int cast rounds to the nearest value. Continuing h=30: g =
            // 0.5*255 + 0.5 = 128, giving #FF8000.
            r = (byte)System.Math.Clamp((int)((r1 + m) * 255 + 0.5), 0, 255);
            g = (byte)System.Math.Clamp((int)((g1 + m) * 255 + 0.5), 0, 255);
            b = (byte)System.Math.Clamp((int)((b1 + m) * 255 + 0.5), 0, 255);
        }

        private static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
        {
            // The channels are scaled to 0..1 so that V is simply the largest one.
            double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
            double max = System.Math.Max(rd, System.Math.Max(gd, bd));
            double min = System.Math.Min(rd, System.Math.Min(gd, bd));
            double delta = max - min;
            v = max;
            // Black (max 0) gets saturation 0 to avoid dividing by zero. Greys likewise end up
            // with delta 0, so both h and s are 0.
            s = max == 0 ? 0 : delta / max;
            // Ties are settled in red, green, blue order. For #C04000, max is red (0.753) and
            // delta is 0.753, so h = 60 * (0.251 / 0.753) = 20, s = 1 and v = 0.753.
            if (delta == 0) h = 0;
            else if (max == rd) h = 60 * (((gd - bd) / delta) % 6);
            else if (max == gd) h = 60 * (((bd - rd) / delta) + 2);
            else h = 60 * (((rd - gd) / delta) + 4);
            // C#'s % keeps the sign of its left operand, so when blue exceeds green in the red
            // sector h comes out negative. For #FF00FF, 60 * (-1 % 6) = -60 becomes 300.
            if (h < 0) h += 360;
        }
    }
}
