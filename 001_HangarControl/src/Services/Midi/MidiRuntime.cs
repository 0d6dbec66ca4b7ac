using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Windows;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.Midi;
using HangarControl.Services.Midi;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services;
using HangarControl.Services.VJoy;
using HangarControl.Services.Input;
using HangarControl.Services.XPlane;
using HangarControl.Helpers;
using HangarControl.Views.ControlBindings;
using HangarControl.Views.Midi;

namespace HangarControl.Services.Midi
{
    /// <summary>
    /// Service that manages MIDI device opening and binding execution.
    /// Integrated with new MidiDeviceBindingsStore for structured device-type bindings.
    /// </summary>
    public sealed class MidiRuntime : IDisposable
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static MidiRuntime Instance { get; } = new();

        private static readonly Diagnostics.Interfaces.ILogService _logger = App.Logger;
        private const string MODULE_ID = "ControlBindings";

        private readonly MidiProvider _provider = MidiProvider.Instance;
        private readonly MidiBindingsStore _store = new();
        private readonly object _gate = new();

        private Guid _profileId = Guid.Empty;
        private List<IInputDevice> _open = new();
        private Dictionary<string, MidiBindingsStore.MidiBinding> _bindings = new(StringComparer.OrdinalIgnoreCase);

        // New structured device bindings
        private readonly MidiDeviceBindingsStore _deviceStore = new();
        private Dictionary<string, MidiDeviceBindingsStore.MidiDeviceBinding> _deviceBindings = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a full token, including its channel, to a control. The first registration wins.
        /// </summary>
        private readonly Dictionary<string, (string deviceId, string controlId, MidiDeviceDefinition.InputType type)> _tokenToControl = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Channel-free keys such as {deviceId}|midi.cc|16. Controls of one device that differ
        /// only by channel share one entry.
        /// </summary>
        private readonly Dictionary<string, (string deviceId, string controlId, MidiDeviceDefinition.InputType type)> _tokenToControlNoChannel = new(StringComparer.OrdinalIgnoreCase);

        // Per-token encoder mode tracking — tracks "Relative" vs "Absolute" per input token,
        // since a single device can have multiple modes with different encoder modes
        private readonly Dictionary<string, string> _tokenEncoderMode = new(StringComparer.OrdinalIgnoreCase);

        // Per token source mode tracking to detect mode mismatches at runtime.
        // ModeId that each token was parsed from, e.g. "mackie" or "hui".
        private readonly Dictionary<string, string> _tokenSourceMode = new(StringComparer.OrdinalIgnoreCase);

        // Per device mode mismatch counter - after MODE_DETECT_THRESHOLD consecutive
        // received tokens that do not match _deviceDefs mode, we trigger an automatic mode update.
        private const int MODE_DETECT_THRESHOLD = 3;
        /// <summary>
        /// Counts consecutive mismatched tokens per device. A token that matches the active mode
        /// resets it.
        /// </summary>
        private readonly Dictionary<string, int> _modeMismatchCount = new(StringComparer.OrdinalIgnoreCase);

        // All device definitions found for each device name, keyed by DeviceId.
        // Stored so SwapToDetectedMode can pick a different mode without re-opening the device.
        private readonly Dictionary<string, List<MidiDeviceDefinition>> _allDeviceDefs = new(StringComparer.OrdinalIgnoreCase);

        // Device-level encoder settings (acceleration)
        private Dictionary<string, MidiDeviceBindingsStore.EncoderDeviceSettings> _encoderSettings = new(StringComparer.OrdinalIgnoreCase);

        // Acceleration timing: key = "{deviceId}|{bank}|{controlId}|{direction}", value = accumulated steps in window
        private readonly Dictionary<string, int> _stepAccumulators = new(StringComparer.OrdinalIgnoreCase);

        // Acceleration detection: track timestamps of recent encoder steps per binding key
        // key = "{deviceId}|{bank}|{controlId}|{direction}", value = circular buffer of recent step timestamps
        private readonly Dictionary<string, long[]> _accelHistory = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _accelHistoryIdx = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Four timestamps give three intervals to average.
        /// </summary>
        private const int ACCEL_HISTORY_SIZE = 4;
        /// <summary>
        /// An average step gap below this many milliseconds counts as fast turning.
        /// </summary>
        private const int ACCEL_THRESHOLD_MS = 60;
        /// <summary>
        /// Stopwatch ticks per millisecond, used to convert timestamp differences.
        /// </summary>
        private static readonly long TicksPerMs = System.Diagnostics.Stopwatch.Frequency / 1000;

        // Long press tracking: key = "{deviceId}|{token}", value = Timer
        private readonly Dictionary<string, System.Timers.Timer> _longPressTimers = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _buttonPressed = new(StringComparer.OrdinalIgnoreCase);

        // GUID each held button's press was injected on, keyed by "{deviceId}|{controlId}".
        private readonly Dictionary<string, Guid> _pressedButtonGuids = new(StringComparer.OrdinalIgnoreCase);

        // Physical press matching for device layers — see GlobalInputRuntime.cs for the full rationale
        private readonly HashSet<string> _acceptedButtonPresses = new(StringComparer.OrdinalIgnoreCase);

        // Encoder neutral position per device definition (64 for most, 128 for HUI)
        private int _encoderNeutral = 64;

        // Per-token last encoder value for diff-based direction. Shared across devices since
        // encoder positions are per physical knob. Keys are "{deviceId}|{controlId}".
        private readonly Dictionary<string, int> _lastEncoderValue = new(StringComparer.OrdinalIgnoreCase);

        // Per-device bank state
        private readonly Dictionary<string, int> _currentBank = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Number of banks per device. Devices without a saved count get 1.
        /// </summary>
        private readonly Dictionary<string, int> _bankCounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _encoderModes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MidiDeviceDefinition> _deviceDefs = new(StringComparer.OrdinalIgnoreCase);

        // Active output layer per device. Key is the device ID, value is the layer name.
        // Falls back to the definition's InitialLayer. Changed by matching input events.
        private readonly Dictionary<string, string> _activeLayer = new(StringComparer.OrdinalIgnoreCase);

        // ── LED Output Support ──
        private readonly Dictionary<string, IOutputDevice> _outputDevices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by deviceId|bank|controlId, with the control ID built by MakeOutputControlId.
        /// </summary>
        private readonly Dictionary<string, MidiDeviceBindingsStore.MidiLedConfig> _ledConfigs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The last value sent to each physical address, keyed by deviceId|type|channel|messageId.
        /// Removing entries forces a resend.
        /// </summary>
        private readonly Dictionary<string, int> _lastLedValues = new(StringComparer.OrdinalIgnoreCase);

        private System.Threading.Timer? _ledTimer;
        private volatile bool _ledTimerRunning;
        /// <summary>
        /// A deterministic GUID per device ID, from GenerateGuidFromString.
        /// </summary>
        private readonly Dictionary<string, Guid> _deviceGuids = new(StringComparer.OrdinalIgnoreCase);
        private readonly AxisBindingStore _axisStore = new();

        // ── Public read-only output device status ──
        // Populated during StartForProfile.
        // Key is device ID, value is a user-facing status message. Null means no issue was found.
        private readonly Dictionary<string, string> _outputStatus = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A value is null when the output opened. Only devices whose definition has outputs get a
        /// key, and everything is cleared on stop.
        /// </summary>
        public IReadOnlyDictionary<string, string> OutputStatus => _outputStatus;

        /// <summary>
        /// Private, so Instance is the only instance.
        /// </summary>
        private MidiRuntime()
        {
        }

