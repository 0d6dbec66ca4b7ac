using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HidSharp;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.SimConnect;
using HangarControl.Views.HoneycombBravo;

namespace HangarControl.Services.HoneycombBravo
{
    /// <summary>
    /// Manages Bravo LED state and communication with the hardware.
    /// </summary>
    public sealed class BravoRuntime : IDisposable
    {
        const string MODULE_ID = "BravoRuntime";
        const int VENDOR_ID = 0x294B;
        const int PRODUCT_ID = 0x1901;

        /// <summary>
        /// The private constructor subscribes to static events, so this instance receives them
        /// until Dispose unsubscribes.
        /// </summary>
        public static BravoRuntime Instance { get; } = new();

        /// <summary>
        /// Held by the timer callbacks, the button and hot-plug handlers and the public entry
        /// points while they touch the state below.
        /// </summary>
        readonly object _gate = new();
        HidDevice? _hidDevice;
        HidStream? _stream;
        System.Threading.Timer? _updateTimer;
        Guid _profileId;
        Guid _storeDeviceId;
        Guid _bravoDeviceId;
        bool _disposed;
        bool _lastSimConnectState;

        /// <summary>
        /// _ledState is the image built each tick, and _lastSentState is what was last pushed. A
        /// report is sent only when they differ.
        /// </summary>
        readonly byte[] _ledState = new byte[4];
        readonly byte[] _lastSentState = new byte[4];
        readonly Dictionary<int, bool> _buttonStates = new();
        readonly Dictionary<int, bool> _toggleStates = new();
        /// <summary>
        /// Tick stamps of the last toggle per button, used for the 200 ms guard in OnButtonPressed.
        /// </summary>
        readonly Dictionary<int, long> _lastToggleTicks = new();
        readonly List<BravoLedBinding> _bindings = new();
        System.Threading.Timer? _lvarPollTimer;
        /// <summary>
        /// Case-insensitive, so "L:x" and "l:X" share one poll and one cache entry.
        /// </summary>
        readonly HashSet<string> _lvarNames = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, double> _lvarCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Device-layer key the LED bindings are resolved under.</summary>
        string _layerDeviceKey = "";

        Guid _activeLedLayerId = Guid.Empty;
        bool _activeLedFallThrough;
        /// <summary>
        /// Next layer check time, in Environment.TickCount64 milliseconds.
        /// </summary>
        long _nextLayerCheckTicks;

        readonly DcsLiveValues _dcsValues = new();
        readonly Dictionary<string, double> _dcsLast = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Active LED map - either standard or alternate layout.</summary>
        Dictionary<string, (int Row, int Bit)> LedMap => _alternateLedLayout ? LedMapAlternate : LedMapStandard;

        /// <summary>
        /// Standard Bravo LED interface along with its physical layout.
        /// </summary>
        static readonly Dictionary<string, (int Row, int Bit)> LedMapStandard = new()
        {
            // Row 0 (Byte 1): Autopilot modes
            { "AP_LED_HDG",  (0, 0) },  // bit 0
            { "AP_LED_NAV",  (0, 1) },  // bit 1
            { "AP_LED_APR",  (0, 2) },  // bit 2
            { "AP_LED_REV",  (0, 3) },  // bit 3
            { "AP_LED_ALT",  (0, 4) },  // bit 4
            { "AP_LED_VS",   (0, 5) },  // bit 5
            { "AP_LED_IAS",  (0, 6) },  // bit 6
            { "AP_LED_AP",   (0, 7) },  // bit 7
            // Row 1 (Byte 2): Gear indicators
            { "GEAR_L_GREEN", (1, 0) }, // bit 0
            { "GEAR_L_RED",   (1, 1) }, // bit 1
            { "GEAR_N_GREEN", (1, 2) }, // bit 2
            { "GEAR_N_RED",   (1, 3) }, // bit 3
            { "GEAR_R_GREEN", (1, 4) }, // bit 4
            { "GEAR_R_RED",   (1, 5) }, // bit 5
            { "MASTER_WARN",    (1, 6) }, // bit 6
            { "ENGINE_FIRE",    (1, 7) }, // bit 7
            // Row 2 (Byte 3): Warning lights
            { "OIL_PRESS",     (2, 0) }, // bit 0
            { "FUEL_PRESS",    (2, 1) }, // bit 1
            { "ANTI_ICE",      (2, 2) }, // bit 2
            { "STARTER",       (2, 3) }, // bit 3
            { "APU",           (2, 4) }, // bit 4
            { "MASTER_CAUTION",(2, 5) }, // bit 5
            { "VACUUM",        (2, 6) }, // bit 6
            { "HYD_PRESS",     (2, 7) }, // bit 7
            // Row 3 (Byte 4): Additional warnings
            { "AUX_FUEL",   (3, 0) }, // bit 0
            { "PARK_BRAKE", (3, 1) }, // bit 1
            { "LOW_VOLTS",  (3, 2) }, // bit 2
            { "DOOR",       (3, 3) }, // bit 3
        };

