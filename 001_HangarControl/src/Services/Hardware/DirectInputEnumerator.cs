/*
 * Lists attached DirectInput game controllers and turns them into device records used for binding.
 * GetRawDevices runs at most one enumeration at a time, on a worker task that uses one shared
 * DirectInput object. It waits a bounded time and otherwise returns a copy of the list the last
 * completed scan stored. That scan also updates the cache, clears the wedged state and raises
 * DeviceListUpdated when the set of GUIDs changes. Enumerate lazily maps each raw device to a
 * hardware ID, skips dedicated encoders, adds a capability signature for variable-capability
 * models, then dedupes by GUID and warns on shared VID/PID. All scan state is static and guarded
 * by _gate.
 */
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using SharpDX.DirectInput;

namespace HangarControl.Services.Hardware;

public sealed class DirectInputEnumerator : IDisposable
{
    /// <summary>
    /// One kept device as Enumerate reports it; HardwareId is null when neither the USB mapper nor
    /// the product GUID yields a VID/PID.
    /// </summary>
    public sealed class DeviceInfo
    {
        public Guid InstanceGuid { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public HardwareId? HardwareId { get; init; }

        public DeviceCapabilitySignature? CapabilitySignature { get; init; }

        /// <summary>
        /// A variable-capability device that has a signature is keyed by the signature's key, so
        /// the key follows the VID/PID and button, axis and hat counts instead of the per-instance
        /// GUID. Every other device falls back to InstanceGuid.ToString(), including a variable one
        /// whose HID capabilities could not be read.
        /// </summary>
        public string GetBindingKey()
        {
            if (CapabilitySignature != null && VariableCapabilityDevices.IsVariableCapabilityDevice(HardwareId))
            {
                return CapabilitySignature.ToKey();
            }
            return InstanceGuid.ToString();
        }
    }

    /// <summary>
    /// These sets make a missing hardware ID or a duplicate VID/PID log once per key for the life
    /// of the process. Entries are never removed, and AddOnceLocked locks each set itself.
    /// </summary>
    private static readonly HashSet<string> _hwIdFailuresLogged = new();
    private static readonly HashSet<string> _dupWarningsLogged = new();

    /// <summary>
    /// These hold the raw and kept counts from the previous Enumerate call. They start at -1, so
    /// the first call logs at Warning level; later calls log at Warning only when a count changes.
    /// </summary>
    private static readonly object _countLogGate = new();
    private static int _lastLoggedRawCount = -1;
    private static int _lastLoggedKeptCount = -1;

    // ---- One shared DirectInput, one worker, a bounded wait ------------------
    //
    // All scans share one DirectInput instance and at most one scan runs at a
    // time. Callers wait a bounded time and otherwise get the last list a scan
    // returned, so an unknown answer is reported as the last known good answer.
    private static readonly object _gate = new();
    private static DirectInput? _sharedDi;
    /// <summary>
    /// This is the single scan task. A new one starts only when it is null or completed, so scans
    /// never overlap.
    /// </summary>
    private static Task<List<DeviceInstance>>? _inFlight;
    private static DateTime _inFlightStartedUtc;
    /// <summary>
    /// Each successful scan replaces this list rather than changing it, and callers always get a
    /// copy made under _gate.
    /// </summary>
    private static List<DeviceInstance> _lastGood = new();
    private static DateTime _lastGoodStampUtc = DateTime.MinValue;
    /// <summary>
    /// Holds the GUID set of the last good list, which each new scan compares against to decide
    /// whether DeviceListUpdated fires.
    /// </summary>
    private static HashSet<Guid> _lastGoodGuids = new();
    private static bool _everSucceeded;
    /// <summary>
    /// A timed-out or faulted wait sets this, and only the next successful scan clears it, so the
    /// stall warning and the recovery message each log once per stall.
    /// </summary>
    private static bool _wedged;
    private static DateTime _wedgedSinceUtc;
    /// <summary>
    /// This flag is never reset, so the delayed stall check is scheduled at most once per process.
    /// </summary>
    private static bool _stallNotified;

