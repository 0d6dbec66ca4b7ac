/*
 * Discovers WinWing MCDU HID devices, opens one device object per selected product ID, and keeps
 * each display fed by a content provider. Start enumerates and opens the devices, gives each
 * healthy one a HomeMcduProvider, then starts a 100 ms timer whose OnTick lets every slot's
 * provider render into that slot's screen buffer and sends the buffer when it changed. Key events
 * from each driver go to whatever provider the slot holds at that moment. Aircraft events from the
 * SimConnect, DCS and XPlane services feed ApplyAutoDetect, which moves all healthy slots to a
 * matching registry provider or back to the home screen. Slot and provider changes run under the
 * single _gate lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Xml.Linq;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.WinWing.Providers;
using HidSharp;

namespace HangarControl.Services.WinWing
{
    /// <summary>
    /// Runtime manager for WinWing MCDU display devices.
    /// Enumerates connected MCDUs via HIDSharp, creates a WinWingMcduDevice per active instance,
    /// and drives the render loop using a timer.
    /// </summary>
    public sealed class WinWingMcduRuntime : IDisposable
    {
        /// <summary>
        /// Process-wide singleton; the constructor is private, so every caller shares this one set
        /// of slots, timer and event subscriptions.
        /// </summary>
        public static WinWingMcduRuntime     Instance { get; } = new WinWingMcduRuntime();
        private static readonly ILogService   _log = App.Logger;
        /// <summary>
        /// Guards _slots, the providers held in them and _currentProviderId. Start,
        /// TryDetectCurrentAircraft and ApplyAutoDetect can take it again on the same thread, which
        /// works because C# lock is re-entrant.
        /// </summary>
        private readonly object              _gate = new object();
        /// <summary>
        /// One slot per device that opened successfully in the last Start; emptied by Stop_NoLock.
        /// </summary>
        private readonly List<McduSlot>      _slots = new List<McduSlot>();
        /// <summary>
        /// Created only when at least one device opened; null while stopped.
        /// </summary>
        private System.Timers.Timer          _tickTimer;
        private const string                 MODULE_ID = "WwMcduRt";

        private bool                         _isRunning;
        private bool                         _disposed;
        /// <summary>
        /// 0 when idle, 1 while an OnTick pass runs; System.Timers.Timer raises Elapsed on pool
        /// threads, so a slow pass could otherwise overlap the next one.
        /// </summary>
        private int _polling;
        /// <summary>
        /// Keeps the three aircraft events from getting a second handler, which would run
        /// ApplyAutoDetect twice per event.
        /// </summary>
        private bool                         _eventsSubscribed;
        /// <summary>
        /// "home" after Start or a fallback to the home screen, a registry entry Id after an
        /// auto-detect swap, and null after a manual assignment or Stop; ApplyAutoDetect compares
        /// against it to skip swapping to the provider it already set.
        /// </summary>
        private string                       _currentProviderId;

        private WinWingMcduRuntime()
        {
        }

        // ═══════════════════════════════════════════════════════════════════════
        // PUBLIC PROPERTIES
        // ═══════════════════════════════════════════════════════════════════════

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Counts only slots whose device currently reports healthy, so it can be lower than the
        /// number of devices opened by Start.
        /// </summary>
        public int ActiveDeviceCount
        {
            get
            {
                lock (_gate)
                    return _slots.Count(s => s.Device.IsHealthy);
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // DEVICE DISCOVERY
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>Enumerates connected WinWing MCDU devices.</summary>
        public IReadOnlyList<McduDescriptor> EnumerateMcdus()
        {
            // Stays the return value even on failure, so a failing HID enumeration yields the
            // descriptors found so far (possibly none) instead of an exception.
            var results = new List<McduDescriptor>();
            try
            {
                // Several HID entries can carry the same product ID; the set keeps one descriptor
                // per PID, so seen.Add returns false for every repeat and it is skipped.
                var seen = new HashSet<int>();
                foreach (var h in DeviceList.Local.GetHidDevices())
                {
                    if (h.VendorID == McduHidProtocol.WINWING_VID && McduHidProtocol.IsMcduPid(h.ProductID) && seen.Add(h.ProductID))
                    {
                        results.Add(new McduDescriptor(h.ProductID));
                        _log?.LogVerbose(MODULE_ID, "MCRT-040",
                            $"Found MCDU: PID=0x{h.ProductID:X4} ({McduHidProtocol.SeatNameForPid(h.ProductID)})");
                    }
                }

                _log?.LogVerbose(MODULE_ID, "MCRT-041", $"MCDU enumeration: {results.Count} device(s)");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "MCRT-E040", "MCDU enumeration failed", ex);
            }
            return results;
        }

        /// <summary>
        /// Rechecks the live HID list on every read and does not depend on Start; any exception
        /// during enumeration reads as false.
        /// </summary>
        public bool HasMcduDevices
        {
            get
            {
                try
                {
                    return DeviceList.Local.GetHidDevices().Any(d =>
                        d.VendorID == McduHidProtocol.WINWING_VID && McduHidProtocol.IsMcduPid(d.ProductID));
                }
                catch { return false; }
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>Start the MCDU runtime: enumerate devices, open HID, start render loop.</summary>
        public void Start(List<string> enabledMcduIds = null)
        {
            // The whole start sequence, including its sleeps, runs under the lock, so ticks,
            // provider changes and GetSlotInfo wait until it ends. With two selected devices it
            // takes at least 300 + 2 × 600 = 1500 ms.
            lock (_gate)
            {
                try
                {
                    // DIAG: dump all WinWing HID devices at trace level
                    try
                    {
                        // Trace output only; a failure here is caught on its own so it cannot stop
                        // the runtime from starting.
                        foreach (var h in DeviceList.Local.GetHidDevices().Where(d => d.VendorID == McduHidProtocol.WINWING_VID))
                        {
                            HcLog.Trace(MODULE_ID, $"[MCDU-DIAG] WinWing HID: PID=0x{h.ProductID:X4} " +
                                $"MaxOut={h.GetMaxOutputReportLength()} MaxIn={h.GetMaxInputReportLength()} " +
                                $"Name={h.GetProductName()}");
                        }
                    }
                    catch (Exception ex)
                    {
                        HcLog.Trace(MODULE_ID, $"[MCDU-DIAG] Enum error: {ex.Message}");
                    }

                    // Stopping first makes Start a restart: previous devices are disposed and
                    // events unsubscribed before the bus is enumerated again.
                    Stop_NoLock();
                    Thread.Sleep(300);

                    _log?.LogVerbose(MODULE_ID, "MCRT-100", "Starting MCDU runtime");

                    // Called while holding _gate; EnumerateMcdus takes no lock of its own.
                    var all = EnumerateMcdus();
                    if (all.Count == 0)
                    {
                        _log?.LogVerbose(MODULE_ID, "MCRT-101", "No MCDU devices found");
                        return;
                    }

                    // A null or empty list selects every MCDU found. Otherwise ids match HcId
                    // ignoring case, so "winwing:mcdu:1234" selects the descriptor built from PID
                    // 0x1234, whose HcId is "winwing:mcdu:1234".
                    var selected = (enabledMcduIds != null && enabledMcduIds.Count > 0)
                        ? all.Where(d => enabledMcduIds.Any(id => string.Equals(id, d.HcId, StringComparison.OrdinalIgnoreCase))).ToList()
                        : all.ToList();

                    if (selected.Count == 0)
                    {
                        _log?.LogVerbose(MODULE_ID, "MCRT-102", "No enabled MCDUs matched");
                        return;
                    }

                    foreach (var desc in selected)
                    {
                        // The device is created before the settle delay and opened after it; a
                        // device that fails to open is disposed and gets no slot.
                        var dev = new WinWingMcduDevice(desc.ProductId);
                        Thread.Sleep(600); // USB settle
                        if (dev.Open())
                        {
                            var slot = new McduSlot(dev);
                            _slots.Add(slot);
                            _log?.LogVerbose(MODULE_ID, "MCRT-103", $"MCDU opened: {desc.DisplayName}");
                        }
                        else
                        {
                            _log?.LogWarning(MODULE_ID, "MCRT-W103", $"Failed to open MCDU: {desc.DisplayName}");
                            dev.Dispose();
                        }
                    }

                    // When no device opened, the timer is never created and _isRunning stays false
                    // from Stop_NoLock, so OnTick and ApplyAutoDetect stay idle.
                    if (_slots.Count > 0)
                    {
                        _tickTimer = new System.Timers.Timer(100);
                        _tickTimer.Elapsed += OnTick;
                        _tickTimer.Start();
                        _isRunning = true;

                        _log?.LogVerbose(MODULE_ID, "MCRT-104", $"MCDU runtime started: {_slots.Count} device(s)");

                        // Assign default HomeMcduProvider to all devices
                        foreach (var slot in _slots.Where(s => s.Device.IsHealthy))
                            AssignProvider(slot, new HomeMcduProvider());
                        // Set even if no slot was healthy enough to receive the home provider.
                        _currentProviderId = "home";

                        // Subscribe to aircraft change events from all simulators
                        SubscribeToAircraftEvents();

                        // Try to detect the aircraft already running (late start)
                        TryDetectCurrentAircraft();
                    }
                }
                catch (Exception ex)
                {
                    _log?.LogError(MODULE_ID, "MCRT-E100", "Failed to start MCDU runtime", ex);
                }
            }
        }

        /// <summary>Stop the MCDU runtime and close all HID devices.</summary>
        public void Stop()
        {
            lock (_gate)
                Stop_NoLock();
        }

        /// <summary>
        /// Expects the caller to hold _gate. _isRunning is cleared first so a tick that has not yet
        /// reached its first check returns at once.
        /// </summary>
        private void Stop_NoLock()
        {
            try
            {
                _isRunning = false;
                UnsubscribeFromAircraftEvents();
                _currentProviderId = null;

                if (_tickTimer != null)
                {
                    _tickTimer.Stop();
                    // Detaching the handler before disposal keeps a disposed timer from pointing
                    // back at this singleton.
                    _tickTimer.Elapsed -= OnTick;
                    _tickTimer.Dispose();
                    _tickTimer = null;
                }

                // Provider deactivation and device disposal each have their own try, so one
                // failing slot does not leave later devices open.
                foreach (var slot in _slots)
                {
                    try { slot.Provider?.Deactivate(); slot.Provider = null; } catch { }
                    try { slot.Device.Dispose(); }
                    catch { }
                }

                _slots.Clear();
                // Resets the overlap flag so the first ticks after a later Start are not skipped
                // by a leftover value.
                Interlocked.Exchange(ref _polling, 0);
                _log?.LogVerbose(MODULE_ID, "MCRT-201", "MCDU runtime stopped");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "MCRT-E200", "Error stopping MCDU runtime", ex);
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // PROVIDER MANAGEMENT
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>Assign a content provider to a specific MCDU by product ID.</summary>
        public bool SetProvider(int productId, IMcduContentProvider provider)
        {
            // Looks up the slot by product ID without checking health. It leaves
            // _currentProviderId unchanged, so the next auto-detect result may replace this
            // provider.
            lock (_gate)
            {
                var slot = _slots.FirstOrDefault(s => s.Device.ProductId == productId);
                if (slot == null) return false;
                return AssignProvider(slot, provider);
            }
        }

        /// <summary>Assign a provider to the first MCDU (convenience for single-MCDU setups).</summary>
        public bool SetProvider(IMcduContentProvider provider)
        {
            lock (_gate)
            {
                // Picks the first healthy slot in opening order. Clearing _currentProviderId makes
                // the next aircraft event apply its match even if it names the provider that was
                // active before.
                var slot = _slots.FirstOrDefault(s => s.Device.IsHealthy);
                if (slot == null) return false;
                _currentProviderId = null;
                return AssignProvider(slot, provider);
            }
        }

        /// <summary>Assign different providers per-side (CP/FO).</summary>
        public void SetProviderForAll(Func<int, IMcduContentProvider> providerFactory)
        {
            lock (_gate)
            {
                // The factory runs once per healthy slot and gets that slot's product ID, so each
                // seat can receive its own provider instance; unhealthy slots keep what they had.
                foreach (var slot in _slots.Where(s => s.Device.IsHealthy))
                    AssignProvider(slot, providerFactory(slot.Device.ProductId));
                _currentProviderId = null;
            }
        }

        /// <summary>Clear the provider from all MCDUs (blank screens).</summary>
        public void ClearAllProviders()
        {
            lock (_gate)
            {
                // Covers unhealthy slots as well, so every provider is deactivated.
                foreach (var slot in _slots)
                    AssignProvider(slot, null);
                _currentProviderId = null;
            }
        }

        /// <summary>
        /// Shared by every assignment path; callers hold _gate. Returns false only when an
        /// exception escapes, and by then slot.Provider may already hold the new provider.
        /// </summary>
        private bool AssignProvider(McduSlot slot, IMcduContentProvider provider)
        {
            try
            {
                // Deactivate old provider
                if (slot.Provider != null)
                {
                    try { slot.Provider.Deactivate(); } catch { }
                }

                // Stored even when the driver is null; in that case nothing is activated or sent
                // and the method still returns true.
                slot.Provider = provider;
                var driver = slot.Device.Driver;

                // Key wiring comes before Activate so keys pressed during activation already reach
                // the new provider.
                if (provider != null && driver != null)
                {
                    // Wire key events
                    WireKeys(slot);

                    // Activate provider — it renders into the screen buffer
                    provider.Activate(slot.Screen, driver);

                    // Send initial frame
                    if (slot.Screen.HasChanges())
                        driver.SendDisplay(slot.Screen);

                    _log?.LogVerbose(MODULE_ID, "MCRT-301",
                        $"Provider '{provider.ProviderId}' -> {slot.Device.DisplayName}");
                }
                else if (provider == null && driver != null)
                {
                    // Clear the display when no provider
                    slot.Screen.Clear();
                    // The cleared buffer is sent at once rather than left for OnTick, which skips
                    // slots without a provider.
                    driver.SendDisplay(slot.Screen);
                    driver.AllLedsOff();
                }

                return true;
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "MCRT-E301",
                    $"Provider assign failed: {slot.Device.DisplayName}", ex);
                return false;
            }
        }

        /// <summary>
        /// Wires a slot once, guarded by KeysWired. The handler reads slot.Provider at the moment
        /// of each key event, so later provider swaps need no rewiring and the handler is never
        /// removed.
        /// </summary>
        private void WireKeys(McduSlot slot)
        {
            if (slot.KeysWired) return;

            var driver = slot.Device.Driver;
            if (driver == null) return;

            driver.KeyStateChanged += (key, pressed) =>
            {
                try
                {
                    // A press calls OnKeyDown and a release OnKeyUp; with no provider the key is
                    // ignored. Errors are traced so they do not propagate back to the driver's
                    // event source.
                    if (pressed)
                        slot.Provider?.OnKeyDown(key);
                    else
                        slot.Provider?.OnKeyUp(key);
                }
                catch (Exception ex)
                {
                    HcLog.Trace(MODULE_ID, $"[WwMcduRt] Key event error: {ex.Message}");
                }
            };

            slot.KeysWired = true;
        }

        // ═══════════════════════════════════════════════════════════════════════
        // RENDER & POLL (called from timer)
        // ═══════════════════════════════════════════════════════════════════════

        private void OnTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // _isRunning is read without the lock, so a tick that passes this check just as Stop
            // runs waits on _gate and then finds _slots empty.
            if (!_isRunning) return;
            // If another pass still holds the flag, this tick is dropped rather than queued; the
            // finally below releases the flag on every exit path.
            if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0) return;

            try
            {
                lock (_gate)
                {
                    foreach (var slot in _slots)
                    {
                        // Slots that are unhealthy or have no provider are skipped until a later
                        // tick finds them healthy and assigned.
                        if (!slot.Device.IsHealthy || slot.Provider == null) continue;

                        // Each slot has its own try, so one provider throwing does not stop the
                        // others from rendering in this tick.
                        try
                        {
                            // 1. Let provider render
                            slot.Provider.OnTick();

                            // 2. Send dirty rows
                            if (slot.Screen.HasChanges())
                                slot.Device.Driver?.SendDisplay(slot.Screen);
                        }
                        catch (Exception ex)
                        {
                            HcLog.Trace(MODULE_ID, $"[WwMcduRt] Tick error: {ex.Message}");
                        }
                    }
                }
            }
            finally { Interlocked.Exchange(ref _polling, 0); }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // SLOT INFO (for UI/test controls)
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>Get info about active MCDU slots for the UI.</summary>
        public IReadOnlyList<McduSlotInfo> GetSlotInfo()
        {
            // Builds a new list under the lock, so the UI gets a snapshot that later slot changes
            // do not alter.
            lock (_gate)
            {
                return _slots.Select(s => new McduSlotInfo
                {
                    DeviceName  = s.Device.DisplayName,
                    HcId        = s.Device.HcId,
                    SeatName    = s.Device.SeatName,
                    IsHealthy   = s.Device.IsHealthy,
                    IsReconnecting = s.Device.IsReconnecting,
                    ProviderId  = s.Provider?.ProviderId,
                    ProviderName = s.Provider?.DisplayName
                }).ToList();
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // INTERNAL CLASSES
        // ═══════════════════════════════════════════════════════════════════════

        private sealed class McduSlot
        {
            /// <summary>
            /// Owned by the slot; disposed in Stop_NoLock along with the slot.
            /// </summary>
            public WinWingMcduDevice Device     { get; }
            /// <summary>
            /// One buffer per slot, kept for the slot's lifetime and handed to each provider it
            /// receives in turn.
            /// </summary>
            public McduScreenBuffer  Screen     { get; } = new McduScreenBuffer();
            public IMcduContentProvider Provider { get; set; }
            /// <summary>
            /// Set by WireKeys so the driver event gets only one handler however often providers
            /// change.
            /// </summary>
            public bool KeysWired               { get; set; }

            public McduSlot(WinWingMcduDevice device) { Device = device; }
        }

        /// <summary>
        /// Plain description of a product ID found during enumeration; HcId is the value Start's
        /// enabled-id list is matched against.
        /// </summary>
        public sealed class McduDescriptor
        {
            public int    ProductId   { get; }
            public string SeatName    { get; }
            public string HcId        { get; }
            public string DisplayName { get; }

            public McduDescriptor(int productId)
            {
                ProductId = productId;
                SeatName  = McduHidProtocol.SeatNameForPid(productId);
                // X4 formats the PID as four uppercase hex digits, so PID 0x1234 gives
                // "winwing:mcdu:1234".
                HcId      = $"winwing:mcdu:{productId:X4}";
                DisplayName = $"WinWing MCDU ({SeatName})";
            }
        }

        // ═══════════════════════════════════════════════════════════════════════
        // AIRCRAFT AUTO-DETECTION
        // ═══════════════════════════════════════════════════════════════════════

        private void SubscribeToAircraftEvents()
        {
            if (_eventsSubscribed) return;
            _eventsSubscribed = true;
            // Handlers for the three simulator services all end in ApplyAutoDetect with their own
            // sim type string.
            SimConnect.SimConnectService.Instance.AircraftIdentityReceived += OnMsfsAircraftChanged;
            DCS.DcsControlService.Instance.AircraftChanged += OnDcsAircraftChanged;
            XPlane.XPlaneService.Instance.AircraftIdentityReceived += OnXPlaneAircraftChanged;
            _log?.LogVerbose(MODULE_ID, "MCRT-400", "Subscribed to aircraft events");
        }

        private void UnsubscribeFromAircraftEvents()
        {
            if (!_eventsSubscribed) return;
            _eventsSubscribed = false;
            // Each removal is wrapped separately so a failing service does not leave the other two
            // subscribed.
            try { SimConnect.SimConnectService.Instance.AircraftIdentityReceived -= OnMsfsAircraftChanged; } catch { }
            try { DCS.DcsControlService.Instance.AircraftChanged -= OnDcsAircraftChanged; } catch { }
            try { XPlane.XPlaneService.Instance.AircraftIdentityReceived -= OnXPlaneAircraftChanged; } catch { }
            _log?.LogVerbose(MODULE_ID, "MCRT-401", "Unsubscribed from aircraft events");
        }

        /// <summary>
        /// On late start, check if an aircraft is already connected and auto-detect.
        /// DCS: uses the current aircraft if known.
        /// MSFS/X-Plane: if connected, request the aircraft identity; the result arrives via the subscribed events.
        /// </summary>
        private void TryDetectCurrentAircraft()
        {
            try
            {
                HcLog.Trace(MODULE_ID, $"[WwMcduRt] TryDetect: SimConnect={ServiceGate.IsSimConnectEnabled}, Connected={SimConnect.SimConnectService.Instance.IsConnected}, DCS={ServiceGate.IsDcsEnabled}, XP={ServiceGate.IsXPlaneEnabled}");

                // A known DCS aircraft is applied at once and returns, so SimConnect and XPlane
                // are not asked in that case. Called from Start under _gate after _isRunning is
                // set, so ApplyAutoDetect does not return early.
                var dcsAc = DCS.DcsControlService.Instance.CurrentAircraft;
                if (!string.IsNullOrEmpty(dcsAc))
                {
                    ApplyAutoDetect(dcsAc, "dcs");
                    return;
                }

                // MSFS: if already connected, request aircraft data
                if (SimConnect.SimConnectService.Instance.IsConnected)
                {
                    HcLog.Trace(MODULE_ID, $"[WwMcduRt] SimConnect connected, requesting aircraft identity...");
                    SimConnect.SimConnectService.Instance.RequestAircraftIdentitySafe();
                }

                // Independent of the SimConnect check; when both are connected both requests go
                // out, and whichever event answers later decides the final provider.
                if (XPlane.XPlaneService.Instance.IsConnected)
                {
                    HcLog.Trace(MODULE_ID, $"[WwMcduRt] X-Plane connected, requesting aircraft identity...");
                    XPlane.XPlaneService.Instance.RequestAircraftIdentitySafe();
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WwMcduRt] TryDetectCurrentAircraft error: {ex.Message}");
            }
        }

        private void OnMsfsAircraftChanged(object sender, SimConnect.SimConnectService.AircraftIdentity e)
        {
            var title = e.Title;
            HcLog.Trace(MODULE_ID, $"[WwMcduRt] MSFS aircraft event: '{title}'");
            // Blank or whitespace titles are ignored, leaving the current provider in place.
            if (string.IsNullOrWhiteSpace(title)) return;
            ApplyAutoDetect(title, "msfs");
        }

        private void OnDcsAircraftChanged(object sender, string dcsAircraftId)
        {
            if (string.IsNullOrEmpty(dcsAircraftId)) return;
            // Uses the aircraft library's display name when the id is known and falls back to the
            // raw DCS id otherwise; that title is what the registry matches.
            var title = DCS.AircraftLibrary.AircraftLibraryService.Instance.GetAircraft(dcsAircraftId)?.DisplayName
                         ?? dcsAircraftId;
            ApplyAutoDetect(title, "dcs");
        }

        private void OnXPlaneAircraftChanged(object sender, XPlane.XPlaneService.AircraftIdentity e)
        {
            var title = e.Title;
            if (string.IsNullOrWhiteSpace(title)) return;
            ApplyAutoDetect(title, "xplane");
        }

        /// <summary>
        /// Core: given an aircraft title + sim type, find and activate the matching MCDU provider.
        /// Works with any sim. If no provider exists for the aircraft, the home screen is shown with a status line.
        /// </summary>
        private void ApplyAutoDetect(string aircraftTitle, string simType)
        {
            // Events from the simulator services can arrive after Stop; with the runtime stopped
            // they change nothing.
            if (!_isRunning) return;

            // Registry lookup by title and sim type; _currentProviderId is read and compared
            // outside the lock in the checks that follow.
            var entry = McduProviderRegistry.Match(aircraftTitle, simType);
            if (entry == null)
            {
                // No MCDU provider for this aircraft → show the home screen with a status on all MCDUs
                if (_currentProviderId != "home")
                {
                    _log?.LogVerbose(MODULE_ID, "MCRT-410",
                        $"No MCDU provider for '{aircraftTitle}' — returning to home screen");
                    lock (_gate)
                    {
                        foreach (var slot in _slots.Where(s => s.Device.IsHealthy))
                            AssignProvider(slot, new HomeMcduProvider());
                        _currentProviderId = "home";
                    }
                }

                // Runs for every unmatched aircraft and touches only slots whose provider is a
                // HomeMcduProvider. A title of "test jet" gives the status "NO MCDU FOR: TEST JET"
                // in amber.
                lock (_gate)
                    foreach (var slot in _slots)
                        (slot.Provider as HomeMcduProvider)?.SetStatus(
                            "NO MCDU FOR: " + aircraftTitle.ToUpperInvariant(),
                            McduHidProtocol.McduColour.Amber);
                return;
            }

            // A repeated event for the active entry leaves the running providers and their state
            // untouched.
            if (_currentProviderId == entry.Id)
            {
                HcLog.Trace(MODULE_ID, $"[WwMcduRt] Already running {entry.Id}, skipping swap");
                return;
            }

            _log?.LogVerbose(MODULE_ID, "MCRT-411",
                $"Auto-detect: '{aircraftTitle}' -> {entry.DisplayName}");

            lock (_gate)
            {
                foreach (var slot in _slots.Where(s => s.Device.IsHealthy))
                {
                    // Factory is called once per healthy slot, so each display gets its own
                    // provider instance.
                    AssignProvider(slot, entry.Factory());
                }
                _currentProviderId = entry.Id;
            }
        }

        /// <summary>
        /// Called when a profile is loaded/activated.
        /// If a WinWing MCDU is active in the profile, start the MCDU runtime.
        /// If none is active, stop the runtime.
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            try
            {
                // Check if any active device in this profile is an MCDU
                var devices = Caching.DeviceConfigCache.Instance.GetDevices(profileId);
                var mcduActive = devices.Any(d =>
                    d.IsActive && d.DisplayName != null &&
                    d.DisplayName.IndexOf("MCDU", StringComparison.OrdinalIgnoreCase) >= 0);

                if (mcduActive)
                {
                    _log?.LogVerbose(MODULE_ID, "MCRT-050",
                        $"Profile {profileId}: MCDU device active in profile, starting runtime");
                    // Called with no id filter, so every MCDU found is opened; since Start
                    // restarts, reloading a profile also reopens the devices.
                    Start();
                }
                else
                {
                    _log?.LogVerbose(MODULE_ID, "MCRT-051",
                        $"Profile {profileId}: No MCDU device active, stopping runtime");
                    Stop();
                }
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "MCRT-E050", "StartForProfile failed", ex);
                // Any failure, including reading the profile's devices, leaves the runtime
                // stopped.
                Stop();
            }
        }

        // ═══════════════════════════════════════════════════════════════════════

        public void Dispose()
        {
            // Repeated calls do nothing after the first; the static Instance keeps pointing at
            // this object.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
