/*
 * Runs a WingFlex FCU CUBE panel for one profile at a time. StartForProfile opens the matching
 * devices, subscribes OnInput and starts two 100 ms timers. The display timer reads each display
 * and LED binding through GetSimValue and writes the results to the hardware. The LVar timer
 * fetches the LVars named in those bindings through BridgeService into a cache that GetSimValue
 * reads. Input goes first to the user button-binding layer, covering press, long press, release,
 * sequences, cycles, toggles and held keyboard chords, and falls back to hardcoded sim-event
 * tables only when no user binding claims the control. Start, stop and reload take _gate, and Stop
 * blanks, powers off and disposes the hardware and clears the per-profile state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.WingFlex;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;
using static HangarControl.Diagnostics.Services.HcLog;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace HangarControl.Services.WingFlex
{
    /// <summary>
    /// Runtime service for WingFlex FCU CUBE autopilot panel.
    /// Handles device polling, SimConnect updates, and LVar displays.
    /// </summary>
    public sealed class WingFlexFcuCubeRuntime : IDisposable
    {
        /// <summary>
        /// Tag passed as the module argument to each log and trace call in this class.
        /// </summary>
        private const string MODULE_ID = "WingFlexFcuCubeRuntime";
        /// <summary>
        /// Captured once, when the type is initialized. Every call goes through ?. so a null logger
        /// silences logging instead of throwing.
        /// </summary>
        private static readonly ILogService _logger = App.Logger;

        /// <summary>
        /// Process-wide single instance; the constructor is private, so all callers share one
        /// runtime and its state.
        /// </summary>
        public static WingFlexFcuCubeRuntime Instance { get; } = new WingFlexFcuCubeRuntime();

        /// <summary>
        /// System.Threading.Timer that fires UpdateDisplays on a pool thread every 100 ms. It is
        /// null while stopped.
        /// </summary>
        private System.Threading.Timer? _displayUpdateTimer;
        /// <summary>
        /// System.Timers.Timer that raises OnLVarPollTick; StartLVarPolling replaces it and
        /// StopLVarPolling sets it back to null.
        /// </summary>
        private System.Timers.Timer? _lvarPollingTimer;
        /// <summary>
        /// Holds 0 or 1, changed only through Interlocked, so at most one LVar poll runs at a time;
        /// a tick that finds 1 returns at once.
        /// </summary>
        private int _lvarPolling;
        /// <summary>
        /// Set once by Dispose. Both timer callbacks check it so a tick delivered after disposal
        /// does nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Written by the ALT_SELECTOR input: true only when the selector reports exactly 1000.
        /// </summary>
        private bool _altIncrementIs1000;

        /// <summary>
        /// Guards _devices, _profileId and the timers across StartForProfile, Stop, ReloadConfig
        /// and UpdateDisplays, so teardown can't run while a display update is writing to a device.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// One entry per device that opened and started successfully; empty when stopped.
        /// </summary>
        private readonly List<DeviceState> _devices = new List<DeviceState>();
        /// <summary>
        /// LVar values keyed with an "L:" prefix and compared case-insensitively. The poll tick
        /// writes it and GetSimValue reads it, both under _lvarGate. Until the first poll
        /// completes, a lookup misses and the display shows 0 plus any offset.
        /// </summary>
        private readonly Dictionary<string, double> _lvarCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lock order is _gate then _lvarGate: UpdateDisplays holds _gate while GetSimValue takes
        /// this lock, and the poll tick releases _gate before taking it, so the two never wait on
        /// each other in reverse.
        /// </summary>
        private readonly object _lvarGate = new object();
        /// <summary>
        /// Guid.Empty means no profile is running; Stop_NoLock resets it to that value.
        /// </summary>
        private Guid _profileId = Guid.Empty;

        // User button-binding state
        private readonly ButtonBindingStore _buttonStore = new ButtonBindingStore();
        /// <summary>
        /// Next index for cycle and toggle modes. Short actions use "guid|index" and long actions
        /// use "guid|L|index", so each advances on its own.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _stepIndex = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// True while a user-bound button is held; a long-press timer only fires its action if this
        /// is still true when it elapses.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _pushState = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// True once the long action has fired, or at once when no long action is configured.
        /// Release runs the short action only while this is false.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _longFired = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// One pending one-shot long-press timer per push key; replaced on a repeated press and
        /// removed and disposed on release.
        /// </summary>
        private readonly ConcurrentDictionary<string, System.Timers.Timer> _longPressTimers = new ConcurrentDictionary<string, System.Timers.Timer>(StringComparer.Ordinal);
        /// <summary>
        /// Marks a press that the user-binding layer intercepted, so the matching release is
        /// intercepted too, even if the binding has been cleared in between.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _userPressed = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Keyboard chords pressed by hold-style Short bindings and not yet released, keyed by push
        /// key.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _heldChords = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private so that Instance is the only way to obtain the runtime.
        /// </summary>
        private WingFlexFcuCubeRuntime() { }

        /// <summary>
        /// Synthetic per-slot GUID under which FCU CUBE button/bind/clear
        /// actions are scoped (via <see cref="ScopedIds.ForDevice"/>).
        /// </summary>
        private static readonly Guid FcuCubeDeviceGuid =
            Guid.Parse("57494E47-464C-4558-4355-424500000001"); // "WINGFLEXCUBE" + 1

        /// <summary>
        /// Sets up the FCU CUBE for the given profile.
        /// Opens devices, subscribes to input events, and starts display update timer.
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            // Serializes concurrent start and stop requests; the profile comparison and the start
            // happen as one step.
            lock (_gate)
            {
                try
                {
                    // Switching to a different profile tears the old one down first. When
                    // _profileId is Empty nothing is running, so no stop is needed.
                    if (_profileId != profileId && _profileId != Guid.Empty)
                    {
                        Stop_NoLock();
                    }

                    // A repeat call for the running profile is a no-op only if devices are open.
                    // The same profile with zero devices, for example when none was found last
                    // time, falls through and enumerates again.
                    if (_profileId == profileId && _devices.Count > 0)
                    {
                        _logger?.LogVerbose(MODULE_ID, "WFRT-100", $"Already running for profile {profileId:D}");
                        return;
                    }

                    // Caller already holds _gate, as Start_NoLock requires.
                    Start_NoLock(profileId);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "WFRT-E100", "Error starting WingFlex FCU CUBE runtime", ex);
                    // Rethrown after logging so the caller sees the failure; the lock is released
                    // as the exception leaves the block.
                    throw;
                }
            }
        }

        /// <summary>
        /// Caller must hold _gate. Enumerates devices, opens each matching and enabled panel,
        /// applies brightness, and starts the timers only if at least one device opened.
        /// </summary>
        private void Start_NoLock(Guid profileId)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "WFRT-200", $"Starting WingFlex FCU CUBE runtime for profile {profileId:D}");
                // Assigned before any device is opened, so the profile id stays set even when none
                // opens; StartForProfile then retries on the next call because _devices is empty.
                _profileId = profileId;

                // Create WingFlex provider
                var provider = new WingFlexProvider();
                // Materialized once so the count can be logged and the list iterated.
                var devices = provider.Enumerate().ToList();
                _logger?.LogVerbose(MODULE_ID, "WFRT-201", $"Found {devices.Count} WingFlex devices");

                // Create bindings store
                var bindingsStore = new WingFlexFcuCubeBindingsStore();

                // Open devices that are FCU CUBE and enabled for this profile
                foreach (var dev in devices)
                {
                    // Only device ids containing "C787", compared case-insensitively, are treated
                    // as this panel; all others are skipped.
                    if (!dev.Id.Contains("C787", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Config is loaded per profile, not per device, so every matching device
                    // receives the same settings.
                    var config = bindingsStore.Load(profileId);
                    // A disabled config leaves the device unopened, and no timers start unless
                    // some other device opens.
                    if (!config.Enabled)
                    {
                        _logger?.LogVerbose(MODULE_ID, "WFRT-202", $"Device {dev.DisplayName} not enabled for this profile");
                        continue;
                    }

                    try
                    {
                        // A null return is logged as a warning and the loop moves on to the next
                        // device.
                        var device = provider.OpenDuplex(dev);
                        if (device != null)
                        {
                            var state = new DeviceState(device, dev.Id) { Config = config };
                            // Subscribed before Start so no early input is lost. If Start throws,
                            // the handler is removed and the device disposed, so a failed device
                            // is never added. The outer catch then logs the error and continues.
                            device.Input += OnInput;
                            try
                            {
                                device.Start();
                            }
                            catch
                            {
                                device.Input -= OnInput;
                                device.Dispose();
                                throw;
                            }
                            // Added only after Start succeeds, so Stop_NoLock never tears down a
                            // device that didn't start.
                            _devices.Add(state);

                            _logger?.LogVerbose(MODULE_ID, "WFRT-203", $"Opened WingFlex FCU CUBE: {dev.DisplayName}");

                            // Set initial brightness
                            if (state.TypedDevice != null)
                            {
                                // Brightness percentages are scaled to a byte: 100 gives 255, and
                                // 50 gives 127 because the fraction is dropped.
                                var bgBrightness = (byte)(config.BackgroundBrightness * 255 / 100);
                                var lcdBrightness = (byte)(config.LcdBrightness * 255 / 100);
                                state.TypedDevice.SetBrightness(bgBrightness, lcdBrightness);
                                // Pushes the buffered brightness to the hardware at once instead
                                // of waiting for the first display tick.
                                state.TypedDevice.CommitDisplays();
                            }
                        }
                        else
                        {
                            _logger?.LogWarning(MODULE_ID, "WFRT-W200", $"Failed to open device: {dev.DisplayName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one device is logged and does not stop the remaining
                        // devices from opening.
                        _logger?.LogError(MODULE_ID, "WFRT-E200", $"Error opening device {dev.DisplayName}", ex);
                    }
                }

                // Start display update timer (100ms = 10Hz)
                if (_devices.Count > 0)
                {
                    StartDisplayUpdates();
                    StartLVarPolling();
                }

                _logger?.LogVerbose(MODULE_ID, "WFRT-210", $"WingFlex FCU CUBE runtime started with {_devices.Count} device(s)");
            }
            catch (Exception ex)
            {
                // Rethrown; StartForProfile logs it a second time and rethrows again.
                _logger?.LogError(MODULE_ID, "WFRT-E210", "Error in Start_NoLock", ex);
                throw;
            }
        }

        /// <summary>
        /// Starts the display update timer (100ms).
        /// Refreshes all seven-segment displays and LED background caches.
        /// </summary>
        private void StartDisplayUpdates()
        {
            // Disposing any previous timer first prevents two timers from updating the same panel.
            _displayUpdateTimer?.Dispose();
            // The first tick comes 100 ms after start and then every 100 ms. Ticks can overlap on
            // pool threads, but the _gate lock in UpdateDisplays makes them run one at a time.
            _displayUpdateTimer = new System.Threading.Timer(
                UpdateDisplays,
                null,
                TimeSpan.FromMilliseconds(100),
                TimeSpan.FromMilliseconds(100)
            );

            _logger?.LogVerbose(MODULE_ID, "WFRT-300", "Display update timer started");
        }

        /// <summary>
        /// Updates all seven-segment displays from SimConnect data.
        /// Called every 100ms by display timer.
        /// </summary>
        private void UpdateDisplays(object? state)
        {
            // A System.Threading.Timer can still deliver a queued tick after Dispose; this check
            // turns such a tick into a no-op.
            if (_disposed)
                return;

            // Holding _gate across all devices keeps Stop from disposing a device mid-update. A
            // tick waiting here after Stop finds _devices empty.
            lock (_gate)
            {
                foreach (var ds in _devices)
                {
                    try
                    {
                        UpdateDeviceDisplays(ds);
                    }
                    catch (Exception ex)
                    {
                        // Per-device errors are only traced, so one failing device doesn't stop
                        // the others or the timer.
                        Trace(MODULE_ID, $"[WingFlexFcuCubeRuntime] Display update error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Updates all displays for a single device.
        /// </summary>
        private void UpdateDeviceDisplays(DeviceState ds)
        {
            // TypedDevice is null when the opened device isn't a WingFlexFcuCubeDevice; such a
            // device gets no display updates.
            var device = ds.TypedDevice;
            if (device == null)
                return;

            // Each display or LED whose key is missing from the config is skipped. The setters
            // cast with (int), which truncates toward zero: 250.7 shows 250 and -5.9 shows -5.
            var config = ds.Config;

            // Update SPD display
            UpdateDisplay(device, config, "display:spd", (dev, value, dash) =>
                dev.SetSpeed((int)value, dash));

            // Update HDG display
            UpdateDisplay(device, config, "display:hdg", (dev, value, dash) =>
                dev.SetHeading((int)value, dash));

            // Update ALT display
            UpdateDisplay(device, config, "display:alt", (dev, value, dash) =>
                dev.SetAltitude((int)value, dash));

            // Update VS display
            UpdateDisplay(device, config, "display:vs", (dev, value, dash) =>
                dev.SetVerticalSpeed((int)value, dash));

            // Update all LEDs
            UpdateLed(device, config, "led:ap1", "AP1");
            UpdateLed(device, config, "led:ap2", "AP2");
            UpdateLed(device, config, "led:athr", "ATHR");
            UpdateLed(device, config, "led:loc", "LOC");
            UpdateLed(device, config, "led:appr", "APPR");
            UpdateLed(device, config, "led:exped", "EXPED");

            // Update managed dot indicators
            UpdateLedFromBinding(device, config, "led:spd_managed", (dev, value) =>
                dev.SetManagedDot("SPD", value));
            // Managed dots use the same threshold rule as the LEDs but are written through
            // SetManagedDot, with the dot name given in each lambda.
            UpdateLedFromBinding(device, config, "led:hdg_managed", (dev, value) =>
                dev.SetManagedDot("HDG", value));
            UpdateLedFromBinding(device, config, "led:alt_managed", (dev, value) =>
                dev.SetManagedDot("ALT", value));

            // Commit buffered display changes
            device.CommitDisplays();
        }

        /// <summary>
        /// Updates a single seven-segment display.
        /// </summary>
        private void UpdateDisplay(
            WingFlexFcuCubeDevice device,
            WingFlexFcuCubeBindingsStore.FcuCubeState config,
            string bindingKey,
            Action<WingFlexFcuCubeDevice, double, bool> setter)
        {
            // A missing key leaves the display untouched this tick. Otherwise value = raw ×
            // Multiplier + Offset: 0.78 × 100 + 0 gives 78. A failed read returns 0 and shows as
            // Offset, not dashes; dashes appear only for NaN or a result below -9000.
            if (!config.DisplayBindings.TryGetValue(bindingKey, out var binding))
                return;

            // Get raw sim value
            var simValue = GetSimValue(binding.SourceType, binding.SourceName, binding.Units);

            // Apply multiplier and offset
            var displayValue = simValue * binding.Multiplier + binding.Offset;

            // Detect invalid sim data: NaN or very negative values indicate missing/error data
            bool useDash = double.IsNaN(displayValue) || displayValue < -9000;

            // Apply to device
            setter(device, displayValue, useDash);
        }

        /// <summary>
        /// Updates a single LED from a LED binding.
        /// </summary>
        private void UpdateLed(
            WingFlexFcuCubeDevice device,
            WingFlexFcuCubeBindingsStore.FcuCubeState config,
            string bindingKey,
            string ledName)
        {
            // A missing key leaves the LED in its last state.
            if (!config.LedBindings.TryGetValue(bindingKey, out var binding))
                return;

            var simValue = GetSimValue(binding.SourceType, binding.SourceName, binding.Units);
            // Example: with Threshold 0.5, a value of 1 turns the LED on, or off when Invert is
            // set. A NaN value fails both comparisons, so it gives off normally and on when
            // inverted.
            var isOn = binding.Invert ? (simValue < binding.Threshold) : (simValue >= binding.Threshold);

            device.SetLed(ledName, isOn);
        }

        /// <summary>
        /// Updates a single LED from a LED binding (for indicators).
        /// </summary>
        private void UpdateLedFromBinding(
            WingFlexFcuCubeDevice device,
            WingFlexFcuCubeBindingsStore.FcuCubeState config,
            string bindingKey,
            Action<WingFlexFcuCubeDevice, bool> setter)
        {
            // Same lookup and threshold rule as UpdateLed; only the final write is delegated to
            // the setter.
            if (!config.LedBindings.TryGetValue(bindingKey, out var binding))
                return;

            var simValue = GetSimValue(binding.SourceType, binding.SourceName, binding.Units);
            var isOn = binding.Invert ? (simValue < binding.Threshold) : (simValue >= binding.Threshold);

            setter(device, isOn);
        }

        /// <summary>
        /// Gets a simulator value (SimVar, LVar, or Constant).
        /// </summary>
        private double GetSimValue(string sourceType, string sourceName, string units)
        {
            // An empty source name returns 0 without touching any reader.
            if (string.IsNullOrEmpty(sourceName))
                return 0;

            try
            {
                // A null sourceType makes ToUpperInvariant throw, which the catch turns into a 0
                // result. An unknown type matches no case and also ends at 0.
                switch (sourceType.ToUpperInvariant())
                {
                    case "SIMVAR":
                        var simVarReader = SimConnectService.Instance.SimVarReader;
                        if (simVarReader != null)
                        {
                            // Blank units fall back to GuessUnits; explicit units are passed
                            // through unchanged.
                            var simUnits = string.IsNullOrWhiteSpace(units) ? GuessUnits(sourceName) : units;
                            if (simVarReader.TryGetValue(sourceName, simUnits, out var val))
                                return val;
                        }
                        break;

                    case "LVAR":
                        // LVars use "L:" prefix
                        var lvarName = sourceName;
                        // Adds the prefix so the name matches the cache keys written by
                        // OnLVarPollTick: "MY_VAR" becomes "L:MY_VAR".
                        if (!lvarName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                            lvarName = "L:" + lvarName;

                        // Use cached value
                        lock (_lvarGate)
                        {
                            // A name not polled yet, or whose reads have all failed so far, misses
                            // here and yields 0.
                            if (_lvarCache.TryGetValue(lvarName, out var cachedValue))
                                return cachedValue;
                        }
                        break;

                    case "CONSTANT":
                        // Parses with the current culture's number format, since no culture is
                        // passed.
                        if (double.TryParse(sourceName, out var constVal))
                            return constVal;
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace(MODULE_ID, $"[WingFlexFcuCubeRuntime] GetSimValue error for {sourceName}: {ex.Message}");
            }

            // Every failure path ends here, so a failed read is indistinguishable from a real
            // zero.
            return 0;
        }

        /// <summary>
        /// Guesses units based on SimVar name for fallback.
        /// </summary>
        private static string GuessUnits(string simVarName)
        {
            // Checks run in order, so the first match wins. "VERTICAL SPEED" contains both
            // VERTICAL and SPEED but gets feet per minute because VERTICAL is tested before SPEED;
            // "INDICATED ALTITUDE" gets feet. A name matching none of the checks gets "number".
            var name = simVarName.ToUpperInvariant();
            if (name.Contains("HEADING") || name.Contains("BEARING") || name.Contains("COURSE"))
                return "degrees";
            if (name.Contains("ALTITUDE") || name.Contains("ELEVATION"))
                return "feet";
            if (name.Contains("VERTICAL"))
                return "feet per minute";
            if (name.Contains("AIRSPEED") || name.Contains("SPEED"))
                return "knots";
            return "number";
        }

        /// <summary>
        /// Handles input events from the WingFlex FCU CUBE.
        /// </summary>
        private void OnInput(object? sender, DeviceInputEvent e)
        {
            // Runs on whatever thread raises the device's Input event. Exceptions are logged and
            // the event is dropped; nothing is rethrown to the device.
            try
            {
                // The sender is matched by reference against the opened devices; events from an
                // unknown sender are ignored.
                var ds = _devices.FirstOrDefault(d => d.Device == sender);
                if (ds == null)
                    return;

                // Layer gate
                if (!DeviceLayerGate.ShouldProcessButtons(
                        DeviceLayerStore.KeyFromProfileDevice(_profileId, "57494E47-464C-4558-4355-424500000001")))
                    return;

                // Logged before the user-binding check, so intercepted inputs are logged as well.
                _logger?.LogVerbose(MODULE_ID, "WFRT-400", $"Input: {e.Control} = {e.Value} ({e.Kind})");

                // A null preset becomes "", so none of the preset name checks in the handlers
                // match and the standard event tables are used.
                var config = ds.Config;
                var preset = config.AircraftPreset ?? "";

                // User button-binding layer (ButtonBind dialog) — replaces the
                // hardcoded Fenix/PMDG path per control. Falls back to the
                // hardcoded tables when no binding.
                if (TryDispatchUserBinding(e))
                    return;

                // Map control names to handlers
                switch (e.Control.ToUpperInvariant())
                {
                    // Pushbuttons
                    case "AP1":
                        // The raw value is passed on, so both press (1) and release (0) reach
                        // HandleButton, which decides per preset whether a release matters.
                        HandleButton(preset, "AP1", (int)e.Value);
                        break;
                    case "AP2":
                        HandleButton(preset, "AP2", (int)e.Value);
                        break;
                    case "ATHR":
                        HandleButton(preset, "ATHR", (int)e.Value);
                        break;
                    case "LOC":
                        HandleButton(preset, "LOC", (int)e.Value);
                        break;
                    case "APPR":
                        HandleButton(preset, "APPR", (int)e.Value);
                        break;
                    case "EXPED":
                        HandleButton(preset, "EXPED", (int)e.Value);
                        break;
                    case "METRIC_ALT":
                        HandleButton(preset, "METRIC_ALT", (int)e.Value);
                        break;

                    // Push/pull button axes
                    case "SPD_PUSH":
                        // Push and pull act only when the value is exactly 1.0, so the 0 sent on
                        // release is ignored.
                        if (e.Value == 1.0) HandlePushPull(preset, "SPD", isPush: true);
                        break;
                    case "SPD_PULL":
                        if (e.Value == 1.0) HandlePushPull(preset, "SPD", isPush: false);
                        break;
                    case "HDG_PUSH":
                        if (e.Value == 1.0) HandlePushPull(preset, "HDG", isPush: true);
                        break;
                    case "HDG_PULL":
                        if (e.Value == 1.0) HandlePushPull(preset, "HDG", isPush: false);
                        break;
                    case "ALT_PUSH":
                        if (e.Value == 1.0) HandlePushPull(preset, "ALT", isPush: true);
                        break;
                    case "ALT_PULL":
                        if (e.Value == 1.0) HandlePushPull(preset, "ALT", isPush: false);
                        break;
                    case "VS_PUSH":
                        if (e.Value == 1.0) HandlePushPull(preset, "VS", isPush: true);
                        break;
                    case "VS_PULL":
                        if (e.Value == 1.0) HandlePushPull(preset, "VS", isPush: false);
                        break;

                    // Three-position switches
                    case "SPD_MACH_SWITCH":
                        // Both three-position switches go through HandleButton. In the LVar branch
                        // a position of 1 writes 1 and any other position writes 2; in the
                        // standard branch only 1 sends an event.
                        HandleButton(preset, "SPD_MACH", (int)e.Value);
                        break;
                    case "HDG_TRK_SWITCH":
                        HandleButton(preset, "HDG_TRK", (int)e.Value);
                        break;

                    // Encoders
                    case "SPD_ENCODER":
                        // The value is a signed detent count; its sign picks the direction and its
                        // size the number of repeats.
                        HandleEncoder(preset, "SPD", (int)e.Value);
                        break;
                    case "HDG_ENCODER":
                        HandleEncoder(preset, "HDG", (int)e.Value);
                        break;
                    case "ALT_ENCODER":
                        HandleEncoder(preset, "ALT", (int)e.Value);
                        break;
                    case "VS_ENCODER":
                        HandleEncoder(preset, "VS", (int)e.Value);
                        break;

                    // Selectors
                    case "ALT_SELECTOR":
                        // true = 1000 ft increment, false = 100 ft increment
                        _altIncrementIs1000 = (int)e.Value == 1000;
                        // The selector value is traced whatever it is; only exactly 1000 sets the
                        // increment flag, and any other value, such as 100, clears it.
                        Trace(MODULE_ID, $"[WingFlexFcuCubeRuntime] ALT selector: {e.Value}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logged with the control name; the event is dropped.
                _logger?.LogError(MODULE_ID, "WFRT-E400", $"Error processing input {e.Control}", ex);
            }
        }

        // ============================================================
        //  USER BUTTON BINDINGS (ButtonBind dialog)
        // ============================================================

        /// <summary>
        /// Maps a FCU CUBE control name to its fixed button index
        /// within the per-device slot (indices 1..13). 0 = not a button.
        /// </summary>
        private static int GetButtonIndex(string control)
        {
            // Button slots are numbered 1 to 13. Pull controls, encoders and the ALT selector
            // return 0 and so are never user-bound as buttons.
            switch (control.ToUpperInvariant())
            {
                case "AP1": return 1;
                case "AP2": return 2;
                case "ATHR": return 3;
                case "LOC": return 4;
                case "APPR": return 5;
                case "EXPED": return 6;
                case "SPD_MACH_SWITCH": return 7;
                case "HDG_TRK_SWITCH": return 8;
                case "METRIC_ALT": return 9;
                case "SPD_PUSH": return 10;
                case "HDG_PUSH": return 11;
                case "ALT_PUSH": return 12;
                case "VS_PUSH": return 13;
                default: return 0;
            }
        }

        /// <summary>
        /// Maps an encoder control to its (cw, ccw) indices. 0,0 when not
        /// an encoder control.
        /// </summary>
        private static (int cw, int ccw) GetEncoderIndices(string control)
        {
            // Encoder slots 14 to 21 follow the button slots, so all 21 indices are distinct
            // within one scoped device. Each encoder has one slot per direction.
            switch (control.ToUpperInvariant())
            {
                case "SPD_ENCODER": return (14, 15);
                case "HDG_ENCODER": return (16, 17);
                case "ALT_ENCODER": return (18, 19);
                case "VS_ENCODER": return (20, 21);
                default: return (0, 0);
            }
        }

        /// <summary>True when a slot action is actually configured.</summary>
        private static bool HasAction(ActionSpec? a)
            => a != null && (a.Kind != 0
                || (a.ConditionalActions != null && a.ConditionalActions.Count > 0));

        /// <summary>
        /// True when a FCU CUBE button/encoder index carries a user
        /// binding worth intercepting the hardcoded path for. A cleared
        /// or empty slot does not count.
        /// </summary>
        private static bool HasUserBinding(ButtonBinding? b)
        {
            // Null or cleared bindings never intercept, so the hardcoded path handles that
            // control.
            if (b == null || b.Cleared) return false;
            // A slot counts as bound when any action, sequence, step list or toggle list is
            // non-empty, whatever its mode fields say.
            if (HasAction(b.Short) || HasAction(b.Long) || HasAction(b.Release)) return true;
            if ((b.ShortSequence?.Count ?? 0) > 0 || (b.LongSequence?.Count ?? 0) > 0
                || (b.ReleaseSequence?.Count ?? 0) > 0) return true;
            if ((b.ShortStep?.Count ?? 0) > 0 || (b.LongStep?.Count ?? 0) > 0) return true;
            if ((b.ShortToggleOnSeq?.Count ?? 0) > 0
                || (b.ShortToggleOffSeq?.Count ?? 0) > 0) return true;
            if ((b.LongToggleOnSeq?.Count ?? 0) > 0
                || (b.LongToggleOffSeq?.Count ?? 0) > 0) return true;
            return false;
        }

        /// <summary>
        /// Tries to dispatch an input via the ButtonBind user-binding
        /// layer. Returns true when a binding exists for the matching index
        /// and was dispatched (so the hardcoded path is skipped). Returns
        /// false when nothing is bound, so the existing behavior stands.
        /// </summary>
        private bool TryDispatchUserBinding(DeviceInputEvent e)
        {
            // Store lookups are scoped to this profile and the fixed panel GUID, so every
            // connected panel shares the same 21 slots.
            Guid scoped = ScopedIds.ForDevice(_profileId, FcuCubeDeviceGuid);

            if (string.Equals(e.Kind, "Encoder", StringComparison.OrdinalIgnoreCase))
            {
                int delta = (int)e.Value;
                var (cwIdx, ccwIdx) = GetEncoderIndices(e.Control);
                // A zero delta or a non-encoder control returns false, leaving the input to the
                // hardcoded switch in OnInput.
                if (delta == 0 || cwIdx <= 0) return false;

                // The sign picks the slot: a delta of -3 on HDG_ENCODER selects index 17 and
                // dispatches three presses.
                int idx = delta > 0 ? cwIdx : ccwIdx;
                // Loaded per event, so an edited binding takes effect on the next detent.
                var eb = _buttonStore.Load(scoped, idx);
                if (!HasUserBinding(eb)) return false;

                // One press per detent, so a fast spin carries over instead
                // of being dropped.
                int n = Math.Abs(delta);
                // Encoders only run the Short mode through DispatchPress, with no long-press or
                // release handling. A 2-step cycle turned three detents runs steps 0, 1, 0.
                for (int i = 0; i < n; i++)
                    DispatchPress(scoped, idx, eb);
                return true;
            }

            // Kinds other than Encoder and Button are never intercepted.
            if (!string.Equals(e.Kind, "Button", StringComparison.OrdinalIgnoreCase))
                return false;

            int buttonIndex = GetButtonIndex(e.Control);
            // Controls with no button slot, such as SPD_PULL, fall back to the hardcoded path.
            if (buttonIndex <= 0) return false;

            // Per-button-index state key.
            string pushKey = $"{scoped:D}|{buttonIndex}";

            // Only exactly 1 is a press; any other value is handled as a release.
            if ((int)e.Value == 1)
            {
                // Decide legacy fallback (no user binding for this index).
                var binding = _buttonStore.Load(scoped, buttonIndex);
                // Whether to intercept is decided at press time only; the release branch doesn't
                // check the binding again.
                if (!HasUserBinding(binding))
                    return false;

                // Set before dispatch, so the matching release is routed here even if the binding
                // is cleared while the button is held.
                _userPressed[pushKey] = true;
                DispatchButton(scoped, buttonIndex, 1);
                return true;
            }
            else // value == 0 (release / clear)
            {
                // A release with no intercepted press returns false, so the hardcoded handler sees
                // it, for example HandleButton with value 0.
                if (_userPressed.TryRemove(pushKey, out _))
                {
                    DispatchButton(scoped, buttonIndex, 0);
                    return true;
                }
                return false; // no matching user press — don't intercept
            }
        }

        /// <summary>
        /// Dispatches a button event. value == 1 → press, value == 0 → release.
        /// Handles push/release and the long-press timer.
        /// </summary>
        private void DispatchButton(Guid scopedGuid, int buttonIndex, int value)
        {
            try
            {
                // Same key format as in TryDispatchUserBinding and as the short-action step key,
                // so push state, timers and cycle position line up.
                string pushKey = $"{scopedGuid:D}|{buttonIndex}";

                // -------------------- RELEASE --------------------
                if (value == 0)
                {
                    // Cleared first so a long-press timer that elapses during this release sees
                    // the button as up and does not fire.
                    _pushState[pushKey] = false;

                    // Release any chord still held by a toggle-style
                    // (keyboardHold) Short binding.
                    if (_heldChords.TryRemove(pushKey, out var held))
                    {
                        // Releases the chord that the hold-style press path pressed; failures are
                        // logged so the rest of the release still runs.
                        try { KeyboardSender.ReleaseChord(held); }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(MODULE_ID, "WFRT-W450", $"Held key release error: {ex.Message}");
                        }
                    }

                    // Cancels a long press that hasn't elapsed yet.
                    if (_longPressTimers.TryRemove(pushKey, out var rtimer))
                    {
                        rtimer.Stop();
                        rtimer.Dispose();
                    }

                    // Reloaded at release time, so the actions run can differ from those seen at
                    // press time if the binding was edited in between.
                    var binding = _buttonStore.Load(scopedGuid, buttonIndex);
                    if (binding == null)
                        return;

                    // Short fires on release ONLY if Long did not fire (mutex).
                    if (!(_longFired.TryGetValue(pushKey, out var f) && f))
                        DispatchPress(scopedGuid, buttonIndex, binding);

                    // Release order is the short action, skipped when _longFired is true, then the
                    // release action. With no long action configured, the press path already ran
                    // the short action and set _longFired, so only the release action runs here.
                    DispatchRelease(scopedGuid, buttonIndex, binding);
                    return;
                }

                // -------------------- PRESS (value != 0) --------------------
                var bindingPress = _buttonStore.Load(scopedGuid, buttonIndex);
                // A null binding leaves all push state untouched.
                if (bindingPress == null)
                    return;

                // Resets the per-press flags; a release before the timer elapses will therefore
                // run the short action.
                _pushState[pushKey] = true;
                _longFired[pushKey] = false;

                // Long configured?
                bool hasLong = HasAction(bindingPress.Long);
                // Long counts as configured through its single action, a non-empty LongSequence in
                // mode 1, a non-empty toggle ON/OFF list in mode 3, or a non-empty LongStep in mode
                // 2 or higher. A binding whose only Long data is an empty list arms no timer.
                if (!hasLong && bindingPress.LongActionMode == 1)
                    hasLong = bindingPress.LongSequence != null && bindingPress.LongSequence.Count > 0;
                if (!hasLong && bindingPress.LongActionMode == 3)
                    hasLong = (bindingPress.LongToggleOnSeq?.Count ?? 0) > 0
                        || (bindingPress.LongToggleOffSeq?.Count ?? 0) > 0;
                // Mode 3 with empty toggle lists still reaches this check, so a non-empty LongStep
                // list arms the timer.
                if (!hasLong && bindingPress.LongActionMode >= 2)
                    hasLong = bindingPress.LongStep != null && bindingPress.LongStep.Count > 0;

                // With no long action, the short action fires on press instead of waiting for
                // release.
                if (!hasLong)
                {
                    // Marking the long action as fired makes the release path skip the short
                    // action, so it runs once per press.
                    _longFired[pushKey] = true; // mutually exclusive (use press)

                    // Hold-style keyboard binding: press-down on rising edge
                    // and release-up on falling edge (keyboardHold=true).
                    var hold = bindingPress.Short;
                    // Hold-style means single-fire mode, a keyboard action with the hold flag and
                    // a non-blank chord.
                    if (bindingPress.ShortActionMode == 0 &&
                        hold != null &&
                        hold.Kind == ActionKind.Keyboard &&
                        hold.KeyboardHold &&
                        !string.IsNullOrWhiteSpace(hold.KeyboardChord))
                    {
                        // Release any stale held chord for this key so a
                        // missed release event can't leave a modifier stuck.
                        if (hold.ConditionalActions == null || hold.ConditionalActions.Count == 0)
                        {
                            // This branch runs only when the action has no conditional actions;
                            // otherwise it falls through to DispatchPress. A leftover chord for
                            // the same key is released before pressing again.
                            if (_heldChords.TryRemove(pushKey, out var stale))
                            {
                                try { KeyboardSender.ReleaseChord(stale); } catch { }
                            }
                            // The chord stays down until the release path or ResetUserBindingState
                            // lifts it.
                            KeyboardSender.PressChord(hold.KeyboardChord!);
                            // Fire any After-chord on rising edge.
                            ActionExecutor.ExecuteChainOnly(hold);
                            // Recorded after pressing so the release path knows which chord to
                            // lift.
                            _heldChords[pushKey] = hold.KeyboardChord!;
                            // Returns without DispatchPress, so the action is not also run through
                            // ActionExecutor.Execute.
                            return;
                        }
                    }

                    DispatchPress(scopedGuid, buttonIndex, bindingPress);
                    return;
                }

                // Arm long-press timer (default 500 ms).
                int minMs = bindingPress.LongPressMinMs > 0 ? bindingPress.LongPressMinMs : 500;
                // A second press without a release replaces the pending timer, so only the latest
                // press can fire the long action.
                if (_longPressTimers.TryRemove(pushKey, out var old))
                {
                    old.Stop();
                    old.Dispose();
                }

                // AutoReset false makes the timer fire at most once per press.
                var timer = new System.Timers.Timer(minMs) { AutoReset = false };
                timer.Elapsed += (_, __) =>
                {
                    // Elapsed runs on a pool thread; the long action fires only if the button is
                    // still held.
                    if (_pushState.TryGetValue(pushKey, out var p) && p)
                    {
                        // Set before dispatch so a release arriving during the long action skips
                        // the short action.
                        _longFired[pushKey] = true;
                        // Uses the binding captured at press time, not a fresh load.
                        DispatchLongPress(scopedGuid, buttonIndex, bindingPress);
                    }
                };
                _longPressTimers[pushKey] = timer;
                timer.Start();
            }
            catch (Exception ex)
            {
                // Any error is logged with the button index; push state may be left as set before
                // the failure.
                _logger?.LogError(MODULE_ID, "WFRT-E450", $"Dispatch error button {buttonIndex}", ex);
            }
        }

        private void DispatchPress(Guid scopedGuid, int buttonIndex, ButtonBinding binding)
        {
            // The short-action step key matches pushKey, so cycle and toggle positions are kept
            // per button slot.
            DispatchMode(scopedGuid, $"{scopedGuid:D}|{buttonIndex}",
                binding.ShortActionMode, binding.ShortGate,
                binding.ShortSequence, binding.ShortToggleOnSeq, binding.ShortToggleOffSeq,
                binding.ShortStep, binding.Short,
                $"WingFlex FCU CUBE button {buttonIndex} Short");
        }

        private void DispatchLongPress(Guid scopedGuid, int buttonIndex, ButtonBinding binding)
        {
            // The "|L|" segment keeps the long action's cycle position apart from the short
            // action's.
            DispatchMode(scopedGuid, $"{scopedGuid:D}|L|{buttonIndex}",
                binding.LongActionMode, binding.LongGate,
                binding.LongSequence, binding.LongToggleOnSeq, binding.LongToggleOffSeq,
                binding.LongStep, binding.Long,
                $"WingFlex FCU CUBE button {buttonIndex} Long");
        }

        private void DispatchRelease(Guid scopedGuid, int buttonIndex, ButtonBinding binding)
        {
            // Mode 0 runs without a gate check; any other mode must pass the release gate first.
            int mode = binding.ReleaseActionMode;
            if (mode != 0 && !GlobalInputRuntime.PassesGate(
                    binding.ReleaseGate, scopedGuid,
                    $"WingFlex FCU CUBE button {buttonIndex} Release"))
            {
                return;
            }

            // Only mode 1 with a non-empty sequence runs a sequence. Every other case, including
            // mode 1 with an empty sequence, runs the single Release action if one is set.
            if (mode == 1 && binding.ReleaseSequence != null && binding.ReleaseSequence.Count > 0)
            {
                ActionExecutor.ExecuteSequence(binding.ReleaseSequence);
                return;
            }

            // Null means nothing happens on release.
            if (binding.Release != null)
                ActionExecutor.Execute(binding.Release);
        }

        private void DispatchMode(Guid scopedGuid, string stepKey, int mode,
            ConditionSpec gate, List<SequenceStep>? sequence,
            List<SequenceStep>? toggleOn, List<SequenceStep>? toggleOff,
            List<ActionSpec>? steps, ActionSpec? single, string label)
        {
            // Mode 0 skips the gate; a failed gate drops the press with no state change, so the
            // cycle position does not advance.
            if (mode != 0 && !GlobalInputRuntime.PassesGate(gate, scopedGuid, label))
                return;

            // Mode 1 = Sequence (timed steps).
            if (mode == 1 && sequence != null && sequence.Count > 0)
            {
                // Mode 1 with a null or empty sequence does not return here and falls through to
                // the single action at the end.
                ActionExecutor.ExecuteSequence(sequence);
                return;
            }

            // Mode 3 = Toggle. Prefer the sequence-based ON/OFF lists; fall
            // back to single-action list indexing for older configs.
            if (mode == 3)
            {
                // With both lists empty, mode 3 skips this block and uses step-list rotation
                // below, if steps are present.
                bool hasSeq = (toggleOn?.Count > 0) || (toggleOff?.Count > 0);
                if (hasSeq)
                {
                    // Alternates by stored parity: the first press runs the ON list and stores 1,
                    // the next runs OFF and stores 0.
                    int idx = _stepIndex.TryGetValue(stepKey, out var i) ? i : 0;
                    int phase = idx % 2;
                    var seq = phase == 0 ? toggleOn : toggleOff;
                    _stepIndex[stepKey] = (idx + 1) % 2;
                    // When the chosen list is empty, steps[phase] is used instead, so a config
                    // with only an ON list can pair it with a single-action OFF.
                    if (seq != null && seq.Count > 0)
                        ActionExecutor.ExecuteSequence(seq);
                    else if (steps != null && phase < steps.Count && steps[phase] != null)
                        ActionExecutor.Execute(steps[phase]);
                    return;
                }
            }

            // Modes with a step list. Mode 2 = Cycle; Mode 3 = legacy toggle;
            // any other index with steps also rotates.
            if (mode >= 2 && steps != null && steps.Count > 0)
            {
                // The modulo on read keeps the index in range after the list shrinks: a stored 4
                // with 3 steps becomes 1.
                int idx = _stepIndex.TryGetValue(stepKey, out var i) ? i : 0;
                idx = idx % steps.Count;

                var stepAction = steps[idx];
                // Advances before executing, so a 3-step cycle runs 0, 1, 2, 0. A null step still
                // uses up its turn.
                _stepIndex[stepKey] = (idx + 1) % steps.Count;
                if (stepAction != null)
                    ActionExecutor.Execute(stepAction);
                return;
            }

            // Mode 0 (single-fire).
            if (single != null)
                ActionExecutor.Execute(single);
        }

        /// <summary>
        /// Releases every held chord. Used by ResetUserBindingState on
        /// Stop/profile swap so a chord pressed by a hold-style binding
        /// can't leave modifier keys stuck at the OS level.
        /// </summary>
        private void ReleaseAllHeldChords()
        {
            // Keys are copied before iterating. TryRemove makes sure a chord removed at the same
            // moment by a release event is not released twice here.
            foreach (string key in _heldChords.Keys.ToList())
            {
                if (_heldChords.TryRemove(key, out var chord))
                {
                    // Errors are swallowed so one failed release doesn't stop the others.
                    try { KeyboardSender.ReleaseChord(chord); } catch { }
                }
            }
        }

        /// <summary>
        /// Releases held chords, disposes pending long-press timers and clears all per-button
        /// state, so a new profile starts with no held keys and cycles back at step 0.
        /// </summary>
        private void ResetUserBindingState()
        {
            // Clears all pending long-press timers and intercept-gate state
            // so a fresh profile doesn't inherit a stale gate.
            ReleaseAllHeldChords();
            // Keys are copied first so removal inside the loop is allowed.
            foreach (var key in _longPressTimers.Keys.ToList())
            {
                if (_longPressTimers.TryRemove(key, out var t))
                {
                    // Swallowed so one faulty timer can't stop the rest of the reset.
                    try { t.Stop(); t.Dispose(); } catch { }
                }
            }
            _pushState.Clear();
            _longFired.Clear();
            _userPressed.Clear();
            // Cycle and toggle positions restart at index 0 after a stop.
            _stepIndex.Clear();
        }

        /// <summary>
        /// Handles a button press (ON/OFF toggle).
        /// </summary>
        private void HandleButton(string preset, string button, int value)
        {
            // Events for the preset matched by name go out as LVar writes; all other presets send
            // SimConnect events on press only.
            string eventName = null;
            bool isLVar = false;

            // Different presets have different event names
            if (preset.Contains("Fenix", StringComparison.OrdinalIgnoreCase))
            {
                // Every button maps to an LVar in this branch, so isLVar is true whenever
                // eventName is set.
                switch (button)
                {
                    case "AP1": eventName = "S_FCU_AP1"; isLVar = true; break;
                    case "AP2": eventName = "S_FCU_AP2"; isLVar = true; break;
                    case "ATHR": eventName = "S_FCU_ATHR"; isLVar = true; break;
                    case "LOC": eventName = "S_FCU_LOC"; isLVar = true; break;
                    case "APPR": eventName = "S_FCU_APPR"; isLVar = true; break;
                    case "EXPED": eventName = "S_FCU_EXPED"; isLVar = true; break;
                    case "METRIC_ALT": eventName = "S_FCU_METRIC_ALT"; isLVar = true; break;
                    case "SPD_MACH": eventName = "S_FCU_SPD_MACH"; isLVar = true; break;
                    case "HDG_TRK": eventName = "S_FCU_HDGVS_TRKFPA"; isLVar = true; break;
                }

                // Maps 1 to 1 and any other value to 2, so a release (0) writes 2 and a switch in
                // position 2 also writes 2.
                if (eventName != null && isLVar)
                {
                    // Fenix toggle switches: 1=press, 2=release
                    int syncValue = (value == 1) ? 1 : 2;
                    // Started without waiting, so input handling continues while the write is in
                    // flight.
                    ExecuteLVarSet(eventName, syncValue);
                }
            }
            else
            {
                // Standard presets (PMDG, etc.) use SimConnect events on button press only
                if (value != 1)
                    return;

                // Only value 1 reaches this switch. METRIC_ALT and HDG_TRK have no case here, so
                // eventName stays null and nothing is sent.
                switch (button)
                {
                    case "AP1": eventName = "AP_MASTER"; break;
                    case "AP2": eventName = "AP_MASTER"; break; // Same event for both engaged buttons
                    case "ATHR": eventName = "AUTO_THROTTLE_ARM"; break;
                    case "LOC": eventName = "AP_LOC_HOLD"; break;
                    case "APPR": eventName = "AP_APR_HOLD"; break;
                    case "EXPED": eventName = "FLIGHT_LEVEL_CHANGE"; break;
                    case "SPD_MACH": eventName = "AP_MACH_HOLD"; break;
                }

                // Unmapped buttons send nothing.
                if (eventName != null)
                    ExecuteSimEvent(eventName);
            }
        }

        /// <summary>
        /// Handles a push/pull knob press or pull.
        /// </summary>
        private void HandlePushPull(string preset, string knob, bool isPush)
        {
            // The preset matched by name sends bridge B events; other presets send SimConnect
            // autopilot events. Only a value of exactly 1.0 calls this method.
            string eventName = null;

            if (preset.Contains("Fenix", StringComparison.OrdinalIgnoreCase))
            {
                // Fenix push/pull events (B events - use Bridge BEvent)
                switch (knob)
                {
                    // Names carry the "B:" prefix here, while HandleEncoder builds its names by
                    // adding that prefix to a base name.
                    case "SPD": eventName = isPush ? "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_SPEED_PUSH_Inc" : "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_SPEED_PULL_Inc"; break;
                    case "HDG": eventName = isPush ? "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_HEADING_PUSH_Inc" : "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_HEADING_PULL_Inc"; break;
                    case "ALT": eventName = isPush ? "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_ALTITUDE_PUSH_Inc" : "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_ALTITUDE_PULL_Inc"; break;
                    case "VS": eventName = isPush ? "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_VS_PUSH_Inc" : "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_VS_PULL_Inc"; break;
                }

                // Sent with no parameter and not awaited.
                if (eventName != null)
                {
                    // Use Bridge BEvent with default param - same as encoders
                    ExecuteBEventAsync(eventName);
                }
            }
            else
            {
                // Standard presets use SimConnect autopilot hold events.
                switch (knob)
                {
                    // Push and pull send different events for the same knob.
                    case "SPD": eventName = isPush ? "AP_PANEL_SPEED_HOLD" : "AP_PANEL_SPEED_HOLD_TOGGLE"; break;
                    case "HDG": eventName = isPush ? "AP_HDG_HOLD" : "AP_PANEL_HEADING_HOLD"; break;
                    case "ALT": eventName = isPush ? "AP_ALT_HOLD" : "AP_PANEL_ALTITUDE_HOLD"; break;
                    case "VS": eventName = isPush ? "AP_VS_HOLD" : "AP_PANEL_VS_HOLD"; break;
                }

                // An unknown knob sends nothing.
                if (eventName != null)
                    ExecuteSimEvent(eventName);
            }
        }

        /// <summary>
        /// Handles an encoder rotation (CW/CCW).
        /// </summary>
        private void HandleEncoder(string preset, string encoder, int delta)
        {
            // A zero delta sends nothing in either branch.
            if (delta == 0)
                return;

            // Fenix A320 encoders use Bridge BEvent with FNX320 prefix
            if (preset.Contains("Fenix", StringComparison.OrdinalIgnoreCase))
            {
                // The base names have no suffix or prefix; both are added below from the sign of
                // delta.
                string bEventName = null;
                switch (encoder)
                {
                    case "SPD": bEventName = "FNX320_INPUT_KNOB_PUSHPULL_E_FCU_SPEED_KNOB"; break;
                    case "HDG": bEventName = "FNX320_INPUT_KNOB_PUSHPULL_E_FCU_HEADING_KNOB"; break;
                    case "ALT": bEventName = "FNX320_INPUT_KNOB_PUSHPULL_E_FCU_ALTITUDE_KNOB"; break;
                    case "VS": bEventName = "FNX320_INPUT_KNOB_PUSHPULL_E_FCU_VS_KNOB"; break;
                }

                // Example: a delta of -2 on HDG gives "B:" + base + "_Dec", sent twice. Each call
                // starts without waiting for the previous one to finish.
                if (bEventName != null)
                {
                    // Extract step count
                    int steps = Math.Abs(delta);
                    string suffix = delta > 0 ? "_Inc" : "_Dec";
                    string fullEventName = "B:" + bEventName + suffix;

                    // Execute BEvent N times for multiple steps
                    for (int i = 0; i < steps; i++)
                    {
                        ExecuteBEventAsync(fullEventName);
                    }

                    _logger?.LogVerbose(MODULE_ID, "WFRT-510", $"Fenix encoder {encoder}: {fullEventName} x{steps}");
                    // Returns so the matched preset never also sends the standard SimConnect
                    // events.
                    return;
                }
            }

            // Standard presets: increment/decrement SimConnect variables,
            // one event per detent.
            int stepsCount = Math.Abs(delta);
            // Both stay null for an unknown encoder, and nothing is sent.
            string incEvent, decEvent;

            switch (encoder)
            {
                case "SPD":
                    incEvent = "AP_SPD_VAR_INC"; decEvent = "AP_SPD_VAR_DEC";
                    break;
                case "HDG":
                    incEvent = "HEADING_BUG_INC"; decEvent = "HEADING_BUG_DEC";
                    break;
                case "ALT":
                    incEvent = "AP_ALT_VAR_INC"; decEvent = "AP_ALT_VAR_DEC";
                    break;
                case "VS":
                    incEvent = "AP_VS_VAR_INC"; decEvent = "AP_VS_VAR_DEC";
                    break;
                default:
                    incEvent = null; decEvent = null;
                    break;
            }

            if (incEvent != null)
            {
                // Example: a delta of 3 on ALT sends AP_ALT_VAR_INC three times; a delta of -1
                // sends AP_ALT_VAR_DEC once.
                var eventName = delta > 0 ? incEvent : decEvent;
                for (int i = 0; i < stepsCount; i++)
                {
                    ExecuteSimEvent(eventName!);
                }
            }
        }

        /// <summary>
        /// Increments or decrements an LVar by a value.
        /// </summary>
        private async void ExecuteLVarIncrement(string lvarName, int delta)
        {
            // Reads the current value and then writes current + delta in two awaited calls: 10
            // with delta -1 writes 9. Exceptions are logged here because an async void method has
            // no caller to receive them.
            try
            {
                var current = await BridgeService.GetAsync(lvarName);
                if (double.IsNaN(current)) return; // a failed read writes nothing
                var newValue = current + delta;
                await BridgeService.SetAsync(lvarName, newValue);

                _logger?.LogVerbose(MODULE_ID, "WFRT-511", $"LVar increment: {lvarName} = {current} + {delta} = {newValue}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "WFRT-E511", $"Error incrementing LVar {lvarName}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Executes a SimConnect event.
        /// </summary>
        private void ExecuteSimEvent(string eventName)
        {
            try
            {
                // Every event is sent with parameter 0.
                SimConnectService.SendEvent(eventName, 0);
                _logger?.LogVerbose(MODULE_ID, "WFRT-500", $"Executed sim event: {eventName}");
            }
            catch (Exception ex)
            {
                // Logged; the input that triggered the event is not retried.
                _logger?.LogError(MODULE_ID, "WFRT-E500", $"Error executing sim event {eventName}", ex);
            }
        }

        /// <summary>
        /// Executes a Bridge BEvent (Built-in Event).
        /// </summary>
        private async void ExecuteBEventAsync(string bEvent)
        {
            try
            {
                // Triggered with a null parameter.
                await BridgeService.TriggerBEventAsync(bEvent, null);
                _logger?.LogVerbose(MODULE_ID, "WFRT-501", $"Executed B event: {bEvent}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "WFRT-E501", $"Error executing B event {bEvent}", ex);
            }
        }

        /// <summary>
        /// Sets an LVar value via Bridge.
        /// </summary>
        private async void ExecuteLVarSet(string lvarName, double value)
        {
            try
            {
                // Errors are logged here because nothing awaits this async void method.
                await BridgeService.SetAsync(lvarName, value);
                _logger?.LogVerbose(MODULE_ID, "WFRT-502", $"Set LVar: {lvarName} = {value}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "WFRT-E502", $"Error setting LVar {lvarName}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Stops the FCU CUBE runtime and closes all devices.
        /// </summary>
        public void Stop()
        {
            // Takes the same lock as StartForProfile, so a stop can't interleave with a start.
            lock (_gate)
            {
                Stop_NoLock();
            }
        }

        private void Stop_NoLock()
        {
            // Caller must hold _gate. Order is user-binding state, then timers, then devices, then
            // cache and profile id.
            _logger?.LogVerbose(MODULE_ID, "WFRT-600", "Stopping WingFlex FCU CUBE runtime");

            // Reset button-binding state first — that releases any held chord.
            ResetUserBindingState();

            // Stop display update timer
            _displayUpdateTimer?.Dispose();
            // A display tick already waiting on _gate finds _devices empty once this method
            // returns, so it writes nothing.
            _displayUpdateTimer = null;

            // Stop LVar polling
            StopLVarPolling();

            // Each device is torn down in its own try, so one failure doesn't leave the others
            // open.
            foreach (var ds in _devices)
            {
                try
                {
                    // Unsubscribed first so no input is handled during teardown.
                    ds.Device.Input -= OnInput;

                    // Power off the device and blank segments + LEDs so the
                    // panel doesn't keep showing the last sim values.
                    if (ds.TypedDevice != null)
                    {
                        try
                        {
                            // Power off, zero brightness, all LEDs and managed dots off, and
                            // dashed displays, committed in one write so the panel shows no stale
                            // values.
                            ds.TypedDevice.SetPower(false);
                            ds.TypedDevice.SetBrightness(0, 0);
                            // Explicitly clear every LED and managed dot.
                            string[] leds = { "LOC", "AP1", "AP2", "ATHR", "EXPED", "APPR" };
                            foreach (var led in leds)
                                ds.TypedDevice.SetLed(led, false);
                            string[] dots = { "SPD", "HDG", "ALT" };
                            foreach (var dot in dots)
                                ds.TypedDevice.SetManagedDot(dot, false);
                            // A true dash flag shows dashes; the 0 value is not shown.
                            ds.TypedDevice.SetSpeed(0, true);
                            ds.TypedDevice.SetHeading(0, true);
                            ds.TypedDevice.SetAltitude(0, true);
                            ds.TypedDevice.SetVerticalSpeed(0, true);
                            ds.TypedDevice.CommitDisplays();
                        }
                        catch { }
                    }

                    // Stop and Dispose run even when blanking failed, because blanking errors are
                    // swallowed by the inner catch.
                    ds.Device.Stop();
                    ds.Device.Dispose();
                }
                catch (Exception ex)
                {
                    // Logged per device; the loop continues with the next one.
                    _logger?.LogError(MODULE_ID, "WFRT-E600", "Error disposing device", ex);
                }
            }

            // Emptied even if some devices failed to dispose, so the next start opens them again.
            _devices.Clear();

            lock (_lvarGate)
            {
                // Cleared so the next profile doesn't show LVar values from this one.
                _lvarCache.Clear();
            }

            // Marks the runtime as stopped, which StartForProfile and ReloadConfig both check.
            _profileId = Guid.Empty;
            _logger?.LogVerbose(MODULE_ID, "WFRT-610", "WingFlex FCU CUBE runtime stopped");
        }

        /// <summary>
        /// Reloads configuration from profile (called when profile or config changes).
        /// </summary>
        public void ReloadConfig()
        {
            // Does nothing unless a profile is running with at least one open device.
            lock (_gate)
            {
                if (_profileId == Guid.Empty || _devices.Count == 0)
                    return;

                var bindingsStore = new WingFlexFcuCubeBindingsStore();
                foreach (var ds in _devices)
                {
                    // The display timer reads ds.Config on its next tick, so new bindings show
                    // within about 100 ms. Only bindings and brightness change here; the Enabled
                    // flag is checked only by Start_NoLock.
                    ds.Config = bindingsStore.Load(_profileId);

                    // Update brightness
                    if (ds.TypedDevice != null)
                    {
                        // Same percent-to-byte scaling as Start_NoLock. No commit here: the next
                        // display tick's CommitDisplays pushes it.
                        var bgBrightness = (byte)(ds.Config.BackgroundBrightness * 255 / 100);
                        var lcdBrightness = (byte)(ds.Config.LcdBrightness * 255 / 100);
                        ds.TypedDevice.SetBrightness(bgBrightness, lcdBrightness);
                    }
                }

                _logger?.LogVerbose(MODULE_ID, "WFRT-700", "Configuration reloaded");
            }
        }

        // LVar polling

        /// <summary>
        /// Starts polling LVars from Bridge at a fixed rate.
        /// </summary>
        private void StartLVarPolling()
        {
            // Stopping first makes sure only one poll timer is active.
            StopLVarPolling();

            // Fires Elapsed every 100 ms on a pool thread, since AutoReset is left at its default
            // of true.
            _lvarPollingTimer = new System.Timers.Timer(100);
            _lvarPollingTimer.Elapsed += OnLVarPollTick;
            _lvarPollingTimer.Start();
            Trace(MODULE_ID, "[WingFlexFcuCubeRuntime] LVar polling started");
        }

        /// <summary>
        /// Stops LVar polling timer.
        /// </summary>
        private void StopLVarPolling()
        {
            // Unsubscribing before Dispose keeps a late Elapsed from reaching the handler.
            if (_lvarPollingTimer != null)
            {
                _lvarPollingTimer.Stop();
                _lvarPollingTimer.Elapsed -= OnLVarPollTick;
                _lvarPollingTimer.Dispose();
                _lvarPollingTimer = null;
                Trace(MODULE_ID, "[WingFlexFcuCubeRuntime] LVar polling stopped");
            }
        }

        /// <summary>
        /// Timer callback for LVar polling.
        /// </summary>
        private async void OnLVarPollTick(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Ticks arriving after Dispose are ignored.
            if (_disposed)
                return;

            // Sets the flag to 1 only if it was 0; if a poll is still running, this tick is
            // skipped instead of queued.
            if (Interlocked.CompareExchange(ref _lvarPolling, 1, 0) != 0)
                return;

            try
            {
                // Collect LVar names from bindings
                var lvarsToPoll = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Names are collected under _gate, and the lock is released before any bridge
                // call, so slow reads never block display updates or Stop.
                lock (_gate)
                {
                    foreach (var ds in _devices)
                    {
                        // Bindings store the LVar name in SourceName.
                        foreach (var binding in ds.Config.DisplayBindings.Values)
                        {
                            if (string.Equals(binding.SourceType, "LVar", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrEmpty(binding.SourceName))
                            {
                                // Names are added as stored, with or without "L:"; "X" and "L:X"
                                // are polled separately but both land on the same cache key.
                                lvarsToPoll.Add(binding.SourceName);
                            }
                        }

                        foreach (var binding in ds.Config.LedBindings.Values)
                        {
                            if (string.Equals(binding.SourceType, "LVar", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrEmpty(binding.SourceName))
                            {
                                lvarsToPoll.Add(binding.SourceName);
                            }
                        }
                    }
                }

                // No LVar bindings means no bridge call.
                if (lvarsToPoll.Count == 0)
                    return;

                // Poll LVars via Bridge
                using var lease = BridgeService.AcquireLease();
                var tasks = new List<(string Name, Task<double> Value)>();
                foreach (var lvarName in lvarsToPoll)
                {
                    // All reads start before any is awaited, so they run at the same time.
                    tasks.Add((lvarName, lease.GetAsync(lvarName, 200)));
                }

                // Wait for all and update cache
                try
                {
                    // WhenAll throws if any read fails; catching it here lets the successful reads
                    // still reach the cache.
                    await Task.WhenAll(tasks.Select(t => t.Value)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Trace(MODULE_ID, $"[WingFlexFcuCubeRuntime] LVar poll error: {ex.Message}");
                }

                lock (_lvarGate)
                {
                    foreach (var (lvarName, valueTask) in tasks)
                    {
                        // The same prefix rule as GetSimValue, so lookups and writes share one
                        // key.
                        var cacheKey = lvarName.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                            ? lvarName
                            : "L:" + lvarName;
                        // Failed or cancelled reads leave the previous cached value in place, so a
                        // display keeps its last good value while reads fail.
                        if (valueTask.Status == TaskStatus.RanToCompletion)
                            _lvarCache[cacheKey] = valueTask.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace(MODULE_ID, $"[WingFlexFcuCubeRuntime] LVar poll error: {ex.Message}");
            }
            finally
            {
                // Runs on every path, including early returns, so a later tick can poll again.
                Interlocked.Exchange(ref _lvarPolling, 0);
            }
        }

        /// <summary>
        /// Safe to call more than once. _disposed is set before Stop so timer ticks that arrive
        /// during teardown return immediately.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        /// <summary>
        /// Pairs one open device with the config loaded for the running profile.
        /// </summary>
        private sealed class DeviceState
        {
            public IDuplexDevice Device { get; }
            /// <summary>
            /// Cast on every access; null when the device is not a WingFlexFcuCubeDevice.
            /// </summary>
            public WingFlexFcuCubeDevice? TypedDevice => Device as WingFlexFcuCubeDevice;
            public string DeviceId { get; }
            /// <summary>
            /// Starts as an empty state; Start_NoLock assigns the loaded config and ReloadConfig
            /// replaces it.
            /// </summary>
            public WingFlexFcuCubeBindingsStore.FcuCubeState Config { get; set; } = new WingFlexFcuCubeBindingsStore.FcuCubeState();

            /// <summary>
            /// Stores the device and the enumeration id it was opened from.
            /// </summary>
            public DeviceState(IDuplexDevice device, string deviceId)
            {
                Device = device;
                DeviceId = deviceId;
            }
        }
    }
}
