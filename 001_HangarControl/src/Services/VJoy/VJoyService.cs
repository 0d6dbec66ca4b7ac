using System.Collections.Concurrent;
using System.IO;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;

namespace HangarControl.Services.VJoy
{
    /// <summary>
    /// Service for interacting with vJoy virtual joystick driver.
    /// Manages multiple vJoy devices (virtual joysticks) and provides methods to send button and axis signals.
    /// </summary>
    /// <remarks>
    /// Device IDs 1-16 representing vJoy devices configured in the vJoy Configuration Utility.
    /// Each device can have buttons and axes configured. This service handles acquisition, signal transmission,
    /// and proper cleanup of all devices.
    /// </remarks>
    public sealed class VJoyService : IDisposable
    {
        /// <summary>
        /// Identifies this service in every trace and log entry it writes.
        /// </summary>
        private const string MODULE_ID = "VJoyService";
        private static VJoyService? _instance;
        private static readonly object _lock = new object();
        private object? _vjoy;
        private bool _driverAvailable;
        private bool _disposed;
        /// <summary>
        /// Static and set before the first attempt, so the native load is tried at most once per
        /// process, even when that attempt fails.
        /// </summary>
        private static bool _nativeLoadAttempted;
        /// <summary>
        /// With TapGapMs, one queued tap takes about 70 ms, so a full queue of 16 plays out in
        /// roughly 1.1 s.
        /// </summary>
        private const int TapDownMs = 40;
        private const int TapGapMs = 30;
        private const int MaxPendingTaps = 16;

        /// <summary>
        /// Loads the native vJoyInterface library from its vJoy install folder.
        /// The managed wrapper P/Invokes the unmanaged "vJoyInterface" DLL, which lives under
        /// {vJoy}\x64\. Because that directory is not on the default PATH, a bare
        /// LoadLibrary("vJoyInterface") fails, so we search the uninstall registry first, then probe
        /// the common install roots. Loaded once, up front, so the later managed P/Invoke binds to
        /// the already-resident image.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        /// <summary>
        /// Later probes call this again, but after the first call it returns at once, so any later
        /// find relies on the module being resident already.
        /// </summary>
        private static void EnsureNativeInterfaceLoaded()
        {
            if (_nativeLoadAttempted)
                return;
            _nativeLoadAttempted = true;

            try
            {
                foreach (string root in GetVJoyInstallRoots())
                {
                    string nativePath = Path.Combine(root, "x64", "vJoyInterface.dll");
                    // The returned handle is discarded and never freed, so a loaded module stays
                    // resident for the life of the process. The first root that loads wins.
                    if (File.Exists(nativePath) && LoadLibraryW(nativePath) != IntPtr.Zero)
                        return;
                }
            }
            catch
            {
                // Fall through: IsDriverAvailable will simply report false if not found.
            }
        }

        /// <summary>
        /// Candidate vJoy install root folders.
        /// Registry-first, then the default install locations.
        /// </summary>
        private static List<string> GetVJoyInstallRoots()
        {
            // Order matters: registry roots come first and are tried first by the loader. AddRoot
            // drops later duplicates.
            var roots = new List<string>();

            // Registry uninstall entries (authoritative when present). Check both registry views.
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, view);
                    using var uninstall = hklm.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall == null)
                        continue;

                    foreach (string sub in uninstall.GetSubKeyNames())
                    {
                        try
                        {
                            using var app = uninstall.OpenSubKey(sub);
                            string? displayName = app?.GetValue("DisplayName") as string;
                            // A substring match, so any uninstall entry whose display name
                            // contains "vJoy" in any case counts.
                            if (displayName == null
                                || displayName.IndexOf("vJoy", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;

                            string? installLocation = app?.GetValue("InstallLocation") as string;
                            AddRoot(installLocation, roots);
                        }
                        catch { /* Ignore individual subkey errors */ }
                    }
                }
                catch { /* Ignore registry access errors */ }
            }

