using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;
using HangarControl.Services.StreamDeck;
using HangarControl.Services.Voice;
using HangarControl.Services.VJoy;
using SharpDX.DirectInput;
using ToggleKey = System.ValueTuple<System.Guid, int>;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        /// <summary>
        /// Switches the runtime to another profile. The order matters. The id is stored and the
        /// injected-sequence epoch is bumped before any session reloads, so old timers stop before
        /// the new bindings exist. Each helper after the session reload runs in its own try, so one
        /// failing helper does not stop the others.
        /// </summary>
        public void SetActiveProfile(Guid profileId)
        {
            try
            {
                var store = new ProfileStore();
                // An id missing from the store is rejected and nothing changes. If reading the
                // store throws, the catch below only traces it, and the switch goes ahead with the
                // unchecked id.
                if (!store.Load().Profiles.Any(p => p.Id == profileId))
                {
                    HcLog.Trace(MODULE_ID, $"[GIR] SetActiveProfile REJECTED: profile {profileId} does not exist in ProfileStore");
                    _logger?.LogWarning(MODULE_ID, "GIR-REJECT", $"SetActiveProfile rejected non-existent profile {profileId}");
                    return;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[GIR] SetActiveProfile validation failed: {ex.Message}");
            }

            // This is set before the store sync, so the runtime uses the new id even if
            // ActivateProfile below fails.
            _activeProfileId = profileId;
            // Opens a 5000 ms window measured in Stopwatch ticks, starting now.
            _profileSwitchCooldownUntil = Stopwatch.GetTimestamp() + MsToTicks(5000);

            // Encoder state is physical, not profile data. Bumping the epoch invalidates every
            // in-flight injected sequence so stale timers / ramp ticks abort instead of replaying
            // into the new profile.
            Interlocked.Increment(ref _injectedSeqEpoch);

            _logger?.LogInfo(MODULE_ID, "GIR-100", $"Active profile set to {profileId}");
            HcLog.Trace(MODULE_ID, $"[GIR] Active profile -> {_activeProfileId}");

            // Always sync to Store so the singleton stays in step with the runtime.
            try
            {
                var store = new ProfileStore();
                store.ActivateProfile(profileId);
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[GIR] Failed to sync profile to store: {ex.Message}");
            }

            try
            {
                ServiceGate.UpdateSimulatorType(profileId);
                _logger?.LogVerbose(MODULE_ID, "GIR-101", $"ServiceGate updated for profile {profileId:D}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "GIR-E101", $"Failed to update ServiceGate: {ex.Message}", ex);
            }

            // Held under _gate because Stop clears _sessions under the same lock. The list cannot
            // change while bindings are reloaded.
            lock (_gate)
            {
                HcLog.Trace(MODULE_ID, $"[GIR] Switching to profile {profileId:D}, reloading {_sessions.Count} sessions");
                // 🧩 RELOAD BINDINGS FOR EVERY ACTIVE SESSION
                foreach (var s in _sessions)
                    s.ReloadBindings(profileId);
            } // lock(_gate) 🧩 RELOAD BINDINGS FOR EVERY ACTIVE SESSION

            // Profile-specific axis toggle bindings are resolved separately from per-device sessions.
            RebuildAxisToggleRegistry();

            // 🧩 Reset window toggle bindings to the newly active profile.
            RefreshWindowToggleBindings();

            // EncoderRuntime must also migrate its registries to the new profile.
            try { EncoderRuntime.Instance.SetActiveProfile(profileId); }
            catch (Exception ex)
            {
                _logger?.LogWarning(MODULE_ID, "GIR-W102", $"EncoderRuntime profile update failed: {ex.Message}");
            }

            // 🧩 Push freshly generated key mappings to Stream Deck
            try
            {
                StreamDeckPluginService.Instance.PushAllKeyConfigsAsync().ContinueWith(
                    t => _logger?.LogWarning(MODULE_ID, "GIR-W103", $"Stream Deck key config repush failed: {t.Exception?.GetBaseException().Message}"),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(MODULE_ID, "GIR-W103", $"Stream Deck key config repush failed: {ex.Message}");
            }

            // Resolve profile-level messages
            try { ProfileNetworkMessages.OnProfileActivated(profileId, false); }
            catch (Exception ex) { _logger?.LogWarning(MODULE_ID, "GIR-W105", $"Profile network messages failed: {ex.Message}"); }
            // Voice is only switched while the runtime is running. When stopped, Start later calls
            // StartForProfile with _activeProfileId, so the new profile is still picked up.
            if (_running)
            {
                try
                {
                    VoiceRuntime.Instance.StartForProfile(profileId);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W104", $"Voice runtime profile switch failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A second call while running is a no-op. Helpers that fail to start are logged and
        /// skipped. Any other failure resets _running and rethrows, so Start can be tried again.
        /// </summary>
        public void Start()
        {
            if (_running)
            {
                _logger?.LogVerbose(MODULE_ID, "GIR-W001", "Start called but runtime already running");
                return;
            }
            try
            {
                // Ensure profile is synced before starting (safety net if SetActiveProfile was not called
                // or was called with Guid.Empty because no profiles existed at startup).
                if (_activeProfileId == Guid.Empty)
                {
                    // This can leave the id as Guid.Empty. The ServiceGate update below is then
                    // skipped.
                    TrySyncActiveProfileId();
                    _logger?.LogVerbose(MODULE_ID, "GIR-199", $"Synced active profile on Start(): {_activeProfileId:D}");
                }

                // 🧩 Always update ServiceGate for the active profile
                if (_activeProfileId != Guid.Empty)
                {
                    try
                    {
                        ServiceGate.UpdateSimulatorType(_activeProfileId);
                        _logger?.LogVerbose(MODULE_ID, "GIR-200-SIMGATE", $"ServiceGate updated for profile {_activeProfileId:D} on Start()");
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(MODULE_ID, "GIR-W200-SIMGATE", $"Failed to update ServiceGate on Start(): {ex.Message}");
                    }
                }

                _logger?.LogVerbose(MODULE_ID, "GIR-200", $"Starting runtime for profile {_activeProfileId}");

                // [3.A] Reset service states to ensure a clean slate for the current profile.
                // This prevents "leaky" states if a service (like SimConnect) terminated unexpectedly.
                SimConnectService.ForceReconnect();

                BuildSessions();

                // 🧩 PRIME SESSIONS with runtime so pressed-state tables are ready before watchers fire
                PrimeSessions();

                // Set only after sessions are built and primed. Everything after this line can
                // rely on the runtime being marked as running.
                _running = true;

                // Profile-level messages on start
                try { ProfileNetworkMessages.OnProfileActivated(_activeProfileId, true); }
                catch (Exception ex) { _logger?.LogWarning(MODULE_ID, "GIR-W106", $"Profile network messages on start failed: {ex.Message}"); }

                // Subscribe to presence signals for hot-plug reconnect
                if (!_presenceSubscribed)
                {
                    // The _presenceSubscribed flag keeps repeated Start/Stop cycles from attaching
                    // the handler more than once. Stop detaches it and clears the flag.
                    App.Presence.SnapshotChanged += OnDevicePresenceChanged;
                    _presenceSubscribed = true;
                }

                // Install low-level keyboard hook for per-device axis toggle bindings
                StartAxisToggleKeyboardHook();

                try
                {
                    TrimSyncRuntime.Start();
                    _logger?.LogVerbose(MODULE_ID, "GIR-170", "TrimSyncRuntime started");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W170", $"TrimSyncRuntime start failed: {ex.Message}");
                }

                // GIR must start its own encoder runtime from the singleton.
                try
                {
                    EncoderRuntime.Instance.Start(_activeProfileId);
                    _logger?.LogVerbose(MODULE_ID, "GIR-169", "EncoderRuntime started");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W169", $"EncoderRuntime start failed: {ex.Message}");
                }

                try
                {
                    VoiceRuntime.Instance.StartForProfile(_activeProfileId);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W-VOICE1", $"Voice runtime start failed: {ex.Message}");
                }

                // Warmup: Request initial data
                try
                {
                    // This blocks the caller for at most about 100 + 200 + ReloadDebounceMs + 200
                    // ms. Task.Wait(timeout) returns false on timeout instead of throwing, so a
                    // slow simulator still counts as a completed warmup. Only a faulted request
                    // reaches the catch.
                    var sim = SimConnectService.Instance;
                    
                    // Use RequestUpdateAllAsync for comprehensive warmup
                    sim.SimVarReader.RequestUpdateAllAsync().Wait(100);
                    
                    // Additional warmup: Give the simulator time to process initial requests
                    Thread.Sleep(200);
                    
                    // Warmup: Request data a second time to ensure all variables are populated
                    sim.SimVarReader.RequestUpdateAllAsync().Wait(ReloadDebounceMs);
                    
                    // Final warmup: Additional delay to ensure all variables are fully populated
                    Thread.Sleep(200);
                    
                    _logger?.LogVerbose(MODULE_ID, "GIR-202", "SimConnect warmup completed successfully");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W202", "SimConnect warmup incomplete", ex);
                    // Continue without warmup - runtime will still work
                }

                try
                {
                    StartFileWatchers();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W203", "File watchers unavailable (assembly not found) - continuing without hot-reload", ex);
                    // Continue without file watchers - runtime will still work
                }

                // The poll starts at the idle rate with no active burst. Zero deadlines lie before
                // any Stopwatch timestamp.
                _currentPollMs = PollMsIdle;
                _stayActiveUntilTicks = 0;
                _nextProfileSyncTicks = 0;
                _profileIndexStampValid = false;
                // A period of Timeout.Infinite makes this a one-shot timer. It fires again only
                // when Change is called on it, as KeepActive does.
                _timer = new Timer(Poll, null, _currentPollMs, Timeout.Infinite);
                _simVarTimer = null;

                // Hook profile switch sync AFTER _running=true so a proactive sync can act on the runtime.
                HookSwitchSync();

                _logger?.LogInfo(MODULE_ID, "GIR-201", $"Runtime started successfully with {_sessions.Count} device session(s)");
                HcLog.Trace(MODULE_ID, $"[GIR] Started. Sessions={_sessions.Count}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "GIR-E200", "Failed to start runtime", ex);
                _running = false;
                throw;
            }
        }

        /// <summary>
        /// Calling Stop while stopped does nothing. Failures inside are logged and not rethrown,
        /// and _running always ends false.
        /// </summary>
        public void Stop()
        {
            if (!_running)
            {
                _logger?.LogVerbose(MODULE_ID, "GIR-002", "Stop called but runtime already stopped - this is normal");
                return;
            }

            try
            {
                _logger?.LogVerbose(MODULE_ID, "GIR-300", "Stopping runtime");

                try
                {
                    EncoderRuntime.Instance.Stop();
                    _logger?.LogVerbose(MODULE_ID, "GIR-299", "EncoderRuntime stopped");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W299", $"EncoderRuntime stop failed: {ex.Message}");
                }

                try
                {
                    VoiceRuntime.Instance.Stop();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W-VOICE2", $"Voice runtime stop failed: {ex.Message}");
                }

                // TrimSyncRuntime tick loop must stop *before* sessions release axis locks.
                try
                {
                    TrimSyncRuntime.Stop();
                    _logger?.LogVerbose(MODULE_ID, "GIR-297", "TrimSyncRuntime stopped");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W297", $"TrimSyncRuntime stop failed: {ex.Message}");
                }

                // Stop progressive ramp coroutines BEFORE releasing injected outputs below.
                // Otherwise a background ramp tick could race ReleaseInjectedOutputs and push
                // a stale value back into the sender after release.
                try
                {
                    ProgressiveAxisRampService.StopAllRamps();
                    _logger?.LogVerbose(MODULE_ID, "GIR-298", "ProgressiveAxisRampService stopped");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-W298", $"ProgressiveAxisRampService stop failed: {ex.Message}");
                }

                // Remove keyboard hook before tearing down sessions so no one races against us.
                StopAxisToggleKeyboardHook();

                // Cleared before the timer is dropped so KeepActive stops re-arming it.
                _running = false;

                // _timer is nulled before Dispose, so a concurrent KeepActive finds null instead
                // of a disposed timer.
                var timerToStop = _timer;
                _timer = null;
                _simVarTimer = null;

                // Timer.Dispose() does not wait for a Poll callback already running. The short
                // sleep below gives such a callback time to finish, but does not guarantee it.
                try { timerToStop?.Dispose(); } catch { }
                
                // Wait briefly for dispose to complete
                Thread.Sleep(50);
                
                StopFileWatchers();

                if (_presenceSubscribed)
                {
                    try { App.Presence.SnapshotChanged -= OnDevicePresenceChanged; } catch { }
                    _presenceSubscribed = false;
                }
                lock (_gate)
                {
                    foreach (var s in _sessions)
                    {
                        // Outputs are released before Dispose. Each step has its own try, so one
                        // failing session does not skip the rest.
                        try
                        {
                            s.ForceReleaseAllForDebug();
                        }
                        catch
                        {
                        }
                        try
                        {
                            s.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    // Empty after this point. GetActiveSessions and GetAxisValue then report no
                    // devices and 0.0.
                    _sessions.Clear();
                }

                // Clear latched injected-button state on runtime stop.
                // Bump epoch first so any pending hold-timer callbacks scheduled before Stop() no-op.
                Interlocked.Increment(ref _injectedSeqEpoch);
                _injectedSeqRunning.Clear();
                // The keys are copied first because ReleaseInjectedOutputs can change the
                // dictionary while it is being walked.
                foreach (var key in _injectedPressState.Keys.ToList())
                    ReleaseInjectedOutputs(key);

                // Release running hold timers + sustained encoder hold so no toggle stays latched
                foreach (var key in _injectedHoldSpec.Keys.ToList())
                    lock (InjectedKeyLock(key))
                        EndInjectedHold(key);

                // Release any latched output owned by GIR injection.
                foreach (var key in _injectedHeldVJoy.Keys.ToList())
                {
                    // TryRemove means only the caller that actually removes the entry sends the
                    // release, so a button is never released twice.
                    if (_injectedHeldVJoy.TryRemove(key, out var vj))
                    {
                        try { VJoyService.Instance.SetButton(vj.Item1, vj.Item2, false); }
                        catch { /* swallow */ }
                    }
                }
                foreach (var key in _injectedHeldMouse.Keys.ToList())
                {
                    if (_injectedHeldMouse.TryRemove(key, out var act))
                    {
                        try { MouseOutputService.Release(act); }
                        catch { /* swallow */ }
                    }
                }
                foreach (var key in _injectedPendingDcsRelease.Keys.ToList())
                {
                    if (_injectedPendingDcsRelease.TryRemove(key, out var dcs))
                    {
                        try { ActionExecutor.TrySendDcsRelease(dcs); }
                        catch { /* swallow */ }
                    }
                }

                // Release any sticky keys and modifiers left by injected key events.
                try { KeyboardSender.ReleaseAllPressed(); }
                catch { /* swallow */ }
                try { KeyboardSender.ReleaseAllModifiers(); }
                catch { /* swallow */ }
                
                // 🚨 BRAKE RELEASE: Force brakes OFF.
                try
                {
                    // Brakes are cleared on every stop, whatever the injected state was.
                    ActionExecutor.HardClearBrakes();
                }
                catch { /* swallow */ }

                // Stop long-press timers.
                foreach (var timer in _injectedLongTimers.Values)
                {
                    try
                    {
                        timer.Stop();
                        timer.Dispose();
                    }
                    catch { /* swallow */ }
                }
                // The timers are stopped and disposed before the maps are cleared, so no timer is
                // left running without an entry.
                _injectedLongTimers.Clear();
                _injectedLongFired.Clear();
                
                // Clear any injected output latches.
                _injectedPressState.Clear();
                _injectedHeldChord.Clear();
                _injectedShortFiredOnPress.Clear();

                // Stop double-tap and hold timers.
                foreach (var timer in _injectedDoubleTapTimers.Values)
                {
                    try
                    {
                        timer.Stop();
                        timer.Dispose();
                    }
                    catch { /* swallow */ }
                }
                _injectedDoubleTapTimers.Clear();
                foreach (var timer in _injectedHoldTimers.Values)
                {
                    try
                    {
                        timer.Stop();
                        timer.Dispose();
                    }
                    catch { /* swallow */ }
                }
                _injectedHoldTimers.Clear();

                // Release tracking + double-tap state
                _injectedLastReleaseTicks.Clear();
                _injectedDoubleTapConsumed.Clear();
                _injectedPendingDcsRelease.Clear();

                _logger?.LogInfo(MODULE_ID, "GIR-301", "Runtime stopped successfully");
                HcLog.Trace(MODULE_ID, "[GIR] Stopped.");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "GIR-E300", "Error during runtime stop", ex);
                _running = false;
            }
        }

        /// <summary>
        /// Same as Stop. Disposing twice is harmless, because the second Stop sees _running false
        /// and returns.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        // helper to expose active sessions
        public static List<(Guid deviceId, string name)> GetActiveSessions()
        {
            var list = new List<(Guid deviceId, string name)>();
            lock (Instance._gate)
            {
                foreach (var s in Instance._sessions)
                {
                    list.Add((s.DeviceId, "Device"));
                }
            }
            return list;
        }

        // helper to get axis value for simulator integration
        public static double GetAxisValue(Guid deviceId, int axisIndex)
        {
            // With no matching session, the result is 0.0. If two sessions share a device id, the
            // first one in the list is used.
            lock (Instance._gate)
            {
                var s = Instance._sessions.FirstOrDefault(ss => ss.DeviceId == deviceId);
                return s?.GetAxisValueInternal(axisIndex) ?? 0.0;
            }
        }

        // Keep-active must refresh the hot-poll burst as well as resume polling,
        // otherwise the idle poll loop can look like a stall under stress.
        internal void KeepActive()
        {
            _stayActiveUntilTicks = Stopwatch.GetTimestamp() + MsToTicks(ActiveBurstMs);
            _currentPollMs = 5;
            if (_running)
            {
                // Stop may dispose the timer between the _running check and this call. The
                // resulting exception is swallowed.
                try { _timer?.Change(5, Timeout.Infinite); }
                catch { }
            }
        }

        // expose button edge events for parity layer consumers
        internal void RaiseEdge(Guid deviceId, int buttonIndex, bool isDown)
        {
            // Any button edge switches polling to the fast rate.
            KeepActive();

            // The held-button table is keyed by (device, button). A release removes the entry even
            // if no press was recorded.
            if (isDown)
                _heldButtons[(deviceId, buttonIndex)] = 1;
            else
            {
                _heldButtons.TryRemove((deviceId, buttonIndex), out _);
                // Let hold-timer action re-decide between sustained-hold vs reverse swap.
                ReleaseReversers(deviceId, buttonIndex);
            }

            // --- GLOBAL DIRECT AXIS TOGGLES ---
            // Axis toggle bindings must fire regardless of page or cache state.
            if (isDown)
            {
                // Axis toggles react to presses only. Releases never toggle.
                CheckAxisToggleBindings(deviceId, buttonIndex);
            }
 
            // Static (legacy) event handlers
            try { ButtonPressed?.Invoke(deviceId, buttonIndex, isDown); }
            catch (Exception evex) { HcLog.Trace(MODULE_ID, $"[GIR] ButtonPressed static handler threw: {evex}"); }

            // Instance subscribers.
            // Exception isolation here is critical: a throwing subscriber must NOT skip the
            // remaining subscribers in the same edge.
            var evHandler = ButtonEdge;
            if (evHandler != null)
            {
                // Each handler is called on its own, so one that throws is traced and the later
                // handlers still get the edge.
                foreach (Action<Guid, int, bool> handler in evHandler.GetInvocationList())
                {
                    try { handler(deviceId, buttonIndex, isDown); }
                    catch (Exception evex) { HcLog.Trace(MODULE_ID, $"[GIR] ButtonEdge handler threw: {evex}"); }
                }
            }
        }

        /// <summary>
        /// Dispatches claimed Target Zone encoder steps as repeated press events,
        /// one per detent, inside a single AP-bug burst scope.
        /// </summary>
        internal void RaiseClaimedEncoderSteps(Guid deviceId, int buttonIndex, int steps)
        {
            // Only press events go out, and only through ButtonPressed. No release edge,
            // ButtonEdge call, held-button entry or KeepActive happens here. Example: steps = 3
            // sends three presses inside one burst scope. With steps ≤ 0 the loop sends nothing.
            _logger?.LogVerbose(MODULE_ID, "GIR-ZONE-02",
                $"Target Zone encoder fired: device {deviceId:D} button {buttonIndex}, {steps} detent(s).");

            // The scope is disposed when the method returns, after every step has been sent. A
            // throwing handler does not end the scope early, because each step catches its own
            // exception.
            using var burst = ApBugBurst.Repeat(steps);

            for (int i = 0; i < steps; i++)
            {
                try { ButtonPressed?.Invoke(deviceId, buttonIndex, true); }
                catch (Exception evex) { HcLog.Trace(MODULE_ID, $"[GIR] Claimed encoder step handler threw: {evex}"); }
            }
        }
    }
}
