using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.Keyboard;
using HangarControl.Services.ControlBindings;
using HangarControl.Diagnostics.Interfaces;
using ButtonBinding = HangarControl.Services.ControlBindings.ButtonBindingStore.ButtonBinding;
using ActionKind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind;

namespace HangarControl.Services.Keyboard
{
    /// <summary>
    /// Singleton that owns the open keyboards for one profile at a time. StartForProfile,
    /// SwitchProfile and Stop serialise on _gate. Key events arrive through OnInput and the
    /// per-device isBlocked predicate, and neither of these takes _gate.
    /// </summary>
    public sealed class KeyboardRuntime : IDisposable
    {
        private const string MODULE_ID = nameof(KeyboardRuntime);

        // Static logger reference
        private static readonly ILogService? _logger = App.Logger;

        /// <summary>When true, keyboard binding keys are ignored while Microsoft Flight Simulator is not the active window.</summary>
        public static volatile bool OnlyWhenSimInFront;

        public static KeyboardRuntime Instance { get; } = new KeyboardRuntime();

        private readonly KeyboardProvider _provider = new KeyboardProvider();
        private readonly DeviceStore _deviceStore = new DeviceStore();
        private readonly ButtonBindingStore _buttonStore = new ButtonBindingStore();
        private readonly object _gate = new object();
        private Guid _profileId = Guid.Empty;
        private List<IInputDevice> _open = new();
        private Dictionary<Guid, Dictionary<int, ButtonBinding>> _bindingsByDevice = new();

        // Track which VirtualKeys are currently held (for release detection)
        private readonly HashSet<(Guid deviceId, int vk)> _heldKeys = new();

        // Keys whose Down event was accepted. A release is only processed for these.
        private readonly HashSet<(Guid deviceId, int vk)> _acceptedKeys = new();

        // Per-device layer gate. When a device belongs to an explicit non-active child layer, its key events
        // are ignored; absent/base-layer devices stay on the normal path (gate open).
        private readonly ConcurrentDictionary<Guid, bool> _gateOpen = new();

        private KeyboardRuntime() { }

        /// <summary>
        /// Start keyboard runtime for the specified profile.
        /// Opens all active keyboard devices and loads their key bindings.
        /// </summary>
        /// <param name="profileId">Profile ID (use Guid.Empty for default profile)</param>
        public void StartForProfile(Guid profileId)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "KBRT-100", $"Starting keyboard runtime for profile {profileId}");

