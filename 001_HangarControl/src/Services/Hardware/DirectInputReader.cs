/*
 * Reads one DirectInput game controller, chosen by its instance GUID, and turns it into snapshots
 * of axes, buttons and POV hats plus per-button press counts. TryOpen must succeed first. It
 * acquires the device with a time limit, works out the button, POV and axis layout from the device
 * library when an entry is found, otherwise from the driver's own enumeration, sizes every buffer
 * and then starts a background pump thread. The pump drains DirectInput's event buffer, counting
 * press edges and queuing short presses. Poll() folds those queued presses into the current state,
 * and ConsumeButtonBursts hands the counts out and resets them. All calls on the joystick go
 * through _jsLock, and two static maps shared by every reader remember devices whose Acquire hung,
 * so later opens skip them until that call returns.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SharpDX.DirectInput;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.Input;

namespace HangarControl.Services.Hardware
{
    /// <summary>
    /// Owns one device handle from TryOpen until Dispose; the DirectInput object it was opened
    /// through is created with the reader and disposed only in Dispose.
    /// </summary>
    public sealed class DirectInputReader : IDisposable
    {
        private readonly DirectInput _di = new();
        private Joystick? _js;
        /// <summary>
        /// Guards the _js reference and each call made on it, so the pump thread and Poll never
        /// drive the device at the same time.
        /// </summary>
        private readonly object _jsLock = new();
        private readonly Guid _instanceId;

        /// <summary>
        /// Integer tick-to-millisecond factor for Stopwatch timestamps; with a 10,000,000 Hz
        /// Stopwatch it is 10,000 ticks per millisecond.
        /// </summary>
        private static readonly long TicksPerMs = Stopwatch.Frequency / 1000;

        private HardwareId? _hardwareId;
        private DeviceLibraryEntry? _libraryEntry;
        private DeviceCapabilitySignature? _capabilitySignature;

        /// <summary>
        /// SourceIndex is the position in the snapshot's axes array: 0 to 5 for X, Y, Z, Rx, Ry and
        /// Rz, 6 onward for sliders in the order they were labelled, then LT and RT for XInput
        /// pads.
        /// </summary>
        public sealed record AxisDescriptor(string Label, int SourceIndex, bool IsSlider);
        public List<AxisDescriptor> AxesOrder { get; } = new();

        /// <summary>
        /// Filled by NormalizeAxisRanges, one entry per axis in GetObjects order; BuildAxesOrder
        /// later re-keys them by SourceIndex using the same enumeration position.
        /// </summary>
        private readonly List<(int min, int max)> _nativeRangesEnumOrder = new();
        private readonly List<(int min, int max)> _effectiveRangesEnumOrder = new();

        /// <summary>
        /// Native is the range the driver first reported; effective is the range read back after
        /// trying to force 0..65535, which is what the snapshot values actually span.
        /// </summary>
        private readonly Dictionary<int, (int min, int max)> _nativeAxisRanges = new();
        private readonly Dictionary<int, (int min, int max)> _effectiveAxisRanges = new();

        public IReadOnlyDictionary<int, (int Min, int Max)> NativeAxisRanges => _nativeAxisRanges;
        public IReadOnlyDictionary<int, (int Min, int Max)> EffectiveAxisRanges => _effectiveAxisRanges;

        public int ButtonCount { get; private set; }
        public int PovCount { get; private set; }

        public HardwareId? HardwareId => _hardwareId;
        public string DeviceName => _deviceName;
        public string InterfacePath => _interfacePath;
        public DeviceCapabilitySignature? CapabilitySignature => _capabilitySignature;

        /// <summary>
        /// Reused on every Poll to hold the button indexes the pump flashed since the previous
        /// Poll.
        /// </summary>
        private readonly List<int> _bufferedPresses = new(capacity: 8);
        /// <summary>
        /// Filled by the pump thread and drained by Poll, both under _flashLock; one entry is added
        /// per press event, so a button pressed twice appears twice.
        /// </summary>
        private readonly List<int> _pendingFlash = new(capacity: 8);
        private readonly object _flashLock = new();

        private int[] _axesBuf = Array.Empty<int>();
        private bool _isXInput;
        private int _xinputSlot = -1;
        private int _xinputLtIndex = -1;
        private int _xinputRtIndex = -1;
        /// <summary>
        /// Timestamp before which a failed XInput read may not try to resolve the slot again, which
        /// spaces slot lookups at least XInputRetryMs apart.
        /// </summary>
        private long _xinputRetryAfterTicks;
        private const int XInputRetryMs = 1000;

        private bool[] _buttonsBuf = Array.Empty<bool>();
        private int[] _povsBuf = Array.Empty<int>();
        /// <summary>
        /// Press edges counted per button since the last ConsumeButtonBursts, changed only through
        /// Interlocked because the pump and the consumer run on different threads.
        /// </summary>
        private int[] _pulseCounts = Array.Empty<int>();
        /// <summary>
        /// Button state the pump saw on its previous pass, used for edge detection when the event
        /// buffer returned nothing.
        /// </summary>
        private bool[] _prevInstantButtons = Array.Empty<bool>();

        /// <summary>
        /// Timestamp at which each button was first seen down, 0 while it is up.
        /// </summary>
        private long[] _downTicks = Array.Empty<long>();
        /// <summary>
        /// Set when a button has stayed down longer than GhostHoldMs; such buttons have their
        /// flashed presses and burst counts suppressed.
        /// </summary>
        private bool[] _suspectHeld = Array.Empty<bool>();
        private const int GhostHoldMs = 150;

        /// <summary>
        /// Marks buttons that were already down when the device opened; their presses are not
        /// counted until one release has been seen.
        /// </summary>
        private bool[] _blockUntilUp = Array.Empty<bool>();

        private Thread? _pumpThread;
        private volatile bool _pumpRun;
        /// <summary>
        /// Set when Acquire did not return in time; SafeClose then drops the handle without
        /// touching it, and the late continuation in TryOpen releases it instead.
        /// </summary>
        private volatile bool _acquireTimedOut;

        private string _deviceName = "";
        private string _interfacePath = "";

        /// <summary>
        /// Shared by every reader: instance GUIDs whose Acquire is still hung, with the time it
        /// hung. TryOpen refuses those devices until the hung call comes back.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, DateTime> s_stuckAcquires = new();
        /// <summary>
        /// Last time a skipped open was logged for each stuck device, so a page that retries often
        /// logs at most once per StuckSkipLogInterval.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, DateTime> s_stuckSkipLogged = new();
        private static readonly TimeSpan StuckSkipLogInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// When non-zero, Poll returns null until this timestamp passes; it is set for
        /// PollRetryBackoffMs after a failed reacquire.
        /// </summary>
        private long _pollRetryAfterTicks;
        private const int PollRetryBackoffMs = 50;

        private const int SlowReadMs = 50;
        private readonly object _slowReadLock = new();
        private int _slowReadCount;
        private long _slowReadMaxMs;
        private string _slowReadMaxWhere = "";
        private DateTime _slowReadLastLogUtc = DateTime.MinValue;
        private static readonly TimeSpan SlowReadLogInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Times one device read and aggregates slow ones under _slowReadLock, reporting at most
        /// once per SlowReadLogInterval. The first slow read logs at once because the last-log time
        /// starts at MinValue. For example, reads of 60 ms and 80 ms within the next minute are
        /// only counted, then reported together as 2 reads, slowest 80 ms.
        /// </summary>
        private void NoteReadTime(long startTicks, string where)
        {
            long ms = (Stopwatch.GetTimestamp() - startTicks) / TicksPerMs;
            if (ms < SlowReadMs) return;

            int count;
            long maxMs;
            string maxWhere;
            lock (_slowReadLock)
            {
                _slowReadCount++;
                if (ms > _slowReadMaxMs) { _slowReadMaxMs = ms; _slowReadMaxWhere = where; }

                var now = DateTime.UtcNow;
                // Returning inside the lock keeps the count and maximum, so they roll into the
                // next report rather than being lost.
                if (now - _slowReadLastLogUtc < SlowReadLogInterval) return;

                // The values are copied and reset under the lock; the log call itself runs outside
                // it.
                count = _slowReadCount; maxMs = _slowReadMaxMs; maxWhere = _slowReadMaxWhere;
                _slowReadCount = 0; _slowReadMaxMs = 0; _slowReadMaxWhere = "";
                _slowReadLastLogUtc = now;
            }

            var name = string.IsNullOrWhiteSpace(_deviceName) ? _instanceId.ToString() : $"'{_deviceName}' ({_instanceId})";
            App.Logger?.LogWarning("DirectInputReader", "DIR-SLOW-READ", $"{name} was slow to answer: {count} read(s) over {SlowReadMs}ms since the last report, slowest {maxMs}ms " +
                $"({maxWhere}). Every controller is read in turn, so the others wait while this one answers.");
        }

        /// <summary>
        /// Only stores the instance GUID; no device work happens until TryOpen.
        /// </summary>
        public DirectInputReader(Guid instanceId) => _instanceId = instanceId;

        /// <summary>
        /// Any exception from the library lookup turns into null, so the caller falls back to the
        /// driver-reported button, POV and axis counts.
        /// </summary>
        private static DeviceLibraryEntry? TryGetLibraryEntry(HardwareId hardwareId)
        {
            try
            {
                return DeviceLibraryService.Instance.FindDevice(hardwareId);
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("DirectInputReader", "DIR-LIB-ERR", $"Device library unavailable - using driver-reported capabilities", ex);
                return null;
            }
        }

        public Guid GetBindingKey()
        {
            // Before a successful TryOpen the hardware ID and capability signature are still null,
            // and they are passed to the helper as they are.
            return BindingKeyHelper.GetBindingKey(_instanceId, _hardwareId, _capabilitySignature);
        }

        /// <summary>
        /// Returns true with a running pump, or false with a message in error. An exception
        /// anywhere after the joystick is created closes it through SafeClose; the Acquire-timeout
        /// path returns false without closing.
        /// </summary>
        public bool TryOpen(IntPtr hwnd, out string? error)
        {
            error = null;
            var log = App.Logger;

            // A device whose earlier Acquire is still hung is refused at once, so the caller never
            // waits on it again; the warning is throttled per device.
            if (s_stuckAcquires.TryGetValue(_instanceId, out var stuckSince))
            {
                error = "Windows is not answering for this controller right now. Its own software may be holding it, or it may be dropping off USB. Close that software or replug the controller, then open this page again.";
                var now = DateTime.UtcNow;
                if (!s_stuckSkipLogged.TryGetValue(_instanceId, out var lastLog) || now - lastLog >= StuckSkipLogInterval)
                {
                    s_stuckSkipLogged[_instanceId] = now;
                    log?.LogWarning("DirectInputReader", "DIR-SKIP-STUCK", $"Skipping open of {_instanceId}: the controller's driver has not answered an earlier " +
                        $"open since {stuckSince:HH:mm:ss} UTC. It is usually being held by another app " +
                        $"(the device's own software, for example) or is dropping off USB. It will be tried again as soon as the driver lets go.");
                }
                return false;
            }

            try
            {
                log?.LogVerbose("DirectInputReader", "DIR-000", $"Creating Joystick: {_instanceId}");
                _js = new Joystick(_di, _instanceId);

                // Failure to set the cooperative level is ignored. Background together with
                // NonExclusive lets the device be read without window focus and alongside other
                // programs.
                try { _js.SetCooperativeLevel(hwnd, CooperativeLevel.Background | CooperativeLevel.NonExclusive); } catch { }

                // A 1024-event buffer holds the button events that GetBufferedData returns to the
                // pump; failure to set it is ignored.
                try { _js.Properties.BufferSize = 1024; } catch { }

                // Must run before BuildAxesOrder, which reads the range lists this call fills.
                NormalizeAxisRanges();

                log?.LogVerbose("DirectInputReader", "DIR-001", $"Acquiring device: {_instanceId}");
                var jsToAcquire = _js;
                // Acquire runs on a pool task, so a driver that never answers blocks this method
                // for at most the three-second wait below.
                var acquireTask = Task.Run(() => jsToAcquire.Acquire());
                
                // Observes the exception of a faulted Acquire, so it does not surface later as an
                // unobserved task exception.
                acquireTask.ContinueWith(t => { _ = t.Exception; }, 
                    CancellationToken.None, 
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                
                if (!acquireTask.Wait(TimeSpan.FromSeconds(3)))
                {
                    _acquireTimedOut = true; 
                    error = $"DirectInput Acquire() timed out for device {_instanceId}";
                    log?.LogError("DirectInputReader", "DIR-ERR-ACQUIRE-TIMEOUT", error);
                    var stuckId = _instanceId;
                    var stuckAt = DateTime.UtcNow;
                    // TryAdd keeps the first time the device hung if another reader has already
                    // recorded it.
                    s_stuckAcquires.TryAdd(stuckId, stuckAt);
                    // Runs whenever the hung Acquire finally returns. It clears both static
                    // entries so the next TryOpen proceeds, and releases the handle this reader
                    // abandoned.
                    acquireTask.ContinueWith(t =>
                    {
                        s_stuckAcquires.TryRemove(stuckId, out _);
                        s_stuckSkipLogged.TryRemove(stuckId, out _);
                        try { jsToAcquire.Unacquire(); } catch { }
                        try { jsToAcquire.Dispose(); } catch { }
                        App.Logger?.LogWarning("DirectInputReader", "DIR-ACQUIRE-LATE",
                            $"Stuck Acquire() for device {stuckId} returned after {(DateTime.UtcNow - stuckAt).TotalSeconds:0}s ({(t.IsFaulted ? "failed" : "succeeded")}); the controller can be opened again");
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    // _js stays set here; a later SafeClose sees _acquireTimedOut and drops the
                    // reference without unacquiring or disposing it.
                    return false; 
                }
                
                log?.LogVerbose("DirectInputReader", "DIR-002", $"Acquired device: {_instanceId}");

                try
                {
                    _deviceName = _js.Information.ProductName ?? _js.Information.InstanceName ?? "";
                }
                catch { _deviceName = ""; }

                try
                {
                    _interfacePath = _js.Properties.InterfacePath ?? "";
                }
                catch { _interfacePath = ""; }

                var caps = _js.Capabilities;
                var initialState = _js.GetCurrentState();

                // The hardware ID is parsed from the instance GUID first, and from the interface
                // path only when that yields nothing.
                _hardwareId = HardwareId.ParseFromDeviceId(_js.Information.InstanceGuid.ToString());
                if (_hardwareId == null && _js.Properties.InterfacePath != null)
                {
                    _hardwareId = HardwareId.ParseFromDeviceId(_js.Properties.InterfacePath);
                }

                _libraryEntry = _hardwareId != null ? TryGetLibraryEntry(_hardwareId) : null;

                // Runs after the library lookup because BuildAxesOrder trims the axis list to the
                // library entry's axis count.
                BuildAxesOrder();

                // For devices on the variable-capability list, the HID-reported counts form a
                // capability signature that GetBindingKey combines with the instance and hardware
                // IDs.
                if (_hardwareId != null && VariableCapabilityDevices.IsVariableCapabilityDevice(_hardwareId))
                {
                    var deviceName = _js.Information.ProductName ?? _js.Information.InstanceName ?? "Unknown";
                    var hidCaps = HidCapabilitiesReader.GetCapabilities(_instanceId, deviceName);
                    
                    if (hidCaps != null && hidCaps.IsValid)
                    {
                        _capabilitySignature = new DeviceCapabilitySignature
                        {
                            VendorId = _hardwareId.VendorId,
                            ProductId = _hardwareId.ProductId,
                            ButtonCount = hidCaps.ButtonCount,
                            AxisCount = hidCaps.AxisCount,
                            HatCount = hidCaps.HatSwitchCount
                        };
                        log?.LogVerbose("DirectInputReader", "DIR-CAP-001", $"Variable capability device: {_capabilitySignature.ToKey()} " +
                            $"(Buttons: {hidCaps.ButtonCount}, Axes: {hidCaps.AxisCount}, Hats: {hidCaps.HatSwitchCount})");
                    }
                }

                // A library entry overrides the driver's button and POV counts; PovCount is
                // clamped to the four POV slots a DirectInput joystick state holds.
                if (_libraryEntry != null)
                {
                    ButtonCount = _libraryEntry.ActualButtonCount;
                    PovCount = Math.Clamp(_libraryEntry.PovCount, 0, 4);

                    // Configurable devices can publish MORE buttons than the catalog lists; never
                    // clamp the enumerated count DOWN to it.
                    if (_libraryEntry.ButtonCountIsMinimum || ConfigurableButtonCountDevices.HasUserDefinedButtonCount(_hardwareId))
                    {
                        // Example: library lists 32 and enumeration finds 48, so ButtonCount
                        // becomes 48; if enumeration finds 20, it stays 32.
                        var enumerated = CountValidButtons();
                        if (enumerated > ButtonCount)
                        {
                            log?.LogVerbose("DirectInputReader", "DIR-LIB-EXPAND", $"Device publishes {enumerated} buttons but library profile lists {ButtonCount} - " +
                                $"user-configurable device, expanding to {enumerated}");
                            ButtonCount = enumerated;
                        }
                    }

                    log?.LogVerbose("DirectInputReader", "DIR-LIB-001",
                        $"Using device library profile: {_libraryEntry.FriendlyName} (Buttons: {ButtonCount}, POVs: {PovCount}, Axes: {_libraryEntry.ActualAxisCount})");
                }
                else
                {
                    ButtonCount = CountValidButtons();
                    PovCount = Math.Clamp(caps.PovCount, 0, 4);

                    // Devices matched by IsWinWingFcuFamily are limited to 96 buttons even when
                    // enumeration finds more.
                    if (IsWinWingFcuFamily(_hardwareId))
                    {
                        ButtonCount = Math.Min(ButtonCount, 96);
                        log?.LogVerbose("DirectInputReader", "DIR-WINWING-CAP", $"WinWing device detected (VID 4098) - capping button count to {ButtonCount}");
                    }
                }

                // The slider count comes from a live state read, so the axes buffer matches what
                // FillAxes will copy.
                var slidersCount = _js.GetCurrentState().Sliders?.Length ?? 0;

                // Must run before the buffers are sized, because AxisBufferLength adds two trigger
                // slots once _isXInput is set.
                SetUpXInputTriggers(slidersCount);

                _axesBuf = new int[AxisBufferLength(slidersCount)];
                // All per-button arrays get the same length, ButtonCount, floored at zero.
                _buttonsBuf = new bool[Math.Max(ButtonCount, 0)];
                _povsBuf = new int[PovCount];
                _pulseCounts = new int[Math.Max(ButtonCount, 0)];
                _prevInstantButtons = new bool[Math.Max(ButtonCount, 0)];

                _downTicks = new long[Math.Max(ButtonCount, 0)];
                _suspectHeld = new bool[Math.Max(ButtonCount, 0)];

                _blockUntilUp = new bool[Math.Max(0, ButtonCount)];

                // Polls and drains the event buffer once, so events queued before opening are not
                // counted by the pump.
                try
                {
                    _js.Poll();
                    _js.GetBufferedData();
                }
                catch { }

                // Buttons already down at open are copied into both _blockUntilUp and
                // _prevInstantButtons. The first stops their presses being counted until they are
                // released; the second stops the edge fallback from seeing them as new presses.
                // For example, button 3 held at open counts nothing until a release clears its
                // block.
                try
                {
                    var startupButtons = _js.GetCurrentState().Buttons ?? Array.Empty<bool>();
                    var copyLen = Math.Min(_blockUntilUp.Length, startupButtons.Length);
                    Array.Copy(startupButtons, _blockUntilUp, copyLen);
                    
                    var copyLen2 = Math.Min(_prevInstantButtons.Length, startupButtons.Length);
                    Array.Copy(startupButtons, _prevInstantButtons, copyLen2);
                }
                catch { }

                // Starts the pump only after every buffer has its final size.
                StartPump();

                // Clears any presses the pump counted before this point, so the first
                // ConsumeButtonBursts starts from zero.
                Array.Clear(_pulseCounts, 0, _pulseCounts.Length);

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ExplainOpenError(ex);
                SafeClose();
                return false;
            }
        }

        /// <summary>
        /// Turns an open failure into a user-facing message. A matching HResult or either marker in
        /// the exception text gives the not-connected message; anything else returns the exception
        /// text as it is.
        /// </summary>
        private static string ExplainOpenError(Exception ex)
        {
            var dinput = ex.HResult == unchecked((int)0x80040154);
            var notRegistered = ex.Message?.IndexOf("Class not registered", StringComparison.OrdinalIgnoreCase) >= 0
                                || ex.Message?.IndexOf("DEVICENOTREG", StringComparison.OrdinalIgnoreCase) >= 0;

            if (dinput || notRegistered)
            {
                App.Logger?.LogWarning("DirectInputReader", "DIR-ERR-DEVICENOTREG",
                    $"Windows has no controller under this saved ID (DIERR_DEVICENOTREG / 0x80040154). It is unplugged, or Windows gave it a new ID. DirectX is not the problem. Raw: {ex.Message}");

                return "This controller isn't connected, or Windows gave it a new ID (that happens after a Windows update, a firmware update or a driver reinstall). If it's plugged in, open Settings and click Reconnect Devices.";
            }

            return ex.Message;
        }

        /// <summary>
        /// A second call while a pump thread exists does nothing; the thread is a background
        /// thread, so it does not keep the process alive.
        /// </summary>
        private void StartPump()
        {
            if (_pumpThread != null) return;
            _pumpRun = true;
            _pumpThread = new Thread(PumpLoop) { IsBackground = true, Name = $"DI-Pump-{_instanceId}", Priority = ThreadPriority.Normal };
            _pumpThread.Start();
        }

        /// <summary>
        /// Clears the run flag and waits up to 200 ms for the loop to notice. Interrupt then wakes
        /// a thread blocked in Thread.Sleep, which PumpLoop treats as a request to exit.
        /// </summary>
        private void StopPump()
        {
            _pumpRun = false;
            var t = _pumpThread;
            if (t != null)
            {
                if (!t.Join(200))
                {
                    try { t.Interrupt(); } catch { }
                }
                _pumpThread = null;
            }
        }

        /// <summary>
        /// Loops while _pumpRun is set. Each pass drains buffered button events, refreshes the
        /// held-too-long flags from the current state, and falls back to edge detection when the
        /// buffer was empty. It then sleeps 4 ms while the device is active or 20 ms once it has
        /// been idle for a second.
        /// </summary>
        private void PumpLoop()
        {
            long lastActiveTicks = Stopwatch.GetTimestamp();

            while (_pumpRun)
            {
                try
                {
                    Joystick? js;
                    lock (_jsLock) js = _js;
                    if (js == null) { Thread.Sleep(10); continue; }

                    var t0 = Stopwatch.GetTimestamp();
                    JoystickUpdate[] updates;
                    // Poll and GetBufferedData run under one lock hold, so Poll() on another
                    // thread cannot take events between the two calls.
                    lock (_jsLock)
                    {
                        js.Poll();
                        updates = js.GetBufferedData();
                    }
                    var hadUpdates = (updates?.Length ?? 0) != 0;
                    if (hadUpdates)
                        lastActiveTicks = Stopwatch.GetTimestamp();

                    if (updates != null)
                    {
                        foreach (var u in updates)
                        {
                            // Only the 128 button offsets are handled here; axis and POV events
                            // are read from the current state instead.
                            if (u.Offset < JoystickOffset.Buttons0 || u.Offset > JoystickOffset.Buttons127) continue;
                            var idx = u.Offset - JoystickOffset.Buttons0;

                            // The unsigned compare rejects negative indexes and indexes beyond the
                            // configured button count in one test.
                            if ((uint)idx < (uint)_pulseCounts.Length)
                            {
                                if (u.Value != 0)
                                {
                                    // A blocked button is not counted, but it is still flashed
                                    // below.
                                    if ((uint)idx >= (uint)_blockUntilUp.Length || !_blockUntilUp[idx])
                                    {
                                        Interlocked.Increment(ref _pulseCounts[idx]);
                                    }

                                    // The flash queue is capped at 256 entries, so it cannot grow
                                    // without limit if Poll stops being called.
                                    lock (_flashLock) { if (_pendingFlash.Count < 256) _pendingFlash.Add(idx); }

                                    // A press event restarts the hold timer and clears the suspect
                                    // flag, so a fresh press is never treated as held on the event
                                    // that starts it.
                                    _downTicks[idx] = Stopwatch.GetTimestamp();
                                    _suspectHeld[idx] = false;
                                }
                                else
                                {
                                    // A release resets the hold tracking and lifts the startup
                                    // block for that button.
                                    _downTicks[idx] = 0;
                                    _suspectHeld[idx] = false;
                                    if ((uint)idx < (uint)_blockUntilUp.Length)
                                    {
                                        _blockUntilUp[idx] = false;
                                    }
                                }
                            }
                        }
                    }

                    JoystickState st;
                    lock (_jsLock) st = js.GetCurrentState();
                    NoteReadTime(t0, "background read");
                    var bCur = st.Buttons ?? Array.Empty<bool>();

                    // Only buttons that are both in the device state and in the configured count
                    // are tracked.
                    var count = Math.Min(bCur.Length, _pulseCounts.Length);

                    // Keeps the hold-tracking and previous-state arrays the same length as this
                    // pass's button count.
                    if (_downTicks.Length != count) Array.Resize(ref _downTicks, count);
                    if (_suspectHeld.Length != count) Array.Resize(ref _suspectHeld, count);
                    if (_prevInstantButtons.Length != count) Array.Resize(ref _prevInstantButtons, count);

                    var now = Stopwatch.GetTimestamp();
                    var myId = _instanceId.ToString();
                    for (int i = 0; i < count; i++)
                    {
                        // Buttons that EncoderManager reports as encoder buttons are exempt from
                        // the hold check.
                        if (EncoderManager.Instance.IsEncoderButton(myId, i))
                        {
                            _suspectHeld[i] = false;
                            continue;
                        }

                        if (bCur[i])
                        {
                            if (_downTicks[i] == 0) _downTicks[i] = now;
                            // Example: a button first seen down at time T is still down 200 ms
                            // later, which is past the 150 ms GhostHoldMs, so it is marked suspect
                            // until released.
                            _suspectHeld[i] = ((now - _downTicks[i]) > GhostHoldMs * TicksPerMs);
                        }
                        else
                        {
                            _downTicks[i] = 0;
                            _suspectHeld[i] = false;
                        }
                    }

                    // Edge detection runs only when the buffer returned no events, so a press that
                    // arrived as a buffered event is not counted a second time here.
                    if (!hadUpdates)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            var wentDown = bCur[i] && !_prevInstantButtons[i];
                            var wentUp   = !bCur[i] && _prevInstantButtons[i];

                            if (wentDown)
                            {
                                lastActiveTicks = Stopwatch.GetTimestamp();
                                
                                if (i >= _blockUntilUp.Length || !_blockUntilUp[i])
                                {
                                    Interlocked.Increment(ref _pulseCounts[i]);
                                }
                            }
                            else if (wentUp)
                            {
                                if ((uint)i < (uint)_blockUntilUp.Length)
                                {
                                    _blockUntilUp[i] = false;
                                }
                            }
                        }
                    }

                    // The copy runs on every pass, including passes that used the buffer, so the
                    // next fallback compares against fresh state.
                    Array.Copy(bCur, _prevInstantButtons, count);
                }
                catch (SharpDX.SharpDXException sx) when (sx.ResultCode == SharpDX.DirectInput.ResultCode.InputLost || sx.ResultCode == SharpDX.DirectInput.ResultCode.NotAcquired)
                {
                    // For lost or not-acquired input the loop tries to reacquire; if that fails it
                    // waits 50 ms more before the usual sleep.
                    try { _js?.Acquire(); } catch { Thread.Sleep(50); }
                }
                catch (SharpDX.SharpDXException) { Thread.Sleep(10); }
                catch { }

                // Example: the last event was 1.5 s ago, so idleMs is 1500 and the pass sleeps 20
                // ms; any new event brings it back to 4 ms.
                var idleMs = (Stopwatch.GetTimestamp() - lastActiveTicks) / TicksPerMs;
                var sleepMs = idleMs >= 1000 ? 20 : 4;

                // An Interrupt from StopPump arrives here and ends the loop.
                try { Thread.Sleep(sleepMs); }
                catch (ThreadInterruptedException) { break; }
            }
        }

        /// <summary>
        /// Returns null when the device is closed, during the retry backoff, or on any failure.
        /// Otherwise it reads the current state, fills axes, buttons and POVs, and forces each
        /// flashed press to show as down for this one snapshot.
        /// </summary>
        public DeviceSnapshot? Poll()
        {
            Joystick? js;
            lock (_jsLock) js = _js;
            if (js == null) return null;

            // Once the backoff time passes it is cleared, so the next failure starts a new 50 ms
            // wait.
            var retryAfter = Volatile.Read(ref _pollRetryAfterTicks);
            if (retryAfter != 0)
            {
                if (Stopwatch.GetTimestamp() < retryAfter) return null;
                Volatile.Write(ref _pollRetryAfterTicks, 0);
            }

            try
            {
                var t0 = Stopwatch.GetTimestamp();
                _bufferedPresses.Clear();

                lock (_jsLock)
                {
                    js.Poll();
                }

                // Flashed indexes are moved out under _flashLock, so each queued press reaches
                // exactly one Poll.
                lock (_flashLock)
                {
                    if (_pendingFlash.Count > 0)
                    {
                        _bufferedPresses.AddRange(_pendingFlash);
                        _pendingFlash.Clear();
                    }
                }

                JoystickState? s;
                lock (_jsLock) s = js.GetCurrentState();
                NoteReadTime(t0, "input loop read");
                if (s is null) return null;

                FillAxes(s);

                var rawButtons = s.Buttons ?? Array.Empty<bool>();

                // The button count is the smaller of ButtonCount and what the state reports,
                // floored at zero.
                var len = Math.Clamp(ButtonCount, 0, rawButtons.Length);

                if (_buttonsBuf.Length != len) _buttonsBuf = new bool[len];

                Array.Copy(rawButtons, _buttonsBuf, len);
                
                // A button pressed and released between two polls would read as up, so its flashed
                // press is written as true here unless the button is flagged as held too long.
                foreach (var index in _bufferedPresses)
                {
                    if ((uint)index < (uint)len)
                    {
                        if (index >= _suspectHeld.Length || !_suspectHeld[index])
                        {
                            _buttonsBuf[index] = true;
                        }
                    }
                }

                // POV slots the state lacks are filled with -1.
                var pc = Math.Clamp(PovCount, 0, 4);
                if (_povsBuf.Length != pc) _povsBuf = new int[pc];
                var src = s.PointOfViewControllers ?? Array.Empty<int>();
                for (int i = 0; i < pc; i++) _povsBuf[i] = i < src.Length ? src[i] : -1;

                // The suspect flags are copied into a new array, while the axes, buttons and POV
                // arrays passed on are this reader's reused buffers.
                var suspectCopy = new bool[_suspectHeld.Length];
                Array.Copy(_suspectHeld, suspectCopy, _suspectHeld.Length);

                return new DeviceSnapshot(_axesBuf, _buttonsBuf, _povsBuf, suspectCopy);
            }
            catch (SharpDX.SharpDXException sx) when (sx.ResultCode == SharpDX.DirectInput.ResultCode.InputLost || sx.ResultCode == SharpDX.DirectInput.ResultCode.NotAcquired)
            {
                try
                {
                    Joystick? js2;
                    lock (_jsLock)
                    {
                        js2 = _js;
                        if (js2 == null) return null;
                        js2.Acquire();
                        js2.Poll(); 
                    }
                    
                    JoystickState s2;
                    lock (_jsLock) s2 = js2.GetCurrentState();

                    var rawButtons2 = s2.Buttons ?? Array.Empty<bool>();
                    var len = Math.Clamp(ButtonCount, 0, rawButtons2.Length);
                    if (_buttonsBuf.Length != len) _buttonsBuf = new bool[len];
                    Array.Copy(rawButtons2, _buttonsBuf, len);
                    
                    var pc = Math.Clamp(PovCount, 0, 4);
                    if (_povsBuf.Length != pc) _povsBuf = new int[pc];
                    var src = s2.PointOfViewControllers ?? Array.Empty<int>();
                    for (int i = 0; i < pc; i++) _povsBuf[i] = i < src.Length ? src[i] : -1;

                    FillAxes(s2);

                    var suspectCopy = new bool[_suspectHeld.Length];
                    Array.Copy(_suspectHeld, suspectCopy, _suspectHeld.Length);
                    return new DeviceSnapshot(_axesBuf, _buttonsBuf, _povsBuf, suspectCopy);
                }
                catch
                {
                    Volatile.Write(ref _pollRetryAfterTicks, Stopwatch.GetTimestamp() + PollRetryBackoffMs * TicksPerMs);
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Six fixed axes, then the sliders, then two trigger slots for XInput pads; for example,
        /// two sliders on an XInput pad give 6 + 2 + 2 = 10.
        /// </summary>
        private int AxisBufferLength(int slidersCount) => 6 + slidersCount + (_isXInput ? 2 : 0);

        /// <summary>
        /// The buffer is reallocated whenever the live slider count changes the needed length;
        /// sliders are copied starting at index 6.
        /// </summary>
        private void FillAxes(JoystickState s)
        {
            var sliders = s.Sliders ?? Array.Empty<int>();
            var needLen = AxisBufferLength(sliders.Length);
            if (_axesBuf.Length != needLen)
                _axesBuf = new int[needLen];

            _axesBuf[0] = s.X;
            _axesBuf[1] = s.Y;
            _axesBuf[2] = s.Z;
            _axesBuf[3] = s.RotationX;
            _axesBuf[4] = s.RotationY;
            _axesBuf[5] = s.RotationZ;

            if (sliders.Length > 0)
                Array.Copy(sliders, 0, _axesBuf, 6, sliders.Length);

            if (_isXInput)
                ReadXInputTriggers(6 + sliders.Length);
        }

        /// <summary>
        /// When the interface path marks an XInput pad, adds LT and RT descriptors after the
        /// sliders with fixed 0..65535 ranges and resolves the XInput slot. On any other device the
        /// fields stay reset, so FillAxes adds nothing.
        /// </summary>
        private void SetUpXInputTriggers(int slidersCount)
        {
            _isXInput = false;
            _xinputSlot = -1;
            _xinputLtIndex = _xinputRtIndex = -1;

            if (_js == null) return;

            string? devicePath = null;
            try { devicePath = _js.Properties.InterfacePath; } catch { }

            if (!XInputTriggers.IsXInputDevice(devicePath)) return;

            _isXInput = true;
            _xinputLtIndex = 6 + slidersCount;
            _xinputRtIndex = 7 + slidersCount;
            AxesOrder.Add(new AxisDescriptor("LT", _xinputLtIndex, IsSlider: true));
            AxesOrder.Add(new AxisDescriptor("RT", _xinputRtIndex, IsSlider: true));
            _effectiveAxisRanges[_xinputLtIndex] = (0, 65535);
            _effectiveAxisRanges[_xinputRtIndex] = (0, 65535);
            _nativeAxisRanges[_xinputLtIndex] = (0, 65535);
            _nativeAxisRanges[_xinputRtIndex] = (0, 65535);

            try { _xinputSlot = XInputTriggers.ResolveSlot(_di, _instanceId); }
            catch { _xinputSlot = -1; }

            App.Logger?.LogVerbose("DirectInputReader", "DIR-XINPUT", $"XInput controller '{_deviceName}': separate triggers added as " +
                $"{"LT"} (SourceIndex={_xinputLtIndex}) and {"RT"} (SourceIndex={_xinputRtIndex}), " +
                $"XInput slot {_xinputSlot}");
        }

        /// <summary>
        /// Writes the triggers when the slot can be read; otherwise it writes 0 to both and
        /// re-resolves the slot at most once per XInputRetryMs. It does nothing if the buffer has
        /// no room for both slots.
        /// </summary>
        private void ReadXInputTriggers(int firstIndex)
        {
            if (firstIndex + 1 >= _axesBuf.Length) return;
            
            if (XInputTriggers.TryRead(_xinputSlot, out var lt, out var rt))
            {
                _axesBuf[firstIndex] = lt;
                _axesBuf[firstIndex + 1] = rt;
                return;
            }
            
            _axesBuf[firstIndex] = 0;
            _axesBuf[firstIndex + 1] = 0;
            
            var now = Stopwatch.GetTimestamp();
            if (now < Volatile.Read(ref _xinputRetryAfterTicks)) return;
            Volatile.Write(ref _xinputRetryAfterTicks, now + XInputRetryMs * TicksPerMs);
            try { _xinputSlot = XInputTriggers.ResolveSlot(_di, _instanceId); }
            catch { _xinputSlot = -1; }
        }

        /// <summary>
        /// Reads the current state directly, without flashed presses or the pump, and returns a
        /// copy trimmed to ButtonCount; if no device is open or the read fails it returns an empty
        /// array.
        /// </summary>
        public bool[] SnapshotButtonsInstant()
        {
            try
            {
                JoystickState? s;
                lock (_jsLock) s = _js?.GetCurrentState();
                var arr = s?.Buttons ?? Array.Empty<bool>();
                var len = Math.Min(ButtonCount, arr.Length);
                var copy = new bool[len];
                Array.Copy(arr, copy, len);
                return copy;
            }
            catch
            {
                return Array.Empty<bool>();
            }
        }

        /// <summary>
        /// Out-of-range indexes return false rather than throwing.
        /// </summary>
        public bool IsButtonSuspectHeld(int index)
        {
            return (uint)index < (uint)_suspectHeld.Length && _suspectHeld[index];
        }

        public void Dispose()
        {
            // The device is closed before the DirectInput object that created it is disposed.
            SafeClose();
            _di.Dispose();
        }

        /// <summary>
        /// Swaps each counter to zero atomically, then zeroes counts for blocked or held-too-long
        /// buttons, except encoder buttons. Returns the full counter length, which can exceed what
        /// was filled: for example, a 10-slot target on a 32-button device gets 10 counts and 32 is
        /// returned, while counts 10 to 31 stay for a later call.
        /// </summary>
        public int ConsumeButtonBursts(int[] target)
        {
            if (target is null) throw new ArgumentNullException(nameof(target));
            var count = Math.Min(_pulseCounts.Length, target.Length);
            
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                    target[i] = Interlocked.Exchange(ref _pulseCounts[i], 0);
                
                var myId = _instanceId.ToString();
                for (int i = 0; i < count; i++)
                {
                    if (EncoderManager.Instance.IsEncoderButton(myId, i)) continue;
                    if ((i < _blockUntilUp.Length && _blockUntilUp[i])
                        || (i < _suspectHeld.Length && _suspectHeld[i]))
                    {
                        target[i] = 0;
                    }
                }
            }
            
            return _pulseCounts.Length;
        }

        /// <summary>
        /// Stops the pump before taking the lock, so the pump never holds the device while it is
        /// being released.
        /// </summary>
        private void SafeClose()
        {
            StopPump();
            
            lock (_jsLock)
            {
                // A handle whose Acquire never returned is only dropped here; the continuation in
                // TryOpen unacquires and disposes it when the call comes back.
                if (_acquireTimedOut)
                {
                    App.Logger?.LogWarning("DirectInputReader", "DIR-CLOSE-ABANDONED", $"Abandoning stuck device {_instanceId} (Acquire never returned)");
                    _js = null; 
                    return;
                }
                try { _js?.Unacquire(); } catch { }
                try { _js?.Dispose(); } catch { }
                _js = null;
            }
        }

        /// <summary>
        /// For each axis, reads the driver range and, if it is not already 0..65535, tries to set
        /// that range and reads back what the driver accepted. Any read or set failure keeps the
        /// defaults or the native values, so one entry is added per enumerated axis unless
        /// enumeration itself throws.
        /// </summary>
        private void NormalizeAxisRanges()
        {
            if (_js == null) return;

            var log = App.Logger;
            _nativeRangesEnumOrder.Clear();
            _effectiveRangesEnumOrder.Clear();

            try
            {
                foreach (var oi in _js.GetObjects(DeviceObjectTypeFlags.Axis))
                {
                    int natMin = 0, natMax = 65535;
                    int effMin = 0, effMax = 65535;

                    try
                    {
                        var props = _js.GetObjectPropertiesById(oi.ObjectId);
                        if (props != null)
                        {
                            var nativeRange = props.Range;
                            natMin = nativeRange.Minimum;
                            natMax = nativeRange.Maximum;
                            effMin = natMin;
                            effMax = natMax;

                            if (natMin != 0 || natMax != 65535)
                            {
                                try
                                {
                                    props.Range = new InputRange(0, 65535);
                                    var verified = props.Range;
                                    effMin = verified.Minimum;
                                    effMax = verified.Maximum;

                                    log?.LogVerbose("DirectInputReader", "DIR-AXIS-RANGE",
                                        $"Axis Offset={oi.Offset} native range {natMin}..{natMax} -> effective range {effMin}..{effMax}");
                                }
                                catch (Exception exSet)
                                {
                                    log?.LogWarning("DirectInputReader", "DIR-AXIS-RANGE-SET",
                                        $"Driver refused range override on axis Offset={oi.Offset} (native {natMin}..{natMax}): {exSet.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log?.LogVerbose("DirectInputReader", "DIR-AXIS-RANGE-READ",
                            $"Could not read range for axis Offset={oi.Offset}: {ex.Message}");
                    }

                    // Example: the driver reports 100..100 and refuses the override, so the empty
                    // effective range becomes 0..65535 and the empty native range then copies it.
                    if (effMax <= effMin) { effMin = 0; effMax = 65535; }
                    if (natMax <= natMin) { natMin = effMin; natMax = effMax; }

                    _nativeRangesEnumOrder.Add((natMin, natMax));
                    _effectiveRangesEnumOrder.Add((effMin, effMax));
                }
            }
            catch (Exception ex)
            {
                log?.LogWarning("DirectInputReader", "DIR-AXIS-RANGE-ENUM",
                    $"Axis range normalization failed for {_instanceId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Labels every axis that passes IsAxisValid, maps it to a snapshot SourceIndex, attaches
        /// its ranges, trims to the library's axis count and sorts by SourceIndex. Runs before
        /// SetUpXInputTriggers, which appends its two entries afterwards.
        /// </summary>
        private void BuildAxesOrder()
        {
            AxesOrder.Clear();
            _nativeAxisRanges.Clear();
            _effectiveAxisRanges.Clear();
            if (_js == null) return;

            var log = App.Logger;

            var sliderOrdinal = 0;

            var axisEnumIndex = -1;
            foreach (var oi in _js.GetObjects(DeviceObjectTypeFlags.Axis))
            {
                axisEnumIndex++;

                if (!IsAxisValid(oi))  
                {
                    log?.LogVerbose("DirectInputReader", "DIR-AXIS-SKIP", $"Skipping phantom axis: Offset={oi.Offset}, Usage=0x{oi.Usage:X}, Page=0x{oi.UsagePage:X}");
                    continue;
                }

                // The label is taken from the object type GUID when it is one of the known axis
                // GUIDs, otherwise from the HID usage.
                var guid = GetObjectGuidCompat(oi);
                var label = LabelFromGuid(guid, ref sliderOrdinal, out bool isSlider);

                if (label is null)
                    label = LabelFromHidUsage(oi.UsagePage, oi.Usage, ref sliderOrdinal, out isSlider);

                // Sliders go to 6 + ordinal - 1, so S1 maps to 6 and S2 to 7; any axis the HID
                // fallback does not recognize is also labelled as a slider.
                var sourceIndex = label switch
                {
                    "X" => 0, "Y" => 1, "Z" => 2,
                    "Rx" => 3, "Ry" => 4, "Rz" => 5,
                    _ => 6 + (sliderOrdinal - 1)
                };

                log?.LogVerbose("DirectInputReader", "DIR-AXIS-ADD", $"Added valid axis: {label} (SourceIndex={sourceIndex}, Offset={oi.Offset})");

                // Ranges are paired by enumeration position, which relies on GetObjects returning
                // axes in the same order here as in NormalizeAxisRanges; skipped axes still
                // advance axisEnumIndex, so the pairing stays aligned.
                if (axisEnumIndex >= 0 && axisEnumIndex < _effectiveRangesEnumOrder.Count)
                {
                    _effectiveAxisRanges[sourceIndex] = _effectiveRangesEnumOrder[axisEnumIndex];
                    _nativeAxisRanges[sourceIndex] = _nativeRangesEnumOrder[axisEnumIndex];
                }

                AxesOrder.Add(new AxisDescriptor(label, sourceIndex, isSlider));
            }

            // The trim keeps the first axes in enumeration order and runs before sorting, so extra
            // axes at the end of the enumeration are the ones dropped.
            if (_libraryEntry != null && _libraryEntry.ActualAxisCount > 0)
            {
                var expectedAxes = _libraryEntry.ActualAxisCount;
                if (AxesOrder.Count > expectedAxes)
                {
                    log?.LogVerbose("DirectInputReader", "DIR-AXIS-LIMIT",
                        $"Device library specifies {expectedAxes} axes, filtering {AxesOrder.Count - expectedAxes} phantom axis(es)");

                    var validAxes = AxesOrder.Take(expectedAxes).ToList();
                    AxesOrder.Clear();
                    AxesOrder.AddRange(validAxes);
                }
            }

            // After sorting, AxesOrder lists axes in snapshot index order, whatever order the
            // driver enumerated them in.
            AxesOrder.Sort((a, b) => a.SourceIndex.CompareTo(b.SourceIndex));
        }

        /// <summary>
        /// Rejects an axis only when its reported maximum is below its minimum; missing properties
        /// or an exception accept it.
        /// </summary>
        private bool IsAxisValid(DeviceObjectInstance oi)
        {
            if (_js == null) return false;

            try
            {
                var props = _js.GetObjectPropertiesById(oi.ObjectId);
                if (props == null)
                {
                    return true;
                }

                var range = props.Range.Maximum - props.Range.Minimum;
                
                if (range < 0)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return true;
            }
        }

        private static bool IsWinWingFcuFamily(HardwareId? id)
        {
            // Matches one vendor ID together with three product IDs; a null ID never matches.
            if (id is null || id.VendorId != 0x4098) return false;
            return id.ProductId == 0xBA01 || id.ProductId == 0xBC1D || id.ProductId == 0xBF0F;
        }

        /// <summary>
        /// Above 64 reported buttons, it counts enumerated button objects, stopping at 96 for
        /// devices matched by IsWinWingFcuFamily and 128 otherwise. At 64 or fewer it counts
        /// buttons that pass IsButtonValid, capped at the reported count. If enumeration fails, it
        /// falls back to the reported count capped at 32.
        /// </summary>
        private int CountValidButtons()
        {
            if (_js == null) return 0;

            var log = App.Logger;

            try
            {
                var caps = _js.Capabilities;
                var reportedButtons = caps.ButtonCount;

                if (reportedButtons > 64)
                {
                    var isWinWing = IsWinWingFcuFamily(_hardwareId);
                    var maxButtons = isWinWing ? 96 : 128;

                    var enumCount = 0;
                    try
                    {
                        foreach (var obj in _js.GetObjects(DeviceObjectTypeFlags.Button))
                        {
                            enumCount++;
                            // The loop stops as soon as the cap is reached, so very large object
                            // lists are not walked to the end.
                            if (enumCount >= maxButtons) break;
                        }
                    }
                    catch
                    {

                    }

                    var result = Math.Min(enumCount, maxButtons);
                    log?.LogVerbose("DirectInputReader", "DIR-BTN-COUNT-FAST", $"High button count device ({reportedButtons} reported) - using fast count: {result}{(isWinWing ? " (WinWing)" : "")}");
                    return result;
                }

                var validCount = 0;
                foreach (var oi in _js.GetObjects(DeviceObjectTypeFlags.Button))
                {
                    if (IsButtonValid(oi))
                    {
                        validCount++;
                    }
                }

                var finalCount = Math.Min(validCount, reportedButtons);

                log?.LogVerbose("DirectInputReader", "DIR-BTN-COUNT", $"Button count - Enumerated: {validCount}, Capabilities: {reportedButtons}, Using: {finalCount}");

                return finalCount;
            }
            catch (Exception ex)
            {
                log?.LogWarning("DirectInputReader", "DIR-BTN-COUNT-ERR", $"Failed to enumerate buttons: {ex.Message}");
                try { return Math.Min(_js.Capabilities.ButtonCount, 32); } catch { return 0; }
            }
        }

        /// <summary>
        /// Rejects a button only when its range is negative; a zero or positive range, missing
        /// properties or an exception all accept it.
        /// </summary>
        private bool IsButtonValid(DeviceObjectInstance oi)
        {
            if (_js == null) return false;

            try
            {
                var props = _js.GetObjectPropertiesById(oi.ObjectId);
                if (props == null)
                {
                    App.Logger?.LogVerbose("DirectInputReader", "DIR-BTN-VAL-NULL", $"Button properties returned null for ObjectId {oi.ObjectId}, accepting by default");
                    return true;
                }

                var range = props.Range.Maximum - props.Range.Minimum;

                App.Logger?.LogVerbose("DirectInputReader", "DIR-BTN-VAL-RANGE", $"Button ObjectId {oi.ObjectId}: Range={props.Range.Minimum}-{props.Range.Maximum} (diff={range})");

                if (range < 1 && range != 0)
                {
                    App.Logger?.LogVerbose("DirectInputReader", "DIR-BTN-VAL-REJECT", $"Rejecting button with range {range}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Logger?.LogVerbose("DirectInputReader", "DIR-BTN-VAL-EX", $"Button validation exception for ObjectId {oi.ObjectId}: {ex.Message}, accepting by default");
                return true;
            }
        }

        /// <summary>
        /// Reads the object type GUID through reflection under either property name. Guid.Empty
        /// comes back when neither exists, and LabelFromGuid then falls through to the HID usage.
        /// </summary>
        private static Guid GetObjectGuidCompat(DeviceObjectInstance oi)
        {
            var t = oi.GetType();
            var p = t.GetProperty("ObjectTypeGuid") ?? t.GetProperty("Guid");
            if (p != null)
            {
                var val = p.GetValue(oi);
                if (val is Guid g) return g;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Returns null for any GUID it does not know; sliderOrdinal is advanced only when a slider
        /// is labelled, so slider numbers start at S1.
        /// </summary>
        private static string? LabelFromGuid(Guid g, ref int sliderOrdinal, out bool isSlider)
        {
            isSlider = false;

            if (g == ObjectGuid.XAxis) return "X";
            if (g == ObjectGuid.YAxis) return "Y";
            if (g == ObjectGuid.ZAxis) return "Z";
            if (g == ObjectGuid.RxAxis) return "Rx";
            if (g == ObjectGuid.RyAxis) return "Ry";
            if (g == ObjectGuid.RzAxis) return "Rz";
            if (g == ObjectGuid.Slider) { isSlider = true; return $"S{++sliderOrdinal}"; }

            return null;
        }

        /// <summary>
        /// Generic Desktop usages X to Rz map to the fixed axis labels, and Slider, Dial and Wheel
        /// become numbered sliders. Every other page or usage is also labelled as a slider and
        /// advances the ordinal.
        /// </summary>
        private static string LabelFromHidUsage(int usagePage, int usage, ref int sliderOrdinal, out bool isSlider)
        {
            isSlider = false;

            const int GenericDesktop = 0x01;
            if (usagePage == GenericDesktop)
            {
                switch (usage)
                {
                    case 0x30: return "X";
                    case 0x31: return "Y";
                    case 0x32: return "Z";
                    case 0x33: return "Rx";
                    case 0x34: return "Ry";
                    case 0x35: return "Rz";
                    case 0x36: case 0x37: case 0x38: // Slider, Dial, Wheel
                        isSlider = true; return $"S{++sliderOrdinal}";
                }
            }

            isSlider = true;
            return $"S{++sliderOrdinal}";
        }
    }
}
