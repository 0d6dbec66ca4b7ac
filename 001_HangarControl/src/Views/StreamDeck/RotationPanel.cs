/*
 * Builds the WPF editor for one rotary dial's settings in a Stream Deck key config, either the
 * main dial or the alt (hold) dial. The editor has four sections: sim variable, events, DCS
 * commands and DCS axis, plus a zone-override checkbox. SetMode shows only the section for the
 * chosen mode. Load copies config values into the controls while the _loading flag keeps Changed
 * from firing, and Save parses the controls back into the same properties. IsAlt decides which set
 * of config properties is read and written. The alt dial never adds the two DCS sections to its
 * children, and it does not load or save their values.
 */
#pragma warning disable CS1591

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Diagnostics.Models;
using HangarControl.Views.ControlBindings.DCS;

namespace HangarControl.Views.StreamDeck
{
    /// <summary>
    /// Editor for a Rotation dial, on both the main dial and the alt (hold) dial.
    /// </summary>
    public sealed class RotationPanel : StackPanel
    {
        /// <summary>
        /// Raised through Fire whenever the user edits a text box, clicks a checkbox, changes an
        /// action editor or completes a picker. It stays silent while the constructor or Load is
        /// running.
        /// </summary>
        public Action Changed;

        // sim-var row
        private readonly StackPanel _panSimVar;
        /// <summary>
        /// Each text box holds raw text. Nothing is validated while typing; Save parses the text
        /// through Blank and ParseDN.
        /// </summary>
        private readonly TextBox _txtVar;
        private readonly TextBox _txtUnits;
        private readonly TextBox _txtIncrement;
        private readonly TextBox _txtFineIncrement;
        private readonly TextBox _txtMin;
        private readonly TextBox _txtMax;
        private readonly CheckBox _chkWrap;

        // events row
        private readonly StackPanel _panEvents;
        private readonly ActionSpecEditor _cw;
        private readonly ActionSpecEditor _ccw;

        // DCS commands row
        private readonly StackPanel _panDcsCommands;
        private readonly TextBox _txtDcsCw;
        private readonly TextBox _txtDcsCwValue;
        private readonly TextBox _txtDcsCcw;
        private readonly TextBox _txtDcsCcwValue;
        private readonly TextBlock _txtDcsCmdAircraft;
        /// <summary>
        /// Aircraft id and command name have no visible text box. Load restores them, and
        /// BrowseDcsCommand replaces them. Save writes them back as they stand, so they survive
        /// edits made by hand to the command id.
        /// </summary>
        private string _dcsCwAircraftId, _dcsCwCommandName;
        private string _dcsCcwAircraftId, _dcsCcwCommandName;

        // DCS axis row
        private readonly StackPanel _panDcsAxis;
        private readonly TextBox _txtAxisId;
        private readonly TextBox _txtAxisMin;
        private readonly TextBox _txtAxisMax;
        private readonly TextBox _txtAxisStep;
        private readonly TextBox _txtAxisStart;
        private readonly CheckBox _chkAxisWrap;
        private readonly TextBlock _txtAxisAircraft;
        /// <summary>
        /// Set by Load and BrowseDcsAxis. UpdateCaptions reads them to build the axis caption, and
        /// Save writes them back unchanged.
        /// </summary>
        private string _dcsAxisAircraftId, _dcsAxisName;

        // Zone override
        private readonly CheckBox _chkZoneOverride;

        public bool IsAlt { get; }
        /// <summary>
        /// Starts true so that Fire stays silent until the constructor finishes. Load sets it again
        /// around its assignments.
        /// </summary>
        private bool _loading = true;

