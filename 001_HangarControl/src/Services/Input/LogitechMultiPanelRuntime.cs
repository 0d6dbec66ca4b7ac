/*
 * Drives multi panel devices for one active profile: it opens the panels the bindings store
 * enables, loads their per-mode display configs and per-control bindings, and turns their input
 * events into simulator actions. Input arrives through OnInput, which routes by control-name
 * suffix or prefix to mode, encoder, button, switch, press and release handlers. The binding
 * handlers look up their binding under _gate and then run it outside the lock, through
 * ExecuteFullSlot, legacy action types or an event string. A 100 ms thread-pool timer pushes
 * SimVar values to each panel's two display rows and its LED byte, and falls back to last-known
 * values when a read fails. All shared state is guarded by _gate; StartForProfile must run before
 * input or display work does anything, and Stop or Dispose tears it down and resets the profile to
 * empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Devices;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.LogitechMultiPanel;
using HangarControl.Services;
using HangarControl.Services.LogitechMultiPanel;
using HangarControl.Services.SimConnect;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.Input
{
    /// <summary>
    /// Runtime service for Logitech G Saitek Pro Flight Multi Panel devices.
    /// Handles input from buttons, encoders, and mode selector. Outputs to LCD displays and LEDs.
    /// </summary>
    public sealed class LogitechMultiPanelRuntime : IDisposable
    {
        /// <summary>
        /// Single lock guarding the device list, the profile id, each device's mode and binding
        /// dictionaries, the value cache, the step counters and the press flags. The timer
        /// callback, the input handlers and the public start, stop and reload methods all take it.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Captured once when the type initializes; every use goes through ?. so a null logger only
        /// silences logging.
        /// </summary>
        private static readonly ILogService _logger = App.Logger;
        /// <summary>
        /// Open panels for the current profile, in the order they were opened; only changed while
        /// _gate is held.
        /// </summary>
        private readonly List<DeviceState> _devices = new();
        /// <summary>
        /// Guid.Empty means not running; the timer callback and ReloadConfigurations bail out on
        /// it, and Stop_NoLock resets to it.
        /// </summary>
        private Guid _profileId = Guid.Empty;
        private const string MODULE_ID = "LogitechMultiPanelRuntime";

        /// <summary>
        /// Process-wide singleton; the private constructor makes this the only instance, so start,
        /// stop and reload calls from anywhere act on the same device list.
        /// </summary>
        public static LogitechMultiPanelRuntime Instance { get; } = new();

        /// <summary>
        /// Created by StartDisplayUpdates, then disposed and set to null by StopDisplayUpdates;
        /// ReloadConfigurations treats null as "no timer" before starting one.
        /// </summary>
        private System.Threading.Timer? _displayUpdateTimer; // Use fully qualified name to avoid ambiguity with System.Timers.Timer

        private LogitechMultiPanelRuntime()
        {
        }

        /// <summary>
        /// Per-panel state that pairs the opened device with its loaded mode configs and bindings
        /// and with the mode last reported by the selector.
        /// </summary>
        private sealed class DeviceState
        {
            public IDuplexDevice Device { get; }
            /// <summary>
            /// Null when the opened device is some other IDuplexDevice implementation; display
            /// updates and display clearing are then skipped for it.
            /// </summary>
            public LogitechMultiPanelDevice? TypedDevice => Device as LogitechMultiPanelDevice;
            public string DeviceId { get; }
            /// <summary>
            /// Keyed by mode name ignoring case, so a selector reporting HDG finds a config stored
            /// as hdg.
            /// </summary>
            public Dictionary<string, LogitechMultiPanelBindingsStore.ModeConfiguration> ModeConfigs { get; } 
                = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keyed by control name, such as Button_AP or Switch_AP plus optional _Short variants,
            /// ignoring case.
            /// </summary>
            public Dictionary<string, LogitechMultiPanelBindingsStore.ButtonBinding> ButtonBindings { get; } 
                = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Starting mode until the first Mode_ input arrives; the displays and encoders use the
            /// ALT config until then.
            /// </summary>
            public string CurrentMode { get; set; } = "ALT";

            public DeviceState(IDuplexDevice device, string deviceId)
            {
                Device = device;
                DeviceId = deviceId;
            }
        }

        /// <summary>
        /// Starts the runtime for profileId and replaces any run for a different profile. A repeat
        /// call for the same profile does nothing only while at least one device is open; with zero
        /// devices it enumerates again, so calling it after a panel is plugged in retries. Errors
        /// are logged and rethrown to the caller.
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            lock (_gate)
            {
                try
                {
                    // Switching profiles tears down the old devices and timer first; Stop_NoLock
                    // clears _devices, so Start_NoLock begins from an empty list.
                    if (_profileId != profileId && _profileId != Guid.Empty) Stop_NoLock();
                    if (_profileId == profileId && _devices.Count > 0) 
                    { 
                        _logger?.LogVerbose(MODULE_ID, "LMRT-100", $"Already running for profile {profileId:D}"); 
                        return; 
                    }
                    Start_NoLock(profileId);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "LMRT-E100", "Error starting Logitech Multi Panel runtime", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Opens every enabled panel, loads its configs, subscribes to its input, then starts the
        /// display timer; the caller must hold _gate. A failure on one device is logged and the
        /// loop moves on, so the other panels still open; only errors outside the per-device loop
        /// are rethrown.
        /// </summary>
        private void Start_NoLock(Guid profileId)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "LMRT-200", $"Starting Logitech Multi Panel runtime for profile {profileId:D}");
                // Set before the loop, so the profile counts as running even if no device opens; a
                // later StartForProfile for the same profile then enumerates again because
                // _devices is empty.
                _profileId = profileId;

                // Enumerate Logitech Multi Panel devices
                var provider = new LogitechMultiPanelProvider();
                // Materialized once, so the count logged below matches the descriptors the loop
                // walks.
                var descriptors = provider.Enumerate().ToList();

                _logger?.LogVerbose(MODULE_ID, "LMRT-201", $"Found {descriptors.Count} Logitech Multi Panel devices");

                var store = new LogitechMultiPanelBindingsStore();

                foreach (var descriptor in descriptors)
                {
                    // Check if device is enabled for this profile
                    if (!store.IsDeviceEnabled(profileId, descriptor.Id))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LMRT-202", $"Device {descriptor.DisplayName} not enabled for this profile");
                        continue;
                    }

                    try
                    {
                        // OpenDuplex may return null, which is logged as a warning instead of
                        // being thrown.
                        var duplexDevice = provider.OpenDuplex(descriptor);
                        if (duplexDevice is not null)
                        {
                            var deviceState = new DeviceState(duplexDevice, descriptor.Id);

                            // Load configurations for this device
                            LoadDeviceConfigs(store, profileId, deviceState);

                            // Subscribe to input events
                            duplexDevice.Input += OnInput;
                            // The configs and the Input handler are attached before Start, so
                            // events raised while the device starts already reach OnInput. If
                            // Start throws, the handler is detached and the device disposed so
                            // nothing half-open remains, and the rethrow lands in the per-device
                            // catch below.
                            try
                            {
                                duplexDevice.Start();
                            }
                            catch
                            {
                                duplexDevice.Input -= OnInput;
                                duplexDevice.Dispose();
                                throw;
                            }

                            // Only devices that started successfully are added, so Stop_NoLock
                            // only stops devices whose Start returned.
                            _devices.Add(deviceState);
                            _logger?.LogVerbose(MODULE_ID, "LMRT-203", 
                                $"Opened Logitech Multi Panel: {descriptor.DisplayName}, " +
                                $"loaded {deviceState.ModeConfigs.Count} mode configs, " +
                                $"{deviceState.ButtonBindings.Count} button bindings");
                        }
                        else
                        {
                            _logger?.LogWarning(MODULE_ID, "LMRT-W200", 
                                $"Failed to open device: {descriptor.DisplayName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the error and continues with the next descriptor.
                        _logger?.LogError(MODULE_ID, "LMRT-E200", 
                            $"Error opening device {descriptor.DisplayName}", ex);
                    }
                }

                // Start display update timer (10 Hz for responsive display updates)
                if (_devices.Count > 0)
                {
                    // No timer runs when nothing opened; ReloadConfigurations starts one later if
                    // a device is added then.
                    StartDisplayUpdates();
                }

                _logger?.LogVerbose(MODULE_ID, "LMRT-204", $"Logitech Multi Panel runtime started with {_devices.Count} devices");
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[LMP-DIAG] Runtime started: {_devices.Count} devices opened");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LMRT-E201", 
                    "Error during Logitech Multi Panel runtime start", ex);
                throw;
            }
        }

        /// <summary>
        /// Loads all configurations for a device from the store.
        /// </summary>
        private void LoadDeviceConfigs(
            LogitechMultiPanelBindingsStore store, 
            Guid profileId, 
            DeviceState deviceState)
        {
            // Load mode configurations
            foreach (var kvp in store.GetAllModeConfigs(profileId, deviceState.DeviceId))
            {
                // Assigning by key replaces any duplicate mode name from the store instead of
                // throwing. Each mode's two display sources and each binding's LED source are
                // subscribed so the timer can read them, and a reload subscribes the same SimVars
                // again.
                deviceState.ModeConfigs[kvp.Key] = kvp.Value;
                
                // Subscribe to SimVars for displays
                SubscribeDisplaySource(kvp.Value.TopRowDisplay);
                SubscribeDisplaySource(kvp.Value.BottomRowDisplay);
            }

            // Load button bindings
            foreach (var kvp in store.GetAllButtonBindings(profileId, deviceState.DeviceId))
            {
                // Same replace-on-duplicate rule as the mode configs.
                deviceState.ButtonBindings[kvp.Key] = kvp.Value;
                
                // Subscribe to SimVar for LED source
                SubscribeDisplaySource(kvp.Value.LedSource);
            }
        }

        /// <summary>
        /// Subscribes to a SimVar for display purposes.
        /// </summary>
        private void SubscribeDisplaySource(LogitechMultiPanelBindingsStore.DisplaySource? source)
        {
            // Only SimVar sources with a name are subscribed; null sources, unnamed sources and
            // other source types return without logging.
            if (source is null) return;
            if (string.IsNullOrEmpty(source.SourceName)) return;
            if (!string.Equals(source.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                // Subscribe to the SimVar with units
                var units = source.Units ?? "number";
                // Units default to "number", the same default GetDisplayValue uses, so the
                // subscription and the later TryGetValue lookup use matching unit strings.
                SimConnectService.Instance.SimVarReader.SubscribeAsync(source.SourceName, units);
                _logger?.LogVerbose(MODULE_ID, "LMRT-160", 
                    $"Subscribed to SimVar: {source.SourceName} ({units})");
            }
            catch (Exception ex)
            {
                // A failed subscription is logged and does not stop loading the remaining configs.
                _logger?.LogWarning(MODULE_ID, "LMRT-W160", 
                    $"Failed to subscribe to SimVar: {source.SourceName}", ex);
            }
        }

        /// <summary>
        /// Starts the periodic display update timer.
        /// </summary>
        private void StartDisplayUpdates()
        {
            // Disposes any previous timer first, so repeated starts never leave two timers firing.
            _displayUpdateTimer?.Dispose();
            // A due time of 0 fires the first update at once; callbacks then run on thread-pool
            // threads every 100 ms and take turns on _gate.
            _displayUpdateTimer = new System.Threading.Timer(UpdateDisplaysCallback, null, 0, 100); // 10 Hz
            
            _logger?.LogVerbose(MODULE_ID, "LMRT-300", "Display update timer started (10 Hz)");
        }

        /// <summary>
        /// Stops the display update timer.
        /// </summary>
        private void StopDisplayUpdates()
        {
            // Timer.Dispose does not wait for a callback that is already running. Such a callback
            // blocks on _gate until Stop_NoLock finishes, then returns on the empty-profile check.
            _displayUpdateTimer?.Dispose();
            _displayUpdateTimer = null;
            _logger?.LogVerbose(MODULE_ID, "LMRT-301", "Display update timer stopped");
        }

        /// <summary>
        /// Callback for the display update timer. Updates all device displays based on current SimVar values.
        /// </summary>
        private void UpdateDisplaysCallback(object? state)
        {
            // Every exception is caught and logged, so a failing tick never escapes onto the
            // thread-pool thread, where an unhandled exception would end the process.
            try
            {
                lock (_gate)
                {
                    // Covers ticks that run after Stop, or before a profile is set.
                    if (_profileId == Guid.Empty) return;

                    foreach (var deviceState in _devices)
                    {
                        // The per-device try keeps one failing panel from stopping updates to the
                        // others.
                        try
                        {
                            UpdateDeviceDisplay(deviceState);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(MODULE_ID, "LMRT-W310", $"Error updating display for {deviceState.DeviceId}", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(MODULE_ID, "LMRT-W311", "Unhandled error in display update callback", ex);
            }
        }

        /// <summary>
        /// Last known values for each SimVar (used as fallback when SimConnect is paused)
        /// </summary>
        private readonly Dictionary<string, double> _lastKnownValues = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Updates the display for a single device based on its current mode configuration.
        /// </summary>
        private void UpdateDeviceDisplay(DeviceState deviceState)
        {
            // Runs with _gate held, either from the timer or from HandleModeChange. It writes both
            // rows and the LED byte into the device, then flushes them with the single
            // UpdateDisplays call at the end.
            var device = deviceState.TypedDevice;
            if (device is null) return;

            var currentMode = deviceState.CurrentMode;
            // With no config for the current mode the panel is blanked and returns early, so
            // SetLeds and UpdateDisplays are not reached on this path.
            if (!deviceState.ModeConfigs.TryGetValue(currentMode, out var modeConfig))
            {
                device.ClearDisplays();
                return;
            }

            // Update top row display (5-digit)
            if (modeConfig.TopRowDisplay is not null)
            {
                // SetTopRow is only called when the mode has a top source; with none, the top row
                // is not written on this tick.
                var topValue = GetDisplayValue(modeConfig.TopRowDisplay);
                var topText = FormatDisplayValue(topValue, 5, modeConfig.TopRowDisplay.Units);
                device.SetTopRow(topText);
            }

            // Update bottom row display (5-digit) or dashes for NAV/GS
            if (modeConfig.BottomRowDashes)
            {
                // BottomRowDashes takes priority over a configured bottom source.
                device.SetBottomRowDash();
            }
            else if (modeConfig.BottomRowDisplay is not null)
            {
                var bottomValue = GetDisplayValue(modeConfig.BottomRowDisplay);
                var bottomText = FormatDisplayValue(bottomValue, 5, modeConfig.BottomRowDisplay.Units);
                device.SetBottomRow(bottomText);
            }
            else
            {
                device.ClearBottomRow();
            }

            // Update LEDs based on button bindings
            byte leds = 0;
            // Builds the LED byte from zero on each tick. Every binding with an LED source turns
            // its bit on when the adjusted value is strictly above LedThreshold, so a value equal
            // to the threshold stays off, and a LED goes dark on the next tick once its value
            // falls.
            foreach (var kvp in deviceState.ButtonBindings)
            {
                if (kvp.Value.LedSource is not null)
                {
                    var ledValue = GetDisplayValue(kvp.Value.LedSource);
                    var isOn = ledValue > kvp.Value.LedThreshold;

                    // Maps both the Button_ form and the bare name to one bit, from AP in bit 0 to
                    // REV in bit 7; for example, AP and ALT lit gives 1 | 16 = 17. Names outside
                    // the list map to 0 and light nothing.
                    byte ledMask = kvp.Key.ToUpperInvariant() switch
                    {
                        "BUTTON_AP" or "AP" => 1,
                        "BUTTON_HDG" or "HDG" => 2,
                        "BUTTON_NAV" or "NAV" => 4,
                        "BUTTON_IAS" or "IAS" => 8,
                        "BUTTON_ALT" or "ALT" => 16,
                        "BUTTON_VS" or "VS" => 32,
                        "BUTTON_APR" or "APR" => 64,
                        "BUTTON_REV" or "REV" => 128,
                        _ => 0
                    };

                    if (isOn && ledMask != 0)
                    {
                        leds |= ledMask;
                    }
                }
            }
            device.SetLeds(leds);

            // Write to HID
            device.UpdateDisplays();
        }

        /// <summary>
        /// Gets the current value from a display source (SimVar), falling back to the last known value.
        /// </summary>
        private double GetDisplayValue(LogitechMultiPanelBindingsStore.DisplaySource source)
        {
            // The cache key joins the name and the units, using the same "number" default, so one
            // SimVar read in two units is cached as two entries.
            var cacheKey = $"{source.SourceName}|{source.Units ?? "number"}";
            
            try
            {
                // Only SimVar sources are read live; any other SourceType goes straight to the
                // cache lookup below.
                if (string.Equals(source.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase))
                {
                    var units = source.Units ?? "number";
                    if (SimConnectService.Instance.SimVarReader.TryGetValue(source.SourceName, units, out var rawValue))
                    {
                        // Scales the raw reading; for example, raw 0.5 with Multiplier 100 and
                        // Offset 0 gives 50. The adjusted value is cached, not the raw one.
                        var adjustedValue = (rawValue * source.Multiplier) + source.Offset;
                        _lastKnownValues[cacheKey] = adjustedValue;
                        return adjustedValue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read errors are only logged at verbose level and fall through to the cached
                // value.
                _logger?.LogVerbose(MODULE_ID, "LMRT-320", $"Error reading display source {source.SourceName}: {ex.Message}");
            }

            // Returns 0 when the source never had a successful read, so such a row shows 0 until
            // data arrives.
            if (!_lastKnownValues.TryGetValue(cacheKey, out var cached))
                return 0;

            return cached;
        }

        /// <summary>
        /// Formats a numeric value for display on the multi panel LCD.
        /// Handles heading wrap-around: headings below 0.5° display as 360.
        /// VS displays as signed feet per minute fitted to 5 digits.
        /// </summary>
        private string FormatDisplayValue(double value, int digits, string? units = null)
        {
            // Heading wrap: |hdg| < 0.5 → display as 360
            if (string.Equals(units, "degrees", StringComparison.OrdinalIgnoreCase) && Math.Abs(value) < 0.5)
            {
                // Example: 0.3 degrees gives "  360". A reading of 359.7 also shows 360 through
                // the rounding path below, while 359.4 shows 359.
                return "360".PadLeft(digits);
            }

            if (string.Equals(units, "feet per minute", StringComparison.OrdinalIgnoreCase))
            {
                // Signed path: -1250.4 rounds to -1250 and gives "-1250"; 700 gives "  700". The
                // sign is kept only for this unit.
                var vs = (int)Math.Round(value);
                if (vs < 0)
                    return ("-" + Math.Abs(vs)).PadLeft(digits);
                return vs.ToString().PadLeft(digits);
            }

            // Every other unit shows the rounded magnitude without its sign, so -3.6 displays as "
            // 4". Math.Round rounds halves to even, so 2.5 shows 2. PadLeft only pads, so a value
            // wider than digits, such as 123456, is returned at full length.
            var rounded = (int)Math.Round(Math.Abs(value));
            return rounded.ToString().PadLeft(digits);
        }

        /// <summary>
        /// Entry point for every panel event, raised on whatever thread the device uses. It finds
        /// the owning DeviceState under the lock, applies the device-layer gate, then dispatches on
        /// the control name without holding _gate.
        /// </summary>
        private void OnInput(object? sender, DeviceInputEvent e)
        {
            DeviceState? ds = null;
            lock (_gate)
            {
                // Matched by object reference against the sender, so an event from a device no
                // longer in the list finds nothing and is logged as unknown.
                ds = _devices.FirstOrDefault(d => ReferenceEquals(d.Device, sender));
            }

            if (ds is null)
            {
                _logger?.LogWarning(MODULE_ID, "LMRT-W400", $"Input from unknown device: {e.Control}");
                return;
            }

            _logger?.LogVerbose(MODULE_ID, "LMRT-400", $"Input received: {e.Control} from {ds.DeviceId}");

            // The layer gate is keyed by profile and device id. When it declines, the event is
            // dropped before any handler runs, and NotifyActivity is recorded only for events that
            // pass.
            var dlKeyLmp = Services.ControlBindings.DeviceLayerStore.KeyFromProfileDevice(_profileId, ds.DeviceId);
            if (!Services.ControlBindings.DeviceLayerGate.ShouldProcessButtons(dlKeyLmp))
                return;
            Services.ControlBindings.DeviceLayerGate.NotifyActivity(dlKeyLmp);

            // Button press/release from PressEdge(_Pressed) or ReleaseEdge(_Released)
            if (e.Control.EndsWith(PressedSuffix, StringComparison.Ordinal))
            {
                // Suffixes are tested before prefixes, so Button_AP_Pressed reaches
                // HandleSwitchPressed with the base name Button_AP rather than HandleButtonInput.
                HandleSwitchPressed(ds, e.Control.Substring(0, e.Control.Length - PressedSuffix.Length));
            }
            else if (e.Control.EndsWith(ReleasedSuffix, StringComparison.Ordinal))
            {
                HandleControlReleased(ds, e.Control.Substring(0, e.Control.Length - ReleasedSuffix.Length));
            }
            // Direct mode buttons (MODE_AP, MODE_HDG, etc.)
            else if (e.Control.StartsWith("Mode_"))
            {
                // The prefix tests are case-sensitive; Mode_ events change the displayed mode
                // instead of running an action. A name matching no suffix or prefix is ignored
                // without logging.
                HandleModeChange(ds, e.Control);
            }
            // Encoder ticks
            else if (e.Control.StartsWith("Encoder_"))
            {
                HandleEncoderInput(ds, e.Control);
            }
            else if (e.Control.StartsWith("Button_"))
            {
                HandleButtonInput(ds, e.Control);
            } 
            else if (e.Control.StartsWith("Switch_"))
            {
                HandleSwitchInput(ds, e.Control);
            }
        }

        /// <summary>
        /// Handles mode selector change (MODE_AP, MODE_HDG, MODE_NAV, etc.)
        /// </summary>
        private void HandleModeChange(DeviceState ds, string controlName)
        {
            // Extract mode from control name: "Mode_AP" -> "AP"
            var newMode = controlName.Substring(5); // Remove "Mode_" prefix
            // "Mode_" is 5 characters, so Mode_VS becomes VS. This comparison is case-sensitive,
            // unlike the config lookup. The display is refreshed at once under the lock instead of
            // waiting up to 100 ms for the next tick.
            lock (_gate)
            {
                if (ds.CurrentMode != newMode)
                {
                    _logger?.LogVerbose(MODULE_ID, "LMRT-410", $"Mode changed: {ds.CurrentMode} -> {newMode}");
                    ds.CurrentMode = newMode;
                    UpdateDeviceDisplay(ds);
                }
            }
        }

        /// <summary>
        /// Handles encoder input (Alt, Vs, Crs, Hdg, IAS CW/CCW) with unified full-binding support.
        /// Encoders support the same execution pipeline as buttons: Full bindings, ActionMode, 
        /// Condition/Gate, and full ActionMode (Single/Step/Sequence/Toggle/Hold).
        /// </summary>
        private void HandleEncoderInput(DeviceState ds, string controlName)
        {
            // Reads the event string and the action under the lock, then executes them outside it,
            // so running the action does not hold _gate.
            string? encoderEvent = null;
            LogitechMultiPanelBindingsStore.EncoderAction? encoderAction = null;
            lock (_gate)
            {
                // Input is dropped with a warning while ServiceGate reports that it is not
                // running.
                if (!ServiceGate.IsRunning)
                {
                    _logger?.LogWarning(MODULE_ID, "LMRT-W430", "Multi Panel encoder input received but service is not running");
                    return;
                }

                // Any name not ending in _CW, matched case-sensitively, is treated as
                // counter-clockwise.
                var isCW = controlName.EndsWith("_CW");
                var currentMode = ds.CurrentMode;
                
                if (!ds.ModeConfigs.TryGetValue(currentMode, out var config))
                {
                    _logger?.LogVerbose(MODULE_ID, "LMRT-431", $"No config for mode {currentMode}");
                    return;
                }

                // Three levels follow in priority order: the Full binding's Short slot, then
                // ActionType 0, 3 or 4, then the plain event string. Each level that sends
                // something returns; a level with empty fields falls through to the next, so a
                // mode can pair a Full binding with an event string.
                encoderEvent = isCW ? config.EncoderCW : config.EncoderCCW;
                encoderAction = isCW ? config.EncoderCWAction : config.EncoderCCWAction;
            }

            // Check Full binding first (highest priority)
            if (encoderAction?.Full is not null && ExecuteFullSlot(encoderAction.Full, controlName, useLongSlot: false))
            {
                return;
            }

            // Fall back to ActionMode / legacy
            if (encoderAction is not null && encoderAction.HasBinding())
            {
                // ActionType values other than 0, 3 and 4 go straight to the event string.
                switch (encoderAction.ActionType)
                {
                    case 0: // Keyboard
                        if (!string.IsNullOrEmpty(encoderAction.KeyboardChord))
                        {
                            _logger?.LogVerbose(MODULE_ID, "LMRT-432", $"Encoder keyboard chord: {encoderAction.KeyboardChord}");
                            KeyboardSender.SendChord(encoderAction.KeyboardChord);
                            return;
                        }
                        break;
                    
                    case 3: // X-Plane Command
                        if (!string.IsNullOrEmpty(encoderAction.XPlaneCommand))
                        {
                            _logger?.LogVerbose(MODULE_ID, "LMRT-433", $"Encoder X-Plane command: {encoderAction.XPlaneCommand}");
                            Services.XPlane.XPlaneService.SendCommand(encoderAction.XPlaneCommand);
                            return;
                        }
                        break;
                    
                    case 4: // X-Plane DataRef
                        // The value is parsed by float.TryParse with its default current-culture
                        // format; an unparsable value or an empty DataRef falls through to the
                        // event string.
                        if (!string.IsNullOrEmpty(encoderAction.XPlaneDataRef) && 
                            float.TryParse(encoderAction.XPlaneDataRefValue, out var drefValue))
                        {
                            _logger?.LogVerbose(MODULE_ID, "LMRT-434", $"Encoder X-Plane DataRef: {encoderAction.XPlaneDataRef}");
                            Services.XPlane.XPlaneService.SendDataRef(encoderAction.XPlaneDataRef, drefValue);
                            return;
                        }
                        break;
                }
            }

            // Final fallback: legacy event string
            if (!string.IsNullOrEmpty(encoderEvent))
            {
                _logger?.LogVerbose(MODULE_ID, "LMRT-430", $"Executing encoder event: {encoderEvent}");
                ExecuteEventString(encoderEvent);
            }
        }

        /// <summary>
        /// Handles button press with unified full-binding support (same as encoders):
        /// Full bindings -> ActionMode (Single/Step/Sequence/Toggle) -> Legacy action types
        /// </summary>
        private void HandleButtonInput(DeviceState ds, string controlName)
        {
            // Looks up the exact control name only, and an unbound button is ignored without
            // logging; the _Short and _Long name mapping is handled by HandleSwitchInput.
            LogitechMultiPanelBindingsStore.ButtonBinding? binding = null;
            lock (_gate)
            {
                if (!ServiceGate.IsRunning)
                {
                    _logger?.LogWarning(MODULE_ID, "LMRT-W440", "Multi Panel button input received but service is not running");
                    return;
                }

                ds.ButtonBindings.TryGetValue(controlName, out binding);
            }

            if (binding is null) return;

            ExecuteButtonBinding(binding, controlName);
        }

        /// <summary>
        /// Resolves a switch event in three ways: an exact name match; a _Short name that falls
        /// back to the base binding's normal slot; or a _Long name that uses the base binding's
        /// Full Long slot, or its LongPressAction as a separate binding when there is no Full. It
        /// then checks the press flag, so a short action already fired on press does not fire
        /// again.
        /// </summary>
        private void HandleSwitchInput(DeviceState ds, string controlName)
        {
            LogitechMultiPanelBindingsStore.ButtonBinding? binding = null;
            bool useLongSlot = false;

            lock (_gate)
            {
                if (!ServiceGate.IsRunning)
                {
                    _logger?.LogWarning(MODULE_ID, "LMRT-W450", "Multi Panel switch input received but service is not running");
                    return;
                }

                if (ds.ButtonBindings.TryGetValue(controlName, out binding))
                {
                    // exact match (e.g., "Switch_AP")
                }
                else if (controlName.EndsWith("_Short"))
                {
                    // "_Short" is 6 characters long, so Switch_AP_Short becomes Switch_AP.
                    var baseName = controlName.Substring(0, controlName.Length - 6);
                    ds.ButtonBindings.TryGetValue(baseName, out binding);
                }
                else if (controlName.EndsWith("_Long"))
                {
                    // "_Long" is 5 characters long. A base binding with neither Full nor
                    // LongPressAction leaves binding null, so the long event does nothing.
                    var baseName = controlName.Substring(0, controlName.Length - 5);
                    if (ds.ButtonBindings.TryGetValue(baseName, out var full))
                    {
                        if (full.Full is not null)
                        {
                            // With a Full binding, useLongSlot makes ExecuteFullSlot read the Long
                            // fields.
                            binding = full;
                            useLongSlot = true;
                        }
                        else if (full.LongPressAction is not null)
                        {
                            binding = full.LongPressAction;
                        }
                    }
                }
            }

            // Strip suffix for conditional state so Short and Long slots share one counter
            var baseControl = controlName.EndsWith("_Short")
                ? controlName.Substring(0, controlName.Length - 6)
                : controlName.EndsWith("_Long")
                    ? controlName.Substring(0, controlName.Length - 5)
                    : controlName;

            bool suppressedByPriorShort;
            lock (_gate)
            {
                // Removing the flag consumes it: if the press already fired the short action, this
                // one _Short or _Long event is swallowed, and the next one runs normally. This
                // runs even when binding is null, so the flag never lingers.
                suppressedByPriorShort = _shortFiredOnPress.Remove(DeviceKey(ds, baseControl));
            }
            if (suppressedByPriorShort)
                return;

            if (binding is not null)
            {
                ExecuteButtonBinding(binding, controlName, useLongSlot);
            }
        }

        /// <summary>
        /// Key for _shortFiredOnPress, which scopes each flag to one panel and one control as
        /// device id, then '|', then the control name.
        /// </summary>
        private static string DeviceKey(DeviceState ds, string control) => $"{ds.DeviceId}|{control}";

        /// <summary>
        /// Fires the Full Short slot on the press edge, but only when there is no separate
        /// baseName_Short binding, the binding has a Full Short slot, and the binding has no long
        /// or hold action. A successful fire sets the flag that HandleSwitchInput later consumes.
        /// </summary>
        private void HandleSwitchPressed(DeviceState ds, string baseName)
        {
            LogitechMultiPanelBindingsStore.ButtonBinding? b;
            lock (_gate)
            {
                if (!ServiceGate.IsRunning)
                    return;
                // Clears any flag left from an earlier press before deciding, so a stale flag
                // never suppresses this press's later event.
                _shortFiredOnPress.Remove(DeviceKey(ds, baseName));
                if (ds.ButtonBindings.ContainsKey(baseName + "_Short"))
                    return;
                if (!ds.ButtonBindings.TryGetValue(baseName, out b))
                    return;
            }

            var full = b?.Full;
            if (b is null || full is null || HasLongSlot(b) || !HasShortSlot(full))
                return;

            // The flag is set only when ExecuteFullSlot returns true, which also covers a closed
            // gate; a false result leaves the later Short event to run normally.
            if (ExecuteFullSlot(full, baseName, FullSlot.Short))
            {
                lock (_gate)
                    _shortFiredOnPress.Add(DeviceKey(ds, baseName));
                _logger?.LogVerbose(MODULE_ID, "LMRT-476", $"Short fired on press for {baseName}");
            }
        }

        /// <summary>
        /// Runs the Full Release slot on the release edge when one is configured. Its step and
        /// toggle counter is keyed by the name with _Released appended, so it is separate from the
        /// counters used on the press side.
        /// </summary>
        private void HandleControlReleased(DeviceState ds, string baseName)
        {
            LogitechMultiPanelBindingsStore.ButtonBinding? b;
            lock (_gate)
            {
                if (!ServiceGate.IsRunning)
                    return;
                if (!ds.ButtonBindings.TryGetValue(baseName, out b))
                    return;
            }

            var full = b?.Full;
            if (full is null || !HasReleaseSlot(full))
                return;

            if (ExecuteFullSlot(full, baseName + ReleasedSuffix, FullSlot.Release))
                _logger?.LogVerbose(MODULE_ID, "LMRT-477", $"Release fired for {baseName}");
        }

        /// <summary>
        /// True when the Short slot has a single action whose Kind is not None, conditional
        /// actions, or a non-empty sequence, step or toggle list. &amp;&amp; binds tighter than ||,
        /// so the first line reads as one clause.
        /// </summary>
        private static bool HasShortSlot(Services.ControlBindings.ButtonBindingStore.ButtonBinding f) =>
            f.Short is not null && f.Short.Kind != Services.ControlBindings.ButtonBindingStore.ActionKind.None ||
            f.Short?.ConditionalActions?.Count > 0 ||
            f.ShortSequence?.Count > 0 || f.ShortStep?.Count > 0 ||
            f.ShortToggleOnSeq?.Count > 0 || f.ShortToggleOffSeq?.Count > 0;

        private static bool HasReleaseSlot(Services.ControlBindings.ButtonBindingStore.ButtonBinding f) =>
            f.Release is not null && f.Release.Kind != Services.ControlBindings.ButtonBindingStore.ActionKind.None ||
            f.Release?.ConditionalActions?.Count > 0 ||
            f.ReleaseSequence?.Count > 0 || f.ReleaseStep?.Count > 0 ||
            f.ReleaseToggleOnSeq?.Count > 0 || f.ReleaseToggleOffSeq?.Count > 0;

        /// <summary>
        /// True if any legacy long or hold action is set, or any Full long or hold field is set or
        /// non-empty.
        /// </summary>
        private static bool HasLongSlot(LogitechMultiPanelBindingsStore.ButtonBinding b)
        {
            if (b.LongPressAction is not null || b.HoldAction is not null) return true;
            var f = b.Full;
            if (f is null) return false;
            return f.Long is not null || f.LongSequence?.Count > 0 || f.LongStep?.Count > 0 ||
                   f.LongToggleOnSeq?.Count > 0 || f.LongToggleOffSeq?.Count > 0 ||
                   f.Hold is not null || f.HoldSequence?.Count > 0 || f.HoldStep?.Count > 0;
        }

        /// <summary>
        /// Executes button binding using unified full-binding pipeline (same as encoders).
        /// Tries Full object first, then legacy ActionMode, then single action.
        /// </summary>
        private void ExecuteButtonBinding(
            LogitechMultiPanelBindingsStore.ButtonBinding binding, 
            string controlName,
            bool useLongSlot = false)
        {
            // Try Full binding first (unified execution)
            if (binding.Full is not null && ExecuteFullSlot(binding.Full, controlName, useLongSlot))
            {
                return;
            }

            // Fall back to legacy ActionMode / action type
            switch (binding.ActionType)
            {
                // Legacy dispatch runs when there is no Full binding or ExecuteFullSlot returned
                // false, which includes a caught exception. ActionType 0 sends a chord, 1 an event
                // string and 3 a command, and any other value uses EventName; a type whose field
                // is empty does not try the other fields.
                case 0: // Keyboard
                    if (!string.IsNullOrEmpty(binding.KeyboardChord))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LMRT-451", 
                            $"Executing keyboard chord: {binding.KeyboardChord} for {controlName}");
                        KeyboardSender.SendChord(binding.KeyboardChord);
                        return;
                    }
                    break;

                case 1: // SimConnect Event
                    if (!string.IsNullOrEmpty(binding.EventName))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LMRT-452", 
                            $"Executing SimConnect event: {binding.EventName} for {controlName}");
                        ExecuteEventString(binding.EventName);
                        return;
                    }
                    break;

                case 3: // X-Plane Command
                    if (!string.IsNullOrEmpty(binding.XPlaneCommand))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LMRT-453", 
                            $"Executing X-Plane command: {binding.XPlaneCommand} for {controlName}");
                        Services.XPlane.XPlaneService.SendCommand(binding.XPlaneCommand);
                        return;
                    }
                    break;

                // With an empty EventName the default case sends and logs nothing.
                default:
                    // Legacy fallback
                    if (!string.IsNullOrEmpty(binding.EventName))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LMRT-454", 
                            $"Executing legacy event: {binding.EventName} for {controlName}");
                        ExecuteEventString(binding.EventName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Maps the boolean used by the encoder and switch callers onto the Short or Long slot.
        /// </summary>
        private bool ExecuteFullSlot(
            Services.ControlBindings.ButtonBindingStore.ButtonBinding full,
            string controlName,
            bool useLongSlot)
        {
            return ExecuteFullSlot(full, controlName, useLongSlot ? FullSlot.Long : FullSlot.Short);
        }

        /// <summary>
        /// Runs one slot of a Full binding and reports whether the input was handled. It copies the
        /// slot's fields into locals and checks the gate, then tries a toggle (mode 3), a step
        /// (mode 2 or more), a sequence (mode 1), the single action and the conditional actions, in
        /// that order. False means nothing ran and tells the caller to fall back to legacy
        /// bindings; exceptions are logged and also return false.
        /// </summary>
        private bool ExecuteFullSlot(
            Services.ControlBindings.ButtonBindingStore.ButtonBinding full,
            string controlName,
            FullSlot slot)
        {
            try
            {
                int mode;
                Services.ControlBindings.ButtonBindingStore.ActionSpec? single;
                List<Services.ControlBindings.ButtonBindingStore.SequenceStep>? seq;
                List<Services.ControlBindings.ButtonBindingStore.ActionSpec>? step;
                List<Services.ControlBindings.ButtonBindingStore.SequenceStep>? seqOn;
                List<Services.ControlBindings.ButtonBindingStore.SequenceStep>? seqOff;
                Services.ControlBindings.ButtonBindingStore.ConditionSpec? slotGate;

                switch (slot)
                {
                    case FullSlot.Long:
                        mode = full.LongActionMode;
                        single = full.Long;
                        seq = full.LongSequence;
                        step = full.LongStep;
                        seqOn = full.LongToggleOnSeq;
                        seqOff = full.LongToggleOffSeq;
                        slotGate = full.LongGate;
                        break;
                    case FullSlot.Release:
                        mode = full.ReleaseActionMode;
                        single = full.Release;
                        seq = full.ReleaseSequence;
                        step = full.ReleaseStep;
                        seqOn = full.ReleaseToggleOnSeq;
                        seqOff = full.ReleaseToggleOffSeq;
                        slotGate = full.ReleaseGate;
                        break;
                    // Short, and any other value, reads the Short fields.
                    default:
                        mode = full.ShortActionMode;
                        single = full.Short;
                        seq = full.ShortSequence;
                        step = full.ShortStep;
                        seqOn = full.ShortToggleOnSeq;
                        seqOff = full.ShortToggleOffSeq;
                        slotGate = full.ShortGate;
                        break;
                }

                // Mode 0 skips the gate. A closed gate returns true, so callers treat the input as
                // handled and do not fall back to legacy actions.
                if (mode != 0 && !GlobalInputRuntime.PassesGate(slotGate, Guid.Empty, $"Logitech multi panel {controlName} {slot}"))
                    return true;

                // A toggle alternates through a two-position counter: the first press runs the on
                // sequence, the next one the off sequence. If the chosen list is empty, the method
                // falls through to the later checks, and the counter has still advanced.
                if (mode == 3 && (seqOn?.Count > 0 || seqOff?.Count > 0))
                {
                    var idx = NextStepPosition(controlName, 2);
                    var sequence = idx == 0 ? seqOn : seqOff;
                    if (sequence is { Count: > 0 })
                    {
                        RunSequence(sequence);
                        _logger?.LogVerbose(MODULE_ID, "LMRT-470", $"Executed toggle sequence for {controlName}");
                        return true;
                    }
                }

                // Mode 3 without toggle lists also cycles steps here. Example with three steps:
                // successive presses run index 0, 1, 2, then 0 again.
                if (mode >= 2 && step is { Count: > 0 })
                {
                    var idx = NextStepPosition(controlName, step.Count);
                    ActionExecutor.Execute(step[idx]);
                    _logger?.LogVerbose(MODULE_ID, "LMRT-471", $"Executed step {idx + 1}/{step.Count} for {controlName}");
                    return true;
                }

                if (mode == 1 && seq is { Count: > 0 })
                {
                    RunSequence(seq);
                    _logger?.LogVerbose(MODULE_ID, "LMRT-472", $"Executed sequence of {seq.Count} steps for {controlName}");
                    return true;
                }

                // The single action is used in any mode when the earlier checks found no matching
                // list.
                if (single is not null && single.Kind != Services.ControlBindings.ButtonBindingStore.ActionKind.None)
                {
                    ActionExecutor.Execute(single);
                    _logger?.LogVerbose(MODULE_ID, "LMRT-473", $"Executed {single.Kind} for {controlName}");
                    return true;
                }

                // An action of kind None still runs when it carries conditional actions.
                if (single is not null && single.ConditionalActions is { Count: > 0 })
                {
                    ActionExecutor.Execute(single);
                    _logger?.LogVerbose(MODULE_ID, "LMRT-474", $"Executed conditional action for {controlName}");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LMRT-E470", $"Error executing full binding for {controlName}", ex);
                return false;
            }
        }

        /// <summary>Rotating counter per control key (thread-safe).</summary>
        private int NextStepPosition(string key, int count)
        {
            // Returns the current position and stores the next one, wrapping at count. Taking cur
            // modulo count keeps the result in range if count shrank after a reload: a stored 4
            // with count now 3 returns 1 and stores 2. The key is whatever string the caller
            // passes, and a count of 0 or less returns 0 without touching the map.
            if (count <= 0) return 0;
            lock (_gate)
            {
                if (!_stepPositions.TryGetValue(key, out var cur)) cur = 0;
                _stepPositions[key] = (cur + 1) % count;
                return cur % count;
            }
        }

        /// <summary>
        /// Runs a sequence of steps with delays on a background thread.
        /// </summary>
        private void RunSequence(List<Services.ControlBindings.ButtonBindingStore.SequenceStep> steps)
        {
            // Runs on the thread pool without being awaited, so delays and holds never block input
            // or _gate; the caller returns at once, and overlapping presses can run sequences at
            // the same time. A failing step is logged and the loop continues with the next step.
            Task.Run(() =>
            {
                foreach (var step in steps)
                {
                    try
                    {
                        // DelayMs is waited before the step's action, also before a Pause or null
                        // action, which then does nothing else.
                        if (step.DelayMs > 0)
                            Thread.Sleep(step.DelayMs);

                        if (step.Action is null || step.Action.Kind == Services.ControlBindings.ButtonBindingStore.ActionKind.Pause)
                            continue;

                        // Steps that IsHeldVJoyStep accepts are pressed, held for HoldMs and
                        // released, instead of being executed once.
                        if (ActionExecutor.IsHeldVJoyStep(step.Action, step.HoldMs))
                        {
                            ActionExecutor.PressHeldVJoyStep(step.Action);
                            Thread.Sleep(step.HoldMs);
                            ActionExecutor.ReleaseHeldVJoyStep(step.Action);
                            continue;
                        }

                        ActionExecutor.Execute(step.Action);

                        // Pulsed DcsCommand actions get a release after HoldMs, or after 150 ms
                        // when HoldMs is 0 and IsDcsSequenceTap accepts the action; otherwise no
                        // release is sent here.
                        if (step.Action.Kind == Services.ControlBindings.ButtonBindingStore.ActionKind.DcsCommand &&
                            step.Action.DcsPulse)
                        {
                            if (step.HoldMs > 0 || ActionExecutor.IsDcsSequenceTap(step.Action))
                            {
                                Thread.Sleep(step.HoldMs > 0 ? step.HoldMs : 150);
                                ActionExecutor.TrySendDcsRelease(step.Action.SimEvent);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "LMRT-E475", "Error in sequence step", ex);
                    }
                }
            });
        }

        /// <summary>
        /// Routes an event string by prefix, ignoring case: XP: goes to SendCommand, XPREF: to
        /// SendDataRef, and anything else to SimConnectService.SendEvent with data 0.
        /// </summary>
        private void ExecuteEventString(string eventString)
        {
            if (string.IsNullOrEmpty(eventString)) return;

            // Check for X-Plane commands (XP: prefix)
            if (eventString.StartsWith("XP:", StringComparison.OrdinalIgnoreCase))
            {
                // "XP:" on its own leaves an empty command, which is dropped.
                var xplaneCommand = eventString.Substring(3); // Remove "XP:" prefix
                if (!string.IsNullOrEmpty(xplaneCommand))
                {
                    _logger?.LogVerbose(MODULE_ID, "LMRT-460", $"X-Plane Command: {xplaneCommand}");
                    Services.XPlane.XPlaneService.SendCommand(xplaneCommand);
                }
                return;
            }
            
            // Check for X-Plane DataRef (XPREF:value:dataref)
            if (eventString.StartsWith("XPREF:", StringComparison.OrdinalIgnoreCase))
            {
                // The value comes before the dataref: XPREF:2.5:some/ref gives the value 2.5 and
                // the dataref some/ref. The value is parsed with invariant culture, so the decimal
                // point is always '.'. A separator at position 0 means an empty value and is
                // rejected, and bad input is dropped without logging.
                var payload = eventString.Substring(6);
                var separator = payload.IndexOf(':');
                if (separator > 0)
                {
                    var valueText = payload.Substring(0, separator);
                    var dataRef = payload.Substring(separator + 1);
                    if (!string.IsNullOrEmpty(dataRef) && float.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LMRT-461", $"X-Plane DataRef: {dataRef} = {value}");
                        Services.XPlane.XPlaneService.SendDataRef(dataRef, value);
                    }
                }
                return;
            }
            
            // SimConnect event
            SimConnectService.SendEvent(eventString, 0); 
        }

        /// <summary>
        /// Per-device, per-control consecutive step counter: 0, 1, 2, 0, 1, 2, ...
        /// </summary>
        private readonly Dictionary<string, int> _stepPositions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds DeviceKey entries for controls whose Short slot already fired on press;
        /// HandleSwitchPressed sets them, HandleSwitchInput consumes them, and both do so only
        /// under _gate.
        /// </summary>
        private readonly HashSet<string> _shortFiredOnPress = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Press and release edge suffixes that OnInput strips to get the base control name.
        /// </summary>
        private const string PressedSuffix = "_Pressed";
        private const string ReleasedSuffix = "_Released";

        /// <summary>
        /// Selects which set of Full-binding fields ExecuteFullSlot reads.
        /// </summary>
        private enum FullSlot
        {
            Short,
            Long,
            Release
        }

        /// <summary>
        /// Calling it when nothing runs only disposes a null timer, logs, and resets state that is
        /// already empty.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                Stop_NoLock();
            }
        }

        /// <summary>
        /// The caller must hold _gate. Stops the timer first, then for each device detaches
        /// OnInput, blanks the displays, and stops and disposes it. Errors on one device are logged
        /// and the rest still stop, and the list and profile are reset afterwards.
        /// </summary>
        private void Stop_NoLock()
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "LMRT-500", "Stopping Logitech Multi Panel runtime");

                // Stop display update timer
                StopDisplayUpdates();

                foreach (var deviceState in _devices)
                {
                    try
                    {
                        // Detached first, so input arriving during shutdown no longer reaches
                        // OnInput.
                        deviceState.Device.Input -= OnInput;
                        
                        // Clear all displays before stopping
                        if (deviceState.TypedDevice is not null)
                        {
                            deviceState.TypedDevice.ClearDisplays();
                            System.Threading.Thread.Sleep(100); // Give HID time to send
                        }
                        
                        deviceState.Device.Stop();
                        deviceState.Device.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(MODULE_ID, "LMRT-W500", $"Error stopping device {deviceState.DeviceId}", ex);
                    }
                }

                _devices.Clear();
                // Step counters, press flags and cached display values are not cleared here, so
                // they carry over into the next start.
                _profileId = Guid.Empty;

                _logger?.LogVerbose(MODULE_ID, "LMRT-501", "Logitech Multi Panel runtime stopped");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LMRT-E500", 
                    "Error stopping Logitech Multi Panel runtime", ex);
            }
        }

        /// <summary>
        /// Reloads configurations for all connected devices.
        /// Call this after saving changes in the configuration panel.
        /// </summary>
        public void ReloadConfigurations()
        {
            // Re-reads every open device's configs from a new store and opens newly enabled
            // panels; it does nothing when no profile is running. Panels already open stay open,
            // including any that are no longer enabled.
            lock (_gate)
            {
                if (_profileId == Guid.Empty) return;

                var store = new LogitechMultiPanelBindingsStore();

                // Clear existing configs
                foreach (var deviceState in _devices)
                {
                    // Cleared and reloaded while the lock is held, so a timer tick or a handler
                    // never sees a half-loaded dictionary. CurrentMode is kept.
                    deviceState.ModeConfigs.Clear();
                    deviceState.ButtonBindings.Clear();
                    LoadDeviceConfigs(store, _profileId, deviceState);
                }

                // Reconnect any devices that are newly enabled
                var provider = new LogitechMultiPanelProvider();
                var descriptors = provider.Enumerate().ToList();

                foreach (var descriptor in descriptors)
                {
                    if (!store.IsDeviceEnabled(_profileId, descriptor.Id))
                        continue;

                    // Check if already connected
                    var existing = _devices.FirstOrDefault(d => 
                        string.Equals(d.DeviceId, descriptor.Id, StringComparison.OrdinalIgnoreCase));
                    
                    // Devices match by id ignoring case; ones already open are skipped, so they
                    // are never opened twice.
                    if (existing is not null)
                        continue;

                    // Same open, attach, start and roll-back order as Start_NoLock, with errors
                    // logged per device.
                    try
                    {
                        var duplexDevice = provider.OpenDuplex(descriptor);
                        if (duplexDevice is not null)
                        {
                            var deviceState = new DeviceState(duplexDevice, descriptor.Id);
                            LoadDeviceConfigs(store, _profileId, deviceState);

                            duplexDevice.Input += OnInput;
                            try
                            {
                                duplexDevice.Start();
                            }
                            catch
                            {
                                duplexDevice.Input -= OnInput;
                                duplexDevice.Dispose();
                                throw;
                            }

                            _devices.Add(deviceState);
                            _logger?.LogVerbose(MODULE_ID, "LMRT-601", 
                                $"Opened newly enabled device: {descriptor.DisplayName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "LMRT-E601", 
                            $"Error opening newly enabled device {descriptor.DisplayName}", ex);
                    }
                }

                // Restart display timer if we have devices
                if (_devices.Count > 0 && _displayUpdateTimer is null)
                {
                    // Starts the timer only when none exists; a running timer keeps its schedule.
                    StartDisplayUpdates();
                }

                _logger?.LogVerbose(MODULE_ID, "LMRT-600", 
                    $"Reloaded configurations, {_devices.Count} device(s) active");
            }
        }

        /// <summary>
        /// Dispose only stops; the singleton can start again afterwards because StartDisplayUpdates
        /// creates a new timer.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
