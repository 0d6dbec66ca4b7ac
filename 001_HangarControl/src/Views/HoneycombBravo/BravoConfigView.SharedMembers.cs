/*
 * Drives the Bravo configuration window: it tags the on-screen buttons, LEDs, rockers, axis slots
 * and lever buttons and registers them in lookup dictionaries, which the indicator refresh, the
 * right-click handler and the live renderer then walk. Bindings resolve through the scope being
 * edited first and then the inherited scope ids, and clearing writes a tombstone when only an
 * inherited binding exists. Presets are .hcdevice files under the profiles root, and the active
 * preset tag is kept per scope in a small text file. A background task polls the connected device
 * into shared arrays, and a rendering handler draws them; StartAxisPolling and StopAxisPolling set
 * up and tear down both together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.HoneycombBravo;
using HangarControl.Services.TacPad;
using HangarControl.Views.ControlBindings;
using Microsoft.Win32;

namespace HangarControl.Views.HoneycombBravo
{
    /// <summary>
    /// The members the other pieces wire and call: element tags and lookups, binding indicators,
    /// presets, the device list, live axis and button display, context menus and window chrome.
    /// </summary>
    public partial class BravoConfigView : Window
    {
        /// <summary>
        /// The position of each name is also used as the AP button's index in _activeStateButtons,
        /// so HDG is button 0 and IAS is button 6; the order must match the button and LED arrays
        /// below.
        /// </summary>
        private static readonly string[] ApNames = { "HDG", "NAV", "APR", "REV", "ALT", "VS", "IAS" };

        /// <summary>Tags the clickable elements the way their handlers read them and fills the lookups.</summary>
        private void InitializeLedMappings()
        {
            // These two arrays are paired with ApNames by position, so all three must list the
            // same modes in the same order.
            var apButtons = new[] { BtnHDG, BtnNAV, BtnAPR, BtnREV, BtnALT, BtnVS, BtnIAS };
            var apLeds = new[] { LedHDG, LedNAV, LedAPR, LedREV, LedALT, LedVS, LedIAS };
            for (int i = 0; i < ApNames.Length; i++)
            {
                apButtons[i].Tag = ApNames[i];
                apLeds[i].Tag = ApNames[i];
                // LED keys take the form "AP_LED_" plus the mode, such as "AP_LED_HDG"; LedGroupOf
                // relies on this prefix to put them in the ApLeds group.
                _apLeds["AP_LED_" + ApNames[i]] = apLeds[i];
                _activeStateButtons[i] = apButtons[i];
            }
            // The master AP LED sits outside the loop because it has no entry in ApNames; its
            // button is registered separately under ButtonIndex.AP_MASTER at the end of this
            // method.
            LedAP.Tag = "AP";
            _apLeds["AP_LED_AP"] = LedAP;

            // Gear ids all start with "GEAR_", which is how LedGroupOf files them under GearLeds.
            foreach (var (id, led) in new[] { ("GEAR_N_GREEN", LedNoseGreen), ("GEAR_N_RED", LedNoseRed), ("GEAR_L_GREEN", LedLeftGreen),
                                              ("GEAR_L_RED", LedLeftRed), ("GEAR_R_GREEN", LedRightGreen), ("GEAR_R_RED", LedRightRed) })
            {
                led.Tag = id;
                _gearLeds[id] = led;
            }

            // Annunciator ids carry neither the "AP_LED_" nor the "GEAR_" prefix, so LedGroupOf
            // falls through to AnnunciatorLeds; a new id here must avoid those prefixes or it will
            // be grouped with them.
            foreach (var (id, border) in new[] { ("MASTER_WARN", LedMasterWarn), ("ENGINE_FIRE", LedEngineFire), ("OIL_PRESS", LedOilPress),
                ("FUEL_PRESS", LedFuelPress), ("ANTI_ICE", LedAntiIce), ("STARTER", LedStarter), ("APU", LedApu),
                ("MASTER_CAUTION", LedMasterCaution), ("VACUUM", LedVacuum), ("HYD_PRESS", LedHydPress), ("AUX_FUEL", LedAuxFuel),
                ("PARK_BRAKE", LedParkBrake), ("LOW_VOLTS", LedLowVolts), ("DOOR", LedDoor) })
            {
                border.Tag = id;
                _annunciatorLeds[id] = border;
            }

            var rockers = new[] { (Switch1Up, Switch1Down), (Switch2Up, Switch2Down), (Switch3Up, Switch3Down), (Switch4Up, Switch4Down),
                                  (Switch5Up, Switch5Down), (Switch6Up, Switch6Down), (Switch7Up, Switch7Down) };
            for (int i = 0; i < rockers.Length; i++)
            {
                // Both halves of a rocker share one tag, its 1-based number as a string, so the
                // third rocker's up and down parts are both tagged "3".
                rockers[i].Item1.Tag = rockers[i].Item2.Tag = (i + 1).ToString();
                // Up and down indices interleave in steps of two: rocker i takes SWITCH1_UP + 2i
                // and SWITCH1_DOWN + 2i, so the third rocker (i = 2) uses SWITCH1_UP + 4 and
                // SWITCH1_DOWN + 4.
                _activeStateButtons[ButtonIndex.SWITCH1_UP + i * 2] = rockers[i].Item1;
                _activeStateButtons[ButtonIndex.SWITCH1_DOWN + i * 2] = rockers[i].Item2;
            }

            var slots = new[] { Axis1Slot, Axis2Slot, Axis3Slot, Axis4Slot, Axis5Slot, Axis6Slot };
            var detents = new[] { Axis1Detent, Axis2Detent, Axis3Detent, Axis4Detent, Axis5Detent, Axis6Detent };
            var labels = new[] { Axis1Label, Axis2Label, Axis3Label, Axis4Label, Axis5Label, Axis6Label };
            // The slot, detent and label arrays hold six entries, so BravoAxisCount cannot be
            // larger than six without this loop going out of range.
            for (int i = 0; i < BravoAxisCount; i++)
            {
                // A slot and its detent share the same 1-based tag string, such as "1" for the
                // first axis.
                slots[i].Tag = detents[i].Tag = (i + 1).ToString();
                // The label shows the slot number followed by BravoAxisLabels[i] in parentheses.
                labels[i].Text = $"{i + 1} ({BravoAxisLabels[i]})";
                // Detents are registered under DetentButtonIndices[i], so the live renderer
                // highlights them and the indicator refresh borders them like any other button.
                _activeStateButtons[DetentButtonIndices[i]] = detents[i];
            }

            // Lever buttons are tagged with an int button index rather than a string;
            // LeverButton_Click only reacts to an int tag, so this tag type is what routes those
            // clicks.
            foreach (var (index, border) in new[] { (ButtonIndex.LEVER1_TOGA, LeverBtn28), (ButtonIndex.LEVER2_TOGA, LeverBtn8), (ButtonIndex.LEVER3_TOGA, LeverBtn9), (ButtonIndex.LEVER4_TOGA, LeverBtn10),
                                                    (ButtonIndex.LEVER5_TOGA, LeverBtn11), (ButtonIndex.LEVER3_REVERSER, LeverBtn29), (ButtonIndex.LEVER4_REVERSER, LeverBtn47) })
            {
                border.Tag = index;
                _leverButtons[index] = border;
                _activeStateButtons[index] = border;
            }

            // These controls are only registered for live highlighting, indicators and right-click
            // clearing; they get no tag here.
            foreach (var (index, border) in new[] { (ButtonIndex.AP_MASTER, BtnAutoPilot), (ButtonIndex.AP_ENC_CW, EncoderCW), (ButtonIndex.AP_ENC_CCW, EncoderCCW), (ButtonIndex.FLAPS_DOWN, FlapsDown), (ButtonIndex.FLAPS_UP, FlapsUp),
                                                    (ButtonIndex.TRIM_CW, TrimCW), (ButtonIndex.TRIM_CCW, TrimCCW), (ButtonIndex.GEAR_UP, GearLeverUp), (ButtonIndex.GEAR_DOWN, GearLeverDown) })
                _activeStateButtons[index] = border;
        }

        /// <summary>The LED scopes, nearest first: the scope being edited, then what it inherits from.</summary>
        private List<Guid> BuildLedScopedCandidates()
        {
            // The scope being edited comes first and any copy of it is dropped from the inherited
            // ids, so a lookup checks it exactly once and before every parent.
            var list = new List<Guid> { _storeDeviceId };
            list.AddRange(_inheritanceScopedIds.Where(id => id != _storeDeviceId));
            return list;
        }

        /// <summary>
        /// Walks _inheritanceScopedIds in order, and the first scope holding any stored entry
        /// decides: a cleared entry stops the walk and gives null, hiding every scope further
        /// along.
        /// </summary>
        private ButtonBindingStore.ButtonBinding? LoadInheritedButtonBindingOnly(int buttonIndex)
        {
            foreach (var id in _inheritanceScopedIds)
            {
                var b = _buttonStore.Load(id, buttonIndex);
                if (b != null) return b.Cleared ? null : b;
            }
            return null;
        }

        /// <summary>
        /// Same walk as for buttons: the first scope with a stored axis entry wins, and a cleared
        /// entry there hides everything further along.
        /// </summary>
        private AxisBindingStore.AxisBinding? LoadInheritedAxisBindingOnly(int axisIndex)
        {
            foreach (var id in _inheritanceScopedIds)
            {
                var a = _axisStore.Load(id, axisIndex);
                if (a != null) return a.Cleared ? null : a;
            }
            return null;
        }

        /// <summary>
        /// Classifies by id prefix, ignoring case: "AP_LED_HDG" gives ApLeds, "GEAR_N_RED" gives
        /// GearLeds and any other id gives AnnunciatorLeds. ApplySnapshot uses this to filter LEDs
        /// by the picked groups.
        /// </summary>
        private static BravoGroups LedGroupOf(string ledId) =>
            ledId.StartsWith("AP_LED_", StringComparison.OrdinalIgnoreCase) ? BravoGroups.ApLeds
            : ledId.StartsWith("GEAR_", StringComparison.OrdinalIgnoreCase) ? BravoGroups.GearLeds
            : BravoGroups.AnnunciatorLeds;

        // ── Clearing: a blocked scope restores, an inherited one is blocked, an own one cleared ──

        private static string ClearHeader(bool ownCleared, bool ownBound, bool inherited) =>
            ownCleared ? "Restore inherited binding" : !ownBound && inherited ? "Clear parent binding" : "Clear binding";

        /// <summary>
        /// An own tombstone gives "Restore inherited binding"; no own entry with an inherited one
        /// gives "Clear parent binding"; anything else, including nothing bound at all, gives
        /// "Clear binding".
        /// </summary>
        private string GetAxisClearHeader(int axisIndex)
        {
            var own = _axisStore.Load(_storeDeviceId, axisIndex);
            return ClearHeader(own?.Cleared == true, own != null, LoadInheritedAxisBindingOnly(axisIndex) != null);
        }

        /// <summary>
        /// LED bindings are read through a new store each call, and the inherited check goes
        /// through HasInheritedLedBinding instead of the button and axis walk.
        /// </summary>
        private string GetLedClearHeader(string ledId)
        {
            var store = new BravoLedBindingStore();
            var own = store.GetOwnBinding(_storeDeviceId, ledId);
            return ClearHeader(own?.Cleared == true, own != null, HasInheritedLedBinding(store, ledId));
        }

        private void ClearAxisSlotSmart(int axisIndex)
        {
            var own = _axisStore.Load(_storeDeviceId, axisIndex);
            // With no own entry but an inherited one, a tombstone is written so the parent binding
            // stops applying here; otherwise Clear is used, which is also the path the "Restore
            // inherited binding" header leads to for an existing tombstone.
            if (own == null && LoadInheritedAxisBindingOnly(axisIndex) != null) _axisStore.ClearWithTombstone(_storeDeviceId, axisIndex);
            else _axisStore.Clear(_storeDeviceId, axisIndex);
        }

        private void ClearButtonSmart(int buttonIndex)
        {
            var own = _buttonStore.Load(_storeDeviceId, buttonIndex);
            // Same choice as for axes: tombstone an inherited-only binding, otherwise clear the
            // own entry.
            if (own == null && LoadInheritedButtonBindingOnly(buttonIndex) != null) _buttonStore.ClearWithTombstone(_storeDeviceId, buttonIndex);
            else _buttonStore.Clear(_storeDeviceId, buttonIndex);
        }

        // ── Indicators ──

        /// <summary>Border colours and tooltips of every control, axis and LED for the scope being edited.</summary>
        private void RefreshBindingIndicators()
        {
            // An empty scope id means no scope is loaded yet, so nothing is read or drawn.
            if (_storeDeviceId == Guid.Empty) return;
            // Any failure is logged as a warning and ends the pass, leaving the indicators not yet
            // reached as they were.
            try
            {
                foreach (var (index, border) in _activeStateButtons)
                    UpdateButtonBorder(border, index);

                var slots = new[] { Axis1Slot, Axis2Slot, Axis3Slot, Axis4Slot, Axis5Slot, Axis6Slot };
                for (int i = 0; i < BravoAxisCount; i++)
                {
                    // Slot i shows device axis BravoAxisMap[i], so on-screen order and device axis
                    // order may differ.
                    int axis = BravoAxisMap[i];
                    var own = _axisStore.Load(_storeDeviceId, axis);
                    bool ownBound = own != null && !own.Cleared;
                    // Inheritance is only looked up when there is no own entry, so an own
                    // tombstone makes both flags false and the slot shows as unbound.
                    bool inherited = own == null && LoadInheritedAxisBindingOnly(axis) != null;
                    ApplyBindBorder(slots[i], ownBound || inherited, inherited, IsAxisBlocked(axis));
                    // Own bindings show their description or "Bound", inherited ones
                    // "[Inherited]", and empty slots invite a click.
                    slots[i].ToolTip = ownBound ? own!.Description ?? "Bound" : inherited ? "[Inherited]" : "Click to configure";
                }

                var ledStore = new BravoLedBindingStore();
                // The same candidate list serves every LED so each resolves against the same scope
                // order.
                var candidates = BuildLedScopedCandidates();
                foreach (var (id, border) in _annunciatorLeds)
                {
                    var (binding, isInherited) = ledStore.ResolveBinding(candidates, id);
                    ApplyBindBorder(border, binding != null, isInherited, IsLedBlocked(ledStore, candidates, id));
                    border.ToolTip = binding != null ? BravoLedBindingDialog.Describe(binding) : "Click to configure";
                }
                // AP and gear LEDs only switch their dot fill; the inherited flag is discarded and
                // no blocked state is shown for them.
                foreach (var (id, led) in _apLeds.Concat(_gearLeds))
                {
                    var (binding, _) = ledStore.ResolveBinding(candidates, id);
                    led.Fill = binding != null ? DotActive : DotInactive;
                    led.ToolTip = binding != null ? BravoLedBindingDialog.Describe(binding) : "Click to configure";
                }
                UpdateUseParentButton();
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("BravoConfig", "BRV-IND-001", $"Refreshing indicators failed: {ex.Message}");
            }
        }

        // ── Single action ↔ editor config ──

        /// <summary>Fills an editor config's single-action fields from a stored action (the reverse of ConfigToActionSpec).</summary>
        private static void ActionSpecToActionConfig(ButtonBindingStore.ActionSpec spec, PressTypeConfig cfg)
        {
            // These kinds map directly; every other kind takes its type from
            // ConvertActionSpecToActionConfig, and None when that returns null.
            cfg.ActionType = spec.Kind switch
            {
                ButtonBindingStore.ActionKind.VJoyButton => ActionType.VJoyButton,
                ButtonBindingStore.ActionKind.VJoyAxis => ActionType.VJoyAxis,
                ButtonBindingStore.ActionKind.Mouse => ActionType.Mouse,
                ButtonBindingStore.ActionKind.ReverseThrust => ActionType.ReverseThrust,
                ButtonBindingStore.ActionKind.RunExecutable => ActionType.RunExecutable,
                ButtonBindingStore.ActionKind.TacPadControls => ActionType.TacPadControls,
                ButtonBindingStore.ActionKind.TouchPanelPageNav => ActionType.TouchPanelPage,
                ButtonBindingStore.ActionKind.SendNetwork => ActionType.SendNetwork,
                _ => ConvertActionSpecToActionConfig(spec)?.ActionType ?? ActionType.None,
            };
            // Every field is copied whatever the kind, so stale values of other kinds come along;
            // the editor reads only those matching ActionType.
            cfg.KeyboardChord = spec.KeyboardChord;
            cfg.KeyboardHold = spec.KeyboardHold;
            cfg.SimConnectEvent = spec.SimEvent;
            // Numbers are formatted with the invariant culture so 0.5 shows as "0.5" even where
            // the system uses a decimal comma.
            cfg.SimConnectData = spec.SimData?.ToString(CultureInfo.InvariantCulture);
            cfg.SimDataSourceVar = spec.SimDataSourceVar;
            cfg.SimDataSourceUnits = spec.SimDataSourceUnits;
            cfg.SimDataOffset = spec.SimDataOffset;
            cfg.DcsPulse = spec.DcsPulse;
            cfg.FlagName = spec.FlagName;
            cfg.HcVarName = spec.HcVarName;
            // Increment maps to 1, decrement to 2, and any other kind, including SetHcVar, to 0.
            cfg.HcVarAction = spec.Kind == ButtonBindingStore.ActionKind.IncrementHcVar ? 1 : spec.Kind == ButtonBindingStore.ActionKind.DecrementHcVar ? 2 : 0;
            cfg.HcVarValue = spec.HcVarValue?.ToString(CultureInfo.InvariantCulture);
            cfg.HcVarMin = spec.HcVarMin?.ToString(CultureInfo.InvariantCulture);
            cfg.HcVarMax = spec.HcVarMax?.ToString(CultureInfo.InvariantCulture);
            cfg.ReverseThrustProfileJson = spec.ReverseThrustProfileJson;
            cfg.ProgressiveAxisEvent = spec.ProgressiveAxisEvent;
            cfg.ProgressiveAxisRampMs = spec.ProgressiveAxisRampMs;
            cfg.ProgressiveAxisMaxValue = spec.ProgressiveAxisMaxValue;
            cfg.ProgressiveAxisReleaseMode = spec.ProgressiveAxisReleaseMode;
            cfg.ProgressiveAxisRampDownMs = spec.ProgressiveAxisRampDownMs;
            cfg.VJoyDeviceId = spec.VJoyDeviceId;
            cfg.VJoyButtonNumber = spec.VJoyButtonNumber;
            cfg.VJoyAxisId = spec.VJoyAxisId;
            cfg.VJoyAxisValue = spec.VJoyAxisValue;
            cfg.MouseAction = spec.MouseAction;
            cfg.ExecutablePath = spec.ExecutablePath;
            cfg.ExecutableArgs = spec.ExecutableArgs;
            cfg.ExecutableWorkingDir = spec.ExecutableWorkingDir;
            cfg.ExecutableWindowStyle = spec.ExecutableWindowStyle;
            // Only TacPadControls actions look up their SimEvent through
            // TacPadControlsAction.IndexOf, with null treated as an empty string; every other kind
            // gets mode 0.
            cfg.TacPadMode = spec.Kind == ButtonBindingStore.ActionKind.TacPadControls ? TacPadControlsAction.IndexOf(spec.SimEvent ?? "") : 0;
            cfg.TouchPanelTargetId = spec.TouchPanelTargetId;
            cfg.TouchPanelPageTarget = spec.TouchPanelPageTarget;
            cfg.NetworkProtocol = spec.NetworkProtocol;
            cfg.NetworkHost = spec.NetworkHost;
            cfg.NetworkPort = spec.NetworkPort;
            cfg.NetworkPayload = spec.NetworkPayload;
            cfg.NetworkAppendNewline = spec.NetworkAppendNewline;
            // The config's conditional list is replaced only when the spec has conditions;
            // conversions that return null are dropped rather than kept as empty rows.
            if (spec.ConditionalActions is { Count: > 0 })
                cfg.ConditionalOperations = spec.ConditionalActions.Select(ConvertConditionalActionToOperation)
                    .Where(op => op != null).Select(op => op!).ToList();
        }

        /// <summary>Runs the button's press and release actions once (Ctrl+click).</summary>
        private void TestButtonBinding(int buttonIndex)
        {
            // Inheritance is included, so Ctrl+click also tests a binding the scope only inherits.
            var b = LoadButtonWithInheritance(buttonIndex);
            if (b == null) return;
            try
            {
                // Press runs before release inside one try, so if the press action throws, the
                // release action is skipped and the failure is logged with the 1-based button
                // number.
                if (!IsActionEmpty(b.Short)) ActionExecutor.Execute(b.Short!);
                if (!IsActionEmpty(b.Release)) ActionExecutor.Execute(b.Release!);
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("BravoConfig", "BRV-TEST-001", $"Testing button {buttonIndex + 1} failed: {ex.Message}");
            }
        }

        // ── Presets ──

        private static string GetPresetsFolder()
        {
            // The folder is created on every call, so callers can read or write presets without
            // checking that it exists.
            var dir = System.IO.Path.Combine(StoragePaths.ProfilesRootPath(), "BravoPresets");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The preset last loaded in full into this scope, kept beside the presets.</summary>
        private string ActivePresetFile => System.IO.Path.Combine(GetPresetsFolder(), $"active-{_storeDeviceId:N}.txt");

        /// <summary>
        /// A failed write is swallowed; the only effect is that the active preset is not
        /// remembered.
        /// </summary>
        private void SaveActivePresetTag(string tag)
        {
            try { File.WriteAllText(ActivePresetFile, tag); } catch { }
        }

        private string LoadActivePresetTag()
        {
            // A missing or unreadable file gives "CUSTOM", the tag of the first combo entry.
            try { return File.Exists(ActivePresetFile) ? File.ReadAllText(ActivePresetFile).Trim() : "CUSTOM"; }
            catch { return "CUSTOM"; }
        }

        /// <summary>Custom, the MSFS default set, then each *.hcdevice file in the presets folder; the active one is selected.</summary>
        private void LoadPresets()
        {
            // Item tags are "CUSTOM", "MSFS_DEFAULT" and "USER:" plus the file name, and user
            // presets are sorted by name ignoring case.
            CmbPresets.Items.Clear();
            CmbPresets.Items.Add(new ComboBoxItem { Content = "Custom", Tag = "CUSTOM" });
            CmbPresets.Items.Add(new ComboBoxItem { Content = "MSFS Default", Tag = "MSFS_DEFAULT" });
            foreach (var file in Directory.GetFiles(GetPresetsFolder(), "*.hcdevice").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(file);
                CmbPresets.Items.Add(new ComboBoxItem { Content = name, Tag = "USER:" + name });
            }
            // With no scope loaded, or a saved tag that matches no item (such as a deleted preset
            // file), the first item, Custom, is selected.
            var active = _storeDeviceId == Guid.Empty ? "CUSTOM" : LoadActivePresetTag();
            CmbPresets.SelectedItem = CmbPresets.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == active) ?? CmbPresets.Items[0];
        }

        /// <summary>What the scope shows now (its own bindings over the inherited ones).</summary>
        private DeviceExportService.DeviceExportData ExportEffective() =>
            _exportService.ExportDirectInputDeviceEffective(new[] { _storeDeviceId }.Concat(_inheritanceScopedIds).ToArray(),
                DEVICE_NAME, DEVICE_NAME, VENDOR_ID, PRODUCT_ID);

        private void BtnSavePreset_Click(object sender, RoutedEventArgs e)
        {
            var prompt = new TextPromptDialog { Owner = this, Title = "Save Preset", Prompt = "Preset name:" };
            if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.InputText)) return;
            // Invalid file-name characters are removed by splitting on them and joining the
            // pieces, so "A/B:C" becomes "ABC"; a name made only of such characters ends up empty
            // and nothing is saved.
            var name = string.Concat(prompt.InputText.Split(System.IO.Path.GetInvalidFileNameChars())).Trim();
            if (name.Length == 0) return;
            try
            {
                // The preset holds the effective bindings, own over inherited, and is then
                // recorded as active and the list rebuilt so it appears selected.
                _exportService.SaveToFile(ExportEffective(), System.IO.Path.Combine(GetPresetsFolder(), name + ".hcdevice"));
                SaveActivePresetTag("USER:" + name);
                LoadPresets();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Failed to save preset: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExportPreset_Click(object sender, RoutedEventArgs e)
        {
            // Export writes the effective bindings to a chosen file but does not add it to the
            // presets or change the active tag.
            var dlg = new SaveFileDialog { Filter = "Device configuration (*.hcdevice)|*.hcdevice", FileName = _exportService.GetSuggestedFilename(DEVICE_NAME, null) };
            if (dlg.ShowDialog(this) != true) return;
            try { _exportService.SaveToFile(ExportEffective(), dlg.FileName); }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Failed to export: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Adds a .hcdevice file to the presets; Load applies it.</summary>
        private void BtnImportPreset_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Device configuration (*.hcdevice)|*.hcdevice" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The loaded data is not used; if reading it throws, the copy below is skipped and
                // the error is shown.
                _exportService.LoadFromFile(dlg.FileName);
                var name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
                // A preset with the same name in the presets folder is overwritten.
                File.Copy(dlg.FileName, System.IO.Path.Combine(GetPresetsFolder(), name + ".hcdevice"), overwrite: true);
                LoadPresets();
                // Selecting the new item only shows it in the list; its bindings are not written
                // to the scope here.
                CmbPresets.SelectedItem = CmbPresets.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == "USER:" + name);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Failed to import: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCopyFromProfile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ProfileCopyDialog(_profileId, _deviceId, DEVICE_NAME) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The chosen profile's inheritance chain is turned into scoped ids for this
                // device, so what gets copied is that profile's effective bindings, including what
                // it inherits, overwriting existing entries here.
                var sourceChain = ProfileInheritanceService.Instance.GetInheritanceChain(dlg.SelectedProfileId)
                    .Select(pid => ScopedIds.ForDevice(pid, _deviceId)).ToArray();
                _exportService.CopyDirectInputDeviceFromProfileEffective(sourceChain, _storeDeviceId, overwriteExisting: true);
                RefreshBindingIndicators();
                // The indicators and the running device are both refreshed so the copied bindings
                // show and take effect at once.
                ReloadBravoRuntime();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Failed to copy: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static BravoSnapshot SnapshotFromPreset(DeviceExportService.DeviceExportData data)
        {
            // Names are matched ignoring case and enums are read from strings; empty JSON, or JSON
            // that yields null, leaves that list empty, and Leds is never filled here.
            var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
            var s = new BravoSnapshot();
            if (!string.IsNullOrEmpty(data.ButtonBindingsJson))
                s.Buttons.AddRange(JsonSerializer.Deserialize<List<ButtonBindingStore.ButtonBinding>>(data.ButtonBindingsJson, json) ?? new());
            if (!string.IsNullOrEmpty(data.AxisBindingsJson))
                s.Axes.AddRange(JsonSerializer.Deserialize<List<AxisBindingStore.AxisBinding>>(data.AxisBindingsJson, json) ?? new());
            return s;
        }

        /// <summary>Writes the picked groups of a snapshot into the scope being edited.</summary>
        private void ApplySnapshot(BravoSnapshot snapshot, BravoGroups groups, bool overwriteExisting)
        {
            // Without overwriteExisting only slots with no own entry are written, and a tombstone
            // counts as an entry because Load returns cleared bindings too.
            if (groups.HasFlag(BravoGroups.Buttons))
                foreach (var b in snapshot.Buttons)
                    if (overwriteExisting || _buttonStore.Load(_storeDeviceId, b.ButtonIndex) == null)
                        _buttonStore.Save(_storeDeviceId, b);
            if (groups.HasFlag(BravoGroups.Axes))
                foreach (var a in snapshot.Axes)
                    if (overwriteExisting || _axisStore.Load(_storeDeviceId, a.SourceIndex) == null)
                    {
                        // Axis bindings carry their own device id, so the snapshot's objects are
                        // re-pointed to this scope before saving; buttons get the scope as a
                        // separate argument instead.
                        a.DeviceId = _storeDeviceId;
                        _axisStore.Save(a);
                    }
            var leds = new BravoLedBindingStore();
            // LEDs with an empty id are skipped, and the rest are kept only when their group, from
            // LedGroupOf, is among the picked groups.
            foreach (var l in snapshot.Leds.Where(l => !string.IsNullOrEmpty(l.LedId) && groups.HasFlag(LedGroupOf(l.LedId))))
                if (overwriteExisting || leds.GetOwnBinding(_storeDeviceId, l.LedId) == null)
                    leds.SetBinding(_storeDeviceId, l);
        }

        // ── Device and live state ──

        private static List<DirectInputEnumerator.DeviceInfo> FindBravos()
        {
            // Devices are matched on VENDOR_ID and PRODUCT_ID; any enumeration failure gives an
            // empty list rather than an error.
            try
            {
                using var enumerator = new DirectInputEnumerator();
                return enumerator.Enumerate().Where(d => d.HardwareId is { VendorId: VENDOR_ID, ProductId: PRODUCT_ID }).ToList();
            }
            catch { return new List<DirectInputEnumerator.DeviceInfo>(); }
        }

        private void LoadDevices()
        {
            CmbDevices.Items.Clear();
            foreach (var d in FindBravos())
                CmbDevices.Items.Add(new ComboBoxItem { Content = d.DisplayName, Tag = d.InstanceGuid });
            // The placeholder entry is disabled and has no Guid tag, so StartAxisPolling finds no
            // device and does not start.
            if (CmbDevices.Items.Count == 0)
                CmbDevices.Items.Add(new ComboBoxItem { Content = DEVICE_NAME + " (not connected)", IsEnabled = false });
            CmbDevices.SelectedIndex = 0;
            // The enabled box only reflects whether a real device was found, and the user cannot
            // change it.
            ChkEnabled.IsChecked = CmbDevices.Items.Count > 0 && ((ComboBoxItem)CmbDevices.Items[0]).Tag is Guid;
            ChkEnabled.IsEnabled = false;
        }

        /// <summary>Reads the connected Bravo in the background; the levers and pressed buttons are drawn each frame.</summary>
        private void StartAxisPolling()
        {
            // Only one poll task runs at a time; a second call does nothing until StopAxisPolling
            // clears _pollTask.
            if (_pollTask != null) return;
            if ((CmbDevices.SelectedItem as ComboBoxItem)?.Tag is not Guid instance) return;
            _pollCts = new CancellationTokenSource();
            var token = _pollCts.Token;
            _pollTask = Task.Run(() =>
            {
                var reader = new DirectInputReader(instance);
                // If the device cannot be opened the task ends quietly, _axisReader stays null and
                // the bars never move.
                if (!reader.TryOpen(IntPtr.Zero, out _)) { reader.Dispose(); return; }
                _axisReader = reader;
                while (!token.IsCancellationRequested)
                {
                    if (reader.Poll() is { } snap)
                    {
                        // Fresh clones replace the shared arrays as a whole, so the renderer,
                        // which reads each reference once, never sees a half-written poll.
                        _latestAxes = (int[])snap.Axes.Clone();
                        _latestButtons = (bool[])snap.Buttons.Clone();
                    }
                    // A 15 ms sleep gives roughly 66 polls a second, about twice the render rate.
                    Thread.Sleep(15);
                }
            }, token);
            // The flag stops a second subscription, which would draw every frame twice.
            if (!_axisRenderHooked)
            {
                CompositionTarget.Rendering += RenderAxes;
                _axisRenderHooked = true;
            }
        }

        /// <summary>
        /// The render hook is removed first so no frame runs while the reader is being torn down;
        /// the wait is capped at 500 ms before the reader is disposed.
        /// </summary>
        private void StopAxisPolling()
        {
            if (_axisRenderHooked)
            {
                CompositionTarget.Rendering -= RenderAxes;
                _axisRenderHooked = false;
            }
            _pollCts?.Cancel();
            try { _pollTask?.Wait(500); } catch { }
            _axisReader?.Dispose();
            _axisReader = null;
            _pollTask = null;
        }

        private void RenderAxes(object? sender, EventArgs e)
        {
            // The throttle only applies when the event carries a rendering time; 33 ms between
            // draws is about 30 frames a second.
            if (e is RenderingEventArgs r)
            {
                // About 30 frames a second is enough for lever bars.
                if (r.RenderingTime - _lastAxisRenderTime < TimeSpan.FromMilliseconds(33)) return;
                _lastAxisRenderTime = r.RenderingTime;
            }
            // Both arrays are read into locals once, so a swap by the poll thread mid-frame cannot
            // mix two polls.
            var axes = _latestAxes;
            var buttons = _latestButtons;
            if (axes != null)
            {
                var indicators = new[] { Axis1Indicator, Axis2Indicator, Axis3Indicator, Axis4Indicator, Axis5Indicator, Axis6Indicator };
                var tracks = new[] { Axis1Track, Axis2Track, Axis3Track, Axis4Track, Axis5Track, Axis6Track };
                for (int i = 0; i < BravoAxisCount; i++)
                {
                    int di = BravoAxisMap[i];
                    // Device axes beyond what the poll reported are skipped instead of throwing.
                    if (di >= axes.Length) continue;
                    // The bar is capped by both IndicatorMaxHeight and the track height; before
                    // layout the track reports 0, so the maximum is used.
                    double max = Math.Min(IndicatorMaxHeight, tracks[i].ActualHeight > 0 ? tracks[i].ActualHeight : IndicatorMaxHeight);
                    // Raw values run from 0 to 65535, so 32768 fills about half the bar; anything
                    // outside that range is clamped.
                    indicators[i].Height = Math.Clamp(axes[di] / 65535.0, 0, 1) * max;
                }
            }
            if (buttons != null)
                foreach (var (index, border) in _activeStateButtons)
                    border.Background = index < buttons.Length && buttons[index] ? BtnActiveBrush : BtnInactiveBrush;
        }

        // ── Clicks and window chrome ──

        private void LeverButton_Click(object sender, MouseButtonEventArgs e)
        {
            // Only elements tagged with an int, which are the lever buttons, open the editor,
            // titled with the 1-based index.
            if (sender is FrameworkElement { Tag: int index })
                OpenUnifiedBinding(index, $"Lever Button {index + 1}");
        }

        /// <summary>Right-click on an axis, a LED or a bound control offers copy, paste or clear.</summary>
        private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to the first known target: an axis slot wins over
            // a LED, and a LED over a registered button border.
            for (var el = e.OriginalSource as DependencyObject; el != null; el = VisualTreeHelper.GetParent(el))
            {
                if (el is not FrameworkElement fe) continue;
                int slot = Array.IndexOf(new[] { Axis1Slot, Axis2Slot, Axis3Slot, Axis4Slot, Axis5Slot, Axis6Slot }, fe);
                if (slot >= 0) { BuildAxisCopyPasteMenu(fe, slot); e.Handled = true; return; }
                // A dictionary search that finds nothing gives a default pair with a null key,
                // which is what lets the three lookups chain with ??.
                var ledId = _annunciatorLeds.FirstOrDefault(kv => kv.Value == fe).Key
                    ?? _gearLeds.FirstOrDefault(kv => kv.Value == fe).Key
                    ?? _apLeds.FirstOrDefault(kv => kv.Value == fe).Key;
                if (ledId != null) { BuildLedContextMenu(fe, ledId); e.Handled = true; return; }
                // A miss gives a default pair whose Value is null, so the pattern separates a real
                // hit from no hit even for button index 0.
                if (fe is Border border && _activeStateButtons.FirstOrDefault(kv => kv.Value == border) is { Value: not null } hit)
                {
                    var own = _buttonStore.Load(_storeDeviceId, hit.Key);
                    // Same three header cases as for axes and LEDs, computed from the button
                    // stores.
                    var header = ClearHeader(own?.Cleared == true, own != null, LoadInheritedButtonBindingOnly(hit.Key) != null);
                    var item = new MenuItem { Header = header };
                    // After clearing, indicators are redrawn and the runtime reloaded so the
                    // change shows and takes effect at once.
                    item.Click += (_, _) => { ClearButtonSmart(hit.Key); RefreshBindingIndicators(); ReloadBravoRuntime(); };
                    // A fresh menu is built and opened at once, replacing any earlier menu on that
                    // border.
                    border.ContextMenu = new ContextMenu { Items = { item }, IsOpen = true };
                    e.Handled = true;
                    return;
                }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, so it is only called while
            // pressed.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            // The glyph flips to the restore symbol while maximized and back otherwise.
            MaxGlyph.Text = WindowState == WindowState.Maximized ? "❐" : "☐";
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Every change is saved as it is made; OK hands the bindings to the running Bravo.</summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The runtime is reloaded before closing so the running device picks up the stored
            // bindings.
            ReloadBravoRuntime();
            Close();
        }

        /// <summary>
        /// Cancel closes without reloading the runtime; bindings already written to the stores stay
        /// there.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
