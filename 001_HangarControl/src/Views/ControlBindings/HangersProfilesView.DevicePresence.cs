/*
 * Decides whether an attached device counts as connected, and opens the right configuration screen
 * for the attached device the user picks. IsDevicePresent checks two id-based presence sources
 * first. It then runs a chain of display-name keyword tests, each of which enumerates one device
 * provider through a PresenceSnapshot under a fixed key. NavigateToSelectedDeviceConfig is reached
 * from both a double-click and a button. It reads the selected profile and attached row, tries the
 * profile's TouchPanel store, and asks once per device when hardware is not detected. It then
 * walks an ordered series of Guid, name and VID/PID tests where the first match opens its view,
 * and anything unmatched falls back to the generic DeviceConfigView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Devices;
using HangarControl.Devices.Abstractions;
using HangarControl.Services;
using HangarControl.Models;
using HangarControl.Views.ControlBindings;

// *** StyleCop full-file suppression ***
#pragma warning disable SA1404  // Code analysis suppression should have justification
#pragma warning disable SA1600  // Elements should be documented
namespace HangarControl.Views.ControlBindings
{
    public partial class HangersProfilesView
    {
        /// <summary>
        /// Returns true at the first source that reports the device and false only after every
        /// applicable check misses. A null or empty displayName skips every name-gated branch, so
        /// only the two id lookups can decide. Keyword tests are case-insensitive substrings, so a
        /// name holding several keywords runs several provider enumerations in turn until one
        /// contains deviceId.
        /// </summary>
        private bool IsDevicePresent(Guid deviceId, string displayName, PresenceSnapshot? snap = null)
        {
            // Without a caller-supplied snapshot a fresh one is made, so anything memoized lives
            // only for this call; callers checking many rows can pass one snapshot to share
            // enumerations.
            snap ??= new PresenceSnapshot();
            // 0. Read from the App-level presence monitor.
            if (App.Presence.IsPresent(deviceId)) return true;
            
            // 1. Check DevicePresenceCache
            var cache = HangarControl.Services.Caching.DevicePresenceCache.Instance;
            if (cache.IsDevicePresent(deviceId)) return true;

            // RoteAir encoders: match by name against the names the cache knows about.
            if (!string.IsNullOrEmpty(displayName) && displayName.Contains("RoteAir", StringComparison.OrdinalIgnoreCase))
            {
                // Whole-name, case-insensitive equality against the cache's known names, with null
                // names skipped; e.g. display "RoteAir Type-1" matches a cached "roteair type-1"
                // but not "RoteAir Type-1 (2)".
                foreach (var kv in cache.GetPresentDevicesWithNames())
                    if (kv.Value != null && kv.Value.Equals(displayName, StringComparison.OrdinalIgnoreCase))
                        return true;
            }

            // 2. Enumerate the matching provider for known controller types
            if (!string.IsNullOrEmpty(displayName))
            {
                // "Keyboard" is a substring test, so any name containing it, such as "USB
                // Keyboard", triggers the keyboard enumeration.
                if (displayName.Contains("Keyboard", StringComparison.OrdinalIgnoreCase) || displayName.Contains("HID Keyboard", StringComparison.OrdinalIgnoreCase))
                {
                    // Each provider has its own Memo key, and the keyboard provider is constructed
                    // inside the factory, so it is only built when the factory actually runs.
                    var set = snap.Memo("keyboard", () => EnumGuids(() => new HangarControl.Devices.Keyboard.KeyboardProvider().Enumerate().Select(x => x.Id)));
                    if (set.Contains(deviceId)) return true;
                }
            }
            
            if (!string.IsNullOrEmpty(displayName) && displayName.Contains("MIDI", StringComparison.OrdinalIgnoreCase))
            {
                // MIDI uses the shared provider instance rather than constructing a new provider
                // like the other branches.
                var set = snap.Memo("midi", () => EnumGuids(() => HangarControl.Devices.Midi.MidiProvider.Instance.Enumerate().Select(x => x.Id)));
                if (set.Contains(deviceId)) return true;
            }
            
            if (!string.IsNullOrEmpty(displayName))
            {
                // Both spaced and unspaced spellings are accepted, so "Radio Panel" and
                // "RadioPanel" both enumerate the radio panel provider.
                if (displayName.Contains("Radio Panel", StringComparison.OrdinalIgnoreCase) || displayName.Contains("RadioPanel", StringComparison.OrdinalIgnoreCase))
                {
                    var set = snap.Memo("radiopanel", () => EnumGuids(() => new HangarControl.Devices.LogitechRadioPanel.LogitechRadioPanelProvider().Enumerate().Select(x => x.Id)));
                    if (set.Contains(deviceId)) return true;
                }
            }
            
            if (!string.IsNullOrEmpty(displayName))
            {
                // Same spaced/unspaced pairing as the radio panel, for multi panels.
                if (displayName.Contains("Multi Panel", StringComparison.OrdinalIgnoreCase) || displayName.Contains("MultiPanel", StringComparison.OrdinalIgnoreCase))
                {
                    var set = snap.Memo("multipanel", () => EnumGuids(() => new HangarControl.Devices.LogitechMultiPanel.LogitechMultiPanelProvider().Enumerate().Select(x => x.Id)));
                    if (set.Contains(deviceId)) return true;
                }
            }
            
            if (!string.IsNullOrEmpty(displayName) && displayName.Contains("Flight Instrument Panel", StringComparison.OrdinalIgnoreCase))
            {
                var set = snap.Memo("fip", () => EnumGuids(() => new HangarControl.Devices.LogitechFip.LogitechFipProvider().Enumerate().Select(x => x.Id)));
                if (set.Contains(deviceId)) return true;
            }

            
            if (!string.IsNullOrEmpty(displayName))
            {
                if (displayName.Contains("Switch Panel", StringComparison.OrdinalIgnoreCase) || displayName.Contains("SwitchPanel", StringComparison.OrdinalIgnoreCase))
                {
                    // Spaced and unspaced spellings again, here for switch panels.
                    var set = snap.Memo("switchpanel", () => EnumGuids(() => new HangarControl.Devices.LogitechSwitchPanel.LogitechSwitchPanelProvider().Enumerate().Select(x => x.Id)));
                    if (set.Contains(deviceId)) return true;
                }
            }
            
            if (!string.IsNullOrEmpty(displayName))
            {
                // Names carrying either the WINWING or WINCTRL brand go to the same provider.
                if (displayName.Contains("WINWING", StringComparison.OrdinalIgnoreCase) || displayName.Contains("WINCTRL", StringComparison.OrdinalIgnoreCase))
                {
                    var set = snap.Memo("winwing", () => EnumGuids(() => new HangarControl.Devices.WinWing.WinWingProvider().Enumerate().Select(x => x.Id)));
                    if (set.Contains(deviceId)) return true;
                }
            }
            
            if (!string.IsNullOrEmpty(displayName) && displayName.Contains("Knobster", StringComparison.OrdinalIgnoreCase))
            {
                var set = snap.Memo("knobster", () => EnumGuids(() => new HangarControl.Devices.Knobster.KnobsterProvider().Enumerate().Select(x => x.Id)));
                if (set.Contains(deviceId)) return true;
            }

            // COM-port serial rotary encoders: enumerate the serial encoder provider
            // so the display name with its COM port is matched by device id.
            if (!string.IsNullOrEmpty(displayName) && displayName.Contains("(COM", StringComparison.OrdinalIgnoreCase))
            {
                // The "(COM" test catches names such as "Encoder (COM3)"; presence is still
                // decided by id, not by the port in the name.
                var set = snap.Memo("serialencoder", () => EnumGuids(() => new HangarControl.Devices.SerialEncoder.SerialEncoderProvider().Enumerate().Select(x => x.Id)));
                if (set.Contains(deviceId)) return true;
            }

            if (!string.IsNullOrEmpty(displayName))
            {
                // "FCU CUBE" names are checked against the WingFlex provider even when "WingFlex"
                // is absent from the name.
                if (displayName.Contains("WingFlex", StringComparison.OrdinalIgnoreCase) || displayName.Contains("FCU CUBE", StringComparison.OrdinalIgnoreCase))
                {
                    var set = snap.Memo("wingflex", () => EnumGuids(() => new HangarControl.Devices.WingFlex.WingFlexProvider().Enumerate().Select(x => x.Id)));
                    if (set.Contains(deviceId)) return true;
                }
            }

            // Dedicated-encoder USB boards (RoteAir): match by per-board ID or by name.
            if (!string.IsNullOrEmpty(displayName) && displayName.Contains("RoteAir", StringComparison.OrdinalIgnoreCase))
            {
                // Memoize the discovered set per pass.
                var dedicated = snap.Memo("dedicated", () =>
                {
                    // Pairs each board's Guid, derived from its unique id string, with its name,
                    // so one pass can match either form.
                    var list = new List<(Guid id, string name)>();
                    try
                    {
                        // Null names become "" so the later Equals cannot throw; an exception
                        // partway through is swallowed and keeps whatever was already added.
                        foreach (var (uid, n, _) in HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.EnumerateDevices())
                            list.Add((GenerateGuidFromString(uid), n ?? ""));
                    }
                    catch { }
                    return list;
                });
                // A board counts if its derived Guid equals deviceId or its name equals
                // displayName exactly, ignoring case.
                foreach (var (id, name) in dedicated)
                {
                    if (id == deviceId) return true;
                    if (name.Equals(displayName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }

            // TouchPanel devices are not USB HID, so the presence cache misses them.
            // Treat a panel as "present" when it is running: any running panel for a group,
            // otherwise a running panel whose name appears in the display name.
            if (!string.IsNullOrEmpty(displayName) && displayName.Contains("TouchPanel", StringComparison.OrdinalIgnoreCase))
            {
                // Running panel names are collected up front; if the runtime throws, the list
                // stays empty and no panel is reported present.
                var runningNames = new List<string>();
                try
                {
                    foreach (var (_, name, _, _) in HangarControl.Services.TouchPanel.TouchPanelRuntime.Instance.GetRunningPanels())
                        runningNames.Add(name);
                }
                catch { }
                // A group entry has no single panel name, so one running panel of any kind is
                // enough; e.g. "TouchPanel Group: Main" with one panel running returns true.
                if (displayName.Contains("Group:", StringComparison.OrdinalIgnoreCase))
                    return runningNames.Count > 0;

                // Otherwise the running name must appear inside the display name, e.g. display
                // "TouchPanel: Overhead" with running panel "Overhead" returns true.
                foreach (var n in runningNames)
                {
                    if (displayName.Contains(n, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            
            // Reached when every source missed or no keyword applied to the name.
            return false;
        }

        /// <summary>
        /// Selecting the row first matters because NavigateToSelectedDeviceConfig reads
        /// AttachedDevicesList.SelectedItem, not the clicked item; marking the event handled stops
        /// the double-click from being processed further up the tree.
        /// </summary>
        private void AttachedItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBoxItem item)
            {
                item.IsSelected = true;
                NavigateToSelectedDeviceConfig();
                e.Handled = true;
            }
        }

        private void ConfigureDevice_Click(object sender, RoutedEventArgs e)
        {
            // The button shares the exact routing path with double-click, so both open the same
            // screen for the same row.
            NavigateToSelectedDeviceConfig();
        }

        /// <summary>
        /// Order is significant: each test returns after opening its view, so an earlier, broader
        /// test wins over a later, narrower one. Nothing opens unless a Profile and a DeviceSummary
        /// are both selected.
        /// </summary>
        private void NavigateToSelectedDeviceConfig()
        {
            // Get the current profile
            var selectedProfile = ProfilesList.SelectedItem as Profile;
            if (selectedProfile == null) return;
            
            // Get the selected attached device
            var selectedItem = AttachedDevicesList.SelectedItem;
            // Placeholder rows such as "No devices assigned" are not DeviceSummary, so the cast
            // yields null and the method stops.
            DeviceSummary? selectedDevice = selectedItem as DeviceSummary;
            
            // Handle "No devices assigned" or other non-DeviceSummary items
            if (selectedDevice == null) return;

            // Voice control "edit profile X" resolves this id back to the profile to open.
            HangarControl.Services.Voice.VoiceLinks.EditingProfileId = selectedProfile.Id;

            // TouchPanel-backed devices have no USB/HID device, so they must not go through
            // the specific-view switch below (which would fall through to the generic USB
            // DeviceConfigView). Open the TouchPanel's own configure dialog directly.
            try
            {
                // By this point the voice link's EditingProfileId is already set, even if a later
                // step returns without opening anything. TouchPanel rows are recognised by id
                // against the profile's stored panels. Any exception while loading the store is
                // swallowed, and routing continues with the hardware checks.
                var tpStore = HangarControl.Services.TouchPanel.TouchPanelStore.LoadPanelsForProfile(selectedProfile.Id);
                if (tpStore.Any(tp => tp.Id == selectedDevice.Id))
                {
                    // GetWindow can be null when the view is not hosted; the catch below then
                    // falls back to the application's main window.
                    var owner = Window.GetWindow(this);
                    var tpView = new HangarControl.Services.TouchPanel.TouchPanelConfigView(selectedProfile.Id);
                    try { tpView.Owner = owner; } catch { tpView.Owner = Application.Current.MainWindow; }
                    // The refresh is queued with BeginInvoke so it runs after the window has
                    // finished closing, rather than inside the Closed event.
                    tpView.Closed += (s, ev) => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        RefreshAttachedDevicesForCurrentSelection();
                    }));
                    // Shown modeless, unlike the modal hardware dialogs below, so the attached
                    // list is refreshed from the Closed handler instead of after a blocking call.
                    tpView.Show();
                    return;
                }
            }
            catch { }

            // Look up the actual device display name from the profile's stored devices
            var storedDevices = _deviceStore.Load(selectedProfile.Id);
            // The profile's stored record is preferred because its DisplayName drives all the
            // keyword routing below.
            var dbDevice = storedDevices.FirstOrDefault(d => d.Id == selectedDevice.Id);
            // Falls back to the summary's name, then to empty; an empty name matches no keyword
            // and reaches the generic view, unless an earlier Guid- or VID/PID-based test claims
            // the device.
            string deviceName = dbDevice?.DisplayName ?? selectedDevice.Name ?? string.Empty;

            // A hardware device that isn't physically connected: warn once per device
            // per session rather than every time.
            if (IsHardwareRow(selectedDevice) && !selectedDevice.IsPresent
                && _notDetectedWarned.Add(selectedDevice.Id))
            {
                // _notDetectedWarned.Add returns false for an id already in the set, so the prompt
                // shows only the first time per id. Because the id is recorded before the prompt,
                // answering No still counts, and the next attempt opens without asking.
                var answer = CustomMessageBox.Show(Window.GetWindow(this),
                    $"{selectedDevice.Name} isn't detected right now.\n\nCheck that it is plugged in and powered on, including any powered USB hub. You can still open it and edit its bindings, but it won't respond until Windows sees it.\n\nOpen it anyway?",
                    "Device Not Detected", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Any answer other than Yes, including closing the box, abandons navigation.
                if (answer != MessageBoxResult.Yes) return;
            }

            // Check if this is the Voice device
            if (selectedDevice.Id == HangarControl.Services.Voice.VoiceRuntime.DeviceGuid)
            {
                // The voice device is identified by its fixed Guid before any name test, and opens
                // inside the main window rather than as a dialog; if the host is not a MainWindow,
                // nothing happens.
                var mainWindow = Window.GetWindow(this) as MainWindow;
                mainWindow?.NavigateTo(new VoiceConfigView(selectedProfile.Id, selectedDevice.Id));
                return;
            }

            // Check if this is a keyboard device
            if (deviceName.IndexOf("keyboard", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Any name containing "keyboard" in any case lands here, ahead of every panel and
                // WinWing check.
                var mainWindow = Window.GetWindow(this) as MainWindow;
                mainWindow?.NavigateTo(new KeyboardConfigView(selectedProfile.Id, selectedDevice.Id, selectedDevice.Name));
                return;
            }

            // Check if this is a Logitech Flight Instrument Panel
            if (deviceName.IndexOf("flight instrument panel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The Logitech panel dialogs take only the profile id, so they are not tied to a
                // particular attached row.
                var owner = Window.GetWindow(this);
                var fipView = new HangarControl.Views.LogitechFip.LogitechFipConfigView(selectedProfile.Id) { Owner = owner };
                // The Flight Instrument Panel dialog is modal, so this method does not return
                // until it closes.
                fipView.ShowDialog(); // Open as modal dialog
                return;
            }

            // Check if this is a Logitech Radio Panel
            if (deviceName.IndexOf("radio panel", StringComparison.OrdinalIgnoreCase) >= 0 || deviceName.IndexOf("radiopanel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var owner = Window.GetWindow(this);
                // Radio panel names in spaced or unspaced form open this dialog.
                var rpView = new HangarControl.Views.LogitechRadioPanel.LogitechRadioPanelConfigView(selectedProfile.Id) { Owner = owner };
                rpView.ShowDialog(); // Open as modal dialog
                return;
            }

            // Check if this is a Logitech Multi Panel
            if (deviceName.IndexOf("multi panel", StringComparison.OrdinalIgnoreCase) >= 0 || deviceName.IndexOf("multipanel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var owner = Window.GetWindow(this);
                // Multi panel names in spaced or unspaced form open this dialog.
                var mpView = new HangarControl.Views.LogitechMultiPanel.LogitechMultiPanelConfigView(selectedProfile.Id) { Owner = owner };
                mpView.ShowDialog(); // Open as modal dialog
                return;
            }

            // Check if this is a Logitech Switch Panel
            if (deviceName.IndexOf("switch panel", StringComparison.OrdinalIgnoreCase) >= 0 || deviceName.IndexOf("switchpanel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var owner = Window.GetWindow(this);
                // Switch panel names in spaced or unspaced form open this dialog.
                var spView = new HangarControl.Views.LogitechSwitchPanel.LogitechSwitchPanelConfigView(selectedProfile.Id) { Owner = owner };
                spView.ShowDialog(); // Open as modal dialog
                return;
            }

            // Check if this is a WinWing device
            var normalizedDeviceName = deviceName.Replace(" ", "").Replace("-", "");
            // isWinWing uses the raw name. normalizedDeviceName strips spaces and hyphens so that
            // "DAP-500" and "DAP 500" both match "DAP500" further down.
            bool isWinWing = deviceName.IndexOf("winwing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             deviceName.IndexOf("winctrl", StringComparison.OrdinalIgnoreCase) >= 0;

            // PAP must be checked before FCU/EFIS, so matching on "fcu"/"efis" first
            // doesn't send them to the FCU screen.
            if (deviceName.IndexOf("pap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (deviceName.IndexOf("mcp", StringComparison.OrdinalIgnoreCase) >= 0 && isWinWing))
            {
                // "pap" alone is enough regardless of brand, while "mcp" needs the WinWing brand;
                // e.g. "WINWING PAP-3" and "WINCTRL MCP" both arrive here.
                var owner = Window.GetWindow(this);
                // Pass this attached entry's own GUID so each PAP opens its own view.
                var wwView = new HangarControl.Views.WinWing.WinWingPap3ConfigView(selectedProfile.Id, selectedDevice.Id) { Owner = owner };
                wwView.ShowDialog();
                return;
            }

            // WingFlex DAP500 throttle quadrant: match by VID/PID, else by name
            bool isThrottleQuadrant = false;
            // Stays null when the mapper throws, which leaves the VID/PID test false.
            HangarControl.Services.Hardware.HardwareId? tqHardware = null;
            try
            {
                tqHardware = HangarControl.Services.Hardware.UsbDeviceMapper.GetHardwareId(selectedDevice.Id, selectedDevice.Name);
                // Both ids must match; a mapper result with only one matching value does not
                // count.
                isThrottleQuadrant = tqHardware != null && tqHardware.VendorId == 0xC687 && tqHardware.ProductId == 0xB216;
            }
            catch { }
            // Name fallback runs only when the VID/PID test did not already succeed, using the
            // normalized name.
            if (!isThrottleQuadrant)
            {
                isThrottleQuadrant = normalizedDeviceName.IndexOf("DAP500", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (isThrottleQuadrant)
            {
                var owner = Window.GetWindow(this);
                // Unlike the WingFlex panel dialogs below, this dialog receives the row's Guid and
                // display name as well as the profile id.
                var tqView = new HangarControl.Views.WingFlex.WingFlexDap500ConfigView(selectedProfile.Id, selectedDevice.Id, deviceName) { Owner = owner };
                tqView.ShowDialog();
                return;
            }

            // WingFlex config views are separated into RMP (radio panel) and FCU CUBE
            // (EFIS panel), so each opens only its own panel's modes.
            bool isWingFlex = deviceName.IndexOf("wingflex", StringComparison.OrdinalIgnoreCase) >= 0;
            // RMP needs "wingflex" in the name too, so a non-WingFlex "RMP" name skips this view.
            if (isWingFlex && deviceName.IndexOf("rmp", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var owner = Window.GetWindow(this);
                var rmpView = new HangarControl.Views.WingFlex.WingFlexRmpConfigView(selectedProfile.Id) { Owner = owner };
                rmpView.ShowDialog();
                return;
            }
            // "fcu cube" alone is enough; e.g. "WingFlex FCU" and "FCU CUBE" open the WingFlex
            // view, while "WINWING FCU" misses both tests and continues.
            if ((isWingFlex && deviceName.IndexOf("fcu", StringComparison.OrdinalIgnoreCase) >= 0) ||
                deviceName.IndexOf("fcu cube", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var owner = Window.GetWindow(this);
                var fcuView = new HangarControl.Views.WingFlex.WingFlexFcuCubeConfigView(selectedProfile.Id) { Owner = owner };
                fcuView.ShowDialog();
                return;
            }

            // Any remaining name with "fcu" or "efis", whatever the brand, opens the WinWing FCU
            // view with the row's own Guid.
            if (deviceName.IndexOf("fcu", StringComparison.OrdinalIgnoreCase) >= 0 || deviceName.IndexOf("efis", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var owner = Window.GetWindow(this);
                var fcuView = new HangarControl.Views.WinWing.WinWingFcuConfigView(selectedProfile.Id, selectedDevice.Id) { Owner = owner };
                fcuView.ShowDialog();
                return;
            }

            // Check if this is a serial COM-port rotary encoder board.
            // Must come before Knobster identification.
            string? serialDescriptorId = null;
            // Runs for every row, whatever its name. It converts each stored serial entry to a
            // descriptor id, hashes that to a Guid, and compares it with the row; any failure
            // leaves serialDescriptorId null.
            try
            {
                var serialProvider = new HangarControl.Devices.SerialEncoder.SerialEncoderProvider();
                foreach (var entry in serialProvider.GetStore().GetAll())
                {
                    var deviceId = HangarControl.Devices.SerialEncoder.SerialEncoderProvider.DescriptorIdFor(entry.Id);
                    if (GenerateGuidFromString(deviceId) == selectedDevice.Id)
                    {
                        serialDescriptorId = deviceId;
                        break;
                    }
                }
            }
            catch { }
            if (serialDescriptorId != null)
            {
                var owner = Window.GetWindow(this);
                // Serial boards reuse the Knobster configuration view, keyed by the serial
                // descriptor id.
                var serialView = new HangarControl.Views.Knobster.KnobsterConfigView(selectedProfile.Id, serialDescriptorId, selectedDevice.Name) { Owner = owner };
                serialView.ShowDialog();
                return;
            }

            // Check if this is a Knobster open source device
            if (deviceName.IndexOf("knobster", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Only a currently enumerated Knobster whose Guid matches the row counts.
                string? descriptorId = null;
                var knobsterProvider = new HangarControl.Devices.Knobster.KnobsterProvider();
                foreach (var descriptor in knobsterProvider.Enumerate())
                {
                    if (GenerateGuidFromString(descriptor.Id) == selectedDevice.Id)
                    {
                        descriptorId = descriptor.Id;
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(descriptorId))
                {
                    var owner = Window.GetWindow(this);
                    var knobsterView = new HangarControl.Views.Knobster.KnobsterConfigView(selectedProfile.Id, descriptorId, selectedDevice.Name) { Owner = owner };
                    knobsterView.ShowDialog();
                }
                // Returns even when no descriptor matched, so an unmatched Knobster name never
                // reaches the generic view.
                return;
            }

            // Check if this is a RoteAir encoder (Type-1 or Type-2)
            if (deviceName.IndexOf("roteair", StringComparison.OrdinalIgnoreCase) >= 0 ||
                deviceName.IndexOf("rotair", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Type-2 wins when a name mentions both; e.g. "RoteAir Type-1" gives typeMatch
                // false and type1Match true.
                var typeMatch = deviceName.IndexOf("type-2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                deviceName.IndexOf("type 2", StringComparison.OrdinalIgnoreCase) >= 0;
                var type1Match = !typeMatch &&
                                 (deviceName.IndexOf("type-1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  deviceName.IndexOf("type 1", StringComparison.OrdinalIgnoreCase) >= 0);

                // Identify the specific board by its stored GUID, by its name, or by its type.
                foreach (var (uniqueId, name, def) in HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.EnumerateDevices())
                {
                    // Connected boards are tried first. The first one, in enumeration order, that
                    // matches by Guid, exact name or shared type is opened.
                    bool guidMatch = GenerateGuidFromString(uniqueId) == selectedDevice.Id;
                    bool nameMatch = name.Equals(selectedDevice.Name, StringComparison.OrdinalIgnoreCase);
                    bool typeMatchInner = (typeMatch && name.IndexOf("Type-2", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                          (type1Match && name.IndexOf("Type-1", StringComparison.OrdinalIgnoreCase) >= 0);

                    if (guidMatch || nameMatch || typeMatchInner)
                    {
                        var owner = Window.GetWindow(this);
                        var roteairView = new HangarControl.Views.DedicatedEncoders.DedicatedEncoderConfigView(selectedProfile.Id, uniqueId, selectedDevice.Name, def) { Owner = owner };
                        roteairView.ShowDialog();
                        return;
                    }
                }

                // Fallback for devices not currently connected
                foreach (var def in HangarControl.Services.DedicatedEncoders.DedicatedEncoderRegistry.Devices)
                {
                    // Registry entries have no runtime id, so one is built from the vendor and
                    // product ids as four-digit uppercase hex; e.g. 0x1234 and 0x00AB give
                    // "ded:1234:00AB".
                    string uniqueId = $"ded:{def.VendorId:X4}:{def.ProductId:X4}";
                    bool guidMatch = GenerateGuidFromString(uniqueId) == selectedDevice.Id;
                    bool nameMatch = def.Name.Equals(selectedDevice.Name, StringComparison.OrdinalIgnoreCase);
                    bool typeMatchInner = (typeMatch && def.Name.IndexOf("Type-2", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                          (type1Match && def.Name.IndexOf("Type-1", StringComparison.OrdinalIgnoreCase) >= 0);

                    if (guidMatch || nameMatch || typeMatchInner)
                    {
                        var owner = Window.GetWindow(this);
                        var roteairView = new HangarControl.Views.DedicatedEncoders.DedicatedEncoderConfigView(selectedProfile.Id, uniqueId, selectedDevice.Name, def) { Owner = owner };
                        roteairView.ShowDialog();
                        return;
                    }
                }
                // A RoteAir name that matches neither connected nor registered boards opens
                // nothing and skips the generic view.
                return;
            }

            // Check if this is a Honeycomb Bravo throttle quadrant, confirmed by VID/PID (0x294B/0x1901).
            if (deviceName.IndexOf("bravo", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                bool isBravoDevice = false;
                var bravoHardware = HangarControl.Services.Hardware.UsbDeviceMapper.GetHardwareId(selectedDevice.Id, selectedDevice.Name);
                // A "bravo" name whose VID/PID does not match falls through to the MIDI and
                // generic checks.
                if (bravoHardware != null && bravoHardware.VendorId == 0x294B && bravoHardware.ProductId == 0x1901)
                {
                    isBravoDevice = true;
                }

                if (isBravoDevice)
                {
                    var owner = Window.GetWindow(this);
                    var bravoView = new HangarControl.Views.HoneycombBravo.BravoConfigView(selectedProfile.Id, selectedDevice.Id) { Owner = owner };
                    bravoView.ShowDialog();
                    return;
                }
            }

            // Generic MIDI controller
            if (deviceName.StartsWith("MIDI In", StringComparison.OrdinalIgnoreCase))
            {
                // Only "MIDI In" names with at least one known definition are handled here; others
                // fall to the generic view.
                var midiMatches = HangarControl.Services.Midi.MidiDeviceDefinition.FindAllForDevice(deviceName);
                if (midiMatches.Count > 0)
                {
                    string? descriptorId = null;
                    // If no enumerated MIDI device hashes to this row's Guid, the method returns
                    // without opening anything.
                    foreach (var d in HangarControl.Devices.Midi.MidiProvider.Instance.Enumerate())
                    {
                        if (GenerateGuidFromString(d.Id) == selectedDevice.Id)
                        {
                            descriptorId = d.Id;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(descriptorId))
                    {
                        HangarControl.Services.Midi.MidiDeviceDefinition definition;

                        // One candidate is used directly. With several, the profile's saved mode
                        // chooses by ModeId, ignoring case, and a saved mode that matches none
                        // falls back to the first candidate.
                        if (midiMatches.Count == 1)
                        {
                            definition = midiMatches[0];
                        }
                        else
                        {
                            var bindingsStore = new HangarControl.Services.Midi.MidiDeviceBindingsStore();
                            var savedMode = bindingsStore.GetDeviceMode(selectedProfile.Id, descriptorId);
                            if (!string.IsNullOrEmpty(savedMode))
                            {
                                definition = midiMatches.FirstOrDefault(d =>
                                    string.Equals(d.ModeId, savedMode, StringComparison.OrdinalIgnoreCase))
                                    ?? midiMatches[0];
                            }
                            else
                            {
                                // With no saved mode the user picks one; cancelling yields null
                                // and aborts.
                                var promptedDefinition = PromptMidiModeSelection(midiMatches, descriptorId, selectedProfile.Id);
                                if (promptedDefinition == null)
                                {
                                    return;
                                }

                                definition = promptedDefinition;
                            }
                        }

                        var owner = Window.GetWindow(this);
                        var midiView = new HangarControl.Views.Midi.MidiDeviceConfigView(
                            selectedProfile.Id, deviceName, descriptorId, definition) { Owner = owner };
                        midiView.ShowDialog();
                    }
                    return;
                }
            }

            // Generic fallback opens inside the main window and does nothing if the host is not a
            // MainWindow.
            var mainWindow2 = Window.GetWindow(this) as MainWindow;
            if (mainWindow2 == null) return;

            mainWindow2.NavigateTo(new DeviceConfigView(
                selectedProfile.Id,
                selectedDevice.Id,
                selectedDevice.Name   // << name only
            ));
        }
    }
}
#pragma warning restore SA1600
#pragma warning restore SA1404
