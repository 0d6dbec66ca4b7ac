/*
 * Builds the state-monitor and display-values sections of the touch panel widget editor, and keeps
 * the state section's rule list in step with the selected icon. BuildStateSection lays out the
 * watch source, single-threshold rows, rotation fields and a per-position rule list inside
 * _statePanel. UpdatePositionMode reads the selected icon's position count and seeds, re-seeds or
 * clears those rule rows, guided by _autoSeededPositions. It then hides the single-threshold rows
 * whenever rules exist. AddDisplayValueEntry builds one editable row per display binding and keeps
 * _displayEntries and _displayListPanel in the same order. Most edits push changes straight to the
 * preview through ApplyToLiveWidget.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Services.TouchPanel
{
    public partial class TouchPanelWidgetEditor : System.Windows.Controls.UserControl
    {
        // ── STATE MONITOR section ──────────────────────────────────────────
        private UIElement BuildStateSection()
        {
            // Only the enable checkbox sits directly in the section; every other control goes into
            // _statePanel, which starts collapsed further down.
            var panel = MakeSection("STATE MONITOR");

            panel.Children.Add(_chkStateEnabled);

            // Each item's Tag, not its Content, names the watch source; the selection handler
            // below and the rest of the editor read the Tag.
            _cmbWatchType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "LVar",           Tag = "lvar" });
            _cmbWatchType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "SimVar",         Tag = "simvar" });
            _cmbWatchType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "B:Var (WASM)",    Tag = "bvar" });
            _cmbWatchType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Flag",            Tag = "flag" });
            _cmbWatchType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "HC Variable",     Tag = "hcvar" });
            _cmbWatchType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "DCS Argument",    Tag = "dcsarg" });
            _cmbWatchType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "DCS Telemetry (LoGet)", Tag = "dcsloget" });
            // The button's own toggle state is what's displayed, so there's no
            // external variable to watch.
            _cmbWatchType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "This button's toggle (ON/OFF)", Tag = "toggle" });
            // LVar is preselected for a new widget.
            _cmbWatchType.SelectedIndex = 0;
            StyleCombo(_cmbWatchType);
            // Picking "toggle" fills the variable with "self". Picking anything else clears the
            // box only if it still holds exactly "self" after trimming, so a typed name survives.
            // Example: "L:GEAR" becomes "self" on toggle, then "" when switching back to SimVar.
            _cmbWatchType.SelectionChanged += (_, __) => {
                var tag = (_cmbWatchType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
                if (tag == "toggle")
                    _txtWatchVar.Text = "self";
                else if (_txtWatchVar.Text.Trim() == "self")
                    _txtWatchVar.Text = "";
            };

            // These defaults feed the single-threshold mode, which compares the watched value
            // against 0.5 in plain number units.
            _txtWatchUnits.Text = "number";
            _txtWatchThreshold.Text = "0.5";
            StyleTextBox(_txtSelectionGroup);
            _statePanel.Children.Add(MakeRow("Selection Group", _txtSelectionGroup));
            StyleTextBox(_txtArmedAxis);
            _txtArmedAxis.Text = "(none)";
            // The Set button is docked right and added before the text box, because a DockPanel
            // lets its last child fill the remaining width.
            var armedRow = new DockPanel();
            var btnArmedAxis = MakeButton("Set...", false);
            btnArmedAxis.Click += (_, __) => PickArmedAxis();
            DockPanel.SetDock(btnArmedAxis, Dock.Right);
            armedRow.Children.Add(btnArmedAxis);
            armedRow.Children.Add(_txtArmedAxis);
            _statePanel.Children.Add(MakeRow("Armed Axis (slider target)", armedRow));

            _statePanel.Children.Add(MakeRow("Watch Type", _cmbWatchType));
            _statePanel.Children.Add(MakeRow("Variable",
                MakeTextWithBrowse(_txtWatchVar, () => BrowseWatchVariable(), "Browse")));
            _statePanel.Children.Add(MakeRow("Units", _txtWatchUnits));
            // The Threshold row is kept in a field so UpdatePositionMode can hide it; it is added
            // to the panel only after the Active rows exist.
            _rowThreshold = MakeRow("Threshold", _txtWatchThreshold);

            // The three swatches start transparent and change only when their text box raises
            // TextChanged.
            const double activePreviewSize = 24;
            var activeBgPreview  = new Border { Width = activePreviewSize, Height = activePreviewSize, CornerRadius = new System.Windows.CornerRadius(3), BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(6,0,0,0), Background = System.Windows.Media.Brushes.Transparent };
            var activeTextPreview = new Border { Width = activePreviewSize, Height = activePreviewSize, CornerRadius = new System.Windows.CornerRadius(3), BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(6,0,0,0), Background = System.Windows.Media.Brushes.Transparent };
            var activeIconPreview = new Border { Width = activePreviewSize, Height = activePreviewSize, CornerRadius = new System.Windows.CornerRadius(3), BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(6,0,0,0), Background = System.Windows.Media.Brushes.Transparent };
            _rowActiveBg        = MakeRow("Active Background Color", MakeColorRow(_txtActiveBg, activeBgPreview, ""));
            _rowActiveText      = MakeRow("Active Label Color",      MakeColorRow(_txtActiveText, activeTextPreview, ""));
            _rowActiveIconColor = MakeRow("Active Icon Color",       MakeColorRow(_txtActiveIconColor, activeIconPreview, ""));
            _rowActiveLabel     = MakeRow("Active Label (text shown when active)", _txtActiveLabel);
            // Each color box redraws its own swatch as it is typed into.
            _txtActiveBg.TextChanged        += (_, __) => UpdateColorPreview(_txtActiveBg, activeBgPreview);
            _txtActiveText.TextChanged      += (_, __) => UpdateColorPreview(_txtActiveText, activeTextPreview);
            _txtActiveIconColor.TextChanged += (_, __) => UpdateColorPreview(_txtActiveIconColor, activeIconPreview);

            // These five rows form the single-state settings. UpdatePositionMode collapses all of
            // them once any per-position rule exists.
            _statePanel.Children.Add(_rowThreshold);
            _statePanel.Children.Add(_rowActiveBg);
            _statePanel.Children.Add(_rowActiveText);
            _statePanel.Children.Add(_rowActiveIconColor);
            _statePanel.Children.Add(_rowActiveLabel);

            // ── Rotation settings ─────────────────────────────────────────
            // The angle fields are only shown while rotating with the watched
            // variable is switched on.
            _statePanel.Children.Add(new TextBlock
            {
                Text       = "ROTATION",
                FontSize   = 10, Foreground = Accent,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin     = new System.Windows.Thickness(0,12,0,2),
            });
            // Two separate rotation options are added here; only the second one reveals the angle
            // fields.
            _statePanel.Children.Add(_chkRotateFromStates);
            _statePanel.Children.Add(_chkRotateWithWatch);
            _txtRotateDegPerUnit.Text = "15";
            // The slider limits the picked range, with degrees per unit running from -180 to 180
            // and the angles from -360 to 360.
            _rotatePanel.Children.Add(MakeSliderRow("Degrees per unit",     _txtRotateDegPerUnit, -180, 180, 1));
            _txtRotateZeroValue.Text = "0";
            StyleTextBox(_txtRotateZeroValue);
            _rotatePanel.Children.Add(MakeRow("Variable value at the start angle", _txtRotateZeroValue));
            _txtRotateBaseDeg.Text = "0";
            _rotatePanel.Children.Add(MakeSliderRow("Start angle (degrees)", _txtRotateBaseDeg,     -360, 360, 1));
            _txtRotateMin.Text = "-360";
            _rotatePanel.Children.Add(MakeSliderRow("Minimum angle",      _txtRotateMin,      -360, 360, 1));
            _txtRotateMax.Text = "360";
            _rotatePanel.Children.Add(MakeSliderRow("Maximum angle",      _txtRotateMax,      -360, 360, 1));
            // The angle fields start hidden; the Checked handler below reveals them.
            _rotatePanel.Visibility = Visibility.Collapsed;
            _statePanel.Children.Add(_rotatePanel);
            // Every change to either rotation checkbox also refreshes the live widget, so the
            // preview reacts immediately.
            _chkRotateWithWatch.Checked   += (_, __) => { _rotatePanel.Visibility = Visibility.Visible;   ApplyToLiveWidget(); };
            _chkRotateWithWatch.Unchecked += (_, __) => { _rotatePanel.Visibility = Visibility.Collapsed; ApplyToLiveWidget(); };
            _chkRotateFromStates.Checked   += (_, __) => ApplyToLiveWidget();
            _chkRotateFromStates.Unchecked += (_, __) => ApplyToLiveWidget();
            _txtRotateZeroValue.TextChanged += (_, __) => ApplyToLiveWidget();

            var btnAddPosition = MakeButton("+ Add Position State", false);
            btnAddPosition.Margin = new System.Windows.Thickness(0, 4, 0, 4);
            // Clearing the flag must come before UpdatePositionMode. Example: a 3-position icon
            // has 3 auto-seeded rules, and one click makes 4. If the flag were still set, the
            // count mismatch would wipe the list and re-seed 3, losing the new row.
            btnAddPosition.Click += (_, __) => {
                // A click means an explicit, hand-chosen rule set from here on —
                // never keep treating it as an auto-seed to be replaced.
                _autoSeededPositions = false;
                AddWatchStateEntry(null);
                UpdatePositionMode();
                ApplyToLiveWidget();
            };

            // This starting hint is replaced by UpdatePositionMode, which picks its text by
            // whether rules exist.
            _multiStateHeader = new TextBlock
            {
                Text = "Rules are checked top to bottom, first match wins. Blank colors fall back to the widget's own.",
                Foreground = FgDim, FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 8, 0, 6),
            };
            // The hint, the rule rows and the add button stack in that order, so new rules appear
            // above the button.
            _multiStatePanel.Children.Add(_multiStateHeader);
            _multiStatePanel.Children.Add(_multiStateListPanel);
            _multiStatePanel.Children.Add(btnAddPosition);
            _statePanel.Children.Add(_multiStatePanel);
            // The whole monitor body stays hidden until the enable checkbox or UpdatePositionMode
            // shows it.
            _statePanel.Visibility = Visibility.Collapsed;

            panel.Children.Add(_statePanel);
            return WrapSection(panel);
        }

        /// <summary>
        /// Reconciles the rule list with the selected icon's number of positions, then switches
        /// between single-threshold and rule-based layout. It is called after an icon pick, after a
        /// manual rule add and during load.
        /// </summary>
        private void UpdatePositionMode()
        {
            var tag = (_cmbIcon.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            int pos;
            // A failing lookup counts as one position, and any result below 1 is clamped. For
            // example, 0 becomes 1, so the icon is treated as single-position.
            try { pos = IconLibrary.Instance.GetPositionCount(tag); } catch { pos = 1; }
            _positionCount = pos < 1 ? 1 : pos;
            if (_positionCount > 1)
            {
                // Seeding happens only into an empty list, so rules loaded from a saved widget or
                // built by hand are left as they are.
                if (_watchStateEntries.Count == 0)
                {
                    SeedPositionRules(_positionCount);
                    _autoSeededPositions = true;
                    // Only on a live pick/build — a load must reflect the saved
                    // value, never a forced-on state monitor.
                    if (!_isLoading)
                    {
                        // Auto-seeding a multi-position icon switches the monitor on and shows it,
                        // so the new rules take effect without an extra click.
                        _chkStateEnabled.IsChecked = true;
                        _statePanel.Visibility = Visibility.Visible;
                    }
                }
                else if (_autoSeededPositions && _watchStateEntries.Count != _positionCount)
                {
                    // An auto-created rule set seeded for a different detent
                    // count: re-seed it so the editor shows every position.
                    // A rule set the user built by hand is never touched.
                    ClearWatchStateEntries();
                    SeedPositionRules(_positionCount);
                }
            }
            else if (_autoSeededPositions)
            {
                // The icon is now single-position, so rules that were auto-seeded for the old icon
                // are dropped. Hand-built rules stay, because the flag is false for them.
                ClearWatchStateEntries();
                _autoSeededPositions = false;
            }
            // Having any rule at all, seeded or hand-built, hides Threshold and the Active rows.
            bool hasRules = _watchStateEntries.Count > 0;
            var singleVis = hasRules ? Visibility.Collapsed : Visibility.Visible;
            // Each row is null-checked because it is assigned in BuildStateSection; an earlier
            // call only updates the rule list.
            if (_rowThreshold      != null) _rowThreshold.Visibility      = singleVis;
            if (_rowActiveBg       != null) _rowActiveBg.Visibility       = singleVis;
            if (_rowActiveText     != null) _rowActiveText.Visibility     = singleVis;
            if (_rowActiveIconColor != null) _rowActiveIconColor.Visibility = singleVis;
            if (_rowActiveLabel    != null) _rowActiveLabel.Visibility    = singleVis;
            if (_multiStateHeader  != null) _multiStateHeader.Text =
                hasRules
                    ? "One rule per switch position, checked top to bottom, first match wins. Each rule sets the position the switch is drawn in and how it lights there. Blank colors fall back to the widget's own. These replace Threshold and the Active colors."
                    : "Rules are checked top to bottom, first match wins. Add one per position to drive a multi-position switch from a variable.";
            // Headers are renumbered last, so they pick up detent names for the icon that is
            // selected now.
            RenumberWatchStateEntries();
        }

        // One rule per detent: value i selects icon position i + 1, highlighted.
        private void SeedPositionRules(int count)
        {
            // For count 3 this adds ==0 → position 1, ==1 → position 2 and ==2 → position 3, all
            // highlighted.
            for (int i = 0; i < count; i++)
                AddWatchStateEntry(new WatchStateRule
                {
                    Operator = "==", Value = i, IconPosition = i + 1, Highlight = true,
                });
        }

        private void ClearWatchStateEntries()
        {
            // The entry list and its rows are cleared together, so _watchStateEntries never points
            // at rows that are no longer shown.
            _watchStateEntries.Clear();
            _multiStateListPanel.Children.Clear();
        }

        // Header for a rule row, with the icon's detent name when one is known.
        private string PositionHeaderText(int index)
        {
            // Example: index 1 on a mag_switch icon gives "Position 2 (R)"; an icon without names
            // gives "Position #2". An index outside the name array also falls back to the plain
            // form.
            var names = DetentNames();
            return names != null && index >= 0 && index < names.Length
                ? $"Position {index + 1} ({names[index]})"
                : $"Position #{index + 1}";
        }

        // Named positions of the selected multi-position icon, or null when
        // the icon has a single position or no known names.
        private string[]? DetentNames()
        {
            // Single-position icons never have detent names, whatever their tag.
            if (_positionCount <= 1) return null;
            // The tag is lowercased, and a missing selection becomes "", which matches no named
            // icon below.
            var iconTag = ((_cmbIcon.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "").ToLowerInvariant();
            // This is a prefix test, so every tag that starts with mag_switch gets the same five
            // names.
            if (iconTag.StartsWith("mag_switch"))
                return new[] { "OFF", "R", "L", "BOTH", "START" };
            if (iconTag == "pos3_hrock" || iconTag == "pos3_slide")
                return new[] { "Left", "Centre", "Right" };
            if (iconTag == "pos3_rotary")
                return new[] { "Pos 1", "Pos 2", "Pos 3" };
            // Any other 3-position icon gets Up/Centre/Down, and icons with other position counts
            // get no names.
            return _positionCount == 3
                ? new[] { "Up", "Centre", "Down" }
                : null;
        }

        // ── DISPLAY VALUES section ─────────────────────────────────────────
        private UIElement BuildDisplaySection()
        {
            // The display section follows the same pattern: an enable checkbox, plus a collapsible
            // body that holds the list and its add button.
            var panel = MakeSection("DISPLAY VALUES");

            panel.Children.Add(_chkDisplayEnabled);

            var btnAdd = MakeButton("+ Add Display Value", false);
            btnAdd.Margin = new System.Windows.Thickness(0, 4, 0, 4);
            // Passing null creates an entry with default values rather than copying a saved
            // binding.
            btnAdd.Click += (_, __) => AddDisplayValueEntry(null);

            _displayPanel.Children.Add(_displayListPanel);
            _displayPanel.Children.Add(btnAdd);
            // The body starts hidden until display values are enabled.
            _displayPanel.Visibility = Visibility.Collapsed;

            panel.Children.Add(_displayPanel);
            return WrapSection(panel);
        }

        /// <summary>
        /// Builds the controls for one display binding. It fills them from existing when given,
        /// otherwise uses the defaults, and wires live updates. It then appends the entry to
        /// _displayEntries and its panel to _displayListPanel in the same position.
        /// </summary>
        private void AddDisplayValueEntry(DisplayValueBinding? existing)
        {
            var entry = new DisplayValueEntry();
            // A loaded binding keeps its saved Id; a new entry keeps whatever Id DisplayValueEntry
            // gives it.
            if (existing != null) entry.Id = existing.Id;

            var entryPanel = new StackPanel
            {
                Margin = new System.Windows.Thickness(0, 4, 0, 8),
                Background = ThemePalette.Bg(26, 26, 26),
            };
            // The panel is stored on the entry so Remove and RenumberDisplayEntries can find its
            // header.
            entry.Panel = entryPanel;

            var header = new DockPanel { Margin = new System.Windows.Thickness(4, 4, 4, 2) };
            // The number comes from the count before this entry is added, so the first entry reads
            // #1.
            var lblIdx = new TextBlock
            {
                Text = $"Display Value #{_displayEntries.Count + 1}",
                Foreground = Accent, FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var btnRemove = MakeButton("Remove", false);
            btnRemove.MinWidth = 60;
            btnRemove.HorizontalAlignment = HorizontalAlignment.Right;
            // Remove is docked right and added first, so the index label fills the rest of the
            // header.
            DockPanel.SetDock(btnRemove, Dock.Right);
            header.Children.Add(btnRemove);
            // RenumberDisplayEntries finds this label by its SemiBold weight, so it must stay the
            // only SemiBold TextBlock in the header.
            header.Children.Add(lblIdx);
            entryPanel.Children.Add(header);

            // These offer the same source tags as the watch type, without the button-toggle
            // option.
            entry.CmbType = new ComboBox();
            entry.CmbType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "LVar",                    Tag = "lvar" });
            entry.CmbType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "SimVar",                  Tag = "simvar" });
            entry.CmbType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "B:Var (WASM)",             Tag = "bvar" });
            entry.CmbType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Flag",                     Tag = "flag" });
            entry.CmbType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "HC Variable",              Tag = "hcvar" });
            entry.CmbType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "DCS Argument",             Tag = "dcsarg" });
            entry.CmbType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "DCS Telemetry (LoGet)",    Tag = "dcsloget" });
            entry.CmbType.SelectedIndex = 1; // SimVar default
            StyleCombo(entry.CmbType);
            entryPanel.Children.Add(MakeRow("Type", entry.CmbType));

            entry.TxtVariable = new TextBox();
            StyleTextBox(entry.TxtVariable);
            var capturedEntry = entry;
            entryPanel.Children.Add(MakeRow("Variable",
                MakeTextWithBrowse(entry.TxtVariable, () => BrowseDisplayVariableForEntry(capturedEntry), "Browse")));
            entry.TxtUnits = new TextBox { Text = "number" };
            StyleTextBox(entry.TxtUnits);
            entryPanel.Children.Add(MakeRow("Units", entry.TxtUnits));

            entry.TxtFormat = new TextBox { Text = "F1" };
            StyleTextBox(entry.TxtFormat);
            entryPanel.Children.Add(MakeRow("Format", entry.TxtFormat));

            // Blank when: a number or comma-separated comparisons, e.g.
            // "<=-9999,>99999" or "-20000".
            entry.TxtBlankWhen = new TextBox { ToolTip = "Show nothing when the value matches. A number like -20000, or a comparison like <=-9999 or >99999. Separate several with commas." };
            StyleTextBox(entry.TxtBlankWhen);
            entryPanel.Children.Add(MakeRow("Blank when", entry.TxtBlankWhen));

            entry.TxtLabel = new TextBox();
            StyleTextBox(entry.TxtLabel);
            entryPanel.Children.Add(MakeRow("Label (blank = widget label)", entry.TxtLabel));

            // 0 = auto
            entry.TxtLabelFontSize = new TextBox { Text = "0" };
            // The label size slider runs from 0 to 200, and 0 leaves the size automatic.
            entryPanel.Children.Add(MakeSliderRow("Label Size (0 = auto)", entry.TxtLabelFontSize, 0, 200, 1));
            entry.TxtLabelColor = new TextBox();
            const double dispPrevSize = 24;
            // These swatches start white, unlike the transparent ones in the state section.
            var labelPreview = new Border { Width = dispPrevSize, Height = dispPrevSize, CornerRadius = new System.Windows.CornerRadius(3), BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(6,0,0,0), Background = System.Windows.Media.Brushes.White };
            entryPanel.Children.Add(MakeRow("Label Color", MakeColorRow(entry.TxtLabelColor, labelPreview, "")));
            entry.TxtLabelOffsetX = new TextBox { Text = "0" };
            entryPanel.Children.Add(MakeSliderRow("Label Position X", entry.TxtLabelOffsetX, -500, 500, 1));
            entry.TxtLabelOffsetY = new TextBox { Text = "0" };
            entryPanel.Children.Add(MakeSliderRow("Label Position Y", entry.TxtLabelOffsetY, -500, 500, 1));

            entry.TxtFontSize = new TextBox { Text = "0" };
            entryPanel.Children.Add(MakeSliderRow("Value Size (0 = default)", entry.TxtFontSize, 0, 200, 1));
            entry.TxtColor = new TextBox();
            var valuePreview = new Border { Width = dispPrevSize, Height = dispPrevSize, CornerRadius = new System.Windows.CornerRadius(3), BorderBrush = BdInput, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(6,0,0,0), Background = System.Windows.Media.Brushes.White };
            entryPanel.Children.Add(MakeRow("Value Color", MakeColorRow(entry.TxtColor, valuePreview, "")));

            // The font box is editable, so a font that is not in the list can be typed in by name.
            entry.CmbFontFamily = new ComboBox { IsEditable = true };
            entry.CmbFontFamily.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "(default monospace)" });
            entry.CmbFontFamily.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Consolas" });
            entry.CmbFontFamily.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Segoe UI" });
            entry.CmbFontFamily.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Arial" });
            entry.CmbFontFamily.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "DSEG7 Classic" });
            entry.CmbFontFamily.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "DSEG14 Classic" });
            entry.CmbFontFamily.SelectedIndex = 0;
            StyleCombo(entry.CmbFontFamily);
            entryPanel.Children.Add(MakeRow("Font Family", entry.CmbFontFamily));

            entry.TxtOffsetX = new TextBox { Text = "0" };
            entryPanel.Children.Add(MakeSliderRow("Value Position X", entry.TxtOffsetX, -500, 500, 1));
            entry.TxtOffsetY = new TextBox { Text = "0" };
            entryPanel.Children.Add(MakeSliderRow("Value Position Y", entry.TxtOffsetY, -500, 500, 1));

            entry.CmbAlign = new ComboBox();
            entry.CmbAlign.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Left",   Tag = "left" });
            entry.CmbAlign.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Center", Tag = "center" });
            entry.CmbAlign.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Right",  Tag = "right" });
            entry.CmbAlign.SelectedIndex = 1;
            StyleCombo(entry.CmbAlign);
            entryPanel.Children.Add(MakeRow("Alignment", entry.CmbAlign));

            // Null fields in a saved binding fall back to the same defaults a new entry gets.
            if (existing != null)
            {
                SelectComboByTag(entry.CmbType, existing.VarType ?? "simvar");
                entry.TxtVariable.Text  = existing.Variable ?? "";
                entry.TxtUnits.Text     = existing.Units ?? "number";
                entry.TxtFormat.Text    = existing.Format ?? "F1";
                entry.TxtBlankWhen.Text = existing.BlankWhen ?? "";
                entry.TxtLabel.Text      = existing.Label ?? "";
                // A stored size of zero or less is shown as 0, which means auto.
                entry.TxtLabelFontSize.Text = (existing.LabelFontSize > 0 ? existing.LabelFontSize : 0).ToString("F0");
                entry.TxtLabelColor.Text    = existing.LabelColor ?? "";
                // The swatch is redrawn after the loaded color is set, so it shows that color
                // instead of its white start.
                UpdateColorPreview(entry.TxtLabelColor, labelPreview);
                entry.TxtLabelOffsetX.Text  = existing.LabelOffsetX.ToString("F0");
                entry.TxtLabelOffsetY.Text  = existing.LabelOffsetY.ToString("F0");
                entry.TxtFontSize.Text   = (existing.FontSize > 0 ? existing.FontSize : 0).ToString("F0");
                entry.TxtColor.Text      = existing.Color ?? "";
                UpdateColorPreview(entry.TxtColor, valuePreview);
                entry.TxtOffsetX.Text    = existing.OffsetX.ToString("F0");
                entry.TxtOffsetY.Text    = existing.OffsetY.ToString("F0");
                SelectComboByTag(entry.CmbAlign, existing.Align ?? "center");
                // Fonts match list items by exact, case-sensitive text. "Consolas" selects item 1,
                // while "Courier New" matches nothing and is put into the editable text.
                var f = existing.FontFamily ?? "";
                if (string.IsNullOrEmpty(f)) entry.CmbFontFamily.SelectedIndex = 0;
                else
                {
                    bool matched = false;
                    for (int i = 0; i < entry.CmbFontFamily.Items.Count; i++)
                        if ((entry.CmbFontFamily.Items[i] as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() == f)
                        { entry.CmbFontFamily.SelectedIndex = i; matched = true; break; }
                    if (!matched) entry.CmbFontFamily.Text = f;
                }
            }

            // Handlers are attached only after loading, so filling in a saved binding does not
            // refresh the widget once per field. Variable and Label refresh on every keystroke;
            // Units, Format and Blank when refresh only when they lose focus.
            entry.TxtVariable.TextChanged   += (_, __) => ApplyToLiveWidget();
            entry.TxtUnits.LostFocus        += (_, __) => ApplyToLiveWidget();
            entry.TxtFormat.LostFocus       += (_, __) => ApplyToLiveWidget();
            entry.TxtBlankWhen.LostFocus    += (_, __) => ApplyToLiveWidget();
            entry.TxtLabel.TextChanged      += (_, __) => ApplyToLiveWidget();
            entry.CmbType.SelectionChanged  += (_, __) => ApplyToLiveWidget();
            entry.CmbAlign.SelectionChanged += (_, __) => ApplyToLiveWidget();
            entry.CmbFontFamily.SelectionChanged += (_, __) => ApplyToLiveWidget();

            // The entry is removed from both the list and the panel before renumbering. Example:
            // removing #2 of three makes the old #3 read #2.
            btnRemove.Click += (_, __) => {
                _displayEntries.Remove(entry);
                _displayListPanel.Children.Remove(entryPanel);
                RenumberDisplayEntries();
                ApplyToLiveWidget();
            };

            // Appending to both collections together keeps list index i matched to panel child i.
            _displayEntries.Add(entry);
            _displayListPanel.Children.Add(entryPanel);
        }

        /// <summary>
        /// Assumes each entry panel's first child is its header DockPanel and rewrites the first
        /// SemiBold TextBlock there to match the entry's current place.
        /// </summary>
        private void RenumberDisplayEntries()
        {
            for (int i = 0; i < _displayEntries.Count; i++)
            {
                var hdr = _displayEntries[i].Panel.Children[0];
                if (hdr is DockPanel dp)
                {
                    foreach (UIElement c in dp.Children)
                    {
                        if (c is TextBlock tb && tb.FontWeight == System.Windows.FontWeights.SemiBold)
                        { tb.Text = $"Display Value #{i + 1}"; break; }
                    }
                }
            }
        }

        /// <summary>
        /// Browsing uses the entry's current type tag, so the picker matches whatever source kind
        /// is selected at click time. It can fill in both the variable and its units.
        /// </summary>
        private void BrowseDisplayVariableForEntry(DisplayValueEntry entry)
        {
            var tag = (entry.CmbType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            BrowseVariableByType(tag, entry.TxtVariable, entry.TxtUnits);
        }
    }
}
