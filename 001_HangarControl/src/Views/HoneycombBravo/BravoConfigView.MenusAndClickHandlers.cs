/*
 * Builds the right-click copy, paste and clear menus for axis slots and LEDs on the Bravo
 * configuration window, and routes clicks on panel elements to the matching binding editor. Most
 * button clicks funnel into OpenUnifiedBinding, which picks the device's own binding or a copy of
 * an inherited one, opens UnifiedBindingWindow, and then saves, clears or tombstones the result.
 * LED clicks open BravoLedBindingDialog and make BravoRuntime reload its bindings when the dialog
 * returns true. Copied axis and LED bindings live as JSON text in _copiedAxisJson and
 * _copiedLedJson, shared by every menu built later. The settings pickers do a read-modify-write of
 * the UI settings, guarded by _loading flags.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;
using HangarControl.Services.Input;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Remote;
using HangarControl.Services.HoneycombBravo;
using HangarControl.Views.ControlBindings;


namespace HangarControl.Views.HoneycombBravo
{
    public partial class BravoConfigView : Window
    {
        // ═══════════════════════════════════════════════
        // AXIS CONTEXT MENUS
        // ═══════════════════════════════════════════════
        private void BuildAxisCopyPasteMenu(FrameworkElement target, int slotIndex)
        {
            // slotIndex is the visual slot; BravoAxisMap turns it into the axis index the store is
            // keyed by. slotIndex must fall inside BravoAxisMap, or this indexer throws before any
            // menu is built.
            int diAxisIndex = BravoAxisMap[slotIndex];
            // Read only to decide whether Copy starts enabled; the Copy handler loads again when
            // clicked.
            var source = _axisStore.Load(_storeDeviceId, diAxisIndex);

            var menu = new ContextMenu
            {
                Background = new SolidColorBrush(Color.FromRgb(28, 28, 28)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(64, 64, 64)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };

            var copyItem = new MenuItem
            {
                Header = "Copy axis binding",
                Foreground = Brushes.Gainsboro,
                Background = Brushes.Transparent,
                Focusable = false,
                IsEnabled = source != null
            };
            // Loading again at click time copies whatever the store holds at that moment, not the
            // value seen when the menu opened.
            copyItem.Click += (_, _) =>
            {
                var src = _axisStore.Load(_storeDeviceId, diAxisIndex);
                // Serialising to a string keeps a snapshot, so later edits to this axis do not
                // change what gets pasted.
                if (src != null)
                    _copiedAxisJson = JsonSerializer.Serialize(src);
            };

            // Paste is enabled from the shared field as it stands when the menu is built. The menu
            // is rebuilt on each call, so a copy made on one axis enables Paste on the next axis
            // menu.
            var pasteItem = new MenuItem
            {
                Header = "Paste axis binding",
                Foreground = Brushes.Gainsboro,
                Background = Brushes.Transparent,
                Focusable = false,
                IsEnabled = _copiedAxisJson != null
            };
            pasteItem.Click += (_, _) =>
            {
                if (_copiedAxisJson == null) return;
                // Each paste deserialises a new object, so the same copied text can be pasted onto
                // several axes.
                var b = JsonSerializer.Deserialize<AxisBindingStore.AxisBinding>(_copiedAxisJson);
                if (b != null)
                {
                    // The device and axis are overwritten so the pasted binding lands on this
                    // slot. For example, a binding copied from axis index 2 and pasted where
                    // BravoAxisMap gives 5 is saved with SourceIndex 5 under _storeDeviceId.
                    b.DeviceId = _storeDeviceId;
                    b.SourceIndex = diAxisIndex;
                    _axisStore.Save(b);
                    RefreshBindingIndicators();
                }
            };

            // The header text controls the behaviour: a header starting with "Restore" (ordinal
            // match) is shown in grey and runs without a prompt. Any other header is shown in red
            // and needs confirmation.
            string axisClearHeader = GetAxisClearHeader(diAxisIndex);
            bool axisIsRestore = axisClearHeader.StartsWith("Restore", StringComparison.Ordinal);
            var clearItem = new MenuItem
            {
                Header = axisClearHeader,
                Foreground = axisIsRestore ? Brushes.Gainsboro : new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                Background = Brushes.Transparent
            };
            clearItem.Click += (_, _) =>
            {
                // Only a non-restore clear asks first, and any answer except Yes cancels it.
                if (!axisIsRestore &&
                    CustomMessageBox.Show(Window.GetWindow(this),
                        $"{axisClearHeader} for axis {slotIndex + 1}?", "Clear Binding",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                ClearAxisSlotSmart(diAxisIndex);
                RefreshBindingIndicators();
            };

            menu.Items.Add(copyItem);
            menu.Items.Add(pasteItem);
            menu.Items.Add(new Separator { Background = new SolidColorBrush(Color.FromRgb(64, 64, 64)) });
            menu.Items.Add(clearItem);
            // The menu is opened straight away and then attached to the element, so every
            // right-click builds a new menu that reflects the current store and clipboard fields.
            menu.IsOpen = true;
            target.ContextMenu = menu;
        }

        private void BuildLedContextMenu(FrameworkElement target, string ledId)
        {
            // A new store is created for each menu, and all three click handlers capture this same
            // instance.
            var ledStore = new BravoLedBindingStore();

            var menu = new ContextMenu
            {
                Background = new SolidColorBrush(Color.FromRgb(28, 28, 28)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(64, 64, 64)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };

            // The candidate list is computed once, when the menu is built. The build-time check
            // and the Copy handler both resolve against it, and only the binding part of the
            // returned tuple is used.
            var ledCandidates = BuildLedScopedCandidates();
            var source = ledStore.ResolveBinding(ledCandidates, ledId).binding;

            var copyItem = new MenuItem
            {
                Header = "Copy LED binding",
                Foreground = Brushes.Gainsboro,
                Background = Brushes.Transparent,
                Focusable = false,
                IsEnabled = source != null
            };
            copyItem.Click += (_, _) =>
            {
                // Resolution runs again at click time, so Copy takes the binding that is effective
                // then, whether it is the device's own or one found through the candidate list.
                var src = ledStore.ResolveBinding(ledCandidates, ledId).binding;
                if (src != null)
                    _copiedLedJson = JsonSerializer.Serialize(src);
            };

            var pasteItem = new MenuItem
            {
                Header = "Paste LED binding",
                Foreground = Brushes.Gainsboro,
                Background = Brushes.Transparent,
                Focusable = false,
                IsEnabled = _copiedLedJson != null
            };
            pasteItem.Click += (_, _) =>
            {
                if (_copiedLedJson == null) return;
                var b = JsonSerializer.Deserialize<BravoLedBinding>(_copiedLedJson);
                if (b != null)
                {
                    // The pasted binding is pointed at this LED and Cleared is reset, so a copied
                    // tombstone cannot be pasted as a live binding.
                    b.LedId = ledId;
                    b.Cleared = false;
                    ledStore.SetBinding(_storeDeviceId, b);
                    // The runtime reloads so the LED output follows the new binding, and the
                    // indicators are redrawn afterwards.
                    BravoRuntime.Instance.ReloadBindings();
                    RefreshBindingIndicators();
                }
            };

            string ledClearHeader = GetLedClearHeader(ledId);
            bool ledIsRestore = ledClearHeader.StartsWith("Restore", StringComparison.Ordinal);
            var clearItem = new MenuItem
            {
                Header = ledClearHeader,
                Foreground = ledIsRestore ? Brushes.Gainsboro : new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                Background = Brushes.Transparent
            };
            clearItem.Click += (_, _) =>
            {
                if (!ledIsRestore &&
                    CustomMessageBox.Show(Window.GetWindow(this),
                        $"{ledClearHeader} for {ledId}?", "Clear LED Binding",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                // "Clear parent binding" suppresses the parent's inheritance for
                // this device via a tombstone; every other flavour is a plain clear.
                var existing = ledStore.GetOwnBinding(_storeDeviceId, ledId);
                // Three cases follow. An own binding that is already a tombstone, or an own live
                // binding, gets a plain Clear. No own binding but an inherited one gets a
                // tombstone, so the parent's binding stops applying to this device.
                bool blocksParent = existing != null && existing.Cleared;
                bool tombstone = existing == null && !blocksParent &&
                    HasInheritedLedBinding(ledStore, ledId);
                if (tombstone)
                    ledStore.ClearWithTombstone(_storeDeviceId, ledId);
                else
                    ledStore.Clear(_storeDeviceId, ledId);
                BravoRuntime.Instance.ReloadBindings();
                RefreshBindingIndicators();
            };

            menu.Items.Add(copyItem);
            menu.Items.Add(pasteItem);
            menu.Items.Add(new Separator { Background = new SolidColorBrush(Color.FromRgb(64, 64, 64)) });
            menu.Items.Add(clearItem);
            menu.IsOpen = true;
            target.ContextMenu = menu;
        }

        // ═══════════════════════════════════════════════
        // EVENT HANDLERS - GEAR
        // ═══════════════════════════════════════════════
        private void GearIndicator_Click(object sender, MouseButtonEventArgs e)
        {
            // The dialog receives the scoped candidates without their first entry, the same list
            // every LED dialog in this file receives.
            var dlg = new BravoGearLedConfigDialog(_storeDeviceId,
                BuildLedScopedCandidates().Skip(1).ToList())
            {
                Owner = this
            };
            // Bindings reload only on a true result. Unlike the LED handlers, this handler does
            // not refresh the indicators.
            if (dlg.ShowDialog() == true)
                BravoRuntime.Instance.ReloadBindings();
        }

        private void GearUp_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.GEAR_UP, "Gear Lever UP");
        }

        private void GearDown_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.GEAR_DOWN, "Gear Lever DOWN");
        }

        private void GearLed_Click(object sender, MouseButtonEventArgs e)
        {
            // The element's Tag carries the LED id. Elements without a string Tag are ignored, and
            // their event is left unhandled.
            if (sender is FrameworkElement fe && fe.Tag is string ledId)
            {
                var dialog = new BravoLedBindingDialog(ledId, _storeDeviceId,
                    BuildLedScopedCandidates().Skip(1).ToList()) { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    BravoRuntime.Instance.ReloadBindings();
                }
                // Runs even when the dialog is cancelled, so the indicators always match the store
                // after the dialog closes.
                RefreshBindingIndicators();
                // Marks the mouse event handled so it does not bubble to parent elements, which
                // may have handlers of their own.
                e.Handled = true;
            }
        }

        // ═══════════════════════════════════════════════
        // EVENT HANDLERS - TRIM
        // ═══════════════════════════════════════════════
        private void TrimCW_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.TRIM_CW, "Trim Wheel CW");
        }

        private void TrimCCW_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.TRIM_CCW, "Trim Wheel CCW");
        }

        // ═══════════════════════════════════════════════
        // EVENT HANDLERS - MODE SELECTOR
        // ═══════════════════════════════════════════════
        private void ModeSelector_Click(object sender, MouseButtonEventArgs e)
        {
            // Opens the same button and label as ModeALT_Click.
            OpenUnifiedBinding(ButtonIndex.MODE_ALT, "Mode Selector ALT");
        }

        private void ModeALT_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.MODE_ALT, "Mode Selector ALT");
        }

        private void ModeVS_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.MODE_VS, "Mode Selector VS");
        }

        private void ModeHDG_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.MODE_HDG, "Mode Selector HDG");
        }

        private void ModeCRS_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.MODE_CRS, "Mode Selector CRS");
        }

        private void ModeIAS_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.MODE_IAS, "Mode Selector IAS");
        }

        // ═══════════════════════════════════════════════
        // EVENT HANDLERS - POPUP SETTINGS
        // ═══════════════════════════════════════════════
        private void ChkModePopup_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox counts as off.
            bool on = ChkModePopup.IsChecked == true;
            BravoModePopup.IsEnabled = on;
            // A new store is created, the full UI settings are loaded, one field is changed and
            // the whole object is saved back. The other handlers below follow the same pattern.
            var ss = new SettingsStore();
            var s = ss.LoadUiSettings();
            s.BravoModePopupEnabled = on;
            ss.SaveUiSettings(s);
        }

        private void BtnTestAllLeds_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the state. The label then names what the next click will do.
            _testAllLedsOn = !_testAllLedsOn;
            BtnTestAllLeds.Content = _testAllLedsOn ? "Lights off" : "Test all lights";
            // Any exception from the runtime is swallowed, so the toggle and label still change
            // when the LEDs cannot be driven.
            try { BravoRuntime.Instance.TestAllLeds(_testAllLedsOn); } catch { }
        }

        private void CmbTrimSpeed_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The flag stops the handler from writing settings back while code fills in the
            // selection.
            if (_loadingTrimSpeed) return;
            try
            {
                var item = CmbTrimSpeed.SelectedItem as ComboBoxItem;
                if (item == null) return;
                // The item's Tag must parse as an integer speed. A missing or non-numeric Tag
                // leaves the setting unchanged.
                if (!int.TryParse(item.Tag?.ToString(), out int sens)) return;

                var store = new SettingsStore();
                var s = store.LoadUiSettings();
                s.BravoTrimWheelSpeed = sens;
                store.SaveUiSettings(s);
                // Also pushed to EncoderManager so the running value matches the saved one.
                EncoderManager.BravoTrimWheelSpeed = sens;
            }
            catch { }
        }

        private void CmbLedLayout_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingLedLayout) return;
            try
            {
                // index 0 = default, 1 = alternate.
                bool alt = CmbLedLayout.SelectedIndex == 1;
                var store = new SettingsStore();
                var s = store.LoadUiSettings();
                s.BravoAlternateLedLayout = alt;
                store.SaveUiSettings(s);
                // Applied to the runtime right after saving, so the layout changes without
                // reopening the window.
                BravoRuntime.Instance.SetLedLayout(alt);
            }
            catch { }
        }

        private void CmbPopupMonitor_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingPopupMonitor) return;
            try
            {
                // A SelectedIndex of -1 (nothing selected) is stored as monitor 0.
                int idx = CmbPopupMonitor.SelectedIndex < 0 ? 0 : CmbPopupMonitor.SelectedIndex;
                // The static popup setting is updated before the save, so it takes effect even if
                // saving throws; the catch below swallows that exception.
                HcStatusPopup.BravoMonitorIndex = idx;
                var store = new SettingsStore();
                var s = store.LoadUiSettings();
                s.BravoPopupMonitorIndex = idx;
                store.SaveUiSettings(s);
            }
            catch { }
        }

        // ═══════════════════════════════════════════════
        // EVENT HANDLERS - AUTOPILOT
        // ═══════════════════════════════════════════════
        private void ApLed_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string ledName)
            {
                // Autopilot LED ids are the Tag with a prefix, so a Tag of "HDG" edits
                // "AP_LED_HDG".
                var dialog = new BravoLedBindingDialog("AP_LED_" + ledName, _storeDeviceId,
                    BuildLedScopedCandidates().Skip(1).ToList()) { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    BravoRuntime.Instance.ReloadBindings();
                }
                RefreshBindingIndicators();
                e.Handled = true;
            }
        }

        private void ApButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                // AP button indices: 0=HDG, 1=NAV, 2=APR, 3=REV, 4=ALT, 5=VS, 6=IAS
                int buttonIndex = tag switch
                {
                    "HDG" => ButtonIndex.HDG,
                    "NAV" => ButtonIndex.NAV,
                    "APR" => ButtonIndex.APR,
                    "REV" => ButtonIndex.REV,
                    "ALT" => ButtonIndex.ALT,
                    "VS" => ButtonIndex.VS,
                    "IAS" => ButtonIndex.IAS,
                    _ => -1
                };
                // Tags outside the switch map to -1 and open nothing.
                if (buttonIndex >= 0) OpenUnifiedBinding(buttonIndex, "AP " + tag);
            }
        }

        private void EncoderCW_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.AP_ENC_CW, "AP Encoder CW");
        }

        private void EncoderCCW_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.AP_ENC_CCW, "AP Encoder CCW");
        }

        private void AutoPilotMaster_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.AP_MASTER, "AUTO PILOT Master");
        }

        // ═══════════════════════════════════════════════
        // EVENT HANDLERS - ROCKERS
        // ═══════════════════════════════════════════════
        private void RockerUp_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag && int.TryParse(tag, out int rockerNum))
            {
                // Rocker 1: 33-34, Rocker 2: 35-36, etc.
                int buttonIndex = ButtonIndex.SWITCH1_UP + (rockerNum - 1) * 2;
                OpenUnifiedBinding(buttonIndex, $"Switch {rockerNum} UP");
            }
        }

        private void RockerDown_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag && int.TryParse(tag, out int rockerNum))
            {
                // Rocker 1: 33-34, Rocker 2: 35-36, etc. DOWN is +1 from UP
                int buttonIndex = ButtonIndex.SWITCH1_DOWN + (rockerNum - 1) * 2;
                OpenUnifiedBinding(buttonIndex, $"Switch {rockerNum} DOWN");
            }
        }

        private void Annunciator_Click(object sender, MouseButtonEventArgs e)
        {
            // The Tag is used directly as the LED id with no prefix. Unlike GearLed_Click and
            // ApLed_Click, this handler leaves e.Handled unset.
            if (sender is FrameworkElement fe && fe.Tag is string varName)
            {
                var dialog = new BravoLedBindingDialog(varName, _storeDeviceId,
                    BuildLedScopedCandidates().Skip(1).ToList()) { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    BravoRuntime.Instance.ReloadBindings();
                }
                RefreshBindingIndicators();
            }
        }

        // ═══════════════════════════════════════════════
        // EVENT HANDLERS - FLAPS
        // ═══════════════════════════════════════════════
        private void FlapsUp_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.FLAPS_UP, "Flaps Switch UP");
        }

        private void FlapsDown_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUnifiedBinding(ButtonIndex.FLAPS_DOWN, "Flaps Switch DOWN");
        }

        // ═══════════════════════════════════════════════
        // EVENT HANDLERS - AXIS SLOTS
        // ═══════════════════════════════════════════════
        private void AxisSlot_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag && int.TryParse(tag, out int slotNum))
            {
                // Tag slot numbers are 1-based. A slot past the end of BravoAxisMap uses its own
                // index as the axis index.
                int slotIndex = slotNum - 1;
                int diAxisIndex = slotIndex < BravoAxisMap.Length ? BravoAxisMap[slotIndex] : slotIndex;
                // BravoAxisLabels is indexed without the length check used on the line above, so
                // it must cover every slot number a Tag can carry.
                string controlLabel = BravoAxisLabels[slotIndex];

                // The dialog receives both device ids and the inheritance scope. The indicators
                // are refreshed whatever the dialog returns.
                var dialog = new HangarControl.Views.ControlBindings.AxisBindDialog(
                    _deviceId, _storeDeviceId, diAxisIndex, controlLabel, DEVICE_NAME, _inheritanceScopedIds)
                {
                    Owner = this
                };
                dialog.ShowDialog();
                RefreshBindingIndicators();
            }
        }

        private void AxisDetent_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag && int.TryParse(tag, out int slotNum))
            {
                int detentIdx = slotNum - 1;
                // A detent number outside DetentButtonIndices is ignored, so a bad Tag opens
                // nothing.
                if (detentIdx < 0 || detentIdx >= DetentButtonIndices.Length) return;

                int buttonIndex = DetentButtonIndices[detentIdx];
                OpenUnifiedBinding(buttonIndex, $"Axis {slotNum} Detent");
            }
        }

        // ═══════════════════════════════════════════════
        // UNIFIED BUTTON BINDING
        // ═══════════════════════════════════════════════
        private void OpenUnifiedBinding(int buttonIndex, string displayName)
        {
            // Ctrl+click tests the binding instead of editing it
            if ((RemotePointer.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // The test path returns early, so no editor opens and the indicators are not
                // refreshed.
                TestButtonBinding(buttonIndex);
                return;
            }

            HcLog.Trace("BravoConfigView", $"[BravoConfig] OpenUnifiedBinding: button={buttonIndex}, storeDeviceId={_storeDeviceId}");

            // ownBinding is kept apart from existing because the save branch below must know
            // whether this device had a live binding of its own, not one borrowed by inheritance.
            var ownBinding = _buttonStore.Load(_storeDeviceId, buttonIndex);
            var existing = ownBinding;
            // An own tombstone counts as no binding, so the editor opens blank instead of showing
            // the parent's binding this device blocks.
            if (existing != null && existing.Cleared)
            {
                existing = null;
            }
            else if (existing == null)
            {
                var inherited = LoadButtonWithInheritance(buttonIndex);
                if (inherited != null)
                {
                    // The JSON round trip makes a deep copy, so edits never touch the inherited
                    // object. The copy is moved to this button and marked live.
                    existing = JsonSerializer.Deserialize<ButtonBindingStore.ButtonBinding>(JsonSerializer.Serialize(inherited));
                    if (existing != null)
                    {
                        existing.ButtonIndex = buttonIndex;
                        existing.Cleared = false;
                    }
                }
            }

            HcLog.Trace("BravoConfigView", $"[BravoConfig] Existing binding: {(existing == null ? "NULL" : $"Kind={existing.Short?.Kind}")}");

            // A null configs list opens the editor with nothing filled in.
            var configs = existing != null ? BuildUnifiedConfigsFromStore(existing) : null;
            var window = new UnifiedBindingWindow(_storeDeviceId, buttonIndex, displayName, configs) { Owner = this };
            // Saving needs all three: a true dialog result, WasSaved, and a result list.
            if (window.ShowDialog() == true && window.WasSaved && window.ResultConfigs != null)
            {
                // existing (the own binding or the inherited copy) is passed as the base the
                // result is built on.
                var newBinding = BuildStoreBindingFromUnified(buttonIndex, window.ResultConfigs, existing);
                HcLog.Trace("BravoConfigView", $"[BravoConfig] newBinding.Short: Kind={newBinding.Short?.Kind}, SimEvent={newBinding.Short?.SimEvent}");
                HcLog.Trace("BravoConfigView", $"[BravoConfig] IsEmpty={IsEmpty(newBinding)}");

                // A result with no actions and no description counts as a delete request.
                if (IsEmpty(newBinding) && string.IsNullOrWhiteSpace(newBinding.Description))
                {
                    bool hasOwn = ownBinding != null && !ownBinding.Cleared;
                    // If the device has no live binding of its own but a parent supplies one, a
                    // tombstone is written so the parent's binding does not come back. Otherwise a
                    // plain clear removes the own entry.
                    if (!hasOwn && LoadInheritedButtonBindingOnly(buttonIndex) != null)
                    {
                        HcLog.Trace("BravoConfigView", $"[BravoConfig] BLOCKING inherited binding for button {buttonIndex}");
                        _buttonStore.ClearWithTombstone(_storeDeviceId, buttonIndex);
                    }
                    else
                    {
                        HcLog.Trace("BravoConfigView", $"[BravoConfig] CLEARING binding for button {buttonIndex}");
                        _buttonStore.Clear(_storeDeviceId, buttonIndex);
                    }
                }
                else
                {
                    HcLog.Trace("BravoConfigView", $"[BravoConfig] SAVING binding for button {buttonIndex} to device {_storeDeviceId}");
                    // Any non-empty result is saved under _storeDeviceId, which turns an edited
                    // inherited binding into an own binding.
                    _buttonStore.Save(_storeDeviceId, newBinding);
                }
            }

            // Runs after a cancel as well, but not on the Ctrl+click test path.
            RefreshBindingIndicators();
        }

        /// <summary>
        /// A null kind, or any kind not listed, maps to "SimConnect".
        /// </summary>
        private static string ConvertActionKindToString(ButtonBindingStore.ActionKind? kind)
        {
            return kind switch
            {
                ButtonBindingStore.ActionKind.Keyboard => "Keyboard",
                ButtonBindingStore.ActionKind.SimConnect => "SimConnect",
                ButtonBindingStore.ActionKind.XPlaneCommand => "XPlaneCommand",
                ButtonBindingStore.ActionKind.XPlaneDataRef => "XPlaneDataRef",
                ButtonBindingStore.ActionKind.DcsCommand => "DcsCommand",
                ButtonBindingStore.ActionKind.Pause => "Pause",
                _ => "SimConnect"
            };
        }

        private static string ConvertActionSpecToCommand(ButtonBindingStore.ActionSpec action)
        {
            // Builds the command text shown for an action. A null action, a missing keyboard chord
            // or missing event, and any unknown kind all give "Not Set".
            if (action == null) return "Not Set";

            switch (action.Kind)
            {
                case ButtonBindingStore.ActionKind.Keyboard:
                    return action.KeyboardChord ?? "Not Set";
                case ButtonBindingStore.ActionKind.SimConnect:
                case ButtonBindingStore.ActionKind.XPlaneCommand:
                case ButtonBindingStore.ActionKind.XPlaneDataRef:
                case ButtonBindingStore.ActionKind.DcsCommand:
                    string command = action.SimEvent ?? "Not Set";
                    // SimData is appended after a pipe, so event "EVT" with SimData 1 gives
                    // "EVT|1". A missing event with data present gives "Not Set|1".
                    if (action.SimData.HasValue)
                        command += $"|{action.SimData.Value}";
                    return command;
                case ButtonBindingStore.ActionKind.Pause:
                    return "Pause";
                default:
                    return "Not Set";
            }
        }
    }
}
