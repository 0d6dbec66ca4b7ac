using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HidSharp;
using HidSharp.Reports;

namespace HangarControl.Services.Hardware
{
    /// <summary>
    /// A HID enumeration that cannot stall the application.
    ///
    /// Why this exists
    /// ---------------
    /// <c>HidSharp.DeviceList.Local.GetHidDevices()</c> and the per-device string and
    /// descriptor reads go to the device driver synchronously. One driver that stops
    /// answering is enough to hold the calling thread for as long as the driver takes.
    ///
    /// <para>This class keeps the enumeration off the calling thread, waits only a bounded
    /// time for it, and answers from the last list that finished while one enumeration is
    /// still in flight.</para>
    /// </summary>
    public static class SafeHidDeviceList
    {
        /// <summary>
        /// Used as the module id in every log entry this class writes, so all HIDSAFE codes can be
        /// filtered by it.
        /// </summary>
        private const string MODULE_ID = "SafeHidDeviceList";

        // Wait this long before answering with the last known list.
        public const int DefaultEnumerateTimeoutMs = 3000;

        // Bound for a single string read.
        public const int DefaultStringTimeoutMs = 500;

        // Report descriptors are larger than small string reads, so they get a longer bound.
        public const int DefaultDescriptorTimeoutMs = 1000;

        // Reuse results this fresh without touching the driver at all.
        public const int DefaultMaxAgeMs = 1000;

        /// <summary>
        /// Guards all of the static state below. Driver calls are never made while it is held, so a
        /// hung driver cannot keep other callers waiting on the lock.
        /// </summary>
        private static readonly object _gate = new object();

        // Last successful result, always valid to hand out
        private static IReadOnlyList<HidDevice> _lastGood = new List<HidDevice>();
        private static DateTime _lastGoodAtUtc = DateTime.MinValue;

        // The one enumeration currently in flight, if any.
        private static Task<IReadOnlyList<HidDevice>>? _inFlight;

        // Paths whose read already timed out once this session and whose VID/PID is not a
        // supported device. These are skipped for the rest of the session.
        private static readonly HashSet<string> _badPaths = new(StringComparer.OrdinalIgnoreCase);

        // Read results keyed by device and read kind. A report descriptor and a product name
        // are different values off the same device, so they never share an entry, and a null
        // result is never cached because null also means "timed out".
        private static readonly Dictionary<string, object> _resultCache = new(StringComparer.OrdinalIgnoreCase);

        // False until the first enumeration has completed successfully in this session.
        public static bool HasEverEnumerated
        {
            // Read under the gate because it is set from whichever thread finishes an enumeration.
            get { lock (_gate) return _everSucceeded; }
        }

        // A read that timed out stays owned by its thread and can finish later. Until it does,
        // returning to the same device would spend another thread on the same driver call.
        private static readonly Dictionary<string, Task> _pendingReads = new(StringComparer.OrdinalIgnoreCase);

        // A timed out read on a supported VID/PID does not mark the path as unusable; the read
        // is retried after this long instead.
        private static readonly Dictionary<string, long> _retryAfterTick = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Compared against Environment.TickCount64. That count never goes backwards, so changing
        /// the wall clock does not shorten or extend the retry wait.
        /// </summary>
        private const int KnownDeviceRetryMs = 60_000;

        // VID/PID pairs whose first timeout has already been logged at warning level. Later
        // timeouts for the same pair are logged at verbose level only.
        private static readonly HashSet<int> _timeoutLoggedVidPid = new();

        /// <summary>True once an enumeration has been abandoned and the hang is still present.</summary>
        public static bool IsWedged
        {
            get { lock (_gate) return _wedged; }
        }

        /// <summary>
        /// Raised once, the first time enumeration is found to be wedged, with the number of
        /// devices in the last known list.
        /// </summary>
        public static event Action<int>? HidAccessBlocked;

        /// <summary>Raised once HID enumeration starts completing again after a blockage.</summary>
        public static event Action? HidAccessRecovered;

        // Set once the same enumeration has stayed incomplete for SustainedStallMs.
        private static bool _wedged;
        private static DateTime _wedgedSinceUtc;
        private static bool _everSucceeded;
        private const int SustainedStallMs = 10_000;

        private static Task<IReadOnlyList<HidDevice>>? _stalledTask;
        private static DateTime _stalledSinceUtc;
        private static bool _blockedNotified;