    // Fires when nothing has ever been enumerated and the first scan is
    // still stuck after the grace period.
    public static event Action? DeviceScanStalledWithNoCache;

    // Fires when a completed scan returns a different device set than
    // the one it replaced.
    public static event Action? DeviceListUpdated;

    /// <summary>
    /// Every path returns a copy of the cached list; startThisCall true means that copy is returned
    /// without waiting. Once any scan has succeeded, a caller never waits on an unfinished scan.
    /// Before that, a caller waits up to timeoutMs. Example: on the first call the scan hangs and
    /// timeoutMs is 4000, so the caller waits 4 s, marks the state wedged and gets an empty list.
    /// </summary>
    public static List<DeviceInstance> GetRawDevices(int timeoutMs = 4000, bool canDeclareWedge = true)
    {
        bool startThisCall;
        Task<List<DeviceInstance>> scan;
        lock (_gate)
        {
            if (_inFlight == null || _inFlight.IsCompleted)
            {
                _inFlightStartedUtc = DateTime.UtcNow;
                _inFlight = Task.Run(() =>
                {
                    // The object is created lazily on the first scan's worker thread and reused by
                    // later scans; since scans never overlap, one thread uses it at a time.
                    _sharedDi ??= new DirectInput();
                    var devices = _sharedDi.GetDevices(
                        DeviceClass.GameControl,
                        DeviceEnumerationFlags.AttachedOnly).ToList();

                    var liveNow = new HashSet<Guid>();
                    foreach (var deviceInstance in devices)
                    {
                        liveNow.Add(deviceInstance.InstanceGuid);
                    }

                    bool changed;
                    // The cache update, the change check and the wedge recovery happen together
                    // under _gate, so readers never see a new list paired with stale GUIDs or
                    // flags.
                    lock (_gate)
                    {
                        // Comparing GUID sets means a reordered list of the same devices is no
                        // change. Swapping one device for another is a change, even when the count
                        // stays the same.
                        changed = !liveNow.SetEquals(_lastGoodGuids);
                        _lastGood = devices;
                        _lastGoodGuids = liveNow;
                        _lastGoodStampUtc = DateTime.UtcNow;
                        _everSucceeded = true;
                        if (_wedged)
                        {
                            var healedFor = DateTime.UtcNow - _wedgedSinceUtc;
                            App.Logger?.LogWarning(
                                nameof(DirectInputEnumerator),
                                "DIE-RECOVER",
                                $"DirectInput enumeration recovered after {healedFor.TotalSeconds:F0}s. " +
                                $"{devices.Count} device(s) now visible.");
                            _wedged = false;
                        }
                    }

                    if (changed)
                    {
                        // The delegate is copied once, so an unsubscribe between the null check
                        // and the call cannot cause a null invoke. The handler runs on its own
                        // task, so a slow or throwing subscriber cannot delay or fail the scan.
                        var handler = DeviceListUpdated;
                        if (handler != null)
                        {
                            App.Logger?.LogWarning(
                                nameof(DirectInputEnumerator),
                                "DIE-LIST-CHANGED",
                                $"Device list changed: {devices.Count} device(s). Notifying presence consumers.");
                            _ = Task.Run(() =>
                            {
                                try { handler(); }
                                catch (Exception ex)
                                {
                                    App.Logger?.LogWarning(
                                        nameof(DirectInputEnumerator),
                                        "DIE-NOTIFY-ERR",
                                        $"Device list subscriber threw: {ex.Message}");
                                }
                            });
                        }
                    }
                    return devices;
                });
                // This is read right after a scan starts; if an earlier scan had already
                // succeeded, the caller takes the cache instead of waiting on the new scan.
                startThisCall = _everSucceeded;
            }
            else
            {
                // ---- A SCAN IS ALREADY RUNNING, AND THE INTERESTING QUESTION
                //      IS WHETHER WE STOP WAITING FOR IT -- NOT WHO STARTED IT.
                var runningFor = (DateTime.UtcNow - _inFlightStartedUtc).TotalMilliseconds;
                // Before any success, a caller skips waiting when the scan has already run past
                // its timeout. For example, a scan at 5000 ms against a 4000 ms timeout returns
                // the empty cache at once.
                startThisCall = runningFor >= timeoutMs;

                if (_everSucceeded)
                {
                    startThisCall = true;
                }
            }
            scan = _inFlight!;
        }

        if (startThisCall && !scan.IsCompleted)
        {
            lock (_gate)
            {
                return new List<DeviceInstance>(_lastGood);
            }
        }

        bool onTime;
        try
        {
            // Wait throws when the scan faulted. The catch then counts a completed task as on
            // time, so the status check below chooses the failure message over the timeout one.
            onTime = scan.Wait(timeoutMs);
        }
        catch (Exception)
        {
            onTime = scan.IsCompleted;
        }

        lock (_gate)
        {
            if (onTime && scan.Status == TaskStatus.RanToCompletion)
            {
                return new List<DeviceInstance>(_lastGood);
            }

            // Callers passing canDeclareWedge false, meaning rescans and GUID-only checks, still
            // get the cache but never set the wedged state or start the stall check.
            if (!_wedged && canDeclareWedge)
            {
                _wedged = true;
                _wedgedSinceUtc = DateTime.UtcNow;

                var fallback = _everSucceeded
                    ? $"Using the last known good list ({_lastGood.Count} device(s)); binding still works from it."
                    : "No cached list yet, so no devices will list until enumeration recovers.";

                App.Logger?.LogWarning(
                    nameof(DirectInputEnumerator),
                    "DIE-WEDGED",
                    onTime
                        ? $"DirectInput enumeration failed: {scan.Exception?.GetBaseException().Message ?? "unknown error"}. {fallback}"
                        : $"DirectInput enumeration did not return within {timeoutMs}ms -- a device driver or an " +
                          $"input hook is not responding. {fallback}");

                // The 15 s delay lets a slow first scan finish on its own without raising
                // DeviceScanStalledWithNoCache; exceptions thrown by subscribers are swallowed.
                if (!_everSucceeded && !_stallNotified)
                {
                    _stallNotified = true;
                    _ = Task.Run(async () =>
                    {
                       await Task.Delay(15000).ConfigureAwait(false);
                       bool stillStalled;
                       lock (_gate) stillStalled = !_everSucceeded;

                       if (!stillStalled)
                        {
                            App.Logger?.LogWarning(
                                nameof(DirectInputEnumerator),
                                "DIE-STALL-CLEARED",
                                "First scan ran past its bound but completed on its own. No warning shown.");
                            return;
                        }

                        App.Logger?.LogWarning(
                            nameof(DirectInputEnumerator),
                            "DIE-STALL-CONFIRMED",
                            "No device scan has completed after 15s. Warning the user.");
                        try { DeviceScanStalledWithNoCache?.Invoke(); } catch { }
                    });
                }
            }
            return new List<DeviceInstance>(_lastGood);
        }
    }

