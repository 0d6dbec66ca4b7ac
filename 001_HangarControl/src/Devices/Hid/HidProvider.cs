using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Models;
using HidSharp;

namespace HangarControl.Devices.Hid;

/// <summary>
/// Generic HID (Human Interface Device) provider using HidSharp.
/// Enumerates and connects to any HID-compliant device using the provider/descriptor model.
/// </summary>
public sealed class HidProvider : IDeviceProvider
{
    private const string MODULE_ID = "HidProvider";
    /// <summary>
    /// This is read once, when the type is first used. If App.Logger is null at that point, all
    /// logging from this class and its nested devices is skipped.
    /// </summary>
    private static readonly ILogService? _log = App.Logger;

    public string ProviderName => "HID";

    /// <summary>
    /// Known vendor IDs for devices managed by specialized providers.
    /// </summary>
    private static readonly int[] ExcludedVendorIds = new[]
    {
        0x4098,
        0x0FD9,
    };

    /// <summary>
    /// Cached DirectInput device VIDs/PIDs for exclusion filtering.
    /// </summary>
    private static HashSet<(int Vid, int Pid)>? _directInputDeviceIds = null;
    private static DateTime _directInputCacheTime = DateTime.MinValue;
    private static readonly TimeSpan DirectInputCacheExpiry = TimeSpan.FromSeconds(5);

