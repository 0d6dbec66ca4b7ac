#nullable disable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.Hardware;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services;

public sealed partial class GlobalInputRuntime : IDisposable
{
    private void HookSwitchSync()
    {
        // Interlocked.Exchange lets only the first call attach the handlers. A second subscription
        // would send switch positions twice for every flight start.
        if (Interlocked.Exchange(ref _syncHooked, 1) == 1) return;
        // If the settings can't be read, SyncSwitchesOnFlightStart keeps its current value.
        try { SyncSwitchesOnFlightStart = new SettingsStore().LoadUiSettings().SyncSwitchesOnFlightStart; } catch { }
        // Each hook has its own try, so a failure to reach one sim doesn't stop the other hooks
        // from attaching. The returned task is discarded, so the handler returns at once.
        try { SimConnectService.Instance.FlightStarted += (_, __) => _ = AutoSyncMsfs(); }
        catch (System.Exception ex) { HcLog.Trace(MODULE_ID, $"[SYNC] MSFS hook failed: {ex.Message}"); }
        // Step positions are reset on every flight start, whatever SyncSwitchesOnFlightStart says.
        // Exceptions are swallowed so they don't reach the event source.
        try { SimConnectService.Instance.FlightStarted += (_, __) => { try { ResetStepPositionsForSpawn(); } catch { } }; }
        catch (System.Exception ex) { HcLog.Trace(MODULE_ID, $"[STEP] MSFS hook failed: {ex.Message}"); }
        try { DcsControlService.Instance.Spawned += (_, __) => _ = AutoSync("DCS jet spawned", 2000); }
        catch (System.Exception ex) { HcLog.Trace(MODULE_ID, $"[SYNC] DCS hook failed: {ex.Message}"); }
    }

    private async System.Threading.Tasks.Task AutoSync(string why, int delayMs)
    {
        if (!SyncSwitchesOnFlightStart) return;
        await System.Threading.Tasks.Task.Delay(delayMs).ConfigureAwait(false);
        // Checked again after the delay, so turning the setting off during the wait cancels this
        // sync.
        if (!SyncSwitchesOnFlightStart) return;
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        long last = System.Threading.Interlocked.Read(ref _lastAutoSyncTicks);
        // Elapsed time is converted from Stopwatch ticks to milliseconds. With a Frequency of
        // 10,000,000, a gap of 50,000,000 ticks is 5000 ms, which is under 10000, so this trigger
        // is dropped. A zero value means no sync has run yet. This stops the MSFS and DCS hooks
        // from each sending switch positions for the same spawn.
        if (last != 0 && (now - last) * 1000.0 / System.Diagnostics.Stopwatch.Frequency < 10000) return;
        System.Threading.Interlocked.Exchange(ref _lastAutoSyncTicks, now);
        RequestSwitchSync(why);
    }

