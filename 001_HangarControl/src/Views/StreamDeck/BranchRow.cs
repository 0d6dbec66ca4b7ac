/*
 * Builds a WPF editor card, entirely in code, for one conditional Stream Deck encoder branch, and
 * converts between that card and a StreamDeckConditionalBranch. Load copies a branch into the
 * controls while _loading is set, so no Changed is raised. ToBranch reads the controls back,
 * trimming blanks to null, parsing numbers with the invariant culture, and dropping the Second
 * Layer fields that the selected mode does not use. Condition and LCD readout rows are child
 * controls kept in lists that mirror their panels, so list order is both display order and saved
 * order. Edits funnel through Fire, which notifies the owning panel through Changed. Moving or
 * deleting the whole card is only requested through MoveRequested and RemoveRequested, for that
 * panel to carry out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Views.StreamDeck
{
    /// <summary>
    /// One contextual ("optional") branch: a named set of conditions plus the five pieces of
    /// behaviour a stock encoder action has — rotation mode, counterclockwise/clockwise, press,
    /// touch — plus LCD readouts. Position in the list is priority; the first match wins, and a
    /// branch marked <c>IsDefault</c> is the fallback if nothing else matches.
    /// </summary>
    public sealed class BranchRow : Border
    {
        // ── raised outward (the panel wires these) ────────────────────────────────
        public Action Changed;
        /// <summary>
        /// Raised with this row when ✕ is clicked; the row never removes itself, so nothing happens
        /// unless the owning panel has set this handler.
        /// </summary>
        public Action<BranchRow> RemoveRequested;
        /// <summary>
        /// Raised by the ▲ and ▼ buttons; the row never reorders itself, so the bounds check and
        /// the reordering are left to the handler.
        /// </summary>
        public Action<BranchRow, int> MoveRequested;   // -1 up, +1 down

        // ── generic fields ────────────────────────────────────────────────────────
        private readonly TextBox _txtName;
        private readonly CheckBox _chkDefault;
        private readonly CheckBox _chkShowName;
        private readonly TextBlock _summary;
        private readonly ToggleButton _btnExpand;
        /// <summary>
        /// Holds the whole expanded editor; it stays collapsed until _btnExpand is checked, and
        /// SetExpanded toggles it.
        /// </summary>
        private readonly StackPanel _details;
        private readonly ComboBox _cmbLogic;
        private readonly StackPanel _panConditions;
        private readonly TextBlock _txtNoConditions;
        private readonly ComboBox _cmbRotationMode;
        private readonly StackPanel _panSimVar;
        /// <summary>
        /// Each of these is made by MakeText, so typing in any of them refreshes the summary and
        /// fires Changed.
        /// </summary>
        private readonly TextBox _txtVar, _txtUnits, _txtIncrement, _txtFineIncrement,
                                  _txtMin, _txtMax;
        private readonly CheckBox _chkWrap;
        private readonly StackPanel _panEvents;
        /// <summary>
        /// Every editor gets Changed = Fire. _cw and _ccw are only shown in "events" mode, but
        /// ToBranch saves all four whatever the mode.
        /// </summary>
        private readonly ActionSpecEditor _cw, _ccw, _press, _touch;

        // ── "On the Second Layer" ─────────────────────────────────────────────────
        // What the dial does while the Second Layer latch is on, in this branch. A separate
        // set of fields, because a Second Layer is normally doing something different —
        // editing the variable a SimVar branch watches, say.
        private readonly ComboBox _cmbAltMode;
        private readonly StackPanel _panAltSimVar;
        private readonly TextBox _txtAltVar, _txtAltUnits, _txtAltIncrement,
                                  _txtAltFineIncrement, _txtAltMin, _txtAltMax;
        private readonly CheckBox _chkAltWrap;
        private readonly StackPanel _panAltEvents;
        /// <summary>
        /// Unlike the main pair, these two are saved by ToBranch only while the Second Layer mode
        /// is "events".
        /// </summary>
        private readonly ActionSpecEditor _altCw, _altCcw;
        private readonly StackPanel _panSlots;

        /// <summary>
        /// Kept in the same order as _panConditions.Children. AddCondition and the remove handler
        /// update both together, and ToBranch saves from this list.
        /// </summary>
        private readonly List<ConditionRow> _conditions = new List<ConditionRow>();
        /// <summary>
        /// Mirrors _panSlots.Children; the move handler reorders this list and then rebuilds the
        /// panel from it.
        /// </summary>
        private readonly List<ReadoutRow> _slots = new List<ReadoutRow>();

        // Suppresses Changed while we rewrite fields on load.
        private bool _loading = true;

        /// <summary>
        /// Builds the control tree top to bottom: the header row, the summary line, then the
        /// collapsed details. The combo selections are made only at the end, once every field they
        /// touch exists.
        /// </summary>
        public BranchRow()
        {
            // Brush falls back to the given colour when the resource key is not found.
            Background = Brush("App.SurfaceBrush", ThemePalette.BgColor(20, 22, 26));
            BorderBrush = Brush("App.BorderBrush", ThemePalette.LineColor(42, 42, 42));
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(5);
            Padding = new Thickness(12, 10, 12, 10);
            Margin = new Thickness(0, 0, 0, 10);

            var root = new StackPanel();

            // ── collapsed summary row ─────────────────────────────────────────────
            var top = new StackPanel { Orientation = Orientation.Horizontal };
            top.Children.Add(Mini("Branch", 52));
            // The branch name; ToBranch saves it trimmed, or null when blank.
            _txtName = MakeText("", 190);
            _txtName.ToolTip = "Shown top-right on the LCD so you know which branch is live";
            top.Children.Add(_txtName);
            _chkDefault = new CheckBox
            {
                Content = "Default",
                Margin = new Thickness(6, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                FontSize = 12,
                ToolTip = "Marks this as the fallback branch. It is used only when no other branch matches, wherever it sits in the list.",
            };
            // Click is raised only by user interaction, not when Load assigns IsChecked, so
            // loading a branch never runs this handler.
            _chkDefault.Click += (_, __) => { UpdateSummary(); Fire(); };
            top.Children.Add(_chkDefault);
            _chkShowName = new CheckBox
            {
                Content = "Show name",
                IsChecked = true,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                FontSize = 12,
                ToolTip = "Show this branch name on the Stream Deck touch strip",
            };
            _chkShowName.Click += (_, __) => Fire();
            top.Children.Add(_chkShowName);

            // The up, down and delete buttons only raise requests. Order matters because a
            // branch's position in the list is its priority.
            var up = MakeButton("▲", 30);
            up.ToolTip = "Move up — order decides which branch wins";
            up.Click += (_, __) => MoveRequested?.Invoke(this, -1);
            top.Children.Add(up);
            var down = MakeButton("▼", 30);
            down.Click += (_, __) => MoveRequested?.Invoke(this, +1);
            top.Children.Add(down);
            var del = MakeButton("✕", 30);
            del.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
            del.Click += (_, __) => RemoveRequested?.Invoke(this);
            top.Children.Add(del);
            // Starts unchecked, so the card opens collapsed; SetExpanded also swaps the arrow
            // glyph.
            _btnExpand = new ToggleButton
            {
                Content = "⌄",
                Width = 30,
                Height = 26,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
            };
            StyleFlat(_btnExpand);
            _btnExpand.Checked += (_, __) => SetExpanded(true);
            _btnExpand.Unchecked += (_, __) => SetExpanded(false);
            top.Children.Add(_btnExpand);
            root.Children.Add(top);

            // Kept current by UpdateSummary and indented by 52, the same as the details panel
            // below.
            _summary = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(52, 6, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136)),
            };
            root.Children.Add(_summary);

            // ── expanded editor ───────────────────────────────────────────────────
            _details = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(52, 12, 0, 0),
            };

            // How multiple conditions combine.
            _details.Children.Add(Header("Use this branch when"));
            // The item Tags "and" and "or" are the values saved as ConditionLogic; the display
            // text is only for the UI.
            var logicRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8),
            };
            logicRow.Children.Add(Mini("Match", 52));
            _cmbLogic = MakeCombo(120);
            _cmbLogic.Items.Add(new ComboBoxItem { Content = "all of these", Tag = "and" });
            _cmbLogic.Items.Add(new ComboBoxItem { Content = "any of these", Tag = "or" });
            _cmbLogic.SelectionChanged += (_, __) => { UpdateSummary(); Fire(); };
            logicRow.Children.Add(_cmbLogic);
            _details.Children.Add(logicRow);

            _panConditions = new StackPanel();
            _details.Children.Add(_panConditions);

            // UpdateSummary shows this only while _conditions is empty.
            _txtNoConditions = new TextBlock
            {
                Text = "No conditions — this branch always matches. Put it last, or anything below it never runs.",
                FontSize = 11,
                FontStyle = FontStyles.Italic,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
                Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x80, 0x40)),
            };
            _details.Children.Add(_txtNoConditions);

            var addCond = MakeButton("+ Add Condition", 130);
            addCond.HorizontalAlignment = HorizontalAlignment.Left;
            addCond.Margin = new Thickness(0, 0, 0, 14);
            // AddCondition neither refreshes nor fires, so that Load can reuse it silently; the
            // button therefore does both here.
            addCond.Click += (_, __) => { AddCondition(null); UpdateSummary(); Fire(); };
            _details.Children.Add(addCond);

            // Rotation behaviour for this branch.
            _details.Children.Add(Header("Then turning the dial"));
            // The Tags "simvar" and "events" are saved as RotationMode; Load maps any value other
            // than "events" to "simvar".
            _cmbRotationMode = MakeCombo(200);
            _cmbRotationMode.Items.Add(new ComboBoxItem { Content = "Changes a variable", Tag = "simvar" });
            _cmbRotationMode.Items.Add(new ComboBoxItem { Content = "Fires actions (CW / CCW)", Tag = "events" });
            _cmbRotationMode.Margin = new Thickness(0, 0, 0, 10);
            _cmbRotationMode.HorizontalAlignment = HorizontalAlignment.Left;
            // Switching mode only swaps which panel is visible. The hidden panel keeps its values,
            // and ToBranch saves the main SimVar fields in either mode.
            _cmbRotationMode.SelectionChanged += (_, __) => { UpdateRotationUi(); UpdateSummary(); Fire(); };
            _details.Children.Add(_cmbRotationMode);

            _panSimVar = new StackPanel { Visibility = Visibility.Collapsed };
            _txtVar = MakeText("", 260);
            _txtVar.FontFamily = new FontFamily("Consolas");
            var varRow = Row("Variable", _txtVar);
            var browse = MakeButton("Browse ▾", 88);
            // Opens the context menu that is attached at the end of the constructor, once both the
            // variable and units boxes exist.
            browse.Click += (s, __) => VariableBrowseMenu.OpenUnder((Button)s);
            varRow.Children.Add(browse);
            _panSimVar.Children.Add(varRow);

            _txtUnits = MakeText("", 140);
            _panSimVar.Children.Add(Row("Units", _txtUnits));

            // Step starts at "1", the same default ToBranch uses when this box does not parse.
            _txtIncrement = MakeText("1", 84);
            _txtFineIncrement = MakeText("", 84);
            var stepRow = Row("Step", _txtIncrement);
            stepRow.Children.Add(Mini("Fine step", 66));
            stepRow.Children.Add(_txtFineIncrement);
            _panSimVar.Children.Add(stepRow);

            _txtMin = MakeText("", 84);
            _txtMax = MakeText("", 84);
            var minRow = Row("Min", _txtMin);
            minRow.Children.Add(Mini("Max", 40));
            minRow.Children.Add(_txtMax);
            _panSimVar.Children.Add(minRow);

            _chkWrap = new CheckBox
            {
                Content = "Wrap around at the limits",
                Margin = new Thickness(0, 2, 0, 10),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                FontSize = 12,
            };
            // Click fires only for user clicks; Load's assignment of IsChecked stays silent.
            _chkWrap.Click += (_, __) => Fire();
            _panSimVar.Children.Add(_chkWrap);

            _details.Children.Add(_panSimVar);

            _panEvents = new StackPanel { Visibility = Visibility.Collapsed };
            // Each direction editor gets its own PmdgTurnDirection value, "cw" or "ccw".
            _cw = new ActionSpecEditor("Clockwise") { Changed = Fire, PmdgTurnDirection = "cw" };
            _ccw = new ActionSpecEditor("Counter-clockwise") { Changed = Fire, PmdgTurnDirection = "ccw" };
            _panEvents.Children.Add(_cw);
            _panEvents.Children.Add(_ccw);
            _details.Children.Add(_panEvents);

            _details.Children.Add(Header("Pushing the dial or tapping the strip"));
            _details.Children.Add(Hint("Used when Dial Press or Touch Strip is set to run the active branch's action."));
            // Press and touch carry no direction and are saved whatever the rotation mode.
            _press = new ActionSpecEditor("Dial press") { Changed = Fire };
            _touch = new ActionSpecEditor("Touch strip tap") { Changed = Fire };
            _details.Children.Add(_press);
            _details.Children.Add(_touch);

            // ── On the Second Layer ───────────────────────────────────────────────
            // What the dial turns into while the Second Layer latch is on, in this branch.
            // Defaults to inheriting the dial's own Second Layer.
            _details.Children.Add(Header("On the Second Layer, turning the dial"));
            // The Tags "none", "simvar" and "events"; "none" is saved as a null AltRotationMode.
            _cmbAltMode = MakeCombo(240);
            _cmbAltMode.Items.Add(new ComboBoxItem { Content = "Uses the dial's own Second Layer", Tag = "none" });
            _cmbAltMode.Items.Add(new ComboBoxItem { Content = "Changes a variable", Tag = "simvar" });
            _cmbAltMode.Items.Add(new ComboBoxItem { Content = "Fires actions (CW / CCW)", Tag = "events" });
            _cmbAltMode.Margin = new Thickness(0, 0, 0, 10);
            _cmbAltMode.HorizontalAlignment = HorizontalAlignment.Left;
            // Only visibility is refreshed, because the summary line says nothing about the Second
            // Layer.
            _cmbAltMode.SelectionChanged += (_, __) => { UpdateRotationUi(); Fire(); };
            _details.Children.Add(_cmbAltMode);

            // Mirrors the main SimVar fields one to one, but ToBranch writes these only while the
            // Second Layer mode is "simvar".
            _panAltSimVar = new StackPanel { Visibility = Visibility.Collapsed };
            _txtAltVar = MakeText("", 260);
            _txtAltVar.FontFamily = new FontFamily("Consolas");
            var altVarRow = Row("Variable", _txtAltVar);
            var altBrowse = MakeButton("Browse ▾", 88);
            altBrowse.Click += (s, __) => VariableBrowseMenu.OpenUnder((Button)s);
            altVarRow.Children.Add(altBrowse);
            _panAltSimVar.Children.Add(altVarRow);

            _txtAltUnits = MakeText("", 140);
            _panAltSimVar.Children.Add(Row("Units", _txtAltUnits));

            _txtAltIncrement = MakeText("1", 84);
            _txtAltFineIncrement = MakeText("", 84);
            var altStepRow = Row("Step", _txtAltIncrement);
            altStepRow.Children.Add(Mini("Fine step", 66));
            altStepRow.Children.Add(_txtAltFineIncrement);
            _panAltSimVar.Children.Add(altStepRow);

            _txtAltMin = MakeText("", 84);
            _txtAltMax = MakeText("", 84);
            var altMinRow = Row("Min", _txtAltMin);
            altMinRow.Children.Add(Mini("Max", 40));
            altMinRow.Children.Add(_txtAltMax);
            _panAltSimVar.Children.Add(altMinRow);

            _chkAltWrap = new CheckBox
            {
                Content = "Wrap around at the limits",
                Margin = new Thickness(0, 2, 0, 10),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                FontSize = 12,
            };
            _chkAltWrap.Click += (_, __) => Fire();
            _panAltSimVar.Children.Add(_chkAltWrap);

            _details.Children.Add(_panAltSimVar);

            _panAltEvents = new StackPanel { Visibility = Visibility.Collapsed };
            _altCw = new ActionSpecEditor("Clockwise") { Changed = Fire, PmdgTurnDirection = "cw" };
            _altCcw = new ActionSpecEditor("Counter-clockwise") { Changed = Fire, PmdgTurnDirection = "ccw" };
            _panAltEvents.Children.Add(_altCw);
            _panAltEvents.Children.Add(_altCcw);
            _details.Children.Add(_panAltEvents);

            // ── LCD readouts ──────────────────────────────────────────────────────
            _details.Children.Add(Header("And the LCD shows"));
            // Holds the ReadoutRow controls, mirrored by _slots.
            _panSlots = new StackPanel();
            _details.Children.Add(_panSlots);

            var addSlot = MakeButton("+ Add Readout", 130);
            addSlot.HorizontalAlignment = HorizontalAlignment.Left;
            addSlot.Margin = new Thickness(0, 0, 0, 4);
            addSlot.Click += (_, __) =>
            {
                // AddSlot runs before the initializer below is evaluated, so _slots.Count already
                // includes the new row. The first readout gets Y = 25, the second 50, the third
                // 75, and from the fourth on Math.Min holds Y at 90.
                AddSlot(null).Load(new StreamDeckLcdSlot
                {
                    Enabled = true,
                    Format = "{value}",
                    FontSize = 20,
                    Color = "#FFFFFF",
                    X = 100,
                    Y = Math.Min(90, 25 + (_slots.Count - 1) * 25),
                });
                // AddSlot does not fire, so the button raises Changed itself.
                Fire();
            };
            _details.Children.Add(addSlot);

            _details.Children.Add(new TextBlock
            {
                Text = "Leave empty and this branch uses the encoder's own readouts.",
                FontSize = 11,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136)),
            });

            root.Children.Add(_details);
            Child = root;

            // Each menu is built with its own variable and units boxes and with Fire, then
            // attached to the matching Browse button.
            var menu = VariableBrowseMenu.Build(_txtVar, _txtUnits, null, Fire);
            browse.ContextMenu = menu;
            var altMenu = VariableBrowseMenu.Build(_txtAltVar, _txtAltUnits, null, Fire);
            altBrowse.ContextMenu = altMenu;

            // The SelectionChanged handlers call UpdateRotationUi and UpdateSummary, which read
            // controls created further down, so these selections must come last. Because _loading
            // is still true, the Fire inside those handlers does nothing.
            _cmbLogic.SelectedIndex = 0;
            _cmbRotationMode.SelectedIndex = 0;
            _cmbAltMode.SelectedIndex = 0;
            // Sets panel visibility and the summary from the final selections before _loading is
            // cleared.
            UpdateRotationUi();
            UpdateSummary();
            // From here on, Fire forwards to Changed.
            _loading = false;
        }

        // ── load / save ───────────────────────────────────────────────────────────
        public void Load(StreamDeckConditionalBranch b)
        {
            // Every TextChanged and SelectionChanged triggered by the writes below runs with Fire
            // suppressed, so Load itself never raises Changed. The finally block clears the flag
            // even if a nested Load throws.
            _loading = true;
            try
            {
                _txtName.Text = b.Name ?? "";
                _chkDefault.IsChecked = b.IsDefault;
                // ShowName becomes checked unless it is explicitly false.
                _chkShowName.IsChecked = b.ShowName != false;

                // Only "or", in any case, selects "any of these"; every other value, null
                // included, becomes "and".
                SelectTag(_cmbLogic, string.Equals(b.ConditionLogic, "or", StringComparison.OrdinalIgnoreCase) ? "or" : "and");

                // Both the panel and the list are cleared before re-adding, so loading twice does
                // not duplicate rows.
                _panConditions.Children.Clear();
                _conditions.Clear();
                if (b.Conditions != null)
                    foreach (var c in b.Conditions) AddCondition(c);

                SelectTag(_cmbRotationMode,
                    string.Equals(b.RotationMode, "events", StringComparison.OrdinalIgnoreCase) ? "events" : "simvar");
                _txtVar.Text = b.SimVar ?? "";
                _txtUnits.Text = b.SimVarUnits ?? "";
                // A missing Increment is shown as 1, and the other numbers are shown blank when
                // null. Invariant formatting lets ParseDN read them back: 0.5 becomes "0.5"
                // whatever the system locale.
                _txtIncrement.Text = (b.Increment ?? 1).ToString(CultureInfo.InvariantCulture);
                _txtFineIncrement.Text = b.FineIncrement?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtMin.Text = b.MinValue?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtMax.Text = b.MaxValue?.ToString(CultureInfo.InvariantCulture) ?? "";
                _chkWrap.IsChecked = b.WrapAround ?? false;

                _cw.Load(b.CwAction);
                _ccw.Load(b.CcwAction);
                _press.Load(b.PressAction);
                _touch.Load(b.TouchAction);

                // A null value becomes "none", and "actions" is accepted in place of "events". Any
                // unmatched value falls through SelectTag to the first item, "none".
                var alt = (b.AltRotationMode ?? "none").ToLowerInvariant();
                SelectTag(_cmbAltMode, alt == "actions" ? "events" : alt);
                _txtAltVar.Text = b.AltSimVar ?? "";
                _txtAltUnits.Text = b.AltSimVarUnits ?? "";
                _txtAltIncrement.Text = (b.AltIncrement ?? 1).ToString(CultureInfo.InvariantCulture);
                _txtAltFineIncrement.Text = b.AltFineIncrement?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtAltMin.Text = b.AltMinValue?.ToString(CultureInfo.InvariantCulture) ?? "";
                _txtAltMax.Text = b.AltMaxValue?.ToString(CultureInfo.InvariantCulture) ?? "";
                _chkAltWrap.IsChecked = b.AltWrapAround ?? false;
                _altCw.Load(b.AltCwAction);
                _altCcw.Load(b.AltCcwAction);

                // Readouts follow the same clear-then-add pattern as conditions.
                _panSlots.Children.Clear();
                _slots.Clear();
                if (b.DisplaySlots != null)
                    foreach (var s in b.DisplaySlots) AddSlot(s);
            }
            finally { _loading = false; }

            // These run after _loading is cleared, but they only change visibility and text, so
            // nothing fires.
            UpdateRotationUi();
            UpdateSummary();
        }

        /// <summary>
        /// Builds a fresh branch from the current controls on each call. Empty condition and
        /// readout lists become null. Unparsable Increment falls back to 1, while the other numbers
        /// become null. Second Layer fields follow the selected mode: with "events", AltSimVar
        /// through AltWrapAround are null even if their boxes hold text, and the alternate actions
        /// come from _altCw and _altCcw. With "none", every Alt field is null.
        /// </summary>
        public StreamDeckConditionalBranch ToBranch() => new StreamDeckConditionalBranch
        {
            Name = Blank(_txtName.Text),
            IsDefault = _chkDefault.IsChecked == true,
            ShowName = _chkShowName.IsChecked != false,

            Conditions = _conditions.Count == 0 ? null : _conditions.Select(c => c.ToCondition()).ToList(),
            ConditionLogic = SelectedTag(_cmbLogic) ?? "and",

            RotationMode = SelectedTag(_cmbRotationMode) ?? "simvar",
            SimVar = Blank(_txtVar.Text),
            SimVarUnits = Blank(_txtUnits.Text),
            Increment = ParseDN(_txtIncrement.Text) ?? 1,
            FineIncrement = ParseDN(_txtFineIncrement.Text),
            MinValue = ParseDN(_txtMin.Text),
            MaxValue = ParseDN(_txtMax.Text),
            WrapAround = _chkWrap.IsChecked == true,
            CwAction = _cw.ToSpec(),
            CcwAction = _ccw.ToSpec(),
            PressAction = _press.ToSpec(),
            TouchAction = _touch.ToSpec(),

            AltRotationMode = (SelectedTag(_cmbAltMode) == "simvar" || SelectedTag(_cmbAltMode) == "events")
                ? SelectedTag(_cmbAltMode) : null,
            AltSimVar = SelectedTag(_cmbAltMode) == "simvar" ? Blank(_txtAltVar.Text) : null,
            AltSimVarUnits = SelectedTag(_cmbAltMode) == "simvar" ? Blank(_txtAltUnits.Text) : null,
            AltIncrement = SelectedTag(_cmbAltMode) == "simvar" ? (ParseDN(_txtAltIncrement.Text) ?? 1) : (double?)null,
            AltFineIncrement = SelectedTag(_cmbAltMode) == "simvar" ? ParseDN(_txtAltFineIncrement.Text) : null,
            AltMinValue = SelectedTag(_cmbAltMode) == "simvar" ? ParseDN(_txtAltMin.Text) : null,
            AltMaxValue = SelectedTag(_cmbAltMode) == "simvar" ? ParseDN(_txtAltMax.Text) : null,
            AltWrapAround = SelectedTag(_cmbAltMode) == "simvar" ? _chkAltWrap.IsChecked == true : (bool?)null,
            AltCwAction = SelectedTag(_cmbAltMode) == "events" ? _altCw.ToSpec() : null,
            AltCcwAction = SelectedTag(_cmbAltMode) == "events" ? _altCcw.ToSpec() : null,

            DisplaySlots = _slots.Count == 0 ? null : _slots.Select(s => s.ToSlot()).ToList(),
        };

        // ── conditions ────────────────────────────────────────────────────────────
        private ConditionRow AddCondition(StreamDeckCondition seed)
        {
            // The condition count drives the summary, so a condition edit refreshes it before
            // firing.
            var row = new ConditionRow { Changed = () => { UpdateSummary(); Fire(); } };
            // Removes the row from both the list and the panel, keeping them parallel.
            row.RemoveRequested = r =>
            {
                _conditions.Remove(r);
                _panConditions.Children.Remove(r);
                UpdateSummary();
                Fire();
            };
            // A null seed leaves the row at ConditionRow's defaults. The row is added either way,
            // and nothing fires.
            if (seed != null) row.Load(seed);
            _conditions.Add(row);
            _panConditions.Children.Add(row);
            return row;
        }

        // ── LCD slots ─────────────────────────────────────────────────────────────
        private ReadoutRow AddSlot(StreamDeckLcdSlot seed)
        {
            // Readout edits go straight to Fire, because the summary does not describe readouts.
            var row = new ReadoutRow(isLcd: true) { Changed = Fire };
            row.RemoveRequested = r =>
            {
                _slots.Remove(r);
                _panSlots.Children.Remove(r);
                Fire();
            };
            row.MoveRequested = (r, d) =>
            {
                // i is -1 if the row is no longer listed, and j falls out of range at either end.
                // For example, moving the first row up gives j = -1, and nothing changes.
                int i = _slots.IndexOf(r), j = i + d;
                if (i < 0 || j < 0 || j >= _slots.Count) return;
                _slots.RemoveAt(i);
                _slots.Insert(j, r);
                // The panel is rebuilt from the list, so the on-screen order matches the saved
                // order.
                _panSlots.Children.Clear();
                foreach (var x in _slots) _panSlots.Children.Add(x);
                Fire();
            };
            // A null seed leaves the row at ReadoutRow's defaults; the Add Readout button loads
            // its own starting values afterwards.
            if (seed != null) row.Load(seed);
            _slots.Add(row);
            _panSlots.Children.Add(row);
            return row;
        }

        // ── layout helpers ────────────────────────────────────────────────────────
        private void UpdateRotationUi()
        {
            // No selection counts as "simvar" for the main mode and "none" for the Second Layer.
            // At most one panel of each pair is visible, and neither Second Layer panel is visible
            // under "none".
            var mode = SelectedTag(_cmbRotationMode) ?? "simvar";
            _panSimVar.Visibility = mode == "simvar" ? Visibility.Visible : Visibility.Collapsed;
            _panEvents.Visibility = mode == "events" ? Visibility.Visible : Visibility.Collapsed;

            var alt = SelectedTag(_cmbAltMode) ?? "none";
            _panAltSimVar.Visibility = alt == "simvar" ? Visibility.Visible : Visibility.Collapsed;
            _panAltEvents.Visibility = alt == "events" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Also shows the no-conditions hint; it is called after any change to the conditions, the
        /// logic, the rotation mode or a text box.
        /// </summary>
        private void UpdateSummary()
        {
            _txtNoConditions.Visibility = _conditions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // One condition with "and" gives "1 condition (all)"; three with "or" give "3
            // conditions (any)".
            string when = _conditions.Count == 0
                ? "always"
                : $"{_conditions.Count} condition{(_conditions.Count == 1 ? "" : "s")} ({((SelectedTag(_cmbLogic) ?? "and") == "or" ? "any" : "all")})";
            // Events mode gives "fires actions", and a blank variable gives "no variable set".
            // Otherwise the trimmed name is used, as in "2 conditions (any)  →  FOO".
            string act = (SelectedTag(_cmbRotationMode) ?? "simvar") == "events"
                ? "fires actions"
                : (string.IsNullOrWhiteSpace(_txtVar.Text) ? "no variable set" : _txtVar.Text.Trim());
            _summary.Text = when + "  →  " + act;
        }

        /// <summary>
        /// Only changes visibility and the glyph; expanding is not an edit, so nothing fires.
        /// </summary>
        private void SetExpanded(bool on)
        {
            _details.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            _btnExpand.Content = on ? "⌃" : "⌄";
        }

        /// <summary>
        /// The single gate between internal edits and the owner: it does nothing while _loading is
        /// true.
        /// </summary>
        private void Fire() { if (!_loading) Changed?.Invoke(); }

        private TextBlock Header(string t) => new TextBlock
        {
            Text = t,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = Brush("App.TextBrush", Colors.Gainsboro),
        };

        private TextBlock Hint(string t) => new TextBlock
        {
            Text = t,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136)),
        };

        /// <summary>
        /// Returns the horizontal panel, so callers can append more controls, such as Browse or a
        /// second label and box.
        /// </summary>
        private StackPanel Row(string label, UIElement field) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            Children = { Mini(label, 52), field },
        };

        /// <summary>
        /// MinWidth rather than Width, so a longer label can grow instead of being clipped.
        /// </summary>
        private TextBlock Mini(string t, double w) => new TextBlock
        {
            Text = t,
            FontSize = 11,
            MinWidth = w,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("App.TextSecondaryBrush", ThemePalette.FgColor(136, 136, 136)),
        };

        private ComboBox MakeCombo(double w) => new ComboBox
        {
            Width = w,
            Margin = new Thickness(0, 0, 6, 0),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>
        /// Every box made here refreshes the summary and calls Fire on each keystroke; during Load,
        /// Fire is suppressed.
        /// </summary>
        private TextBox MakeText(string text, double w)
        {
            var t = new TextBox
            {
                Text = text,
                Width = w,
                Margin = new Thickness(0, 0, 6, 0),
                Background = Brush("App.SurfaceAltBrush", ThemePalette.BgColor(26, 28, 32)),
                Foreground = Brush("App.TextBrush", Colors.Gainsboro),
                BorderBrush = Brush("App.BorderBrush", ThemePalette.LineColor(58, 58, 58)),
                CaretBrush = Brush("App.TextBrush", Colors.Gainsboro),
                SelectionBrush = ThemePalette.Ov(85, 192, 64, 0),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // WPF's default TextBox template paints its Foreground, Background and
            // SelectionBrush from the SystemColors ([WindowTextColor], [WindowColor],
            // [HighlightTextColor]) rather than from anything set here, which left typed text
            // dark-on-dark. Use the app's palette instead.
            t.TextChanged += (_, __) => { UpdateSummary(); Fire(); };
            return t;
        }

        private Button MakeButton(string content, double w)
        {
            var b = new Button
            {
                Content = content,
                Width = w,
                Height = 26,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Replaces the button's whole template with the flat one built by StyleFlat.
            StyleFlat(b);
            return b;
        }

        /// <summary>
        /// Works for both Button and ToggleButton, because the template's target type is taken from
        /// b.GetType().
        /// </summary>
        private void StyleFlat(ButtonBase b)
        {
            b.Background = Brush("App.SurfaceAltBrush", ThemePalette.BgColor(26, 28, 32));
            b.Foreground = Brush("App.TextBrush", Colors.Gainsboro);
            b.BorderBrush = Brush("App.BorderBrush", ThemePalette.LineColor(58, 58, 58));
            b.BorderThickness = new Thickness(1);
            b.FontSize = 12;
            b.Cursor = Cursors.Hand;

            // A plain ControlTemplate — no ModernWpf. ModernWpf's default button style overrides
            // Background, which is why a styled button would otherwise come out white.
            var box = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            // The template's Border binds Background and BorderBrush to the button's own
            // properties, so the values set above show through; thickness is fixed at 1.
            box.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(3));
            box.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background")
                { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            box.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,
                new System.Windows.Data.Binding("BorderBrush")
                { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            box.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            // Centres the content, such as the arrow and cross glyphs, inside the border.
            var content = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            box.AppendChild(content);

            b.Template = new ControlTemplate(b.GetType()) { VisualTree = box };
        }

        /// <summary>
        /// TryFindResource searches from this element outward; a found resource is used only if it
        /// is a SolidColorBrush. The result is looked up once, so later resource changes do not
        /// reach properties already set.
        /// </summary>
        private SolidColorBrush Brush(string key, Color fallback)
        {
            if (TryFindResource(key) is SolidColorBrush found) return found;
            var brush = new SolidColorBrush(fallback);
            // A frozen brush cannot be modified afterwards.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Matches Tag text case-insensitively, so "EVENTS" selects the "events" item. The first
        /// match wins, and with no match the first item is selected if any exist.
        /// </summary>
        private static void SelectTag(ComboBox c, string tag)
        {
            foreach (var it in c.Items.OfType<ComboBoxItem>())
                if (string.Equals(it.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase)) { c.SelectedItem = it; return; }
            if (c.Items.Count > 0) c.SelectedIndex = 0;
        }

        /// <summary>
        /// Null when nothing is selected; callers supply their own default.
        /// </summary>
        private static string SelectedTag(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        /// <summary>
        /// Whitespace-only input becomes null, and anything else is trimmed.
        /// </summary>
        private static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        /// <summary>
        /// NumberStyles.Float allows surrounding whitespace, a leading sign, a decimal point and an
        /// exponent, but no thousands separator. "2.5e1" gives 25, while "1,000" and "" give null.
        /// </summary>
        private static double? ParseDN(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
    }
}
