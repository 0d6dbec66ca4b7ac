/*
 * Connects encoder HID hardware to configured actions for one profile at a time. StartForProfile
 * loads the profile's bindings into a map keyed "device|encoder|ring|direction", opens each HID
 * device whose vendor/product pair has a registry definition, and subscribes to its step and push
 * events. Step events raise ButtonPressed, pass the service and layer gates, then may be divided
 * by a per-step count and repeated by a multiplier before the binding runs. Push events drive a
 * press / long-press / release sequence built on a 500 ms one-shot timer. ExecuteBinding tries the
 * binding's conditionals first and runs its default action only when none of them acts. Starting
 * and stopping hold _gate, while the HID event handlers read the maps without taking it.
 */
using System.Collections.Concurrent;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.DedicatedEncoders;

/// <summary>
/// Runtime service for dedicated encoder hardware devices (Bravo LCD layouts).
/// Scans HID devices at startup, opens matching VID/PID pairs, and fires bound actions on step/push events.
/// </summary>
public sealed class DedicatedEncoderRuntime : IDisposable
{
    private const string MODULE_ID = nameof(DedicatedEncoderRuntime);
    /// <summary>
    /// Every call goes through ?., so a null logger only means nothing is logged.
    /// </summary>
    private static readonly ILogService _logger = App.Logger;

    /// <summary>
    /// Only StartForProfile reads from the store, loading bindings and device settings for the
    /// profile being started.
    /// </summary>
    private readonly DedicatedEncoderBindingsStore _store = new();
    /// <summary>
    /// Serialises StartForProfile and Stop so a reload and a teardown never interleave; the event
    /// handlers do not lock it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Combined with a device id to form the layer key that both handlers check; reset to
    /// Guid.Empty by Stop_NoLock.
    /// </summary>
    private Guid _profileId = Guid.Empty;
    /// <summary>
    /// Devices opened for the current profile; the runtime owns them and Stop_NoLock unsubscribes
    /// and disposes each one.
    /// </summary>
    private List<DedicatedEncoderDevice> _openDevices = new();
    /// <summary>
    /// Case-insensitive, so a stored direction of "CW" still matches the lowercase "cw" key that
    /// OnEncoderStep builds.
    /// </summary>
    private Dictionary<string, DedicatedEncoderBindingsStore.EncoderBinding> _bindings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The push, long-press and step maps are written from each device's HID thread and from the
    /// long-press timers' pool threads, so they are concurrent dictionaries.
    /// </summary>
    private readonly ConcurrentDictionary<string, System.Timers.Timer> _longPressTimers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed "deviceId|encoderIndex" and true while the push is held; the long-press timer reads it
    /// to check the button is still down.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _pushState = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same key as _pushState; true once this hold has already run its press or long-press action,
    /// so key-up skips the deferred press.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _longFired = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced on every start; used to set acceleration when a device opens and read on every step
    /// for its speed factors.
    /// </summary>
    private Dictionary<string, DedicatedEncoderBindingsStore.EncoderDeviceSettings> _deviceSettings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Raw step count per binding key, so clockwise and counter-clockwise on the same ring are
    /// counted apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _stepAccumulators = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The only instance, since the constructor is private.
    /// </summary>
    public static DedicatedEncoderRuntime Instance { get; } = new();

    private DedicatedEncoderRuntime() { }

