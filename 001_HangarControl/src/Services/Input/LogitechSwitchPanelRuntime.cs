/*
 * Runs the switch panels for the active profile. It opens each panel the bindings store enables
 * for that profile, loads that panel's switch and LED bindings, turns each input event into an
 * action, and redraws the LEDs from simulator values every 100 ms. One shared instance exists, and
 * _gate serialises start, stop, reload, the input lookups and LED refresh. OnInput holds the lock
 * only while it finds the device and binding, then runs the action outside it. ExecuteBinding
 * checks in this order: gate, conditionals, sequence, single-action carrier, step cycle, then the
 * flat default action.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.LogitechSwitchPanel;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.LogitechSwitchPanel;
using HangarControl.Diagnostics.Interfaces;
using ActionType = HangarControl.Views.ControlBindings.ActionType;

namespace HangarControl.Services.Input
{
    public sealed class LogitechSwitchPanelRuntime : IDisposable
    {
        /// <summary>
        /// The instance is built once, when the type is first used; the private constructor means
        /// no other instance can exist.
        /// </summary>
        public static LogitechSwitchPanelRuntime Instance { get; } = new LogitechSwitchPanelRuntime();
        private const string MODULE_ID = "LogitechSwitchPanelRuntime";
        /// <summary>
        /// Read once, when the type initialises; if App.Logger is null at that moment, every
        /// null-conditional log call below is skipped for the life of the process.
        /// </summary>
        private static readonly ILogService? _logger = App.Logger;
        /// <summary>
        /// Exists only while at least one panel is open; Stop_NoLock halts it, disposes it and sets
        /// it back to null.
        /// </summary>
        private Timer? _ledUpdateTimer;
        
        /// <summary>
        /// Guards _devices, each device's binding dictionaries, _profileId and _lastKnownValues.
        /// The LED timer callback takes the same lock, so a refresh never overlaps a start, stop or
        /// reload.
        /// </summary>
        private readonly object _gate = new();
        private readonly List<DeviceState> _devices = new();
        /// <summary>
        /// Holds the last value read successfully for each simulator variable, matched
        /// case-insensitively. GetSimVarValue returns it when a read fails, and Stop_NoLock clears
        /// it.
        /// </summary>
        private readonly Dictionary<string, double> _lastKnownValues = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guid.Empty means no profile is running; ReloadConfigurations returns early and
        /// StartForProfile skips its stop while it holds that value.
        /// </summary>
        private Guid _profileId = Guid.Empty;
        /// <summary>
        /// Maps "deviceId|switchGroup" to the chord kept pressed for a hold binding. It is read and
        /// removed outside _gate by OnInput and ReleaseAllHeldChords, so it must be a concurrent
        /// map.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _heldChords = new(StringComparer.OrdinalIgnoreCase);

        // Step-actions cycle position per binding.  Runtime-only: it never affects what
        // gets saved or round-tripped.
        private readonly Dictionary<string, int> _stepPositions = new(StringComparer.OrdinalIgnoreCase);

        private LogitechSwitchPanelRuntime()
        {
        }
        
        /// <summary>
        /// Held keys are released before the lock is taken. Moving to a different profile first
        /// stops the current one. Asking again for the same profile while panels are open does
        /// nothing. The same profile with no open panels runs the start again, so panels that
        /// failed or were absent can be picked up.
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            ReleaseAllHeldChords();
            
            lock (_gate)
            {
                try
                {
                    if (_profileId != profileId && _profileId != Guid.Empty)
                    {
                        Stop_NoLock();
                    }
                    
                    // A same-profile call reaches this check only when no stop has run; with zero
                    // devices it falls through and Start_NoLock enumerates again.
                    if (_profileId == profileId && _devices.Count > 0)
                    {
                        _logger?.LogVerbose(MODULE_ID, "LSRT-100", $"Already running for profile {profileId:D}");
                        return;
                    }
                    
                    Start_NoLock(profileId);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "LSRT-E100", "Error starting Logitech Switch Panel runtime", ex);
                    throw;
                }
            }
        }
        
        /// <summary>
        /// The caller must hold _gate. The profile id is set before enumeration, so it stays set
        /// even when no panel opens. A later StartForProfile for the same id then retries, because
        /// the device count is zero.
        /// </summary>
        private void Start_NoLock(Guid profileId)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "LSRT-200", $"Starting Logitech Switch Panel runtime for profile {profileId:D}");
                
                _profileId = profileId;
                
                var provider = new LogitechSwitchPanelProvider();
                var descriptors = provider.Enumerate().ToList();
                
                _logger?.LogVerbose(MODULE_ID, "LSRT-201", $"Found {descriptors.Count} Logitech Switch Panel devices");
                
                var store = new LogitechSwitchPanelBindingsStore();
                
                foreach (var descriptor in descriptors)
                {
                    // A panel not enabled in the store for this profile is never opened, so its
                    // inputs and LEDs stay untouched.
                    if (!store.IsDeviceEnabled(profileId, descriptor.Id))
                    {
                        _logger?.LogVerbose(MODULE_ID, "LSRT-202", $"Device {descriptor.DisplayName} not enabled for this profile");
                        continue;
                    }
                    
                    try
                    {
                        // A null result is only logged as a warning and the loop moves on; the
                        // panel is left out of _devices.
                        var device = provider.OpenDuplex(descriptor);
                        if (device == null)
                        {
                            _logger?.LogWarning(MODULE_ID, "LSRT-W200", $"Failed to open device: {descriptor.DisplayName}");
                            continue;
                        }
                        
                        // Bindings load before the handler is attached and the device is started,
                        // so the state is complete by the time it is added to _devices.
                        var deviceState = new DeviceState(device, descriptor.Id);
                        
                        LoadDeviceConfigs(store, profileId, deviceState);
                        
                        // If Start throws, the handler is detached and the device disposed before
                        // the rethrow. The catch below logs the error and the loop goes on, so one
                        // failing panel does not keep the others from opening.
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
                        
                        // OnInput finds panels by looking them up in this list; an event handled
                        // before this Add finds no state and is ignored.
                        _devices.Add(deviceState);
                        
                        _logger?.LogVerbose(MODULE_ID, "LSRT-203", 
                            $"Opened Logitech Switch Panel: {descriptor.DisplayName}, " +
                            $"loaded {deviceState.SwitchBindings.Count} switch bindings, {deviceState.LedBindings.Count} LED bindings");
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged per panel and not rethrown, so enumeration continues
                        // with the next descriptor.
                        _logger?.LogError(MODULE_ID, "LSRT-E200", $"Error opening device {descriptor.DisplayName}", ex);
                    }
                }
                
                // Gear subscriptions and the LED timer start only when at least one panel opened;
                // with none, no timer runs.
                if (_devices.Count > 0)
                {
                    SubscribeGearSimVars();
                    StartLedUpdates();
                }
                
                _logger?.LogVerbose(MODULE_ID, "LSRT-204", $"Logitech Switch Panel runtime started with {_devices.Count} device(s)");
            }
            catch (Exception ex)
            {
                // The error is rethrown to StartForProfile, which logs it again and rethrows.
                // Panels already added to _devices stay open.
                _logger?.LogError(MODULE_ID, "LSRT-E201", "Failed to start Logitech Switch Panel runtime", ex);
                throw;
            }
        }

        /// <summary>
        /// Copies stored bindings key by key into the device's existing dictionaries. These compare
        /// keys case-insensitively, so two stored keys that differ only in case leave just the last
        /// one. ReloadConfigurations clears them first; the initial load starts from empty
        /// dictionaries.
        /// </summary>
        private void LoadDeviceConfigs(LogitechSwitchPanelBindingsStore store, Guid profileId, DeviceState deviceState)
        {
            var switchBindings = store.GetAllSwitchBindings(profileId, deviceState.DeviceId);
            foreach (var kvp in switchBindings)
            {
                deviceState.SwitchBindings[kvp.Key] = kvp.Value;
            }

            var ledBindings = store.GetAllLedBindings(profileId, deviceState.DeviceId);
            foreach (var kvp in ledBindings)
            {
                deviceState.LedBindings[kvp.Key] = kvp.Value;
            }
        }
        
        /// <summary>
        /// The held chords are released twice. The second pass, after the lock, releases any chord
        /// an input handler recorded between the first pass and the lock being taken.
        /// </summary>
        public void Stop()
        {
            ReleaseAllHeldChords();
            
            lock (_gate)
            {
                Stop_NoLock();
            }
            
            ReleaseAllHeldChords();
        }
        
        /// <summary>
        /// The caller must hold _gate, and every error is logged, never rethrown. A timer callback
        /// already queued blocks on _gate and then finds an empty list. Held chords and step
        /// positions are not touched here.
        /// </summary>
        private void Stop_NoLock()
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "LSRT-300", "Stopping Logitech Switch Panel runtime");
                
                // Change(Infinite) stops further ticks before Dispose, and the field is nulled so
                // a later start creates a fresh timer.
                _ledUpdateTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _ledUpdateTimer?.Dispose();
                _ledUpdateTimer = null;

                // Each disposal is wrapped on its own, so one panel that throws does not leave the
                // rest open.
                foreach (var deviceState in _devices)
                {
                    try
                    {
                        deviceState.Device.Input -= OnInput;
                        deviceState.Device.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(MODULE_ID, "LSRT-W300", 
                            $"Error disposing device {deviceState.DeviceId}", ex);
                    }
                }
                
                _devices.Clear();
                _lastKnownValues.Clear();
                // Resetting the profile makes ReloadConfigurations a no-op and marks the runtime
                // as not running for the next StartForProfile.
                _profileId = Guid.Empty;
                
                _logger?.LogVerbose(MODULE_ID, "LSRT-301", "Logitech Switch Panel runtime stopped");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LSRT-E300", "Error stopping Logitech Switch Panel runtime", ex);
            }
        }
        
        /// <summary>
        /// Rereads bindings only for panels that are already open. It neither enumerates nor opens
        /// new panels, and it does not close panels the store has since disabled. Clear and reload
        /// happen under _gate, so an input lookup sees either the old set or the new one, never a
        /// partial mix.
        /// </summary>
        public void ReloadConfigurations()
        {
            lock (_gate)
            {
                if (_profileId == Guid.Empty)
                    return;
                
                var store = new LogitechSwitchPanelBindingsStore();
                
                // A store error while reading here escapes the lock and goes to the caller, and
                // later panels in the list are not reloaded.
                foreach (var deviceState in _devices)
                {
                    deviceState.SwitchBindings.Clear();
                    deviceState.LedBindings.Clear();
                    
                    LoadDeviceConfigs(store, _profileId, deviceState);
                    
                    _logger?.LogVerbose(MODULE_ID, "LSRT-400", 
                        $"Reloaded configs for {deviceState.DeviceId}: " +
                        $"{deviceState.SwitchBindings.Count} switch bindings, {deviceState.LedBindings.Count} LED bindings");
                }
            }
        }
        
        /// <summary>
        /// The sender must be an IDuplexDevice, and it is matched by reference against the open
        /// panels. The lock covers only the lookup; the action runs afterwards so a slow action
        /// cannot delay LED refresh or Stop. Any exception is logged and swallowed, so the device's
        /// event source never sees it.
        /// </summary>
        private void OnInput(object? sender, DeviceInputEvent e)
        {
            try
            {
                var device = sender as IDuplexDevice;
                if (device == null) return;
                
                DeviceState? deviceState = null;
                LogitechSwitchPanelBindingsStore.SwitchBinding binding = default!;
                var hasBinding = false;
                lock (_gate)
                {
                    // A panel removed by Stop is no longer in the list, so its late events end at
                    // the null check below.
                    deviceState = _devices.FirstOrDefault(d => d.Device == device);
                    hasBinding = deviceState != null && deviceState.SwitchBindings.TryGetValue(e.Control, out binding);
                }
                
                if (deviceState == null) return;

                // If the device layer gate rejects the event, nothing else happens: no activity is
                // noted and no held key is released. The key combines the current profile with the
                // device id.
                if (!DeviceLayerGate.ShouldProcessButtons(DeviceLayerStore.KeyFromProfileDevice(_profileId, deviceState.DeviceId)))
                    return;
                DeviceLayerGate.NotifyActivity(DeviceLayerStore.KeyFromProfileDevice(_profileId, deviceState.DeviceId));
                
                _logger?.LogVerbose(MODULE_ID, "LSRT-500", $"Input event: {e.Control} from {deviceState.DeviceId}");
                
                // Every position of one physical switch maps to the same group, so whichever
                // position arrives next finds the chord held by the previous one.
                var group = SwitchGroup(e.Control);
                // The release runs for every input in the group, even a position with no binding,
                // so moving the switch always lets go of the held key.
                if (_heldChords.TryRemove(deviceState.DeviceId + "|" + group, out var heldChord))
                {
                    try
                    {
                        KeyboardSender.ReleaseChord(heldChord);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(MODULE_ID, "LSRT-W502", $"Held key release failed: {ex.Message}");
                    }
                }
                
                // The hold path needs every one of these: the hold flag, the raw Keyboard type, a
                // non-empty chord, no sequence, no step actions, no conditionals, and a gate that
                // is absent or passes. Anything else goes to ExecuteBinding, which checks the gate
                // again.
                if (hasBinding)
                {
                    // Hold behaviour: keep the chord pressed until the next position
                    // of the same switch arrives.
                    if (binding.KeyboardHold &&
                        binding.ActionType == (int)ActionType.Keyboard &&
                        !string.IsNullOrEmpty(binding.KeyboardChord) &&
                        !binding.HasSequence && !binding.HasStepActions && !binding.HasConditionals &&
                        (binding.Gate == null || GlobalInputRuntime.PassesGate(binding.Gate, Guid.Empty, "Logitech switch panel")))
                    {
                        KeyboardSender.PressChord(binding.KeyboardChord);
                        // Recorded under _gate only while the panel is still open; a Stop that
                        // ran meanwhile has done its release pass, so the key is released here.
                        lock (_gate)
                        {
                            // The stored key is built the same way as the one removed above, so
                            // the next position of the same group releases this chord.
                            if (_devices.Contains(deviceState)) _heldChords[deviceState.DeviceId + "|" + group] = binding.KeyboardChord;
                            else KeyboardSender.ReleaseChord(binding.KeyboardChord);
                        }
                        _logger?.LogVerbose(MODULE_ID, "LSRT-513", $"Holding key {binding.KeyboardChord} while {e.Control}");
                    }
                    else
                    {
                        // Non-hold bindings fire once per input event; nothing stays pressed.
                        ExecuteBinding(binding);
                    }
                }
                else
                {
                    _logger?.LogVerbose(MODULE_ID, "LSRT-501", $"No binding found for {e.Control}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LSRT-E500", "Error processing input event", ex);
            }
        }

        /// <summary>
        /// Builds the group key. "Magneto_Left" and "Magneto_Both" both give "Magneto", and every
        /// "Gear_" control gives "Gear". "Landing_On" drops three characters and "Landing_Off"
        /// drops four, so both give "Landing". Any other name is its own group. Null or empty gives
        /// "", and all matching ignores case.
        /// </summary>
        private static string SwitchGroup(string control)
        {
            if (string.IsNullOrEmpty(control)) return "";
            if (control.StartsWith("Magneto_", StringComparison.OrdinalIgnoreCase))
                return "Magneto";
            if (control.StartsWith("Gear_", StringComparison.OrdinalIgnoreCase))
                return "Gear";
            if (control.EndsWith("_On", StringComparison.OrdinalIgnoreCase))
                return control[..^3];
            if (control.EndsWith("_Off", StringComparison.OrdinalIgnoreCase))
                return control.Substring(0, control.Length - 4);
            return control;
        }

        /// <summary>
        /// Takes a snapshot of the keys, because entries may be removed while it walks them.
        /// Release failures are swallowed, so one failing chord does not keep the rest pressed.
        /// </summary>
        private void ReleaseAllHeldChords()
        {
            // TryRemove so a key is released exactly once even if this races a
            // concurrent release-on-input.
            foreach (var key in _heldChords.Keys.ToList())
            {
                if (_heldChords.TryRemove(key, out var chord))
                {
                    try
                    {
                        KeyboardSender.ReleaseChord(chord);
                    }
                    catch
                    {
                    }
                }
            }
        }
        
        /// <summary>
        /// Also callable from elsewhere in the assembly. A failing gate stops everything.
        /// Exceptions from any branch are logged, not rethrown.
        /// </summary>
        internal void ExecuteBinding(LogitechSwitchPanelBindingsStore.SwitchBinding binding)
        {
            try
            {
                if (binding.Gate != null && !GlobalInputRuntime.PassesGate(binding.Gate, Guid.Empty, "Logitech switch panel"))
                    return;

                // Check for conditional operations first
                if (binding.HasConditionals)
                {
                    // Conditions are checked in list order. The first one whose chosen action,
                    // true or false, is present and not None runs, and dispatch ends. If none
                    // yields an action, control falls through to sequence, step and default. For
                    // example, a first condition that is false with no false-action is skipped,
                    // and a second true condition with a keyboard action sends that chord.
                    foreach (var cond in binding.Conditionals)
                    {
                        var match = EvaluateCondition(cond);
                        var actionType = match ? cond.ActionWhenTrue : cond.ActionWhenFalse;
                        
                        if (actionType != null && actionType.ActionType != Views.ControlBindings.ActionType.None)
                        {
                            ExecuteActionConfig(actionType);
                            return; // Only execute first matching condition
                        }
                    }
                }
                
                // Then check for sequence
                if (binding.HasSequence)
                {
                    // The sequence runs on a background task, so this returns before its steps
                    // finish, and OnInput is not blocked by delays.
                    ExecuteSequence(binding.Sequence);
                    return;
                }

                // Single-action save: run the one action it carries directly — it is
                // not a step cycle, not a sequence, not the switch's default action.
                if (IsSingleActionCarrier(binding))
                {
                    // This is checked before the step cycle, which would otherwise take a
                    // one-entry StepActions list and run it as a one-step cycle.
                    ExecuteSingleSpec(binding.StepActions[0]);
                    _logger?.LogVerbose(MODULE_ID, "LSRT-518", $"Executed {binding.StepActions[0].Kind}");
                    return;
                }

                // Then check for step actions
                if (binding.HasStepActions)
                {
                    // A carrier flag with two or more entries is not a single-action carrier and
                    // ends up here as a cycle.
                    ExecuteStep(binding);
                    return;
                }
                
                // Default: execute the binding's own action (keyboard, SimConnect, flag,
                // or a DCS command).
                ExecuteDefaultAction(binding);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LSRT-E510", "Error executing binding", ex);
            }
        }

        private void ExecuteDefaultAction(LogitechSwitchPanelBindingsStore.SwitchBinding binding)
        {
            // Uses the effective type, so a keyboard binding with no chord but an event name runs
            // as SimConnect. Each case silently does nothing when its required field is empty.
            var actionType = EffectiveActionType(binding);

            switch (actionType)
            {
                case ActionType.Keyboard:
                    if (!string.IsNullOrEmpty(binding.KeyboardChord))
                    {
                        KeyboardSender.SendChord(binding.KeyboardChord);
                        _logger?.LogVerbose(MODULE_ID, "LSRT-510", $"Sent keyboard chord: {binding.KeyboardChord}");
                    }
                    break;

                case ActionType.SimConnect:
                    if (!string.IsNullOrEmpty(binding.EventName))
                    {
                        ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                        {
                            Kind = ButtonBindingStore.ActionKind.SimConnect,
                            SimEvent = binding.EventName,
                            SimData = binding.SimData
                        });
                        _logger?.LogVerbose(MODULE_ID, "LSRT-511", $"Executed SimConnect event: {binding.EventName}");
                    }
                    break;

                // SimVar builds the same SimConnect ActionSpec as the SimConnect case; only the
                // log text differs.
                case ActionType.SimVar:
                    if (!string.IsNullOrEmpty(binding.EventName))
                    {
                        ActionExecutor.Execute(new ButtonBindingStore.ActionSpec
                        {
                            Kind = ButtonBindingStore.ActionKind.SimConnect,
                            SimEvent = binding.EventName,
                            SimData = binding.SimData
                        });
                        _logger?.LogVerbose(MODULE_ID, "LSRT-512", $"Executed SimVar event: {binding.EventName}");
                    }
                    break;

                case ActionType.XPlaneCommand:
                    if (!string.IsNullOrEmpty(binding.EventName))
                    {
                        Services.XPlane.XPlaneService.SendCommand(binding.EventName);
                        _logger?.LogVerbose(MODULE_ID, "LSRT-513", $"Sent X-Plane command: {binding.EventName}");
                    }
                    break;

                case ActionType.XPlaneDataRef:
                    // A DataRef write needs both a name and a SimData value; the double is
                    // narrowed to float for the X-Plane call.
                    if (!string.IsNullOrEmpty(binding.EventName) && binding.SimData.HasValue)
                    {
                        Services.XPlane.XPlaneService.SendDataRef(binding.EventName, (float)binding.SimData.Value);
                        _logger?.LogVerbose(MODULE_ID, "LSRT-514", $"Set X-Plane DataRef: {binding.EventName}");
                    }
                    break;

                // Goes through ExecuteSingleSpec rather than ActionExecutor directly, so a pulsed
                // command can get its delayed release.
                case ActionType.DcsCommand:
                    if (!string.IsNullOrEmpty(binding.EventName))
                    {
                        ExecuteSingleSpec(new ButtonBindingStore.ActionSpec
                        {
                            Kind = ButtonBindingStore.ActionKind.DcsCommand,
                            SimEvent = binding.EventName,
                            SimData = binding.SimData
                        });
                        _logger?.LogVerbose(MODULE_ID, "LSRT-519", $"Executed DCS command: {binding.EventName}");
                    }
                    break;

                case ActionType.SetFlag:
                    if (!string.IsNullOrEmpty(binding.FlagName))
                    {
                        // If FlagRuntimeService.Instance is null, the flag call is skipped and
                        // only the log line is written.
                        FlagRuntimeService.Instance?.SetFlagState(binding.FlagName, true);
                        _logger?.LogVerbose(MODULE_ID, "LSRT-515", $"Set flag: {binding.FlagName}");
                    }
                    break;

                case ActionType.ClearFlag:
                    if (!string.IsNullOrEmpty(binding.FlagName))
                    {
                        FlagRuntimeService.Instance?.SetFlagState(binding.FlagName, false);
                        _logger?.LogVerbose(MODULE_ID, "LSRT-516", $"Cleared flag: {binding.FlagName}");
                    }
                    break;

                case ActionType.ToggleFlag:
                    if (!string.IsNullOrEmpty(binding.FlagName))
                    {
                        FlagRuntimeService.Instance?.ToggleFlag(binding.FlagName);
                        _logger?.LogVerbose(MODULE_ID, "LSRT-517", $"Toggled flag: {binding.FlagName}");
                    }
                    break;

                // None, and any type with no case above, reaches here and only logs.
                default:
                    _logger?.LogVerbose(MODULE_ID, "LSRT-520",
                        $"Nothing to run for action type {binding.ActionType}; open the switch and save it again");
                    break;
            }
        }

        /// <summary>
        /// A keyboard-type binding with no chord that still carries SimConnect data is
        /// really a SimConnect action; unknown action types come back as None.
        /// </summary>
        internal static ActionType EffectiveActionType(LogitechSwitchPanelBindingsStore.SwitchBinding b)
        {
            // Example: ActionType Keyboard, KeyboardChord empty, EventName set gives SimConnect,
            // so ExecuteDefaultAction runs the event instead of doing nothing.
            if (b.ActionType == (int)ActionType.Keyboard
                && string.IsNullOrEmpty(b.KeyboardChord)
                && !string.IsNullOrEmpty(b.EventName))
                return ActionType.SimConnect;

            if (b.ActionType == (int)ActionType.SetFlag
                && string.IsNullOrEmpty(b.EventName) && !string.IsNullOrEmpty(b.FlagName))
                return ActionType.SetFlag;

            // A stored integer with no matching enum member becomes None, which
            // ExecuteDefaultAction only logs and HasFlatAction treats as false.
            return Enum.IsDefined(typeof(ActionType), b.ActionType) ? (ActionType)b.ActionType : ActionType.None;
        }
        
        /// <summary>True when the switch's own flat action is something other than None.</summary>
        internal static bool HasFlatAction(LogitechSwitchPanelBindingsStore.SwitchBinding b)
        {
            // Only the field the effective type uses counts. A SetFlag binding with an EventName
            // but no FlagName is false, and a chordless keyboard binding with an EventName is true
            // through the SimConnect case.
            switch (EffectiveActionType(b))
            {
                case ActionType.Keyboard:
                    return !string.IsNullOrEmpty(b.KeyboardChord);
                case ActionType.SimConnect:
                case ActionType.SimVar:
                case ActionType.XPlaneCommand:
                case ActionType.XPlaneDataRef:
                case ActionType.DcsCommand:
                    return !string.IsNullOrEmpty(b.EventName);
                case ActionType.SetFlag:
                case ActionType.ClearFlag:
                case ActionType.ToggleFlag:
                    return !string.IsNullOrEmpty(b.FlagName);
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// True when a save carries exactly one action of any kind in the step card.
        /// Dispatch must run that one action rather than drop it.
        /// </summary>
        internal static bool IsSingleActionCarrier(LogitechSwitchPanelBindingsStore.SwitchBinding b)
        {
            // The carrier flag is not enough on its own; the binding also needs no sequence and
            // exactly one non-null entry. Zero or two entries fail the test.
            return b.SingleActionCarrier
                && !b.HasSequence
                && b.StepActions != null
                && b.StepActions.Count == 1
                && b.StepActions[0] != null;
        }

        /// <summary>
        /// Runs the action at once, and for a qualifying DCS command schedules its release. The
        /// method does not wait for that release.
        /// </summary>
        private static void ExecuteSingleSpec(ButtonBindingStore.ActionSpec spec)
        {
            ActionExecutor.Execute(spec);

            // Pulsed DCS commands latch on key-down — hold ~150 ms then release.
            if (spec.Kind == ButtonBindingStore.ActionKind.DcsCommand && spec.DcsPulse && !spec.DcsSimTimedHold &&
                ActionExecutor.IsDcsSequenceTap(spec))
            {
                var commandId = spec.SimEvent;
                // The command id is copied into a local before scheduling, and the continuation
                // runs on the thread pool about 150 ms later.
                Task.Delay(150).ContinueWith(_ => ActionExecutor.TrySendDcsRelease(commandId), TaskScheduler.Default);
            }
        }

        /// <summary>
        /// All steps run in order on one thread-pool task, using blocking sleeps. Each step waits
        /// its DelayMs first. A Pause step, or one with a null action, contributes only that delay.
        /// </summary>
        private void ExecuteSequence(List<ButtonBindingStore.SequenceStep> steps)
        {
            _logger?.LogVerbose(MODULE_ID, "LSRT-520", $"Executing sequence with {steps.Count} steps");
            
            Task.Run(() =>
            {
                foreach (var step in steps)
                {
                    // With a DelayMs of 0 or less the step runs at once, straight after the
                    // previous one.
                    if (step.DelayMs > 0)
                    {
                        Thread.Sleep(step.DelayMs);
                    }
                    
                    if (step.Action != null && step.Action.Kind != ButtonBindingStore.ActionKind.Pause)
                    {
                        // Held vJoy steps are pressed, kept for HoldMs and released within this
                        // step, so the next step starts only after the release.
                        if (ActionExecutor.IsHeldVJoyStep(step.Action, step.HoldMs))
                        {
                            ActionExecutor.PressHeldVJoyStep(step.Action);
                            Thread.Sleep(step.HoldMs);
                            ActionExecutor.ReleaseHeldVJoyStep(step.Action);
                        }
                        else if (step.HoldMs > 0 && step.Action.Kind == ButtonBindingStore.ActionKind.Keyboard &&
                                 !string.IsNullOrWhiteSpace(step.Action.KeyboardChord) &&
                                 (step.Action.ConditionalActions == null || step.Action.ConditionalActions.Count == 0))
                        {
                            // Hold-type key step: press the chord, run any chained
                            // actions, hold for HoldMs, then release.
                            KeyboardSender.PressChord(step.Action.KeyboardChord);
                            try
                            {
                                ActionExecutor.ExecuteChainOnly(step.Action);
                                // The hold is capped at 60000 ms, so a HoldMs of 90000 holds for
                                // 60 s. The finally block releases the chord even if a chained
                                // action throws.
                                Thread.Sleep(Math.Min(step.HoldMs, 60000));
                            }
                            finally
                            {
                                try { KeyboardSender.ReleaseChord(step.Action.KeyboardChord); } catch { }
                            }
                        }
                        else
                        {
                            ActionExecutor.Execute(step.Action);

                            // A pulsed DCS command is released after HoldMs when one is set,
                            // otherwise after 150 ms, but only if it counts as a sequence tap. A
                            // non-tap with no HoldMs gets no release here.
                            if (step.Action.Kind == ButtonBindingStore.ActionKind.DcsCommand && step.Action.DcsPulse &&
                                (step.HoldMs > 0 || ActionExecutor.IsDcsSequenceTap(step.Action)))
                            {
                                Thread.Sleep(step.HoldMs > 0 ? step.HoldMs : 150);
                                ActionExecutor.TrySendDcsRelease(step.Action.SimEvent);
                            }
                        }
                    }
                }
            });
        }
        
        /// <summary>
        /// Each press runs the current entry, then advances the position modulo the count. With
        /// three entries, presses run 0, 1, 2, 0, and so on. An empty or null list does nothing.
        /// </summary>
        private void ExecuteStep(LogitechSwitchPanelBindingsStore.SwitchBinding binding)
        {
            if (binding.StepActions == null || binding.StepActions.Count == 0)
                return;
            
            // The key comes from RuntimeHelpers.GetHashCode, an identity-based hash, so the
            // position follows the binding instance, not its contents.
            var stepKey = RuntimeHelpers.GetHashCode(binding).ToString();
            
            int position;
            lock (_stepPositions)
            {
                if (!_stepPositions.TryGetValue(stepKey, out position))
                {
                    position = 0;
                }
            }
            
            // An exception from the action skips the advance below, so the same step is tried on
            // the next press.
            ActionExecutor.Execute(binding.StepActions[position]);
            
            _logger?.LogVerbose(MODULE_ID, "LSRT-525", 
                $"Executed step {position + 1}/{binding.StepActions.Count}");
            
            lock (_stepPositions)
            {
                // The modulo wraps the last position to 0. With a count of 4, position 3 becomes
                // (3 + 1) % 4 = 0.
                _stepPositions[stepKey] = (position + 1) % binding.StepActions.Count;
            }
        }
        
        /// <summary>
        /// Any unknown condition type, operator or button state counts as false, and so does any
        /// thrown exception, which is logged.
        /// </summary>
        private bool EvaluateCondition(Views.ControlBindings.ConditionalOperationVm cond)
        {
            try
            {
                // A flag is true only when the service exists and reports true. LVar and SimVar
                // read the value in "Number" units and need cond.Value to parse. Equality uses a
                // 0.001 tolerance, so 1.0005 against "1" is equal and 1.002 is not. ButtonState
                // needs both the device id and the index.
                return cond.ConditionType switch
                {
                    "Flag" => FlagRuntimeService.Instance?.GetFlagState(cond.FlagName ?? "") == true,
                    "LVar" or "SimVar" =>
                        SimConnect.SimConnectService.Instance?.SimVarReader is { } reader
                        && !string.IsNullOrEmpty(cond.VariableName)
                        && reader.TryGetValue(cond.VariableName, "Number", out var value)
                        && double.TryParse(cond.Value, out var targetValue)
                        && cond.Operator switch
                        {
                            "==" or "=" => Math.Abs(value - targetValue) < 0.001,
                            "!=" or "<>" => Math.Abs(value - targetValue) >= 0.001,
                            ">" => value > targetValue,
                            ">=" => value >= targetValue,
                            "<" => value < targetValue,
                            "<=" => value <= targetValue,
                            _ => false
                        },
                    "ButtonState" when cond.ButtonDeviceId.HasValue && cond.ButtonIndex.HasValue => 
                        cond.ButtonState switch
                        {
                            "Held" => GlobalInputRuntime.Instance.IsHeld(cond.ButtonDeviceId, cond.ButtonIndex.Value),
                            "Not Held" or "Released" => !GlobalInputRuntime.Instance.IsHeld(cond.ButtonDeviceId, cond.ButtonIndex.Value),
                            _ => false
                        },
                    _ => false
                };
            }
            catch (Exception ex)
            {
                // Returning false makes ExecuteBinding use this condition's false-action instead.
                _logger?.LogWarning(MODULE_ID, "LSRT-W530", $"Condition eval error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Types without a case here, None and SimVar among them, do nothing. Unlike
        /// ExecuteDefaultAction, the raw ActionType is used with no effective-type mapping.
        /// </summary>
        private void ExecuteActionConfig(Views.ControlBindings.ActionConfig action)
        {
            switch (action.ActionType)
            {
                case Views.ControlBindings.ActionType.Keyboard:
                    if (!string.IsNullOrEmpty(action.KeyboardChord))
                        KeyboardSender.SendChord(action.KeyboardChord);
                    break;
                case Views.ControlBindings.ActionType.SimConnect:
                    // A missing SimData is sent as 0 for SimConnect, while the DataRef case below
                    // requires a value.
                    if (!string.IsNullOrEmpty(action.SimEvent))
                        ActionExecutor.Execute(new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = action.SimEvent, SimData = action.SimData ?? 0 });
                    break;
                case Views.ControlBindings.ActionType.XPlaneCommand:
                    if (!string.IsNullOrEmpty(action.SimEvent))
                        Services.XPlane.XPlaneService.SendCommand(action.SimEvent);
                    break;
                case Views.ControlBindings.ActionType.XPlaneDataRef:
                    if (!string.IsNullOrEmpty(action.SimEvent) && action.SimData.HasValue)
                        Services.XPlane.XPlaneService.SendDataRef(action.SimEvent, (float)action.SimData.Value);
                    break;
                case Views.ControlBindings.ActionType.SetFlag:
                    if (!string.IsNullOrEmpty(action.FlagName))
                        FlagRuntimeService.Instance?.SetFlagState(action.FlagName, true);
                    break;
                case Views.ControlBindings.ActionType.ClearFlag:
                    if (!string.IsNullOrEmpty(action.FlagName))
                        FlagRuntimeService.Instance?.SetFlagState(action.FlagName, false);
                    break;
                case Views.ControlBindings.ActionType.ToggleFlag:
                    if (!string.IsNullOrEmpty(action.FlagName))
                        FlagRuntimeService.Instance?.ToggleFlag(action.FlagName);
                    break;
                case Views.ControlBindings.ActionType.DcsCommand:
                    if (!string.IsNullOrEmpty(action.SimEvent))
                        ExecuteSingleSpec(new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.DcsCommand, SimEvent = action.SimEvent, SimData = action.SimData, DcsPulse = action.DcsPulse, DcsSimTimedHold = action.DcsSimTimedHold });
                    break;
                case Views.ControlBindings.ActionType.HcVariable:
                    // Variable set / increment / decrement, same ActionSpec a
                    // sequence step uses.
                    if (!string.IsNullOrWhiteSpace(action.HcVarName))
                    {
                        // HcVarAction 1 increments, 2 decrements, and any other value sets. A
                        // missing or unparsable value becomes 0, and min and max stay null. For
                        // example, action 2 with value "0.5" builds a DecrementHcVar spec carrying
                        // 0.5.
                        var spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind = action.HcVarAction switch
                            {
                                1 => ButtonBindingStore.ActionKind.IncrementHcVar,
                                2 => ButtonBindingStore.ActionKind.DecrementHcVar,
                                _ => ButtonBindingStore.ActionKind.SetHcVar,
                            },
                            HcVarName = action.HcVarName,
                            HcVarValue = ParseNullableDouble(action.HcVarValue) ?? 0,
                            HcVarMin = ParseNullableDouble(action.HcVarMin),
                            HcVarMax = ParseNullableDouble(action.HcVarMax),
                        };
                        ActionExecutor.Execute(spec);
                    }
                    break;
            }
        }
        // ── LED management ───────────────────────────────────────────

        private void StartLedUpdates()
        {
            // A due time of 0 makes the first refresh start at once on the thread pool, with a
            // tick every 100 ms after that.
            _ledUpdateTimer = new Timer(UpdateLeds, null, 0, 100);
        }

        /// <summary>
        /// Subscribes to the three gear positions that the default gear display reads. The returned
        /// tasks are not awaited, so only errors thrown synchronously reach this catch. With no
        /// reader, it logs and returns; the LED values then fall back to the cache or 0.
        /// </summary>
        private void SubscribeGearSimVars()
        {
            try
            {
                var reader = SimConnect.SimConnectService.Instance?.SimVarReader;
                if (reader == null)
                {
                    _logger?.LogWarning(MODULE_ID, "LSRT-W320", "SimVarReader not available for gear LED subscriptions");
                    return;
                }

                reader.SubscribeAsync("GEAR CENTER POSITION", "Percent Over 100");
                reader.SubscribeAsync("GEAR LEFT POSITION", "Percent Over 100");
                reader.SubscribeAsync("GEAR RIGHT POSITION", "Percent Over 100");

                _logger?.LogVerbose(MODULE_ID, "LSRT-321", "Subscribed to gear position SimVars for LED updates");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LSRT-E320", "Failed to subscribe to gear SimVars", ex);
            }
        }

        /// <summary>
        /// The whole pass runs under _gate, so _devices and the _lastKnownValues cache used by
        /// GetSimVarValue are never touched by two ticks at once. Per-device errors are caught in
        /// UpdateDeviceLeds, so one panel failing does not stop the others.
        /// </summary>
        private void UpdateLeds(object? state)
        {
            try
            {
                lock (_gate)
                {
                    foreach (var deviceState in _devices)
                    {
                        UpdateDeviceLeds(deviceState);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LSRT-E600", "Error updating LEDs", ex);
            }
        }

        /// <summary>
        /// A device that is not the concrete panel type gets no LED updates at all.
        /// </summary>
        private void UpdateDeviceLeds(DeviceState deviceState)
        {
            var device = deviceState.TypedDevice;
            if (device == null) return;

            try
            {
                // A panel with no LED bindings shows the default gear display. Once any LED
                // binding exists, only the configured LEDs are driven.
                if (deviceState.LedBindings.Count == 0)
                {
                    UpdateDefaultGearLeds(device);
                    return;
                }

                foreach (var kvp in deviceState.LedBindings)
                {
                    var ledKey = kvp.Key;
                    var ledBinding = kvp.Value;

                    if (string.IsNullOrEmpty(ledBinding.SimVarName)) continue;

                    // A binding with no unit reads the variable as "Bool".
                    var simVarValue = GetSimVarValue(ledBinding.SimVarName, ledBinding.SimVarUnit ?? "Bool");
                    var color = DetermineColor(simVarValue, ledBinding);

                    device.SetGearLed(ledKey, color);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LSRT-E610", $"Error updating LEDs for {deviceState.DeviceId}", ex);
            }
        }

        /// <summary>
        /// The center, left and right gear positions drive the "N", "L" and "R" LEDs.
        /// </summary>
        private void UpdateDefaultGearLeds(LogitechSwitchPanelDevice device)
        {
            try
            {
                var nCenter = GetSimVarValue("GEAR CENTER POSITION", "Percent Over 100");
                var nLeft = GetSimVarValue("GEAR LEFT POSITION", "Percent Over 100");
                var nRight = GetSimVarValue("GEAR RIGHT POSITION", "Percent Over 100");

                device.SetGearLed("N", GetGearColor(nCenter));
                device.SetGearLed("L", GetGearColor(nLeft));
                device.SetGearLed("R", GetGearColor(nRight));
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "LSRT-E620", "Error updating default gear LEDs", ex);
            }
        }

        /// <summary>
        /// At 0.99 or above the color is GREEN, at 0.01 or below it is OFF, and anything between is
        /// RED. So 1.0 gives GREEN, 0.5 gives RED and 0.0 gives OFF.
        /// </summary>
        private string GetGearColor(double position)
        {
            if (position >= 0.99) return "GREEN";
            if (position <= 0.01) return "OFF";
            return "RED";
        }

        /// <summary>
        /// The green threshold is tested first, so it wins whenever both thresholds are met. With
        /// Green 0.9 and Red 0.1, 0.95 is GREEN, 0.5 is RED and 0.05 is OFF.
        /// </summary>
        private string DetermineColor(double value, LogitechSwitchPanelBindingsStore.LedBinding binding)
        {
            // Inversion maps v to 1 - v before the thresholds, so with the same thresholds an
            // inverted 0.95 becomes 0.05 and shows OFF.
            if (binding.InvertLogic) value = 1.0 - value;

            if (value >= binding.GreenThreshold) return "GREEN";
            if (value >= binding.RedThreshold) return "RED";
            return "OFF";
        }

        /// <summary>
        /// A failed read or an exception returns the last known value for that name, or 0.0 if none
        /// was ever read. Before the first good reading, gear LEDs show OFF and threshold LEDs see
        /// 0.
        /// </summary>
        private double GetSimVarValue(string simVarName, string unit)
        {
            try
            {
                var reader = SimConnect.SimConnectService.Instance?.SimVarReader;
                if (reader != null && reader.TryGetValue(simVarName, unit, out var value))
                {
                    // The cache is written under _gate, because this method is reached only from
                    // the locked LED pass.
                    _lastKnownValues[simVarName] = value;
                    return value;
                }

                return _lastKnownValues.TryGetValue(simVarName, out var lastValue) ? lastValue : 0.0;
            }
            catch
            {
                return _lastKnownValues.TryGetValue(simVarName, out var lastValue) ? lastValue : 0.0;
            }
        }
        
        /// <summary>
        /// Runs the same release and stop as Stop. A later StartForProfile can still reopen panels
        /// on the same instance.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Pairs one open panel with its id and its switch and LED bindings. Keys are matched
        /// ignoring case, so "Gear_Up" and "GEAR_UP" find the same binding.
        /// </summary>
        private sealed class DeviceState
        {
            public IDuplexDevice Device { get; }
            /// <summary>
            /// Null for any device that is not the concrete panel type; UpdateDeviceLeds then skips
            /// it.
            /// </summary>
            public LogitechSwitchPanelDevice? TypedDevice => Device as LogitechSwitchPanelDevice;
            public string DeviceId { get; }
            public Dictionary<string, LogitechSwitchPanelBindingsStore.SwitchBinding> SwitchBindings { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, LogitechSwitchPanelBindingsStore.LedBinding> LedBindings { get; } = new(StringComparer.OrdinalIgnoreCase);
            
            public DeviceState(IDuplexDevice device, string deviceId)
            {
                Device = device;
                DeviceId = deviceId;
            }
        }

        /// <summary>
        /// Parses with invariant culture and Float style. "1.5" gives 1.5. "1,5" gives null,
        /// because thousands separators are not allowed. Null, empty or whitespace-only input also
        /// gives null.
        /// </summary>
        internal static double? ParseNullableDouble(string? s) { if (string.IsNullOrWhiteSpace(s)) return null; return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : (double?)null; }
    }
}
