/*
 * Discovers HID devices that match both the vendor and product ID constants and opens them as
 * duplex devices through HidSharp. Enumerate scans the local HID list and builds descriptors whose
 * Id ends in each match's position in that scan. OpenDuplex parses that Id, scans again and takes
 * the device at the same position, so an Id stays valid only while the set and order of connected
 * panels is unchanged. OpenInput and OpenOutput always return null, so only OpenDuplex yields a
 * device. Each public member catches and logs exceptions, returning false, the descriptors built
 * so far, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.Hardware;
using HangarControl.Devices.Abstractions;

namespace HangarControl.Devices.LogitechMultiPanel
{
    /// <summary>
    /// This class is for handling the Logitech Multi Panel Driver.
    /// It handles device discovery, opening and manages device connections
    /// via HidSharp library. Single device model.
    /// </summary>
    public sealed class LogitechMultiPanelProvider : IDeviceProvider
    {
        //----------------------------------------------------------------------
        // MODULE IDENTIFIER
        //----------------------------------------------------------------------
        private const string MODULE_ID = "LogitechMultiPanelProvider";

        //----------------------------------------------------------------------
        // LOGGER INSTANCE - Uses App.Logger which is set at startup
        //----------------------------------------------------------------------
        private static readonly ILogService? _log = App.Logger;

        //----------------------------------------------------------------------
        // HARDCODED DEVICE IDENTIFIERS
        //----------------------------------------------------------------------
        private const int LOGITECH_VID = 0x06A3;  // 1699
        /// <summary>
        /// Every scan in this class requires a device to match both this product ID and the vendor
        /// ID above.
        /// </summary>
        private const int MULTI_PANEL_PID = 0x0D06; // 3334
        /// <summary>
        /// Static, so all provider instances share it; each Enumerate run that gets past its
        /// logging loop replaces it with the matches of its latest scan.
        /// </summary>
        private static HidDevice[] _cachedHidDevices = Array.Empty<HidDevice>();

        //----------------------------------------------------------------------
        // PROPERTRIES - Indicates driver Name
        //----------------------------------------------------------------------
        public string ProviderName => "LogitechMultiPanel";

        //----------------------------------------------------------------------
        // PROPERTRIES - Indicates if driver is available
        //----------------------------------------------------------------------
        public bool IsAvailable
        {
            // Runs a fresh HID scan on every read rather than reusing the last Enumerate result,
            // and any exception during the scan reads as false.
            get
            {
                try
                {
                    bool hasDevice = DeviceList.Local.GetHidDevices()
                        .Any(d => d.VendorID == LOGITECH_VID && d.ProductID == MULTI_PANEL_PID);

                    // Verbose: Driver availability information
                    _log?.LogVerbose(
                        MODULE_ID,
                        "LMPV-001",
                        $"Logitech Multi Panel availability check: {(hasDevice ? "Available" : "Not available")}"
                    );

                    return hasDevice;
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(MODULE_ID, "LMPV-002", "Logitech Multi Panel availability check failed", ex);
                    return false;
                }
            }
        }

        //----------------------------------------------------------------------
        // FUNCTION - Scans for connected HID devices, filters specifically
        // for the Logitech Multi Panel PID, and returns a list of descriptors.
        //----------------------------------------------------------------------
        public IEnumerable<DeviceDescriptor> Enumerate()
        {
            var devices = new List<DeviceDescriptor>();
            var hidDevices = new List<HidDevice>();
            try
            {
                // Verbose: Starting device enumeration
                _log?.LogVerbose(
                    MODULE_ID,
                    "LMPV-010",
                    "Starting Logitech Multi Panel device enumeration"
                );

                // The list is materialized once, so the logging loop and the filter below both
                // work from the same snapshot.
                var localDevices = DeviceList.Local.GetHidDevices().ToList();

                // The report-length calls here run inside the try, so if one of them throws,
                // enumeration stops before any descriptor is built and an empty list is returned.
                foreach (var device in localDevices.Where(d => d.VendorID == LOGITECH_VID && d.ProductID == MULTI_PANEL_PID))
                {
                    _log?.LogVerbose(
                        MODULE_ID,
                        "LMPV-011",
                        $"Found Logitech Multi Panel HID Interface: PID={device.ProductID:X4} " +
                        $"Path={device.DevicePath} MaxInput={device.GetMaxInputReportLength()} MaxOutput={device.GetMaxOutputReportLength()}"
                    );
                }

                hidDevices = localDevices
                    .Where(d => d.VendorID == LOGITECH_VID && d.ProductID == MULTI_PANEL_PID)
                    .ToList();

                // Verbose: Enumeration complete
                _log?.LogVerbose(
                    MODULE_ID,
                    "LMPV-012",
                    $"Logitech Multi Panel enumeration complete: {hidDevices.Count} device(s) found"
                );

                _cachedHidDevices = hidDevices.ToArray();

                // The Id suffix is the device's position in this scan; for example, two connected
                // panels become "logitech:multipanel:0" and "logitech:multipanel:1".
                for (int i = 0; i < hidDevices.Count; i++)
                {
                    var hid = hidDevices[i];
                    // Falls back to a fixed display name when the product-name lookup returns
                    // null.
                    var name = SafeHidDeviceList.TryGetProductName(hid, 500) ?? "Logitech Multi Panel";

                    // Duplex is the only capability advertised, which matches OpenDuplex being the
                    // only open method that returns a device.
                    var descriptor = new DeviceDescriptor(
                        provider: ProviderName,
                        id: $"logitech:multipanel:{i}",
                        displayName: name,
                        capabilities: DeviceCapabilities.Duplex
                    );

                    // Verbose: Descriptor created
                    _log?.LogVerbose(
                        MODULE_ID,
                        "LMPV-014",
                        $"Created descriptor: {descriptor.DisplayName} [Index={i}]"
                    );

                    devices.Add(descriptor);
                }
            }
            catch (Exception ex)
            {
                // Error: Enumeration failed
                _log?.LogError(
                    MODULE_ID,
                    "LMPV-013",
                    "Logitech Multi Panel enumeration failed",
                    ex
                );
            }

            return devices;
        }

        //----------------------------------------------------------------------
        // FUNCTION - For IInputDevice - No real Input device involved on Logitech
        //----------------------------------------------------------------------
        public IInputDevice? OpenInput(DeviceDescriptor descriptor)
        {
            return null;
        }

        //----------------------------------------------------------------------
        // FUNCTION - For IOutputDevice - No real Output device involved on Logitech
        //----------------------------------------------------------------------
        public IOutputDevice? OpenOutput(DeviceDescriptor descriptor)
        {
            return null;
        }

        //----------------------------------------------------------------------
        // FUNCTION - Opens the queried device.
        //----------------------------------------------------------------------
        public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor)
        {
            try
            {
                // The provider name is compared case-insensitively, and a descriptor from any
                // other provider is refused before its Id is parsed.
                if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
                {
                    _log?.LogWarning(
                        MODULE_ID,
                        "LMPV-020",
                        $"Provider mismatch: expected '{ProviderName}', got '{descriptor.Provider}'"
                    );
                    return null;
                }

                // Ids generated by Enumerate split into exactly three parts. An Id whose last part
                // itself contains a colon yields more parts and is rejected here.
                string[] split = descriptor.Id.Split(':');
                if (split.Length != 3)
                {
                    _log?.LogWarning(
                        MODULE_ID,
                        "LMPV-021",
                        $"Invalid device ID format: {descriptor.Id}"
                    );
                    return null;
                }

                _log?.LogVerbose(
                    MODULE_ID,
                    "LMPV-022",
                    $"Opening Logitech Multi Panel: {descriptor.DisplayName}"
                );

                HidDevice? targetHid = null;
                // A numeric last part is resolved by scanning again and indexing into the fresh
                // list, in the same order Enumerate used.
                if (int.TryParse(split[2], out int index))
                {
                    var localDevices = DeviceList.Local.GetHidDevices()
                        .Where(d => d.VendorID == LOGITECH_VID && d.ProductID == MULTI_PANEL_PID)
                        .ToList();
                    _log?.LogVerbose(
                        MODULE_ID,
                        "LMPV-022B",
                        $"Re-scan found {localDevices.Count} Multi Panel(s), requesting index {index}"
                    );
                    
                    // An out-of-range index, such as 1 when only one panel remains, leaves
                    // targetHid null, which leads to the warning and the null return below.
                    if (index >= 0 && index < localDevices.Count)
                    {
                        targetHid = localDevices[index];
                    }
                }
                else
                {
                    // A third part that is not an integer is taken as a HID device path of a
                    // Multi Panel.
                    string devicePath = split[2];
                    // The path match also requires the vendor and product IDs, so a path that now
                    // belongs to some other device is not opened.
                    targetHid = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.DevicePath == devicePath && d.VendorID == LOGITECH_VID && d.ProductID == MULTI_PANEL_PID);
                    if (targetHid == null)
                    {
                        _log?.LogVerbose(
                            MODULE_ID,
                            "LMPV-022C",
                            "Legacy path not found, attempting fallback to first available Multi Panel"
                        );
                        // If the stored path no longer exists, the first matching panel is used
                        // instead, which may be a different unit when several are connected.
                        targetHid = DeviceList.Local.GetHidDevices()
                            .FirstOrDefault(d => d.VendorID == LOGITECH_VID && d.ProductID == MULTI_PANEL_PID);
                    }
                }

                if (targetHid == null)
                {
                    _log?.LogWarning(
                        MODULE_ID,
                        "LMPV-023",
                        $"HID device not found for: {descriptor.Id}"
                    );
                    return null;
                }

                // Construction runs inside the try, so an exception from it is logged as LMPV-025
                // and null is returned.
                var device = new LogitechMultiPanelDevice(descriptor, targetHid);

                _log?.LogVerbose(
                    MODULE_ID,
                    "LMPV-024",
                    $"Successfully opened Logitech Multi Panel: {descriptor.DisplayName}"
                );

                return device;
            }
            catch (Exception ex)
            {
                _log?.LogError(
                    MODULE_ID,
                    "LMPV-025",
                    $"Failed to open Logitech Multi Panel: {descriptor.DisplayName}",
                    ex
                );
                return null;
            }
        }
    }
}