    // accept only real aircraft, not the main menu
    private async System.Threading.Tasks.Task AutoSyncMsfs()
    {
        if (!SyncSwitchesOnFlightStart) return;
        bool seen = false;
        bool flying = false;
        try
        {
            var reader = HangarControl.Services.SimConnect.SimConnectService.Instance.SimVarReader;
            await reader.SubscribeAsync("CAMERA STATE", "number").ConfigureAwait(false);
            var start = System.DateTime.UtcNow;
            // The camera state is polled every ReloadDebounceMs for at most three minutes. Once a
            // value has been read, only a value from 2 through 9 ends the wait early.
            while (System.DateTime.UtcNow - start < System.TimeSpan.FromMinutes(3))
            {
                double cameraState;
                if (reader.TryGetValue("CAMERA STATE", "number", out cameraState))
                {
                    seen = true;
                    if (cameraState >= 2 && cameraState <= 9) { flying = true; break; }
                }
                else if (System.DateTime.UtcNow - start > System.TimeSpan.FromSeconds(10)) break;
                await System.Threading.Tasks.Task.Delay(ReloadDebounceMs).ConfigureAwait(false);
            }
        }
        catch (System.Exception ex)
        { HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[SYNC] Camera state read failed: {ex.Message}"); }
        // The sync is skipped only when a value was read but never entered the 2..9 range. If
        // nothing was read, including after an exception before the first read, the sync still
        // goes ahead.
        if (seen && !flying)
        {
            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[SYNC] MSFS never reached the aircraft, switch sync skipped");
            return;
        }
        // Camera state confirmed means a 3000 ms delay. Unknown means 6000 ms, to give the sim
        // more time before switch positions are sent.
        await AutoSync("MSFS flight started", seen ? 3000 : 6000).ConfigureAwait(false);
    }

    public void RequestSwitchSync(string why)
    {
        if (!_running) return;
        int count;
        // The count is read under the same lock as the requests, so the log matches the sessions
        // that were signalled. Nothing is sent or logged while the runtime is stopped.
        lock (_gate) { foreach (var s in _sessions) s.RequestSwitchSync(); count = _sessions.Count; }
        _logger?.LogInfo(MODULE_ID, "GIR-SYNC-SW", $"Sending switch positions to the sim ({why}), {count} device(s)");
    }

    /// <summary>
    /// The multiply is done in double, then truncated. With a Frequency of 10,000,000, 250 ms gives
    /// 2,500,000 ticks.
    /// </summary>
    private static long MsToTicks(int ms) =>
        (long)(ms * (double)Stopwatch.Frequency / 1000.0);

    private HangarControl.Services.AppHangar.AppHangarStore AppHangarStore {
        get {
            if (_appHangarStore == null) {
                try {
                    _appHangarStore = new HangarControl.Services.AppHangar.AppHangarStore();
                    _logger?.LogVerbose(MODULE_ID, "GIR-AH001", "AppHangarStore initialized successfully");
                } catch (System.Exception ex) {
                    _logger?.LogError(MODULE_ID, "GIR-AH-E001", "Failed to initialize AppHangarStore - AppHangar features will be unavailable", ex);
                    // Create a stub that won't break the application
                    _appHangarStore = CreateStubAppHangarStore();
                }
            }
            return _appHangarStore;
        }
    }

    private HangarControl.Services.AppHangar.AppHangarStore CreateStubAppHangarStore() {
        try {
            // Try to create a basic AppHangarStore even if initialization partially failed
            return new HangarControl.Services.AppHangar.AppHangarStore();
        } catch {
            // If even that fails, create a minimal stub
            _logger?.LogCritical(MODULE_ID, "GIR-AH-E002", "Cannot create even stub AppHangarStore - AppHangar completely unavailable");
            // A null result leaves the field null, so the next access tries construction again.
            return null;
        }
    }

    /// <summary>
    /// The shared store instance is preferred, so its reference can be compared on later reloads. A
    /// private store is created only when there is none.
    /// </summary>
    private HangarControl.Services.ControlBindings.ButtonBindingStore _bindingStore = TryGetSharedStoreInstance() ?? new ButtonBindingStore();

    private void StartFileWatchers()
    {
        try
        {
            // Watch button-bindings.json for changes
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "button-bindings.json");
            var directory = Path.GetDirectoryName(appDataPath);
            
            // A watcher is created only if the directory already exists at start. A directory
            // created later is not watched until the watchers are started again.
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                _bindingFileWatcher = new System.IO.FileSystemWatcher(directory, "button-bindings.json")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                    EnableRaisingEvents = true
                };
                // Only in-place writes trigger a reload here. The file being created is not
                // watched, unlike axis-bindings.json.
                _bindingFileWatcher.Changed += OnBindingFileChanged;
                HcLog.Trace(MODULE_ID, "[GIR] File watcher started for button-bindings.json");
            }
            
