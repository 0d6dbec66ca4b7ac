/*
 * Builds and runs four property sections of the widget editor: a screen cut-out panel shown only
 * for imported, non-.vfip gauges, a WebView URL section, a slider or touch-zone section, and an
 * image section. The cut-out buttons work in a set order: Detect only fills the four edge boxes,
 * Save or Remove writes to the gauge through GaugeLibraryStore, and RefreshCutoutPanel then
 * re-reads the gauge manifest and redraws the boxes and the status line. Each of the other
 * sections subscribes to _cmbWidgetType.SelectionChanged and shows itself only when the selected
 * item's Tag matches its widget type. Most edits reach the preview through ApplyToLiveWidget,
 * which reads the editor fields. RevertLiveWidget copies saved values from a JSON snapshot back
 * onto the same live widget object.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Views;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// Property editor for the selected touch panel widget.
/// </summary>
public partial class TouchPanelWidgetEditor : UserControl {
    // ── Cut-out panel (widget-level, saved with the gauge) ─────

    // Screen cut-out panel content. Only shown while an imported gauge is selected.
    private void BuildCutoutPanel() {
        _cutoutPanel.Children.Add(new TextBlock { Text = "SCREEN CUTOUT", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = FgDim, Margin = new Thickness(0, 0, 0, 4) });

        _cutoutPanel.Children.Add(new TextBlock {
            Text = "For a bezel with a see-through screen. Taps on the screen area go to a GlassOut view behind the gauge, while the rest of the gauge works as normal. Edges are a percent of the gauge (0 to 100). This is saved with the gauge, so it applies everywhere the gauge is used.",
            Foreground = FgDim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
        });

        // The row has four equal star columns, so each edge box gets a quarter of the width.
        var row = new Grid();
        for (var c = 0; c < 4; c++) {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // One labelled edge box per column of the row.
        void EdgeCell(string label, TextBox box, int col) {
            // Only the first column has no left margin. The other three get a 4-pixel gap.
            var cell = new StackPanel { Margin = new Thickness(col == 0 ? 0 : 4, 0, 0, 6) };
            cell.Children.Add(new TextBlock { Text = label, Foreground = FgDim, FontSize = 11 });
            StyleTextBox(box);
            cell.Children.Add(box);
            Grid.SetColumn(cell, col);
            row.Children.Add(cell);
        }

        // The column order Left, Right, Top, Bottom matches the array indexes 0 to 3 that
        // ShowCutoutEdges reads from.
        EdgeCell("Left", _txtCutLeft, 0);
        EdgeCell("Right", _txtCutRight, 1);
        EdgeCell("Top", _txtCutTop, 2);
        EdgeCell("Bottom", _txtCutBottom, 3);
        _cutoutPanel.Children.Add(row);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };

        _btnCutDetect = MakeButton("Detect");
        _btnCutDetect.Height = 24;
        _btnCutDetect.FontSize = 11;
        _btnCutDetect.Margin = new Thickness(0, 0, 6, 0);
        _btnCutDetect.ToolTip = "Find the see-through screen area in the gauge and fill in the edges. Nothing is saved until you press Save Cutout.";
        // DetectCutoutAsync catches detection failures itself, so awaiting it here does not let a
        // detection exception escape the click handler.
        _btnCutDetect.Click += async (_, _) => await DetectCutoutAsync();
        buttons.Children.Add(_btnCutDetect);

        _btnCutSave = MakeButton("Save Cutout");
        _btnCutSave.Height = 24;
        _btnCutSave.FontSize = 11;
        _btnCutSave.Margin = new Thickness(0, 0, 6, 0);
        _btnCutSave.Click += (_, _) => SaveCutout();
        buttons.Children.Add(_btnCutSave);

        _btnCutRemove = MakeButton("Remove Cutout");
        _btnCutRemove.Height = 24;
        _btnCutRemove.FontSize = 11;
        _btnCutRemove.Click += (_, _) => RemoveCutout();
        buttons.Children.Add(_btnCutRemove);

        _cutoutPanel.Children.Add(buttons);

        // One status line is shared by refresh, detect, save and remove. Each of them overwrites
        // the text left by the last one.
        _cutoutStatus.Foreground = FgDim;
        _cutoutPanel.Children.Add(_cutoutStatus);
    }

    // True when the widget's gauge is selected and is not a built-in one.
    private bool SelectedGaugeIsImported() {
        // A null or empty gauge id counts as not imported, so every cut-out action returns early
        // when no gauge is selected.
        return !string.IsNullOrEmpty(_selectedGaugeId) && !GaugeLibraryStore.IsBuiltInGauge(_selectedGaugeId);
    }

    // Shows or hides the cut-out panel according to the selected gauge and whether it is a .vfip one.
    private void RefreshCutoutPanel() {
        // The && short-circuits, so the manifest is read for the .vfip check only when the gauge
        // is imported.
        var isVfip = SelectedGaugeIsImported() && VfipGaugeImporter.IsVfip(GaugeLibraryStore.GetManifest(_selectedGaugeId));
        // The panel is hidden in three cases: no gauge, a built-in gauge, or a .vfip gauge.
        if (!SelectedGaugeIsImported() || isVfip) {
            _cutoutPanel.Visibility = Visibility.Collapsed;
            return;
        }

        _cutoutPanel.Visibility = Visibility.Visible;

        var manifest = GaugeLibraryStore.GetManifest(_selectedGaugeId);
        var cutout = manifest?.ScreenCutout;
        // A cutout that exists but gives a null from ToPercent is the invalid case in the status
        // branch below. The boxes are then shown blank.
        var pct = cutout?.ToPercent();
        ShowCutoutEdges(pct);

        if (pct != null) {
            _cutoutStatus.Text = "Screen cutout is on for this gauge.";
        } else if (cutout != null) {
            _cutoutStatus.Text = "The screen cutout in this gauge's manifest.json is not valid, so the panel ignores it. Press Detect or type the edges, then Save Cutout.";
        } else {
            _cutoutStatus.Text = "Not set. Only needed when this gauge is a bezel with a see-through screen.";
        }

        // Remove is enabled whenever the manifest holds any cutout object, even an invalid one, so
        // a bad entry can still be cleared. The null check is there because the button only exists
        // once BuildCutoutPanel has run.
        if (_btnCutRemove != null) {
            _btnCutRemove.IsEnabled = cutout != null;
        }
    }

    // Fills the four boxes. An empty string shows the box blank.
    private void ShowCutoutEdges(double[]? pct) {
        // Values use the user's culture and at most two decimals. For example, 50 shows as "50",
        // 33.3333 as "33.33", and 12.5 as "12,5" in a culture that writes decimals with a comma.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        _txtCutLeft.Text = pct != null ? pct[0].ToString("0.##", culture) : "";
        _txtCutRight.Text = pct != null ? pct[1].ToString("0.##", culture) : "";
        _txtCutTop.Text = pct != null ? pct[2].ToString("0.##", culture) : "";
        _txtCutBottom.Text = pct != null ? pct[3].ToString("0.##", culture) : "";
    }

    // Accepts the same number written either with a comma or a full stop.
    private static bool TryParseEdge(System.Windows.Controls.TextBox box, out double value) {
        // The current culture is tried first, then the invariant culture. In a comma-decimal
        // culture, "12,5" passes the first parse and "12.5" passes the second. Neither style
        // allows thousands separators, so "12,5" fails both parses in a full-stop culture. A blank
        // or whitespace-only box fails. No 0–100 range check happens here.
        return double.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)
            || double.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    // Grays the panel's own buttons while a background job is running, so a second click does not start another one.
    private void SetCutoutButtonsEnabled(bool on) {
        // Each button is null-checked because it exists only after BuildCutoutPanel has run.
        if (_btnCutDetect != null) {
            _btnCutDetect.IsEnabled = on;
        }

        if (_btnCutSave != null) {
            _btnCutSave.IsEnabled = on;
        }

        if (_btnCutRemove != null) {
            _btnCutRemove.IsEnabled = on;
        }
    }

    // Finds the gauge's see-through screen area and fills the four boxes. Saving is a separate step.
    private async Task DetectCutoutAsync() {
        if (!SelectedGaugeIsImported()) {
            return;
        }

        // The id is captured before the await, so the result can later be matched against the
        // gauge it was detected for.
        var gaugeId = _selectedGaugeId;

        SetCutoutButtonsEnabled(false);
        _cutoutStatus.Text = "Looking for the screen area...";

        double[]? pct = null;
        try {
            // The live widget's width and height are passed, or 0 and 0 when no widget is being
            // edited.
            pct = await GaugeCutoutDetector.DetectAsync(gaugeId, _liveWidget?.W ?? 0, _liveWidget?.H ?? 0);
        } catch {
            pct = null;
        }

        // This also turns Remove back on without checking, which is why its enabled state is
        // recomputed after the stale-gauge check.
        SetCutoutButtonsEnabled(true);

        // The user may have switched to another gauge while the detection was running.
        if (!string.Equals(gaugeId, _selectedGaugeId, StringComparison.OrdinalIgnoreCase)) {
            RefreshCutoutPanel();
            return;
        }

        // This restores the same rule as RefreshCutoutPanel: Remove is usable only when a cutout
        // is stored.
        if (_btnCutRemove != null) {
            _btnCutRemove.IsEnabled = GaugeLibraryStore.GetManifest(gaugeId)?.ScreenCutout != null;
        }

        if (pct == null) {
            _cutoutStatus.Text = "No see-through screen area was found in this gauge. You can type the edges in instead.";
            return;
        }

        // Only the boxes change. The manifest stays as it was until Save Cutout is pressed.
        ShowCutoutEdges(pct);
        _cutoutStatus.Text = "Screen area found. Check the edges, then press Save Cutout.";
    }

    // Writes the four boxes into the gauge. Nothing is written unless all four edges are numbers.
    private void SaveCutout() {
        if (!SelectedGaugeIsImported()) {
            return;
        }

        // The || chain stops at the first box that fails to parse, so any bad box aborts the save
        // before anything is written.
        if (!TryParseEdge(_txtCutLeft, out var left) || !TryParseEdge(_txtCutRight, out var right)
            || !TryParseEdge(_txtCutTop, out var top) || !TryParseEdge(_txtCutBottom, out var bottom)) {
            CustomMessageBox.Show(Window.GetWindow(this),
                "Fill in all four edges as numbers from 0 to 100, or press Detect.",
                "Screen Cutout", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The edges are stored as percents exactly as parsed. Any range check is left to
        // SetScreenCutout, whose error text is shown if it refuses the values.
        var cutout = new GaugeScreenCutout { Left = left, Right = right, Top = top, Bottom = bottom };
        // The store returns false on failure. A null error message falls back to a generic text.
        if (!GaugeLibraryStore.SetScreenCutout(_selectedGaugeId, cutout, out var error)) {
            CustomMessageBox.Show(Window.GetWindow(this),
                error ?? "The screen cutout could not be saved.",
                "Screen Cutout", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The refresh re-reads the saved manifest into the boxes and status. The status line is
        // then replaced with the save message, and the live widget is updated.
        RefreshCutoutPanel();
        _cutoutStatus.Text = "Saved. Taps on the screen area now go to a GlassOut view behind this gauge. Other panels already open pick it up when they reload.";
        ApplyToLiveWidget();
    }

    // Removes the cut-out. The gauge goes back to taking taps on its whole area.
    private void RemoveCutout() {
        if (!SelectedGaugeIsImported()) {
            return;
        }

        // Passing null as the cutout clears it from the gauge.
        if (!GaugeLibraryStore.SetScreenCutout(_selectedGaugeId, null, out var error)) {
            CustomMessageBox.Show(Window.GetWindow(this),
                error ?? "The screen cutout could not be removed.",
                "Screen Cutout", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        RefreshCutoutPanel();
        _cutoutStatus.Text = "Removed. The whole gauge takes taps again.";
        ApplyToLiveWidget();
    }

    // ── WebView section (URL only) ─────────────────────────────
    private UIElement BuildWebViewSection() {
        var sec = new StackPanel();

        StyleTextBox(_txtWebViewUrl);
        // Every keystroke in the URL box pushes to the live widget, including text set from code
        // such as the GlassOut picker.
        _txtWebViewUrl.TextChanged += (_, _) => ApplyToLiveWidget();

        // GlassOut discovery button beside the URL field.
        var urlRow = new DockPanel();
        var btnGlassOut = MakeButton("GlassOut");
        btnGlassOut.ToolTip = "Discover GlassOut panels on the network and pick one";
        btnGlassOut.Click += (_, _) => PickGlassOutPanel();
        DockPanel.SetDock(btnGlassOut, Dock.Right);
        urlRow.Children.Add(btnGlassOut);
        urlRow.Children.Add(_txtWebViewUrl);
        sec.Children.Add(MakeRow("URL", urlRow));

        var hint = new TextBlock {
            Text = "Enter a full URL, or click GlassOut to pick a live MSFS panel from the engine. The page is embedded in an iframe.",
            Foreground = FgDim,
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(92, 0, 0, 0),
        };
        sec.Children.Add(hint);

        _webViewPanel.Children.Add(WrapSection(sec));

        // Each section adds its own handler to the widget-type combo. Visibility follows an exact
        // Tag match, here "WebView".
        _cmbWidgetType.SelectionChanged += (_, _) => {
            var tag = (_cmbWidgetType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            _webViewPanel.Visibility = tag == "WebView" ? Visibility.Visible : Visibility.Collapsed;
        };

        return _webViewPanel;
    }

    private void PickGlassOutPanel() {
        var currentUrl = _txtWebViewUrl.Text?.Trim();
        var dialog = new GlassOutPanelPickerDialog(Window.GetWindow(this), currentUrl) {
            Owner = Window.GetWindow(this)
        };
        // If the dialog is cancelled or returns an empty URL, the field and the widget stay as
        // they were.
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedUrl)) {
            return;
        }

        _txtWebViewUrl.Text = dialog.SelectedUrl;

        // Set widget aspect (W/H) matching the panel's native size, keeping the widget's W
        // (300 when it has none).
        if (_liveWidget != null && dialog.NativeWidth > 0 && dialog.NativeHeight > 0) {
            var currentW = _liveWidget.W > 0 ? _liveWidget.W : 300.0;
            _liveWidget.W = currentW;
            _liveWidget.H = currentW * dialog.NativeHeight / dialog.NativeWidth;
        }
        // Setting the URL fires TextChanged only when the text actually changes, so this call
        // makes sure the new width and height are pushed either way.
        ApplyToLiveWidget();
    }

    // ── Slider section ─────────────────────────────────────────
    private UIElement BuildSliderSection() {
        var sec = MakeSection("SLIDER / TOUCH ZONE");
        // The section starts hidden and appears only when the widget type Tag is "Slider".
        _sliderPanel.Visibility = Visibility.Collapsed;

        StyleCombo(_cmbSliderDisplayStyle);
        _cmbSliderDisplayStyle.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Slider (track + handle)", Tag = "slider" });
        _cmbSliderDisplayStyle.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Zone (highlighted region)", Tag = "zone" });
        _cmbSliderDisplayStyle.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Hidden (invisible touch zone)", Tag = "hidden" });
        _cmbSliderDisplayStyle.SelectedIndex = 0;
        sec.Children.Add(MakeRow("Display Style", _cmbSliderDisplayStyle));

        StyleCombo(_cmbSliderOrientation);
        _cmbSliderOrientation.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Horizontal (drag left / right)", Tag = "horizontal" });
        _cmbSliderOrientation.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Vertical (drag up / down)", Tag = "vertical" });
        _cmbSliderOrientation.SelectedIndex = 0;
        sec.Children.Add(MakeRow("Orientation", _cmbSliderOrientation));

        StyleTextBox(_txtSliderSensitivity);
        // The default sensitivity is stored as text, 25 pixels per step.
        _txtSliderSensitivity.Text = "25";
        sec.Children.Add(MakeRow("Pixels / step", _txtSliderSensitivity));

        _chkSliderInvert.Content = "Invert drag direction";
        _chkSliderInvert.Foreground = FgNormal;
        _chkSliderInvert.Margin = new Thickness(92, 2, 0, 4);
        sec.Children.Add(_chkSliderInvert);

        StyleCombo(_cmbSliderMode);
        _cmbSliderMode.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Stepped (fires inc / dec actions)", Tag = "stepped" });
        _cmbSliderMode.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Continuous (drives a 0-100% axis)", Tag = "continuous" });
        _cmbSliderMode.SelectedIndex = 0;
        // The handler is added after SelectedIndex is set to 0, so it does not run during build.
        // That is why the continuous panel is collapsed by hand further down, to match the default
        // stepped mode.
        _cmbSliderMode.SelectionChanged += (_, _) => UpdateSliderModeVisibility();
        sec.Children.Add(MakeRow("Mode", _cmbSliderMode));

        // Armed-target routing: this slider drives the armed target instead of its own actions.
        _chkSliderUseArmedTarget.Content = "Drive the armed target (selection group or engaged zone)";
        _chkSliderUseArmedTarget.Foreground = FgNormal;
        _chkSliderUseArmedTarget.Margin = new Thickness(0, 2, 0, 6);
        _chkSliderUseArmedTarget.ToolTip = "When on, this slider drives the armed target instead of its own actions: " +
            "the armed button of the Follow Selection Group below (continuous mode uses that button's Armed Axis), or " +
            "— if no group is set — whichever Target Zone is currently engaged (up = CW, down = CCW).";
        sec.Children.Add(_chkSliderUseArmedTarget);

        StyleTextBox(_txtSliderFollowGroup);
        sec.Children.Add(MakeRow("Follow Selection Group", _txtSliderFollowGroup));

        // Stepped mode controls
        StyleTextBox(_txtSliderIncDisplay);
        // These boxes are display-only. Their text comes from SetSliderAction after a pick from
        // the menu.
        _txtSliderIncDisplay.IsReadOnly = true;
        _txtSliderIncDisplay.Text = "(none)";

        var incRow = new DockPanel();
        var btnInc = MakeButton("Set...");
        // The button is passed as the menu anchor, so the menu opens just below it.
        btnInc.Click += (_, _) => ShowSliderActionMenu(btnInc, isInc: true);
        DockPanel.SetDock(btnInc, Dock.Right);
        incRow.Children.Add(btnInc);
        incRow.Children.Add(_txtSliderIncDisplay);
        _sliderSteppedPanel.Children.Add(MakeRow("Increase (right / up)", incRow));

        StyleTextBox(_txtSliderDecDisplay);
        _txtSliderDecDisplay.IsReadOnly = true;
        _txtSliderDecDisplay.Text = "(none)";

        var decRow = new DockPanel();
        var btnDec = MakeButton("Set...");
        btnDec.Click += (_, _) => ShowSliderActionMenu(btnDec, isInc: false);
        DockPanel.SetDock(btnDec, Dock.Right);
        decRow.Children.Add(btnDec);
        decRow.Children.Add(_txtSliderDecDisplay);
        _sliderSteppedPanel.Children.Add(MakeRow("Decrease (left / down)", decRow));

        sec.Children.Add(_sliderSteppedPanel);

        // Continuous mode controls
        StyleTextBox(_txtSliderAxis);
        _txtSliderAxis.IsReadOnly = true;
        _txtSliderAxis.Text = "(none)";

        var axisRow = new DockPanel();
        var btnAxis = MakeButton("Set...");
        btnAxis.Click += (_, _) => PickSliderAxis();
        DockPanel.SetDock(btnAxis, Dock.Right);
        axisRow.Children.Add(btnAxis);
        axisRow.Children.Add(_txtSliderAxis);
        _sliderContinuousPanel.Children.Add(MakeRow("Axis target", axisRow));
        // This matches the default "stepped" mode selected above, since UpdateSliderModeVisibility
        // has not run yet.
        _sliderContinuousPanel.Visibility = Visibility.Collapsed;

        sec.Children.Add(_sliderContinuousPanel);

        _sliderPanel.Children.Add(WrapSection(sec));

        _cmbWidgetType.SelectionChanged += (_, _) => {
            var tag = (_cmbWidgetType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            _sliderPanel.Visibility = tag == "Slider" ? Visibility.Visible : Visibility.Collapsed;
        };

        return _sliderPanel;
    }

    private void UpdateSliderModeVisibility() {
        // With no selection or no Tag, the mode falls back to "stepped", so at least the stepped
        // controls stay visible.
        var mode = (_cmbSliderMode.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "stepped";
        _sliderSteppedPanel.Visibility = mode == "stepped" ? Visibility.Visible : Visibility.Collapsed;
        _sliderContinuousPanel.Visibility = mode == "continuous" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A new context menu is built on every click. The same menu fills either the increase slot or
    /// the decrease slot, depending on isInc.
    /// </summary>
    private void ShowSliderActionMenu(System.Windows.Controls.Button anchor, bool isInc) {
        var cm = new System.Windows.Controls.ContextMenu {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Background = BgSection,
            BorderBrush = BdInput,
            BorderThickness = new Thickness(1),
            Foreground = FgNormal,
            Padding = new Thickness(2),
        };

        // The style is stored in the menu's resources under the MenuItem type, so it applies to
        // every item in this menu. The trigger swaps to the accent background and white text while
        // an item is highlighted.
        var itemStyle = new Style(typeof(System.Windows.Controls.MenuItem));
        itemStyle.Setters.Add(new Setter(System.Windows.Controls.MenuItem.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        itemStyle.Setters.Add(new Setter(System.Windows.Controls.MenuItem.ForegroundProperty, FgNormal));
        itemStyle.Setters.Add(new Setter(System.Windows.Controls.MenuItem.BorderThicknessProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(System.Windows.Controls.MenuItem.PaddingProperty, new Thickness(10, 5, 16, 5)));
        var highlight = new Trigger { Property = System.Windows.Controls.MenuItem.IsHighlightedProperty, Value = true };
        highlight.Setters.Add(new Setter(System.Windows.Controls.MenuItem.BackgroundProperty, Accent));
        highlight.Setters.Add(new Setter(System.Windows.Controls.MenuItem.ForegroundProperty, System.Windows.Media.Brushes.White));
        itemStyle.Triggers.Add(highlight);
        cm.Resources.Add(typeof(System.Windows.Controls.MenuItem), itemStyle);

        AddItem("SimConnect Event...", () => {
            var dlg = new Views.ControlBindings.SimConnectPickerDialog(null, null);
            dlg.Owner = Window.GetWindow(this);
            // An action is set only when the dialog is confirmed with a non-empty event name.
            // Cancelling leaves the current spec as it is.
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedEventName)) {
                SetSliderAction(isInc, new ControlBindings.ButtonBindingStore.ActionSpec {
                    Kind = ControlBindings.ButtonBindingStore.ActionKind.SimConnect, SimEvent = dlg.SelectedEventName, SimData = dlg.SelectedData,
                });
            }
        });

        AddItem("SimVar / LVar...", () => {
            var dlg = new Views.ControlBindings.SimVarPickerDialog(null, "lvar");
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedVariable)) {
                // The "L:" prefix is added unless it is already there, ignoring case. For example,
                // "FLAPS" becomes "L:FLAPS", while "l:FLAPS" is kept as is.
                var name = dlg.SelectedVariable.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? dlg.SelectedVariable : "L:" + dlg.SelectedVariable;
                var actionDlg = new Views.ControlBindings.LVarActionDialog(name, null) { Owner = Window.GetWindow(this) };
                // The encoded LVar action is stored as a SimConnect-kind action, with the encoded
                // text in SimEvent.
                if (actionDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(actionDlg.Encoded)) {
                    SetSliderAction(isInc, new ControlBindings.ButtonBindingStore.ActionSpec {
                        Kind = ControlBindings.ButtonBindingStore.ActionKind.SimConnect, SimEvent = actionDlg.Encoded,
                    });
                }
            }
        });

        AddItem("DCS Command...", () => {
            var dlg = new Views.ControlBindings.DCS.DcsCommandPickerDialog(null, null, true);
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedCommandId)) {
                // SimData falls back to 1 when the dialog gives no value, and the display name
                // falls back to the command id.
                SetSliderAction(isInc, new ControlBindings.ButtonBindingStore.ActionSpec {
                    Kind = ControlBindings.ButtonBindingStore.ActionKind.DcsCommand, SimEvent = dlg.SelectedCommandId, SimData = dlg.SelectedValue ?? 1,
                    DcsPulse = dlg.SelectedPulse, DisplayName = dlg.SelectedDisplayName ?? dlg.SelectedCommandId,
                });
            }
        });

        AddItem("X-Plane Command...", () => {
            var dlg = new Views.XPlane.XPlaneCommandPickerDialog("CMD");
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedCommand)) {
                SetSliderAction(isInc, new ControlBindings.ButtonBindingStore.ActionSpec {
                    Kind = ControlBindings.ButtonBindingStore.ActionKind.XPlaneCommand, SimEvent = dlg.SelectedCommand,
                });
            }
        });

        AddItem("Keyboard...", () => {
            var dlg = new Views.ControlBindings.KeyCaptureWindow();
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.ResultChord)) {
                SetSliderAction(isInc, new ControlBindings.ButtonBindingStore.ActionSpec {
                    Kind = ControlBindings.ButtonBindingStore.ActionKind.Keyboard, KeyboardChord = dlg.ResultChord,
                });
            }
        });

        cm.Items.Add(new Separator());

        // Clear stores null, so the display goes back to "(none)".
        AddItem("Clear", () => {
            SetSliderAction(isInc, null);
        });

        // The menu opens only after all items are added. AddItem is a local function that captures
        // this menu instance.
        cm.IsOpen = true;

        void AddItem(string header, System.Action onClick) {
            var mi = new System.Windows.Controls.MenuItem { Header = header };
            mi.Click += (_, _) => onClick();
            cm.Items.Add(mi);
        }
    }

    /// <summary>
    /// The chosen spec is kept in a field for later use, and only its ToDisplay text goes into the
    /// read-only box.
    /// </summary>
    private void SetSliderAction(bool isInc, HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec? spec) {
        if (isInc) {
            _sliderIncSpec = spec;
            _txtSliderIncDisplay.Text = spec?.ToDisplay() ?? "(none)";
        } else {
            _sliderDecSpec = spec;
            _txtSliderDecDisplay.Text = spec?.ToDisplay() ?? "(none)";
        }
    }

    private void PickSliderAxis() {
        // The picker opens with the current axis event, or an empty string when none is set. Only
        // a confirmed, non-empty pick replaces it.
        var dlg = new Views.ControlBindings.SimConnectPickerDialog(_sliderAxisEvent ?? "", null);
        dlg.Owner = Window.GetWindow(this);
        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedEventName)) {
            _sliderAxisEvent = dlg.SelectedEventName;
            _txtSliderAxis.Text = dlg.SelectedEventName;
        }
    }

    private void PickArmedAxis() {
        var dlg = new Views.ControlBindings.SimConnectPickerDialog(_armedAxisEvent ?? "", null);
        dlg.Owner = Window.GetWindow(this);
        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedEventName)) {
            _armedAxisEvent = dlg.SelectedEventName;
            _txtArmedAxis.Text = dlg.SelectedEventName;
            // The armed axis is pushed to the live widget as soon as it is picked.
            ApplyToLiveWidget();
        }
    }

    // ── Image section ──────────────────────────────────────────
    private UIElement BuildImageSection() {
        var sec = MakeSection("IMAGE");
        _imagePanel.Visibility = Visibility.Collapsed;

        StyleTextBox(_txtImageAsset);
        // The asset box is read-only, so its text changes only through BrowseImage.
        _txtImageAsset.IsReadOnly = true;
        sec.Children.Add(MakeRow("Asset", MakeTextWithBrowse(_txtImageAsset, BrowseImage, "Browse")));

        _cmbImageFit.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Contain (fit inside)", Tag = "contain" });
        _cmbImageFit.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Cover (fill, may crop)", Tag = "cover" });
        _cmbImageFit.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Stretch (distort to fill)", Tag = "stretch" });
        _cmbImageFit.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Fill", Tag = "fill" });
        _cmbImageFit.SelectedIndex = 0;
        StyleCombo(_cmbImageFit);
        sec.Children.Add(MakeRow("Fit Mode", _cmbImageFit));

        // Each crop row gets the arguments 0 and 50, and the rotation row gets -180 and 180, each
        // with 1 as the last argument.
        sec.Children.Add(MakeSliderRow("Crop Top %", _txtCropTop, 0, 50, 1));
        sec.Children.Add(MakeSliderRow("Crop Right %", _txtCropRight, 0, 50, 1));
        sec.Children.Add(MakeSliderRow("Crop Bottom %", _txtCropBottom, 0, 50, 1));
        sec.Children.Add(MakeSliderRow("Crop Left %", _txtCropLeft, 0, 50, 1));
        sec.Children.Add(MakeSliderRow("Rotation", _txtRotation, -180, 180, 1));

        _imagePanel.Children.Add(WrapSection(sec));

        _cmbWidgetType.SelectionChanged += (_, _) => {
            var tag = (_cmbWidgetType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            _imagePanel.Visibility = tag == "Image" ? Visibility.Visible : Visibility.Collapsed;
        };

        return _imagePanel;
    }

    private void BrowseImage() {
        var dlg = new Microsoft.Win32.OpenFileDialog {
            Title = "Select Image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.svg|All files|*.*",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        // The box receives the value returned by ImportAsset, not the path the user picked.
        var imported = TouchPanelStore.ImportAsset(dlg.FileName);
        _txtImageAsset.Text = imported;
        ApplyToLiveWidget();
    }

    private void BrowseStateIcon(bool isOn) {
        var dlg = new Microsoft.Win32.OpenFileDialog {
            Title = isOn ? "Select ON State Image" : "Select OFF State Image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.svg|All files|*.*",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        var imported = TouchPanelStore.ImportAsset(dlg.FileName);
        // Only the ON or OFF icon box changes, depending on isOn. Unlike BrowseImage, this method
        // makes no ApplyToLiveWidget call.
        if (isOn) _txtIconAssetOn.Text = imported;
        else _txtIconAssetOff.Text = imported;
    }

    /// <summary>
    /// Restore the edited widget from the snapshot.
    /// </summary>
    public void RevertLiveWidget() {
        // Nothing is restored unless there is both a live widget and a snapshot.
        if (_liveWidget == null || _snapshot == null) return;
        // The snapshot is JSON read with the _liveJson options. Values are copied onto the
        // existing _liveWidget so every holder of that reference sees the revert. Only the
        // properties assigned below are restored, so others, such as W and H, keep their edited
        // values.
        var original = System.Text.Json.JsonSerializer.Deserialize<TouchPanelWidget>(_snapshot, _liveJson);
        if (original == null) return;

        _liveWidget.Label = original.Label;
        _liveWidget.TopLabel = original.TopLabel;
        _liveWidget.TopLabelColor = original.TopLabelColor;
        _liveWidget.TopLabelFontSize = original.TopLabelFontSize;
        _liveWidget.BackgroundColor = original.BackgroundColor;
        _liveWidget.TextColor = original.TextColor;
        _liveWidget.FontSize = original.FontSize;
        _liveWidget.IconId = original.IconId;
        _liveWidget.IconColor = original.IconColor;
        _liveWidget.IconSize = original.IconSize;
        _liveWidget.IconWidthPercent = original.IconWidthPercent;
        _liveWidget.IconHeightPercent = original.IconHeightPercent;
        _liveWidget.IconOffsetX = original.IconOffsetX;
        _liveWidget.IconOffsetY = original.IconOffsetY;
        _liveWidget.IconOnText = original.IconOnText;
        _liveWidget.IconOffText = original.IconOffText;
        _liveWidget.LabelHAlign = original.LabelHAlign;
        _liveWidget.LabelVAlign = original.LabelVAlign;
        _liveWidget.TopLabelOffsetX = original.TopLabelOffsetX;
        _liveWidget.TopLabelOffsetY = original.TopLabelOffsetY;
        _liveWidget.LabelOffsetX = original.LabelOffsetX;
        _liveWidget.LabelOffsetY = original.LabelOffsetY;
        _liveWidget.ValueOffsetX = original.ValueOffsetX;
        _liveWidget.ValueOffsetY = original.ValueOffsetY;
        // WatchStates and Binding are taken straight from the freshly read copy, so they come from
        // the snapshot and not from the edited widget.
        _liveWidget.WatchStates = original.WatchStates;
        _liveWidget.Binding = original.Binding;
        _liveWidget.ActionKind = original.ActionKind;
        _liveWidget.SimEvent = original.SimEvent;
        _liveWidget.SimData = original.SimData;
        _liveWidget.KeyboardChord = original.KeyboardChord;
        _liveWidget.HcVarName = original.HcVarName;
        _liveWidget.HcVarValue = original.HcVarValue;
        _liveWidget.HcVarMin = original.HcVarMin;
        _liveWidget.HcVarMax = original.HcVarMax;
        _liveWidget.FlagName = original.FlagName;
        _liveWidget.DcsPulse = original.DcsPulse;
        _liveWidget.PageNavTarget = original.PageNavTarget;
        _liveWidget.PanelNavDirection = original.PanelNavDirection;
        _liveWidget.PanelNavTargetId = original.PanelNavTargetId;
        // Listeners are notified once, after all properties are copied back.
        _onLiveUpdate?.Invoke();
    }
}
