/*
 * Pastes a copied button binding into the Touch Panel widget editor and pushes the editor's
 * current fields onto the live widget being previewed. PasteBindingFromClipboard saves the tab on
 * screen and asks before it replaces an existing action. It then loads the clone with _isLoading
 * raised, rebuilds the press-type UI and calls ApplyToLiveWidget. ApplyToLiveWidget copies
 * appearance, display-value and state fields from the controls onto _liveWidget in place.
 * ApplyBindingToLiveWidget then writes either one navigation route or the binding from
 * BuildBindingFromPressTabs, and _onLiveUpdate is called last. CloneBaseWidget returns a detached
 * copy of the live widget made by a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.StreamDeck;
using HangarControl.Views;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelWidgetEditor : UserControl
{
    private void PasteBindingFromClipboard()
    {
        var clone = ButtonBindingClipboard.CloneFor(0);
        // A null clone means the clipboard holds nothing, so the user is told how to copy
        // something first and the editor is left unchanged.
        if (clone is null)
        {
            CustomMessageBox.Show(Window.GetWindow(this),
                "Nothing has been copied yet. Right click a controller button and pick Copy " +
                "binding, press Copy on a Stream Deck key's press model, or Copy Binding on " +
                "another Touch Panel button, then paste here.",
                "Paste Binding", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The tab on screen is saved into _pressTypeData first, so the check below and
        // BuildBindingFromPressTabs see unsaved edits instead of stale data.
        SaveFieldsToPressType(_activePressType);
        var action = _pressTypeData.TryGetValue("short", out var shortData)
            ? shortData.ActionTag : "None";
        // ApplyBindingToLiveWidget stores the nav tags outside the binding, so the short tab's tag
        // is checked on its own beside BindingHasAnyAction. Either one triggers the replace
        // prompt, and any answer but Yes leaves the button untouched.
        var settingNav = action is "NextPanel" or "PrevPanel" or "GoToPanel" or "PageNav";
        if ((settingNav || BindingHasAnyAction(BuildBindingFromPressTabs())) &&
            CustomMessageBox.Show(Window.GetWindow(this),
                "This button already has an action. Replace it with the copied binding? Its " +
                "look, label and states are kept.",
                "Paste Binding", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
        {
            return;
        }

        // The earlier _isLoading value is restored in finally rather than reset to false. A paste
        // made during an outer load keeps that load's flag, and an exception while loading cannot
        // leave the flag stuck. While the flag is set, ApplyToLiveWidget and
        // ApplyBindingToLiveWidget return at once.
        var loading = _isLoading;
        _isLoading = true;
        try
        {
            LoadPressTabsFromBinding(clone, true);
            // After a paste the short tab becomes the active one, so its fields are the ones put
            // back on the form.
            _activePressType = "short";
            LoadFieldsFromPressType("short");
        }
        finally
        {
            _isLoading = loading;
        }

        // Lists, toggle boxes and tabs are rebuilt from the short tab once the flag is back to its
        // earlier value. Only after that can ApplyToLiveWidget push the pasted binding to the
        // preview.
        var shortData2 = _pressTypeData["short"];
        RefreshSequenceList(shortData2);
        RefreshStepList(shortData2);
        RefreshToggleBoxes(shortData2);
        BuildPressTypeTabs();
        ShowActiveActionPanel();
        UpdateActionModeVisibility();
        ApplyToLiveWidget();

        // Specs a Touch Panel cannot run get scrubbed on the way in; say what was lost, batched
        // into one note at the end rather than a message per button.
        var scrubbed = new List<string>();
        // Each tuple pairs a display name with one press slot of the clipboard copy, giving the
        // note what was copied and not what the editor kept.
        var slots = new[]
        {
            ("Short Press", clone.Short, clone.ShortActionMode, clone.ShortToggleOnSeq, clone.ShortToggleOffSeq),
            ("Long Press", clone.Long, clone.LongActionMode, clone.LongToggleOnSeq, clone.LongToggleOffSeq),
            ("Hold", clone.Hold, clone.HoldActionMode, clone.HoldToggleOnSeq, clone.HoldToggleOffSeq),
            ("Release", clone.Release, clone.ReleaseActionMode, clone.ReleaseToggleOnSeq, clone.ReleaseToggleOffSeq),
            ("Double Tap", clone.DoubleTap, clone.DoubleTapActionMode, clone.DoubleTapToggleOnSeq, clone.DoubleTapToggleOffSeq),
        };
        // Each slot is checked on its own, so one paste can add several lines to the single note.
        foreach (var (name, spec, mode, onSeq, offSeq) in slots)
        {
            // Re-run the editor's own build over what it just loaded: any spec that does not
            // survive the round trip is one this form cannot represent.
            if (spec is not null && BuildSpecFromPressData(SpecToPressData(spec)) is null)
                scrubbed.Add($"{name}: {spec.ToDisplay()} isn't available on Touch Panel buttons, so it was left out.");
            // A mode-3 slot with at least one ON or OFF step gets a note. A null list counts as
            // empty through the ?? 0.
            if (mode == 3 &&
                ((onSeq?.Count ?? 0) > 0 || (offSeq?.Count ?? 0) > 0))
            {
                scrubbed.Add($"{name}: the Toggle ON and OFF sequences came across and work, but they don't show in the ON and OFF boxes here. Setting ON or OFF here replaces them.");
            }
        }

        // The note appears only when something was listed, so a paste with nothing dropped shows
        // no second dialog.
        if (scrubbed.Count > 0)
            CustomMessageBox.Show(Window.GetWindow(this),
                "Pasted.\n\n" + string.Join("\n\n", scrubbed),
                "Paste Binding", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Every editor control is copied onto _liveWidget, with defaults for blank or unparseable
    /// text, before the binding is applied. Nothing happens while loading or when no live widget or
    /// update callback is attached.
    /// </summary>
    private void ApplyToLiveWidget()
    {
        if (_isLoading || _liveWidget is null || _onLiveUpdate is null) return;

        var wt = (_cmbWidgetType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Button";
        // The type is rewritten only when ComboCanRepresent accepts the widget's current type, and
        // otherwise the existing type is kept. A selected tag that doesn't parse as WidgetType
        // becomes Button.
        _liveWidget.Type = ComboCanRepresent(_liveWidget.Type)
            ? (Enum.TryParse<WidgetType>(wt, out var parsedType) ? parsedType : WidgetType.Button)
            : _liveWidget.Type;
        // Line endings are unified before trimming: "A\r\nB\rC " becomes "A\nB\nC".
        _liveWidget.Label = _txtLabel.Text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        _liveWidget.TopLabel = NullIfEmpty(_txtTopLabel.Text);
        _liveWidget.TopLabelColor = NullIfEmpty(_txtTopLabelColor.Text);
        // Blank or unparseable numbers fall back to defaults, such as 10 for the top label font
        // and 14 for the main font.
        _liveWidget.TopLabelFontSize = double.TryParse(_txtTopLabelFontSize.Text, out var tfs) ? tfs : 10;
        _liveWidget.BackgroundColor = string.IsNullOrWhiteSpace(_txtBgColor.Text) ? "#2D2D30" : _txtBgColor.Text.Trim();
        _liveWidget.TextColor = string.IsNullOrWhiteSpace(_txtTextColor.Text) ? "#FFFFFF" : _txtTextColor.Text.Trim();
        _liveWidget.FontSize = double.TryParse(_txtFontSize.Text, out var fs) ? fs : 14;
        _liveWidget.IconId = NullIfEmpty((_cmbIcon.SelectedItem as ComboBoxItem)?.Tag?.ToString());
        _liveWidget.IconColor = NullIfEmpty(_txtIconColor.Text);
        // Icon size is clamped to 8..512, so "1000" gives 512 and "abc" gives 36. The width and
        // height percents clamp to 10..300 and default to 100.
        _liveWidget.IconSize = int.TryParse(_txtIconSize.Text, out var isz) ? Math.Clamp(isz, 8, 512) : 36;
        _liveWidget.IconWidthPercent = double.TryParse(_txtIconWidthPct.Text, out var iw) ? Math.Clamp(iw, 10, 300) : 100;
        _liveWidget.IconHeightPercent = double.TryParse(_txtIconHeightPct.Text, out var ih) ? Math.Clamp(ih, 10, 300) : 100;
        _liveWidget.IconOffsetX = double.TryParse(_txtIconOffsetX.Text, out var ixo) ? ixo : 0;
        _liveWidget.IconOffsetY = double.TryParse(_txtIconOffsetY.Text, out var iyo) ? iyo : 0;
        _liveWidget.IconOnText = NullIfEmpty(_txtIconOnText.Text);
        _liveWidget.IconOffText = NullIfEmpty(_txtIconOffText.Text);
        _liveWidget.LabelHAlign = (_cmbLabelHAlign.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "center";
        _liveWidget.LabelVAlign = (_cmbLabelVAlign.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "center";
        _liveWidget.TopLabelOffsetX = double.TryParse(_txtTopLabelOffsetX.Text, out var tox) ? tox : 0;
        _liveWidget.TopLabelOffsetY = double.TryParse(_txtTopLabelOffsetY.Text, out var toy) ? toy : 0;
        _liveWidget.LabelOffsetX = double.TryParse(_txtLabelOffsetX.Text, out var lox) ? lox : 0;
        _liveWidget.LabelOffsetY = double.TryParse(_txtLabelOffsetY.Text, out var loy) ? loy : 0;
        _liveWidget.ValueOffsetX = double.TryParse(_txtValueOffsetX.Text, out var vox) ? vox : 0;
        _liveWidget.ValueOffsetY = double.TryParse(_txtValueOffsetY.Text, out var voy) ? voy : 0;
        _liveWidget.ImageAsset = NullIfEmpty(_txtImageAsset.Text);
        _liveWidget.ImageFit = (_cmbImageFit.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "contain";
        // Crop reads percent of each edge, blank meaning none.
        _liveWidget.CropTop = double.TryParse(_txtCropTop.Text, out var ctr) ? Math.Clamp(ctr, 0, 50) : 0;
        // Each edge is clamped to 0..50, so opposite crops add up to at most 100: "70" becomes 50,
        // and blank or bad text gives 0.
        _liveWidget.CropRight = double.TryParse(_txtCropRight.Text, out var cri) ? Math.Clamp(cri, 0, 50) : 0;
        _liveWidget.CropBottom = double.TryParse(_txtCropBottom.Text, out var cbr) ? Math.Clamp(cbr, 0, 50) : 0;
        _liveWidget.CropLeft = double.TryParse(_txtCropLeft.Text, out var clt) ? Math.Clamp(clt, 0, 50) : 0;
        // C# % keeps the sign of the left side, so 450 becomes 90, -450 becomes -90, and 360
        // becomes 0.
        _liveWidget.Rotation = ParseDecimal(_txtRotation.Text, 0) % 360.0;
        _liveWidget.BorderColor = NullIfEmpty(_txtBorderColor.Text);
        // Border width is clamped to 0..6 and falls back to 1.0 when the text doesn't parse.
        _liveWidget.BorderWidth = double.TryParse(_txtBorderWidth.Text, out var bw) ? Math.Clamp(bw, 0, 6) : 1.0;
        // The gauge fields come from editor state set elsewhere, not from a text box.
        _liveWidget.GaugeId = _selectedGaugeId;
        _liveWidget.GaugeVariant = _selectedGaugeVariant;
        _liveWidget.GaugeSettings = _gaugeSettings;
        // A URL is kept only for WebView widgets. Switching the type away clears it.
        _liveWidget.WebViewUrl = _liveWidget.Type == WidgetType.WebView
            ? NullIfEmpty(_txtWebViewUrl.Text) : null;

        // The list is rebuilt from scratch on every call. If the box is checked but every row's
        // variable is blank, the result is an empty list, not null.
        if (_chkDisplayEnabled.IsChecked == true && _displayEntries.Count > 0)
        {
            _liveWidget.DisplayValues = [];
            foreach (var entry in _displayEntries)
            {
                // Rows without a variable are skipped, so an unfinished row never reaches the
                // widget.
                if (string.IsNullOrWhiteSpace(entry.TxtVariable.Text)) continue;
                // Unset row fields fall back to "simvar", "number", "F1" and "center". Font sizes
                // and offsets fall back to 0, and font family index 0 becomes null.
                _liveWidget.DisplayValues.Add(new DisplayValueBinding
                {
                    Id = entry.Id,
                    VarType = (entry.CmbType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "simvar",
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
                    Align = (entry.CmbAlign.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "center",
                });
            }

            // The single display fields are cleared whenever the list is written, so only the list
            // describes the display.
            _liveWidget.DisplayVariable = null;
            _liveWidget.DisplayType = null;
            _liveWidget.DisplayUnits = null;
            _liveWidget.DisplayFormat = null;
        }
        else
        {
            // In this branch only the list is cleared, and the single display fields keep whatever
            // values they held.
            _liveWidget.DisplayValues = null;
        }

        // State data is written only when the box is checked and there is a watch variable or a
        // selection group. A checked box with both blank falls through to the clearing branch.
        if (_chkStateEnabled.IsChecked == true &&
            (!string.IsNullOrWhiteSpace(_txtWatchVar.Text) ||
             !string.IsNullOrWhiteSpace(_txtSelectionGroup.Text)))
        {
            _liveWidget.SelectionGroup = NullIfEmpty(_txtSelectionGroup.Text);
            _liveWidget.ArmedAxisEvent = NullIfEmpty(_armedAxisEvent);
            _liveWidget.WatchType = (_cmbWatchType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            _liveWidget.WatchVariable = string.IsNullOrWhiteSpace(_txtWatchVar.Text) ? null : _txtWatchVar.Text.Trim();
            _liveWidget.WatchUnits = NullIfEmpty(_txtWatchUnits.Text) ?? "number";
            // The threshold defaults to 0.5. The rotation defaults below are 15 degrees per unit,
            // zero value 0, base 0, and limits -360 and 360.
            _liveWidget.WatchActiveThreshold = ParseDecimal(_txtWatchThreshold.Text, 0.5);
            _liveWidget.ActiveBackgroundColor = NullIfEmpty(_txtActiveBg.Text);
            _liveWidget.ActiveTextColor = NullIfEmpty(_txtActiveText.Text);
            _liveWidget.ActiveIconColor = NullIfEmpty(_txtActiveIconColor.Text);
            _liveWidget.ActiveLabel = NullIfEmpty(_txtActiveLabel.Text);
            _liveWidget.WatchStates = CollectWatchStates();
            _liveWidget.RotateFromStates = _chkRotateFromStates.IsChecked == true;
            _liveWidget.RotateWithWatch = _chkRotateWithWatch.IsChecked == true;
            _liveWidget.RotateDegreesPerUnit = ParseDecimal(_txtRotateDegPerUnit.Text, 15);
            _liveWidget.RotateZeroValue = ParseDecimal(_txtRotateZeroValue.Text, 0);
            _liveWidget.RotateBaseDegrees = ParseDecimal(_txtRotateBaseDeg.Text, 0);
            _liveWidget.RotateMinDegrees = ParseDecimal(_txtRotateMin.Text, -360);
            _liveWidget.RotateMaxDegrees = ParseDecimal(_txtRotateMax.Text, 360);
        }
        else
        {
            // Only the two rotate flags are turned off here. WatchUnits, the threshold and the
            // rotate numbers keep their last values.
            _liveWidget.RotateFromStates = false;
            _liveWidget.RotateWithWatch = false;
            _liveWidget.SelectionGroup = null;
            _liveWidget.ArmedAxisEvent = null;
            _liveWidget.WatchType = null;
            _liveWidget.WatchVariable = null;
            _liveWidget.ActiveBackgroundColor = null;
            _liveWidget.ActiveTextColor = null;
            _liveWidget.ActiveIconColor = null;
            _liveWidget.ActiveLabel = null;
            _liveWidget.WatchStates = null;
        }

        // The binding is applied before _onLiveUpdate, so the callback sees appearance and action
        // together.
        ApplyBindingToLiveWidget();
        _onLiveUpdate();
    }

    /// <summary>
    /// The short tab decides the route. A nav tag sets exactly one nav field, clears the other two,
    /// sets ActionKind to None and Binding to null, and returns without writing the other press
    /// tabs. Any other tag clears all nav fields and stores the built binding.
    /// </summary>
    private void ApplyBindingToLiveWidget()
    {
        if (_isLoading || _liveWidget is null) return;
        // Without a "short" entry there is nothing to decide from, so the widget is left as it is.
        if (!_pressTypeData.ContainsKey("short")) return;

        SaveFieldsToPressType(_activePressType);
        var shortData = _pressTypeData["short"];

        // Nav fields. A widget navigates by at most one route, so setting any of these wipes
        // the action kind and binding: last setter wins, but the combos no longer overlap.
        if (shortData.ActionTag == "NextPanel" || shortData.ActionTag == "PrevPanel")
        {
            _liveWidget.PanelNavDirection = shortData.ActionTag == "NextPanel" ? 1 : -1;
            _liveWidget.PageNavTarget = null;
            _liveWidget.PanelNavTargetId = null;
            _liveWidget.ActionKind = ButtonBindingStore.ActionKind.None;
            _liveWidget.Binding = null;
            return;
        }

        if (shortData.ActionTag == "GoToPanel")
        {
            _liveWidget.PanelNavDirection = null;
            _liveWidget.PageNavTarget = null;
            // A target id that isn't a valid Guid leaves PanelNavTargetId null.
            _liveWidget.PanelNavTargetId = Guid.TryParse(shortData.PanelNavTargetId, out var gid) ? gid : null;
            _liveWidget.ActionKind = ButtonBindingStore.ActionKind.None;
            _liveWidget.Binding = null;
            return;
        }

        if (shortData.ActionTag == "PageNav")
        {
            _liveWidget.PanelNavDirection = null;
            // A page target that doesn't parse as an int becomes 0, so "abc" goes to page 0.
            _liveWidget.PageNavTarget = int.TryParse(shortData.PageNavTarget, out var pageTab) ? pageTab : 0;
            _liveWidget.PanelNavTargetId = null;
            _liveWidget.ActionKind = ButtonBindingStore.ActionKind.None;
            _liveWidget.Binding = null;
            return;
        }

        _liveWidget.PanelNavDirection = null;
        _liveWidget.PageNavTarget = null;
        _liveWidget.PanelNavTargetId = null;

        var b = BuildBindingFromPressTabs();
        // HoldContinuousSet is raised on every non-nav apply, alongside the HoldContinuous value
        // in the built binding.
        _liveWidget.HoldContinuousSet = true;
        // The short spec is mirrored onto the flat fields, and a null spec resets them.
        SetFlatActionFields(_liveWidget, b.Short);
        // A binding with no action in any slot is stored as null, not as an empty object.
        _liveWidget.Binding = BindingHasAnyAction(b) ? b : null;
    }

    /// <summary>
    /// Reads the timing boxes with defaults of 500, 1000, 100 and 300 ms. It then fills the five
    /// press slots from _pressTypeData. All five keys ("short", "long", "hold", "release",
    /// "doubletap") must exist, or the indexer throws KeyNotFoundException.
    /// </summary>
    private ButtonBindingStore.ButtonBinding BuildBindingFromPressTabs()
    {
        var b = new ButtonBindingStore.ButtonBinding
        {
            ShortPressMaxMs = int.TryParse(_txtShortMaxMs.Text, out var sm) ? sm : 500,
            LongPressMinMs = int.TryParse(_txtLongMinMs.Text, out var lm) ? lm : 1000,
            HoldRepeatMs = int.TryParse(_txtHoldRepeatMs.Text, out var hr) ? hr : 100,
            HoldContinuous = _chkHoldContinuous.IsChecked == true,
            DoubleTapWindowMs = int.TryParse(_txtDoubleTapMs.Text, out var dt) ? dt : 300,
        };

        // For each slot, the spec passes through KeepLoaded with its press data, and a guard
        // condition is attached to it after the spec is built.
        b.Short = KeepLoaded(BuildSpecFromPressData(_pressTypeData["short"]), _pressTypeData["short"]);
        b.ShortActionMode = _pressTypeData["short"].ActionMode;
        b.ShortSequence = BuildSequenceFromPressData(_pressTypeData["short"]);
        b.ShortStep = BuildStepListFromPressData(_pressTypeData["short"]);
        AttachGuardCondition(b.Short, _pressTypeData["short"]);

        b.Long = KeepLoaded(BuildSpecFromPressData(_pressTypeData["long"]), _pressTypeData["long"]);
        b.LongActionMode = _pressTypeData["long"].ActionMode;
        b.LongSequence = BuildSequenceFromPressData(_pressTypeData["long"]);
        b.LongStep = BuildStepListFromPressData(_pressTypeData["long"]);
        AttachGuardCondition(b.Long, _pressTypeData["long"]);

        b.Hold = KeepLoaded(BuildSpecFromPressData(_pressTypeData["hold"]), _pressTypeData["hold"]);
        b.HoldActionMode = _pressTypeData["hold"].ActionMode;
        b.HoldSequence = BuildSequenceFromPressData(_pressTypeData["hold"]);
        b.HoldStep = BuildStepListFromPressData(_pressTypeData["hold"]);
        AttachGuardCondition(b.Hold, _pressTypeData["hold"]);

        b.Release = KeepLoaded(BuildSpecFromPressData(_pressTypeData["release"]), _pressTypeData["release"]);
        b.ReleaseActionMode = _pressTypeData["release"].ActionMode;
        b.ReleaseSequence = BuildSequenceFromPressData(_pressTypeData["release"]);
        b.ReleaseStep = BuildStepListFromPressData(_pressTypeData["release"]);
        AttachGuardCondition(b.Release, _pressTypeData["release"]);

        b.DoubleTap = KeepLoaded(BuildSpecFromPressData(_pressTypeData["doubletap"]), _pressTypeData["doubletap"]);
        b.DoubleTapActionMode = _pressTypeData["doubletap"].ActionMode;
        b.DoubleTapSequence = BuildSequenceFromPressData(_pressTypeData["doubletap"]);
        b.DoubleTapStep = BuildStepListFromPressData(_pressTypeData["doubletap"]);
        AttachGuardCondition(b.DoubleTap, _pressTypeData["doubletap"]);

        // ApplyGuardGates and CarryOverUnedited run once, after all five slots are filled, so they
        // see the whole binding.
        ApplyGuardGates(b);

        CarryOverUnedited(b);

        return b;
    }

    /// <summary>
    /// True if any slot has a spec, a non-zero action mode, or a non-empty sequence, step or toggle
    /// list. A binding that only holds timing values counts as empty.
    /// </summary>
    private static bool BindingHasAnyAction(ButtonBindingStore.ButtonBinding b) =>
        b.Short is not null || b.Long is not null || b.Hold is not null || b.Release is not null || b.DoubleTap is not null ||
        b.ShortActionMode != 0 || b.LongActionMode != 0 || b.HoldActionMode != 0 || b.ReleaseActionMode != 0 || b.DoubleTapActionMode != 0 ||
        HasItems(b.ShortSequence) || HasItems(b.LongSequence) ||
        HasItems(b.HoldSequence) || HasItems(b.ReleaseSequence) || HasItems(b.DoubleTapSequence) ||
        HasItems(b.ShortStep) || HasItems(b.LongStep) || HasItems(b.HoldStep) ||
        HasItems(b.ReleaseStep) || HasItems(b.DoubleTapStep) ||
        HasItems(b.ShortToggleOnSeq) || HasItems(b.ShortToggleOffSeq) ||
        HasItems(b.LongToggleOnSeq) || HasItems(b.LongToggleOffSeq) ||
        HasItems(b.HoldToggleOnSeq) || HasItems(b.HoldToggleOffSeq) ||
        HasItems(b.ReleaseToggleOnSeq) || HasItems(b.ReleaseToggleOffSeq) ||
        HasItems(b.DoubleTapToggleOnSeq) || HasItems(b.DoubleTapToggleOffSeq);

    /// <summary>
    /// With a null spec, every flat field is reset: the kind becomes None, the strings and limits
    /// null, and DcsPulse true.
    /// </summary>
    private static void SetFlatActionFields(TouchPanelWidget w, ButtonBindingStore.ActionSpec? s)
    {
        w.ActionKind = s?.Kind ?? ButtonBindingStore.ActionKind.None;
        w.SimEvent = s?.SimEvent;
        w.SimData = s?.SimData;
        w.KeyboardChord = s?.KeyboardChord;
        w.HcVarName = s?.HcVarName;
        w.HcVarValue = s?.HcVarValue;
        w.HcVarMin = s?.HcVarMin;
        w.HcVarMax = s?.HcVarMax;
        w.FlagName = s?.FlagName;
        w.DcsPulse = s?.DcsPulse ?? true;
    }

    /// <summary>
    /// Returns a deep copy made by serializing and deserializing with _liveJson. With no live
    /// widget, a failed round trip or a null result, it returns a new default widget instead, so
    /// callers always get a non-null object.
    /// </summary>
    private TouchPanelWidget CloneBaseWidget()
    {
        if (_liveWidget is null) return new TouchPanelWidget();
        try
        {
            var json = JsonSerializer.Serialize(_liveWidget, _liveJson);
            return JsonSerializer.Deserialize<TouchPanelWidget>(json, _liveJson) ?? new TouchPanelWidget();
        }
        catch
        {
            return new TouchPanelWidget();
        }
    }
}
