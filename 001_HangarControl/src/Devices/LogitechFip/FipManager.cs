using System.Collections.Concurrent;
using System.Diagnostics;

namespace HangarControl.Devices.LogitechFip;

/// <summary>
/// Owns Logitech's DirectOutput driver. It loads the driver, initialises it, registers for device changes and
/// runs a thread to react to them. The driver delivers arrival and removal on its own context, so those callbacks do
/// nothing but queue the work.
/// </summary>
public sealed class FipManager
{
    /// <summary>
    /// One manager per process; the provider and the static helpers all go through this instance.
    /// </summary>
    public static FipManager Instance { get; } = new();
    private static readonly HangarControl.Diagnostics.Interfaces.ILogService? _log = HangarControl.App.Logger;

    private const string MODULE_ID = "LogitechFipManager";

    /// <summary>The Logitech / Saitek USB vendor ID.</summary>
    private const int FIP_VID = 0x06A3;

    /// <summary>The FIP's product ID.</summary>
    private const int FIP_PID = 0xA2A6;

    /// <summary>
    /// Callers of EnsureStarted wait at most this long for the first driver start. After that they
    /// carry on, and Devices may still be empty.
    /// </summary>
    private const int StartWaitMs = 3000;

    private readonly object _gate = new();
    private Thread? _thread;
    private DirectOutputNative? _native;
    private readonly Dictionary<nint, FipDevice> _devices = [];
    /// <summary>
    /// Work runs in order on the manager thread only, so every driver call after start-up happens
    /// on that one thread.
    /// </summary>
    private readonly BlockingCollection<Action> _work = [];
    private readonly ManualResetEventSlim _started = new(false);

    // The driver's callbacks must outlive it — keep the delegates rooted, or the GC takes them.
    private readonly DirectOutputNative.DeviceChange _deviceCallback;

    private readonly DirectOutputNative.Enumerate _enumerateCallback;
    /// <summary>
    /// Filled by the enumerate callback without a lock. This is safe only because EnumerateAndAdd
    /// always runs on the manager thread.
    /// </summary>
    private readonly List<nint> _enumerated = [];

    private System.Threading.Timer? _serviceWatch;

    /// <summary>null until we've looked.</summary>
    private bool? _serviceRunning;

    public FipDriverState State { get; private set; }

    public string DriverPath => _native?.DllPath ?? "";

    private FipManager()
    {
        _deviceCallback = OnDeviceChange;
        _enumerateCallback = (device, _) => _enumerated.Add(device);
    }

    /// <summary>Start the driver thread, if it isn't already running.</summary>
    public void EnsureStarted()
    {
        lock (_gate)
        {
            // A second caller skips creating the thread but still waits below. The wait returns at
            // once after the first start.
            if (_thread is null)
            {
                _thread = new Thread(WorkLoop) { IsBackground = true, Name = "FIP manager" };
                _thread.Start();
            }
        }

        // The wait happens outside the lock. AddDevice takes _gate during start-up, so holding it
        // here would stall the start until the timeout.
        _started.Wait(StartWaitMs);
    }

    public List<FipDevice> Devices
    {
        get
        {
            EnsureStarted();
            // Returns a copy, so callers can iterate while devices come and go.
            lock (_gate) return _devices.Values.ToList();
        }
    }