        /// <summary>
        /// Enumerates HID devices without ever blocking for longer than
        /// <see cref="DefaultEnumerateTimeoutMs"/>. On timeout, or while a stalled enumeration in
        /// this class is still pending, this returns the last completed list.
        /// </summary>
        public static IReadOnlyList<HidDevice> GetHidDevices()
        {
            // The result can be up to DefaultMaxAgeMs old. A caller that has just seen a device
            // arrive should use GetHidDevicesFresh.
            return Enumerate(DefaultMaxAgeMs, DefaultEnumerateTimeoutMs);
        }

        /// <summary>
        /// Skips the short-lived cache while still reusing the one in-flight enumeration.
        /// </summary>
        public static IReadOnlyList<HidDevice> GetHidDevicesFresh()
        {
            return Enumerate(0, DefaultEnumerateTimeoutMs);
        }

        public static IReadOnlyList<HidDevice> GetHidDevicesFresh(int vendorId, int productId)
        {
            // Filtering happens after the shared enumeration, so a VID/PID query never starts its
            // own driver call.
            return Enumerate(0, DefaultEnumerateTimeoutMs)
                .Where(d => d.VendorID == vendorId && d.ProductID == productId)
                .ToList();
        }

        private static IReadOnlyList<HidDevice> Enumerate(int maxAgeMs, int timeoutMs)
        {
            Task<IReadOnlyList<HidDevice>> task;
            lock (_gate)
            {
                // maxAgeMs of 0 turns this shortcut off. Before the first success, the empty
                // initial list is never handed out as "fresh".
                if (maxAgeMs > 0 && _everSucceeded && (DateTime.UtcNow - _lastGoodAtUtc).TotalMilliseconds < maxAgeMs)
                    return _lastGood;

                // One enumeration at a time. Overlapping calls would otherwise queue more
                // threads behind the hung driver.
                if (_inFlight != null && !_inFlight.IsCompleted && ReferenceEquals(_stalledTask, _inFlight))
                    timeoutMs = 0;

                // A new enumeration starts only when none is running. A caller that arrives while
                // one is still in its first wait joins that same task.
                if (_inFlight == null || _inFlight.IsCompleted)
                {
                    _inFlight = Task.Run(
                        () => (IReadOnlyList<HidDevice>)DeviceList.Local.GetHidDevices().ToList());
                }

                task = _inFlight;
            }

            bool completed;
            // Wait throws AggregateException when the task faulted. The catch reads IsCompleted
            // instead, so a fault is reported through the "completed but failed" branch below.
            try { completed = task.Wait(timeoutMs); }
            catch { completed = task.IsCompleted; }

            bool blockedJustCleared = false;
            bool blockedJustDetected = false;
            int deviceesInStall = 0;

            try
            {
                lock (_gate)
                    {
                        // Result is read only after RanToCompletion is confirmed, so reading it
                        // here cannot throw.
                        if (completed && task.Status == TaskStatus.RanToCompletion)
                        {
                            _lastGood = task.Result;
                            _lastGoodAtUtc = DateTime.UtcNow;
                            _everSucceeded = true;
                            _stalledTask = null;

                            if (_wedged)
                            {
                                var stalledFor = DateTime.UtcNow - _wedgedSinceUtc;
                                App.Logger?.LogWarning(MODULE_ID, "HIDSAFE-003",
                                    $"HID enumeration recovered after {stalledFor.TotalSeconds:F0}s. " +
                                    $"{_lastGood.Count} device(s) now visible.");
                                _wedged = false;
                                blockedJustCleared = true;
                            }

                            return _lastGood;
                        }

                        if (completed)
                        {
                            // Enumerate itself threw rather than hanging. Keep the last list.
                            App.Logger?.LogWarning(MODULE_ID, "HIDSAFE-002",
                                $"HID enumeration failed: {task.Exception?.GetBaseException().Message ?? "unknown error"}. " +
                                $"Continuing with the last known list of {_lastGood.Count} device(s).");
                            return _lastGood;
                        }

                        // The stall clock starts at the first timed-out wait on this task, not at
                        // the moment the task was started.
                        if (!ReferenceEquals(_stalledTask, task))
                        {
                            _stalledTask = task;
                            _stalledSinceUtc = DateTime.UtcNow;
                        }

                        if (!_wedged && (DateTime.UtcNow - _stalledSinceUtc).TotalMilliseconds >= SustainedStallMs)
                        {
                            _wedged = true;
                            _wedgedSinceUtc = _stalledSinceUtc;
                            deviceesInStall = _lastGood.Count;

                            // _blockedNotified is never reset. HidAccessBlocked is therefore
                            // raised at most once per session, while HidAccessRecovered is raised
                            // every time _wedged clears.
                            if (!_blockedNotified)
                            {
                                _blockedNotified = true;
                                blockedJustDetected = true;
                            }

                            App.Logger?.LogError(MODULE_ID, "HIDSAFE-001",
                                $"HID enumeration has not completed for {SustainedStallMs}ms. A connected USB device is not " +
                                "responding to Windows and has blocked HID access for the whole process. " +
                                $"Continuing with the last known list of {_lastGood.Count} device(s). " +
                                "Unplugging the device that is not responding will release it.");
                        }

                        return _lastGood;
                    }
                }
                finally
                {
                    // Runs after the lock is released on every return path, so no handler ever
                    // runs while _gate is held. A throwing handler cannot replace the list being
                    // returned.
                    if (blockedJustDetected)
                        try { HidAccessBlocked?.Invoke(deviceesInStall); } catch { }
                    if (blockedJustCleared)
                        try { HidAccessRecovered?.Invoke(); } catch { }
                }
            }

