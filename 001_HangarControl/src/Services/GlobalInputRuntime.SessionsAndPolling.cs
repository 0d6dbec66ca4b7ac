/*
 * Builds one input session for each attached DirectInput device that the active profile lists,
 * then polls those sessions on a self-rescheduling one-shot timer and relays flag changes to them.
 * BuildSessions disposes the old sessions and enumerates devices, retrying and falling back to the
 * last good device list. It maps each device to a profile entry, opens a reader for it and
 * registers its encoders. Poll runs each tick: it picks the poll rate, syncs the profile on a
 * throttle, evaluates variable triggers and then polls every session. BuildSessions,
 * PrimeSessions, Poll and ApplyFlagOperation all read or replace _sessions only while holding
 * _gate.
 */
using SharpDX.DirectInput;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.Input;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        /// <summary>
        /// Replaces _sessions with a fresh set for _activeProfileId; any exception is logged and
        /// rethrown to the caller.
        /// </summary>
        void BuildSessions()
        {
            // Holding _gate for the whole rebuild, including retry sleeps, blocks Poll and
            // ApplyFlagOperation from seeing a half-built session list.
            lock (_gate)
            {
                try
                {
                    _logger?.LogVerbose(MODULE_ID, "GIR-101", $"Building device sessions for profile {_activeProfileId:D}");
                    HcLog.Trace(MODULE_ID, $"[GIR] ===== REBUILDING SESSIONS - Profile={_activeProfileId:D}, OldCount={_sessions.Count} =====");

                    // Old sessions are disposed and the list is cleared before enumeration, so if
                    // a later step throws, _sessions holds only the sessions added up to that
                    // point.
                    foreach (var s in _sessions)
                    {
                        HcLog.Trace(MODULE_ID, $"[GIR] Disposing session for device {s.DeviceId:D}");
                        s.Dispose();
                    }
                    _sessions.Clear();

                    // Load the profile's devices before the DirectInput enumeration loop.
                    var devices = new DeviceStore().Load(_activeProfileId);
                    // Profile entry IDs for a direct lookup; a device opens only if its instance
                    // GUID is in this set or it is paired with an entry below.
                    var activeDeviceIds = new HashSet<Guid>(
                        devices.Where(d => d.IsActive).Select(d => d.Id));

                    // Single enumeration pass
                    {
                        _logger?.LogVerbose(MODULE_ID, "GIR-ENUM-001", "DirectInput: enumerating attached GameControl devices...");

                        // ✅ Use DirectInputEnumerator + retry with increasing timeouts
                        List<DeviceInstance> rawDevices = null;
                        // Each attempt waits longer: 3000 ms, then 5000 ms, then 8000 ms, so a
                        // full failure costs about 16 s of enumeration plus two debounce sleeps.
                        int[] timeoutsMs = new[] { 3000, 5000, 8000 };
                        int maxRetries = timeoutsMs.Length;

                        for (int attempt = 0; attempt < maxRetries; attempt++)
                        {
                            try
                            {
                                if (attempt > 0)
                                {
                                    _logger?.LogVerbose(MODULE_ID, "GIR-ENUM-RETRY",
                                        $"DirectInput: retry attempt {attempt + 1} with {timeoutsMs[attempt]}ms timeout");
                                }

                                // An empty result counts as a failure, so a machine with no
                                // controllers still runs all three attempts before falling back.
                                var enumerated = DirectInputEnumerator.GetRawDevices(timeoutsMs[attempt], canDeclareWedge: true);
                                if (enumerated.Count > 0)
                                {
                                    // Sorting by product GUID, then instance GUID, makes the
                                    // session order and the order in which paired profile entries
                                    // are claimed repeatable when the same hardware is present.
                                    rawDevices = enumerated.OrderBy(d => d.ProductGuid).ThenBy(d => d.InstanceGuid).ToList();
                                    // The cache is overwritten only by a non-empty result, so it
                                    // always holds the last list that found at least one device.
                                    _cachedDeviceList = rawDevices;
                                    break;
                                }
                                else
                                {
                                    _logger?.LogWarning(MODULE_ID, "GIR-ENUM-TIMEOUT",
                                        $"DirectInput enumeration attempt {attempt + 1} returned no devices within {timeoutsMs[attempt]}ms");
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(MODULE_ID, "GIR-ENUM-ERR",
                                    $"DirectInput enumeration attempt {attempt + 1} failed: {ex.Message}");
                            }

                            // No sleep after the final attempt, because nothing follows it but the
                            // fallback.
                            if (attempt < maxRetries - 1)
                            {
                                Thread.Sleep(ReloadDebounceMs);
                            }
                        }

                        if (rawDevices == null)
                        {
                            // The fallback reuses the cached list itself, not a copy, and may name
                            // devices that are no longer attached; opening those then fails in
                            // TryOpen below.
                            if (_cachedDeviceList != null && _cachedDeviceList.Count > 0)
                            {
                                _logger?.LogWarning(MODULE_ID, "GIR-ENUM-FALLBACK",
                                    $"DirectInput enumeration failed after {maxRetries} attempts. Falling back to cached device list ({_cachedDeviceList.Count} devices).");
                                HcLog.Trace(MODULE_ID, $"[GIR] Enumeration failed — using cached device list ({_cachedDeviceList.Count} devices)");
                                rawDevices = _cachedDeviceList;
                            }
                            else
                            {
                                _logger?.LogError(MODULE_ID, "GIR-ENUM-FAIL",
                                    $"DirectInput device enumeration failed after {maxRetries} attempts. No cached fallback available.");
                                HcLog.Trace(MODULE_ID, "[GIR] DirectInput enumeration failed after all retries. No cache available.");
                                // With no devices and no cache the loop below runs zero times and
                                // the rebuild ends with no sessions rather than an exception.
                                rawDevices = new List<DeviceInstance>();
                            }
                        }

                        _logger?.LogVerbose(MODULE_ID, "GIR-ENUM-002", $"DirectInput: enumerated {rawDevices.Count} device(s)");

                        // Pre-compute InstanceGuids of all enumerated devices — used to exclude them
                        // so we never grant a profile entry to a device already directly represented.
                        var enumeratedInstanceIds = new HashSet<Guid>(rawDevices.Select(x => x.InstanceGuid));

                        // Track which profile entries have been granted to DirectInput devices.
                        // Prevents duplicate sessions when multiple DI instances match the
                        // same DisplayName set but there is no PID to differentiate them.
                        var claimedWinWingEntries = new HashSet<Guid>();

                        // Pre-count WinWing DirectInput devices that the profile does not list directly.
                        int winWingPending = rawDevices.Count(x =>
                            !activeDeviceIds.Contains(x.InstanceGuid) && IsWinWingDevice(x));

                        // Each device is skipped, opened directly, or paired with a profile entry
                        // and then opened; a failure on one device does not stop the loop.
                        foreach (var x in rawDevices)
                        {
                            // Safe accessor: SharpDX name properties can throw
                            string productName;
                            string instanceName;
                            var diGuid = x.InstanceGuid;

                            // If a name property throws, it becomes empty, so the substring checks
                            // below simply do not match instead of aborting the rebuild.
                            try { productName = x.ProductName ?? string.Empty; }
                            catch { productName = string.Empty; }

                            try { instanceName = x.InstanceName ?? string.Empty; }
                            catch { instanceName = string.Empty; }

                            // Skip Stream Deck — handled separately
                            if (productName.IndexOf("Stream Deck", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                productName.IndexOf("StreamDeck", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                productName.IndexOf("Elgato", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                instanceName.IndexOf("Stream Deck", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                instanceName.IndexOf("StreamDeck", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                instanceName.IndexOf("Elgato", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                HcLog.Trace(MODULE_ID, $"[GIR] Skipping Stream Deck device from DirectInput: {productName} ({diGuid:D})");
                                _logger?.LogVerbose(MODULE_ID, "GIR-103", $"Skipping Stream Deck device from DirectInput: {productName} ({diGuid:D})");
                                continue;
                            }

                            // WinWing fix: DirectInput gives a random InstanceGuid per session, but
                            // the profile stores the stable SetupAPI GUID. For devices whose name
                            // identifies them as WinWing, look up the profile by name/PID instead.
                            bool isWinWing =
                                productName.IndexOf("WINWING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                productName.IndexOf("WINCTRL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                instanceName.IndexOf("WINWING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                instanceName.IndexOf("WINCTRL", StringComparison.OrdinalIgnoreCase) >= 0;

                            // Build the effective profile GUID to look up in activeDeviceIds
                            Guid effectiveGuid = diGuid;
                            // A device listed directly in the profile keeps its own instance GUID
                            // as its session ID, and the pairing block below is bypassed.
                            bool isActive = activeDeviceIds.Contains(diGuid);

                            // For a vendor-matched device not listed directly, up to three rules
                            // run in order: PID, then name overlap, then sole remaining pair. The
                            // first rule that matches claims the profile entry.
                            if (isWinWing && !isActive)
                            {
                                // Try to match WinWing DirectInput device to a profile entry.
                                // Multiple profile entries may share the same WINWING/WINCTRL display
                                // name with distinct PIDs.
                                // 1st pass: match by PID. 2nd pass: try explicit name overlap between
                                // the profile entry's stored names and the DirectInput device names.
                                int diPid = GetWinWingProductId(x);

                                // Collect ALL profile entries that qualify as WinWing by name
                                // and are not already enumerated or claimed.
                                var wwProfileCandidates = devices.Where(d =>
                                    d.IsActive &&
                                    !enumeratedInstanceIds.Contains(d.Id) &&   // not already live-enumerated
                                    !claimedWinWingEntries.Contains(d.Id) &&   // not already granted to another DI device
                                    (d.VendorId == 0x4098 ||
                                     d.DisplayName?.IndexOf("WINWING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     d.DisplayName?.IndexOf("WINCTRL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     d.FriendlyName?.IndexOf("WINWING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     d.FriendlyName?.IndexOf("WINCTRL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     d.DisplayName?.IndexOf("VID:4098", StringComparison.OrdinalIgnoreCase) >= 0)
                                ).ToList();

                                // 1st pass: match by PID (definitive for same-name multi-PID hubs)
                                DeviceStore.DeviceDto matchedProfile = diPid > 0
                                    ? wwProfileCandidates.FirstOrDefault(d => d.ProductId == diPid)
                                    : null;

                                // 2nd pass: explicit name overlap between profile's stored names
                                // and the DirectInput device names.
                                if (matchedProfile == null)
                                {
                                    // The name overlap holds in either direction,
                                    // case-insensitively, so a profile name "Throttle Base"
                                    // matches a device named "Throttle Base II" and the reverse.
                                    // Blank names on either side are skipped so an empty string
                                    // cannot match everything.
                                    matchedProfile = wwProfileCandidates.FirstOrDefault(d =>
                                    {
                                        foreach (var profName in new[] { d.DisplayName, d.FriendlyName })
                                        {
                                            if (string.IsNullOrWhiteSpace(profName)) continue;
                                            foreach (var diName in new[] { productName, instanceName })
                                            {
                                                if (string.IsNullOrWhiteSpace(diName)) continue;
                                                if (profName.IndexOf(diName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                    diName.IndexOf(profName, StringComparison.OrdinalIgnoreCase) >= 0)
                                                    return true;
                                            }
                                        }
                                        return false;
                                    })
                                    // Last resort: if there is exactly one unenumerated WinWing profile
                                    // entry and exactly one unmatched WinWing DI device, pair them.
                                    ?? (winWingPending == 1 && wwProfileCandidates.Count == 1
                                        ? wwProfileCandidates[0]
                                        : null);
                                }

                                // When no rule matches, isActive stays false and the device falls
                                // through to the skip branch below.
                                if (matchedProfile != null)
                                {
                                    isActive = true;
                                    effectiveGuid = matchedProfile.Id;
                                    // Claiming the entry removes it from the candidate list of
                                    // every later device in this loop, so two identical devices
                                    // cannot share one profile entry.
                                    claimedWinWingEntries.Add(matchedProfile.Id);
                                    HcLog.Trace(MODULE_ID, $"[GIR] WinWing mapping: DirectInput {diGuid:D} -> HID GUID {effectiveGuid:D}");
                                    _logger?.LogVerbose(MODULE_ID, "GIR-WW-MAP",
                                        $"WinWing '{productName}': DirectInput {diGuid:D} paired with profile entry '{matchedProfile.DisplayName}' ({effectiveGuid:D})");
                                }
                                else
                                {
                                    _logger?.LogVerbose(MODULE_ID, "GIR-WW-NOMAP",
                                        $"WinWing '{productName}' ({diGuid:D}) has no matching profile entry, not opened");
                                }
                            }

                            // The reader is opened on the live DirectInput GUID, but the session
                            // is keyed by effectiveGuid, which is the paired profile entry ID when
                            // a pairing happened.
                            if (activeDeviceIds.Count > 0 && isActive)
                            {
                                _logger?.LogVerbose(MODULE_ID, "GIR-ENUM-OPEN", $"DirectInput: opening {diGuid:D}");
                                var reader = new DirectInputReader(diGuid);
                                // IntPtr.Zero is passed as the window handle; when opening fails,
                                // the reason comes back in openError.
                                if (reader.TryOpen(IntPtr.Zero, out var openError))
                                {
                                    // Sessions are added in enumeration order, which sets the
                                    // order Poll visits them on each tick.
                                    _sessions.Add(new Session(effectiveGuid, reader, _bindingStore, this, _activeProfileId));

                                    // Clear stale alias for this device ID.
                                    DeviceIdAliases.ForgetAliasFor(effectiveGuid);

                                    // Register library encoders for the DirectInput device.
                                    EncoderManager.Instance.RegisterLibraryEncoders(diGuid, reader.HardwareId);

                                    if (isWinWing)
                                    {
                                        int diProdId = GetWinWingProductId(x);
                                        // When the PID is known, only the three listed PIDs
                                        // qualify; only when it is unknown (zero or less) does the
                                        // fallback test the product name for "PAP" or "FCU".
                                        var isWinWingFcu = (diProdId > 0 && (0xBA01 == diProdId || 0xBC1D == diProdId || 0xBF0F == diProdId))
                                            || (diProdId <= 0 && (productName.IndexOf("PAP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                productName.IndexOf("FCU", StringComparison.OrdinalIgnoreCase) >= 0));

                                        if (isWinWingFcu)
                                        {
                                            EncoderManager.Instance.RegisterWinWingFcuEncoders(effectiveGuid.ToString());
                                        }
                                    }
                                }
                                else
                                {
                                    // A device that fails to open gets no session; its reader is
                                    // disposed and any error from that disposal is ignored, so the
                                    // next device is still processed.
                                    _logger?.LogError(MODULE_ID, "GIR-ENUM-OPEN-FAIL", $"DirectInput: open failed for {diGuid:D}: {openError}");
                                    try { reader.Dispose(); } catch { }
                                }
                            }
                            else
                            {
                                // Reached by skip-listed devices' opposite case: devices not in
                                // the profile and not paired.
                                HcLog.Trace(MODULE_ID, $"[GIR] Skipping... {productName} ({diGuid:D})");
                            }
                        }
                    }

                    _logger?.LogVerbose(MODULE_ID, "GIR-102", $"Built {_sessions.Count} device session(s)");
                    // These two run only after the new session list is complete, and only when the
                    // rebuild has not thrown.
                    RefreshWindowToggleBindings();
                    RebuildAxisToggleRegistry();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "GIR-E101", "Failed to build sessions", ex);
                    // Rethrowing lets the caller see that the rebuild failed instead of continuing
                    // with an incomplete session list.
                    throw;
                }
            }
        }

        /// <summary>
        /// Calls Prime on each current session under _gate, so the list cannot be replaced partway
        /// through the loop.
        /// </summary>
        void PrimeSessions()
        {
            lock (_gate)
            {
                foreach (var s in _sessions)
                {
                    s.Prime();
                }
            }
        }

        /// <summary>
        /// The timer is a one-shot that this method re-arms at the end of each tick, so the period
        /// can change from tick to tick.
        /// </summary>
        void Poll(object _)
        {
            // Pausing or disposing only disables the timer; the catch ignores the
            // ObjectDisposedException that Change throws on a timer that is already disposed.
            if (!_running || _disposed)
            {
                // Stop timer if paused or disposed
                try { _timer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                return;
            }

            // ✅ REENTRANCY GUARD: skip this tick if a previous poll is still running
            if (Interlocked.Exchange(ref _polling, 1) == 1)
            {
                // Still busy — reschedule without resetting the timer period
                _timer?.Change(_currentPollMs, Timeout.Infinite);
                // The busy branch re-arms the timer without touching _polling, which stays owned
                // by the tick that set it.
                return;
            }

            _pollCount++;
            if ((DateTime.UtcNow - _lastPollHeartbeat).TotalSeconds >= 5)
            {
                _lastPollHeartbeat = DateTime.UtcNow;
            }

            try
            {
                // All deadlines below are compared in Stopwatch ticks.
                var now = Stopwatch.GetTimestamp();

                // Once the active window set in _stayActiveUntilTicks has passed, the next re-arm
                // uses the idle period.
                if (now >= _stayActiveUntilTicks)
                {
                    // Back to idle rate (40ms = 25Hz)
                    _currentPollMs = PollMsIdle;
                }

                // Active profile detection: sync if index changed
                if (now >= _nextProfileSyncTicks)
                {
                    // A sync skipped during the switch cooldown is not retried early: the next
                    // check is still pushed 2000 ms out, so at most one sync runs per 2 s.
                    if (now >= _profileSwitchCooldownUntil)
                        SyncActiveProfileIfIndexChanged();

                    // MsToTicks converts the 2000 ms interval into Stopwatch ticks so it can be
                    // added to now.
                    _nextProfileSyncTicks = now + MsToTicks(2000);
                }

                // Variable triggers: evaluate periodically
                if (_lastVariableFlagCheck == 0 || (now - _lastVariableFlagCheck) > _variableFlagCheckInterval)
                {
                    // Trigger errors are only traced, so a failing trigger never stops the session
                    // polling below.
                    try
                    {
                        FlagRuntimeService.Instance.EvaluateVariableTriggers();
                    }
                    catch (Exception ex)
                    {
                        HcLog.Trace(MODULE_ID, $"[FLAG] Error evaluating variable triggers: {ex.Message}");
                    }
                    // The timestamp is updated even when evaluation threw, which keeps a failing
                    // trigger from retrying on every tick.
                    _lastVariableFlagCheck = now;
                }

                // Sessions are polled under _gate, so a concurrent rebuild waits until this pass
                // finishes.
                lock (_gate)
                {
                    for (int i = 0; i < _sessions.Count; i++)
                        _sessions[i].Poll(_activeProfileId);
                }
            }
            finally
            {
                // The flag is cleared before re-arming, so the next tick cannot find it stale and
                // skip work.
                Interlocked.Exchange(ref _polling, 0);
                // Only reschedule if still running (timer may have been paused/disposed during this tick)
                if (_running)
                    _timer?.Change(_currentPollMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Passes a button event to FlagRuntimeService; errors are logged and traced but not
        /// thrown, so the caller's input handling continues.
        /// </summary>
        void EvaluateFlagTriggers(Guid deviceId, int buttonIndex, string pressType)
        {
            // Delegate to unified FlagRuntimeService
            try
            {
                FlagRuntimeService.Instance.EvaluateHardwareTriggers(deviceId, buttonIndex, pressType);
                // This verbose log is written only when the evaluation returned without throwing.
                _logger?.LogVerbose(MODULE_ID, "GIR-FLAG-001", $"Delegated flag evaluation to FlagRuntimeService for device {deviceId}, button {buttonIndex}, press type {pressType}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "GIR-FLAG-002", $"Error evaluating flag triggers for device {deviceId}, button {buttonIndex}, press type {pressType}", ex);
                HcLog.Trace(MODULE_ID, $"[GIR] Error evaluating flag triggers: {ex.Message}");
            }
        }

        /// <summary>
        /// Called when a Flag Set/Clear/Toggle action fires. Stores the new value in
        /// FlagRuntimeService and mirrors it to all active sessions so their Flag.* input
        /// sources get the change immediately.
        /// </summary>
        public static void ApplyFlagOperation(ButtonBindingStore.ActionKind operation, string flagName)
        {
            // A blank flag name exits before any state is read or written.
            if (string.IsNullOrWhiteSpace(flagName)) return;

            bool newValue;
            // Action kinds other than the three flag actions return without writing anything.
            switch (operation)
            {
                case ButtonBindingStore.ActionKind.SetFlag:
                    newValue = true;
                    break;
                case ButtonBindingStore.ActionKind.ClearFlag:
                    newValue = false;
                    break;
                case ButtonBindingStore.ActionKind.ToggleFlag:
                    // Toggle reads the stored value first, so a flag that is false becomes true,
                    // and a second toggle sets it back to false.
                    newValue = !FlagRuntimeService.Instance.GetFlagState(flagName);
                    break;
                default:
                    return;
            }

            // Store in the single source of truth
            FlagRuntimeService.Instance.SetFlagState(flagName, newValue);

            // Snapshot sessions under lock
            List<Session> snapshot;
            // The list is copied under _gate and SetFlag runs outside it, so the lock is not held
            // while sessions update and Poll is not blocked for that time.
            lock (Instance._gate)
            {
                snapshot = Instance._sessions.ToList();
            }
            // Errors from a single session are ignored so the remaining sessions still receive the
            // new value.
            foreach (var s in snapshot)
            {
                try { s.SetFlag(flagName, newValue); } catch { }
            }

            HcLog.Trace(MODULE_ID, $"[Flag] ApplyFlagOperation: {operation} '{flagName}' -> {newValue} (mirrored to {snapshot.Count} session(s))");
        }
    }
}
