/*
 * Loads a saved touch panel widget into the editor form and keeps the original binding data so
 * that a later save can reuse it. LoadExisting copies each widget property into the controls and
 * shows the panels that apply. It then fills the press-type data from one source, chosen in
 * priority order. A bound button goes through LoadPressTabsFromBinding, which fills all five press
 * types, the shared timing and a JSON deep copy in _loadedBinding. At save time, KeepLoaded and
 * CarryOverUnedited read that loaded state so that settings the form can't express are kept.
 * CopyBindingToClipboard saves the active tab, builds a binding and copies it only if it has an
 * action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using HangarControl.Services;
using HangarControl.Services.StreamDeck;
using HangarControl.Services.ControlBindings;
using HangarControl.Views;

namespace HangarControl.Services.TouchPanel
{
    public partial class TouchPanelWidgetEditor : UserControl
    {
        // ─────────────────────────────────────────────────────────────
        //  LOAD EXISTING BUTTON
        // ─────────────────────────────────────────────────────────────

        private void LoadExisting(TouchPanelWidget btn)
        {
            // The type combo is selected by passing the enum's ToString() name as the tag, so the
            // item tags have to match the WidgetType names.
            SelectComboByTag(_cmbWidgetType, btn.Type.ToString());


            // Most optional strings fall back to "" or to a fixed default such as "#FFFFFF" for
            // the icon colour. Label, BackgroundColor and TextColor are copied without a fallback.
            _txtLabel.Text = btn.Label;
            _txtTopLabel.Text = btn.TopLabel ?? "";
            _txtTopLabelColor.Text = btn.TopLabelColor ?? "";
            _txtTopLabelFontSize.Text = btn.TopLabelFontSize.ToString();
            _txtBgColor.Text = btn.BackgroundColor;
            _txtTextColor.Text = btn.TextColor;
            _txtFontSize.Text = btn.FontSize.ToString();
            _txtIconColor.Text = btn.IconColor ?? "#FFFFFF";
            _txtIconSize.Text = btn.IconSize.ToString();
            // A percentage of zero or below counts as unset and is shown as 100, so a stored 0
            // displays "100". "F0" shows whole numbers only.
            _txtIconWidthPct.Text  = (btn.IconWidthPercent  > 0 ? btn.IconWidthPercent  : 100).ToString("F0");
            _txtIconHeightPct.Text = (btn.IconHeightPercent > 0 ? btn.IconHeightPercent : 100).ToString("F0");
            // Offsets are shown without decimals, and a negative offset keeps its sign.
            _txtIconOffsetX.Text   = btn.IconOffsetX.ToString("F0");
            _txtIconOffsetY.Text   = btn.IconOffsetY.ToString("F0");
            _txtIconOnText.Text = btn.IconOnText ?? "";
            _txtIconOffText.Text = btn.IconOffText ?? "";

            // Label positioning
            SelectComboByTag(_cmbLabelHAlign, btn.LabelHAlign ?? "center");
            // Either alignment falls back to "center" when the widget stores none.
            SelectComboByTag(_cmbLabelVAlign, btn.LabelVAlign ?? "center");
            _txtTopLabelOffsetX.Text = btn.TopLabelOffsetX.ToString("F0");
            _txtTopLabelOffsetY.Text = btn.TopLabelOffsetY.ToString("F0");
            _txtLabelOffsetX.Text = btn.LabelOffsetX.ToString("F0");
            _txtLabelOffsetY.Text = btn.LabelOffsetY.ToString("F0");
            _txtValueOffsetX.Text = btn.ValueOffsetX.ToString("F0");
            _txtValueOffsetY.Text = btn.ValueOffsetY.ToString("F0");

            // Custom state icons
            _chkCustomStateIcons.IsChecked = btn.UseCustomStateIcons;
            // The asset panel's visibility is set here to match the check box, so the On/Off asset
            // fields are visible only when custom state icons are on.
            _customIconPanel.Visibility = btn.UseCustomStateIcons ? Visibility.Visible : Visibility.Collapsed;
            _txtIconAssetOn.Text = btn.IconAssetOn ?? "";
            _txtIconAssetOff.Text = btn.IconAssetOff ?? "";

            // Touch panel customization
            _txtBorderColor.Text = btn.BorderColor ?? "transparent";
            // BorderColor falls back to "transparent" rather than "". The width is shown as a
            // whole number.
            _txtBorderWidth.Text = btn.BorderWidth.ToString("F0");
            _chkPressAnimation.IsChecked = btn.PressAnimation;
            _txtPressBgColor.Text = btn.PressBackgroundColor ?? "";
            _txtPressTextColor.Text = btn.PressTextColor ?? "";
            _txtPressGlowColor.Text = btn.PressGlowColor ?? "";

            // Gauge settings - copy to working dictionary
            _gaugeSettings = btn.GaugeSettings != null
                ? new Dictionary<string, double>(btn.GaugeSettings, StringComparer.Ordinal)
                : null;
            // _gaugeSettings was copied above into a new ordinal-keyed dictionary, so edits in the
            // form don't change btn.GaugeSettings directly. The settings button is shown only when
            // the library reports at least one setting for this GaugeId.
            if (_btnGaugeSettings != null)
                _btnGaugeSettings.Visibility = GaugeLibraryStore.GetSettings(btn.GaugeId).Count > 0
                    ? Visibility.Visible : Visibility.Collapsed;

            // Gauge library (SVG gauges)
            if (!string.IsNullOrEmpty(btn.GaugeId))
            {
                // The order matters here. The gauge is recorded, placed in the combo if missing,
                // selected, then its variants are filled and its input rows rebuilt. Saved values
                // are written last because they need the rebuilt rows.
                _selectedGaugeId = btn.GaugeId;
                bool foundInCombo = false;
                // This is a linear scan that compares each item's Tag with the GaugeId, ignoring
                // case.
                for (int gi = 0; gi < _cmbGaugeSelect.Items.Count; gi++)
                    if (_cmbGaugeSelect.Items[gi] is ComboBoxItem gci &&
                        string.Equals(gci.Tag?.ToString(), btn.GaugeId, StringComparison.OrdinalIgnoreCase))
                    { foundInCombo = true; break; }
                // If the manifest isn't cached either, nothing is added, and the selection below
                // has no matching item to pick.
                if (!foundInCombo)
                {
                    // Template not in the combobox — resolve via cache and add it directly.
                    var cachedManifest = GaugeLibraryStore.GetManifest(btn.GaugeId);
                    if (cachedManifest != null)
                        _cmbGaugeSelect.Items.Add(new ComboBoxItem { Content = "[Template] " + cachedManifest.Name, Tag = btn.GaugeId });
                }
                // _selectedGaugeVariant is set before PopulateGaugeVariants and before the
                // stale-row check, which passes it to IsStaleVariantRow.
                _selectedGaugeVariant = btn.GaugeVariant;
                SelectComboByTag(_cmbGaugeSelect, btn.GaugeId);
                PopulateGaugeVariants(btn.GaugeVariant);
                // The loop below looks up rows in _gaugeInputRows by Setter, so it must run after
                // this rebuild.
                RebuildGaugeInputBindings();
                // Restore SimVar field values
                if (btn.GaugeInputs != null)
                {
                    foreach (var gi in btn.GaugeInputs)
                    {
                        // A saved input whose Setter has no rebuilt row is ignored. If two saved
                        // inputs share a Setter, both map to the first matching row, and the later
                        // one overwrites the earlier one.
                        var row = _gaugeInputRows.FirstOrDefault(r => r.Setter == gi.Setter);
                        // Skip stale rows left over from a gauge/variant switch.
                        if (row != null && GaugeLibraryStore.IsStaleVariantRow(btn.GaugeId, _selectedGaugeVariant, gi.Setter, gi.VarType, gi.Variable) == false && gi.IsCustom != false)
                        {
                            // The write values use InvariantCulture, so 1.5 always shows as "1.5"
                            // whatever the locale. A null value shows as "".
                            SelectComboByTag(row.VarType, gi.VarType);
                            row.Variable.Text = gi.Variable;
                            row.Units.Text = gi.Units;
                            row.WriteEvent.Text = gi.WriteEvent ?? "";
                            row.WriteValue.Text = gi.WriteValue?.ToString(CultureInfo.InvariantCulture) ?? "";
                            row.WriteValueRelease.Text = gi.WriteValueRelease?.ToString(CultureInfo.InvariantCulture) ?? "";
                        }
                    }
                }
                // The gauge panel is shown whenever a GaugeId is set, whatever the widget type.
                _gaugePanel.Visibility = Visibility.Visible;
            }

            // WebView
            if (!string.IsNullOrEmpty(btn.WebViewUrl))
            {
                // There is no else branch. Without a URL, the WebView box and panel are left as
                // they were.
                _txtWebViewUrl.Text = btn.WebViewUrl;
                _webViewPanel.Visibility = Visibility.Visible;
            }

            // Slider
            SelectComboByTag(_cmbSliderMode, btn.SliderMode ?? "stepped");
            // Each slider combo has its own default when the widget stores nothing: "stepped",
            // "horizontal" and "slider".
            SelectComboByTag(_cmbSliderOrientation, btn.SliderOrientation ?? "horizontal");
            SelectComboByTag(_cmbSliderDisplayStyle, btn.SliderDisplayStyle ?? "slider");
            // A sensitivity of zero or below is treated as unset and shown as "25".
            _txtSliderSensitivity.Text = btn.SliderSensitivity > 0 ? btn.SliderSensitivity.ToString() : "25";
            _chkSliderInvert.IsChecked = btn.SliderInvert;
            _chkSliderUseArmedTarget.IsChecked = btn.SliderUseArmedTarget;
            _txtSliderFollowGroup.Text = btn.SliderFollowGroup ?? "";
            // The fields keep the real specs for saving. The text boxes only show ToDisplay() or
            // the "(none)" placeholder.
            _sliderIncSpec = btn.SliderIncAction;
            _sliderDecSpec = btn.SliderDecAction;
            _txtSliderIncDisplay.Text = btn.SliderIncAction?.ToDisplay() ?? "(none)";
            _txtSliderDecDisplay.Text = btn.SliderDecAction?.ToDisplay() ?? "(none)";
            _sliderAxisEvent = btn.SliderAxisEvent;
            // "(none)" is display text only. _sliderAxisEvent, set just above, holds the real
            // value, which may be null or empty.
            _txtSliderAxis.Text = string.IsNullOrEmpty(btn.SliderAxisEvent) ? "(none)" : btn.SliderAxisEvent;
            // This runs after the mode combo is set, so the mode-dependent slider fields match the
            // loaded mode.
            UpdateSliderModeVisibility();
            // The slider panel is shown for sliders, but this method never hides it for other
            // types.
            if (btn.Type == WidgetType.Slider)
                _sliderPanel.Visibility = Visibility.Visible;

            // Rotation
            _txtRotation.Text = btn.Rotation.ToString("R", CultureInfo.InvariantCulture);

            // Image
            if (!string.IsNullOrEmpty(btn.ImageAsset))
            {
                // Image settings are filled only when an asset is set. A missing ImageFit selects
                // "contain", and crop values are shown without decimals.
                _txtImageAsset.Text = btn.ImageAsset;
                SelectComboByTag(_cmbImageFit, btn.ImageFit ?? "contain");
                _txtCropTop.Text    = btn.CropTop.ToString("F0");
                _txtCropRight.Text  = btn.CropRight.ToString("F0");
                _txtCropBottom.Text = btn.CropBottom.ToString("F0");
                _txtCropLeft.Text   = btn.CropLeft.ToString("F0");
                _imagePanel.Visibility = Visibility.Visible;
            }

            // Icon library selection
            if (!string.IsNullOrEmpty(btn.IconId))
            {
                // An IconId the library doesn't return leaves the icon combos untouched.
                var icon = IconLibrary.Instance.GetIcon(btn.IconId);
                if (icon != null)
                {
                    // _suppressIconReset is true only while the category and icon combos are set
                    // from the saved widget. It is cleared before the preview refresh.
                    _suppressIconReset = true;
                    // A user icon with a blank DisplayCategory is filed under "User Icons". The
                    // icon list is refilled for the chosen category before the icon itself is
                    // selected.
                    SelectComboByTag(_cmbIconCategory, icon.Category == IconCategory.UserIcons && string.IsNullOrWhiteSpace(icon.DisplayCategory) ? "User Icons" : icon.DisplayCategory);
                    PopulateIconsForCategory();
                    SelectComboByTag(_cmbIcon, btn.IconId);
                    _suppressIconReset = false;
                    UpdateIconPreview();
                }
            }

            // Press-type: panel/page navigation is stored on the button itself; otherwise every
            // press is imported from the saved ButtonBinding, falling back to the button's own spec.
            _loadedBinding = null;
            // The checks run in order: panel direction, panel target, page target, binding, then
            // the widget's own spec. The three navigation branches replace only the "short" entry
            // and leave the other press entries as they were.
            if (btn.PanelNavDirection != null)
            {
                // Step to the next or previous panel.
                _pressTypeData["short"] = new PressTypeData
                {
                    ActionTag = btn.PanelNavDirection.Value > 0 ? "NextPanel" : "PrevPanel"
                };
            }
            else if (btn.PanelNavTargetId != null)
            {
                // The nullable target id is stored as its string form, as is the page target
                // below.
                _pressTypeData["short"] = new PressTypeData
                {
                    ActionTag         = "GoToPanel",
                    PanelNavTargetId  = btn.PanelNavTargetId.Value.ToString()
                };
            }
            else if (btn.PageNavTarget != null)
            {
                // Page navigation uses the "PageNav" tag with the page target converted to a
                // string.
                _pressTypeData["short"] = new PressTypeData
                {
                    ActionTag      = "PageNav",
                    PageNavTarget  = btn.PageNavTarget.Value.ToString()
                };
            }
            else if (btn.Binding != null)
            {
                // This path fills all five press types and the timing boxes, and it sets
                // _loadedBinding for later save-time carry-over.
                LoadPressTabsFromBinding(btn.Binding, btn.HoldContinuousSet);
            }
            else
            {
                // With no binding and no navigation, the short press is built from the widget's
                // own action spec.
                _pressTypeData["short"] = SpecToPressData(btn.ToActionSpec());
            }
            // The editor always opens on the short tab. Its fields are loaded before the tabs are
            // built.
            _activePressType = "short";
            LoadFieldsFromPressType("short");
            BuildPressTypeTabs();

            // The sequence, step and toggle lists are refreshed from the short press data, which
            // is the tab just made active.
            var d = _pressTypeData.ContainsKey("short") ? _pressTypeData["short"] : new PressTypeData();
            RefreshSequenceList(d);
            RefreshStepList(d);
            RefreshToggleBoxes(d);

            // State / LED
            if (string.IsNullOrEmpty(btn.WatchVariable) && string.IsNullOrEmpty(btn.SelectionGroup))
            {
                // State is off only when there is neither a watch variable nor a selection group.
                // Every state field is then reset, so values from an earlier load can't remain.
                _chkStateEnabled.IsChecked = false;
                _statePanel.Visibility = Visibility.Collapsed;
                // Reset the state fields to clean defaults
                _txtSelectionGroup.Text       = "";
                // A null _armedAxisEvent is paired with the "(none)" placeholder, as in the slider
                // axis handling.
                _armedAxisEvent               = null;
                _txtArmedAxis.Text            = "(none)";
                SelectComboByTag(_cmbWatchType, "lvar");
                _txtWatchVar.Text             = "";
                _txtWatchUnits.Text           = "number";
                _txtWatchThreshold.Text       = "0.5";
                _txtActiveBg.Text             = "";
                _txtActiveText.Text           = "";
                _txtActiveIconColor.Text      = "";
                _txtActiveLabel.Text          = "";
                _chkRotateFromStates.IsChecked = false;
                _chkRotateWithWatch.IsChecked  = false;
                _rotatePanel.Visibility        = Visibility.Collapsed;
                _txtRotateDegPerUnit.Text      = "15";
                _txtRotateZeroValue.Text       = "0";
                _txtRotateBaseDeg.Text         = "0";
                _txtRotateMin.Text             = "-360";
                _txtRotateMax.Text             = "360";
                // The entry list and its UI children are cleared together so that they stay in
                // step.
                _watchStateEntries.Clear();
                _multiStateListPanel.Children.Clear();
                _autoSeededPositions = false;
            }
            else
            {
                // Either a watch variable or a selection group is enough to turn state on.
                _chkStateEnabled.IsChecked = true;
                _statePanel.Visibility = Visibility.Visible;

                _txtSelectionGroup.Text = btn.SelectionGroup ?? "";
                _armedAxisEvent = btn.ArmedAxisEvent;
                _txtArmedAxis.Text = string.IsNullOrEmpty(btn.ArmedAxisEvent) ? "(none)" : btn.ArmedAxisEvent;

                SelectComboByTag(_cmbWatchType, btn.WatchType ?? "lvar");
                _txtWatchVar.Text = btn.WatchVariable ?? "";
                _txtWatchUnits.Text = btn.WatchUnits ?? "number";
                // The threshold uses InvariantCulture, so 0.5 shows as "0.5" in every locale.
                _txtWatchThreshold.Text = btn.WatchActiveThreshold.ToString(CultureInfo.InvariantCulture);
                _txtActiveBg.Text = btn.ActiveBackgroundColor ?? "";
                _txtActiveText.Text = btn.ActiveTextColor ?? "";
                _txtActiveIconColor.Text = btn.ActiveIconColor ?? "";
                _txtActiveLabel.Text = btn.ActiveLabel ?? "";

                // Rotation
                _chkRotateFromStates.IsChecked = btn.RotateFromStates;
                _chkRotateWithWatch.IsChecked = btn.RotateWithWatch;
                // The rotation detail panel follows RotateWithWatch only. RotateFromStates sets
                // just its check box.
                _rotatePanel.Visibility = btn.RotateWithWatch ? Visibility.Visible : Visibility.Collapsed;
                // "R" with InvariantCulture gives text that parses back to the same double, for
                // example 0.1 stays "0.1".
                _txtRotateDegPerUnit.Text = btn.RotateDegreesPerUnit.ToString("R", CultureInfo.InvariantCulture);
                _txtRotateZeroValue.Text = btn.RotateZeroValue.ToString("R", CultureInfo.InvariantCulture);
                _txtRotateBaseDeg.Text = btn.RotateBaseDegrees.ToString("R", CultureInfo.InvariantCulture);
                _txtRotateMin.Text = btn.RotateMinDegrees.ToString("R", CultureInfo.InvariantCulture);
                _txtRotateMax.Text = btn.RotateMaxDegrees.ToString("R", CultureInfo.InvariantCulture);

                // The list is cleared before the saved states are added, so a reload can't
                // duplicate entries. States are added in their saved order.
                _watchStateEntries.Clear();
                _multiStateListPanel.Children.Clear();
                _autoSeededPositions = false;
                if (btn.WatchStates != null && btn.WatchStates.Count > 0)
                {
                    foreach (var ws in btn.WatchStates)
                        AddWatchStateEntry(ws);
                }
            }

            // Multiple display values
            var values = btn.GetEffectiveDisplayValues();
            // The display section is switched on only when there is at least one effective value.
            // Otherwise its check box and panel are left as they were.
            if (values.Count > 0)
            {
                _chkDisplayEnabled.IsChecked = true;
                _displayPanel.Visibility = Visibility.Visible;
                foreach (var dv in values)
                    AddDisplayValueEntry(dv);
            }

            // These refreshes run last, after every field they depend on has been set.
            UpdatePositionMode();
            ShowActiveActionPanel();
        }

        /// <summary>
        /// Import a saved ButtonBinding (the single source of truth for a bound button) into the
        /// press tabs. This is what opens the editor with the five-press behavior intact.
        /// </summary>
        private void LoadPressTabsFromBinding(ButtonBindingStore.ButtonBinding b, bool holdContinuousSet)
        {
            // ── Short ──
            _pressTypeData["short"] = SpecToPressData(b.Short);
            // SpecToPressData creates a new entry, so the mode, sequence steps and step actions
            // must be applied after it, or the new entry would replace them. The same order holds
            // for each of the five presses.
            _pressTypeData["short"].ActionMode = b.ShortActionMode;
            LoadSequenceStepsInto(_pressTypeData["short"], b.ShortSequence);
            LoadStepActionsInto(_pressTypeData["short"], b.ShortStep);

            // ── Long ──
            _pressTypeData["long"] = SpecToPressData(b.Long);
            _pressTypeData["long"].ActionMode = b.LongActionMode;
            LoadSequenceStepsInto(_pressTypeData["long"], b.LongSequence);
            LoadStepActionsInto(_pressTypeData["long"], b.LongStep);

            // ── Hold ──
            _pressTypeData["hold"] = SpecToPressData(b.Hold);
            _pressTypeData["hold"].ActionMode = b.HoldActionMode;
            LoadSequenceStepsInto(_pressTypeData["hold"], b.HoldSequence);
            LoadStepActionsInto(_pressTypeData["hold"], b.HoldStep);

            // ── Release ──
            _pressTypeData["release"] = SpecToPressData(b.Release);
            _pressTypeData["release"].ActionMode = b.ReleaseActionMode;
            LoadSequenceStepsInto(_pressTypeData["release"], b.ReleaseSequence);
            LoadStepActionsInto(_pressTypeData["release"], b.ReleaseStep);

            // ── Double-tap ──
            _pressTypeData["doubletap"] = SpecToPressData(b.DoubleTap);
            _pressTypeData["doubletap"].ActionMode = b.DoubleTapActionMode;
            LoadSequenceStepsInto(_pressTypeData["doubletap"], b.DoubleTapSequence);
            LoadStepActionsInto(_pressTypeData["doubletap"], b.DoubleTapStep);

            // ── Conditional "Run when" rules + their combine mode, per press ──
            LoadGuardGateInto(_pressTypeData["short"],     b.ShortGate);
            // Each gate call indexes an entry created above, so these calls must stay after the
            // five SpecToPressData assignments.
            LoadGuardGateInto(_pressTypeData["long"],      b.LongGate);
            LoadGuardGateInto(_pressTypeData["hold"],      b.HoldGate);
            LoadGuardGateInto(_pressTypeData["release"],   b.ReleaseGate);
            LoadGuardGateInto(_pressTypeData["doubletap"], b.DoubleTapGate);

            // ── Timing (shared by every press) ──
            _txtShortMaxMs.Text      = b.ShortPressMaxMs.ToString();
            // The timing boxes are filled once for the whole binding, not per tab.
            _txtLongMinMs.Text       = b.LongPressMinMs.ToString();
            _txtHoldRepeatMs.Text    = b.HoldRepeatMs.ToString();
            _txtDoubleTapMs.Text     = b.DoubleTapWindowMs.ToString();
            // The box is ticked only when both flags are true. For example, a binding with
            // HoldContinuous true but holdContinuousSet false leaves it unticked.
            _chkHoldContinuous.IsChecked = holdContinuousSet && b.HoldContinuous;

            // Keep the spec each tab was loaded from, so an untouched tab can save it back verbatim.
            _pressTypeData["short"].LoadedSpec = b.Short;
            // KeepLoaded reads these LoadedSpec values at save time to decide whether an untouched
            // tab can return the original spec.
            _pressTypeData["long"].LoadedSpec = b.Long;
            _pressTypeData["hold"].LoadedSpec = b.Hold;
            _pressTypeData["release"].LoadedSpec = b.Release;
            _pressTypeData["doubletap"].LoadedSpec = b.DoubleTap;

            // Remember the original binding: it is used to carry over anything the editor
            // has no state for.
            _loadedBinding = CloneBinding(b);
        }

        /// <summary>
        /// The binding is deep-copied through a System.Text.Json round trip, so the copy covers
        /// what that serializer writes, which by default is public properties. Any exception gives
        /// null, and CarryOverUnedited then does nothing.
        /// </summary>
        private static ButtonBindingStore.ButtonBinding CloneBinding(ButtonBindingStore.ButtonBinding b)
        {
            // A null binding gives a null copy without trying to serialize.
            if (b == null) return null;
            try
            {
                string json = System.Text.Json.JsonSerializer.Serialize(b);
                return System.Text.Json.JsonSerializer.Deserialize<ButtonBindingStore.ButtonBinding>(json);
            }
            catch { return null; }
        }

        /// <summary>
        /// Return a copy of the loaded <see cref="ButtonBindingStore.ActionSpec"/> if the
        /// user's tab data still builds back to it, so settings the form can't express survive
        /// the round-trip. When the tab has "Run when" rules, the copy's
        /// <see cref="ButtonBindingStore.ActionSpec.ConditionalActions"/> are cleared. If the
        /// tabs were changed (not matching), the freshly built spec wins.
        /// </summary>
        private ButtonBindingStore.ActionSpec KeepLoaded(ButtonBindingStore.ActionSpec built,
                                                         PressTypeData d)
        {
            // If nothing was built or no spec was loaded for this tab, the built spec is returned
            // unchanged.
            var loaded = d.LoadedSpec;
            if (built == null || loaded == null) return built;

            try
            {
                // The loaded spec is passed through the same form model as the user's data, so
                // both sides lose the same unmodelled settings before their JSON is compared. If
                // the loaded spec has a setting the form drops, and the user made no change, the
                // two strings match and the full original is kept.
                var probe = SpecToPressData(loaded);
                var builtFromLoaded = BuildSpecFromPressData(probe);
                if (builtFromLoaded == null) return built; // loaded had an action the form can't model anyway
                string a = System.Text.Json.JsonSerializer.Serialize(builtFromLoaded);
                string b = System.Text.Json.JsonSerializer.Serialize(built);
                if (a != b) return built;                  // user changed this press — save the new build

                // Deep-clone the loaded spec so the saved entry doesn't share references
                // with the loaded binding.
                string json = System.Text.Json.JsonSerializer.Serialize(loaded);
                // Any null deserialization falls back to the built spec.
                var clone = System.Text.Json.JsonSerializer.Deserialize<ButtonBindingStore.ActionSpec>(json);
                if (clone == null) return built;

                // Conditional gating comes from the tab's rule rows, so the loaded spec's
                // ConditionalActions are dropped when the tab has any.
                if (probe.HasGuard)
                    clone.ConditionalActions = new List<ButtonBindingStore.ConditionalAction>();
                // The clone still holds every setting of the loaded spec that the form can't
                // express.
                return clone;
            }
            catch { return built; }
        }

        /// <summary>
        /// Carry over everything the editor has no state for, copied verbatim from the
        /// binding the editor was opened from:
        /// - the per-press toggle sequences, when the press mode is unchanged and has no steps;
        /// - the per-press reset flags;
        /// - the description, category and tags, when not set.
        /// </summary>
        private void CarryOverUnedited(ButtonBindingStore.ButtonBinding b)
        {
            // With no loaded binding, because none was loaded or the clone failed, there is
            // nothing to carry over.
            var old = _loadedBinding;
            if (old == null) return;

            // A press keeps its old toggle sequences only when its mode is unchanged and it has no
            // steps, and ??= fills only nulls. The reset flag is OR-ed, so an old true stays true:
            // old true with new false gives true.
            if (b.ShortActionMode == old.ShortActionMode)
            {
                if ((b.ShortStep == null || b.ShortStep.Count == 0))
                {
                    b.ShortToggleOnSeq   ??= old.ShortToggleOnSeq;
                    b.ShortToggleOffSeq  ??= old.ShortToggleOffSeq;
                }
                b.ShortResetStep |= old.ShortResetStep;
            }
            // The long, hold, release and double-tap presses follow the same rule as the short
            // press.
            if (b.LongActionMode == old.LongActionMode)
            {
                if ((b.LongStep == null || b.LongStep.Count == 0))
                {
                    b.LongToggleOnSeq    ??= old.LongToggleOnSeq;
                    b.LongToggleOffSeq   ??= old.LongToggleOffSeq;
                }
                b.LongResetStep |= old.LongResetStep;
            }
            if (b.HoldActionMode == old.HoldActionMode)
            {
                if ((b.HoldStep == null || b.HoldStep.Count == 0))
                {
                    b.HoldToggleOnSeq    ??= old.HoldToggleOnSeq;
                    b.HoldToggleOffSeq   ??= old.HoldToggleOffSeq;
                }
                b.HoldResetStep |= old.HoldResetStep;
            }
            if (b.ReleaseActionMode == old.ReleaseActionMode)
            {
                if ((b.ReleaseStep == null || b.ReleaseStep.Count == 0))
                {
                    b.ReleaseToggleOnSeq  ??= old.ReleaseToggleOnSeq;
                    b.ReleaseToggleOffSeq ??= old.ReleaseToggleOffSeq;
                }
                b.ReleaseResetStep |= old.ReleaseResetStep;
            }
            if (b.DoubleTapActionMode == old.DoubleTapActionMode)
            {
                if ((b.DoubleTapStep == null || b.DoubleTapStep.Count == 0))
                {
                    b.DoubleTapToggleOnSeq  ??= old.DoubleTapToggleOnSeq;
                    b.DoubleTapToggleOffSeq ??= old.DoubleTapToggleOffSeq;
                }
                b.DoubleTapResetStep |= old.DoubleTapResetStep;
            }

            // ??= fills only nulls, so an empty description, category or tag list set on the new
            // binding is kept.
            b.Description ??= old.Description;
            b.Category    ??= old.Category;
            b.Tags        ??= old.Tags;
        }

        // ─────────────────────────────────────────────────────────────
        //  COPY BINDING TO CLIPBOARD
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Snapshot every press — tabs, sequences and step actions — into the
        /// binding clipboard.
        /// </summary>
        private void CopyBindingToClipboard()
        {
            // The active tab is saved first so that edits still in its fields are included in the
            // build.
            SaveFieldsToPressType(_activePressType);
            var b = BuildBindingFromPressTabs();

            // A binding that is nothing but panel/page navigation carries no press actions,
            // so there is nothing to copy.
            if (!BindingHasAnyAction(b))
            {
                // The message box is owned by the window that holds this editor.
                CustomMessageBox.Show(Window.GetWindow(this),
                    "This button has no action to copy. (Page and panel changes only work on Touch Panels, so they can't be copied to other controls.)",
                    "Copy Binding", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The binding is copied only after the check above finds at least one action.
            ButtonBindingClipboard.Copy(b);
        }
    }
}