        /// <summary>
        /// Each section is created collapsed, and SetMode reveals one of them. The order of the
        /// Children.Add calls fixes the vertical layout: sim variable, events, the DCS sections on
        /// the main dial only, then the zone checkbox.
        /// </summary>
        public RotationPanel(bool isAlt)
        {
            IsAlt = isAlt;

            _panSimVar = new StackPanel { Visibility = Visibility.Collapsed };
            _txtVar       = MakeText("", 0);
            _txtVar.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            var varRow = Row("Variable", _txtVar);
            var browse = MakeButton("Browse ▾", 88);
            // The cast is valid because this handler is attached only to the browse button. The
            // menu it opens is assigned near the end of the constructor, once both target text
            // boxes exist.
            browse.Click += (s, _) => VariableBrowseMenu.OpenUnder((Button)s);
            varRow.Children.Add(browse);
            _panSimVar.Children.Add(varRow);
            _txtUnits  = MakeText("", 150);
            _panSimVar.Children.Add(Row("Units", _txtUnits));
            _txtIncrement = MakeText("1", 90);
            _txtIncrement.ToolTip = "How much one detent moves the value";
            _txtFineIncrement = MakeText("", 90);
            _txtFineIncrement.ToolTip = "Used while the dial is held in. Leave blank to use the normal increment.";
            var stepRow = Row("Step", _txtIncrement);
            stepRow.Children.Add(Mini("Fine step"));
            stepRow.Children.Add(_txtFineIncrement);
            _panSimVar.Children.Add(stepRow);
            _txtMin = MakeText("", 90);
            _txtMax = MakeText("", 90);
            _txtMin.ToolTip = "Leave blank for no limit";
            _txtMax.ToolTip = "Leave blank for no limit";
            var limitRow = Row("Min", _txtMin);
            limitRow.Children.Add(Mini("Max"));
            limitRow.Children.Add(_txtMax);
            _panSimVar.Children.Add(limitRow);
            _chkWrap = new CheckBox
            {
                Content = "Wrap around at the limits",
                Margin = new Thickness(0, 4, 0, 8),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                FontSize = 12,
                ToolTip = "Past the max, jump to the min. Needs both limits set."
            };
            // Uses Click rather than Checked, because WPF raises Click only on user interaction.
            // Setting IsChecked in Load therefore never reports a change.
            _chkWrap.Click += (_, __) => Fire();
            _panSimVar.Children.Add(_chkWrap);
            Children.Add(_panSimVar);

            _panEvents = new StackPanel { Visibility = Visibility.Collapsed };
            // Both editors report through Fire, so their changes respect the same _loading guard.
            // The direction strings are passed as they stand.
            _cw  = new ActionSpecEditor("Clockwise")         { Changed = Fire, PmdgTurnDirection = "cw" };
            _ccw = new ActionSpecEditor("Counter-clockwise") { Changed = Fire, PmdgTurnDirection = "ccw" };
            _panEvents.Children.Add(_cw);
            _panEvents.Children.Add(_ccw);
            Children.Add(_panEvents);

            // DCS commands — main dial only.
            _panDcsCommands = new StackPanel { Visibility = Visibility.Collapsed };
            _txtDcsCw = MakeText("", 0);
            _txtDcsCw.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            _txtDcsCwValue = MakeText("1", 80);
            var dcsCwRow = Row("Clockwise", _txtDcsCw);
            dcsCwRow.Children.Add(Mini("Value"));
            dcsCwRow.Children.Add(_txtDcsCwValue);
            var dcsCwBrowse = MakeButton("Browse…", 84);
            // The lambda captures which pair of clockwise fields to update. This lets one
            // BrowseDcsCommand method serve both the clockwise and counter-clockwise rows.
            dcsCwBrowse.Click += (_, __) => BrowseDcsCommand(_txtDcsCw, _txtDcsCwValue,
                (ac, nm) => { _dcsCwAircraftId = ac; _dcsCwCommandName = nm; });
            dcsCwRow.Children.Add(dcsCwBrowse);
            _panDcsCommands.Children.Add(dcsCwRow);

            _txtDcsCcw = MakeText("", 0);
            _txtDcsCcw.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            _txtDcsCcwValue = MakeText("1", 80);
            var dcsCcwRow = Row("Counter-CW", _txtDcsCcw);
            dcsCcwRow.Children.Add(Mini("Value"));
            dcsCcwRow.Children.Add(_txtDcsCcwValue);
            var dcsCcwBrowse = MakeButton("Browse…", 84);
            dcsCcwBrowse.Click += (_, __) => BrowseDcsCommand(_txtDcsCcw, _txtDcsCcwValue,
                (ac, nm) => { _dcsCcwAircraftId = ac; _dcsCcwCommandName = nm; });
            dcsCcwRow.Children.Add(dcsCcwBrowse);
            _panDcsCommands.Children.Add(dcsCcwRow);

            _txtDcsCmdAircraft = MakeCaption();
            _panDcsCommands.Children.Add(_txtDcsCmdAircraft);
            // On the alt dial this panel is built but never attached. SetMode and UpdateCaptions
            // can still touch its fields without null checks.
            if (!IsAlt) Children.Add(_panDcsCommands);

            // DCS axis — main dial only.
            _panDcsAxis = new StackPanel { Visibility = Visibility.Collapsed };
            _txtAxisId = MakeText("", 0);
            _txtAxisId.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            var dcsAxisRow = Row("Axis", _txtAxisId);
            var dcsAxisBrowse = MakeButton("Browse…", 84);
            dcsAxisBrowse.Click += (_, __) => BrowseDcsAxis();
            dcsAxisRow.Children.Add(dcsAxisBrowse);
            _panDcsAxis.Children.Add(dcsAxisRow);

            // These defaults only show before the first Load. Load replaces them with "" when the
            // config value is null, and Save turns blank text into null.
            _txtAxisMin = MakeText("-1", 80);
            _txtAxisMax = MakeText("1", 80);
            _txtAxisMin.ToolTip = "Most DCS axes run -1 to 1. Blank falls back to -1.";
            _txtAxisMax.ToolTip = "Most DCS axes run -1 to 1. Blank falls back to 1.";
            var axisRangeRow = Row("Min", _txtAxisMin);
            axisRangeRow.Children.Add(Mini("Max"));
            axisRangeRow.Children.Add(_txtAxisMax);
            _panDcsAxis.Children.Add(axisRangeRow);

            _txtAxisStep = MakeText("0.1", 80);
            _txtAxisStep.ToolTip = "How far one detent moves the axis";
            _txtAxisStart = MakeText("", 80);
            // Blank text here is saved as a null DcsAxisStart.
            _txtAxisStart.ToolTip = "Where the axis is assumed to sit before the first turn. DCS can't be asked, so this is our starting guess.";
            var axisStepRow = Row("Step", _txtAxisStep);
            axisStepRow.Children.Add(Mini("Starts at"));
            axisStepRow.Children.Add(_txtAxisStart);
            _panDcsAxis.Children.Add(axisStepRow);

            _chkAxisWrap = new CheckBox
            {
                Content = "Wrap around at the ends",
                Margin = new Thickness(0, 4, 0, 8),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                FontSize = 12,
            };
            _chkAxisWrap.Click += (_, __) => Fire();
            _panDcsAxis.Children.Add(_chkAxisWrap);

            _txtAxisAircraft = MakeCaption();
            _panDcsAxis.Children.Add(_txtAxisAircraft);
            if (!IsAlt) Children.Add(_panDcsAxis);

            _chkZoneOverride = new CheckBox
            {
                Content    = "Drive the armed TouchPanel zone instead",
                Margin     = new Thickness(0, 6, 0, 0),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                FontSize   = 12,
                ToolTip    = "While a TouchPanel zone is armed, this dial controls it. With no zone armed the dial does its normal job."
            };
            _chkZoneOverride.Click += (_, __) => Fire();
            Children.Add(_chkZoneOverride);

            // Built only after _txtVar and _txtUnits exist, since the menu writes its choice into
            // them and then calls Fire.
            browse.ContextMenu = VariableBrowseMenu.Build(_txtVar, _txtUnits, null, Fire);
            // From here on, edits made by the user raise Changed.
            _loading = false;
        }

