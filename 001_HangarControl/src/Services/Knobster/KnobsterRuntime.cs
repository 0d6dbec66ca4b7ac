/*
 * Runs the encoder and button bindings of one profile at a time: StartForProfile loads the
 * profile's bindings and encoder speed settings, opens the chosen input devices and serial
 * encoders, and subscribes OnInput to each of them. OnInput first offers each rotation or press to
 * the global zone learn and claim system, then checks the per-device layer gate, then turns
 * rotations into repeated binding runs and button edges into press, long-press and release
 * bindings. ExecuteBinding evaluates a binding's conditionals in order and falls back to the
 * binding's default action. Stop or a new start disposes every device, timer and per-key counter,
 * so nothing carries over between profiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HangarControl.Diagnostics.Models;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.Knobster;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Devices.SerialEncoder;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;
using HangarControl.Services.VJoy;
using HangarControl.Services.XPlane;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Services.Knobster
{
    /// <summary>
    /// Minimal runtime for executing Knobster encoder bindings.
    /// </summary>
    public sealed class KnobsterRuntime : IDisposable
    {
        private const string MODULE_ID = "KnobsterRuntime";
        /// <summary>
        /// Every call goes through ?., so with no App.Logger the log lines are skipped and the work
        /// still runs.
        /// </summary>
        private static readonly ILogService _logger = App.Logger;
        
        /// <summary>
        /// Single shared runtime; the constructor is private and empty, so no devices are opened
        /// until StartForProfile is called.
        /// </summary>
        public static KnobsterRuntime Instance { get; } = new KnobsterRuntime();


        /// <summary>
        /// Enumerates and opens the non-serial input devices; serial encoders come from a separate
        /// SerialEncoderProvider made on each start.
        /// </summary>
        private readonly KnobsterProvider _provider = new();
        private readonly KnobsterBindingsStore _store = new();
        /// <summary>
        /// Held by StartForProfile, Stop and RunningProfileId so that a start and a stop never
        /// interleave; OnInput does not take it.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        /// Guid.Empty whenever the runtime is stopped; it is also part of the layer-gate key built
        /// in OnInput.
        /// </summary>
        private Guid _profileId = Guid.Empty;
        /// <summary>
        /// Devices that started successfully and have OnInput attached; Stop_NoLock detaches and
        /// disposes exactly these.
        /// </summary>
        private List<IInputDevice> _open = new();
        /// <summary>
        /// Keyed by MakeBindingKey, case-insensitively; the direction part is cw, ccw, press,
        /// longpress or release.
        /// </summary>
        private Dictionary<string, KnobsterBindingsStore.KnobsterBinding> _bindings = new(StringComparer.OrdinalIgnoreCase);

        // Long-press timers keyed by DeviceId|ControlId
        private readonly Dictionary<string, System.Timers.Timer> _longPressTimers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True between a seen press and its release for a DeviceId|ControlId key, so repeated
        /// press events are ignored and a release without a press does nothing.
        /// </summary>
        private readonly Dictionary<string, bool> _buttonPressed = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True once the press of a button has been handled, either at once (no long-press binding)
        /// or by the long-press timer, which keeps the release from running the press binding
        /// again.
        /// </summary>
        private readonly Dictionary<string, bool> _longFired = new(StringComparer.OrdinalIgnoreCase);

        // Device settings for speed/acceleration
        private Dictionary<string, KnobsterBindingsStore.EncoderDeviceSettings> _deviceSettings = new(StringComparer.OrdinalIgnoreCase);
        // Step accumulator per encoder
        private readonly Dictionary<string, int> _stepAccumulators = new(StringComparer.OrdinalIgnoreCase);
        // Acceleration tracking: per encoder-key 4-entry timestamp ring
        private readonly Dictionary<string, long[]> _accelHistory = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Next write slot (0..3) of the matching ring in _accelHistory.
        /// </summary>
        private readonly Dictionary<string, int> _accelHistoryIdx = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The ring holds the last four click times, which gives three gaps to average.
        /// </summary>
        private const int ACCEL_HISTORY_SIZE = 4;
        /// <summary>
        /// Average gap in milliseconds below which rotation counts as fast.
        /// </summary>
        private const int ACCEL_THRESHOLD_MS = 60;

        private KnobsterRuntime()
        {
        }

        /// <summary>
        /// Reads the current profile under _gate; Guid.Empty means stopped.
        /// </summary>
        public Guid RunningProfileId
        {
            get { lock (_gate) return _profileId; }
        }

        /// <summary>
        /// Restarts from scratch: any running profile is stopped first, then bindings, settings and
        /// devices are loaded for profileId. Errors are logged and not thrown, so a failure part
        /// way through leaves whatever was opened up to that point.
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            try
            {
                HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] StartForProfile: {profileId}");
                _logger?.LogVerbose(MODULE_ID, "KBRT-100", $"Starting Knobster runtime for profile {profileId}");

                lock (_gate)
                {
                    // Detaches and disposes the previous devices and timers before the new
                    // profile's state is written.
                    Stop_NoLock();

                    _profileId = profileId;

                    var st = _store.Load(profileId);
                    // A profile without saved device settings gets an empty case-insensitive map,
                    // so rotations then run with one execution and no acceleration.
                    _deviceSettings = st.DeviceSettings ?? new Dictionary<string, KnobsterBindingsStore.EncoderDeviceSettings>(StringComparer.OrdinalIgnoreCase);
                    // Counters are per binding key and would otherwise carry partial speed steps
                    // and old click times over from the previous profile.
                    _stepAccumulators.Clear();
                    _accelHistory.Clear();
                    _accelHistoryIdx.Clear();
                    _bindings.Clear();

                    // Index bindings by device + control + direction
                    foreach (var binding in st.Bindings)
                    {
                        var key = MakeBindingKey(binding.DeviceId, binding.Control, binding.Direction);
                        // A later binding with the same device, control and direction replaces the
                        // earlier one.
                        _bindings[key] = binding;
                    }

                    HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Loaded {_bindings.Count} bindings");

                    // Get all available input devices
                    var allDevices = _provider.Enumerate().ToList();
                    HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Available devices: {allDevices.Count}");

                    // Open the profile's enabled inputs (serial encoders are opened separately);
                    // with none enabled, open every available device
                    var enabledDeviceIds = st.EnabledInputs
                        .Where(id => !id.StartsWith("serial_encoder:", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // Serial ids are filtered out before this check, so a profile that only
                    // enables serial encoders also opens every available Knobster device here.
                    var openList = enabledDeviceIds.Count > 0 ? enabledDeviceIds : allDevices.Select(d => d.Id).ToList();
                    
                    int openedCount = 0;
                    foreach (var deviceId in openList)
                    {
                        DeviceDescriptor? desc = allDevices.FirstOrDefault(d => 
                            string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase));
                        if (desc == null)
                        {
                            // Try by index
                            var parts = deviceId.Split(':');
                            // For an id such as "knobster:1" the second colon-separated part is
                            // used as a position in the enumerated list, so the second device is
                            // chosen when no id matches exactly.
                            if (parts.Length >= 2 && int.TryParse(parts[1], out var idx) && idx < allDevices.Count)
                            {
                                desc = allDevices[idx];
                            }
                        }
                        
                        // Unknown ids and devices without the Input capability are skipped
                        // silently.
                        if (desc == null || !desc.Capabilities.HasFlag(DeviceCapabilities.Input))
                        {
                            continue;
                        }

                        var dev = _provider.OpenInput(desc);
                        if (dev != null)
                        {
                            // The handler is attached before Start so that input raised during
                            // start-up reaches OnInput.
                            dev.Input += OnInput;
                            
                            try
                            {
                                dev.Start();
                                // Only devices that started are kept, so Stop_NoLock never stops a
                                // device that failed to start.
                                _open.Add(dev);
                                openedCount++;
                                HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Opened: {desc.DisplayName}");
                            }
                            catch (Exception startEx)
                            {
                                _logger?.LogError(MODULE_ID, "KBRT-E201", $"Error starting device", startEx);
                                // A device whose Start throws is disposed here and not kept in
                                // _open.
                                dev.Dispose();
                            }
                        }
                    }
                    // Serial encoders are added after the other devices and counted into the same
                    // total.
                    openedCount += OpenSerialEncoders_NoLock(profileId);

                    _logger?.LogVerbose(MODULE_ID, "KBRT-103", $"Started with {openedCount} device(s)");
                }
            }
            catch (Exception ex)
            {
                // Catches failures in loading, enumeration or serial opening; the exception is
                // logged and not rethrown.
                _logger?.LogError(MODULE_ID, "KBRT-E100", $"Failed to start Knobster runtime", ex);
            }
        }

        /// <summary>
        /// Opens the serial encoders that are active devices of the profile and returns how many
        /// started. Must be called with _gate held because it adds to _open. Any exception outside
        /// the per-device try ends the loop and returns the count reached so far.
        /// </summary>
        private int OpenSerialEncoders_NoLock(Guid profileId)
        {
            int open = 0;
            try
            {
                var provider = new SerialEncoderProvider();
                // Without the serial provider no encoders are opened and the count is 0.
                if (!provider.IsAvailable)
                    return 0;

                // Only the serial encoders that are active devices of the profile are opened.
                var active = DeviceConfigCache.Instance.GetDevices(profileId)
                    .Where(d => d.IsActive)
                    .Select(d => d.Id)
                    .ToHashSet();
                // With no active devices there is nothing to match, so enumeration is skipped.
                if (active.Count == 0)
                    return 0;

                foreach (var desc in provider.Enumerate())
                {
                    // The profile stores devices by Guid, so each descriptor id is turned into the
                    // same Guid through GuidFromString before the lookup.
                    if (!active.Contains(GuidFromString(desc.Id))) continue;
                    var dev = provider.OpenInput(desc);
                    if (dev == null) continue;
                    dev.Input += OnInput;
                    try
                    {
                        dev.Start();
                        _open.Add(dev);
                        open++;
                        _logger?.LogInfo(MODULE_ID, "KBRT-110", $"Serial encoder opened: {desc.DisplayName}");
                    }
                    catch (Exception ex)
                    {
                        // The handler is detached before disposal and a disposal error is ignored,
                        // so one busy port does not stop the remaining encoders from opening.
                        dev.Input -= OnInput;
                        try { dev.Dispose(); } catch { }
                        _logger?.LogWarning(MODULE_ID, "KBRT-W111", $"Serial encoder {desc.DisplayName} could not be opened: {ex.Message} " + "If another program is using that COM port, close it and start the profile again.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Enumeration or cache errors are only a warning; the other devices stay open.
                _logger?.LogWarning(MODULE_ID, "KBRT-W110", $"Serial encoders skipped: {ex.Message}");
            }
            return open;
        }

        /// <summary>
        /// Maps a string to a stable Guid by using the 16-byte MD5 hash of its UTF-8 bytes as the
        /// Guid's bytes; the same input always gives the same Guid, and null or empty gives
        /// Guid.Empty.
        /// </summary>
        private static Guid GuidFromString(string input)
        {
            if (string.IsNullOrEmpty(input)) return Guid.Empty;
            using var md5 = System.Security.Cryptography.MD5.Create();
            return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input)));
        }

        /// <summary>
        /// Label prefix for the zone learn text, chosen by whether the device id carries the
        /// serial_encoder: prefix.
        /// </summary>
        private static string LearnPrefix(string deviceId)
        {
            return deviceId.StartsWith("serial_encoder:", StringComparison.OrdinalIgnoreCase) ? "Serial Encoder" : "Knobster";
        }

        /// <summary>
        /// Switching is a full restart through StartForProfile, with the same stop-then-load order.
        /// </summary>
        public void SwitchProfile(Guid profileId)
        {
            StartForProfile(profileId);
        }

        /// <summary>
        /// Public stop; takes _gate and then releases everything that StartForProfile set up.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                Stop_NoLock();
            }
        }

        /// <summary>
        /// Caller must hold _gate. Errors from a device's stop or disposal are swallowed so every
        /// remaining device is still released.
        /// </summary>
        private void Stop_NoLock()
        {
            foreach (var dev in _open)
            {
                try 
                { 
                    dev.Input -= OnInput; 
                    dev.Stop(); 
                    dev.Dispose(); 
                } 
                catch { }
            }
            _open.Clear();
            _bindings.Clear();
            _profileId = Guid.Empty;

            // Timer callbacks take this same lock, so the timers are stopped and the button state
            // cleared without a callback running halfway through.
            lock (_longPressTimers)
            {
            foreach (var timer in _longPressTimers.Values)
            {
                try { timer.Stop(); timer.Dispose(); } catch { }
            }
            _longPressTimers.Clear();
            _buttonPressed.Clear();
            _longFired.Clear();
            }

            // Clears speed steps, device settings and acceleration rings so the next profile
            // starts with empty counters.
            _stepAccumulators.Clear();
            _deviceSettings.Clear();
            _accelHistory.Clear();
            _accelHistoryIdx.Clear();
        }

        /// <summary>
        /// Builds keys like "dev|knob1|cw"; the button state maps use only the first two parts.
        /// </summary>
        private static string MakeBindingKey(string deviceId, string control, string direction) => 
            $"{deviceId}|{control}|{direction}";

        /// <summary>
        /// Called on the device's event thread for each input. Relative events are rotations with a
        /// signed Value; digital events are button edges with Value above 0.5 for press. Any
        /// exception is logged and the event is dropped.
        /// </summary>
        private void OnInput(object? sender, DeviceInputEvent e)
        {
            try
            {
                if (sender is not IInputDevice dev) return;
                var deviceId = dev.Descriptor.Id;

                string? zoneDevice = null;
                string? zoneControl = null;
                string? direction = null;
                string? zoneLabel = null;
                if (e.Kind == "relative")
                {
                    // A positive Value is clockwise; zero or negative is counter-clockwise.
                    var dir = Convert.ToInt32(e.Value) > 0 ? "cw" : "ccw";
                    // Holds the full binding key, which is then used as the acceleration ring key.
                    direction = MakeBindingKey(deviceId, e.Control, dir);
                    zoneControl = "ctrl:" + e.Control + ":" + dir;
                    zoneLabel = LearnPrefix(deviceId) + " · " + e.Control + " " + dir.ToUpperInvariant();
                }
                else if (e.Kind == "digital" && e.Value > 0.5)
                {
                    zoneControl = "ctrl:" + e.Control + ":press";
                    zoneLabel = LearnPrefix(deviceId) + " · " + e.Control + " PRESS";
                }
                if (zoneControl != null)
                {
                    // Every rotation and every press is sent to zone learning, before any claim or
                    // layer check.
                    GlobalInputRuntime.RaiseZoneLearnInput(deviceId, zoneControl, zoneLabel);
                    int zoneCount = 1;
                    // Acceleration is applied to a claimed zone only when the device has settings
                    // with acceleration enabled; with 4 fast clicks and a multiplier of 5 the zone
                    // fires with a count of 5.
                    if (direction != null && GlobalInputRuntime.IsZoneClaimed(deviceId, zoneControl) &&
                        _deviceSettings.TryGetValue(deviceId, out var zoneCfg) && zoneCfg.AccelerationEnabled)
                        zoneCount = Math.Max(1, GetAcceleratedCount(direction));
                    // When a zone claims the input the normal bindings are skipped completely.
                    if (GlobalInputRuntime.TryZoneClaimAndFire(deviceId, zoneControl, zoneCount))
                        return;
                }

                // Per-device layer gate (Layers Manager).
                if (!DeviceLayerGate.ShouldProcessButtons(DeviceLayerStore.KeyFromProfileDevice(_profileId, deviceId)))
                    return;
                // Reached only when the device's layer gate lets the input through; both calls use
                // the same profile-and-device key.
                DeviceLayerGate.NotifyActivity(DeviceLayerStore.KeyFromProfileDevice(_profileId, deviceId));

                if (e.Kind == "relative")
                {
                    // Encoder rotation
                    var dir = Convert.ToInt32(e.Value) > 0 ? "cw" : "ccw";
                    var key = MakeBindingKey(deviceId, e.Control, dir);

                    // A rotation runs only if a binding exists for the direction and ServiceGate
                    // reports running.
                    if (_bindings.TryGetValue(key, out var binding) && ServiceGate.IsRunning)
                    {
                        int repeatCount = 1;

                        // Speed: per-device step accumulator
                        if (_deviceSettings.TryGetValue(deviceId, out var settings))
                        {
                            // speedDiv clicks are needed for one step, and each step runs the
                            // binding clicksPerStep times.
                            var (speedDiv, clicksPerStep) = settings.GetSpeedFactors();
                            if (speedDiv > 1)
                            {
                                // Example with speedDiv 3: the first click stores 1, the second
                                // stores 2, and the third resets to 0 and runs the binding. CW and
                                // CCW count separately because the key includes the direction.
                                if (!_stepAccumulators.TryGetValue(key, out var accum))
                                    accum = 0;
                                accum++;
                                if (accum < speedDiv)
                                {
                                    _stepAccumulators[key] = accum;
                                    return;
                                }
                                _stepAccumulators[key] = 0;
                            }
                            // Speed: executions per step
                            repeatCount = clicksPerStep;

                            // Acceleration: fast rotation detection
                            if (settings.AccelerationEnabled)
                            {
                                // Called only on clicks that pass the speed divider, so the ring
                                // measures steps and not raw clicks.
                                int accelCount = GetAcceleratedCount(key);
                                if (accelCount > 1)
                                    repeatCount = Math.Max(repeatCount, accelCount);
                            }
                        }

                        // The repeated runs are wrapped in the scope from ApBugBurst.Repeat, which
                        // is disposed after the loop.
                        using var burst = ApBugBurst.Repeat(repeatCount);
                        for (int i = 0; i < repeatCount; i++)
                            ExecuteBinding(binding);
                    }
                }
                else if (e.Kind == "digital")
                {
                    // Button press/release
                    var buttonKey = $"{deviceId}|{e.Control}";

                    // The lock covers the whole press/release if-else that follows and is the same
                    // lock the timer callback takes, so a release and a firing timer are handled
                    // one after the other.
                    lock (_longPressTimers)
                    if (e.Value > 0.5) // Press
                    {
                        // Devices can report a press again while the button is held; only the
                        // first press after a release counts.
                        if (_buttonPressed.TryGetValue(buttonKey, out var was) && was)
                            return; // Already handled

                        _buttonPressed[buttonKey] = true;
                        _longFired[buttonKey] = false;

                        // Whether a long-press binding exists decides whether the press runs now
                        // or waits for the timer or the release.
                        var longPressKey = MakeBindingKey(deviceId, e.Control, "longpress");
                        if (!_bindings.ContainsKey(longPressKey))
                        {
                            // No long press binding - execute press immediately
                            _longFired[buttonKey] = true;   // so the release doesn't run the press again
                            // Without a long-press binding the press runs at once, and the release
                            // later runs only the release binding.
                            var pressKey = MakeBindingKey(deviceId, e.Control, "press");
                            if (_bindings.TryGetValue(pressKey, out var pressBinding) && ServiceGate.IsRunning)
                            {
                                ExecuteBinding(pressBinding);
                            }
                        }
                        else
                        {
                            // Has long press binding - start timer
                            if (_longPressTimers.TryGetValue(buttonKey, out var existing))
                            {
                                // A leftover timer for this button is removed before a new one
                                // replaces it.
                                existing.Stop();
                                existing.Dispose();
                                _longPressTimers.Remove(buttonKey);
                            }

                            // Long-press threshold is 500 ms. Example: release at 300 ms cancels
                            // the timer and runs the press binding on release; holding past 500 ms
                            // runs the long-press binding, and the release then runs only the
                            // release binding.
                            var timer = new System.Timers.Timer(500);
                            timer.Elapsed += (_, _) =>
                            {
                              // The timer is stopped and disposed before the checks, so it is
                              // released even when it turns out to be stale.
                              lock (_longPressTimers)
                              {
                                timer.Stop();
                                timer.Dispose();
                                // A timer that was replaced or cancelled after its Elapsed event
                                // was queued is no longer the stored one and does nothing.
                                if (!_longPressTimers.TryGetValue(buttonKey, out var current) || !ReferenceEquals(current, timer))
                                    return;
                                _longPressTimers.Remove(buttonKey);

                                if (_buttonPressed.TryGetValue(buttonKey, out var stillDown) && stillDown)
                                {
                                    // Set even when the long-press binding cannot run, so the
                                    // release also skips the short press.
                                    _longFired[buttonKey] = true;
                                    if (_bindings.TryGetValue(longPressKey, out var lpBinding) && ServiceGate.IsRunning)
                                    {
                                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Long press triggered: {e.Control}");
                                        ExecuteBinding(lpBinding);
                                    }
                                }
                              }
                            };
                            // One-shot: the timer fires at most once per press.
                            timer.AutoReset = false;
                            timer.Start();
                            // Stored so the release or a later press can find and cancel it.
                            _longPressTimers[buttonKey] = timer;
                        }
                    }
                    else // Release
                    {
                        // A release with no recorded press is ignored, for example the first
                        // release after a profile start.
                        if (!_buttonPressed.TryGetValue(buttonKey, out var wasDown) || !wasDown)
                            return;

                        _buttonPressed[buttonKey] = false;

                        // Cancel timer
                        if (_longPressTimers.TryGetValue(buttonKey, out var timer))
                        {
                            // Releasing before 500 ms cancels the long press.
                            timer.Stop();
                            timer.Dispose();
                            _longPressTimers.Remove(buttonKey);
                        }

                        // Determine action
                        if (!_longFired.TryGetValue(buttonKey, out var longFired) || !longFired)
                        {
                            // Short press
                            var pressKey = MakeBindingKey(deviceId, e.Control, "press");
                            // The press binding runs here only when neither the immediate press
                            // nor the long press has run.
                            if (_bindings.TryGetValue(pressKey, out var pressBinding) && ServiceGate.IsRunning)
                            {
                                HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Deferred press on release: {e.Control}");
                                ExecuteBinding(pressBinding);
                            }
                        }

                        // Release binding
                        var releaseKey = MakeBindingKey(deviceId, e.Control, "release");
                        // The release binding runs on every release that had a recorded press,
                        // after any deferred press.
                        if (_bindings.TryGetValue(releaseKey, out var releaseBinding) && ServiceGate.IsRunning)
                        {
                            ExecuteBinding(releaseBinding);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, so one bad event does not detach the handler.
                _logger?.LogError(MODULE_ID, "KBRT-E400", $"Error processing input", ex);
            }
        }

        /// <summary>
        /// Conditionals are checked in list order; the first one whose chosen action (true or false
        /// branch) is set and not None runs instead of the default action. A condition whose chosen
        /// branch is None moves on to the next one. Errors are logged and not thrown.
        /// </summary>
        private void ExecuteBinding(KnobsterBindingsStore.KnobsterBinding binding)
        {
            try
            {
                // Check for conditional operations first
                if (binding.Conditionals != null && binding.Conditionals.Count > 0)
                {
                    foreach (var cond in binding.Conditionals)
                    {
                        bool sat = EvaluateCondition(cond);
                        var action = sat ? cond.ActionWhenTrue : cond.ActionWhenFalse;
                        
                        if (action != null && action.ActionType != ActionType.None)
                        {
                            ExecuteAction(action);
                            return; // Execute only first matching condition
                        }
                    }
                }
                
                // No conditional matched - execute default action
                ExecuteDefaultAction(binding);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "KBRT-E500", $"Error executing binding", ex);
            }
        }

        private bool EvaluateCondition(ConditionalOperationVm cond)
        {
            try
            {
                // Condition types are matched by exact, case-sensitive strings; any other type is
                // false.
                switch (cond.ConditionType)
                {
                    case "Flag":
                        return EvaluateFlagCondition(cond.FlagName);

                    case "HcVar":
                        if (string.IsNullOrWhiteSpace(cond.VariableName)) return false;
                        // Value is parsed with double.TryParse in the current culture; text that
                        // does not parse makes the condition false.
                        if (!double.TryParse(cond.Value, out var hcVal)) return false;
                        // "HC:Speed" and "Speed" both read the variable Speed.
                        var hcName = cond.VariableName.StartsWith("HC:",
                                         StringComparison.OrdinalIgnoreCase)
                            ? cond.VariableName.Substring(3).Trim()
                            : cond.VariableName.Trim();
                        return CompareValues(HcVariableRuntime.Instance.Get(hcName), cond.Operator, hcVal);

                    case "LVar":
                        if (string.IsNullOrWhiteSpace(cond.VariableName)) return false;
                        if (!double.TryParse(cond.Value, out var lvarVal)) return false;
                        // L:Vars are read with a direct bridge GET.
                        try
                        {
                            // With no SimConnect connection an L:Var condition is false.
                            if (!SimConnectService.Instance.IsConnected) return false;
                            var lName = cond.VariableName.Trim();
                            // The L: prefix is added when missing, so "GEAR" and "L:GEAR" read the
                            // same variable.
                            if (!lName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                                lName = "L:" + lName;
                            using (var lLease = BridgeService.AcquireLease())
                            {
                                var current = lLease.GetAsync(lName, 80);
                                // Blocks this thread for up to 120 ms waiting for the read; a
                                // timeout or a failed read gives false.
                                if (!current.Wait(120)) return false;
                                return CompareValues(current.Result, cond.Operator, lvarVal);
                            }
                        }
                        catch { return false; }

                    case "SimVar":
                        if (string.IsNullOrWhiteSpace(cond.VariableName)) return false;
                        if (!double.TryParse(cond.Value, out var simVal)) return false;
                        try
                        {
                            var svName = cond.VariableName.Trim();
                            // "A:" is stripped, so "A:AIRSPEED" reads "AIRSPEED".
                            if (svName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                                svName = svName.Substring(2).Trim();
                            if (!SimConnectService.Instance.SimVarReader.TryGetValue(svName, "number", out var current))
                            {
                                // When the reader has no value yet, a subscription is started and
                                // not awaited, so the condition stays false until a value has
                                // arrived.
                                _ = SimConnectService.Instance.SimVarReader.SubscribeAsync(svName, "number");
                                return false;
                            }
                            return CompareValues(current, cond.Operator, simVal);
                        }
                        catch { return false; }

                    case "ButtonState":
                        // Compares the global held state of a button on another device against the
                        // wanted state.
                        return EvaluateButtonCondition(cond.ButtonDeviceId, cond.ButtonIndex, cond.ButtonState);

                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Condition eval error: {ex.Message}");
                return false;
            }
        }

        private static bool CompareValues(double current, string op, double target)
        {
            // Equality uses a tolerance of 0.001: 1.0004 == 1 is true and 1.002 == 1 is false.
            // Unknown operators give false.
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

        private bool EvaluateFlagCondition(string flagName)
        {
            if (string.IsNullOrWhiteSpace(flagName)) return false;
            try
            {
                // A missing flag service counts as an unset flag.
                return FlagRuntimeService.Instance?.GetFlagState(flagName) ?? false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Either id part missing makes the condition false.
        /// </summary>
        private bool EvaluateButtonCondition(Guid? deviceId, int? buttonIndex, string buttonState)
        {
            if (!deviceId.HasValue || !buttonIndex.HasValue) return false;
            try
            {
                bool isHeld = GlobalInputRuntime.Instance.IsHeld(deviceId, buttonIndex.Value);
                // Only "Held", "NotHeld", "Not Held" and "Released" are recognised; any other
                // state gives false whether the button is held or not.
                return buttonState switch
                {
                    "Held" => isHeld,
                    "NotHeld" or "Not Held" or "Released" => !isHeld,
                    _ => false
                };
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs the action chosen by a conditional; action types not matched below do nothing.
        /// </summary>
        private void ExecuteAction(ActionConfig action)
        {
            switch (action.ActionType)
            {
                case ActionType.SimConnect:
                    if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    {
                        // A SimConnect event without data is sent with 0.
                        double simData = action.SimData ?? 0;
                        ActionExecutor.Execute(new HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec
                        {
                            Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect,
                            SimEvent = action.SimEvent,
                            SimData = simData
                        });
                    }
                    break;
                case ActionType.Keyboard:
                    if (!string.IsNullOrWhiteSpace(action.KeyboardChord))
                        KeyboardSender.SendChord(action.KeyboardChord);
                    break;
                case ActionType.SetFlag:
                    if (!string.IsNullOrWhiteSpace(action.FlagName))
                    {
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Conditional SetFlag: {action.FlagName}");
                        FlagRuntimeService.Instance?.SetFlagState(action.FlagName, true);
                    }
                    break;
                case ActionType.ClearFlag:
                    if (!string.IsNullOrWhiteSpace(action.FlagName))
                    {
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Conditional ClearFlag: {action.FlagName}");
                        FlagRuntimeService.Instance?.SetFlagState(action.FlagName, false);
                    }
                    break;
                case ActionType.ToggleFlag:
                    if (!string.IsNullOrWhiteSpace(action.FlagName))
                    {
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Conditional ToggleFlag: {action.FlagName}");
                        FlagRuntimeService.Instance?.ToggleFlag(action.FlagName);
                    }
                    break;
                case ActionType.XPlaneCommand:
                    if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    {
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Conditional X-Plane Command: {action.SimEvent}");
                        XPlaneService.SendCommand(action.SimEvent);
                    }
                    break;
                case ActionType.XPlaneDataRef:
                    if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    {
                        // A DataRef without a value is written as 1.0, converted to float.
                        double xVal = action.SimData ?? 1.0;
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] Conditional X-Plane DataRef: {action.SimEvent} = {xVal}");
                        XPlaneService.SendDataRef(action.SimEvent, (float)xVal);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs the binding's own action by its Kind; empty names or events skip the action without
        /// an error, and kinds not matched below do nothing.
        /// </summary>
        private void ExecuteDefaultAction(KnobsterBindingsStore.KnobsterBinding binding)
        {
            switch (binding.Kind)
            {
                case KnobsterBindingsStore.ActionKind.SimConnect:
                    if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    {
                        // Same SimConnect path as the conditional branch, with 0 when no data is
                        // set.
                        var d = binding.SimData ?? 0;
                        ActionExecutor.Execute(new HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec
                        {
                            Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect,
                            SimEvent = binding.SimEvent,
                            SimData = d
                        });
                    }
                    break;
                case KnobsterBindingsStore.ActionKind.Keyboard:
                    if (!string.IsNullOrWhiteSpace(binding.KeyboardChord))
                        KeyboardSender.SendChord(binding.KeyboardChord);
                    break;
                case KnobsterBindingsStore.ActionKind.SetFlag:
                    if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    {
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] SetFlag: {binding.FlagName}");
                        FlagRuntimeService.Instance?.SetFlagState(binding.FlagName, true);
                    }
                    break;
                case KnobsterBindingsStore.ActionKind.ClearFlag:
                    if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    {
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] ClearFlag: {binding.FlagName}");
                        FlagRuntimeService.Instance?.SetFlagState(binding.FlagName, false);
                    }
                    break;
                case KnobsterBindingsStore.ActionKind.ToggleFlag:
                    if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    {
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] ToggleFlag: {binding.FlagName}");
                        FlagRuntimeService.Instance?.ToggleFlag(binding.FlagName);
                    }
                    break;
                case KnobsterBindingsStore.ActionKind.XPlaneCommand:
                    if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    {
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] X-Plane Command: {binding.SimEvent}");
                        XPlaneService.SendCommand(binding.SimEvent);
                    }
                    break;
                case KnobsterBindingsStore.ActionKind.XPlaneDataRef:
                    if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    {
                        // As in ExecuteAction, a missing value writes 1.0.
                        var xVal = binding.SimData ?? 1.0;
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] X-Plane DataRef: {binding.SimEvent} = {xVal}");
                        XPlaneService.SendDataRef(binding.SimEvent, (float)xVal);
                    }
                    break;
                case KnobsterBindingsStore.ActionKind.LVar:
                    if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    {
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] L:Var: {binding.SimEvent}");
                        // The L:Var kind sends SimEvent as an event with data 0.
                        SimConnectService.SendEvent(binding.SimEvent, 0);
                    }
                    break;
                case KnobsterBindingsStore.ActionKind.SwitchToggle:
                    if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    {
                        // SWITCH_TOGGLE: toggle the flag
                        FlagRuntimeService.Instance?.ToggleFlag(binding.FlagName);
                        // The state is read back after the toggle, so the trace shows the new
                        // state.
                        HcLog.Trace(MODULE_ID, $"[KNOBSTER-RT] SwitchToggle: {binding.FlagName} -> {FlagRuntimeService.Instance?.GetFlagState(binding.FlagName)}");
                    }
                    break;
                case KnobsterBindingsStore.ActionKind.VJoyButton:
                    // Queues one tap of the configured vJoy button for each run, so a rotation
                    // with repeatCount 3 queues three taps.
                    VJoyService.Instance.QueueTaps(
                        binding.VJoyDeviceId, binding.VJoyButtonNumber, 1);
                    break;
            }
        }

        /// <summary>
        /// Acceleration: 4-entry timestamp ring per encoder-key; if the average gap across the
        /// last 4 clicks is &lt;60ms, returns AccelerationMultiplier (clamped to 2..10, 3 without
        /// device settings) as the click count, otherwise 1.
        /// </summary>
        private int GetAcceleratedCount(string key)
        {
            // Records this click in the key's ring and returns the click count for it. Fewer than
            // four recorded clicks always give 1.
            long now = Stopwatch.GetTimestamp();
            // The first call for a key creates an all-zero ring starting at slot 0.
            if (!_accelHistory.TryGetValue(key, out var ring))
            {
                ring = new long[ACCEL_HISTORY_SIZE];
                _accelHistory[key] = ring;
                _accelHistoryIdx[key] = 0;
            }
            if (!_accelHistoryIdx.TryGetValue(key, out var idx)) idx = 0;
            ring[idx] = now;
            _accelHistoryIdx[key] = (idx + 1) % ACCEL_HISTORY_SIZE;
            // After the write, the next slot holds the time from three clicks ago, the oldest of
            // the four.
            long oldest = ring[(idx + 1) % ACCEL_HISTORY_SIZE];
            // A zero slot means the ring is not full yet.
            if (oldest == 0) return 1;
            // Average gap over the three intervals, truncated to whole ms. Example: clicks at 0,
            // 40, 80 and 120 ms give 120/3 = 40 ms, which is fast; clicks 70 ms apart give 70 and
            // return 1.
            long spanMs = (now - oldest) / (ACCEL_HISTORY_SIZE - 1) / TicksPerMs;
            if (spanMs < ACCEL_THRESHOLD_MS)
            {
                var cfgKey = key.Split('|');
                // The device id is the first part of the binding key; its AccelerationMultiplier
                // is clamped, so 1 becomes 2 and 15 becomes 10.
                if (cfgKey.Length >= 1 && _deviceSettings.TryGetValue(cfgKey[0], out var cfg))
                    return Math.Clamp(cfg.AccelerationMultiplier, 2, 10);
                // A fast rotation on a device without settings uses 3.
                return 3;
            }
            return 1;
        }

        /// <summary>
        /// Stopwatch ticks per millisecond, used to turn timestamp differences into ms.
        /// </summary>
        private static readonly long TicksPerMs = Stopwatch.Frequency / 1000L;

        /// <summary>
        /// Disposal is the same as Stop; the shared instance can be started again afterwards.
        /// </summary>
        public void Dispose() => Stop();
    }
}
