/*
 * Drives Logitech radio panels for the current profile. It opens each panel that the bindings
 * store enables and tracks which mode each stack's selector is in. It redraws the four displays
 * from simulator values every 100 ms, and turns selector, swap-button and encoder input into
 * X-Plane commands, X-Plane dataref writes or SimConnect events. StartForProfile or SwitchProfile
 * opens the devices and starts the display timer. Stop or Dispose tears both down, and
 * ReloadConfigurations refreshes configs and opens panels enabled since the start. The device list
 * is shared between callers, the timer thread and device input callbacks, and every read or change
 * of it happens under the _gate lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.LogitechRadioPanel;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.LogitechRadioPanel;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;

namespace HangarControl.Services.Input
{
    /// <summary>
    /// Process-wide singleton: the constructor is private, so Instance is the only object, and
    /// every profile switch and every input event works on the same device list.
    /// </summary>
    public sealed class LogitechRadioPanelRuntime : IDisposable
    {
        private const string MODULE_ID = "LogitechRadioPanelRuntime";
        /// <summary>
        /// Read from App.Logger once, when the type initializes; every call uses ?. so a null
        /// logger only silences logging.
        /// </summary>
        private static readonly ILogService _logger = App.Logger;

        // Singleton instance
        public static LogitechRadioPanelRuntime Instance { get; } = new();

        // Device state tracking
        private sealed class DeviceState
        {
            /// <summary>
            /// Per-panel runtime state: the opened device, its descriptor id, the mode each stack's
            /// selector last reported, and the configs and power settings loaded for the active
            /// profile.
            /// </summary>
            public IDuplexDevice Device { get; }
            public string DeviceId { get; }
            /// <summary>
            /// Both stacks assume COM1 until the panel sends a Switch1_ or Switch2_ event, so the
            /// first display updates use the COM1 configs.
            /// </summary>
            public string Stack1Mode { get; set; } = "COM1";
            public string Stack2Mode { get; set; } = "COM1";
            /// <summary>
            /// Keyed "Stack{n}|{mode}", for example "Stack1|COM1" for the default mode of stack 1;
            /// the case-insensitive comparer lets a differently cased mode reported by the switch
            /// still find its entry.
            /// </summary>
            public Dictionary<string, LogitechRadioPanelBindingsStore.ModeConfiguration> ModeConfigs { get; } = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Replaced wholesale by LoadDeviceConfigs on start and on every reload, and read by
            /// IsPanelUnpowered on each display update.
            /// </summary>
            public LogitechRadioPanelBindingsStore.PowerSettings Power { get; set; } = new();

            public DeviceState(IDuplexDevice device, string deviceId)
            {
                Device = device;
                DeviceId = deviceId;
            }
        }

        // Runtime state
        private readonly object _gate = new();
        /// <summary>
        /// Guarded by _gate. It holds only devices whose Start call succeeded, and Stop_NoLock
        /// empties it.
        /// </summary>
        private readonly List<DeviceState> _devices = new();
        /// <summary>
        /// Guid.Empty means no profile is running. Start_NoLock sets it before opening anything, so
        /// it stays set even when no panel is enabled.
        /// </summary>
        private Guid _profileId = Guid.Empty;
        /// <summary>
        /// Non-null only while display updates run; it is created when at least one device is open
        /// and disposed in Stop_NoLock.
        /// </summary>
        private System.Threading.Timer? _displayUpdateTimer;

        private LogitechRadioPanelRuntime()
        {
        }

        /// <summary>
        /// Start or switch to a specific profile
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            // Held across both stop and start, so the timer callback and the input handlers never
            // see a half-switched device list.
            lock (_gate)
            {
                try
                {
                    // Stop current if switching profiles
                    if (_profileId != profileId && _profileId != Guid.Empty)
                    {
                        // A different profile while one is running tears down the old devices
                        // first; with no profile running there is nothing to stop.
                        Stop_NoLock();
                    }

                    // The same profile with open devices is a no-op. The same profile with zero
                    // open devices falls through and enumerates again, so panels that are present
                    // now get opened.
                    if (_profileId == profileId && _devices.Count > 0)
                    {
                        _logger?.LogVerbose(MODULE_ID, "LRRT-100", $"Already running for profile {profileId:D}");
                        return;
                    }

                    Start_NoLock(profileId);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "LRRT-E100", "Error starting Logitech Radio Panel runtime", ex);
                    // Rethrown after logging so the caller sees the failure; the lock statement
                    // still releases _gate as the exception leaves.
                    throw;
                }
            }
        }

        /// <summary>
        /// Start runtime for profile (internal, requires lock)
        /// </summary>
        private void Start_NoLock(Guid profileId)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "LRRT-200", $"Starting Logitech Radio Panel runtime for profile {profileId:D}");

                _profileId = profileId;

                // Enumerate Logitech Radio Panel devices
                var provider = new LogitechRadioPanelProvider();
                // Materialized once, so the count can be logged and the list walked without
                // enumerating the provider twice.
                var allDevices = provider.Enumerate().ToList();

                _logger?.LogVerbose(MODULE_ID, "LRRT-201", $"Found {allDevices.Count} Logitech Radio Panel devices");

                var store = new LogitechRadioPanelBindingsStore();

                foreach (var descriptor in allDevices)
                {
                    // Panels that are not enabled for this profile are left closed and never get a
                    // DeviceState.
                    if (!store.IsDeviceEnabled(profileId, descriptor.Id))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LRRT-202", $"Device {descriptor.DisplayName} not enabled for this profile");
                        continue;
                    }

                    // Declared outside the try so the catch can release a device that opened but
                    // then failed during config loading, handler hookup or Start.
                    IDuplexDevice? opened = null;
                    try
                    {
                        var device = provider.OpenDuplex(descriptor);
                        opened = device;
                        if (device != null)
                        {
                            var deviceState = new DeviceState(device, descriptor.Id);
                            // Power and mode configs are loaded, and their SimVars subscribed,
                            // before the device is started.
                            LoadDeviceConfigs(store, profileId, deviceState);

                            device.Input += OnInput;
                            device.Start();

                            // The state joins _devices only after Start succeeds. That is what
                            // lets ReleaseUntracked_NoLock tell a failed, untracked device from
                            // one the list owns.
                            _devices.Add(deviceState);
                            _logger?.LogVerbose(MODULE_ID, "LRRT-203", $"Opened Logitech Radio Panel: {descriptor.DisplayName}, loaded {deviceState.ModeConfigs.Count} mode configs");
                        }
                        else
                        {
                            _logger?.LogWarning(MODULE_ID, "LRRT-W200", $"Failed to open device: {descriptor.DisplayName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "LRRT-E200", $"Error opening device {descriptor.DisplayName}", ex);
                        // Disposes the device that failed part-way through opening; a device
                        // already in _devices is left for Stop_NoLock.
                        ReleaseUntracked_NoLock(opened);
                    }
                }

                // Start display update timer
                if (_devices.Count > 0)
                {
                    // When no panel was opened the timer is not created, so nothing redraws
                    // displays or reads SimVars periodically.
                    StartDisplayUpdates();
                }

                _logger?.LogVerbose(MODULE_ID, "LRRT-204", $"Logitech Radio Panel runtime started with {_devices.Count} devices");

                // === TRACE DIAGNOSTIC ===
                HcLog.Trace(MODULE_ID, $"[LRP-DIAG] Runtime started: {_devices.Count} devices opened");
                foreach (var d in _devices)
                {
                    HcLog.Trace(MODULE_ID, $"[LRP-DIAG]   - {d.DeviceId}: {d.ModeConfigs.Count} mode configs");
                }
                // === FIN TRACE ===
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LRRT-E201", "Error during Logitech Radio Panel runtime start", ex);
                // Enumeration or store failures end the whole start. Devices opened before the
                // failure stay in _devices with _profileId set, and the next Stop disposes them.
                throw;
            }
        }

        /// <summary>
        /// Unhook and dispose a device that was opened but never added to _devices (requires lock)
        /// </summary>
        private void ReleaseUntracked_NoLock(IDuplexDevice? device)
        {
            // Does nothing for null. A device that made it into _devices belongs to the list and
            // is disposed only by Stop_NoLock.
            if (device == null || _devices.Any(d => ReferenceEquals(d.Device, device)))
                return;
            try
            {
                // Unhooked before disposal, in the same order Stop_NoLock uses for tracked
                // devices.
                device.Input -= OnInput;
                device.Dispose();
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LRRT-E301", "Error disposing Logitech Radio Panel device", ex);
            }
        }

        /// <summary>
        /// Load configuration for a device
        /// </summary>
        private void LoadDeviceConfigs(LogitechRadioPanelBindingsStore store, Guid profileId, DeviceState deviceState)
        {
            // Power settings are loaded and subscribed first, then every stack/mode config. Keys
            // are only added or overwritten, never removed, which is why ReloadConfigurations
            // clears ModeConfigs before calling this.
            deviceState.Power = store.GetPowerSettings(profileId, deviceState.DeviceId);
            SubscribePowerSource(deviceState.Power);
            // Sources for every mode are subscribed up front, not just the current one, so their
            // SimVars are requested before the selector ever reaches those modes.
            foreach (var (stackName, config) in store.GetAllModeConfigs(profileId, deviceState.DeviceId))
            {
                deviceState.ModeConfigs[stackName] = config;
                SubscribeDisplaySource(config.ActiveDisplay);
                SubscribeDisplaySource(config.StandbyDisplay);
            }
        }

        /// <summary>
        /// Subscribe to a display's data source
        /// </summary>
        private void SubscribeDisplaySource(LogitechRadioPanelBindingsStore.DisplaySource? source)
        {
            // Missing sources or blank names are skipped. Only SimVar sources are subscribed; any
            // other source type is left to GetDisplayValue, which reads nothing for it.
            if (source == null || string.IsNullOrEmpty(source.SourceName))
                return;

            if (!string.Equals(source.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                // Defaults to "number", the same default GetDisplayValue uses, so the subscription
                // and the later TryGetValue name the same variable and units pair.
                var units = source.Units ?? "number";
                SimConnectService.Instance.SimVarReader.SubscribeAsync(source.SourceName, units);
                _logger?.LogVerbose(MODULE_ID, "LRRT-160", $"Subscribed to SimVar: {source.SourceName} ({units})");
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and loading carries on with the next source.
                _logger?.LogWarning(MODULE_ID, "LRRT-W160", $"Failed to subscribe to SimVar: {source.SourceName}", ex);
            }
        }

        /// <summary>
        /// Used for both subscribing to and reading the power SimVar, so both calls address the
        /// same variable and units pair.
        /// </summary>
        private const string PowerUnits = "number";

        private void SubscribePowerSource(LogitechRadioPanelBindingsStore.PowerSettings? power)
        {
            // Disabled power handling, or a blank or whitespace-only SimVar name after trimming,
            // means the panel is always treated as powered.
            if (power == null || !power.Enabled)
                return;
            var varName = power.SimVar?.Trim();
            if (string.IsNullOrEmpty(varName))
                return;
            try
            {
                SimConnectService.Instance.SimVarReader.SubscribeAsync(varName, PowerUnits);
                _logger?.LogVerbose(MODULE_ID, "LRRT-165", $"Subscribed to power SimVar: {varName}");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(MODULE_ID, "LRRT-W165", $"Failed to subscribe to power SimVar: {varName}", ex);
            }
        }

        /// <summary>
        /// Return true if the panel has power enabled and its select SimVar is off (0 / false).
        /// When false (disabled or SimVar not ready), keep driving normally.
        /// </summary>
        private static bool IsPanelUnpowered(DeviceState state)
        {
            // Any failure while reading counts as powered, so a reader error never blanks the
            // panel.
            try
            {
                var power = state.Power;
                if (power == null || !power.Enabled)
                    return false;
                var varName = power.SimVar?.Trim();
                if (string.IsNullOrEmpty(varName))
                    return false;
                // No value from the reader also keeps the panel driven normally.
                if (!SimConnectService.Instance.SimVarReader.TryGetValue(varName, PowerUnits, out var value))
                    return false;
                // The 0.5 threshold turns a 0/1 SimVar into a switch: 0 means unpowered and both
                // displays of each stack blank, 1 means powered. A reading of 0.4 would also
                // blank.
                return value < 0.5;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Start periodic display updates
        /// </summary>
        private void StartDisplayUpdates()
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "LRRT-220", "Starting Logitech Radio Panel display updates");

                // A due time of zero makes the first refresh run at once, then every 100 ms on a
                // thread-pool thread. Ticks may overlap if one runs long, but each waits on _gate
                // inside UpdateDisplays.
                _displayUpdateTimer = new System.Threading.Timer(_ =>
                {
                    UpdateDisplays();
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(100));
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LRRT-E220", "Error starting display updates", ex);
            }
        }

        /// <summary>
        /// Update display values for all devices (periodic push).
        /// </summary>
        private void UpdateDisplays()
        {
            try
            {
                // Takes _gate so that Stop, a reload or an input handler cannot change _devices or
                // the stack modes mid-walk.
                lock (_gate)
                {
                    foreach (var deviceState in _devices)
                    {
                        // Only the concrete panel class exposes SetDisplay; other IDuplexDevice
                        // implementations are skipped.
                        if (deviceState.Device is not LogitechRadioPanelDevice device)
                            continue;

                        // Stack 1 feeds displays 0 (active) and 1 (standby), and stack 2 feeds
                        // displays 2 and 3; ProcessModeChange uses the same mapping for its
                        // immediate redraw.
                        UpdateStackDisplays(device, deviceState, 1, 0, 1);
                        UpdateStackDisplays(device, deviceState, 2, 2, 3);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the timer keeps firing, so the next tick tries again.
                _logger?.LogError(MODULE_ID, "LRRT-E230", "Error updating displays", ex);
            }
        }

        /// <summary>
        /// Update the active and standby displays of one stack based on its current mode.
        /// </summary>
        private void UpdateStackDisplays(LogitechRadioPanelDevice device, DeviceState state, int stackIndex, int activeDisplayIdx, int standbyDisplayIdx)
        {
            // Any stackIndex other than 1 reads stack 2's mode.
            var currentMode = stackIndex == 1 ? state.Stack1Mode : state.Stack2Mode;
            var configKey = $"Stack{stackIndex}|{currentMode}";

            // The power check runs before the config lookup, so an unpowered panel blanks both
            // displays even for modes that have configs.
            if (IsPanelUnpowered(state))
            {
                // Five spaces blank a 5-character display, and the false flag leaves the decimal
                // point off.
                device.SetDisplay(activeDisplayIdx, "     ", false);
                device.SetDisplay(standbyDisplayIdx, "     ", false);
                return;
            }

            // A mode with no config, such as a selector position the profile never bound, shows
            // blank on both displays of the stack.
            if (!state.ModeConfigs.TryGetValue(configKey, out var config))
            {
                device.SetDisplay(activeDisplayIdx, "     ", false);
                device.SetDisplay(standbyDisplayIdx, "     ", false);
                return;
            }

            if (config.ActiveDisplay != null)
            {
                var value = GetDisplayValue(config.ActiveDisplay);
                var isFrequency = IsFrequencyDisplay(config.ActiveDisplay);

                // An empty value is drawn as five spaces but keeps the source's decimal-point
                // flag. This happens for a COM833 value of 0, an unhandled source type, or a
                // formatting error.
                if (string.IsNullOrEmpty(value))
                    device.SetDisplay(activeDisplayIdx, "     ", isFrequency);
                else
                    device.SetDisplay(activeDisplayIdx, value, isFrequency);
            }
            else
            {
                device.SetDisplay(activeDisplayIdx, "     ", false);
            }

            if (config.StandbyDisplay != null)
            {
                var value = GetDisplayValue(config.StandbyDisplay);
                var isFrequency = IsFrequencyDisplay(config.StandbyDisplay);

                if (string.IsNullOrEmpty(value))
                    device.SetDisplay(standbyDisplayIdx, "     ", isFrequency);
                else
                    device.SetDisplay(standbyDisplayIdx, value, isFrequency);
            }
            else
            {
                device.SetDisplay(standbyDisplayIdx, "     ", false);
            }
        }

        /// <summary>
        /// Check if a display source is a frequency type (for decimal point)
        /// </summary>
        private bool IsFrequencyDisplay(LogitechRadioPanelBindingsStore.DisplaySource source)
        {
            // Upper-cased so matching ignores case; a null name becomes "" and gives false. A name
            // needs COM, NAV or ADF plus FREQUENCY anywhere in it, so "com standby frequency"
            // matches.
            var name = source.SourceName?.ToUpperInvariant() ?? "";
            // COM Radio, NAV Radio, ADF Radio
            if (name.Contains("COM") && name.Contains("FREQUENCY")) return true;
            if (name.Contains("NAV") && name.Contains("FREQUENCY")) return true;
            if (name.Contains("ADF") && name.Contains("FREQUENCY")) return true;
            return false;
        }

        /// <summary>
        /// Get current display value from data source with formatting
        /// </summary>
        private string GetDisplayValue(LogitechRadioPanelBindingsStore.DisplaySource source)
        {
            try
            {
                double rawValue = 0.0;

                // Source type is compared case-insensitively; null or unknown types return "",
                // which UpdateStackDisplays draws as blanks.
                switch (source.SourceType?.ToUpperInvariant())
                {
                    case "SIMVAR":
                        if (!string.IsNullOrEmpty(source.SourceName))
                        {
                            var units = source.Units ?? "number";
                            // The return value is ignored, so rawValue holds whatever the reader
                            // writes to the out parameter.
                            SimConnectService.Instance.SimVarReader.TryGetValue(source.SourceName, units, out rawValue);
                        }
                        break;

                    case "LVAR":
                        if (!string.IsNullOrEmpty(source.SourceName))
                        {
                            rawValue = 0.0;
                        }
                        break;

                    default:
                        return "";
                }

                // Apply multiplier and offset
                var scaledValue = rawValue * source.Multiplier + source.Offset;

                // Format the value
                var format = source.Format?.Trim();
                // The value was scaled as raw × Multiplier + Offset, for example 0.5 × 100 + 0 =
                // 50. A missing or blank Format falls back to D5.
                if (string.IsNullOrEmpty(format))
                    format = "D5"; // Default: 5 digits

                // COM833 formatting
                if (string.Equals(format, "COM833", StringComparison.OrdinalIgnoreCase))
                {
                    // Normalize the value below 1000
                    double normalized = Math.Abs(scaledValue);
                    // Divides by 1000 until the value drops below 1000, so 118250000 → 118250 →
                    // 118.25, while 118.25 passes through unchanged; the sign was already dropped
                    // by Math.Abs.
                    while (normalized >= 1000)
                        normalized /= 1000.0;

                    // Quantize to steps of 5
                    long intFreq = (long)Math.Round(normalized * 1000.0 / 5.0) * 5L;

                    // If frequency is 0, return empty to clear display
                    if (intFreq == 0)
                        return "";

                    // Build display string: extract last 5 digits and insert decimal at position 2
                    var digitsOnly = (intFreq % 100000).ToString("D5");
                    // Worked through for 118.25: ×1000 gives 118250, already a multiple of 5; %
                    // 100000 keeps 18250, giving "18.250". 121.5 gives "21.500". Values below
                    // 0.0025 round to 0 and return empty.
                    return digitsOnly.Substring(0, 2) + "." + digitsOnly.Substring(2);
                }
                else if (format.StartsWith("F", StringComparison.OrdinalIgnoreCase))
                {
                    // Float format (ex: F2)
                    var floatStr = scaledValue.ToString(format);
                    // Ensure exactly 5 characters - truncate longer values, pad shorter ones
                    if (floatStr.Length > 5)
                        floatStr = floatStr.Substring(0, 5);
                    else
                        floatStr = floatStr.PadLeft(5);
                    // For example F2 of 0.5 gives "0.50", padded to " 0.50". Leading zeros before
                    // the first other non-space character then become spaces, giving "  .50".
                    // Longer strings are cut on the right, so 123.45 shows "123.4".
                    var floatChars = floatStr.ToCharArray();
                    for (int i = 0; i < floatChars.Length; i++)
                    {
                        if (floatChars[i] == '0')
                            floatChars[i] = ' ';
                        else if (floatChars[i] != ' ')
                            break;
                    }
                    return new string(floatChars);
                }
                else
                {
                    // Default 5-digit formatting (D5, etc.) - suppress leading zeros
                    var intValue = (long)Math.Round(scaledValue);
                    // Rounded to a whole number first, because D formats only apply to integer
                    // types: 123.4 → 123 → "00123" → "  123".
                    var chars = intValue.ToString(format).ToCharArray();
                    for (int i = 0; i < chars.Length; i++)
                    {
                        // Stops at the first non-zero character, including a minus sign, so D5 of
                        // -5 stays "-00005".
                        if (chars[i] == '0')
                            chars[i] = ' ';
                        else
                            break;
                    }
                    // If ALL characters are spaces after suppression, and value is 0, restore the last character
                    // so 0 displays as "    0" instead of "     "
                    if (chars.All(c => c == ' ') && chars.Length > 0)
                    {
                        chars[chars.Length - 1] = '0';
                    }
                    return new string(chars);
                }
            }
            catch (Exception ex)
            {
                // Any formatting exception, such as an unsupported format string, is logged and
                // the display goes blank.
                _logger?.LogError(MODULE_ID, "LRRT-E240", $"Error getting display value for {source.SourceName}", ex);
                return "";
            }
        }

        /// <summary>
        /// Switch profiles
        /// </summary>
        public void SwitchProfile(Guid profileId)
        {
            // Takes the same path as StartForProfile, including the no-op when that profile is
            // already running with devices.
            StartForProfile(profileId);
        }

        /// <summary>
        /// Stop runtime
        /// </summary>
        public void Stop()
        {
            // Uses the same lock as start, reload and the display timer, so Stop waits for any
            // tick or input handling that currently holds it.
            lock (_gate)
            {
                try
                {
                    Stop_NoLock();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "LRRT-E303", "Error in public Stop method", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Stop runtime (internal, requires lock)
        /// </summary>
        private void Stop_NoLock()
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "LRRT-300", "Stopping Logitech Radio Panel runtime");

                // The timer is disposed before the devices. A tick already waiting on _gate runs
                // after the lock is released and finds an empty list.
                _displayUpdateTimer?.Dispose();
                _displayUpdateTimer = null;

                int disposed = 0;
                foreach (var deviceState in _devices)
                {
                    try
                    {
                        // Each device is unhooked and disposed in its own try, so one failing
                        // device does not stop the rest; failed ones are still dropped by the
                        // Clear below.
                        deviceState.Device.Input -= OnInput;
                        deviceState.Device.Dispose();
                        disposed++;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "LRRT-E301", "Error disposing Logitech Radio Panel device", ex);
                    }
                }

                _devices.Clear();
                // Resetting to Empty marks the runtime as stopped, which ReloadConfigurations
                // checks before doing anything.
                _profileId = Guid.Empty;

                _logger?.LogVerbose(MODULE_ID, "LRRT-301", $"Logitech Radio Panel runtime stopped (disposed {disposed} devices)");
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so a caller such as StartForProfile goes on to start
                // the new profile.
                _logger?.LogError(MODULE_ID, "LRRT-E300", "Error during Logitech Radio Panel runtime stop", ex);
            }
        }

        /// <summary>
        /// Handle input events from Logitech Radio Panel devices
        /// </summary>
        private void OnInput(object? sender, DeviceInputEvent e)
        {
            // Runs on whichever thread the device raises Input on. _gate is held only for the
            // lookup, and each Process method takes it again itself.
            try
            {
                if (sender is not IDuplexDevice device)
                {
                    _logger?.LogWarning(MODULE_ID, "LRRT-W400", "Input event from unknown sender type");
                    return;
                }

                // The sender is matched to its state by descriptor id, case-insensitively, rather
                // than by object reference.
                var deviceId = device.Descriptor.Id;

                DeviceState? deviceState;
                lock (_gate)
                {
                    deviceState = _devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                }

                if (deviceState == null)
                {
                    // When no tracked state has this id, the event is logged and dropped.
                    _logger?.LogWarning(MODULE_ID, "LRRT-W401", $"Input from unknown device: {deviceId}");
                    return;
                }

                // Ignore input when the device layer gate does not allow it (see DeviceLayerGate).
                if (!HangarControl.Services.ControlBindings.DeviceLayerGate
                        .ShouldProcessButtons(HangarControl.Services.ControlBindings.DeviceLayerStore.KeyFromProfileDevice(_profileId, deviceState.DeviceId)))
                { return; }
                // Only input that passed the layer gate is reported as activity, under a key built
                // from profile and device id, and that happens before the control is dispatched.
                HangarControl.Services.ControlBindings.DeviceLayerGate
                    .NotifyActivity(HangarControl.Services.ControlBindings.DeviceLayerStore.KeyFromProfileDevice(_profileId, deviceState.DeviceId));
                // Handle mode switch events
                if (e.Control.StartsWith("Switch1_"))
                {
                    // The text after the prefix becomes the new mode, so "Switch1_COM1" selects
                    // mode "COM1" for stack 1.
                    var newMode = e.Control.Substring("Switch1_".Length);
                    ProcessModeChange(deviceState, 1, newMode);
                }
                else if (e.Control.StartsWith("Switch2_"))
                {
                    var newMode = e.Control.Substring("Switch2_".Length);
                    ProcessModeChange(deviceState, 2, newMode);
                }
                // Handle swap button events
                else if (e.Control == "ActStdby1")
                {
                    ProcessSwapButton(deviceState, 1);
                }
                else if (e.Control == "ActStdby2")
                {
                    ProcessSwapButton(deviceState, 2);
                }
                // Handle encoder events
                else if (e.Control.StartsWith("Encoder"))
                {
                    // Any control starting with "Encoder" is parsed further; controls matching
                    // none of these branches are ignored.
                    ProcessEncoderInput(deviceState, e.Control);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LRRT-E400", "Error processing Logitech Radio Panel input", ex);
            }
        }

        /// <summary>
        /// Process mode change for a stack
        /// </summary>
        private void ProcessModeChange(DeviceState deviceState, int stackIndex, string newMode)
        {
            // Holds _gate for the whole change, so the timer cannot draw this stack while its mode
            // is half-updated.
            lock (_gate)
            {
                try
                {
                    var currentMode = stackIndex == 1 ? deviceState.Stack1Mode : deviceState.Stack2Mode;

                    // A repeated report of the position already set, compared case-insensitively,
                    // does nothing.
                    if (string.Equals(currentMode, newMode, StringComparison.OrdinalIgnoreCase))
                        return;

                    // Update mode
                    if (stackIndex == 1)
                        deviceState.Stack1Mode = newMode;
                    else
                        deviceState.Stack2Mode = newMode;

                    _logger?.LogVerbose(MODULE_ID, "LRRT-410", $"Stack {stackIndex} mode changed: {currentMode} -> {newMode}");

                    // Ensure subscriptions for new mode
                    var configKey = $"Stack{stackIndex}|{newMode}";
                    // The new mode's sources are subscribed again before the immediate redraw
                    // below; a mode without a config just redraws blank.
                    if (deviceState.ModeConfigs.TryGetValue(configKey, out var config))
                    {
                        SubscribeDisplaySource(config.ActiveDisplay);
                        SubscribeDisplaySource(config.StandbyDisplay);
                    }

                    // Refresh the displays of this stack only
                    if (deviceState.Device is LogitechRadioPanelDevice device)
                    {
                        // Redrawn at once, instead of waiting up to 100 ms for the next timer
                        // tick.
                        if (stackIndex == 1)
                            UpdateStackDisplays(device, deviceState, 1, 0, 1);
                        else
                            UpdateStackDisplays(device, deviceState, 2, 2, 3);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "LRRT-E410", $"Error processing mode change for stack {stackIndex}", ex);
                }
            }
        }

        /// <summary>
        /// Process swap button press
        /// </summary>
        private void ProcessSwapButton(DeviceState deviceState, int stackIndex)
        {
            // Filled in under the lock and used after it; both stay null on every early return.
            string? swapEvent = null;
            string? currentMode = null;

            lock (_gate)
            {
                // When ServiceGate reports the service is not running, the press is logged and
                // dropped; otherwise the current mode's config supplies SwapEvent.
                try
                {
                    // Check if SimConnect service is running
                    if (!ServiceGate.IsRunning)
                    {
                        _logger?.LogWarning(MODULE_ID, "LRRT-W420", "Radio Panel swap button pressed but service is not running");
                        return;
                    }

                    currentMode = stackIndex == 1 ? deviceState.Stack1Mode : deviceState.Stack2Mode;
                    var configKey = $"Stack{stackIndex}|{currentMode}";

                    if (!deviceState.ModeConfigs.TryGetValue(configKey, out var config))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LRRT-421", $"No config for {configKey}");
                        return;
                    }

                    swapEvent = config.SwapEvent;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "LRRT-E420", $"Error processing swap button for stack {stackIndex}", ex);
                    return;
                }
            }

            // The event is sent after _gate is released, so the timer and other input do not wait
            // on the send; an empty SwapEvent sends nothing.
            if (!string.IsNullOrEmpty(swapEvent))
            {
                _logger?.LogVerbose(MODULE_ID, "LRRT-420", $"Executing swap event for Stack{stackIndex} {currentMode}: {swapEvent}");
                ExecuteEventString(swapEvent);
            }
        }

        /// <summary>
        /// Process encoder input
        /// </summary>
        private void ProcessEncoderInput(DeviceState deviceState, string controlName)
        {
            string? eventString = null;

            lock (_gate)
            {
                try
                {
                    // Check if SimConnect service is running
                    if (!ServiceGate.IsRunning)
                    {
                        _logger?.LogWarning(MODULE_ID, "LRRT-W430", "Radio Panel encoder input received but service is not running");
                        return;
                    }

                    // Parse encoder name (ex: Encoder1_Outer_CW)
                    var parts = controlName.Split('_');
                    // Expects exactly three parts, for example "Encoder1_Outer_CW" splits into
                    // Encoder1, Outer and CW; any other count is logged and dropped.
                    if (parts.Length != 3)
                    {
                        _logger?.LogWarning(MODULE_ID, "LRRT-W431", $"Invalid encoder control format: {controlName}");
                        return;
                    }

                    // Only "Encoder1" selects stack 1; every other first part, "Encoder2"
                    // included, selects stack 2.
                    var encoderNum = parts[0] == "Encoder1" ? 1 : 2;
                    var ring = parts[1];
                    var direction = parts[2];

                    // Get current mode for this stack
                    var currentMode = encoderNum == 1 ? deviceState.Stack1Mode : deviceState.Stack2Mode;
                    var configKey = $"Stack{encoderNum}|{currentMode}";

                    if (!deviceState.ModeConfigs.TryGetValue(configKey, out var config))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LRRT-432", $"No config for {configKey}");
                        return;
                    }

                    // Get the appropriate event
                    eventString = ring switch
                    {
                        "Outer" when direction == "CW" => config.OuterEncoderCW,
                        "Outer" when direction == "CCW" => config.OuterEncoderCCW,
                        "Inner" when direction == "CW" => config.InnerEncoderCW,
                        "Inner" when direction == "CCW" => config.InnerEncoderCCW,
                        _ => null
                    };
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "LRRT-E430", $"Error processing encoder input: {controlName}", ex);
                    return;
                }
            }

            // Ring and direction pick one of the four configured events; unknown ring or direction
            // names give null and nothing is sent. As with the swap button, sending happens
            // outside the lock.
            if (!string.IsNullOrEmpty(eventString))
            {
                _logger?.LogVerbose(MODULE_ID, "LRRT-430", $"Executing encoder event: {eventString}");
                ExecuteEventString(eventString);
            }
        }

        /// <summary>
        /// Execute X-Plane or SimConnect event
        /// </summary>
        private void ExecuteEventString(string eventString)
        {
            // The prefix decides the target: "XP:" is an X-Plane command, "XPREF:" an X-Plane
            // dataref write, and anything else a SimConnect event name.
            if (string.IsNullOrEmpty(eventString))
                return;

            // X-Plane command format - XP:PATH
            if (eventString.StartsWith("XP:", StringComparison.OrdinalIgnoreCase))
            {
                // For example "XP:a/b" sends command "a/b", while "XP:" alone sends nothing.
                var commandPath = eventString.Substring(3);
                if (!string.IsNullOrEmpty(commandPath))
                {
                    _logger?.LogVerbose(MODULE_ID, "LRRT-440", $"X-Plane Command: {commandPath}");
                    XPlaneService.SendCommand(commandPath);
                }
            }
            // X-Plane DataRef format - XPREF:VALUE:PATH
            else if (eventString.StartsWith("XPREF:", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "XPREF:1:a/b" sends the value 1 to dataref "a/b". The value must be
                // non-empty and parse as a float in the invariant culture, otherwise nothing is
                // sent. "XPREF:" never starts with "XP:", so the two checks don't overlap.
                var remaining = eventString.Substring(6);
                var colonIdx = remaining.IndexOf(':');
                if (colonIdx > 0)
                {
                    var valueStr = remaining.Substring(0, colonIdx);
                    // The dataref is everything after the first colon, so any further colons stay
                    // in the path: "XPREF:1:a:b" writes 1 to "a:b".
                    var dataref = remaining.Substring(colonIdx + 1);
                    if (!string.IsNullOrEmpty(dataref) && float.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LRRT-441", $"X-Plane DataRef: {dataref} = {value}");
                        XPlaneService.SendDataRef(dataref, value);
                    }
                }
            }
            // SimConnect event
            else
            {
                // Any other string is passed to SimConnectService.SendEvent as the event name,
                // with 0 as the second argument.
                SimConnectService.SendEvent(eventString, 0);
            }
        }

        /// <summary>
        /// Reload configurations for current profile
        /// </summary>
        public void ReloadConfigurations()
        {
            lock (_gate)
            {
                // There is nothing to reload while stopped; StartForProfile loads configs itself.
                if (_profileId == Guid.Empty)
                    return;

                var store = new LogitechRadioPanelBindingsStore();

                // Reload configs for existing devices
                foreach (var deviceState in _devices)
                {
                    // Cleared first so that modes removed from the profile disappear, because
                    // LoadDeviceConfigs only adds or overwrites keys.
                    deviceState.ModeConfigs.Clear();
                    LoadDeviceConfigs(store, _profileId, deviceState);
                }

                // Check for newly enabled devices (devices enabled after service started)
                var provider = new LogitechRadioPanelProvider();
                var allDevices = provider.Enumerate().ToList();

                foreach (var descriptor in allDevices)
                {
                    // Only devices not yet tracked are opened here; already open devices keep
                    // running and their enabled flag is not looked at again.
                    if (!store.IsDeviceEnabled(_profileId, descriptor.Id))
                        continue;

                    // Skip devices that are already open
                    if (_devices.Any(d => string.Equals(d.DeviceId, descriptor.Id, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    IDuplexDevice? opened = null;
                    try
                    {
                        var device = provider.OpenDuplex(descriptor);
                        opened = device;
                        if (device != null)
                        {
                            var deviceState = new DeviceState(device, descriptor.Id);
                            LoadDeviceConfigs(store, _profileId, deviceState);

                            device.Input += OnInput;
                            device.Start();

                            _devices.Add(deviceState);
                            _logger?.LogVerbose(MODULE_ID, "LRRT-501", $"Opened newly enabled device: {descriptor.DisplayName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "LRRT-E501", $"Error opening newly enabled device {descriptor.DisplayName}", ex);
                        ReleaseUntracked_NoLock(opened);
                    }
                }

                // Start or restart display update timer if needed
                if (_devices.Count > 0 && _displayUpdateTimer == null)
                {
                    // The timer is created only when missing. A reload that opens the first device
                    // starts updates, and a running timer is left as it is.
                    StartDisplayUpdates();
                }

                _logger?.LogVerbose(MODULE_ID, "LRRT-500", $"Reloaded configurations, {_devices.Count} device(s) active");
            }
        }

        /// <summary>
        /// Stops the runtime. Because Instance is static and Stop resets the state, StartForProfile
        /// can start it again afterwards.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