        /// <summary>
        /// The recognised modes are "simvar", "events", "dcscommands" and "dcsaxis". Any other
        /// string collapses every section and the zone checkbox. On the alt dial the DCS modes also
        /// show nothing; for example, "dcsaxis" leaves the alt panel empty.
        /// </summary>
        public void SetMode(string mode)
        {
            _panSimVar.Visibility  = mode == "simvar"   ? Visibility.Visible : Visibility.Collapsed;
            _panEvents.Visibility  = mode == "events"   ? Visibility.Visible : Visibility.Collapsed;
            _panDcsCommands.Visibility = !IsAlt && mode == "dcscommands" ? Visibility.Visible : Visibility.Collapsed;
            _panDcsAxis.Visibility = !IsAlt && mode == "dcsaxis"
                ? Visibility.Visible : Visibility.Collapsed;
            // The zone override only applies to the sim-var and event modes.
            _chkZoneOverride.Visibility = mode == "simvar" || mode == "events"
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The try/finally restores _loading even if reading the config throws, so later edits
        /// still raise Changed. The alt branch leaves the DCS fields and captions untouched,
        /// because the alt dial never shows them.
        /// </summary>
        public void Load(HangarControl.Services.StreamDeck.StreamDeckKeyConfig c)
        {
            _loading = true;
            try
            {
                if (!IsAlt)
                {
                    _txtVar.Text       = c.EncoderSimVar ?? "";
                    _txtUnits.Text     = c.EncoderSimVarUnits ?? "";
                    // A missing increment is shown as "1", while a missing fine increment stays
                    // blank. The invariant culture keeps 0.5 as "0.5" under any system locale.
                    _txtIncrement.Text = (c.EncoderIncrement ?? 1.0).ToString(CultureInfo.InvariantCulture);
                    _txtFineIncrement.Text = c.EncoderFineIncrement?.ToString(CultureInfo.InvariantCulture) ?? "";
                    _txtMin.Text       = c.MinValue ?? "";
                    _txtMax.Text       = c.MaxValue ?? "";
                    // Wrap is stored as a string. Only "yes" in any letter case checks the box;
                    // for example, "YES" checks it and "true" does not.
                    _chkWrap.IsChecked = string.Equals(c.WrapAround, "yes", StringComparison.OrdinalIgnoreCase);
                    _chkZoneOverride.IsChecked = c.EncoderZoneOverride == true;
                    _cw.Load(c.CwAction);
                    _ccw.Load(c.CcwAction);
                    _txtDcsCw.Text = c.DcsCwCommandId ?? "";
                    // A null value is shown as "1", but Save stores blank text as null rather than
                    // 1.
                    _txtDcsCwValue.Text = (c.DcsCwValue ?? 1.0).ToString(CultureInfo.InvariantCulture);
                    _dcsCwAircraftId = c.DcsCwAircraftId;
                    _dcsCwCommandName = c.DcsCwCommandName;
                    _txtDcsCcw.Text = c.DcsCcwCommandId ?? "";
                    _txtDcsCcwValue.Text = (c.DcsCcwValue ?? 1.0).ToString(CultureInfo.InvariantCulture);
                    _dcsCcwAircraftId = c.DcsCcwAircraftId;
                    _dcsCcwCommandName = c.DcsCcwCommandName;
                    _txtAxisId.Text = c.DcsAxisId ?? "";
                    // A null axis value becomes blank text, which replaces the constructor
                    // defaults of -1, 1 and 0.1.
                    _txtAxisMin.Text = c.DcsAxisMin?.ToString(CultureInfo.InvariantCulture) ?? "";
                    _txtAxisMax.Text = c.DcsAxisMax?.ToString(CultureInfo.InvariantCulture) ?? "";
                    _txtAxisStep.Text = c.DcsAxisStep?.ToString(CultureInfo.InvariantCulture) ?? "";
                    _txtAxisStart.Text = c.DcsAxisStart?.ToString(CultureInfo.InvariantCulture) ?? "";
                    _chkAxisWrap.IsChecked = string.Equals(c.DcsAxisWrap, "yes", StringComparison.OrdinalIgnoreCase);
                    _dcsAxisAircraftId = c.DcsAxisAircraftId;
                    _dcsAxisName = c.DcsAxisName;
                    // Called after all aircraft ids and names are restored, so both captions match
                    // the loaded config.
                    UpdateCaptions();
                }
                else
                {
                    _txtVar.Text       = c.AltEncoderSimVar ?? "";
                    _txtUnits.Text     = c.AltEncoderSimVarUnits ?? "";
                    _txtIncrement.Text = (c.AltEncoderIncrement ?? 1.0).ToString(CultureInfo.InvariantCulture);
                    _txtFineIncrement.Text = c.AltEncoderFineIncrement?.ToString(CultureInfo.InvariantCulture) ?? "";
                    _txtMin.Text       = c.AltMinValue ?? "";
                    _txtMax.Text       = c.AltMaxValue ?? "";
                    _chkWrap.IsChecked = string.Equals(c.AltWrapAround, "yes", StringComparison.OrdinalIgnoreCase);
                    _chkZoneOverride.IsChecked = c.AltEncoderZoneOverride == true;
                    _cw.Load(c.AltCwAction);
                    _ccw.Load(c.AltCcwAction);
                }
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Writes the same properties that Load reads for the current dial. Min and max are only
        /// trimmed and stay as strings, so a blank limit is saved as "" and not null, unlike the
        /// fields that go through Blank. Wrap is always written as "yes" or "no".
        /// </summary>
        public void Save(HangarControl.Services.StreamDeck.StreamDeckKeyConfig c)
        {
            string min  = _txtMin.Text?.Trim() ?? "";
            string max  = _txtMax.Text?.Trim() ?? "";
            string wrap = _chkWrap.IsChecked == true ? "yes" : "no";
            if (!IsAlt)
            {
                c.EncoderSimVar       = Blank(_txtVar.Text);
                c.EncoderSimVarUnits  = Blank(_txtUnits.Text);
                // Blank or unparseable text falls back to 1.0. For example, "0,5" fails to parse
                // under the invariant culture and is saved as 1.0.
                c.EncoderIncrement    = ParseDN(_txtIncrement.Text) ?? 1.0;
                // No fallback here: blank text saves null, leaving the fine step unset.
                c.EncoderFineIncrement = ParseDN(_txtFineIncrement.Text);
                c.MinValue            = min;
                c.MaxValue            = max;
                c.WrapAround          = wrap;
                c.EncoderZoneOverride = _chkZoneOverride.IsChecked == true;
                c.CwAction            = _cw.ToSpec();
                c.CcwAction           = _ccw.ToSpec();
                c.DcsCwAircraftId = _dcsCwAircraftId;
                c.DcsCwCommandId = Blank(_txtDcsCw.Text);
                c.DcsCwCommandName = _dcsCwCommandName;
                // Unlike the increment, an unparseable value saves null.
                c.DcsCwValue = ParseDN(_txtDcsCwValue.Text);
                c.DcsCcwAircraftId = _dcsCcwAircraftId;
                c.DcsCcwCommandId = Blank(_txtDcsCcw.Text);
                c.DcsCcwCommandName = _dcsCcwCommandName;
                c.DcsCcwValue = ParseDN(_txtDcsCcwValue.Text);
                c.DcsAxisAircraftId = _dcsAxisAircraftId;
                c.DcsAxisId = Blank(_txtAxisId.Text);
                c.DcsAxisName = _dcsAxisName;
                c.DcsAxisMin = ParseDN(_txtAxisMin.Text);
                c.DcsAxisMax = ParseDN(_txtAxisMax.Text);
                c.DcsAxisStep = ParseDN(_txtAxisStep.Text);
                c.DcsAxisStart = ParseDN(_txtAxisStart.Text);
                c.DcsAxisWrap = _chkAxisWrap.IsChecked == true ? "yes" : "no";
            }
            else
            {
                c.AltEncoderSimVar       = Blank(_txtVar.Text);
                c.AltEncoderSimVarUnits  = Blank(_txtUnits.Text);
                c.AltEncoderIncrement    = ParseDN(_txtIncrement.Text) ?? 1.0;
                c.AltEncoderFineIncrement = ParseDN(_txtFineIncrement.Text);
                c.AltMinValue            = min;
                c.AltMaxValue            = max;
                c.AltWrapAround          = wrap;
                c.AltEncoderZoneOverride = _chkZoneOverride.IsChecked == true;
                c.AltCwAction            = _cw.ToSpec();
                c.AltCcwAction           = _ccw.ToSpec();
            }
        }

        /// <summary>
        /// Opens a modal picker seeded with the current command id and value. Cancelling, or
        /// returning a blank id, changes nothing. A pick overwrites both text boxes and hands the
        /// aircraft id to onPicked with a null name, so the stored command name for that direction
        /// is cleared. Any exception is logged as a warning and not rethrown.
        /// </summary>
        private void BrowseDcsCommand(TextBox cmdBox, TextBox valBox, Action<string, string> onPicked)
        {
            try
            {
                var dlg = new DcsCommandPickerDialog(Blank(cmdBox.Text), ParseDN(valBox.Text))
                    { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedCommandId)) return;
                cmdBox.Text = dlg.SelectedCommandId;
                // Prefers SelectedValue and falls back to SelectedPressValue. For example, a null
                // SelectedValue with a press value of 1 writes "1".
                valBox.Text = (dlg.SelectedValue ?? dlg.SelectedPressValue).ToString(CultureInfo.InvariantCulture);
                onPicked(dlg.SelectedAircraftId, null);
                UpdateCaptions();
                // The text box assignments above have already raised Fire through TextChanged.
                // This call also covers a pick whose text matches what was already there.
                Fire();
            }
            catch (Exception ex) { App.Logger?.LogWarning("RotationPanel", "ROT-D01", $"DCS command picker: {ex.Message}"); }
        }

        /// <summary>
        /// Follows the same pattern as BrowseDcsCommand, but stores both the aircraft id and the
        /// display name returned by the picker. The picker is seeded with the current axis id; the
        /// other two arguments are passed as they stand.
        /// </summary>
        private void BrowseDcsAxis()
        {
            try
            {
                var dlg = new DcsAxisPickerDialog(Blank(_txtAxisId.Text), null, true)
                    { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedId)) return;
                _txtAxisId.Text = dlg.SelectedId;
                _dcsAxisAircraftId = dlg.SelectedAircraftId;
                _dcsAxisName = dlg.SelectedDisplayName;
                UpdateCaptions();
                Fire();
            }
            catch (Exception ex) { App.Logger?.LogWarning("RotationPanel", "ROT-D02", $"DCS axis picker: {ex.Message}"); }
        }

        /// <summary>
        /// The command caption shows the clockwise aircraft id when it is not null, and otherwise
        /// the counter-clockwise one. The axis caption appends the axis name after a bullet when
        /// one is set; for example, an aircraft id of "F-16C" with the name "Volume" shows
        /// "Aircraft: F-16C  •  Volume".
        /// </summary>
        private void UpdateCaptions()
        {
            if (IsAlt) return;
            var ac = _dcsCwAircraftId ?? _dcsCcwAircraftId;
            _txtDcsCmdAircraft.Text = string.IsNullOrWhiteSpace(ac)
                ? "No aircraft yet — browse to pick a command."
                : "Aircraft: " + ac;
            _txtAxisAircraft.Text = string.IsNullOrWhiteSpace(_dcsAxisAircraftId)
                ? "No aircraft yet — browse to pick an axis."
                : "Aircraft: " + _dcsAxisAircraftId
                  + (string.IsNullOrWhiteSpace(_dcsAxisName) ? "" : "  •  " + _dcsAxisName);
        }

        /// <summary>
        /// A small secondary-coloured caption that sits under each DCS section.
        /// </summary>
        private TextBlock MakeCaption() => new()
        {
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 6),
            Foreground = Brush("App.TextSecondaryBrush", HangarControl.Helpers.ThemePalette.FgColor(136, 136, 136))
        };

