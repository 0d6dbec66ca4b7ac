/*
 * Runs one local touch-panel server per configured panel for the active profile. StartForProfile
 * first calls Stop, then loads the profile's panel configs and creates a TouchPanelServer for each
 * one, routing every server event to a handler tagged with that panel's id. It then starts a ~30
 * Hz poll timer, syncs the VR overlays and, on a background task, pushes layouts and opens
 * browsers or local windows. EnsurePanelRunning, RefreshPanel and StopPanel add, update or remove
 * a single panel without restarting the rest. Shared state is split across several locks:
 * _zoneLock for zone engagement and arming, _panelRingLock for the cached profile list, and
 * separate locks for SimVar and DCS subscriptions; _panels itself is a concurrent dictionary.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.TouchPanel
{
    public sealed partial class TouchPanelRuntime : IDisposable
    {
        /// <summary>
        /// Source name passed to every log and trace call in this class.
        /// </summary>
        private const string MODULE_ID = "TouchPanelRuntime";
        private long _lastSimScanTicks;
        /// <summary>
        /// Used as both the first delay and the period of the PollAllPanels timer, so the first
        /// poll fires 33 ms after start; 1000 / 33 gives about 30 polls per second.
        /// </summary>
        private const int STATE_POLL_MS = 33; // ~30 Hz
        private volatile bool _pollInProgress;
        private Guid _activeProfileId;
        private System.Threading.Timer? _statePollTimer;
        /// <summary>
        /// Volatile so other threads see the flag without a lock. Stop clears it first, and it is
        /// set only after the poll timer exists.
        /// </summary>
        private volatile bool _isRunning;
        private bool _lastSimConnectState;

        private const int LVarMinRefreshMs  = 250;   // per-name refresh interval
        private const int LVarReadsPerSecond = 25;   // global read budget
        private const int LVarStaleAfterMs   = 5000; // drop cached reads older than this
        private long _lvarLastPruneTicks;

        private const int LVarAfterPressMs = 200;

        private bool _lastDcsConnectedState;

        private const int HoldContinuousMs    = 32;    // ~30 Hz

        private const int ZONE_ACCEL_HISTORY = 4;
        private const int ZONE_ACCEL_THRESHOLD_MS = 60;
        private long _bridgeWarmTicks;
        private int _bridgeWarmBusy;

        private long _lastRefocusTicks;

        private string? _simWindowProc;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Maps a press kind to the group of seven binding properties for that kind. Any kind not
        /// listed, including Short, falls through to the Short fields. For example, PressKind.Hold
        /// selects Hold, HoldActionMode, HoldSequence, HoldStep, HoldGate, HoldToggleOnSeq and
        /// HoldToggleOffSeq.
        /// </summary>
        private static PressSlot GetSlot(ButtonBindingStore.ButtonBinding b, PressKind kind) => kind switch
        {
            PressKind.Long => new PressSlot(b.Long, b.LongActionMode, b.LongSequence, b.LongStep, b.LongGate, b.LongToggleOnSeq, b.LongToggleOffSeq),
            PressKind.Hold => new PressSlot(b.Hold, b.HoldActionMode, b.HoldSequence, b.HoldStep, b.HoldGate, b.HoldToggleOnSeq, b.HoldToggleOffSeq),
            PressKind.Release => new PressSlot(b.Release, b.ReleaseActionMode, b.ReleaseSequence, b.ReleaseStep, b.ReleaseGate, b.ReleaseToggleOnSeq, b.ReleaseToggleOffSeq),
            PressKind.DoubleTap => new PressSlot(b.DoubleTap, b.DoubleTapActionMode, b.DoubleTapSequence, b.DoubleTapStep, b.DoubleTapGate, b.DoubleTapToggleOnSeq, b.DoubleTapToggleOffSeq),
            _ => new PressSlot(b.Short, b.ShortActionMode, b.ShortSequence, b.ShortStep, b.ShortGate, b.ShortToggleOnSeq, b.ShortToggleOffSeq),
        };

        /// <summary>
        /// Builds the _inputStates key: the panel Guid in "D" form (36 characters with hyphens),
        /// then "|", then the widget id. Lookups ignore case because that dictionary uses
        /// OrdinalIgnoreCase.
        /// </summary>
        private static string InputKey(Guid panelId, string widgetId) => panelId.ToString("D") + "|" + widgetId;

        private IntPtr _simWindowHandle = IntPtr.Zero;

        /// <summary>
        /// Running panels keyed by config id. It is a concurrent dictionary because the poll timer,
        /// background tasks and public calls all read or change it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PanelInstance> _panels = new();

        // SimVar names currently subscribed. Guarded by _subscriptionLock.
        private readonly HashSet<string> _subscribedSimVars = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _subscriptionLock = new();

        /// <summary>
        /// The LVar cache, pending set and next-read times all ignore name case, and Stop clears
        /// all three together.
        /// </summary>
        private readonly ConcurrentDictionary<string, double> _lvarCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _lvarPending = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, long> _lvarNextRead = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both DCS subscription sets are guarded by _dcsSubscriptionLock. Stop clears them in the
        /// same lock as the DCS connected flag.
        /// </summary>
        private readonly HashSet<int> _subscribedDcsArgs = new();
        private readonly HashSet<string> _subscribedDcsLoGets = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _dcsSubscriptionLock = new();

        // Tracks panel URLs already opened this session so we don't duplicate
        // browser tabs when panels are added/restarted.
        private readonly HashSet<int> _launchedPorts = new();

        // Open local windows hosting each panel, keyed by panelId.
        private readonly ConcurrentDictionary<Guid, TouchPanelLocalWindow> _localWindows = new();

        // Cached list of panels for the *currently active profile*. Refreshed on
        // StartForProfile.
        private List<TouchPanelConfig> _profilePanelConfigs = new();
        /// <summary>
        /// Guards _profilePanelConfigs. StartForProfile replaces the whole list, and Stop and
        /// StopPanel shrink it.
        /// </summary>
        private readonly object _panelRingLock = new();

        // Input state keyed by panelId|widgetId.
        private readonly ConcurrentDictionary<string, WidgetInputState> _inputStates =
            new(StringComparer.OrdinalIgnoreCase);
        // Per-panel set of 'engaged' zone widget ids.
        private readonly Dictionary<Guid, HashSet<string>> _engagedZones = new();
        // `_armedZoneByPanel` records which zone on each panel is currently armed.
        // `_lastArmedPanel` caches the last key in dictionary order.
        private readonly Dictionary<Guid, string> _armedZoneByPanel = new();
        /// <summary>
        /// When the panel named here loses its arm, this is reset to whichever key the dictionary
        /// enumerates last, or Guid.Empty if none remain.
        /// </summary>
        private Guid _lastArmedPanel = Guid.Empty;
        /// <summary>
        /// Guards _engagedZones, _armedZoneByPanel and _lastArmedPanel. RebuildZoneClaims is always
        /// called while holding it in this code.
        /// </summary>
        private readonly object _zoneLock = new();

        // Per-widget acceleration history.
        private readonly Dictionary<Guid, long[]> _zoneAccelHistory = new();
        private readonly Dictionary<Guid, int> _zoneAccelIdx = new();
        private readonly object _zoneAccelLock = new();

        private readonly object _bridgeSendGate = new();
        private Task _bridgeSendTail = Task.CompletedTask;

        /// <summary>
        /// Subscribes to physical button and zone-token events once, for the instance's lifetime.
        /// The constructor is private, so no outside code can create an instance.
        /// </summary>
        private TouchPanelRuntime()
        {
            GlobalInputRuntime.ButtonPressed += OnPhysicalButton;
            GlobalInputRuntime.ZoneTokenFired += OnPhysicalToken;
        }

        public void StartForProfile(Guid profileId)
        {
            TraceMessage traceMsg;
            bool traceEnabled;
            // The trace text is built only when traceEnabled comes back true; the message is then
            // passed to HcLog.Trace by reference in every case.
            traceMsg = new TraceMessage(39, 1, MODULE_ID, out traceEnabled);
            if (traceEnabled) { traceMsg.AppendLiteral("[TPR-DEBUG] StartForProfile called for "); traceMsg.AppendFormatted(profileId); }
            HcLog.Trace(MODULE_ID, ref traceMsg);
            try
            {
                // Called without arguments, so local windows stay open across a profile switch.
                // Stop also empties _panels, the launched ports and all subscriptions, so each
                // start begins from a clean state.
                Stop();
                HcLog.Trace(MODULE_ID, "[TPR-DEBUG] Stop() completed");
                _activeProfileId = profileId;
                // Migration and default gauge seeding run before any config is loaded, so the
                // loads below see the migrated data.
                TouchPanelStore.MigrateIfNeeded(profileId);
                GaugeLibraryStore.SeedDefaultsIfNeeded();
                HcLog.Trace(MODULE_ID, "[TPR-DEBUG] MigrateIfNeeded done");
                // configs decides which servers start here. The separate all-panels list goes into
                // the cache under _panelRingLock.
                var configs = TouchPanelStore.LoadPanelsForProfile(profileId);
                lock (_panelRingLock)
                    _profilePanelConfigs = TouchPanelStore.LoadAllPanelsForProfile(profileId);
                var wantedIds = new HashSet<Guid>(configs.Select(c => c.Id));
                // Iterates over a copied key list so windows can be closed during the loop.
                // Because Stop just cleared _panels, in practice any window whose id is not in the
                // new configs is closed.
                foreach (var existing in _localWindows.Keys.ToList())
                    if (!wantedIds.Contains(existing) && !_panels.ContainsKey(existing))
                        CloseLocalWindow(existing);
                traceMsg = new TraceMessage(49, 1, MODULE_ID, out traceEnabled);
                if (traceEnabled) { traceMsg.AppendLiteral("[TPR-DEBUG] LoadPanelsForProfile returned "); traceMsg.AppendFormatted(configs.Count); traceMsg.AppendLiteral(" panels"); }
                HcLog.Trace(MODULE_ID, ref traceMsg);

                // With no panels the method syncs VR and returns before the timer and DCS hooks, so
                // IsRunning stays false from Stop().
                if (configs.Count == 0)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-001", $"No attached TouchPanels for profile {profileId}");
                    SyncVr();
                    return;
                }

                // Each panel has its own try block, so one panel that fails to build is logged and
                // the others still start.
                foreach (var config in configs)
                {
                    try
                    {
                        var server = new TouchPanelServer();
                        var panel = new PanelInstance
                        {
                            Config = config,
                            Server = server,
                            CurrentPage = 0,
                        };

                        // Each lambda captures config.Id so the shared handlers know which panel
                        // raised the event. ButtonReleased is wired to an empty handler.
                        server.ButtonPressed += (row, btn, cid) => OnButtonPressed(config.Id, row, btn, cid);
                        server.ButtonReleased += (row, btn, cid) => { };
                        server.WidgetPressed += wid => OnWidgetPressed(config.Id, wid);
                        server.WidgetReleased += wid => OnWidgetReleased(config.Id, wid);
                        server.WidgetCancelled += wid => OnWidgetCancelled(config.Id, wid);
                        server.PageNavRequested += p => OnPageNavRequested(config.Id, p);
                        server.ClientConnected += cid => OnClientConnected(config.Id, cid);
                        server.GaugeWriteRequested += (wid, setter, val) => OnGaugeWrite(config.Id, wid, setter, val);
                        server.ZoneEngageRequested += (wid, engaged) => OnZoneEngage(config.Id, wid, engaged);
                        server.FocusTaken += cid => OnFocusTaken(config.Id, cid);
                        server.SliderStep += (wid, dir) => OnSliderStep(config.Id, wid, dir);
                        server.SliderValue += (wid, val) => OnSliderValue(config.Id, wid, val);

                        // The panel is registered before its server starts in the background, so
                        // events and polls can find it as soon as the server is live.
                        _panels[config.Id] = panel;
                        StartServerInBackground(server, config);

                        _log?.LogVerbose(MODULE_ID, "TPR-002",
                            $"Started panel '{config.Name}' on port {config.Port} ({config.Width}x{config.Height}, {config.Pages.Count} pages)");
                    }
                    catch (Exception ex)
                    {
                        _log?.LogError(MODULE_ID, "TPR-E001",
                            $"Failed to start panel '{config.Name}': {ex.Message}", ex);
                    }
                }

                // DCS hooks, the timer and _isRunning are set even if every panel failed inside
                // the loop.
                HookDcsEvents();
                _statePollTimer = new System.Threading.Timer(
                    PollAllPanels, null, STATE_POLL_MS, STATE_POLL_MS);

                _isRunning = true;
                SyncVr();

                // Fire-and-forget task. After 500 ms it broadcasts each panel's layout; 500 ms
                // later it opens browser tabs and then local windows. It enumerates _panels as it
                // stands at that moment, not the configs loaded above.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(500);
                    foreach (var p in _panels.Values)
                        await BroadcastLayoutAsync(p);

                    await Task.Delay(500);
                    foreach (var p in _panels.Values)
                    {
                        if (!p.Config.Enabled || !p.Config.AutoOpenBrowser)
                            continue;
                        // HashSet.Add returns false for a port already launched, so two enabled
                        // panels on the same port open only one tab. Stop clears the set.
                        lock (_launchedPorts) { if (!_launchedPorts.Add(p.Config.Port)) continue; }
                        try
                        {
                            // UseShellExecute hands the URL to the shell, which opens it in the
                            // default browser. Launch failures are ignored.
                            Process.Start(new ProcessStartInfo($"http://localhost:{p.Config.Port}")
                            { UseShellExecute = true });
                        }
                        catch { }
                    }

                    // Local windows are opened independently of the browser flag; an enabled panel
                    // can get both.
                    foreach (var p in _panels.Values)
                    {
                        if (p.Config.Enabled && p.Config.AutoOpenLocalWindow)
                            LaunchLocalWindow(p.Config);
                    }
                });

                _log?.LogVerbose(MODULE_ID, "TPR-003",
                    $"TouchPanel runtime started: {_panels.Count} panels for profile {profileId}");
                traceMsg = new TraceMessage(54, 1, MODULE_ID, out traceEnabled);
                if (traceEnabled) { traceMsg.AppendLiteral("[TPR-DEBUG] StartForProfile completed, "); traceMsg.AppendFormatted(_panels.Count); traceMsg.AppendLiteral(" panels running"); }
                HcLog.Trace(MODULE_ID, ref traceMsg);
            }
            catch (Exception ex)
            {
                // Errors outside the per-panel blocks are only traced, not rethrown or logged as
                // errors. The runtime may then be left partly started, with _isRunning as it was
                // at the point of failure.
                traceMsg = new TraceMessage(19, 1, MODULE_ID, out traceEnabled);
                if (traceEnabled) { traceMsg.AppendLiteral("[TPR-DEBUG] FATAL: "); traceMsg.AppendFormatted(ex); }
                HcLog.Trace(MODULE_ID, ref traceMsg);
            }
        }

        public void Stop(bool closeLocalWindows = false)
        {
            // Cleared first, then DCS events are unhooked and the timer disposed, before the
            // servers are stopped.
            _isRunning = false;
            UnhookDcsEvents();
            _statePollTimer?.Dispose();
            _statePollTimer = null;
            foreach (var panel in _panels.Values)
            {
                try
                {
                    // Stop and Dispose exceptions are swallowed so one faulty server cannot block
                    // teardown of the rest.
                    panel.Server.Stop();
                    panel.Server.Dispose();
                }
                catch { }
            }
            _panels.Clear();
            // Zone state is cleared and claims rebuilt in one locked step, so no other thread sees
            // a half-cleared set.
            lock (_zoneLock) { _engagedZones.Clear(); _armedZoneByPanel.Clear(); _lastArmedPanel = Guid.Empty; RebuildZoneClaims(); }
            // Passes null, whereas StopPanel passes its own panel id.
            ResetInputStates(null);
            lock (_subscriptionLock) { _subscribedSimVars.Clear(); }
            lock (_dcsSubscriptionLock) { _subscribedDcsArgs.Clear(); _subscribedDcsLoGets.Clear(); _lastDcsConnectedState = false; }
            _lvarCache.Clear(); _lvarPending.Clear(); _lvarNextRead.Clear();
            lock (_launchedPorts) _launchedPorts.Clear();
            // Only Stop(true), as called by Dispose, closes local windows and resyncs VR. A plain
            // Stop leaves both alone.
            if (closeLocalWindows) CloseAllLocalWindows();
            lock (_panelRingLock) _profilePanelConfigs.Clear();
            _simWindowHandle = IntPtr.Zero;
            if (closeLocalWindows) SyncVr();
            _log?.LogVerbose(MODULE_ID, "TPR-004", "TouchPanel runtime stopped");
        }

        public void Dispose()
        {
            Stop(true);
        }

        // ── Public queries for VR service ────────────────────────────────

        public List<TouchPanelConfig> GetRunningPanelConfigs()
        {
            // Returns a new list, so callers can enumerate it while panels change.
            return _panels.Values.Select(p => p.Config).ToList();
        }

        // ── VR overlay sync — keeps overlays in sync with panels ──
        private void SyncVr()
        {
            // VR sync failures are logged as warnings and never propagate to the panel lifecycle.
            try { Services.VR.VrOverlayService.Instance.SyncPanels(GetRunningPanelConfigs()); }
            catch (Exception ex) { _log?.LogWarning(MODULE_ID, "TPR-W040", $"VR sync failed: {ex.Message}"); }
        }

        public List<(Guid Id, string Name, int Port, bool Connected)> GetRunningPanels()
        {
            // Connected is true when the server reports at least one client.
            return _panels.Select(p => (p.Key, p.Value.Config.Name, p.Value.Config.Port,
                p.Value.Server.ClientCount > 0)).ToList();
        }

        public bool IsPanelServerRunning(Guid panelId) =>
            _panels.TryGetValue(panelId, out var p) && p.Server.IsRunning;

        public bool IsPanelLanEnabled(Guid panelId) =>
            _panels.TryGetValue(panelId, out var p) && p.Server.LanEnabled;

        public void RefreshPanel(Guid panelId, TouchPanelConfig config)
        {
            // Unknown panel ids are ignored. For a known panel, the config is swapped,
            // TrackedState is emptied, the ring entry is updated, the panel's zones are released,
            // VR is synced, and the new layout is broadcast on a background task.
            if (!_panels.TryGetValue(panelId, out var panel)) return;
            panel.Config = config;
            panel.TrackedState.Clear();
            UpsertPanelInRing(config);
            ReleaseZonesForPanel(panelId);
            SyncVr();
            _ = Task.Run(() => BroadcastLayoutAsync(panel));
        }

        // Clears engaged zones + arm claims for a panel whose page layout is
        // about to change.
        private void ReleaseZonesForPanel(Guid panelId)
        {
            // Guid.Empty is never a key in the zone dictionaries, so there is nothing to release
            // for it.
            if (panelId == Guid.Empty) return;
            lock (_zoneLock)
            {
                bool hadEngaged = _engagedZones.Remove(panelId);
                bool hadArm     = _armedZoneByPanel.Remove(panelId);
                if (_lastArmedPanel == panelId)
                    _lastArmedPanel = _armedZoneByPanel.Count > 0 ? _armedZoneByPanel.Keys.Last() : Guid.Empty;
                if (hadEngaged || hadArm)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-ZONE-RESET",
                        $"Released engaged zones on panel {panelId} (page rebuilt)");
                    // Claims are rebuilt only when this panel actually had an engaged zone or an
                    // arm.
                    RebuildZoneClaims();
                }
            }
        }

        // Panel-instance variant for callers that already hold the PanelInstance.
        // Falls through to Guid overload after a dictionary scan.
        private void ReleaseZonesForPanel(PanelInstance panel)
        {
            // Linear scan that matches by reference. A panel instance not found in _panels is a
            // no-op.
            foreach (var kvp in _panels)
            {
                if (ReferenceEquals(kvp.Value, panel))
                {
                    ReleaseZonesForPanel(kvp.Key);
                    return;
                }
            }
        }

        /// <summary>
        /// Push a widget geometry update (x/y/w/h) to the panel.
        /// </summary>
        public void PushWidgetGeometry(Guid panelId, Guid widgetId,
            double x, double y, double w, double h)
        {
            if (!_panels.TryGetValue(panelId, out var panel)) return;
            // Guid.ToString() gives the same hyphenated "D" form used elsewhere for panel ids.
            var update = new TouchPanelWidgetUpdate
            {
                Id = widgetId.ToString(),
                X = x, Y = y, W = w, H = h,
            };
            // Fire-and-forget; a failed broadcast is not observed here.
            _ = Task.Run(() => panel.Server.BroadcastWidgetUpdateAsync(update));
        }

        // Start a newly-added panel without bouncing existing ones. Idempotent — if
        // the panel is already running, falls through to RefreshPanel.
        public void EnsurePanelRunning(TouchPanelConfig config)
        {
            // An id that is already running is treated as a refresh rather than creating a second
            // server on it.
            if (_panels.ContainsKey(config.Id)) { RefreshPanel(config.Id, config); return; }
            try
            {
                var server = new TouchPanelServer();
                var panel = new PanelInstance
                {
                    Config = config,
                    Server = server,
                    CurrentPage = 0,
                };
                server.ButtonPressed += (row, btn, cid) => OnButtonPressed(config.Id, row, btn, cid);
                server.ButtonReleased += (row, btn, cid) => { };
                server.WidgetPressed += wid => OnWidgetPressed(config.Id, wid);
                server.WidgetReleased += wid => OnWidgetReleased(config.Id, wid);
                server.WidgetCancelled += wid => OnWidgetCancelled(config.Id, wid);
                server.PageNavRequested += p => OnPageNavRequested(config.Id, p);
                server.ClientConnected += cid => OnClientConnected(config.Id, cid);
                server.GaugeWriteRequested += (wid, setter, val) => OnGaugeWrite(config.Id, wid, setter, val);
                server.ZoneEngageRequested += (wid, engaged) => OnZoneEngage(config.Id, wid, engaged);
                server.FocusTaken += cid => OnFocusTaken(config.Id, cid);
                server.SliderStep += (wid, dir) => OnSliderStep(config.Id, wid, dir);
                server.SliderValue += (wid, val) => OnSliderValue(config.Id, wid, val);

                _panels[config.Id] = panel;
                UpsertPanelInRing(config);
                StartServerInBackground(server, config);
                // A timer is created only if none exists. This means adding a panel after
                // StartForProfile returned early with zero panels still starts polling, while a
                // running runtime does not get a second timer.
                if (_statePollTimer == null)
                    _statePollTimer = new System.Threading.Timer(
                        PollAllPanels, null, STATE_POLL_MS, STATE_POLL_MS);
                _isRunning = true;
                { var tmsg = new TraceMessage(51, 2, MODULE_ID, out bool en); if (en) { tmsg.AppendLiteral("[TPR-DEBUG] EnsurePanelRunning: started '"); tmsg.AppendFormatted(config.Name); tmsg.AppendLiteral("' on port "); tmsg.AppendFormatted(config.Port); } HcLog.Trace(MODULE_ID, ref tmsg); }
                SyncVr();

                // Only this panel's layout is broadcast after 500 ms; no browser or local window
                // is launched from this path.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(500);
                    await BroadcastLayoutAsync(panel);
                });
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "TPR-E002",
                    $"Failed to start panel '{config.Name}': {ex.Message}", ex);
                { var tmsg = new TraceMessage(39, 1, MODULE_ID, out bool en); if (en) { tmsg.AppendLiteral("[TPR-DEBUG] EnsurePanelRunning FAILED: "); tmsg.AppendFormatted(ex.Message); } HcLog.Trace(MODULE_ID, ref tmsg); }
            }
        }

        public void StopPanel(Guid panelId, bool closeLocalWindow = false)
        {
            // Removes the server after stopping it. With closeLocalWindow set, it also closes the
            // panel's window and resyncs VR.
            if (_panels.TryGetValue(panelId, out var panel))
            {
                try
                {
                    panel.Server.Stop();
                    panel.Server.Dispose();
                }
                catch
                {
                }
                _panels.TryRemove(panelId, out _);

                if (closeLocalWindow)
                    CloseLocalWindow(panelId);
                lock (_panelRingLock)
                    _profilePanelConfigs.RemoveAll(c => c.Id == panelId);
                if (closeLocalWindow) SyncVr();
            }
            // Zone and input cleanup runs even when the id was not in _panels. It follows the same
            // rules as ReleaseZonesForPanel but without the Guid.Empty check or the log entry.
            lock (_zoneLock)
            {
                bool hadEngaged = _engagedZones.Remove(panelId);
                bool hadArm = _armedZoneByPanel.Remove(panelId);
                if (_lastArmedPanel == panelId)
                    _lastArmedPanel = _armedZoneByPanel.Count > 0 ? _armedZoneByPanel.Keys.Last() : Guid.Empty;
                if (hadEngaged || hadArm)
                    RebuildZoneClaims();
            }
            ResetInputStates(panelId);
        }
    }
}
