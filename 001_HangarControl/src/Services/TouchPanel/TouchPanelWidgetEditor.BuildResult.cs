/*
 * Turns the touch-panel widget editor's control values into a TouchPanelWidget, and converts
 * per-press tab data into binding action specs and guard conditions. BuildResult starts from
 * CloneBaseWidget and overwrites each field from text boxes, combos and checkboxes, falling back
 * to defaults or clamping ranges when input does not parse. It then fills the slider, gauge,
 * press-navigation, state-watch and display sections, nulling a section when its type or checkbox
 * does not apply. Guards use one shape throughout: a single ConditionalAction with a null Action,
 * written by AttachGuardCondition and read back or turned into per-press gates by BuildGuardGate
 * and LoadGuardGateInto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.TacPad;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelWidgetEditor
{
    /// <summary>
    /// Builds a fresh widget instead of editing the live one. Fields without a control here keep
    /// whatever CloneBaseWidget copied, and every parse failure falls back to a fixed default
    /// instead of throwing.
    /// </summary>
    public TouchPanelWidget BuildResult()
    {
        // Primary widget type: prefer user combo selection, fallback to existing
        var typeTag = (_cmbWidgetType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Button";
        var combo = Enum.TryParse<WidgetType>(typeTag, out var bt) ? bt : WidgetType.Button;
        WidgetType type;
        // When the live widget's type is one the combo cannot show, that type is kept so saving
        // does not silently change it to the combo's value. An unparseable or missing combo tag
        // becomes Button.
        if (_liveWidget != null && !ComboCanRepresent(_liveWidget.Type))
            type = _liveWidget.Type;
        else
            type = combo;

        var w = CloneBaseWidget();
        w.Row = _row;
        w.Column = _col;
        w.Type = type;
        // Line endings are normalised before trimming, so "A\r\nB" and "A\rB" are both stored as
        // "A\nB".
        w.Label = _txtLabel.Text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        w.TopLabel = NullIfEmpty(_txtTopLabel.Text);
        w.TopLabelColor = NullIfEmpty(_txtTopLabelColor.Text);
        w.TopLabelFontSize = double.TryParse(_txtTopLabelFontSize.Text, out var topFs) ? topFs : 10;
        w.BackgroundColor = string.IsNullOrWhiteSpace(_txtBgColor.Text) ? "#2D2D30" : _txtBgColor.Text.Trim();
        w.TextColor = string.IsNullOrWhiteSpace(_txtTextColor.Text) ? "#FFFFFF" : _txtTextColor.Text.Trim();
        w.FontSize = double.TryParse(_txtFontSize.Text, out var fs) ? fs : 14;
        w.IconId = NullIfEmpty((_cmbIcon.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString());
        w.IconColor = NullIfEmpty(_txtIconColor.Text);
        // Out-of-range sizes are clamped rather than rejected: "600" becomes 512, "4" becomes 8,
        // and non-numeric text gives 36.
        w.IconSize = int.TryParse(_txtIconSize.Text, out var iconSize) ? Math.Clamp(iconSize, 8, 512) : 36;
        // Icon scale percentages are clamped to 10 to 300, so "5" becomes 10 and "400" becomes
        // 300. Empty or invalid text means 100.
        w.IconWidthPercent = double.TryParse(_txtIconWidthPct.Text, out var iwp) ? Math.Clamp(iwp, 10, 300) : 100;
        w.IconHeightPercent = double.TryParse(_txtIconHeightPct.Text, out var ihp) ? Math.Clamp(ihp, 10, 300) : 100;
        w.IconOffsetX = double.TryParse(_txtIconOffsetX.Text, out var ioffx) ? ioffx : 0;
        w.IconOffsetY = double.TryParse(_txtIconOffsetY.Text, out var ioffy) ? ioffy : 0;
        w.IconOnText = NullIfEmpty(_txtIconOnText.Text);
        w.IconOffText = NullIfEmpty(_txtIconOffText.Text);
        w.LabelHAlign = (_cmbLabelHAlign.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "center";
        w.LabelVAlign = (_cmbLabelVAlign.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "center";
        w.TopLabelOffsetX = double.TryParse(_txtTopLabelOffsetX.Text, out var tlox) ? tlox : 0;
        w.TopLabelOffsetY = double.TryParse(_txtTopLabelOffsetY.Text, out var toffy) ? toffy : 0;
        w.LabelOffsetX = double.TryParse(_txtLabelOffsetX.Text, out var loffx) ? loffx : 0;
        w.LabelOffsetY = double.TryParse(_txtLabelOffsetY.Text, out var loffy) ? loffy : 0;
        w.ValueOffsetX = double.TryParse(_txtValueOffsetX.Text, out var vofx) ? vofx : 0;
        w.ValueOffsetY = double.TryParse(_txtValueOffsetY.Text, out var vofy) ? vofy : 0;
        w.ImageAsset = NullIfEmpty(_txtImageAsset.Text);
        w.ImageFit = (_cmbImageFit.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "contain";
        // Each side is clamped to 0 to 50, so two opposite crops add up to at most 100.
        w.CropTop = double.TryParse(_txtCropTop.Text, out var cTop) ? Math.Clamp(cTop, 0, 50) : 0;
        w.CropRight = double.TryParse(_txtCropRight.Text, out var cRight) ? Math.Clamp(cRight, 0, 50) : 0;
        w.CropBottom = double.TryParse(_txtCropBottom.Text, out var cBottom) ? Math.Clamp(cBottom, 0, 50) : 0;
        w.CropLeft = double.TryParse(_txtCropLeft.Text, out var cLeft) ? Math.Clamp(cLeft, 0, 50) : 0;
        // C#'s remainder keeps the sign, so 450 becomes 90 and -450 becomes -90. The range is
        // therefore -359 to 359 rather than 0 to 359.
        w.Rotation = ParseDecimal(_txtRotation.Text, 0) % 360;
        w.BorderColor = NullIfEmpty(_txtBorderColor.Text);
        // Border width is clamped to 0 to 6. Unparseable text gives 1, not 0, so clearing the box
        // does not remove the border.
        w.BorderWidth = double.TryParse(_txtBorderWidth.Text, out var bw) ? Math.Clamp(bw, 0, 6) : 1;
        w.PressAnimation = _chkPressAnimation.IsChecked == true;
        w.PressBackgroundColor = NullIfEmpty(_txtPressBgColor.Text);
        w.PressTextColor = NullIfEmpty(_txtPressTextColor.Text);
        w.PressGlowColor = NullIfEmpty(_txtPressGlowColor.Text);
        w.UseCustomStateIcons = _chkCustomStateIcons.IsChecked == true;
        w.IconAssetOn = NullIfEmpty(_txtIconAssetOn.Text);
        w.IconAssetOff = NullIfEmpty(_txtIconAssetOff.Text);
        // The URL is kept only for WebView widgets. Any other type saves null even when the box
        // still holds text.
        w.WebViewUrl = type == WidgetType.WebView ? NullIfEmpty(_txtWebViewUrl.Text) : null;

        // Slider fields are written only for sliders. For other types they are neither set nor
        // cleared, so they keep the cloned values.
        if (type == WidgetType.Slider)
        {
            w.SliderMode = (_cmbSliderMode.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "stepped";
            w.SliderOrientation = (_cmbSliderOrientation.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "horizontal";
            w.SliderDisplayStyle = (_cmbSliderDisplayStyle.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "slider";
            // Sensitivity is clamped to 2 to 500. "1" becomes 2, and text that does not parse
            // gives 25.
            w.SliderSensitivity = int.TryParse(_txtSliderSensitivity.Text, out var sensV) ? Math.Clamp(sensV, 2, 500) : 25;
            w.SliderInvert = _chkSliderInvert.IsChecked == true;
            w.SliderUseArmedTarget = _chkSliderUseArmedTarget.IsChecked == true;
            w.SliderFollowGroup = NullIfEmpty(_txtSliderFollowGroup.Text);
            w.SliderIncAction = _sliderIncSpec;
            w.SliderDecAction = _sliderDecSpec;
            w.SliderAxisEvent = NullIfEmpty(_sliderAxisEvent);
        }

        // Gauge data is saved only when a gauge is actually chosen. A Gauge widget with no
        // selected id falls into the else branch, and all four gauge fields are cleared.
        if (type == WidgetType.Gauge && !string.IsNullOrEmpty(_selectedGaugeId))
        {
            w.GaugeId = _selectedGaugeId;
            w.GaugeVariant = _selectedGaugeVariant;
            // The settings are copied into a new ordinal-keyed dictionary so the widget does not
            // share the editor's instance. An empty collection is stored as null.
            w.GaugeSettings = _gaugeSettings is { Count: > 0 }
                ? new Dictionary<string, double>(_gaugeSettings, StringComparer.Ordinal)
                : null;
            // Re-resolve the current manifest so bindings that reference
            // `{configId}` slots get translated to their resolved simvar /
            // event — the saved JSON stores the resolved bus key, not the
            // wrapped slot ref.
            GaugeManifest? currentManifest = string.IsNullOrEmpty(_selectedGaugeId)
                ? null
                : _gaugeRowsManifest
                  ?? GaugeLibraryStore.GetManifest(_selectedGaugeId, _selectedGaugeVariant);
            // Each row is converted against the resolved manifest. Rows with no variable, no write
            // event and no custom flag are dropped, so blank rows are not saved.
            w.GaugeInputs = _gaugeInputRows
                .Select(r => r.ToBinding(currentManifest))
                .Where(b => !string.IsNullOrEmpty(b.Variable)
                         || !string.IsNullOrEmpty(b.WriteEvent)
                         || b.IsCustom == true)
                .ToList();
        }
        else
        {
            w.GaugeId = null;
            w.GaugeVariant = null;
            w.GaugeInputs = null;
            w.GaugeSettings = null;
        }

        // This runs before _pressTypeData is read, keyed by whichever press tab is active, so that
        // tab's on-screen values are included in the short-press entry used below.
        SaveFieldsToPressType(_activePressType);
        var pressShortRaw = _pressTypeData["short"];
        // The short press alone decides the mode. Each of the three navigation actions clears
        // Binding and the flat action fields, so a navigation widget carries no sim action.
        if (pressShortRaw.ActionTag == "NextPanel" || pressShortRaw.ActionTag == "PrevPanel")
        {
            // "NextPanel" maps to 1 and "PrevPanel" to -1. The other navigation targets are nulled
            // so that only one navigation kind is set.
            w.PanelNavDirection = pressShortRaw.ActionTag == "NextPanel" ? 1 : -1;
            w.PageNavTarget = null;
            w.PanelNavTargetId = null;
            w.Binding = null;
            SetFlatActionFields(w, null);
        }
        else if (pressShortRaw.ActionTag == "GoToPanel")
        {
            w.PanelNavDirection = null;
            w.PageNavTarget = null;
            // A target that is not a valid GUID is stored as null, leaving a GoToPanel widget with
            // no destination.
            w.PanelNavTargetId = Guid.TryParse(pressShortRaw.PanelNavTargetId, out var gtid) ? gtid : (Guid?)null;
            w.Binding = null;
            SetFlatActionFields(w, null);
        }
        else if (pressShortRaw.ActionTag == "PageNav")
        {
            w.PanelNavDirection = null;
            // An unparseable page target becomes 0, not null, so PageNav mode always stores a
            // number.
            w.PageNavTarget = int.TryParse(pressShortRaw.PageNavTarget, out var pnt) ? pnt : 0;
            w.PanelNavTargetId = null;
            w.Binding = null;
            SetFlatActionFields(w, null);
        }
        else
        {
            w.PanelNavDirection = null;
            w.PageNavTarget = null;
            w.PanelNavTargetId = null;
            // Ordinary actions build the full binding from all press tabs. Only its Short spec is
            // copied to the flat fields.
            var btnBinding = BuildBindingFromPressTabs();
            // Only this branch sets HoldContinuousSet; the navigation branches leave the cloned
            // value.
            w.HoldContinuousSet = true;
            SetFlatActionFields(w, btnBinding.Short);
            // A binding with no action on any press is stored as null rather than as an empty
            // object.
            w.Binding = BindingHasAnyAction(btnBinding) ? btnBinding : null;
        }

        // State watch — save to flat fields
        if (_chkStateEnabled.IsChecked == true && (!string.IsNullOrWhiteSpace(_txtWatchVar.Text) || !string.IsNullOrWhiteSpace(_txtSelectionGroup.Text)))
        {
            // This runs only when the state checkbox is on and either a watch variable or a
            // selection group is given. A checked box with both blank takes the clearing branch.
            w.SelectionGroup = NullIfEmpty(_txtSelectionGroup.Text);
            w.ArmedAxisEvent = NullIfEmpty(_armedAxisEvent);
            w.WatchType = (_cmbWatchType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            w.WatchVariable = string.IsNullOrWhiteSpace(_txtWatchVar.Text) ? null : _txtWatchVar.Text.Trim();
            // Units default to "number" and the threshold to 0.5 when the boxes are blank or
            // invalid.
            w.WatchUnits = NullIfEmpty(_txtWatchUnits.Text) ?? "number";
            w.WatchActiveThreshold = ParseDecimal(_txtWatchThreshold.Text, 0.5);
            w.ActiveBackgroundColor = NullIfEmpty(_txtActiveBg.Text);
            w.ActiveTextColor = NullIfEmpty(_txtActiveText.Text);
            w.ActiveIconColor = NullIfEmpty(_txtActiveIconColor.Text);
            w.ActiveLabel = NullIfEmpty(_txtActiveLabel.Text);
            w.WatchStates = CollectWatchStates();
            w.RotateFromStates = _chkRotateFromStates.IsChecked == true;
            w.RotateWithWatch = _chkRotateWithWatch.IsChecked == true;
            // Rotation defaults: 15 degrees per unit, zero at 0, base 0, limits -360 to 360. For
            // example, a watch value of 2 with these defaults gives 30 degrees.
            w.RotateDegreesPerUnit = ParseDecimal(_txtRotateDegPerUnit.Text, 15);
            w.RotateZeroValue = ParseDecimal(_txtRotateZeroValue.Text, 0);
            w.RotateBaseDegrees = ParseDecimal(_txtRotateBaseDeg.Text, 0);
            w.RotateMinDegrees = ParseDecimal(_txtRotateMin.Text, -360);
            w.RotateMaxDegrees = ParseDecimal(_txtRotateMax.Text, 360);
        }
        else
        {
            // Only the fields listed here are cleared. WatchUnits, the threshold and the rotate
            // numeric fields keep their cloned values.
            w.RotateFromStates = false;
            w.RotateWithWatch = false;
            w.SelectionGroup = null;
            w.ArmedAxisEvent = null;
            w.WatchType = null;
            w.WatchVariable = null;
            w.ActiveBackgroundColor = null;
            w.ActiveTextColor = null;
            w.ActiveIconColor = null;
            w.ActiveLabel = null;
            w.WatchStates = null;
        }

        // Display values — save to flat fields from all entries
        if (_chkDisplayEnabled.IsChecked == true && _displayEntries.Count > 0)
        {
            // A new list is built each time. If every entry has a blank variable, the result is an
            // empty list, not null.
            w.DisplayValues = new List<DisplayValueBinding>();
            foreach (var entry in _displayEntries)
            {
                // Entries without a variable are skipped and keep no formatting. Missing units,
                // format and font size fall back to "number", "F1" and 0. Font family index 0 is
                // stored as null.
                if (string.IsNullOrWhiteSpace(entry.TxtVariable.Text)) continue;
                w.DisplayValues.Add(new DisplayValueBinding
                {
                    Id = entry.Id,
                    VarType = (entry.CmbType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "simvar",
                    Variable = entry.TxtVariable.Text.Trim(),
                    Units = NullIfEmpty(entry.TxtUnits.Text) ?? "number",
                    Format = NullIfEmpty(entry.TxtFormat.Text) ?? "F1",
                    BlankWhen = NullIfEmpty(entry.TxtBlankWhen.Text),
                    Label = NullIfEmpty(entry.TxtLabel.Text),
                    LabelFontSize = double.TryParse(entry.TxtLabelFontSize.Text, out var dlfs) ? dlfs : 0,
                    LabelColor = NullIfEmpty(entry.TxtLabelColor.Text),
                    LabelOffsetX = double.TryParse(entry.TxtLabelOffsetX.Text, out var dlox) ? dlox : 0,
                    LabelOffsetY = double.TryParse(entry.TxtLabelOffsetY.Text, out var dloy) ? dloy : 0,
                    FontSize = double.TryParse(entry.TxtFontSize.Text, out var dfs) ? dfs : 0,
                    Color = NullIfEmpty(entry.TxtColor.Text),
                    FontFamily = entry.CmbFontFamily.SelectedIndex == 0 ? null : NullIfEmpty(entry.CmbFontFamily.Text),
                    OffsetX = double.TryParse(entry.TxtOffsetX.Text, out var dox) ? dox : 0,
                    OffsetY = double.TryParse(entry.TxtOffsetY.Text, out var doy) ? doy : 0,
                    Align = (entry.CmbAlign.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "center",
                });
            }
            // Single-value display fields are always cleared, so only DisplayValues carries
            // display data after a save.
            w.DisplayVariable = null;
            w.DisplayType = null;
            w.DisplayUnits = null;
            w.DisplayFormat = null;
        }
        else
        {
            w.DisplayValues = null;
            w.DisplayVariable = null;
            w.DisplayType = null;
            w.DisplayUnits = null;
            w.DisplayFormat = null;
        }

        return w;
    }

    /// <summary>
    /// Create an ActionSpec from saved press data. Each action field is read independently,
    /// keyed by Kind. Any config left empty leaves the spec's field null/empty —
    /// the user explicitly cleared it.
    /// </summary>
    ButtonBindingStore.ActionSpec BuildSpecFromPressData(PressTypeData d)
    {
        // "None" and an empty tag mean no action for this press, so the caller gets null rather
        // than an empty spec.
        if (d.ActionTag == "None" || string.IsNullOrEmpty(d.ActionTag))
            return null;

        var spec = new ButtonBindingStore.ActionSpec();
        spec.Kind = d.ActionTag switch
        {
            "SimConnect" => ButtonBindingStore.ActionKind.SimConnect,
            "Keyboard" => ButtonBindingStore.ActionKind.Keyboard,
            "XPlaneCommand" => ButtonBindingStore.ActionKind.XPlaneCommand,
            "XPlaneDataRef" => ButtonBindingStore.ActionKind.XPlaneDataRef,
            "DcsCommand" => ButtonBindingStore.ActionKind.DcsCommand,
            "SetFlag" => ButtonBindingStore.ActionKind.SetFlag,
            "ClearFlag" => ButtonBindingStore.ActionKind.ClearFlag,
            "ToggleFlag" => ButtonBindingStore.ActionKind.ToggleFlag,
            "SetHcVar" => ButtonBindingStore.ActionKind.SetHcVar,
            "IncrementHcVar" => ButtonBindingStore.ActionKind.IncrementHcVar,
            "DecrementHcVar" => ButtonBindingStore.ActionKind.DecrementHcVar,
            "VJoyButton" => ButtonBindingStore.ActionKind.VJoyButton,
            "VJoyAxis" => ButtonBindingStore.ActionKind.VJoyAxis,
            "RunExecutable" => ButtonBindingStore.ActionKind.RunExecutable,
            "SendNetwork" => ButtonBindingStore.ActionKind.SendNetwork,
            "TacPadControls" => ButtonBindingStore.ActionKind.TacPadControls,
            _ => ButtonBindingStore.ActionKind.None,
        };
        // An action tag not listed in the switch maps to None and is also returned as null.
        if (spec.Kind == ButtonBindingStore.ActionKind.None) return null;

        switch (spec.Kind)
        {
            case ButtonBindingStore.ActionKind.SimConnect:
                spec.SimEvent = NullIfEmpty(d.SimEvent);
                spec.SimData = double.TryParse(d.SimData, out var sd) ? sd : (double?)null;
                break;
            case ButtonBindingStore.ActionKind.Keyboard:
                spec.KeyboardChord = NullIfEmpty(d.KeyboardChord);
                break;
            case ButtonBindingStore.ActionKind.XPlaneCommand:
                // X-Plane and DCS commands reuse the SimEvent and SimData slots; Kind tells them
                // apart.
                spec.SimEvent = NullIfEmpty(d.XPlaneCmd);
                break;
            case ButtonBindingStore.ActionKind.XPlaneDataRef:
                spec.SimEvent = NullIfEmpty(d.XPlaneDataRef);
                spec.SimData = double.TryParse(d.XPlaneDataRefValue, out var xpdv) ? xpdv : (double?)null;
                break;
            case ButtonBindingStore.ActionKind.DcsCommand:
                spec.SimEvent = NullIfEmpty(d.DcsCmd);
                spec.SimData = double.TryParse(d.DcsValue, out var dcsv) ? dcsv : (double?)null;
                spec.DcsPulse = d.DcsPulse;
                break;
            case ButtonBindingStore.ActionKind.SetFlag:
            case ButtonBindingStore.ActionKind.ClearFlag:
            case ButtonBindingStore.ActionKind.ToggleFlag:
                spec.FlagName = NullIfEmpty(d.FlagName);
                break;
            case ButtonBindingStore.ActionKind.SetHcVar:
            case ButtonBindingStore.ActionKind.IncrementHcVar:
            case ButtonBindingStore.ActionKind.DecrementHcVar:
                spec.HcVarName = NullIfEmpty(d.HcVarName);
                spec.HcVarValue = double.TryParse(d.HcVarValue, out var hv) ? hv : (double?)null;
                spec.HcVarMin = double.TryParse(d.HcVarMin, out var hmin) ? hmin : (double?)null;
                spec.HcVarMax = double.TryParse(d.HcVarMax, out var hmax) ? hmax : (double?)null;
                break;
            case ButtonBindingStore.ActionKind.VJoyButton:
                spec.VJoyDeviceId = d.VJoyDeviceId;
                spec.VJoyButtonNumber = d.VJoyButtonNumber;
                break;
            case ButtonBindingStore.ActionKind.VJoyAxis:
                spec.VJoyDeviceId = d.VJoyDeviceId;
                spec.VJoyAxisId = d.VJoyAxisId;
                spec.VJoyAxisValue = d.VJoyAxisValue;
                break;
            case ButtonBindingStore.ActionKind.RunExecutable:
                spec.ExecutablePath = NullIfEmpty(d.ExePath);
                spec.ExecutableArgs = NullIfEmpty(d.ExeArgs);
                spec.ExecutableWorkingDir = NullIfEmpty(d.ExeWorkingDir);
                // The window style is clamped to 0 to 3, so an out-of-range stored value such as 7
                // becomes 3.
                spec.ExecutableWindowStyle = Math.Clamp(d.ExeWindowStyle, 0, 3);
                break;
            case ButtonBindingStore.ActionKind.SendNetwork:
                spec.NetworkProtocol = Math.Clamp(d.NetProtocol, 0, 1);
                // A blank host falls back to the loopback address 127.0.0.1.
                spec.NetworkHost = NullIfEmpty(d.NetHost) ?? "127.0.0.1";
                // The port is trimmed before parsing and clamped to 0 to 65535. "70000" becomes
                // 65535, and text that does not parse becomes 0.
                spec.NetworkPort = int.TryParse(d.NetPort?.Trim(), out var ntp) ? Math.Clamp(ntp, 0, 65535) : 0;
                // Only the empty string becomes null. A payload of spaces or newlines is kept
                // exactly as typed.
                spec.NetworkPayload = string.IsNullOrEmpty(d.NetPayload) ? null : d.NetPayload;
                spec.NetworkAppendNewline = d.NetAppendNewline;
                break;
            case ButtonBindingStore.ActionKind.TacPadControls:
                // The TacPad mode index is converted to an event name by
                // TacPadControlsAction.ModeAt and stored in SimEvent.
                spec.SimEvent = TacPadControlsAction.ModeAt(d.TacPadMode);
                break;
        }

        return spec;
    }

    /// <summary>
    /// Reads the Guard sub-mode fields from each press tab and stores the equivalent
    /// ConditionSpec on the binding as that press's gate.
    /// </summary>
    void ApplyGuardGates(ButtonBindingStore.ButtonBinding b)
    {
        // Each of the five press kinds gets its own gate from its own tab, so a guard on one press
        // does not affect the others.
        b.ShortGate     = BuildGuardGate(_pressTypeData["short"]);
        b.LongGate      = BuildGuardGate(_pressTypeData["long"]);
        b.HoldGate      = BuildGuardGate(_pressTypeData["hold"]);
        b.ReleaseGate   = BuildGuardGate(_pressTypeData["release"]);
        b.DoubleTapGate = BuildGuardGate(_pressTypeData["doubletap"]);
    }

    ButtonBindingStore.ConditionSpec BuildGuardGate(PressTypeData d)
    {
        // ActionMode 0 means no gate. This matches the early return in LoadGuardGateInto, so both
        // directions skip the same tabs.
        if (d.ActionMode == 0) return null;
        // Reuse the variable→ConditionSpec mapping AttachGuardCondition performs.
        var probe = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.None };
        // The probe has Kind None only to carry the result. AttachGuardCondition leaves
        // ConditionalActions untouched when HasGuard is false or the guard variable is blank, and
        // the gate is then null.
        AttachGuardCondition(probe, d);
        return probe.ConditionalActions is { Count: > 0 }
            ? probe.ConditionalActions[0].Condition
            : null;
    }

    /// <summary>
    /// Loads a gate from the binding back into the press tab's Guard fields so the
    /// editor shows Guard mode pre-populated when reopening an existing binding.
    /// </summary>
    void LoadGuardGateInto(PressTypeData d, ButtonBindingStore.ConditionSpec gate)
    {
        // This mirrors BuildGuardGate. A null gate, or a tab whose ActionMode is 0, leaves the
        // tab's guard fields as they are.
        if (gate == null || d.ActionMode == 0) return;
        // Wrap the condition in a synthetic spec with an empty inner action, then
        // call SpecToPressData which already knows how to read the guard fields back.
        var probe = new ButtonBindingStore.ActionSpec
        {
            Kind = ButtonBindingStore.ActionKind.None,
            ConditionalActions = new() { new ButtonBindingStore.ConditionalAction { Condition = gate } },
        };
        // Only the five guard fields are copied back from the parsed result. The tab's action
        // fields are left unchanged.
        var parsed = SpecToPressData(probe);
        d.HasGuard = parsed.HasGuard;
        d.GuardVarType = parsed.GuardVarType;
        d.GuardVariable = parsed.GuardVariable;
        d.GuardOperator = parsed.GuardOperator;
        d.GuardValue = parsed.GuardValue;
    }

    /// <summary>
    /// Equality uses a 0.001 tolerance, so 0.9995 == 1 is true. Any other operator string,
    /// including "!=", takes the default arm and means "differs by at least 0.001".
    /// </summary>
    static bool CompareGuard(double current, string op, double value) => op switch
    {
        "==" => Math.Abs(current - value) < 0.001,
        ">"  => current > value,
        "<"  => current < value,
        ">=" => current >= value,
        "<=" => current <= value,
        _    => Math.Abs(current - value) >= 0.001,
    };

    /// <summary>
    /// Wraps a spec in our guard convention: a single ConditionalAction whose
    /// Condition is the guard and whose Action is null.
    /// </summary>
    void AttachGuardCondition(ButtonBindingStore.ActionSpec spec, PressTypeData d)
    {
        if (spec == null || !d.HasGuard || string.IsNullOrWhiteSpace(d.GuardVariable)) return;
        var condition = new ButtonBindingStore.ConditionSpec();
        // An empty or invalid guard value compares against 0.
        var gv = double.TryParse(d.GuardValue, out var gvv) ? gvv : 0;

        // Unknown operator text maps to Ne, the same fallback CompareGuard uses.
        var op = d.GuardOperator switch
        {
            "==" => ButtonBindingStore.ConditionSpec.CompareOp.Eq,
            "!=" => ButtonBindingStore.ConditionSpec.CompareOp.Ne,
            ">"  => ButtonBindingStore.ConditionSpec.CompareOp.Gt,
            "<"  => ButtonBindingStore.ConditionSpec.CompareOp.Lt,
            ">=" => ButtonBindingStore.ConditionSpec.CompareOp.Ge,
            "<=" => ButtonBindingStore.ConditionSpec.CompareOp.Le,
            _    => ButtonBindingStore.ConditionSpec.CompareOp.Ne,
        };
        switch (d.GuardVarType)
        {
            case "flag":
                // A flag has no comparison operator, so the test is folded into the expected state
                // by treating a set flag as 1. "== 1" or "> 0" expect the flag set. "== 0" or "<
                // 1" expect it clear.
                condition.Flag = new ButtonBindingStore.ConditionSpec.FlagTest
                {
                    Name = d.GuardVariable,
                    ExpectedValue = CompareGuard(1, d.GuardOperator, gv),
                };
                break;
            case "dcsarg":
            case "dcsloget":
                // Accept the full DCS: prefix as well as the bare form so legacy
                // configs (guard variable already carrying 'DCS:') keep working.
                var dcsName = d.GuardVariable.Trim();
                // The prefix is removed case-insensitively and then added back in upper case, so
                // "dcs:ALT" and "ALT" both become "DCS:ALT". Only this branch trims the name.
                if (dcsName.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                    dcsName = dcsName.Substring(4);
                condition.LVar = new ButtonBindingStore.ConditionSpec.LVarTest
                {
                    Name = "DCS:" + dcsName,
                    Op = op,
                    Value = gv,
                };
                break;
            case "simvar":
                // Sim variables get an "A:" prefix and HC variables an "HC:" prefix. Any other var
                // type passes the name through unchanged.
                condition.LVar = new ButtonBindingStore.ConditionSpec.LVarTest
                {
                    Name = "A:" + d.GuardVariable, Op = op, Value = gv,
                };
                break;
            case "hcvar":
                condition.LVar = new ButtonBindingStore.ConditionSpec.LVarTest
                {
                    Name = "HC:" + d.GuardVariable, Op = op, Value = gv,
                };
                break;
            default:
                condition.LVar = new ButtonBindingStore.ConditionSpec.LVarTest
                {
                    Name = d.GuardVariable, Op = op, Value = gv,
                };
                break;
        }

        // Clear() runs before the add, so an existing conditional list is replaced by exactly one
        // guard entry. BuildGuardGate depends on this when it reads index 0.
        spec.ConditionalActions ??= new();
        spec.ConditionalActions.Clear();
        spec.ConditionalActions.Add(new ButtonBindingStore.ConditionalAction
        {
            Condition = condition,
            Action = null,
        });
    }
}