        public static IReadOnlyList<HidDevice> GetHidDevices(int vendorId, int productId)
        {
            // Uses the cached path, so it may be up to DefaultMaxAgeMs old, unlike the Fresh
            // overload.
            return GetHidDevices().Where(d => d.VendorID == vendorId && d.ProductID == productId).ToList();
        }

        /// <summary>
        /// Product name with the same bounded-wait and give-up behaviour as enumeration.
        /// </summary>
        public static string? TryGetProductName(HidDevice device, int timeoutMs = DefaultStringTimeoutMs)
        {
            return RunBounded(() => device.GetProductName(), device, "product name", timeoutMs, cacheResult: true);
        }

        public static string? TryGetManufacturer(HidDevice device, int timeoutMs = DefaultStringTimeoutMs)
        {
            return RunBounded(() => device.GetManufacturer(), device, "manufacturer", timeoutMs, cacheResult: true);
        }

        /// <summary>
        /// Report descriptor with a bounded wait.
        ///
        /// Unlike the string reads, this result is not cached. A device that timed out here can
        /// answer a moment later, so each call reads the descriptor again.
        /// </summary>
        public static ReportDescriptor? TryGetReportDescriptor(HidDevice device, int timeoutMs = DefaultDescriptorTimeoutMs)
        {
            return RunBounded(() => device.GetReportDescriptor(), device, "report descriptor", timeoutMs, cacheResult: false);
        }

        public static bool IsSupportedDevice(int vendorId, int productId)
        {
            // A match on these IDs decides the device is supported, without consulting the
            // registry.
            if (vendorId is 0x06A3 or 0x294B or 0x4098 or 0xA316 or 0xA616 or 0xC687) return true;
            if (vendorId == 0x16D0 && productId == 0x0E8A) return true;

            // The set of dedicated encoders HC itself knows how to drive.
            try
            {
                // If the registry throws, the device is treated as unsupported, so a timeout on it
                // leads to the path being skipped for the session.
                return Services.DedicatedEncoders.DedicatedEncoderRegistry.IsDedicatedEncoder(vendorId, productId);
            }
            catch { return false; }
        }