            // Known/likely default install locations (vJoy 2.1.x installs to Program Files\vJoy).
            AddRoot(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "vJoy"), roots);
            // In a 64-bit process ProgramW6432 normally names the same folder as ProgramFiles, and
            // AddRoot's dedupe drops the repeat.
            AddRoot(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "vJoy"), roots);
            string? programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
            if (!string.IsNullOrWhiteSpace(programW6432))
                AddRoot(Path.Combine(programW6432, "vJoy"), roots);

            return roots;
        }

        private static void AddRoot(string? path, List<string> roots)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            // Trailing separators are removed so that "C:\vJoy\" and "C:\vJoy" dedupe to one root.
            // A path made only of backslashes becomes empty and is rejected below.
            string trimmed = path.Trim().TrimEnd('\\');
            if (trimmed.Length == 0)
                return;
            // Only existing folders are kept, so every returned root is a real directory.
            if (!Directory.Exists(trimmed))
                return;
            // Dedupe (case-insensitive — Windows paths).
            if (roots.Exists(r => string.Equals(r, trimmed, StringComparison.OrdinalIgnoreCase)))
                return;

            roots.Add(trimmed);
        }

        /// <summary>
        /// Singleton instance of VJoyService.
        /// </summary>
        public static VJoyService Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The lock ensures the private constructor runs once, even if several threads
                    // see null at the same time.
                    lock (_lock)
                    {
                        // The constructor swallows its own failures, so Instance never throws
                        // because of a missing driver.
                        _instance ??= new VJoyService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Gets whether the vJoy driver is available.
        /// The vJoy driver may load after app start, so a negative result is re-probed on access
        /// once the cool-off window has elapsed; a positive result is kept.
        /// </summary>
        public bool IsDriverAvailable
        {
            // A true result is never re-checked. A false one is re-probed at most once per
            // ProbeInterval (3 s). The constructor never sets _lastProbeUtc, so the first access
            // after a failed start probes at once.
            get
            {
                // The driver was not found: re-probe if the cool-off window has elapsed so a
                // late-loading driver is discovered.
                if (!_driverAvailable && !_disposed
                    && DateTime.UtcNow - _lastProbeUtc >= ProbeInterval)
                    ReprobeDriver();
                return _driverAvailable;
            }
        }

        /// <summary>
        /// Re-checks for the vJoy driver now.
        /// </summary>
        public void RefreshDriverState()
        {
            // This skips the cool-off window, unlike IsDriverAvailable.
            if (_disposed) return;
            ReprobeDriver();
        }

        private void ReprobeDriver()
        {
            // A probe is single-flight. Racing probes would both try to create the native
            // interface (multiple instances) and race on the cache.
            lock (_probeLock)
            {
                _lastProbeUtc = DateTime.UtcNow;
                try
                {
                    // The vJoy driver (and its native interface DLLs) may load asynchronously,
                    // so check availability at the time of use — which can be long after this
                    // singleton was first constructed at app start.
                    EnsureNativeInterfaceLoaded();
                    // An existing interface object is reused. Only a null one, from a failed start
                    // or a previous exception, is created again.
                    _vjoy ??= VJoyNative.TryCreate();
                    _driverAvailable = _vjoy != null && VJoyNative.IsEnabled(_vjoy);
                }
                catch
                {
                    _driverAvailable = false;
                    _vjoy = null; // Force re-create on the next attempt
                }
            }
        }

        /// <summary>
        /// Sets the state of a specific button on a vJoy device.
        /// </summary>
        /// <param name="deviceId">vJoy device ID (1-16)</param>
        /// <param name="buttonNumber">Button number (1-128)</param>
        /// <param name="pressed">True to press (set to 1), False to release (set to 0)</param>
        public void SetButton(uint deviceId, uint buttonNumber, bool pressed)
        {
            // This can trigger a re-probe and an acquire. Failures here and below are logged,
            // never thrown, so callers get no signal.
            if (!EnsureDeviceAcquired(deviceId))
                return;

            try
            {
                VJoyNative.SetButton(_vjoy, pressed, deviceId, buttonNumber);
                HcLog.Trace(MODULE_ID, $"[VJoyService] Device {deviceId} Button {buttonNumber} {(pressed ? "PRESSED" : "RELEASED")}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "VJOY-E020", $"SetButton failed: device={deviceId} btn={buttonNumber} pressed={pressed}: {ex.Message}");
            }
        }

        /// <summary>
        /// Pulses a HELD button: press, hold holdMs, release.
        /// Async (does not block the caller) and does not require an external timer/task.
        /// </summary>
        public async void PulseButton(uint deviceId, uint buttonNumber, int holdMs = 80)
        {
            // Nothing awaits the release, which runs holdMs later. holdMs must be non-negative:
            // Task.Delay rejects other negatives, and -1 waits forever.
            SetButton(deviceId, buttonNumber, true);
            await Task.Delay(holdMs);
            SetButton(deviceId, buttonNumber, false);
        }

        /// <summary>
        /// Queues discrete taps (press+release pairs) for a button, played in order by one worker
        /// per (device, button). <paramref name="count"/> is the number of taps to add; pending taps
        /// are capped at MaxPendingTaps so a held key cannot flood the queue.
        /// </summary>
        public void QueueTaps(uint deviceId, uint buttonNumber, int count = 1)
        {
            // Device IDs above 16 are not rejected here. They fail later in EnsureDeviceAcquired,
            // when each tap's SetButton runs.
            if (count <= 0 || deviceId == 0 || buttonNumber == 0)
                return;

            var key = (deviceId, buttonNumber);

            // Accumulate requested pairs; cap at MaxPendingTaps.
            _pendingTaps.AddOrUpdate(key, Math.Min(count, MaxPendingTaps), (_, n) => Math.Min(n + count, MaxPendingTaps));
            // Only the caller that wins TryAdd starts a worker. All others just raise the count,
            // so at most one worker plays a given (device, button).
            if (!_tapWorkers.TryAdd(key, 0))
                return; // an existing worker will consume the accumulated count

            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        // Consume exactly ONE queued tap for this pair (down+up emit below).
                        int left = _pendingTaps.AddOrUpdate(key, 0, (_, n) => n > 0 ? n - 1 : 0);
                        SetButton(deviceId, buttonNumber, true);
                        await Task.Delay(TapDownMs).ConfigureAwait(false);
                        SetButton(deviceId, buttonNumber, false);
                        await Task.Delay(TapGapMs).ConfigureAwait(false);
                        // The tap above still plays when left is 0, so the final queued tap is
                        // emitted before the worker stops.
                        if (left <= 0)
                        {
                            // A worker exits only when no taps remain.
                            _tapWorkers.TryRemove(key, out _);
                            // This re-check is needed because a producer may have added taps after
                            // left reached 0 while still seeing this worker registered. If taps
                            // remain and the slot can be reclaimed, the loop continues. If another
                            // worker already took the slot, this one exits.
                            if (!_pendingTaps.TryGetValue(key, out int rem) || rem <= 0 || !_tapWorkers.TryAdd(key, 0))
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Both entries are removed so the next QueueTaps starts a fresh worker. A
                    // release is sent so the button is not left held down.
                    _tapWorkers.TryRemove(key, out _);
                    _pendingTaps.TryRemove(key, out _);
                    try { SetButton(deviceId, buttonNumber, false); } catch { }
                    _logger?.LogError(MODULE_ID, "VJOY-E040", $"Tap queue failed: device={deviceId} btn={buttonNumber}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Sets an axis from a normalized 0..1 value, mapped onto the device's axis range
        /// (0..32767 when the range is not usable). The range is resolved once per (device, axis).
        /// </summary>
        public void SetAxisNormalized(uint deviceId, VJoyAxis axisUsage, double norm)
        {
            if (deviceId == 0) return;
            // NaN is ignored. Infinities clamp to 0 or 1 below.
            if (double.IsNaN(norm)) return;
            norm = Math.Clamp(norm, 0.0, 1.0);
            // The driver is probed first so an unavailable driver's fallback range is never cached.
            if (!IsDriverAvailable) return;
            var (min, max) = _axisRanges.GetOrAdd((deviceId, axisUsage), k =>
            {
                var (dMin, dMax) = GetAxisRange(k.deviceId, k.axis);
                // An empty or inverted range is cached as (0, 32767). Only ReleaseAll clears
                // this cache.
                if (dMax <= dMin) return (0, 32767);
                return (dMin, dMax);
            });
            // Example: a range of 0..32767 with norm 0.5 gives 0 + round(16383.5) = 16384, using
            // round-half-to-even.
            int val = min + (int)Math.Round(norm * (max - min));
            SetAxis(deviceId, axisUsage, val);
        }

        /// <summary>
        /// Sets the state of a joystick axis on a vJoy device.
        /// </summary>
        /// <param name="deviceId">vJoy device ID (1-16)</param>
        /// <param name="axisUsage">Axis usage (e.g., HID_USAGE_X, HID_USAGE_Y, HID_USAGE_Z, HID_USAGE_RZ)</param>
        /// <param name="value">Absolute axis value.</param>
        public void SetAxis(uint deviceId, VJoyAxis axisUsage, int value)
        {
            if (!EnsureDeviceAcquired(deviceId))
                return;

            try
            {
                VJoyNative.SetAxis(_vjoy, value, deviceId, (int)axisUsage);
                HcLog.Trace(MODULE_ID, $"[VJoyService] Device {deviceId} Axis {axisUsage} = {value}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "VJOY-E030", $"SetAxis failed: device={deviceId} axis={axisUsage} value={value}: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the number of buttons available on a device.
        /// </summary>
        public int GetButtonCount(uint deviceId)
        {
            // These queries read _driverAvailable directly and never trigger a re-probe, so they
            // report 0, false or the default until something else probes.
            if (!_driverAvailable)
                return 0;

            try
            {
                return VJoyNative.GetButtonNumber(_vjoy, deviceId);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets whether a specific axis exists on a device.
        /// </summary>
        public bool HasAxis(uint deviceId, VJoyAxis axis)
        {
            if (!_driverAvailable)
                return false;

            try
            {
                return VJoyNative.AxisExists(_vjoy, deviceId, (int)axis);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the axis range (min, max) for a specific axis.
        /// </summary>
        public (int min, int max) GetAxisRange(uint deviceId, VJoyAxis axis)
        {
            if (!_driverAvailable)
                return (0, 32767);

            try
            {
                return VJoyNative.GetAxisRange(_vjoy, deviceId, (int)axis);
            }
            catch
            {
                return (0, 32767);
            }
        }

        /// <summary>
        /// Gets a list of all available vJoy devices with their properties.
        /// </summary>
        public VJoyDeviceInfo[] GetDeviceInfos()
        {
            // deviceId 1..16 is mapped as a fixed table at index deviceId-1 (not appended)
            // so callers can index by vJoyId even if a device is absent.
            var devices = new VJoyDeviceInfo[16];

            for (uint id = 1; id <= 16; id++)
            {
                // Absent devices still get an entry, with Exists false.
                devices[(int)(id - 1)] = GetDeviceInfo(id);
            }

            return devices;
        }

        /// <summary>
        /// Gets information about a specific vJoy device.
        /// </summary>
        public VJoyDeviceInfo GetDeviceInfo(uint deviceId)
        {
            var info = new VJoyDeviceInfo
            {
                DeviceId = deviceId
            };

            if (!_driverAvailable)
                return info;

            try
            {
                var status = VJoyNative.GetStatus(_vjoy, deviceId);
                // Any status other than Missing counts as existing. If it matches none of the
                // three flags, StatusText reports "Unknown".
                info.Exists = status != VJoyStatus.Missing;
                info.IsFree = status == VJoyStatus.Free;
                info.IsOwned = status == VJoyStatus.Own;
                info.IsBusy = status == VJoyStatus.Busy;

                // An exception partway through leaves info partly filled. It is returned anyway.
                if (info.Exists)
                {
                    info.ButtonCount = VJoyNative.GetButtonNumber(_vjoy, deviceId);

                    // Check all supported axis types
                    info.HasAxisX = VJoyNative.AxisExists(_vjoy, deviceId, (int)VJoyAxis.X);
                    info.HasAxisY = VJoyNative.AxisExists(_vjoy, deviceId, (int)VJoyAxis.Y);
                    info.HasAxisZ = VJoyNative.AxisExists(_vjoy, deviceId, (int)VJoyAxis.Z);
                    info.HasAxisRX = VJoyNative.AxisExists(_vjoy, deviceId, (int)VJoyAxis.RX);
                    info.HasAxisRY = VJoyNative.AxisExists(_vjoy, deviceId, (int)VJoyAxis.RY);
                    info.HasAxisRZ = VJoyNative.AxisExists(_vjoy, deviceId, (int)VJoyAxis.RZ);
                    info.HasSlider = VJoyNative.AxisExists(_vjoy, deviceId, (int)VJoyAxis.Slider);
                    info.HasDial = VJoyNative.AxisExists(_vjoy, deviceId, (int)VJoyAxis.Dial);
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[VJoyService] Error getting device {deviceId} info: {ex.Message}");
            }

            return info;
        }

        /// <summary>
        /// Releases all acquired vJoy devices.
        /// This allows other applications to use them.
        /// </summary>
        public void ReleaseAll()
        {
            // Drop pending taps and cached axis ranges before the devices are relinquished.
            _pendingTaps.Clear();
            _axisRanges.Clear();

            // The caches above are cleared even when the driver is unavailable. The
            // acquired-device set is then left as it is.
            if (!_driverAvailable)
                return;

            // Only devices recorded as acquired by this service are relinquished.
            foreach (var deviceId in _acquiredDevices.Keys)
            {
                try
                {
                    VJoyNative.Relinquish(_vjoy, deviceId);
                    HcLog.Trace(MODULE_ID, $"[VJoyService] Released vJoy device {deviceId}");
                }
                catch (Exception ex)
                {
                    HcLog.Trace(MODULE_ID, $"[VJoyService] Error releasing device {deviceId}: {ex.Message}");
                }
            }

            // Cleared even when a relinquish threw, so a later EnsureDeviceAcquired re-checks
            // status from scratch.
            _acquiredDevices.Clear();
        }

        /// <summary>
        /// Disposes the vJoy service and releases all devices.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // Setting this stops IsDriverAvailable and RefreshDriverState from probing again.
            _disposed = true;
            ReleaseAll();
        }

        // Cool-off window before re-probing an unavailable vJoy driver.
        private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(3);

        // Serializes probes — see ReprobeDriver().
        private readonly object _probeLock = new object();

        // Time of the last driver probe.
        private DateTime _lastProbeUtc = DateTime.MinValue;

        private readonly ConcurrentDictionary<uint, bool> _acquiredDevices = new();
        private readonly ILogService? _logger = App.Logger;

        // Tap queue: _pendingTaps counts queued taps PER (device,button) so the worker runs exactly
        // that many press/release pairs; _tapWorkers marks the pairs that have a running worker.
        private readonly ConcurrentDictionary<(uint deviceId, uint buttonNumber), int> _pendingTaps = new();
        private readonly ConcurrentDictionary<(uint deviceId, uint buttonNumber), byte> _tapWorkers = new();

        // Per-(device,axis) vJoy axis range, resolved ONCE and reused by SetAxisNormalized.
        private readonly ConcurrentDictionary<(uint deviceId, VJoyAxis axis), (int min, int max)> _axisRanges = new();

        private VJoyService()
        {
            try
            {
                // Load the native library BEFORE TryCreate() uses it.
                EnsureNativeInterfaceLoaded();
                // Depends on the native load above having run first.
                _vjoy = VJoyNative.TryCreate();

                if (_vjoy != null)
                {
                    _driverAvailable = VJoyNative.IsEnabled(_vjoy);
                    if (_driverAvailable)
                    {
                        _logger?.LogVerbose(MODULE_ID, "VJOY-001", $"vJoy driver detected. {VJoyNative.DescribeDevice(_vjoy)}");
                        string? versionMsg = VJoyNative.DescribeVersionMismatch(_vjoy);
                        if (versionMsg != null)
                            _logger?.LogWarning(MODULE_ID, "VJOY-W001", versionMsg);
                    }
                    else
                    {
                        _logger?.LogVerbose(MODULE_ID, "VJOY-002", "vJoy driver not detected. vJoy actions will be unavailable.");
                    }
                }
                else
                {
                    _driverAvailable = false;
                    _logger?.LogVerbose(MODULE_ID, "VJOY-003", "vJoy interface assembly not available. vJoy integration disabled.");
                }
            }
            catch (Exception ex)
            {
                _driverAvailable = false;
                _vjoy = null;
                HcLog.Trace(MODULE_ID, $"[VJoyService] vJoy not available: {ex.Message}");
                _logger?.LogVerbose(MODULE_ID, "VJOY-003", "vJoy DLLs not found. vJoy integration disabled.");
            }
        }

        /// <summary>
        /// Makes sure the device is acquired by this application, acquiring it if it is free.
        /// </summary>
        public bool EnsureDeviceAcquired(uint deviceId)
        {
            // This may re-probe the driver, and it runs before the ID range check.
            if (!IsDriverAvailable)
                return false;

            if (deviceId < 1 || deviceId > 16)
                return false;

            // A cache hit returns true without asking the driver. A device released outside this
            // service still counts as held until ReleaseAll.
            if (_acquiredDevices.ContainsKey(deviceId))
                return true;

            try
            {
                var status = VJoyNative.GetStatus(_vjoy, deviceId);

                switch (status)
                {
                    case VJoyStatus.Own:
                        // Already owned by this process, so it is recorded without calling Acquire
                        // or Reset.
                        _acquiredDevices[deviceId] = true;
                        return true;

                    case VJoyStatus.Free:
                        if (VJoyNative.Acquire(_vjoy, deviceId))
                        {
                            _acquiredDevices[deviceId] = true;
                            _logger?.LogVerbose(MODULE_ID, "VJOY-010", $"Acquired vJoy device {deviceId}");
                            // Reset runs only after a fresh acquire, never on the Own path or on a
                            // cache hit.
                            VJoyNative.Reset(_vjoy, deviceId);
                            return true;
                        }
                        _logger?.LogWarning(MODULE_ID, "VJOY-W010", $"Failed to acquire vJoy device {deviceId}");
                        return false;

                    case VJoyStatus.Busy:
                        _logger?.LogWarning(MODULE_ID, "VJOY-W011", $"vJoy device {deviceId} is owned by another application");
                        return false;

                    case VJoyStatus.Missing:
                        _logger?.LogWarning(MODULE_ID, "VJOY-W012", $"vJoy device {deviceId} is not configured. Configure it in the vJoy Configuration utility.");
                        return false;

                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "VJOY-E010", $"Error acquiring vJoy device {deviceId}: {ex.Message}");
                return false;
            }
        }
    }
}
