/*
 * Keeps one process-wide SimConnect connection to the flight simulator and routes named input
 * actions either to it or to the bridge and PMDG services. SendEvent, SendAxis and
 * SendPmdg777Event clean a name and dispatch it by prefix (raw RPN, PMDG:, H:, AVAR/BVAR, LVAR) to
 * BridgeService or PmdgCommandService; any other name is rate limited, mapped to a client event id
 * and transmitted while holding _gate. EnsureStarted creates the handle and a receive thread,
 * RxLoop, which pumps messages each time _signal is set; the callbacks it triggers fill in the
 * aircraft identity, PMDG client data, input-event hashes and exception statistics. SafeClose
 * disposes the handle and clears the event mappings, aliases, fence and exception tracking, while
 * a ten-second watchdog timer and RxLoop's own backoff loop call EnsureStarted again. Most shared
 * state is guarded by _gate, the axis throttle by _axisLock and the input-event cache by
 * _inputEventLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using Microsoft.FlightSimulator.SimConnect;
using SimConnectInterop = Microsoft.FlightSimulator.SimConnect.SimConnect;

namespace HangarControl.Services.SimConnect;

/// <summary>
/// Simple SimConnect helper.
/// </summary>
public sealed class SimConnectService : IDisposable
{
    /// <summary>
    /// Raised from DrainIdentityQueue on a thread-pool task, never on the receive thread, once for
    /// each identity packet that OnRecvSimobjectData does not classify as a repeat.
    /// </summary>
    public event EventHandler<AircraftIdentity>? AircraftIdentityReceived;
    /// <summary>
    /// Raised by OnSimStart on its own task, at most once for each time _flightStartArmed is set by
    /// connecting or by an aircraft load.
    /// </summary>
    public event EventHandler? FlightStarted;

    /// <summary>
    /// Overwritten by every identity packet, including repeats that are not raised;
    /// TryReadPmdgLVarAlias and ScheduleIdentityRefreshAfterLoad read it, and SafeClose leaves it
    /// in place across reconnects.
    /// </summary>
    public AircraftIdentity? LastIdentity { get; private set; }

    private const string MODULE_ID = "SimConnect";

    /// <summary>
    /// Read once when the type is initialised, so if App.Logger is still null at that moment, every
    /// log call in this class stays off for the rest of the process.
    /// </summary>
    private static readonly ILogService? _logger = App.Logger;

    // Minimum spacing between two sends of the same axis
    private static readonly long AxisMinPeriodTicks = (Stopwatch.Frequency / 60);  // 60 fps, 16666 mics

    /// <summary>
    /// Created by the static initialiser; the constructor is private, so this is the only instance
    /// and every static entry point forwards to it.
    /// </summary>
    public static SimConnectService Instance { get; } = new();

    // === Connection state ===
    // Soft disconnect grace
    private DateTime _lastDisconnectTime = DateTime.MinValue;

    // Grace period to hide short interrupts
    private static readonly TimeSpan ConnectionGracePeriod = TimeSpan.FromSeconds(3);

    // After this long without an open connection, an explicit reconnect
    // tears the stale handle down instead of waiting on it.
    private static readonly TimeSpan STUCK_RESET_THRESHOLD = TimeSpan.FromSeconds(60);

    // Consecutive transmit failures that mark a wedged handle
    private static readonly int WEDGE_TX_FAILURE_COUNT = 5;
    /// <summary>
    /// Works together with WEDGE_TX_FAILURE_COUNT: a burst needs at least five consecutive failures
    /// and must span at least three seconds. Five failures inside one second do not trigger; the
    /// first failure after the three-second mark does.
    /// </summary>
    private static readonly TimeSpan WEDGE_TX_FAILURE_WINDOW = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Tri-state cache: 0 not yet checked, 1 binding file found, -1 unavailable.
    /// IsSimConnectInteropAvailable writes it only while it is 0, and LatchInteropUnavailable can
    /// move it from 1 to -1; nothing in this class moves it back from -1.
    /// </summary>
    private static int _simConnectInteropState;

    // Minimum spacing between two sends of the same event
    private static readonly long MinEventPeriodTicks = Stopwatch.Frequency / 40;
    /// <summary>
    /// Once an init has failed, EnsureStarted refuses new attempts until five seconds after the
    /// most recent failure.
    /// </summary>
    private static readonly TimeSpan INIT_RETRY_COOLDOWN = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Period of the reconnect watchdog timer; before the first successful open,
    /// ReconnectWatchdogTick acts only on every second tick, so it retries about every twenty
    /// seconds.
    /// </summary>
    private static readonly TimeSpan WATCHDOG_INTERVAL = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Minimum spacing between two summary lines for the same exception code, once that code has
    /// passed its first ten individually logged occurrences.
    /// </summary>
    private static readonly TimeSpan EXCEPTION_SUMMARY_INTERVAL = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Guards the handle, the event maps and queues, the exception statistics and the fence. RxLoop
    /// holds it around ReceiveMessage, so every On* callback runs with it held; because C# locks
    /// are re-entrant, those callbacks can still take it again on the same thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Handed to the SimConnect constructor as the handle the native side signals when messages are
    /// waiting; SafeClose and ForceReconnectInstance also set it to wake RxLoop out of WaitOne.
    /// </summary>
    private readonly AutoResetEvent _signal = new(false);
    /// <summary>
    /// A non-null handle means a connection attempt exists, not that it is open; only OnRecvOpen
    /// sets _isOpen, and SafeClose is the only place the handle is disposed and nulled.
    /// </summary>
    private SimConnectInterop? _sc;
    /// <summary>
    /// The thread pumping the current handle; each successful EnsureStarted starts a new one, and
    /// SafeClose joins it and clears this field.
    /// </summary>
    private Thread? _rxThread;
    /// <summary>
    /// Read without the lock on fast paths; the send paths check it again under _gate right before
    /// transmitting.
    /// </summary>
    private volatile bool _isOpen;
    private volatile bool _disposed;
    /// <summary>
    /// Set by SafeClose to make RxLoop return after its next wake-up, and cleared again at the end
    /// of the same SafeClose so the next connection's thread is not stopped by it.
    /// </summary>
    private volatile bool _pleaseClose;
    /// <summary>
    /// True while RxLoop runs its backoff loop after a broken pipe; during that time EnsureStarted
    /// refuses unless called with ignoreReconnecting, sends are queued or refused, and the watchdog
    /// stays idle.
    /// </summary>
    private volatile bool _reconnecting;
    /// <summary>
    /// Set by the Quit callback instead of closing there, because that callback runs inside
    /// ReceiveMessage; RxLoop acts on it once ReceiveMessage has returned.
    /// </summary>
    private volatile bool _quitPending;
    /// <summary>
    /// Makes RxLoop's backoff wait and retry loop exit early while ForceReconnectInstance tears
    /// down a wedged handle.
    /// </summary>
    private volatile bool _forceReset;
    /// <summary>
    /// Set in OnRecvOpen and never cleared; until then the watchdog tries only on every other tick.
    /// </summary>
    private volatile bool _hasConnectedOnce;
    /// <summary>
    /// Used only by the IsConnected getter to decide whether the three-second grace applies after
    /// the connection stops being open.
    /// </summary>
    private bool _lastReportedConnected;
    /// <summary>
    /// Stamped when a handle is created while this field is MinValue, and cleared on open and in
    /// SafeClose. ForceReconnectInstance measures from it how long a handle or reconnect has gone
    /// without opening.
    /// </summary>
    private DateTime _lastNotOpenSinceUtc = DateTime.MinValue;
    /// <summary>
    /// Consecutive failed inits; logging is limited by it, and OnRecvOpen resets it after a
    /// recovery.
    /// </summary>
    private int _initFailureCount;
    private DateTime _lastInitFailure = DateTime.MinValue;
    private const int MAX_INIT_FAILURES_TO_LOG = 5;
    /// <summary>
    /// Null when the watchdog is stopped; StartReconnectWatchdog creates at most one timer at a
    /// time.
    /// </summary>
    private Timer? _reconnectWatchdog;
    /// <summary>
    /// Incremented on each cold watchdog tick; odd results skip the attempt.
    /// </summary>
    private int _coldChaseTick;
    /// <summary>
    /// Volatile so NoteTransmitSuccess can skip the lock when the count is already zero; every
    /// change to it happens under _gate.
    /// </summary>
    private volatile int _txFailureStreak;
    private DateTime _txFailureStreakStart = DateTime.MinValue;

    // Event mapping, rate limiting and queueing
    private readonly Dictionary<string, uint> _mapped = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Client event ids for named events count up from 4096 and are reset by SafeClose, because a
    /// new connection starts with no mappings.
    /// </summary>
    private uint _nextEventId = 4096;
    /// <summary>
    /// Stopwatch timestamp of the last send of each name, shared by the press throttle and the
    /// value throttle in InternalSend; SafeClose leaves it in place.
    /// </summary>
    private readonly Dictionary<string, long> _lastEventSentAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest value waiting for each throttled value event; at most one delayed task per name
    /// drains it.
    /// </summary>
    private readonly Dictionary<string, int> _deferredSends = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-name FIFO of press data waiting for their turn; the worker task in InternalSend removes
    /// a name's entry once its queue is empty.
    /// </summary>
    private readonly Dictionary<string, Queue<int>> _queuedPresses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Presses beyond forty for one name are dropped, but InternalSend still reports them as queued
    /// and sends nothing for them.
    /// </summary>
    private const int MaxQueuedPresses = 40;
    /// <summary>
    /// Events submitted while no handle is open; OnRecvOpen flushes them in order. SafeClose clears
    /// it, so only events queued after the last teardown are flushed.
    /// </summary>
    private readonly Queue<(string evt, int data)> _pending = new();
    /// <summary>
    /// Names whose map packet drew exception 7 on this connection; InternalSend skips them or sends
    /// their cached alias instead, until SafeClose clears the set.
    /// </summary>
    private readonly HashSet<string> _knownBadEvents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Working alternative name found by InternalSend's fallback; InternalSend consults it only
    /// once the original name is also in _knownBadEvents.
    /// </summary>
    private readonly Dictionary<string, string> _eventAliases = new(StringComparer.OrdinalIgnoreCase);

    // Exception tracking
    private readonly Dictionary<uint, int> _exceptionCounts = new();
    /// <summary>
    /// Time each exception code was last written to the log; HandleSimConnectException compares it
    /// with EXCEPTION_SUMMARY_INTERVAL.
    /// </summary>
    private readonly Dictionary<uint, DateTime> _exceptionLastLogged = new();
    /// <summary>
    /// Total count at the last log line for each code, so the summary can report how many arrived
    /// since then.
    /// </summary>
    private readonly Dictionary<uint, int> _exceptionCountAtLastLog = new();
    /// <summary>
    /// Sent packet id mapped to what was sent, so an exception message, which carries only a packet
    /// id, can be traced back to an event name; _eventPacketOrder keeps it to the newest 512
    /// entries.
    /// </summary>
    private readonly Dictionary<uint, (string Action, string EventName)> _eventPackets = new();
    private readonly Queue<uint> _eventPacketOrder = new();
    /// <summary>
    /// Culprit label of the most recent exception for each code.
    /// </summary>
    private readonly Dictionary<uint, string> _exceptionLastEvent = new();
    /// <summary>
    /// Per-code counts of culprit labels since the last log line, feeding the top-five list in the
    /// summary.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<string, int>> _exceptionCulprits = new();
    /// <summary>
    /// Size limit of the packet-id map; the oldest ids are evicted first.
    /// </summary>
    private const int EventPacketTrackMax = 512;
    /// <summary>
    /// Distinct culprit labels counted per code between two log lines; new labels beyond this are
    /// not counted.
    /// </summary>
    private const int ExceptionCulpritTrackMax = 64;

    // PMDG SDK state
    private const string PmdgMapAction = "pmdg map";
    /// <summary>
    /// Action labels recorded with the PMDG map and define packets; HandleSimConnectException
    /// matches them to mark the step as not done so it is sent again.
    /// </summary>
    private const string PmdgDefineAction = "pmdg define";
    /// <summary>
    /// True once PMDG_NG3_Data has been mapped on this connection; SafeClose and some exceptions
    /// clear it.
    /// </summary>
    private bool _pmdgMapped;
    private bool _pmdgDefined;
    /// <summary>
    /// Generation counter: each SchedulePmdgResubscribe takes a new value, and an older schedule
    /// stops when it sees a newer one.
    /// </summary>
    private int _pmdgResubscribeSeq;
    /// <summary>
    /// PMDG 777 SDK event number mapped to the client event id used to transmit it; ids start at
    /// 8192 and SafeClose resets them.
    /// </summary>
    private readonly Dictionary<int, uint> _pmdg777EventIds = new();
    private uint _nextPmdg777EventId = 8192;

    // Identity refresh state
    private bool _identityRaisedThisConnection;
    /// <summary>
    /// Environment.TickCount64 (milliseconds) of the last identity actually raised.
    /// </summary>
    private long _identityRaisedTick;
    /// <summary>
    /// Window in which an identical refresh answer counts as a repeat: 30,000 ms after the last
    /// raised identity.
    /// </summary>
    private const long IdentityRepeatWindowMs = 30000;
    /// <summary>
    /// Generation counter for ScheduleIdentityRefreshAfterLoad; only the newest schedule keeps
    /// requesting.
    /// </summary>
    private int _identityRefreshSeq;
    /// <summary>
    /// Generation counter for ScheduleSimVarRetryAfterLoad; only the newest pending retry runs.
    /// </summary>
    private int _simVarRetrySeq;

    /// <summary>
    /// Names that already produced a failed-set warning; MapAndSendAVarSet stops adding names once
    /// 256 are recorded.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _avarSetFailWarned = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Private so Instance is the only object; all public entry points are static or reached
    /// through it.
    /// </summary>
    private SimConnectService()
    {
    }

    internal static bool ContainsIgnoreCase(string s, string what)
    {
        // A null string counts as empty; an empty search text is found at index 0, so the result
        // is then true.
        return (s ?? "").IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Warms up the connect and reconnect machinery off the UI thread.
    public static void WarmUp()
    {
        // The availability check is cached, so a missing binding file costs one file probe per
        // process.
        if (!IsSimConnectInteropAvailable())
        {
            return;
        }

        // From the UI thread the start runs on a pool task, because creating the handle and
        // starting the thread can block; from any other thread it runs inline.
        RunOffUiThread(WarmUpCore);
    }

    private static void WarmUpCore()
    {
        try
        {
            // The watchdog starts first, so a failed EnsureStarted below is retried by the timer
            // later.
            Instance.StartReconnectWatchdog();
            Instance.EnsureStarted();
        }
        catch (Exception ex) when (IsInteropLoadFailure(ex))
        {
            // Only assembly or type load failures are caught here; any other exception passes to
            // RunOffUiThread, which logs it when running on a pool task.
            LatchInteropUnavailable(ex);
        }
    }

    // Prüft, ob die Ausnahme bedeutet, dass das native Interop fehlt.
    private static bool IsInteropLoadFailure(Exception ex)
    {
        // These exception types mean the binding assembly or one of its dependencies could not be
        // loaded, as opposed to a simulator that is simply not running.
        return ex is FileNotFoundException or FileLoadException
            or BadImageFormatException or TypeLoadException;
    }

    // Marks the interop as unavailable and stops the reconnect watchdog
    // for the rest of the session.
    private static void LatchInteropUnavailable(Exception ex)
    {
        // Exchange returns the previous state, so concurrent or repeated latches can tell whether
        // they came first.
        var previous = Interlocked.Exchange(ref _simConnectInteropState, -1);
        try
        {
            // Best-effort stop; a watchdog tick that is already running still checks the state
            // itself and stops the timer.
            Instance.StopReconnectWatchdog();
        }
        catch
        {
            // Best-effort.
        }

        // State was already -1, either from an earlier latch or because
        // IsSimConnectInteropAvailable found the file missing and logged that, so a second warning
        // is skipped.
        if (previous == -1)
        {
            return;
        }

        _logger ?.LogWarning(
       MODULE_ID,
       "SCRT-NOLOAD",
       "SimConnect interop could not be loaded. MSFS features are disabled for this session; DCS, X-Plane, and hardware are unaffected. " +
       "Installing the Microsoft Visual C++ 2015-2022 Redistributable (x64) usually resolves this. " +
       "Detail: " + ex.Message);
    }

    // Stellt fest, ob die MSFS-SimConnect-Bindungsbibliothek (Microsoft.FlightSimulator.SimConnect.dll) vorhanden ist.
    // Caches the first answer; a missing file would otherwise be re-checked
    // on every watchdog tick and every send.
    private static bool IsSimConnectInteropAvailable()
    {
        // A non-zero state is final for this check: 1 returns true and -1 returns false without
        // touching the disk.
        var state = _simConnectInteropState;
        if (state != 0)
        {
            return state == 1;
        }
        bool available;
        try
        {
            // Only the managed binding file next to the application is checked; a native
            // dependency that fails to load shows up later as a load exception handled by
            // LatchInteropUnavailable.
            available = File.Exists(Path.Combine(AppContext.BaseDirectory, "Microsoft.FlightSimulator.SimConnect.dll"));
        }
        catch
        {
            // Any error while probing counts as not available for the rest of the session.
            available = false;
        }

        _simConnectInteropState = available ? 1 : -1;

        if (!available)
        {
            _logger ?.LogWarning(
           MODULE_ID,
           "SCRT-NODLL",
           "Microsoft.FlightSimulator.SimConnect.dll is not present next to HangarControl. MSFS (SimConnect) features are disabled for this session; " +
           "DCS, X-Plane, and hardware are unaffected. Reinstalling HangarControl restores the file."
             );
        }

        return available;
    }

    // Run blocking SimConnect work off the UI thread.
    private static void RunOffUiThread(System.Action work)
    {
        // Defaults to not being on the UI thread, which makes the work run inline.
        var onUi = false;
        try
        {
            // Application.Current is null when no WPF application exists, for example during
            // shutdown; the work then runs inline.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // CheckAccess is true only on the dispatcher's own thread.
            onUi = dispatcher is not null && dispatcher.CheckAccess();
        }
        catch
        {
            onUi = false;
        }

        if (!onUi)
        {
            // Inline path: exceptions reach the caller, which is why WarmUpCore and the static
            // send methods keep their own catch.
            work();
            return;
        }

        // Fire-and-forget: the UI caller gets no result, and a failure is only logged.
        Task.Run(() =>
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                // Best-effort: swallow errors rather than crash the app.
                _logger?.LogWarning(
           MODULE_ID,
           "SCRT-W110",
           $"Background SimConnect operation failed: {ex.Message}");
            }
        });
    }
    public static void ForceReconnect()
    {
        // Returns immediately when called from the UI thread; the reset and reconnect run on a
        // pool task.
        RunOffUiThread(Instance.ForceReconnectInstance);
    }
    // This is the real reconnect entry point, always reached via RunOffUiThread
    private void ForceReconnectInstance()
    {
        // After Dispose the singleton is never reopened.
        if (_disposed)
        {
            return;
        }
        if (!IsSimConnectInteropAvailable())
        {
            return;
        }

        bool stuck;
        lock (_gate)
        {
            // MinValue means no unopened handle or reconnect is being timed, which counts as zero
            // time stuck.
            var stuckFor = _lastNotOpenSinceUtc == DateTime.MinValue
                ? TimeSpan.Zero
                : DateTime.UtcNow - _lastNotOpenSinceUtc;
            // Worked cases: a handle created 70 seconds ago that never opened counts as stuck; an
            // open handle never counts; no handle and no reconnect in progress is not stuck and
            // takes the normal start path below.
            stuck = !_isOpen && (_reconnecting || _sc is not null) && stuckFor > STUCK_RESET_THRESHOLD;
        }

        if (!stuck)
        {
            // Not stuck: the usual start path, where EnsureStarted returns at once if a handle
            // already exists.
            StartReconnectWatchdog();
            EnsureStarted();
            return;
        }

        _logger ?.LogWarning(
       MODULE_ID,
       "SCRT-FORCE",
       "Forcing SimConnect reset (wedged reconnect / stale handle detected by explicit reconnect)"
      );

        // Set before waking RxLoop so its backoff wait and retry loop break out rather than race
        // the teardown below.
        _forceReset = true;

        try
        {
            // Wakes RxLoop out of WaitOne so it can see the flags and exit.
            _signal.Set();
        }
        catch
        {
            // Best-effort wake-up.
        }

        // SafeClose joins the receive thread for up to 2.5 seconds before disposing the handle, so
        // no callback runs on a disposed handle.
        SafeClose();

        // Resets everything that would make EnsureStarted refuse: the reconnecting guard, the
        // stuck timer and the init-failure cooldown.
        lock (_gate)
        {
            _reconnecting = false;
            // Cleared only after SafeClose, so the old RxLoop's backoff has already been told to
            // stop.
            _forceReset = false;
            _lastNotOpenSinceUtc = DateTime.MinValue;
            _initFailureCount = 0;
            _lastInitFailure = DateTime.MinValue;
        }
        StartReconnectWatchdog();
        EnsureStarted();
    }

    public bool IsConnected
    {
        get
        {
            // If we are currently open, we are definitely connected
            if (_isOpen)
            {
                // Remembered so a later loss of the connection gets the grace period below.
                _lastReportedConnected = true;
                return true;
            }

            // SIMULATE GRACE PERIOD
            if (_lastReportedConnected)
            {
                // We WERE connected, but now we are between "open" states
                // This could be a reconnection attempt or just the handle swapping.
                // If this state persists for > 3s, we actually flip the UI to "Offline".
                if (_lastDisconnectTime == DateTime.MinValue)
                {
                    // The grace is timed from the first poll that sees the connection not open,
                    // not from the moment it closed; OnRecvOpen resets it. Example: closed at 10 s
                    // and first polled at 12 s, the getter keeps reporting true until 15 s.
                    _lastDisconnectTime = DateTime.UtcNow;
                }

                // ConnectionGracePeriod is three seconds, so a reconnect that swaps the handle
                // within that time never shows as offline.
                if (DateTime.UtcNow - _lastDisconnectTime < ConnectionGracePeriod)
                {
                    return true; // Keep UI showing "Online"
                }

                // Grace is over; until the next open every poll returns false without restarting
                // the timer.
                _lastReportedConnected = false; // Grace expired
            }

            return false;
        }
    }

    // PMDG 737 SDK client data (populated once the PMDG aircraft is flying and PMSDK is active)
    public Pmdg737ClientData? PmdgClientData { get; private set; }

    // SimVar reader for monitoring simulator variables
    private SimVarReader? _simVarReader;
    /// <summary>
    /// Created lazily and checked again under _gate so two threads cannot create two readers;
    /// OnRecvOpen reads this property, so the reader exists after the first open, while code that
    /// uses _simVarReader directly sees null before that.
    /// </summary>
    public SimVarReader SimVarReader
    {
        get
        {
            if (_simVarReader is null)
            {
                lock (_gate)
                {
                    // The reader receives this service so it can reach the connection through it.
                    _simVarReader ??= new SimVarReader(this);
                }
            }
            return _simVarReader;
        }
    }

    internal SimConnectInterop? GetRawSimConnect()
    {
        // Returns the handle as it is at this moment; once the lock is released it may be unopened
        // or disposed, so work that must stay on an open handle belongs in ExecuteUnderLock.
        lock (_gate)
        {
            return _sc;
        }
    }

    // Runs the action against the open connection while holding the gate.
    internal void ExecuteUnderLock(System.Action<SimConnectInterop> action)
    {
        // The action runs while holding _gate, so the handle cannot be disposed by SafeClose
        // during the call.
        lock (_gate)
        {
            var sc = _sc;
            // Not open, no handle, or a reconnect in progress: the action is skipped silently and
            // the caller cannot tell.
            if (sc is null || !_isOpen || _reconnecting)
            {
                return;
            }

            try
            {
                // Exceptions other than the pipe-disconnect COMException below reach the caller.
                action(sc);
            }
            catch (COMException ex) when (ex.HResult == unchecked((int)0xC00000B0))
            {
                // A pipe that broke during the action is only traced; RxLoop sees the same break
                // on its next receive and runs the reconnect.
                HcLog.Trace(MODULE_ID, "[SimConnect] ExecuteUnderLock: Pipe disconnected");
            }
        }
    }

    public static void SendEvent(string eventName, int data = 0)
    {
        // Without the binding assembly every MSFS send is a silent no-op.
        if (!IsSimConnectInteropAvailable())
        {
            return;
        }

        try
        {
            // A load exception can only surface once the instance method touches the SimConnect
            // types, so it is caught here and latched.
            Instance.SendEventInstance(eventName, data);
        }
        catch (Exception ex) when (IsInteropLoadFailure(ex))
        {
            LatchInteropUnavailable(ex);
        }
    }

    public static void SendAxis(string eventName, int value)
    {
        if (!IsSimConnectInteropAvailable())
        {
            return;
        }

        try
        {
            // Same guard as SendEvent, for axis values.
            Instance.SendAxisInstance(eventName, value);
        }
        catch (Exception ex) when (IsInteropLoadFailure(ex))
        {
            LatchInteropUnavailable(ex);
        }
    }

    public static void SendPmdg777Event(int eventId, uint mouseFlag)
    {
        if (!IsSimConnectInteropAvailable())
        {
            return;
        }

        try
        {
            // Same guard as SendEvent, for PMDG 777 SDK event numbers.
            Instance.SendPmdg777EventInstance(eventId, mouseFlag);
        }
        catch (Exception ex) when (IsInteropLoadFailure(ex))
        {
            LatchInteropUnavailable(ex);
        }
    }

    private static bool IsValueEvent(string clean)
    {
        // Value events coalesce in InternalSend, where the latest value wins; all other names
        // count as presses, which are queued rather than dropped. Examples: AXIS_THROTTLE_SET and
        // GEAR_SET are value events, and so is any name containing _SET_; TOGGLE_GEAR is a press.
        return clean.StartsWith("AXIS_", StringComparison.OrdinalIgnoreCase)
            || clean.EndsWith("_SET", StringComparison.OrdinalIgnoreCase)
            || (clean.IndexOf("_SET_", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Each shown caller holds _gate, which keeps the packet maps consistent; the packet id read
    /// here is the one SimConnect gave the call made just before.
    /// </summary>
    private void TrackEventPacket(SimConnectInterop sc, string action, string eventName)
    {
        try
        {
            // Id 0 means there is no packet to record.
            uint id = sc.GetLastSentPacketID();
            if (id == 0)
            {
                return;
            }

            // Only a new id is queued for eviction; a repeated id just overwrites its description.
            if (!_eventPackets.ContainsKey(id))
            {
                _eventPacketOrder.Enqueue(id);
            }

            _eventPackets[id] = (action, eventName);

            // FIFO eviction keeps at most EventPacketTrackMax (512) ids; an exception naming an
            // evicted id is labelled as an untracked packet.
            while (_eventPacketOrder.Count > EventPacketTrackMax)
            {
                _eventPackets.Remove(_eventPacketOrder.Dequeue());
            }
        }
        catch
        {
            // Diagnostic only.
        }
    }

    // Track last values per variable
    private readonly object _axisLock = new();
    /// <summary>
    /// Last value actually sent per axis name; the epsilon check compares against it, not against
    /// the last requested value.
    /// </summary>
    private readonly Dictionary<string, int> _lastAxisValue = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stopwatch timestamp of the last axis send per name, for the 60 Hz limit.
    /// </summary>
    private readonly Dictionary<string, long> _lastAxisSentAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Newest value waiting for each throttled axis; one delayed task per name picks it up.
    /// </summary>
    private readonly Dictionary<string, int> _axisDeferred = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Attempts to write an input event variable (B:Event) by its string name.
    /// Enumerates input event hashes lazily if they have not yet been retrieved.
    /// Uses reflection to call the wrapper's SetInputEvent method.
    /// </summary>
    public async Task<bool> TrySetInputEventAsync(string name, double value)
    {
        // Closed connection or blank name: nothing is attempted and the result is false.
        if (!_isOpen || _sc is null || string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var clean = name.Trim();
        if (clean.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
        {
            // The B: prefix is removed because the enumerated hashes are keyed by the bare name.
            clean = clean.Substring(2).Trim();
        }

        // Lazily fetch hashes if not cached
        bool shouldFetch;
        lock (_inputEventLock)
        {
            // The cache is rebuilt when an aircraft load has marked it stale or when it has never
            // been filled.
            shouldFetch = _inputEventHashesStale || _inputEventHashes.Count == 0;
        }

        if (shouldFetch)
        {
            // Waits for the enumeration to finish or for up to five seconds; after a timeout the
            // lookup below sees whatever chunks arrived.
            await EnumerateInputEventsAsync(5000).ConfigureAwait(false);
        }

        ulong hash;
        lock (_inputEventLock)
        {
            // The dictionary ignores case, so any casing of a known name finds its hash; an
            // unknown name returns false without sending.
            if (!_inputEventHashes.TryGetValue(clean, out hash))
            {
                return false;
            }
        }

        var sent = false;
        // The set runs under _gate on an open connection; if the connection closed while the
        // enumeration was pending, sent stays false.
        ExecuteUnderLock(sc =>
        {
            // Find the SetInputEvent method on the SimConnect wrapper via reflection
            MethodInfo? setetEventMethod = sc.GetType().GetMethod("SetInputEvent");
            // The method is looked up by reflection and must take exactly two parameters, hash
            // first, or the set is skipped.
            if (setetEventMethod is null || setetEventMethod.GetParameters().Length != 2)
            {
                return;
            }

            // Inspect the second parameter type (could be float, double, or string)
            Type paramType = setetEventMethod.GetParameters()[1].ParameterType;

            // Convert value to the correct type expected by the wrapper
            object valueArg;
            // The value is converted to the second parameter's type; a float loses precision, and
            // any other type receives the double unchanged.
            if (paramType == typeof(float))
            {
                valueArg = unchecked((float)value);
            }
            else if (paramType == typeof(string))
            {
                // Invariant culture keeps a decimal point whatever the user's locale, so 0.5 is
                // passed as "0.5".
                valueArg = value.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                valueArg = value;
            }

            // Invoke the method dynamically
            setetEventMethod.Invoke(sc, [hash, valueArg]);
            // Exceptions from Invoke other than the pipe-disconnect one leave ExecuteUnderLock and
            // fault the returned task.
            sent = true;
        });

        if (sent)
        {
            _logger ?.LogVerbose(MODULE_ID, "SCRT-IE1", $"Input event set: {clean} = {value}");
        }
        // True means the wrapper call returned without an exception, not that the simulator
        // accepted the value.
        return sent;
    }

    // === Core state & sync ===
    private readonly object _inputEventLock = new();
    /// <summary>
    /// Replaced by a new dictionary at each enumeration start rather than cleared, under
    /// _inputEventLock.
    /// </summary>
    private Dictionary<string, ulong> _inputEventHashes = new(StringComparer.OrdinalIgnoreCase);

    // === Input Event enumeration cache ===
    private volatile bool _inputEventHashesStale = true;   // set when the aircraft changes
    /// <summary>
    /// Untrimmed names in arrival order, returned as a copy when the enumeration completes.
    /// </summary>
    private List<string> _inputEventNames = [];

    /// <summary>
    /// Requests the enumeration of all registered input events from the simulator.
    /// Populates the internal <see cref="_inputEventHashes"/> dictionary.
    /// </summary>
    // Event enumeration runs its own fire-and-forget task, then waits with its
    // own timeout.
    public Task<List<string>> EnumerateInputEventsAsync(int timeoutMs = 10000)
    {
        // No connection: an empty list comes back at once and the cache is left as it is.
        if (!_isOpen || _sc is null)
        {
            return Task.FromResult<List<string>>([]);
        }

        TaskCompletionSource<List<string>> tcs;
        lock (_inputEventLock)
        {
            // The cache is emptied before the request is issued; lookups during enumeration see
            // only the chunks that have arrived so far.
            _inputEventNames = [];
            _inputEventHashes = new Dictionary<string, ulong>(System.StringComparer.OrdinalIgnoreCase);
            // Cleared up front, so an aircraft load that arrives during this enumeration marks it
            // stale again.
            _inputEventHashesStale = false;
            // OnRecvEnumerateInputEvents completes this source on the receive thread while _gate
            // is held; asynchronous continuations keep awaiting code off that thread.
            _inputEventTcs = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            tcs = _inputEventTcs;
        }

        // The request is issued from a pool task, so the caller never waits on _gate here.
        _ = Task.Run(() =>
        {
            var issued = false;
            try
            {
                ExecuteUnderLock(sc =>
                {
                    try
                    {
                        sc.EnumerateInputEvents(REQ.EnumerateInputEvents);
                        issued = true;
                    }
                    catch (Exception ex)
                    {
                        _logger ?.LogError(MODULE_ID, "SCRT-E600", "EnumerateInputEvents call failed", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger ?.LogError(MODULE_ID, "SCRT-E600", "EnumerateInputEvents dispatch failed", ex);
            }

            // Not issued because the connection was closed or the call threw: completes with an
            // empty list now instead of waiting for the timeout.
            if (!issued)
            {
                tcs.TrySetResult([]);
            }
        });

        // The timeout always completes with an empty list; TrySetResult does nothing if the final
        // chunk has already completed the task.
        _ = Task.Delay(timeoutMs).ContinueWith(_ => tcs.TrySetResult([]));
        return tcs.Task;
    }

    private TaskCompletionSource<List<string>>? _inputEventTcs;

    /// <summary>
    /// Answers arrive in chunks on the receive thread; each chunk adds its names and hashes, and
    /// the last one completes the current task source.
    /// </summary>
    private void OnRecvEnumerateInputEvents(
        SimConnectInterop sender,
        SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS data)
    {
        try
        {
            lock (_inputEventLock)
            {
                // dwArraySize entries are read from this chunk's rgData array.
                for (var i = 0; i < (long)data.dwArraySize; i++)
                {
                    var desc = (SIMCONNECT_INPUT_EVENT_DESCRIPTOR)data.rgData[i];
                    if (!string.IsNullOrWhiteSpace(desc.Name))
                    {
                        _inputEventNames.Add(desc.Name);
                        // The hash key is trimmed while the name list keeps the raw name; a
                        // repeated name keeps the last hash.
                        _inputEventHashes[desc.Name.Trim()] = desc.Hash;
                    }
                }

                // Check if we've received all chunks
                if (data.dwEntryNumber + 1 >= data.dwOutOf)
                {
                    _logger ?.LogVerbose(
                        MODULE_ID,
                        "SCRT-601",
                        $"InputEvent enumeration complete: {_inputEventNames.Count} events");
                    // A copy of the list is handed out, so later enumerations do not change what
                    // the caller received.
                    _inputEventTcs?.TrySetResult([.. _inputEventNames]);
                }
            }
        }
        catch (Exception ex)
        {
            _logger ?.LogError(MODULE_ID, "SCRT-E601", "Error processing InputEvent enumeration", ex);
            // A broken chunk ends the wait early with whatever names were collected.
            _inputEventTcs?.TrySetResult([.. _inputEventNames]);
        }
    }

    private void OnRecvEvent(SimConnectInterop sender, SIMCONNECT_RECV_EVENT data)
    {
        // The SimStart subscription raises FlightStarted through OnSimStart.
        if (data.uEventID == (uint)EID.SimStart)
        {
            OnSimStart();
            return;
        }

        if (data.uEventID == (uint)EID.AircraftLoaded)
        {
            // Same re-arming as the filename callback in EnsureStarted; the schedules are
            // generation-counted, so handling the load twice leaves only the newest schedule
            // running.
            _flightStartArmed = true;   // next load-in is a new flight
            _inputEventHashesStale = true;   // aircraft changed: re-enumerate lazily
            _logger ?.LogVerbose(MODULE_ID, "SCRT-403", "Aircraft changed, refreshing identity");
            ScheduleIdentityRefreshAfterLoad();
            SchedulePmdgResubscribe();
            ScheduleSimVarRetryAfterLoad();
        }
    }

    /// <summary>
    /// Starts armed, so the first SimStart after start-up counts as a flight start.
    /// </summary>
    private volatile bool _flightStartArmed = true;     // first boot counts as a new flight

    private void OnSimStart()
    {
        // A SimStart that is not preceded by a load or reconnect, such as leaving a pause menu, is
        // ignored.
        if (!_flightStartArmed)
        {
            return;
        }
        // Disarmed before raising, so only the first SimStart after each arming raises the event.
        _flightStartArmed = false;

        _logger ?.LogInfo(MODULE_ID, "SCRT-410", "Flight started");
        // Copied to a local so the null check and the call use the same delegate list.
        var handler = FlightStarted;
        if (handler is not null)
        {
            // Own task, so a slow subscriber can't stall the SimConnect receive
            // loop that delivered the event.
            _ = Task.Run(() =>
            {
                try
                {
                    // Subscriber exceptions are swallowed so they cannot fault the pool task or
                    // reach the receive loop.
                    handler(this, EventArgs.Empty);
                }
                catch
                {
                }
            });
        }
    }

    // Identities are deliberately not raised from the receive thread: a
    // subscriber there (which can load and unload whole aircraft profiles)
    // would run inside the event-dispatch path of the native pipe. Everything
    // queued gets raised, in order, on one drain task. There is no cap - each
    // identity still has to reach the aircraft profile subscriber.
    private readonly ConcurrentQueue<AircraftIdentity> _identityQueue = new();
    /// <summary>
    /// 1 while a drain task owns the queue, 0 otherwise; changed only with Interlocked.
    /// </summary>
    private int _identityPumpRunning;

    private void RaiseAircraftIdentity(AircraftIdentity id)
    {
        // Enqueued before claiming the slot, so a running drain task picks it up if the claim
        // fails.
        _identityQueue.Enqueue(id);
        if (Interlocked.CompareExchange(ref _identityPumpRunning, 1, 0) != 0)
        {
            return;   // a drain task is already running; it will get these
        }
        // The only drain task at this moment; it raises identities in the order they were
        // enqueued.
        _ = Task.Run(DrainIdentityQueue);
    }

    private void DrainIdentityQueue()
    {
        do
        {
            try
            {
                while (_identityQueue.TryDequeue(out var id))
                {
                    // After Dispose nothing more is raised; anything left stays in the queue.
                    if (_disposed)
                    {
                        break;
                    }
                    // Vendor variable packs for this airframe join the L:Var catalog before anyone reads it.
                    Vars.VendorPackLoader.MergeIntoCurrentAircraft(id.Title);
                    // Vendor packs are merged just above before the subscriber runs, so the
                    // subscriber sees the updated catalog.
                    try
                    {
                        // One failing subscriber is logged and the remaining identities are still
                        // raised.
                        AircraftIdentityReceived?.Invoke(this, id);
                    }
                    catch (Exception ex)
                    {
                        _logger ?.LogError(MODULE_ID, "SCRT-E406", "Aircraft identity subscriber threw", ex);
                    }
                }
            }
            finally
            {
                // The slot is released before the emptiness re-check below, so an enqueue at any
                // point is seen either by this task or by a new one.
                Interlocked.Exchange(ref _identityPumpRunning, 0);
            }
            // An identity queued while the pump was shutting down would otherwise
            // be stranded until the next load-in; take the slot back and keep draining.
            if (_identityQueue.IsEmpty || _disposed)
            {
                // Nothing left, or disposed: stop. Otherwise the while condition retakes the slot;
                // if a new RaiseAircraftIdentity has claimed it first, the exchange fails and this
                // task ends, leaving the items to the new task.
                break;
            }
        } while (Interlocked.CompareExchange(ref _identityPumpRunning, 1, 0) == 0);
    }

    // Asks MSFS for the newest title/atc_type/atc_model of the user aircraft.
    public void RequestAircraftIdentitySafe()
    {
        if (!IsSimConnectInteropAvailable())
        {
            return;
        }

        // EnsureStarted may only create a handle; the request below is issued only if a connection
        // is already open.
        RunOffUiThread(() =>
        {
            EnsureStarted();
            // This uses the plain identity request id, so OnRecvSimobjectData never treats its
            // answer as a repeat: an explicit request raises the identity even when nothing
            // changed.
            ExecuteUnderLock(_ => TryRequestIdentity());
        });
    }

    /// <summary>
    /// Returns the current Flight Simulator application name based on which process is running.
    /// Defaults to MSFS 2020.
    /// </summary>
    public string GetApplicationName()
 {
		try
        {
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // The first process named exactly FlightSimulator decides the result.
                    if (process.ProcessName.Equals("FlightSimulator", StringComparison.OrdinalIgnoreCase))
                    {
                        var exePath = process.MainModule?.FileName ?? "";
                        // Any executable path containing "2024" counts as the 2024 version.
                        if (exePath != null && (exePath.Contains("2024", StringComparison.OrdinalIgnoreCase) ||
                                                exePath.Contains("MSFS2024", StringComparison.OrdinalIgnoreCase)))
                        {
                            return "MSFS 2024";
                        }
                        // A matching process with any other path is taken as MSFS 2020.
                        return "MSFS 2020";
                    }
                }
                catch { }
            }
            return "MSFS 2020"; // Default fallback
        }
        catch
        {
            // Any failure while listing processes falls back to MSFS 2020.
            return "MSFS 2020";
        }
	}

    // -------------- Helpers ----------------
    private static string Clean(string? eventName)
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return string.Empty;
        }
        // Only a leading K: is removed, in any case, and nothing is trimmed: "k:GEAR_UP" becomes
        // "GEAR_UP", while "L:X" or " K:X" stay as they are.
        return eventName.StartsWith("K:", StringComparison.OrdinalIgnoreCase) ? eventName.Substring(2) : eventName;
    }

    private static bool IsRawRpn(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }
        // A prefix that SimEventText recognises marks raw RPN before the shape checks below.
        if (SimEventText.TryStripRpnPrefix(s, out _))
        {
            return true;
        }

        var t = s.TrimStart();
        // A leading parenthesis or an assignment token anywhere counts as RPN: "(A:GEAR POSITION,
        // bool)" and "1 (>K:GEAR_UP)" both match.
        return t.StartsWith("(", StringComparison.Ordinal) || (t.IndexOf("(>", StringComparison.Ordinal) >= 0);
    }

    /// <summary>
    /// Clamp, e.g. 20000 becomes 16383 and -20000 becomes -16383.
    /// </summary>
    private static int ClampAxis(int v) => v < -16383 ? -16383 : (v > 16383 ? 16383 : v); // SimConnect axes are -16383..16383

    /// <summary>
    /// Changes smaller than this against the last sent value are dropped: from 1000, a request of
    /// 1050 is ignored and 1070 is sent.
    /// </summary>
    const int AxisEpsilon = 64; // ignore axis changes smaller than this

    /// <summary>
    /// Sends an axis event value, applying rate limiting and epsilon checks to prevent
    /// flooding the SimConnect pipe with redundant or excessive updates.
    /// </summary>
    /// <param name="eventName">The name of the client axis event.</param>
    /// <param name="value">The axis value (-16383 to 16383).</param>
    private void SendAxisInstance(string eventName, int value)
    {
        try
        {
            // Only a K: prefix is stripped; axis names take no other prefix routing.
            var clean = Clean(eventName);
            if (string.IsNullOrEmpty(clean))
            {
                return;
            }

            // When another simulator is active, axis input is dropped here without touching
            // SimConnect.
            if (!ServiceGate.IsSimConnectEnabled)
            {
                if (_logger is not null)
                {
                    _logger.LogVerbose(MODULE_ID, "SCRT-W100", $"SimConnect disabled for current simulator, ignoring axis: {clean}");
                }
                return;
            }

            // May create a handle, but an axis sent before the connection opens is dropped below
            // rather than queued.
            EnsureStarted();

            // Clamped before the epsilon check, so out-of-range input compares as the edge value.
            value = ClampAxis(value);

            var nowTicks = Stopwatch.GetTimestamp();

            lock (_axisLock)
            {
                // The value is recorded only when it is sent. The epsilon check compares against
                // the last value sent for this name.
                _lastAxisValue.TryGetValue(clean, out var lastValue);

                // If not open, we can't send anything.
                if (!_isOpen || _sc is null)
                {
                    // Unlike SendEvent, no queueing: a stale axis position is of no use after
                    // reconnect.
                    return;
                }

                // Ignore tiny changes
                if (Math.Abs(lastValue - value) < AxisEpsilon)
                {
                    // A name never sent compares against 0, so a first value within 63 of centre,
                    // such as 40, is dropped too.
                    return;
                }

                // A value inside the ~16.7 ms window is deferred to the end of the window. The
                // latest deferred value wins.
                if (_lastAxisSentAt.TryGetValue(clean, out var lastSentTicks) && nowTicks - lastSentTicks < AxisMinPeriodTicks)
                {
                    // Only the first deferral in a window starts a delayed task; later ones just
                    // replace the value.
                    var wasDeferred = _axisDeferred.ContainsKey(clean);
                    // Latest deferred value wins; intermediate positions inside one window are
                    // never sent.
                    _axisDeferred[clean] = value;
                    if (!wasDeferred)
                    {
                        // With Stopwatch.Frequency 10,000,000 the period is 166,666 ticks; sent
                        // 50,000 ticks (5 ms) ago, the rest is 116,666 ticks, which gives 11 ms,
                        // and the extra 1 ms makes 12 ms, so the retry lands past the 16.7 ms
                        // window.
                        var waitMs = (int)Math.Max(1, (AxisMinPeriodTicks - (nowTicks - lastSentTicks)) * 1000 / Stopwatch.Frequency) + 1;
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(waitMs).ConfigureAwait(false);
                            int deferred;
                            lock (_axisLock)
                            {
                                // Nothing left means a direct send in the meantime took the slot
                                // and removed the deferral.
                                if (!_axisDeferred.Remove(clean, out deferred))
                                {
                                    return;
                                }
                            }
                            // The retry goes through the epsilon and throttle checks again, so it
                            // can itself be dropped or deferred.
                            SendAxisInstance(clean, deferred);
                        });
                    }
                    return;
                }

                // The time and value are recorded before the send, so a failed transmit still
                // counts for throttling and epsilon.
                _lastAxisSentAt[clean] = nowTicks;
                _lastAxisValue[clean] = value;
                // A direct send supersedes any deferral; a pending task then finds nothing and
                // exits.
                _axisDeferred.Remove(clean);
            }

            // InternalSend has its own 40 Hz limit: a name that IsValueEvent recognises, such as
            // AXIS_THROTTLE_SET, passing here at 17 ms is deferred again there until 25 ms after
            // its previous send, while a name it does not recognise is queued as a press.
            InternalSend(clean, value);
        }
        catch (Exception ex)
        {
            _logger ?.LogError(MODULE_ID, "SCRT-E100", $"Error sending axis {eventName}", ex);
        }
    }

    // Sends a PMDG event using the PMDG 777 Airplane Systems Module SDK (ClientEvents.h)
    private void SendPmdg777EventInstance(int eventId, uint mouseFlag)
    {
        try
        {
            // Other simulator active: PMDG 777 events are dropped here.
            if (!ServiceGate.IsSimConnectEnabled)
            {
                if (_logger is not null)
                {
                    _logger.LogVerbose(MODULE_ID, "SCRT-W102", $"SimConnect disabled, ignoring PMDG 777 event: {eventId}");
                }
                return;
            }

            EnsureStarted();

            // No queueing for these events; without an open connection they are dropped.
            if (!_isOpen || _sc is null)
            {
                return;
            }

            uint simEventId;
            lock (_gate)
            {
                // Each SDK event number is mapped once per connection and reused afterwards.
                if (!_pmdg777EventIds.TryGetValue(eventId, out simEventId))
                {
                    // Ids start at 8192, apart from the 4096-based range of named events;
                    // SafeClose resets both.
                    simEventId = _nextPmdg777EventId++;

                    // Map to the PMDG 777 specific event channel ID format
                    _sc.MapClientEventToSimEvent((EID)simEventId, $"#{eventId}");
                    // The mapping packet is not recorded with TrackEventPacket, so an exception
                    // against it is reported as an untracked packet.
                    _pmdg777EventIds[eventId] = simEventId;

                    if (_logger is not null)
                    {
                        _logger.LogVerbose(MODULE_ID, "SCRT-220", $"Mapped PMDG 777 event #{eventId} to ID {simEventId}");
                    }
                }
            }


            lock (_gate)
            {
                // Checked again under the lock because the connection can close between the
                // mapping block and this one.
                if (_sc is null || !_isOpen || _reconnecting)
                {
                    return;
                }

                // mouseFlag goes out as the event data and the group is sent with priority
                // flagging; unlike InternalSendDirect, the result is not counted toward wedge
                // detection.
                _sc.TransmitClientEvent(SimConnectInterop.SIMCONNECT_OBJECT_ID_USER, (EID)simEventId, mouseFlag, GID.Main, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }

            if (_logger is not null)
            {
                _logger.LogVerbose(MODULE_ID, "SCRT-221", $"Sent PMDG event #{eventId} with flag 0x{mouseFlag:X8}");
            }
        }
        catch (Exception ex)
        {
            if (_logger is not null)
            {
                _logger.LogError(MODULE_ID, "SCRT-E220", $"Error sending PMDG 777 event {eventId}", ex);
            }
        }
    }

    // Latest raw SDK frame, copied out of native memory on the receive thread. Null until
    // the first ClientData packet arrives.
    private volatile byte[]? _pmdgRaw;

    // Count of raw PMDG ClientData packets received on the SimConnect receive thread.
    private long _pmdgPacketCount;

    // Export a way to read PMDG variables
    /// <summary>
    /// Attempts to read a PMDG indicator variable (e.g. <c>MCP_Heading_Selected</c>,
    /// <c>annun_verticalSpeed_Status_</c>) from the latest PMDG 737 SDK ClientData
    /// frame that the SimConnect receive thread has already copied. Safe to call from
    /// any thread: it only reads the cached byte snapshot, no shared native state.
    /// Returns <c>false</c> if no PMDG frame has ever been received (aircraft not
    /// active, or PMSDK not installed) or the name is unknown.
    /// </summary>
    public static bool TryReadPmdgValue(string name, out double value)
    {
        // Same lookup as TryReadPmdg with the text result discarded.
        return TryReadPmdg(name, out value, out _);
    }

    // Reads any PMDG-generated variable by name, numeric indicator or text.
    // Numeric result in value, text in text;
    // false when no PMDG frame was received (aircraft not active) or the name is unknown.
    public static bool TryReadPmdg(string name, out double value, out string? text)
    {
        value = 0;
        text = null;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Zero until the first frame arrives; SafeClose does not reset the count or _pmdgRaw, so
        // the last frame of an earlier connection stays readable.
        if (Interlocked.Read(ref Instance._pmdgPacketCount) == 0)
        {
            return false;
        }

        // _pmdgRaw is replaced by a fresh array for each frame, so the lookup reads one complete
        // frame.
        return Integration.PMDG.Pmdg737SdkFields.TryRead(Instance._pmdgRaw, name, out value, out text);
    }

    // Same PMDG model, but for an LVar name that maps onto a PMDG 737 SDK variable.
    // Declines (returns false) for a name that spells out PMDG explicitly, and for
    // the live aircraft once identity is known and it isn't the PMDG 737 - the 737
    // SDK carries no other aircraft. Identity still unknown keeps the 737-model answers.
    public static bool TryReadPmdgLVarAlias(string lvarName, out double value, out string? text)
    {
        value = 0;
        text = null;
        if (string.IsNullOrWhiteSpace(lvarName))
        {
            return false;
        }

        if (Interlocked.Read(ref Instance._pmdgPacketCount) == 0)
        {
            return false;
        }

        var n = lvarName.Trim();
        if (n.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
        {
            // The L: prefix is removed and trimmed again: "L: MCP_Heading" becomes "MCP_Heading".
            n = n[2..].Trim();
        }
        if (n.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase))
        {
            // Names written as PMDG: are not handled by this lookup, which returns false for them.
            return false; // explicitly a PMDG alias; not our concern
        }

        var identity = Instance.LastIdentity;
        // No identity yet: the lookup goes ahead; a known identity that does not look like the 737
        // declines.
        if (identity is not null && !LooksLikePmdg737(identity))
        {
            return false;
        }

        return Integration.PMDG.Pmdg737SdkFields.TryRead(Instance._pmdgRaw, n, out value, out text);
    }

    /// <summary>
    /// Any field containing "PMDG", or a title containing "737", counts: "Boeing 737-800" matches
    /// through the title alone.
    /// </summary>
    private static bool LooksLikePmdg737(AircraftIdentity id)
        => ContainsIgnoreCase(id.Title, "PMDG")
           || ContainsIgnoreCase(id.AtcType, "PMDG")
           || ContainsIgnoreCase(id.AtcModel, "PMDG")
           || ContainsIgnoreCase(id.Title, "737");
    private void SendEventInstance(string eventName, int data)
    {
        try
        {
            // Strip editor artifacts before any branch — a pasted game code can
            // carry a stray '\\(' that makes a K:-prefixed RPN read as a raw one.
            eventName = SimEventText.StripEditorArtifacts(eventName);

            // Normal event handling
            var clean = Clean(eventName);
            // An empty or whitespace name, or a bare "K:", sends nothing.
            if (string.IsNullOrEmpty(clean))
            {
                return;
            }

            // This check comes before every route below, including the bridge ones.
            if (!ServiceGate.IsSimConnectEnabled)
            {
                if (_logger is not null)
                {
                    _logger.LogVerbose(MODULE_ID, "SCRT-W101", $"SimConnect disabled for current simulator, ignoring event: {clean}");
                }
                return;
            }

            // Raw RPN goes to the bridge
            if (IsRawRpn(eventName))
            {
                // The uncleaned but trimmed text is forwarded, so a K: that is part of the RPN
                // stays intact.
                var raw = eventName.Trim();
                if (_logger is not null)
                {
                    _logger.LogVerbose(MODULE_ID, "SCRT-230", $"Raw RPN via bridge: {raw}");
                }
                // Fire-and-forget with a 1500 ms bridge timeout; both a fault and a false result
                // are only logged.
                _ = BridgeService.ExecuteRpnAsync(raw, 1500).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        _logger ?.LogWarning(MODULE_ID, "SCRT-W230", $"Raw RPN failed: {raw} - {t.Exception?.GetBaseException().Message}");
                    }
                    else if (t.IsCompletedSuccessfully && !t.Result)
                    {
                        _logger?.LogWarning(
           MODULE_ID,
           "SCRT-W230",
           $"Raw RPN not delivered (bridge rejected or timed out): {raw}");
                    }
                }, TaskScheduler.Default);
                return;


            }

            // ApBugBurst gets the first claim on every remaining name; when it takes the event,
            // nothing below runs.
            if (ApBugBurst.TryHandle(clean, data))
            {
                return; // overspeed burst: its own timing, not the general one
            }

            // Over-long names are rejected before any routing; the 50-character excerpt cannot run
            // past the end.
            if (clean.Length > 256)
            {
                if (_logger is not null)
                {
                    _logger.LogError(MODULE_ID, "SCRT-E105", $"Event name too long ({clean.Length} chars): {clean.Substring(0, 50)}...");
                }
                return;
            }

            // Axis names are not logged here, because they arrive far too often.
            if (!clean.StartsWith("AXIS_", StringComparison.OrdinalIgnoreCase))
            {
                _logger ?.LogVerbose(MODULE_ID, "SCRT-210", $"SendEvent called: {clean} (data: {data})");
            }


            if (clean.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase))
            {
                // Examples: "PMDG:69632.cw" sends #69632 with flag 0x4000, "PMDG:69632@3" sends
                // flag 3, and "PMDG:69632" with data 0 sends 0x20000000.
                var rawEvent = clean["PMDG:".Length..].Trim();
                if (!string.IsNullOrWhiteSpace(rawEvent))
                {
                    var baseEvent = rawEvent;
                    var isCw = false;
                    var isCcw = false;
                    int? customData = null;

                    // Parse suffixes
                    if (rawEvent.EndsWith(".cw", StringComparison.OrdinalIgnoreCase))
                    {
                        baseEvent = rawEvent[..^3];
                        isCw = true;
                    }
                    else if (rawEvent.EndsWith(".ccw", StringComparison.OrdinalIgnoreCase))
                    {
                        baseEvent = rawEvent[..^4];
                        isCcw = true;
                    }
                    else
                    {
                        // The @ suffix is read only when neither .cw nor .ccw was found and the @
                        // is not the first character; "X@abc" does not parse and is kept whole.
                        var atIdx = rawEvent.IndexOf('@');
                        if (atIdx > 0 && int.TryParse(rawEvent[(atIdx + 1)..], out var parsedData))
                        {
                            baseEvent = rawEvent[..atIdx];
                            customData = parsedData;
                        }
                    }

                    // A numeric base goes to the 777 SDK path; anything else is a named command.
                    if (int.TryParse(baseEvent, out var pmdgEventId))
                    {
                        // Numeric PMDG 777 SDK client event
                        try
                        {
                            uint flag;
                            if (isCw)
                            {
                                flag = 0x4000; // MOUSE_FLAG_SCROLLUP
                            }
                            else if (isCcw)
                            {
                                flag = 0x2000; // MOUSE_FLAG_SCROLLDOWN
                            }
                            else if (customData.HasValue)
                            {
                                flag = (uint)customData.Value;
                            }
                            else if (data > 0)
                            {
                                // Positive caller data becomes the flag when no suffix set one.
                                flag = (uint)data;
                            }
                            else
                            {
                                flag = 0x20000000; // MOUSE_FLAG_LEFTSINGLE
                            }

                            _logger ?.LogVerbose(MODULE_ID, "SCRT-200", $"Sending PMDG direct event: #{pmdgEventId} (data: 0x{flag:X8})");
                            // Goes back through the static entry point, so the interop check runs
                            // again.
                            SendPmdg777Event(pmdgEventId, flag);
                        }
                        catch (Exception ex)
                        {
                            _logger ?.LogError(MODULE_ID, "SCRT-E200", $"Failed to send PMDG event: {pmdgEventId}", ex);
                        }
                    }
                    else
                    {
                        // Custom PMDG command handler
                        try
                        {
                            _logger ?.LogVerbose(MODULE_ID, "SCRT-201", $"Sending PMDG action: {rawEvent} (data: {data})");
                            // The full text, suffixes included, goes to PmdgCommandService, with a
                            // count of at least 1.
                            HangarControl.Services.Pmdg.PmdgCommandService.Send(rawEvent, data > 0 ? data : 1);
                        }
                        catch (Exception ex)
                        {
                            _logger ?.LogError(MODULE_ID, "SCRT-E201", $"Failed to send PMDG action: {rawEvent}", ex);
                        }
                    }
                }

                // Every PMDG: name ends here, even an empty one.
                return;
            }

            // LVAR-Unterstützung — preserve and strip optional qualifier prefixes
            var prefixLess = clean;
            // The LVAR: prefix is removed only in this copy, to look at what follows; clean is
            // unchanged unless the check below rewrites it.
            if (prefixLess.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase))
            {
                prefixLess = prefixLess.Substring("LVAR:".Length).TrimStart();
            }

            // If the stripped form starts with L: followed by an explicit H:/B:/A: prefix,
            // drop the outer L: so the inner prefix is handled below.
            if (prefixLess.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            {
                // "LVAR:L:H:FOO" and "L:H:FOO" both become "H:FOO"; "L:B:X" becomes "B:X"; a plain
                // "L:MYVAR" is left alone.
                var rest = prefixLess.Substring(2).TrimStart();
                if (rest.StartsWith("H:", StringComparison.OrdinalIgnoreCase) ||
                    rest.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ||
                    rest.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    // drop the outer L:
                    if (_logger is not null)
                    {
                        _logger.LogVerbose(MODULE_ID, "SCRT-216", $"Dropping redundant L: prefix: {clean} -> {rest}");
                    }
                    clean = rest;
                }
            }

            if (clean.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
            {
                var hName = clean.Substring(2).Trim();
                // Anything after the first '|' is dropped: "H:FOO|x" triggers "FOO"; a name that
                // begins with '|' is kept whole.
                var hIdx = hName.IndexOf('|');
                if (hIdx > 0)
                {
                    hName = hName.Substring(0, hIdx).TrimEnd();
                }
                // H: (HTML gauge) events are routed through the WASM bridge, which
                // executes them inside the sim.
                if (!string.IsNullOrWhiteSpace(hName))
                {
                    if (_logger is not null)
                    {
                        _logger.LogVerbose(MODULE_ID, "SCRT-217", $"Routing H: event to the WASM bridge: {hName}");
                    }
                    // Triggered through the bridge with value 1; the caller's data is not used,
                    // and the result is only logged.
                    _ = BridgeService.TriggerHAsync(hName, 1d).ContinueWith(t =>
{
    if (t.IsFaulted)
    {
        _logger ?.LogWarning(MODULE_ID, "SCRT-W216", $"H: event failed: {hName} - {t.Exception?.GetBaseException().Message}");
    }
    else if (t.IsCompletedSuccessfully && !t.Result)
    {
        _logger?.LogWarning(
           MODULE_ID,
           "SCRT-W217",
           $"H: event returned false: {hName}");
    }
}, TaskScheduler.Default);
                }
                // Every H: name ends here, even when it is empty after trimming.
                return;
            }

            // Backwards-compatible legacy A:/B: encoded actions
            if (clean.IndexOf("|MODE=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The old A:/B: form with |MODE= gets the AVAR:/BVAR: prefix: "A:FLAPS|MODE=SET"
                // becomes "AVAR:A:FLAPS|MODE=SET".
                if (clean.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    _logger ?.LogVerbose(MODULE_ID, "SCRT-215", "Legacy A: encoded action, converting to AVAR: format");
                    clean = "AVAR:" + clean;
                }
                else if (clean.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                {
                    _logger ?.LogVerbose(MODULE_ID, "SCRT-215", "Legacy B: encoded action, converting to BVAR: format");
                    clean = "BVAR:" + clean;
                }
            }

            // AVAR (A:Var) and BVAR (B:Event) encoded actions
            if (clean.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) ||
                clean.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase))
            {
                var parsed = new LVarActionCodec.Spec();
                // A name LVarActionCodec cannot decode is only logged and nothing is sent.
                if (!LVarActionCodec.TryDecode(clean, out parsed))
                {
                    if (_logger is not null)
                    {
                        _logger.LogWarning(MODULE_ID, "SCRT-W201", $"Failed to decode variable action: {clean}");
                    }
                    return;
                }

                // The decoded name decides the route: an A: name is written through SimConnect,
                // anything else is treated as a B: event through the bridge.
                var isAVar = parsed.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase);

                if (parsed.Action == LVarActionCodec.Mode.Set)
                {
                    // A:Var set is handled synchronously by MapAndSendAVarSet.
                    if (isAVar)
                    {
                        // Native A:Variable write
                        MapAndSendAVarSet(parsed.Name, parsed.Value);
                    }
                    else
                    {
                        // Fire-and-forget; only a fault is logged, and a false result is not
                        // reported.
                        _ = TriggerBEventFireAndForget(parsed.Name, parsed.Value).ContinueWith(t =>
                        {
                            if (t.IsFaulted && _logger is not null)
                            {
                                _logger.LogWarning(MODULE_ID, "SCRT-W202", $"B:Event set failed: {parsed.Name} - {t.Exception?.GetBaseException().Message}");
                            }
                        }, TaskScheduler.Default);
                    }
                }
                else if (parsed.Action == LVarActionCodec.Mode.Increment || parsed.Action == LVarActionCodec.Mode.Decrement)
                {
                    if (isAVar)
                    {
                        // Runs synchronously on the caller's thread, reading through SimVarReader.
                        MapAndSendAVarIncDec(parsed.Name, parsed.Step, parsed.Action == LVarActionCodec.Mode.Increment,
                            parsed.HasMinBound, parsed.MinBound, parsed.HasMaxBound, parsed.MaxBound);
                    }
                    else
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // A B: event can read and write under different names;
                                // HcLVarBridge supplies both.
                                var (readName, writeName) = ResolveBEventNamesInner(parsed.Name);

                                // Read current value through the bridge
                                var current = await BridgeService.GetAsync(readName).ConfigureAwait(false);
                                if (double.IsNaN(current)) return; // a failed read writes nothing

                                // Compute new value
                                var newVal = parsed.Action == LVarActionCodec.Mode.Increment ? current + parsed.Step : current - parsed.Step;
                                if (parsed.HasMinBound && newVal < parsed.MinBound)
                                {
                                    newVal = parsed.MinBound;
                                }
                                if (parsed.HasMaxBound && newVal > parsed.MaxBound)
                                {
                                    newVal = parsed.MaxBound;
                                }

                                // Set the derived B:Event value
                                await TriggerBEventFireAndForget(writeName, newVal).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                if (_logger is not null)
                                {
                                    _logger.LogError(MODULE_ID, "SCRT-E204", $"Error incrementing B:Event: {parsed.Name}", ex);
                                }
                            }
                        });
                    }
                }
                else if (parsed.Action == LVarActionCodec.Mode.Toggle)
                {
                    if (!isAVar)
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                var (readName, writeName) = ResolveBEventNamesInner(parsed.Name);
                                // A write name ending in _Toggle, with exact case, is triggered on
                                // its own without reading or passing a value.
                                if (writeName.StartsWith("B:", StringComparison.Ordinal) &&
                                    writeName.EndsWith("_Toggle", StringComparison.Ordinal))
                                {
                                    await BridgeService.TriggerBEventWithParamsAsync(writeName.Substring(2), null).ConfigureAwait(false);
                                    return;
                                }

                                var current = await BridgeService.GetAsync(readName).ConfigureAwait(false);
                                if (double.IsNaN(current)) return; // a failed read writes nothing
                                // Values below 0.5 in magnitude become 1, everything else 0: 0.3
                                // becomes 1, while 1 and -1 both become 0.
                                var newVal = Math.Abs(current) < 0.5 ? 1.0 : 0.0;
                                await TriggerBEventFireAndForget(writeName, newVal).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                if (_logger is not null)
                                {
                                    _logger.LogError(MODULE_ID, "SCRT-E202", $"Error toggling B:Event: {parsed.Name}", ex);
                                }
                            }
                        });
                    }
                    else if (_logger is not null)
                    {
                        // A:Vars cannot be toggled here; the request is only logged.
                        _logger.LogWarning(MODULE_ID, "SCRT-W203", $"Toggle not supported for A:Var: {parsed.Name}");
                    }
                }
                else if (parsed.Action == LVarActionCodec.Mode.Pulse)
                {
                    if (!isAVar)
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await TriggerBEventFireAndForget(parsed.Name, parsed.Value).ConfigureAwait(false);
                                // The pulse holds for at least 1 ms, even when PulseMs is zero or
                                // negative.
                                await Task.Delay(Math.Max(1, parsed.PulseMs)).ConfigureAwait(false);
                                await TriggerBEventFireAndForget(parsed.Name, 0.0).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                if (_logger is not null)
                                {
                                    _logger.LogError(MODULE_ID, "SCRT-E203", $"Error pulsing B:Event: {parsed.Name}", ex);
                                }
                            }
                        });
                    }
                    else if (_logger is not null)
                    {
                        // A:Vars cannot be pulsed here; the request is only logged.
                        _logger.LogWarning(MODULE_ID, "SCRT-W204", $"Pulse not supported for A:Var: {parsed.Name}");
                    }
                }

                // Every AVAR:/BVAR: name ends here.
                return;
            }
            // End AVAR

            // Normalize bare "L:" prefix into the internal canonical "LVAR:" so
            // the downstream logic routes legacy L: usages through the LVAR decoder.
            if (clean.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            {
                _logger ?.LogVerbose(MODULE_ID, "SCRT-205", "Detected L: prefix, converting to LVAR: format");
                // The L: itself is kept: "L:FOO" becomes "LVAR:L:FOO", so the simple path passes
                // "L:FOO" to the bridge, while "LVAR:FOO" passes "FOO".
                clean = "LVAR:" + clean;
            }

            if (clean.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase))
            {
                // Simple fast-path: direct set (LVAR:name with no MODE)
                var hasMode = clean.Contains("|");
                // Any '|' counts as an encoded mode; without one, the caller's data is written
                // directly.
                if (!hasMode)
                {
                    var simpleName = clean.Substring("LVAR:".Length);
                    if (_logger is not null)
                    {
                        _logger.LogVerbose(MODULE_ID, "SCRT-201", $"Setting LVAR (simple): {clean} = {data}");
                    }
                    // The integer data is written unchanged as the value.
                    BridgeService.SetFireAndForget(simpleName, data);
                    return;
                }

                if (!LVarActionCodec.TryDecode(clean, out var parsed))
                {
                    if (_logger is not null)
                    {
                        _logger.LogWarning(MODULE_ID, "SCRT-W200", $"Failed to decode LVAR action: {clean}");
                    }
                    // Decode failure falls back to a plain set of everything after LVAR:, pipe and
                    // all.
                    BridgeService.SetFireAndForget(clean.Substring("LVAR:".Length), data);
                    return;
                }

                _ = Task.Run(async () =>
                {
                    try
                    {
                        _logger ?.LogVerbose(MODULE_ID, "SCRT-202", $"Executing LVAR action: {parsed.Action} on {parsed.Name}");

                        switch (parsed.Action)
                        {
                            case LVarActionCodec.Mode.Set:
                                {
                                    double target;
                                    if (parsed.UseAxis)
                                    {
                                        // Caller data is read as an axis in 0..16383; negative
                                        // values clamp to 0 and map to MinValue.
                                        var norm = Math.Clamp(data / 16383d, 0d, 1d);
                                        if (parsed.PositionCount > 0)
                                        {
                                            // Example: 3 positions, min 0, max 2, data 12000 gives
                                            // norm 0.732 and index 2, so target 2; data 16383
                                            // gives index 3, clamped to 2; data 5000 gives index
                                            // 0, so target 0.
                                            var index = (int)(norm * parsed.PositionCount);
                                            if (index >= parsed.PositionCount)
                                            {
                                                index = parsed.PositionCount - 1;
                                            }
                                            // A single position always yields MinValue; several
                                            // are spread evenly from MinValue to MaxValue.
                                            target = parsed.PositionCount <= 1
                                                ? parsed.MinValue
                                                : parsed.MinValue + (parsed.MaxValue - parsed.MinValue) * ((double)index / (parsed.PositionCount - 1));
                                        }
                                        else
                                        {
                                            // Continuous form: min 0, max 100, data 8192 gives
                                            // 50.003.
                                            target = parsed.MinValue + (parsed.MaxValue - parsed.MinValue) * norm;
                                        }
                                    }
                                    else
                                    {
                                        target = parsed.Value;
                                    }

                                    // Axis-driven sets are fire-and-forget so fast axis streams do
                                    // not pile up awaited writes.
                                    if (parsed.UseAxis)
                                    {
                                        BridgeService.SetFireAndForget(parsed.Name, target);
                                        return;
                                    }
                                    await BridgeService.SetAsync(parsed.Name, target).ConfigureAwait(false);
                                    return;
                                }
                            case LVarActionCodec.Mode.Increment:
                            case LVarActionCodec.Mode.Decrement:
                                {
                                    var current = await BridgeService.GetAsync(parsed.Name).ConfigureAwait(false);
                                    // A failed bridge read returns NaN, and then nothing is
                                    // written.
                                    if (double.IsNaN(current)) return; // a failed read writes nothing
                                    var newVal = parsed.Action == LVarActionCodec.Mode.Increment ? current + parsed.Step : current - parsed.Step;
                                    if (parsed.HasMinBound && newVal < parsed.MinBound)
                                    {
                                        newVal = parsed.MinBound;
                                    }
                                    if (parsed.HasMaxBound && newVal > parsed.MaxBound)
                                    {
                                        newVal = parsed.MaxBound;
                                    }
                                    await BridgeService.SetAsync(parsed.Name, newVal).ConfigureAwait(false);
                                    return;
                                }
                            case LVarActionCodec.Mode.Cycle:
                                {
                                    var current = await BridgeService.GetAsync(parsed.Name).ConfigureAwait(false);
                                    if (double.IsNaN(current)) return; // a failed read writes nothing
                                    // Without bounds, min is 0 and max equals min, which makes
                                    // every cycle write min.
                                    var min = parsed.HasMinBound ? parsed.MinBound : 0d;
                                    var max = parsed.HasMaxBound ? parsed.MaxBound : min;
                                    // A step of 0 becomes 1.
                                    var step = parsed.Step == 0 ? 1.0 : parsed.Step;
                                    var next = current + step;

                                    // Wraps to min when next leaves [min, max] by more than 1e-6:
                                    // with min 0, max 3, step 1, value 3 goes to 0 and value 2
                                    // goes to 3. A negative step also wraps to min, not max.
                                    if (max <= min)
                                    {
                                        next = min;
                                    }
                                    else if (next > max + 1e-6 || next < min - 1e-6)
                                    {
                                        next = min;
                                    }

                                    await BridgeService.SetAsync(parsed.Name, next).ConfigureAwait(false);
                                    return;
                                }
                            case LVarActionCodec.Mode.Toggle:
                                {
                                    var current = await BridgeService.GetAsync(parsed.Name).ConfigureAwait(false);
                                    if (double.IsNaN(current)) return; // a failed read writes nothing
                                    // Same threshold as the B: toggle: below 0.5 in magnitude
                                    // counts as off.
                                    var newVal = Math.Abs(current) < 0.5 ? 1.0 : 0.0;
                                    await BridgeService.SetAsync(parsed.Name, newVal).ConfigureAwait(false);
                                    return;
                                }
                            case LVarActionCodec.Mode.Pulse:
                                await BridgeService.SetAsync(parsed.Name, parsed.Value).ConfigureAwait(false);
                                // The pulse holds for at least 1 ms before resetting to 0.
                                await Task.Delay(Math.Max(1, parsed.PulseMs)).ConfigureAwait(false);
                                await BridgeService.SetAsync(parsed.Name, 0.0).ConfigureAwait(false);
                                return;
                            default:
                                return;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger ?.LogError(MODULE_ID, "SCRT-E201", $"Error executing LVAR action: {parsed.Name}", ex);
                    }
                });
                return;
            }

            // A plain SimConnect event: starts a connection if none exists.
            EnsureStarted();

            // During a reconnect the event is queued silently; OnRecvOpen flushes it once the new
            // handle opens, unless SafeClose clears the queue first.
            if (_reconnecting)
            {
                lock (_gate)
                {
                    _pending.Enqueue((clean, data));
                }
                return;
            }

            // Not open yet: queued for the same flush.
            if (!_isOpen || _sc is null)
            {
                lock (_gate)
                {
                    _pending.Enqueue((clean, data));
                }
                if (_logger is not null)
                {
                    _logger.LogVerbose(MODULE_ID, "SCRT-203", $"Queued event (not connected): {clean}");
                }
                return;
            }

            if (_logger is not null)
            {
                _logger.LogVerbose(MODULE_ID, "SCRT-204", $"Sending SimConnect event: {clean} (data: {data})");
            }
            // The remaining name is an ordinary K: event, which goes through throttling and
            // mapping.
            InternalSend(clean, data);
        }
        catch (Exception ex)
        {
            if (_logger is not null)
            {
                _logger.LogError(MODULE_ID, "SCRT-E102", $"Error sending event {eventName}", ex);
            }
        }
    }




    private void InternalSend(string clean, int data)
    {
        // Normal callers are rate limited; only queued, deferred and flushed sends pass true
        // through the other overload.
        InternalSend(clean, data, false);
    }

    private void InternalSend(string clean, int data, bool skipRateLimit)
    {
        bool known;
        string? alias;
        lock (_gate)
        {
            // First check if we have a cached alias for this known-bad event
            known = _knownBadEvents.Contains(clean);
            // The alias is looked up only for names already marked bad; a name with an alias that
            // was never marked still tries itself first.
            alias = known && _eventAliases.TryGetValue(clean, out var a) ? a : null;
        }

        if (known)
        {
            // Use cached alias if available, otherwise skip entirely
            if (alias is not null)
            {
                _logger ?.LogVerbose(MODULE_ID, "SCRT-211", $"Using cached alias for {clean}: {alias}");
                // The alias is sent directly, without rate limiting or the alternative search.
                InternalSendDirect(alias, data);
                return;
            }
            else
            {
                _logger ?.LogVerbose(MODULE_ID, "SCRT-W207", $"Skipping known invalid event: {clean}");
                // A bad name with no working alias is dropped until SafeClose clears the set.
                return;
            }
        }

        // Rate limiting by event name. Spaced events pass straight through;
        // a throttled press is deferred, not dropped.
        var now = Stopwatch.GetTimestamp();
        // Press events only; value events take the coalescing branch below.
        if (!skipRateLimit && !IsValueEvent(clean))
        {
            // The press queue is checked even inside MinEventPeriod: an event can
            // have a leftover queue from a burst that ended within the period, and
            // a first-ever press must not jump ahead of it.
            var queued = false;
            var needQueueWorker = false;
            long queueWaitTicks = 0;
            lock (_gate)
            {
                // A press may still be waiting in the queue after its period ended, so the queue
                // is checked as well as the time.
                var hasQueue = _queuedPresses.TryGetValue(clean, out var q) && q.Count > 0;
                // With Frequency 10,000,000 the period is 250,000 ticks, 25 ms.
                var throttled = _lastEventSentAt.TryGetValue(clean, out var lastTicks)
                    && (now - lastTicks) < MinEventPeriodTicks;

                if (hasQueue || throttled)
                {
                    q ??= new Queue<int>();
                    // Stored back in case the queue was just created.
                    _queuedPresses[clean] = q;

                    // The 41st and later presses are dropped, yet still count as queued below.
                    if (q.Count < MaxQueuedPresses)
                    {
                        q.Enqueue(data);
                    }
                    queued = true;
                    // Only the press that creates the queue starts a worker; later ones ride on
                    // it.
                    needQueueWorker = !hasQueue;
                    // When the queue is already being drained, its worker's own
                    // period wait does the spacing.
                    if (needQueueWorker)
                    {
                        // A new queue here always means the press was throttled. Example: sent at
                        // 0 ms and pressed again at 10 ms gives 15 ms of waiting left.
                        queueWaitTicks = throttled ? MinEventPeriodTicks - (now - lastTicks) : 0;
                    }
                }
                else
                {
                    // Neither queued nor throttled: the time is stamped under the lock, then the
                    // press is sent below.
                    _lastEventSentAt[clean] = now;
                }
            }

            if (needQueueWorker)
            {
                var evt = clean;
                // Converts the remaining ticks to milliseconds, at least 1, plus 1: 15 ms left
                // gives a 16 ms first wait.
                var firstWaitMs = (int)Math.Max(1, queueWaitTicks * 1000 / Stopwatch.Frequency) + 1;
                _ = Task.Run(async () =>
                {
                    var waitMs = firstWaitMs;
                    // Drains one queued press per period. The event's last-send
                    // record is stamped when a press is taken from the queue, so a
                    // failing send cannot roll straight through the queue.
                    while (true)
                    {
                        // Presses are then spaced one period apart: 26 ms with the period of 25
                        // ms.
                        await Task.Delay(waitMs).ConfigureAwait(false);
                        int pressData;
                        lock (_gate)
                        {
                            if (!_queuedPresses.TryGetValue(evt, out var q) || q.Count == 0)
                            {
                                // Removing the empty entry under the lock means the next throttled
                                // press sees no queue and starts a fresh worker.
                                _queuedPresses.Remove(evt);
                                break;
                            }
                            pressData = q.Dequeue();
                            // Stamped when taken from the queue, before sending, so a failing send
                            // still keeps the spacing.
                            _lastEventSentAt[evt] = Stopwatch.GetTimestamp();
                        }
                        try
                        {
                            // skipRateLimit stops the worker from queueing its own press again.
                            InternalSend(evt, pressData, skipRateLimit: true);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(
    MODULE_ID,
    "SCRT-W216",
    $"Queued press of {evt} failed: {ex.Message}");
                        }
                        // Later waits are one full period plus 1 ms.
                        waitMs = (int)(MinEventPeriodTicks * 1000 / Stopwatch.Frequency) + 1;
                    }
                });
            }

            if (queued)
            {
                return;
            }
        }
        else if (!skipRateLimit)
        {
            // Value events keep the coalescing behaviour (latest value wins).
            lock (_gate)
            {
                // Example: a value sent at 0 ms and another at 5 ms is deferred 21 ms; a third at
                // 10 ms replaces it, so only the third is sent, at about 26 ms.
                if (_lastEventSentAt.TryGetValue(clean, out var lastTicks) && (now - lastTicks) < MinEventPeriodTicks)
                {
                    var wasPending = _deferredSends.ContainsKey(clean);
                    _deferredSends[clean] = data; // latest value wins

                    if (!wasPending)
                    {
                        // The remaining period in milliseconds, at least 1, plus 1.
                        var waitMs = (int)Math.Max(1, ((MinEventPeriodTicks - (now - lastTicks)) * 1000) / Stopwatch.Frequency) + 1;
                        var evt = clean;
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(waitMs).ConfigureAwait(false);
                            int deferred;
                            lock (_gate)
                            {
                                // Missing when a direct send took over the slot or SafeClose
                                // cleared the deferrals.
                                if (!_deferredSends.TryGetValue(evt, out deferred))
                                {
                                    return;
                                }
                                _deferredSends.Remove(evt);
                                // Stamped before sending, like the press worker.
                                _lastEventSentAt[evt] = Stopwatch.GetTimestamp();
                            }
                            try
                            {
                                InternalSend(evt, deferred, skipRateLimit: true);
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(
    MODULE_ID,
    "SCRT-W215",
    $"Deferred send of {evt} failed: {ex.Message}");
                            }
                        });
                    }
                    return;
                }
                _lastEventSentAt[clean] = now;
                // A direct send drops any deferred value for the same name, so the delayed task
                // sends nothing.
                _deferredSends.Remove(clean); // real send supersedes anything deferred
            }
        }

        // True means the transmit call did not throw; errors SimConnect reports later arrive as
        // exception messages through HandleSimConnectException.
        if (InternalSendDirect(clean, data))
        {
            _logger ?.LogVerbose(MODULE_ID, "SCRT-214", $"Event {clean} sent successfully");
            return;
        }

        // Primary event failed - try alternatives
        var alternatives = FindEventAlternatives(clean);
        // Alternatives are only names found in SimEventCatalog; none means the event is simply
        // reported as failed.
        if (alternatives is not null && alternatives.Length > 0)
        {
            _logger ?.LogWarning(
           MODULE_ID,
           "SCRT-W208",
           $"Event {clean} failed, trying {alternatives.Length} catalog alternative(s)");
            foreach (var alt in alternatives)
            {
                _logger ?.LogVerbose(MODULE_ID, "SCRT-212", $"Trying alternative: {alt}");
                // Candidates are tried in the order FindEventAlternatives lists them; the first
                // that transmits wins.
                if (InternalSendDirect(alt, data))
                {
                    // Success! Cache the working alternative
                    lock (_gate)
                    {
                        // Cached for the rest of the connection; InternalSend uses it only once
                        // the original name is in _knownBadEvents.
                        _eventAliases[clean] = alt;
                    }
                    _logger ?.LogWarning(
                   MODULE_ID,
                   "SCRT-213",
                   $"Found working alternative: {clean} -> {alt}");
                    return;
                }
            }
        }

        // All attempts failed; the event is not blacklisted here, since the
        // failure may depend on the current aircraft or sim state.
        _logger ?.LogWarning(
           MODULE_ID,
           "SCRT-W106",
           $"Event {clean} failed under current conditions but will NOT be blacklisted. "
           + $"Tried {(alternatives?.Length ?? 0) + 1} variant(s). Likely transient SimConnect load issue.");
    }

    /// <summary>
    /// Find alternative event names for commonly problematic events
    /// </summary>
    private string[]? FindEventAlternatives(string eventName)
    {
        var alternatives = new List<string>();
        var upper = eventName.ToUpperInvariant();
        // Each candidate below is kept only if the catalog holds a name equal to it, ignoring
        // case.
        var catalog = SimEventCatalog.GetAll();

        // The upper-case copy only decides the pattern, so "toggle_gear" matches too; candidates
        // keep the caller's casing.
        if (upper.StartsWith("TOGGLE_"))
        {
            // TOGGLE_GEAR -> try GEAR_SET, GEAR_ON, GEAR_OFF or GEAR
            var baseName = eventName.Substring(7); // Remove TOGGLE_
            // TOGGLE_GEAR gives GEAR_SET, GEAR_ON, GEAR_OFF and GEAR, in that order.
            var variants = new[]
            {
            baseName + "_SET",
            baseName + "_ON",
            baseName + "_OFF",
            baseName
        };

            foreach (var candidate in variants)
            {
                if (catalog.Any(e => e.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    alternatives.Add(candidate);
                }
            }
        }
        // If ends with _SET, _ON, _OFF - try TOGGLE_version
        else if (upper.EndsWith("_SET") || upper.EndsWith("_ON") || upper.EndsWith("_OFF"))
        {
            var lastUnderscore = eventName.LastIndexOf('_');
            // BEACON_LIGHTS_SET becomes TOGGLE_BEACON_LIGHTS; the last underscore marks the
            // suffix.
            if (lastUnderscore > 0)
            {
                var baseName = eventName.Substring(0, lastUnderscore);
                var toggleName = "TOGGLE_" + baseName;
                if (catalog.Any(e => e.Name.Equals(toggleName, StringComparison.OrdinalIgnoreCase)))
                {
                    alternatives.Add(toggleName);
                }
            }
        }

        // Colon and SET variants for indexed events (e.g. NAME_1 -> NAME:1 and NAME_SET)
        if (Regex.IsMatch(upper, "_[1-4]$"))
        {
            // An index 1 to 4 at the end changes from underscore to colon: ENGINE_1 becomes
            // ENGINE:1.
            var colonVersion = Regex.Replace(eventName, "_([1-4])$", ":$1");
            if (catalog.Any(e => e.Name.Equals(colonVersion, StringComparison.OrdinalIgnoreCase)))
            {
                alternatives.Add(colonVersion);
            }

            var mtype = Regex.Match(eventName, "^(.+)_[1-4]$");
            if (mtype.Success)
            {
                // The index is dropped and _SET added: ENGINE_1 also offers ENGINE_SET.
                var baseName = mtype.Groups[1].Value;
                var setState = baseName + "_SET";
                if (catalog.Any(e => e.Name.Equals(setState, StringComparison.OrdinalIgnoreCase)))
                {
                    alternatives.Add(setState);
                }
            }
        }

        // Null instead of an empty array when nothing was found.
        return alternatives.Count > 0 ? [.. alternatives] : null;
    }

    private bool InternalSendDirect(string clean, int data)
    {
        uint eventId;
        var mappedNow = false;
        lock (_gate)
        {
            // During a reconnect nothing is queued here; the caller just sees false.
            if (_reconnecting)
            {
                return false;
            }
            var sc = _sc;
            if (sc is null || !_isOpen)
            {
                if (_logger is not null)
                {
                    _logger.LogVerbose(MODULE_ID, "SCRT-W205", $"Cannot send event {clean}: SimConnect not open");
                }
                return false;
            }

            // A name is mapped once per connection; the id is taken before trying, so an id whose
            // mapping threw is not reused and the next call tries again with a new one.
            if (!_mapped.TryGetValue(clean, out eventId))
            {
                eventId = _nextEventId++;
                try
                {
                    if (_logger is not null)
                    {
                        _logger.LogVerbose(MODULE_ID, "SCRT-205", $"Mapping SimConnect event: {clean} -> ID {eventId} (data: {data})");
                    }
                    // A map failure SimConnect reports later arrives as exception 7, which marks
                    // the name bad through the "map" label recorded below.
                    sc.MapClientEventToSimEvent((EID)eventId, clean);
                    TrackEventPacket(sc, "map", clean);
                    // Added to GID.Main as not maskable.
                    sc.AddClientEventToNotificationGroup(GID.Main, (EID)eventId, false);
                    TrackEventPacket(sc, "group", clean);
                    // Cached only after both calls returned without throwing.
                    _mapped[clean] = eventId;
                    mappedNow = true;
                    if (_logger is not null)
                    {
                        _logger.LogVerbose(MODULE_ID, "SCRT-206", $"Successfully mapped event: {clean}");
                    }
                }
                catch (Exception ex)
                {
                    var hr = Marshal.GetHRForException(ex);
                    if (_logger is not null)
                    {
                        _logger.LogWarning(MODULE_ID, "SCRT-W209", $"Failed to map event: {clean} (HRESULT: 0x{hr:X8})", ex);
                    }
                    // Also trace for immediate visibility
                    HcLog.Trace(MODULE_ID, $"[SimConnect] MAPPING FAILED: {clean} (HRESULT: 0x{hr:X8})");

                    return false;
                }
            }
            else
            {
                if (_logger is not null)
                {
                    _logger.LogVerbose(MODULE_ID, "SCRT-207", $"Using cached event mapping: {clean} -> ID {eventId} (data: {data})");
                }
            }

            // Applied on every send, cached or new.
            try
            {
                // Keep the notification group at the highest priority
                sc.SetNotificationGroupPriority(GID.Main, 1);
            }
            catch (Exception ex)
            {
                if (_logger is not null)
                {
                    _logger.LogVerbose(MODULE_ID, "SCRT-W206", $"Failed to set notification priority for {clean}", ex);
                }
            }

        }

        // Mapping fence: for a freshly mapped event, wait until SimConnect has
        // processed the map and group packets before transmitting the press.
        if (mappedNow && !Monitor.IsEntered(_gate))
        {
            // When this thread holds _gate, as on the receive thread while OnRecvOpen flushes
            // queued events, waiting would block the very thread that must receive the fence
            // reply, so the wait is skipped.
            WaitForMappingToLand(clean);
        }

        try
        {
            if (_logger is not null)
            {
                _logger.LogVerbose(MODULE_ID, "SCRT-208", $"Transmitting event: {clean} (ID: {eventId}, data: {data})");
            }
            lock (_gate)
            {
                // Checked again because the connection may have closed during the fence wait.
                if (_sc is null || !_isOpen || _reconnecting)
                {
                    return false;
                }
                // unchecked keeps the bits of negative data: -16383 goes out as 4294950913.
                _sc.TransmitClientEvent(
                    SimConnectInterop.SIMCONNECT_OBJECT_ID_USER,
                    (EID)eventId,
                    unchecked((uint)data),
                    GID.Main,
                    SIMCONNECT_EVENT_FLAG.DEFAULT
                );
                // Recorded so an exception against this packet can name the event.
                TrackEventPacket(_sc, "send", clean);
            }
            if (_logger is not null)
            {
                _logger.LogVerbose(MODULE_ID, "SCRT-209", $"Event transmitted successfully: {clean}");
            }
            // Clears any failure streak.
            NoteTransmitSuccess();
            return true;
        }
        catch (Exception ex)
        {
            var hr = Marshal.GetHRForException(ex);
            if (_logger is not null)
            {
                _logger.LogWarning(MODULE_ID, "SCRT-W210", $"Failed to transmit event: {clean} (HRESULT: 0x{hr:X8})", ex);
            }
            // Also trace for immediate visibility
            HcLog.Trace(MODULE_ID, $"[SimConnect] TRANSMIT FAILED: {clean} with data {data} (HRESULT: 0x{hr:X8})");

            // Counts toward wedge detection, which can force a teardown.
            NoteTransmitFailureAndMaybeRecover(clean);

            return false;
        }
    }

    /// <summary>
    /// Fence request ids start here, far above the REQ values, so OnRecvSystemState can tell a
    /// fence reply from other system-state answers.
    /// </summary>
    private const uint FenceBase = 0x4000_0000;
    /// <summary>
    /// Fence id the current waiter expects, or 0 when no one waits.
    /// </summary>
    private uint _fenceAwaiting;
    private uint _nextFence = FenceBase;
    /// <summary>
    /// Set by OnRecvSystemState when the awaited fence is answered, and by SafeClose to release a
    /// waiter on teardown.
    /// </summary>
    private readonly ManualResetEventSlim _fenceDone = new(false);

    /// <summary>
    /// Holds the press until SimConnect has processed the mapping sent just before
    /// it on the same pipe. SimConnect answers a system-state request in arrival
    /// order, so the fence's answer shows the add and group packets that preceded
    /// it were received. Short-bounded, so a sim that does not answer can never
    /// block the press.
    /// </summary>
    /// <remarks>
    /// When the fence itself cannot be sent, the press goes through after a short
    /// fixed wait instead of being dropped.
    /// </remarks>
    private void WaitForMappingToLand(string clean)
    {
        uint fence;
        lock (_gate)
        {
            if (_sc is null || !_isOpen || _reconnecting)
            {
                return;
            }
            // When the counter overflows past uint.MaxValue it wraps to 0, below FenceBase, and is
            // moved back to the base.
            fence = _nextFence++;
            if (_nextFence < FenceBase)
            {
                _nextFence = FenceBase;
            }
            _fenceAwaiting = fence;
            // Reset before sending, so a set left over from an earlier fence does not end this
            // wait.
            _fenceDone.Reset();
            try
            {
                // Sent on the same pipe after the map and group packets; its answer shows they
                // were processed before it.
                _sc.RequestSystemState((REQ)fence, "Sim");
            }
            catch (Exception ex)
            {
                // No fence could be sent, so wait briefly in case the mapping
                // packets are still in flight, then send the press rather than never do it.
                _fenceAwaiting = 0;
                // 0 marks that no fence went out, which selects the fixed wait below.
                fence = 0;
                if (_logger is not null)
                {
                    _logger.LogVerbose(MODULE_ID, "SCRT-W211", $"Mapping fence for {clean} couldn't be sent, using a short wait instead", ex);
                }
            }
        }

        if (fence == 0)
        {
            // Without a fence, a fixed 120 ms gives the mapping packets time before the press
            // follows.
            Thread.Sleep(120);
            return;
        }

        // The wait happens outside _gate, so the receive thread can take the lock and deliver the
        // reply; after 1.5 s the press goes ahead regardless.
        if (!_fenceDone.Wait(1500) && _logger is not null)
        {
            // A slow fence usually means a slow reply rather than a lost mapping; send on.
            _logger.LogVerbose(MODULE_ID, "SCRT-W212", $"Mapping fence for {clean} not answered in 1.5s, transmitting anyway");
        }

        // Clear the awaited fence, not just the signal: a late reply could otherwise
        // complete a later press's wait early.
        lock (_gate)
        {
            // Cleared only if it is still this fence, so a newer waiter's id is left alone.
            if (_fenceAwaiting == fence)
            {
                _fenceAwaiting = 0;
            }
        }
    }
    /// <summary>
    /// Set from the connect-time system-state answer and from each aircraft-loaded filename event;
    /// a blank answer keeps the old value.
    /// </summary>
    public string? LoadedAircraftFile { get; private set; }   // SYSTEM "AircraftLoaded" szString, e.g. the aircraft .PTP file

    private void OnRecvSystemState(
        SimConnectInterop sender,
        SIMCONNECT_RECV_SYSTEM_STATE data)
    {
        // Answer to the AircraftLoaded request issued in OnRecvOpen.
        if (data.dwRequestID == (uint)REQ.AircraftFile)
        {
            if (!string.IsNullOrWhiteSpace(data.szString))
            {
                LoadedAircraftFile = data.szString;
            }
            return;
        }

        // Only the fence requests (ids from FenceBase up) are handled here.
        if (data.dwRequestID < FenceBase)
        {
            // Other request ids below FenceBase are not fences and are ignored here.
            return;
        }

        lock (_gate)
        {
            // Answers come in order, so a reply to this fence or a later one shows the awaited
            // fence has been processed.
            if (_fenceAwaiting != 0 && data.dwRequestID >= _fenceAwaiting)
            {
                _fenceAwaiting = 0;
                _fenceDone.Set();
            }
        }
    }

    /// <summary>
    /// A transmit that goes through is the best evidence the pipe is healthy:
    /// a burst of failures must be consecutive to count.
    /// </summary>
    private void NoteTransmitSuccess()
    {
        // Lock-free exit for the common case with no streak.
        if (_txFailureStreak == 0)
        {
            return;
        }
        lock (_gate)
        {
            _txFailureStreak = 0;
            _txFailureStreakStart = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Counts the consecutive-failure burst and forces a teardown once a wedged
    /// handle shows itself. SafeClose() runs outside the gate, like every other
    /// teardown caller, so the receive loop is never blocked from the send path.
    /// </summary>
    private void NoteTransmitFailureAndMaybeRecover(string clean)
    {
        bool trigger;
        lock (_gate)
        {
            // While closed or reconnecting, failures are expected and do not count.
            if (!_isOpen || _sc is null || _reconnecting)
            {
                return; // reconnect machinery is already handling it
            }
            if (_txFailureStreak == 0)
            {
                // The streak's start time is set by its first failure.
                _txFailureStreakStart = DateTime.UtcNow;
            }
            _txFailureStreak++;
            // Example: failures at 0, 0.5, 1, 1.5 and 2 s reach five but span only 2 s; a sixth at
            // 3.2 s triggers the teardown.
            trigger = _txFailureStreak >= WEDGE_TX_FAILURE_COUNT
                && (DateTime.UtcNow - _txFailureStreakStart) >= WEDGE_TX_FAILURE_WINDOW;
            if (trigger)
            {
                // The count resets on trigger; the next failure starts a new streak and its own
                // start time.
                _txFailureStreak = 0;
            }
        }

        if (trigger)
        {
            if (_logger is not null)
            {
                _logger.LogWarning(MODULE_ID, "SCRT-W211", $"SimConnect appears wedged ({WEDGE_TX_FAILURE_COUNT}+ consecutive transmit failures over {WEDGE_TX_FAILURE_WINDOW.TotalSeconds:0}s while flagged open, last on '{clean}'). Forcing teardown for reconnect.");
            }
            // Outside the lock: SafeClose joins the receive thread, which may be waiting on _gate.
            // Afterwards the watchdog or an explicit call reconnects.
            SafeClose();
        }
    }

    private void StartReconnectWatchdog()
    {
        lock (_gate)
        {
            // At most one timer; after Dispose none is created.
            if (_reconnectWatchdog is not null || _disposed)
            {
                return;
            }

            // Interop latched as unavailable: no timer.
            if (_simConnectInteropState == -1)
            {
                return;
            }

            // Ticks run on pool threads every ten seconds, the first ten seconds after creation.
            _reconnectWatchdog = new Timer(_ => ReconnectWatchdogTickGuarded(), null, WATCHDOG_INTERVAL, WATCHDOG_INTERVAL);
        }
    }

    private void StopReconnectWatchdog()
    {
        Timer? timer;
        lock (_gate)
        {
            // Swapped out under the lock and disposed outside it.
            timer = _reconnectWatchdog;
            _reconnectWatchdog = null;
        }

        try
        {
            timer?.Dispose();
        }
        catch
        {
            // Best-effort shutdown.
        }
    }

    private void ReconnectWatchdogTickGuarded()
    {
        // A latch that happened after the timer started stops the timer on its next tick.
        if (_simConnectInteropState == -1)
        {
            StopReconnectWatchdog();
            return;
        }

        try
        {
            ReconnectWatchdogTick();
        }
        catch (Exception ex) when (IsInteropLoadFailure(ex))
        {
            // A load failure surfacing here latches the interop and stops the timer.
            LatchInteropUnavailable(ex);
        }
        catch
        {
            // Best-effort; the next tick will retry.
        }
    }

    /// <summary>
    /// Kept a separate call so a load failure raised while the runtime prepares it surfaces inside
    /// the guarded try above.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReconnectWatchdogTick()
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            // The watchdog only restarts from a fully closed state; an existing handle, an open
            // connection or RxLoop's own reconnect leaves it idle.
            if (_sc != null || _isOpen || _reconnecting)
            {
                return;
            }

            // Before the first connection, only every other tick tries.
            if (!_hasConnectedOnce && (Interlocked.Increment(ref _coldChaseTick) & 1) != 0)
            {
                // Odd tick counts skip, so before the first open an attempt is made about every
                // twenty seconds.
                return;
            }

            // Another simulator is active: no attempt.
            if (!ServiceGate.IsSimConnectEnabled)
            {
                return;
            }

            EnsureStarted();
        }
        catch
        {
            // Best-effort; the next tick will retry.
        }
    }

    private void EnsureStarted(bool ignoreReconnecting = false)
    {
        // The handle is never created again after Dispose.
        if (_disposed)
        {
            return;
        }

        lock (_gate)
        {
            // An existing handle, open or not, blocks a new one; only SafeClose or the stuck path
            // of ForceReconnectInstance clears it.
            if (_sc != null)
            {
                return;
            }

            // RxLoop's reconnect calls this with ignoreReconnecting set; other callers wait for it
            // to finish.
            if (_reconnecting && !ignoreReconnecting)
            {
                return;
            }

            var timeSinceLastFailure = DateTime.UtcNow - _lastInitFailure;
            // Example: a failure at 0 s rejects a call at 3 s and allows one at 6 s.
            if (_initFailureCount > 0 && timeSinceLastFailure < INIT_RETRY_COOLDOWN)
            {
                return;
            }

            try
            {
                _logger ?.LogVerbose(MODULE_ID, "SCRT-100", "Connecting to SimConnect");

                // _signal is the handle the native side sets when messages arrive; a constructor
                // failure lands in the catch below.
                _sc = new SimConnectInterop("HangarControl", IntPtr.Zero, 0, _signal, 0);

                // Only the first unopened handle starts the stuck timer; later attempts keep the
                // original time.
                if (_lastNotOpenSinceUtc == DateTime.MinValue)
                {
                    _lastNotOpenSinceUtc = DateTime.UtcNow;
                }

                // Runs on the receive thread inside ReceiveMessage, so _gate is already held; the
                // lock below just re-enters it.
                _sc.OnRecvOpen += (_, __) =>
                {
                    // Soft Disconnect reset
                    _lastDisconnectTime = DateTime.MinValue;
                    // From now on the watchdog tries on every tick.
                    _hasConnectedOnce = true;

                    // Reset the init-failure counter so the next disconnect
                    // gets its full set of logged attempts.
                    if (_initFailureCount > 0)
                    {
                        _logger ?.LogInfo(
                       MODULE_ID,
                       "SCRT-101",
                       $"SimConnect connection opened (recovered after {_initFailureCount} failures)");
                        // The next outage gets its full set of logged failures again.
                        _initFailureCount = 0;
                        _lastInitFailure = DateTime.MinValue;
                    }
                    else
                    {
                        _logger ?.LogInfo(MODULE_ID, "SCRT-101", "SimConnect connection opened");
                    }

                    lock (_gate)
                    {
                        // Register identity and request it.
                        TryDefineIdentity();
                        // The request comes after the definition, so the answer uses the
                        // just-registered identity layout.
                        TryRequestIdentity();
                        // Subscribes AircraftLoaded and SimStart, which drive identity refreshes,
                        // PMDG resubscribes and flight-start detection.
                        TrySubscribeAircraftLoaded();

                        // Request the loaded aircraft file name once at connect
                        // (a plain SYSTEM read of the AircraftLoaded szString)
                        try
                        {
                            // Asks once for the loaded aircraft file; the answer arrives in
                            // OnRecvSystemState.
                            _sc.RequestSystemState(REQ.AircraftFile, "AircraftLoaded");
                        }
                        catch (Exception ex)
                        {
                            if (_logger is not null)
                            {
                                _logger.LogVerbose(MODULE_ID, "SCRT-405", $"Aircraft file request failed: {ex.Message}");
                            }
                        }

                        // Answers during the aircraft's first seconds may be stale, so the
                        // identity is asked again on a schedule.
                        ScheduleIdentityRefreshAfterLoad();

                        // Subscribed on every open; no frames arrive unless the PMDG data area
                        // exists.
                        TrySubscribePmdgClientData();

                        // Mark connected
                        _reconnecting = false;
                        // Set after all registrations, so senders see the connection as open only
                        // once mappings and subscriptions are in place.
                        _isOpen = true;
                        _lastNotOpenSinceUtc = DateTime.MinValue;

                    }

                    try
                    {

                        // Reading the property creates the reader on the first open.
                        SimVarReader.StartTimer();

                        _logger ?.LogVerbose(MODULE_ID, "SCRT-099", "SimVarReader timer started globally");
                    }
                    catch (Exception ex)
                    {

                        if (_logger is not null)
                        {

                            _logger.LogWarning(MODULE_ID, "SCRT-098", $"Failed to start SimVarReader timer: {ex.Message}");
                        }


                    }

                    List<(string evt, int data)> queued;
                    lock (_gate)
                    {
                        // Copied under the lock and sent outside the handler's lock block, though
                        // still on the receive thread, where InternalSendDirect skips the fence
                        // wait.
                        queued = new List<(string evt, int data)>(_pending);
                        _pending.Clear();
                    }

                    if (queued.Count > 0)
                    {
                        if (_logger is not null)
                        {
                            _logger.LogVerbose(MODULE_ID, "SCRT-102", $"Flushing {queued.Count} queued events");
                        }

                        // Send queued events
                        foreach (var element in queued)
                        {
                            string evt = element.evt;
                            int data = element.data;
                            // Flushed sends are rate limited like new ones, so a burst of one
                            // press is spaced by the press queue.
                            InternalSend(evt, data);
                        }
                    }
                };

                // QUIT / Exception handling
                _sc.OnRecvQuit += (_, __) =>
                {
                    // The gate is never taken here: a Quit arrives on the receive
                    // thread, which already holds it inside ReceiveMessage. Flag it;
                    // the receive loop acts once control is back.
                    _isOpen = false;
                    // _isOpen drops at once so senders start queueing; RxLoop closes the handle
                    // after ReceiveMessage returns.
                    _quitPending = true;
                    _logger ?.LogInfo(MODULE_ID, "SCRT-300", "SimConnect quit signal received");
                };

                _sc.OnRecvException += (_, ex) =>
                {
                    string? simVarCulprit = null;
                    try
                    {
                        // The reader gets the first look, so an exception caused by a SimVar
                        // request can name that variable.
                        _simVarReader?.NoteSimConnectException(ex.dwException, ex.dwSendID, out simVarCulprit);
                    }
                    catch
                    {
                        // Diagnostic correlation only; never interferes with exception handling.
                    }

                    // Counts, names and logs the exception under _gate, which the receive thread
                    // already holds.
                    HandleSimConnectException(
                        ex.dwException,
                        ex.dwSendID,
                        ex.dwIndex,
                        simVarCulprit);
                };

                // Handlers are attached to this handle only; SafeClose disposes the handle with
                // them.
                _sc.OnRecvEvent += OnRecvEvent;
                _sc.OnRecvSimobjectData += OnRecvSimobjectData;
                _sc.OnRecvSimobjectDataBytype += OnRecvSimobjectDataBytype;
                _sc.OnRecvClientData += OnRecvClientData;
                _sc.OnRecvEnumerateInputEvents += OnRecvEnumerateInputEvents;
                _sc.OnRecvSystemState += OnRecvSystemState;
                // AircraftLoaded also arrives here as a filename event, which carries the aircraft
                // file path.
                _sc.OnRecvEventFilename += new SimConnectInterop.RecvEventFilenameEventHandler((_, ev) =>
                {
                    // Arm the SimStart flag on every load-in (a fresh load with MSFS already
                    // running never fires another OnRecvOpen, so this can't depend on a reconnect).
                    if (ev.uEventID == (uint)EID.AircraftLoaded)
                    {
                        // Re-arms flight-start detection on each load-in, because a new aircraft
                        // under a running simulator produces no new open.
                        _flightStartArmed = true;
                        _inputEventHashesStale = true; // new aircraft: re-enumerate input events lazily
                        _logger ?.LogVerbose(MODULE_ID, "SCRT-400", "Aircraft loaded event received");

                        // A blank file name keeps the previous one.
                        if (!string.IsNullOrWhiteSpace(ev.szFileName))
                        {
                            LoadedAircraftFile = ev.szFileName;
                        }


                        // Refresh title/atc_type/atc_model once MSFS has settled
                        ScheduleIdentityRefreshAfterLoad();
                        // Re-subscribe to the PMDG data block after the aircraft has initialised.
                        SchedulePmdgResubscribe();

                        // Aircraft load-in (not only a connection open): the simvar
                        // requests are retried here, since answers given before the
                        // aircraft finished loading are often failures.
                        ScheduleSimVarRetryAfterLoad();
                    }
                });

                // Background thread for the pump
                _rxThread = new Thread(RxLoop) { IsBackground = true, Name = "SimConnectRx" };
                // One background receive thread per handle; it does not keep the process alive.
                _rxThread.Start();

                _logger ?.LogVerbose(MODULE_ID, "SCRT-104", "SimConnect receive thread started");

            }
            catch (Exception ex)
            {
                _initFailureCount++;
                _lastInitFailure = DateTime.UtcNow;

                // The first five failures are logged in full; the sixth logs one suppression
                // notice, and later ones are silent until an open succeeds.
                if (_initFailureCount <= MAX_INIT_FAILURES_TO_LOG)
                {
                    if (_logger is not null)
                    {
                        _logger.LogError(MODULE_ID, "SCRT-E100", $"Failed to initialize SimConnect (attempt #{_initFailureCount})", ex);
                    }
                }
                else if (_initFailureCount == MAX_INIT_FAILURES_TO_LOG + 1)
                {
                    // Log that we've shut up
                    _logger ?.LogWarning(
                   MODULE_ID,
                   "SCRT-W100",
                   $"SimConnect initialization continues to fail. Further errors will not be logged until connection succeeds.");
                }

                // Cleans up a half-made handle and thread; the cooldown then holds off the next
                // attempt.
                SafeClose();
            }
        }
    }

    // Receive/reconnect related code.

    private void RxLoop()
    {
        HcLog.Trace(MODULE_ID, $"[SimConnect-RxLoop] Thread started: {Thread.CurrentThread.ManagedThreadId}");

        var count = 0;
        var lastHeartbeat = DateTime.UtcNow;

        while (true)
        {
            try
            {
                // Wakes on each native signal, and when SafeClose or ForceReconnectInstance set
                // _signal.
                _signal.WaitOne();
            }
            catch
            {
                // Signal was closed or disposed
                break;
            }

            // Returns before touching the handle, so SafeClose can dispose it.
            if (_pleaseClose)
            {
                HcLog.Trace(MODULE_ID, "[SimConnect-RxLoop] _pleaseClose is true, breaking");
                return;
            }

            SimConnectInterop? scLocal;
            lock (_gate)
            {
                scLocal = _sc;
            }

            // No handle yet or already gone: keep waiting.
            if (scLocal is null)
            {
                HcLog.Trace(MODULE_ID, "[SimConnect-RxLoop] scLocal is null, continuing");
                continue;
            }


            try
            {
                count++;

                // Heartbeat
                var elapsed = DateTime.UtcNow - lastHeartbeat;
                // At most one heartbeat every five seconds, and only when messages arrive.
                if (elapsed.TotalSeconds >= 5)
                {
                    HcLog.Trace(MODULE_ID, $"[SimConnect-RxLoop] Heartbeat: {count} messages processed, thread {Thread.CurrentThread.ManagedThreadId}");
                    lastHeartbeat = DateTime.UtcNow;
                }

                lock (_gate)
                {
                    // Re-fetch sc so it is still valid after a possible reconnect
                    var sc = _sc;
                    // Fetched again under the lock, because SafeClose may have replaced or cleared
                    // the handle since the check above.
                    if (sc is null)
                    {
                        continue;
                    }
                    // Every On* handler runs inside this call, on this thread, with _gate held.
                    sc.ReceiveMessage();
                }

                // Carry out a Quit the receive loop delivered: close the stale
                // handle so a reconnect can proceed.
                if (_quitPending)
                {
                    // This thread exits after the close below; a new handle starts its own RxLoop
                    // thread.
                    _quitPending = false;
                    _logger ?.LogInfo(MODULE_ID, "SCRT-309", "QUIT received - closing stale SimConnect handle so reconnect can proceed");
                    // Called from the receive thread itself, so SafeClose skips the join and
                    // disposes immediately; the watchdog reconnects later.
                    SafeClose();
                    break; // the new connection runs its own RxLoop thread
                }
            }
            catch (SEHException seh)
            {
                if (_logger is not null)
                {
                    _logger.LogError(MODULE_ID, "SCRT-E301", $"SEH exception in receive loop: 0x{seh.ErrorCode:X}", seh);
                }
                HcLog.Trace(MODULE_ID, $"[SimConnect] SEH exception in receive loop: 0x{seh.ErrorCode:X}");

                // A native fault ends this connection without the backoff loop; the watchdog
                // restarts it.
                _isOpen = false;
                SafeClose();
                break;
            }
            catch (ObjectDisposedException)
            {
                _logger ?.LogVerbose(MODULE_ID, "SCRT-302", "SimConnect disposed during receive");
                HcLog.Trace(MODULE_ID, "[SimConnect] SimConnect disposed during receive");

                // The handle was disposed under the thread; close the rest and exit.
                _isOpen = false;
                SafeClose();
                break;
            }
            catch (Exception ex)
            {
                var hr = ex.HResult;

                // Connection pipe broken - reconnect
                if (hr == unchecked((int)0xC00000B0) ||  // STATUS_PIPE_DISCONNECTED
                   hr == unchecked((int)0xC0000120) ||  // STATUS_CANCELLED
                   hr == unchecked((int)0x80004005))    // E_FAIL
                {
                    // Pipe disconnected, cancelled or E_FAIL are treated as a lost simulator and
                    // enter the backoff loop below.
                    if (_logger is not null)
                    {
                        _logger.LogWarning(MODULE_ID, "SCRT-W302", $"SimConnect pipe disconnected (HRESULT: 0x{hr:X}), attempting reconnect", ex);
                    }
                    HcLog.Trace(MODULE_ID, "[SimConnect] Pipe disconnected, will reconnect");

                    _isOpen = false;
                    // Set before closing, so the watchdog and EnsureStarted without
                    // ignoreReconnecting stay out while this thread retries.
                    _reconnecting = true;
                    SafeClose();

                    // Increasing delays between reconnect attempts
                    int[] pulseDelays = [5000, 8000, 12000, 20000, 30000];
                    // Attempt n waits 5, 8, 12, 20 and then 30 seconds, and 30 seconds for every
                    // attempt after that.
                    var attempt = 0;
                    var reconnected = false;

                    // Runs until the simulator is back or the loop is cancelled by SafeClose,
                    // Dispose or ForceReconnectInstance.
                    while (!reconnected && !_pleaseClose && !_disposed && !_forceReset)
                    {
                        var delayMs = attempt < pulseDelays.Length ? pulseDelays[attempt] : pulseDelays[^1];

                        _logger ?.LogVerbose(MODULE_ID, "SCRT-305", $"Reconnect attempt #{attempt + 1} in {delayMs}ms");

                        // Wait in smaller chunks so we can break early, forcedReset or pleaseClose becomes true.
                        var elapsed = 0;
                        // Sleeps in chunks of 250 ms so cancellation is noticed within about a
                        // quarter second.
                        while (elapsed < delayMs && !_pleaseClose && !_disposed && !_forceReset)
                        {
                            var chunk = Math.Min(250, delayMs - elapsed);
                            Thread.Sleep(chunk);
                            elapsed += chunk;
                        }

                        if (_pleaseClose || _disposed || _forceReset)
                        {
                            break;
                        }

                        try
                        {
                            if (_logger is not null)
                            {
                                _logger.LogVerbose(MODULE_ID, "SCRT-306", $"Attempting to reconnect SimConnect (attempt #{attempt + 1})");
                            }

                            // Reconnect path: bypass the _reconnecting guard, otherwise
                            // reconnect attempts would never open a new handle.
                            EnsureStarted(ignoreReconnecting: true);

                            // A non-null handle means the constructor succeeded and a new RxLoop
                            // thread is pumping it.
                            SimConnectInterop? scLocalCheck;
                            lock (_gate)
                            {
                                scLocalCheck = _sc;
                            }

                            // The new thread gets 1.5 s to receive the open; a later attempt finds
                            // the handle still there, EnsureStarted returns at once, and the wait
                            // is repeated.
                            if (scLocalCheck is not null)
                            {
                                // Give it some time to actually establish
                                Thread.Sleep(1500);

                                // Verify connection worked
                                lock (_gate)
                                {
                                    scLocalCheck = _sc;
                                }

                                // Only _isOpen, set by OnRecvOpen on the new thread, counts as
                                // reconnected.
                                if (scLocalCheck is not null && _isOpen)
                                {
                                    _logger ?.LogVerbose(MODULE_ID, "SCRT-307", "SimConnect reconnected and stable");
                                    reconnected = true;
                                }
                                else
                                {
                                    _logger ?.LogWarning(
                                   MODULE_ID,
                                   "SCRT-W306",
                                   "SimConnect connection dropped during stabilization, retrying");
                                    attempt++;
                                }
                            }
                            else
                            {
                                // Warnings are limited like init failures: five in full, one
                                // notice, then silence.
                                if (attempt < MAX_INIT_FAILURES_TO_LOG)
                                {
                                    if (_logger is not null)
                                    {
                                        _logger.LogWarning(MODULE_ID, "SCRT-W305", $"Reconnection attempt #{attempt + 1} did not establish a SimConnect session (no handle)");
                                    }
                                }
                                else if (attempt == MAX_INIT_FAILURES_TO_LOG && _logger is not null)
                                {
                                    _logger.LogWarning(MODULE_ID, "SCRT-W305", $"Reconnection attempt #{attempt + 1} failed. Further reconnection warnings will be suppressed until success.");
                                }

                                attempt++;
                            }
                        }
                        catch (Exception ex2)
                        {
                            if (attempt < MAX_INIT_FAILURES_TO_LOG)
                            {
                                if (_logger is not null)
                                {
                                    _logger.LogWarning(MODULE_ID, "SCRT-W305", $"Reconnection attempt #{attempt + 1} failed: {ex2.Message}");
                                }
                            }
                            else if (attempt == MAX_INIT_FAILURES_TO_LOG && _logger is not null)
                            {
                                _logger.LogWarning(MODULE_ID, "SCRT-W305", $"Reconnection attempt #{attempt + 1} failed. Further reconnection warnings will be suppressed until success.");
                            }

                            attempt++;
                        }
                    }

                    // Cleared either way, so the watchdog and ForceReconnectInstance may start
                    // connections again.
                    _reconnecting = false;

                    if (reconnected)
                    {
                        _logger ?.LogVerbose(MODULE_ID, "SCRT-308", "Reconnected - old RxLoop thread exiting, new thread is active");
                        // This thread ends; the new connection's RxLoop thread carries on.
                        break;
                    }
                    else
                    {
                        _logger ?.LogError(MODULE_ID, "SCRT-E305", "Reconnection abandoned (app closing)");
                        break;
                    }
                }
                else
                {
                    if (_logger is not null)
                    {
                        _logger.LogError(
               MODULE_ID,
               "SCRT-E302",
               $"Unexpected error in receive loop: {ex.GetType().Name} (HRESULT: 0x{hr:X})",
               ex);
                    }
                    HcLog.Trace(
           MODULE_ID,
           $"[SimConnect] Unexpected error in receive loop: {ex.GetType().Name}: 0x{hr:X8}");

                    // An unknown error closes the connection without retries here; the watchdog
                    // restarts it.
                    _isOpen = false;
                    SafeClose();
                    break;
                }
            }
        }
    }



    private void SafeClose()
    {
        Thread? rxThreadToJoin = null;
        lock (_gate)
        {
            // Nothing to tear down: the per-connection maps are not cleared in this case.
            if (_rxThread == null && _sc == null)
            {
                // No receive thread and no native connection; keep plain fields only.
                return;
            }

            // Ask the receive loop to stop via the wait-handle signal.
            _pleaseClose = true;
            // Taken under the lock, because the handle's thread may change once the lock is
            // released.
            rxThreadToJoin = _rxThread;

            try
            {
                _signal.Set();
            }
            catch
            {
                // Ignore signalling issues while disposing.
            }
        }

        // Wait briefly for the receive thread to exit so that
        // no further native callbacks run while we dispose _sc.
        if (rxThreadToJoin != null && rxThreadToJoin.IsAlive && rxThreadToJoin != Thread.CurrentThread)
        {
            // Not joined when SafeClose runs on the receive thread itself, or when that thread has
            // already ended.
            try
            {
                // Half a second handles the normal unwind; if the thread is still inside
                // a native call, wait another 2 seconds before moving on to dispose.
                if (!rxThreadToJoin.Join(500))
                {
                    // A thread still inside a native call gets up to 2 more seconds; after that
                    // the handle is disposed regardless.
                    rxThreadToJoin.Join(2000);
                }
            }
            catch
            {
                // If Join fails because the thread has already terminated, move on.
            }
        }

        lock (_gate)
        {
            try
            {
                // Disposed under _gate, so no sender can be using the handle at that moment.
                _sc?.Dispose();
                _logger ?.LogInfo(MODULE_ID, "SCRT-303", "SimConnect connection closed");
            }
            catch (Exception ex)
            {
                _logger ?.LogError(MODULE_ID, "SCRT-E303", "Error disposing SimConnect", ex);
            }

            _sc = null;

            try
            {
                // Request ids belong to the old handle and must not be matched against the new
                // one.
                _simVarReader?.InvalidateForNewConnection();
            }
            catch
            {
                // Best-effort: stale request ids must not survive the sim object.
            }

            _rxThread = null;
            // Cleared so the next connection's RxLoop is not stopped by this teardown's request.
            _pleaseClose = false;
            _isOpen = false;
            _quitPending = false;
            _lastNotOpenSinceUtc = DateTime.MinValue;

            _mapped.Clear();
            // Mappings belong to the old handle, so every name is mapped again from 4096.
            _nextEventId = 4096; // Keep in sync around the 4096 ID space
            _fenceAwaiting = 0;
            // Releases any waiter in WaitForMappingToLand at once.
            _fenceDone.Set();

            _pmdg777EventIds.Clear();
            // PMDG 777 SDK events are mapped again from 8192 too.
            _nextPmdg777EventId = 8192;

            _pending.Clear();
            // Events queued or deferred before this point are discarded; _queuedPresses and
            // _lastEventSentAt stay, and a running press worker keeps draining into a closed
            // connection.
            _deferredSends.Clear();

            // The simulator's events may differ after a reconnect, so names marked bad get another
            // chance.
            _knownBadEvents.Clear();
            try
            {
                HcLVarBridge.NoteSimConnectionClosed();
            }
            catch
            {
            }
            _eventAliases.Clear();

            _exceptionCounts.Clear();
            _exceptionLastLogged.Clear();
            _exceptionCountAtLastLog.Clear();
            _eventPackets.Clear();
            _eventPacketOrder.Clear();
            _exceptionLastEvent.Clear();
            _exceptionCulprits.Clear();

            // Failed A:Var writes are warned about once more on the next connection.
            _avarSetFailWarned.Clear();

            _identityRaisedThisConnection = false;

            _pmdgDefined = false;
            // Both flags cleared, so the next open maps and defines the PMDG data area again.
            _pmdgMapped = false;

            _txFailureStreak = 0;
            _txFailureStreakStart = DateTime.MinValue;

            if (_logger is not null)
            {
                _logger.LogVerbose(MODULE_ID, "SCRT-304", "Cleared event mappings (including PMDG) and failure tracking for reconnection");
            }
        }
    }

    public void Dispose()
    {
        // Set first, so EnsureStarted, the watchdog, the drain task and the schedules stop before
        // the teardown.
        _disposed = true;
        try
        {
            _reconnectWatchdog?.Dispose();
        }
        catch
        {
            // Best-effort shutdown.
        }
        _reconnectWatchdog = null;
        // The singleton stays unusable afterwards: EnsureStarted refuses once _disposed is set.
        SafeClose();
    }

    // -------------- Exception handling ----------------

    private const int EXCEPTION_LOG_THRESHOLD = 10;
    private void HandleSimConnectException(uint exceptionCode,
        uint sendId = 0, uint index = 0, string? simVarCulprit = null)
    {
        // Called on the receive thread, where _gate is already held, so this lock re-enters.
        lock (_gate)
        {
            if (!_exceptionCounts.ContainsKey(exceptionCode))
            {
                _exceptionCounts[exceptionCode] = 0;
                _exceptionLastLogged[exceptionCode] = DateTime.MinValue;
            }

            // Counts per code for this connection; SafeClose clears them.
            _exceptionCounts[exceptionCode]++;
            var count = _exceptionCounts[exceptionCode];
            var lastLogged = _exceptionLastLogged[exceptionCode];
            var now = DateTime.UtcNow;

            // Named culprit for this exception: a SimVar request names itself
            // directly, otherwise the packet id is mapped back to the call site.
            string? culprit = null;
            if (simVarCulprit is not null)
            {
                // A SimVar culprit from the reader takes precedence over the packet lookup.
                culprit = simVarCulprit;
            }
            else if (sendId != 0 && _eventPackets.TryGetValue(sendId, out var ctx))
            {
                culprit = $"{ctx.Action} {ctx.EventName}";

                // Unknown to MSFS: stop re-sending this name until the sim
                // reconnects (its installed events only change then).
                if (exceptionCode == 7 && ctx.Action == "map"
                    && _knownBadEvents.Add(ctx.EventName))
                {
                    // Only a map packet failing with 7 (NAME_UNRECOGNIZED) marks a name bad;
                    // HashSet.Add returns false for repeats, so the warning appears once per name
                    // per connection.
                    _logger ?.LogWarning(MODULE_ID, "SCRT-W302",
                        $"MSFS does not recognise the event '{ctx.EventName}'. "
                        + "HangarControl stopped sending it until the sim reconnects. "
                        + "Check the spelling, or whether this aircraft uses an L: var or B: event instead.");
                }

                // A DUPLICATE_ID (29) says nothing about the PMDG map/define
                // packets; any other failure forces them to be sent again.
                if (exceptionCode != 29)
                {
                    // A define that fails with code 28, for example, clears _pmdgDefined so the
                    // next TrySubscribePmdgClientData sends it again.
                    if (ctx.Action == PmdgMapAction)
                    {
                        _pmdgMapped = false; // force a real re-subscribe next time
                    }
                    else if (ctx.Action == PmdgDefineAction)
                    {
                        _pmdgDefined = false;
                    }
                }
            }
            // Labels without a tracked packet fall back to the packet id, or to "no packet" when
            // the id is 0.
            var culpritLabel = culprit ?? (sendId != 0 ? $"untracked packet {sendId}" : "no packet");
            _exceptionLastEvent[exceptionCode] = culpritLabel;
            if (!_exceptionCulprits.TryGetValue(exceptionCode, out var culprits))
            {
                _exceptionCulprits[exceptionCode] = culprits = new Dictionary<string, int>(StringComparer.Ordinal);
            }
            // Existing labels keep counting even after 64 distinct ones fill the table; new labels
            // are not added.
            if (culprits.TryGetValue(culpritLabel, out var oldCount))
            {
                culprits[culpritLabel] = oldCount + 1;
            }
            else if (culprits.Count < ExceptionCulpritTrackMax)
            {
                culprits[culpritLabel] = 1;
            }

            // Log the first few occurrences individually
            if (count <= EXCEPTION_LOG_THRESHOLD)
            {
                // The first ten per code are logged one by one, with packet, parameter index and
                // culprit.
                var name = GetExceptionName(exceptionCode);
                HcLog.Trace(MODULE_ID, $"[SimConnect] EXCEPTION {exceptionCode} ({name}) #{count}");

                if (_logger is not null)
                {
                    _logger.LogWarning(
               MODULE_ID,
               "SCRT-W300",
               $"SimConnect exception: {exceptionCode} ({name}) - occurrence #{count} "
               + $"(packet {sendId}, parameter {index}"
               + (culprit is not null ? $", {culprit}" : "")
               + ")");
                }

                _exceptionLastLogged[exceptionCode] = now;
                _exceptionCountAtLastLog[exceptionCode] = count;
                // Culprit counts restart after each log line, so a summary covers only what came
                // since.
                culprits.Clear();
                return;
            }

            // Summarise only after the threshold has been crossed, so the initial
            // burst is always logged on its own. The interval is deliberately
            // short, so a slow steady trickle is not merged into one line for
            // the whole session.
            if (now - lastLogged >= EXCEPTION_SUMMARY_INTERVAL)
            {
                // The summary is written by the next exception that arrives after the interval,
                // not by a timer. Example: ten logged by 0 min and 41 more by 1.2 min: the one at
                // 1.2 min logs "41 in the last 1 min, 51 total".
                var name = GetExceptionName(exceptionCode);
                _exceptionCountAtLastLog.TryGetValue(exceptionCode, out var countAtLastLog);
                // Shown as at least one minute and rounded by the F0 format.
                var minutes = Math.Max(1.0, (now - lastLogged).TotalMinutes);

                // Top five culprits by count; the rest are reported only as a number.
                var topCulprits = string.Join(", ", culprits
                    .OrderByDescending(kv => kv.Value)
                    .Take(5)
                    .Select(kv => $"{kv.Key} x{kv.Value}"));
                _logger ?.LogWarning(
               MODULE_ID,
               "SCRT-W301",
               $"SimConnect exception {exceptionCode} ({name}) - "
               + $"{count - countAtLastLog} in the last {minutes:F0} min, {count} total this connection"
               + (topCulprits.Length == 0 ? "" : $" (from: {topCulprits}"
                   + (culprits.Count > 5 ? $" and {culprits.Count - 5} more" : "") + ")"));

                _exceptionLastLogged[exceptionCode] = now;
                _exceptionCountAtLastLog[exceptionCode] = count;

                culprits.Clear();
            }
        }
    }

    /// <summary>
    /// Codes outside 0 to 32 are labelled UNKNOWN.
    /// </summary>
    private string GetExceptionName(uint code) => code switch
    {
        0 => "NONE",
        1 => "ERROR",
        2 => "SIZE_MISMATCH",
        3 => "UNRECOGNIZED_ID",
        4 => "UNOPENED",
        5 => "VERSION_MISMATCH",
        6 => "TOO_MANY_GROUPS",
        7 => "NAME_UNRECOGNIZED",
        8 => "TOO_MANY_EVENT_NAMES",
        9 => "EVENT_ID_DUPLICATE",
        10 => "TOO_MANY_MAPS",
        11 => "TOO_MANY_OBJECTS",
        12 => "TOO_MANY_REQUESTS",
        13 => "WEATHER_INVALID_PORT",
        14 => "WEATHER_INVALID_METAR",
        15 => "WEATHER_UNABLE_TO_GET_OBSERVATION",
        16 => "WEATHER_UNABLE_TO_CREATE_STATION",
        17 => "WEATHER_UNABLE_TO_REMOVE_STATION",
        18 => "INVALID_DATA_TYPE",
        19 => "INVALID_DATA_SIZE",
        20 => "DATA_ERROR",
        21 => "INVALID_ARRAY",
        22 => "CREATE_OBJECT_FAILED",
        23 => "LOAD_FLIGHTPLAN_FAILED",
        24 => "OPERATION_INVALID_FOR_OBJECT_TYPE",
        25 => "ILLEGAL_OPERATION",
        26 => "ALREADY_SUBSCRIBED",
        27 => "INVALID_ENUM",
        28 => "DEFINITION_ERROR",
        29 => "DUPLICATE_ID",
        30 => "DATUM_ID",
        31 => "OUT_OF_BOUNDS",
        32 => "ALREADY_CREATED",
        _ => "UNKNOWN"
    };

    // -------------- Identity & data subscription ----------------

    private void TryDefineIdentity()
    {
        try
        {
            // Datum ids 0 to 3 and the string sizes 256, 64, 64 and 32 match the field order and
            // SizeConst values of IdentityStruct, which RegisterDataDefineStruct tells the wrapper
            // to unpack into.
            _sc.AddToDataDefinition(DEF.Identity, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0f, 0);
            TrackEventPacket(_sc, "identity define", "TITLE");
            _sc.AddToDataDefinition(DEF.Identity, "ATC TYPE", null, SIMCONNECT_DATATYPE.STRING64, 0f, 1);
            TrackEventPacket(_sc, "identity define", "ATC TYPE");
            _sc.AddToDataDefinition(DEF.Identity, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING64, 0f, 2);
            TrackEventPacket(_sc, "identity define", "ATC MODEL");
            _sc.AddToDataDefinition(DEF.Identity, "CATEGORY", null, SIMCONNECT_DATATYPE.STRING32, 0f, 3);
            TrackEventPacket(_sc, "identity define", "CATEGORY");
            _sc.RegisterDataDefineStruct<IdentityStruct>(DEF.Identity);
            _logger ?.LogVerbose(MODULE_ID, "SCRT-401", "Aircraft identity data definition registered");
        }
        catch (Exception ex)
        {
            // On failure no identity can be read this connection; the requests below then fail too
            // and are logged.
            _logger ?.LogError(MODULE_ID, "SCRT-E400", "Failed to define aircraft identity", ex);
        }
    }

    private void TryRequestIdentity(bool fromRefresh = false)
    {
        try
        {
            // A one-time request for the user aircraft; the refresh request id lets
            // OnRecvSimobjectData suppress identical answers.
            _sc.RequestDataOnSimObject(
                fromRefresh ? REQ.IdentityRefresh : REQ.Identity,
                DEF.Identity,
                SimConnectInterop.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.ONCE,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0, 0, 0);
            TrackEventPacket(_sc, "identity read", "user aircraft");
        }
        catch (Exception ex)
        {
            _logger ?.LogError(MODULE_ID, "SCRT-E401", "Failed to request aircraft identity", ex);
        }
    }

    // Re-requests the identity a few times after a load-in, until the title
    // differs from the one known before the load or a newer schedule takes over.
    private void ScheduleIdentityRefreshAfterLoad()
    {
        // The title known before the load; the schedule stops once an answer shows a different
        // one.
        var baseline = LastIdentity?.Title ?? "";
        var mySeq = Interlocked.Increment(ref _identityRefreshSeq);
        // Requests fire at about 0.25, 1.25, 3.25, 6.75, 11.75 and 19.75 seconds after the call.
        int[] delaysMs = [250, 1000, 2000, 3500, 5000, 8000];
        _ = Task.Run(async () =>
        {
            foreach (var delay in delaysMs)
            {
                await Task.Delay(delay).ConfigureAwait(false);
                // A newer schedule has started, so this one stops.
                if (Volatile.Read(ref _identityRefreshSeq) != mySeq)
                {
                    return;
                }
                if (!_isOpen || _sc is null)
                {
                    return;
                }

                ExecuteUnderLock(_ => TryRequestIdentity(true));

                // This reads the answer to an earlier request, because the one just issued is
                // answered later on the receive thread.
                var title = LastIdentity?.Title ?? "";
                if (!string.IsNullOrWhiteSpace(title) && !string.Equals(title, baseline, StringComparison.Ordinal))
                {
                    return;
                }
            }
        });
    }

    // Retries the SimVar requests once the loaded aircraft has settled.
    private void ScheduleSimVarRetryAfterLoad()
    {
        // Only the newest retry runs, ten seconds after the last load-in.
        var mySeq = Interlocked.Increment(ref _simVarRetrySeq);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(10000).ConfigureAwait(false);
                if (mySeq != Volatile.Read(ref _simVarRetrySeq) || _disposed)
                {
                    return;
                }
                _simVarReader?.RetryAfterAircraftLoad();
            }
            catch
            {
                // Best-effort.
            }
        });
    }

    private void TrySubscribeAircraftLoaded()
    {
        try
        {
            // The AircraftLoaded answer comes back through the filename callback set up in
            // EnsureStarted.
            _sc.SubscribeToSystemEvent(EID.AircraftLoaded, "AircraftLoaded");
            TrackEventPacket(_sc, "subscribe", "AircraftLoaded");
            _logger ?.LogVerbose(MODULE_ID, "SCRT-402", "Subscribed to AircraftLoaded event");
        }
        catch (Exception ex)
        {
            _logger ?.LogError(MODULE_ID, "SCRT-E402", "Failed to subscribe to AircraftLoaded", ex);
        }

        try
        {
            // EID.SimStart is the client id OnRecvEvent checks for.
            _sc.SubscribeToSystemEvent(EID.SimStart, "SimStart");
            TrackEventPacket(_sc, "subscribe", "SimStart");
        }
        catch (Exception ex)
        {
            _logger ?.LogError(MODULE_ID, "SCRT-E404", "Failed to subscribe to SimStart", ex);
        }
    }

    private void TrySubscribePmdgClientData()
    {
        if (_sc is null)
        {
            return;
        }

        try
        {
            HcLog.Trace(MODULE_ID, $"[PMDG SDK] subscribe attempt: mapped={_pmdgMapped} defined={_pmdgDefined} size={PMDG_DATA_SIZE}");

            // Mapping and definition are sent once per connection; the flags stop repeats, and
            // HandleSimConnectException clears them when these packets fail.
            if (!_pmdgMapped)
            {
                _sc.MapClientDataNameToID("PMDG_NG3_Data", CDID.PmdgNg3);
                TrackEventPacket(_sc, PmdgMapAction, "PMDG_NG3_Data");
                _pmdgMapped = true;
            }

            if (!_pmdgDefined)
            {
                _sc.AddToClientDataDefinition(DEF.Pmdg737, 0, PMDG_DATA_SIZE, 0f, 0);
                TrackEventPacket(_sc, PmdgDefineAction, "PMDG_NG3_Data");
                _pmdgDefined = true;
                try
                {
                    // Tells the wrapper to return the ClientData payload as Pmdg737RawData; a
                    // failure here is only traced.
                    _sc.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, Pmdg737RawData>(DEF.Pmdg737);
                }
                catch (Exception ex)
                {
                    HcLog.Trace(MODULE_ID, $"[PMDG SDK] RegisterStruct: {ex.Message}");
                }
            }

            // The request is re-sent on each call and asks only for changed data, delivered when
            // the block is written.
            _sc.RequestClientData(
                CDID.PmdgNg3,
                REQ.Pmdg737,
                DEF.Pmdg737,
                SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET,
                SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED,
                0, 0, 0);
            TrackEventPacket(_sc, "pmdg request", "PMDG_NG3_Data");

            // The holder exists once any subscribe has been issued, before the first frame.
            PmdgClientData ??= new Pmdg737ClientData();

            HcLog.Trace(MODULE_ID, "[PMDG SDK] subscribe issued OK (map failures arrive later as an exception message)");
            _logger ?.LogVerbose(MODULE_ID, "SCRT-500", $"PMDG 737 SDK ClientData subscribe issued (size {PMDG_DATA_SIZE})");
        }
        catch (Exception ex)
        {
            HcLog.Trace(MODULE_ID, $"[PMDG SDK] subscribe THREW: {ex.Message}");
            _logger ?.LogWarning(MODULE_ID, "SCRT-E500", $"PMDG 737 SDK ClientData subscribe failed: {ex.Message}");
        }
    }

    // Re-issues the PMDG subscription a few times after a load-in, until the
    // first data packet arrives or a newer schedule takes over.
    private void SchedulePmdgResubscribe()
    {
        var mySeq = Interlocked.Increment(ref _pmdgResubscribeSeq);
        // Attempts about 0.5, 2.5, 6.5, 13.5, 24.5, 40.5 and 65.5 seconds after a load-in.
        int[] delaysMs = [500, 2000, 4000, 7000, 11000, 16000, 25000];
        _ = Task.Run(async () =>
        {
            foreach (var delay in delaysMs)
            {
                await Task.Delay(delay).ConfigureAwait(false);
                if (Volatile.Read(ref _pmdgResubscribeSeq) != mySeq)
                {
                    return;
                }
                if (_disposed || !_isOpen || _sc is null)
                {
                    return;
                }
                // _pmdgPacketCount is never reset, so once any frame has arrived in this process
                // the loop stops at its first check and the subscription made in OnRecvOpen stands
                // alone.
                if (Interlocked.Read(ref _pmdgPacketCount) > 0)
                {
                    return;
                }

                // Runs under _gate on an open connection, like the connect-time subscription.
                ExecuteUnderLock(_ => TrySubscribePmdgClientData());
            }
        });
    }

    private unsafe void OnRecvClientData(SimConnectInterop sender, SIMCONNECT_RECV_CLIENT_DATA data)
    {
        // Only the PMDG request with a payload is handled here.
        if (data.dwRequestID != (uint)REQ.Pmdg737 || data.dwData is null || data.dwData.Length == 0)
        {
            return;
        }

        try
        {
            // RegisterStruct in TrySubscribePmdgClientData makes the payload arrive as this
            // struct; any other type is ignored.
            if (data.dwData[0] is Pmdg737RawData raw)
            {
                PmdgClientData ??= new Pmdg737ClientData();
                var client = PmdgClientData;

                byte* p = raw.Data;
                // Two-byte course values for captain and first officer lie next to each other, at
                // 416 and 418.
                var courseCaptain = *(ushort*)(p + PMDG_MCP_COURSE_OFFSET);
                var courseFo = *(ushort*)(p + PMDG_MCP_COURSE_OFFSET + 2);
                var iasMach = *(float*)(p + PMDG_MCP_IASMACH_OFFSET);
                var heading = *(ushort*)(p + PMDG_MCP_HEADING_OFFSET);
                var altitude = *(ushort*)(p + PMDG_MCP_ALTITUDE_OFFSET);
                // Vertical speed is read signed; the other MCP values are unsigned or float.
                var vertSpeed = *(short*)(p + PMDG_MCP_VERTSPEED_OFFSET);

                client.CourseCaptain = courseCaptain;
                client.CourseFo = courseFo;
                client.McpIas = iasMach;
                client.McpHeading = heading;
                client.McpAltitude = altitude;
                client.McpVSpeed = vertSpeed;

                // Each flag pair is one byte for the captain at the offset and one for the first
                // officer right after it; any non-zero byte is true.
                client.AnnunFdCaptain = p[PMDG_MCP_ANNUN_FD_OFFSET] != 0;
                client.AnnunFdFo = p[PMDG_MCP_ANNUN_FD_OFFSET + 1] != 0;
                client.CduAnnunExecCaptain = p[PMDG_CDU_ANNUN_EXEC_OFFSET] != 0;
                client.CduAnnunExecFo = p[PMDG_CDU_ANNUN_EXEC_OFFSET + 1] != 0;
                client.CduAnnunCallCaptain = p[PMDG_CDU_ANNUN_CALL_OFFSET] != 0;
                client.CduAnnunCallFo = p[PMDG_CDU_ANNUN_CALL_OFFSET + 1] != 0;
                client.CduAnnunFailCaptain = p[PMDG_CDU_ANNUN_FAIL_OFFSET] != 0;
                client.CduAnnunFailFo = p[PMDG_CDU_ANNUN_FAIL_OFFSET + 1] != 0;
                client.CduAnnunMsgCaptain = p[PMDG_CDU_ANNUN_MSG_OFFSET] != 0;
                client.CduAnnunMsgFo = p[PMDG_CDU_ANNUN_MSG_OFFSET + 1] != 0;
                client.CduAnnunOfstCaptain = p[PMDG_CDU_ANNUN_OFST_OFFSET] != 0;
                client.CduAnnunOfstFo = p[PMDG_CDU_ANNUN_OFST_OFFSET + 1] != 0;
                client.CduBrtKnobCaptain = p[PMDG_CDU_BRTKNOB_OFFSET];
                client.CduBrtKnobFo = p[PMDG_CDU_BRTKNOB_OFFSET + 1];

                // Keep a copy of the whole frame for name-based reads
                var copy = new byte[PMDG_DATA_SIZE];
                // The whole 916-byte frame is copied out of native memory while still on the
                // receive thread.
                Marshal.Copy((IntPtr)p, copy, 0, PMDG_DATA_SIZE);
                // A new array for each frame, so readers of _pmdgRaw always see one complete
                // frame.
                _pmdgRaw = copy;

                // Only the very first frame in the process is logged.
                if (Interlocked.Increment(ref _pmdgPacketCount) == 1)
                {
                    _logger ?.LogWarning(
                        MODULE_ID,
                        "SCRT-501",
                        $"PMDG 737 data broadcast received. EXEC L/R={client.CduAnnunExecCaptain}/{client.CduAnnunExecFo} "
                        + $"HDG={client.McpHeading} ALT={client.McpAltitude}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger ?.LogError(MODULE_ID, "SCRT-E501", "Error parsing PMDG ClientData", ex);
        }
    }

    /// <summary>
    /// Data definition ids; OnRecvSimobjectData passes anything other than Identity to
    /// SimVarReader.
    /// </summary>
    private enum DEF : uint
    {
        Identity = 1,
        Pmdg737 = 2
    }

    /// <summary>
    /// Pack = 1 with fixed string sizes matches the four STRING definitions added in
    /// TryDefineIdentity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct IdentityStruct
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string AtcType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string AtcModel;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Category;
    }

    /// <summary>
    /// LiveryName is always empty as produced here.
    /// </summary>
    public sealed class AircraftIdentity
    {
        public string Category { get; init; } = "";
        public string AtcType { get; init; } = "";
        public string AtcModel { get; init; } = "";
        public string Title { get; init; } = "";
        public string LiveryName { get; init; } = "";
    }

    // Raw PMDG 737 SDK data block
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private unsafe struct Pmdg737RawData
    {
        /// <summary>
        /// Fixed buffer of PMDG_DATA_SIZE bytes, the size requested by AddToClientDataDefinition.
        /// </summary>
        public fixed byte Data[PMDG_DATA_SIZE];
    }

    /// <summary>
    /// Its properties are set one by one on the receive thread as each frame arrives.
    /// </summary>
    public sealed class Pmdg737ClientData
    {
        public double McpIas { get; internal set; }
        public double McpHeading { get; internal set; }
        public double McpAltitude { get; internal set; }
        public double McpVSpeed { get; internal set; }
        public double CourseCaptain { get; internal set; }
        public double CourseFo { get; internal set; }
        public bool AnnunFdCaptain { get; internal set; }
        public bool AnnunFdFo { get; internal set; }
        public bool CduAnnunExecCaptain { get; internal set; }
        public bool CduAnnunExecFo { get; internal set; }
        public bool CduAnnunCallCaptain { get; internal set; }
        public bool CduAnnunCallFo { get; internal set; }
        public bool CduAnnunFailCaptain { get; internal set; }
        public bool CduAnnunFailFo { get; internal set; }
        public bool CduAnnunMsgCaptain { get; internal set; }
        public bool CduAnnunMsgFo { get; internal set; }
        public bool CduAnnunOfstCaptain { get; internal set; }
        public bool CduAnnunOfstFo { get; internal set; }
        public double CduBrtKnobCaptain { get; internal set; }
        public double CduBrtKnobFo { get; internal set; }
    }

    /// <summary>
    /// Request ids; fence ids start at FenceBase, far above these.
    /// </summary>
    private enum REQ : uint
    {
        Identity = 1,
        Pmdg737 = 2,
        EnumerateInputEvents = 3,
        IdentityRefresh = 4,
        AircraftFile = 5   // szString = current aircraft .PTP etc. file
    }
    private enum CDID : uint
    {
        PmdgNg3 = 0x4E473331 // PMDG 737 SDK client data ID
    }

    /// <summary>
    /// Byte offsets into the 916-byte frame read by OnRecvClientData.
    /// </summary>
    private const int PMDG_MCP_COURSE_OFFSET = 416;
    private const int PMDG_MCP_IASMACH_OFFSET = 420;
    private const int PMDG_MCP_HEADING_OFFSET = 428;
    private const int PMDG_MCP_ALTITUDE_OFFSET = 430;
    private const int PMDG_MCP_VERTSPEED_OFFSET = 432;
    private const int PMDG_MCP_ANNUN_FD_OFFSET = 440;
    private const int PMDG_CDU_ANNUN_EXEC_OFFSET = 543;
    private const int PMDG_CDU_ANNUN_CALL_OFFSET = 545;
    private const int PMDG_CDU_ANNUN_FAIL_OFFSET = 547;
    private const int PMDG_CDU_ANNUN_MSG_OFFSET = 549;
    private const int PMDG_CDU_ANNUN_OFST_OFFSET = 551;
    private const int PMDG_CDU_BRTKNOB_OFFSET = 553;
    private const int PMDG_DATA_SIZE = 916;

    /// <summary>
    /// Client event ids for system-event subscriptions; mapped events start at 4096, so they do not
    /// collide with AircraftLoaded.
    /// </summary>
    private enum EID : uint
    {
        AircraftLoaded = 1,
        SimStart = 1397312851   // client event id used for the SimStart subscription
    }

    private enum GID : uint
    {
        Main = 1
    }

    private void OnRecvSimobjectData(SimConnectInterop sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        // Any other definition belongs to SimVarReader.
        if (data.dwDefineID != (uint)DEF.Identity)
        {
            // Not our identity definition; let SimVarReader handle it
            try
            {
                _simVarReader?.ProcessSimObjectData(data);
            }
            catch (Exception ex)
            {
                _logger ?.LogError(MODULE_ID, "SCRT-E404", "Error in SimVarReader processing", ex);
            }
            return;
        }

        try
        {
            // An empty answer is only logged; LastIdentity stays as it was.
            if (data.dwData is null || data.dwData.Length == 0)
            {
                _logger ?.LogWarning(MODULE_ID, "SCRT-W404", "Empty aircraft identity data received");
                return;
            }

            if (data.dwData[0] is IdentityStruct s)
            {
                var id = new AircraftIdentity
                {
                    Title = s.Title ?? "",
                    AtcType = s.AtcType ?? "",
                    AtcModel = s.AtcModel ?? "",
                    Category = s.Category ?? "",
                    LiveryName = "" // derived downstream from title
                };

                // MSFS may deliver the very same identity again a moment after the
                // first packet. Identical repeats of a refresh inside the
                // aircraft-load window are not news.
                var previous = LastIdentity;
                // A repeat needs all of these: a refresh request, an identity already raised on
                // this connection, less than 30 s since then, and the same four fields. Example: a
                // refresh answered 2 s after the first identity with the same fields is
                // suppressed; an explicit request, or one 31 s later, raises again.
                var repeat = data.dwRequestID == (uint)REQ.IdentityRefresh
                    && _identityRaisedThisConnection
                    && Environment.TickCount64 - _identityRaisedTick < IdentityRepeatWindowMs
                    && previous is not null
                    && string.Equals(previous.Title, id.Title, StringComparison.Ordinal)
                    && string.Equals(previous.AtcType, id.AtcType, StringComparison.Ordinal)
                    && string.Equals(previous.AtcModel, id.AtcModel, StringComparison.Ordinal)
                    && string.Equals(previous.Category, id.Category, StringComparison.Ordinal);

                // Updated before the repeat check returns, so readers always see the newest
                // answer.
                LastIdentity = id; // always the newest copy of what MSFS says
                if (repeat)
                {
                    _logger ?.LogVerbose(MODULE_ID, "SCRT-404B", $"Aircraft identity unchanged after load: {id.Title}");
                    return;
                }
                _identityRaisedThisConnection = true;
                // The 30-second window counts from the last identity actually raised.
                _identityRaisedTick = Environment.TickCount64;

                _logger ?.LogInfo(MODULE_ID, "SCRT-404", $"Aircraft identity received: {id.Title}");
                // Queued for the drain task, so subscribers never run on the receive thread.
                RaiseAircraftIdentity(id);
            }
            else
            {
                _logger ?.LogWarning(MODULE_ID, "SCRT-W405", $"Identity data type mismatch - got {(data.dwData[0]?.GetType().Name ?? "null")}");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(
MODULE_ID,
"SCRT-E403",
"Error processing aircraft identity",
ex);
        }
    }

    private void OnRecvSimobjectDataBytype(SimConnectInterop sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        try
        {
            _simVarReader?.ProcessSimObjectDataBytype(data);
        }
        catch (Exception ex)
        {
            _logger ?.LogError(MODULE_ID, "SCRT-E405",
                "Error in SimVarReader BYTYPE processing", ex);
        }
    }

    // Trims and the parking brake are sent as events; other A:Vars are
    // written directly through the SimVarReader.
    private void MapAndSendAVarSet(string avarName, double value)
    {
        // A: and the unit after the comma are removed and the rest is upper-cased: "A:ELEVATOR
        // TRIM POSITION, radians" becomes "ELEVATOR TRIM POSITION".
        var aName = avarName.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
            ? avarName[2..]
            : avarName;
        aName = aName.Split(',')[0].Trim().ToUpperInvariant();

        // Trims: convert normalized -1..1 to -16383..16383.
        if (aName.Contains("ELEVATOR") && aName.Contains("TRIM"))
        {
            // Normalized -1..1 becomes event data: 0.5 gives 8191. SendEvent does not clamp, so
            // 1.5 gives 24574.
            var axisVal = (int)(value * 16383);
            SendEvent("AXIS_ELEV_TRIM_SET", axisVal);
            return;
        }

        if (aName.Contains("AILERON") && aName.Contains("TRIM"))
        {
            var axisVal = (int)(value * 16383);
            SendEvent("AILERON_TRIM_SET", axisVal);
            return;
        }

        if (aName.Contains("RUDDER") && aName.Contains("TRIM"))
        {
            var axisVal = (int)(value * 16383);
            SendEvent("RUDDER_TRIM_SET", axisVal);
            return;
        }

        if (aName.Contains("BRAKE") && aName.Contains("PARKING"))
        {
            // Values of 0.5 or more set the parking brake, anything less releases it.
            SendEvent("PARKING_BRAKE_SET", value >= 0.5 ? 1 : 0);
            return;
        }

        // General A:Variable numeric setting through the SimVarReader
        if (_simVarReader is not null && _simVarReader.WriteSimVar(aName, value))
        {
            // Any other A:Var is written directly if SimVarReader exists and accepts it.
            _logger ?.LogVerbose(MODULE_ID, "SCRT-210", $"A:Var SET via SetDataOnSimObject: {aName} = {value}");
            return;
        }

        // Warn at most once per variable, so a repeating failing write
        // does not flood the log.
        if (_avarSetFailWarned.Count < 256 && _avarSetFailWarned.TryAdd(aName, 0))
        {
            // A failing variable is warned about once per connection; past 256 names, further
            // failures are not logged.
            _logger ?.LogWarning(
 MODULE_ID,
 "SCRT-W205",
$"A:Var SET failed for: {aName}"
+ " (further failures for it are not logged)");
        }
    }

    // Reads the current A:Var value and writes it back incremented or
    // decremented by the step, within the optional bounds.
    private void MapAndSendAVarIncDec(string avarName, double step, bool isIncrement,
        bool hasMinBound = false, double minBound = 0.0, bool hasMaxBound = false, double maxBound = 0.0)
    {
        // Name normalised as in MapAndSendAVarSet.
        var aName = avarName.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
            ? avarName[2..]
            : avarName;
        aName = aName.Split(',')[0].Trim().ToUpperInvariant();

        // Determine unit type for read/write matching
        string unitType = "number";
        // Read and write use the catalog's unit for the name, or "number" when it is not listed.
        foreach (var sv in SimVarCatalog.GetAll())
        {
            if (sv.Name.Equals(aName, StringComparison.OrdinalIgnoreCase))
            {
                unitType = sv.Units;
                break;
            }
        }

        // Subscribe if current value is unknown
        if (_simVarReader is not null && !_simVarReader.TryGetValue(aName, unitType, out _))
        {
            // The subscribe is not awaited, so the read just below can still miss; this press then
            // only logs a warning, and later presses find the value.
            _simVarReader.SubscribeAsync(aName, unitType);
        }

        // Read current value
        if (_simVarReader is not null && _simVarReader.TryGetValue(aName, unitType, out var current))
        {
            // Example: current 5, step 2, increment, max bound 6 gives 7, clamped to 6.
            var newVal = isIncrement ? current + step : current - step;
            if (hasMinBound && newVal < minBound)
            {
                newVal = minBound;
            }

            if (hasMaxBound && newVal > maxBound)
            {
                newVal = maxBound;
            }

            if (_simVarReader.WriteSimVar(aName, newVal, unitType))
            {
                _logger ?.LogVerbose(MODULE_ID, "SCRT-212", $"A:Var {(isIncrement ? "INC" : "DEC")} via SetDataOnSimObject: {aName} {current} -> {newVal}");
                return;
            }
            else if (_logger is not null)
            {
                _logger.LogWarning(MODULE_ID, "SCRT-W206", $"A:Var INC/DEC write failed for: {aName}");
            }
        }
        else if (_logger is not null)
        {
            _logger.LogWarning(MODULE_ID, "SCRT-W206", $"A:Var INC/DEC failed for: {aName} (no current value available — is the variable being monitored?)");
        }
    }

    // Sends a B:Event value through the bridge, without the optional B: prefix.
    internal static Task<bool> TriggerBEventFireAndForget(string name, double value)
    {
        // Null becomes empty, and B: is removed with surrounding spaces.
        var clean = (name ?? string.Empty).Trim();
        if (clean.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
        {
            clean = clean.Substring(2).Trim();
        }
        // Returns the bridge task, which some callers do await.
        return BridgeService.TriggerBEventWithParamsAsync(clean, value);
    }

    // Resolves the read and write names of a B:Event, both with the B: prefix.
    internal static (string readName, string writeName) ResolveBEventNamesInner(string name)
    {
        var (read, write) = HcLVarBridge.BEventReadWrite(name);
        // Both names get the B: prefix back, which the B: toggle path relies on when it checks for
        // _Toggle.
        return ("B:" + read, "B:" + write);
    }
}
