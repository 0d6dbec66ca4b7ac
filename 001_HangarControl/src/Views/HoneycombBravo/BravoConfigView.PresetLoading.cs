/*
 * Loads, clears and deletes whole-device presets for the Bravo configuration window, and supplies
 * helpers that decide whether a button binding is empty, summarize it for display, and convert
 * tabbed-UI action configs into store action specs. BtnLoadPreset_Click branches on the selected
 * combo item's string Tag: "CUSTOM" clears everything, "MSFS_DEFAULT" writes a fixed default set,
 * and a "USER:" tag reads a .hcdevice file from the presets folder and imports all or some parts
 * of it. Every write targets _storeDeviceId through the shared _buttonStore and _axisStore or a
 * new BravoLedBindingStore. After a change the handlers refresh the on-screen indicators and ask
 * the live runtime to reload its bindings, ignoring any exception from that reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.HoneycombBravo;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Views.HoneycombBravo
{
    public partial class BravoConfigView : Window
    {
        /// <summary>
        /// A button binding is empty only when every action slot is genuinely unset.
        /// Vestigial <c>""</c> placeholders (older Loupedeck export, HC6) and the exporter's
        /// {Short,Long} tombstone are NOT real content, so they never footgun the safeguard —
        /// critical for a fresh Bravo scope inheriting an HC6 parent.
        /// </summary>
        private static bool IsEmpty(ButtonBindingStore.ButtonBinding b)
        {
            // Any multi-step sequence, conditional or mode-based is real content
            var hasSeq            = b.Sequence            != null && b.Sequence.Count            > 0;
            var hasStep           = b.Step                != null && b.Step.Count                > 0;
            var hasShortSeq       = b.ShortSequence       != null && b.ShortSequence.Count       > 0;
            var hasLongSeq        = b.LongSequence        != null && b.LongSequence.Count        > 0;
            var hasDblSeq         = b.DoubleTapSequence   != null && b.DoubleTapSequence.Count   > 0;
            var hasRelSeq         = b.ReleaseSequence     != null && b.ReleaseSequence.Count     > 0;
            var hasHoldSeq        = b.HoldSequence        != null && b.HoldSequence.Count        > 0;
            var hasShortStep      = b.ShortStep           != null && b.ShortStep.Count           > 0;
            var hasLongStep       = b.LongStep            != null && b.LongStep.Count            > 0;
            var hasDblStep        = b.DoubleTapStep       != null && b.DoubleTapStep.Count       > 0;
            var hasRelStep        = b.ReleaseStep         != null && b.ReleaseStep.Count         > 0;
            var hasHoldStep       = b.HoldStep            != null && b.HoldStep.Count            > 0;
            // Each of the five triggers has an ON and an OFF toggle list, ten lists in all; one
            // non-empty list among them is enough to make the binding non-empty.
            var hasToggle         = (b.ShortToggleOnSeq   != null && b.ShortToggleOnSeq.Count   > 0) ||
                                    (b.ShortToggleOffSeq  != null && b.ShortToggleOffSeq.Count  > 0) ||
                                    (b.LongToggleOnSeq    != null && b.LongToggleOnSeq.Count    > 0) ||
                                    (b.LongToggleOffSeq   != null && b.LongToggleOffSeq.Count   > 0) ||
                                    (b.DoubleTapToggleOnSeq  != null && b.DoubleTapToggleOnSeq.Count  > 0) ||
                                    (b.DoubleTapToggleOffSeq != null && b.DoubleTapToggleOffSeq.Count > 0) ||
                                    (b.ReleaseToggleOnSeq    != null && b.ReleaseToggleOnSeq.Count    > 0) ||
                                    (b.ReleaseToggleOffSeq   != null && b.ReleaseToggleOffSeq.Count   > 0) ||
                                    (b.HoldToggleOnSeq       != null && b.HoldToggleOnSeq.Count       > 0) ||
                                    (b.HoldToggleOffSeq      != null && b.HoldToggleOffSeq.Count      > 0);
            // Null and zero-count lists are treated alike, so a binding whose lists were never
            // allocated and one whose lists were cleared both count as having no multi-step
            // content.
            var hasMultiSteps     = hasSeq || hasShortSeq || hasLongSeq || hasDblSeq || hasRelSeq || hasHoldSeq;
            var hasMultiStepsStep = hasStep || hasShortStep || hasLongStep || hasDblStep || hasRelStep || hasHoldStep;
            // IsActionEmpty decides whether placeholder slots count as
            // empty. A binding is empty only when all five slots are empty and no list holds an
            // item.
            return  IsActionEmpty(b.Short) &&
                    IsActionEmpty(b.Long) &&
                    IsActionEmpty(b.Release) &&
                    IsActionEmpty(b.DoubleTap)  &&
                    IsActionEmpty(b.Hold) && 
                    !hasMultiSteps && !hasMultiStepsStep && !hasToggle;
        }

        /// <summary>
        /// Builds a one-line action summary for a button row, skipping genuinely-empty
        /// action slots (real binding but no described action). Returns "" — i.e. shows the
        /// Empty chip — when no slot has content.
        /// </summary>
        private static string SummarizeButtonBinding(ButtonBindingStore.ButtonBinding b)
        {
            var parts = new List<string>();
            // ShortActionMode picks how the short press is described: 1 reports the sequence
            // length, 2 the step count, 3 a toggle, and any other value falls back to the Short
            // action spec. A null list reports 0 through the ?? operator, so mode 1 with no
            // ShortSequence shows "Sequence (0 steps)".
            if (b.ShortActionMode == 1)
                parts.Add($"Sequence ({ b.ShortSequence?.Count ?? 0} steps)");
            else if (b.ShortActionMode == 2)
                parts.Add($"Step ({ b.ShortStep?.Count ?? 0} actions)");
            else if (b.ShortActionMode == 3)
                parts.Add("Toggle (ON/OFF)");
            else
                Add("Press", b.Short);
            // The other four triggers are summarized only from their single ActionSpec, never from
            // their sequence, step or toggle lists.
            Add("Long", b.Long);
            Add("Release", b.Release);
            Add("DblTap", b.DoubleTap);
            Add("Hold", b.Hold);
            // Parts are joined by newlines, so one row can span several lines. For example, mode 1
            // with 3 steps and a SimConnect long press gives "Sequence (3 steps)" and "Long:
            // SimConnect" on two lines. With no parts the result is "", which the row shows as the
            // Empty chip.
            return parts.Count > 0 ? string.Join("\n", parts) : "";

            // Local function that appends to the captured parts list. A null spec or one
            // IsActionEmpty rejects adds nothing, and only the Kind enum name is shown, not the
            // event or key.
            void Add(string label, ButtonBindingStore.ActionSpec? spec)
            {
                if (spec == null || IsActionEmpty(spec)) return;
                parts.Add($"{label}: {spec.Kind}");
            }
        }

        /// <summary>
        /// Click handler for the load button. Nothing happens unless the combo has a ComboBoxItem
        /// selected whose Tag is a string.
        /// </summary>
        private void BtnLoadPreset_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPresets.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string presetTag)
            {
                // The reserved "CUSTOM" tag means start from nothing. It only takes effect after
                // the user confirms with Yes.
                if (presetTag == "CUSTOM")
                {
                    var result = CustomMessageBox.Show(this,
                        "This will clear ALL button, axis, and LED bindings for this device.\n\n" +
                        "Are you sure?",
                        "Clear All Bindings",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Order matters here: the stores are cleared before the tag is saved and
                        // the indicators refresh, so the refresh reads the cleared state. The
                        // runtime reload runs last so the live device stops acting on the removed
                        // bindings.
                        ClearAllBindings();
                        SaveActivePresetTag(presetTag);
                        RefreshBindingIndicators();
                        // The empty catch keeps a failing runtime from blocking the confirmation
                        // message. The stores have already been written either way.
                        try { HangarControl.Services.HoneycombBravo.BravoRuntime.Instance.ReloadBindings(); } catch { }
                        CustomMessageBox.Show(this, "All bindings cleared.", "Custom Preset",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else if (presetTag == "MSFS_DEFAULT")
                {
                    var result = CustomMessageBox.Show(this,
                        "This will overwrite existing AP button bindings and LED configurations with MSFS defaults.\n\n" +
                        "Continue?",
                        "Load MSFS Default",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // LoadMsfsDefaultBindings reloads the runtime itself, so this branch makes
                        // no separate reload call. Nothing is cleared first, so any binding the
                        // defaults don't name is kept.
                        LoadMsfsDefaultBindings();
                        SaveActivePresetTag(presetTag);
                        RefreshBindingIndicators();
                        CustomMessageBox.Show(this, "MSFS default bindings loaded successfully.", "Load Preset",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else if (presetTag.StartsWith("USER:"))
                {
                    // Strips the five-character "USER:" prefix, so "USER:Cessna" becomes the
                    // preset name "Cessna". The same name forms the file name below.
                    string presetName = presetTag.Substring(5);

                    // Choose which parts to load: ALL of them, or just some (per-part checkboxes).
                    // Chosen parts are replaced with the preset's; unticked parts keep their bindings.
                    var picked = PickBravoGroups("Load User Preset",
                        $"Pick the parts to load from '{presetName}'. Those parts are replaced with the " +
                        "preset's; parts you leave unticked keep their current bindings.",
                        BravoGroups.All, okText: "Load");
                    // A zero group mask ends the handler before any file access or store change.
                    if (picked == 0) return;

                    // The path is the presets folder plus the name and ".hcdevice", built the same
                    // way as in the delete handler.
                    var filePath = Path.Combine(GetPresetsFolder(), presetName + ".hcdevice");
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            // Any exception from reading the file, or from the import or apply
                            // below, is caught and shown as a message. Store writes that completed
                            // before the throw, such as the ClearAllBindings call, stay in place.
                            var data = _exportService.LoadFromFile(filePath);
                            // A full load first tombstones every existing binding, so nothing
                            // outside the preset survives, then imports with overwrite. A partial
                            // load replaces only the ticked groups through a snapshot built from
                            // the preset data.
                            if (picked == BravoGroups.All)
                            {
                                ClearAllBindings();
                                _exportService.ImportDirectInputDevice(data, _storeDeviceId, overwriteExisting: true);
                            }
                            else
                            {
                                // Load just the chosen parts, leaving every other unticked part untouched
                                ApplySnapshot(SnapshotFromPreset(data), picked, overwriteExisting: true);
                            }
                            // Only a full load updates the stored active preset tag. After a
                            // partial load the tag keeps whatever value it had before.
                            if (picked == BravoGroups.All) SaveActivePresetTag(presetTag); // tag = full configuration
                            RefreshBindingIndicators();
                            // Force the live runtime to pick up settings changes (e.g. LedSpeedMode) immediately.
                            try { HangarControl.Services.HoneycombBravo.BravoRuntime.Instance.ReloadBindings(); } catch { }
                            CustomMessageBox.Show(this, $"Preset '{presetName}' loaded.", "Load Preset",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        catch (Exception ex)
                        {
                            // Only the exception's message text is shown to the user.
                            CustomMessageBox.Show(this, "Failed to load preset: " + ex.Message, "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        // A preset listed in the combo whose file has gone leaves the stores
                        // unchanged and only reports the error.
                        CustomMessageBox.Show(this, "Preset file not found.", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Tombstones every button, axis and LED binding visible to this device so that clearing
        /// also hides bindings inherited from parent or scoped ids. All tombstones are written
        /// under _storeDeviceId.
        /// </summary>
        private void ClearAllBindings()
        {
            // Collect the buttons to clear from BOTH the bare unified id and (for an inheritance
            // child) every unified id the child's buttons actually live under, then tombstone
            // each of them on the store id.
            var allIds = new HashSet<int>();
            // The HashSet removes duplicate indices that appear under several ids. For example,
            // index 5 found under the store id and under two scoped ids yields a single
            // ClearWithTombstone(_storeDeviceId, 5).
            foreach (var b in _buttonStore.LoadAll(_storeDeviceId)) allIds.Add(b.ButtonIndex);
            foreach (var sid in _inheritanceScopedIds)
                foreach (var b in _buttonStore.LoadAll(sid)) allIds.Add(b.ButtonIndex);
            foreach (var idx in allIds) _buttonStore.ClearWithTombstone(_storeDeviceId, idx);

            // Axes are cleared by fixed index from 0 up to BravoAxisCount - 1, whether or not a
            // binding exists at that index.
            for (int axisIdx = 0; axisIdx < BravoAxisCount; axisIdx++)
                _axisStore.ClearWithTombstone(_storeDeviceId, axisIdx);

            // A fresh store instance is created for each call rather than kept as a field.
            var ledStore = new BravoLedBindingStore();
            // Iterate the SAME family-scoped candidate set the LED UI/resolver read from —
            // otherwise "Clear All" is invisible to LEDs keyed under a parent or inheritance
            // scope id rather than `_storeDeviceId`.
            var ledCandidates = BuildLedScopedCandidates();
            // ResolveAllBindings reads across all candidate scopes. Each resolved LED id is then
            // tombstoned on the store id, not on the scope it came from.
            foreach (var binding in ledStore.ResolveAllBindings(ledCandidates))
            {
                // Resolved bindings with a null or empty LedId are skipped, since there is no key
                // to tombstone.
                if (!string.IsNullOrEmpty(binding.LedId))
                    ledStore.ClearWithTombstone(_storeDeviceId, binding.LedId);
            }
        }

        /// <summary>
        /// Writes a fixed set of SimConnect button, LED and axis bindings under _storeDeviceId.
        /// Buttons, LEDs and axes not listed here are not touched.
        /// </summary>
        private void LoadMsfsDefaultBindings()
        {
            // AP buttons
            var apMapping = new[]
            {
                (ButtonIndex.HDG, "AP_HDG_HOLD", "Toggle Heading Hold"),
                (ButtonIndex.NAV, "AP_NAV1_HOLD", "Toggle NAV1 Hold"),
                (ButtonIndex.APR, "AP_APR_HOLD", "Toggle Approach Mode"),
                (ButtonIndex.REV, "AP_BC_HOLD", "Toggle Backcourse"),
                (ButtonIndex.ALT, "AP_ALT_HOLD", "Toggle Altitude Hold"),
                (ButtonIndex.VS, "AP_VS_HOLD", "Toggle Vertical Speed"),
                (ButtonIndex.IAS, "FLIGHT_LEVEL_CHANGE", "Toggle FLC/IAS Mode"),
                (ButtonIndex.AP_MASTER, "AP_MASTER", "Toggle Autopilot Master"),
            };
            // Each tuple becomes a short-press SimConnect binding in the "Autopilot" category. The
            // tuple gives the button, the sim event and the description.
            foreach (var (idx, simEvent, desc) in apMapping)
            {
                var binding = new ButtonBindingStore.ButtonBinding
                {
                    ButtonIndex = idx,
                    Short = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.SimConnect,
                        SimEvent = simEvent
                    },
                    Description = desc,
                    Category = "Autopilot"
                };
                // Saved under the store id, the same id ClearAllBindings tombstones.
                _buttonStore.Save(_storeDeviceId, binding);
            }

            // Trim buttons
            var trimMapping = new[]
            {
                (ButtonIndex.TRIM_CW, "ELEV_TRIM_DN", "Elevator Trim Down"),
                (ButtonIndex.TRIM_CCW, "ELEV_TRIM_UP", "Elevator Trim Up")
            };
            // The trim buttons use the same shape in the "Flight Controls" category. The clockwise
            // button sends ELEV_TRIM_DN.
            foreach (var (idx, simEvent, desc) in trimMapping)
            {
                var b = new ButtonBindingStore.ButtonBinding
                {
                    ButtonIndex = idx,
                    Short = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.SimConnect,
                        SimEvent = simEvent
                    },
                    Description = desc,
                    Category = "Flight Controls"
                };
                _buttonStore.Save(_storeDeviceId, b);
            }

            // Mode-dependent Encoders
            // Button 12: AP Encoder CW (Mode-Dependent)
            var encoderCw = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = ButtonIndex.AP_ENC_CW,
                Description = "AP Encoder CW (Mode-Dependent)",
                Category = "Autopilot",
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = "HEADING_BUG_INC",
                    ConditionalActions = new List<ButtonBindingStore.ConditionalAction>
                    {
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_IAS, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "AP_SPD_VAR_INC" } },
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_CRS, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "VOR1_OBI_INC" } },
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_HDG, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "HEADING_BUG_INC" } },
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_VS, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "AP_VS_VAR_INC" } },
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_ALT, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "AP_ALT_VAR_INC" } }
                    }
                }
            };
            // The encoder's short action carries a base SimEvent plus five conditional actions,
            // each keyed on a mode-selector button being held. The conditions name _deviceId while
            // the binding is saved under _storeDeviceId. The base event is the same as the
            // MODE_HDG branch's event.
            _buttonStore.Save(_storeDeviceId, encoderCw);

            // Button 13: AP Encoder CCW (Mode-Dependent)
            var encoderCcw = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = ButtonIndex.AP_ENC_CCW,
                Description = "AP Encoder CCW (Mode-Dependent)",
                Category = "Autopilot",
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = "HEADING_BUG_DEC",
                    ConditionalActions = new List<ButtonBindingStore.ConditionalAction>
                    {
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_IAS, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "AP_SPD_VAR_DEC" } },
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_CRS, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "VOR1_OBI_DEC" } },
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_HDG, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "HEADING_BUG_DEC" } },
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_VS, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "AP_VS_VAR_DEC" } },
                        new() { Condition = new ButtonBindingStore.ConditionSpec { DeviceId = _deviceId, ButtonIndex = ButtonIndex.MODE_ALT, RequireHeld = true }, Action = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = "AP_ALT_VAR_DEC" } }
                    }
                }
            };
            // Mirror of the clockwise encoder, using DEC events in place of INC for each mode and
            // for the base event.
            _buttonStore.Save(_storeDeviceId, encoderCcw);

            // Gear
            var gearMapping = new[]
            {
                (ButtonIndex.GEAR_UP, "GEAR_UP", "Landing Gear Up"),
                (ButtonIndex.GEAR_DOWN, "GEAR_DOWN", "Landing Gear Down")
            };
            // The gear buttons map one-to-one to GEAR_UP and GEAR_DOWN in the "Landing Gear"
            // category.
            foreach (var (idx, simEvent, desc) in gearMapping)
            {
                var b = new ButtonBindingStore.ButtonBinding
                {
                    ButtonIndex = idx,
                    Short = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.SimConnect,
                        SimEvent = simEvent
                    },
                    Description = desc,
                    Category = "Landing Gear"
                };
                _buttonStore.Save(_storeDeviceId, b);
            }

            // Flaps
            var flapsMapping = new[]
            {
                (ButtonIndex.FLAPS_UP, "FLAPS_DECR", "Flaps Decrease"),
                (ButtonIndex.FLAPS_DOWN, "FLAPS_INCR", "Flaps Increase")
            };
            // FLAPS_UP sends FLAPS_DECR and FLAPS_DOWN sends FLAPS_INCR: raising the flaps lowers
            // the flap setting.
            foreach (var (idx, simEvent, desc) in flapsMapping)
            {
                var b = new ButtonBindingStore.ButtonBinding
                {
                    ButtonIndex = idx,
                    Short = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.SimConnect,
                        SimEvent = simEvent
                    },
                    Description = desc,
                    Category = "Flight Controls"
                };
                _buttonStore.Save(_storeDeviceId, b);
            }

            // LEDs
            // AP Mode LEDs
            var apLeds = new[] {
                ("AP_LED_HDG", "AUTOPILOT HEADING LOCK"),
                ("AP_LED_NAV", "AUTOPILOT NAV1 LOCK"),
                ("AP_LED_APR", "AUTOPILOT APPROACH HOLD"),
                ("AP_LED_REV", "AUTOPILOT BACKCOURSE HOLD"),
                ("AP_LED_ALT", "AUTOPILOT ALTITUDE LOCK"),
                ("AP_LED_VS", "AUTOPILOT VERTICAL HOLD"),
                ("AP_LED_IAS", "AUTOPILOT FLIGHT LEVEL CHANGE"),
                ("AP_LED_AP", "AUTOPILOT MASTER")
            };
            // One LED store instance is shared by all four LED loops below.
            var ledStore = new BravoLedBindingStore();
            foreach (var (ledId, simVar) in apLeds)
            {
                // The AP mode LEDs pair the operator string "!= 0" with ConditionValue 0. The LED
                // evaluator that applies this pair is in BravoLedBindingStore, not in this class.
                var binding = new BravoLedBinding
                {
                    LedId = ledId,
                    BindingType = LedBindingType.SimVar,
                    SimVar = simVar,
                    Condition = "!= 0",
                    ConditionValue = 0,
                    Inverted = false
                };
                ledStore.SetBinding(_storeDeviceId, binding);
            }

            // Gear Green LEDs
            var gearGreen = new[] {
                ("GEAR_N_GREEN", "GEAR CENTER POSITION"),
                ("GEAR_L_GREEN", "GEAR LEFT POSITION"),
                ("GEAR_R_GREEN", "GEAR RIGHT POSITION")
            };
            foreach (var (ledId, simVar) in gearGreen)
            {
                // Each green gear LED uses "=" with 100, the value paired with a fully extended
                // gear position.
                var binding = new BravoLedBinding
                {
                    LedId = ledId,
                    BindingType = LedBindingType.SimVar,
                    SimVar = simVar,
                    Condition = "=",
                    ConditionValue = 100,
                    Inverted = false
                };
                ledStore.SetBinding(_storeDeviceId, binding);
            }

            // Gear Red LEDs
            var gearRed = new[] {
                ("GEAR_N_RED", "GEAR CENTER POSITION"),
                ("GEAR_L_RED", "GEAR LEFT POSITION"),
                ("GEAR_R_RED", "GEAR RIGHT POSITION")
            };
            foreach (var (ledId, simVar) in gearRed)
            {
                // Each red gear LED uses two conditions on one simvar, joined with
                // ConditionLogic.And, so together they describe values strictly between 0 and 100.
                // For example, 50 meets both, while 0 fails "> 0" and 100 fails "< 100".
                var binding = new BravoLedBinding
                {
                    LedId = ledId,
                    BindingType = LedBindingType.SimVar,
                    Logic = ConditionLogic.And,
                    Conditions = new List<LedCondition>
                    {
                        new() { SimVar = simVar, Operator = ">", Value = 0 },
                        new() { SimVar = simVar, Operator = "<", Value = 100 }
                    },
                    Inverted = false
                };
                ledStore.SetBinding(_storeDeviceId, binding);
            }

            // Alerts & General LEDs
            var generalLeds = new[] {
                ("PARK_BRAKE", "BRAKE PARKING INDICATOR", "!= 0", 0.0),
                ("MASTER_WARN", "AUTOPILOT DISENGAGED", "!= 0", 0.0),
                ("ENGINE_FIRE", "ENG ON FIRE:1", "!= 0", 0.0),
                ("STARTER", "GENERAL ENG STARTER:1", "!= 0", 0.0),
                ("DOOR", "CANOPY OPEN", "!= 0", 0.0)
            };
            // Unlike the loops above, this tuple carries its own condition and value. Every entry
            // currently uses "!= 0" with 0.0.
            foreach (var (ledId, simVar, condition, val) in generalLeds)
            {
                var binding = new BravoLedBinding
                {
                    LedId = ledId,
                    BindingType = LedBindingType.SimVar,
                    SimVar = simVar,
                    Condition = condition,
                    ConditionValue = val,
                    Inverted = false
                };
                ledStore.SetBinding(_storeDeviceId, binding);
            }

            // Axes
            var axisMapping = new[]
            {
                (1, "THROTTLE1_SET", "Throttle 1"),
                (0, "THROTTLE2_SET", "Throttle 2"),
                (5, "PROP_PITCH1_SET", "Propeller 1"),
                (4, "PROP_PITCH2_SET", "Propeller 2"),
                (3, "MIXTURE1_SET", "Mixture 1"),
                (2, "MIXTURE2_SET", "Mixture 2")
            };
            // Source indices do not follow the engine numbering. Source 1 drives throttle 1 and
            // source 0 throttle 2, and props and mixtures are paired the same way. Each axis is a
            // linear slider with no dead zone and a single segment.
            foreach (var (sourceIdx, simEvent, desc) in axisMapping)
            {
                var axis = new AxisBindingStore.AxisBinding
                {
                    DeviceId = _storeDeviceId,
                    SourceIndex = sourceIdx,
                    Description = desc,
                    Category = "Engine Controls",
                    Invert = false,
                    IsSlider = true,
                    Curve = AxisBindingStore.CurveKind.Linear,
                    DeadZoneMinPct = 0,
                    DeadZoneMaxPct = 0,
                    Segments = new List<AxisBindingStore.Segment>
                    {
                        new()
                        {
                            // The single segment starts at 0 percent, fires in both directions and
                            // passes the axis value with its SimConnect event.
                            ThresholdPercent = 0,
                            Direction = "Both",
                            UseAxisValue = true,
                            Action = new ButtonBindingStore.ActionSpec
                            {
                                Kind = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = simEvent
                            }
                        }
                    }
                };
                // This Save call takes no device id argument because the AxisBinding carries
                // DeviceId itself.
                _axisStore.Save(axis);
            }

            // Reload into the live runtime singleton so the new bindings take effect.
            try { HangarControl.Services.HoneycombBravo.BravoRuntime.Instance.ReloadBindings(); } catch { }
        }

        /// <summary>
        /// Deletes a user preset file and keeps the stored active tag and the combo list consistent
        /// with it.
        /// </summary>
        private void BtnDeletePreset_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPresets.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string presetTag)
            {
                // Built-in tags such as "CUSTOM" and "MSFS_DEFAULT" are refused, so only
                // file-backed presets reach the delete path.
                if (!presetTag.StartsWith("USER:"))
                {
                    CustomMessageBox.Show(this, "Only user-created presets can be deleted.", "Delete Preset",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Strips the "USER:" prefix the same way the load handler does.
                string presetName = presetTag.Substring(5);
                var result = CustomMessageBox.Show(this,
                    $"Are you sure you want to delete the preset '{presetName}'?\n\nThis cannot be undone.",
                    "Delete Preset",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        var filePath = Path.Combine(GetPresetsFolder(), presetName + ".hcdevice");
                        // A file that is already missing is not an error: the handler still resets
                        // the tag and reloads the list.
                        if (File.Exists(filePath)) File.Delete(filePath);
                        // When the deleted preset was the active one, the tag falls back to
                        // "CUSTOM", so the stored tag does not name a file this handler has just
                        // removed.
                        if (LoadActivePresetTag() == presetTag) SaveActivePresetTag("CUSTOM");
                        // Rebuilds the combo entries from the presets folder, so the deleted
                        // preset disappears from the list.
                        LoadPresets();
                        CustomMessageBox.Show(this, $"Preset '{presetName}' deleted.", "Delete Preset",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        // Failures from the file deletion or the later steps are reported with the
                        // exception's message. Steps that had already run are not undone.
                        CustomMessageBox.Show(this, "Failed to delete preset: " + ex.Message, "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a ControlBindings.ActionConfig (from the new tabbed UI) to a
        /// ButtonBindingStore.ActionSpec (used by the existing persistence pipeline).
        /// </summary>
        private static ButtonBindingStore.ActionSpec ConvertActionConfigToActionSpec(ActionConfig? actionCfg)
        {
            // A null config returns null even though the return type is non-nullable; the null!
            // only silences the compiler warning. Callers must check for null themselves.
            if (actionCfg == null) return null!;
            // For an HcVariable action, HcVarAction chooses the kind: 1 means increment, 2 means
            // decrement, and any other value, 0 included, means set. An ActionType the switch does
            // not list becomes SimConnect.
            var spec = new ButtonBindingStore.ActionSpec();

            // ActionType enum → ActionKind enum (different taxonomies; map by intent)
            spec.Kind = actionCfg.ActionType switch
            {
                ActionType.Keyboard      => ButtonBindingStore.ActionKind.Keyboard,
                ActionType.SimConnect    => ButtonBindingStore.ActionKind.SimConnect,
                ActionType.XPlaneCommand => ButtonBindingStore.ActionKind.XPlaneCommand,
                ActionType.XPlaneDataRef => ButtonBindingStore.ActionKind.XPlaneDataRef,
                ActionType.DcsCommand    => ButtonBindingStore.ActionKind.DcsCommand,
                ActionType.SetFlag       => ButtonBindingStore.ActionKind.SetFlag,
                ActionType.ClearFlag     => ButtonBindingStore.ActionKind.ClearFlag,
                ActionType.ToggleFlag    => ButtonBindingStore.ActionKind.ToggleFlag,
                ActionType.HcVariable    => actionCfg.HcVarAction switch
                {
                    1 => ButtonBindingStore.ActionKind.IncrementHcVar,
                    2 => ButtonBindingStore.ActionKind.DecrementHcVar,
                    _ => ButtonBindingStore.ActionKind.SetHcVar,
                },
                ActionType.None          => ButtonBindingStore.ActionKind.None,
                _                        => ButtonBindingStore.ActionKind.SimConnect,
            };

            // Kind-specific payload
            spec.KeyboardChord = actionCfg.KeyboardChord;
            // Every payload field is copied whatever the kind, so fields that don't apply to the
            // chosen kind keep whatever values the config holds.
            spec.SimEvent      = actionCfg.SimEvent;
            spec.SimData       = actionCfg.SimData;
            spec.FlagName      = actionCfg.FlagName;
            spec.DcsPulse      = actionCfg.DcsPulse;
            spec.HcVarName     = actionCfg.HcVarName;
            // The value is parsed with NumberStyles.Any in the invariant culture. "1.5" becomes
            // 1.5, and "1,5" becomes 15 because the comma is read as a thousands separator. A
            // null, empty or non-numeric string gives null rather than 0.
            spec.HcVarValue    = double.TryParse(
                                    actionCfg.HcVarValue,
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out double v) ? v : (double?)null;

            // A new spec is built on every call; nothing from an earlier conversion is reused.
            return spec;
        }
    }
}
