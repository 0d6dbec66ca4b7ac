/*
 * Keeps the opened FCU, EFIS and PAP-3 panels in step with the simulator, and turns panel and
 * controller input into brightness changes. StartForProfile works under _gate: it loads the stored
 * profile state, subscribes SimVars, opens the enabled devices with their bridge wrappers and
 * encoders, then starts a 100 ms timer. On each tick, OnUpdateTick reads cached SimVar and LVar
 * values, rounds them and writes only the readouts, QNH values and LEDs that changed. Two optional
 * 100 ms pollers fill _lvarCache and the baro fields from bridge LVar reads for two aircraft
 * presets. ReloadBindingsForProfile swaps bindings and presets in place. Input events change
 * brightness fields, push them to the first matching device and persist them through a debounced
 * save. Stop_NoLock turns off and disposes the devices and resets the change caches, so a later
 * start redraws everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.WinWing;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.Hardware;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.WinWing
{
    /// <summary>
    /// Runtime coordinator for WinWing devices.
    /// Lifecycle: Start -> run until Stop/Dispose. Must be restart-safe.
    /// </summary>
    public sealed class WinWingRuntime : IDisposable
    {
        /// <summary>
        /// Module id passed with every log and trace call in this class, so all of this runtime's
        /// entries group together.
        /// </summary>
        private const string MODULE_ID = "ControlBindings";
        /// <summary>
        /// Single eagerly created instance; the private constructor keeps a second one from being
        /// made, so all timers, devices and caches here are process-wide.
        /// </summary>
        public static WinWingRuntime Instance { get; } = new WinWingRuntime();

        /// <summary>
        /// Taken once from App.Logger when the type initializes. Every call uses ?., so a null
        /// logger only silences these entries while the HcLog.Trace calls still run.
        /// </summary>
        private static readonly ILogService _logger = App.Logger;

        /// <summary>
        /// Optional separate EFIS device opened from the profile's EfisDevicePath. It is null when
        /// no path is configured or opening failed, and QNH writes reach it only through ?. or a
        /// null check.
        /// </summary>
        private WinWingEfisDevice? _efisDevice;
        /// <summary>
        /// Enumerates descriptors and opens output devices; shared by StartForProfile,
        /// SetActiveDevice and EnumerateDeviceDescriptors.
        /// </summary>
        private readonly WinWingProvider _provider = new WinWingProvider();
        /// <summary>
        /// Per-profile persisted state. It is loaded on start and on reload, and saved when a
        /// legacy device id is remapped, when brightness changes settle, and when guessed units are
        /// written back.
        /// </summary>
        private readonly WinWingBindingsStore _store = new WinWingBindingsStore();
        /// <summary>
        /// Main 10 Hz display tick. It is created once in the constructor, started only after at
        /// least one device opens, and stopped first in Stop_NoLock.
        /// </summary>
        private readonly System.Timers.Timer _updateTimer;
        /// <summary>
        /// Display bindings keyed like display:spd or pap3:display:ias, matched case-insensitively.
        /// The whole dictionary is replaced on start and reload, and is read by OnUpdateTick and
        /// OnPmdgLVarTick.
        /// </summary>
        private Dictionary<string, WinWingBindingsStore.DisplayBinding> _displayBindings = new Dictionary<string, WinWingBindingsStore.DisplayBinding>(StringComparer.OrdinalIgnoreCase);

        // Static property to expose current aircraft preset for external query
        public static string CurrentPreset => Instance._aircraftPreset;

        /// <summary>
        /// Serializes StartForProfile, Stop and ReloadBindingsForProfile. The timer ticks and input
        /// handlers do not take it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Profile the runtime was started for. Stop_NoLock sets it to Guid.Empty, which makes
        /// ReloadBindingsForProfile ignore real profile ids and makes a pending debounced
        /// brightness save skip its write.
        /// </summary>
        private Guid _profileId = Guid.Empty;
        /// <summary>
        /// Device chosen through SetActiveDevice. While it is also in _openDevices, OnUpdateTick
        /// writes only to it instead of to every open device.
        /// </summary>
        private IOutputDevice? _activeDevice;
        /// <summary>
        /// One-shot 500 ms timer that DebounceBrightnessSave recreates on every brightness change,
        /// so only the last change in a burst is saved. Guarded by _brightnessSaveGate.
        /// </summary>
        private System.Timers.Timer? _brightnessSaveTimer;
        /// <summary>
        /// When set, the left EFIS baro knob changes brightness instead of baro while the left
        /// switch is at position 1 or 3. Loaded from the profile on start and on reload.
        /// </summary>
        private bool _efisLeftBaroBrightnessOverride = false;
        private bool _efisRightBaroBrightnessOverride = false;

        // EFIS switch and knob button indices
        private const int EFIS_L_ADF2 = 59;
        private const int EFIS_L_2OFF = 60;
        private const int EFIS_L_VOR2 = 61;
        /// <summary>
        /// The baro CW/CCW pairs are registered as encoders for every open FCU device, and they are
        /// the only indices the EFIS brightness override reacts to.
        /// </summary>
        private const int EFIS_L_BARO_CW = 42;
        private const int EFIS_L_BARO_CCW = 41;
        private const int EFIS_R_VOR2 = 91;
        private const int EFIS_R_2OFF = 92;
        private const int EFIS_R_ADF2 = 93;
        private const int EFIS_R_BARO_CW = 74;
        private const int EFIS_R_BARO_CCW = 73;
        /// <summary>
        /// Baro unit buttons. They are acted on only for the preset that starts
        /// StartFenixLVarPolling, where they flip the inHg/hPa display flags.
        /// </summary>
        private const int EFIS_L_INHG = 43;
        private const int EFIS_L_HPA = 44;
        private const int EFIS_R_INHG = 75;
        private const int EFIS_R_HPA = 76;

        // EFIS Switch positions (2=AUTO default, 1=ON, 3=OFF)
        private int _efisLeftSwitchPosition = 2;
        /// <summary>
        /// Both sides start at AUTO, so the baro brightness override stays inactive until a press
        /// of the ON or OFF position is seen.
        /// </summary>
        private int _efisRightSwitchPosition = 2;

        // PAP-3 Brightness Override
        private bool _pap3FoBrightnessOverride = false;
        /// <summary>
        /// Starts at 0, so until a press of the FD 2 ON button is seen, F/O course brightness steps
        /// adjust the LCD rather than the backlight.
        /// </summary>
        private int _pap3Fd2SwitchPosition; // 1=ON, 0=OFF
        private const int PAP3_FD_FO_ON = 29;   // FD 2 ON (0-indexed, 1-78 in UI)
        private const int PAP3_FD_FO_OFF = 30;  // FD 2 OFF (0-indexed, 1-78 in UI)
        private const int PAP3_CRS_FO_CW = 26;  // CRS F/O CW (0-indexed, 1-78 in UI)
        private const int PAP3_CRS_FO_CCW = 25; // CRS F/O CCW (0-indexed, 1-78 in UI)
        /// <summary>
        /// Brightness percent per F/O course detent under the override. It is overwritten from the
        /// profile on start but not on reload.
        /// </summary>
        private int _pap3BrightnessStep = 5;


        /// <summary>
        /// Devices this runtime opened and owns. Stop_NoLock turns off and disposes each one, then
        /// clears the list; SetActiveDevice may add devices it opens from a descriptor.
        /// </summary>
        private List<IOutputDevice> _openDevices = new List<IOutputDevice>();

        // Bridge instances for the new per-panel DLL bridge architecture.
        // Wrap the currently-open WinWing devices with the ProSim-parity bridge.
        private readonly List<WinWingFrontpanelBridge> _activeBridges = new List<WinWingFrontpanelBridge>();

        // Convenience accessors so BindingEngine and others can find the
        // hardware device without needing a generic IOutputDevice lookup.
        public WinWingDevice? ActiveWinWingDevice => _openDevices.OfType<WinWingDevice>().FirstOrDefault();
        /// <summary>
        /// First open PAP-3 device, or null. SetPap3Brightness uses it, and the PAP-3 brightness
        /// adjusters repeat the same lookup.
        /// </summary>
        public WinWingPap3Device? ActivePap3Device => _openDevices.OfType<WinWingPap3Device>().FirstOrDefault();

        /// <summary>
        /// Active per-panel DLL bridges. Exposed so BindingEngine can route
        /// display writes through the bridge's PaintPanel(HidFrame) pipeline
        /// instead of going through the panel-manager cache.
        /// </summary>
        public IReadOnlyList<WinWingFrontpanelBridge> ActiveBridges => _activeBridges;

        /// <summary>Look up the bridge for a specific panel type (FCU/EFIS_L/EFIS_R).</summary>
        public WinWingFrontpanelBridge? GetBridge(WinWingPanelType panelType) =>
            _activeBridges.FirstOrDefault(b => b.PanelType == panelType);
        /// <summary>
        /// Brightness bindings keyed by target, such as fcu:display. AdjustBrightness and
        /// SetBrightness switch on that key, so any key other than the four FCU/EFIS targets has no
        /// effect.
        /// </summary>
        private Dictionary<string, WinWingBindingsStore.BrightnessBinding> _brightnessBindings = new Dictionary<string, WinWingBindingsStore.BrightnessBinding>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Current brightness percents. They start at 100, are overwritten from the stored profile
        /// on start, and stay within 0 to 100 once they pass through SetBrightness or the PAP-3
        /// adjusters.
        /// </summary>
        private int _fcuDisplayBrightness = 100;
        private int _fcuButtonBrightness = 100;
        private int _efisDisplayBrightness = 100;
        private int _efisButtonBrightness = 100;
        private int _pap3BacklightBrightness = 100;
        private int _pap3LcdBrightness = 100;
        private int _pap3LedBrightness = 100;
        /// <summary>
        /// Guards both the creation of the save timer and the save itself, so a save in progress
        /// and a new debounce do not interleave.
        /// </summary>
        private readonly object _brightnessSaveGate = new object();


        #region LVar Polling for Fenix and PMDG

        /// <summary>
        /// Created when a start or a preset change selects that preset, and disposed by the
        /// matching Stop method. It stays null while that preset is not active.
        /// </summary>
        private System.Timers.Timer? _fenixLVarTimer;
        private System.Timers.Timer? _pmdgLVarTimer;
        /// <summary>
        /// 0/1 reentrancy flag for OnPmdgLVarTick. It is set with CompareExchange so an overlapping
        /// timer tick returns at once.
        /// </summary>
        private int _pmdgPolling;
        /// <summary>
        /// Preset string from the profile. Exact case-insensitive matches against two fixed strings
        /// decide which poller runs and which PAP-3 and QNH path OnUpdateTick takes; null or any
        /// other value gives the SimVar-only path.
        /// </summary>
        private string _aircraftPreset;
        /// <summary>
        /// Protects the four baro fields written by OnFenixLVarTick and read by
        /// TryGetFenixEfisDisplay.
        /// </summary>
        private readonly object _fenixLVarGate = new object();
        private readonly object _pmdgLVarGate = new object();
        /// <summary>
        /// LVar values keyed with an L: prefix and matched case-insensitively. Both pollers fill
        /// it, and OnUpdateTick reads it for PAP-3 values and LEDs, and through ReadBound for LVar
        /// bindings.
        /// </summary>
        private readonly Dictionary<string, double> _lvarCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // Fenix EFIS baro values (inHg and hPa)
        private double _fenixEfis1BaroInch = 0;
        /// <summary>
        /// Latest baro values from OnFenixLVarTick. They are zero until the first successful poll,
        /// which makes TryGetFenixEfisDisplay report nothing to show.
        /// </summary>
        private double _fenixEfis1BaroHpa = 0;
        private double _fenixEfis2BaroInch = 0;
        private double _fenixEfis2BaroHpa = 0;

        // EFIS QNH display mode (true = inHg, false = hPa)
        private bool _efisLeftShowInHg = true;
        /// <summary>
        /// Changed only through the SetEfis* methods. Both the poller-based and the KOHLSMAN-based
        /// QNH paths in OnUpdateTick read them.
        /// </summary>
        private bool _efisRightShowInHg = true;

        #endregion

        /// <summary>
        /// Set true only after at least one device opens. The update tick and both LVar ticks
        /// return immediately while it is false.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// True once the default SimVars have been requested for the current connection. Disconnect
        /// and Stop_NoLock clear it, so OnUpdateTick resubscribes.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Connection state seen on the previous tick, used to detect the disconnect and reconnect
        /// edges.
        /// </summary>
        private bool _wasConnected;
        /// <summary>
        /// 0/1 reentrancy flag for OnUpdateTick. It is cleared in the tick's finally block and in
        /// Stop_NoLock.
        /// </summary>
        private int _polling;
        /// <summary>
        /// Ticks do nothing until UtcNow passes this value. A disconnect sets it to MaxValue, and a
        /// reconnect sets it to now plus CONNECTION_STABILIZE_MS.
        /// </summary>
        private DateTime _connectionStableAfter = DateTime.MinValue; // For connection stabilization delay
        private const int CONNECTION_STABILIZE_MS = 2000; // Wait 2 seconds after reconnect

        // Last sent values to avoid unnecessary updates
        private double _lastAltitude = double.MinValue;
        /// <summary>
        /// Each last-sent value starts at double.MinValue, so the first difference against any real
        /// reading is huge and counts as a change; resetting to MinValue forces a full redraw.
        /// </summary>
        private double _lastSpeed = double.MinValue;
        private double _lastHeading = double.MinValue;
        private double _lastVSpeed = double.MinValue;
        private double _lastQnhL = double.MinValue;
        private double _lastQnhR = double.MinValue;
        private double _lastPap3Ias = double.MinValue;
        private double _lastPap3Hdg = double.MinValue;
        private double _lastPap3Alt = double.MinValue;
        private double _lastPap3Vs = double.MinValue;
        private double _lastPap3CrsCpt = double.MinValue;
        private double _lastPap3CrsFo = double.MinValue;

        // PAP-3 LED state cache - only update LEDs on state change
        private bool _lastLedN1;
        /// <summary>
        /// LED caches start false, so an LED that first reads off sends nothing. Only transitions
        /// are written to the device.
        /// </summary>
        private bool _lastLedSpeed;
        private bool _lastLedVnav;
        private bool _lastLedLvlChg;
        private bool _lastLedHdgSel;
        private bool _lastLedLnav;
        private bool _lastLedVorLoc;
        private bool _lastLedApp;
        private bool _lastLedAltHld;
        private bool _lastLedVs;
        private bool _lastLedCmdA;
        private bool _lastLedCwsA;
        private bool _lastLedCmdB;
        private bool _lastLedCwsB;
        private bool _lastLedAtArm;
        private bool _lastLedMaCapt;
        private bool _lastLedMaFo;

        /// <summary>
        /// Private so only Instance exists. The timer is wired here but not started.
        /// </summary>
        private WinWingRuntime()
        {
            // Elapsed runs on a thread-pool thread and can overlap a slow previous tick, which is
            // why OnUpdateTick guards itself with _polling.
            _updateTimer = new System.Timers.Timer(100); // 10 Hz
            _updateTimer.Elapsed += OnUpdateTick;
        }

        /// <summary>
        /// Picks units for a SimVar subscription. A non-blank binding unit wins, then the
        /// SimVarCatalog entry with the same name ignoring case, then keyword rules. It returns
        /// null when none apply, so the caller can skip the subscription.
        /// </summary>
        private static string? ResolveUnits(string simVarName, string? unitsFromBinding)
        {
            if (!string.IsNullOrWhiteSpace(unitsFromBinding))
                return unitsFromBinding.Trim();

            // Any failure while reading the catalog is swallowed, and the keyword rules take over.
            try
            {
                var all = HangarControl.Services.SimConnect.SimVarCatalog.GetAll();
                var hit = all.FirstOrDefault(v => string.Equals(v.Name, simVarName, StringComparison.OrdinalIgnoreCase));
                if (hit != null && !string.IsNullOrWhiteSpace(hit.Units))
                    return hit.Units;
            }
            catch { }

            // Rules are tried in order and the first match wins. For example, AUTOPILOT HEADING
            // LOCK DIR contains none of the speed words and resolves to degrees. The trailing
            // spaces in "ALT " and "VS " require a following space.
            var n = (simVarName ?? "").ToUpperInvariant();
            if (n.Contains("SPEED") || n.Contains("AIRSPEED") || n.Contains("MACH")) return "knots";
            if (n.Contains("HEADING") || n.Contains("DIR")) return "degrees";
            if (n.Contains("ALTITUDE") || n.Contains("ALT ")) return "feet";
            if (n.Contains("VERTICAL") || n.Contains("V/S") || n.Contains("VS ")) return "feet per minute";

            // Null tells StartForProfile that no units could be found; it logs a warning and skips
            // that binding.
            return null;
        }

        public bool IsRunning => _isRunning;

        #region Public API

        /// <summary>
        /// Restarts the runtime for a profile. It stops, waits 300 ms, loads state, opens the EFIS
        /// device, subscribes SimVars if connected, loads brightness and attaches input handlers.
        /// Then it opens each enabled device with its wrapper and encoders and starts the update
        /// timer and the preset poller. Any exception is logged and rethrown.
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "WWRT-100", $"Starting WinWing runtime for profile {profileId}");

                // Warm-up runs before the lock, so it does not hold up other callers of _gate.
                HangarControl.Services.SimConnect.SimConnectService.WarmUp();

                // The whole start, including the 300 ms pause after stopping, runs inside _gate,
                // so Stop and ReloadBindingsForProfile wait until it finishes.
                lock (_gate)
                {
                    // Always stop first to ensure clean state
                    // But we need to be careful - Stop_NoLock disposes devices, so we need a small delay
                    Stop_NoLock();
                    // Small delay after stop to allow devices to settle
                    Thread.Sleep(300);

                    // Set before devices open, so a debounced brightness save that fires from here
                    // on writes to this profile.
                    _profileId = profileId;
                    var state = _store.Load(profileId);

                    // Open EFIS ethernet device if configured
                    if (!string.IsNullOrWhiteSpace(state.EfisDevicePath))
                    {
                        try
                        {
                            _efisDevice = WinWingEfisDevice.TryOpenByPath(state.EfisDevicePath);
                            if (_efisDevice != null)
                            {
                                _logger?.LogVerbose(MODULE_ID, "WWRT-101", $"Opened EFIS device: {state.EfisDevicePath}");
                            }
                            else
                            {
                                _logger?.LogWarning(MODULE_ID, "WWRT-W101", $"Failed to open EFIS device: {state.EfisDevicePath}");
                            }
                        }
                        catch (Exception ex)
                        {
                            _efisDevice = null;
                            _logger?.LogError(MODULE_ID, "WWRT-E101", $"Error opening EFIS device: {state.EfisDevicePath}", ex);
                        }
                    }

                    // A missing dictionary is replaced by an empty case-insensitive one, so later
                    // lookups need no null check.
                    _displayBindings = state.DisplayBindings ?? new Dictionary<string, WinWingBindingsStore.DisplayBinding>(StringComparer.OrdinalIgnoreCase);

                    // Client Data areas are available via fallback - WASM is optional and not required here
                    _aircraftPreset = state.AircraftPreset;

                    // Subscribe to SimVars only if SimConnect is connected
                    if (SimConnectService.Instance.IsConnected)
                    {
                        // These ten defaults are requested whether or not any binding uses them.
                        // The :3 variants feed the engaged-value choice in OnUpdateTick.
                        var reader = SimConnectService.Instance.SimVarReader;
                        reader.SubscribeAsync("AUTOPILOT ALTITUDE LOCK VAR", "feet");
                        reader.SubscribeAsync("AUTOPILOT ALTITUDE LOCK VAR:3", "feet");
                        reader.SubscribeAsync("AUTOPILOT AIRSPEED HOLD VAR", "knots");
                        reader.SubscribeAsync("AUTOPILOT AIRSPEED HOLD VAR:3", "knots");
                        reader.SubscribeAsync("AUTOPILOT HEADING LOCK DIR", "degrees");
                        reader.SubscribeAsync("AUTOPILOT HEADING LOCK DIR:3", "degrees");
                        reader.SubscribeAsync("AUTOPILOT VERTICAL HOLD VAR", "feet per minute");
                        reader.SubscribeAsync("AUTOPILOT VERTICAL HOLD VAR:3", "feet per minute");
                        reader.SubscribeAsync("NAV OBS:1", "degrees");
                        reader.SubscribeAsync("NAV OBS:2", "degrees");
                        HcLog.Trace(MODULE_ID, "[WinWingRuntime] Subscribed to 10 default FCU SimVars");

                        // Subscribe to SimVars from display bindings if configured (for user overrides)
                        if (_displayBindings.Count > 0)
                        {
                            _logger?.LogVerbose(MODULE_ID, "WWRT-102", $"Subscribing to {_displayBindings.Count} display bindings");

                            // Counts only bindings that were actually requested, for the log line
                            // below.
                            int subscribed = 0;
                            foreach (var binding in _displayBindings.Values)
                            {
                                // Only SimVar bindings with a name are subscribed here. LVar
                                // bindings are filled into _lvarCache by the pollers instead.
                                if (!string.Equals(binding.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase))
                                    continue;
                                if (string.IsNullOrWhiteSpace(binding.SourceName))
                                    continue;

                                // Binding units win over catalog and keyword guesses. A null
                                // result means this binding is skipped and logged.
                                var unitsToSubscribe = ResolveUnits(binding.SourceName, binding.Units);
                                if (string.IsNullOrWhiteSpace(unitsToSubscribe))
                                {
                                    _logger?.LogWarning(MODULE_ID, "WWRT-W102",
                                        $"Skipped SimVar subscription (no units): {binding.SourceName}");
                                    HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Skipped subscribe (no units): {binding.SourceName}");
                                    continue;
                                }

                                reader.SubscribeAsync(binding.SourceName, unitsToSubscribe);
                                subscribed++;
                            }

                            _logger?.LogVerbose(MODULE_ID, "WWRT-103", $"Subscribed to {subscribed} user-configured SimVars");

                            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Subscribed to {subscribed} user-configured SimVars");
                        }

                        // Starts the reader's own timer, which refreshes the cache that
                        // OnUpdateTick reads through TryGetValue without waiting.
                        reader.StartTimer();
                        HcLog.Trace(MODULE_ID, "[WinWingRuntime] Started SimVarReader timer");
                        // Marks this connection as subscribed, so the retry path in OnUpdateTick
                        // does not request the list again.
                        _subscribed = true;
                    }
                    else
                    {
                        HcLog.Trace(MODULE_ID, "[WinWingRuntime] SimConnect not connected - will retry subscriptions");
                        _subscribed = false;
                    }

                    // Load brightness settings and bindings
                    _brightnessBindings = state.BrightnessBindings ?? new Dictionary<string, WinWingBindingsStore.BrightnessBinding>(StringComparer.OrdinalIgnoreCase);
                    // Brightness and override settings come from the stored state. Further down,
                    // PAP-3 levels are also pushed to each opened PAP-3 device.
                    _fcuDisplayBrightness = state.FcuDisplayBrightness;
                    _fcuButtonBrightness = state.FcuButtonBrightness;
                    _efisDisplayBrightness = state.EfisDisplayBrightness;
                    _efisButtonBrightness = state.EfisButtonBrightness;
                    _efisLeftBaroBrightnessOverride = state.EfisLeftBaroBrightnessOverride;
                    _pap3FoBrightnessOverride = state.Pap3FoBrightnessOverride;
                    _pap3BrightnessStep = state.Pap3BrightnessStep;
                    _pap3BacklightBrightness = state.Pap3BacklightBrightness;
                    _pap3LcdBrightness = state.Pap3LcdBrightness;
                    _pap3LedBrightness = state.Pap3LedBrightness;
                    _efisRightBaroBrightnessOverride = state.EfisRightBaroBrightnessOverride;

                    _aircraftPreset = state.AircraftPreset;

                    // Subscribe to both GlobalInputRuntime (HOTAS/joystick) and DedicatedEncoderRuntime (WinWing panels)
                    GlobalInputRuntime.ButtonPressed -= OnBrightnessButtonPressed;
                    // Removing before adding keeps a repeated start from attaching the same
                    // handler twice.
                    GlobalInputRuntime.AxisMoved -= OnBrightnessAxisMoved;
                    GlobalInputRuntime.ButtonPressed += OnBrightnessButtonPressed;
                    GlobalInputRuntime.AxisMoved += OnBrightnessAxisMoved;

                    // Same remove-then-add pattern for dedicated encoder input. These handlers
                    // stay attached even when the method returns early below.
                    HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.ButtonPressed -= OnDedicatedEncoderButtonPressed;
                    HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.ButtonPressed += OnDedicatedEncoderButtonPressed;

                    // Check if any devices are enabled
                    if (state.EnabledDevices == null || state.EnabledDevices.Count == 0)
                    {
                        // With no enabled devices, the method returns with input handlers and any
                        // SimVar subscriptions in place but without starting the update timer.
                        _logger?.LogVerbose(MODULE_ID, "WWRT-104", $"No WinWing devices enabled for profile {profileId}");
                        _isRunning = false;
                        return;
                    }

                    HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Starting for profile {profileId}");

                    // Find and open enabled devices
                    var descriptors = _provider.Enumerate().ToList();
                    // Descriptors are listed once into a List, so the matching below can count and
                    // index them.
                    _logger?.LogVerbose(MODULE_ID, "WWRT-105", $"Found {descriptors.Count} WinWing devices");
                    HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Found {descriptors.Count} WinWing devices");

                    // Each stored id is matched in up to three steps: IdMatches, then an ends-with
                    // test on canonical forms, then the single-device fallback.
                    foreach (var deviceId in state.EnabledDevices)
                    {
                        // Match by device ID directly OR by canonical (ignoring VID/PID differences)
                        var descriptor = descriptors.FirstOrDefault(d => IdMatches(d.Id, deviceId));

                        if (descriptor == null)
                        {
                            // Try matching by just the ending part (after "winwing:")
                            var devCanon = Canon(deviceId);
                            descriptor = descriptors.FirstOrDefault(d =>
                                Canon(d.Id).EndsWith(devCanon) || devCanon.EndsWith(Canon(d.Id)));
                        }

                        // If still not found, and there's only one device, use it (handles VID/PID differences)
                        if (descriptor == null && descriptors.Count == 1)
                        {
                            // With exactly one device present, an unmatched id maps to it, and the
                            // stored list is replaced with that device id alone and saved. The
                            // foreach keeps walking the original list, because its expression was
                            // evaluated once.
                            descriptor = descriptors[0];
                            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Mapping legacy id '{deviceId}' to '{descriptor.Id}'");
                            // Upgrade the stored id so future runs are stable
                            state.EnabledDevices = new System.Collections.Generic.List<string> { descriptor.Id };
                            _store.Save(profileId, state);
                        }

                        if (descriptor == null)
                        {
                            _logger?.LogWarning(MODULE_ID, "WWRT-W201", $"WinWing device not found: {deviceId}");
                            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Device not found: {deviceId}");
                            continue;
                        }

                        // Open the device
                        var device = _provider.OpenOutput(descriptor);
                        // A null from OpenOutput is logged as a warning and that id is skipped;
                        // nothing opened earlier is undone.
                        if (device != null)
                        {
                            _openDevices.Add(device);
                            _logger?.LogVerbose(MODULE_ID, "WWRT-202", $"Opened WinWing device: {descriptor.DisplayName}");
                            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Opened: {descriptor.DisplayName}");

                            // ---------------------------------------------------------------
                            // Create the new per-panel DLL bridge wrapping this device.
                            // The bridge exposes the ProSim-parity HidFrame pipeline
                            // (PaintPanel + Take/ConsumeFrame) while keeping the existing
                            // FCU/EfisPanel paths intact for backwards compatibility.
                            // ---------------------------------------------------------------
                            try
                            {
                                // The wrapper depends on the runtime type. PAP-3 devices get the
                                // PAP-3 constructor, and FCU devices also receive the separate
                                // EFIS device, which may be null. Other device types get no
                                // wrapper.
                                WinWingFrontpanelBridge? bridge = null;
                                if (device is WinWingPap3Device pap3Dev)
                                {
                                    bridge = new WinWingFrontpanelBridge(pap3Dev, descriptor);
                                }
                                else if (device is WinWingDevice fcuDev)
                                {
                                    // FCU/EFIS device - wrap with EFIS device too where available
                                    bridge = new WinWingFrontpanelBridge(fcuDev, descriptor, _efisDevice);
                                }

                                if (bridge != null)
                                {
                                    // Bridge already owns the actual HID device via our
                                    // OutputDevice - don't let Bridge.Dispose() close it.
                                    bridge.OwnsDevices = false;
                                    _activeBridges.Add(bridge);
                                    HcLog.Trace(MODULE_ID,
                                        $"[WinWingRuntime] Bridge created: {bridge.PanelType} " +
                                        $"Displays={bridge.DisplaySlots.Count} " +
                                        $"LEDs={bridge.LedSlots.Count} " +
                                        $"Controls={bridge.ControlSlots.Count}");
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed wrapper is only traced. The device stays in
                                // _openDevices, and OnUpdateTick still drives it directly.
                                HcLog.Trace(MODULE_ID,
                                    $"[WinWingRuntime] Bridge creation failed (non-fatal): {ex.Message}");
                            }
                            // ---------------------------------------------------------------
                        }
                        else
                        {
                            _logger?.LogWarning(MODULE_ID, "WWRT-W202", $"Failed to open WinWing device: {descriptor.DisplayName}");
                        }
                    }

                    // Defensive fallback: if we have hardware and a FCU preset but nothing opened,
                    // log the mismatch so it's obvious in the trace (helps diagnose ID canon issues).
                    if (_openDevices.Count == 0 && descriptors.Count > 0)
                    {
                        // Logged with the available ids, so a stored id that no longer matches can
                        // be compared with the hardware by eye.
                        _logger?.LogVerbose(MODULE_ID, "WWRT-W203", $"No enabled WinWing devices matched available hardware. Available: {string.Join(", ", descriptors.Select(d => d.Id))}");
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] No enabled devices matched. Available: {string.Join(", ", descriptors.Select(d => d.Id))}");
                    }

                        // Register encoders with EncoderManager for EFIS baro knobs
                        if (_openDevices.Count > 0)
                        {
                            // Register encoders for all opened devices (supports duplicate devices)
                            foreach (var device in _openDevices)
                            {
                                // Both EFIS baro encoder pairs are registered for every FCU
                                // device, keyed by its DeviceId string.
                                if (device is WinWingDevice winwingDevice)
                                {
                                    var devId = winwingDevice.DeviceId.ToString();
                                    // Register for all panels that have baro knobs (EFIS_L and EFIS_R)
                                    // These constants map to panel-specific encoder indices after redundancy filtering
                                    EncoderManager.Instance.GetOrCreate(
                                        devId,
                                        cw: EFIS_R_BARO_CW,
                                        ccw: EFIS_R_BARO_CCW
                                    );
                                    EncoderManager.Instance.GetOrCreate(
                                        devId,
                                        cw: EFIS_L_BARO_CW,
                                        ccw: EFIS_L_BARO_CCW
                                    );
                                    HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Registered EFIS encoders for device {devId}");
                                }
                                else if (device is WinWingPap3Device pap3Device)
                                {
                                    // PAP-3 devices register only the F/O course encoder pair,
                                    // which the F/O brightness override intercepts.
                                    var devId = pap3Device.DeviceId;
                                    EncoderManager.Instance.GetOrCreate(
                                        devId,
                                        cw: PAP3_CRS_FO_CW,
                                        ccw: PAP3_CRS_FO_CCW
                                    );
                                    HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Registered PAP-3 CRS_FO encoder for device {devId}");

                                    // Initialize PAP-3 brightness and displays (proven GUI path)
                                    pap3Device.SetBrightness(_pap3BacklightBrightness, _pap3LcdBrightness, _pap3LedBrightness);
                                    // Brightness from the stored profile was applied just above;
                                    // the displays are then enabled and redrawn once.
                                    pap3Device.SetDisplayEnabled(true);
                                    pap3Device.UpdateDisplays();
                                    HcLog.Trace(MODULE_ID, "[WinWingRuntime] Initialized PAP-3 device");
                                }
                            }

                            // _isRunning is set only on this path, so a start that opens no device
                            // leaves every update and LVar tick returning at once.
                            _updateTimer.Start();
                            _isRunning = true;

                            // Start LVar polling for aircraft with LVars
                            if (string.Equals(_aircraftPreset, "Fenix A320", StringComparison.OrdinalIgnoreCase))
                            {
                                // At most one poller runs, chosen by an exact case-insensitive
                                // match on the preset string. Other presets use SimVars only.
                                StartFenixLVarPolling();
                            }
                            else if (string.Equals(_aircraftPreset, "PMDG 737 NG3", StringComparison.OrdinalIgnoreCase))
                            {
                                StartPmdgLVarPolling();
                            }

                            // A null preset is logged as generic.
                            _logger?.LogVerbose(MODULE_ID, "WWRT-206", $"WinWing runtime started with {_openDevices.Count} device(s), preset: {_aircraftPreset ?? "generic"}");
                            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Started with {_openDevices.Count} device(s), preset: {_aircraftPreset ?? "generic"}");
                        }
                    else
                    {
                        _logger?.LogWarning(MODULE_ID, "WWRT-W206", "WinWing runtime started but no devices are enabled");
                        HcLog.Trace(MODULE_ID, "[WinWingRuntime] No enabled devices to start");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged, then rethrown so the caller sees the failure. Devices opened before the
                // exception stay in _openDevices until the next stop.
                _logger?.LogError(MODULE_ID, "WWRT-E100", "Failed to start WinWing runtime", ex);
                throw;
            }
        }

        /// <summary>
        /// Public stop that takes _gate and then delegates to Stop_NoLock. Errors are logged and
        /// rethrown.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                try
                {
                    Stop_NoLock();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "WWRT-E303", "Error in public Stop method", ex);
                    throw;
                }
            }
        }

        #endregion

        #region Device ID Canonicalization and Matching

        // Normalizes an HID device id for comparison:
        // - trims scheme prefixes (winwing:/fcu:)
        // - lowercases, uses single backslashes
        // - removes the Windows long-path prefix that sometimes appears
        private static string Canon(string? s)
        {
            // Blank or null ids canonicalize to the empty string.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Lowercasing first means the winwing: and fcu: prefixes are removed whatever their
            // case. For example, WinWing:A/B becomes a\b.
            var x = s.Replace('/', '\\').ToLowerInvariant();
            x = x.Replace("winwing:", "").Replace("fcu:", "");
            // Anything before the long-path HID marker is dropped, so a prefixed path and a bare
            // one compare equal from that marker on.
            var idx = x.IndexOf(@"\\?\hid#", StringComparison.Ordinal);
            if (idx >= 0) x = x.Substring(idx);
            return x;
        }

        // Treat ids as the same when EXACTLY equal OR the HID suffix matches.
        // This fixes graying caused by GUID-vs-VIDPID differences in storage.
        private static bool IdMatches(string? a, string? b)
        {
            // An empty canonical id is a suffix of every string, so a blank id on either side
            // matches any device.
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            var ca = Canon(a);
            var cb = Canon(b);
            // Either side may end with the other. A stored id that is the tail of a full device
            // path therefore matches that path.
            return ca == cb || ca.EndsWith(cb) || cb.EndsWith(ca);
        }

        #endregion

        #region Unit Guessing

        /// <summary>
        /// Fallback unit guess used by OnUpdateTick and ReloadBindingsForProfile. Unlike
        /// ResolveUnits, it never returns null and defaults to number. Order matters: AUTOPILOT
        /// VERTICAL HOLD VAR contains none of the earlier keywords and ends at feet per minute.
        /// </summary>
        private static string GuessUnits(string varName)
        {
            if (string.IsNullOrWhiteSpace(varName)) return "number";
            var n = varName.ToUpperInvariant();
            if (n.Contains("AIRSPEED") || n.Contains("SPEED")) return "knots";
            if (n.Contains("ALTITUDE") || n.Contains("ALT")) return "feet";
            if (n.Contains("HEADING") || n.Contains("HDG") || n.Contains("DIR")) return "degrees";
            if (n.Contains("VERTICAL") || n.Contains("VS") || n.Contains("VERT")) return "feet per minute";
            if (n.Contains("KOHLSMAN")) return "inches of mercury";
            return "number";
        }

        #endregion

        /// <summary>
        /// Tears down in order: update timer, LVar pollers, EFIS device, each open device, then the
        /// caches and flags. Every exception is logged and not rethrown. A device that fails is
        /// logged and the loop moves on, so the other devices are still closed.
        /// </summary>
        private void Stop_NoLock()
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "WWRT-300", "Stopping WinWing runtime");

                // Stopping the timer first keeps new ticks from writing to devices that are being
                // disposed.
                _updateTimer.Stop();

                // Stop LVar polling
                StopFenixLVarPolling();
                // Both pollers are stopped regardless of preset; each Stop method does nothing
                // when its timer is null.
                StopPmdgLVarPolling();

                // Close EFIS device
                if (_efisDevice != null)
                {
                    try
                    {
                        // The EFIS device is turned off before disposal, and the field is set to
                        // null even if either call throws.
                        _efisDevice.TurnOff();
                        _efisDevice.Dispose();
                        _logger?.LogVerbose(MODULE_ID, "WWRT-301", "Disposed EFIS device");
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "WWRT-E301", "Error disposing EFIS device", ex);
                    }
                    _efisDevice = null;
                }

                // Clear running state early to stop UI feedback
                _isRunning = false;

                // Turn off and close devices one by one
                HcLog.Trace(MODULE_ID, "[WinWingRuntime] Stopping...");
            var disposedCount = 0;
            // The device type decides which turn-off call runs; any other IOutputDevice is only
            // disposed.
            foreach (var device in _openDevices)
                {
                    try
                    {
                    if (device is WinWingDevice winwingDevice)
                    {
                        winwingDevice.TurnOff();
                    }
                    else if (device is WinWingPap3Device pap3Device)
                    {
                        pap3Device.TurnOff();
                    }
                        device.Dispose();
                        disposedCount++;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "WWRT-E302", "Error disposing WinWing device", ex);
                    }
                }
                // The wrappers are dropped without disposal, since they were created with
                // OwnsDevices false and the devices were disposed above.
                _openDevices.Clear();
                _activeBridges.Clear();
            // Clearing _profileId makes a pending debounced brightness save skip its write.
            _activeDevice = null;
            _profileId = Guid.Empty;

                // Reset last sent values
                _lastAltitude = _lastSpeed = _lastHeading = _lastVSpeed = double.MinValue;
                // Resetting to MinValue means the first tick after a restart redraws every readout
                // and QNH.
                _lastQnhL = _lastQnhR = double.MinValue;
                _lastPap3Ias = _lastPap3Hdg = _lastPap3Alt = _lastPap3Vs = double.MinValue;
                _lastPap3CrsCpt = _lastPap3CrsFo = double.MinValue;

                // Reset LED cache
                _lastLedN1 = _lastLedSpeed = _lastLedVnav = _lastLedLvlChg = _lastLedHdgSel = false;
                _lastLedLnav = _lastLedVorLoc = _lastLedApp = _lastLedAltHld = _lastLedVs = false;
                _lastLedCmdA = _lastLedCwsA = _lastLedCmdB = _lastLedCwsB = _lastLedAtArm = false;
                _lastLedMaCapt = _lastLedMaFo = false;

                // Clear LVar cache
                lock (_pmdgLVarGate)
                {
                    // The LVar cache is cleared under the gate that OnPmdgLVarTick and the PAP-3
                    // display path lock.
                    _lvarCache.Clear();
                }

                // Clears the tick reentrancy flag in case a tick was marked as in progress.
                Interlocked.Exchange(ref _polling, 0);
                _subscribed = false;
                // With _wasConnected false, the next start treats an existing connection as a
                // fresh reconnect and waits CONNECTION_STABILIZE_MS before writing.
                _wasConnected = false;

                _logger?.LogVerbose(MODULE_ID, "WWRT-302", $"WinWing runtime stopped (disposed {disposedCount} devices)");
                HcLog.Trace(MODULE_ID, "[WinWingRuntime] Stopped");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "WWRT-E300", "Error during WinWing runtime stop", ex);
            }
        }

        /// <summary>
        /// Runs every 100 ms. It tracks connection edges, resubscribes after a reconnect, and picks
        /// autopilot targets from SimVars with binding overrides. It then writes QNH, writes
        /// changed FCU readouts, and writes PAP-3 readouts and LEDs to the chosen devices.
        /// Overlapping ticks are dropped, and every exception is logged.
        /// </summary>
        private void OnUpdateTick(object sender, ElapsedEventArgs e)
        {
            // Resolves a display binding to a scaled value, or null. LVar bindings read _lvarCache
            // under an L: prefix. SimVar bindings read the reader cache with the binding units or
            // GuessUnits, then retry with those units uppercased. Any other source type gives
            // null.
            double? ReadBound(string key)
            {
                if (!_displayBindings.TryGetValue(key, out var b))
                    return null;

                if (string.IsNullOrWhiteSpace(b.SourceName))
                    return null;

                if (string.Equals(b.SourceType, "LVar", StringComparison.OrdinalIgnoreCase))
                {
                    var full = b.SourceName;
                    if (!full.StartsWith("L:"))
                        full = "L:" + full;
                    // Scaling is the value times Multiplier plus Offset. A cached 0.5 with
                    // Multiplier 100 and Offset 0 gives 50.
                    if (_lvarCache.TryGetValue(full, out var lv))
                        return (lv * b.Multiplier) + b.Offset;
                    return null;
                }

                if (!string.Equals(b.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase))
                    return null;

                var sc = SimConnectService.Instance.SimVarReader;
                if (sc == null)
                    return null;

                var units = !string.IsNullOrWhiteSpace(b.Units) ? b.Units.Trim() : GuessUnits(b.SourceName);
                if (sc.TryGetValue(b.SourceName, units, out var raw))
                    return (raw * b.Multiplier) + b.Offset;

                // A miss is retried with the units uppercased before giving up.
                if (sc.TryGetValue(b.SourceName, units.ToUpperInvariant(), out raw))
                    return (raw * b.Multiplier) + b.Offset;

                return null;
            }

            if (!_isRunning)
            {
                return;
            }

            // CompareExchange sets the flag only if it was 0, so a tick arriving while the
            // previous one still runs returns at once.
            if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // A tick that finds the sim just gone goes on, so the disconnect below is seen.
                if (!SimConnectService.Instance.IsConnected && !_wasConnected)
                {
                    return;
                }

                var reader = SimConnectService.Instance.SimVarReader;
                if (reader == null)
                {
                    return;
                }

                // Check connection status
                var isConnected = SimConnectService.Instance.IsConnected;

                // Handle connection state changes
                if (_wasConnected && !isConnected)
                {
                    // Just disconnected - reset subscription state
                    _subscribed = false;
                    // MaxValue holds every tick back until a reconnect sets a real time.
                    _connectionStableAfter = DateTime.MaxValue;
                    HcLog.Trace(MODULE_ID, "[WinWingRuntime] SimConnect disconnected - will re-subscribe on reconnect");
                }
                else if (!_wasConnected && isConnected)
                {
                    // Just reconnected - wait for stabilization before subscribing
                    // This fixes the issue where SimConnect reconnects after being brought to foreground
                    _connectionStableAfter = DateTime.UtcNow.AddMilliseconds(CONNECTION_STABILIZE_MS);
                    // Example: a reconnect seen at time T makes every tick before T plus 2 s
                    // return below, and the first tick after that resubscribes.
                    HcLog.Trace(MODULE_ID, $"[WinWingRuntime] SimConnect reconnected - waiting {CONNECTION_STABILIZE_MS}ms for stabilization");
                }

                // Updated before the early returns below, so the same edge is not handled twice.
                _wasConnected = isConnected;

                // Skip operations while disconnected or still stabilizing
                if (!isConnected || DateTime.UtcNow < _connectionStableAfter)
                {
                    return;
                }

                // Invalidate old registrations if we just reconnected
                if (isConnected && !_subscribed)
                {
                    try
                    {
                        // Old registrations are dropped only when a resubscribe is due, just
                        // before the list below is requested again.
                        reader.InvalidateAllRegistrations();
                    }
                    catch
                    {
                        // Ignore errors - registrations are being invalidated on reconnect anyway
                    }
                    HcLog.Trace(MODULE_ID, "[WinWingRuntime] Connection stable - invalidated SimVar registrations");
                }

                // Subscribe to SimVars on first tick after connection is stable
                if (!_subscribed && isConnected)
                {
                    // Retry list: the ten defaults from StartForProfile plus KOHLSMAN SETTING HG,
                    // followed by every named SimVar binding with its own units or GuessUnits.
                    reader.SubscribeAsync("AUTOPILOT ALTITUDE LOCK VAR", "feet");
                    reader.SubscribeAsync("AUTOPILOT ALTITUDE LOCK VAR:3", "feet");
                    reader.SubscribeAsync("AUTOPILOT AIRSPEED HOLD VAR", "knots");
                    reader.SubscribeAsync("AUTOPILOT AIRSPEED HOLD VAR:3", "knots");
                    reader.SubscribeAsync("AUTOPILOT HEADING LOCK DIR", "degrees");
                    reader.SubscribeAsync("AUTOPILOT HEADING LOCK DIR:3", "degrees");
                    reader.SubscribeAsync("AUTOPILOT VERTICAL HOLD VAR", "feet per minute");
                    reader.SubscribeAsync("AUTOPILOT VERTICAL HOLD VAR:3", "feet per minute");
                    reader.SubscribeAsync("KOHLSMAN SETTING HG", "inches of mercury");
                    reader.SubscribeAsync("NAV OBS:1", "degrees");
                    reader.SubscribeAsync("NAV OBS:2", "degrees");

                    // Also subscribe to custom SimVar bindings
                    foreach (var binding in _displayBindings.Values)
                    {
                        if (string.Equals(binding.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(binding.SourceName))
                        {
                            var units = !string.IsNullOrWhiteSpace(binding.Units)
                                ? binding.Units.Trim()
                                : GuessUnits(binding.SourceName);
                            reader.SubscribeAsync(binding.SourceName, units);
                        }
                    }
                    // Set after requesting, so the next tick reads values instead of requesting
                    // again.
                    _subscribed = true;
                    HcLog.Trace(MODULE_ID, "[WinWingRuntime] Subscribed to SimVars (retry path)");
                }

                // Always read from cache - no blocking waits in UI thread
                // Cache is updated by SimVarReader timer
                // Read autopilot values - prefer :3 versions if master is engaged
                double masterEngaged = 0;
                // A positive :3 altitude decides whether every target prefers its :3 variant. Each
                // :3 read that misses falls back to the plain variable.
                reader.TryGetValue("AUTOPILOT ALTITUDE LOCK VAR:3", "feet", out masterEngaged);
                bool useThree = masterEngaged > 0;

                // Each target starts from its last-sent value, or 0 before the first send, so a
                // cache miss leaves that readout unchanged.
                double currentAlt = _lastAltitude > double.MinValue ? _lastAltitude : 0;
                if (useThree)
                {
                    if (reader.TryGetValue("AUTOPILOT ALTITUDE LOCK VAR:3", "feet", out var altThree))
                        currentAlt = altThree;
                    else if (reader.TryGetValue("AUTOPILOT ALTITUDE LOCK VAR", "feet", out var alt))
                        currentAlt = alt;
                }
                else
                {
                    if (reader.TryGetValue("AUTOPILOT ALTITUDE LOCK VAR", "feet", out var alt))
                        currentAlt = alt;
                }

                double currentSpeed = _lastSpeed > double.MinValue ? _lastSpeed : 0;
                if (useThree)
                {
                    if (reader.TryGetValue("AUTOPILOT AIRSPEED HOLD VAR:3", "knots", out var spdThree))
                        currentSpeed = spdThree;
                    else if (reader.TryGetValue("AUTOPILOT AIRSPEED HOLD VAR", "knots", out var spd))
                        currentSpeed = spd;
                }
                else
                {
                    if (reader.TryGetValue("AUTOPILOT AIRSPEED HOLD VAR", "knots", out var spd))
                        currentSpeed = spd;
                }

                double currentHeading = _lastHeading > double.MinValue ? _lastHeading : 0;
                if (useThree)
                {
                    if (reader.TryGetValue("AUTOPILOT HEADING LOCK DIR:3", "degrees", out var hdgThree))
                        currentHeading = hdgThree;
                    else if (reader.TryGetValue("AUTOPILOT HEADING LOCK DIR", "degrees", out var hdg))
                        currentHeading = hdg;
                }
                else
                {
                    if (reader.TryGetValue("AUTOPILOT HEADING LOCK DIR", "degrees", out var hdg))
                        currentHeading = hdg;
                }

                double currentVs = _lastVSpeed > double.MinValue ? _lastVSpeed : 0;
                if (useThree)
                {
                    if (reader.TryGetValue("AUTOPILOT VERTICAL HOLD VAR:3", "feet per minute", out var vsThree))
                        currentVs = vsThree;
                    else if (reader.TryGetValue("AUTOPILOT VERTICAL HOLD VAR", "feet per minute", out var vs))
                        currentVs = vs;
                }
                else
                {
                    if (reader.TryGetValue("AUTOPILOT VERTICAL HOLD VAR", "feet per minute", out var vs))
                        currentVs = vs;
                }

                // Override with custom SimVar bindings if configured
                {
                    // Bindings override the SimVar targets. A display:spd binding that resolves
                    // replaces the speed, while one that gives null leaves it as read above.
                    if (ReadBound("display:spd") is double boundSpeed) currentSpeed = boundSpeed;
                    if (ReadBound("display:hdg") is double boundHeading) currentHeading = boundHeading;
                    if (ReadBound("display:alt") is double boundAlt) currentAlt = boundAlt;
                    if (ReadBound("display:vs") is double boundVs) currentVs = boundVs;

                    var overrideQnhL = ReadBound("efis:left");
                    var overrideQnhR = ReadBound("efis:right");
                }

                // Update EFIS QNH
                int qnhL = 0, qnhR = 0;
                // Defaults to the stored unit flags; TryGetFenixEfisDisplay overwrites them on its
                // path.
                bool leftInHg = _efisLeftShowInHg;
                bool rightInHg = _efisRightShowInHg;

                // Fenix A320 provides the baro values through its own LVars
                if (string.Equals(_aircraftPreset, "Fenix A320", StringComparison.OrdinalIgnoreCase))
                {
                    // For the preset polled by OnFenixLVarTick, QNH comes from the polled baro
                    // values. Nothing is written while both sides read 0.
                    if (TryGetFenixEfisDisplay(out qnhL, out qnhR, out leftInHg, out rightInHg))
                    {
                        // Update all FCU devices with QNH (EFIS is part of FCU device)
                        if (qnhL != (int)_lastQnhL || qnhR != (int)_lastQnhR)
                        {
                            // Every open FCU device gets the QNH, not only the active one, and the
                            // separate EFIS device gets it too when present.
                            foreach (var device in _openDevices.OfType<WinWingDevice>())
                            {
                                device.SetEfisQnh(qnhL, qnhR, leftInHg, rightInHg);
                            }
                            // Also update dedicated EFIS device if available
                            _efisDevice?.SetQnh(qnhL, qnhR, leftInHg, rightInHg);
                            _lastQnhL = qnhL;
                            _lastQnhR = qnhR;
                        }
                    }
                }
                else
                {
                    // Fallback to SimVar for other aircraft
                    double qnhInhg = 0;
                    // Other presets derive both sides from one KOHLSMAN reading. Zero or a missing
                    // value skips the write.
                    reader.TryGetValue("KOHLSMAN SETTING HG", "inches of mercury", out qnhInhg);
                    if (qnhInhg > 0)
                    {
                        // Per side, inHg mode shows hundredths and hPa mode uses the 33.8639
                        // factor. For example, 29.92 gives 2992 in inHg mode and 1013 in hPa mode.
                        qnhL = _efisLeftShowInHg ? (int)Math.Round(qnhInhg * 100) : (int)Math.Round(qnhInhg * 33.8639);
                        qnhR = _efisRightShowInHg ? (int)Math.Round(qnhInhg * 100) : (int)Math.Round(qnhInhg * 33.8639);
                        // A write happens when either side's whole-number readout differs from its
                        // last value. The SetEfis* methods set the last value to -1 to force a
                        // rewrite.
                        if (qnhL != (int)_lastQnhL || qnhR != (int)_lastQnhR)
                        {
                            // Update all FCU devices with QNH (EFIS is part of FCU device)
                            foreach (var device in _openDevices.OfType<WinWingDevice>())
                            {
                                device.SetEfisQnh(qnhL, qnhR, _efisLeftShowInHg, _efisRightShowInHg);
                            }
                            // Also update dedicated EFIS device if available
                            _efisDevice?.SetQnh(qnhL, qnhR, _efisLeftShowInHg, _efisRightShowInHg);
                            _lastQnhL = qnhL;
                            _lastQnhR = qnhR;
                        }
                    }
                }

                // Round values
                currentAlt = Math.Round(currentAlt);
                currentSpeed = Math.Round(currentSpeed);
                // Heading is wrapped into 0 to 360, and 0 is shown as 360. So -5 becomes 355,
                // 720.4 becomes 0 and then 360, and 359.6 rounds to 360.
                currentHeading = Math.Round((currentHeading % 360 + 360) % 360);
                if (currentHeading == 0) currentHeading = 360;
                currentVs = Math.Round(currentVs);

                // Check if changed
                bool altChanged = Math.Abs(currentAlt - _lastAltitude) >= 1.0;
                // Changes are judged on rounded values against the last-sent ones, so a rounded
                // value that stays put sends nothing.
                bool spdChanged = Math.Abs(currentSpeed - _lastSpeed) >= 1.0;
                bool hdgChanged = Math.Abs(currentHeading - _lastHeading) >= 1.0;
                bool vsChanged = Math.Abs(currentVs - _lastVSpeed) >= 1.0;

                // Update all open devices
                var devicesToUpdate = (_activeDevice != null && _openDevices.Contains(_activeDevice))
                    ? new List<IOutputDevice> { _activeDevice }
                    : _openDevices;

                // When SetActiveDevice chose a device that is still open, only that device is
                // written; otherwise every open device is.
                foreach (var device in devicesToUpdate)
                {
                    // IsConnected is checked again for each device, so a drop during the loop
                    // stops further writes.
                    if (device is WinWingDevice winwingDevice && SimConnectService.Instance.IsConnected)
                    {
                        // Always update FCU from FCU bindings (independent of PAP-3 mapping)
                        if (altChanged) winwingDevice.SetAltitude((int)currentAlt, false);
                        if (spdChanged) winwingDevice.SetSpeed((int)currentSpeed, false);
                        if (hdgChanged) winwingDevice.SetHeading((int)currentHeading, false);
                        if (vsChanged) winwingDevice.SetVerticalSpeed((int)currentVs, false);

                        // The changed flags were computed once before the loop, so every FCU
                        // device receives the same writes even though the first one updates the
                        // last-sent fields. CommitDisplays follows the four setters, which were
                        // called with false.
                        if (altChanged || spdChanged || hdgChanged || vsChanged)
                        {
                            winwingDevice.CommitDisplays();
                            _lastAltitude = currentAlt;
                            _lastSpeed = currentSpeed;
                            _lastHeading = currentHeading;
                            _lastVSpeed = currentVs;
                        }
                    }
                    else if (device is WinWingPap3Device pap3Device && SimConnectService.Instance.IsConnected)
                    {
                        // PAP-3 values come from _lvarCache for the preset polled by
                        // OnPmdgLVarTick. Otherwise they come from pap3:display bindings, with FCU
                        // and NAV OBS fallbacks.
                        double displayIas, displayHdg, displayAlt, displayVs, displayCrsCpt, displayCrsFo;

                        // PMDG PAP-3: Read from PMDG LVars and Client Data (simConnect is connected, verified above)
                        if (string.Equals(_aircraftPreset, "PMDG 737 NG3", StringComparison.OrdinalIgnoreCase))
                        {
                            double pmdgIas, pmdgHdg, pmdgAlt, pmdgVs, pmdgCrsL, pmdgCrsR;
                            lock (_pmdgLVarGate)
                            {
                                // Missing keys leave 0, for example before the first poll
                                // completes.
                                _lvarCache.TryGetValue("L:NGX_SPDWINDOW", out pmdgIas);
                                _lvarCache.TryGetValue("L:NGX_HDGWINDOW", out pmdgHdg);
                                _lvarCache.TryGetValue("L:NGX_ALTWINDOW", out pmdgAlt);
                                _lvarCache.TryGetValue("L:NGX_VSWINDOW", out pmdgVs);
                                _lvarCache.TryGetValue("L:NGX_CRSWINDOWL", out pmdgCrsL);
                                _lvarCache.TryGetValue("L:NGX_CRSWINDOWR", out pmdgCrsR);

                                // Check blank LVars and override with -1 for blank display
                                _lvarCache.TryGetValue("L:NGX_MCP_IASBlank", out var iasBlank);
                                _lvarCache.TryGetValue("L:NGX_MCP_VSBlank", out var vsBlank);

                                // Blank markers: IAS becomes -1, which is drawn as dashes. VS
                                // becomes -99999 when blanked or when it reads -9000 or below (for
                                // example -9500), and the VS write below shows that marker as
                                // dashes.
                                pmdgIas = iasBlank > 0.5 ? -1 : pmdgIas;
                                pmdgVs = (vsBlank > 0.5 || pmdgVs <= -9000) ? -99999 : pmdgVs;
                            }

                            displayAlt = pmdgAlt;
                            displayHdg = pmdgHdg;
                            displayVs = pmdgVs;
                            displayCrsCpt = pmdgCrsL;
                            displayCrsFo = pmdgCrsR;
                            displayIas = pmdgIas;
                        }
                        else
                        {
                            // Get PAP-3 mapped SimVars
                            var pap3Ias = ReadBound("pap3:display:ias");
                            var pap3Hdg = ReadBound("pap3:display:hdg");
                            var pap3Alt = ReadBound("pap3:display:alt");
                            var pap3Vs = ReadBound("pap3:display:vs");
                            var pap3CrsCpt = ReadBound("pap3:display:crs_capt");
                            var pap3CrsFo = ReadBound("pap3:display:crs_fo");

                            // Fallback to NAV OBS
                            double nav1Obs = 0, nav2Obs = 0;
                            // A NAV OBS miss requests the subscription again and keeps 0, which is
                            // then shown as 360.
                            if (!reader.TryGetValue("NAV OBS:1", "degrees", out nav1Obs))
                            {
                                reader.SubscribeAsync("NAV OBS:1", "degrees");
                            }
                            if (!reader.TryGetValue("NAV OBS:2", "degrees", out nav2Obs))
                            {
                                reader.SubscribeAsync("NAV OBS:2", "degrees");
                            }
                            // Course values are rounded, and 0 is shown as 360, so 359.6 and 0.3
                            // both display 360.
                            nav1Obs = Math.Round(nav1Obs);
                            nav2Obs = Math.Round(nav2Obs);
                            if (nav1Obs == 0) nav1Obs = 360;
                            if (nav2Obs == 0) nav2Obs = 360;

                            // Use PAP-3 mapped values when available, fallback to FCU values
                            displayAlt = pap3Alt ?? currentAlt;
                            // Any PAP-3 binding that resolves wins. Otherwise the FCU values
                            // computed above, already rounded and wrapped, are reused.
                            displayHdg = pap3Hdg ?? currentHeading;
                            displayVs = pap3Vs ?? currentVs;
                            displayCrsCpt = pap3CrsCpt ?? nav1Obs;
                            displayCrsFo = pap3CrsFo ?? nav2Obs;
                            displayIas = pap3Ias ?? currentSpeed;
                        }

                        // Check PAP-3 changes and update
                        bool pap3Changed = false;
                        
                        // Always update PAP-3 independently from FCU
                        if (Math.Abs(displayIas - _lastPap3Ias) >= 1)
                        {
                            // Negative IAS, heading or altitude values are sent as 0 with dashes.
                            // Each readout is sent only when it moved at least 1 from its own
                            // last-sent value.
                            pap3Device.SetIAS(displayIas < 0 ? 0 : (int)displayIas, showDashes: displayIas < 0);
                            _lastPap3Ias = displayIas;
                            pap3Changed = true;
                        }
                        if (Math.Abs(displayHdg - _lastPap3Hdg) >= 1)
                        {
                            pap3Device.SetHeading(displayHdg < 0 ? 0 : (int)displayHdg, showDashes: (displayHdg < 0));
                            _lastPap3Hdg = displayHdg;
                            pap3Changed = true;
                        }
                        if (Math.Abs(displayAlt - _lastPap3Alt) >= 1)
                        {
                            pap3Device.SetAltitude(displayAlt < 0 ? 0 : (int)displayAlt, showDashes: (displayAlt < 0));
                            _lastPap3Alt = displayAlt;
                            pap3Changed = true;
                        }
                        if (Math.Abs(displayVs - _lastPap3Vs) >= 1)
                        {
                            // The -99999 marker from the blank handling falls under this
                            // threshold, while ordinary negative rates such as -1500 are sent as
                            // numbers.
                            bool vsBlank = (displayVs <= -99990); // PMDG blank marker
                            pap3Device.SetVerticalSpeed(vsBlank ? 0 : (int)displayVs, showDashes: vsBlank);
                            _lastPap3Vs = displayVs;
                            pap3Changed = true;
                        }
                        if (Math.Abs(displayCrsCpt - _lastPap3CrsCpt) >= 1)
                        {
                            // Course values have no dash case and are sent as truncated integers.
                            pap3Device.SetCrsCaptain((int)displayCrsCpt);
                            _lastPap3CrsCpt = displayCrsCpt;
                            pap3Changed = true;
                        }
                        if (Math.Abs(displayCrsFo - _lastPap3CrsFo) >= 1)
                        {
                            pap3Device.SetCrsFo((int)displayCrsFo);
                            _lastPap3CrsFo = displayCrsFo;
                            pap3Changed = true;
                        }

                        if (pap3Changed)
                        {
                            // One UpdateDisplays call per tick covers all the setters that ran
                            // above.
                            pap3Device.UpdateDisplays();
                        }

                        // PMDG-only PAP-3 LEDs - update every tick
                        if (string.Equals(_aircraftPreset, "PMDG 737 NG3", StringComparison.OrdinalIgnoreCase))
                        {
                            // LED values are read under the same gate OnPmdgLVarTick writes with,
                            // so one tick sees a single poll's set of fixed values.
                            lock (_pmdgLVarGate)
                            {
                                _lvarCache.TryGetValue("L:ngx_MCP_N1", out var n1L);
                                _lvarCache.TryGetValue("L:ngx_MCP_Speed", out var spdL);
                                _lvarCache.TryGetValue("L:ngx_MCP_Vnav", out var vnavL);
                                _lvarCache.TryGetValue("L:ngx_MCP_LvlChg", out var lvlchgL);
                                _lvarCache.TryGetValue("L:ngx_MCP_HdgSel", out var hdgselL);
                                _lvarCache.TryGetValue("L:ngx_MCP_LNav", out var lnavL);
                                _lvarCache.TryGetValue("L:ngx_MCP_VorLoc", out var vorlocL);
                                _lvarCache.TryGetValue("L:ngx_MCP_App", out var appL);
                                _lvarCache.TryGetValue("L:ngx_MCP_AltHold", out var altholdL);
                                _lvarCache.TryGetValue("L:ngx_MCP_VS", out var vsL);
                                _lvarCache.TryGetValue("L:ngx_MCP_CMDA", out var cmdaL);
                                _lvarCache.TryGetValue("L:ngx_MCP_CWSA", out var cwsaL);
                                _lvarCache.TryGetValue("L:ngx_MCP_CMDB", out var cmdbL);
                                _lvarCache.TryGetValue("L:ngx_MCP_CWSB", out var cwsbL);
                                _lvarCache.TryGetValue("L:ngx_MCP_ATArm", out var atarmL);

                                // Client Data LEDs - read directly from ngx_match SimConnect data areas
                                var pmdgData = SimConnectService.Instance.PmdgClientData;
                                // The two MA LEDs come from the client-data object instead of
                                // LVars; a null object turns them off.
                                bool maCapt = pmdgData?.AnnunFdCaptain ?? false;
                                bool maFo = pmdgData?.AnnunFdFo ?? false;

                                // Traced on every tick while this preset is active.
                                HcLog.Trace(MODULE_ID, $"[MA-DEBUG] MaCapt={maCapt} MaFo={maFo}");

                                // LVar-based LEDs
                                bool ledN1 = n1L > 0.5;
                                // An LVar above 0.5 counts as lit. A missing key reads 0 and so
                                // counts as off.
                                bool ledSpeed = spdL > 0.5;
                                bool ledVnav = vnavL > 0.5;
                                bool ledLvlChg = lvlchgL > 0.5;
                                bool ledHdgSel = hdgselL > 0.5;
                                bool ledLnav = lnavL > 0.5;
                                bool ledVorLoc = vorlocL > 0.5;
                                bool ledApp = appL > 0.5;
                                bool ledAltHld = altholdL > 0.5;
                                bool ledVs = vsL > 0.5;
                                bool ledCmdA = cmdaL > 0.5;
                                bool ledCwsA = cwsaL > 0.5;
                                bool ledCmdB = cmdbL > 0.5;
                                bool ledCwsB = cwsbL > 0.5;
                                bool ledAtArm = atarmL > 0.5;

                                // Update LEDs only on state change
                                if (ledN1 != _lastLedN1)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.N1, ledN1);
                                    _lastLedN1 = ledN1;
                                }
                                if (ledSpeed != _lastLedSpeed)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.Speed, ledSpeed);
                                    _lastLedSpeed = ledSpeed;
                                }
                                if (ledVnav != _lastLedVnav)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.Vnav, ledVnav);
                                    _lastLedVnav = ledVnav;
                                }
                                if (ledLvlChg != _lastLedLvlChg)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.LvlChg, ledLvlChg);
                                    _lastLedLvlChg = ledLvlChg;
                                }
                                if (ledHdgSel != _lastLedHdgSel)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.HdgSel, ledHdgSel);
                                    _lastLedHdgSel = ledHdgSel;
                                }
                                if (ledLnav != _lastLedLnav)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.Lnav, ledLnav);
                                    _lastLedLnav = ledLnav;
                                }
                                if (ledVorLoc != _lastLedVorLoc)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.VorLoc, ledVorLoc);
                                    _lastLedVorLoc = ledVorLoc;
                                }
                                if (ledApp != _lastLedApp)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.App, ledApp);
                                    _lastLedApp = ledApp;
                                }
                                if (ledAltHld != _lastLedAltHld)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.AltHld, ledAltHld);
                                    _lastLedAltHld = ledAltHld;
                                }
                                if (ledVs != _lastLedVs)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.Vs, ledVs);
                                    _lastLedVs = ledVs;
                                }
                                if (ledCmdA != _lastLedCmdA)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.CmdA, ledCmdA);
                                    _lastLedCmdA = ledCmdA;
                                }
                                if (ledCwsA != _lastLedCwsA)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.CwsA, ledCwsA);
                                    _lastLedCwsA = ledCwsA;
                                }
                                if (ledCmdB != _lastLedCmdB)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.CmdB, ledCmdB);
                                    _lastLedCmdB = ledCmdB;
                                }
                                if (ledCwsB != _lastLedCwsB)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.CwsB, ledCwsB);
                                    _lastLedCwsB = ledCwsB;
                                }
                                if (ledAtArm != _lastLedAtArm)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.AtArm, ledAtArm);
                                    // The A/T arm state also drives the solenoid, on the same
                                    // transition.
                                    pap3Device.SetAtSolenoid(ledAtArm);
                                    _lastLedAtArm = ledAtArm;
                                }

                                // MA LEDs from Client Data (read directly, no LVar)
                                if (maCapt != _lastLedMaCapt)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.MaCapt, maCapt);
                                    _lastLedMaCapt = maCapt;
                                }
                                if (maFo != _lastLedMaFo)
                                {
                                    pap3Device.SetLed(WinWingPap3Device.Pap3Led.MaFo, maFo);
                                    _lastLedMaFo = maFo;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed so the timer keeps ticking; writes made before the failure
                // stay applied.
                _logger?.LogError(MODULE_ID, "WWRT-E400", "Error updating WinWing displays", ex);
                HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Update error: {ex.Message}");
            }
            finally
            {
                // Released on every exit, including the early returns above.
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        /// <summary>
        /// Handles global button events in this order: PAP-3 F/O override, switch-position
        /// tracking, baro unit buttons, EFIS baro override, then brightness bindings. Only presses
        /// act; a release passes every check and returns before the bindings.
        /// </summary>
        private void OnBrightnessButtonPressed(Guid deviceId, int buttonIndex, bool pressed)
        {
            // PAP-3 F/O Brightness Override - translate buttons to brightness when FD 2 toggle is ON
            if (pressed && deviceId == Guid.Empty && _pap3FoBrightnessOverride)
            {
                // The override applies only to events with Guid.Empty, the id
                // WinWingInputTranslator injects, and it ends handling so no binding also fires.
                if (buttonIndex == PAP3_CRS_FO_CW || buttonIndex == PAP3_CRS_FO_CCW)
                {
                    HandlePap3FoBrightnessSinglePress(buttonIndex);
                    HcLog.Trace(MODULE_ID, $"[WinWingRuntime] PAP-3 CRS_FO brightness via ButtonPressed event: btn={buttonIndex}");
                    return;
                }
            }

            // Switch tracking ignores the device id, so any source reporting these indices moves
            // the stored positions.
            if (pressed)
            {
                // Update EFIS switch positions
                if (buttonIndex == EFIS_L_ADF2) _efisLeftSwitchPosition = 1;       // ON
                else if (buttonIndex == EFIS_L_2OFF) _efisLeftSwitchPosition = 2;  // AUTO
                else if (buttonIndex == EFIS_L_VOR2) _efisLeftSwitchPosition = 3;  // OFF

                // Update PAP-3 FD 2 position
                if (buttonIndex == PAP3_FD_FO_ON) _pap3Fd2SwitchPosition = 1;         // FD 2 ON
                else if (buttonIndex == PAP3_FD_FO_OFF) _pap3Fd2SwitchPosition = 0;   // FD 2 OFF

                if (buttonIndex == EFIS_R_ADF2) _efisRightSwitchPosition = 1;  // ON
                else if (buttonIndex == EFIS_R_2OFF) _efisRightSwitchPosition = 2;  // AUTO
                else if (buttonIndex == EFIS_R_VOR2) _efisRightSwitchPosition = 3;  // OFF

                // Handle Fenix baro units
                if (string.Equals(_aircraftPreset, "Fenix A320", StringComparison.OrdinalIgnoreCase))
                {
                    // These unit buttons change the display flags only for the preset polled by
                    // OnFenixLVarTick.
                    if (buttonIndex == EFIS_L_INHG) SetEfisLeftInHg();
                    else if (buttonIndex == EFIS_L_HPA) SetEfisLeftHPa();
                    else if (buttonIndex == EFIS_R_INHG) SetEfisRightInHg();
                    else if (buttonIndex == EFIS_R_HPA) SetEfisRightHPa();
                }
            }

            // Handle single press (immediate brightness change) - FCU encoders only
            if (pressed && TryHandleEfisBaroBrightnessOverride(buttonIndex))
            {
                // Brightness was adjusted, don't continue to brightness bindings
                return;
            }

            // Handle binding-based brightness (press only)
            if (!pressed) return;

            // Every binding is checked with no early exit, so one press can adjust several targets
            // that share a button.
            foreach (var kvp in _brightnessBindings)
            {
                var binding = kvp.Value;

                // Button bindings use up/down indices and StepPercent; encoder bindings use CW/CCW
                // indices and EncoderStepPercent. Device ids are compared through
                // DeviceIdAliases.Same.
                if (binding.BindingType == WinWingBindingsStore.BrightnessBindingType.Button)
                {
                    // Check if this binding matches the button
                    if (DeviceIdAliases.Same(binding.ButtonDeviceId, deviceId))
                    {
                        if (binding.ButtonIndexUp == buttonIndex)
                        {
                            AdjustBrightness(kvp.Key, binding.StepPercent);
                        }
                        else if (binding.ButtonIndexDown == buttonIndex)
                        {
                            AdjustBrightness(kvp.Key, -binding.StepPercent);
                        }
                    }
                }
                else if (binding.BindingType == WinWingBindingsStore.BrightnessBindingType.Encoder)
                {
                    // Check if this binding matches the HOTAS encoder
                    if (DeviceIdAliases.Same(binding.EncoderDeviceId, deviceId))
                    {
                        if (binding.EncoderIndexCw == buttonIndex)
                        {
                            AdjustBrightness(kvp.Key, binding.EncoderStepPercent);
                        }
                        else if (binding.EncoderIndexCcw == buttonIndex)
                        {
                            AdjustBrightness(kvp.Key, -binding.EncoderStepPercent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a bound axis directly to an absolute brightness; every matching binding is set.
        /// </summary>
        private void OnBrightnessAxisMoved(Guid deviceId, int axisIndex, double value)
        {
            foreach (var kvp in _brightnessBindings)
            {
                var binding = kvp.Value;
                if (binding.BindingType != WinWingBindingsStore.BrightnessBindingType.Axis) continue;
                if (!DeviceIdAliases.Same(binding.AxisDeviceId, deviceId)) continue;
                if (binding.AxisIndex != axisIndex) continue;

                // DirectInput axes normalized to 0.0-1.0 range
                int bright = (int)(value * 100.0);
                // For example, 0.756 gives 75, or 25 when inverted. SetBrightness clamps any value
                // outside 0 to 100.
                if (binding.AxisInvert) bright = 100 - bright;

                SetBrightness(kvp.Key, bright);
            }
        }

        /// <summary>
        /// Dedicated encoder events carry a string id, so a Guid is rebuilt from it and matched
        /// exactly against the binding ids. Only presses act.
        /// </summary>
        private void OnDedicatedEncoderButtonPressed(string deviceId, int buttonIndex, bool pressed)
        {
            if (!pressed) return;

            // Convert string deviceId to Guid using same hash logic as DedicatedEncoderRuntime
            Span<byte> hashInput = stackalloc byte[16];
            // The 16 bytes are the 4-byte hash twice, then the UTF-8 bytes of DEDENC from offset
            // 8.
            int hash = HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.StableHash(deviceId);
            System.BitConverter.GetBytes(hash).CopyTo(hashInput);
            System.BitConverter.GetBytes(hash).CopyTo(hashInput[4..]);
            System.Text.Encoding.UTF8.GetBytes("DEDENC").CopyTo(hashInput[8..]);
            var guidId = new Guid(hashInput);

            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] DedicatedEncoder button: device={deviceId} -> GUID={guidId}, button={buttonIndex}");

            foreach (var kvp in _brightnessBindings)
            {
                var binding = kvp.Value;

                if (binding.BindingType == WinWingBindingsStore.BrightnessBindingType.Button)
                {
                    // Exact Guid equality here, unlike DeviceIdAliases.Same in the global handler.
                    if (binding.ButtonDeviceId == guidId)
                    {
                        if (binding.ButtonIndexUp == buttonIndex)
                        {
                            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Brightness UP: {kvp.Key}");
                            AdjustBrightness(kvp.Key, binding.StepPercent);
                        }
                        else if (binding.ButtonIndexDown == buttonIndex)
                        {
                            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Brightness DOWN: {kvp.Key}");
                            AdjustBrightness(kvp.Key, -binding.StepPercent);
                        }
                    }
                }
                else if (binding.BindingType == WinWingBindingsStore.BrightnessBindingType.Encoder)
                {
                    // Check if this binding matches the dedicated encoder (WinWing)
                    if (binding.EncoderDeviceId == guidId)
                    {
                        if (binding.EncoderIndexCw == buttonIndex)
                        {
                            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Encoder Brightness UP: {kvp.Key}");
                            AdjustBrightness(kvp.Key, binding.EncoderStepPercent);
                        }
                        else if (binding.EncoderIndexCcw == buttonIndex)
                        {
                            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Encoder Brightness DOWN: {kvp.Key}");
                            AdjustBrightness(kvp.Key, -binding.EncoderStepPercent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lets input code skip the normal baro action for a knob that is currently driving
        /// brightness. That happens only when the side's override is on and its switch is at 1 or
        /// 3; AUTO (2) never suppresses.
        /// </summary>
        public bool ShouldSuppressForBaroBrightnessOverride(int buttonIndex)
        {
            // Left side EFIS
            if (_efisLeftBaroBrightnessOverride)
            {
                if (buttonIndex == EFIS_L_BARO_CW || buttonIndex == EFIS_L_BARO_CCW)
                {
                    if (_efisLeftSwitchPosition == 1 || _efisLeftSwitchPosition == 3)
                    {
                        return true; // Suppress - Left baro knob is handling brightness
                    }
                }
            }

            // Right side EFIS
            if (_efisRightBaroBrightnessOverride)
            {
                if (buttonIndex == EFIS_R_BARO_CW || buttonIndex == EFIS_R_BARO_CCW)
                {
                    if (_efisRightSwitchPosition == 1 || _efisRightSwitchPosition == 3)
                    {
                        return true; // Suppress - Right baro knob is handling brightness
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Applies a batch of encoder detents at 5 percent each, so 3 CCW steps on either side give
        /// -15. The left side is tried first, and the first side that matches returns.
        /// </summary>
        public void HandleBaroBrightnessEncoderBurst(int buttonIndex, int steps)
        {
            // Any index other than the two CW constants counts as counter-clockwise. Indices
            // outside the baro pairs then match no branch and change nothing.
            int delta = ((buttonIndex == EFIS_L_BARO_CW || buttonIndex == EFIS_R_BARO_CW) ? 5 : -5) * steps;

            // Left side
            if (_efisLeftBaroBrightnessOverride)
            {
                if (buttonIndex == EFIS_L_BARO_CW || buttonIndex == EFIS_L_BARO_CCW)
                {
                    // Switch position 1 targets display brightness and position 3 targets button
                    // backlights, on FCU and EFIS together.
                    if (_efisLeftSwitchPosition == 1)
                    {
                        AdjustAllDisplayBrightness(delta);
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS-L Baro Burst: Display brightness {(delta > 0 ? "+" : "")}{delta}%");
                        return;
                    }
                    else if (_efisLeftSwitchPosition == 3)
                    {
                        AdjustAllBacklightBrightness(delta);
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS-L Baro Burst: Backlight brightness {(delta > 0 ? "+" : "")}{delta}%");
                        return;
                    }
                }
            }

            // Right side
            if (_efisRightBaroBrightnessOverride)
            {
                if (buttonIndex == EFIS_R_BARO_CW || buttonIndex == EFIS_R_BARO_CCW)
                {
                    if (_efisRightSwitchPosition == 1)
                    {
                        AdjustAllDisplayBrightness(delta);
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS-R Baro Burst: Display brightness {(delta > 0 ? "+" : "")}{delta}%");
                        return;
                    }
                    else if (_efisRightSwitchPosition == 3)
                    {
                        AdjustAllBacklightBrightness(delta);
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS-R Baro Burst: Backlight brightness {(delta > 0 ? "+" : "")}{delta}%");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Single-detent form of the burst handler at ±5 percent. It returns true when a knob was
        /// used for brightness, so the caller skips the bindings.
        /// </summary>
        private bool TryHandleEfisBaroBrightnessOverride(int buttonIndex)
        {
            // Check left side
            if (_efisLeftBaroBrightnessOverride)
            {
                if (buttonIndex == EFIS_L_BARO_CW || buttonIndex == EFIS_L_BARO_CCW)
                {
                    if (_efisLeftSwitchPosition == 1) // ON
                    {
                        int delta = buttonIndex == EFIS_L_BARO_CW ? 5 : -5;
                        AdjustAllDisplayBrightness(delta);
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS-L Baro Override: Display brightness {(delta > 0 ? "+" : "")}{delta}%");
                        return true;
                    }
                    else if (_efisLeftSwitchPosition == 3) // OFF
                    {
                        int delta = buttonIndex == EFIS_L_BARO_CW ? 5 : -5;
                        AdjustAllBacklightBrightness(delta);
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS-L Baro Override: Backlight brightness {(delta > 0 ? "+" : "")}{delta}%");
                        return true;
                    }
                }
            }

            // Check right side
            if (_efisRightBaroBrightnessOverride)
            {
                if (buttonIndex == EFIS_R_BARO_CW || buttonIndex == EFIS_R_BARO_CCW)
                {
                    if (_efisRightSwitchPosition == 1) // ON
                    {
                        int delta = buttonIndex == EFIS_R_BARO_CW ? 5 : -5;
                        AdjustAllDisplayBrightness(delta);
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS-R Baro Override: Display brightness {(delta > 0 ? "+" : "")}{delta}%");
                        return true;
                    }
                    else if (_efisRightSwitchPosition == 3) // OFF
                    {
                        int delta = buttonIndex == EFIS_R_BARO_CW ? 5 : -5;
                        AdjustAllBacklightBrightness(delta);
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS-R Baro Override: Backlight brightness {(delta > 0 ? "+" : "")}{delta}%");
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Both display targets move by the same delta, and each is clamped on its own.
        /// </summary>
        private void AdjustAllDisplayBrightness(int delta)
        {
            // Adjust both FCU and EFIS display brightness
            AdjustBrightness("fcu:display", delta);
            AdjustBrightness("efis:display", delta);
        }

        private void AdjustAllBacklightBrightness(int delta)
        {
            // Adjust both FCU and EFIS button backlight brightness
            AdjustBrightness("fcu:buttons", delta);
            AdjustBrightness("efis:buttons", delta);
        }

        /// <summary>
        /// Reads the current value for the four known targets and asks for current plus delta.
        /// Unknown keys start from 100, and SetBrightness then ignores them.
        /// </summary>
        private void AdjustBrightness(string targetKey, int delta)
        {
            int current = targetKey.ToLowerInvariant() switch
            {
                "fcu:display" => _fcuDisplayBrightness,
                "fcu:buttons" => _fcuButtonBrightness,
                "efis:display" => _efisDisplayBrightness,
                "efis:buttons" => _efisButtonBrightness,
                _ => 100
            };

            // Example: fcu:display at 98 with +5 asks for 103, which clamps to 100. At 100
            // already, nothing is sent or saved.
            SetBrightness(targetKey, current + delta);
        }

        /// <summary>
        /// Clamps, then changes only the named field, sends that unit's display/button pair to the
        /// first open FCU device, and starts a debounced save. Without an FCU device nothing is
        /// stored or sent.
        /// </summary>
        private void SetBrightness(string targetKey, int value)
        {
            value = Math.Clamp(value, 0, 100);

            var device = ActiveWinWingDevice;
            if (device == null) return;

            switch (targetKey.ToLowerInvariant())
            {
                case "fcu:display":
                    if (_fcuDisplayBrightness != value)
                    {
                        _fcuDisplayBrightness = value;
                        // Display and button levels travel together, so the other field's current
                        // value is sent too.
                        device.SetBrightness(_fcuDisplayBrightness, _fcuButtonBrightness);
                        DebounceBrightnessSave();
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] FCU Display brightness: {value}%");
                    }
                    break;

                case "fcu:buttons":
                    if (_fcuButtonBrightness != value)
                    {
                        _fcuButtonBrightness = value;
                        device.SetBrightness(_fcuDisplayBrightness, _fcuButtonBrightness);
                        DebounceBrightnessSave();
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] FCU Button brightness: {value}%");
                    }
                    break;

                case "efis:display":
                    if (_efisDisplayBrightness != value)
                    {
                        _efisDisplayBrightness = value;
                        device.SetEFISBrightness(_efisDisplayBrightness, _efisButtonBrightness);
                        DebounceBrightnessSave();
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS Display brightness: {value}%");
                    }
                    break;

                case "efis:buttons":
                    if (_efisButtonBrightness != value)
                    {
                        _efisButtonBrightness = value;
                        device.SetEFISBrightness(_efisDisplayBrightness, _efisButtonBrightness);
                        DebounceBrightnessSave();
                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] EFIS Button brightness: {value}%");
                    }
                    break;
            }
        }

        /// <summary>
        /// Restarts a 500 ms one-shot timer on every call. Changes 100 ms apart keep pushing the
        /// save back, and a single save runs 500 ms after the last one.
        /// </summary>
        private void DebounceBrightnessSave()
        {
            lock (_brightnessSaveGate)
            {
                // The previous timer is stopped and disposed before its replacement, so at most
                // one pending save exists.
                _brightnessSaveTimer?.Stop();
                _brightnessSaveTimer?.Dispose();

                _brightnessSaveTimer = new System.Timers.Timer(500);
                _brightnessSaveTimer.AutoReset = false;
                _brightnessSaveTimer.Elapsed += (s, e) =>
                {
                    lock (_brightnessSaveGate)
                    {
                        // A stopped runtime has Guid.Empty here and writes nothing.
                        if (_profileId == Guid.Empty) return;

                        // The state is loaded, only the brightness fields are overwritten, and it
                        // is saved, so other stored settings keep their on-disk values.
                        var state = _store.Load(_profileId);
                        state.FcuDisplayBrightness = _fcuDisplayBrightness;
                        state.FcuButtonBrightness = _fcuButtonBrightness;
                        state.EfisDisplayBrightness = _efisDisplayBrightness;
                        state.EfisButtonBrightness = _efisButtonBrightness;
                        state.Pap3BacklightBrightness = _pap3BacklightBrightness;
                        state.Pap3LcdBrightness = _pap3LcdBrightness;
                        state.Pap3LedBrightness = _pap3LedBrightness;
                        _store.Save(_profileId, state);

                        HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Brightness saved: FCU={_fcuDisplayBrightness}/{_fcuButtonBrightness}%, EFIS={_efisDisplayBrightness}/{_efisButtonBrightness}%, PAP3={_pap3BacklightBrightness}/{_pap3LcdBrightness}/{_pap3LedBrightness}%");
                    }
                };
                _brightnessSaveTimer.Start();
            }
        }

        /// <summary>
        /// Pushes the stored FCU and EFIS levels to the first open FCU device; PAP-3 levels are not
        /// touched.
        /// </summary>
        public void ApplyStoredBrightness()
        {
            var device = ActiveWinWingDevice;
            if (device == null) return;

            device.SetBrightness(_fcuDisplayBrightness, _fcuButtonBrightness);
            device.SetEFISBrightness(_efisDisplayBrightness, _efisButtonBrightness);
            HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Applied stored brightness: FCU={_fcuDisplayBrightness}/{_fcuButtonBrightness}%, EFIS={_efisDisplayBrightness}/{_efisButtonBrightness}%");
        }

        #region LVar Polling for Fenix and PMDG

        /// <summary>
        /// Restarts the baro and FCU LVar poller at 10 Hz. Stopping first keeps a repeated call
        /// from leaving two timers running.
        /// </summary>
        private void StartFenixLVarPolling()
        {
            StopFenixLVarPolling();

            _fenixLVarTimer = new System.Timers.Timer(100); // 10Hz
            _fenixLVarTimer.Elapsed += OnFenixLVarTick;
            _fenixLVarTimer.Start();

            HcLog.Trace(MODULE_ID, "[WinWingRuntime] Fenix LVar polling started");
        }

        /// <summary>
        /// Unhooks and disposes the timer; does nothing when it is already null.
        /// </summary>
        private void StopFenixLVarPolling()
        {
            if (_fenixLVarTimer != null)
            {
                _fenixLVarTimer.Stop();
                _fenixLVarTimer.Elapsed -= OnFenixLVarTick;
                _fenixLVarTimer.Dispose();
                _fenixLVarTimer = null;
                HcLog.Trace(MODULE_ID, "[WinWingRuntime] Fenix LVar polling stopped");
            }
        }

        /// <summary>
        /// 0/1 reentrancy flag for OnFenixLVarTick.
        /// </summary>
        private int _fenixPolling;

        /// <summary>
        /// Timer handler that reads eight LVars in parallel through one bridge lease. It then
        /// stores the baro values under _fenixLVarGate and the four FCU values in _lvarCache. If
        /// any read fails, WhenAll throws and none of this tick's values are stored.
        /// </summary>
        private async void OnFenixLVarTick(object sender, ElapsedEventArgs e)
        {
            if (!_isRunning) return;
            if (Interlocked.CompareExchange(ref _fenixPolling, 1, 0) != 0)
                return;

            try
            {
                // The lease is disposed when the try block ends, after every awaited read has
                // finished.
                using var lease = BridgeService.AcquireLease();

                // Normal LVars via Bridge
                var taskEfis1Inch = lease.GetAsync("N_FCU_EFIS1_BARO_INCH", 200); // persistent
                var taskEfis1Hpa = lease.GetAsync("N_FCU_EFIS1_BARO_HPA", 200);
                var taskEfis2Inch = lease.GetAsync("N_FCU_EFIS2_BARO_INCH", 200);
                var taskEfis2Hpa = lease.GetAsync("N_FCU_EFIS2_BARO_HPA", 200);
                var taskSpeed = lease.GetAsync("N_FCU_SPEED", 200);
                var taskHeading = lease.GetAsync("N_FCU_HEADING", 200);
                var taskAltitude = lease.GetAsync("N_FCU_ALTITUDE", 200);
                var taskVs = lease.GetAsync("N_FCU_VS", 200);

                await Task.WhenAll(taskEfis1Inch, taskEfis1Hpa, taskEfis2Inch, taskEfis2Hpa, taskSpeed, taskHeading, taskAltitude, taskVs).ConfigureAwait(false);

                lock (_fenixLVarGate)
                {
                    _fenixEfis1BaroInch = taskEfis1Inch.Result;
                    _fenixEfis1BaroHpa = taskEfis1Hpa.Result;
                    _fenixEfis2BaroInch = taskEfis2Inch.Result;
                    _fenixEfis2BaroHpa = taskEfis2Hpa.Result;
                }

                // Update LVar cache for binding storage path
                lock (_lvarCache)
                {
                    // FCU values are cached under L: names, so LVar display bindings naming
                    // N_FCU_SPEED and the like resolve in ReadBound.
                    _lvarCache["L:N_FCU_SPEED"] = taskSpeed.Result;
                    _lvarCache["L:N_FCU_HEADING"] = taskHeading.Result;
                    _lvarCache["L:N_FCU_ALTITUDE"] = taskAltitude.Result;
                    _lvarCache["L:N_FCU_VS"] = taskVs.Result;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Fenix LVar read error: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _fenixPolling, 0);
            }
        }

        /// <summary>
        /// Builds each side's QNH readout from the polled values: inHg times 100, or hPa rounded.
        /// So 29.92 gives 2992 and 1013.2 gives 1013. It returns false only when both sides are 0
        /// or below, for example before the first poll.
        /// </summary>
        private bool TryGetFenixEfisDisplay(out int displayL, out int displayR, out bool leftShowInHg, out bool rightShowInHg)
        {
            lock (_fenixLVarGate)
            {
                leftShowInHg = _efisLeftShowInHg;
                rightShowInHg = _efisRightShowInHg;

                if (_efisLeftShowInHg)
                {
                    displayL = (int)Math.Round(_fenixEfis1BaroInch * 100);
                }
                else
                {
                    displayL = (int)Math.Round(_fenixEfis1BaroHpa);
                }

                if (_efisRightShowInHg)
                {
                    displayR = (int)Math.Round(_fenixEfis2BaroInch * 100);
                }
                else
                {
                    displayR = (int)Math.Round(_fenixEfis2BaroHpa);
                }

                return displayL > 0 || displayR > 0;
            }
        }

        /// <summary>
        /// Restarts the MCP LVar poller at 10 Hz, with the same stop-first rule as the other
        /// poller.
        /// </summary>
        private void StartPmdgLVarPolling()
        {
            StopPmdgLVarPolling();

            _pmdgLVarTimer = new System.Timers.Timer(100); // 10Hz
            _pmdgLVarTimer.Elapsed += OnPmdgLVarTick;
            _pmdgLVarTimer.Start();

            HcLog.Trace(MODULE_ID, "[WinWingRuntime] PMDG LVar polling started");
        }

        private void StopPmdgLVarPolling()
        {
            if (_pmdgLVarTimer != null)
            {
                _pmdgLVarTimer.Stop();
                _pmdgLVarTimer.Elapsed -= OnPmdgLVarTick;
                _pmdgLVarTimer.Dispose();
                _pmdgLVarTimer = null;
                HcLog.Trace(MODULE_ID, "[WinWingRuntime] PMDG LVar polling stopped");
            }
        }

        /// <summary>
        /// Reads 23 fixed LVars in parallel through one lease and stores them with L: keys under
        /// _pmdgLVarGate, then reads each LVar display binding one at a time. A failed fixed read
        /// skips the whole store; a failed binding read skips only that binding.
        /// </summary>
        private async void OnPmdgLVarTick(object sender, ElapsedEventArgs e)
        {
            if (!_isRunning) return;
            if (Interlocked.CompareExchange(ref _pmdgPolling, 1, 0) != 0)
                return;

            try
            {
                using var lease = BridgeService.AcquireLease();

                // Segment LVar windows via Bridge
                var taskIas = lease.GetAsync("NGX_SPDWINDOW", 200);
                var taskHdg = lease.GetAsync("NGX_HDGWINDOW", 200);
                var taskAlt = lease.GetAsync("NGX_ALTWINDOW", 200);
                var taskVs = lease.GetAsync("NGX_VSWINDOW", 200);
                var taskCrsL = lease.GetAsync("NGX_CRSWINDOWL", 200);
                var taskCrsR = lease.GetAsync("NGX_CRSWINDOWR", 200);

                // Blank control LVars
                var taskIasBlank = lease.GetAsync("NGX_MCP_IASBlank", 200);
                var taskVsBlank = lease.GetAsync("NGX_MCP_VSBlank", 200);

                // N1, Speed, VNAV, LVL CHG, HDG SEL, LNAV, VOR LOC, APP, ALT HLD, VS LEDs (LVars)
                var taskLedN1 = lease.GetAsync("ngx_MCP_N1", 200);
                var taskLedSpeed = lease.GetAsync("ngx_MCP_Speed", 200);
                var taskLedVnav = lease.GetAsync("ngx_MCP_Vnav", 200);
                var taskLedLvlChg = lease.GetAsync("ngx_MCP_LvlChg", 200);
                var taskLedHdgSel = lease.GetAsync("ngx_MCP_HdgSel", 200);
                var taskLedLnav = lease.GetAsync("ngx_MCP_LNav", 200);
                var taskLedVorLoc = lease.GetAsync("ngx_MCP_VorLoc", 200);
                var taskLedApp = lease.GetAsync("ngx_MCP_App", 200);
                var taskLedAltHld = lease.GetAsync("ngx_MCP_AltHold", 200);
                var taskLedVs = lease.GetAsync("ngx_MCP_VS", 200);
                var taskLedCmdA = lease.GetAsync("ngx_MCP_CMDA", 200);
                var taskLedCwsA = lease.GetAsync("ngx_MCP_CWSA", 200);
                var taskLedCmdB = lease.GetAsync("ngx_MCP_CMDB", 200);
                var taskLedCwsB = lease.GetAsync("ngx_MCP_CWSB", 200);
                var taskLedAtArm = lease.GetAsync("ngx_MCP_ATArm", 200);

                await Task.WhenAll(taskIas, taskHdg, taskAlt, taskVs, taskCrsL, taskCrsR, taskIasBlank, taskVsBlank, taskLedN1, taskLedSpeed, taskLedVnav, taskLedLvlChg, taskLedHdgSel, taskLedLnav, taskLedVorLoc, taskLedApp, taskLedAltHld, taskLedVs, taskLedCmdA, taskLedCwsA, taskLedCmdB, taskLedCwsB, taskLedAtArm).ConfigureAwait(false);

                lock (_pmdgLVarGate)
                {
                    _lvarCache["L:NGX_SPDWINDOW"] = taskIas.Result;
                    _lvarCache["L:NGX_HDGWINDOW"] = taskHdg.Result;
                    _lvarCache["L:NGX_ALTWINDOW"] = taskAlt.Result;
                    _lvarCache["L:NGX_VSWINDOW"] = taskVs.Result;
                    _lvarCache["L:NGX_CRSWINDOWL"] = taskCrsL.Result;
                    _lvarCache["L:NGX_CRSWINDOWR"] = taskCrsR.Result;
                    _lvarCache["L:NGX_MCP_IASBlank"] = taskIasBlank.Result;
                    _lvarCache["L:NGX_MCP_VSBlank"] = taskVsBlank.Result;
                    _lvarCache["L:ngx_MCP_N1"] = taskLedN1.Result;
                    _lvarCache["L:ngx_MCP_Speed"] = taskLedSpeed.Result;
                    _lvarCache["L:ngx_MCP_Vnav"] = taskLedVnav.Result;
                    _lvarCache["L:ngx_MCP_LvlChg"] = taskLedLvlChg.Result;
                    _lvarCache["L:ngx_MCP_HdgSel"] = taskLedHdgSel.Result;
                    _lvarCache["L:ngx_MCP_LNav"] = taskLedLnav.Result;
                    _lvarCache["L:ngx_MCP_VorLoc"] = taskLedVorLoc.Result;
                    _lvarCache["L:ngx_MCP_App"] = taskLedApp.Result;
                    _lvarCache["L:ngx_MCP_AltHold"] = taskLedAltHld.Result;
                    _lvarCache["L:ngx_MCP_VS"] = taskLedVs.Result;
                    _lvarCache["L:ngx_MCP_CMDA"] = taskLedCmdA.Result;
                    _lvarCache["L:ngx_MCP_CWSA"] = taskLedCwsA.Result;
                    _lvarCache["L:ngx_MCP_CMDB"] = taskLedCmdB.Result;
                    _lvarCache["L:ngx_MCP_CWSB"] = taskLedCwsB.Result;
                    _lvarCache["L:ngx_MCP_ATArm"] = taskLedAtArm.Result;
                }

                // Also refresh custom LVar bindings via Bridge
                foreach (var binding in _displayBindings.Values)
                {
                    if (string.Equals(binding.SourceType, "LVar", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(binding.SourceName))
                    {
                        // Names go to the bridge without the L: prefix and are cached with it, so
                        // a Name binding and an L:Name binding share one cache entry.
                        var lvarName = binding.SourceName.StartsWith("L:") ? binding.SourceName.Substring(2) : binding.SourceName;
                        var cacheKey = "L:" + lvarName;
                        try
                        {
                            var val = await lease.GetAsync(lvarName, 200);
                            lock (_pmdgLVarGate) { _lvarCache[cacheKey] = val; }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WinWingRuntime] PMDG LVar read error: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _pmdgPolling, 0);
            }
        }

        #endregion

        /// <summary>
        /// Detaches the input handlers, stops under _gate and disposes the update timer. The
        /// dedicated-encoder detach is wrapped, so a failure there does not prevent the rest.
        /// </summary>
        public void Dispose()
        {
            GlobalInputRuntime.ButtonPressed -= OnBrightnessButtonPressed;
            GlobalInputRuntime.AxisMoved -= OnBrightnessAxisMoved;
            try { HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.ButtonPressed -= OnDedicatedEncoderButtonPressed; } catch { }
            Stop();
            _updateTimer?.Dispose();
        }

        /// <summary>
        /// Set active device by descriptor or device object
        /// </summary>
        public void SetActiveDevice(object deviceOrDescriptor)
        {
            // Accepts either an open device or a descriptor. A device opened from a descriptor is
            // reset, becomes active and joins _openDevices, so Stop_NoLock disposes it; no wrapper
            // or encoder is created for it. Errors are logged, not thrown.
            try
            {
                if (deviceOrDescriptor is IOutputDevice outputDevice)
                {
                    _activeDevice = outputDevice;

                    // Re-link EFIS events to the new device if EFIS device is active
                    if (_efisDevice != null && _activeDevice is WinWingDevice hidDevice)
                    {
                        // Forwards QNH changes from this FCU device to the separate EFIS device,
                        // with both unit flags false.
                        hidDevice.EfisQnhChanged += (l, r) => _efisDevice.SetQnh(l, r, false, false);
                    }

                    _logger?.LogVerbose(MODULE_ID, "WWRT-600", "Set active WinWing device (IOutputDevice)");
                    return;
                }

                // Otherwise assume it's a descriptor and open the device object.
                dynamic dynDescriptor = deviceOrDescriptor;
                // Dynamic dispatch lets OpenOutput receive the descriptor without a compile-time
                // type. An argument that fits no overload throws here and is logged by the catch
                // below.
                dynamic dynDevice = _provider.OpenOutput(dynDescriptor);
                if (dynDevice is WinWingDevice hidDevice2)
                {
                    hidDevice2.ResetDevice();
                }

                var device = dynDevice as IOutputDevice;
                if (device != null)
                {
                    _activeDevice = device;

                    // Re-link EFIS events to the new device if EFIS device is active
                    if (_efisDevice != null && _activeDevice is WinWingDevice newHidDevice)
                    {
                        newHidDevice.EfisQnhChanged += (l, r) => _efisDevice.SetQnh(l, r, false, false);
                    }

                    if (!_openDevices.Contains(device))
                    {
                        _openDevices.Add(device);
                    }
                    _logger?.LogVerbose(MODULE_ID, "WWRT-601", "Set active WinWing device (opened from descriptor)");
                }
                else
                {
                    _logger?.LogWarning(MODULE_ID, "WWRT-W600", "Failed to open device from descriptor");
                }

            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "WWRT-E600", "Error setting active WinWing device", ex);
            }
        }

        /// <summary>
        /// Enumerate all WinWing device descriptors
        /// </summary>
        public IReadOnlyList<object> EnumerateDeviceDescriptors()
        {
            // Returns a fresh list of descriptors, typed as object, on each call.
            return _provider.Enumerate().Cast<object>().ToList();
        }

        /// <summary>
        /// Reload bindings for the current profile (called when bindings are modified)
        /// </summary>
        public void ReloadBindingsForProfile(Guid profileId)
        {
            // Runs under _gate and only for the profile currently started. It reloads bindings,
            // FCU/EFIS brightness and the EFIS baro overrides in place, restarts polling when the
            // preset changed, and resubscribes SimVar bindings. The new levels are not sent to the
            // device here, and PAP-3 brightness, step and override are not reloaded.
            lock (_gate)
            {
                // After a stop, the id is Guid.Empty, so reloads for real profiles are ignored
                // until the next start.
                if (_profileId != profileId)
                {
                    return; // Not the current profile
                }

                _logger?.LogVerbose(MODULE_ID, "WWRT-500", $"Reloading bindings for profile {profileId}");

                var state = _store.Load(profileId);
                _displayBindings = state.DisplayBindings ?? new Dictionary<string, WinWingBindingsStore.DisplayBinding>(StringComparer.OrdinalIgnoreCase);
                _brightnessBindings = state.BrightnessBindings ?? new Dictionary<string, WinWingBindingsStore.BrightnessBinding>(StringComparer.OrdinalIgnoreCase);
                _fcuDisplayBrightness = state.FcuDisplayBrightness;
                _fcuButtonBrightness = state.FcuButtonBrightness;
                _efisDisplayBrightness = state.EfisDisplayBrightness;
                _efisButtonBrightness = state.EfisButtonBrightness;

                _efisLeftBaroBrightnessOverride = state.EfisLeftBaroBrightnessOverride;
                _efisRightBaroBrightnessOverride = state.EfisRightBaroBrightnessOverride;

                var oldPreset = _aircraftPreset;
                _aircraftPreset = state.AircraftPreset;
                // The preset comparison ignores case. A change stops both pollers, clears
                // _lvarCache and resets every last-sent and LED cache, so the next tick redraws
                // everything.
                if (!string.Equals(oldPreset, _aircraftPreset, StringComparison.OrdinalIgnoreCase))
                {
                    HcLog.Trace(MODULE_ID, $"[WinWingRuntime] Preset changed: '{oldPreset ?? "null"}' -> '{_aircraftPreset ?? "null"}'");

                    // Stop all polling and clear LVar cache
                    StopFenixLVarPolling();
                    StopPmdgLVarPolling();
                    lock (_pmdgLVarGate)
                    {
                        _lvarCache.Clear();
                    }

                    // Reset PAP-3 display cache forcing update on next tick
                    _lastPap3Ias = double.MinValue;
                    _lastPap3Hdg = double.MinValue;
                    _lastPap3Alt = double.MinValue;
                    _lastPap3Vs = double.MinValue;
                    _lastPap3CrsCpt = double.MinValue;
                    _lastPap3CrsFo = double.MinValue;
                    // Reset last sent values to force refresh
                    _lastAltitude = double.MinValue;
                    _lastSpeed = double.MinValue;
                    _lastHeading = double.MinValue;
                    _lastVSpeed = double.MinValue;
                    _lastQnhL = double.MinValue;
                    _lastQnhR = double.MinValue;

                    // Reset LED cache forcing update on next tick
                    _lastLedN1 = _lastLedSpeed = _lastLedVnav = _lastLedLvlChg = false;
                    _lastLedHdgSel = _lastLedLnav = _lastLedVorLoc = _lastLedApp = false;
                    _lastLedAltHld = _lastLedVs = _lastLedCmdA = _lastLedCwsA = false;
                    _lastLedCmdB = _lastLedCwsB = _lastLedAtArm = _lastLedMaCapt = _lastLedMaFo = false;

                    // Immediately turn off all PAP-3 LEDs when preset changes (especially when switching from PMDG to generic)
                    if (string.Equals(oldPreset, "PMDG 737 NG3", StringComparison.OrdinalIgnoreCase))
                    {
                        // OnUpdateTick writes LEDs only for this preset, so without turning all 17
                        // LEDs and the solenoid off here they would keep their last state.
                        foreach (var device in _openDevices.OfType<WinWingPap3Device>())
                        {
                            device.SetLed(WinWingPap3Device.Pap3Led.N1, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.Speed, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.Vnav, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.LvlChg, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.HdgSel, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.Lnav, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.VorLoc, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.App, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.AltHld, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.Vs, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.CmdA, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.CwsA, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.CmdB, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.CwsB, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.AtArm, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.MaCapt, false);
                            device.SetLed(WinWingPap3Device.Pap3Led.MaFo, false);
                            device.SetAtSolenoid(false);
                            device.UpdateDisplays();
                            HcLog.Trace(MODULE_ID, "[WinWingRuntime] Turned off all PMDG LEDs on preset change");
                        }
                    }

                    // Start new polling based on selected preset
                    if (string.Equals(_aircraftPreset, "Fenix A320", StringComparison.OrdinalIgnoreCase))
                    {
                        // The new poller starts even while the runtime is not running; its ticks
                        // return until _isRunning is true.
                        StartFenixLVarPolling();
                    }
                    else if (string.Equals(_aircraftPreset, "PMDG 737 NG3", StringComparison.OrdinalIgnoreCase))
                    {
                        StartPmdgLVarPolling();
                    }
                }

                // Resubscribe to SimVars if connected
                if (SimConnectService.Instance.IsConnected && _displayBindings.Count > 0)
                {
                    // Requests the bindings on the current connection without invalidating
                    // registrations. A binding with no units gets the GuessUnits value written
                    // onto the binding object and stored through SetDisplayBinding.
                    var reader = SimConnectService.Instance.SimVarReader;
                    foreach (var binding in _displayBindings.Values)
                    {
                        if (string.Equals(binding.SourceType, "SimVar", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(binding.SourceName))
                        {
                            var units = !string.IsNullOrWhiteSpace(binding.Units)
                                ? binding.Units.Trim()
                                : GuessUnits(binding.SourceName);

                            if (string.IsNullOrWhiteSpace(binding.Units))
                            {
                                binding.Units = units;
                                _store.SetDisplayBinding(_profileId, binding);
                            }

                            reader.SubscribeAsync(binding.SourceName, units);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends levels straight to the first PAP-3 device without updating the stored fields or
        /// saving, so the next F/O override step starts again from the stored values.
        /// </summary>
        public void SetPap3Brightness(int backlight, int lcd, int led)
        {
            var device = ActivePap3Device;
            if (device != null)
            {
                device.SetBrightness(backlight, lcd, led);
                HcLog.Trace(MODULE_ID, $"[WinWingRuntime] SetPap3Brightness applied: Backlight={backlight}, LCD={lcd}, LED={led}");
            }
            else
            {
                HcLog.Trace(MODULE_ID, "[WinWingRuntime] SetPap3Brightness: No PAP-3 device found");
            }
        }

        /// <summary>
        /// Unlike the EFIS check, this suppresses the F/O course knob whenever the override is on,
        /// whatever the FD 2 switch position.
        /// </summary>
        public bool ShouldSuppressForPap3FoBrightnessOverride(int buttonIndex)
        {
            if (_pap3FoBrightnessOverride)
            {
                if (buttonIndex == PAP3_CRS_FO_CW || buttonIndex == PAP3_CRS_FO_CCW)
                {
                    return true; // Suppress - PAP-3 CRS_FO encoder is handling brightness
                }
            }
            return false;
        }

        /// <summary>
        /// One detent: CW adds _pap3BrightnessStep and CCW subtracts it. FD 2 position 0 targets
        /// the LCD; any other position targets the backlight.
        /// </summary>
        public void HandlePap3FoBrightnessSinglePress(int buttonIndex)
        {
            if (!_pap3FoBrightnessOverride) return;

            // Handle encoder press for single encoder buttons
            if (buttonIndex != PAP3_CRS_FO_CW && buttonIndex != PAP3_CRS_FO_CCW)
                return;

            int delta = (buttonIndex == PAP3_CRS_FO_CW ? _pap3BrightnessStep : -_pap3BrightnessStep);

            if (_pap3Fd2SwitchPosition == 0) // OFF (down position) - adjust LCD
            {
                AdjustPap3LcdBrightness(delta);
                HcLog.Trace(MODULE_ID, $"[WinWingRuntime] PAP-3 F/O Override: LCD brightness {(delta > 0 ? "+" : "")}{delta}%");
            }
            else // ON (up position) - adjust backlight
            {
                AdjustPap3BacklightBrightness(delta);
                HcLog.Trace(MODULE_ID, $"[WinWingRuntime] PAP-3 F/O Override: Backlight brightness {(delta > 0 ? "+" : "")}{delta}%");
            }
        }

        /// <summary>
        /// Burst form of the single-press handler. With a step of 5, four CCW detents give -20.
        /// </summary>
        public void HandlePap3FoBrightnessEncoderBurst(int buttonIndex, int steps)
        {
            if (!_pap3FoBrightnessOverride) return;

            if (buttonIndex != PAP3_CRS_FO_CW && buttonIndex != PAP3_CRS_FO_CCW)
                return;

            int delta = (buttonIndex == PAP3_CRS_FO_CW ? _pap3BrightnessStep : -_pap3BrightnessStep) * steps;

            if (_pap3Fd2SwitchPosition == 0) // OFF (down position) - adjust LCD
            {
                AdjustPap3LcdBrightness(delta);
                HcLog.Trace(MODULE_ID, $"[WinWingRuntime] PAP-3 F/O Burst: LCD brightness {(delta > 0 ? "+" : "")}{delta}%");
            }
            else // ON (up position) - adjust backlight
            {
                AdjustPap3BacklightBrightness(delta);
                HcLog.Trace(MODULE_ID, $"[WinWingRuntime] PAP-3 F/O Burst: Backlight brightness {(delta > 0 ? "+" : "")}{delta}%");
            }
        }

        /// <summary>
        /// Changes only the LCD level, clamped to 0 to 100 (so 90 plus 20 gives 100). It then
        /// resends all three levels to the first PAP-3 device and schedules a save. Without a PAP-3
        /// device nothing changes.
        /// </summary>
        private void AdjustPap3LcdBrightness(int delta)
        {
            var device = _openDevices.OfType<WinWingPap3Device>().FirstOrDefault();
            if (device == null) return;

            _pap3LcdBrightness = Math.Clamp(_pap3LcdBrightness + delta, 0, 100);
            device.SetBrightness(_pap3BacklightBrightness, _pap3LcdBrightness, _pap3LedBrightness);
            DebounceBrightnessSave();
        }

        /// <summary>
        /// Backlight counterpart of AdjustPap3LcdBrightness, with the same clamp, resend and save.
        /// </summary>
        private void AdjustPap3BacklightBrightness(int delta)
        {
            var device = _openDevices.OfType<WinWingPap3Device>().FirstOrDefault();
            if (device == null) return;

            _pap3BacklightBrightness = Math.Clamp(_pap3BacklightBrightness + delta, 0, 100);
            device.SetBrightness(_pap3BacklightBrightness, _pap3LcdBrightness, _pap3LedBrightness);
            DebounceBrightnessSave();
        }

        /// <summary>
        /// The unit setters do nothing when the flag already matches. Otherwise they flip it and
        /// set that side's last QNH to -1, which differs from any positive readout, so the next
        /// tick rewrites both sides.
        /// </summary>
        public void SetEfisLeftInHg()
        {
            if (_efisLeftShowInHg)
                return;

            _efisLeftShowInHg = true;
            _lastQnhL = -1; // Force update
            HcLog.Trace(MODULE_ID, "[WinWingRuntime] Left EFIS set to inHg");
        }

        public void SetEfisLeftHPa()
        {
            if (!_efisLeftShowInHg)
                return;

            _efisLeftShowInHg = false;
            _lastQnhL = -1; // Force update
            HcLog.Trace(MODULE_ID, "[WinWingRuntime] Left EFIS set to hPa");
        }

        public void SetEfisRightInHg()
        {
            if (_efisRightShowInHg)
                return;

            _efisRightShowInHg = true;
            _lastQnhR = -1; // Force update
            HcLog.Trace(MODULE_ID, "[WinWingRuntime] Right EFIS set to inHg");
        }

        public void SetEfisRightHPa()
        {
            if (!_efisRightShowInHg)
                return;

            _efisRightShowInHg = false;
            _lastQnhR = -1; // Force update
            HcLog.Trace(MODULE_ID, "[WinWingRuntime] Right EFIS set to hPa");
        }

        public bool EfisLeftShowInHg => _efisLeftShowInHg;
        public bool EfisRightShowInHg => _efisRightShowInHg;

        /// <summary>
        /// Turns raw HID report bytes into button events for the global input pool.
        /// </summary>
        internal static class WinWingInputTranslator
        {
            /// <summary>
            /// Called by WinWingDevice when it receives an HID report.
            /// Escalates physical presses to the global input pool.
            /// </summary>
            public static void ProcessInput(string deviceId, byte[] report)
            {
                // Every bit of the report is mapped to a button index.
                for (int i = 0; i < report.Length * 8; i++)
                {
                    // Bits are numbered from the least significant bit of byte 0, so bit 3 of byte
                    // 1 is button 11. A 12-byte report makes 96 calls, one per bit whether set or
                    // clear, on every report.
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    bool state = (report[byteIndex] & (1 << bitIndex)) != 0;

                    // Escalate to GlobalInputRuntime (Device ID 0 = System/Internal)
                    GlobalInputRuntime.Instance.InjectButton(Guid.Empty, i, state);
                }
            }
        }
    }
}
