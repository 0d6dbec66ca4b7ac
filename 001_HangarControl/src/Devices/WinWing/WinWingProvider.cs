using System;
using System.Collections.Generic;
using System.Linq;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.Hardware;
using HidSharp;

namespace HangarControl.Devices.WinWing
{
    /// <summary>
    /// Device provider for WinWing hardware (FCU, EFIS, MCP, etc.)
    /// Enumerates HID devices and creates appropriate device instances
    /// </summary>
    public sealed class WinWingProvider : IDeviceProvider
    {
        private const string MODULE_ID = "WinWingProvider";
        
        // WinWing vendor ID (0x4098)
        private const int WINWING_VID = 0x4098;  // 16536

        /// <summary>
        /// Taken once at type initialisation. Every call uses ?. because it may be null.
        /// </summary>
        private static readonly ILogService _log = App.Logger;
        
        public string ProviderName => "WinWing";

        /// <summary>
        /// Check if WinWing devices are available
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                try
                {
                    // Any enumeration exception is reported as unavailable rather than thrown to
                    // the caller.
                    var result = DeviceList.Local.GetHidDevices().Any(d =>d.VendorID == WINWING_VID);
                    _log?.LogVerbose(MODULE_ID, "WWPV-001", $"WinWing availability check: {(result ? "Available" : "Not available")}");
                    return result;
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(MODULE_ID, "WWPV-002", "WinWing availability check failed", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Enumerate available WinWing devices
        /// Picks the display interface of each FCU/EFIS/PAP-3 product
        /// </summary>
        public IEnumerable<DeviceDescriptor> Enumerate()
        {
            var devices = new List<DeviceDescriptor>();
            var lcdDevices = new List<HidDevice>();  // Devices with LCD

            try
            {
                _log?.LogVerbose(MODULE_ID, "WWPV-010", "Starting WinWing device enumeration");

                // One snapshot serves both the logging pass and the filtering, so both see the
                // same interfaces.
                var allDevices = DeviceList.Local.GetHidDevices().ToList();

                // Log all WinWing HID interfaces for debugging - show ALL interface info
                foreach (var d in allDevices.Where(d => d.VendorID == WINWING_VID))
                {
                    _log?.LogVerbose(MODULE_ID, "WWPV-011",
                        $"Found WinWing HID Interface: PID={d.ProductID:X4} Path={d.DevicePath} " +
                        $"MaxInput={d.GetMaxInputReportLength()} MaxOutput={d.GetMaxOutputReportLength()}");
                }

                var winwingDevices = allDevices.Where(d => d.VendorID == WINWING_VID).ToList();

                // Log ALL interfaces with their report lengths for debugging
                foreach (var d in winwingDevices)
                {
                    _log?.LogVerbose(MODULE_ID, "WWPV-011B",
                        $"WinWing HID: PID={d.ProductID:X4} MaxOut={d.GetMaxOutputReportLength()} MaxIn={d.GetMaxInputReportLength()} Path={d.DevicePath}");
                }

                // Group by ProductId to identify unique product types
                // Supported PIDs: 0xBA01, 0xBC1D, 0xBF0F (PAP-3)
                var fcuEfisPids = new HashSet<int> { 0xBA01, 0xBC1D, 0xBF0F };

                // Pick the interface with the largest output report length for each supported PID
                lcdDevices = winwingDevices
                    .GroupBy(d => d.ProductID)
                    .Where(g => fcuEfisPids.Contains(g.Key))
                    .Select(g => g.OrderByDescending(d => d.GetMaxOutputReportLength()).First())
                    .ToList();

                _log?.LogVerbose(MODULE_ID, "WWPV-012", $"WinWing enumeration complete: {lcdDevices.Count} LCD-capable device(s) found");

                // Create descriptors for LCD-capable devices
                for (int i = 0; i < lcdDevices.Count; i++)
                {
                    var device = lcdDevices[i];
                    // If the product name cannot be read, a generic name is used so the descriptor
                    // is still created.
                    var displayName = SafeHidDeviceList.TryGetProductName(device, 500) ?? "WinWing Device";

                    var descriptor = new DeviceDescriptor(
                        provider: ProviderName,
                        id: $"winwing:pid:{device.ProductID:X4}",  // Use PID only, not DevicePath
                        displayName: displayName,
                        capabilities: DeviceCapabilities.Output);

                    _log?.LogVerbose(MODULE_ID, "WWPV-014", $"Created descriptor: {descriptor.DisplayName}");

                    devices.Add(descriptor);
                }
            }
            catch (Exception ex)
            {
                // Descriptors are added inside the try, so a failure midway returns the ones built
                // so far instead of an empty list.
                _log?.LogError(MODULE_ID, "WWPV-013", "WinWing enumeration failed", ex);
            }

            return devices;
        }

        
        /// <summary>
        /// Open an input device (WinWing devices are output-only, no input supported)
        /// </summary>
        public IInputDevice? OpenInput(DeviceDescriptor descriptor)
        {
            // This always returns null, because buttons and encoders are read through the input
            // interface passed into the output device.
            return null; // WinWing devices are output-only
        }

        /// <summary>
        /// Open a device for OUTPUT (creates WinWingDevice/WinWingPap3Device instance)
        /// Opens INPUT device if available for button/encoder support
        /// </summary>
        public IOutputDevice? OpenOutput(DeviceDescriptor descriptor)
        {
            try
            {
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] OpenOutput called for: {descriptor.Id}");

                // The provider name is compared case-insensitively. A mismatch returns null rather
                // than throwing.
                if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
                {
                    _log?.LogWarning(MODULE_ID, "WWPV-020", $"Provider mismatch: expected '{ProviderName}', got '{descriptor.Provider}'");
                    return null;
                }
                
                // Parse device ID - format: "winwing:pid:XXXX" (new format using ProductId only)
                var parts = descriptor.Id.Split(':');
                // Exactly three parts are required, so an id containing an extra colon is
                // rejected.
                if (parts.Length != 3)
                {
                    _log?.LogWarning(MODULE_ID, "WWPV-021", $"Invalid device ID format: {descriptor.Id}");
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Invalid ID format: {descriptor.Id}");
                    return null;
                }
                
                _log?.LogVerbose(MODULE_ID, "WWPV-022", $"Opening WinWing device: {descriptor.DisplayName}");
                
                HidDevice? hidDevice = null;  // Output device
                HidDevice? inputHidDevice = null;  // Input device (for buttons/encoders)


// The id's third part is parsed as bare hex, so "BA01" becomes 0xBA01; a "0x" prefix fails the
// parse, and the id then falls through to the not-found warning.
if (parts[1] == "pid" && int.TryParse(parts[2], System.Globalization.NumberStyles.HexNumber, null, out var searchPid))
{
    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Looking for PID {searchPid:X4}");
    
    // Interfaces are looked up again by PID, so the id still resolves after a reconnect changes
    // the device path. With two units of the same PID, the first found by the sort below is used.
    var matches = HidSharp.DeviceList.Local.GetHidDevices()
        .Where(d => d.VendorID == WINWING_VID && d.ProductID == searchPid)
        .ToList();
    
    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Found {matches.Count} HID interfaces for PID {searchPid:X4}");
    
    foreach (var m in matches)
    {
        HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider]   MaxOut={m.GetMaxOutputReportLength()} MaxIn={m.GetMaxInputReportLength()} Path={m.DevicePath}");
    }
    
    // DISPLAY path: interface with largest output report
    var displayPath = matches.OrderByDescending(d => d.GetMaxOutputReportLength()).FirstOrDefault();
    
    // INPUT path: interface with largest INPUT report for buttons/encoders
    inputHidDevice = matches.OrderByDescending(d => d.GetMaxInputReportLength()).FirstOrDefault();
    
    // A value of -1 in this trace means no input interface was found.
    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Selected INPUT: MaxIn={inputHidDevice?.GetMaxInputReportLength() ?? -1} Path={inputHidDevice?.DevicePath}");
    
    // Use first matching device if DISPLAY path exists
    hidDevice = displayPath;
    
    if (hidDevice == null && inputHidDevice == null)
    {
        hidDevice = null;
    }
}
                else if (parts[1] == "hid")
                {
                    // Fallback for old ID format (backward compatibility)
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Legacy path lookup");
                    var devicePath = parts[2];
                    // The legacy lookup matches the path on WinWing devices only. Its fallback
                    // takes the largest-output interface across all WinWing PIDs, so the opened
                    // product can differ from the one the id named. In both cases no input
                    // interface is chosen.
                    hidDevice = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.DevicePath == devicePath && d.VendorID == WINWING_VID);
                    
                    // If not found by exact path, try first WinWing device
                    if (hidDevice == null)
                    {
                        HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Path not found, trying fallback");
                        var fallback = DeviceList.Local.GetHidDevices()
                            .Where(d => d.VendorID == WINWING_VID)
                            .ToList();
                        HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Fallback found {fallback.Count} WinWing interfaces");
                        hidDevice = fallback.OrderByDescending(d => d.GetMaxOutputReportLength()).FirstOrDefault();
                    }
                }
                else
                {
                    // Unknown ID type
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Unknown ID type: {parts[1]}");
                }
                
                // This is reached with a null device for an unknown id type, a failed hex parse,
                // or no matching interface.
                if (hidDevice == null)
                {
                    _log?.LogWarning(MODULE_ID, "WWPV-023", $"HID device not found for: {descriptor.Id}");
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] HID device not found!");
                    return null;
                }
                