        /// <summary>
        /// Starts MIDI runtime for a specific profile.
        /// </summary>
        /// <param name="profileId">Profile ID to start with</param>
        public void StartForProfile(Guid profileId)
        {
            // Rebuilds all runtime state for the profile under _gate. It clears the previous
            // state, loads bindings, resolves a definition per enabled device, registers tokens,
            // opens outputs and then inputs, and finally drives the LEDs and starts the LED timer.
            try
            {
                _logger?.LogVerbose(MODULE_ID, "MDRT-100", $"Starting MIDI runtime for profile {profileId}");

                lock (_gate)
                {
                    // Stop_NoLock disposes the previous inputs and outputs and blanks their LEDs
                    // with the old definitions before anything is replaced.
                    Stop_NoLock();

                    _profileId = profileId;

                    // Load legacy bindings
                    var legacyState = _store.Load(profileId);
                    // Two legacy bindings with the same token (case-insensitive) make ToDictionary
                    // throw, which aborts the start.
                    _bindings = legacyState.Bindings.ToDictionary(b => b.Token, b => b, StringComparer.OrdinalIgnoreCase);
                    _logger?.LogVerbose(MODULE_ID, "MDRT-101", $"Loaded {_bindings.Count} legacy MIDI bindings");

                    // Load structured device bindings
                    _deviceBindings.Clear();
                    _tokenToControl.Clear();
                    _tokenToControlNoChannel.Clear();
                    _stepAccumulators.Clear();
                    _accelHistory.Clear();
                    _accelHistoryIdx.Clear();
                    _lastEncoderValue.Clear();
                    _encoderNeutral = 64;

                    // Stop any running long press timers from previous profile
                    foreach (var kvp in _longPressTimers.Values)
                    {
                        try { kvp.Stop(); kvp.Dispose(); } catch { }
                    }
                    _longPressTimers.Clear();
                    _buttonPressed.Clear();

                    var deviceState = _deviceStore.Load(profileId);
                    _encoderSettings = deviceState.DeviceSettings ?? new(StringComparer.OrdinalIgnoreCase);
                    foreach (var binding in deviceState.Bindings)
                    {
                        // The same key layout is read by HandleEncoder, HandleButton and
                        // HasAnyBinding. Duplicate keys keep the last loaded binding.
                        string key = $"{binding.DeviceId}|{binding.Bank}|{binding.ControlId}|{binding.Direction}";
                        _deviceBindings[key] = binding; // overwrite any duplicate; Reconcile should prevent these from saving
                    }

                    _currentBank.Clear();
                    _bankCounts.Clear();
                    _encoderModes.Clear();
                    _deviceDefs.Clear();

                    // Dispose any output devices from previous profile
                    foreach (var od in _outputDevices.Values)
                    {
                        try { od.Dispose(); } catch { }
                    }
                    _outputDevices.Clear();

                    // Load device UI settings (banks, LED configs)
                    if (deviceState.BankCounts != null)
                    {
                        // Saved bank counts are loaded before the definitions, so the default of 1
                        // below only fills devices without a saved count.
                        foreach (var kvp in deviceState.BankCounts)
                            _bankCounts[kvp.Key] = kvp.Value;
                    }

                    // Combine global and profile-specific enabled inputs
                    var enabledDeviceIds = new HashSet<string>(legacyState.EnabledInputs, StringComparer.OrdinalIgnoreCase);
                    // Enabled IDs from the legacy and structured stores are merged
                    // case-insensitively, so an ID listed in both opens only once.
                    foreach (var enabled in deviceState.EnabledInputs)
                    {
                        enabledDeviceIds.Add(enabled);
                    }

                    // Devices are enumerated once, and both loops below use this snapshot.
                    var devices = _provider.Enumerate().ToList();

                    // Resolve device definitions and build token-to-control mappings
                    foreach (var devId in enabledDeviceIds)
                    {
                        var dev = devices.FirstOrDefault(d => string.Equals(d.Id, devId, StringComparison.OrdinalIgnoreCase));
                        if (dev == null)
                        {
                            // An enabled device that is not connected is skipped here and logged
                            // in the open loop below.
                            continue;
                        }

                        MidiDeviceDefinition? definition = null;

                        // Priority: resume the device's last known mode when present,
                        // so a restart, profile change, or USB replug keeps the user's
                        // mode choice instead of jumping between MCU and HUI. Falls
                        // through to the first match for first run or when the saved
                        // mode no longer matches any definition (renamed, removed).
                        string? savedMode = deviceState.DeviceModes != null
                            && deviceState.DeviceModes.TryGetValue(devId, out var m) ? m : null;

                        if (!string.IsNullOrEmpty(savedMode))
                        {
                            // A saved mode is looked up among all definitions for the device name.
                            // When none matches, the first definition is used.
                            definition = MidiDeviceDefinition.FindAllForDevice(dev.DisplayName)
                                .FirstOrDefault(d =>
                                    string.Equals(d.ModeId, savedMode, StringComparison.OrdinalIgnoreCase));
                        }

                        // Fallback: first definition. Same result as FindForDevice.
                        definition ??= MidiDeviceDefinition.FindForDevice(dev.DisplayName);

                        if (definition == null)
                        {
                            // Register a stable generated GUID so axis and button configs
                            // can be saved against the device ID.
                            _deviceGuids[devId] = GenerateGuidFromString(devId);
                            _logger?.LogInfo(MODULE_ID, "MDRT-105",
                                $"No device definition for MIDI device '{dev.DisplayName}'. " +
                                $"Running it as a generic controller: MIDI Learn bindings work, " +
                                $"named controls, banks and LED feedback do not.");
                        }

                        // Proceed with mode-specific setup only if we have a definition
                        if (definition != null)
                        {
                            // _encoderNeutral is one field for all devices, so with several
                            // definitions the last device processed sets it.
                            _encoderNeutral = definition.EncoderNeutralPosition;
                            _encoderModes[devId] = definition.EncoderMode;

                            _deviceDefs[devId] = definition;
                            // Every start begins at bank 0.
                            _currentBank[devId] = 0;
                            if (!_bankCounts.ContainsKey(devId))
                                _bankCounts[devId] = 1;

                            var guid = GenerateGuidFromString(devId);
                            _deviceGuids[devId] = guid;

                            foreach (var ctrl in definition.GetControls())
                            {
                                string token = devId + "|" + MidiDeviceDefinition.MakeToken(ctrl);
                                // Log a warning if the same MIDI address was already registered for a different control.
                                // First-wins: the original mapping is kept so the control remains accessible.
                                if (_tokenToControl.TryGetValue(token, out var existingEntry)
                                    && !string.Equals(existingEntry.controlId, ctrl.ControlId, StringComparison.OrdinalIgnoreCase))
                                {
                                    _logger?.LogWarning(MODULE_ID, "MDRT-W101",
                                        $"MIDI definition '{definition.InstanceName}' mode '{definition.ModeId}': " +
                                        $"control '{ctrl.ControlId}' shares the address {token} with '{existingEntry.controlId}'. " +
                                        $"'{ctrl.ControlId}' cannot receive input and anything bound to it will not fire.");
                                }
                                // The first registration wins for the token, its encoder mode and
                                // its source mode. The active mode's controls are therefore
                                // registered before any alternate mode.
                                _tokenToControl.TryAdd(token, (devId, ctrl.ControlId, ctrl.Type));

                                // Store the encoder mode for this specific token
                                _tokenEncoderMode.TryAdd(token, definition.EncoderMode);
                                _tokenSourceMode.TryAdd(token, definition.ModeId);

                                // Channel-free key for passthrough auto-detect parity.
                                // AutoDetectUnknownControl fires after endpoint labels produce
                                // a channel-free token, so the exact-channel token never exists
                                // for passthrough or endpoint-less definitions. Without this the
                                // control is labelled but never learnable or bindable. Two
                                // controls that differ only by channel share a channel-free key;
                                // the first registration wins, equivalent to the name key collision.
                                string typePrefix = ctrl.MsgType == MidiDeviceDefinition.MessageKind.CC ? "midi.cc"
                                    : ctrl.MsgType == MidiDeviceDefinition.MessageKind.Pitch ? "midi.pitch"
                                    : "midi.note";
                                // Channel-free keys look like {deviceId}|midi.cc|16 for a CC with
                                // MessageId 16. Every pitch control gives {deviceId}|midi.pitch|pitch.
                                string idPart = ctrl.MsgType == MidiDeviceDefinition.MessageKind.Pitch ? "pitch" : ctrl.MessageId.ToString();
                                string tokenNoCh = devId + "|" + typePrefix + "|" + idPart;
                                _tokenToControlNoChannel.TryAdd(tokenNoCh, (devId, ctrl.ControlId, ctrl.Type));
                                _tokenEncoderMode.TryAdd(tokenNoCh, definition.EncoderMode);
                                _tokenSourceMode.TryAdd(tokenNoCh, definition.ModeId);
                            }

                            // Store all definitions for this device name so SwapToDetectedMode
                            // can pick a different mode at runtime without re-opening the device
                            // Collect all device definitions for this device name
                            var allDefs = MidiDeviceDefinition.FindAllForDevice(dev.DisplayName);
                            _allDeviceDefs[devId] = allDefs;

                            // Merge other mode definitions so the detector can learn bindings
                            // from buttons that might be activated after a runtime mode swap
                            foreach (var altDef in allDefs)
                            {
                                // Alternate modes add only addresses that are still free, and they
                                // log no collisions.
                                if (string.Equals(altDef.ModeId, definition.ModeId, StringComparison.OrdinalIgnoreCase))
                                    continue; // Already registered the stored mode's controls above

                                foreach (var ctrl in altDef.GetControls())
                                {
                                    string token = devId + "|" + MidiDeviceDefinition.MakeToken(ctrl);
                                    _tokenToControl.TryAdd(token, (devId, ctrl.ControlId, ctrl.Type));
                                    _tokenEncoderMode.TryAdd(token, altDef.EncoderMode);
                                    _tokenSourceMode.TryAdd(token, altDef.ModeId);

                                    // This must build the same channel-free key as the active-mode
                                    // loop above.
                                    string tokenNoCh = devId + "|" + (ctrl.MsgType == MidiDeviceDefinition.MessageKind.CC ? "midi.cc"
                                        : ctrl.MsgType == MidiDeviceDefinition.MessageKind.Pitch ? "midi.pitch"
                                        : "midi.note")
                                        + "|" + (ctrl.MsgType == MidiDeviceDefinition.MessageKind.Pitch ? "pitch" : ctrl.MessageId.ToString());
                                    _tokenToControlNoChannel.TryAdd(tokenNoCh, (devId, ctrl.ControlId, ctrl.Type));
                                    _tokenEncoderMode.TryAdd(tokenNoCh, altDef.EncoderMode);
                                    _tokenSourceMode.TryAdd(tokenNoCh, altDef.ModeId);
                                }
                            }

                            // Open MIDI output for LED feedback if this definition has outputs
                            if (definition.Outputs.Count > 0)
                            {
                                // Outputs are opened only for definitions with LED outputs and are
                                // matched by device display name. _outputStatus is written only
                                // for these devices.
                                var outDesc = _provider.FindMatchingOutput(dev.DisplayName);
                                if (outDesc != null)
                                {
                                    var outDev = _provider.OpenOutput(outDesc);
                                    if (outDev != null)
                                    {
                                        _outputDevices[devId] = outDev;
                                        // Null means the output opened and there is nothing to
                                        // report.
                                        _outputStatus[devId] = null; // Output device found and open, clear any previous warning
                                        _logger?.LogVerbose(MODULE_ID, "MDRT-110", $"Opened MIDI output for {dev.DisplayName}");
                                    }
                                    else
                                    {
                                        _outputStatus[devId] = "Could not open MIDI output port. Another application may have exclusive control of this device.";
                                        _logger?.LogWarning(MODULE_ID, "MDRT-W110",
                                            $"Could not open MIDI output for {dev.DisplayName}. " +
                                            $"LED feedback unavailable. Another application may have exclusive control.");
                                    }
                                }
                                else
                                {
                                    _outputStatus[devId] = "No matching MIDI output device found.";
                                    _logger?.LogWarning(MODULE_ID, "MDRT-W111",
                                        $"No matching MIDI output device found for {dev.DisplayName}. LED feedback unavailable.");
                                }

                            }

                            // These counts are cumulative over the devices processed so far.
                            _logger?.LogVerbose(MODULE_ID, "MDRT-104",
                                $"Loaded {_deviceBindings.Count} structured MIDI bindings, {_tokenToControl.Count} token mappings");
                        }
                    }
                    _logger?.LogVerbose(MODULE_ID, "MDRT-102", $"Found {devices.Count} MIDI devices");

                    int opened = 0;
                    foreach (var inputId in enabledDeviceIds)
                    {
                        var dev = devices.FirstOrDefault(d => string.Equals(d.Id, inputId, StringComparison.OrdinalIgnoreCase));
                        // Devices without a definition are still opened here, so legacy and
                        // learned bindings work for them.
                        if (dev == null || !dev.Capabilities.HasFlag(DeviceCapabilities.Input))
                        {
                            _logger?.LogWarning(MODULE_ID, "MDRT-W201", $"MIDI device not found or not input capable: {inputId}");
                            continue;
                        }

                        var inDev = _provider.OpenInput(dev);
                        if (inDev == null)
                        {
                            _logger?.LogWarning(MODULE_ID, "MDRT-W202", $"Failed to open MIDI device: {dev.DisplayName}");
                            continue;
                        }

                        // The handler is subscribed before Start so no early event is lost.
                        // Stop_NoLock unsubscribes the same handler.
                        inDev.Input += OnInput;
                        try
                        {
                            inDev.Start();
                            _open.Add(inDev);
                            opened++;
                            _logger?.LogVerbose(MODULE_ID, "MDRT-202", $"Opened MIDI device: {dev.DisplayName}");
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(MODULE_ID, "MDRT-E201", $"Error starting MIDI device: {dev.DisplayName}", ex);
                            // A device that fails to start is disposed and never added to _open.
                            inDev.Dispose();
                        }
                    }

                    _logger?.LogVerbose(MODULE_ID, "MDRT-103", $"MIDI runtime started with {opened} device(s)");

                    // ── LED Configs ──
                    _ledConfigs.Clear();
                    _lastLedValues.Clear();
                    if (deviceState.LedConfigs != null)
                    {
                        foreach (var kvp in deviceState.LedConfigs)
                            _ledConfigs[kvp.Key] = kvp.Value;
                    }

                    // Subscribe LED-relevant SimVars
                    SubscribeLedSimVars();

                    // Evaluate initial LED values for all devices
                    var deviceIds = _outputDevices.Keys.ToList();
                    // Initial LED values are sent while _gate is still held and before the timer
                    // starts.
                    foreach (var deviceId in deviceIds)
                    {
                        EvaluateAndSendLeds(deviceId);
                    }

                    // Start LED polling timer
                    StartLedTimer();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "MDRT-E100", "Failed to start MIDI runtime", ex);
                // The error is rethrown after logging, so callers see start failures.
                throw;
            }
        }