            // Watch axis-bindings.json for changes (same directory as button bindings)
            var axisAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "axis-bindings.json");
            var axisDirectory = Path.GetDirectoryName(axisAppDataPath);
            
            if (!string.IsNullOrEmpty(axisDirectory) && Directory.Exists(axisDirectory))
            {
                _axisBindingFileWatcher = new System.IO.FileSystemWatcher(axisDirectory, "axis-bindings.json")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
                    EnableRaisingEvents = true
                };
                _axisBindingFileWatcher.Changed += OnAxisBindingFileChanged;
                _axisBindingFileWatcher.Created += OnAxisBindingFileChanged;  // Also watch for file creation
                HcLog.Trace(MODULE_ID, "[GIR] File watcher started for axis-bindings.json");
            }
            
            // Watch the hangars directory so window toggle bindings reload automatically
            var hangarDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "hangars");
            if (Directory.Exists(hangarDir))
            {
                // Subdirectories and deletions are included, so removing a profile file also drops
                // its toggles.
                _appHangarFileWatcher = new System.IO.FileSystemWatcher(hangarDir, "*.json")
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
                    IncludeSubdirectories = true,  // Watch all profile files in all hangar directories
                    EnableRaisingEvents = true
                };
                _appHangarFileWatcher.Changed += OnAppHangarFileChanged;
                _appHangarFileWatcher.Created += OnAppHangarFileChanged;
                _appHangarFileWatcher.Deleted += OnAppHangarFileChanged;
                HcLog.Trace(MODULE_ID, "[GIR] File watcher started for AppHangar");
            }
        }
        catch (System.Exception ex)
        {
            HcLog.Trace(MODULE_ID, $"[GIR] Failed to start file watchers: {ex.Message}");
        }
    }

    private void StopFileWatchers()
    {
        try
        {
            if (_bindingFileWatcher != null)
            {
                // Events are disabled before Dispose so no handler starts during teardown. Nulling
                // the field lets StartFileWatchers create it again.
                _bindingFileWatcher.EnableRaisingEvents = false;
                _bindingFileWatcher.Dispose();
                _bindingFileWatcher = null;
            }
            
            if (_axisBindingFileWatcher != null)
            {
                _axisBindingFileWatcher.EnableRaisingEvents = false;
                _axisBindingFileWatcher.Dispose();
                _axisBindingFileWatcher = null;
            }
            
            if (_appHangarFileWatcher != null)
            {
                _appHangarFileWatcher.EnableRaisingEvents = false;
                _appHangarFileWatcher.Dispose();
                _appHangarFileWatcher = null;
            }
        }
        catch
        {
            // Ignore watcher cleanup errors
        }
    }

    private void OnBindingFileChanged(object sender, System.IO.FileSystemEventArgs e)
    {
        // Rate limit: don't reload too frequently
        var now = Stopwatch.GetTimestamp();
        // FileSystemWatcher often raises several Changed events for one save. Events within
        // ReloadDebounceMs of the last accepted one are dropped, not deferred, and the stamp is
        // set even if the reload then fails.
        if (now - _lastBindingReloadTicks < MsToTicks(ReloadDebounceMs)) return;
        _lastBindingReloadTicks = now;

        HcLog.Trace(MODULE_ID, "[GIR] Binding file changed, reloading bindings only...");
        
        try
        {
            // Only reload the bindings, don't rebuild the entire session
            var newStore = TryGetSharedStoreInstance();
            // Sessions are reloaded only when a different shared store instance is returned. A
            // null or unchanged instance leaves the current bindings as they are.
            if (newStore != null && !ReferenceEquals(newStore, _bindingStore))
            {
                _bindingStore = newStore;
                
                // Quietly update bindings in existing sessions without full rebuild
                lock (_gate)
                {
                    HcLog.Trace(MODULE_ID, $"[GIR] Incrementally reloading {_sessions.Count} sessions");
                    foreach (var session in _sessions)
                    {
                        // Reload only bindings for this session
                        session.ReloadBindings(_activeProfileId);
                    }
                }
                // Re-resolve + rebuild axis toggles against the fresh store.
                // Without this, leftPod.axis.ui.toggle.* added in the UI
                // after Start never arms until the next full Stop/Start.
                RebuildAxisToggleRegistry();
            }
        }
        catch (System.Exception ex)
        {
            HcLog.Trace(MODULE_ID, $"[GIR] Binding reload failed: {ex.Message}");
        }
    }

    private void OnAxisBindingFileChanged(object sender, System.IO.FileSystemEventArgs e)
    {
        // Rate limit: don't reload too frequently
        var now = Stopwatch.GetTimestamp();
        // Unlike the button handler, this reloads sessions whether or not the shared store
        // instance has changed.
        if (now - _lastAxisBindingReloadTicks < MsToTicks(ReloadDebounceMs)) return;
        _lastAxisBindingReloadTicks = now;

        HcLog.Trace(MODULE_ID, "[GIR] Axis binding file changed, reloading sessions...");

        try
        {
            // Simple reload: just rebuild sessions (axis range toggles don't need complex logic)
            lock (_gate)
            {
                foreach (var session in _sessions)
                {
                    // Just reload bindings for each session
                    session.ReloadBindings(_activeProfileId);
                }
            }
            // Re-resolve + rebuild axis toggles against the fresh store
            // so enabling leftPod.axis.ui.toggle.* in the UI works
            // without a Stop/Start.
            RebuildAxisToggleRegistry();
        }
        catch (System.Exception ex)
        {
            HcLog.Trace(MODULE_ID, $"[GIR] Axis binding reload failed: {ex.Message}");
        }
    }
    
    private void OnAppHangarFileChanged(object sender, System.IO.FileSystemEventArgs e)
    {
        // Rate limit: don't reload too frequently
        var now = Stopwatch.GetTimestamp();
        if (now - _lastAppHangarReloadTicks < MsToTicks(ReloadDebounceMs)) return;
        _lastAppHangarReloadTicks = now;

        HcLog.Trace(MODULE_ID, "[GIR] AppHangar file changed, reloading window toggles...");
        
        try
        {
            // Reload window toggle bindings from AppHangar
            RefreshWindowToggleBindings();
        }
        catch (System.Exception ex)
        {
            HcLog.Trace(MODULE_ID, $"[GIR] AppHangar reload failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Focus-edge hot-attach source: fires when devices (re)appear/(dis)appear.
    /// If a device bound to the ACTIVE profile shows up after Start and has no
    /// session, rebuild sessions so BuildSessions picks it up. Covers
    /// "plug USB + click window before Stop/Start", which the file watcher
    /// can't (device JSON is unchanged content-wise).
    /// </summary>
    private void OnDevicePresenceChanged(IReadOnlyCollection<Guid> present)
    {
        if (!_running || present == null) return;
        var now = Stopwatch.GetTimestamp();
        // The cooldown stamp is set only when a rebuild is actually queued. Presence events that
        // need nothing don't start the cooldown.
        if (now - _lastPresenceRebuildTicks < MsToTicks(PresenceRebuildDebounceMs)) return;
        try
        {
            // Without an active profile there are no bound devices to attach.
            if (_activeProfileId == Guid.Empty) return;
            var store = new DeviceStore();
            var devices = store.Load(_activeProfileId);
            // Only devices marked IsActive in the active profile count. A present device that is
            // already in a session, or not in this profile, never causes a rebuild.
            var activeIds = new HashSet<Guid>(devices.Where(d => d.IsActive).Select(d => d.Id));
            if (activeIds.Count == 0) return;

            bool BoundButUnsessioned()
            {
                HashSet<Guid> liveDeviceIds;
                bool r;
                // Sessions are snapshotted under _gate because BuildSessions replaces them on
                // another thread.
                lock (_gate)
                {
                    liveDeviceIds = new HashSet<Guid>(_sessions.Select(s => s.DeviceId));
                    r = present.Any(g => activeIds.Contains(g) && !liveDeviceIds.Contains(g));
                }
                return r;
            }

            if (!BoundButUnsessioned()) return;
            _lastPresenceRebuildTicks = now;
            _logger?.LogVerbose(MODULE_ID, "GIR-PRESENCE-REBUILD",
                "Active device arrived after start; rebuilding sessions to hot-attach it");
            HcLog.Trace(MODULE_ID, "[GIR] Active-but-unsessioned device detected; rebuilding sessions");
            // Off the input/UI thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Checked again on the pool thread, since Stop may have run between queueing
                    // and execution. PrimeSessions must follow BuildSessions, so the new sessions
                    // exist before they are primed.
                    if (!_running) return;
                    BuildSessions();
                    PrimeSessions();
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "GIR-PRESENCE-ERR2",
                        $"Presence-driven rebuild failed: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(MODULE_ID, "GIR-PRESENCE-ERR",
                $"OnDevicePresenceChanged failed: {ex.Message}");
        }
    }

    private readonly object _gate = new();
    private readonly List<Session> _sessions = new();
    
    // Injected button tracking for SWITCH position based actions (delayed execution)
    private readonly ConcurrentDictionary<string, int> _injectedStepIndex = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The byte value is unused; this dictionary serves as a case-insensitive set of keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _injectedStepModeKeys = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, System.Timers.Timer> _injectedLongTimers = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _injectedLongFired = new(System.StringComparer.OrdinalIgnoreCase);
    
    // Press-vs-release distinction. The raw PRESSED bit (independent of the
    // hold timer) tells a true release even when a held-chord is still
    // assigned; clean press→release gap drives double-tap.
    private readonly ConcurrentDictionary<string, bool> _injectedPressState = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _injectedLastReleaseTicks = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, System.Timers.Timer> _injectedDoubleTapTimers = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, System.Timers.Timer> _injectedHoldTimers = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _injectedDoubleTapConsumed = new(System.StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, string> _injectedPendingDcsRelease = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _injectedHeldChord = new(System.StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, bool> _injectedShortFiredOnPress = new(System.StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, bool> _injectedHoldStarted = new(System.StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, (uint DeviceId, uint Button, long PressedTimestamp)> _injectedHeldVJoy = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ButtonBindingStore.MouseActionKind> _injectedHeldMouse = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, object> _injectedKeyLocks = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ButtonBindingStore.ActionSpec> _injectedHoldSpec = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, int> _injectedSeqRunning = new(System.StringComparer.OrdinalIgnoreCase);

    private Guid _activeProfileId = Guid.Empty;

    public Guid ActiveProfileId => _activeProfileId;
    
    private readonly long _variableFlagCheckInterval = Stopwatch.Frequency / 10; // Check every 100ms

    // Cached runtime configuration (poll interval only)
    private volatile int _currentPollMs = 40; // 25Hz default

    // Cached per-(device,button) bindings for the window-toggle
    // triggers. Keyed "{guid}|{index}|{trigger}". Populated by
    // RefreshWindowToggleBindings; values hold the
    // (hangarId, profileId, appId) tuple.
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(System.Guid hangarId, System.Guid profileId, string appId)>> _windowToggleBindings = new();
    // Parallel cache of the human-readable name for each bound toggle
    // ("App Hangar show/hide: LAMP TEST (Hangar / Profile) on Long Press").
    // Kept in the SAME pass as _windowToggleBindings so the tray balloon and the
    // UI consume the runtime's truth instead of re-reading app-hangar.json and
    // drifting (the balloon went silent when a second app shared a button:
    // TryParse of "a, b" -> Guid.Empty -> that toggle skipped).
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> _windowToggleLabels = new();

    // Heartbeat of what the UI poll thread is actually carrying (button
    // transitions, axis values, injected pending/held state). Throttled so the
    // log stays informative without flooding at the poll rate.
    private DateTime _lastPollHeartbeat = DateTime.MinValue;

    private readonly FlagStore _flagStore = new FlagStore();

    /// <summary>
    /// Private, so instances come only from inside the class. App.Logger may be null, which is why
    /// every log call uses ?.
    /// </summary>
    private GlobalInputRuntime()
    {
        _logger = App.Logger;
        _logger?.LogVerbose(MODULE_ID, "GIR-001", "GlobalInputRuntime initialized");
    }

    /// <summary>
    /// Window-toggle labels currently bound to (device, buttonIndex), straight
    /// from the runtime's own cache -- the same (device,button,trigger) -> app
    /// map the button handler fires on. The tray balloon reads THIS instead of
    /// re-reading app-hangar.json and re-deriving the label, so it can't drift
    /// from actual behaviour (multiple apps per button, Guid parsing edge
    /// cases). Empty when nothing is bound.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> GetWindowToggleClaims(
        System.Guid deviceId, int buttonIndex)
    {
        var result = new System.Collections.Generic.List<string>();
        try
        {
            // Trigger ordinals 0 through 3 are gathered in order. A new list is returned on every
            // call, and it is empty when nothing is bound or on any exception.
            for (int triggerOrdinal = 0; triggerOrdinal <= 3; triggerOrdinal++)
            {
                if (_windowToggleLabels.TryGetValue($"{deviceId}|{buttonIndex}|{triggerOrdinal}", out var labels))
                    result.AddRange(labels);
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// True when (device, button) is bound (in the live cache) to a
    /// window-toggle command on trigger slot 0, 2 or 3. The UI uses this to
    /// hide the "Add Command" button when a button is already wired into
    /// App Hangar.
    /// </summary>
    public bool IsButtonConsumedByWindowToggle(System.Guid deviceId, int buttonIndex)
    {
        try
        {
            // Ordinal 1 is not checked, so a button bound only on that trigger reports false.
            return _windowToggleBindings.ContainsKey($"{deviceId}|{buttonIndex}|0")
                || _windowToggleBindings.ContainsKey($"{deviceId}|{buttonIndex}|2")
                || _windowToggleBindings.ContainsKey($"{deviceId}|{buttonIndex}|3");
        }
        catch { return false; }
    }

    // Re-read the hangars + repopulate _windowToggleBindings.
    public void RefreshWindowToggleBindings()
    {
        // Both caches are built into new dictionaries and swapped in after the load. A failed load
        // leaves them empty, or filled only up to the failing app, until the next refresh.
        var newBindings = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<(System.Guid hangarId, System.Guid profileId, string appId)>>();
        var newLabels = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
        try
        {
            // Every assigned trigger (Short Press, Long Press, On Release,
            // While Held) is cached as its own key.
            var hangars = AppHangarStore.LoadAllHangars();
            foreach (var hangar in hangars)
            {
                foreach (var profile in hangar.Profiles)
                {
                    foreach (var app in profile.Applications)
                    {
                        // Apps without a binding, or not toggleable, are left out of both caches.
                        if (app.ToggleBinding == null || !app.IsToggleable) continue;
                        // Persisted bindings can carry a device GUID the physical
                        // stick no longer has (replaced stick -> new GUID); resolve
                        // to the current twin or the toggle never fires.
                        Guid deviceId = DeviceIdAliases.Resolve(app.ToggleBinding.DeviceId);
                        // The key format "{guid}|{index}|{trigger ordinal}" must match the lookups
                        // in GetWindowToggleClaims and IsButtonConsumedByWindowToggle.
                        string key = $"{deviceId}|{app.ToggleBinding.ButtonIndex}|" +
                                     $"{(int)app.ToggleBinding.Trigger}";
                        if (!newBindings.TryGetValue(key, out var list))
                        {
                            list = new();
                            newBindings[key] = list;
                        }
                        // Entries are appended, so several apps on one key all fire. Guid.Parse
                        // throws on an id that is not a GUID, which ends the whole refresh at that
                        // app.
                        list.Add((
                            System.Guid.Parse(hangar.Id),
                            System.Guid.Parse(profile.Id),
                            app.Id));
                        if (!newLabels.TryGetValue(key, out var labels))
                        {
                            labels = new();
                            newLabels[key] = labels;
                        }
                        // Any trigger value not listed here is labelled Short Press.
                        string trig = app.ToggleBinding.Trigger switch
                        {
                            HangarControl.Models.AppHangar.LaunchableApp.ToggleTrigger.LongPress => "Long Press",
                            HangarControl.Models.AppHangar.LaunchableApp.ToggleTrigger.OnRelease => "On Release",
                            HangarControl.Models.AppHangar.LaunchableApp.ToggleTrigger.WhileHeld => "While Held",
                            _ => "Short Press"
                        };
                        string appName = string.IsNullOrWhiteSpace(app.Name)
                            ? "an app" : app.Name;
                        // Labels are added in the same pass and order as the bindings, so both
                        // lists for a key line up entry for entry.
                        labels.Add(
                            $"App Hangar show/hide: {appName} ({hangar.Name} / {profile.Name}) on {trig}");
                    }
                }
            }
            // This counts keys, not apps. Two apps sharing one button and trigger count once.
            HcLog.Trace(MODULE_ID, $"[GIR] Loaded {newBindings.Count} window toggle bindings");
        }
        catch (System.Exception ex)
        {
            HcLog.Trace(MODULE_ID, $"[GIR] RefreshWindowToggleBindings failed: {ex.Message}");
        }
        finally
        {
            _windowToggleBindings = newBindings;
            _windowToggleLabels = newLabels;
        }
    }

}
