/*
 * Keeps process-wide input state that every runtime instance shares: zone claims, disabled axes,
 * axis toggle bindings, held buttons and active reverse-throttle outputs. Zone claims are stored
 * as "deviceId|token" strings, and a volatile flag lets lookups skip the lock when nothing is
 * claimed. Disabled axes are stored as "device:axis" strings under the alias-resolved device id;
 * lookups try the raw id first and then the canonical one. Toggle bindings are replaced either per
 * axis or wholesale from the live sessions' bindings, and a matching button or keyboard chord
 * flips an axis in the disabled set. Injected buttons raise an edge first, then go either to the
 * device's session or to direct execution.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using HangarControl.Diagnostics.Interfaces;
using System.Runtime.InteropServices;
using HangarControl.Services.Hardware;
using SharpDX.DirectInput;
using HangarControl.Services.ControlBindings;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services
{
    /// <summary>
    /// New-generation GLOBAL input and command runtime.
    /// </summary>
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        /// <summary>Zone claims: handled exactly once, by the LISTENING Zone. The main runtime defers — it neither executes nor emits ButtonEdge for a claimed control. One owner per press.</summary>
        private static volatile bool _anyZoneClaimed; // fast-path flag — see SetZoneClaims/IsZoneClaimed
        private const bool LogVerboseHeld = false;
        /// <summary>
        /// Percent used by ReverseData when the simulator's lower limit cannot be read. At full
        /// reverse it yields -25/100 × 16384 = -4096.
        /// </summary>
        private const double ReverseFallbackLimitPct = -25.0;
        private int _injectedSeqEpoch;
        private System.Threading.Timer? _simVarTimer;
        private const string MODULE_ID = "GlobalInputRuntime";
        private readonly ILogService _logger;
        private int _syncHooked;
        private long _lastAutoSyncTicks;
        private System.Threading.Timer? _timer;
        private volatile bool _running;
        private volatile bool _disposed;
        private long _lastVariableFlagCheck;
        private static List<DeviceInstance>? _cachedDeviceList;
        private const int PollMsActive = 5;
        private const int PollMsIdle = 40;
        private const bool SeedAxesOnStart = false;
        private bool _centerAxesSeeded;
        private const int ActiveBurstMs = 150;
        private long _stayActiveUntilTicks;
        private long _nextProfileSyncTicks;
        private long _profileSwitchCooldownUntil;
        private int _polling;
        private HangarControl.Services.AppHangar.AppHangarStore? _appHangarStore;
        private FileSystemWatcher? _bindingFileWatcher;
        private FileSystemWatcher? _axisBindingFileWatcher;
        private FileSystemWatcher? _appHangarFileWatcher;
        private long _lastBindingReloadTicks;
        private long _lastAxisBindingReloadTicks;
        private long _lastAppHangarReloadTicks;
        private const int ReloadDebounceMs = 500;
        private long _lastPresenceRebuildTicks;
        private const int PresenceRebuildDebounceMs = 1200;
        private bool _presenceSubscribed;
        private bool _warnedNoProfiles;
        private int _syncFollowVersion;
        private BindingFileStamp _profileIndexStamp;
        private bool _profileIndexStampValid;
        private int _pollCount;
        public static event Action<Guid, int, bool>? ButtonPressed;
        /// <summary>
        /// Replaces the whole claim set rather than merging into it. Pairs with an empty device id
        /// or token are skipped, so passing an empty sequence clears every claim.
        /// </summary>
        public static void SetZoneClaims(IEnumerable<(string DeviceId, string Token)> claims)
        {
            lock (_zoneClaimLock)
            {
                _zoneClaimed.Clear();
                foreach (var (deviceId, token) in claims)
                {
                    if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(token)) continue;
                    _zoneClaimed.Add(deviceId + "|" + token);
                }
                // Set inside the lock only after the set is rebuilt, so IsZoneClaimed's unlocked
                // fast path returns false only when the last completed update left no claims.
                _anyZoneClaimed = _zoneClaimed.Count > 0;

                App.Logger?.LogVerbose(MODULE_ID, "GIR-ZONE-01", _zoneClaimed.Count == 0
                    ? "Target Zone claims cleared — no zone owns any control."
                    : $"Target Zone claims set ({_zoneClaimed.Count}): {string.Join(", ", _zoneClaimed)}");
            }
        }

        public static bool IsZoneClaimed(string deviceId, string token)
        {
            // Fast path: when no zone claims anything, the lookup never takes the lock.
            if (!_anyZoneClaimed) return false;
            // The key must be built exactly as SetZoneClaims builds it, e.g. device "abc" with
            // token "3" gives "abc|3".
            lock (_zoneClaimLock) return _zoneClaimed.Contains(deviceId + "|" + token);
        }

        /// <summary>
        /// Negative indices are never claimed; button 5 is looked up as token "5".
        /// </summary>
        public static bool IsZoneClaimed(string deviceId, int buttonIndex)
            => buttonIndex >= 0 && IsZoneClaimed(deviceId, buttonIndex.ToString());

        /// <summary>
        /// Guid.ToString() uses the lowercase hyphenated "D" format, so claims for Guid devices
        /// must be registered in that same form.
        /// </summary>
        public static bool IsZoneClaimed(Guid deviceId, int buttonIndex)
            => IsZoneClaimed(deviceId.ToString(), buttonIndex);

        /// <summary>A zone has CLAIMED a control. Exactly one runtime handles the press: the owner executes its own actions, everyone else defers. This stops a claimed control from ALSO emitting a ButtonEdge.</summary>
        internal static event Action<string, string, int>? ZoneTokenFired;

        /// <summary>Atomically claims and handles a token: if a zone owns it, fires the
        /// claim event (the owning runtime executes its own bindings) and returns true
        /// — the caller must return without emitting ButtonEdge. Returns false if no
        /// zone owns the token; the caller handles the press normally.</summary>
        internal static bool TryZoneClaimAndFire(string deviceId, string token, int steps)
        {
            // A positive step count fires ZoneTokenFired, but the result is true for any claimed
            // token. With zero or negative steps the press is swallowed and no event fires.
            if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(token)) return false;
            if (!IsZoneClaimed(deviceId, token)) return false;
            if (steps > 0) ZoneTokenFired?.Invoke(deviceId, token, steps);
            return true;
        }

        internal static bool TryZoneClaimAndFire(string deviceId, int buttonIndex, int steps)
            => buttonIndex >= 0 && TryZoneClaimAndFire(deviceId, buttonIndex.ToString(), steps);
        /// <summary>
        /// Learn-mode fan-out, SEPARATE from the claim path: reaches EVERY zone learn
        /// panel whether or not something is claimed. A claimed axis/switch must stay
        /// learnable — gating learn on the claim would skip the press and leave the
        /// assigned control ignored.
        /// </summary>
        internal static event Action<string, string, string>? ZoneLearnInput;

        /// <summary>
        /// Fires whether or not any claim exists; it does not consult the claim set.
        /// </summary>
        internal static void RaiseZoneLearnInput(string deviceId, string token, string label)
            => ZoneLearnInput?.Invoke(deviceId, token, label);

        public static event Action<Guid, int, double>? AxisMoved;
        /// <summary>
        /// Two lookups: first the id as given, then its alias-resolved id. Resolve runs outside the
        /// lock, so the lock is released between the two checks.
        /// </summary>
        public static bool IsAxisDisabled(Guid deviceId, int axisIndex)
        {
            lock (_disabledAxesLock)
            {
                // An empty set answers false without resolving aliases.
                if (_disabledAxes.Count == 0) return false;
                if (_disabledAxes.Contains($"{deviceId}:{axisIndex}")) return true;
            }
            var canonical = DeviceIdAliases.Resolve(deviceId);
            // When the id has no alias, the second lookup would repeat the first one.
            if (canonical == deviceId) return false;
            lock (_disabledAxesLock)
                return _disabledAxes.Contains($"{canonical}:{axisIndex}");
        }

        public static void SetAxisEnabled(Guid deviceId, int axisIndex, bool enabled)
        {
            // Keys are always written under the canonical id, so IsAxisDisabled's second lookup
            // finds them even when callers pass an alias.
            deviceId = DeviceIdAliases.Resolve(deviceId);
            string key = $"{deviceId}:{axisIndex}";
            lock (_disabledAxesLock)
            {
                if (enabled) _disabledAxes.Remove(key);
                else _disabledAxes.Add(key);
            }
            App.Logger?.LogVerbose("GlobalInput", "GI-8000", $"Axis {axisIndex} on {deviceId} is now {(enabled ? "ENABLED" : "DISABLED")}");
        }

        /// <summary>
        /// The check and the flip happen under one lock, so two concurrent toggles of the same axis
        /// cannot both see the same state.
        /// </summary>
        public static void ToggleAxisEnabled(Guid deviceId, int axisIndex)
        {
            deviceId = DeviceIdAliases.Resolve(deviceId);
            string key = $"{deviceId}:{axisIndex}";
            bool nowEnabled;
            lock (_disabledAxesLock)
            {
                if (_disabledAxes.Contains(key))
                {
                    _disabledAxes.Remove(key);
                    nowEnabled = true;
                }
                else
                {
                    _disabledAxes.Add(key);
                    nowEnabled = false;
                }
            }
            App.Logger?.LogVerbose("GlobalInput", "GI-8001", $"Axis {axisIndex} on {deviceId} toggled to {(nowEnabled ? "ENABLED" : "DISABLED")}");
        }
        /// <summary>
        /// Checks the id as given, then the alias-resolved id, mirroring IsAxisDisabled.
        /// </summary>
        public static bool IsButtonHeld(Guid deviceId, int buttonIndex)
        {
            if (_heldButtons.ContainsKey((deviceId, buttonIndex))) return true;
            var canonical = DeviceIdAliases.Resolve(deviceId);
            return canonical != deviceId && _heldButtons.ContainsKey((canonical, buttonIndex));
        }
        /// <summary>
        /// Maps a throttle axis event (optionally K:-prefixed) to the throttle set event
        /// that drives the reverser: the per-engine event when the engine number is
        /// given, THROTTLE_SET otherwise. Null when the event is not a throttle axis.
        /// </summary>
        internal static string? ReverseThrottleEvent(string simEvent)
        {
            // Example: "K:AXIS_THROTTLE2_SET" loses "K:", group 1 captures "2", and the result is
            // "THROTTLE2_SET". "THROTTLE_AXIS_SET_EX1" has no engine number and gives
            // "THROTTLE_SET". "MIXTURE_SET" gives null.
            if (string.IsNullOrWhiteSpace(simEvent)) return null;
            string ev = simEvent.Trim();
            if (ev.StartsWith("K:", StringComparison.OrdinalIgnoreCase)) ev = ev.Substring(2);
            var match = System.Text.RegularExpressions.Regex.Match(
                ev, @"^(?:AXIS_)?THROTTLE([1-4])?(?:_AXIS)?_SET(?:_EX1)?$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            return match.Groups[1].Success ? "THROTTLE" + match.Groups[1].Value + "_SET" : "THROTTLE_SET";
        }

        /// <summary>
        /// Converts a reverse amount in 0..1 into a negative raw throttle value, scaled by the
        /// simulator's lower limit. Example: a limit of -20 and an amount of 0.5 give -20/100 ×
        /// 16384 × 0.5 = -1638.4, which rounds to -1638.
        /// </summary>
        private static int ReverseData(double amount01)
        {
            double lowerLimit = ReverseFallbackLimitPct;
            try
            {
                var reader = HangarControl.Services.SimConnect.SimConnectService.Instance.SimVarReader;
                // The exchange lets exactly one caller subscribe; later calls only read. The first
                // calls may find no value yet and use the fallback.
                if (Interlocked.Exchange(ref _lowerLimitSubscribed, 1) == 0)
                    reader.SubscribeAsync("THROTTLE LOWER LIMIT", "percent");
                // Readings of -0.5 or higher are ignored, since they cannot describe a reverse
                // range. Values below -100 are clamped, so the output never goes below -16384.
                if (reader.TryGetValue("THROTTLE LOWER LIMIT", "percent", out var raw) && raw < -0.5)
                    lowerLimit = Math.Max(raw, -100.0);
            }
            catch { /* SimConnect down: conservative fallback */ }
            // The amount is clamped first, so out-of-range input cannot exceed the full limit.
            return (int)Math.Round(lowerLimit / 100.0 * 16384.0 * Math.Clamp(amount01, 0, 1));
        }

        private static int _lowerLimitSubscribed;
        /// <summary>
        /// Sends idle (0) to every reverser held by this button, matching the button's device
        /// through aliases.
        /// </summary>
        private static void ReleaseReversers(Guid deviceId, int buttonIndex)
        {
            foreach (var kv in _activeReversers)
            {
                var active = kv.Value;
                // TryRemove makes sure only one concurrent releaser sends idle for a given entry.
                if (DeviceIdAliases.Same(active.ButtonDeviceId, deviceId)
                    && active.ButtonIndex == buttonIndex
                    && _activeReversers.TryRemove(kv.Key, out _))
                {
                    // The entry has already been removed, so a failed send is only traced and is
                    // not retried here.
                    try { ActionExecutor.SendThrottleRaw(active.Event, 0); }
                    catch (Exception ex) { HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-REV] idle on release failed: {ex.Message}"); }
                    App.Logger?.LogVerbose(MODULE_ID, "GIR-REV-OFF",
                        $"Reverser released: {active.Event} -> idle");
                }
            }
        }
        /// <summary>
        /// Registers the keyboard chord and/or button that toggles an axis on and off,
        /// replacing any previous toggle binding for that axis.</summary>
        public static void RegisterAxisToggleBinding(Guid axisDeviceId, int axisIndex,
            string? keyboardChord, Guid? buttonDeviceId, int? buttonIndex)
        {
            lock (_toggleBindingsLock)
            {
                // The axis device id is matched exactly, with no alias resolution. A null or blank
                // chord with no complete button pair only removes the binding, which unbinds the
                // toggle.
                _axisToggleBindings.RemoveAll(b => b.AxisDeviceId == axisDeviceId && b.AxisIndex == axisIndex);
                if (!string.IsNullOrWhiteSpace(keyboardChord) || (buttonDeviceId.HasValue && buttonIndex.HasValue))
                {
                    _axisToggleBindings.Add(new AxisToggleBinding
                    {
                        AxisDeviceId = axisDeviceId, AxisIndex = axisIndex,
                        KeyboardChord = keyboardChord, ButtonDeviceId = buttonDeviceId, ButtonIndex = buttonIndex
                    });
                    App.Logger?.LogVerbose("GlobalInput", "GI-8010", $"Registered toggle binding for axis {axisIndex} on {axisDeviceId}");
                }
            }
            // Called after the lock is released, so the hook reads the updated list.
            AxisToggleKeyboardHook.Refresh();
        }

        /// <summary>Scans the live sessions' bindings and rebuilds the axis toggle registry.</summary>
        internal static void RebuildAxisToggleRegistry()
        {
            // Results are collected into a local list first, so the registry is swapped only after
            // a full scan.
            var togglesToAdd = new List<AxisToggleBinding>();

            try
            {
                lock (Instance._gate)
                {
                    foreach (var session in Instance._sessions)
                    {
                        try
                        {
                            // A failure in one session skips only that session's toggles.
                            session.CollectAxisToggles(togglesToAdd);
                        }
                        catch (Exception ex)
                        {
                            HcLog.Trace(MODULE_ID, $"[GIR] Axis toggle scan failed for {session.DeviceId:D}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[GIR] Axis toggle rebuild failed: {ex.Message}");
                // Returning here leaves the previous registry in place, rather than clearing it.
                return;
            }

            // Clear and AddRange happen under one lock, so the check methods never see a
            // half-built list.
            lock (_toggleBindingsLock)
            {
                _axisToggleBindings.Clear();
                _axisToggleBindings.AddRange(togglesToAdd);
            }

            if (togglesToAdd.Count > 0)
                App.Logger?.LogVerbose("GlobalInput", "GI-8011", $"Axis toggle registry rebuilt: {togglesToAdd.Count} toggle(s)");
            AxisToggleKeyboardHook.Refresh();
        }

        /// <summary>
        /// ToggleAxisEnabled takes the disabled-axes lock while the toggle-bindings lock is held.
        /// Any new code must take these locks in the same order.
        /// </summary>
        public static void CheckAxisToggleBindings(Guid deviceId, int buttonIndex)
        {
            lock (_toggleBindingsLock)
            {
                foreach (var binding in _axisToggleBindings)
                {
                    if (DeviceIdAliases.Same(binding.ButtonDeviceId, deviceId) && binding.ButtonIndex == buttonIndex)
                    {
                        // Every matching binding toggles, so one button can flip several axes.
                        ToggleAxisEnabled(binding.AxisDeviceId, binding.AxisIndex);
                    }
                }
            }
        }

        public static void CheckAxisToggleBindingsKeyboard(string chord)
        {
            lock (_toggleBindingsLock)
            {
                foreach (var binding in _axisToggleBindings)
                {
                    // Chords are compared case-insensitively.
                    if (string.Equals(binding.KeyboardChord, chord, StringComparison.OrdinalIgnoreCase))
                    {
                        ToggleAxisEnabled(binding.AxisDeviceId, binding.AxisIndex);
                    }
                }
            }
        }

        public static void StartAxisToggleKeyboardHook() => AxisToggleKeyboardHook.Start();
        public static void StopAxisToggleKeyboardHook() => AxisToggleKeyboardHook.Stop();

        public static bool AxisEventLogging
        {
            get => _logAxisEvents;
            set => _logAxisEvents = value;
        }

        public static bool VerboseDebugLogging
        {
            get => _logVerboseDebug;
            set => _logVerboseDebug = value;
        }

        /// <summary>
        /// Per-runtime counterpart of the static <see cref="ButtonPressed"/> event.
        /// </summary>
        public event Action<Guid, int, bool>? ButtonEdge;

        /// <summary>
        /// Single entry point for an externally delivered control.
        /// Routes to the device's own session when one exists and no scope is forced,
        /// and otherwise executes the bindings directly.
        /// </summary>
        public void InjectButton(Guid deviceId, int index, bool pressed, Guid? forcedScopeId = null)
        {
            HcLog.Trace(MODULE_ID, $"[VOICE-DBG] GIR.InjectButton device={deviceId:D} index={index} pressed={pressed} running={_running} activeProfile={_activeProfileId:D} thread={Environment.CurrentManagedThreadId}");
            // Raised before the running check, so edge subscribers see injected presses even while
            // the runtime is stopped.
            RaiseEdge(deviceId, index, pressed);
            // While stopped, presses are dropped. A release still frees any injected outputs keyed
            // "device|index", so nothing stays held.
            if (!_running) { if (!pressed) ReleaseInjectedOutputs($"{deviceId:D}|{index}"); HcLog.Trace(MODULE_ID, "[VOICE-DBG] GIR.InjectButton DROPPED: not running"); return; }

            // A forced scope bypasses the session lookup and always executes directly.
            if (!forcedScopeId.HasValue)
            {
                lock (_gate)
                {
                    // Matches the exact Guid without alias resolution; the first matching session
                    // handles the press.
                    Session? session = _sessions.FirstOrDefault(s => s.DeviceId == deviceId);
                    if (session is not null)
                    {
                        HcLog.Trace(MODULE_ID, $"[VOICE-DBG] GIR.InjectButton routed to a SESSION for {deviceId:D} (sessions={_sessions.Count})");
                        // Runs under _gate, so session list changes wait until this call finishes.
                        session.ProcessInjectedButton(index, pressed, _activeProfileId);
                        return;
                    }
                    HcLog.Trace(MODULE_ID, $"[VOICE-DBG] GIR.InjectButton no session for {deviceId:D}, executing directly (sessions={_sessions.Count})");
                }
            }
            ExecuteInjectedBinding(deviceId, index, pressed, forcedScopeId);
        }

        /// <summary>
        /// Bumped on every step-controller position reset (a fresh simulator aircraft
        /// spawn).
        /// </summary>
        private static int _dcsSpawnGeneration;
        /// <summary>
        /// Volatile.Read pairs with the Interlocked.Increment in ResetStepPositionsForSpawn, so
        /// readers on other threads see the latest generation.
        /// </summary>
        internal static int DcsSpawnGeneration => Volatile.Read(ref _dcsSpawnGeneration);

        /// <summary>
        /// A fresh simulator aircraft changes certain injected values without any
        /// matching modifier release. Reset only the step controller's remembered
        /// position; held timers and legacy modifier-chord guards are left untouched.
        /// </summary>
        public static void ResetStepPositionsForSpawn()
        {
            // The generation is bumped before the maps are cleared, so a reader comparing
            // generations sees the spawn even while the cleanup is still running.
            Interlocked.Increment(ref _dcsSpawnGeneration);

            var instance = Instance;
            // Iterates over a snapshot of the keys, and clears both maps only for keys present in
            // the step-mode map.
            foreach (var key in instance._injectedStepModeKeys.Keys.ToArray())
            {
                instance._injectedStepIndex.TryRemove(key, out _);
                instance._injectedStepModeKeys.TryRemove(key, out _);
            }
        }
    }
}