        /// <summary>
        /// Public method to switch to a different profile.
        /// </summary>
        /// <param name="profileId">New profile ID</param>
        public void SwitchProfile(Guid profileId)
        {
            // Same as a fresh start: all state, including the current bank, is rebuilt.
            StartForProfile(profileId);
        }

        /// <summary>
        /// Stop the MIDI runtime.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                try
                {
                    Stop_NoLock();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "MDRT-E303", "Error in public Stop method", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Internal stop helper that assumes lock is held by caller.
        /// </summary>
        private void Stop_NoLock()
        {
            // The caller must hold _gate. A device that fails to close is logged and the rest
            // still close; any other error is logged and swallowed.
            try
            {
                _logger?.LogVerbose(MODULE_ID, "MDRT-300", "Stopping MIDI runtime");

                int stopped = 0;
                foreach (var dev in _open)
                {
                    try
                    {
                        // Unsubscribing before Stop keeps late events from being handled against
                        // cleared maps.
                        dev.Input -= OnInput;
                        dev.Stop();
                        dev.Dispose();
                        stopped++;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "MDRT-E301", "Error disposing MIDI device", ex);
                    }
                }

                _open.Clear();
                _bindings.Clear();
                _deviceBindings.Clear();
                _tokenToControl.Clear();
                _tokenToControlNoChannel.Clear();
                _tokenEncoderMode.Clear();
                _tokenSourceMode.Clear();
                _modeMismatchCount.Clear();
                _allDeviceDefs.Clear();
                _encoderSettings.Clear();
                _stepAccumulators.Clear();
                _accelHistory.Clear();
                _accelHistoryIdx.Clear();
                _lastEncoderValue.Clear();
                _deviceGuids.Clear();

                // ── Stop LED timer and clear configs ──
                StopLedTimer();
                // The LED timer is stopped before any map it reads is cleared.
                _ledConfigs.Clear();
                _lastLedValues.Clear();

                _currentBank.Clear();
                _bankCounts.Clear();
                _encoderModes.Clear();

                // ── Clear all LEDs before output disposal ──
                foreach (var od in _outputDevices)
                {
                    // LEDs are switched off while _deviceDefs still holds the definitions that
                    // SendAllLedsOff needs.
                    try { SendAllLedsOff(od.Key, od.Value); } catch { }
                }

                // ── Dispose output devices before clearing definitions ──
                foreach (var od in _outputDevices.Values)
                {
                    try { od.Dispose(); } catch { }
                }
                _outputDevices.Clear();
                // _deviceDefs is cleared only after the outputs have been blanked and disposed.
                _deviceDefs.Clear();
                _outputStatus.Clear();
                _profileId = Guid.Empty;

                // Stop any active long press timers
                foreach (var kvp in _longPressTimers.Values)
                {
                    try
                    {
                        kvp.Stop();
                        kvp.Dispose();
                    }
                    catch { }
                }
                _longPressTimers.Clear();
                _buttonPressed.Clear();
                lock (_pressedButtonGuids) _pressedButtonGuids.Clear();
                // This set has its own lock because OnInput uses it without holding _gate.
                lock (_acceptedButtonPresses) _acceptedButtonPresses.Clear();

                _logger?.LogVerbose(MODULE_ID, "MDRT-301", $"MIDI runtime stopped (disposed {stopped} devices)");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "MDRT-E300", "Error during MIDI runtime stop", ex);
            }
        }

        /// <summary>
        /// Generates a token from a DeviceInputEvent for binding lookup.
        /// Format: kind?ch=N&amp;cc=M (or &amp;note=M) for channel events, midi.raw?kind=K&amp;ctl=M for others
        /// </summary>
        private static string MakeToken(DeviceInputEvent e)
        {
            // A missing or null channel leaves ch empty, giving midi.cc?ch=&cc=16. With channel 0
            // the token is midi.cc?ch=0&cc=16.
            string ch = "";
            if (e.Meta != null && e.Meta.TryGetValue("channel", out var chVal) && chVal != null)
            {
                ch = chVal.ToString() ?? "";
            }

            // Kinds other than the four listed become a raw token that keeps both the kind and the
            // control.
            string token = e.Kind switch
            {
                "midi.cc" => $"midi.cc?ch={ch}&cc={e.Control}",
                "midi.note" => $"midi.note?ch={ch}&note={e.Control}",
                "midi.pitch" => $"midi.pitch?ch={ch}",
                "midi.program" => $"midi.program?ch={ch}",
                _ => $"midi.raw?kind={e.Kind}&ctl={e.Control}"
            };

            return token;
        }

        /// <summary>
        /// Tracks the most recent MCU/HUI channel strip from incoming hardware MIDI.
        /// Called on every structured MIDI input event. Refreshes LEDs when the active
        /// layer changes, so they stay synced to the layer the hardware is focused on.
        /// </summary>
        private void TrackHardwareLayer(string deviceId, string controlId)
        {
            // Parse the control ID to extract the layer word:
            // Button/Encoder: btn_rowXX_N / enc_rowXX_N -> layer = rowXX
            // Fader: fader_chN -> layer = chN
            var parts = controlId.Split('_');
            // A layer needs at least three underscore-separated parts ending in an integer.
            // btn_row80_3 gives layer row80, while vpot_push is skipped and the layer stays as it
            // is.
            if (parts.Length < 3 || !int.TryParse(parts[^1], out _))
                return; // Not a channel-strip control (e.g. vpot Push) - leave layer unchanged
            string layer = parts[1]; // rowXX or chN

            // This runs on the input thread, so it takes _gate to serialize with the LED timer and
            // mode swaps.
            lock (_gate)
            {
                // Skip if already on this layer - no LED update needed.
                if (_activeLayer.TryGetValue(deviceId, out var current) && string.Equals(current, layer, StringComparison.OrdinalIgnoreCase))
                    return;

                // Switch to the new hardware layer
                _activeLayer[deviceId] = layer;

                // Clear cached LED values so new layer's bindings get re-sent on next event
                foreach (var staleKey in _lastLedValues.Keys.Where(k => k.StartsWith(deviceId + "|", StringComparison.Ordinal)).ToList())
                    _lastLedValues.Remove(staleKey);

                // This device's cached LED values were removed above, so every LED of the device
                // is resent for the new layer.
                EvaluateAndSendLeds(deviceId);
            }
        }

        /// <summary>
        /// Swap the device-type to a different mode whose tokens match recent input.
        /// Updates the active definition and LED output state without re-opening
        /// the MIDI device connections, since the same DeviceId holds both MCU
        /// and HUI definitions when the device has a multi-section script.
        /// Called from the hot path when _modeMismatchCount reaches MODE_DETECT_THRESHOLD.
        /// </summary>
        private void SwapToDetectedMode(string deviceId, string detectedModeId)
        {
            // Only modes found for the device at start can be selected. An unknown mode ID, or a
            // device without definitions, is ignored.
            lock (_gate)
            {
                if (!_allDeviceDefs.TryGetValue(deviceId, out var allDefs))
                    return;

                var newDef = allDefs.FirstOrDefault(d =>
                    string.Equals(d.ModeId, detectedModeId, StringComparison.OrdinalIgnoreCase));
                if (newDef == null)
                    return;

                string oldMode = _deviceDefs.TryGetValue(deviceId, out var oldDef) ? oldDef.ModeId : "unknown";

                // Already on this mode, no action needed
                if (string.Equals(oldMode, detectedModeId, StringComparison.OrdinalIgnoreCase))
                    return;

                // The token maps are left as they are, because every mode was registered at start.
                // Only the active definition, the encoder mode and the LED addresses change.
                _deviceDefs[deviceId] = newDef;
                _encoderModes[deviceId] = newDef.EncoderMode;
                _encoderNeutral = newDef.EncoderNeutralPosition;

                // Clear cached LED values for this device so new outputs are sent on next verification
                foreach (var key in _lastLedValues.Keys.Where(k => k.StartsWith(deviceId + "|", StringComparison.Ordinal)).ToList())
                    _lastLedValues.Remove(key);

                if (_logger != null)
                {
                    _logger.LogWarning(MODULE_ID, "MDRT-MODE-01",
                        $"Auto-detected hardware mode for {deviceId}: {oldMode} -> {detectedModeId}. " +
                        $"LED output addresses updated.");
                }

                EvaluateAndSendLeds(deviceId);
            }
        }

        /// <summary>
        /// Handles incoming MIDI input events and executes bound actions.
        /// </summary>
        private void OnInput(object? sender, DeviceInputEvent e)
        {
            try
            {
                // Events from anything other than an IInputDevice are ignored, because the device
                // ID comes from its descriptor. Order matters below: control lookup, zone learn
                // and claim, the layer gate, mode-mismatch detection, hardware layer tracking,
                // then dispatch. Exceptions are logged and swallowed.
                if (sender is not IInputDevice device) return;

                // This token, prefixed with the device ID, must match the keys in _tokenToControl,
                // which come from MidiDeviceDefinition.MakeToken, or exact-channel lookups never hit.
                string token = MakeToken(e);
                string deviceId = device.Descriptor.Id;

                // ── Check structured device bindings first ──
                string? matchedKey = null;

                // Check new structured mappings first
                bool found = _tokenToControl.TryGetValue(deviceId + "|" + token, out var controlInfo);

                if (found)
                {
                    matchedKey = deviceId + "|" + token;
                }
                else
                {
                    // Fallback: try no-channel key (pitch|channel or note|noteNumber)
                    // Handles pitchbend from presets that don't specify Channel pattern
                    string tokenNoCh = deviceId + "|" + e.Kind + "|" + e.Control;
                    // The channel-free fallback key is deviceId|Kind|Control, e.g.
                    // {deviceId}|midi.cc|16 for CC 16 on any channel.
                    found = _tokenToControlNoChannel.TryGetValue(tokenNoCh, out controlInfo);
                    if (found) matchedKey = tokenNoCh;
                }

                // Zone learn and claim for controls known to a device definition
                if (found && controlInfo.deviceId != null)
                {
                    // Fire zone learn and claim before any binding dispatch.
                    // Buttons: the label is symmetric (press of N) but the physical event is a CC
                    // with 0/127, so the edge works in either direction — filter to press edges only.
                    // Encoders: knob turns fire on direction, same convention as LVar learn (cw/ccw).
                    string? zoneDir = null;
                    string? zoneDisplay = null;
                    string zoneDeviceName = device.Descriptor.DisplayName;

                    if (controlInfo.type == MidiDeviceDefinition.InputType.Button)
                    {
                        string pressDir = "ctrl:" + controlInfo.controlId + ":press";
                        // Only the press edge of a button is offered to zone learn and claim.
                        if (e.Value > 0.5)
                        {
                            zoneDir = pressDir;
                            zoneDisplay = zoneDeviceName + " · " + controlInfo.controlId + " PRESS";
                        }
                        else if (GlobalInputRuntime.IsZoneClaimed(deviceId, pressDir))
                        {
                            // The release of a claimed press is swallowed here. It reaches neither
                            // the layer gate nor any binding, matching the press that the claim
                            // consumed.
                            return;
                        }
                    }
                    else if (controlInfo.type == MidiDeviceDefinition.InputType.EndlessKnob)
                    {
                        // Peek returns the direction without moving the encoder baseline. The
                        // claim branch below moves the baseline itself when the zone takes the
                        // input.
                        string? td = PeekEncoderDirection(deviceId, controlInfo.controlId,
                            (int)e.Value, ResolveEncoderModeForToken(deviceId, matchedKey));
                        if (td != null)
                        {
                            zoneDir = "ctrl:" + controlInfo.controlId + ":" + td;
                            zoneDisplay = zoneDeviceName + " · " + controlInfo.controlId + " " + td.ToUpperInvariant();
                        }
                    }

                    if (zoneDir != null)
                    {
                        GlobalInputRuntime.RaiseZoneLearnInput(deviceId, zoneDir, zoneDisplay);
                        // A claimed input is consumed, and nothing below runs for it.
                        if (GlobalInputRuntime.TryZoneClaimAndFire(deviceId, zoneDir, 1))
                        {
                            // Advance encoder tracking without firing; baseline must stay current
                            // or the next unclaimed turn computes the wrong direction.
                            if (controlInfo.type == MidiDeviceDefinition.InputType.EndlessKnob)
                                _lastEncoderValue[deviceId + "|" + controlInfo.controlId] = (int)e.Value;
                            return;
                        }
                    }
                }

                // A banked control claimed by another profile must not execute the stale
                // default-layer action. Resolve the profile's layer for this device and
                // gate everywhere; mappings without the control fall through unchanged.
                var layerKey = DeviceLayerStore.KeyFromProfileDevice(_profileId, deviceId);

                // Physical press matching: a press accepted while the profile held the
                // device must release even if the claim flips mid-hold, otherwise the
                // fired binding orphans with no HID event left to clean it up.
                bool isButtonControl = found && controlInfo.deviceId != null &&
                    controlInfo.type == MidiDeviceDefinition.InputType.Button;
                // The key is device plus full token, so the same note on two channels is tracked
                // as two buttons.
                string pressKey = device.Descriptor.Id + "|" + token;
                bool isPress = e.Value > 0.5;

                // When the profile does not hold this device, only one input gets through: the
                // release of a button press that was accepted while it did. Everything else is
                // dropped here, including encoders and faders.
                if (!DeviceLayerGate.ShouldProcessButtons(layerKey))
                {
                    bool consumed = false;
                    if (isButtonControl && !isPress)
                    {
                        lock (_acceptedButtonPresses)
                            consumed = _acceptedButtonPresses.Remove(pressKey);
                    }
                    if (!consumed) return;
                }
                else
                {
                    if (isButtonControl)
                    {
                        lock (_acceptedButtonPresses)
                        {
                            // Accepted presses are recorded so the matching release is still
                            // processed if the gate closes while the button is held.
                            if (isPress) _acceptedButtonPresses.Add(pressKey);
                            else _acceptedButtonPresses.Remove(pressKey);
                        }
                    }
                    // Only inputs that passed the gate count as layer activity.
                    DeviceLayerGate.NotifyActivity(layerKey);
                }

                if (found && controlInfo.deviceId != null)
                {
                    // Per-token encoder mode from the definition that registered this control
                    string? ds = null;
                    if (matchedKey != null)
                        _tokenEncoderMode.TryGetValue(matchedKey, out ds);

                    // Detect mode mismatch before tracking hardware layer
                    if (matchedKey != null && _tokenSourceMode.TryGetValue(matchedKey, out var sm)
                        && _deviceDefs.TryGetValue(deviceId, out var cd))
                    {
                        // A token registered by a mode other than the active definition's counts
                        // as a mismatch, and any matching token resets the count to 0. The third
                        // mismatched token in a row swaps the device to the mode that token came
                        // from, and the count restarts. _tokenSourceMode keeps the first mode that
                        // registered a token, which is the mode chosen at start.
                        if (!string.Equals(sm, cd.ModeId, StringComparison.OrdinalIgnoreCase))
                        {
                            _modeMismatchCount.TryGetValue(deviceId, out int n); _modeMismatchCount[deviceId] = n + 1;
                            if (n + 1 >= MODE_DETECT_THRESHOLD) { SwapToDetectedMode(deviceId, sm); _modeMismatchCount[deviceId] = 0; }
                        }
                        else _modeMismatchCount[deviceId] = 0;
                    }

                    // Track which MCU/HUI channel strip the user is on before processing
                    TrackHardwareLayer(deviceId, controlInfo.controlId);

                    // ds may be null, and HandleEncoder then falls back to the device-level
                    // encoder mode.
                    HandleStructuredInput(deviceId, controlInfo.controlId, controlInfo.type, e, ds);
                    return;
                }

                // ── Legacy fallback: token -> generic event ──
                if (_bindings.TryGetValue(token, out var binding) && !string.IsNullOrWhiteSpace(binding.EventName))
                {
                    // Legacy bindings apply only to inputs that no definition maps. A missing
                    // Param sends 0.
                    int param = binding.Param ?? 0;
                    SimConnectService.SendEvent(binding.EventName!, param);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "MDRT-E400", "Error processing MIDI input", ex);
            }
        }

        /// <summary>
        /// Classifies an encoder input as "cw" or "ccw" WITHOUT updating tracking state.
        /// Used by the learn path so a pending zone can claim the direction before any
        /// tracker advances and before the bound action fires. Returns null when the
        /// event carries no direction, or has no prior value to diff against.
        /// </summary>
        private string? PeekEncoderDirection(string deviceId, string controlId, int rawValue, string effectiveMode)
        {
            // This must classify exactly as HandleEncoder does, or a zone can claim one direction
            // while the binding fires the other. On the first event it returns null without
            // seeding the baseline; HandleEncoder seeds it later.
            if (string.Equals(effectiveMode, "Relative", StringComparison.OrdinalIgnoreCase))
            {
                if (rawValue >= 1 && rawValue <= 64) return "cw";
                if (rawValue >= 65 && rawValue <= 127) return "ccw";
                return null;
            }
            var trackKey = $"{deviceId}|{controlId}";
            if (!_lastEncoderValue.TryGetValue(trackKey, out var lastVal))
                return null;
            if (rawValue > lastVal) return "cw";
            if (rawValue < lastVal) return "ccw";
            if (rawValue == 127) return "cw";   // held at +1, keep turning up
            if (rawValue == 0) return "ccw";    // held at -1, keep turning down
            return null;
        }

        /// <summary>
        /// Resolves the effective encoder mode for an input. Prefers the per-token
        /// mode registered from the definition that defined this control, falling
        /// back to the device-level mode from the most recently activated definition.
        /// </summary>
        private string ResolveEncoderModeForToken(string deviceId, string? tokenKey)
        {
            // An empty per-token mode is treated as missing. With no device mode either, Absolute
            // is assumed.
            return tokenKey != null && _tokenEncoderMode.TryGetValue(tokenKey, out var em) && !string.IsNullOrEmpty(em)
                ? em
                : _encoderModes.TryGetValue(deviceId, out var dm) ? dm : "Absolute";
        }

        /// <summary>
        /// Handles structured device input for device-specific controls.
        /// </summary>
        private void HandleStructuredInput(string deviceId, string controlId,
            MidiDeviceDefinition.InputType type, DeviceInputEvent e, string? overrideEncoderMode = null)
        {
            // Input types other than these three are ignored.
            switch (type)
            {
                case MidiDeviceDefinition.InputType.EndlessKnob:
                    HandleEncoder(deviceId, controlId, e, overrideEncoderMode);
                    break;

                case MidiDeviceDefinition.InputType.Button:
                    HandleButton(deviceId, controlId, e);
                    break;

                case MidiDeviceDefinition.InputType.Fader:
                    HandleFader(deviceId, controlId, e);
                    break;
            }
        }

        /// <summary>
        /// Handles encoder input with direction detection and acceleration support.
        /// </summary>
        private void HandleEncoder(string deviceId, string controlId,
            DeviceInputEvent e, string? overrideEncoderMode = null)
        {
            // Every event resolves a direction first. An event with no direction returns before
            // the binding lookup, and the lookup uses the current bank.
            int rawValue = (int)e.Value;
            string trackKey = $"{deviceId}|{controlId}";

            // Determine direction
            // Use per-token encoder mode from the definition that detected this token,
            // falling back to the device-level mode
            string effectiveMode = overrideEncoderMode
                ?? (_encoderModes.TryGetValue(deviceId, out var m) ? m : "Absolute");
            string direction;

            if (string.Equals(effectiveMode, "Relative", StringComparison.OrdinalIgnoreCase))
            {
                // A relative encoder sends a signed step: 1..64 is clockwise and 65..127 is
                // counter-clockwise. A 0, or anything out of range, carries no movement and is
                // dropped. This branch never touches _lastEncoderValue.
                if (rawValue >= 1 && rawValue <= 64)
                    direction = "cw";
                else if (rawValue >= 65 && rawValue <= 127)
                    direction = "ccw";
                else
                    return;
            }
            else
            {
                // Absolute mode - use diff-based direction detection
                if (_lastEncoderValue.TryGetValue(trackKey, out var lastVal))
                {
                    // Direction comes from the difference to the previous raw value for this
                    // device and control: 40 after 39 is cw, and 38 after 39 is ccw. A repeated
                    // 127 or 0 means the knob is pinned at an end of its range and keeps stepping
                    // that way. Any other repeated value is ignored.
                    if (rawValue > lastVal)
                        direction = "cw";
                    else if (rawValue < lastVal)
                        direction = "ccw";
                    else if (rawValue == 127)
                        direction = "cw";   // held at +1 = keep scrolling up
                    else if (rawValue == 0)
                        direction = "ccw";  // held at -1 = keep scrolling down
                    else
                        return;  // Same value, no direction (continuous signal from some devices)
                }
                else
                {
                    // The first value after a start has nothing to compare with, so it only seeds
                    // the baseline and fires nothing.
                    _lastEncoderValue[trackKey] = rawValue;
                    return;  // First event - no direction yet
                }

                // The baseline is updated before the binding lookup, so a turn in an unbound
                // direction still keeps the next difference correct.
                _lastEncoderValue[trackKey] = rawValue;
            }

            int currentBank = _currentBank.TryGetValue(deviceId, out var bank) ? bank : 0;
            // This uses the same key layout as the loaded bindings, so the direction must be
            // exactly cw or ccw.
            var key = $"{deviceId}|{currentBank}|{controlId}|{direction}";

            if (!_deviceBindings.TryGetValue(key, out var binding))
                return;

            // Calculate step acceleration
            int stepCount = 1;

            // Without per-device settings every detent fires exactly one step.
            if (_encoderSettings.TryGetValue(deviceId, out var settings))
            {
                var (speedFactor, stepCount2) = settings.GetSpeedFactors();

                // Track step accumulation for slow/medium modes
                if (speedFactor > 1)
                {
                    if (!_stepAccumulators.TryGetValue(key, out var acc))
                        acc = 0;

                    acc++;
                    // A speedFactor above 1 divides the detents. With a factor of 3, the first two
                    // detents in a direction only count, and the third fires and resets the
                    // counter to 0. The counter is per bank, control and direction, so turning
                    // back starts its own count.
                    if (acc < speedFactor)
                    {
                        _stepAccumulators[key] = acc;
                        return;  // Not enough steps accumulated yet
                    }
                    _stepAccumulators[key] = 0;  // Reset accumulator
                }

                // The configured step count applies only to detents that got past the divider.
                stepCount = stepCount2;

                // Detect acceleration (fast turning detection)
                if (settings.AccelerationEnabled)
                {
                    // Acceleration is sampled only on detents that passed the divider, so with a
                    // divider the timing window sees fired steps, not every detent.
                    int accelCount = GetAcceleratedCount(key, deviceId);
                    if (accelCount > 1)
                    {
                        // The larger of the configured and accelerated counts wins. A configured
                        // count of 2 with an accelerated count of 5 fires 5 times.
                        stepCount = Math.Max(stepCount, accelCount);
                    }
                }
            }

            // Execute action(s) for step acceleration
            using var burst = ApBugBurst.Repeat(stepCount);
            // The binding runs once per step, and each run evaluates its conditionals afresh.
            for (int i = 0; i < stepCount; i++)
            {
                ExecuteDeviceBinding(binding);
            }
        }

        /// <summary>
        /// Handles button press/release with optional bank action interception.
        /// When a button has a BankUp/BankDown/BankSet binding in any bank, the bank change
        /// fires on press instead of the button press being injected.
        /// </summary>
        private void HandleButton(string deviceId, string controlId,
            DeviceInputEvent e)
        {
            // Press and release go to GlobalInputRuntime as button-index events on a GUID chosen
            // by bank. A press on a control with a bank action in any bank changes the bank, and
            // no press is injected.
            bool pressed = e.Value > 0.5;

            // Derive GUID from device ID (same as view publishes)
            if (!_deviceGuids.TryGetValue(deviceId, out var guid))
            {
                // Devices without a definition get the same deterministic GUID here.
                guid = GenerateGuidFromString(deviceId);
            }

            // Key scheme for button bindings:
            //   bank0 bindings: the device GUID, same as fader axis bindings
            //   bank1+ bindings: GenerateGuidFromString(deviceId|bankN)
            int current = _currentBank.TryGetValue(deviceId, out var cur) ? cur : 0;
            int buttonIndex = MidiDeviceConfigView.ControlIdToButtonIndex(controlId);
            // Bank 0 uses the device GUID itself. Bank N uses the GUID of "{deviceId}|bankN", so
            // bank 2 hashes "{deviceId}|bank2". HasAnyBinding derives the same GUIDs, so both must
            // change together.
            Guid runtimeGuid = current > 0 ? GenerateGuidFromString($"{deviceId}|bank{current}") : guid;

            if (!pressed)
            {
                // Releases skip the bank-action check. A release is injected even for a press that
                // switched banks. It uses the GUID the press was injected on, or the current bank
                // when no press was recorded.
                lock (_pressedButtonGuids)
                {
                    if (_pressedButtonGuids.Remove(deviceId + "|" + controlId, out var pressGuid))
                        runtimeGuid = pressGuid;
                }
                GlobalInputRuntime.Instance.InjectButton(runtimeGuid, buttonIndex, false, null);
                return;
            }

            int bankCount = _bankCounts.TryGetValue(deviceId, out var bc) ? bc : 1;

            // Every bank is searched, not just the current one, so a bank button works from
            // whichever bank is active. The lowest bank that has a bank action wins.
            for (int bank = 0; bank < bankCount; bank++)
            {
                var bankKey = $"{deviceId}|{bank}|{controlId}|press";
                if (!_deviceBindings.TryGetValue(bankKey, out var bnd)) continue;
                if (bnd.Kind is MidiDeviceBindingsStore.ActionKind.BankUp
                            or MidiDeviceBindingsStore.ActionKind.BankDown
                            or MidiDeviceBindingsStore.ActionKind.BankSet)
                {
                    ExecuteBankAction(deviceId, bnd);
                    return; // Bank actions take precedence; don't dispatch the press edge
                }
            }

            lock (_pressedButtonGuids) _pressedButtonGuids[deviceId + "|" + controlId] = runtimeGuid;
            GlobalInputRuntime.Instance.InjectButton(runtimeGuid, buttonIndex, true, null);
        }

        /// <summary>
        /// Publishes a MIDI fader's value into the per-device axis channel so users can
        /// bind it. The SIMPLE Axis binding view, which learns a single source from
        /// the Axis Sources catalogue, sends to this GUID.
        /// </summary>
        private void HandleFader(string deviceId, string controlId, DeviceInputEvent e)
        {
            // The axis binding is loaded on every event. With no binding, the value is dropped.
            if (!_deviceGuids.TryGetValue(deviceId, out var guid)) guid = GenerateGuidFromString(deviceId);
            int axis = MidiDeviceConfigView.FaderControlIdToAxisIndex(controlId);

            var layerScopedGuid = ScopedIds.ForDevice(_profileId, guid);
            var axisBinding = _axisStore.Load(layerScopedGuid, axis);
            if (axisBinding == null) return;

            // Pitch bend is 14-bit (0..16383) and CC is 7-bit (0..127); both are scaled to 0..100.
            // CC 64 gives 50.39 and pitch 8192 gives 50.003.
            double pct = (e.Kind == "midi.pitch" ? (int)e.Value / 16383.0 : (int)e.Value / 127.0) * 100.0;
            // Inversion is applied before any segment range, so ranges are read in the inverted
            // scale.
            if (axisBinding.Invert) pct = 100.0 - pct;

            if (!string.IsNullOrWhiteSpace(axisBinding.RpnExpression))
            {
                // An RPN expression replaces every other output. Segments and the direct SimEvent
                // are skipped.
                ActionExecutor.SendRpnAxisValue(axisBinding.RpnExpression, pct / 100.0);
                return;
            }

            if (axisBinding.Segments != null)
            {
                foreach (var seg in axisBinding.Segments)
                {
                    if (seg?.Action == null) continue;

                    // VJOY AXIS
                    if (seg.Action.Kind == ButtonBindingStore.ActionKind.VJoyAxis)
                    {
                        // Segments with VJoyDeviceId 0 are skipped.
                        if (seg.UseAxisValue && seg.Action.VJoyDeviceId != 0)
                        {
                            double cp = pct;
                            if (seg.AxisRange != null && !seg.AxisRange.UseFullRange)
                            {
                                double from = seg.AxisRange.FromPercent, to = seg.AxisRange.ToPercent;
                                // A segment outside its range is skipped while other segments
                                // still run. Inside the range the value is stretched to 0..100:
                                // with from 20, to 60 and the fader at 40, (40 - 20) / 40 * 100 =
                                // 50.
                                if (cp < from || cp > to) continue;
                                double span = to - from;
                                // A range narrower than 0.001 percent is not rescaled, which
                                // avoids dividing by a near-zero span.
                                if (span > 0.001) cp = ((cp - from) / span) * 100.0;
                            }
                            // Segment inversion is applied after the rescale, so it flips the
                            // value within the segment.
                            if (seg.AxisRange?.InvertSegment == true) cp = 100.0 - cp;
                            VJoyService.Instance.SetAxisNormalized(seg.Action.VJoyDeviceId, (VJoyAxis)seg.Action.VJoyAxisId, Math.Clamp(cp / 100.0, 0.0, 1.0));
                        }
                    }
                    // SimConnect / Keyboard AXIS
                    else if (!string.IsNullOrWhiteSpace(seg.Action.SimEvent) || seg.Action.Kind == ButtonBindingStore.ActionKind.Keyboard)
                    {
                        if (seg.UseAxisValue)
                        {
                            double cp = pct;
                            if (seg.AxisRange != null && !seg.AxisRange.UseFullRange)
                            {
                                double from = seg.AxisRange.FromPercent, to = seg.AxisRange.ToPercent;
                                if (cp < from || cp > to) continue;
                                double span = to - from;
                                if (span > 0.001) cp = ((cp - from) / span) * 100.0;
                            }
                            double normed = Math.Clamp(cp / 100.0, 0.0, 1.0);
                            ActionExecutor.SendAxisValue(seg.Action.SimEvent!, normed, 0.0, 100.0);
                        }
                    }
                }
            }

            // The direct SimEvent fires in addition to any segments and carries the full-range
            // value.
            if (!string.IsNullOrWhiteSpace(axisBinding.SimEvent))
            {
                ActionExecutor.SendAxisValue(axisBinding.SimEvent!, pct / 100.0, 0.0, 100.0);
            }
        }

        /// <summary>
        /// Executes a device binding, handling conditionals if present.
        /// </summary>
        private void ExecuteDeviceBinding(MidiDeviceBindingsStore.MidiDeviceBinding binding, double? faderValue = null)
        {
            // Exceptions are logged and swallowed, so one failing step does not stop the rest of
            // an encoder burst.
            try
            {
                // Check for conditional operations
                if (binding.Conditionals != null && binding.Conditionals.Count > 0)
                {
                    foreach (var cond in binding.Conditionals)
                    {
                        // Conditionals are tried in order. The first one whose chosen action is
                        // not None runs and ends the call, and the default action is skipped. If
                        // every chosen action is None, the default action runs.
                        var action = EvaluateCondition(cond)
                            ? cond.ActionWhenTrue
                            : cond.ActionWhenFalse;

                        if (action != null && action.ActionType != Views.ControlBindings.ActionType.None)
                        {
                            ExecuteConditionalAction(action);
                            return;
                        }
                    }
                }

                // Execute default action
                ExecuteDefaultAction(binding, faderValue);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "MDRT-E500", "Error executing MIDI device binding", ex);
            }
        }

        /// <summary>
        /// Executes the default action for a device binding.
        /// </summary>
        private void ExecuteDefaultAction(MidiDeviceBindingsStore.MidiDeviceBinding binding, double? faderValue = null)
        {
            // Simulator-facing kinds return early while ServiceGate.IsRunning is false. Keyboard,
            // flag, bank and vJoy actions run regardless.
            switch (binding.Kind)
            {
                case MidiDeviceBindingsStore.ActionKind.SimConnect:
                    if (!ServiceGate.IsRunning) break;
                    if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    {
                        // A fader value wins over the stored SimData. With neither, 0 is sent.
                        double value = faderValue ?? binding.SimData ?? 0.0;
                        // Route through ActionExecutor like any other SimConnect action
                        ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                        {
                            Kind = ButtonBindingStore.ActionKind.SimConnect,
                            SimEvent = binding.SimEvent,
                            SimData = value
                        });
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.Keyboard:
                    if (!string.IsNullOrWhiteSpace(binding.KeyboardChord))
                    {
                        KeyboardSender.SendChord(binding.KeyboardChord);
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.SetFlag:
                    if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    {
                        FlagRuntimeService.Instance?.SetFlagState(binding.FlagName!, true);
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.ClearFlag:
                    if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    {
                        FlagRuntimeService.Instance?.SetFlagState(binding.FlagName!, false);
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.ToggleFlag:
                    if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    {
                        FlagRuntimeService.Instance?.ToggleFlag(binding.FlagName!);
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.XPlaneCommand:
                    if (!ServiceGate.IsRunning) break;
                    if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    {
                        XPlaneService.SendCommand(binding.SimEvent);
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.XPlaneDataRef:
                    if (!ServiceGate.IsRunning) break;
                    if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    {
                        // A data ref write sends 1 when there is neither a fader value nor
                        // SimData.
                        double dataRefValue = faderValue ?? binding.SimData ?? 1.0;
                        XPlaneService.SendDataRef(binding.SimEvent, (float)dataRefValue);
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.LVar:
                    if (!ServiceGate.IsRunning) break;
                    if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    {
                        // LVar bindings go out as a SimConnect event with parameter 0, and SimData
                        // is not used.
                        SimConnectService.SendEvent(binding.SimEvent!, 0);
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.DcsCommand:
                    if (!ServiceGate.IsRunning) break;
                    if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    {
                        ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                        {
                            Kind = ButtonBindingStore.ActionKind.DcsCommand,
                            SimEvent = binding.SimEvent,
                            SimData = faderValue ?? binding.SimData  // Priority: fader > binding
                        });
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.BankUp:
                case MidiDeviceBindingsStore.ActionKind.BankDown:
                case MidiDeviceBindingsStore.ActionKind.BankSet:
                    // Bank action triggered via learned binding.
                    // SimData carries either the bank index (BankSet) or is ignored (Up/Down).
                    ExecuteBankAction(binding.DeviceId, binding);
                    break;

                case MidiDeviceBindingsStore.ActionKind.SwitchToggle:
                    if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    {
                        FlagRuntimeService.Instance?.ToggleFlag(binding.FlagName!);
                        Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[MIDI-RT] SwitchToggle: {binding.FlagName} -> {FlagRuntimeService.Instance?.GetFlagState(binding.FlagName!)}");
                    }
                    break;

                case MidiDeviceBindingsStore.ActionKind.VJoyButton:
                    // Fire-and-forget single tap on the vJoy button.
                    VJoyService.Instance.QueueTaps(binding.VJoyDeviceId, binding.VJoyButtonNumber, 1);
                    break;
            }
        }

        /// <summary>
        /// Executes an action from a conditional operation.
        /// </summary>
        private void ExecuteConditionalAction(Views.ControlBindings.ActionConfig action)
        {
            switch (action.ActionType)
            {
                case Views.ControlBindings.ActionType.SimConnect:
                    if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    {
                        // A missing SimData sends 0.
                        ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                        {
                            Kind = ButtonBindingStore.ActionKind.SimConnect,
                            SimEvent = action.SimEvent,
                            SimData = (double)(action.SimData ?? 0.0)
                        });
                    }
                    break;

                case Views.ControlBindings.ActionType.Keyboard:
                    if (!string.IsNullOrWhiteSpace(action.KeyboardChord))
                    {
                        KeyboardSender.SendChord(action.KeyboardChord);
                    }
                    break;

                case Views.ControlBindings.ActionType.SetFlag:
                    if (!string.IsNullOrWhiteSpace(action.FlagName))
                    {
                        FlagRuntimeService.Instance?.SetFlagState(action.FlagName!, true);
                    }
                    break;

                case Views.ControlBindings.ActionType.ClearFlag:
                    if (!string.IsNullOrWhiteSpace(action.FlagName))
                    {
                        FlagRuntimeService.Instance?.SetFlagState(action.FlagName!, false);
                    }
                    break;

                case Views.ControlBindings.ActionType.ToggleFlag:
                    if (!string.IsNullOrWhiteSpace(action.FlagName))
                    {
                        FlagRuntimeService.Instance?.ToggleFlag(action.FlagName!);
                    }
                    break;

                case Views.ControlBindings.ActionType.XPlaneCommand:
                    if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    {
                        XPlaneService.SendCommand(action.SimEvent);
                    }
                    break;

                case Views.ControlBindings.ActionType.XPlaneDataRef:
                    if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    {
                        double dataRefValue = action.SimData ?? 1.0;
                        XPlaneService.SendDataRef(action.SimEvent, (float)dataRefValue);
                    }
                    break;

                case Views.ControlBindings.ActionType.DcsCommand:
                    if (!ServiceGate.IsRunning) break;
                    if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    {
                        ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                        {
                            Kind = ButtonBindingStore.ActionKind.DcsCommand,
                            SimEvent = action.SimEvent,
                            SimData = action.SimData
                        });
                    }
                    break;

                case Views.ControlBindings.ActionType.HcVariable:
                    if (!string.IsNullOrWhiteSpace(action.HcVarName))
                    {
                        double parsedValue = 0;
                        // An unparsable HcVarValue leaves 0. Unparsable bounds are passed as null.
                        double.TryParse(action.HcVarValue, out parsedValue);

                        double? min = double.TryParse(action.HcVarMin, out var minVal) ? minVal : null;
                        double? max = double.TryParse(action.HcVarMax, out var maxVal) ? maxVal : null;

                        // HcVarAction values other than 0, 1 and 2 do nothing.
                        switch (action.HcVarAction)
                        {
                            case 0: // Set
                                HcVariableRuntime.Instance.Set(action.HcVarName, parsedValue);
                                break;
                            case 1: // Increment
                                HcVariableRuntime.Instance.Increment(action.HcVarName, parsedValue, min, max);
                                break;
                            case 2: // Decrement
                                HcVariableRuntime.Instance.Decrement(action.HcVarName, parsedValue, min, max);
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Evaluates a condition to determine which action to execute.
        /// </summary>
        private bool EvaluateCondition(ConditionalOperationVm cond)
        {
            try
            {
                // A missing input, an unparsable target, an unknown type or an exception all yield
                // false, so the action for false runs.
                switch (cond.ConditionType)
                {
                    case "Flag":
                        if (string.IsNullOrWhiteSpace(cond.FlagName)) return false;
                        return FlagRuntimeService.Instance?.GetFlagState(cond.FlagName!) ?? false;

                    case "ButtonState":
                        if (cond.ButtonDeviceId == null || cond.ButtonIndex == null) return false;
                        // Held matches a held button. NotHeld, Not Held and Released all mean not
                        // held, and any other state string is false.
                        bool isHeld = GlobalInputRuntime.Instance.IsHeld(cond.ButtonDeviceId, cond.ButtonIndex!.Value);
                        return cond.ButtonState switch
                        {
                            "Held" => isHeld,
                            "NotHeld" or "Not Held" or "Released" => !isHeld,
                            _ => false
                        };

                    case "HcVar":
                        if (string.IsNullOrWhiteSpace(cond.VariableName)) return false;
                        {
                            // An HC: prefix is stripped, case-insensitively, before the lookup.
                            var varName = cond.VariableName.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)
                                ? cond.VariableName.Substring(3).Trim()
                                : cond.VariableName.Trim();
                            var currentValue = HcVariableRuntime.Instance.Get(varName);
                            if (!double.TryParse(cond.Value, out var targetValue)) return false;
                            return CompareValues(currentValue, cond.Operator, targetValue);
                        }

                    case "LVar":
                        if (string.IsNullOrWhiteSpace(cond.VariableName)) return false;
                        if (!double.TryParse(cond.Value, out var targetLVar)) return false;
                        try
                        {
                            if (!SimConnectService.Instance.IsConnected) return false;
                            var lvarName = cond.VariableName;
                            // Names without L: get it added, so "X" and "L:X" read the same
                            // variable.
                            if (!lvarName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                                lvarName = "L:" + lvarName;
                            using var l = BridgeService.AcquireLease();
                            var task = l.GetAsync(lvarName, 80);
                            // This blocks the input thread for up to 120 ms while waiting for the
                            // value. A timeout counts as false.
                            if (!task.Wait(120)) return false;
                            return CompareValues(task.Result, cond.Operator, targetLVar);
                        }
                        catch { return false; }

                    case "SimVar":
                        if (string.IsNullOrWhiteSpace(cond.VariableName)) return false;
                        if (!double.TryParse(cond.Value, out var targetSimVar)) return false;
                        try
                        {
                            var varName = cond.VariableName;
                            // An A: prefix is stripped before the cache lookup.
                            if (varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                                varName = varName.Substring(2).Trim();

                            // Only a cached value is used. On a miss the SimVar is subscribed and
                            // the condition is false for this call, so the first evaluation of a
                            // new SimVar takes the false branch.
                            var simVarReader = SimConnectService.Instance.SimVarReader;
                            // Try cache first for faster response without blocking
                            if (simVarReader.TryGetValue(varName, "number", out double simVarValue))
                            {
                                return CompareValues(simVarValue, cond.Operator, targetSimVar);
                            }

                            // Out of cache, can't block here on SimConnect requests just yet
                            // It goes to the subscription
                            simVarReader.SubscribeAsync(varName, "number");

                            return false; // Not ready
                        }
                        catch
                        {
                            return false;
                        }

                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares two values using the specified operator.
        /// </summary>
        private static bool CompareValues(double current, string op, double target)
        {
            // Equality and inequality use a 0.001 tolerance, so 1.0004 == 1 is true. An unknown
            // operator is false. LED conditions use "=" rather than "==" for equality.
            return op switch
            {
                "==" => Math.Abs(current - target) < 0.001,
                "!=" => Math.Abs(current - target) >= 0.001,
                ">" => current > target,
                "<" => current < target,
                ">=" => current >= target,
                "<=" => current <= target,
                _ => false
            };
        }

        /// <summary>
        /// Executes a bank action (Bank Up, Bank Down, or Bank Set).
        /// </summary>
        private void ExecuteBankAction(string deviceId,
            MidiDeviceBindingsStore.MidiDeviceBinding binding)
        {
            int bankCount = _bankCounts.TryGetValue(deviceId, out var bc) ? bc : 1;
            int current = _currentBank.TryGetValue(deviceId, out var bank) ? bank : 0;
            int newBank = current;

            // Up and Down wrap around. With 3 banks, Up from bank 2 goes to 0, and Down from 0
            // goes to 2 via (0 - 1 + 3) % 3. Set clamps SimData into range: 5 with 3 banks selects
            // bank 2, and a missing value selects bank 0.
            switch (binding.Kind)
            {
                case MidiDeviceBindingsStore.ActionKind.BankUp:
                    newBank = (current + 1) % bankCount;
                    break;
                case MidiDeviceBindingsStore.ActionKind.BankDown:
                    newBank = (current - 1 + bankCount) % bankCount;
                    break;
                case MidiDeviceBindingsStore.ActionKind.BankSet:
                    newBank = Math.Clamp((int)(binding.SimData ?? 0), 0, bankCount - 1);
                    break;
            }

            // Setting the bank that is already current does nothing and sends no LED update.
            lock (_gate)
            {
                if (newBank != current)
                {
                    _currentBank[deviceId] = newBank;
                    // Banks are logged 1-based and stored 0-based.
                    _logger?.LogVerbose(MODULE_ID, "MDRT-BANK",
                        $"Bank switch: device {deviceId} → bank {newBank + 1}/{bankCount}");

                    // Update LEDs to reflect new bank
                    SendBankLedUpdate(deviceId, newBank);
                }
            }
        }

        /// <summary>
        /// Sends updated LED values after a bank switch.
        /// </summary>
        private void SendBankLedUpdate(string deviceId, int bank)
        {
            // Trigger a re-send of every LED by clearing cached values
            _lastLedValues.Clear();
            // The cache clear above covers every device, so nothing matches a cached value and
            // this call resends every LED of this device.
            EvaluateAndSendLeds(deviceId);
        }

        /// <summary>
        /// Evaluates LED configs for a device and sends MIDI output messages.
        /// Priority order for LED output per control:
        ///   1. MidiLedConfig exists for this control → evaluation rule drives state
        ///   2. No config, but actual bindings exist for this control → send on
        ///   3. No config, no bindings → send off
        /// </summary>
        private void EvaluateAndSendLeds(string deviceId)
        {
            if (!_outputDevices.TryGetValue(deviceId, out var output)) return;
            if (!_deviceDefs.TryGetValue(deviceId, out var def)) return;
            int bank = _currentBank.TryGetValue(deviceId, out var b) ? b : 0;

            // Dedup set: which output entries (MessageType + Channel + MessageId) already sent
            // this pass by a configured control. Multiple LEDs can share the same physical status byte via RelatedIds
            // (e.g. Mackie's buttonRec group lights REC arm for all 8 channels with one byte).
            var sentOutputKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            // First pass: find which layers send to each MessageId.
            // A MessageId claimed by a parallel layer's output (e.g. assignSend activated by
            // channel strip button while layer is row80) must be skipped on the current layer.
            var midToLayerCount = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var outDef in def.Outputs)
            {
                for (int i = 0; i < outDef.MessageIds.Count; i++)
                {
                    // This counts the layers that drive each physical address (type, channel and
                    // message ID). An address driven by more than one layer is written only by the
                    // entry for the active layer.
                    string mk = $"{outDef.MessageType}|{outDef.MessageChannel}|{outDef.MessageIds[i]}";
                    if (!midToLayerCount.TryGetValue(mk, out var layers))
                        midToLayerCount[mk] = layers = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    layers.Add(outDef.Layer);
                }
            }
            // Track hardware-driven layer rather than seeded InitialLayer
            string activeLayer = _activeLayer.TryGetValue(deviceId, out var al) ? al : def.InitialLayer;

            // Until a channel-strip input has been seen, the definition's InitialLayer is the
            // active layer.
            foreach (var outDef in def.Outputs)
            {
                // Only process output entries that actually drive an LED (have related label)
                // Global toggle outputs (e.g. jog wheel time display, transport mode, flip switch)
                // have null RelatedInputLabel and are just mode selectors, not LED feedback.
                if (outDef.RelatedInputLabel == null) continue;

                // MessageIds and LabelIds are paired by index. Extra entries in the longer list
                // are ignored.
                for (int i = 0; i < outDef.MessageIds.Count && i < outDef.LabelIds.Count; i++)
                {
                    string mk = $"{outDef.MessageType}|{outDef.MessageChannel}|{outDef.MessageIds[i]}";

                    // Skip this output entry if:
                    // 1. Other layers also send to the same MessageId, AND
                    // 2. The active layer is not this entry's layer
                    // This prevents a parallel layer's output (e.g. assignSend layer) from
                    // overwriting the active layer's LED (e.g. row80 layer) for shared controls
                    // like rec_* LED buttons.
                    if (midToLayerCount.TryGetValue(mk, out var layers) && layers.Count > 1)
                    {
                        if (!string.Equals(outDef.Layer, activeLayer, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    string controlId = MakeOutputControlId(outDef, i);
                    // ledKey includes the bank because LED configs are stored per bank. sendKey is
                    // only the physical address, shared across banks and layers, and it is what
                    // the change cache and the dedup set use.
                    string ledKey = $"{deviceId}|{bank}|{controlId}";
                    string sendKey = $"{deviceId}|{outDef.MessageType}|{outDef.MessageChannel}|{outDef.MessageIds[i]}";

                    // Priority 1: MidiLedConfig rule
                    int value;
                    // A configured control claims its physical address for the rest of this pass.
                    // Only entries that come after it in Outputs order see the claim, so an
                    // unconfigured entry processed earlier may send first and then be overwritten.
                    bool controlHasConfig = false;
                    if (_ledConfigs.TryGetValue(ledKey, out var config))
                    {
                        value = EvaluateLedConfig(config, deviceId, bank, controlId, outDef);
                        controlHasConfig = true;
                    }
                    else
                    {
                        // Skip if a configured control already wrote this output entry earlier in this pass.
                        if (sentOutputKeys.Contains(sendKey)) continue;

                        // Priority 2: infer from actual bindings
                        // User's actions are the source of truth: if they bound it, the light follows
                        bool anyBound = HasAnyBinding(deviceId, bank, controlId);
                        value = anyBound ? outDef.ValueOn : outDef.ValueOff;
                    }

                    // Configured controls claim the shared status byte so later
                    // unconfigured controls on the same byte do not overwrite it.
                    if (controlHasConfig)
                        sentOutputKeys.Add(sendKey);

                    // Only send when value changed
                    if (!_lastLedValues.TryGetValue(sendKey, out var lastVal) || lastVal != value)
                    {
                        // The value is cached before sending. It is not sent again until it
                        // changes or the cache is cleared.
                        _lastLedValues[sendKey] = value;

                        // Construct output command using descriptor's available vocabulary
                        var meta = new Dictionary<string, object> { ["channel"] = outDef.MessageChannel };
                        string kind = outDef.MessageType == MidiDeviceDefinition.MessageKind.Note ? "midi.note" : "midi.cc";

                        var cmd = new DeviceOutputCommand(
                            Control: outDef.MessageIds[i].ToString(),
                            Value: value,
                            Kind: kind,
                            Meta: meta
                        );
                        output.Send(cmd);
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates a MidiLedConfig against current state and returns the on/off value.
        /// </summary>
        private int EvaluateLedConfig(MidiDeviceBindingsStore.MidiLedConfig config,
            string deviceId, int bank, string controlId, MidiDeviceDefinition.MidiOutputDef outDef)
        {
            // Off, AlwaysOn and Blink return fixed values and ignore Inverted. Blink sends the
            // definition's ValueBlinkOn. The other modes compute a boolean, which Inverted flips.
            bool active = false;

            switch (config.Mode)
            {
                case MidiDeviceBindingsStore.MidiLedMode.Off:
                    return outDef.ValueOff;

                case MidiDeviceBindingsStore.MidiLedMode.AlwaysOn:
                    return outDef.ValueOn;

                case MidiDeviceBindingsStore.MidiLedMode.Blink:
                    return outDef.ValueBlinkOn;

                case MidiDeviceBindingsStore.MidiLedMode.BoundState:
                    active = HasAnyBinding(deviceId, bank, controlId);
                    break;

                case MidiDeviceBindingsStore.MidiLedMode.SimVar:
                    active = EvaluateLedConditions(config);
                    break;

                case MidiDeviceBindingsStore.MidiLedMode.FlagState:
                    if (!string.IsNullOrWhiteSpace(config.FlagName))
                    {
                        // With no flag runtime the flag counts as off.
                        active = FlagRuntimeService.Instance?.GetFlagState(config.FlagName!) ?? false;
                    }
                    break;
            }

            if (config.Inverted) active = !active;

            return active ? outDef.ValueOn : outDef.ValueOff;
        }

        /// <summary>
        /// Evaluates MidiLedCondition list against current SimVar values.
        /// </summary>
        private bool EvaluateLedConditions(MidiDeviceBindingsStore.MidiLedConfig config)
        {
            // No conditions means off, whatever the logic. Any ConditionLogic other than And
            // (case-insensitive) is treated as Or.
            if (config.Conditions == null || config.Conditions.Count == 0)
                return false;

            bool isAnd = string.Equals(config.ConditionLogic, "And", StringComparison.OrdinalIgnoreCase);
            bool result = isAnd; // AND starts true, OR starts false

            foreach (var cond in config.Conditions)
            {
                // Entries with a blank SimVar are skipped, so an And list made only of blank
                // entries evaluates true.
                if (string.IsNullOrWhiteSpace(cond.SimVar)) continue;

                double value = 0;
                SimConnectService.Instance.SimVarReader.TryGetValue(cond.SimVar, cond.Units, out value);

                // Unknown operators, and "!= 0", fall back to a nonzero test with a 0.001
                // tolerance.
                bool condMet = cond.Operator switch
                {
                    "=" => Math.Abs(value - cond.Value) < 0.001,
                    "!=" => Math.Abs(value - cond.Value) >= 0.001,
                    ">" => value > cond.Value,
                    ">=" => value >= cond.Value,
                    "<" => value < cond.Value,
                    "<=" => value <= cond.Value,
                    "!= 0" or "!= zero" => Math.Abs(value) >= 0.001,
                    _ => Math.Abs(value) >= 0.001,
                };

                if (isAnd)
                    result = result && condMet;
                else
                    result = result || condMet;
            }

            return result;
        }

        /// <summary>
        /// Checks whether any binding exists for a device control (short, long, step, etc.).
        /// </summary>
        private bool HasAnyBinding(string deviceId, int bank, string controlId)
        {
            // 1. Check encoder bindings (cw, ccw, press) on the MIDI runtime.
            if (_deviceBindings.ContainsKey($"{deviceId}|{bank}|{controlId}|cw")) return true;
            // These checks cover encoder and press bindings in the structured store, for this bank
            // only.
            if (_deviceBindings.ContainsKey($"{deviceId}|{bank}|{controlId}|ccw")) return true;
            if (_deviceBindings.ContainsKey($"{deviceId}|{bank}|{controlId}|press")) return true;

            // 2. Check user-facing button bindings on the main runtime store
            // These are buttons bound via MIDI learn (Short, Long, DoubleTap, Hold, etc.)
            var guid = bank > 0
                ? GenerateGuidFromString($"{deviceId}|bank{bank}")
                : _deviceGuids.TryGetValue(deviceId, out var g) ? g : Guid.Empty;

            // Guid.Empty means bank 0 of a device with no registered GUID, and then the button
            // store is not checked.
            if (guid != Guid.Empty)
            {
                // Convert controlId back to a ButtonIndex to match button binding storage
                int buttonIdx = MidiDeviceConfigView.ControlIdToButtonIndex(controlId);

                var scopedGuid = ScopedIds.ForDevice(_profileId, guid);

                // A new store is made on every call. This runs for each unconfigured output from
                // EvaluateAndSendLeds, which includes every timer tick.
                var buttonStore = new ButtonBindingStore();
                var buttonBinding = buttonStore.Load(scopedGuid, buttonIdx);

                // Any single-action slot that is not null counts. The sequence and step lists
                // count only when they are non-empty.
                if (buttonBinding != null)
                {
                    // If any sequence exists with >0 actions, LED should turn on
                    if (buttonBinding.Short != null || buttonBinding.Long != null || buttonBinding.Release != null
                        || buttonBinding.DoubleTap != null || buttonBinding.Hold != null
                        || (buttonBinding.ShortSequence != null && buttonBinding.ShortSequence.Count > 0)
                        || (buttonBinding.ShortStep != null && buttonBinding.ShortStep.Count > 0))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // ── Private: Output Port Helpers ──

        /// <summary>
        /// Constructs a globally unique control ID for LED config and binding lookups.
        /// Layer prefix prevents colliding keys for different layers.
        /// Enc and Btn outputs sharing the same index map to different control IDs
        /// through the prefix derived from the related input label.
        /// </summary>
        private static string MakeOutputControlId(MidiDeviceDefinition.MidiOutputDef outDef, int index)
        {
            // Returns an empty ID when RelatedIds has no entry at this index, leaving the LED key
            // with an empty control part.
            if (outDef.RelatedIds == null || index >= outDef.RelatedIds.Count) return "";
            string rid = outDef.RelatedIds[index];
            string label = outDef.RelatedInputLabel ?? "";

            string prefix;
            // Order matters. A label with Encoder but not Push gives enc, Encoder with Push gives
            // encbtn, then Fader gives fader, and anything else gives btn. A label "Encoder Push"
            // on layer Row80 with related ID 3 gives encbtn_row80_3.
            if (label.Contains("Encoder", StringComparison.OrdinalIgnoreCase) && !label.Contains("Push", StringComparison.OrdinalIgnoreCase))
                prefix = "enc";
            else if (label.Contains("Encoder", StringComparison.OrdinalIgnoreCase))
                prefix = "encbtn";
            else if (label.Contains("Fader", StringComparison.OrdinalIgnoreCase))
                prefix = "fader";
            else
                prefix = "btn";

            // Prefix with layer to guarantee uniqueness across layers
            string layer = outDef.Layer.ToLowerInvariant();
            return $"{prefix}_{layer}_{rid}";
        }

        /// <summary>
        /// Sends all-off for every output entry on a device (used when the runtime stops).
        /// </summary>
        private void SendAllLedsOff(string deviceId, IOutputDevice output)
        {
            // Sends ValueOff to every address of every output, including mode-selector entries
            // without a related label, and ignores the change cache. It needs the definition, so
            // Stop_NoLock calls it before _deviceDefs is cleared.
            if (!_deviceDefs.TryGetValue(deviceId, out var def)) return;
            foreach (var outDef in def.Outputs)
            {
                for (int i = 0; i < outDef.MessageIds.Count; i++)
                {
                    var meta = new Dictionary<string, object> { ["channel"] = outDef.MessageChannel };
                    string kind = outDef.MessageType == MidiDeviceDefinition.MessageKind.Note
                        ? "midi.note" : "midi.cc";
                    var cmd = new DeviceOutputCommand(
                        Control: outDef.MessageIds[i].ToString(),
                        Value: outDef.ValueOff,
                        Kind: kind,
                        Meta: meta
                    );
                    output.Send(cmd);
                }
            }
        }

        /// <summary>
        /// Gets the current bank index for a device (0-based).
        /// </summary>
        public int GetCurrentBank(string deviceId)
        {
            // Returns 0 for devices without bank state, including after Stop.
            return _currentBank.TryGetValue(deviceId, out var bank) ? bank : 0;
        }

        // ── Private: LED Timer ──

        /// <summary>
        /// Starts the LED timer only if there is at least one active output device.
        /// </summary>
        private void StartLedTimer()
        {
            StopLedTimer();
            // No timer is started when there is no output device.
            if (_outputDevices.Count == 0) return;
            bool hasVolatileModes = _ledConfigs.Values.Any(c =>
                c.Mode == MidiDeviceBindingsStore.MidiLedMode.SimVar
                || c.Mode == MidiDeviceBindingsStore.MidiLedMode.FlagState);
            // Even without SimVar / FlagState configs, the timer is still useful as
            // a re-evaluation loop. BoundState will not flip on its own, but external
            // state can be applied by bank switches or midi resets to change LEDs, and
            // would not be noticed until the next state event without polling
            if (!hasVolatileModes && _outputDevices.Count == 0)
                return;

            _ledTimerRunning = true;
            // The first tick comes after 200 ms and then every 100 ms (10 Hz) on a thread-pool
            // thread. Each tick takes _gate.
            _ledTimer = new System.Threading.Timer(OnLedTimerTick, null, 200, 100); // 10Hz after 200ms initial delay
            _logger?.LogVerbose(MODULE_ID, "MDRT-LED-01", "LED polling timer started");
        }

        private void StopLedTimer()
        {
            // The flag is cleared before disposal because a tick already queued can still run
            // after Dispose. It checks the flag and returns.
            _ledTimerRunning = false;
            if (_ledTimer != null)
            {
                try { _ledTimer.Dispose(); } catch { }
                _ledTimer = null;
            }
        }

        /// <summary>
        /// LED timer callback. Re-evaluates all device LEDs to update
        /// SimVar-dependent and state-dependent LEDs.
        /// </summary>
        private void OnLedTimerTick(object? state)
        {
            if (!_ledTimerRunning) return;

            try
            {
                lock (_gate)
                {
                    var deviceIds = _outputDevices.Keys.ToList();
                    foreach (var deviceId in deviceIds)
                    {
                        EvaluateAndSendLeds(deviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the timer keeps running.
                _logger?.LogError(MODULE_ID, "MDRT-LED-E01", "Error in LED timer tick", ex);
            }
        }

        /// <summary>
        /// Subscribes LED-relevant SimVars from all SimVar-mode LED configs.
        /// </summary>
        private void SubscribeLedSimVars()
        {
            // SimVars are deduplicated case-insensitively as name|units. The split below requires
            // that neither the name nor the units contains '|'.
            var subscriptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var config in _ledConfigs.Values)
            {
                if (config.Mode != MidiDeviceBindingsStore.MidiLedMode.SimVar) continue;
                if (config.Conditions == null) continue;

                foreach (var cond in config.Conditions)
                {
                    if (!string.IsNullOrWhiteSpace(cond.SimVar))
                    {
                        subscriptions.Add(cond.SimVar + "|" + cond.Units);
                    }
                }
            }

            // With no SimVar conditions nothing is subscribed, and the reader timer is not started
            // here.
            if (subscriptions.Count == 0) return;

            try
            {
                var reader = SimConnectService.Instance.SimVarReader;
                foreach (var sub in subscriptions)
                {
                    var parts = sub.Split('|');
                    reader.SubscribeAsync(parts[0], parts[1]);
                }
                reader.StartTimer();
                _logger?.LogVerbose(MODULE_ID, "MDRT-LED-02",
                    $"Subscribed to {subscriptions.Count} SimVar(s) for LED evaluation");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(MODULE_ID, "MDRT-LED-W01",
                    $"Failed to subscribe LED SimVars: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the number of steps to inject based on recent encoder step speed.
        /// Tracks step timestamps in a circular buffer per binding key.
        /// </summary>
        private int GetAcceleratedCount(string key, string deviceId)
        {
            // Returns 1 at normal speed. When the last four steps came faster than
            // ACCEL_THRESHOLD_MS apart on average, it returns the device's acceleration
            // multiplier, or 3 when the device has no settings. The key includes bank and
            // direction, so reversing direction starts a separate history.
            long now = System.Diagnostics.Stopwatch.GetTimestamp();

            // Initialize history buffer if needed
            if (!_accelHistory.TryGetValue(key, out var history))
            {
                history = new long[ACCEL_HISTORY_SIZE];
                _accelHistory[key] = history;
                _accelHistoryIdx[key] = 0;
            }

            int idx = _accelHistoryIdx.TryGetValue(key, out var i) ? i : 0;

            // Record current press time
            history[idx] = now;
            _accelHistoryIdx[key] = (idx + 1) % ACCEL_HISTORY_SIZE;

            // Compare current time with the oldest entry in the buffer
            // If all recent presses fall within the threshold window, turning fast
            long oldest = history[(idx + 1) % ACCEL_HISTORY_SIZE];

            // The slot after the one just written holds the oldest of the four timestamps. It
            // stays 0 until the buffer has wrapped once, so the first three steps for a key never
            // accelerate.
            if (oldest == 0)
                return 1; // Buffer not full yet

            // Average interval over the three gaps between the four stored steps. Steps at 0, 50,
            // 100 and 150 ms give 150 / 3 = 50 ms, which is under the 60 ms threshold, so the knob
            // counts as turning fast. Steps at 0, 70, 140 and 210 ms average 70 ms, so the count
            // stays 1.
            double elapsedMs = (now - oldest) / (double)(ACCEL_HISTORY_SIZE - 1) / TicksPerMs;
            if (elapsedMs < ACCEL_THRESHOLD_MS)
            {
                if (_encoderSettings.TryGetValue(deviceId, out var settings))
                    return Math.Clamp(settings.AccelerationMultiplier, 2, 10);
                return 3; // Default if settings not available
            }

            return 1; // Normal speed
        }

        // UTF8 MD5 -> deterministic GUID for a device ID string.
        private static Guid GenerateGuidFromString(string input)
        {
            // Null or empty input gives Guid.Empty, which HasAnyBinding treats as having no device
            // GUID.
            if (string.IsNullOrEmpty(input)) return Guid.Empty;
            using var md5 = System.Security.Cryptography.MD5.Create();
            byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            // An MD5 hash is exactly 16 bytes, the size of a Guid. The same ID string gives the
            // same Guid on every run, so bindings stored against it survive restarts.
            return new Guid(hash);
        }

        /// <summary>
        /// Disposes resources.
        /// </summary>
        public void Dispose()
        {
            // Stops the runtime only. StartForProfile can run again on the same instance.
            Stop();
        }
    }
}