    // ---- Re-run a scan later, without the caller waiting for it -------------


    public static void ScheduleRescan()
    {
       // Exchange returns the previous flag, so every call that arrives while a rescan is queued
       // returns at once, and a burst of hot-plug events yields one rescan.
       if (Interlocked.Exchange(ref _rescanQueued, 1) == 1)
       {
           return;
       }

       _ = Task.Run(async () =>
       {
           try
           {
               Task<List<DeviceInstance>> active;
               lock (_gate) active = _inFlight!;

               // This waits at most 10 s. Afterwards, GetRawDevices below joins a still-running
               // scan rather than starting a second one, because a new scan starts only once the
               // previous task completes.
               if (active != null && !active.IsCompleted)
               {
                   // Wait for the scan already in flight rather than stacking
                   // another enumeration behind a blocked driver call.
                   await Task.WhenAny(active, Task.Delay(10000)).ConfigureAwait(false);
               }

               // Clearing the flag before the scan means a device change that arrives during the
               // scan queues another rescan.
               Interlocked.Exchange(ref _rescanQueued, 0);
               GetRawDevices(timeoutMs: 15000, canDeclareWedge: false);
           }

           catch (Exception ex)
           {
               // The flag is cleared on failure too; otherwise it would stay set and no later
               // rescan could be queued.
               Interlocked.Exchange(ref _rescanQueued, 0);
               App.Logger?.LogWarning(nameof(DirectInputEnumerator), "DIE-RESCAN-FAIL",
                   $"Device change rescan failed: {ex.Message}");
           }
       });
   }