                // Open OUTPUT interface (FCU, EFIS, PAP-3)
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Opening HID: MaxOut={hidDevice.GetMaxOutputReportLength()}");
                
                // Check if this is a PAP-3 device (PID 0xBF0F) - uses different protocol
                if (hidDevice.ProductID == 0xBF0F)
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] Detected PAP-3 MCP device");
                    // PAP-3 is detected from the resolved interface's PID, which also covers a
                    // legacy id that fell back to a PAP-3.
                    var pap3Device = new WinWingPap3Device(descriptor, hidDevice, inputHidDevice);
                    // A failed stream open still leaves a constructed device, so it is disposed
                    // before returning null to release what the constructor acquired.
                    if (!pap3Device.IsHealthy)
                    {
                        _log?.LogWarning(MODULE_ID, "WWPV-024W", $"PAP-3 HID stream failed to open for {descriptor.DisplayName} - close SimAppPro, SPAD.neXt, or other apps using this device");
                        pap3Device.Dispose();
                        return null;
                    }
                    _log?.LogVerbose(MODULE_ID, "WWPV-024", $"Successfully opened WinWing PAP-3 device: {descriptor.DisplayName}");
                    return pap3Device;
                }
                
                // FCU/EFIS - uses stream protocol with input for buttons/encoders
                var device = new WinWingDevice(descriptor, hidDevice, inputHidDevice);
                // Same rule as the PAP-3 branch: an unhealthy device is disposed, never returned.
                if (!device.IsHealthy)
                {
                    _log?.LogWarning(MODULE_ID, "WWPV-024W", $"FCU HID stream failed to open for {descriptor.DisplayName} - close SimAppPro, SPAD.neXt, or other apps using this device");
                    device.Dispose();
                    return null;
                }
                _log?.LogVerbose(MODULE_ID, "WWPV-024", $"Successfully opened WinWing device: {descriptor.DisplayName}");
                return device;
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "WWPV-025", $"Failed to open WinWing device: {descriptor.DisplayName}", ex);
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[WinWingProvider] EXCEPTION: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Open duplex I/O device (not supported for WinWing)
        /// </summary>
        public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor)
        {
            // This always returns null.
            return null; // WinWing devices are output-only
        }
    }
}
