/*
 * Finds the radio panel among attached HID devices by a fixed vendor and product ID pair and turns
 * each match into a device descriptor and then into an opened duplex device. Enumerate builds each
 * descriptor ID from a fixed prefix plus the HID device path, and OpenDuplex reads that prefix
 * back to find the same device. OpenDuplex also accepts an older index-based ID and falls back to
 * the first matching panel. Failures are logged and returned as false, an empty or partial list,
 * or null rather than thrown.
 */
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Devices.LogitechRadioPanel
{
    public sealed class LogitechRadioPanelProvider : IDeviceProvider
    {
        /// <summary>
        /// Being static readonly, this is read once when the type initializes, so if App.Logger is
        /// null then, this provider logs nothing.
        /// </summary>
        private static readonly ILogService? _log = App.Logger;
        private const string MODULE_ID = "LogitechRadioPanelProvider";
        public string ProviderName => "LogitechRadioPanel";
        private const int LOGITECH_VID = 0x06A3; // 1699 decimal
        private const int RADIO_PANEL_PID = 0x0D05; // 3333 decimal
        /// <summary>
        /// Each read scans the HID device list again; any exception from the scan makes it report
        /// false.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                try
                {
                    var has = DeviceList.Local.GetHidDevices().Any(d => d.VendorID == LOGITECH_VID && d.ProductID == RADIO_PANEL_PID);
                    if (_log != null)
                    {
                        _log.LogVerbose(MODULE_ID, "LRPV-001", $@"Logitech Radio Panel availability check: {(has ? "Available" : "Not available")}");
                    }
                    return has;
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(MODULE_ID, "LRPV-002", "Logitech Radio Panel availability check failed", ex);
                    return false;
                }
            }
        }
        public IEnumerable<DeviceDescriptor> Enumerate()
        {
            var list = new List<DeviceDescriptor>();
            var anchorDevices = new List<HidDevice>();

            try
            {
                _log?.LogVerbose(MODULE_ID, "LRPV-010", @"Starting Logitech Radio Panel device enumeration");

                List<HidDevice> devices = DeviceList.Local.GetHidDevices().ToList();

                // This loop only logs details for each matching interface; the descriptors are
                // built from the filtered list below.
                foreach (HidDevice? d in devices.Where(d => d.VendorID == LOGITECH_VID && d.ProductID == RADIO_PANEL_PID))
                {
                    if (_log != null)
                    {
                        _log.LogVerbose(MODULE_ID, "LRPV-011", $@"Found Logitech Radio Panel HID Interface: PID={d.ProductID:X4} Path={d.DevicePath} MaxInput={d.GetMaxInputReportLength()} MaxOutput={d.GetMaxOutputReportLength()}");
                    }
                }

                // The same filter runs over the same snapshot, so the count logged next matches
                // the interfaces logged above.
                anchorDevices = devices.Where(d => d.VendorID == LOGITECH_VID && d.ProductID == RADIO_PANEL_PID).ToList();

                if (_log != null)
                {
                    _log.LogVerbose(MODULE_ID, "LRPV-012", $@"Logitech Radio Panel enumeration complete: {anchorDevices.Count} device(s) found");
                }

                for (int i = 0; i < anchorDevices.Count; i++)
                {
                    HidDevice dev = anchorDevices[i];
                    // A null result falls back to the fixed display name.
                    string productName = HangarControl.Services.Hardware.SafeHidDeviceList.TryGetProductName(dev, 500) ?? "Logitech Radio Panel";
                    // Numbering starts at 1 and is added only when there are several panels, so
                    // two panels give "Name #1" and "Name #2", while one panel gives just "Name".
                    string name = anchorDevices.Count > 1 ? $"{productName} #{i + 1}" : productName;
                    // OpenDuplex strips exactly this prefix to recover the path, so the two string
                    // literals must stay identical.
                    DeviceDescriptor desc = new DeviceDescriptor(ProviderName, @"logitech:radiopanel:path:" + dev.DevicePath, name, DeviceCapabilities.Duplex);

                    if (_log != null)
                    {
                        _log.LogVerbose(MODULE_ID, "LRPV-014", $@"Created descriptor: {desc.DisplayName} [Path={dev.DevicePath}]");
                    }

                    list.Add(desc);
                }
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "LRPV-013", "Logitech Radio Panel enumeration failed", ex);
            }
            // If an exception occurs partway through the loop, the descriptors built before it are
            // still returned.
            return list;
        }
        /// <summary>
        /// Only duplex opening is supported, matching the Duplex capability set on every
        /// descriptor.
        /// </summary>
        public IInputDevice? OpenInput(DeviceDescriptor descriptor) => null;
        public IOutputDevice? OpenOutput(DeviceDescriptor descriptor) => null;
        public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor)
        {
            try
            {
                // Descriptors from other providers are rejected, with a case-insensitive
                // comparison.
                if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
                {
                    if (_log != null)
                    {
                        _log.LogWarning(MODULE_ID, "LRPV-020", $@"Provider mismatch: expected '{ProviderName}', got '{descriptor.Provider}'");
                    }
                    return null;
                }

                if (_log != null)
                {
                    _log.LogVerbose(MODULE_ID, "LRPV-022", $@"Opening Logitech Radio Panel: {descriptor.DisplayName} [ID={descriptor.Id}]");
                }

                HidDevice? dev = null;

                // The path form is checked first, so IDs from Enumerate never reach the colon
                // split below, even if the path contains colons.
                if (descriptor.Id.StartsWith("logitech:radiopanel:path:", StringComparison.OrdinalIgnoreCase))
                {
                    string devicePath = descriptor.Id.Substring("logitech:radiopanel:path:".Length);
                    if (_log != null)
                    {
                        _log.LogVerbose(MODULE_ID, "LRPV-022A", $@"Looking for Radio Panel by DevicePath: {devicePath}");
                    }
                    dev = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.VendorID == LOGITECH_VID && d.ProductID == RADIO_PANEL_PID && d.DevicePath == devicePath);
                }
                else
                {
                    // This older format reads the third colon-separated field as a zero-based
                    // index into the current list of matching panels, so "a:b:1" selects the
                    // second panel found.
                    string[] parts = descriptor.Id.Split(':');
                    if (parts.Length >= 3 && int.TryParse(parts[2], out int devIndex))
                    {
                        var allRadioPanels = DeviceList.Local.GetHidDevices().Where(d => d.VendorID == LOGITECH_VID && d.ProductID == RADIO_PANEL_PID).ToList();

                        if (_log != null)
                        {
                            _log.LogVerbose(MODULE_ID, "LRPV-022B", $@"Legacy index format - found {allRadioPanels.Count} Radio Panel(s), requesting index {devIndex}");
                        }

                        // An out-of-range or negative index leaves dev null and goes on to the
                        // fallback.
                        if (devIndex >= 0 && devIndex < allRadioPanels.Count)
                        {
                            dev = allRadioPanels[devIndex];
                        }
                    }
                }

                if (dev == null)
                {
                    // If the stored path or index no longer matches, this can open a different
                    // panel than the one the descriptor named, as long as any panel is attached.
                    _log?.LogVerbose(MODULE_ID, "LRPV-022C", "Device not found by ID, attempting fallback to any available Radio Panel");
                    dev = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.VendorID == LOGITECH_VID && d.ProductID == RADIO_PANEL_PID);
                }

                if (dev == null)
                {
                    if (_log != null)
                    {
                        _log.LogWarning(MODULE_ID, "LRPV-023", $@"HID device not found for: {descriptor.Id}");
                    }
                    return null;
                }

                // An exception thrown while creating the device is caught below, logged, and
                // turned into a null result.
                var result = new LogitechRadioPanelDevice(descriptor, dev);
                if (_log != null)
                {
                    _log.LogVerbose(MODULE_ID, "LRPV-024", $@"Successfully opened Logitech Radio Panel: {descriptor.DisplayName}");
                }

                return result;
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.LogError(MODULE_ID, "LRPV-025", $@"Failed to open Logitech Radio Panel: {descriptor.DisplayName}", ex);
                }
                return null;
            }
        }
    }
}
