using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Devices.Abstractions;
using HangarControl.Models;
using HangarControl.Services;
using HangarControl.Services.Hardware;
using HangarControl.Services.Input;

using HangarControl.Services.ControlBindings;
using HangarControl.Views.ControlBindings;

using HangarControl.Services.Keyboard;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView
    {

    /// <summary>
/// Stop the device reader
/// </summary>
private async void StopReader()
    {
        // If this is a keyboard device, stop the input manager and remove subscription
        if (_keyboardDevice != null)
        {
            try
            {
                App.Logger?.LogVerbose("DeviceConfig", "DC-KB-STOP", $"Stopping keyboard device: {_deviceName}");
                // Unsubscribed before Stop and Dispose, so no input callback arrives for a
                // disposed device.
                _keyboardDevice.Input -= OnKeyboardInput;
                _keyboardDevice.Stop();
                _keyboardDevice.Dispose();
                _keyboardDevice = null;
                App.Logger?.LogVerbose("DeviceConfig", "DC-KB-STOPPED", "Keyboard device stopped successfully");
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("DeviceConfig", "DC-KB-STOP-ERROR", "Error stopping keyboard", ex);
            }
            // A keyboard view returns here and never touches _reader, _timer or the render hook.
            return; // Handled keyboard cleanup early
        }
        
        if (_reader == null) return;

        // Detach from _reader immediately so any in-flight poll tick or render callback
        // observes null and exits, and so concurrent StopReader callers see the same state.
        var readerToDispose = _reader;
        _reader = null;

        App.Logger?.LogVerbose("DeviceConfig", "DC-005", $"Stopping device reader for {_deviceName}");
        _timer?.Stop();
        if (_renderHooked)
        {
            CompositionTarget.Rendering -= OnRendering;
            _renderHooked = false;
        }

        // Capture the in-flight poll task and signal cancellation under the lock,
        // then await OUTSIDE the lock.
        Task? pollTaskToAwait = null;
        CancellationTokenSource? ctsToDispose = null;
        lock (_pollLock)
        {
            pollTaskToAwait = _pollTask;
            ctsToDispose = _pollCts;
            // Cancelled before the await so the poll loop can exit. The fields are nulled so a
            // later start installs its own task and token source.
            _pollCts?.Cancel();
            _pollTask = null;
            _pollCts = null;
        }

        // Wait for polling task to complete (with timeout)
        if (pollTaskToAwait != null)
        {
            try
            {
                // On timeout, WaitAsync only stops waiting and the task may still be running.
                // Teardown continues either way, disposing the token source and then the reader.
                await pollTaskToAwait.WaitAsync(TimeSpan.FromSeconds(2.0));
                App.Logger?.LogVerbose("DeviceConfig", "DC-006", $"Poll task completed gracefully for {_deviceName}");
            }
            catch (TimeoutException)
            {
                App.Logger?.LogWarning("DeviceConfig", "DC-007", $"Poll task did not complete in time for {_deviceName}");
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("DeviceConfig", "DC-008", $"Error waiting for poll task: {_deviceName}", ex);
            }
        }

        // Dispose CTS
        ctsToDispose?.Dispose();

        // Stop the reader
        try
        {
            readerToDispose.Dispose();
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("DeviceConfig", "DC-009", $"Error disposing reader for {_deviceName}", ex);
        }

        // When called on the UI thread, the await resumes on the WPF dispatcher context, so
        // StatusText is touched on the UI thread.
        StatusText.Text = "Device closed";
    }

    /// <summary>
/// Get the binding key for a device (handles GUID changes for HID devices)
/// </summary>
public static Guid GetBindingKeyForDeviceStatic(Guid instanceGuid, string deviceName)
    {
        // Every failure path returns instanceGuid. Only variable-capability devices with valid
        // capabilities get a key built from vendor, product, and button, axis and hat counts
        // instead of the instance GUID.
        try
        {
            // Get the hardware ID for this device
            var hardwareId = UsbDeviceMapper.GetHardwareId(instanceGuid, deviceName);
            if (hardwareId == null)
                return instanceGuid; // Fallback to GUID if we can't identify the hardware

            // Only apply variable capability logic to devices that need it
            if (!VariableCapabilityDevices.IsVariableCapabilityDevice(hardwareId))
                return instanceGuid; // Use GUID for normal devices

            // For special devices, read the actual HID capabilities
            var capabilities = HidCapabilitiesReader.GetCapabilities(instanceGuid, deviceName);
            if (capabilities == null || !capabilities.IsValid)
            {
                return instanceGuid; // Fallback to GUID if we can't read capabilities
            }

            // Generate binding key based on actual device capabilities
            var signature = new DeviceCapabilitySignature
            {
                VendorId = hardwareId.VendorId,
                ProductId = hardwareId.ProductId,
                ButtonCount = capabilities.ButtonCount,
                AxisCount = capabilities.AxisCount,
                HatCount = capabilities.HatSwitchCount
            };

            var bindingKey = BindingKeyHelper.GenerateGuidFromSignature(signature);

            App.Logger?.LogVerbose("DeviceConfigView", "DCV-CAP-001",
                $"Variable capability device '{deviceName}': using binding key {bindingKey} for signature {signature.ToKey()}");

            return bindingKey;
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning("DeviceConfigView", "DCV-CAP-ERR",
                $"Failed to get binding key for '{deviceName}': {ex.Message}");
            return instanceGuid; // Fallback to GUID on error
        }
    }

    private void BtnClearAllBindings_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);

        // Any result other than OK, including closing the box, leaves all bindings untouched.
        if (CustomMessageBox.Show(
                owner,
                $"Clear all button and axis bindings for {_deviceName}?\n\n" +
                $"This cannot be undone.",
                "Confirm Clear All",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        // Clear all button bindings
        for (int i = 0; i < _buttonSlots; i++)
        {
            // When an inherited binding exists, the slot gets a tombstone so the inherited binding
            // does not show through. Otherwise the own row is simply removed.
            if (LoadInheritedBindingOnly(i) != null)
                _bindingStore.ClearWithTombstone(_storeDeviceId, i);
            else
                _bindingStore.Clear(_storeDeviceId, i);

            // Refresh visual
            if (i < ButtonsPanel.Children.Count)
            {
                var tb = ButtonsPanel.Children[i] as ToggleButton;
                if (tb != null)
                    RefreshButtonBindingVisual(tb, i);
            }
        }

        // Clear all axis bindings
        foreach (var ax in _axes)
        {
            // Same rule as for buttons: a tombstone when an inherited axis binding exists, a plain
            // clear otherwise.
            if (LoadInheritedAxisBindingOnly(ax.SourceIndex) != null)
                _axisStore.ClearWithTombstone(_storeDeviceId, ax.SourceIndex);
            else
                _axisStore.Clear(_storeDeviceId, ax.SourceIndex);
        }

        // Refresh all axis visuals
        RefreshAllAxisBindingVisuals();

        CustomMessageBox.Show(
            owner,
            "All bindings cleared.",
            "HangarControl",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void RebuildAxisList()
    {
        _axes.Clear();
        // With no reader, both the list and the map end up empty, and the hidden-axis set is not
        // reloaded.
        if (_reader == null)
        {
            _axisMap = System.Array.Empty<DirectInputReader.AxisDescriptor>();
            return;
        }
        _hiddenAxes = _axisVisStore.LoadHiddenAxes(_deviceName);
        _axisMap = _reader.AxesOrder.ToArray();
        foreach (var ax in _axisMap)
        {
            var avm = new AxisVm(ax.Label, ax.SourceIndex);
            // Hidden state is keyed by axis label, while custom names are keyed by source index.
            avm.IsHidden = _hiddenAxes.Contains(ax.Label);
            avm.CustomName = InputNameStore.GetAxisName(_nameKey, _nameModelKey, ax.SourceIndex, _profileId);
            _axes.Add(avm);
        }
        RefreshAxisVisibility();
    }

    private void RefreshAxisVisibility()
    {
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_axes);
        if (view != null)
        {
            // The filter reads _showHiddenAxes when it is evaluated, so Refresh is needed after
            // the flag or IsHidden changes.
            view.Filter = o => o is AxisVm avm && (_showHiddenAxes || !avm.IsHidden);
            view.Refresh();
        }
    }

    // Name the axis for every profile that has no name of its own for it.
    private void AxisRename_Click(object sender, RoutedEventArgs e)
    {
        var vm = (sender as MenuItem)?.DataContext as AxisVm;
        if (vm == null) return;

        // The dialog is prefilled only with the shared name the device itself holds, never an
        // inherited or profile name.
        var currentName = InputNameStore.HasOwnAxisName(_nameKey, vm.SourceIndex)
            ? InputNameStore.GetAxisName(_nameKey, _nameModelKey, vm.SourceIndex) ?? "" : "";

        var dlg = new TextPromptDialog
        {
            Owner = Window.GetWindow(this),
            Title = _profileId != Guid.Empty ? $"Name axis {vm.Label} on every profile" : $"Name {vm.Label}",
            Prompt = $"Name for axis {vm.Label} on {_deviceName}. " +
                     "Shows in every profile that has no name of its own for it. Leave empty to clear.",
            InputText = currentName
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        InputNameStore.SetAxisName(_nameKey, _deviceName, _nameModelKey, vm.SourceIndex, dlg.InputText);
        // Re-read with the profile id, so a profile-specific name still takes precedence on
        // screen.
        vm.CustomName = InputNameStore.GetAxisName(_nameKey, _nameModelKey, vm.SourceIndex, _profileId);
    }

    // Per-profile rename; without a profile this falls back to the shared rename.
    private void AxisRenameProfile_Click(object sender, RoutedEventArgs e)
    {
        var vm = (sender as MenuItem)?.DataContext as AxisVm;
        if (vm == null) return;

        if (_profileId == Guid.Empty) { AxisRename_Click(sender, e); return; }

        var dlg = new TextPromptDialog
        {
            Owner = Window.GetWindow(this),
            Title = $"Name axis {vm.Label}",
            Prompt = $"Name for axis {vm.Label} on {_deviceName} in this profile " +
                     $"(and profiles that inherit from it). " +
                     $"Other profiles keep their own names. Leave empty to clear.",
            InputText = InputNameStore.HasProfileAxisName(_profileId, _nameKey, vm.SourceIndex)
                ? vm.CustomName ?? "" : ""
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        InputNameStore.SetProfileAxisName(_profileId, _nameKey, _deviceName, _nameModelKey, vm.SourceIndex, dlg.InputText);
        vm.CustomName = InputNameStore.GetAxisName(_nameKey, _nameModelKey, vm.SourceIndex, _profileId);
    }

    // Clear the custom name: the profile's own name if it has one, otherwise the shared name.
    private void AxisClearName_Click(object sender, RoutedEventArgs e)
    {
        var vm = (sender as MenuItem)?.DataContext as AxisVm;
        if (vm == null) return;

        // A profile's own name is cleared first. The shared name is cleared only when the profile
        // has none of its own.
        if (_profileId != Guid.Empty && InputNameStore.HasProfileAxisName(_profileId, _nameKey, vm.SourceIndex))
            InputNameStore.SetProfileAxisName(_profileId, _nameKey, _deviceName, _nameModelKey, vm.SourceIndex, null);
        else
            InputNameStore.SetAxisName(_nameKey, _deviceName, _nameModelKey, vm.SourceIndex, null);

        vm.CustomName = InputNameStore.GetAxisName(_nameKey, _nameModelKey, vm.SourceIndex, _profileId);
    }

    private void AxisHide_Click(object sender, RoutedEventArgs e)
    {
        var vm = (sender as System.Windows.Controls.MenuItem)?.DataContext as AxisVm;
        if (vm != null)
        {
            // The store, the view model and the local set are all updated, so the filter and a
            // later rebuild agree.
            _axisVisStore.HideAxis(_deviceName, vm.Label);
            vm.IsHidden = true;
            _hiddenAxes.Add(vm.Label);
            RefreshAxisVisibility();
        }
    }

    private void AxisUnhide_Click(object sender, RoutedEventArgs e)
    {
        var vm = (sender as System.Windows.Controls.MenuItem)?.DataContext as AxisVm;
        if (vm != null)
        {
            _axisVisStore.UnhideAxis(_deviceName, vm.Label);
            vm.IsHidden = false;
            _hiddenAxes.Remove(vm.Label);
            RefreshAxisVisibility();
        }
    }

    private void ShowHiddenAxes_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb)
            ShowHiddenAxes = cb.IsChecked ?? false;
    }

    private void ApplyOrderFromStore()
    {
        // Load saved order
        var savedOrder = _axisOrderStore.LoadOrder(_deviceName);
        // For example, saved [Y, X] with current axes [X, Y, Z] gives [Y, X, Z]. Saved labels that
        // no longer exist are skipped, and axes not in the saved order are appended in their
        // current order. An empty or missing saved order leaves the list as is.
        if (savedOrder != null && savedOrder.Length > 0)
        {
            // Create a dictionary for fast lookup
            var axisDict = _axes.ToDictionary(a => a.Label, a => a);
            var orderedList = new List<AxisVm>(_axes.Count);
            
            // Add axes in saved order (if they still exist)
            foreach (var label in savedOrder)
            {
                if (axisDict.TryGetValue(label, out var axis))
                {
                    orderedList.Add(axis);
                }
            }
            
            // Add any new axes that weren't in the saved order
            foreach (var ax in _axes)
            {
                if (!orderedList.Contains(ax))
                {
                    orderedList.Add(ax);
                }
            }
            
            // Update the axes list
            _axes.Clear();
            foreach (var ax in orderedList)
            {
                _axes.Add(ax);
            }
        }
    }

    private static bool IsWinWingFcu(HardwareId hardwareId)
    {
        if (hardwareId == null) return false;
        return hardwareId.VendorId == 0x4098 && hardwareId.ProductId == 0xBA01;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Forced-interval rendering throttle at 16ms (60 fps) so bar-graph axis updates
        // are smooth on joystick/throttle axes. Polling rate is unchanged; this only
        // controls how often we copy latest input → UI.
        if (e is RenderingEventArgs re)
        {
            // Only RenderingEventArgs carry a frame time. Any other args skip the throttle and
            // render every call.
            if ((re.RenderingTime - _lastRenderTime).TotalMilliseconds < 16)
                return; // Skip this frame (within throttle window)
            _lastRenderTime = re.RenderingTime;
        }
        TickRender();
    }

    // Source indexes that have given a negative reading: such an axis is signed 16-bit.
    private readonly HashSet<int> _signedAxes = new HashSet<int>();

    private void TickRender()
    {
        if (!Volatile.Read(ref _deviceResponsive))
        {
            StatusText.Text = "No data.";
            return;
        }

        // One snapshot is read per frame, so every bar in this pass uses the same published array.
        var axesNow = Volatile.Read(ref _latestAxes); // normalized 0-65535
        if (axesNow == null) return;

        // Update axis bars from latest
        foreach (var vm in _axes)
        {
            double percent = 0;
            int s = vm.SourceIndex;
            
            // Guard: only access if index is valid for current device
            if (s >= 0 && s < axesNow.Length)
            {
                int raw = axesNow[s];
                // The Max != Min check prevents a division by zero. A degenerate calibration falls
                // through to raw scaling.
                if (_calCache.TryGetValue(s, out var cal) && (cal.Max != cal.Min))
                {
                    // Maps the calibrated range onto 0-100. For example, Min 1000, Max 64000 and
                    // raw 32500 give 31500 * 100 / 63000 = 50%. Inverting gives 100 - p, and the
                    // result is then clamped.
                    percent = (raw - cal.Min) * 100.0 / (cal.Max - cal.Min);
                    if (cal.Invert) percent = 100.0 - percent;
                    if (percent < 0) percent = 0; if (percent > 100) percent = 100;
                }
                else
                {
                    // Once an axis has given a negative value, its values are read as signed 16-bit
                    // and shifted by 32768. For example, -16384 gives 16384 * 100 / 65535, about 25%.
                    // Until then values are read as 0-65535, so 32768 is about 50%.
                    if (raw < 0) _signedAxes.Add(s);
                    if (_signedAxes.Contains(s))
                    {
                        var ci = Math.Clamp(raw, -32768, 32767);
                        percent = (ci + 32768) * (100.0 / 65535.0);
                    }
                    else
                    {
                        var ci = Math.Clamp(raw, 0, 65535);
                        percent = ci * (100.0 / 65535.0);
                    }
                }
            }
            else if (s >= axesNow.Length)
            {
                // Source index out of bounds for current device - skip (log once, not 30×/sec).
                // Keyed by label:sourceIndex so the same fault isn't re-logged on every tick.
                var axisKey = $"{vm.Label}:{s}";
                // HashSet.Add returns false for a key already present, so each label:index pair
                // warns only once for the life of the set.
                if (_warnedAxisOverflow.Add(axisKey))
                {
                    App.Logger?.LogWarning("DeviceConfig", "DC-010",
                        $"Axis {vm.Label} SourceIndex {s} exceeds device axes count {axesNow.Length} (will not repeat)");
                }
            }

            // Applied after the calibration invert, so setting both restores the original
            // direction. An axis with an invalid index stays at 0, or 100 when inverted.
            if (vm.BindingInvert) percent = 100.0 - percent;
            vm.SetPercent(percent);
        }
    }

    // Polling tick: refresh inputs and run bound actions on button edges
    private void TickPoll()
    {
        // Adding half a sector (2250) before the integer division gives each of the eight
        // directions a ±22.5° band. For example, 2000 gives 4250/4500 = 0 (up), 6000 gives
        // 8250/4500 = 1 (right), and 33750 gives 36000/4500 = 8, which %8 wraps back to 0 (up).
        static int Dir8FromPov(int ang)
        {
            if (ang < 0) return -1; // neutral
            // HID POV: 0=Up, 4500=Right, 9000=Down, 13500=Left (degrees*100)
            // Compute nearest 8-way index: idx = round(ang / 4500) % 8
            return ((ang + 2250) / 4500) % 8;
        }

        if (_reader is null) return;

        // While the device is unresponsive, no edges are processed. _prevButtons keeps the last
        // known state, so held keys are not released here.
        if (!Volatile.Read(ref _deviceResponsive))
        {
            StatusText.Text = "No data.";
            return;
        }

        var buttonsNow = Volatile.Read(ref _latestButtons);
        var povsNow = Volatile.Read(ref _latestPovs);

        // Consume per-button press counts accumulated since the last tick so presses
        // shorter than the poll interval are not missed.
        if (_reader != null)
        {
            // Reallocated only when the button count changes, so the steady state allocates
            // nothing per tick.
            if (_burstsScratch.Length != _reader.ButtonCount)
                _burstsScratch = new int[_reader.ButtonCount];
            _reader.ConsumeButtonBursts(_burstsScratch);
        }

        // Compose a unified list of button indices: all hardware buttons first, then POV directions
        int physCount = _reader?.ButtonCount ?? buttonsNow?.Length ?? 0;
        // WinWing FCU: physical button bank is 0-31 (32 buttons); clamp to keep indices aligned with UI/config.
        if (IsWinWingFcu(_reader?.HardwareId))
        {
            // Indices above 31 are dropped for this device, keeping slot numbers aligned with the
            // 32-button layout.
            physCount = Math.Min(physCount, 32);
        }
        // Defaults to 4, then gets clamped to the POV array actually reported. A reader without a
        // PovCount property, or one that throws while reading it, therefore never yields more POVs
        // than povsNow holds.
        int povCount = 4;
        // try to read PovCount if property exists (avoid direct dependency to reflect newer code)
        try
        {
            if (_reader is { } reader)
            {
                var prop = reader.GetType().GetProperty("PovCount");
                if (prop != null)
                {
                    object? pv = prop.GetValue(reader);
                    if (pv is int pi) povCount = Math.Max(0, Math.Min(4, pi));
                }
            }
        }
        catch { povCount = 4; }

        // Clamp to the number of POVs actually reported.
        povCount = Math.Max(0, Math.Min(povCount, povsNow?.Length ?? 0));

        bool NowForIndex(int idx)
        {
            if (idx < physCount)
            {
                // Refresh the cached encoder-button set at most twice a second.
                long now = Stopwatch.GetTimestamp();
                // Stopwatch.Frequency / 2 is half a second in ticks. The set is rebuilt from
                // scratch each time, so an encoder flag that is removed drops out within about 0.5
                // s.
                if (now - _lastEncoderCacheRefresh > Stopwatch.Frequency / 2)
                {
                    _confirmedEncoders.Clear();
                    string encoderDeviceId = _storeDeviceId.ToString();
                    for (int j = 0; j < physCount; j++)
                    {
                        if (EncoderManager.Instance.IsEncoderButton(encoderDeviceId, j))
                            _confirmedEncoders.Add(j);
                    }
                    _lastEncoderCacheRefresh = now;
                }

                // Suppress confirmed encoder buttons that read as suspect-held.
                if (_confirmedEncoders.Contains(idx) && _reader is not null && _reader.IsButtonSuspectHeld(idx))
                    return false;
                if (buttonsNow is null) return false;
                bool current = buttonsNow[idx];
                // A press that started and ended between snapshots still counts.
                bool burst = (idx < _burstsScratch.Length && _burstsScratch[idx] > 0);
                return current || burst;
            }
            // Indices past the physical buttons are POV directions, eight per POV. For example,
            // with physCount 32, index 45 gives k = 13, which is POV 1, direction 5.
            int k = idx - physCount;
            if (povCount == 0 || povsNow is null) return false;
            int po = k / 8; // 0..3
            int di = k % 8; // 0..7
            if (po < 0 || po >= povCount) return false;
            int dir = Dir8FromPov(povsNow[po]);
            return dir == di;
        }

        // Slot layout is all physical buttons first, then 8 slots per POV. For example, 32 buttons
        // and 2 POVs give 48 slots, with slots 32-39 for POV 0 and 40-47 for POV 1.
        int total = physCount + povCount * 8;
        // Grow list if this composite device exposes more buttons than default 32
        EnsureButtonSlots(total);

        // Edge detection + execution for all indices we know about
        for (int i = 0; i < _buttonSlots; i++)
        {
            // Slots at or beyond total read as released. If the button count shrinks, a slot still
            // marked pressed gets a falling edge and releases its key or action.
            bool now = (i < total) && NowForIndex(i);
            bool was = (i < _prevButtons.Length) && _prevButtons[i];

            // The binding is only looked up on an edge or while held, so idle slots cost no store
            // access.
            var binding = (now || was) ? LoadBindingWithInheritance(i) : null;

            // Hold action
            ButtonBindingStore.ActionSpec? holdAction = binding?.Hold;
            // A missing binding or a repeat under 10 ms falls back to 50 ms.
            int holdRepeatMs = binding?.HoldRepeatMs >= 10
                ? binding.HoldRepeatMs
                : 50;
            if (IsEmptyAction(holdAction)) holdAction = null;
            // Converts milliseconds to Stopwatch ticks. For example, 50 ms at a frequency of
            // 10,000,000 is 500,000 ticks.
            long holdIntervalTicks = (long)(holdRepeatMs * (double)Stopwatch.Frequency / 1000.0);

            // Detect keyboard chord main key.
            string? heldKbChord = null;
            bool isKbShortPress = false;  // flag for keyboard short-press (no hold phase)
            if (ServiceGate.IsRunning)
            {
                // check hold action first for main key
                if (holdAction != null && holdAction.Kind == ButtonBindingStore.ActionKind.Keyboard
                    && !string.IsNullOrWhiteSpace(holdAction.KeyboardChord))
                {
                    heldKbChord = holdAction.KeyboardChord;
                }
                else if (holdAction == null && binding != null && binding.Short?.Kind == ButtonBindingStore.ActionKind.Keyboard
                    && !string.IsNullOrWhiteSpace(binding.Short.KeyboardChord))
                {
                    // No hold action but keyboard short: send once (no repeat)
                    heldKbChord = binding.Short.KeyboardChord;
                    isKbShortPress = true;
                }
            }

            if (now != was)
            {
                if (now)
                {
                    _pressStartTicks[i] = Stopwatch.GetTimestamp();
                    _longFired[i] = false;
                    if (ServiceGate.IsRunning)
                    {
                        if (heldKbChord != null)
                        {
                            if (isKbShortPress)
                            {
                                // No hold action: send once, no held state
                                // Skip when a headless service is actuating – one
                                // actuator per input event.
                                if (!ServiceGate.IsRunning)
                                    KeyboardSender.SendChord(heldKbChord);
                                _heldKeyboardChord[i] = null;  // Don't track for repeat
                                // long.MaxValue means no repeat is ever due for this press.
                                _nextRepeatTicks[i] = long.MaxValue;
                            }
                            else
                            {
                                // Has hold action: PRESS the main key physically (down-only)
                                if (!ServiceGate.IsRunning)
                                    KeyboardSender.PressChord(heldKbChord);
                                _heldKeyboardChord[i] = heldKbChord;
                                _nextRepeatTicks[i] = _pressStartTicks[i] + holdIntervalTicks;
                            }
                            // Remembered until the falling edge, so a keyboard Short sent on the
                            // press is not executed a second time on release.
                            _suppressShortOnRelease[i] = isKbShortPress;
                        }
                        else
                        {
                            _nextRepeatTicks[i] = long.MaxValue;
                        }
                    }
                    else
                    {
                        _nextRepeatTicks[i] = (holdAction != null && holdAction.Kind != ButtonBindingStore.ActionKind.Keyboard)
                            ? _pressStartTicks[i] + holdIntervalTicks
                            : long.MaxValue;
                    }
                }
                else
                {
                    // FALLING EDGE: Release key/action
                    // Release keyboard chord key
                    if (!ServiceGate.IsRunning && _heldKeyboardChord[i] != null)
                    {
                        KeyboardSender.ReleaseChord(_heldKeyboardChord[i]);
                        // Cleared after release so the chord is released only once.
                        _heldKeyboardChord[i] = null;
                    }
                    else
                    {
                        // Non-keyboard: fire EndHold
                        if (!ServiceGate.IsRunning && holdAction != null)
                        {
                            ActionExecutor.EndHold(holdAction);
                        }
                    }

                    // Fire Short on release unless a long press fired or it was
                    // suppressed, then fire Release.
                    if (!ServiceGate.IsRunning && binding != null)
                    {
                        // Short is skipped after a long press, or when the keyboard short chord
                        // was already sent on the press. Release fires on every release either
                        // way.
                        if (!_longFired[i] && !_suppressShortOnRelease[i] && binding.Short != null)
                            ActionExecutor.Execute(binding.Short);
                        if (binding.Release != null)
                            ActionExecutor.Execute(binding.Release);
                    }

                    _suppressShortOnRelease[i] = false;
                    _nextRepeatTicks[i] = long.MaxValue;
                }
                // Previous state changes only on an edge. A held or idle slot keeps its value, so
                // the next tick still compares against the last change.
                _prevButtons[i] = now;
            }
            else if (now)
            {
                // HELD: Handle repeat (key auto-repeat + button action repeat) and long-press
                long tunow = Stopwatch.GetTimestamp();

                // Auto-repeat keyboard main key if scheduled
                if (tunow >= _nextRepeatTicks[i])
                {
                    if (_heldKeyboardChord[i] != null)
                    {
                        if (LocalPreviewSends)
                            KeyboardSender.BumpMainKey(_heldKeyboardChord[i]);
                        _nextRepeatTicks[i] = tunow + holdIntervalTicks;
                    }
                    else if (!ServiceGate.IsRunning && holdAction != null)
                    {
                        // Repeat button action bump
                        ActionExecutor.BumpHold(holdAction);
                        _nextRepeatTicks[i] = tunow + holdIntervalTicks;
                    }
                }

                // A press held for 1000 ms fires Long once. _longFired stays set until the next
                // rising edge resets it, and it also stops Short from firing on release. A start
                // tick of 0 means no press has been recorded for this slot.
                if (!_longFired[i] && _pressStartTicks[i] != 0
                    && ((tunow - _pressStartTicks[i]) * 1000.0 / Stopwatch.Frequency) >= 1000.0)
                {
                    if (!ServiceGate.IsRunning)
                    {
                        // Long fires independently of Hold.
                        if (binding?.Long != null)
                            ActionExecutor.Execute(binding.Long);
                    }
                    _longFired[i] = true;
                }
            }

            // Reflect current physical button state onto hardware-mapped button panels
            if (i < ButtonsPanel.Children.Count)
            {
                if (ButtonsPanel.Children[i] is ToggleButton tb)
                    tb.IsChecked = now;
            }
        }

        // Refresh a bounded round-robin slice of the button-binding visuals each tick
        // (up to 8 slots) instead of walking every slot.
        int rows = Math.Min(_buttonSlots, ButtonsPanel.Children.Count);
        // Refreshes at most 8 binding visuals per tick, round-robin. For example, 48 rows are
        // fully swept every 6 ticks.
        const int SlicePerTick = 8;
        int slice = Math.Min(rows, SlicePerTick);
        for (int k = 0; k < slice; k++)
        {
            // The index wraps before use, which also covers the row count shrinking below the
            // saved sweep position.
            if (_visualSweepIndex >= rows) _visualSweepIndex = 0;
            int vslot = _visualSweepIndex++;
            if (ButtonsPanel.Children[vslot] is System.Windows.Controls.Primitives.ToggleButton tbv)
                RefreshButtonBindingVisual(tbv, vslot);
        }
    }

    private void BtnAxisBind_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var vm = (sender as System.Windows.Controls.Button)?.Tag as AxisVm;
        if (vm == null) return;

        var dlg = new AxisBindDialog(_deviceId, _storeDeviceId, vm.SourceIndex, vm.Label, _deviceName, _inheritanceScopedIds) { Owner = Window.GetWindow(this) };
        if (vm.HasCustomName) dlg.TitleText.Text = $"{_deviceName} — {vm.CustomName} (Axis {vm.Label})";
        // Calibration and the row are reloaded only when the dialog returns true.
        if (dlg.ShowDialog() == true)
        {
            // Reload this axis's calibration and refresh its row.
            var allCal = _calStore.Load(_deviceId);
            var thisCal = allCal.FirstOrDefault(c => c.SourceIndex == vm.SourceIndex);
            RefreshAxisRow(vm, thisCal);
        }
    }

    /// <summary>
    /// Rebind a single axis row: re-read its persisted binding, refresh the binding info
    /// shown for it and its clear-menu header.
    /// </summary>
    private void RefreshAxisRow(AxisVm vm, CalibrationStore.AxisCal cal)
    {
        // Read the axis's own row on the store id. An explicitly cleared axis counts as
        // unbound; it is shown as inherited when the inherited fallback has a binding.
        var axisOwn = _axisStore.Load(_storeDeviceId, vm.SourceIndex);
        bool cleared = axisOwn is { Cleared: true };
        var own = cleared ? null : axisOwn;
        var inherited = LoadInheritedAxisBindingOnly(vm.SourceIndex);
        // Precedence is own binding first, then inherited unless an explicit clear exists.
        // isOverride is true exactly when the shown binding is the inherited one.
        // isInheritedDisplay marks a clear that hides an existing inherited binding.
        var bindingNow = own ?? (cleared ? null : inherited);
        bool isOverride = own == null && bindingNow != null;
        bool isInheritedDisplay = cleared && inherited != null;
        vm.SetBindingInfo(bindingNow, cal, isOverride, isInheritedDisplay);

        // Update the axis's clear-menu header.
        vm.ClearMenuHeader = GetAxisClearHeader(vm.SourceIndex);
    }

    }
}