        /// <summary>
        /// The single gate for Changed. Every control handler routes through here, so setting
        /// _loading true mutes them all at once.
        /// </summary>
        private void Fire() { if (!_loading) Changed?.Invoke(); }

        /// <summary>
        /// Lays out the label and field horizontally. Callers append further mini labels, fields or
        /// buttons to the returned panel.
        /// </summary>
        private StackPanel Row(string label, System.Windows.UIElement field) => new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            Children = { Mini(label), field }
        };

        private TextBlock Mini(string t) => new()
        {
            Text = t,
            FontSize = 11,
            MinWidth = 70,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("App.TextSecondaryBrush", HangarControl.Helpers.ThemePalette.FgColor(136, 136, 136))
        };

        /// <summary>
        /// A width of zero or less means the default of 260. The handler is attached after the
        /// initial Text is set, so creating the box never raises Fire.
        /// </summary>
        private TextBox MakeText(string text, double width)
        {
            var t = new TextBox
            {
                Text = text,
                Width = width > 0 ? width : 260,
                Margin = new Thickness(0, 0, 10, 0),
                Background = Brush("App.SurfaceAltBrush", HangarControl.Helpers.ThemePalette.BgColor(26, 28, 32)),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                BorderBrush = Brush("App.BorderBrush", HangarControl.Helpers.ThemePalette.LineColor(58, 58, 58)),
                CaretBrush = Brush("App.TextBrush", Colors.Gainsboro),
                SelectionBrush = HangarControl.Helpers.ThemePalette.Ov(85, 192, 64, 0),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 5, 8, 5),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            t.TextChanged += (_, __) => Fire();
            return t;
        }