    /// <summary>
    /// Enumerate all connected dedicated encoder HID devices without opening them.
    /// Used by the controls scanner to populate the device tree.
    /// </summary>
    public IEnumerable<(string DeviceId, string DisplayName, DedicatedEncoderRegistry.EncoderDefinition Definition)> EnumerateDevices()
    {
        // Filled as devices are found, so an exception partway still returns every device matched
        // before it.
        var result = new List<(string, string, DedicatedEncoderRegistry.EncoderDefinition)>();
        try
        {
            var hidDevices = SafeHidDeviceList.GetHidDevices();
            foreach (var dev in hidDevices)
            {
                var def = DedicatedEncoderRegistry.GetDefinition(dev.VendorID, dev.ProductID);
                // HID devices without a registry definition for their vendor/product pair are
                // skipped.
                if (def == null) continue;
                // Four uppercase hex digits each, e.g. vendor 0x1234 and product 0xABCD give
                // "ded:1234:ABCD".
                var deviceId = $"ded:{dev.VendorID:X4}:{dev.ProductID:X4}";
                result.Add((deviceId, def.Name, def));
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(MODULE_ID, "DEDRT-E001", "Failed to enumerate dedicated encoders", ex);
        }
        return result;
    }

    /// <summary>
    /// Deterministic string hash, unlike string.GetHashCode, which .NET randomises per process.
    /// Null or empty gives 0; otherwise h starts at 17 and becomes h*31 + char code for each
    /// character, wrapping on overflow because of unchecked. E.g. "A" gives 17*31+65 = 592, and
    /// "AB" gives 592*31+66 = 18418.
    /// </summary>
    internal static int StableHash(string? input)
    {
        if (string.IsNullOrEmpty(input)) return 0;
        unchecked
        {
            var h = 17;
            foreach (var c in input) h = h * 31 + c;
            return h;
        }
    }

    /// <summary>
    /// Start the runtime for the given profile: load bindings, enumerate HID, open matching devices.
    /// </summary>
    public void StartForProfile(Guid profileId)
    {
        try
        {
            _logger?.LogVerbose(MODULE_ID, "DEDRT-100", $"Starting dedicated encoder runtime for profile {profileId}");
            // The lock is held through loading and opening devices, so a concurrent Stop waits
            // until this start completes.
            lock (_gate)
            {
                // Tears down the previous profile first; otherwise its device objects would stay
                // subscribed and keep firing old bindings next to the new ones.
                Stop_NoLock();
                _profileId = profileId;

                var state = _store.Load(profileId);
                _bindings.Clear();
                // Two bindings with the same key leave only the later one in the map.
                foreach (var b in state.Bindings)
                {
                    var key = MakeBindingKey(b.DeviceId, b.EncoderIndex, b.Ring, b.Direction);
                    _bindings[key] = b;
                }
                // A missing settings dictionary becomes an empty case-insensitive one, so lookups
                // below simply miss.
                _deviceSettings = state.DeviceSettings ?? new(StringComparer.OrdinalIgnoreCase);
                _stepAccumulators.Clear();

                var hidDevices = SafeHidDeviceList.GetHidDevices();
                foreach (var dev in hidDevices)
                {
                    var def = DedicatedEncoderRegistry.GetDefinition(dev.VendorID, dev.ProductID);
                    if (def == null) continue;

                    // The try is per device, so one device failing to open neither stops the rest
                    // nor gets added to _openDevices.
                    try
                    {
                        var encDev = new DedicatedEncoderDevice(dev, def);
                        var devId = encDev.DeviceId;
                        if (_deviceSettings.TryGetValue(devId, out var devSettings))
                        {
                            encDev.AccelerationEnabled = devSettings.AccelerationEnabled;
                            // Stored multipliers are clamped to 2..10, e.g. 1 becomes 2 and 15
                            // becomes 10.
                            encDev.AccelerationMultiplier = Math.Clamp(devSettings.AccelerationMultiplier, 2, 10);
                        }
                        // Handlers are attached before Start is called.
                        encDev.EncoderStep += OnEncoderStep;
                        encDev.EncoderPush += OnEncoderPush;
                        encDev.Start();
                        // Added only after Start returns without throwing.
                        _openDevices.Add(encDev);
                        HcLog.Trace(MODULE_ID, $"[DED-RT] Opened: {encDev.DisplayName}");
                        _logger?.LogVerbose(MODULE_ID, "DEDRT-101", $"Opened: {encDev.DisplayName}");
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "DEDRT-E102", $"Failed to open device: {def.Name}", ex);
                    }
                }

                // Counts only the devices that opened.
                _logger?.LogVerbose(MODULE_ID, "DEDRT-102", $"Started with {_openDevices.Count} device(s)");
            }
        }
        catch (Exception ex)
        {
            // A failure here leaves any devices opened before it in _openDevices, where the next
            // Stop disposes them.
            _logger?.LogError(MODULE_ID, "DEDRT-E100", "Failed to start dedicated encoder runtime", ex);
        }
    }

    /// <summary>
    /// Switch to a different profile: close old devices, open new ones with new bindings.
    /// </summary>
    public void SwitchProfile(Guid profileId)
    {
        // StartForProfile already stops the old profile first, so switching is just a fresh start.
        StartForProfile(profileId);
    }