    public bool IsAvailable
    {
        get
        {
            try
            {
                // Check if we can enumerate HID devices
                var allDevices = Services.Hardware.SafeHidDeviceList.GetHidDevices().ToList();
                // This applies the same filter as Enumerate, so reading this property can rebuild
                // the DirectInput cache and read every device's report descriptor. It is not a
                // cheap check.
                var genericDevices = allDevices.Where(d => !IsExcludedDevice(d)).ToList();

                _log?.LogVerbose(MODULE_ID, "HDPV-001",
                    $"HID availability check: {genericDevices.Count} generic HID device(s) available (filtered from {allDevices.Count} total HID devices)");
                return genericDevices.Any();
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "HDPV-002", "HID availability check failed", ex);
                return false;
            }
        }
    }

    public IEnumerable<DeviceDescriptor> Enumerate()
    {
        var devices = new List<DeviceDescriptor>();

        try
        {
            _log?.LogVerbose(MODULE_ID, "HDPV-010", "Starting generic HID device enumeration");

            var allHidDevices = Services.Hardware.SafeHidDeviceList.GetHidDevices().ToList();
            _log?.LogVerbose(MODULE_ID, "HDPV-011", $"Found {allHidDevices.Count} total HID devices on system");

            // Filter out specialized devices that have dedicated providers
            var genericHidDevices = allHidDevices.Where(d => !IsExcludedDevice(d)).ToList();
            _log?.LogVerbose(MODULE_ID, "HDPV-012", $"After filtering: {genericHidDevices.Count} generic HID devices remain (excluded {allHidDevices.Count - genericHidDevices.Count} system/specialized devices)");

            // A failure on one device is logged and that device is skipped. If the listing itself
            // fails, whatever was collected so far is returned. The result is never null.
            foreach (var device in genericHidDevices)
            {
                try
                {
                    // Try to get device information safely with timeout
                    var productName = Services.Hardware.SafeHidDeviceList.TryGetProductName(device, 500) ?? "Unknown HID Device";
                    var manufacturer = Services.Hardware.SafeHidDeviceList.TryGetManufacturer(device, 500) ?? "Unknown";
                    var serialNumber = device.GetSerialNumber() ?? "N/A";

                    // Determine capabilities based on report length
                    var capabilities = AnalyzeCapabilities(device);

                    // Create unique identifier based on VID:PID:Path
                    var id = $"hid:{device.VendorID:X4}:{device.ProductID:X4}:{device.DevicePath.GetHashCode():X8}";

                    // Create display name with VID/PID info
                    var displayName = $"{productName} (VID:{device.VendorID:X4} PID:{device.ProductID:X4})";

                    // The id's last field is the DevicePath string hash, and .NET randomizes
                    // string hashes per process. The same device therefore gets a different id
                    // after a restart. Lookups by id read back only the VID and PID fields.
                    var descriptor = new DeviceDescriptor(ProviderName, id, displayName, capabilities);

                    _log?.LogVerbose(MODULE_ID, "HDPV-013",
                        $"Found HID device: {descriptor.DisplayName}");
                    _log?.LogVerbose(MODULE_ID, "HDPV-014",
                        $"  Manufacturer: {manufacturer}, Serial: {serialNumber}");
                    _log?.LogVerbose(MODULE_ID, "HDPV-015",
                        $"  Capabilities: {capabilities}, MaxInput: {device.GetMaxInputReportLength()}, MaxOutput: {device.GetMaxOutputReportLength()}");
                    _log?.LogVerbose(MODULE_ID, "HDPV-016",
                        $"  DevicePath: {device.DevicePath}");

                    // Log report descriptor details if available
                    LogReportDescriptor(device, id);

                    devices.Add(descriptor);
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(MODULE_ID, "HDPV-017",
                        $"Failed to enumerate HID device VID:{device.VendorID:X4} PID:{device.ProductID:X4}", ex);
                }
            }

            _log?.LogVerbose(MODULE_ID, "HDPV-018",
                $"HID enumeration complete: {devices.Count} generic HID device(s) available");
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "HDPV-019", "HID enumeration failed", ex);
        }

        return devices;
    }

    public IInputDevice? OpenInput(DeviceDescriptor descriptor)
    {
        try
        {
            // A descriptor from another provider, a missing Input flag, or no attached device with
            // the id's VID/PID each return null. Exceptions are logged and also return null. The
            // returned device is not started.
            if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
            {
                _log?.LogWarning(MODULE_ID, "HDPV-020", $"Provider mismatch: expected '{ProviderName}', got '{descriptor.Provider}'");
                return null;
            }

            if (!descriptor.Capabilities.HasFlag(DeviceCapabilities.Input))
            {
                _log?.LogWarning(MODULE_ID, "HDPV-021", $"Device does not have Input capability: {descriptor.DisplayName}");
                return null;
            }

            _log?.LogVerbose(MODULE_ID, "HDPV-022", $"Opening HID input device: {descriptor.DisplayName}");

            var device = FindHidDeviceByDescriptor(descriptor);
            if (device == null)
            {
                _log?.LogWarning(MODULE_ID, "HDPV-023", $"HID device not found for descriptor: {descriptor.Id}");
                return null;
            }

            var input = new HidInputDevice(descriptor, device);
            _log?.LogVerbose(MODULE_ID, "HDPV-024", $"Successfully opened HID input device: {descriptor.DisplayName}");

            return input;
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "HDPV-025", $"Failed to open HID input device: {descriptor.DisplayName}", ex);
            return null;
        }
    }

    /// <summary>
    /// The HidOutputDevice constructor opens the stream, so a failed open shows up here as a caught
    /// exception and a null result.
    /// </summary>
    public IOutputDevice? OpenOutput(DeviceDescriptor descriptor)
    {
        try
        {
            if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
            {
                _log?.LogWarning(MODULE_ID, "HDPV-026", $"Provider mismatch: expected '{ProviderName}', got '{descriptor.Provider}'");
                return null;
            }

            if (!descriptor.Capabilities.HasFlag(DeviceCapabilities.Output))
            {
                _log?.LogWarning(MODULE_ID, "HDPV-027", $"Device does not have Output capability: {descriptor.DisplayName}");
                return null;
            }

            _log?.LogVerbose(MODULE_ID, "HDPV-028", $"Opening HID output device: {descriptor.DisplayName}");

            var device = FindHidDeviceByDescriptor(descriptor);
            if (device == null)
            {
                _log?.LogWarning(MODULE_ID, "HDPV-029", $"HID device not found for descriptor: {descriptor.Id}");
                return null;
            }

            var output = new HidOutputDevice(descriptor, device);
            _log?.LogVerbose(MODULE_ID, "HDPV-030", $"Successfully opened HID output device: {descriptor.DisplayName}");

            return output;
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "HDPV-031", $"Failed to open HID output device: {descriptor.DisplayName}", ex);
            return null;
        }
    }

    public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor)
    {
        try
        {
            if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
            {
                _log?.LogWarning(MODULE_ID, "HDPV-032", $"Provider mismatch: expected '{ProviderName}', got '{descriptor.Provider}'");
                return null;
            }

            // The Duplex flag is present only when both report lengths are non-zero.
            if (!descriptor.Capabilities.HasFlag(DeviceCapabilities.Duplex))
            {
                _log?.LogWarning(MODULE_ID, "HDPV-033", $"Device does not have Duplex capability: {descriptor.DisplayName}");
                return null;
            }

            _log?.LogVerbose(MODULE_ID, "HDPV-034", $"Opening HID duplex device: {descriptor.DisplayName}");

            var device = FindHidDeviceByDescriptor(descriptor);
            if (device == null)
            {
                _log?.LogWarning(MODULE_ID, "HDPV-035", $"HID device not found for descriptor: {descriptor.Id}");
                return null;
            }

            var duplex = new HidDuplexDevice(descriptor, device);
            _log?.LogVerbose(MODULE_ID, "HDPV-036", $"Successfully opened HID duplex device: {descriptor.DisplayName}");

            return duplex;
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "HDPV-037", $"Failed to open HID duplex device: {descriptor.DisplayName}", ex);
            return null;
        }
    }

    /// <summary>
    /// Checks if a device should be excluded from generic HID enumeration because
    /// it has a specialized provider (e.g., DirectInput for joysticks).
    /// </summary>
    /// <param name="device">HID device to check</param>
    /// <returns>True if device should be excluded from generic HID provider</returns>
    private static bool IsExcludedDevice(HidDevice device)
    {
        // Exclude known vendors that are better handled by DirectInput
        if (ExcludedVendorIds.Contains(device.VendorID))
        {
            return true;
        }

        // Check if this VID/PID is handled by DirectInput
        if (_directInputDeviceIds == null ||
            (DateTime.Now - _directInputCacheTime) > DirectInputCacheExpiry)
        {
            // The cache is rebuilt on first use and whenever it is older than five seconds, so one
            // pass over many devices normally triggers at most one DirectInput enumeration.
            RefreshDirectInputCache();
        }

        if (_directInputDeviceIds != null && _directInputDeviceIds.Contains((device.VendorID, device.ProductID)))
        {
            _log?.LogVerbose(MODULE_ID, "HDPV-005",
                $"Excluding HID device (handled by DirectInput): VID:{device.VendorID:X4} PID:{device.ProductID:X4}");
            return true;
        }

        try
        {
            var reportDescriptor = Services.Hardware.SafeHidDeviceList.TryGetReportDescriptor(device, 1000);
            // A null descriptor, or any exception while reading it, keeps the device in the
            // generic list.
            if (reportDescriptor == null)
            {
                return false; // Can't check; allow through
            }

            foreach (var deviceItem in reportDescriptor.DeviceItems)
            {
                foreach (var usage in deviceItem.Usages.GetAllValues())
                {
                    // A usage is a 32-bit value with the page in the high 16 bits. For example,
                    // 0x00010005 gives page 0x01. A single usage on either page, in any top-level
                    // collection, excludes the whole device.
                    var usagePage = (int)(usage >> 16);
                    // 0x01 = Generic Desktop (joysticks, gamepads)
                    // 0x0C = Consumer Control (media buttons)
                    if (usagePage == 0x01 || usagePage == 0x0C)
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            // If check fails, don't exclude
        }

        return false;
    }

    /// <summary>
    /// Refreshes the DirectInput device cache for exclusion filtering.
    /// </summary>
    private static void RefreshDirectInputCache()
    {
        var deviceIds = new HashSet<(int Vid, int Pid)>();

        try
        {
            // Only devices reporting a HardwareId add a VID/PID pair, so DirectInput devices
            // without one are not excluded by this cache.
            using var enumerator = new HangarControl.Services.Hardware.DirectInputEnumerator();
            var devices = enumerator.Enumerate().ToList();

            foreach (var device in devices)
            {
                if (device.HardwareId != null)
                {
                    deviceIds.Add((device.HardwareId.VendorId, device.HardwareId.ProductId));
                    _log?.LogVerbose(MODULE_ID, "HDPV-006",
                        $"DirectInput device cached: {device.DisplayName} VID:{device.HardwareId.VendorId:X4} PID:{device.HardwareId.ProductId:X4}");
                }
            }

            _log?.LogVerbose(MODULE_ID, "HDPV-007", $"DirectInput cache refreshed: {deviceIds.Count} device(s) with VID/PID");
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "HDPV-008", "Failed to refresh DirectInput cache", ex);
        }

        // This is assigned outside the try, so a failed enumeration still replaces the cache,
        // possibly with an empty set, and resets the timer. Until the next refresh five seconds
        // later, no device is excluded by VID/PID.
        _directInputDeviceIds = deviceIds;
        _directInputCacheTime = DateTime.Now;
    }

    /// <summary>
    /// Analyzes HID device capabilities based on report lengths.
    /// </summary>
    private static DeviceCapabilities AnalyzeCapabilities(HidDevice device)
    {
        var capabilities = DeviceCapabilities.None;

        // For example, max input 65 with max output 0 gives Input only, and 65 with 65 gives Input
        // | Output | Duplex. With 0 and 0 the result is None, and Enumerate still lists the
        // device.
        var inputReportLength = device.GetMaxInputReportLength();
        var outputReportLength = device.GetMaxOutputReportLength();

        // Determine if device supports input/output based on report capabilities
        if (inputReportLength > 0)
        {
            capabilities |= DeviceCapabilities.Input;
        }

        if (outputReportLength > 0)
        {
            capabilities |= DeviceCapabilities.Output;
        }

        // HID devices are typically duplex by nature
        if (capabilities.HasFlag(DeviceCapabilities.Input) &&
            capabilities.HasFlag(DeviceCapabilities.Output))
        {
            capabilities |= DeviceCapabilities.Duplex;
        }

        return capabilities;
    }

    /// <summary>
    /// Finds a HID device by descriptor ID.
    /// </summary>
    private static HidDevice? FindHidDeviceByDescriptor(DeviceDescriptor descriptor)
    {
        // Parse VID:PID:HashCode from ID
        var parts = descriptor.Id.Split(':');
        // The id has the form "hid:VVVV:PPPP:HHHHHHHH". For example, "hid:04D8:F00A:1A2B3C4D"
        // gives parts[1] = 0x04D8 and parts[2] = 0xF00A, both parsed as hex. The path-hash field
        // is never compared, so if two attached devices share the same VID and PID, the first one
        // listed is returned. Fewer than three parts, or a non-hex field, yields null.
        if (parts.Length < 3)
            return null;

        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.HexNumber, null, out var vid))
            return null;

        if (!int.TryParse(parts[2], System.Globalization.NumberStyles.HexNumber, null, out var pid))
            return null;

        // Find matching device
        return Services.Hardware.SafeHidDeviceList.GetHidDevices()
            .FirstOrDefault(d => d.VendorID == vid && d.ProductID == pid);
    }

    /// <summary>
    /// Logs detailed report descriptor information for diagnostics.
    /// </summary>
    private static void LogReportDescriptor(HidDevice device, string deviceId)
    {
        try
        {
            // This reads the descriptor directly rather than through SafeHidDeviceList. A failure
            // here is only logged and does not stop the device from being listed.
            var reportDescriptor = device.GetReportDescriptor();

            _log?.LogVerbose(MODULE_ID, "HDPV-080",
                $"Report descriptor analysis for {deviceId}:");

            // Log device items (top-level collections)
            foreach (var deviceItem in reportDescriptor.DeviceItems)
            {
                var usages = new List<string>();
                foreach (var usage in deviceItem.Usages.GetAllValues())
                {
                    var usagePage = (int)(usage >> 16);
                    var usageId = (int)(usage & 0xFFFF);
                    usages.Add($"Page:0x{usagePage:X2} ID:0x{usageId:X2}");
                }

                _log?.LogVerbose(MODULE_ID, "HDPV-081",
                    $"  Device Item: Usages=[{string.Join(", ", usages)}]");
            }

            // Log input reports
            var inputReports = reportDescriptor.InputReports.ToList();
            if (inputReports.Any())
            {
                _log?.LogVerbose(MODULE_ID, "HDPV-082", $"  Input Reports: {inputReports.Count}");
                // Only the first five reports of each kind are itemized, but the count logged
                // above covers all of them.
                foreach (var report in inputReports.Take(5)) // Limit to first 5
                {
                    _log?.LogVerbose(MODULE_ID, "HDPV-083",
                        $"    Report ID: {report.ReportID}, Length: {report.Length} bytes");
                }
            }

            // Log output reports
            var outputReports = reportDescriptor.OutputReports.ToList();
            if (outputReports.Any())
            {
                _log?.LogVerbose(MODULE_ID, "HDPV-084", $"  Output Reports: {outputReports.Count}");
                foreach (var report in outputReports.Take(5)) // Limit to first 5
                {
                    _log?.LogVerbose(MODULE_ID, "HDPV-085",
                        $"    Report ID: {report.ReportID}, Length: {report.Length} bytes");
                }
            }

            // Log feature reports
            var featureReports = reportDescriptor.FeatureReports.ToList();
            if (featureReports.Any())
            {
                _log?.LogVerbose(MODULE_ID, "HDPV-086", $"  Feature Reports: {featureReports.Count}");
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "HDPV-087",
                $"Failed to analyze report descriptor for {deviceId}", ex);
        }
    }

    #region HID Input Device Implementation

    /// <summary>
    /// Opens its stream only in Start and reads on a background thread until Stop. Each non-empty
    /// report raises Input with the first byte as the report ID (as text and as a byte), the byte
    /// count as the value, and a copy of the bytes under "rawData".
    /// </summary>
    private sealed class HidInputDevice : IInputDevice
    {
        private readonly HidDevice _device;
        private HidStream? _stream;
        private Thread? _readThread;
        private volatile bool _running;
        private bool _disposed;

        public DeviceDescriptor Descriptor { get; }
        public event EventHandler<DeviceInputEvent>? Input;

        public HidInputDevice(DeviceDescriptor descriptor, HidDevice device)
        {
            Descriptor = descriptor;
            _device = device;
        }

        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(HidInputDevice));
            // Calling Start on a running device does nothing. If the open fails, the exception
            // reaches the caller and _running stays false, so Start can be retried.
            if (_running) return;

            try
            {
                _log?.LogVerbose(MODULE_ID, "HDPV-040",
                    $"Starting HID input device: {Descriptor.DisplayName}");

                if (!_device.TryOpen(out _stream))
                {
                    _log?.LogError(MODULE_ID, "HDPV-041",
                        $"Failed to open HID stream for {Descriptor.DisplayName}");
                    throw new InvalidOperationException("Failed to open HID device stream");
                }

                // With a 1 s read timeout, ReadLoop rechecks _running at least once a second when
                // no reports arrive. Stop's 2 s Join depends on that.
                _stream!.ReadTimeout = 1000; // 1 second timeout for read operations

                _running = true;
                _readThread = new Thread(ReadLoop)
                {
                    Name = $"HID-Input-{Descriptor.Id}",
                    IsBackground = true
                };
                _readThread.Start();

                _log?.LogVerbose(MODULE_ID, "HDPV-042",
                    $"HID input device started: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "HDPV-043",
                    $"Failed to start HID input device: {Descriptor.DisplayName}", ex);
                throw;
            }
        }

        public void Stop()
        {
            if (!_running) return;

            try
            {
                _log?.LogVerbose(MODULE_ID, "HDPV-044",
                    $"Stopping HID input device: {Descriptor.DisplayName}");

                // The flag is cleared before the Join so the loop leaves at its next check. The
                // stream is closed after the Join, and is also closed when the Join times out.
                _running = false;

                if (_readThread != null && !_readThread.Join(2000))
                {
                    _log?.LogWarning(MODULE_ID, "HDPV-045",
                        $"Read thread did not stop gracefully for {Descriptor.DisplayName}");
                }

                // Start opens a fresh stream each time, so a stopped device can be started again
                // until it is disposed.
                _stream?.Close();
                _stream = null;

                _log?.LogVerbose(MODULE_ID, "HDPV-046",
                    $"HID input device stopped: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "HDPV-047",
                    $"Error stopping HID input device: {Descriptor.DisplayName}", ex);
            }
        }

        private void ReadLoop()
        {
            _log?.LogVerbose(MODULE_ID, "HDPV-050",
                $"HID input read loop started for {Descriptor.DisplayName}");

            var maxInputLength = _device.GetMaxInputReportLength();
            // The buffer is sized to the largest input report so one Read can hold a whole report.
            // It is reused for every read.
            var buffer = new byte[maxInputLength];
            var consecutiveErrors = 0;

            while (_running)
            {
                try
                {
                    if (_stream == null || !_running)
                        break;

                    var bytesRead = _stream.Read(buffer, 0, buffer.Length);

                    if (bytesRead > 0)
                    {
                        consecutiveErrors = 0;

                        _log?.LogVerbose(MODULE_ID, "HDPV-051",
                            $"HID input report received from {Descriptor.DisplayName}: {bytesRead} bytes");

                        // Log hex dump of received data (first 16 bytes max)
                        var hexDump = BitConverter.ToString(buffer, 0, Math.Min(16, bytesRead));
                        _log?.LogVerbose(MODULE_ID, "HDPV-052", $"  Data preview: {hexDump}");

                        // Parse first byte as report ID (standard HID convention)
                        var reportId = buffer[0];

                        // Create a copy of the buffer data
                        var dataCopy = new byte[bytesRead];
                        // Handlers get their own array because the buffer is overwritten by the
                        // next Read. Input is raised on this read thread. An exception thrown by a
                        // handler lands in the catch below and counts toward the ten-error limit.
                        Array.Copy(buffer, dataCopy, bytesRead);

                        // Raise Input event with raw HID data
                        Input?.Invoke(this, new DeviceInputEvent(
                            reportId.ToString(),
                            (double)bytesRead,
                            "hid.input",
                            new Dictionary<string, object>
                            {
                                ["reportId"] = reportId,
                                ["rawData"] = dataCopy,
                                ["dataLength"] = bytesRead
                            }
                        ));
                    }
                }
                catch (TimeoutException)
                {
                    // Expected - read timeout is normal
                }
                catch (Exception ex)
                {
                    consecutiveErrors++;

                    // Ten failures in a row end the loop, with a 100 ms pause after each of the
                    // first nine. Timeouts don't count, and any non-empty read resets the counter.
                    if (consecutiveErrors >= 10)
                    {
                        _log?.LogError(MODULE_ID, "HDPV-053",
                            $"Too many consecutive errors reading from {Descriptor.DisplayName}, stopping read loop", ex);
                        break;
                    }

                    _log?.LogWarning(MODULE_ID, "HDPV-054",
                        $"Error reading from HID device {Descriptor.DisplayName} (attempt {consecutiveErrors}/10)", ex);

                    Thread.Sleep(100); // Brief backoff on error
                }
            }

            _log?.LogVerbose(MODULE_ID, "HDPV-055",
                $"HID input read loop ended for {Descriptor.DisplayName}");
        }

        public void Dispose()
        {
            // Dispose is idempotent. After it, Start throws ObjectDisposedException, while Stop
            // returns at once.
            if (_disposed) return;
            _disposed = true;

            try
            {
                _log?.LogVerbose(MODULE_ID, "HDPV-070",
                    $"Disposing HID input device: {Descriptor.DisplayName}");

                Stop();

                _log?.LogVerbose(MODULE_ID, "HDPV-071",
                    $"HID input device disposed: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "HDPV-072",
                    $"Error disposing HID input device: {Descriptor.DisplayName}", ex);
            }
        }
    }

    #endregion

    #region HID Output Device Implementation

    /// <summary>
    /// Holds one stream for its whole lifetime: opened in the constructor, closed only in Dispose.
    /// </summary>
    private sealed class HidOutputDevice : IOutputDevice
    {
        private readonly HidDevice _device;
        private HidStream? _stream;
        private bool _disposed;

        public DeviceDescriptor Descriptor { get; }

        public HidOutputDevice(DeviceDescriptor descriptor, HidDevice device)
        {
            Descriptor = descriptor;
            _device = device;

            try
            {
                _log?.LogVerbose(MODULE_ID, "HDPV-060",
                    $"Opening HID output stream for {Descriptor.DisplayName}");

                // The stream is opened here rather than on first Send. A device that can't be
                // opened therefore fails at creation, and OpenOutput or OpenDuplex returns null.
                if (!_device.TryOpen(out _stream))
                {
                    _log?.LogError(MODULE_ID, "HDPV-061",
                        $"Failed to open HID stream for {Descriptor.DisplayName}");
                    throw new InvalidOperationException("Failed to open HID device stream");
                }

                _stream!.WriteTimeout = 1000; // 1 second timeout for write operations

                _log?.LogVerbose(MODULE_ID, "HDPV-062",
                    $"HID output stream opened for {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "HDPV-063",
                    $"Failed to initialize HID output device: {Descriptor.DisplayName}", ex);
                throw;
            }
        }

        public void Send(DeviceOutputCommand command)
        {
            // Send never throws. It is ignored after Dispose, warns when Meta has no byte[] under
            // "rawData", and logs any write failure.
            if (_disposed) return;

            try
            {
                if (_stream == null)
                {
                    _log?.LogWarning(MODULE_ID, "HDPV-064",
                        $"Cannot send to {Descriptor.DisplayName}: stream not open");
                    return;
                }

                // Expect command.Meta to contain rawData (byte[]) for HID output
                if (command.Meta != null && command.Meta.TryGetValue("rawData", out var rawDataObj))
                {
                    if (rawDataObj is byte[] rawData)
                    {
                        _log?.LogVerbose(MODULE_ID, "HDPV-065",
                            $"Sending HID output report to {Descriptor.DisplayName}: {rawData.Length} bytes");

                        // Log hex dump of data being sent (first 16 bytes max)
                        var hexDump = BitConverter.ToString(rawData, 0, Math.Min(16, rawData.Length));
                        _log?.LogVerbose(MODULE_ID, "HDPV-066", $"  Data preview: {hexDump}");

                        // The array is written unchanged. Its length is not checked against
                        // GetMaxOutputReportLength here.
                        _stream.Write(rawData);

                        _log?.LogVerbose(MODULE_ID, "HDPV-067",
                            $"HID output report sent successfully to {Descriptor.DisplayName}");
                        return;
                    }
                }

                _log?.LogWarning(MODULE_ID, "HDPV-068",
                    $"Invalid HID output command for {Descriptor.DisplayName}: missing rawData in Meta");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "HDPV-069",
                    $"Error sending HID output to {Descriptor.DisplayName}", ex);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                _log?.LogVerbose(MODULE_ID, "HDPV-073",
                    $"Disposing HID output device: {Descriptor.DisplayName}");

                _stream?.Close();
                _stream = null;

                _log?.LogVerbose(MODULE_ID, "HDPV-074",
                    $"HID output device disposed: {Descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "HDPV-075",
                    $"Error disposing HID output device: {Descriptor.DisplayName}", ex);
            }
        }
    }

    #endregion

    #region HID Duplex Device Implementation

    /// <summary>
    /// Wraps one input and one output device for the same descriptor. Input events and Start/Stop
    /// go to the input half; Send goes to the output half.
    /// </summary>
    private sealed class HidDuplexDevice : IDuplexDevice
    {
        private readonly HidInputDevice _input;
        private readonly HidOutputDevice _output;
        private bool _disposed;

        public DeviceDescriptor Descriptor { get; }

        public event EventHandler<DeviceInputEvent>? Input
        {
            // Handlers attach straight to the inner input device. They run on its read thread, and
            // the sender they receive is the inner HidInputDevice, not this duplex object.
            add { _input.Input += value; }
            remove { _input.Input -= value; }
        }

        public HidDuplexDevice(DeviceDescriptor descriptor, HidDevice device)
        {
            Descriptor = descriptor;
            _input = new HidInputDevice(descriptor, device);
            // Input and output each open their own HidStream on the same HidDevice: the output
            // stream here, the input stream later in Start.
            _output = new HidOutputDevice(descriptor, device);

            _log?.LogVerbose(MODULE_ID, "HDPV-076",
                $"Created HID duplex device: {Descriptor.DisplayName}");
        }

        public void Start()
        {
            _log?.LogVerbose(MODULE_ID, "HDPV-077",
                $"Starting HID duplex device: {Descriptor.DisplayName}");
            // Only the input side needs starting, because the output stream is already open. Stop
            // leaves that stream open, so Send keeps working between Stop and Dispose.
            _input.Start();
        }

        public void Stop()
        {
            _log?.LogVerbose(MODULE_ID, "HDPV-078",
                $"Stopping HID duplex device: {Descriptor.DisplayName}");
            _input.Stop();
        }

        public void Send(DeviceOutputCommand command) => _output.Send(command);

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                _log?.LogVerbose(MODULE_ID, "HDPV-079",
                    $"Disposing HID duplex device: {Descriptor.DisplayName}");

                // The input Dispose catches its own exceptions, so the output stream is still
                // closed even when stopping the read thread fails.
                _input.Dispose();
                _output.Dispose();
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "HDPV-090",
                    $"Error disposing HID duplex device: {Descriptor.DisplayName}", ex);
            }
        }
    }

    #endregion
}