        /// <summary>
        /// Run a blocking read on a dedicated thread and stop waiting for it after
        /// <paramref name="timeoutMs"/>.
        ///
        /// <para>There is no retry within a call. A device whose read timed out is either skipped
        /// for the rest of the session or, for a supported VID/PID, retried after a delay.</para>
        ///
        /// <para>A timeout only stops the caller from waiting; the stalled read keeps its thread
        /// until the driver finally answers. A late answer is still cached when caching is
        /// requested.</para>
        /// </summary>
        private static T? RunBounded<T>(Func<T?> read, HidDevice device, string what, int timeoutMs, bool cacheResult) where T : class
        {
            string path;
            int vid;
            int pid;
            try
            {
                // Reading these properties can itself fail. In that case the caller gets null and
                // no read is started.
                path = device.DevicePath ?? string.Empty;
                vid = device.VendorID;
                pid = device.ProductID;
            }
            catch
            {
                return null;
            }

            // Key includes the read kind because a report descriptor and a product name are
            // different values off the same device and must never stand in for each other.
            var cacheKey = what + "|" + path;

            try
            {
                Task<T?> readTask;
                lock (_gate)
                {
                    // An empty path gets no per-device bookkeeping: no skip list, no cache, no
                    // retry delay, no pending tracking. Every call on such a device starts a new
                    // read.
                    if (path.Length > 0)
                    {
                        if (_badPaths.Contains(path))
                            return null;

                        // A result a previous call already waited for this session.
                        if (cacheResult && _resultCache.TryGetValue(cacheKey, out var cached))
                            return cached as T;

                        // The cache is checked before the retry delay. A late answer stored by the
                        // continuation is therefore served even during the 60 s wait.
                        if (_retryAfterTick.TryGetValue(path, out var retryAt))
                        {
                            if (Environment.TickCount64 < retryAt)
                                return null;
                            _retryAfterTick.Remove(path);
                        }

                        // Still running from an earlier timeout. Issuing another read here would
                        // only park another thread behind the same stuck driver call.
                        if (_pendingReads.TryGetValue(path, out var pending) && !pending.IsCompleted)
                            return null;
                    }

                    try
                    {
                        // LongRunning gives each read its own thread, so a read that never
                        // returns does not hold a thread from the pool.
                        readTask = Task.Factory.StartNew(
                            () => { try { return read(); } catch { return null; } },
                            CancellationToken.None,
                            TaskCreationOptions.LongRunning,
                            TaskScheduler.Default);
                    }
                    catch
                    {
                        return null;
                    }
                }

                bool completed;
                try { completed = readTask.Wait(timeoutMs); }
                catch { completed = readTask.IsCompleted; }
                if (completed)
                {
                    T? doneValue = readTask.Status == TaskStatus.RanToCompletion ? readTask.Result : null;
                    if (path.Length > 0)
                    {
                        lock (_gate)
                        {
                            // The entry is removed only if it refers to this task, so an entry
                            // belonging to a different read is left alone.
                            if (_pendingReads.TryGetValue(path, out var pending) && ReferenceEquals(pending, readTask))
                                _pendingReads.Remove(path);
                            // Only a real result is worth keeping for the rest of the session.
                            if (cacheResult && doneValue != null)
                                _resultCache[cacheKey] = doneValue;
                        }
                    }
                    return doneValue;
                }

                if (path.Length > 0 && cacheResult)
                {
                    // Remember the late answer if one arrives, but never block anything on it.
                    readTask.ContinueWith(t =>
                    {
                        if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                            lock (_gate) _resultCache[cacheKey] = t.Result;
                    }, TaskScheduler.Default);
                }

                // A supported device is kept and retried later; anything else is skipped for
                // the rest of the session.
                bool supportedDevice = IsSupportedDevice(vid, pid);

                bool newTimeoutDevice;
                lock (_gate)
                {
                    if (path.Length > 0)
                    {
                        // Keep it observable only while it is still running.
                        if (!readTask.IsCompleted)
                            _pendingReads[path] = readTask;

                        // The path is marked even if the read has finished late by now. The late
                        // result is still used through the cache, but only for supported devices,
                        // because _badPaths is checked first.
                        if (supportedDevice)
                            _retryAfterTick[path] = Environment.TickCount64 + KnownDeviceRetryMs;
                        else
                            _badPaths.Add(path);
                    }

                    // Packs both IDs into one int: VID 0x1234 and PID 0x5678 give 0x12345678. The
                    // mask keeps the PID inside the low 16 bits.
                    newTimeoutDevice = _timeoutLoggedVidPid.Add(vid << 16 | pid & 0xffff);
                }

                var note = supportedDevice
                    ? $"HID device VID:{vid:X4} PID:{pid:X4} did not return its {what} within {timeoutMs}ms. " +
                      $"HC supports this device and identifies it by VID/PID, so it stays in use; the read is " +
                      $"tried again in {KnownDeviceRetryMs / 1000}s."
                    : $"HID device VID:{vid:X4} PID:{pid:X4} did not return its {what} within {timeoutMs}ms. " +
                      "That interface will be skipped for the rest of this session.";

                // The first timeout per VID/PID is a warning; repeats for the same VID/PID are
                // logged at verbose level only.
                if (newTimeoutDevice)
                    App.Logger?.LogWarning(MODULE_ID, "HIDSAFE-010", note);
                else
                    App.Logger?.LogVerbose(MODULE_ID, "HIDSAFE-010", note);

                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