    public FipDevice? Find(string serial)
    {
        // Doesn't start the driver, so this returns null until something else has.
        lock (_gate)
            return _devices.Values.FirstOrDefault(d => string.Equals(d.Serial, serial, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Fires when FIPs come or go, on the manager's thread.</summary>
    public event Action? DevicesChanged;

    /// <summary>Does Windows see a FIP over HID, whether or not the driver reports it?</summary>
    public static bool WindowsSeesAFip()
    {
        try
        {
            return HidSharp.DeviceList.Local.GetHidDevices().Any(d => d.VendorID == FIP_VID && d.ProductID == FIP_PID);
        }
        catch
        {
            // A HID enumeration failure counts as "no FIP seen".
            return false;
        }
    }

    public void Shutdown()
    {
        try { _serviceWatch?.Dispose(); } catch { /* exiting anyway */ }

        lock (_gate)
        {
            // removed: false tells each device it is stopping because the app is closing, not
            // because it was unplugged.
            foreach (var device in _devices.Values) device.Stop(removed: false);
            _devices.Clear();
        }

        // Deinitialize is queued rather than called directly. It then runs on the manager thread
        // after any pending work. A second Shutdown finds the queue completed and throws, which is
        // caught.
        try { _work.Add(() => { try { _native?.Deinitialize(); } catch { /* exiting anyway */ } _native = null; }); }
        catch (InvalidOperationException) { /* already complete */ }
        // The work loop ends once the queue drains.
        try { _work.CompleteAdding(); } catch { /* nothing to do */ }
    }

    private void WorkLoop()
    {
        try { StartDriver(); }
        catch (Exception ex)
        {
            State = FipDriverState.Failed;
            _log?.LogError(MODULE_ID, "FIPM-E001", "FIP driver could not be started", ex);
        }
        finally
        {
            // Set even on failure, so EnsureStarted never waits out the full timeout on a broken
            // driver.
            _started.Set();
        }

        // Failure to watch the service is only logged. The work queue below is served regardless.
        try { WatchService(); } catch (Exception ex) { _log?.LogWarning(MODULE_ID, "FIPM-W007", $"Can't watch the DirectOutput service: {ex.Message}"); }

        foreach (var work in _work.GetConsumingEnumerable())
        {
            try { work(); } catch (Exception ex) { _log?.LogWarning(MODULE_ID, "FIPM-W001", $"FIP device change: {ex.Message}"); }
        }
    }

    private void StartDriver()
    {
        var native = DirectOutputNative.TryLoad(out var error);
        if (native is null)
        {
            // Only the exact "not found" error counts as not installed. Any other load error
            // counts as a failure.
            State = error == "not found" ? FipDriverState.NotInstalled : FipDriverState.Failed;
            _log?.LogWarning(MODULE_ID, "FIPM-001", $"Logitech FIP driver not available: {error}");
            return;
        }

        if (native.MissingExports.Length > 0)
            _log?.LogInfo(MODULE_ID, "FIPM-005", $"FIP driver {native.DllPath} has no {native.MissingExports}");

        var result = native.Initialize("HangarControl");
        if (result != 0)
        {
            State = FipDriverState.Failed;
            _log?.LogWarning(MODULE_ID, "FIPM-W002", $"Logitech FIP driver refused to start (0x{result:X8})");
            return;
        }

        // _native is set before registering and enumerating, because AddDevice ignores every
        // handle while _native is null.
        _native = native;
        native.RegisterDeviceCallback(_deviceCallback);
        EnumerateAndAdd(native);
        State = FipDriverState.Ready;

        _log?.LogInfo(MODULE_ID, "FIPM-002", $"Logitech FIP driver ready: {native.DllPath}, {_devices.Count} FIP(s)");
        if (_devices.Count > 0) Raise();

        // The driver sometimes needs a moment before it reports an already-plugged-in FIP. So if Windows sees one but the driver hasn't, try again.
        if (_devices.Count == 0 && WindowsSeesAFip())
        {
            // Retries up to 12 times, 5 s apart, for about a minute. Enumeration is queued because
            // it must run on the manager thread.
            new Thread(() =>
                {
                    for (var i = 0; i < 12 && _devices.Count == 0; i++)
                    {
                        Thread.Sleep(5000);
                        // A Disconnect or Reconnect has replaced the driver, so this retry belongs
                        // to a dead instance.
                        if (!ReferenceEquals(_native, native)) return;
                        try { _work.Add(() => { if (EnumerateAndAdd(native) > 0) Raise(); }); }
                        catch (InvalidOperationException) { break; }
                    }
                })
            { IsBackground = true, Name = "FIP enumerate retry" }.Start();
        }
    }

    /// <summary>Ask the driver which FIPs are plugged in and add any it knows about but we don't.</summary>
    private int EnumerateAndAdd(DirectOutputNative native)
    {
        // The callback appends, so leftovers from the last enumeration have to go first.
        _enumerated.Clear();
        var result = native.EnumerateDevices(_enumerateCallback);
        if (result != 0)
            _log?.LogWarning(MODULE_ID, "FIPM-W003", $"FIP enumeration failed (0x{result:X8})");

        var added = 0;
        foreach (var device in _enumerated.ToList())
            if (AddDevice(device)) added++;
        return added;
    }

    /// <summary>Watch the service and connect or disconnect as it starts and stops. Polled every five seconds.</summary>
    private void WatchService()
    {
        // With no service installed, no timer runs and _serviceRunning stays null.
        if (DirectOutputService.InstalledName() is null) return;

        var state = DirectOutputService.Query();
        // Records the starting state so the first tick doesn't reconnect for a state that hasn't
        // changed.
        lock (_gate) _serviceRunning = state == DirectOutputServiceState.Running;
        _log?.LogInfo(MODULE_ID, "FIPM-007", $"Saitek DirectOutput service: {state}");

        _serviceWatch = new System.Threading.Timer(_ => CheckService(), null, 5000, 5000);
    }

    /// <summary>Called by the timer, and after the service is asked to start.</summary>
    public void CheckService()
    {
        DirectOutputServiceState state;
        try { state = DirectOutputService.Query(); }
        catch { return; }

        // not installed, or Windows wouldn't say. Leave things as they are.
        if (state == DirectOutputServiceState.NotInstalled) return;

        var running = state == DirectOutputServiceState.Running;
        lock (_gate)
        {
            // Acts only on a change. A null state never equals a bool, so the first known state
            // always counts as one.
            if (_serviceRunning == running) return;
            _serviceRunning = running;
        }

        _log?.LogInfo(MODULE_ID, "FIPM-008",
                               running
                                   ? "Saitek DirectOutput service started, connecting the FIPs"
                                   : "Saitek DirectOutput service stopped, letting go of the FIPs");

        // Queued so the driver is only touched on the manager thread.
        try { _work.Add(running ? Reconnect : Disconnect); }
        catch (InvalidOperationException) { /* shutting down */ }
    }

    /// <summary>Let go of the FIPs and the driver, because the service has stopped.</summary>
    private void Disconnect()
    {
        List<FipDevice> devices;
        lock (_gate)
        {
            devices = _devices.Values.ToList();
            _devices.Clear();
        }

        // Devices are stopped outside the lock so device code can't block Devices or Find.
        foreach (var device in devices) device.Stop(removed: true);

        var native = _native;
        // Cleared before Deinitialize. Add work still queued then sees null and does nothing, and
        // the retry thread stops.
        _native = null;
        if (native is not null)
            try { native.Deinitialize(); }
            catch (Exception ex) { _log?.LogWarning(MODULE_ID, "FIPM-W008", $"FIP driver shutdown: {ex.Message}"); }

        Raise();
    }

    /// <summary>Start the driver afresh, because the service has started.</summary>
    private void Reconnect()
    {
        // Releases the old handles and driver before Initialize is called again.
        Disconnect();
        State = FipDriverState.Starting;
        try { StartDriver(); }
        catch (Exception ex)
        {
            State = FipDriverState.Failed;
            _log?.LogError(MODULE_ID, "FIPM-E002", "FIP driver could not be restarted", ex);
        }

        // StartDriver has already raised if it found devices, so listeners may get two events
        // here.
        Raise();
    }

    /// <summary>Is the Saitek DirectOutput service stopped or disabled?</summary>
    public static bool ServiceIsStopped()
    {
        var state = DirectOutputService.Query();
        return state is DirectOutputServiceState.Stopped or DirectOutputServiceState.Disabled;
    }

    /// <summary>Ask Windows to start the service, then recheck its state. Returns the error, if any.</summary>
    public static string? StartService()
    {
        var error = DirectOutputService.Start();
        // If the service isn't running yet, the 5 s timer picks up the change later.
        Instance.CheckService();
        return error;
    }

    private void OnDeviceChange(nint device, byte added, nint context)
    {
        try
        {
            // Runs on the driver's context, so it only queues. A completed queue throws, which is
            // caught.
            if (added != 0) _work.Add(() => { if (AddDevice(device)) Raise(); });
            else _work.Add(() => { if (RemoveDevice(device)) Raise(); });
        }
        catch (InvalidOperationException) { /* shutting down */ }
    }

    private bool AddDevice(nint handle)
    {
        var native = _native;
        if (native is null) return false;

        lock (_gate)
            if (_devices.ContainsKey(handle)) return false;

        var type = native.DeviceType(handle);
        var serial = native.SerialNumber(handle);
        _log?.LogInfo(MODULE_ID, "FIPM-006", $"Driver device: type {type}, serial '{serial}'");

        // X52 Pro devices share the driver but aren't FIPs. They are skipped and never stored.
        if (type == DirectOutputNative.DeviceTypeX52Pro) return false;

        if (type != DirectOutputNative.DeviceTypeFip && type != Guid.Empty)
            _log?.LogWarning(MODULE_ID, "FIPM-W005", $"Unknown DirectOutput device type {type}, treating it as a FIP");

        // Handle 0x1A2B becomes "unknown1A2B". This keeps ids and Find lookups distinct per
        // handle.
        if (string.IsNullOrEmpty(serial)) serial = "unknown" + handle.ToInt64().ToString("X");

        var device = new FipDevice(native, handle, serial);
        // A display that fails to start still gets registered, so the panel is listed.
        try { device.Start(); }
        catch (Exception ex) { _log?.LogWarning(MODULE_ID, "FIPM-W006", $"FIP {serial} connected but could not start its display: {ex.Message}"); }

        lock (_gate) _devices[handle] = device;

        _log?.LogInfo(MODULE_ID, "FIPM-003", $"FIP connected: {serial}");
        return true;
    }

    private bool RemoveDevice(nint handle)
    {
        FipDevice? device;
        lock (_gate)
            if (!_devices.Remove(handle, out device)) return false;

        device.Stop(removed: true);
        _log?.LogInfo(MODULE_ID, "FIPM-004", $"FIP removed: {device.Serial}");
        return true;
    }

    private void Raise()
    {
        // Caught here so a throwing handler during StartDriver doesn't get the driver marked
        // Failed.
        try { DevicesChanged?.Invoke(); }
        catch (Exception ex) { _log?.LogWarning(MODULE_ID, "FIPM-W004", $"FIP change handler: {ex.Message}"); }
    }

    /// <summary>Why the FIP isn't showing, if it isn't. null when it is showing, or when there's nothing wrong. Reads the current state, so a driver that has since been fixed or stopped is checked again.</summary>
    public static string? DriverProblem()
    {
        // Devices starts the driver, so the first call can block for up to 3 s.
        var shown = Instance.Devices.Count;
        var driver = Instance.State;

        // Already showing: always right, whatever the manager's remembered state says.
        if (shown > 0) return null;

        var seen = WindowsSeesAFip();

        // The service being stopped is checked first, because the driver needs it running to report any FIP.
        if (driver != FipDriverState.NotInstalled)
        {
            var service = DirectOutputService.Query();
            if (service is DirectOutputServiceState.Stopped or DirectOutputServiceState.Disabled)
                return $"The Saitek DirectOutput service is {(service == DirectOutputServiceState.Disabled
                    ? "set to Disabled"
                    : "stopped")
                }. Logitech's FIP driver needs it running for HangarControl to see your FIPs. SPAD.neXt asks you to stop it, so if you use both, start it again when you fly with HangarControl. Click Start Service (Windows asks for permission), or start Saitek DirectOutput in Windows Services. Your FIPs show up as soon as it's running, no restart needed.";
        }

        if (driver == FipDriverState.NotInstalled)
            return seen
                    ? "Windows sees a Logitech FIP, but Logitech's Flight Instrument Panel driver isn't installed (or was installed without administrator rights). Reinstall Logitech's Flight Instrument Panel driver: right click the installer and pick Run as administrator, then restart HangarControl. Installing it without administrator rights leaves it only half set up."
                    : null;

        if (driver == FipDriverState.Failed)
            return
                "Logitech's Flight Instrument Panel driver wouldn't start. Reinstall Logitech's Flight Instrument Panel driver: right click the installer and pick Run as administrator, then restart HangarControl. Installing it without administrator rights leaves it only half set up.";

        if (driver == FipDriverState.Ready && seen)
        {
            const string reinstall = "Reinstall Logitech's Flight Instrument Panel driver: right click the installer and pick Run as administrator, then restart HangarControl. Installing it without administrator rights leaves it only half set up.";
            // Lowercases the first letter so the shared sentence reads mid-sentence: "Reinstall…"
            // becomes "reinstall…".
            return
                $"Windows sees a Logitech FIP but the driver hasn't reported it yet. Unplug the FIP and plug it back in. If it still doesn't show, {char.ToLower(reinstall[0])}{reinstall.Substring(1)}";
        }

        // Starting, or Ready with nothing seen by Windows. Nothing to report.
        return null;
    }

    /// <summary>Is SPAD.neXt running?</summary>
    public static bool IsSpadRunning()
    {
        try
        {
            foreach (var p in Process.GetProcesses())
            using (p)
            {
                string name;
                // Processes that exit or deny access throw on ProcessName and are skipped.
                try { name = p.ProcessName; } catch { continue; }
                // Both words must appear, in any case and any order, e.g. "SPAD.neXt".
                if (name.Contains("spad", StringComparison.OrdinalIgnoreCase) && name.Contains("next", StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch { /* can't tell, so assume it isn't */ }
        return false;
    }
}