        /// <summary>
        /// Replaces the button template with a rounded Border. The Border binds its Background and
        /// BorderBrush to the button's own values, and a ContentPresenter centres the label inside
        /// it.
        /// </summary>
        private Button MakeButton(string content, double width)
        {
            var b = new Button
            {
                Content = content, Width = width, Height = 28,
                Background = Brush("App.SurfaceAltBrush", HangarControl.Helpers.ThemePalette.BgColor(26, 28, 32)),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                BorderBrush = Brush("App.BorderBrush", HangarControl.Helpers.ThemePalette.LineColor(58, 58, 58)),
                BorderThickness = new Thickness(1),
                FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            bd.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            bd.SetBinding(Border.BorderBrushProperty,
                new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var p = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            p.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            p.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(p);
            b.Template = new ControlTemplate(typeof(Button)) { VisualTree = bd };
            return b;
        }

        /// <summary>
        /// Looks up the theme key from this element upward. If the key is missing or is not a
        /// SolidColorBrush, a new brush is built from the fallback colour and frozen, which makes
        /// it read-only.
        /// </summary>
        private SolidColorBrush Brush(string key, Color fallback)
        {
            if (TryFindResource(key) is SolidColorBrush b) return b;
            var f = new SolidColorBrush(fallback); f.Freeze(); return f;
        }

        /// <summary>
        /// Turns empty or whitespace-only text into null and trims anything else. For example, "
        /// abc " becomes "abc".
        /// </summary>
        private static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Parses with the invariant culture and the Float style, which allows surrounding
        /// whitespace, a sign, a decimal point and an exponent, but no thousands separators. For
        /// example, "1e-2" gives 0.01, while null, "" or "1,000" give null.
        /// </summary>
        private static double? ParseDN(string s)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
    }
}