                // The lock is held across both the stop and the reopen, so a concurrent Stop or
                // profile switch cannot interleave with opening devices.
                lock (_gate)
                {
                    // Stop any existing devices
                    Stop_NoLock();

                    // LoadButtonBindingsForDevice reads _profileId and must see the new value.
                    _profileId = profileId;

                    // Re-check SimInFront gate setting at profile start
                    try
                    {
                        var settingsStore = new SettingsStore();
                        var uiSettings = settingsStore.LoadUiSettings();
                        // This is a static volatile field. The hook predicate and OnInput read it
                        // without a lock. If loading fails, the previous value is kept.
                        OnlyWhenSimInFront = uiSettings.KeyboardOnlyWhenSimInFront;
                    }
                    catch
                    {
                        // Use default if settings load fails
                    }

                    // Load saved devices for this profile
                    var savedDevices = _deviceStore.Load(profileId)
                        .Where(d => d.IsActive &&
                               (d.DisplayName.Contains("Keyboard", StringComparison.OrdinalIgnoreCase) ||
                                d.DisplayName.Contains("HID Keyboard", StringComparison.OrdinalIgnoreCase)))
                        .ToList();

                    _logger?.LogVerbose(MODULE_ID, "KBRT-101", $"Found {savedDevices.Count} active keyboard(s) in profile");

                    // Enumerate physical devices
                    var physicalDevices = _provider.Enumerate().ToList();
                    _logger?.LogVerbose(MODULE_ID, "KBRT-102", $"Found {physicalDevices.Count} physical keyboard device(s)");

                    // Generate GUIDs for detected devices to match against saved devices
                    var detectedDevicesWithGuids = physicalDevices.Select(d => new
                    {
                        Device = d,
                        Guid = GenerateGuidFromString(d.Id)
                    }).ToList();

                    var openedCount = 0;

                    // For each saved device, find matching physical device and open it
                    foreach (var savedDevice in savedDevices)
                    {
                        // Find the physical device that matches this saved device ID
                        var matchingPhysical = detectedDevicesWithGuids.FirstOrDefault(d => d.Guid == savedDevice.Id);
                        if (matchingPhysical == null)
                        {
                            _logger?.LogWarning(MODULE_ID, "KBRT-W201", $"Keyboard device not found: {savedDevice.DisplayName}");
                            continue;
                        }

                        var descriptor = matchingPhysical.Device;
                        if (!descriptor.Capabilities.HasFlag(DeviceCapabilities.Input))
                        {
                            _logger?.LogWarning(MODULE_ID, "KBRT-W202", $"Keyboard device does not have input capability: {descriptor.DisplayName}");
                            continue;
                        }

                        // Load button bindings for this device
                        var bindings = LoadButtonBindingsForDevice(savedDevice.Id);

                        // Compute the per-device block set before the device is opened.
                        var blockKeys = BuildBlockSet(bindings);

                        // Open the device.
                        // A bound key is only blocked while its layer is active and, when required,
                        // while the sim is in front.
                        var gateDeviceId = savedDevice.Id;
                        // The predicate is called for every key on this device. It captures
                        // blockKeys and the device Id, and it reads _gateOpen and
                        // OnlyWhenSimInFront live. Keys outside blockKeys always pass through to
                        // other software.
                        var device = _provider.OpenInput(descriptor, isBlocked: vk =>
                        {
                            if (!blockKeys.Contains(vk)) return false;
                            // Layer gate: a device owned by an inactive child layer must not consume its
                            // bound keys. Devices the gate doesn't know (absent or base layer) stay blocked.
                            return (!_gateOpen.TryGetValue(gateDeviceId, out var layerOpen) || layerOpen)
                                && (!OnlyWhenSimInFront || SimForeground.IsSimInFront());
                        });
                        if (device == null)
                        {
                            _logger?.LogWarning(MODULE_ID, "KBRT-W203", $"Failed to open keyboard device: {descriptor.DisplayName}");
                            continue;
                        }

                        // Bindings are registered only after OpenInput succeeds. A device that
                        // failed to open never receives events.
                        lock (_bindingsByDevice) { _bindingsByDevice[savedDevice.Id] = bindings; }
                        device.Input += (_, evt) => OnInput(savedDevice.Id, evt);

                        try
                        {
                            device.Start();
                            _open.Add(device);
                            openedCount++;
                            _logger?.LogVerbose(MODULE_ID, "KBRT-202", $"Opened keyboard device: {descriptor.DisplayName} with {bindings.Count} binding(s)");
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(MODULE_ID, "KBRT-E201", $"Error starting keyboard device: {descriptor.DisplayName}", ex);
                            // A device that fails to start is disposed and never added to _open,
                            // so Stop_NoLock will not touch it.
                            device.Dispose();
                        }
                    }

                    _logger?.LogVerbose(MODULE_ID, "KBRT-103", $"Keyboard runtime started with {openedCount} device(s)");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "KBRT-E100", "Failed to start keyboard runtime", ex);
                // The exception is rethrown to the caller. Devices opened before the failure stay
                // in _open until the next stop.
                throw;
            }
        }

        /// <summary>
        /// Switch bindings on the fly when the user changes profiles.
        /// Keyboard device opening depends on profile, so StartForProfile is the right call.
        /// </summary>
        /// <param name="profileId">New profile ID</param>
        public void SwitchProfile(Guid profileId)
        {
            StartForProfile(profileId);
        }

        /// <summary>
        /// Stop keyboard runtime and close all devices.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                Stop_NoLock();
            }
        }

        /// <summary>
        /// The caller must hold _gate. A failure on one device is logged, and the remaining devices
        /// are still stopped.
        /// </summary>
        private void Stop_NoLock()
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "KBRT-300", $"Stopping keyboard runtime ({_open.Count} device(s))");

                foreach (var device in _open)
                {
                    try
                    {
                        device.Stop();
                        device.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(MODULE_ID, "KBRT-W301", "Error stopping keyboard device", ex);
                    }
                }

                _open.Clear();
                lock (_bindingsByDevice) { _bindingsByDevice.Clear(); }
                // Clearing here means devices opened next start with no recorded layer state, so
                // their bound keys stay blocked.
                _gateOpen.Clear();
                // Held and accepted keys from the previous devices are dropped, so a late Up from
                // them cannot pass the release check.
                lock (_heldKeys) { _heldKeys.Clear(); }
                lock (_acceptedKeys) { _acceptedKeys.Clear(); }

                // Clear profile tracking
                _profileId = Guid.Empty;

                _logger?.LogVerbose(MODULE_ID, "KBRT-301", "Keyboard runtime stopped");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "KBRT-E300", "Error during keyboard runtime stop", ex);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Any exception is logged and swallowed, so a bad event never propagates back into the
        /// device's input callback.
        /// </summary>
        private void OnInput(Guid deviceId, DeviceInputEvent evt)
        {
            try
            {
                // Only handle key events (kind=Button with Key_* control path)
                if (evt.Kind != "Button")
                    return;

                // Per-layer gate: keys bound on an inactive child layer must not trigger while it's off.
                var scopedId = ScopedIds.ForDevice(_profileId, deviceId);
                var deviceKey = DeviceLayerStore.KeyFromScopedId(scopedId);
                var gateOpen = DeviceLayerGate.ShouldProcessButtons(deviceKey);
                // This is the value the isBlocked predicate reads. It is refreshed on every Button
                // event before any other filtering.
                _gateOpen[deviceId] = gateOpen;
                // When the layer is off, presses are dropped but releases continue. A key pressed
                // while the layer was on still releases and is removed from _acceptedKeys and
                // _heldKeys.
                if (!gateOpen && evt.Value > 0.5) return;   // gated: ignore presses (releases harmless)
                if (gateOpen) DeviceLayerGate.NotifyActivity(deviceKey); // layer button we handle = activity

                // Extract key code from control path (Key_XX)
                if (!evt.Control.StartsWith("Key_", StringComparison.OrdinalIgnoreCase))
                    return;

                // Four characters, matching the length of "Key_".
                var keyCodeStr = evt.Control.Substring(4); // Remove "Key_" prefix

                // Parse key code - it should be the character code for alphanumeric keys
                if (!int.TryParse(keyCodeStr, out int keyCode))
                {
                    // Try to parse as character
                    if (keyCodeStr.Length == 1)
                    {
                        // A single-character control is upper-cased, so "Key_a" and "Key_A" both
                        // become 65. Numeric controls such as "Key_65" are used as they are.
                        keyCode = char.ToUpperInvariant(keyCodeStr[0]);
                    }
                    else
                    {
                        _logger?.LogVerbose(MODULE_ID, "KBRT-404", $"Unrecognized keyboard control: {evt.Control}");
                        return;
                    }
                }

                _logger?.LogVerbose(MODULE_ID, "KBRT-400", $"Key event: KeyCode={keyCode} Value={evt.Value} (Device: {deviceId})");

                var isDown = evt.Value > 0.5;

                // Sim-foreground gate with a balanced accepted-set: a Down is accepted only while the
                // sim is in front (or the setting is off), and an Up is accepted only when the matching
                // Down was accepted.
                bool acceptKey;
                lock (_acceptedKeys)
                {
                    if (isDown)
                    {
                        // An auto-repeat Down for a key already accepted stays accepted, even if
                        // the sim has lost focus since the first press.
                        if (_acceptedKeys.Contains((deviceId, keyCode)))
                            acceptKey = true;                 // OS auto-repeat of an accepted key
                        else if (OnlyWhenSimInFront && !SimForeground.IsSimInFront())
                            acceptKey = false;                // do not latch state while the sim is unfocused
                        else
                        {
                            _acceptedKeys.Add((deviceId, keyCode));
                            acceptKey = true;
                        }
                    }
                    else
                    {
                        // Remove returns false when the matching Down was never accepted. Without
                        // this, a key pressed while the sim was in the background would fire its
                        // Release action.
                        acceptKey = _acceptedKeys.Remove((deviceId, keyCode)); // only balance accepted presses
                    }
                }

                if (!acceptKey)
                    return;

                // Track held state for press/release detection
                bool edgeTriggered;
                // HashSet.Add and Remove return true only on a real state change. The first Down
                // and the final Up are edges, while auto-repeat Downs return false.
                lock (_heldKeys)
                {
                    if (isDown)
                        edgeTriggered = _heldKeys.Add((deviceId, keyCode));  // true on first press
                    else
                        edgeTriggered = _heldKeys.Remove((deviceId, keyCode));
                }

                // Feed hardware triggers on the real down/up edge only — auto-repeat/held keys
                // must not re-fire a SinglePress chain.
                if (edgeTriggered)
                {
                    try
                    {
                        // Triggers are evaluated before the binding lookup, so keys without a
                        // binding still feed hardware triggers.
                        FlagRuntimeService.Instance.EvaluateHardwareTriggers(deviceId, keyCode, isDown ? "SinglePress" : "Release");
                    }
                    catch { /* trigger evaluation must never break input */ }
                }

                // Look up binding for this device and key
                Dictionary<int, ButtonBinding>? deviceBindings;
                lock (_bindingsByDevice)
                {
                    if (!_bindingsByDevice.TryGetValue(deviceId, out deviceBindings))
                    {
                        _logger?.LogWarning(MODULE_ID, "KBRT-400-NODEV", $"No bindings dictionary found for device {deviceId}. Available devices: {string.Join(", ", _bindingsByDevice.Keys)}");
                        return;
                    }
                }

                if (!deviceBindings.TryGetValue(keyCode, out var binding))
                {
                    _logger?.LogVerbose(MODULE_ID, "KBRT-400-NOKEY", $"No binding found for keyCode {keyCode}. Available keys: {string.Join(", ", deviceBindings.Keys)}");
                    return;
                }

                _logger?.LogVerbose(MODULE_ID, "KBRT-400-FOUND", $"Found binding for keyCode {keyCode}: Short={binding.Short?.ToDisplay() ?? "null"}");

                // Route through GlobalInputRuntime so LONG/HOLD/DOUBLETAP cadences fire
                var isDownFinal = evt.Value > 0.5;
                var globalRuntime = GlobalInputRuntime.Instance;
                if (globalRuntime.IsRunning)
                {
                    // Pass edgeTriggered so auto-repeat Down events are suppressed inside InjectButton
                    if (edgeTriggered)
                        globalRuntime.InjectButton(deviceId, keyCode, isDownFinal);
                    else if (isDownFinal && IsShortOnly(binding))
                        globalRuntime.InjectButton(deviceId, keyCode, true); // fire-through-repeat for simple single-cadence Short
                    // Returns even when nothing was injected, so auto-repeats of cadence bindings
                    // are not run again by the inline fallback below.
                    return; // GlobalInputRuntime handles all actions
                }

                // Fallback: inline execution when GlobalInputRuntime is not yet running
                if (isDownFinal)
                {
                    // Mode 1 with a non-empty sequence runs the sequence, subject to its gate.
                    // Otherwise execution falls through to the single Short action.
                    if (binding.ShortActionMode == 1 && binding.ShortSequence != null && binding.ShortSequence.Count > 0)
                    {
                        // Sequence execution for Short action
                        if (GlobalInputRuntime.PassesGate(binding.ShortGate, deviceId, $"Key {keyCode} Short"))
                        {
                            _logger?.LogVerbose(MODULE_ID, "KBRT-401-SEQ", $"Executing Short sequence ({binding.ShortSequence.Count} steps) for key {keyCode}");
                            ActionExecutor.ExecuteSequence(binding.ShortSequence);
                        }
                    }
                    else if (binding.Short != null && binding.Short.Kind != ActionKind.None)
                    {
                        _logger?.LogVerbose(MODULE_ID, "KBRT-401", $"Executing Short action for key {keyCode}: Kind={binding.Short.Kind}, Chord='{binding.Short.KeyboardChord ?? "NULL"}', SimEvent='{binding.Short.SimEvent ?? "NULL"}'");
                        ActionExecutor.Execute(binding.Short);
                    }
                }
                else
                {
                    // This follows the same rule as the Short slot: mode 1 with a non-empty
                    // sequence runs the sequence, otherwise the single Release action runs.
                    if (binding.ReleaseActionMode == 1 && binding.ReleaseSequence != null && binding.ReleaseSequence.Count > 0)
                    {
                        // Sequence execution for Release action
                        if (GlobalInputRuntime.PassesGate(binding.ReleaseGate, deviceId, $"Key {keyCode} Release"))
                        {
                            _logger?.LogVerbose(MODULE_ID, "KBRT-402-SEQ", $"Executing Release sequence ({binding.ReleaseSequence.Count} steps) for key {keyCode}");
                            ActionExecutor.ExecuteSequence(binding.ReleaseSequence);
                        }
                    }
                    else if (binding.Release != null && binding.Release.Kind != ActionKind.None)
                    {
                        _logger?.LogVerbose(MODULE_ID, "KBRT-402", $"Executing Release action for key {keyCode}: {binding.Release.ToDisplay()}");
                        ActionExecutor.Execute(binding.Release);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "KBRT-E400", "Error processing keyboard input", ex);
            }
        }

        private Dictionary<int, ButtonBinding> LoadButtonBindingsForDevice(Guid deviceId)
        {
            try
            {
                var bindings = new Dictionary<int, ButtonBinding>();
                var seenKeyCodes = new HashSet<int>();

                var chain = ProfileInheritanceService.Instance.GetInheritanceChain(_profileId);
                foreach (var sid in chain)
                {
                    var scoped = ScopedIds.ForDevice(sid, deviceId);
                    foreach (var b in _buttonStore.LoadAll(scoped))
                    {
                        // Scopes earlier in the inheritance chain win, and within a scope the
                        // first entry for a key wins. The key is added to seenKeyCodes before
                        // Cleared is checked. This lets a Cleared entry claim the key and hide any
                        // binding from later scopes.
                        if (seenKeyCodes.Add(b.ButtonIndex) && !b.Cleared)
                        {
                            bindings[b.ButtonIndex] = b;
                            _logger?.LogVerbose(MODULE_ID, "KBRT-500-B",
                                $"  Key {b.ButtonIndex}: Short={b.Short?.ToDisplay() ?? "null"} (scope {sid})");
                        }
                    }
                }

                _logger?.LogVerbose(MODULE_ID, "KBRT-500", $"Loaded {bindings.Count} effective button binding(s) for device {deviceId} across {chain.Count} profile scope(s)");

                return bindings;
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "KBRT-E500", $"Failed to load button bindings for device {deviceId}", ex);
                // If loading fails, the device still opens with no bindings. Its block set is then
                // empty, so every key passes through.
                return new Dictionary<int, ButtonBinding>();
            }
        }

        /// <summary>
        /// Build the set of VirtualKeys that have at least one action slot with config.
        /// Keys NOT in this set are unconfigured and will pass through to other software.
        /// </summary>
        private static HashSet<int> BuildBlockSet(Dictionary<int, ButtonBinding> bindings)
        {
            var set = new HashSet<int>();
            foreach (var kvp in bindings)
            {
                var b = kvp.Value;
                // A key is blocked when any of its five slots is configured. A binding with only a
                // Release action therefore still swallows the key.
                if (SlotUsed(b.Short,   b.ShortSequence,   b.ShortStep,   b.ShortToggleOnSeq,   b.ShortToggleOffSeq) ||
                    SlotUsed(b.Release, b.ReleaseSequence, b.ReleaseStep, b.ReleaseToggleOnSeq, b.ReleaseToggleOffSeq) ||
                    SlotUsed(b.Long,    b.LongSequence,    b.LongStep,    b.LongToggleOnSeq,    b.LongToggleOffSeq)    ||
                    SlotUsed(b.Hold,    b.HoldSequence,    b.HoldStep,    b.HoldToggleOnSeq,    b.HoldToggleOffSeq)    ||
                    SlotUsed(b.DoubleTap, b.DoubleTapSequence, b.DoubleTapStep, b.DoubleTapToggleOnSeq, b.DoubleTapToggleOffSeq))
                {
                    set.Add(kvp.Key);
                }
            }
            return set;
        }

        /// <summary>Returns true when an action slot has a configured action (single, sequence, or step).</summary>
        private static bool SlotUsed(
            ButtonBindingStore.ActionSpec? single,
            List<ButtonBindingStore.SequenceStep>? seq,
            List<ButtonBindingStore.ActionSpec>? step,
            List<ButtonBindingStore.SequenceStep>? toggleOn,
            List<ButtonBindingStore.SequenceStep>? toggleOff)
        {
            // An action of Kind None still counts as configured when it carries conditional
            // actions.
            if (single != null && (single.Kind != ButtonBindingStore.ActionKind.None ||
                                   (single.ConditionalActions != null && single.ConditionalActions.Count > 0)))
                return true;
            if (seq != null && seq.Count > 0) return true;
            if (step != null && step.Count > 0) return true;
            if (toggleOn != null && toggleOn.Count > 0) return true;
            if (toggleOff != null && toggleOff.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Returns true when a keyboard binding is a simple button — only a single Short action.
        /// Such a button should fire on every auto-repeat Down event while held (simple/responder mode).
        /// Buttons with Long, Hold, DoubleTap, or sequences fire only on first Down.
        /// </summary>
        private static bool IsShortOnly(ButtonBinding b)
        {
            if (b.ShortActionMode != 0) return false;
            if (b.Sequence != null && b.Sequence.Count > 0) return false;
            if (b.Step != null && b.Step.Count > 0) return false;
            if (SlotUsed(b.Long, b.LongSequence, b.LongStep, b.LongToggleOnSeq, b.LongToggleOffSeq)) return false;
            if (SlotUsed(b.Hold, b.HoldSequence, b.HoldStep, b.HoldToggleOnSeq, b.HoldToggleOffSeq)) return false;
            if (SlotUsed(b.DoubleTap, b.DoubleTapSequence, b.DoubleTapStep, b.DoubleTapToggleOnSeq, b.DoubleTapToggleOffSeq)) return false;
            return true;
        }

        private static Guid GenerateGuidFromString(string input)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var hashBytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            // MD5 yields exactly 16 bytes, which is the size of a Guid, so the same device Id
            // string always maps to the same Guid. Saved device Ids are matched against this
            // value, so changing the hash or the encoding would stop every saved keyboard from
            // being found.
            return new Guid(hashBytes);
        }
    }
}
