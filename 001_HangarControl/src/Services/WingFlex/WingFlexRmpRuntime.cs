/*
 * Drives WingFlex RMP radio panels for the active profile: StartForProfile opens each matching
 * panel whose resolved config is enabled, and Stop or Dispose tear them down. Panel input arrives
 * in OnInput, which switches radio modes, fires SimConnect events for encoders and selectors, or
 * routes buttons through DispatchButton to short, long and release actions loaded from
 * ButtonBindingStore. While at least one panel is open, two 100 ms timers run. One redraws
 * frequencies and LEDs from SimVar and LVar values, and the other fills the LVar cache that
 * GetSimValue reads. The device list, the shared current mode and the button-tracking dictionaries
 * are guarded by _gate, while the LVar cache has its own lock.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.WingFlex;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.WingFlex
{
    /// <summary>
    /// Manages WINGFLEX RMP devices during profile runtime.
    /// </summary>
    public sealed class WingFlexRmpRuntime : IDisposable
    {
        /// <summary>
        /// Source tag passed with every log and trace call made by this class.
        /// </summary>
        private const string MODULE_ID = "WingFlexRmpRuntime";

        // Cached logger to avoid per-call App.Logger access throughout the class.
        private static readonly ILogService _logger = App.Logger;

        /// <summary>
        /// Single process-wide runtime; the constructor is private, so every caller shares this one
        /// set of panels, timers and button state.
        /// </summary>
        public static WingFlexRmpRuntime Instance { get; } = new();

        /// <summary>
        /// Record for one opened panel, pairing the duplex device with its identifier and its
        /// resolved profile config; OnInput finds the record by comparing the event sender with
        /// Device.
        /// </summary>
        private sealed class DeviceState
        {
            public IDuplexDevice Device { get; }
            /// <summary>
            /// Null when the opened device is not the RMP type; every display and LED step checks
            /// this and skips such a device.
            /// </summary>
            public WingFlexRmpDevice? TypedDevice => Device as WingFlexRmpDevice;
            public string DeviceId { get; }
            /// <summary>
            /// Replaced wholesale by ReloadConfig. All panels get the same state, because the
            /// config is resolved from the profile alone, not per device.
            /// </summary>
            public WingFlexRmpBindingsStore.RmpState Config { get; set; } = new();

            public DeviceState(IDuplexDevice device, string deviceId)
            {
                Device = device;
                DeviceId = deviceId;
            }
        }

        /// <summary>
        /// Guards _devices, each DeviceState.Config, _currentMode, _xpdrAltPage and the button
        /// dictionaries. Input handling, display ticks, long-press callbacks, reload and stop all
        /// take it, so they never interleave.
        /// </summary>
        private readonly object _gate = new();
        private readonly List<DeviceState> _devices = new();
        /// <summary>
        /// LVar values keyed with an "L:" prefix, case-insensitive; filled by the poll tick and
        /// read by GetSimValue, which returns 0 for names not polled yet.
        /// </summary>
        private readonly Dictionary<string, double> _lvarCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A separate lock for the cache lets the poll tick write its results without holding
        /// _gate, which it releases before awaiting the bridge.
        /// </summary>
        private readonly object _lvarGate = new();
        private System.Threading.Timer? _displayUpdateTimer;
        /// <summary>
        /// True when the transponder encoders edit the 10s/1s pair instead of the 1000s/100s pair;
        /// IDENT flips it in a Code-format mode, and SwitchMode clears it when leaving ATC.
        /// </summary>
        private bool _xpdrAltPage;

        private System.Timers.Timer? _lvarPollingTimer;
        /// <summary>
        /// 0 when idle and 1 while a poll tick runs; it is set with Interlocked.CompareExchange so
        /// that overlapping ticks drop out.
        /// </summary>
        private int _lvarPolling;

        private Guid _profileId = Guid.Empty;
        private readonly ButtonBindingStore _buttonStore = new();
        /// <summary>
        /// One mode shared by all panels, selecting which ModeDefinition drives displays and
        /// encoders; an empty string means the config has no modes.
        /// </summary>
        private string _currentMode = "VHF1";

        // State tracking
        private readonly Dictionary<string, int> _stepIndex = new(StringComparer.Ordinal);
        /// <summary>
        /// True between push and release of a button key; the long-press callback fires the long
        /// action only while this is still true.
        /// </summary>
        private readonly Dictionary<string, bool> _pushState = new(StringComparer.Ordinal);
        /// <summary>
        /// True once a push is fully handled, either because the long action fired or because none
        /// exists. The release then does not run the short action a second time.
        /// </summary>
        private readonly Dictionary<string, bool> _longFired = new(StringComparer.Ordinal);
        /// <summary>
        /// One-shot long-press timers per button key; a new push disposes the previous timer, and
        /// Stop_NoLock disposes them all.
        /// </summary>
        private readonly Dictionary<string, System.Timers.Timer> _longPressTimers = new(StringComparer.Ordinal);

        // Hold-style events
        private readonly ConcurrentDictionary<string, string> _heldChords = new(StringComparer.OrdinalIgnoreCase);

        // mode buttons
        private static readonly HashSet<string> ModeButtons = new(StringComparer.OrdinalIgnoreCase)
        {
            "VHF1", "VHF2", "VHF3", "HF1", "HF2",
            "NAV", "VOR", "ILS", "GLS", "MLS", "ADF", "ATC"
        };

        private WingFlexRmpRuntime() { }

        /// <summary>
        /// Starting the profile that already has open panels does nothing, and switching to a
        /// different profile stops the old panels first. Starting the same profile with no open
        /// panels runs the start again, so a later call can pick up a panel that was absent before.
        /// Errors are logged and rethrown to the caller.
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            // Release any keys still held from the previous session
            // BEFORE spinning up new state. Otherwise a key left held
            // when the user switched profiles (or quit and relaunched)
            // would be stuck down with no release ever firing.
            ReleaseAllHeldChords();
            // The whole start runs under _gate, so input and display ticks never see a half-built
            // device list.
            lock (_gate)
            {
                try
                {
                    // Guid.Empty means nothing is running, so the first start has nothing to stop.
                    if (_profileId != profileId && _profileId != Guid.Empty)
                    {
                        Stop_NoLock();
                    }

                    if (_profileId == profileId && _devices.Count > 0)
                    {
                        _logger?.LogVerbose(MODULE_ID, "WRRN-100", $"Already running for profile {profileId:D}");
                        return;
                    }

                    Start_NoLock(profileId);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "WRRN-E100", "Error starting WingFlex RMP runtime", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Walks the profile inheritance chain and returns the first
        /// enabled RmpState, falling back to the profile's own (possibly
        /// disabled) state, or a default Load if nothing was written yet.
        /// A device is Off if none of its candidate profiles has it enabled.
        /// </summary>
        private WingFlexRmpBindingsStore.RmpState LoadResolvedConfig(WingFlexRmpBindingsStore store, Guid profileId)
        {
            // States are checked in the order the chain returns them, so an earlier enabled entry
            // hides later ones; selfState captures the profile's own entry during the same pass,
            // so it is not loaded twice.
            var chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId);
            WingFlexRmpBindingsStore.RmpState? selfState = null;
            foreach (var id in chain)
            {
                var st = store.Load(id);
                if (id == profileId) selfState = st;
                if (st.Enabled) return st;
            }
            // A fresh Load happens only when the chain did not include profileId itself.
            return selfState ?? store.Load(profileId);
        }

        /// <summary>
        /// Caller must hold _gate. Enumerates WingFlex devices, keeps those whose Id contains the
        /// RMP product id, and opens and starts each one when the resolved config is enabled,
        /// pushing brightness and display setup to it. Then, if any panel opened, the first panel's
        /// default mode is applied and the SimVar subscriptions and both timers start. A panel that
        /// fails to open is logged and skipped; only failures outside the per-device loop are
        /// rethrown.
        /// </summary>
        private void Start_NoLock(Guid profileId)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "WRRN-200", $"Starting WingFlex RMP runtime for profile {profileId:D}");

                _profileId = profileId;

                var typedProvider = new WingFlexProvider();
                var descriptors = typedProvider.Enumerate().ToList();

                _logger?.LogVerbose(MODULE_ID, "WRRN-201", $"Found {descriptors.Count} WingFlex devices");

                var store = new WingFlexRmpBindingsStore();

                foreach (var descriptor in descriptors)
                {
                    // Only handle RMP (product ID 5750)
                    if (!descriptor.Id.Contains("5750", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Resolved inside the loop but from the profile alone, so every RMP receives
                    // the same state.
                    var config = LoadResolvedConfig(store, profileId);

                    // A disabled config leaves the panel closed, so it produces neither input nor
                    // display updates.
                    if (!config.Enabled)
                    {
                        _logger?.LogVerbose(MODULE_ID, "WRRN-202", $"Device {descriptor.DisplayName} not enabled for this profile");
                        continue;
                    }

                    try
                    {
                        var device = typedProvider.OpenDuplex(descriptor);
                        if (device != null)
                        {
                            var ds = new DeviceState(device, descriptor.Id)
                            {
                                Config = config
                            };

                            // Input is hooked before Start, so no event raised during start-up is
                            // lost. If Start fails, the handler is removed and the device disposed
                            // before the exception reaches the per-device catch, which logs it and
                            // moves on to the next descriptor.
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

                            // Added only after a successful Start, so every entry in _devices is
                            // running and subscribed to input.
                            _devices.Add(ds);

                            _logger?.LogVerbose(MODULE_ID, "WRRN-203", $"Opened WingFlex RMP: {descriptor.DisplayName}");

                            // Initialize display and brightness
                            if (ds.TypedDevice != null)
                            {
                                // Brightness: the device uses 0-255, we use 0-100 in settings
                                // Scale 0-100 -> 0-255
                                var lcdBrightness = (byte)(config.LcdBrightness * 255 / 100);
                                // Integer scaling: 50 gives 50 * 255 / 100 = 127, and 100 gives
                                // 255.
                                var bgBrightness = (byte)(config.BackgroundBrightness * 255 / 100);
                                ds.TypedDevice.SetBrightness(lcdBrightness, bgBrightness);

                                // Set dot positions and digit switches
                                ds.TypedDevice.SetDotPosition(config.Display.LeftDotPosition, config.Display.RightDotPosition);
                                ds.TypedDevice.SetDigitSwitch(config.Display.LeftDigitSwitch, config.Display.RightDigitSwitch);
                                ds.TypedDevice.SetLcdSwitch(config.Display.LeftLcdOn, config.Display.RightLcdOn);

                                // Commit initial state
                                ds.TypedDevice.CommitDisplays();
                            }
                        }
                        else
                        {
                            _logger?.LogWarning(MODULE_ID, "WRRN-W200", $"Failed to open device: {descriptor.DisplayName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "WRRN-E200", $"Error opening device {descriptor.DisplayName}", ex);
                    }
                }

                // Initial display update
                if (_devices.Count > 0)
                {
                    // The first panel's DefaultMode seeds the shared mode, with VHF1 when it is
                    // null. If that mode is not defined, SwitchMode is skipped and the display
                    // tick uses the FrequencyBindings fallback.
                    var ds = _devices[0];
                    _currentMode = ds.Config.DefaultMode ?? "VHF1";
                    if (ds.Config.Modes.TryGetValue(_currentMode, out var modeDef))
                    {
                        SwitchMode(ds, _currentMode);
                    }

                    // Subscriptions and timers start only when at least one panel opened, so an
                    // empty start leaves no background work running.
                    SubscribeSimVars();
                    StartDisplayUpdates();
                    StartLVarPolling();
                }

                _logger?.LogVerbose(MODULE_ID, "WRRN-210", $"WingFlex RMP runtime started with {_devices.Count} device(s)");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "WRRN-E210", "Error in Start_NoLock", ex);
                throw;
            }
        }

        /// <summary>
        /// Requests SimVarReader subscriptions for every SimVar the displays and LEDs read: both
        /// sides of every mode, plus SimVar-typed frequency and LED bindings. Does nothing without
        /// a SimVarReader, and LVar sources are skipped because the poll tick reads them. Blank
        /// units default to "number", the same default GetSimValue uses, so each subscription and
        /// its later lookup use the same units.
        /// </summary>
        private void SubscribeSimVars()
        {
            var simVarReader = SimConnectService.Instance.SimVarReader;
            if (simVarReader == null) return;

            foreach (var ds in _devices)
            {
                // Subscribe to frequency bindings from all modes
                foreach (var kvp in ds.Config.Modes)
                {
                    var mode = kvp.Value;
                    SubscribeModeVars(simVarReader, mode, true);   // active
                    SubscribeModeVars(simVarReader, mode, false);  // standby
                }

                // Also subscribe to any SimVars used in FrequencyBindings cache
                foreach (var kvp in ds.Config.FrequencyBindings)
                {
                    var fb = kvp.Value;
                    if (string.Equals(fb.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(fb.SourceName))
                    {
                        var units = !string.IsNullOrWhiteSpace(fb.Units) ? fb.Units : "number";
                        simVarReader.SubscribeAsync(fb.SourceName, units);
                        _logger?.LogVerbose(MODULE_ID, "WRRN-250", $"Subscribed SimVar: {fb.SourceName} ({units})");
                    }
                }

                // Subscribe LED bindings (per-key simvar/lvar names for non-mode LEDs)
                foreach (var kvp in ds.Config.LedBindings)
                {
                    var lb = kvp.Value;
                    if (string.Equals(lb.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(lb.SourceName))
                    {
                        var units = !string.IsNullOrWhiteSpace(lb.Units) ? lb.Units : "number";
                        simVarReader.SubscribeAsync(lb.SourceName, units);
                        _logger?.LogVerbose(MODULE_ID, "WRRN-251", $"Subscribed LED SimVar: {lb.SourceName} ({units})");
                    }
                }
            }
        }

        /// <summary>
        /// Disposes any existing display timer first, so calling this twice never leaves two timers
        /// writing to the panels.
        /// </summary>
        private void StartDisplayUpdates()
        {
            _displayUpdateTimer?.Dispose();

            // Update displays at 10 Hz (every 100ms) for responsive frequency/LED changes
            _displayUpdateTimer = new System.Threading.Timer(UpdateDisplays, null,
                TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));

            _logger?.LogVerbose(MODULE_ID, "WRRN-300", "Display update timer started");
        }

        /// <summary>
        /// Runs as a System.Threading.Timer callback on a thread-pool thread. It takes _gate so a
        /// redraw never overlaps input handling, reload or stop; an exception on one panel is
        /// traced, and the loop continues with the next.
        /// </summary>
        private void UpdateDisplays(object? state)
        {
            // A callback already queued can still arrive after the timer is disposed, so ticks
            // after Dispose return at once.
            if (_disposed) return;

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
                        HcLog.Trace(MODULE_ID, $"[WingFlexRmpRuntime] Display update error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds one panel's frequencies and LEDs from current values and commits once at the
        /// end, so each tick sends one update per panel. Frequencies come from the current mode
        /// definition when one matches, otherwise from the "active" and "stby" FrequencyBindings.
        /// </summary>
        private void UpdateDeviceDisplays(DeviceState ds)
        {
            var device = ds.TypedDevice;
            if (device == null) return;

            var config = ds.Config;

            // Update active frequency display
            if (!string.IsNullOrEmpty(_currentMode) && config.Modes.TryGetValue(_currentMode, out var modeDef))
            {
                UpdateModeDisplay(device, modeDef, true,
                    (d, mhz) => d.SetActiveFrequency(mhz));
                // Standby side from the same mode definition
                UpdateModeDisplay(device, modeDef, false,
                    (d, mhz) => d.SetStandbyFrequency(mhz));
            }
            else
            {
                // Fallback: update both displays from FrequencyBindings
                UpdateFrequencyDisplay(device, config, "active",
                    (d, mhz) => d.SetActiveFrequency(mhz));
                UpdateFrequencyDisplay(device, config, "stby",
                    (d, mhz) => d.SetStandbyFrequency(mhz));
            }

            // LEDs per key — toggle each binding LED based on its SimVar/LVar state.
            // Mode LEDs are excluded here so the mode LED pass below stays in charge of them.
            var modeLedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names of all mode LEDs, collected only when a mode is set and modes exist; the set
            // is used both to skip those LEDs in the binding pass and to drive the mode pass.
            if (!string.IsNullOrEmpty(_currentMode) && config.Modes.Count > 0)
            {
                foreach (var m in config.Modes.Values)
                {
                    if (!string.IsNullOrEmpty(m.LedName))
                        modeLedNames.Add(m.LedName);
                }
            }

            foreach (var kvp in config.LedBindings)
            {
                // Binding keys may carry a "led:" prefix, which is removed case-insensitively, so
                // "led:LOAD" drives the LOAD LED.
                var key = kvp.Key.Replace("led:", "", StringComparison.OrdinalIgnoreCase);

                // Skip LEDs already managed by the active mode so we don't
                // light one LED and then immediately turn it off again.
                if (modeLedNames.Contains(key))
                    continue;

                var lb = kvp.Value;
                var value = GetSimValue(lb.SourceType, lb.SourceName, lb.Units);
                // With Threshold 0.5, a value of 1 turns the LED on, and with Invert the same
                // value turns it off. Unavailable values read as 0, so a non-inverted LED with a
                // positive threshold stays off until data arrives.
                var on = lb.Invert ? value < lb.Threshold : (value >= lb.Threshold);
                device.SetLed(key, on);
            }

            // Mode select LED group: turn the LED for the active mode on, every
            // other mode LED off. Without this explicit pass, switching modes
            // would light the new LED but leave the previous one on (leak).
            if (modeLedNames.Count > 0)
            {
                foreach (var m in config.Modes.Values)
                {
                    if (string.IsNullOrEmpty(m.LedName)) continue;
                    device.SetLed(m.LedName,
                        string.Equals(m.ModeName, _currentMode, StringComparison.OrdinalIgnoreCase));
                }
            }

            // One commit per panel per tick sends the frequency and LED changes made above
            // together.
            device.CommitDisplays();
        }

        /// <summary>
        /// Fallback used when no mode definition matches: it reads the binding's source, applies
        /// Multiplier and then Offset, and writes only positive, non-NaN results.
        /// </summary>
        private void UpdateFrequencyDisplay(WingFlexRmpDevice device, WingFlexRmpBindingsStore.RmpState config,
            string bindingKey, Action<WingFlexRmpDevice, double> setter)
        {
            if (!config.FrequencyBindings.TryGetValue(bindingKey, out var fb))
                return;

            var rawValue = GetSimValue(fb.SourceType, fb.SourceName, fb.Units);
            // A raw 11825 with Multiplier 0.01 and Offset 0 gives 118.25.
            var mhz = rawValue * fb.Multiplier + fb.Offset;

            // A missing source reads as 0, so with no Offset the setter is not called and nothing
            // new is written for that side.
            if (!double.IsNaN(mhz) && mhz > 0)
            {
                setter(device, mhz);
            }
        }

        /// <summary>
        /// Reads one side of a mode and writes it in one of three layouts. Code splits a
        /// transponder code into two groups, FormatDecimals splits the integer and fraction into
        /// two three-digit groups, and otherwise the raw value goes to the frequency setter.
        /// Negative or NaN values write nothing.
        /// </summary>
        private void UpdateModeDisplay(WingFlexRmpDevice device, WingFlexRmpBindingsStore.ModeDefinition modeDef,
            bool isActive, Action<WingFlexRmpDevice, double> setter)
        {
            // ActiveFreq LVar/SimVar — may be "name" or "(expression)"
            var varExpr = isActive ? modeDef.ActiveFreqVar : modeDef.StandbyFreqVar;
            if (string.IsNullOrEmpty(varExpr))
                return;

            double value;
            // Expressions are evaluated with GetSimValue as their lookup, so every variable inside
            // them resolves through the same SimVar, LVar and constant rules.
            if (DisplayExpressionEvaluator.IsExpression(varExpr))
            {
                value = DisplayExpressionEvaluator.Evaluate(varExpr, GetSimValue);
            }
            else
            {
                // Side-specific source type; fall back to mode-level FreqSourceType.
                var sourceType = isActive
                    ? (!string.IsNullOrWhiteSpace(modeDef.ActiveFreqSourceType) ? modeDef.ActiveFreqSourceType : modeDef.FreqSourceType)
                    : (!string.IsNullOrWhiteSpace(modeDef.StandbyFreqSourceType) ? modeDef.StandbyFreqSourceType : modeDef.FreqSourceType);
                var units = isActive
                    ? (!string.IsNullOrWhiteSpace(modeDef.ActiveFreqUnits) ? modeDef.ActiveFreqUnits : modeDef.FreqUnits)
                    : (!string.IsNullOrWhiteSpace(modeDef.StandbyFreqUnits) ? modeDef.StandbyFreqUnits : modeDef.FreqUnits);
                // Units fall back from side-specific to mode-level to "mhz", the same order
                // SubscribeModeVars uses, so the subscribed units match this lookup.
                value = GetSimValue(sourceType, varExpr, !string.IsNullOrWhiteSpace(units) ? units : "mhz");
            }
            if (double.IsNaN(value) || value < 0) return;

            // Format based on display format
            if (string.Equals(modeDef.DisplayFormat, "Code", StringComparison.OrdinalIgnoreCase))
            {
                // Transponder code: 0-9999 displayed as 4 digits
                var code = (int)Math.Round(value);
                // 7700 gives left 7 and right 700, and 1200 gives 1 and 200; the clamp keeps each
                // group within 0-999.
                var left = (ushort)Math.Clamp(code / 1000, 0, 999);
                var right = (ushort)Math.Clamp(code % 1000, 0, 999);

                if (isActive)
                    device.SetActiveDisplay(left, right);
                else
                    device.SetStandbyDisplay(left, right);
            }
            else if (modeDef.FormatDecimals != null)
            {
                // NAV frequency with N decimals
                var n = modeDef.FormatDecimals.Value;
                // The integer and fraction are both taken from the rounded value, ignoring its
                // sign.
                var round = Math.Round(value, n);
                var intPart = (long)Math.Abs(Math.Truncate(round));
                var frac = Math.Abs(round) - Math.Abs(Math.Truncate(round));

                var left = (ushort)Math.Clamp(intPart, 0, 999);
                ushort right;
                if (n > 0)
                {
                    // With n = 2, 108.95 gives intPart 108, nDigits 95 and scale 10, so the groups
                    // are 108 and 950. With n = 1, 112.3 gives 3 times scale 100, which is 300.
                    var nDigits = (int)Math.Round(frac * Math.Pow(10, n));
                    var scale = (int)Math.Pow(10, 3 - n);
                    right = (ushort)Math.Clamp(nDigits * scale, 0, 999);
                }
                else
                {
                    right = 0;
                }

                if (isActive)
                    device.SetActiveDisplay(left, right);
                else
                    device.SetStandbyDisplay(left, right);
            }
            else
            {
                // Raw frequency (MHz) with full formatting
                if (value > 0)
                {
                    // Zero passes the earlier negative check, so this test keeps a missing value,
                    // read as 0, from being written as a frequency.
                    setter(device, value);
                }
            }
        }

        /// <summary>
        /// Subscribe the SimVars a mode side consumes so the next poll
        /// refreshes the cache: every SimVar referenced by an expression,
        /// or the plain variable name when its side-specific source type
        /// (<see cref="WingFlexRmpBindingsStore.ModeDefinition.ActiveFreqSourceType"/>
        /// vs <see cref="WingFlexRmpBindingsStore.ModeDefinition.StandbyFreqSourceType"/>,
        /// falling back to the mode-level type) is SimVar.
        /// </summary>
        private void SubscribeModeVars(SimVarReader reader, WingFlexRmpBindingsStore.ModeDefinition mode, bool isActive)
        {
            var sourceExpr = isActive ? mode.ActiveFreqVar : mode.StandbyFreqVar;
            if (string.IsNullOrEmpty(sourceExpr)) return;

            // For expressions, only the SimVar references are subscribed, each with its own units;
            // LVar references are picked up by the poll tick instead.
            if (DisplayExpressionEvaluator.IsExpression(sourceExpr))
            {
                foreach (var r in DisplayExpressionEvaluator.ExtractVarRefs(sourceExpr))
                {
                    if (string.Equals(r.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase))
                    {
                        reader.SubscribeAsync(r.Name, r.Units);
                        _logger?.LogVerbose(MODULE_ID, "WRRN-EXPR", $"Subscribed expression SimVar: {r.Name} ({r.Units})");
                    }
                }
                return;
            }

            // Plain SimVar/LVar name — only subscribe SimVars; LVar reads go
            // through the BridgeService lease at poll time and don't need
            // SimVarReader subscription.
            var sideType = isActive
                ? (!string.IsNullOrWhiteSpace(mode.ActiveFreqSourceType) ? mode.ActiveFreqSourceType : mode.FreqSourceType)
                : (!string.IsNullOrWhiteSpace(mode.StandbyFreqSourceType) ? mode.StandbyFreqSourceType : mode.FreqSourceType);
            if (!string.Equals(sideType, "SimVar", StringComparison.OrdinalIgnoreCase))
                return;

            var units = isActive
                ? (!string.IsNullOrWhiteSpace(mode.ActiveFreqUnits) ? mode.ActiveFreqUnits : (!string.IsNullOrWhiteSpace(mode.FreqUnits) ? mode.FreqUnits : "mhz"))
                : (!string.IsNullOrWhiteSpace(mode.StandbyFreqUnits) ? mode.StandbyFreqUnits : (!string.IsNullOrWhiteSpace(mode.FreqUnits) ? mode.FreqUnits : "mhz"));
            reader.SubscribeAsync(sourceExpr, units);

            var w = isActive ? "WRRN-252" : "WRRN-253";
            _logger?.LogVerbose(MODULE_ID, w, $"Subscribed mode SimVar: {sourceExpr} ({units})");
        }

        /// <summary>
        /// Fetch a value by source type + name + units. Used by the
        /// per-LED bindings, the frequency bindings and the expression
        /// evaluator. Returns 0 when the value is not available.
        /// </summary>
        private double GetSimValue(string sourceType, string sourceName, string units)
        {
            // An empty name returns 0 before sourceType is looked at.
            if (string.IsNullOrEmpty(sourceName)) return 0;

            try
            {
                // Matching is case-insensitive through upper-casing. An unknown type falls through
                // to 0, and a null type throws inside the try, which the catch also turns into 0.
                var t = sourceType.ToUpperInvariant();
                switch (t)
                {
                    case "SIMVAR":
                        var simVarReader = SimConnectService.Instance.SimVarReader;
                        if (simVarReader == null) break;
                        var units2use = string.IsNullOrWhiteSpace(units) ? "number" : units;
                        if (simVarReader.TryGetValue(sourceName, units2use, out var svVal))
                            return svVal;
                        break;

                    case "LVAR":
                        var name = sourceName;
                        // The name is normalized to the "L:" form that OnLVarPollTick uses as the
                        // cache key, so "FOO" and "L:FOO" read the same entry.
                        if (!name.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) name = "L:" + name;
                        lock (_lvarGate)
                        {
                            if (_lvarCache.TryGetValue(name, out var lvVal))
                                return lvVal;
                        }
                        break;

                    // Constants are parsed with double.TryParse, which uses the current culture's
                    // number format; unparseable text yields 0.
                    case "CONSTANT":
                        // Numeric literal
                        if (double.TryParse(sourceName, out var cVal))
                            return cVal;
                        break;
                }
                return 0;
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WingFlexRmpRuntime] GetSimValue error for {sourceName}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Handles input from any opened panel under _gate. Button pushes can switch mode, flip the
        /// transponder digit page or fire the default swap event, and buttons then go through
        /// DispatchButton. Encoders go to user bindings or to the current mode's events, and
        /// selectors go to HandleSelectorChange. Exceptions are logged and not rethrown to the
        /// device.
        /// </summary>
        private void OnInput(object? sender, DeviceInputEvent e)
        {
            lock (_gate)
            try
            {
                // Events from a device that Stop_NoLock already removed find no match and are
                // ignored.
                var ds = _devices.FirstOrDefault(d => d.Device == sender);
                if (ds == null) return;

                // Sub-device filter: this physical device fires both the
                // common button layer + this RMP's per-profile button layer.
                if (!DeviceLayerGate.ShouldProcessButtons(
                        DeviceLayerStore.KeyFromProfileDevice(_profileId, "57494E47-464C-4558-524D-500000000002"))) return;
                DeviceLayerGate.NotifyActivity(
                    DeviceLayerStore.KeyFromProfileDevice(_profileId, "57494E47-464C-4558-524D-500000000002"));
                _logger?.LogVerbose(MODULE_ID, "WRRN-400", $"Input: {e.Control} = {e.Value} ({e.Kind})");

                // Bindings are loaded under an id that ScopedIds.ForDevice derives from the
                // profile and this fixed device GUID, and every pushKey string is built from that
                // id too.
                var deviceGuidRmp = Guid.Parse("57494E47-464C-4558-524D-500000000002");
                var scopedGuid = ScopedIds.ForDevice(_profileId, deviceGuidRmp);

                var typedDevice = ds;

                switch (e.Kind)
                {
                    case "Button":
                        // Mode selection buttons - switch display behavior (use GLOBAL button id for mapping)
                        if ((int)e.Value == 1 && IsModeButton(e.Control) && typedDevice.Config.Modes.Count > 0)
                        {
                            // Only pushes (value 1) switch mode, with the control name upper-cased
                            // to match the mode keys. The same press still continues to
                            // DispatchButton below, so a mode button can also carry a user
                            // binding.
                            SwitchMode(typedDevice, e.Control.ToUpperInvariant());
                        }

                        // XPDR page toggle: in ATC mode, IDENT press flips both
                        // Code displays between (1000s/100s) and (10s/1s) pairs.
                        // Without this, tapping the encoders only changes 1000s+100s.
                        if ((int)e.Value == 1
                            && string.Equals(e.Control, "IDENT", StringComparison.OrdinalIgnoreCase)
                            && TryGetCurrentMode(typedDevice, out var identMode)
                            && string.Equals(identMode!.DisplayFormat, "Code", StringComparison.OrdinalIgnoreCase))
                        {
                            // The break below skips DispatchButton for this push.
                            _xpdrAltPage = !_xpdrAltPage;
                            _logger?.LogVerbose(MODULE_ID, "WRRN-470", $"XPDR digit page: {(_xpdrAltPage ? "10s/1s" : "1000s/100s")}");

                            if (typedDevice.TypedDevice != null)
                            {
                                // A lit TRANSFER LED marks the 10s/1s page.
                                typedDevice.TypedDevice.SetLed("TRANSFER", _xpdrAltPage);
                                typedDevice.TypedDevice.CommitDisplays();
                            }
                            // The key must match DispatchButton's "guid|index" format. Then the
                            // IDENT release (index 29) finds it set, skips the short action and
                            // runs only DispatchRelease.
                            _longFired[$"{scopedGuid:D}|{GetButtonIndex("IDENT")}"] = true;
                            break;
                        }

                        // TRANSFER press (NavCom1/NavCom2/ADF swap). When the
                        // user hasn't bound the button themselves we fire the
                        // current mode's SwapEvent.
                        if ((int)e.Value == 1
                            && string.Equals(e.Control, "TRANSFER", StringComparison.OrdinalIgnoreCase))
                        {
                            // A short binding of kind None counts as unbound, so the default
                            // SwapEvent fires. Either way the press still reaches DispatchButton
                            // afterwards.
                            var transferIndex = GetButtonIndex("TRANSFER");
                            var saved = _buttonStore.Load(scopedGuid, transferIndex);
                            var hasUserBinding = saved?.Short != null && saved.Short.Kind != ButtonBindingStore.ActionKind.None;
                            if (!hasUserBinding
                                && TryGetCurrentMode(typedDevice, out var transferMode)
                                && !string.IsNullOrEmpty(transferMode!.SwapEvent))
                            {
                                FireSimConnectEvent(transferMode.SwapEvent);
                            }
                        }

                        // Controls without an index (0) are not dispatched.
                        var buttonIndex = GetButtonIndex(e.Control);
                        if (buttonIndex > 0)
                        {
                            DispatchButton(scopedGuid, buttonIndex, (int)e.Value);
                        }
                        break;

                    case "Encoder":
                        {
                            // The value is the signed tick count; zero carries no motion.
                            var delta = (int)e.Value;
                            if (delta == 0) break;

                            // User bound this encoder - player button mapping wins.
                            // GetEncoderIndices(control) returns the pair of tick
                            // indices; positive ticks use the first, negative ticks
                            // the second.
                            var (incIndex, decIndex) = GetEncoderIndices(e.Control);
                            if (incIndex > 0 && decIndex > 0)
                            {
                                // FREQ_LOWER_ENCODER with delta -3 maps to (27, 28) and picks 28.
                                // When 28 is bound, it dispatches three pushes with hold handling
                                // turned off.
                                var tickIdx = delta > 0 ? incIndex : decIndex;
                                var saved = _buttonStore.Load(scopedGuid, tickIdx);
                                var hasUserBinding = saved?.Short != null
                                    && (saved.Short.Kind != ButtonBindingStore.ActionKind.None
                                        || saved.Short.ConditionalActions?.Count > 0);
                                if (hasUserBinding)
                                {
                                    var abs = Math.Abs(delta);
                                    for (var rep = 0; rep < abs; rep++)
                                        DispatchButton(scopedGuid, tickIdx, 1, allowHold: false);
                                    break;
                                }
                            }
                            // Otherwise fall through to the device's typed mode-event branch.

                            // Encoder inputs - send events to SimConnect elements (use current mode).
                            // XPDR digit page (toggled by IDENT) overrides UPPER/LOWER: in ATC mode
                            // on the alt-digit page, encoders fire the 10s/1s event pair instead.
                            if (!TryGetCurrentMode(typedDevice, out var modeDef)) break;

                            // Controls whose name contains UPPER use the coarse events; every
                            // other encoder uses the fine events.
                            var isUpper = e.Control.Contains("UPPER", StringComparison.OrdinalIgnoreCase);
                            var clicks = Math.Abs(delta);
                            string? eventName;
                            if (_xpdrAltPage && string.Equals(modeDef!.DisplayFormat, "Code", StringComparison.OrdinalIgnoreCase))
                            {
                                eventName = isUpper
                                    ? (delta > 0 ? "XPNDR_10_INC" : "XPNDR_10_DEC")
                                    : (delta > 0 ? "XPNDR_1_INC" : "XPNDR_1_DEC");
                            }
                            else
                            {
                                eventName = isUpper
                                    ? (delta > 0 ? modeDef!.CoarseIncEvent : modeDef!.CoarseDecEvent)
                                    : (delta > 0 ? modeDef!.FineIncEvent : modeDef!.FineDecEvent);
                            }
                            if (string.IsNullOrEmpty(eventName)) break;

                            // One event is fired per click, so a delta of 2 on the upper encoder
                            // fires CoarseIncEvent twice.
                            for (var i = 0; i < clicks; i++)
                            {
                                FireSimConnectEvent(eventName);
                            }
                        }
                        break;

                    case "Selector":
                        // Selectors like MODE_SELECTOR, TCAS_MODE - send specific events
                        HandleSelectorChange(scopedGuid, e.Control, (int)e.Value);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "WRRN-E400", $"Error processing input {e.Control}", ex);
            }
        }

        /// <summary>
        /// Case-insensitive lookup; a name outside ModeButtons never switches mode, even if the
        /// config defines a mode with that name.
        /// </summary>
        private static bool IsModeButton(string control)
        {
            return ModeButtons.Contains(control);
        }

        /// <summary>
        /// Looks up the shared _currentMode in this panel's config. It returns false, with mode
        /// null, when no mode is set or the config has none.
        /// </summary>
        private bool TryGetCurrentMode(DeviceState ds, out WingFlexRmpBindingsStore.ModeDefinition? mode)
        {
            mode = null;
            if (string.IsNullOrEmpty(_currentMode) || ds.Config.Modes.Count == 0)
                return false;
            return ds.Config.Modes.TryGetValue(_currentMode, out mode);
        }

        /// <summary>
        /// Ignores modes the config does not define, keeping the current mode. Otherwise it sets
        /// the shared _currentMode, lights only the new mode's LED, sets the dot and digit masks
        /// from the mode, blanks standby when the mode has none, commits, and resubscribes the
        /// mode's SimVars.
        /// </summary>
        private void SwitchMode(DeviceState ds, string newMode)
        {
            if (!ds.Config.Modes.ContainsKey(newMode))
            {
                _logger?.LogVerbose(MODULE_ID, "WRRN-450", $"No mode definition for {newMode}, ignoring");
                return;
            }

            var oldMode = _currentMode;
            _currentMode = newMode;
            // Reset the XPDR alt-digit page any time we leave the ATC mode so
            // the next ATC entry starts on the 1000s/100s pair (rather than
            // wherever the user last toggled it with IDENT).
            if (!string.Equals(newMode, "ATC", StringComparison.OrdinalIgnoreCase))
                _xpdrAltPage = false;
            var modeDef = ds.Config.Modes[newMode];

            _logger?.LogVerbose(MODULE_ID, "WRRN-451", $"Mode switch: {oldMode} -> {newMode}");

            if (ds.TypedDevice != null)
            {
                // Clear ALL mode LEDs first so previous mode's LED doesn't leak.
                foreach (var m in ds.Config.Modes.Values)
                {
                    if (!string.IsNullOrEmpty(m.LedName))
                        ds.TypedDevice.SetLed(m.LedName, false);
                }

                // Set LED for new mode (button illumination).
                // LedName in the binding is the LED identifier (e.g. VHF1).
                if (!string.IsNullOrEmpty(modeDef.LedName))
                    ds.TypedDevice.SetLed(modeDef.LedName, true);

                // Set dot positions and digit switches
                ds.TypedDevice.SetDotPosition(modeDef.DotPosition, modeDef.DotPosition);
                // The standby digit mask is 0 for modes without a standby side, so no standby
                // digits are enabled.
                ds.TypedDevice.SetDigitSwitch(
                    modeDef.DigitMask,
                    (byte)(modeDef.HasStandby ? modeDef.DigitMask : 0x00));

                // Blank the standby display when the mode has none
                if (!modeDef.HasStandby)
                {
                    ds.TypedDevice.SetStandbyDisplay(0, 0);
                }

                ds.TypedDevice.CommitDisplays();
            }

            // Resubscribe to mode-specific SimVars
            var simVarReader = SimConnectService.Instance.SimVarReader;
            if (simVarReader != null)
            {
                SubscribeModeVars(simVarReader, modeDef, true);
                SubscribeModeVars(simVarReader, modeDef, false);
            }
        }

        /// <summary>
        /// Fire a SimConnect event (mode switching, encoders, etc.)
        /// </summary>
        private void FireSimConnectEvent(string eventName, uint data = 0)
        {
            try
            {
                // data is cast from uint to int; the callers in this class pass only the default
                // 0.
                SimConnectService.SendEvent(eventName, (int)data);
                _logger?.LogVerbose(MODULE_ID, "WRRN-460", $"Fired SimConnect event: {eventName} (data={data})");
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WingFlexRmpRuntime] FireSimConnectEvent error: {eventName} - {ex.Message}");
            }
        }

        /// <summary>
        /// Maps a selector position to a binding index: MODE_SELECTOR positions 0-2 use 19-21,
        /// TCAS_MODE positions use 22-24, and anything else is ignored. A user binding on that
        /// index wins and is dispatched as one push. Without one, only MODE_SELECTOR has a default,
        /// which writes TRANSPONDER STATE:1 when the first panel has modes.
        /// </summary>
        private void HandleSelectorChange(Guid scopedGuid, string control, int position)
        {
            var uid = control switch
            {
                "MODE_SELECTOR" => position switch { 0 => 19, 1 => 20, 2 => 21, _ => 0 },
                "TCAS_MODE" => position switch { 0 => 22, 1 => 23, 2 => 24, _ => 0 },
                _ => 0
            };

            if (uid <= 0) return;

            // Check if user has overridden this selector's binding.
            var saved = _buttonStore.Load(scopedGuid, uid);
            var hasUserBinding = saved?.Short != null
                && (saved.Short.Kind != ButtonBindingStore.ActionKind.None
                    || saved.Short.ConditionalActions?.Count > 0);
            if (hasUserBinding)
            {
                DispatchButton(scopedGuid, uid, 1, allowHold: false);
                return;
            }

            // Default: set transponder state
            if (control == "MODE_SELECTOR")
            {
                // Position 1 with no binding on index 20 writes 4 to TRANSPONDER STATE:1 in enum
                // units.
                var device = _devices.FirstOrDefault();
                if (device != null && device.Config.Modes.Count > 0)
                {
                    // Set transponder state via SimVar
                    var transponderState = position switch
                    {
                        0 => 1, // Standby
                        1 => 4, // Alt
                        2 => 3, // On
                        _ => -1
                    };
                    if (transponderState >= 0)
                    {
                        var simReader = SimConnectService.Instance.SimVarReader;
                        if (simReader != null)
                        {
                            simReader.WriteSimVar("TRANSPONDER STATE:1", transponderState, "enum");
                            _logger?.LogVerbose(MODULE_ID, "WRRN-480", $"Set transponder state: {transponderState} (position {position})");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns push (1) and release (0) into short, long, hold and release actions for one button
        /// index, and does nothing when no binding exists. When the binding has a long action, the
        /// short action waits for release, and a timer fires the long action if the button is still
        /// down; otherwise the short action runs on push. allowHold false, used for encoder ticks
        /// and selectors, turns off the held-chord path.
        /// </summary>
        private void DispatchButton(Guid scopedGuid, int buttonIndex, int value, bool allowHold = true)
        {
            try
            {
                var binding = _buttonStore.Load(scopedGuid, buttonIndex);
                // Buttons with no stored binding leave no push state behind.
                if (binding == null) return;

                var pushKey = $"{scopedGuid:D}|{buttonIndex}";

                if (value == 1) // Push
                {
                    _pushState[pushKey] = true;
                    _longFired[pushKey] = false;

                    // A long action counts if any of four things holds: a Long action has a kind
                    // or conditional actions, mode 1 has a non-empty LongSequence, mode 3 has a
                    // non-empty toggle ON/OFF list, or mode 2 and above has a non-empty LongStep.
                    // Only then is the short action delayed until release.
                    var hasLong = (binding.Long != null && (binding.Long.Kind != ButtonBindingStore.ActionKind.None
                                       || binding.Long.ConditionalActions?.Count > 0))
                                  || (binding.LongActionMode == 1
                                      && binding.LongSequence != null && binding.LongSequence.Count > 0)
                                  || (binding.LongActionMode == 3
                                      && (binding.LongToggleOnSeq?.Count > 0 || binding.LongToggleOffSeq?.Count > 0))
                                  || (binding.LongActionMode >= 2
                                      && binding.LongStep != null && binding.LongStep.Count > 0);

                    // Long-press detection — only when the user has authored
                    // a Long binding (or Long sequence / step).
                    if (!hasLong)
                    {
                        // Marking long as fired now makes the release skip DispatchPress, so the
                        // short action runs once, on push.
                        _longFired[pushKey] = true;
                        var act = binding.Short;

                        if (allowHold && binding.ShortActionMode == 0 && act != null
                            && act.Kind == ButtonBindingStore.ActionKind.Keyboard
                            && act.KeyboardHold
                            && !string.IsNullOrWhiteSpace(act.KeyboardChord))
                        {
                            // A held chord is pressed on push and kept until release; bindings
                            // with conditional actions take the normal DispatchPress path instead.
                            if (act.ConditionalActions == null || act.ConditionalActions.Count == 0)
                            {
                                // Release prior chord before pressing new one.
                                if (_heldChords.TryRemove(pushKey, out var prevV))
                                {
                                    try { KeyboardSender.ReleaseChord(prevV); } catch { }
                                }
                                KeyboardSender.PressChord(act.KeyboardChord);
                                ActionExecutor.ExecuteChainOnly(act);
                                // Recorded under pushKey so that the release branch,
                                // ReleaseAllHeldChords or a repeated push can find and release it.
                                _heldChords[pushKey] = act.KeyboardChord;
                                return;
                            }
                        }

                        DispatchPress(scopedGuid, buttonIndex, binding);
                        return;
                    }

                    // With LongPressMinMs 0 the threshold is 500. Held for 700, the long action
                    // fires at 500, and the release runs only DispatchRelease; held for 200, the
                    // release runs the short action and then DispatchRelease.
                    var threshold = binding.LongPressMinMs > 0 ? binding.LongPressMinMs : 500;
                    if (_longPressTimers.TryGetValue(pushKey, out var prev))
                    {
                        prev.Stop();
                        prev.Dispose();
                    }

                    var timer = new System.Timers.Timer(threshold) { AutoReset = false };
                    // Elapsed runs on a thread-pool thread, so it takes _gate before reading
                    // _pushState. A release that already set the state to false makes the callback
                    // do nothing. The binding used is the one captured at push time.
                    timer.Elapsed += (s, e) =>
                    {
                        lock (_gate)
                        {
                            if (_pushState.TryGetValue(pushKey, out var held) && held)
                            {
                                _longFired[pushKey] = true;
                                DispatchLongPress(scopedGuid, buttonIndex, binding);
                            }
                        }
                    };
                    _longPressTimers[pushKey] = timer;
                    timer.Start();
                }
                else if (value == 0) // Release
                {
                    _pushState[pushKey] = false;

                    if (_heldChords.TryRemove(pushKey, out var heldV))
                    {
                        try { KeyboardSender.ReleaseChord(heldV); }
                        catch (Exception relEx)
                        {
                            HcLog.Trace(MODULE_ID, $"[WingFlexRmpRuntime] Held key release error: {relEx.Message}");
                        }
                    }

                    // Stopping keeps the timer in the dictionary; the next push or Stop_NoLock
                    // disposes it.
                    if (_longPressTimers.TryGetValue(pushKey, out var timer))
                        timer.Stop();

                    // The short action runs on release only when nothing fired on push or from the
                    // timer.
                    if (!(_longFired.TryGetValue(pushKey, out var alreadyLong) && alreadyLong))
                    {
                        DispatchPress(scopedGuid, buttonIndex, binding);
                    }
                    // Release actions run after every release, whether the short or the long
                    // action ran.
                    DispatchRelease(scopedGuid, buttonIndex, binding);
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WingFlexRmpRuntime] Dispatch error btn {buttonIndex}: {ex.Message}");
            }
        }

        /// <summary>
        /// Works on a snapshot of keys, and TryRemove means a chord released here is not released
        /// again by a concurrent button release. Release errors are ignored, so each remaining
        /// chord is still attempted.
        /// </summary>
        private void ReleaseAllHeldChords()
        {
            var keys = _heldChords.Keys.ToList();
            foreach (var k in keys)
            {
                if (_heldChords.TryRemove(k, out var chord))
                {
                    try { KeyboardSender.ReleaseChord(chord); } catch { }
                }
            }
        }

        /// <summary>
        /// Chooses the short action by ShortActionMode. Mode 1 runs ShortSequence, 3 alternates
        /// ShortToggleOnSeq and ShortToggleOffSeq, and 2 and above cycle through ShortStep.
        /// Anything else, or a mode whose lists are empty, falls back to Short. Non-zero modes must
        /// pass ShortGate first.
        /// </summary>
        private void DispatchPress(Guid scopedGuid, int buttonIndex, ButtonBindingStore.ButtonBinding binding)
        {
            var mode = binding.ShortActionMode;
            var pushKey = $"{scopedGuid:D}|{buttonIndex}";

            if (mode != 0)
            {
                if (!GlobalInputRuntime.PassesGate(binding.ShortGate, scopedGuid, $"WingFlex RMP button {buttonIndex} Short"))
                    return;
            }

            if (mode == 1 && binding.ShortSequence is { Count: > 0 })
            {
                ActionExecutor.ExecuteSequence(binding.ShortSequence);
                return;
            }

            if (mode == 3)
            {
                if (binding.ShortToggleOnSeq?.Count > 0 || binding.ShortToggleOffSeq?.Count > 0)
                {
                    if (!_stepIndex.TryGetValue(pushKey, out int toggleIdx))
                        toggleIdx = 0;

                    // An even index runs the ON list and an odd index runs the OFF list. When only
                    // one list is set, the other phase falls back to ShortStep[0] or ShortStep[1]
                    // if present.
                    var toggleState = toggleIdx % 2;
                    var toggleSeq = toggleState == 0 ? binding.ShortToggleOnSeq : binding.ShortToggleOffSeq;

                    _stepIndex[pushKey] = (toggleIdx + 1) % 2;

                    if (toggleSeq != null && toggleSeq.Count > 0)
                    {
                        ActionExecutor.ExecuteSequence(toggleSeq);
                    }
                    else if (binding.ShortStep != null && toggleState < binding.ShortStep.Count)
                    {
                        ActionExecutor.Execute(binding.ShortStep[toggleState]);
                    }
                    return;
                }
            }

            if (mode >= 2 && binding.ShortStep != null && binding.ShortStep.Count > 0)
            {
                if (!_stepIndex.TryGetValue(pushKey, out int index))
                    index = 0;

                // Three steps give indices 0, 1, 2, 0 on successive presses; the modulo also keeps
                // a stored index inside a list that shrank after a reload.
                index = index % binding.ShortStep.Count;
                var step = binding.ShortStep[index];

                _stepIndex[pushKey] = (index + 1) % binding.ShortStep.Count;

                if (step != null)
                    ActionExecutor.Execute(step);
                return;
            }

            if (binding.Short != null)
                ActionExecutor.Execute(binding.Short);
        }

        /// <summary>
        /// Uses the same selection as DispatchPress but with the Long fields, LongGate and a
        /// "guid|L|index" key for its own step counter. It is called from the long-press callback
        /// while _gate is held.
        /// </summary>
        private void DispatchLongPress(Guid scopedGuid, int buttonIndex, ButtonBindingStore.ButtonBinding binding)
        {
            var mode = binding.LongActionMode;
            if (mode != 0)
            {
                if (!GlobalInputRuntime.PassesGate(binding.LongGate, scopedGuid, $"WingFlex RMP button {buttonIndex} Long"))
                    return;
            }

            var pushKey = $"{scopedGuid:D}|L|{buttonIndex}";

            if (mode == 1 && binding.LongSequence is { Count: > 0 })
            {
                ActionExecutor.ExecuteSequence(binding.LongSequence);
                return;
            }

            if (mode == 3)
            {
                if (binding.LongToggleOnSeq?.Count > 0 || binding.LongToggleOffSeq?.Count > 0)
                {
                    if (!_stepIndex.TryGetValue(pushKey, out int toggleIdx))
                        toggleIdx = 0;

                    var toggleState = toggleIdx % 2;
                    var toggleSeq = toggleState == 0 ? binding.LongToggleOnSeq : binding.LongToggleOffSeq;

                    _stepIndex[pushKey] = (toggleIdx + 1) % 2;

                    if (toggleSeq != null && toggleSeq.Count > 0)
                    {
                        ActionExecutor.ExecuteSequence(toggleSeq);
                    }
                    else if (binding.LongStep != null && toggleState < binding.LongStep.Count)
                    {
                        ActionExecutor.Execute(binding.LongStep[toggleState]);
                    }
                    return;
                }
            }

            if (mode >= 2 && binding.LongStep != null && binding.LongStep.Count > 0)
            {
                if (!_stepIndex.TryGetValue(pushKey, out int index))
                    index = 0;

                index = index % binding.LongStep.Count;
                var step = binding.LongStep[index];

                _stepIndex[pushKey] = (index + 1) % binding.LongStep.Count;

                if (step != null)
                    ActionExecutor.Execute(step);
                return;
            }

            if (binding.Long != null)
                ActionExecutor.Execute(binding.Long);
        }

        /// <summary>
        /// Release actions support only a sequence (mode 1) or the single Release action;
        /// ReleaseGate applies to non-zero modes.
        /// </summary>
        private void DispatchRelease(Guid scopedGuid, int buttonIndex, ButtonBindingStore.ButtonBinding binding)
        {
            var mode = binding.ReleaseActionMode;
            if (mode != 0)
            {
                if (!GlobalInputRuntime.PassesGate(binding.ReleaseGate, scopedGuid, $"WingFlex RMP button {buttonIndex} Release"))
                    return;
            }

            if (mode == 1 && binding.ReleaseSequence is { Count: > 0 })
            {
                ActionExecutor.ExecuteSequence(binding.ReleaseSequence);
                return;
            }

            if (binding.Release != null)
                ActionExecutor.Execute(binding.Release);
        }

        // Map WINGFLEX RMP control names to button indices
        private static int GetButtonIndex(string control) => control.ToUpperInvariant() switch
        {
            "TRANSFER" => 1,
            "VHF1" => 2,
            "VHF2" => 3,
            "VHF3" => 4,
            "LOAD" => 5,
            "HF1" => 6,
            "HF2" => 7,
            "ATC" => 8,
            "NAV" => 9,
            "VOR" => 10,
            "ILS" => 11,
            "GLS" => 12,
            "MLS" => 13,
            "ADF" => 14,
            "ATC_MSG" => 15,
            "AUTO_LAND" => 16,
            "POWER_ON" => 17,
            "POWER_OFF" => 18,
            "IDENT" => 29,
            _ => 0
        };

        // Map encoder controls to button indices
        private static (int incIndex, int decIndex) GetEncoderIndices(string control) => control.ToUpperInvariant() switch
        {
            "FREQ_UPPER_ENCODER" => (25, 26),
            "FREQ_LOWER_ENCODER" => (27, 28),
            _ => (0, 0)
        };

        /// <summary>
        /// Held chords are released before _gate is taken, as in StartForProfile, and then
        /// Stop_NoLock tears everything down.
        /// </summary>
        public void Stop()
        {
            ReleaseAllHeldChords();

            lock (_gate)
            {
                Stop_NoLock();
            }
        }

        /// <summary>
        /// Caller must hold _gate. Stops both timers, then for each panel unhooks input, blanks
        /// brightness, digits, displays and a fixed list of LEDs, and stops and disposes the
        /// device. An error on one panel is logged and the rest continue. Afterwards the device
        /// list, long-press timers, push tracking and LVar cache are cleared and _profileId is
        /// reset, so the next StartForProfile starts from scratch.
        /// </summary>
        private void Stop_NoLock()
        {
            _logger?.LogVerbose(MODULE_ID, "WRRN-600", "Stopping WingFlex RMP runtime");

            _displayUpdateTimer?.Dispose();
            _displayUpdateTimer = null;

            StopLVarPolling();

            foreach (var ds in _devices)
            {
                try
                {
                    // Unhooking first keeps OnInput from running for a panel that is being torn
                    // down.
                    ds.Device.Input -= OnInput;

                    var typedDevice = ds.Device as WingFlexRmpDevice;
                    if (typedDevice != null)
                    {
                        // Clear displays and LEDs on stop.
                        try
                        {
                            // Blanking failures are ignored, so the device is still stopped and
                            // disposed.
                            typedDevice.SetBrightness(0, 0);
                            typedDevice.SetLcdSwitch(false, false);
                            typedDevice.SetActiveDisplay(0, 0);
                            typedDevice.SetStandbyDisplay(0, 0);
                            typedDevice.SetDigitSwitch(0, 0);

                            var allLedNames = new[]
                            {
                                "TRANSFER", "VHF1", "VHF2", "VHF3", "LOAD", "HF1", "SEL", "HF2",
                                "ATC", "NAV", "VOR", "ILS", "GLS", "MLS", "ADF",
                                "ATC_MSG_UPPER", "ATC_MSG_LOWER", "AUTO_LAND"
                            };
                            foreach (var ledName in allLedNames)
                                typedDevice.SetLed(ledName, false);

                            typedDevice.CommitDisplays();
                        }
                        catch { }
                    }

                    ds.Device.Stop();
                    ds.Device.Dispose();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "WRRN-E600", "Error disposing device", ex);
                }
            }

            _devices.Clear();

            foreach (var timer in _longPressTimers.Values)
            {
                timer.Stop();
                timer.Dispose();
            }
            _longPressTimers.Clear();

            _pushState.Clear();
            _longFired.Clear();

            lock (_lvarGate)
            {
                _lvarCache.Clear();
            }

            // Guid.Empty marks the runtime as stopped; StartForProfile and ReloadConfig both test
            // it.
            _profileId = Guid.Empty;
            _logger?.LogVerbose(MODULE_ID, "WRRN-610", "WingFlex RMP runtime stopped");
        }

        /// <summary>
        /// Immediately apply brightness to all active WingFlex RMP devices.
        /// lcdPercent and bgPercent are 0-100; converted to 0-255.
        /// </summary>
        public void PushBrightness(int lcdPercent, int bgPercent)
        {
            // Values are clamped and then scaled like the stored settings, so 150 clamps to 100
            // and gives 255. Only the panels change; Config keeps its stored values, which
            // ReloadConfig applies again.
            lock (_gate)
            {
                foreach (var ds in _devices)
                {
                    if (ds.TypedDevice != null)
                    {
                        var lcd = (byte)(Math.Clamp(lcdPercent, 0, 100) * 255 / 100);
                        var bg = (byte)(Math.Clamp(bgPercent, 0, 100) * 255 / 100);
                        ds.TypedDevice.SetBrightness(lcd, bg);
                        ds.TypedDevice.CommitDisplays();
                    }
                }
            }
        }

        /// <summary>
        /// Reload configuration from storage and update running devices.
        /// </summary>
        public void ReloadConfig()
        {
            lock (_gate)
            {
                // A reload does nothing unless a profile is running with open panels, and it never
                // opens panels; only StartForProfile does.
                if (_profileId == Guid.Empty || _devices.Count == 0)
                    return;

                var store = new WingFlexRmpBindingsStore();
                foreach (var ds in _devices)
                {
                    ds.Config = LoadResolvedConfig(store, _profileId);

                    if (ds.TypedDevice != null)
                    {
                        // No modes: clear both displays and all LEDs.
                        if (ds.Config.Modes.Count == 0)
                        {
                            // Clearing the shared mode sends UpdateDeviceDisplays to the
                            // FrequencyBindings fallback and skips its mode LED pass.
                            _currentMode = "";
                            ds.TypedDevice.SetActiveDisplay(0, 0);
                            ds.TypedDevice.SetStandbyDisplay(0, 0);
                            ds.TypedDevice.SetDigitSwitch(0, 0);
                            ds.TypedDevice.SetLcdSwitch(false, false);
                            var allLedNames = new[]
                            {
                                "TRANSFER", "VHF1", "VHF2", "VHF3", "LOAD", "HF1", "SEL", "HF2",
                                "ATC", "NAV", "VOR", "ILS", "GLS", "MLS", "ADF",
                                "ATC_MSG_UPPER", "ATC_MSG_LOWER", "AUTO_LAND"
                            };
                            foreach (var ledName in allLedNames)
                                ds.TypedDevice.SetLed(ledName, false);
                            ds.TypedDevice.CommitDisplays();
                            _logger?.LogVerbose(MODULE_ID, "WRRN-701", "Device reset to blank (no modes)");
                        }
                        else
                        {
                            // Switch to mode preferred: current mode -> DefaultMode -> first mode.
                            // The current mode may not exist in the reloaded config, fall back.
                            if (string.IsNullOrEmpty(_currentMode) || !ds.Config.Modes.ContainsKey(_currentMode))
                            {
                                // If the current mode HF1 is missing from the reloaded config and
                                // DefaultMode is null, the first key in the dictionary's
                                // enumeration order, say NAV, becomes the mode.
                                _currentMode = ds.Config.DefaultMode ?? ds.Config.Modes.Keys.First();
                            }

                            SwitchMode(ds, _currentMode);
                        }

                        // These are set after SwitchMode, so the Display dot and digit values
                        // replace the mode's. No commit follows here; the next display tick's
                        // CommitDisplays sends them.
                        var lcdBrightness = (byte)(ds.Config.LcdBrightness * 255 / 100);
                        var bgBrightness = (byte)(ds.Config.BackgroundBrightness * 255 / 100);
                        ds.TypedDevice.SetBrightness(lcdBrightness, bgBrightness);

                        // Set dot positions and digit switches
                        ds.TypedDevice.SetDotPosition(ds.Config.Display.LeftDotPosition, ds.Config.Display.RightDotPosition);
                        ds.TypedDevice.SetDigitSwitch(ds.Config.Display.LeftDigitSwitch, ds.Config.Display.RightDigitSwitch);
                        ds.TypedDevice.SetLcdSwitch(ds.Config.Display.LeftLcdOn, ds.Config.Display.RightLcdOn);
                    }
                }

                // Resubscribe to SimVars with new config
                SubscribeSimVars();

                _logger?.LogVerbose(MODULE_ID, "WRRN-700", "Configuration reloaded");
            }
        }

        /// <summary>
        /// Start the LVar polling timer: 100 ms cadence, a tick is
        /// dropped if the previous one is still mid-read.
        /// </summary>
        private void StartLVarPolling()
        {
            // Stops any existing poll first, so only one timer feeds OnLVarPollTick.
            StopLVarPolling();
            _lvarPollingTimer = new System.Timers.Timer(100) { AutoReset = true };
            _lvarPollingTimer.Elapsed += OnLVarPollTick;
            _lvarPollingTimer.Start();
            HcLog.Trace(MODULE_ID, "[WingFlexRmpRuntime] LVar polling started");
        }

        /// <summary>
        /// Unhooks the handler before disposing; a tick already running finishes and clears
        /// _lvarPolling on its own.
        /// </summary>
        private void StopLVarPolling()
        {
            if (_lvarPollingTimer != null)
            {
                _lvarPollingTimer.Stop();
                _lvarPollingTimer.Elapsed -= OnLVarPollTick;
                _lvarPollingTimer.Dispose();
                _lvarPollingTimer = null;
                HcLog.Trace(MODULE_ID, "[WingFlexRmpRuntime] LVar polling stopped");
            }
        }

        /// <summary>
        /// An async void handler, so every exception is caught inside. It collects LVar names under
        /// _gate, releases the lock, reads all names through one bridge lease, and then stores the
        /// results under _lvarGate.
        /// </summary>
        private async void OnLVarPollTick(object? sender, ElapsedEventArgs e)
        {
            if (_disposed) return;
            // Only one tick runs at a time: a tick that finds the flag set returns at once, and
            // the finally of the running tick clears it.
            if (Interlocked.CompareExchange(ref _lvarPolling, 1, 0) != 0)
                return;

            try
            {
                // Collect every unique LVar name referenced by FrequencyBindings,
                // LedBindings or mode definitions across all running devices,
                // then read them all in a single bridge lease.
                HashSet<string> names;
                lock (_gate)
                {
                    names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var ds in _devices)
                    {
                        foreach (var fb in ds.Config.FrequencyBindings.Values)
                        {
                            if (string.Equals(fb.SourceType, "LVar", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrEmpty(fb.SourceName))
                                names.Add(fb.SourceName);
                        }
                        foreach (var lb in ds.Config.LedBindings.Values)
                        {
                            if (string.Equals(lb.SourceType, "LVar", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrEmpty(lb.SourceName))
                                names.Add(lb.SourceName);
                        }
                        // Mode bindings: LVar references inside expressions, or a
                        // plain variable name whose side source type is LVar.
                        foreach (var m in ds.Config.Modes.Values)
                        {
                            foreach (var src in new[] { m.ActiveFreqVar, m.StandbyFreqVar })
                            {
                                if (string.IsNullOrEmpty(src)) continue;
                                if (DisplayExpressionEvaluator.IsExpression(src))
                                {
                                    foreach (var r in DisplayExpressionEvaluator.ExtractVarRefs(src))
                                        if (string.Equals(r.SourceType, "LVar", StringComparison.OrdinalIgnoreCase))
                                            names.Add(r.Name);
                                    continue;
                                }
                                // When both sides name the same variable, the active side's source
                                // type decides.
                                var sideType = string.Equals(src, m.ActiveFreqVar)
                                    ? (!string.IsNullOrWhiteSpace(m.ActiveFreqSourceType) ? m.ActiveFreqSourceType : m.FreqSourceType)
                                    : (!string.IsNullOrWhiteSpace(m.StandbyFreqSourceType) ? m.StandbyFreqSourceType : m.FreqSourceType);
                                if (string.Equals(sideType, "LVar", StringComparison.OrdinalIgnoreCase))
                                    names.Add(src);
                            }
                        }
                    }
                }
                // With no LVar sources, no lease is acquired.
                if (names.Count == 0)
                    return;

                using var lease = BridgeService.AcquireLease();
                var fetchTasks = new List<(string Name, Task<double> Task)>();
                foreach (var n in names)
                    fetchTasks.Add((n, lease.GetAsync(n, 200)));
                // If any read fails, WhenAll throws before the write loop, so that tick updates no
                // cache entries and the earlier values stay.
                await Task.WhenAll(fetchTasks.Select(t => t.Task)).ConfigureAwait(false);

                lock (_lvarGate)
                {
                    foreach (var (name, task) in fetchTasks)
                    {
                        var key = name.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                            ? name : "L:" + name;
                        // Result does not block here because WhenAll completed every task; the key
                        // gets the same "L:" prefix that GetSimValue adds.
                        _lvarCache[key] = task.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WingFlexRmpRuntime] LVar poll error: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _lvarPolling, 0);
            }
        }

        /// <summary>
        /// Set once by Dispose and checked by the display and poll callbacks.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Repeated calls return at once; the first call stops everything through Stop.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