        /// <summary>
        /// Alternate Bravo LED interface along with its physical layout.
        /// </summary>
        static readonly Dictionary<string, (int Row, int Bit)> LedMapAlternate = new()
        {
            // Row 0 (Byte 1): Autopilot modes (unchanged)
            { "AP_LED_HDG",  (0, 0) },
            { "AP_LED_NAV",  (0, 1) },
            { "AP_LED_APR",  (0, 2) },
            { "AP_LED_REV",  (0, 3) },
            { "AP_LED_ALT",  (0, 4) },
            { "AP_LED_VS",   (0, 5) },
            { "AP_LED_IAS",  (0, 6) },
            { "OIL_PRESS",   (3, 4) },
            
            // Row 1 (Byte 2): Gear indicators
            { "GEAR_L_GREEN", (1, 0) },
            { "GEAR_L_RED",   (1, 1) },
            { "GEAR_N_GREEN", (1, 2) },
            { "GEAR_N_RED",   (1, 3) },
            { "GEAR_R_GREEN", (1, 4) },
            { "GEAR_R_RED",   (1, 5) },
            { "MASTER_CAUTION",(1, 6) },
            { "MASTER_WARN",    (1, 7) },
            
            // Row 2 (Byte 3): Warning lights (redistributed)
            { "ENGINE_FIRE",    (2, 0) },
            { "AP_LED_AP",   (2, 1) },
            { "FUEL_PRESS",    (2, 2) },
            { "ANTI_ICE",      (2, 3) },
            { "STARTER",       (2, 4) },
            { "VACUUM",        (2, 5) },
            { "HYD_PRESS",     (2, 6) },
            { "AUX_FUEL",      (2, 7) },
            
            // Row 3 (Byte 4): Additional warnings
            { "PARK_BRAKE", (3, 0) },
            { "LOW_VOLTS",  (3, 1) },
            { "DOOR",       (3, 2) },
            { "APU", (3, 3) },
        };

        /// <summary>True if alternate LED layout is active.</summary>
        volatile bool _alternateLedLayout;

        /// <summary>
        /// Enables or disables the alternate LED mapping layout.
        /// </summary>
        public void SetLedLayout(bool alternate)
        {
            // Taken so the layout switch cannot interleave with a tick that is building the image
            // under the old map.
            lock (_gate) {
                _alternateLedLayout = alternate;
                if (_stream != null) {
                    // Clear stale LED state from the old layout before sending the new one.
                    // SetLedBit uses |= / &= which only sets bits at MAPPED positions — any bit
                    // position the old layout wrote but the new layout doesn't reference
                    // (e.g. OIL_PRESS at [2][0] in standard, but OIL_PRESS at [3][4] in alternate)
                    // would stay lit from the old state, causing LEDs to fire with no bindings active.
                    Array.Clear(_ledState, 0, 4);
                    SendLedState();
                    // The next tick rebuilds the image with the new map and compares it against
                    // this cleared state.
                    Array.Copy(_ledState, _lastSentState, 4);
                }
            }
        }

        /// <summary>Tracks whether we've already logged "not found" at WRN level.</summary>
        bool _bravoNotFoundLogged;

        BravoRuntime()
        {
            GlobalInputRuntime.ButtonPressed += OnButtonPressed;
            DeviceList.Local.Changed += OnDeviceListChanged;
        }

