/*
 * Backs the device configuration page: axis row menus and ordering, the grid of button slot tiles,
 * the binding window each tile opens, the split between the axes and buttons panels, tile sizing,
 * and control names. EnsureButtonSlots creates one ToggleButton per slot. A click opens
 * UnifiedBindingWindow, and BuildStoreBindingFromUnified turns its per-press-type result into a
 * store binding that is then saved, cleared or tombstoned. The first _buttonSlots children of
 * ButtonsPanel must be the slot tiles, and the per-button state arrays must be _buttonSlots long.
 * _tileSize indexes TileSizes. Panel split and tile size are persisted through SettingsStore, and
 * failures there are swallowed so the page keeps working.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using HangarControl.Services;
using Microsoft.Win32;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.Remote;
using HangarControl.Diagnostics.Services;
using HidSharp;
using DI = SharpDX.DirectInput;
using ButtonBinding = HangarControl.Services.ControlBindings.ButtonBindingStore.ButtonBinding;
using AxisCal = HangarControl.Services.CalibrationStore.AxisCal;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView : UserControl
    {

        private string GetAxisClearHeader(int sourceIndex)
        {
            // "Clear" is modal. The right click header makes the action explicit:
            //   no inherited binding -> plain "Clear axis binding"
            //   own entry cleared    -> the same verb restores the inherited binding
            //   own binding          -> clearing falls back to the inherited binding
            //   no own entry         -> the verb blocks the inherited binding
            var own = _axisStore.Load(_storeDeviceId, sourceIndex);
            bool ownCleared = own != null && own.Cleared;
            bool ownBinding = own != null && !own.Cleared;
            bool hasInherited = LoadInheritedAxisBindingOnly(sourceIndex) != null;

            // The inherited check comes first, so a device with nothing to inherit always gets the
            // plain header, even when its own entry is a cleared one.
            if (!hasInherited) return "Clear axis binding";
            if (ownCleared) return "Restore inherited binding";
            if (ownBinding) return "Clear axis binding (use inherited)";
            // Reached only when an inherited binding exists and this axis has no entry of its own.
            return "Block inherited binding";
        }

        // Right-click header reflects whether this axis already has its own entry.
        private void AxisRow_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Rows whose DataContext is not an AxisVm keep whatever header they already had.
            if ((sender as FrameworkElement)?.DataContext is not AxisVm vm) return;
            vm.ClearMenuHeader = GetAxisClearHeader(vm.SourceIndex);
        }

        // Reloads the calibration and refreshes every axis row, not just the one that was edited.
        private void RefreshAllAxisBindingVisuals()
        {
            // ToDictionary throws if two calibrations share a SourceIndex. The fresh map also
            // replaces _calCache, so later lookups see the reloaded values.
            var calMap = _calStore.Load(_deviceId).ToDictionary(c => c.SourceIndex);
            _calCache = calMap;

            foreach (var vm in _axes)
            {
                // An axis with no calibration entry is refreshed with a null calibration.
                AxisCal cal = calMap.TryGetValue(vm.SourceIndex, out var m) ? m : null;
                RefreshAxisRow(vm, cal);
            }
        }

        // Same refresh for every button slot.
        private void RefreshAllButtonBindingVisuals()
        {
            for (int i = 0; i < ButtonsPanel.Children.Count; i++)
            {
                // Children that are not ToggleButtons are skipped. An int Tag wins over position,
                // and untagged tiles use their position only inside the slot range.
                if (ButtonsPanel.Children[i] is not ToggleButton btn) continue;
                if (btn.Tag is int idx)
                    RefreshButtonBindingVisual(btn, idx);
                else if (i < _buttonSlots)
                    RefreshButtonBindingVisual(btn, i);
            }
        }

        private void MoveAxis(AxisVm vm, int delta)
        {
            // A view model that is no longer in _axes is ignored.
            int from = _axes.IndexOf(vm);
            if (from < 0) return;
            // Clamping keeps moves at the ends harmless. With 3 axes, moving index 0 by -1 gives
            // 0, which equals from, so nothing moves and nothing is saved.
            int to = Math.Clamp(from + delta, 0, _axes.Count - 1);
            if (from == to) return;
            _axes.Move(from, to);
            // Order is saved by label under the device name. Without a name, the move lasts only
            // for this session.
            if (!string.IsNullOrWhiteSpace(_deviceName))
                _axisOrderStore.SaveOrder(_deviceName, _axes.Select(a => a.Label));
        }

        /// <summary>
        /// Reuses the existing store binding when there is one, so fields not set here keep their
        /// saved values. Each of the five press types is either copied from its config or fully
        /// reset when the dictionary has no entry for it.
        /// </summary>
        internal static ButtonBinding BuildStoreBindingFromUnified(
            int index, Dictionary<PressType, PressTypeConfig> cfgs, ButtonBinding existing)
        {
            var b = existing ?? new ButtonBinding();
            b.ButtonIndex = index;

            // Mode 0 stores a single action spec, Sequence stores steps, and Step and Toggle both
            // store StepActions. Toggle also stores its on and off sequences, and the fields for
            // unused modes are nulled.
            if (cfgs.TryGetValue(PressType.SinglePress, out var s))
            {
                b.ShortActionMode      = (int)s.ActionMode;
                b.Short                = (int)s.ActionMode == 0 ? ToActionSpec(s) : null;
                b.ShortSequence        = s.ActionMode == ActionMode.Sequence ? SequenceToStore(s.SequenceSteps) : null;
                b.ShortStep            = (s.ActionMode == ActionMode.Step || s.ActionMode == ActionMode.Toggle)
                                             ? s.StepActions?.ToList() : null;
                b.ShortToggleOnSeq     = s.ActionMode == ActionMode.Toggle ? SequenceToStore(s.ToggleOnSequence)  : null;
                b.ShortToggleOffSeq    = s.ActionMode == ActionMode.Toggle ? SequenceToStore(s.ToggleOffSequence) : null;
                b.ShortResetStep       = s.ResetStepIndex;
            }
            else
            {
                // No single-press config means every short field is reset, with mode 0 and no
                // action.
                b.Short = null; b.ShortSequence = null; b.ShortStep = null; b.ShortActionMode = 0;
                b.ShortToggleOnSeq = null; b.ShortToggleOffSeq = null; b.ShortResetStep = false;
            }

            if (cfgs.TryGetValue(PressType.LongPress, out var l))
            {
                b.LongActionMode      = (int)l.ActionMode;
                b.Long                = (int)l.ActionMode == 0 ? ToActionSpec(l) : null;
                b.LongSequence        = l.ActionMode == ActionMode.Sequence ? SequenceToStore(l.SequenceSteps) : null;
                b.LongStep            = (l.ActionMode == ActionMode.Step || l.ActionMode == ActionMode.Toggle)
                                            ? l.StepActions?.ToList() : null;
                b.LongToggleOnSeq     = l.ActionMode == ActionMode.Toggle ? SequenceToStore(l.ToggleOnSequence)  : null;
                b.LongToggleOffSeq    = l.ActionMode == ActionMode.Toggle ? SequenceToStore(l.ToggleOffSequence) : null;
                b.LongResetStep       = l.ResetStepIndex;
            }
            else
            {
                b.Long = null; b.LongSequence = null; b.LongStep = null; b.LongActionMode = 0;
                b.LongToggleOnSeq = null; b.LongToggleOffSeq = null; b.LongResetStep = false;
            }

            if (cfgs.TryGetValue(PressType.DoubleTap, out var d))
            {
                b.DoubleTapActionMode      = (int)d.ActionMode;
                b.DoubleTap                = (int)d.ActionMode == 0 ? ToActionSpec(d) : null;
                b.DoubleTapSequence        = d.ActionMode == ActionMode.Sequence ? SequenceToStore(d.SequenceSteps) : null;
                b.DoubleTapStep            = (d.ActionMode == ActionMode.Step || d.ActionMode == ActionMode.Toggle)
                                                 ? d.StepActions?.ToList() : null;
                b.DoubleTapToggleOnSeq     = d.ActionMode == ActionMode.Toggle ? SequenceToStore(d.ToggleOnSequence)  : null;
                b.DoubleTapToggleOffSeq    = d.ActionMode == ActionMode.Toggle ? SequenceToStore(d.ToggleOffSequence) : null;
                // This window is overwritten further down whenever a timing source exists, which
                // is whenever the dictionary is not empty.
                b.DoubleTapWindowMs        = d.DoubleTapWindowMs;
                b.DoubleTapResetStep       = d.ResetStepIndex;
            }
            else
            {
                b.DoubleTap = null; b.DoubleTapSequence = null; b.DoubleTapStep = null; b.DoubleTapActionMode = 0;
                b.DoubleTapToggleOnSeq = null; b.DoubleTapToggleOffSeq = null; b.DoubleTapResetStep = false;
            }

            if (cfgs.TryGetValue(PressType.Release, out var r))
            {
                b.ReleaseActionMode      = (int)r.ActionMode;
                b.Release                = (int)r.ActionMode == 0 ? ToActionSpec(r) : null;
                b.ReleaseSequence        = r.ActionMode == ActionMode.Sequence ? SequenceToStore(r.SequenceSteps) : null;
                b.ReleaseStep            = (r.ActionMode == ActionMode.Step || r.ActionMode == ActionMode.Toggle)
                                               ? r.StepActions?.ToList() : null;
                b.ReleaseToggleOnSeq     = r.ActionMode == ActionMode.Toggle ? SequenceToStore(r.ToggleOnSequence)  : null;
                b.ReleaseToggleOffSeq    = r.ActionMode == ActionMode.Toggle ? SequenceToStore(r.ToggleOffSequence) : null;
                b.ReleaseResetStep       = r.ResetStepIndex;
            }
            else
            {
                b.Release = null; b.ReleaseSequence = null; b.ReleaseStep = null; b.ReleaseActionMode = 0;
                b.ReleaseToggleOnSeq = null; b.ReleaseToggleOffSeq = null; b.ReleaseResetStep = false;
            }

            if (cfgs.TryGetValue(PressType.Hold, out var h))
            {
                b.HoldActionMode      = (int)h.ActionMode;
                b.Hold                = (int)h.ActionMode == 0 ? ToActionSpec(h) : null;
                b.HoldSequence        = h.ActionMode == ActionMode.Sequence ? SequenceToStore(h.SequenceSteps) : null;
                b.HoldStep            = (h.ActionMode == ActionMode.Step || h.ActionMode == ActionMode.Toggle)
                                            ? h.StepActions?.ToList() : null;
                b.HoldToggleOnSeq     = h.ActionMode == ActionMode.Toggle ? SequenceToStore(h.ToggleOnSequence)  : null;
                b.HoldToggleOffSeq    = h.ActionMode == ActionMode.Toggle ? SequenceToStore(h.ToggleOffSequence) : null;
                b.HoldRepeatMs        = h.HoldRepeatMs;
                // Continuous hold is always written as false; repeat timing comes only from
                // HoldRepeatMs.
                b.HoldContinuous      = false;
                b.HoldResetStep       = h.ResetStepIndex;
            }
            else
            {
                b.Hold = null; b.HoldSequence = null; b.HoldStep = null; b.HoldActionMode = 0;
                b.HoldToggleOnSeq = null; b.HoldToggleOffSeq = null; b.HoldResetStep = false;
            }

            // Timing metadata (use short press or first available)
            var timingSrc = cfgs.TryGetValue(PressType.SinglePress, out var ts) ? ts : cfgs.Values.FirstOrDefault();
            // With an empty dictionary there is no timing source, and the three timing values keep
            // whatever the existing binding had.
            if (timingSrc != null)
            {
                b.ShortPressMaxMs  = timingSrc.ShortPressMaxMs;
                b.LongPressMinMs   = timingSrc.LongPressMinMs;
                // The single-press window wins. If SinglePress has 250 and DoubleTap has 400, the
                // stored window is 250.
                b.DoubleTapWindowMs = timingSrc.DoubleTapWindowMs;
            }
            // The general Sequence and Step fields are always nulled, so after this only the
            // per-press-type fields carry actions.
            b.Sequence = null;
            b.Step = null;

            // Gates are built for all five press types, whether or not the type has a config here.
            b.ShortGate      = BuildGateSpec(PressType.SinglePress, cfgs);
            b.LongGate       = BuildGateSpec(PressType.LongPress, cfgs);
            b.DoubleTapGate  = BuildGateSpec(PressType.DoubleTap, cfgs);
            b.ReleaseGate    = BuildGateSpec(PressType.Release, cfgs);
            b.HoldGate       = BuildGateSpec(PressType.Hold, cfgs);

            // Takes the first non-blank description found among the configs, or null if none has
            // one.
            b.Description = cfgs.Values.Select(c => c.Description).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));
            return b;
        }

        private void BtnAxisUp_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is AxisVm vm) MoveAxis(vm, -1);
        }

        private void BtnAxisDown_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is AxisVm vm) MoveAxis(vm, +1);
        }

        private string LabelForIndex(int index)
        {
            // Keyboard slot indices are virtual key codes and are named from the key itself.
            if (_isKeyboardDevice)
                return GetKeyNameFromVirtualKeyCode(index);
            
            // Indices past the button count map to POV hats, eight directions each. With 12
            // buttons, index 21 gives povIndex 9, which is POV2 ↗. With no reader, the count is 0
            // and index 0 becomes POV1 ↑.
            int bc = _reader?.ButtonCount ?? 0;
            if (index < bc) return $"B{index + 1}";
            int povIndex = index - bc;
            int povNumber = povIndex / 8;
            int povDir = povIndex % 8;
            string[] suffixes = { "↑", "↗", "→", "↘", "↓", "↙", "←", "↖" };
            return $"POV{povNumber + 1} {suffixes[povDir]}";
        }

        /// <summary>
        /// Converts a Windows virtual key code to a user-friendly key name.
        /// E.g., 81 → "Q"
        /// </summary>
        private static string GetKeyNameFromVirtualKeyCode(int vkCode)
        {
            // Any exception in conversion falls back to the raw code.
            try
            {
                // Convert virtual key code to Key enum
                var key = System.Windows.Input.KeyInterop.KeyFromVirtualKey(vkCode);
                string name = key.ToString();
                
                // For numbers, strip the "D" prefix (KeyInterop returns "D1", not "1")
                if (name.StartsWith("D") && name.Length == 2 && char.IsDigit(name[1]))
                    return name.Substring(1);
                
                // For keypad, clean up (e.g., "NumPad5" → "NP5")
                if (name.StartsWith("NumPad"))
                    return "NP" + name.Substring(6);
                
                // Other keys keep their enum name, such as Space or F5.
                return name;
            }
            catch
            {
                // Fallback to the raw code if conversion fails
                return $"VK{vkCode}";
            }
        }

        private void EnsureButtonSlots(int count)
        {
            // Shrinking removes tiles from the end, from the last slot down to count. This depends
            // on the slot tiles being the first children of the panel.
            if (count < _buttonSlots)
            {
                // remove extra
                for (int i = _buttonSlots - 1; i >= count; i--)
                    ButtonsPanel.Children.RemoveAt(i);
                _buttonSlots = count;
                // Array.Resize keeps existing entries, so per-button press state survives for the
                // slots that remain.
                Array.Resize(ref _prevButtons, _buttonSlots);
                Array.Resize(ref _pressStartTicks, _buttonSlots);
                Array.Resize(ref _longFired, _buttonSlots);
                Array.Resize(ref _nextRepeatTicks, _buttonSlots);
                Array.Resize(ref _heldKeyboardChord, _buttonSlots);
                Array.Resize(ref _suppressShortOnRelease, _buttonSlots);
            }
            if (count > _buttonSlots)
            {
                for (int i = _buttonSlots; i < count; i++)
                {
                    // Copying the loop variable gives each handler its own slot index instead of
                    // the final value of i.
                    int idx = i;
                    ToggleButton btn = new ToggleButton
                    {
                        Content = LabelForIndex(idx),
                        Margin = new Thickness(4),
                        Style = (Style)FindResource("ButtonSlotStyle"),
                        Focusable = false
                    };
                    btn.ContextMenu = new ContextMenu();
                    // The menu is built each time it opens, so it reflects the current binding and
                    // name.
                    btn.ContextMenuOpening += (s, args) =>
                    {
                        if (s is ToggleButton tb)
                            BuildButtonContextMenu(tb, idx);
                    };
                    // Keep the tooltip up long enough to read it.
                    ToolTipService.SetShowDuration(btn, 30000);
                    // Sets a fallback tooltip only when none exists yet.
                    btn.ToolTip ??= $"Button {idx + 1}";
                    RefreshButtonBindingVisual(btn, idx);
                    btn.Click += (_, __) =>
                    {
                        // Ctrl+click fires the binding for testing. It never opens the binding window.
                        if ((RemotePointer.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        {
                            // Unchecks right away because a test press should leave no tile
                            // selected.
                            TestButtonBinding(idx);
                            btn.IsChecked = false;
                            return;
                        }
                        // Only one tile looks selected while its binding window is open.
                        ClearAllButtonSelections();
                        btn.IsChecked = true;
                        UiStallWatch.Mark($"device page: opening binding for B{idx + 1} on {_deviceName}");
                        try
                        {
                           // The device's own saved entry is kept for later as the base for the
                           // rebuilt binding. The window is prefilled from it or, failing that,
                           // from the inherited binding.
                           var saved = _bindingStore.Load(_storeDeviceId, idx);
                            var initial = saved ?? LoadBindingWithInheritance(idx);
                            var initCfgs = initial != null ? BuildUnifiedConfigsFromStore(initial) : null;
                            var wnd = new UnifiedBindingWindow(_storeDeviceId, idx, _deviceName, initCfgs)
                            {
                                Owner = Window.GetWindow(this),
                            };
                            wnd.UseVoiceLinkTarget(_storeDeviceId, _profileId);
                            // Show the custom name in the header; keyboard keys get no name field.
                            var curName = ButtonNameFor(idx);
                            if (!string.IsNullOrWhiteSpace(curName))
                                wnd.TxtHeaderDevice.Text = $"Button {idx + 1} • {curName} • {_deviceName}";

                            if (!_isKeyboardDevice)
                                wnd.ShowNameField(curName,
                                    _profileId != Guid.Empty
                                        ? "Name for " + LabelForIndex(idx) + " in this profile " +
                                          "(and profiles that inherit from it). Other profiles keep their own. " +
                                          "Leave empty to clear it. Saved when you press Save."
                                        : $"Name for {LabelForIndex(idx)} on {_deviceName}. Leave empty to clear it. Saved when you press Save.");
                            wnd.ShowWindowToggleClaim(_deviceId, idx);
                            wnd.UseProfileSimulator(_profileId);
                            var result = wnd.ShowDialog();
                            UiStallWatch.Mark($"device page: binding window closed (B{idx + 1} on {_deviceName})");
                            // The name is written only when the window was saved and the name
                            // changed, into the profile when there is one, otherwise for the
                            // device.
                            if (result == true && wnd.WasSaved && wnd.NameChanged)
                            {
                                var newName = wnd.BindingName;
                                if (_profileId != Guid.Empty)
                                    InputNameStore.SetProfileButtonName(_profileId, _nameKey, _deviceName, _nameModelKey, idx, newName);
                                else
                                    InputNameStore.SetButtonName(_nameKey, _deviceName, _nameModelKey, idx, newName);
                                ApplyButtonSlotContent(btn, idx);
                            }

                            if (result == true && wnd.WasSaved && wnd.ResultConfigs != null)
                            {
                                var store = BuildStoreBindingFromUnified(idx, wnd.ResultConfigs, saved);
                                // A binding with no actions and no description is not saved. It is
                                // either removed or replaced by a tombstone.
                                if (IsEmpty(store) && string.IsNullOrWhiteSpace(store.Description))
                                {
                                    // Only write a tombstone when there is an inherited
                                    // binding to block. Otherwise clearing a brand new
                                    // row would create an orphan binding with nothing
                                    // in it.
                                    bool hadOwn = saved != null && !saved.Cleared;
                                    // When the device had its own binding, a plain Clear removes
                                    // it, so the inherited one shows again.
                                    if (!hadOwn && LoadInheritedBindingOnly(idx) != null)
                                        _bindingStore.ClearWithTombstone(_storeDeviceId, idx);
                                    else
                                        _bindingStore.Clear(_storeDeviceId, idx);
                                }
                                else
                                {
                                    _bindingStore.Save(_storeDeviceId, store);
                                }
                                RefreshButtonBindingVisual(btn, idx);
                            }
                        }
                        finally
                        {
                            // Runs even if building or showing the window throws, so the tile
                            // never stays checked.
                            btn.IsChecked = false;
                            RefreshButtonBindingVisual(btn, idx);
                        }
                    };
                    ButtonsPanel.Children.Add(btn);
                }
                // Growing resizes the state arrays after the tiles are added; the new entries
                // start at default values.
                _buttonSlots = count;
                Array.Resize(ref _prevButtons, _buttonSlots);
                Array.Resize(ref _pressStartTicks, _buttonSlots);
                Array.Resize(ref _longFired, _buttonSlots);
                Array.Resize(ref _nextRepeatTicks, _buttonSlots);
                Array.Resize(ref _heldKeyboardChord, _buttonSlots);
                Array.Resize(ref _suppressShortOnRelease, _buttonSlots);
            }

            // Re-apply tile content (and names/numbering) to every slot.
            for (int i = 0; i < _buttonSlots; i++)
                if (ButtonsPanel.Children[i] is ToggleButton btnExisting)
                    ApplyButtonSlotContent(btnExisting, i);
        }

        /// <summary>
        /// Keyboard keys never carry custom names.
        /// </summary>
        private string? ButtonNameFor(int index)
            => _isKeyboardDevice ? null : InputNameStore.GetButtonName(_nameKey, _nameModelKey, index, _profileId);

        // Applies the size preset and the name/number content to a slot button.
        private void ApplyButtonSlotContent(ToggleButton btn, int index)
        {
            string rawLabel = LabelForIndex(index);
            // Encoder step buttons get a marker in front of their label.
            if (_encoderButtonIndices.Contains(index))
                rawLabel = "⟳" + rawLabel; // rotary encoder step-button marker

            string? name = ButtonNameFor(index);
            var sz = TileSizes[_tileSize];

            // Never rebuild identical content.
            string sig = rawLabel + "\u0001" + name + "\u0001" + _tileSize;
            if (_slotContentSig.TryGetValue(btn, out var prev) && prev == sig) return;
            _slotContentSig.AddOrUpdate(btn, sig);

            btn.Width = sz.W;
            btn.Height = sz.H;
            btn.FontSize = sz.Item5;
            btn.Content = InputNameVisuals.BuildSlotContent(rawLabel, name, sz.BigNum, sz.SmallNum, sz.W - 6);
        }

        private void ApplySavedPanelSplit()
        {
            // Default weight 2.0 gives the axes panel twice the width of the buttons panel.
            var width = 2.0;
            try
            {
                width = new SettingsStore().LoadUiSettings().DeviceViewAxesWeight;
            }
            catch
            {
                // A corrupt settings file should cost the user a default split, not the page.
            }

            ApplyPanelSplit(width);
        }

        private void ApplyPanelSplit(double axesWeight)
        {
            // NaN or a non-positive weight falls back to 2.0. The clamp then bounds it, so 10
            // becomes 8.0 and 0.1 becomes 0.15.
            if (double.IsNaN(axesWeight) || axesWeight <= 0)
                axesWeight = 2.0;

            axesWeight = Math.Clamp(axesWeight, 0.15, 8.0);
            // Buttons keep a fixed one part share; only the axis side is weighted.
            AxesColumn.Width = new GridLength(axesWeight, GridUnitType.Star);
            ButtonsColumn.Width = new GridLength(1.0, GridUnitType.Star);
        }

        private void SavePanelSplit(double axesWeight)
        {
            // Save failures are swallowed; the split still applies for this session.
            try
            {
                var store = new SettingsStore();
                var settings = store.LoadUiSettings();
                settings.DeviceViewAxesWeight = axesWeight;
                store.SaveUiSettings(settings);
            }
            catch
            {
            }
        }

        private void PanelSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            var axesWidth = AxesColumn.ActualWidth;
            var buttonsWidth = ButtonsColumn.ActualWidth;
            // A zero-width column would give a ratio of zero or infinity, so the drag is ignored.
            if (axesWidth <= 0 || buttonsWidth <= 0) return;

            // The stored weight is the width ratio. Widths of 600 and 300 give 2.0, which matches
            // the buttons column's fixed 1 star share.
            var weight = axesWidth / buttonsWidth;
            ApplyPanelSplit(weight);
            SavePanelSplit(weight);
        }

        private void PanelSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking the splitter restores and saves the default split.
            ApplyPanelSplit(2.0);
            SavePanelSplit(2.0);
            // Marked handled so the double-click does not also reach the parent.
            e.Handled = true;
        }

        private void SetTileSize(int size)
        {
            // Out-of-range steps are clamped. A request equal to the current size returns without
            // saving or redrawing.
            size = Math.Clamp(size, 0, TileSizes.Length - 1);
            if (size == _tileSize) return;
            _tileSize = size;
            try
            {
                var st = new SettingsStore();
                var ui = st.LoadUiSettings();
                ui.ButtonTileSize = _tileSize;
                st.SaveUiSettings(ui);
            }
            catch
            {
                // Resizing still works for this session if the settings file is unwritable.
            }

            UpdateTileSizeControls();
            // Bounded by both the slot count and the child count, so a panel with fewer children
            // cannot be overrun.
            for (int i = 0; i < _buttonSlots && i < ButtonsPanel.Children.Count; i++)
                if (ButtonsPanel.Children[i] is ToggleButton btn)
                    ApplyButtonSlotContent(btn, i);
        }

        private void UpdateTileSizeControls()
        {
            TileSizeText.Text = TileSizes[_tileSize].Label;
            // The buttons are disabled at the ends of TileSizes, matching the clamp in
            // SetTileSize.
            BtnTileSmaller.IsEnabled = _tileSize > 0;
            BtnTileLarger.IsEnabled = _tileSize < TileSizes.Length - 1;
        }

        private void BtnTileSmaller_Click(object sender, RoutedEventArgs e) => SetTileSize(_tileSize - 1);
        private void BtnTileLarger_Click(object sender, RoutedEventArgs e) => SetTileSize(_tileSize + 1);

        private void ButtonsPanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel is left unhandled, so the panel scrolls as usual.
            if ((RemotePointer.Modifiers & ModifierKeys.Control) == 0) return;
            e.Handled = true;
            // Wheel up grows the tiles one step and wheel down shrinks them.
            SetTileSize(_tileSize + (e.Delta > 0 ? 1 : -1));
        }

        private void PromptRenameButtonForProfile(ToggleButton btn, int index)
        {
            // Profile-level names need a profile; without one this does nothing.
            if (_profileId == Guid.Empty) return;

            var label = LabelForIndex(index);
            var dlg = new TextPromptDialog
            {
                Owner  = Window.GetWindow(this),
                Title  = "Name " + label,
                Prompt = $"Name for {label} on {_deviceName} in this profile " +
                         $"(and profiles that inherit from it). " +
                         $"Other profiles keep their own names. Leave empty to clear.",
                InputText = InputNameStore.HasProfileButtonName(_profileId, _nameKey, index)
                    ? (ButtonNameFor(index) ?? "") : "",
            };

            if (dlg.ShowDialog() != true) return;

            // Writes whatever text was entered, empty included, then redraws the tile's content
            // and binding visuals.
            InputNameStore.SetProfileButtonName(_profileId, _nameKey, _deviceName, _nameModelKey, index, dlg.InputText);
            ApplyButtonSlotContent(btn, index);
            RefreshButtonBindingVisual(btn, index);
        }

        private void PromptRenameButton(ToggleButton btn, int index)
        {
            var label = LabelForIndex(index);
            var dlg = new TextPromptDialog
            {
                Owner  = Window.GetWindow(this),
                Title  = _profileId != Guid.Empty ? "Name " + label + " on every profile" : "Name " + label,
                Prompt = $"Name for {label} on {_deviceName}. Shows in every profile that has no name of its own for it. Leave empty to clear.",
                InputText = InputNameStore.HasOwnButtonName(_nameKey, index)
                    ? (InputNameStore.GetButtonName(_nameKey, _nameModelKey, index) ?? "") : "",
            };

            // Cancelling leaves the stored name untouched.
            if (dlg.ShowDialog() != true) return;

            InputNameStore.SetButtonName(_nameKey, _deviceName, _nameModelKey, index, dlg.InputText);
            ApplyButtonSlotContent(btn, index);
            RefreshButtonBindingVisual(btn, index);
        }

        private void RefreshAllNamedVisuals()
        {
            // Redraws tiles and axis names after names change outside a single tile, for example
            // after an import.
            for (int i = 0; i < _buttonSlots && i < ButtonsPanel.Children.Count; i++)
                if (ButtonsPanel.Children[i] is ToggleButton btn)
                {
                    ApplyButtonSlotContent(btn, i);
                    RefreshButtonBindingVisual(btn, i);
                }

            foreach (var vm in _axes)
                vm.CustomName = InputNameStore.GetAxisName(_nameKey, _nameModelKey, vm.SourceIndex, _profileId);
        }

        private void ExportControlNames()
        {
            // The bundle covers only this device's name key.
            var bundle = InputNameStore.ExportFor(new[] { _nameKey });
            if (bundle.Devices.Count == 0)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "This device has no control names to export yet. Right click a button or axis and " +
                    "pick Name to add one.",
                    "HangarControl", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Splitting on invalid file name characters and joining the parts removes them, so
            // "A/B" becomes "AB". A name left blank falls back to "Device".
            var safe = string.Concat((_deviceName ?? "Device").Split(Path.GetInvalidFileNameChars())).Trim();
            var dlg = new SaveFileDialog
            {
                Title    = "Export Control Names",
                Filter   = "HangarControl names (*.hcnames)|*.hcnames",
                FileName = (string.IsNullOrWhiteSpace(safe) ? "Device" : safe) + ".hcnames",
            };

            var owner = Window.GetWindow(this);
            // Uses the owner window when there is one. A null dialog result counts as cancel.
            if (!(owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog()).GetValueOrDefault()) return;

            try
            {
                // Write errors are reported to the user instead of being thrown.
                File.WriteAllText(dlg.FileName, InputNameStore.Serialize(bundle));
                StatusText.Text = "Control names exported.";
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Export failed: " + ex.Message,
                    "HangarControl", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