   // Coalesces a burst of hot-plug rescans into one.
   private static int _rescanQueued;

    /// <summary>
    /// This is an iterator, so nothing runs until the caller enumerates, and each enumeration
    /// repeats the GetRawDevices call and its logging. A failure on one device skips only that
    /// device; a failure outside the loop yields no devices.
    /// </summary>
    public IEnumerable<DeviceInfo> Enumerate()
    {
        var result = new List<DeviceInfo>();
        var logService = App.Logger;

        try
        {
            logService?.LogVerbose(nameof(DirectInputEnumerator), "DIE-001", "Starting DirectInput device enumeration");

            var all = GetRawDevices();

            double scanAge;
            lock (_gate)
            {
                // The cache age is in milliseconds, or -1 before any successful scan. An age under
                // 250 ms logs as a live scan; for example, an age of 1200 ms logs as "cached,
                // 1200ms old".
                scanAge = _lastGoodStampUtc == DateTime.MinValue
                    ? -1
                    : (DateTime.UtcNow - _lastGoodStampUtc).TotalMilliseconds;
            }

            bool countChangedForRaw;
            lock (_countLogGate)
            {
                // The count is only compared here; the stored counts are updated after the loop so
                // that the completion log can make its own comparison.
                countChangedForRaw = all.Count != _lastLoggedRawCount;
            }
            var rawLevel = countChangedForRaw ? LogLevel.Warning : LogLevel.Verbose;

            if (logService != null && logService.IsEnabled(nameof(DirectInputEnumerator), rawLevel))
            {
                logService.Log(rawLevel, nameof(DirectInputEnumerator), "DIE-RAW",
                    $"{all.Count} raw device(s) " +
                    (scanAge < 0 ? "(no completed scan yet)" :
                     scanAge < 250 ? "(live scan)" :
                     $"(cached, {scanAge:F0}ms old)"));
            }

            foreach (var deviceInstance in all)
            {
                try
                {
                    // ProductName is preferred and InstanceName is the fallback; "Device" is used
                    // when both are blank.
                    var rawName = string.IsNullOrWhiteSpace(deviceInstance.ProductName)
                        ? deviceInstance.InstanceName
                        : deviceInstance.ProductName;

                    var displayName = string.IsNullOrWhiteSpace(rawName) ? "Device" : rawName.Trim();

                    logService?.LogVerbose(nameof(DirectInputEnumerator), "DIE-002",
                        $"Found device: {displayName} (GUID: {deviceInstance.InstanceGuid})");

                    // The USB mapper is tried first, and decoding the product GUID is the fallback
                    // when the mapper returns null.
                    var hardwareId = UsbDeviceMapper.GetHardwareId(deviceInstance.InstanceGuid, displayName);
                    if (hardwareId == null)
                    {
                        hardwareId = ExtractHardwareIdFromProductGuid(deviceInstance.ProductGuid, displayName, logService);
                    }

                     if (hardwareId != null)
                     {
                         logService?.LogVerbose(nameof(DirectInputEnumerator), "DIE-003",
                             $"  Hardware ID: VID=0x{hardwareId.VendorId:X4}, PID=0x{hardwareId.ProductId:X4}");

                         // Devices found in the dedicated encoder registry are left out of the
                         // result, which is why the kept count can be lower than the raw count.
                         if (DedicatedEncoders.DedicatedEncoderRegistry.IsDedicatedEncoder(hardwareId.VendorId, hardwareId.ProductId))
                        {
                            logService?.LogVerbose(nameof(DirectInputEnumerator), "DIE-003a", "  SKIPPING: Device handled by DedicatedEncoderRuntime");
                            continue;
                        }
                    }
                    else
                    {
                        // The key combines GUID and name, so each unidentified device warns once
                        // per process.
                        var key = $"{deviceInstance.InstanceGuid}|{displayName}";
                        if (AddOnceLocked(_hwIdFailuresLogged, key))
                        {
                            logService?.LogWarning(nameof(DirectInputEnumerator), "DIE-004",
                                $"  Failed to get hardware ID for {displayName}");
                        }
                    }

                    DeviceCapabilitySignature? capabilitySignature = null;
                    // HID capabilities are read only for variable-capability models. If the read
                    // returns null or invalid data, the signature stays null and GetBindingKey
                    // falls back to the GUID.
                    if (hardwareId != null && VariableCapabilityDevices.IsVariableCapabilityDevice(hardwareId))
                    {
                        var hidCaps = HidCapabilitiesReader.GetCapabilities(deviceInstance.InstanceGuid, displayName);
                        if (hidCaps != null && hidCaps.IsValid)
                        {
                            capabilitySignature = new DeviceCapabilitySignature
                            {
                                VendorId = hardwareId.VendorId,
                                ProductId = hardwareId.ProductId,
                                ButtonCount = hidCaps.ButtonCount,
                                AxisCount = hidCaps.AxisCount,
                                HatCount = hidCaps.HatSwitchCount
                            };
                            logService?.LogVerbose(nameof(DirectInputEnumerator), "DIE-006",
                                $"  Variable device detected: {capabilitySignature.ToKey()}");
                        }
                    }

                    result.Add(new DeviceInfo
                    {
                        InstanceGuid = deviceInstance.InstanceGuid,
                        DisplayName = displayName,
                        HardwareId = hardwareId,
                        CapabilitySignature = capabilitySignature
                    });
                }
                catch (Exception ex)
                {
                    logService?.LogWarning(nameof(DirectInputEnumerator), "DIE-DEV-FAIL",
                        $"Skipping device {deviceInstance.InstanceGuid} — {ex.GetType().Name}: {ex.Message}");
                }
            }

            bool countChangedForKept;
            lock (_countLogGate)
            {
                // The raw count is compared again because it has not been stored yet; both counts
                // are then saved for the next call.
                countChangedForKept = all.Count != _lastLoggedRawCount
                    || result.Count != _lastLoggedKeptCount;

                _lastLoggedRawCount = all.Count;
                _lastLoggedKeptCount = result.Count;
            }

            var levelToUse = countChangedForKept ? LogLevel.Warning : LogLevel.Verbose;

            if (logService != null && logService.IsEnabled(nameof(DirectInputEnumerator), levelToUse))
            {
                logService.Log(levelToUse, nameof(DirectInputEnumerator), "DIE-005",
                    $"Enumeration complete: {result.Count} of {all.Count} device(s) kept");
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(
                nameof(DirectInputEnumerator),
                "DIE-ENUM-FAIL",
                "DirectInput enumeration failed outright, reporting no devices",
                ex);
            yield break;
        }

        // Keeping the last record per GUID and sorting by GUID makes the output order stable
        // across calls, whatever order DirectInput returns.
        var distinct = result
            .GroupBy(d => d.InstanceGuid)
            .Select(g => g.Last())
            .OrderBy(d => d.InstanceGuid)
            .ToList();

        // Warn about different devices that report the same VID/PID.

        var vidPidCounts = new Dictionary<string, int>();
        // This first pass counts devices per VID:PID key. For example, two pads that both report
        // 1234:5678 give a count of 2, and each gets a warning in the second pass.
        foreach (var d in distinct)
        {
            if (d.HardwareId != null)
            {
                var hwKey = $"{d.HardwareId.VendorId:X4}:{d.HardwareId.ProductId:X4}";
                vidPidCounts.TryGetValue(hwKey, out var c);
                vidPidCounts[hwKey] = c + 1;
            }
        }

        var dupLog = App.Logger;

        foreach (var d in distinct)
        {
            if (d.HardwareId != null)
            {
                var hwKey = $"{d.HardwareId.VendorId:X4}:{d.HardwareId.ProductId:X4}";
                if (vidPidCounts.TryGetValue(hwKey, out var count) && count > 1)
                {
                    var dedupKey = $"{hwKey}|{d.InstanceGuid}";
                    // The key combines VID/PID and GUID, so a given duplicate warns once per
                    // process even across repeated enumerations.
                    if (AddOnceLocked(_dupWarningsLogged, dedupKey))
                    {
                        dupLog?.LogWarning(nameof(DirectInputEnumerator), "DIE-007",
                            $"Multiple devices with same VID/PID detected: {d.DisplayName} ({hwKey}) GUID={d.InstanceGuid} — possible phantom duplicate");
                    }
                }
            }

            yield return d;
        }
    }

    /// <summary>
    /// Decodes a VID and PID from a DirectInput product GUID. It returns null unless the last six
    /// bytes match a fixed marker and both IDs are nonzero; any exception also yields null.
    /// </summary>
    private static HardwareId? ExtractHardwareIdFromProductGuid(Guid productGuid, string deviceName, ILogService? log)
    {
        try
        {
            var guidBytes = productGuid.ToByteArray();
            if (guidBytes.Length < 16 ||
                guidBytes[10] != 0x50 || guidBytes[11] != 0x49 ||
                guidBytes[12] != 0x44 || guidBytes[13] != 0x56 ||
                guidBytes[14] != 0x49 || guidBytes[15] != 0x44)
            {
                return null;
            }

            // BitConverter reads in the machine's byte order; on little-endian hardware, bytes 34
            // 12 78 56 give VID 0x1234 and PID 0x5678.
            var vid = BitConverter.ToUInt16(guidBytes, 0);
            var pid = BitConverter.ToUInt16(guidBytes, 2);

            if (vid == 0 || pid == 0)
                return null;

            log?.LogVerbose(nameof(DirectInputEnumerator), "DIE-008",
                $"Extracted VID/PID from ProductGuid for '{deviceName}': VID=0x{vid:X4}, PID=0x{pid:X4}");

            return new HardwareId(vid, pid);
        }
        catch
        {
            return null;
        }
    }

    private static bool AddOnceLocked(HashSet<string> set, string key)
    {
        // Locking the set itself keeps concurrent Enumerate calls from corrupting it. The result
        // is true only the first time a key is added.
        lock (set) return set.Add(key);
    }

    /// <summary>
    /// This check uses a shorter 2 s wait and never declares a wedge; any exception yields an empty
    /// set.
    /// </summary>
    public HashSet<Guid> EnumerateGuidsOnly()
    {
        var guids = new HashSet<Guid>();
        try
        {
            foreach (var deviceInstance in GetRawDevices(timeoutMs: 2000, canDeclareWedge: false))
                guids.Add(deviceInstance.InstanceGuid);
        }

        catch
        {
        }


        return guids;
    }

   /// <summary>
   /// There is nothing per instance to release: the DirectInput object and all scan state are
   /// static and shared by every instance.
   /// </summary>
   public void Dispose()
   {
   }
}