        /// <summary>
        /// Starts the runtime for a specific profile.
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            lock (_gate) {
                if (_profileId == profileId && _stream != null) {
                    return; // Already running for this profile
                }

                // Stop_NoLock resets _profileId to empty, so the new id has to be assigned after
                // it.
                Stop_NoLock();
                _profileId = profileId;

                try {
                    // Load the alternate LED layout and mode popup settings (before the device
                    // opens, so the saved popup setting holds from the start).
                    try {
                        var storeSettings = new SettingsStore();
                        var uiSettings = storeSettings.LoadUiSettings();
                        // If loading fails, the current settings stay in effect.
                        _alternateLedLayout = uiSettings.BravoAlternateLedLayout;
                        BravoModePopup.IsEnabled = uiSettings.BravoModePopupEnabled;
                    } catch { }

                    OpenDevice();
                    // Retry opening the device with a short delay — the HID stream may not
                    // be available yet right after USB re-enumeration
                    if (_stream == null && _hidDevice != null) {
                        // Retries only when the device is enumerated but could not be opened.
                        // Waits are 500, 1000 and 1500 ms, up to 3 s in all, and _gate is held
                        // throughout.
                        for (var retry = 0; retry < 3 && _stream == null; retry++) {
                            App.Logger?.LogVerbose(MODULE_ID, "BRT-002",
                                $"Bravo open retry {retry + 1}/3 after {(retry + 1) * 500}ms");
                            Thread.Sleep((retry + 1) * 500);
                            OpenDevice();
                        }
                    }
                    if (_stream == null) {
                        // The warning is logged once per run of failures; a successful open
                        // re-arms it.
                        if (!_bravoNotFoundLogged) {
                            App.Logger?.LogWarning(MODULE_ID, "BRT-001", "Honeycomb Bravo not found or could not be opened");
                            _bravoNotFoundLogged = true;
                        }
                        return; // No device found - silently skip
                    }
                    _bravoNotFoundLogged = false;

                    LoadBindings();
                    SubscribeSimVars();

                    // Clear all LEDs, then force a send even if the state matches
                    // _lastSentState. On connect, firmware may be showing leftover state
                    // from a previous run — we must always push a fresh zero.
                    Array.Clear(_ledState, 0, 4);
                    Array.Fill(_lastSentState, (byte)0xFF);  // force mismatch so SendLedState runs
                    SendLedState(); // send all-zeros
                    Thread.Sleep(100);
                    SendLedState(); // send again to ensure firmware applies it
                    Array.Copy(_ledState, _lastSentState, 4);

                    // First tick after 100 ms, then every 50 ms (20 Hz).
                    _updateTimer = new System.Threading.Timer(UpdateLeds, null, 100, 50);

                    App.Logger?.LogVerbose(MODULE_ID, "BRT-010", $"BravoRuntime started for profile {profileId}");
                } catch (Exception ex) {
                    App.Logger?.LogError(MODULE_ID, "BRT-E001", $"Failed to start BravoRuntime: {ex.Message}");
                }
            }
        }

        public void Stop()
        {
            lock (_gate) {
                Stop_NoLock();
            }
        }

        void Stop_NoLock()
        {
            // Timers are disposed first so no new tick starts while the bindings below are
            // cleared.
            _updateTimer?.Dispose();
            _updateTimer = null;
            _lvarPollTimer?.Dispose();
            _lvarPollTimer = null;

            if (_stream != null) {
                try {
                    // Clear all LEDs before closing — leaves firmware with a clean state
                    // so LED artifacts don't persist after Hangar closes or profile changes
                    Array.Clear(_ledState, 0, 4);
                    // SendLedState logs and swallows its own errors.
                    SendLedState();
                } catch { }
            }

            _stream?.Dispose();
            _stream = null;
            _hidDevice = null;
            _bindings.Clear();
            _buttonStates.Clear();
            _toggleStates.Clear();
            _lvarNames.Clear();
            _lvarCache.Clear();
            // With the profile cleared, OnDeviceListChanged ignores hot-plug until the next
            // StartForProfile. With the device id cleared, OnButtonPressed drops all input.
            _profileId = Guid.Empty;
            _bravoDeviceId = Guid.Empty;
            _storeDeviceId = Guid.Empty;
            _layerDeviceKey = "";
            _activeLedLayerId = Guid.Empty;
            _activeLedFallThrough = false;
            _nextLayerCheckTicks = 0;

            App.Logger?.LogVerbose(MODULE_ID, "BRT-020", "BravoRuntime stopped");
        }