    /// <summary>
    /// Stop the runtime: close all devices, clear state.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            Stop_NoLock();
        }
    }

    /// <summary>
    /// Caller must hold _gate. Each device's unsubscribe and dispose sit in their own try, and
    /// errors are swallowed so one bad device does not block the rest.
    /// </summary>
    private void Stop_NoLock()
    {
        foreach (var dev in _openDevices)
        {
            try { dev.EncoderStep -= OnEncoderStep; dev.EncoderPush -= OnEncoderPush; dev.Dispose(); }
            catch { }
        }
        _openDevices.Clear();
        _bindings.Clear();
        _profileId = Guid.Empty;
        // Timers are stopped and disposed before the map is cleared, so none is left running
        // without a reference.
        foreach (var t in _longPressTimers.Values) { try { t.Stop(); t.Dispose(); } catch { } }
        _longPressTimers.Clear();
        _pushState.Clear();
        _longFired.Clear();
        _stepAccumulators.Clear();
        _deviceSettings.Clear();
    }
    /// <summary>
    /// E.g. device "ded:1234:ABCD", encoder 2, ring "outer", direction "cw" gives
    /// "ded:1234:ABCD|2|outer|cw"; push keys use ring "push" with "press", "longpress" or
    /// "release".
    /// </summary>
    private static string MakeBindingKey(string deviceId, int encoderIndex, string ring, string direction)
    {
        return $"{deviceId}|{encoderIndex}|{ring}|{direction}";
    }

    /// <summary>
    /// Arguments are device id, layout button index and pressed state. Raised before the service
    /// and layer gates, so listeners see input even when bindings are blocked.
    /// </summary>
    public event Action<string, int, bool>? ButtonPressed; 
    private void OnEncoderStep(DedicatedEncoderDevice device, int encoderIndex, int direction, bool isInner)
    {
        var btnIdx = GetButtonIndexForStep(device.Definition, encoderIndex, direction, isInner);
        // Steps only report a press (true). A listener that throws cannot stop binding handling
        // because the exception is swallowed.
        if (btnIdx >= 0) { try { ButtonPressed?.Invoke(device.DeviceId, btnIdx, true); } catch { } }
        // Order matters: service gate, then layer gate, and activity is recorded only when the
        // layer accepts the input.
        if (!ServiceGate.IsRunning) return;
        if (!DeviceLayerGate.ShouldProcessButtons(DeviceLayerStore.KeyFromProfileDevice(_profileId, device.DeviceId))) return;
        DeviceLayerGate.NotifyActivity(DeviceLayerStore.KeyFromProfileDevice(_profileId, device.DeviceId));

        var ring = isInner ? "inner" : "outer";
        // Any direction above zero is clockwise; zero or negative counts as counter-clockwise.
        var dir = direction > 0 ? "cw" : "ccw";
        var key = MakeBindingKey(device.DeviceId, encoderIndex, ring, dir);

        if (_bindings.TryGetValue(key, out var binding))
        {
            // Without device settings, reps stays 1 and every step fires the binding once.
            var reps = 1;
            if (_deviceSettings.TryGetValue(device.DeviceId, out var settings))
            {
                var (perStep, multiplier) = settings.GetSpeedFactors();
                // Divides raw steps: with perStep 3, steps one and two store 1 and 2 and return,
                // and step three resets to 0 and fires. A perStep of 1 or less skips counting.
                if (perStep > 1)
                {
                    if (!_stepAccumulators.TryGetValue(key, out var acc)) acc = 0;
                    acc++;
                    if (acc < perStep)
                    {
                        _stepAccumulators[key] = acc;
                        return;
                    }
                    _stepAccumulators[key] = 0;
                }
                // The multiplier replaces reps, e.g. 4 runs the binding four times per accepted
                // step; zero or less runs nothing.
                reps = multiplier;
            }

            // The returned scope stays open across the whole loop and is disposed after the last
            // repetition.
            using var _ = ApBugBurst.Repeat(reps);
            for (int i = 0; i < reps; i++)
            {
                ExecuteBinding(binding);
            }
        }
    }

    /// <summary>
    /// Each layout entry is a five-part tuple: outer cw, outer ccw, inner cw, inner ccw, push. An
    /// encoder index outside the layout gives -1, which suppresses ButtonPressed.
    /// </summary>
    private int GetButtonIndexForStep(DedicatedEncoderRegistry.EncoderDefinition def, int encoderIndex, int direction, bool isInner)
    {
        if (encoderIndex < 0 || encoderIndex >= def.ButtonLayout.Length) return -1;
        var (outerCw, outerCcw, innerCw, innerCcw, _) = def.ButtonLayout[encoderIndex];
        if (isInner)
        {
            return direction > 0 ? innerCw : innerCcw;
        }
        return direction > 0 ? outerCw : outerCcw;
    }

    private int GetButtonIndexForPush(DedicatedEncoderRegistry.EncoderDefinition def, int encoderIndex)
    {
        if (encoderIndex < 0 || encoderIndex >= def.ButtonLayout.Length) return -1;
        // The fifth tuple member is the push button's index.
        return def.ButtonLayout[encoderIndex].Item5;
    }

    private void OnEncoderPush(DedicatedEncoderDevice device, int encoderIndex, bool pressed)
    {
        var pushBtn = GetButtonIndexForPush(device.Definition, encoderIndex);
        if (pushBtn >= 0) { try { ButtonPressed?.Invoke(device.DeviceId, pushBtn, pressed); } catch { } }
        if (!ServiceGate.IsRunning) return;
        if (!DeviceLayerGate.ShouldProcessButtons(DeviceLayerStore.KeyFromProfileDevice(_profileId, device.DeviceId))) return;
        DeviceLayerGate.NotifyActivity(DeviceLayerStore.KeyFromProfileDevice(_profileId, device.DeviceId));

        // Push state is tracked per device and encoder, not per binding key.
        var pushKey = $"{device.DeviceId}|{encoderIndex}";
        // Written before branching so a timer already counting sees the release.
        _pushState[pushKey] = pressed;

        if (pressed)
        {
            // Key DOWN
            _longFired[pushKey] = false;
            // Whether a long-press binding exists decides whether the press fires on key-down or
            // waits for key-up.
            var longKey = MakeBindingKey(device.DeviceId, encoderIndex, "push", "longpress");
            var hasLongBind = _bindings.ContainsKey(longKey);
            if (!hasLongBind)
            {
                // No long-press binding → fire "press" immediately on down
                _longFired[pushKey] = true;
                var pressKey = MakeBindingKey(device.DeviceId, encoderIndex, "push", "press");
                HcLog.Trace(MODULE_ID, $"[DED-RT] Push DOWN (immediate): enc={encoderIndex} -> key={pressKey}");
                // With no press binding this does nothing; the return only skips the remaining
                // handler code.
                if (_bindings.TryGetValue(pressKey, out var pb)) { ExecuteBinding(pb); return; }
            }
            else
            {
                // Has long-press binding → start timer; defer "press" to key-up if timer doesn't fire
                HcLog.Trace(MODULE_ID, $"[DED-RT] Push DOWN (deferred): enc={encoderIndex}");
                // One timer per device/encoder, created on the first hold and reused; AutoReset
                // false makes it fire once per Start.
                if (!_longPressTimers.ContainsKey(pushKey))
                {
                    var timer = new System.Timers.Timer(500) { AutoReset = false };
                    timer.Elapsed += (_, _) =>
                    {
                        // Held for 700 ms: the timer fires at 500 ms and runs the long press.
                        // Released at 300 ms: key-up already stopped the timer and cleared the
                        // held state, so nothing runs here.
                        if (_pushState.TryGetValue(pushKey, out var stillDown) && stillDown)
                        {
                            // Marks the hold as consumed so the key-up path skips the short press.
                            _longFired[pushKey] = true;
                            HcLog.Trace(MODULE_ID, $"[DED-RT] LongPress: enc={encoderIndex}");
                            if (_bindings.TryGetValue(longKey, out var lb)) ExecuteBinding(lb);
                        }
                    };
                    _longPressTimers[pushKey] = timer;
                }
                // Each key-down restarts the 500 ms countdown on the shared timer.
                _longPressTimers[pushKey].Start();
            }
        }
        else
        {
            // Key UP
            if (_longPressTimers.TryGetValue(pushKey, out var t)) t.Stop();
            // The short press runs on release only if neither the immediate press nor the long
            // press consumed this hold. A release with no recorded key-down has no flag, so it
            // also runs the press.
            if (!(_longFired.TryGetValue(pushKey, out var wasLong) && wasLong))
            {
                var pressKey = MakeBindingKey(device.DeviceId, encoderIndex, "push", "press");
                HcLog.Trace(MODULE_ID, $"[DED-RT] Deferred press on release: enc={encoderIndex} -> key={pressKey}");
                if (_bindings.TryGetValue(pressKey, out var pb)) ExecuteBinding(pb);
            }
            // The release binding runs on every key-up, after any deferred press.
            var releaseKey = MakeBindingKey(device.DeviceId, encoderIndex, "push", "release");
            HcLog.Trace(MODULE_ID, $"[DED-RT] Push UP: enc={encoderIndex} -> key={releaseKey}");
            if (_bindings.TryGetValue(releaseKey, out var releaseBinding)) ExecuteBinding(releaseBinding);
        }
    }

    /// <summary>
    /// All failures are logged as DEDRT-E200 and go no further than this method, so they never
    /// reach the device's event thread.
    /// </summary>
    private void ExecuteBinding(DedicatedEncoderBindingsStore.EncoderBinding binding)
    {
        try
        {
            // Conditionals fire FIRST and override the base action. When a conditional
            // runs an action, the binding's own Kind/SimEvent/FlagName/etc. are skipped.
            if (binding.Conditionals != null && binding.Conditionals.Count > 0)
            {
                foreach (var cond in binding.Conditionals)
                {
                    // Walked in order. The first true condition with a true-action runs it and
                    // returns; true without one moves on. A false condition with a false-action
                    // runs that and returns. E.g. A false with no false-action, then B true: B's
                    // true-action runs.
                    if (EvaluateCondition(cond))
                    {
                        if (cond.ActionWhenTrue == null) continue;
                        ExecuteAction(cond.ActionWhenTrue);
                        return;
                    }
                    else if (cond.ActionWhenFalse != null)
                    {
                        ExecuteAction(cond.ActionWhenFalse);
                        return;
                    }
                }
                // No conditional matched — fall through to the default action.
            }

            // Default action — runs when no conditionals are configured OR none matched.
            ExecuteDefaultAction(binding);
        }
        catch (Exception ex)
        {
            _logger?.LogError(MODULE_ID, "DEDRT-E200", "Failed to execute binding", ex);
        }
    }

    /// <summary>
    /// Unknown condition types and any exception evaluate to false.
    /// </summary>
    private bool EvaluateCondition(HangarControl.Views.ControlBindings.ConditionalOperationVm cond)
    {
        try
        {
            return cond.ConditionType switch
            {
                "Flag" => !string.IsNullOrWhiteSpace(cond.FlagName)
                          && (FlagRuntimeService.Instance?.GetFlagState(cond.FlagName) ?? false),
                "ButtonState" => EvaluateButtonStateCondition(cond),
                "HcVar" => EvaluateHcVarCondition(cond),
                "LVar" => EvaluateLVarCondition(cond),
                "SimVar" => EvaluateSimVarCondition(cond),
                _ => false
            };
        }
        catch { }
        return false;
    }

    private static bool EvaluateButtonStateCondition(HangarControl.Views.ControlBindings.ConditionalOperationVm cond)
    {
        // Needs both device id and index; without them the condition is false.
        if (!cond.ButtonDeviceId.HasValue || !cond.ButtonIndex.HasValue) return false;
        var held = GlobalInputRuntime.Instance.IsHeld(cond.ButtonDeviceId, cond.ButtonIndex.Value);
        // "NotHeld", "Not Held" and "Released" all mean not held; any other state text is false.
        return cond.ButtonState switch
        {
            "Held" => held,
            "NotHeld" or "Not Held" or "Released" => !held,
            _ => false
        };
    }

    private static bool EvaluateHcVarCondition(HangarControl.Views.ControlBindings.ConditionalOperationVm cond)
    {
        if (string.IsNullOrWhiteSpace(cond.VariableName)) return false;
        // Parsing uses the current culture; an unparsable target makes the condition false.
        if (!double.TryParse(cond.Value, out var target)) return false;
        // The optional "HC:" prefix is stripped and the name trimmed, e.g. "HC:Gear " reads
        // variable "Gear".
        var name = cond.VariableName.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)
            ? cond.VariableName.Substring(3).Trim()
            : cond.VariableName.Trim();
        return CompareValues(HcVariableRuntime.Instance.Get(name), cond.Operator, target);
    }

    private static bool EvaluateLVarCondition(HangarControl.Views.ControlBindings.ConditionalOperationVm cond)
    {
        if (string.IsNullOrWhiteSpace(cond.VariableName)) return false;
        if (!double.TryParse(cond.Value, out var target)) return false;
        try
        {
            // Without a SimConnect connection the condition is false before any read is tried.
            if (!Services.SimConnect.SimConnectService.Instance.IsConnected) return false;
            var name = cond.VariableName.Trim();
            // Bare names get the prefix, e.g. "Speed" is read as "L:Speed".
            if (!name.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) name = "L:" + name;
            using var lease = BridgeService.AcquireLease();
            var read = lease.GetAsync(name, 80);
            // Blocks the calling thread for at most 120 ms; a read that has not completed by then
            // counts as false.
            if (!read.Wait(120)) return false;
            return CompareValues(read.Result, cond.Operator, target);
        }
        catch
        {
            return false;
        }
    }

    private static bool EvaluateSimVarCondition(HangarControl.Views.ControlBindings.ConditionalOperationVm cond)
    {
        if (string.IsNullOrWhiteSpace(cond.VariableName)) return false;
        if (!double.TryParse(cond.Value, out var target)) return false;
        try
        {
            var name = cond.VariableName.Trim();
            // An "A:" prefix is stripped because the reader is queried by the plain name.
            if (name.StartsWith("A:", StringComparison.OrdinalIgnoreCase)) name = name.Substring(2).Trim();
            // With no value yet, a subscription is requested without awaiting it and the condition
            // is false; later evaluations can compare once the reader holds a value.
            if (!Services.SimConnect.SimConnectService.Instance.SimVarReader.TryGetValue(name, "number", out var current))
            {
                Services.SimConnect.SimConnectService.Instance.SimVarReader.SubscribeAsync(name, "number");
                return false;
            }
            return CompareValues(current, cond.Operator, target);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Equality uses a 0.001 tolerance: 1.0004 == 1 is true and 1.002 == 1 is false. An unknown
    /// operator is false.
    /// </summary>
    private static bool CompareValues(double current, string op, double target)
    {
        return op switch
        {
            "==" => Math.Abs(current - target) < 0.001,
            "!=" => Math.Abs(current - target) >= 0.001,
            ">" => current > target,
            "<" => current < target,
            ">=" => current >= target,
            "<=" => current <= target,
            _ => false,
        };
    }

    /// <summary>
    /// Runs a conditional's action. A blank target skips the action, and types not listed here do
    /// nothing.
    /// </summary>
    private void ExecuteAction(HangarControl.Views.ControlBindings.ActionConfig action)
    {
        switch (action.ActionType)
        {
            case HangarControl.Views.ControlBindings.ActionType.SimConnect:
                if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.SimConnect,
                        SimEvent = action.SimEvent,
                        SimData = action.SimData ?? 0
                    });
                break;
            case HangarControl.Views.ControlBindings.ActionType.Keyboard:
                if (!string.IsNullOrWhiteSpace(action.KeyboardChord))
                    Services.Input.KeyboardSender.SendChord(action.KeyboardChord!);
                break;
            case HangarControl.Views.ControlBindings.ActionType.XPlaneCommand:
                if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    Services.XPlane.XPlaneService.SendCommand(action.SimEvent);
                break;
            case HangarControl.Views.ControlBindings.ActionType.XPlaneDataRef:
                if (!string.IsNullOrWhiteSpace(action.SimEvent))
                    Services.XPlane.XPlaneService.SendDataRef(action.SimEvent, (float)(action.SimData ?? 1));
                break;
            case HangarControl.Views.ControlBindings.ActionType.DcsCommand:
                if (!string.IsNullOrWhiteSpace(action.SimEvent))
                {
                    // Pulse mode follows the press with a release 20 ms later.
                    ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.DcsCommand,
                        SimEvent = action.SimEvent,
                        SimData = action.SimData ?? 0
                    });
                    if (action.DcsPulse)
                    {
                        // The command id is captured before the delayed release is queued.
                        var dcsReleaseId = action.SimEvent;
                        // Not awaited, so this returns at once; the release runs on a pool thread
                        // and its errors are swallowed.
                        _ = System.Threading.Tasks.Task.Delay(20).ContinueWith(_ =>
                        {
                            try { ActionExecutor.TrySendDcsRelease(dcsReleaseId); } catch { }
                        });
                    }
                }
                break;
            case HangarControl.Views.ControlBindings.ActionType.SetFlag:
                if (!string.IsNullOrWhiteSpace(action.FlagName))
                    FlagRuntimeService.Instance?.SetFlagState(action.FlagName, true);
                break;
            case HangarControl.Views.ControlBindings.ActionType.ClearFlag:
                if (!string.IsNullOrWhiteSpace(action.FlagName))
                    FlagRuntimeService.Instance?.SetFlagState(action.FlagName, false);
                break;
            case HangarControl.Views.ControlBindings.ActionType.ToggleFlag:
                if (!string.IsNullOrWhiteSpace(action.FlagName))
                    FlagRuntimeService.Instance?.ToggleFlag(action.FlagName);
                break;
        }
    }

    /// <summary>
    /// Runs the base (non-conditional) action on the binding. Kind determines
    /// what's invoked.
    /// </summary>
    private void ExecuteDefaultAction(DedicatedEncoderBindingsStore.EncoderBinding binding)
    {
        // Handles the binding's own kinds, including LVar, SwitchToggle and VJoyButton, which have
        // no case in ExecuteAction.
        switch (binding.Kind)
        {
            case DedicatedEncoderBindingsStore.ActionKind.SimConnect:
                if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.SimConnect,
                        SimEvent = binding.SimEvent,
                        SimData = binding.SimData ?? 0
                    });
                break;
            case DedicatedEncoderBindingsStore.ActionKind.Keyboard:
                if (!string.IsNullOrWhiteSpace(binding.KeyboardChord))
                    Services.Input.KeyboardSender.SendChord(binding.KeyboardChord!);
                break;
            case DedicatedEncoderBindingsStore.ActionKind.XPlaneCommand:
                if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    Services.XPlane.XPlaneService.SendCommand(binding.SimEvent);
                break;
            case DedicatedEncoderBindingsStore.ActionKind.XPlaneDataRef:
                if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    Services.XPlane.XPlaneService.SendDataRef(binding.SimEvent, (float)(binding.SimData ?? 1));
                break;
            case DedicatedEncoderBindingsStore.ActionKind.SetFlag:
                if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    FlagRuntimeService.Instance?.SetFlagState(binding.FlagName, true);
                break;
            case DedicatedEncoderBindingsStore.ActionKind.ClearFlag:
                if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    FlagRuntimeService.Instance?.SetFlagState(binding.FlagName, false);
                break;
            case DedicatedEncoderBindingsStore.ActionKind.ToggleFlag:
                if (!string.IsNullOrWhiteSpace(binding.FlagName))
                    FlagRuntimeService.Instance?.ToggleFlag(binding.FlagName);
                break;
            case DedicatedEncoderBindingsStore.ActionKind.DcsCommand:
                if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                {
                    ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.DcsCommand,
                        SimEvent = binding.SimEvent,
                        SimData = binding.SimData ?? 0
                    });
                    if (binding.DcsPulse)
                    {
                        // The command id is captured for the release, which runs on a pool thread
                        // 20 ms later and is not awaited.
                        var dcsBindReleaseId = binding.SimEvent;
                        _ = System.Threading.Tasks.Task.Delay(20).ContinueWith(_ =>
                        {
                            try { ActionExecutor.TrySendDcsRelease(dcsBindReleaseId); } catch { }
                        });
                    }
                }
                break;
            case DedicatedEncoderBindingsStore.ActionKind.LVar:
                if (!string.IsNullOrWhiteSpace(binding.SimEvent))
                    Services.SimConnect.SimConnectService.SendEvent(binding.SimEvent, 0);
                break;
            case DedicatedEncoderBindingsStore.ActionKind.SwitchToggle:
                if (!string.IsNullOrWhiteSpace(binding.FlagName))
                {
                    HangarControl.Services.ControlBindings.FlagRuntimeService.Instance?.ToggleFlag(binding.FlagName);
                    // Logs the flag state read back after the toggle.
                    HcLog.Trace(MODULE_ID, $"[DED-RT] SwitchToggle: {binding.FlagName} -> {HangarControl.Services.ControlBindings.FlagRuntimeService.Instance?.GetFlagState(binding.FlagName)}");
                }
                break;
            case DedicatedEncoderBindingsStore.ActionKind.VJoyButton:
                // Queues one tap of the configured vJoy button, with no check on the ids.
                HangarControl.Services.VJoy.VJoyService.Instance.QueueTaps(binding.VJoyDeviceId, binding.VJoyButtonNumber, 1);
                break;
        }
    }

    public void Dispose()
    {
        // Takes _gate like Stop, so it waits for any start in progress.
        Stop();
    }
}
