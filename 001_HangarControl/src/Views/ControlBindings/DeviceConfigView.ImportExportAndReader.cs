/*
 * Handles exporting and importing a device's binding configuration, and starts live input reading
 * for the selected device. Export builds a chain of the device's store ID plus its
 * inheritance-scoped IDs, counts mapped buttons and axes across that chain for a metadata dialog,
 * then saves the effective result to a .hcdevice file. Import offers either a binding-script
 * dialog or a .hcdevice file that replaces the device's stored bindings, and both paths repaint
 * button and axis visuals afterwards. StartReader picks a keyboard path, which adds button slots
 * as keys are first pressed and stores them, or a DirectInput path, which opens a reader and runs
 * a background poll loop. That loop publishes the latest axis, button and POV arrays and a
 * responsiveness flag to the rest of the class through Volatile reads and writes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView : UserControl
    {
        /// <summary>
        /// Counts buttons as distinct ButtonIndex values across every scope in the chain, so a
        /// button bound in both device and profile scope counts once. It then asks for a
        /// description, looks up the vendor and product IDs, and saves the effective export. Any
        /// exception is shown in an error box instead of escaping the click handler.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create inheritance chain: device ID + profile ID (if applicable)
                var inheritanceChain = new[] { _storeDeviceId }.Concat(_inheritanceScopedIds).ToArray();

                // Count total bindings in the entire inheritance chain
                int buttonCount = inheritanceChain
                    .SelectMany(id => _bindingStore.LoadAll(id))
                    .Select(b => b.ButtonIndex)
                    .Distinct()
                    .Count();

                // Checks axis indexes 0 to 15, counting an axis once if any scope has a mapping
                // for it. For example, axis 2 mapped in both device and profile scope plus axis 5
                // mapped only in profile scope gives a count of 2.
                int axisCount = 0;
                for (int i = 0; i < 16; i++)
                {
                    // Check if axis is mapped in any scope
                    if (inheritanceChain.Any(id => _axisStore.Load(id, i) != null))
                        axisCount++;
                }

                // Show metadata dialog
                var metadataDialog = new DeviceExportDialog(_deviceName, buttonCount, axisCount)
                {
                    Owner = Window.GetWindow(this)
                };

                // A cancelled or dismissed metadata dialog returns false or null, which exits
                // before any hardware lookup or file write.
                if (metadataDialog.ShowDialog() != true)
                    return; // User cancelled

                // Get hardware identification if available
                int? vendorId = null;
                int? productId = null;
                // Searches the enumerated DirectInput devices for the instance GUID _deviceId. The
                // using block disposes the enumerator once the lookup finishes.
                using (var enumerator = new DirectInputEnumerator())
                {
                    // FirstOrDefault yields null when no enumerated device matches. The
                    // null-conditional check below handles that case, so both IDs stay null and
                    // are passed to the export unchanged.
                    var deviceInfo = enumerator.Enumerate().FirstOrDefault(d => d.InstanceGuid == _deviceId);
                    if (deviceInfo?.HardwareId != null)
                    {
                        vendorId = deviceInfo.HardwareId.VendorId;
                        productId = deviceInfo.HardwareId.ProductId;
                    }
                }

                // Export the device configuration with effective inheritance logic
                var exportData = _exportService.ExportDirectInputDeviceEffective(
                    inheritanceChain,
                    _deviceName,
                    _deviceName,
                    vendorId,
                    productId
                );

                // Add metadata
                exportData.UserDescription = metadataDialog.UserDescription;

                // Show save dialog
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export Device Configuration",
                    Filter = "HangarControl Device Config (*.hcdevice)|*.hcdevice|All Files (*.*)|*.*",
                    FileName = _exportService.GetSuggestedFilename(_deviceName, metadataDialog.UserDescription),
                    DefaultExt = ".hcdevice"
                };

                // The file is written only if the save dialog is confirmed. Cancelling here drops
                // exportData without any message.
                if (dialog.ShowDialog() == true)
                {
                    // If SaveToFile throws, the catch below reports it and the success box is
                    // never shown.
                    _exportService.SaveToFile(exportData, dialog.FileName);
                    CustomMessageBox.Show(
                        Window.GetWindow(this),
                        $"Device configuration exported successfully!\n\nFile: {System.IO.Path.GetFileName(dialog.FileName)}",
                        "Export Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // The error box shows only ex.Message, so inner exception details are not
                // displayed.
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    $"Failed to export device configuration:\n\n{ex.Message}",
                    "Export Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens a themed context menu under the clicked control instead of importing directly.
        /// Each of its two items runs the matching import method when clicked.
        /// </summary>
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // Builds one themed, non-focusable menu item whose Click handler ignores its arguments
            // and runs the supplied action.
            static MenuItem Item(string header, Action run)
            {
                var mi = new MenuItem
                {
                    Header = header,
                    Foreground = HangarControl.Helpers.ThemePalette.Fg(220),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Focusable = false,
                };
                mi.Click += (_, __) => run();
                return mi;
            }

            var menu = new ContextMenu
            {
                SnapsToDevicePixels = true,
                Background = HangarControl.Helpers.ThemePalette.Bg(28, 28, 28),
                BorderBrush = HangarControl.Helpers.ThemePalette.Line(64, 64, 64),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
            };
            menu.Items.Add(Item("Shared Device File (.hcdevice)…", ImportDeviceFile));
            menu.Items.Add(Item("Import Script…", ImportBindingScript));

            // When the sender is a FrameworkElement, the menu is anchored below it. Otherwise the
            // menu keeps WPF's default ContextMenu placement.
            if (sender is FrameworkElement fe)
            {
                menu.PlacementTarget = fe;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            }
            // The menu is shown by setting IsOpen and is never assigned to any element's
            // ContextMenu property, so a new menu exists only for each click.
            menu.IsOpen = true;
        }

        /// <summary>
        /// Looks up the current profile's display name, shows the binding-script dialog modally,
        /// then repaints every button and axis visual.
        /// </summary>
        private void ImportBindingScript()
        {
            // The name lookup is best-effort. If the profile store fails to load or no profile
            // matches _profileId, the name stays empty and the dialog still opens.
            string profileName = "";
            try
            {
                var store = new HangarControl.Services.ProfileStore();
                profileName = store.Load().Profiles
                    .FirstOrDefault(p => p.Id == _profileId)?.Name ?? "";
            }
            catch { }
            try
            {
                var dlg = new BindingScriptDialog(_profileId, profileName)
                {
                    Owner = Window.GetWindow(this)
                };
                // The dialog's result is not checked, so visuals are repainted whether or not the
                // script changed anything.
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    $"Could not open Import Script:\n\n{ex.Message}",
                    "Import Script",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Returning here skips the repaint, because the dialog never ran.
                return;
            }
            // Claim set/toggle targets and per-direction mappings may have changed —
            // repaint button slots' claim badges/tints and axis cards.
            RefreshAllButtonBindingVisuals();
            RefreshAllAxisBindingVisuals();
        }

        /// <summary>
        /// Runs these steps in order: pick a file, load it, check the device type, confirm through
        /// the compatibility dialog, import into _storeDeviceId with clearExisting set to true,
        /// then repaint. Any exception, including a file that fails to load, ends in the error box.
        /// </summary>
        private void ImportDeviceFile()
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Import Device Configuration",
                    Filter = "HangarControl Device Config (*.hcdevice)|*.hcdevice|All Files (*.*)|*.*",
                    DefaultExt = ".hcdevice"
                };

                // Cancelling the file picker leaves everything untouched.
                if (dialog.ShowDialog() != true)
                    return;

                // Load and validate the exported data
                var exportData = _exportService.LoadFromFile(dialog.FileName);

                // Validate device type
                if (exportData.DeviceType != DeviceExportService.DeviceType.Joystick)
                {
                    // Only exports whose DeviceType is Joystick are accepted. Any other type gets
                    // a warning before any store is written.
                    CustomMessageBox.Show(Window.GetWindow(this), "This file contains a non-DirectInput device configuration and cannot be imported to a DirectInput device.", "Invalid Device Type", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Show compatibility dialog with device info
                var importDialog = new DeviceImportDialog(exportData, _deviceName)
                {
                    Owner = Window.GetWindow(this)
                };

                // This dialog is the last point to back out. The import that follows passes
                // clearExisting set to true for this device's store ID.
                if (importDialog.ShowDialog() != true)
                    return;

                // Import the configuration
                _exportService.ImportDirectInputDevice(exportData, _storeDeviceId, clearExisting: true);

                // Refresh display
                RefreshAllButtonBindingVisuals();
                // Button and axis visuals are both repainted, because the import can change either
                // kind of binding.
                RefreshAllAxisBindingVisuals();

                // The success message appears only after the import and both repaints finish
                // without throwing.
                CustomMessageBox.Show(Window.GetWindow(this), "Device configuration imported successfully!", "Import Successful", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    $"Failed to import device configuration:\n\n{ex.Message}",
                    "Import Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns at once if a reader or keyboard device is already active, so repeated calls
        /// never open a second reader or poll loop.
        /// </summary>
        private void StartReader()
        {
            if (_reader != null || _keyboardDevice != null) return;

            // Check if this is a keyboard device
            _isKeyboardDevice = _deviceName.Contains("Keyboard", StringComparison.OrdinalIgnoreCase) || 
                                _deviceName.Contains("HID Keyboard", StringComparison.OrdinalIgnoreCase);

            // The device is classified by name alone: any name containing "Keyboard", in any
            // letter case, takes the keyboard path and never creates a DirectInput reader.
            if (_isKeyboardDevice)
            {
                StartKeyboardDevice();
                return;
            }

            try
            {
                // If construction throws, _reader is left null, so the guard at the top lets a
                // later call try again.
                _reader = new DirectInputReader(_deviceId);
            }
            catch (Exception ex)
            {
                _reader = null;
                StatusText.Text = "Failed to start the device reader for this device.";
                App.Logger?.LogError("DeviceConfig", "DC-000", $"Failed to construct reader for {_deviceName}", ex);
                return;
            }

            var window = Window.GetWindow(this);
            // If the view is not hosted in a window yet, IntPtr.Zero is passed to TryOpen as the
            // window handle.
            IntPtr hwnd = window != null ? new System.Windows.Interop.WindowInteropHelper(window).Handle : IntPtr.Zero;
            // On failure the reader is disposed and cleared, so the start guard does not treat the
            // device as running. The reader's own error text is shown when it gives one.
            if (!_reader.TryOpen(hwnd, out var error))
            {
                _reader.Dispose();
                _reader = null;
                StatusText.Text = error ?? "Failed to open device.";
                App.Logger?.LogError("DeviceConfig", "DC-001", $"Failed to open device {_deviceName}: {error}");
                return;
            }

            // Resets the slot count and every per-button timing and state array to empty. This
            // keeps no press timing or held state from before this start in the slots created
            // below.
            ButtonsPanel.Children.Clear();
            _buttonSlots = 0;
            _prevButtons = Array.Empty<bool>();
            _pressStartTicks = Array.Empty<long>();
            _longFired = Array.Empty<bool>();
            _nextRepeatTicks = Array.Empty<long>();

            // Pre-size the button slots from the reader's reported button count;
            // the FCU is capped at 32 slots.
            int buttonSlots = _reader.ButtonCount;
            // When the hardware-ID check on this line matches, the slot count is capped at 32. A
            // reader reporting 40 buttons then shows 32 slots, while one reporting 24 keeps all
            // 24.
            if (IsWinWingFcu(_reader.HardwareId)) buttonSlots = Math.Min(buttonSlots, 32);
            EnsureButtonSlots(buttonSlots);

            StatusText.Text = "Reading…";

            RebuildAxisList();
            ApplyOrderFromStore();
            RefreshAllAxisBindingVisuals();
            LoadAndDisplayEncoders();

            // Creating the token source and task under _pollLock makes them one step for any other
            // code that takes the same lock. readerLocal ties the loop to this reader instance
            // even if _reader is reassigned later. The responsive flag is set true before the
            // first poll runs.
            lock (_pollLock)
            {
                _pollCts = new CancellationTokenSource();
                var token = _pollCts.Token;
                var readerLocal = _reader;
                Volatile.Write(ref _deviceResponsive, true);
                _pollTask = Task.Run(() => PollLoopAsync(readerLocal, token), token);
            }

            // _renderHooked ensures the Rendering handler is attached only once. Repeated starts
            // would otherwise add it again and run OnRendering several times per frame.
            if (!_renderHooked)
            {
                System.Windows.Media.CompositionTarget.Rendering += OnRendering;
                _renderHooked = true;
            }

            // If _timer is null, this does nothing.
            _timer?.Start();
        }

        /// <summary>
        /// Opens the first keyboard the provider enumerates, without matching it to _deviceId. The
        /// input handler is attached before Start is called, then the button panel is reset and
        /// previously discovered keys are restored.
        /// </summary>
        private void StartKeyboardDevice()
        {
            try
            {
                App.Logger?.LogVerbose("DeviceConfig", "DC-KB-001", $"Starting keyboard device: {_deviceName}");
                var kbProvider = new HangarControl.Devices.Keyboard.KeyboardProvider();
                var deviceDescriptor = kbProvider.Enumerate().FirstOrDefault();
                
                if (deviceDescriptor == null)
                {
                    // With no keyboard found, _keyboardDevice stays null, so the StartReader guard
                    // lets a later call try again.
                    StatusText.Text = "Keyboard not found.";
                    return;
                }

                _keyboardDevice = kbProvider.OpenInput(deviceDescriptor);
                // OpenInput returning null is handled the same way as no keyboard found, leaving
                // nothing subscribed.
                if (_keyboardDevice == null)
                {
                    StatusText.Text = "Failed to open keyboard.";
                    return;
                }

                _keyboardDevice.Input += OnKeyboardInput;
                _keyboardDevice.Start();

                // Clear UI and setup for discovered keys
                ButtonsPanel.Children.Clear();
                // Clears the slot counter and the set of created keys, so
                // LoadDiscoveredKeyboardKeys and later key presses rebuild the panel from nothing.
                _buttonSlots = 0;
                _keyboardKeysCreated.Clear();

                // Keyboards don't have axes - clear any existing axis UI
                _axes.Clear();

                // Load previously discovered keys
                LoadDiscoveredKeyboardKeys();

                StatusText.Text = "Press any key to bind it...";
                App.Logger?.LogVerbose("DeviceConfig", "DC-KB-002", "Keyboard device started successfully");
            }
            catch (Exception ex)
            {
                StatusText.Text = "Failed to start keyboard.";
                App.Logger?.LogError("DeviceConfig", "DC-KB-ERROR", $"Failed to start keyboard: {_deviceName}", ex);
            }
        }

        /// <summary>
        /// Load and display previously discovered keyboard keys
        /// </summary>
        private void LoadDiscoveredKeyboardKeys()
        {
            // Keys already in _keyboardKeysCreated are skipped, so a key stored twice still
            // produces one button. Any exception is logged, and buttons created before it stay in
            // the panel.
            try
            {
                var discoveredKeys = _discoveredKeysStore.Load(_deviceId);
                App.Logger?.LogVerbose("DeviceConfig", "DC-KB-LOAD", $"Loading {discoveredKeys.Count} previously discovered keyboard key(s)");

                foreach (var keyCode in discoveredKeys)
                {
                    if (!_keyboardKeysCreated.Contains(keyCode))
                    {
                        // Regardless of whether bindings exist, show the key because it was important enough
                        // to discover and record. Users can use the context menu to clear or re-map it.
                        EnsureKeyboardButtonExists(keyCode);
                        // The key is recorded even when EnsureKeyboardButtonExists skips it for
                        // having the name "None", so it is not tried again.
                        _keyboardKeysCreated.Add(keyCode);
                    }
                }

                App.Logger?.LogVerbose("DeviceConfig", "DC-KB-LOADED", $"Created buttons for {_keyboardKeysCreated.Count} keyboard key(s)");
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("DeviceConfig", "DC-KB-LOAD-ERROR", "Failed to load discovered keyboard keys", ex);
            }
        }

        /// <summary>
        /// Keeps only Button events whose control name is "Key_" followed by a number, such as
        /// "Key_65", which gives keyCode 65. Releases are ignored. The remaining work, which
        /// changes UI elements, is posted to the Dispatcher.
        /// </summary>
        private void OnKeyboardInput(object sender, DeviceInputEvent evt)
        {
            if (evt.Kind != "Button") return;
            
            if (!evt.Control.StartsWith("Key_")) return;
            // Substring(4) removes the "Key_" prefix. A suffix that is not an integer, such as
            // "Key_A", is dropped.
            if (!int.TryParse(evt.Control.Substring(4), out int keyCode)) return;

            // Only count button press (value >= 0.5), not release
            if (evt.Value < 0.5) return;

            // Dispatch to UI thread
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The first press of an unseen key creates its slot and saves it with AddKey, so
                // LoadDiscoveredKeyboardKeys brings it back on the next keyboard start.
                try
                {
                    // Check if this is a new keyboard key
                    if (!_keyboardKeysCreated.Contains(keyCode))
                    {
                        // Create a button slot for this new key
                        EnsureKeyboardButtonExists(keyCode);
                        _keyboardKeysCreated.Add(keyCode);

                        // Save to disk so it persists
                        _discoveredKeysStore.AddKey(_deviceId, keyCode);

                        App.Logger?.LogVerbose("DeviceConfig", "DC-KB-DISCOVERED", $"New key discovered and saved: {GetKeyNameFromVirtualKeyCode(keyCode)} (VK: {keyCode})");
                    }

                    // Find and highlight the corresponding button
                    foreach (var child in ButtonsPanel.Children)
                    {
                        // The matching slot is the ToggleButton whose Tag is the boxed integer key
                        // code. Other children, or tags of other types, are skipped.
                        if (child is not ToggleButton btn) continue;
                        if (btn.Tag is not int btnTag) continue;
                        if (btnTag != keyCode) continue;

                        // Briefly highlight to show it was pressed
                        btn.IsChecked = true;
                        // Unchecks the slot after 100 ms. The continuation runs off the UI thread,
                        // so it goes back through the Dispatcher, because WPF controls can only be
                        // changed on their owning thread.
                        System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
                        {
                            Dispatcher.BeginInvoke(new Action(() => btn.IsChecked = false));
                        });

                        App.Logger?.LogVerbose("DeviceConfig", "DC-KB-INPUT", $"Key {btn.Content} (code: {keyCode}) pressed");
                        // Stops at the first matching slot. EnsureKeyboardButtonExists keeps one
                        // slot per key code.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError("DeviceConfig", "DC-KB-INPUT-ERROR", "Error handling keyboard input", ex);
                }
            }));
        }

        /// <summary>
        /// Scans the panel for a slot tagged with keyCode and returns if one exists. Otherwise it
        /// creates a tagged ToggleButton, wires its clear menu and click-to-bind window, and grows
        /// the per-button arrays so keyCode is a valid index.
        /// </summary>
        private void EnsureKeyboardButtonExists(int keyCode)
        {
            // Check if button already exists
            foreach (var child in ButtonsPanel.Children)
            {
                if (child is not ToggleButton existingBtn) continue;
                if (existingBtn.Tag is not int btnTag) continue;
                if (btnTag == keyCode)
                    return; // Button exists
            }

            // Create new button
            var keyName = GetKeyNameFromVirtualKeyCode(keyCode);
            // Keys whose name resolves to "None" get no slot, and the arrays are not grown for
            // them.
            if (keyName == "None") return; // Skip invalid keys
            
            var btn = new ToggleButton
            {
                Content = keyName,
                Tag = keyCode,
                Margin = new Thickness(4),
                Style = (Style)FindResource("ButtonSlotStyle"),
                Focusable = false
            };

            // Add context menu
            var menu = new ContextMenu
            {
                SnapsToDevicePixels = true,
                Background = HangarControl.Helpers.ThemePalette.Bg(28, 28, 28),
                BorderBrush = HangarControl.Helpers.ThemePalette.Line(64, 64, 64),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };
            var mi = new MenuItem
            {
                Header = "Clear all bindings",
                Foreground = HangarControl.Helpers.ThemePalette.Fg(220),
                Background = System.Windows.Media.Brushes.Transparent,
                Focusable = false,
            };
            // Clears the slot and repaints it. If the global runtime is running, both the global
            // and keyboard runtimes are stopped and then restarted for the profile ID captured
            // here.
            mi.Click += (_, __) =>
            {
                ClearButtonSlotSmart(keyCode);
                RefreshButtonBindingVisual(btn, keyCode);

                // Restart the input runtimes if they are running
                if (HangarControl.Services.GlobalInputRuntime.Instance.IsRunning)
                {
                    Guid profileId = _profileId;
                    HangarControl.Services.GlobalInputRuntime.Instance.Stop();
                    HangarControl.Services.Keyboard.KeyboardRuntime.Instance.Stop();
                    // Thread.Sleep blocks the UI thread for 100 ms between stopping and restarting
                    // the runtimes.
                    System.Threading.Thread.Sleep(100);
                    HangarControl.Services.GlobalInputRuntime.Instance.SetActiveProfile(profileId);
                    HangarControl.Services.GlobalInputRuntime.Instance.Start();
                    HangarControl.Services.Keyboard.KeyboardRuntime.Instance.StartForProfile(profileId);
                }
            };
            menu.Items.Add(mi);
            btn.ContextMenu = menu;

            // Set tooltip showing the key name and virtual-key code
            ToolTipService.SetShowDuration(btn, 30000);
            // The tooltip shows the key name and raw virtual-key code. SetShowDuration keeps it
            // visible for 30000 ms.
            btn.ToolTip = $"{keyName} (VK: {keyCode})";
            
            // Refresh bindings display
            RefreshButtonBindingVisual(btn, keyCode);

            // Open unified binding window when clicked
            btn.Click += (_, __) =>
            {
                // Clears other selections and checks this slot while its binding window is open.
                ClearAllButtonSelections();
                btn.IsChecked = true;
                try
                {
                    // Uses the binding stored directly for this device if there is one. Otherwise
                    // it uses an inherited binding, and if neither exists presetConfigs is null.
                    var existing = _bindingStore.Load(_storeDeviceId, keyCode);
                    
                    // No stored binding - fall back to one inherited from Device/Aircraft/Global
                    var sourceBinding = existing ?? LoadBindingWithInheritance(keyCode);
                    var presetConfigs = sourceBinding != null ? BuildUnifiedConfigsFromStore(sourceBinding) : null;
                    
                    var unifiedWindow = new UnifiedBindingWindow(_storeDeviceId, keyCode, _deviceName, presetConfigs)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    
                    unifiedWindow.ShowWindowToggleClaim(_deviceId, keyCode);
                    unifiedWindow.UseVoiceLinkTarget(_storeDeviceId, _profileId, false);
                    unifiedWindow.UseProfileSimulator(_profileId);
                    bool? result = unifiedWindow.ShowDialog();
                    UiStallWatch.Mark("device page: binding window closed (" + _deviceName + ")");

                    // Saves only when the window returned true, reports WasSaved, and has
                    // ResultConfigs. An inherited binding is therefore written to _storeDeviceId
                    // only after an explicit save.
                    if (result == true && unifiedWindow.WasSaved && unifiedWindow.ResultConfigs != null)
                    {
                        // Convert unified configs back to ButtonBinding format
                        var newBinding = BuildStoreBindingFromUnified(keyCode, unifiedWindow.ResultConfigs, existing);
                        _bindingStore.Save(_storeDeviceId, newBinding);
                    }
                }
                finally
                {
                    // The finally block unchecks and repaints the slot even if opening the window
                    // throws, but the exception still leaves the click handler.
                    btn.IsChecked = false;
                    RefreshButtonBindingVisual(btn, keyCode);
                }
            };

            // Update clear header before opening
            btn.ContextMenuOpening += (_, __) =>
            {
                // Unchecks the slot and rebuilds the clear header each time the menu opens, so the
                // text reflects the bindings at that moment.
                btn.IsChecked = false;
                mi.Header = GetButtonClearHeader(keyCode);
            };

            ButtonsPanel.Children.Add(btn);
            // _buttonSlots counts keyboard slots as they are created, not the highest key code.
            _buttonSlots++;

            // Expand polling arrays if needed
            if (keyCode >= _prevButtons.Length)
            {
                // The arrays are indexed directly by virtual-key code, so each is sized to keyCode
                // + 1. For example, keyCode 90 with empty arrays gives length 91. They are resized
                // only when keyCode is at least the length of _prevButtons, and never shrink.
                Array.Resize(ref _prevButtons, keyCode + 1);
                Array.Resize(ref _pressStartTicks, keyCode + 1);
                Array.Resize(ref _longFired, keyCode + 1);
                Array.Resize(ref _nextRepeatTicks, keyCode + 1);
                Array.Resize(ref _heldKeyboardChord, keyCode + 1);
                Array.Resize(ref _suppressShortOnRelease, keyCode + 1);
            }
        }

        /// <summary>
        /// Polls the reader every 8 ms on a background task until the token is cancelled, and
        /// publishes each snapshot's arrays to shared fields. Null snapshots and exceptions both
        /// add to a count of consecutive failures.
        /// </summary>
        private async Task PollLoopAsync(DirectInputReader reader, CancellationToken token)
        {
            int consecutiveFailures = 0;
            
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A null snapshot counts as a failed poll. A non-null one resets the failure
                    // count.
                    var snap = reader.Poll();
                    
                    // Check if we got a valid snapshot
                    if (snap != null)
                    {
                        consecutiveFailures = 0;
                        
                        // Update axes if this is the first valid snapshot or sizes changed
                        if (snap.Axes != null && snap.Axes.Length > 0)
                        {
                            var currentAxes = Volatile.Read(ref _latestAxes);
                            if (currentAxes == null || currentAxes.Length != snap.Axes.Length)
                            {
                                // A null or resized array is replaced with a clone through
                                // Volatile.Write, so readers see a complete array. For example,
                                // the first snapshot with 8 axes publishes a new 8-element array.
                                Volatile.Write(ref _latestAxes, (int[])snap.Axes.Clone());
                            }
                            else
                            {
                                // When the length matches, values are copied into the existing
                                // array in place, avoiding an allocation on each poll. Readers
                                // already holding that array see its values change.
                                Array.Copy(snap.Axes, currentAxes, snap.Axes.Length);
                            }
                        }
                        
                        // Update buttons if this is the first valid snapshot or sizes changed
                        if (snap.Buttons != null && snap.Buttons.Length > 0)
                        {
                            var currentButtons = Volatile.Read(ref _latestButtons);
                            if (currentButtons == null || currentButtons.Length != snap.Buttons.Length)
                            {
                                // Buttons follow the same rule as axes: clone and publish on first
                                // use or a size change, otherwise copy in place.
                                Volatile.Write(ref _latestButtons, (bool[])snap.Buttons.Clone());
                            }
                            else
                            {
                                Array.Copy(snap.Buttons, currentButtons, snap.Buttons.Length);
                            }
                        }
                        
                        // Update POVs if this is the first valid snapshot or sizes changed
                        if (snap.Povs != null && snap.Povs.Length > 0)
                        {
                            var currentPovs = Volatile.Read(ref _latestPovs);
                            if (currentPovs == null || currentPovs.Length != snap.Povs.Length)
                            {
                                // POVs follow the same publish-or-copy rule as axes and buttons.
                                Volatile.Write(ref _latestPovs, (int[])snap.Povs.Clone());
                            }
                            else
                            {
                                Array.Copy(snap.Povs, currentPovs, snap.Povs.Length);
                            }
                        }
                        
                        // Any valid snapshot sets the device back to responsive, but StatusText is
                        // not changed here.
                        Volatile.Write(ref _deviceResponsive, true);
                    }
                    else
                    {
                        consecutiveFailures++;
                        
                        // After a sustained run of failed polls, mark device as unresponsive.
                        if (consecutiveFailures >= 50)
                        {
                            // After 50 null polls in a row, about 400 ms of 8 ms waits plus poll
                            // time, the device is marked unresponsive. Each further null poll
                            // posts the status again and waits 100 ms instead of 8.
                            Volatile.Write(ref _deviceResponsive, false);
                            
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                StatusText.Text = "Device not responding - check connection";
                            }));
                            await Task.Delay(100, token);
                            continue;
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Log poll failures to help diagnose "not responding" issues
                    App.Logger?.LogWarning("DeviceConfig", "DC-004", $"Poll attempt failed for {_deviceName}: {ex.Message}");
                    // Exceptions add to the same counter but only clear the responsive flag, with
                    // no status update. OperationCanceledException is excluded, so cancellation
                    // ends the loop by propagating.
                    consecutiveFailures++;

                    if (consecutiveFailures >= 50)
                    {
                        Volatile.Write(ref _deviceResponsive, false);
                    }
                }
                
                // If the token is cancelled during this delay, it throws
                // OperationCanceledException, which ends the task as cancelled instead of
                // returning through the loop condition.
                await Task.Delay(8, token);
            }
        }
    }
}