        void OpenDevice()
        {
            try {
                // Only the first matching HID device is used.
                var device = Hardware.SafeHidDeviceList.GetHidDevicesFresh(VENDOR_ID, PRODUCT_ID).FirstOrDefault();
                if (device == null) {
                    _hidDevice = null;
                    // Not found — harmless. Device may not be plugged in; don't log to file
                    App.Logger?.LogVerbose(MODULE_ID, "BRT-030", "Honeycomb Bravo not found");
                    return;
                }
                _hidDevice = device;
                // On failure _stream is left null, which every caller checks.
                if (_hidDevice.TryOpen(out _stream)) {
                    var deviceStore = new DeviceStore();
                    // Match order is DisplayName containing "Bravo", then FriendlyName, then
                    // VID/PID. The first hit in each pass wins.
                    var devices = deviceStore.Load(_profileId);
                    // Find Bravo specifically - check for "Bravo" in display name
                    var bravoDevice = devices.FirstOrDefault(d => d.DisplayName?.IndexOf("Bravo", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (bravoDevice == null) {
                        // Try friendly name
                        bravoDevice = devices.FirstOrDefault(d => d.FriendlyName?.IndexOf("Bravo", StringComparison.OrdinalIgnoreCase) >= 0);
                    }
                    if (bravoDevice == null) {
                        // Try by VID/PID
                        bravoDevice = devices.FirstOrDefault(d => d.VendorId == VENDOR_ID && d.ProductId == PRODUCT_ID);
                    }
                    if (bravoDevice != null) {
                        _bravoDeviceId = bravoDevice.Id;
                        // _storeDeviceId is the profile-scoped id used by the binding and layer
                        // stores. _bravoDeviceId is the raw id compared against button events.
                        _storeDeviceId = ScopedIds.ForDevice(_profileId, bravoDevice.Id);
                        // Device resolution success is not logged (only failure shown below)
                    } else {
                        // With empty ids no bindings load and OnButtonPressed drops every event.
                        // The stream stays open, so LEDs are still cleared and driven dark.
                        _bravoDeviceId = Guid.Empty;
                        _storeDeviceId = Guid.Empty;
                        // Log what we found so diagnostics can show exactly why - most common cause is
                        // the user has Bravo set up in a different profile than the one Hangar has active.
                        var descriptions = string.Join(", ", devices.Select(d =>
                            !string.IsNullOrWhiteSpace(d.DisplayName) ? d.DisplayName
                            : !string.IsNullOrWhiteSpace(d.FriendlyName) ? d.FriendlyName
                            : d.VendorId.HasValue && d.ProductId.HasValue
                                ? $"(unnamed {d.Id:N}, VID:{d.VendorId.Value:X4} PID:{d.ProductId.Value:X4})"
                                : $"(unnamed {d.Id:N})").Take(12));
                        App.Logger?.LogWarning(MODULE_ID, "BRT-032",
                            "Bravo hardware opened but no matching device in this profile — LEDs and mode popup disabled. " +
                            $"Add the Bravo in Choose Devices. Profile devices ({devices.Count}): {descriptions}");
                    }
                } else {
                    App.Logger?.LogWarning(MODULE_ID, "BRT-W031", "Failed to open Honeycomb Bravo HID stream");
                }
            } catch (Exception ex) {
                App.Logger?.LogError(MODULE_ID, "BRT-E030", $"Error opening Bravo device: {ex.Message}");
            }
        }

        void LoadBindings()
        {
            _bindings.Clear();
            // With no resolved device there are no bindings, and the LEDs stay dark.
            if (_storeDeviceId == Guid.Empty)
                return;

            try {
                // Resolve the same layer key the Bravo editor saves LED bindings under,
                // so the runtime and editor read the same store.
                var ledStore = new Views.HoneycombBravo.BravoLedBindingStore();
                _layerDeviceKey = ResolveLayerDeviceKey();
                var activeLayer = DeviceLayerGate.GetActiveLayer(_layerDeviceKey);
                // The default layer uses the plain device-scoped id.
                if (activeLayer?.IsDefault == true)
                    activeLayer = null;
                _activeLedLayerId = activeLayer?.Id ?? Guid.Empty;
                // This snapshot is compared every 250 ms in UpdateLeds to detect a layer change.
                _activeLedFallThrough = activeLayer != null && activeLayer.FallThroughToDefault;

                // Lookup order passed to ResolveAllBindings: the active layer's id, or the plain
                // device id for the default layer, then the fallback ids.
                var candidates = new List<Guid>();
                if (activeLayer != null) {
                    candidates.Add(DeviceLayerStore.GetLayerScopedId(_storeDeviceId, activeLayer));
                } else {
                    candidates.Add(_storeDeviceId);
                }
                var parentIds = new List<Guid>();
                if (_bravoDeviceId != Guid.Empty) {
                    var chain = ProfileInheritanceService.Instance.GetInheritanceChain(_profileId);
                    // Entry 0 is skipped because this profile's own device id is already a
                    // candidate.
                    for (var i = 1; i < chain.Count; i++)
                        parentIds.Add(ScopedIds.ForDevice(chain[i], _bravoDeviceId));
                }
                candidates.AddRange(DeviceLayerStore.BuildFallbackScopedIds(
                    _storeDeviceId, parentIds, activeLayer, false));

                _bindings.AddRange(ledStore.ResolveAllBindings(candidates));

                App.Logger?.LogVerbose(MODULE_ID, "BRT-040",
                    $"Loaded {_bindings.Count} LED bindings (layer: {(_activeLedLayerId == Guid.Empty ? "default" : _activeLedLayerId.ToString("D"))})");

                // An active layer without LED bindings of its own and without fall-through
                // leaves the LEDs dark; say so when the default layer does have bindings.
                if (_bindings.Count == 0 && activeLayer != null && !activeLayer.FallThroughToDefault
                    && ledStore.GetAllBindings(_storeDeviceId).Any()) {
                    App.Logger?.LogWarning(MODULE_ID, "BRT-042",
                        $"Layer '{activeLayer.Name}' has no LED bindings — LEDs off. " +
                        "Default layer has LED bindings; layers are isolated, so they do not carry over.");
                }
            } catch (Exception ex) {
                App.Logger?.LogError(MODULE_ID, "BRT-E040", $"Error loading bindings: {ex.Message}");
            }
        }

        /// <summary>
        /// The device-layer key for this Bravo: the profile's own key if it defines layers,
        /// otherwise the first parent profile in the inheritance chain that does.
        /// </summary>
        string ResolveLayerDeviceKey()
        {
            var ownKey = DeviceLayerStore.KeyFromScopedId(_storeDeviceId);
            if (_bravoDeviceId == Guid.Empty)
                return ownKey;

            try {
                var layerStore = new DeviceLayerStore();
                bool HasLayers(string key)
                {
                    var cfg = layerStore.LoadConfig(key);
                    // Only enabled, non-default layers count as the key "having layers".
                    return cfg?.Layers != null && cfg.Layers.Any(l => l.Enabled && !l.IsDefault);
                }
                if (HasLayers(ownKey)) return ownKey;

                var chain = ProfileInheritanceService.Instance.GetInheritanceChain(_profileId);
                for (var i = 1; i < chain.Count; i++) {
                    var parentKey = DeviceLayerStore.KeyFromScopedId(
                        ScopedIds.ForDevice(chain[i], _bravoDeviceId));
                    if (HasLayers(parentKey)) return parentKey;
                }
            } catch { }
            return ownKey;
        }

        /// <summary>Id of the active non-default layer, or empty for the default layer.</summary>
        Guid ResolveActiveLedLayerId()
        {
            if (string.IsNullOrEmpty(_layerDeviceKey))
                return Guid.Empty;
            try {
                var layer = DeviceLayerGate.GetActiveLayer(_layerDeviceKey);
                return layer != null && !layer.IsDefault ? layer.Id : Guid.Empty;
            } catch {
                // On a store error the last snapshot is returned, so a transient failure does not
                // trigger a reload.
                return _activeLedLayerId;
            }
        }

        /// <summary>True if the active non-default layer falls through to the default layer.</summary>
        bool ResolveActiveLedFallThrough()
        {
            if (string.IsNullOrEmpty(_layerDeviceKey))
                return false;
            try {
                var layer = DeviceLayerGate.GetActiveLayer(_layerDeviceKey);
                return layer != null && !layer.IsDefault && layer.FallThroughToDefault;
            } catch {
                return _activeLedFallThrough;
            }
        }

        void SubscribeSimVars(bool preserveLVarCache = false)
        {
            _lvarNames.Clear();
            // A layer switch keeps cached values so LEDs bound to variables present in both layers
            // don't drop to 0 until the next poll. ReadLedValue returns 0 for a missing entry.
            if (!preserveLVarCache) _lvarCache.Clear();
            _lvarPollTimer?.Dispose();
            _lvarPollTimer = null;

            foreach (var binding in _bindings) {
                if (binding.BindingType == LedBindingType.SimVar) {
                    if (!string.IsNullOrEmpty(binding.SimVar))
                        SubscribeOneLedVar(binding.SimVar!);
                    if (binding.Conditions != null)
                        foreach (var cond in binding.Conditions)
                            if (!string.IsNullOrEmpty(cond.SimVar))
                                SubscribeOneLedVar(cond.SimVar!);
                }
            }

            if (preserveLVarCache && _lvarCache.Count > 0) {
                // Drops cached values for variables no longer bound after the layer switch.
                foreach (var stale in _lvarCache.Keys.Where(k => !_lvarNames.Contains(k)).ToList())
                    _lvarCache.Remove(stale);
            }

            if (_lvarNames.Count > 0) {
                // One-shot timer: the first poll comes after 50 ms on a layer switch, otherwise
                // 500 ms. PollLVars re-arms it 200 ms after each pass ends, so passes never
                // overlap.
                _lvarPollTimer = new System.Threading.Timer(PollLVars, null, preserveLVarCache ? 50 : 500, Timeout.Infinite);
                App.Logger?.LogVerbose(MODULE_ID, "BRT-041", $"Started LVar LED polling for {_lvarNames.Count} variable(s)");
            }
        }

        /// <summary>
        /// Dispatch the read path the variable's scheme names.
        /// L: and B: variables are polled through the bridge; everything else is
        /// subscribed on the SimVar reader. DCS keys are read from the DCS link.
        /// </summary>
        void SubscribeOneLedVar(string simVar)
        {
            // DCS keys need no subscription; ReadLedValue reads them on demand from the DCS link.
            if (DcsLiveValues.IsDcsKey(simVar)) return;

            if (simVar.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                || simVar.StartsWith("B:", StringComparison.OrdinalIgnoreCase)) {
                _lvarNames.Add(simVar);
                return;
            }

            try {
                // Fire-and-forget: the task is discarded and errors are ignored. The value reads
                // as 0 until the reader has it.
                _ = SimConnectService.Instance.SimVarReader.SubscribeAsync(simVar, "number");
            } catch { }
        }

        void PollLVars(object? state)
        {
            if (_disposed) return;
            string[] names;
            System.Threading.Timer? timer;
            lock (_gate) { names = _lvarNames.ToArray(); timer = _lvarPollTimer; }
            try {
                if (!SimConnectService.Instance.IsConnected) return;
                using var lease = BridgeService.AcquireLease();
                foreach (var lvar in names) {
                    if (_disposed) break;
                    try {
                        var valueTask = lvar.StartsWith("B:", StringComparison.OrdinalIgnoreCase)
                            ? lease.GetBVarAsync(lvar, 500)
                            : lease.GetAsync(lvar, 500);
                        // The bridge call has its own 500 ms timeout and is waited on for up to
                        // 600 ms. On a timeout the previous cached value stays. A pass over n
                        // variables can take up to n × 600 ms.
                        if (valueTask.Wait(600)) {
                            // Bridge waits run outside _gate, so they never block the
                            // LED tick or button handling.
                            lock (_gate) _lvarCache[lvar] = valueTask.Result;
                        }
                    } catch { }
                }
            } catch { }
            finally {
                // Re-armed even when SimConnect is down, so polling idles every 200 ms. A timer
                // that Stop or a layer switch has replaced is not re-armed.
                if (!_disposed) try { lock (_gate) if (_lvarPollTimer == timer) timer?.Change(200, Timeout.Infinite); } catch { }
            }
        }

        void OnButtonPressed(Guid deviceId, int buttonIndex, bool isDown)
        {
            lock (_gate) {
                // Events from other devices, and all events before the Bravo is resolved, are
                // ignored.
                if (_bravoDeviceId == Guid.Empty || deviceId != _bravoDeviceId) return;
                _buttonStates[buttonIndex] = isDown;

                if (isDown && buttonIndex >= 16 && buttonIndex <= 20)
                    BravoModePopup.ShowMode(buttonIndex);

                if (isDown) {
                    // DateTime ticks are 100 ns each, so 2_000_000 ticks is 200 ms. The stamp is
                    // written only when a toggle binding flips, so this guard holds back only
                    // presses within 200 ms of a real toggle. Button state and the mode popup are
                    // updated before it.
                    var now = DateTime.UtcNow.Ticks;
                    _lastToggleTicks.TryGetValue(buttonIndex, out var lastTick);
                    // 200 ms debounce (in ticks) to prevent firmware echo toggling back
                    if (now - lastTick < 2_000_000) return;

                    foreach (var binding in _bindings) {
                        if (binding.BindingType == LedBindingType.Button &&
                            binding.ToggleMode &&
                            int.TryParse(binding.ButtonId, out var idx) && idx == buttonIndex) {
                            _toggleStates.TryGetValue(buttonIndex, out var current);
                            _toggleStates[buttonIndex] = !current;
                            _lastToggleTicks[buttonIndex] = now;
                            break;
                        }
                    }
                }
            }
        }

        void UpdateLeds(object? state)
        {
            // Fast-path check before taking _gate; it is repeated inside the guarded work through
            // SendLedState.
            if (_disposed || _stream == null) return;
            lock (_gate) {
                try {
                    // The whole image is rebuilt from bindings each tick, so any LED without a
                    // binding ends up off.
                    Array.Clear(_ledState, 0, 4); // reset without allocating

                    var simConnected = SimConnectService.Instance.IsConnected;
                    if (!simConnected) {
                        // Recording the disconnect is what lets the reconnect branch below fire.
                        _lastSimConnectState = false;
                    }
                    // With neither SimConnect nor the DCS link connected every value reads 0;
                    // push the cleared state once and skip evaluation.
                    if (!simConnected && !DcsLiveValues.Connected) {
                        if (!_ledState.SequenceEqual(_lastSentState)) {
                            SendLedState();
                            Array.Copy(_ledState, _lastSentState, 4);
                        }
                        return;
                    }

                    // Runs on the first connected tick after a disconnect. It re-issues the
                    // SimConnect subscriptions and clears the L:/B: cache, so those LEDs read 0
                    // until the next poll.
                    if (simConnected && !_lastSimConnectState) {
                        _lastSimConnectState = true;
                        SubscribeSimVars();
                        App.Logger?.LogVerbose(MODULE_ID, "BRT-051",
                            "SimConnect reconnected — re-subscribed LED SimVars");
                    }

                    // The layer check is throttled to once per 250 ms, about every fifth 50 ms
                    // tick.
                    if (Environment.TickCount64 >= _nextLayerCheckTicks) {
                        _nextLayerCheckTicks = Environment.TickCount64 + 250;
                        if (ResolveActiveLedLayerId() != _activeLedLayerId
                            || ResolveActiveLedFallThrough() != _activeLedFallThrough) {
                            LoadBindings();
                            SubscribeSimVars(preserveLVarCache: true);
                            App.Logger?.LogVerbose(MODULE_ID, "BRT-052",
                                $"Device layer changed — reloaded {_bindings.Count} LED bindings");
                        }
                    }

                    // SetLedBit both sets and clears, so when several bindings share one LED the
                    // last one in _bindings decides.
                    foreach (var binding in _bindings) {
                        var isOn = EvaluateBinding(binding);
                        SetLedBit(binding.LedId, isOn);
                    }
                    if (!_ledState.SequenceEqual(_lastSentState)) {
                        SendLedState();
                        Array.Copy(_ledState, _lastSentState, 4);
                    }
                } catch (Exception ex) {
                    App.Logger?.LogError(MODULE_ID, "BRT-E050", $"Error updating LEDs: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Latest value of a LED SimVar. DCS keys read the live value the DCS link streams;
        /// L: and B: variables come from the polled cache; everything else is an MSFS variable
        /// streamed by SimConnect. A DCS key the link has not supplied yet is simply absent —
        /// a stale value from a previous link is never served as if it were live.
        /// </summary>
        double ReadLedValue(string name)
        {
            double value = 0;
            if (DcsLiveValues.IsDcsKey(name)) {
                var v = _dcsValues.Read(name);
                // A DCS value persists while the link is connected even if a read returns nothing.
                // It is dropped once the link disconnects, and then reads as 0.
                if (v.HasValue) _dcsLast[name] = v.Value;
                else if (!DcsLiveValues.Connected) _dcsLast.Remove(name);
                _dcsLast.TryGetValue(name, out value);
            } else if (name.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                       || name.StartsWith("B:", StringComparison.OrdinalIgnoreCase)) {
                _lvarCache.TryGetValue(name, out value);
            } else {
                SimConnectService.Instance.SimVarReader.TryGetValue(name, "number", out value);
            }
            return value;
        }

        bool EvaluateBinding(BravoLedBinding binding)
        {
            var isOn = false;
            if (binding.BindingType == LedBindingType.Button) {
                if (int.TryParse(binding.ButtonId, out var idx)) {
                    if (binding.ToggleMode)
                        _toggleStates.TryGetValue(idx, out isOn);
                    else
                        _buttonStates.TryGetValue(idx, out isOn);
                }
            } else if (binding.BindingType == LedBindingType.SimVar) {
                if (binding.Conditions != null && binding.Conditions.Count > 0) {
                    var andAll = binding.Logic == ConditionLogic.And;
                    // Conditions with a blank SimVar are skipped. If every condition is blank, And
                    // yields on and Or yields off.
                    isOn = andAll; // And starts true, Or starts false
                    foreach (var cond in binding.Conditions) {
                        if (string.IsNullOrEmpty(cond.SimVar)) continue;
                        var val = ReadLedValue(cond.SimVar!);
                        var condResult = cond.Operator switch {
                            "=" => Math.Abs(val - cond.Value) < 0.001,
                            "!=" => Math.Abs(val - cond.Value) >= 0.001,
                            ">" => val > cond.Value,
                            ">=" => val >= cond.Value,
                            "<" => val < cond.Value,
                            "<=" => val <= cond.Value,
                            "!= 0" => Math.Abs(val) >= 0.001,
                            _ => Math.Abs(val) >= 0.001,
                        };
                        if (andAll) isOn &= condResult;
                        else isOn |= condResult;
                    }
                } else if (!string.IsNullOrEmpty(binding.SimVar)) {
                    var val = ReadLedValue(binding.SimVar);
                    // A missing ConditionValue compares against 0, so ">" means "positive".
                    var condValue = binding.ConditionValue ?? 0;
                    isOn = binding.Condition switch {
                        "=" => Math.Abs(val - condValue) < 0.001,
                        "!=" => Math.Abs(val - condValue) >= 0.001,
                        ">" => val > condValue,
                        ">=" => val >= condValue,
                        "<" => val < condValue,
                        "<=" => val <= condValue,
                        "!= 0" => Math.Abs(val) >= 0.001,
                        _ => Math.Abs(val) >= 0.001,
                    };
                }
            }
            // Inversion is applied last to every binding type. An inverted binding with no
            // variable or no valid button is lit.
            if (binding.Inverted) isOn = !isOn;
            return isOn;
        }

        void SetLedBit(string ledId, bool on)
        {
            // Ids missing from the active map are ignored.
            if (!LedMap.TryGetValue(ledId, out var pos)) return;
            if (pos.Row >= 0 && pos.Row < 4 && pos.Bit >= 0 && pos.Bit < 8) {
                if (on)
                    _ledState[pos.Row] |= (byte)(1 << pos.Bit);
                else
                    _ledState[pos.Row] &= (byte)~(1 << pos.Bit);
            }
            // In alternate layout, OIL_PRESS also occupies row 3 bits 4-7 — mirror the same bit there
            if (_alternateLedLayout && ledId == "OIL_PRESS") {
                if (on)
                    _ledState[3] |= 0xF0; // bits 4-7
                else
                    _ledState[3] &= 0x0F;
            }
        }

        void SendLedState()
        {
            if (_stream == null) return;
            try {
                // HidSharp SetFeature format:
                // Report ID 0x00, then 4 bytes of LED state
                // Total: 1 byte report ID + 4 bytes data = 5 bytes
                var data = new byte[5];
                data[0] = 0x00; // Report ID
                data[1] = _ledState[0]; // Row 0: Autopilot modes
                data[2] = _ledState[1]; // Row 1: Warnings/status
                data[3] = _ledState[2]; // Row 2: Status indicators
                data[4] = _ledState[3]; // Row 3: Additional
                _stream.SetFeature(data);
            } catch (Exception ex) {
                App.Logger?.LogError(MODULE_ID, "BRT-E060", $"Error sending LED state: {ex.Message}");
            }
        }

        /// <summary>Test: turn all 32 LEDs on or off.</summary>
        public void TestAllLeds(bool on)
        {
            lock (_gate) {
                if (_stream == null) return;
                // _lastSentState is left unchanged. The next UpdateLeds tick rebuilds _ledState
                // and resends only if the rebuilt image differs from _lastSentState.
                var val = on ? (byte)0xFF : (byte)0x00;
                _ledState[0] = val; _ledState[1] = val;
                _ledState[2] = val; _ledState[3] = val;
                var data = new byte[5] { 0x00, val, val, val, val };
                _stream.SetFeature(data);
            }
        }

        /// <summary>Force reload bindings (e.g. after editor saves).</summary>
        public void ReloadBindings()
        {
            lock (_gate) {
                LoadBindings();
                // The full resubscribe clears the L:/B: cache, and those LEDs read 0 until the
                // first poll 500 ms later.
                SubscribeSimVars();
            }
        }

        /// <summary>Test method: turn a specific LED on/off in the HID stream immediately.</summary>
        public void TestLed(string ledId, bool on)
        {
            lock (_gate) {
                if (_stream == null) return;
                SetLedBit(ledId, on);
                // The next UpdateLeds tick rebuilds the image from bindings, so this bit lasts
                // only until the image next changes and is resent.
                SendLedState();
            }
        }

        void OnDeviceListChanged(object? sender, DeviceListChangedEventArgs e)
        {
            lock (_gate) {
                if (_profileId == Guid.Empty || _disposed) return;
                var dev = Hardware.SafeHidDeviceList.GetHidDevicesFresh(VENDOR_ID, PRODUCT_ID).FirstOrDefault();
                // Only two transitions are handled: device gone while a stream is open, and device
                // present with no stream. Other list changes are ignored.
                if (dev == null && _stream != null) {
                    // Bravo disconnected — close stream to stop send errors
                    App.Logger?.LogWarning(MODULE_ID, "BRT-070", "Bravo disconnected — awaiting reconnect");
                    _stream?.Dispose();
                    _stream = null;
                    _hidDevice = null;
                } else if (dev != null && _stream == null) {
                    // Bravo reconnected or newly detected — initialize
                    App.Logger?.LogVerbose(MODULE_ID, "BRT-071", "Bravo detected — initializing");
                    try {
                        OpenDevice();
                        if (_stream != null) {
                            // Bindings kept from before the unplug are reused; they are loaded
                            // only when none are held.
                            if (_bindings.Count == 0) {
                                LoadBindings();
                                SubscribeSimVars();
                            }
                            Array.Clear(_ledState, 0, 4);
                            // The same forced double clear as in StartForProfile.
                            Array.Fill(_lastSentState, (byte)0xFF);
                            SendLedState();
                            Thread.Sleep(100);
                            SendLedState();
                            Array.Copy(_ledState, _lastSentState, 4);
                            // Stop is not called on unplug, so the update timer normally survives
                            // and is not recreated.
                            if (_updateTimer == null)
                                _updateTimer = new System.Threading.Timer(UpdateLeds, null, 100, 50);
                            App.Logger?.LogVerbose(MODULE_ID, "BRT-072", "Bravo initialized after hot-plug");
                        }
                    } catch (Exception ex) {
                        App.Logger?.LogError(MODULE_ID, "BRT-E070", $"Failed to initialize Bravo after hot-plug: {ex.Message}");
                    }
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before unsubscribing so timer callbacks already in flight return early.
            _disposed = true;
            GlobalInputRuntime.ButtonPressed -= OnButtonPressed;
            DeviceList.Local.Changed -= OnDeviceListChanged;
            Stop();
        }
    }
}
