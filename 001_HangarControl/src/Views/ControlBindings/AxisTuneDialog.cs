/*
 * Edits the response tuning of one controller axis and saves it as a single axis binding. When the
 * window loads, it reads the stored binding for this device and axis, or copies one from a peer
 * device, and fills the sliders, flat rows, toggle and reverser fields from it. ApplyMapping turns
 * the current slider values into an output value; RedrawCurve samples it across the plot, and a 50
 * ms timer runs PollDevice to move a dot along the curve from the live axis. Slider handlers, flat
 * rows, save and copy/paste all read and write the shared _flatRows list and slider values. On OK,
 * every field is written back into _binding before the store saves it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Per‑axis deadzone editor for one controller axis.
    /// All slider values are percentages (0..100). Saves only that axis.
    /// </summary>
    public partial class AxisBindDialog : Window
    {
        /// <summary>
        /// Store used both to load this axis's binding and any peer bindings, and to save the
        /// result on OK.
        /// </summary>
        private readonly AxisBindingStore _axisStore = new AxisBindingStore();
        /// <summary>
        /// Device read for the live dot; Guid.Empty means no DirectInput reader is opened.
        /// </summary>
        private readonly Guid _physicalDeviceId;
        /// <summary>
        /// Key under which the binding is loaded and saved; it can differ from the physical device.
        /// </summary>
        private readonly Guid _storeDeviceId;
        /// <summary>
        /// Axis index into the polled Axes array; a negative value disables live polling.
        /// </summary>
        private readonly int _sourceIndex;
        /// <summary>
        /// Replaced in the Loaded handler before any code reads it.
        /// </summary>
        private AxisBindingStore.AxisBinding _binding = null!;
        private DirectInputReader? _reader;
        /// <summary>
        /// The Tick handler polls the device, so the dot updates about 20 times a second.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
        /// <summary>
        /// While true, Any_ValueChanged and Any_FlagChanged return at once, so bulk slider updates
        /// do not redraw or resync after each single change.
        /// </summary>
        private bool _suppressEvents;
        /// <summary>
        /// Last plot size from Plot_SizeChanged; both stay 0 until the first resize, and the
        /// drawing methods skip work until then.
        /// </summary>
        private double _plotW, _plotH;

        /// <summary>One row in the flats sub‑panel: a slider pair (Center + Width) + remove button + value labels.</summary>
        private sealed class FlatRow
        {
            /// <summary>
            /// Outer border that is added to FlatsList; removing a row removes this element.
            /// </summary>
            public required Border Container { get; set; }
            /// <summary>
            /// Centre of the band in percent of the axis (0..100); ApplyMapping and save read it
            /// directly.
            /// </summary>
            public required Slider CenterSlider { get; set; }
            /// <summary>
            /// Full width of the band in percent; the overlay spans centre ± half of it.
            /// </summary>
            public required Slider WidthSlider { get; set; }
            public required TextBox CenterLabel { get; set; }
            public required TextBox WidthLabel { get; set; }
        }

        /// <summary>
        /// Live list of flat rows in display order; ApplyMapping, save, copy and the overlays all
        /// read from it.
        /// </summary>
        private readonly List<FlatRow> _flatRows = new List<FlatRow>();
        /// <summary>
        /// Overlay rectangles currently on the plot, kept so the next redraw can remove exactly
        /// these.
        /// </summary>
        private readonly List<Rectangle> _flatPreviewRects = new List<Rectangle>();

        /// <summary>
        /// Starts in Detecting; PollDevice switches it once, after enough samples, to Centered or
        /// Slider.
        /// </summary>
        private AxisMode _mode = AxisMode.Detecting;
        /// <summary>
        /// Samples taken while detecting; the mode is chosen on the 16th sample.
        /// </summary>
        private int _detectCount;
        /// <summary>
        /// Count of negative raw readings; once it is above zero, every later reading is treated as
        /// signed.
        /// </summary>
        private int _sawNegative;
        /// <summary>
        /// Count of readings that fell strictly between 0.45 and 0.55 after scaling.
        /// </summary>
        private int _sawNearMid;

        /// <summary>
        /// Devices bound to the same action group. When this device has no row of its own,
        /// the first of these with a row provides default tuning values.
        /// </summary>
        private readonly IReadOnlyList<Guid> _inheritedScopedIds;

        // --- Toggle binding (keyboard chord or physical button). ---
        private string? _toggleKeyboardChord;
        /// <summary>
        /// Button-based toggle; it is set together with _toggleButtonIndex, and both are cleared
        /// when a keyboard chord is bound.
        /// </summary>
        private Guid? _toggleDeviceId;
        private int? _toggleButtonIndex;

        // --- Reverser: a physical button plus the ReverserMaxPercent cap. ---
        private Guid? _reverserDeviceId;
        /// <summary>
        /// Set only from a controller button; keyboard picks are rejected.
        /// </summary>
        private int? _reverserButtonIndex;

        /// <param name="physicalDeviceId">Device whose axis we read via DirectInput (hardware only).</param>
        /// <param name="storeDeviceId">Key for saving the binding — DirectInput GUID for a raw‑only axis, or a virtual profile GUID when bound.</param>
        /// <param name="inheritedScopedIds">Other devices in the same action group; used for defaults when this device has no per‑axis row yet.</param>
        public AxisBindDialog(Guid physicalDeviceId, Guid storeDeviceId, int sourceIndex, string axisLabel, string deviceName,
            IReadOnlyList<Guid>? inheritedScopedIds = null)
        {
            // The named controls come from the markup after this call, so fields that hold them
            // are not touched before it.
            InitializeComponent();
            _physicalDeviceId = physicalDeviceId;
            _storeDeviceId = storeDeviceId;
            _sourceIndex = sourceIndex;
            // An empty array lets the Loaded handler loop over peers without a null check.
            _inheritedScopedIds = inheritedScopedIds ?? Array.Empty<Guid>();
            Title = "Axis Tune — " + axisLabel + " — " + deviceName;
            Loaded += AxisTuneDialog_Loaded;
            Unloaded += AxisTuneDialog_Unloaded;
            // The timer is started only at the end of the Loaded handler, so no poll runs before
            // the sliders hold the loaded values.
            _timer.Tick += (_, __) => PollDevice();
        }

        /// <inheritdoc cref="AxisBindDialog(Guid, Guid, int, string, string, IReadOnlyList{Guid})"/>
        public AxisBindDialog(Guid deviceId, int sourceIndex, string deviceName, string axisLabel)
            : this(deviceId, deviceId, sourceIndex, axisLabel, deviceName, null) { }

        /// <summary>
        /// Without a device or axis index, PollDevice returns at once and only the curve is shown.
        /// </summary>
        public AxisBindDialog(string deviceName, string axisLabel)
            : this(Guid.Empty, Guid.Empty, -1, axisLabel, deviceName, null) { }

        /// <summary>
        /// Builds _binding as an untuned default, replaces it with this axis's own row or a copy of
        /// a peer's, then pushes the values into the controls, opens the reader and starts polling.
        /// </summary>
        private void AxisTuneDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Default used when neither this device nor any peer has a row: no invert and zero
            // deadzones.
            _binding = new AxisBindingStore.AxisBinding
            {
                DeviceId = _storeDeviceId,
                SourceIndex = _sourceIndex,
                Invert = false,
                DeadZoneMinPct = 0,
                DeadZoneMaxPct = 0,
            };

            // Any exception while loading leaves the controls as far as they had been filled; the
            // reader and timer below still start.
            try
            {
                // A row stored for this exact device and axis always wins over inherited ones.
                var own = _axisStore.Load(_storeDeviceId, _sourceIndex);
                if (own != null)
                {
                    _binding = own;
                }
                else
                {
                    // Peers are tried in list order; the first peer that has a row decides the
                    // outcome.
                    foreach (var sid in _inheritedScopedIds)
                    {
                        var peer = _axisStore.Load(sid, _sourceIndex);
                        if (peer == null)
                        {
                            continue;
                        }

                        // A cleared peer row ends the search, so this axis keeps the untuned
                        // defaults and does not look further down the list.
                        if (peer.Cleared)
                        {
                            break;
                        }

                        // Round-tripping through JSON gives a separate object, so later edits here
                        // do not change the peer's loaded binding.
                        string json = JsonSerializer.Serialize(peer);
                        var clone = JsonSerializer.Deserialize<AxisBindingStore.AxisBinding>(json);
                        if (clone == null)
                        {
                            break;
                        }

                        // The copy is retargeted and un-cleared so that saving writes a row for
                        // this device, not the peer.
                        clone.DeviceId = _storeDeviceId;
                        clone.SourceIndex = _sourceIndex;
                        clone.Cleared = false;
                        _binding = clone;
                        break;
                    }
                }

                LoadToggleBinding();
                LoadReverser();

                if (ChkInvert != null)
                {
                    ChkInvert.IsChecked = _binding.Invert;
                }

                var b = _binding;
                // When IsSlider was never stored, unequal bottom and top deadzones imply a slider;
                // for example, 5 and 10 give slider, and 5 and 5 give centered.
                bool slider = b.IsSlider ?? !NearlyEqual(b.DeadZoneMinPct, b.DeadZoneMaxPct);
                if (ChkSlider != null)
                {
                    ChkSlider.IsChecked = slider;
                }

                UpdateAxisTypeText();

                double dMain;
                double dTop = 0;
                if (slider)
                {
                    (dMain, dTop) = AxisBindingStore.SliderDeadZones(b);
                }
                else
                {
                    // A centered axis has one symmetric deadzone; the larger of the two stored
                    // values is shown.
                    dMain = Math.Max(b.DeadZoneMinPct, b.DeadZoneMaxPct);
                    if (NearlyEqual(b.DeadZoneMinPct, 0) && NearlyEqual(b.DeadZoneMaxPct, 0))
                    {
                        dMain = 0;
                    }
                }

                // Suppress handlers while several sliders change, so each change does not redraw a
                // half-loaded curve.
                _suppressEvents = true;
                try
                {
                    if (SldDead != null)
                    {
                        // Clamped by hand to the slider's own range so the shown value is the one
                        // that would be saved.
                        if (dMain < SldDead.Minimum)
                        {
                            dMain = SldDead.Minimum;
                        }

                        if (dMain > SldDead.Maximum)
                        {
                            dMain = SldDead.Maximum;
                        }

                        SldDead.Value = dMain;

                        if (SldDeadTop != null)
                        {
                            SldDeadTop.Value = Math.Clamp(dTop, SldDeadTop.Minimum, SldDeadTop.Maximum);
                        }

                        if (SldSatX != null)
                        {
                            SldSatX.Value = Math.Clamp(_binding.SaturationXPercent, 0, 100);
                        }

                        if (SldSatY != null)
                        {
                            SldSatY.Value = Math.Clamp(_binding.SaturationYPercent, 0, 100);
                        }

                        if (SldCurve != null)
                        {
                            SldCurve.Value = Math.Clamp(_binding.CurvaturePercent, 0, 100);
                        }

                        if (SldNeutral != null)
                        {
                            // A missing or non-positive neutral point falls back to 50, the
                            // centre.
                            double n = _binding.NeutralZonePercent ?? 50.0;
                            if (n <= 0)
                            {
                                n = 50;
                            }

                            SldNeutral.Value = Math.Clamp(n, 0, 100);
                        }
                    }

                    // The text boxes are filled once here, since the suppressed handlers did not
                    // do it.
                    SyncBoxesFromSliders();
                }
                finally
                {
                    _suppressEvents = false;
                }

                // Flats and the axis event load after the sliders, outside the suppression block.
                LoadFlatsFromBinding();
                LoadAxisEvent();
            }
            catch
            {
                /* keep defaults if JSON is unavailable */
            }

            // A reader is opened only for a real device; if opening fails or throws, _reader stays
            // null and PollDevice falls back to TryGetExternalAxisValue.
            if (_physicalDeviceId != Guid.Empty)
            {
                try
                {
                    _reader = new DirectInputReader(_physicalDeviceId);
                    // DirectInput needs a window handle, which exists once the window has loaded.
                    IntPtr h = new WindowInteropHelper(this).Handle;
                    if (!_reader.TryOpen(h, out _))
                    {
                        _reader.Dispose();
                        _reader = null;
                    }
                }
                catch
                {
                    _reader = null;
                }
            }

            _timer.Start();
            // Draws the loaded curve now, if the plot size is already known; otherwise
            // Plot_SizeChanged draws it.
            RedrawCurve();
        }

        /// <summary>
        /// Tolerance of 0.0001 so stored percentages that differ only by rounding still count as
        /// equal.
        /// </summary>
        private static bool NearlyEqual(double a, double b)
        {
            return Math.Abs(a - b) < 0.0001;
        }

        /// <summary>
        /// Parametric sigmoid: `s = x^E / (x^E + (1-x)^E)` with `E = 2^((K - 50) / 25)`.
        /// K below 50 softens the response near center; K above 50 makes it steeper there.
        /// </summary>
        private static double ParametricSigmoid01(double t, double curvePercent)
        {
            // With K = 50, E = 1 and the result equals t. With K = 75, E = 2, so t = 0.25 gives
            // 0.0625 / (0.0625 + 0.5625) = 0.1. With K = 0, E = 0.25, so t = 0.25 gives about
            // 0.707 / (0.707 + 0.931) ≈ 0.43. The point t = 0.5 always maps to 0.5.
            t = Math.Clamp(t, 0.0, 1.0);
            double e = Math.Pow(2, (curvePercent - 50.0) / 25.0);
            if (e <= 0)
            {
                e = 1;
            }

            double xe = Math.Pow(t, e);
            double om = Math.Pow(1 - t, e);
            return Math.Clamp(xe / (xe + om), 0.0, 1.0);
        }

        /// <summary>
        /// Stops polling before the reader is released, so no tick reads a disposed reader.
        /// </summary>
        private void AxisTuneDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            _reader?.Dispose();
            _reader = null;
        }

        /// <summary>
        /// Caches the plot size that the curve, dot and overlays scale against, then redraws.
        /// </summary>
        private void Plot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _plotW = e.NewSize.Width;
            _plotH = e.NewSize.Height;
            RedrawCurve();
        }

        // --------------------------------------------------------------------
        // Live axis poll + curve math.
        // --------------------------------------------------------------------

        private void PollDevice()
        {
            // With no open reader, an external value from TryGetExternalAxisValue, already scaled
            // to 0..1, drives the dot and skips the detection below.
            if (_reader == null && _sourceIndex >= 0 && TryGetExternalAxisValue(_physicalDeviceId, _sourceIndex, out var ext))
            {
                UpdateDotFromX(ext, ApplyMapping(ext));
                return;
            }

            if (_reader == null || _sourceIndex < 0)
            {
                return;
            }

            var snap = _reader.Poll();
            // Empty snapshots and too-short axis arrays are skipped silently.
            if (snap?.Axes == null || _sourceIndex >= snap.Axes.Length)
            {
                return;
            }

            // Once any negative reading has been seen, readings are taken as signed 16‑bit and
            // shifted into 0..1. Until then they are taken as unsigned 0..65535. Example: −16384
            // gives 16384 / 65535 ≈ 0.25.
            int raw = snap.Axes[_sourceIndex];
            // One negative sample is enough to switch all later conversions to the signed form.
            if (raw < 0)
            {
                _sawNegative++;
            }

            double x01;
            if (_sawNegative > 0)
            {
                // Signed example: raw 0 gives 32768 / 65535 ≈ 0.500, the centre.
                x01 = (Math.Clamp(raw, -32768, 32767) + 32768) / 65535.0;
            }
            else
            {
                // Unsigned example: raw 32768 gives ≈ 0.500, and raw 65535 gives 1.0.
                x01 = Math.Clamp(raw, 0, 65535) / 65535.0;
            }

            // Used only by detection below: a centered stick must come to rest near the middle.
            if (x01 > 0.45 && x01 < 0.55)
            {
                _sawNearMid++;
            }

            // Detection runs on the first 16 polls (about 0.8 s at 50 ms). The axis is called
            // centered only if it both went negative and sat near the middle at least once.
            // Otherwise it is called a slider. The label is refreshed once.
            if (_mode == AxisMode.Detecting)
            {
                _detectCount++;
                if (_detectCount > 15)
                {
                    _mode = _sawNegative > 0 && _sawNearMid > 0 ? AxisMode.Centered : AxisMode.Slider;
                    UpdateAxisTypeText();
                }
            }

            // The dot is placed at the same (input, output) point that the curve draws for that
            // input.
            double y01 = ApplyMapping(x01);
            UpdateDotFromX(x01, y01);
        }

        /// <summary>
        /// Maps 0..1 input and output to plot pixels with y flipped, centres the dot there and
        /// clamps it inside the plot. Example: a 200×100 plot, a 10 px dot, x = 0.5 and y = 0.25
        /// give left 95 and top 70.
        /// </summary>
        private void UpdateDotFromX(double x01, double y01)
        {
            if (Plot == null || Dot == null)
            {
                return;
            }

            if (_plotW <= 0 || _plotH <= 0)
            {
                return;
            }

            double px = x01 * _plotW;
            double py = (1.0 - y01) * _plotH;
            Canvas.SetLeft(Dot, Math.Max(0, Math.Min(_plotW - Dot.Width, px - Dot.Width / 2)));
            Canvas.SetTop(Dot, Math.Max(0, Math.Min(_plotH - Dot.Height, py - Dot.Height / 2)));
        }

        /// <summary>
        /// Samples ApplyMapping at evenly spaced inputs and draws them as a polyline, then
        /// refreshes the overlays so they track the same plot size.
        /// </summary>
        private void RedrawCurve()
        {
            if (Curve == null || Plot == null)
            {
                return;
            }

            // One sample per pixel of width, capped at 400, with at least 2. Example: a 250 px
            // plot gives 250 samples at x = 0, 1/249, ….
            int n = Math.Max(2, (int)Math.Min(400, _plotW));
            if (_plotW < 2 || _plotH < 2)
            {
                return;
            }

            var pts = new PointCollection(n);
            for (int i = 0; i < n; i++)
            {
                double x = i / Math.Max(1.0, n - 1);
                double y = ApplyMapping(x);
                pts.Add(new Point(x * _plotW, (1.0 - y) * _plotH));
            }

            Curve.Points = pts;
            RedrawFlatOverlays();
        }

        /// <summary>
        /// Pipeline: deadzones (symmetric around center, or bottom/top for a slider) →
        /// [centered only: neutral point remap] → INVERT → [flats] → sigmoid with symmetric saturation (centered),
        /// or sigmoid then sat X floor / sat Y ceiling (slider). Invert runs before flats so dead‑band
        /// rows sit on the physical portion of the control, not the mirrored image of it.
        /// </summary>
        private double ApplyMapping(double x01)
        {
            // Anything other than a checked slider box, including a missing box, is treated as
            // centered.
            bool centered = ChkSlider?.IsChecked != true;
            double effDzMain = (SldDead?.Value ?? 0) / 100.0;
            if (centered)
            {
                // Centered deadzone: the slider value is the total width around 0.5, and each side
                // is rescaled to keep its full range. Example: 20% gives a band of 0.4..0.6, so
                // 0.2 maps to 0.25, 0.8 maps to 0.75, and anything inside the band maps to 0.5.
                const double Zc = 0.5;
                double hz = effDzMain * 0.5;
                // A deadzone of 100% or more covers the whole axis and pins the output at centre.
                if (hz >= Zc)
                {
                    x01 = Zc;
                }
                else if (hz > 0)
                {
                    double zMin = Zc - hz;
                    double zMax = Zc + hz;
                    if (x01 < zMin)
                    {
                        double denom = zMin;
                        x01 = denom <= 0 ? 0.0 : (x01 / denom) * Zc;
                    }
                    else if (x01 > zMax)
                    {
                        // The 1e-4 floor keeps the division finite when the band reaches the top
                        // end.
                        double denom = Math.Max(1e-4, 1.0 - zMax);
                        x01 = Zc + ((x01 - zMax) / denom) * (1.0 - Zc);
                    }
                    else
                    {
                        x01 = Zc;
                    }
                }
            }
            else
            {
                // Slider mode passes the bottom and top deadzones to AxisMath, both in percent.
                x01 = AxisMath.ApplySliderDeadZones(x01, effDzMain * 100.0, SldDeadTop?.Value ?? 0);
            }

            // Neutral point: remap so the configured point lands on the midpoint.
            double dynNeutral = (SldNeutral?.Value ?? 50.0) / 100.0;
            // A neutral point of 0 falls back to the centre; this matches the load-time fallback.
            if (dynNeutral <= 0)
            {
                dynNeutral = 0.5;
            }

            // Only centered axes use the neutral point, and values within 0.001 of the middle are
            // skipped. Example: neutral 60% maps 0.3 to 0.25 and 0.8 to 0.5 + (0.2 / 0.4) × 0.5 =
            // 0.75.
            if (centered && Math.Abs(dynNeutral - 0.5) > 1e-3)
            {
                // At neutral 100%, the whole travel below the top is squeezed into 0..0.5, and
                // full travel lands on 0.5.
                if (dynNeutral >= 1.0)
                {
                    x01 = x01 >= 1.0 ? 0.5 : Math.Clamp(x01, 0.0, 0.5);
                }
                else if (x01 < dynNeutral)
                {
                    x01 = (x01 / dynNeutral) * 0.5;
                }
                else if (x01 > dynNeutral)
                {
                    x01 = 0.5 + ((x01 - dynNeutral) / Math.Max(1e-4, 1.0 - dynNeutral)) * 0.5;
                }
                else
                {
                    x01 = 0.5;
                }
            }

            // INVERT runs BEFORE flats so a dead band sits on the physical left/right portion of the control.
            if (ChkInvert?.IsChecked == true)
            {
                x01 = 1.0 - x01;
            }

            // Flat values are passed to AxisMath in percent, as the sliders hold them.
            if (_flatRows.Count > 0)
            {
                var flats = new List<(double center, double width)>(_flatRows.Count);
                foreach (var r in _flatRows)
                {
                    flats.Add((r.CenterSlider.Value, r.WidthSlider.Value));
                }

                x01 = AxisMath.ApplyFlats(x01, flats);
            }

            double k = SldCurve?.Value ?? 50.0;
            double satX01 = (SldSatX?.Value ?? 100.0) / 100.0;
            double satY01 = (SldSatY?.Value ?? 100.0) / 100.0;
            // Centered saturation works on the signed value c in −1..1. Sat X clips the input at
            // ±r and rescales it, so 80% sends 0.9 (c = 0.8) to full 1.0. Sat Y scales the curve's
            // output, so 50% turns full deflection into 0.75.
            if (centered)
            {
                double c = 2.0 * x01 - 1.0;
                // Values at or above 99.9% count as no saturation, so a full slider costs nothing.
                if (satX01 < 0.999)
                {
                    double r = Math.Max(1e-4, satX01);
                    c = Math.Clamp(c, -r, r) / r;
                }

                x01 = (c + 1.0) / 2.0;
                x01 = ParametricSigmoid01(x01, k);
                if (satY01 < 0.999)
                {
                    c = 2.0 * x01 - 1.0;
                    c *= satY01;
                    x01 = (c + 1.0) / 2.0;
                }
            }
            else
            {
                // Slider saturation: Sat X raises the floor to 1 − satX and Sat Y lowers the
                // ceiling to satY, then the clipped span is stretched back to 0..1. Example: Sat X
                // 90% and Sat Y 80% give lo 0.1 and hi 0.8, so a curve value of 0.45 becomes 0.35
                // / 0.7 = 0.5.
                x01 = ParametricSigmoid01(x01, k);
                double lo = 1.0 - satX01;
                double hi = satY01;
                if (x01 < lo)
                {
                    x01 = lo;
                }

                if (x01 > hi)
                {
                    x01 = hi;
                }

                x01 = (x01 - lo) / Math.Max(1e-4, hi - lo);
            }

            // The final clamp guards against floating-point overshoot and against a lo above hi,
            // which would give negative spans.
            return Math.Clamp(x01, 0.0, 1.0);
        }

        // --------------------------------------------------------------------
        // UI handlers.
        // --------------------------------------------------------------------

        private void Any_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skipped during bulk updates; the code doing those updates syncs the boxes and
            // redraws itself.
            if (_suppressEvents)
            {
                return;
            }

            SyncBoxesFromSliders();
            RedrawCurve();
        }

        /// <summary>
        /// Checkbox changes can flip between centered and slider, so the label and row visibility
        /// are refreshed before the redraw.
        /// </summary>
        private void Any_FlagChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents)
            {
                return;
            }

            UpdateAxisTypeText();
            SyncBoxesFromSliders();
            RedrawCurve();
        }

        /// <summary>
        /// Commits typed text to the slider that matches the sending box, clamped to 0..100.
        /// Unparseable text is replaced with the current slider values.
        /// </summary>
        private void Box_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }

            // Invariant culture matches how SyncBoxesFromSliders writes the numbers.
            if (double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                v = Math.Clamp(v, 0, 100);
                if (tb == TxtDead && SldDead != null)
                {
                    SldDead.Value = v;
                }
                else if (tb == TxtDeadTop && SldDeadTop != null)
                {
                    SldDeadTop.Value = v;
                }
                else if (tb == TxtSatX && SldSatX != null)
                {
                    SldSatX.Value = v;
                }
                else if (tb == TxtSatY && SldSatY != null)
                {
                    SldSatY.Value = v;
                }
                else if (tb == TxtCurve && SldCurve != null)
                {
                    SldCurve.Value = v;
                }
                else if (tb == TxtNeutral && SldNeutral != null)
                {
                    SldNeutral.Value = v;
                }
            }
            else
            {
                SyncBoxesFromSliders();
            }
        }

        /// <summary>
        /// Rejects the whole input if it holds any non-digit, so signs and decimal points cannot be
        /// typed.
        /// </summary>
        private void IntBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (var ch in e.Text)
            {
                if (!char.IsDigit(ch))
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Pastes go through the same digits-only rule; anything that is not text is refused.
        /// </summary>
        private void IntBox_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string text = e.DataObject.GetData(DataFormats.Text) as string ?? string.Empty;
                foreach (var ch in text)
                {
                    if (!char.IsDigit(ch))
                    {
                        e.CancelCommand();
                        return;
                    }
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Resets invert, axis type and the six sliders to neutral values. Flats, toggle, reverser
        /// and the axis event are not touched.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            _suppressEvents = true;
            try
            {
                if (ChkInvert != null) ChkInvert.IsChecked = false;
                if (ChkSlider != null) ChkSlider.IsChecked = false;
                if (SldDead != null) SldDead.Value = 0;
                if (SldDeadTop != null) SldDeadTop.Value = 0;
                if (SldSatX != null) SldSatX.Value = 100;
                if (SldSatY != null) SldSatY.Value = 100;
                if (SldCurve != null) SldCurve.Value = 50;
                if (SldNeutral != null) SldNeutral.Value = 50;
                // Handlers are suppressed here, so the boxes and curve are refreshed explicitly.
                SyncBoxesFromSliders();
                RedrawCurve();
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Copies every control value into _binding, saves it, then registers the toggle binding
        /// with the runtime. Any exception shows a warning and keeps the dialog open.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_binding == null)
                {
                    _binding = new AxisBindingStore.AxisBinding
                    {
                        DeviceId = _storeDeviceId,
                        SourceIndex = _sourceIndex,
                    };
                }

                _binding.DeviceId = _storeDeviceId;
                _binding.SourceIndex = _sourceIndex;
                _binding.Invert = ChkInvert?.IsChecked == true;
                _binding.IsSlider = ChkSlider?.IsChecked == true;
                if (SldSatX != null)
                {
                    _binding.SaturationXPercent = SldSatX.Value;
                }

                if (SldSatY != null)
                {
                    _binding.SaturationYPercent = SldSatY.Value;
                }

                if (SldCurve != null)
                {
                    _binding.CurvaturePercent = SldCurve.Value;
                }

                if (SldNeutral != null)
                {
                    _binding.NeutralZonePercent = SldNeutral.Value;
                }

                // Centered axes store the one deadzone in both fields. Slider axes store bottom
                // and top separately. This matches how the Loaded handler tells the two apart when
                // IsSlider is missing.
                if (SldDead != null)
                {
                    double main = SldDead.Value;
                    if (ChkSlider?.IsChecked == true)
                    {
                        _binding.DeadZoneMinPct = main;
                        _binding.DeadZoneMaxPct = SldDeadTop?.Value ?? 0;
                    }
                    else
                    {
                        _binding.DeadZoneMinPct = main;
                        _binding.DeadZoneMaxPct = main;
                    }

                    _binding.DeadZoneFormat = 1;
                }

                _binding.ToggleKeyboardChord = _toggleKeyboardChord;
                _binding.ToggleDeviceId = _toggleDeviceId;
                _binding.ToggleButtonIndex = _toggleButtonIndex;

                _binding.ReverserDeviceId = _reverserDeviceId;
                _binding.ReverserButtonIndex = _reverserButtonIndex;
                // Unparseable or empty text saves 100. Parsed values are clamped to 1..100, so 0
                // becomes 1 and 250 becomes 100.
                _binding.ReverserMaxPercent = int.TryParse(TxtReverserMax?.Text, out int revMaxParsed)
                    ? Math.Clamp(revMaxParsed, 1, 100)
                    : 100;

                // No rows saves null rather than an empty list.
                if (_flatRows.Count > 0)
                {
                    var flats = new List<AxisBindingStore.AxisFlat>(_flatRows.Count);
                    foreach (var r in _flatRows)
                    {
                        flats.Add(new AxisBindingStore.AxisFlat
                        {
                            CenterPercent = r.CenterSlider.Value,
                            WidthPercent = r.WidthSlider.Value,
                        });
                    }

                    _binding.Flats = flats;
                }
                else
                {
                    _binding.Flats = null;
                }

                // The axis event is saved before the binding row is written.
                SaveAxisEvent();
                _axisStore.Save(_binding);
                // Registered only after a successful store save, so the runtime does not pick up a
                // toggle that was never saved.
                GlobalInputRuntime.RegisterAxisToggleBinding(_storeDeviceId, _sourceIndex,
                    _toggleKeyboardChord, _toggleDeviceId, _toggleButtonIndex);
            }
            catch
            {
                CustomMessageBox.Show(this, "The axis settings could not be saved.",
                    "Axis Tune", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The dialog closes as accepted only when saving succeeded.
            DialogResult = true;
        }

        /// <summary>
        /// Writes each slider as a rounded whole number in invariant culture; 12.6 becomes "13".
        /// </summary>
        private void SyncBoxesFromSliders()
        {
            if (TxtDead != null && SldDead != null)
            {
                TxtDead.Text = ((int)Math.Round(SldDead.Value)).ToString(CultureInfo.InvariantCulture);
            }

            if (TxtDeadTop != null && SldDeadTop != null)
            {
                TxtDeadTop.Text = ((int)Math.Round(SldDeadTop.Value)).ToString(CultureInfo.InvariantCulture);
            }

            if (TxtSatX != null && SldSatX != null)
            {
                TxtSatX.Text = ((int)Math.Round(SldSatX.Value)).ToString(CultureInfo.InvariantCulture);
            }

            if (TxtSatY != null && SldSatY != null)
            {
                TxtSatY.Text = ((int)Math.Round(SldSatY.Value)).ToString(CultureInfo.InvariantCulture);
            }

            if (TxtCurve != null && SldCurve != null)
            {
                TxtCurve.Text = ((int)Math.Round(SldCurve.Value)).ToString(CultureInfo.InvariantCulture);
            }

            if (TxtNeutral != null && SldNeutral != null)
            {
                TxtNeutral.Text = ((int)Math.Round(SldNeutral.Value)).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Refreshes the label and shows the top deadzone row only for sliders and the neutral row
        /// only for centered axes. Grey text marks that detection is still running.
        /// </summary>
        private void UpdateAxisTypeText()
        {
            if (AxisTypeText == null)
            {
                return;
            }

            // The checkbox decides when it exists; the detected mode is used only without it.
            bool slider = ChkSlider?.IsChecked == true || (ChkSlider == null && _mode == AxisMode.Slider);
            AxisTypeText.Text = slider
                ? "Axis type: Slider (deadzones at the bottom and top)"
                : "Axis type: Centered (symmetric deadzone)";

            if (RowDeadTop != null)
            {
                RowDeadTop.Visibility = slider ? Visibility.Visible : Visibility.Collapsed;
            }

            if (RowNeutral != null)
            {
                RowNeutral.Visibility = slider ? Visibility.Collapsed : Visibility.Visible;
            }

            bool detecting = _mode == AxisMode.Detecting && ChkSlider?.IsChecked != true;
            AxisTypeText.Foreground = detecting ? Brushes.Gray : Brushes.DimGray;
        }

        // --------------------------------------------------------------------
        // Flat spots: dynamic sub-panel for center+width dead bands.
        // --------------------------------------------------------------------

        private void LoadFlatsFromBinding()
        {
            ClearAllFlatRows();
            var src = _binding?.Flats;
            if (src == null || src.Count == 0)
            {
                RedrawFlatOverlays();
                return;
            }

            foreach (var f in src)
            {
                AddFlatRow(f.CenterPercent, f.WidthPercent);
            }

            RedrawFlatOverlays();
        }

        private void BtnAddFlat_Click(object sender, RoutedEventArgs e)
        {
            // New bands start at the centre with a 5% width.
            AddFlatRow(centerPct: 50, widthPct: 5);
            RedrawCurve();
            RedrawFlatOverlays();
        }

        private void BtnClearFlats_Click(object sender, RoutedEventArgs e)
        {
            ClearAllFlatRows();
            RedrawCurve();
            RedrawFlatOverlays();
        }

        /// <summary>Copies the current flat list to the clipboard as <c>HC_FLATS:45,5;75,3</c> (center,width pairs).</summary>
        private void BtnCopyFlats_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_flatRows.Count == 0)
                {
                    Clipboard.SetText("HC_FLATS:");
                    return;
                }

                var sb = new StringBuilder("HC_FLATS:");
                for (int i = 0; i < _flatRows.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(';');
                    }

                    var r = _flatRows[i];
                    sb.Append(r.CenterSlider.Value.ToString("F2", CultureInfo.InvariantCulture));
                    sb.Append(',');
                    sb.Append(r.WidthSlider.Value.ToString("F2", CultureInfo.InvariantCulture));
                }

                Clipboard.SetText(sb.ToString());
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Paste flats from the clipboard in <c>HC_FLATS:45,5;75,3</c> format. Replaces the current list. Invalid
        /// pairs are skipped. Ignored if the clipboard doesn't start with the prefix.
        /// </summary>
        private void BtnPasteFlats_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Clipboard.ContainsText())
                {
                    return;
                }

                string txt = Clipboard.GetText() ?? "";
                if (!txt.StartsWith("HC_FLATS:", StringComparison.Ordinal))
                {
                    return;
                }

                string payload = txt.Substring("HC_FLATS:".Length).Trim();
                ClearAllFlatRows();
                if (payload.Length == 0)
                {
                    RedrawCurve();
                    RedrawFlatOverlays();
                    return;
                }

                foreach (string pair in payload.Split(';'))
                {
                    string[] parts = pair.Split(',');
                    // Pairs without exactly one comma are skipped; AddFlatRow clamps out-of-range
                    // numbers to 0..100.
                    if (parts.Length != 2)
                    {
                        continue;
                    }

                    if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double c)
                        && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double w))
                    {
                        AddFlatRow(c, w);
                    }
                }

                RedrawCurve();
                RedrawFlatOverlays();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Builds one editable band row (centre and width sliders, text boxes, remove button),
        /// wires it to redraw on change, and appends it to both _flatRows and FlatsList.
        /// </summary>
        private void AddFlatRow(double centerPct, double widthPct)
        {
            if (FlatsList == null)
            {
                return;
            }

            var container = new Border
            {
                Background = ThemePalette.Bg(0x1a, 0x1a, 0x1a),
                BorderBrush = ThemePalette.Line(0xC0, 0x40, 0x00),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var grid = new Grid();
            // Seven columns: centre label, centre slider, centre box, width label, width slider,
            // width box, remove button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

            var lblC = new TextBlock { Text = "Center", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(lblC, 0);
            grid.Children.Add(lblC);

            var sldC = new Slider
            {
                Minimum = 0, Maximum = 100,
                Value = Math.Clamp(centerPct, 0, 100),
                TickFrequency = 5, IsSnapToTickEnabled = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(sldC, 1);
            grid.Children.Add(sldC);

            var lblCVal = new TextBox
            {
                Width = 46,
                Height = 24,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Background = ThemePalette.Bg(0x14, 0x14, 0x14),
                Foreground = ThemePalette.Fg(0xe0, 0xe0, 0xe0),
                BorderBrush = ThemePalette.Line(0xC0, 0x40, 0x00),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 2, 4, 2),
                FontSize = 12,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(lblCVal, 2);
            grid.Children.Add(lblCVal);

            var lblW = new TextBlock { Text = "Width", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(lblW, 3);
            grid.Children.Add(lblW);

            var sldW = new Slider
            {
                Minimum = 0, Maximum = 100,
                Value = Math.Clamp(widthPct, 0, 100),
                TickFrequency = 1, IsSnapToTickEnabled = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(sldW, 4);
            grid.Children.Add(sldW);

            var lblWVal = new TextBox
            {
                Width = 46,
                Height = 24,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Background = ThemePalette.Bg(0x14, 0x14, 0x14),
                Foreground = ThemePalette.Fg(0xe0, 0xe0, 0xe0),
                BorderBrush = ThemePalette.Line(0xC0, 0x40, 0x00),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 2, 4, 2),
                FontSize = 12,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(lblWVal, 5);
            grid.Children.Add(lblWVal);

            var removeBtn = new Button
            {
                Content = "✕",
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                ToolTip = "Remove this dead band"
            };
            Grid.SetColumn(removeBtn, 6);
            grid.Children.Add(removeBtn);

            container.Child = grid;

            // The remove handler below captures this object, so it removes exactly its own row.
            var row = new FlatRow
            {
                Container = container,
                CenterSlider = sldC,
                WidthSlider = sldW,
                CenterLabel = lblCVal,
                WidthLabel = lblWVal
            };

            // helper: reflect slider values as rounded "45%" strings.
            void Sync()
            {
                lblCVal.Text = ((int)Math.Round(sldC.Value)).ToString(CultureInfo.InvariantCulture) + "%";
                lblWVal.Text = ((int)Math.Round(sldW.Value)).ToString(CultureInfo.InvariantCulture) + "%";
            }

            // helper: commit a value from a TextBox String to its linked slider.
            void CommitCenter(object? s, RoutedEventArgs __)
            {
                // Accepts "45" or "45%", clamps the value to 0..100, then rewrites both boxes.
                if (double.TryParse(lblCVal.Text.TrimEnd('%').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    sldC.Value = Math.Max(0, Math.Min(100, v));
                }
                Sync();
            }

            void CommitWidth(object? s, RoutedEventArgs __)
            {
                if (double.TryParse(lblWVal.Text.TrimEnd('%').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    sldW.Value = Math.Max(0, Math.Min(100, v));
                }
                Sync();
            }

            // Fills the boxes before the handlers are attached.
            Sync();

            lblCVal.LostFocus += CommitCenter;
            // Enter moves focus onward, and the resulting LostFocus commits the value.
            lblCVal.PreviewKeyDown += (s, ke) => { if (ke.Key == Key.Return) { ke.Handled = true; lblCVal.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); } };
            lblWVal.LostFocus += CommitWidth;
            lblWVal.PreviewKeyDown += (s, ke) => { if (ke.Key == Key.Return) { ke.Handled = true; lblWVal.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); } };

            // Any slider move redraws both the curve and the band overlays.
            sldC.ValueChanged += (_, __) => { Sync(); RedrawCurve(); RedrawFlatOverlays(); };
            sldW.ValueChanged += (_, __) => { Sync(); RedrawCurve(); RedrawFlatOverlays(); };
            removeBtn.Click += (_, __) => { RemoveFlatRow(row); RedrawCurve(); RedrawFlatOverlays(); };

            _flatRows.Add(row);
            FlatsList.Items.Add(container);
        }

        /// <summary>
        /// Removes the row from the list box and from _flatRows; callers redraw afterwards.
        /// </summary>
        private void RemoveFlatRow(FlatRow row)
        {
            if (FlatsList != null)
            {
                FlatsList.Items.Remove(row.Container);
            }

            _flatRows.Remove(row);
        }

        private void ClearAllFlatRows()
        {
            if (FlatsList != null)
            {
                FlatsList.Items.Clear();
            }

            _flatRows.Clear();
        }

        /// <summary>
        /// Shades each band across the full plot height at its input range, for example centre 90%
        /// and width 30% spans 0.75 to 1.0 after clipping. Old rectangles are removed first so the
        /// shading does not pile up.
        /// </summary>
        private void RedrawFlatOverlays()
        {
            if (Plot == null)
            {
                return;
            }

            // clear previous overlay rectangles.
            foreach (var old in _flatPreviewRects)
            {
                Plot.Children.Remove(old);
            }

            _flatPreviewRects.Clear();

            if (_plotW < 2 || _plotH < 2)
            {
                return;
            }

            if (_flatRows.Count == 0)
            {
                return;
            }

            var tintBrush = ThemePalette.Ov(85, 0xC0, 0x40, 0x00);

            foreach (var row in _flatRows)
            {
                double center = row.CenterSlider.Value / 100.0;
                double width  = row.WidthSlider.Value  / 100.0;
                // Zero-width bands get no shading.
                if (width <= 0)
                {
                    continue;
                }

                double lo = Math.Max(0, center - width * 0.5);
                double hi = Math.Min(1, center + width * 0.5);

                var rect = new Rectangle
                {
                    Width  = (hi - lo) * _plotW,
                    Height = _plotH,
                    Fill   = tintBrush,
                    IsHitTestVisible = false,
                };
                Canvas.SetLeft(rect, lo * _plotW);
                Canvas.SetTop(rect, 0);
                // Inserted at the front of the children so the shading sits behind the curve and
                // dot, and it ignores hit tests so clicks pass through.
                Plot.Children.Insert(0, rect);
                _flatPreviewRects.Add(rect);
            }
        }

        // --------------------------------------------------------------------
        // Toggle binding (keyboard chord or physical button on any device).
        // --------------------------------------------------------------------

        private void LoadToggleBinding()
        {
            if (_binding == null)
            {
                return;
            }

            _toggleKeyboardChord = _binding.ToggleKeyboardChord;
            _toggleDeviceId = _binding.ToggleDeviceId;
            _toggleButtonIndex = _binding.ToggleButtonIndex;
            UpdateToggleBindingDisplay();
        }

        private void UpdateToggleBindingDisplay()
        {
            if (TxtToggleBinding == null)
            {
                return;
            }

            // A keyboard chord is shown first. A button is shown only when both device and index
            // are set.
            if (!string.IsNullOrWhiteSpace(_toggleKeyboardChord))
            {
                TxtToggleBinding.Text = "Keyboard: " + _toggleKeyboardChord;
                return;
            }

            if (_toggleDeviceId.HasValue && _toggleButtonIndex.HasValue)
            {
                TxtToggleBinding.Text = $"Button #{_toggleButtonIndex.Value} on device";
                return;
            }

            TxtToggleBinding.Text = "Not bound";
        }

        private void BtnBindKeyboard_Click(object sender, RoutedEventArgs e)
        {
            var cap = new KeyCaptureWindow { Owner = this };
            // A keyboard chord replaces any button binding, so only one kind is ever held.
            if (cap.ShowDialog() == true && !string.IsNullOrWhiteSpace(cap.ResultChord))
            {
                _toggleKeyboardChord = cap.ResultChord;
                _toggleDeviceId = null;
                _toggleButtonIndex = null;
                UpdateToggleBindingDisplay();
            }
        }

        private void BtnBindButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ButtonPickerDialog(_physicalDeviceId) { Owner = this };
            if (picker.ShowDialog() != true)
            {
                return;
            }

            // Pickers that close without a device or with a negative index leave the binding
            // unchanged.
            if (!picker.SelectedDeviceId.HasValue || picker.SelectedButtonIndex < 0)
            {
                return;
            }

            _toggleKeyboardChord = null;
            _toggleDeviceId = picker.SelectedDeviceId;
            _toggleButtonIndex = picker.SelectedButtonIndex;
            UpdateToggleBindingDisplay();
        }

        // --- Reverser binding ---

        private void LoadReverser()
        {
            if (_binding == null)
            {
                return;
            }

            _reverserDeviceId = _binding.ReverserDeviceId;
            _reverserButtonIndex = _binding.ReverserButtonIndex;
            if (TxtReverserMax != null)
            {
                TxtReverserMax.Text = ((int)Math.Round(_binding.ReverserMaxPercent > 0 ? _binding.ReverserMaxPercent : 100)).ToString();
            }

            UpdateReverserDisplay();
        }

        private void UpdateReverserDisplay()
        {
            if (TxtReverserBinding == null)
            {
                return;
            }

            TxtReverserBinding.Text = _reverserDeviceId.HasValue && _reverserButtonIndex.HasValue
                ? $"Button #{_reverserButtonIndex.Value} on device"
                : "Not bound";
        }

        private void BtnBindReverser_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ButtonPickerDialog(_physicalDeviceId) { Owner = this };
            if (picker.ShowDialog() != true)
            {
                return;
            }

            if (!picker.SelectedDeviceId.HasValue || picker.SelectedButtonIndex < 0)
            {
                return;
            }

            // Unlike the toggle, the reverser refuses keyboard picks and keeps the previous
            // binding.
            if (picker.SelectedIsKeyboard)
            {
                CustomMessageBox.Show(this, "The reverser needs a button on a game controller, not a keyboard key.",
                    "Reverser", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _reverserDeviceId = picker.SelectedDeviceId;
            _reverserButtonIndex = picker.SelectedButtonIndex;
            UpdateReverserDisplay();
        }

        /// <summary>
        /// Clearing takes effect only when OK saves; Cancel keeps the stored reverser.
        /// </summary>
        private void BtnClearReverser_Click(object sender, RoutedEventArgs e)
        {
            _reverserDeviceId = null;
            _reverserButtonIndex = null;
            UpdateReverserDisplay();
        }

        private void BtnClearToggle_Click(object sender, RoutedEventArgs e)
        {
            _toggleKeyboardChord = null;
            _toggleDeviceId = null;
            _toggleButtonIndex = null;
            UpdateToggleBindingDisplay();
        }

        /// <summary>
        /// Detecting lasts only until PollDevice has taken enough samples to choose.
        /// </summary>
        private enum AxisMode
        {
            Detecting,
            Centered,
            Slider,
        }
    }
}
