/*
 * Finds Logitech Switch Panel HID devices by matching vendor and product IDs, and turns them into
 * device descriptors whose IDs carry each panel's position in the scan. Enumerate builds those
 * descriptors. OpenDuplex later parses the ID, rescans the HID list and wraps the matching
 * HidDevice in a LogitechSwitchPanelDevice. Every public member rescans DeviceList.Local instead
 * of caching devices, so results follow whatever is plugged in at call time. Failures are logged
 * and reported as false, an empty or partial list, or null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.Hardware;
using HidSharp;

namespace HangarControl.Devices.LogitechSwitchPanel;

public sealed class LogitechSwitchPanelProvider : IDeviceProvider
{
    private const string MODULE_ID = "LogitechSwitchPanelProvider";
    private const int LOGITECH_VID = 0x06A3; // 1699
    private const int SWITCH_PANEL_PID = 0x0D67; // 3431

    public string ProviderName => "LogitechSwitchPanel";
    /// <summary>
    /// Read once when the class is first used, and every call goes through ?. so logging is simply
    /// skipped if it is null.
    /// </summary>
    private static readonly ILogService _log = App.Logger;

    /// <summary>
    /// Rescans the HID list on each read, and any exception during the scan is logged and reported
    /// as false.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            try
            {
                var hasDevice = DeviceList.Local.GetHidDevices()
                    .Any(d => d.VendorID == LOGITECH_VID && d.ProductID == SWITCH_PANEL_PID);
                
                _log?.LogVerbose(MODULE_ID, "LSPV-001", $"Logitech Switch Panel availability check: {(hasDevice ? "Available" : "Not available")}");
                return hasDevice;
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "LSPV-002", "Logitech Switch Panel availability check failed", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Returns one Duplex descriptor per matching HID interface, numbered 0, 1, 2 in scan order. If
    /// the scan throws partway, the descriptors added so far are still returned.
    /// </summary>
    public IEnumerable<DeviceDescriptor> Enumerate()
    {
        var list = new List<DeviceDescriptor>();

        try
        {
            _log?.LogVerbose(MODULE_ID, "LSPV-010", "Starting Logitech Switch Panel device enumeration");

            // VendorID + ProductID only, no UsagePage filter
            var allHidDevices = DeviceList.Local.GetHidDevices().ToList();

            foreach (var device in allHidDevices.Where(d => d.VendorID == LOGITECH_VID && d.ProductID == SWITCH_PANEL_PID))
            {
                _log?.LogVerbose(MODULE_ID, "LSPV-011",
                    $"Found Logitech Switch Panel HID Interface: PID={device.ProductID:X4} Path={device.DevicePath} MaxInput={device.GetMaxInputReportLength()} MaxOutput={device.GetMaxOutputReportLength()}");
            }

            var found = allHidDevices
                .Where(d => d.VendorID == LOGITECH_VID && d.ProductID == SWITCH_PANEL_PID)
                .ToList();

            _log?.LogVerbose(MODULE_ID, "LSPV-012", $"Logitech Switch Panel enumeration complete: {found.Count} device(s) found");

            // Create one descriptor per Switch Panel device found, regardless of whether we can open it.
            for (int i = 0; i < found.Count; i++)
            {
                // Uses the product name read from the device when one comes back, otherwise the
                // fixed name.
                var displayName = SafeHidDeviceList.TryGetProductName(found[i], 500) ?? "Logitech Switch Panel";

                // ID Format: logitech:switchpanel:<device_index>
                // NOTE: We use index instead of DevicePath because DevicePath is not stable across reboots/USB ports.
                var descriptor = new DeviceDescriptor(
                    provider: ProviderName,
                    id: $"logitech:switchpanel:{i}",
                    displayName: displayName,
                    capabilities: DeviceCapabilities.Duplex
                );

                _log?.LogVerbose(MODULE_ID, "LSPV-014", $"Created descriptor: {descriptor.DisplayName} [Index={i}]");
                list.Add(descriptor);
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "LSPV-013", "Logitech Switch Panel enumeration failed", ex);
        }

        return list;
    }

    /// <summary>
    /// Returns null for every descriptor, so panels can only be opened through OpenDuplex.
    /// </summary>
    public IInputDevice? OpenInput(DeviceDescriptor descriptor)
    {
        return null;
    }

    /// <summary>
    /// Also returns null for every descriptor.
    /// </summary>
    public IOutputDevice? OpenOutput(DeviceDescriptor descriptor)
    {
        return null;
    }

    /// <summary>
    /// Resolves a descriptor back to a live HidDevice and wraps it. Returns null on a provider
    /// mismatch, a malformed ID, no matching panel, or any exception.
    /// </summary>
    public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor)
    {
        try
        {
            if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
            {
                _log?.LogWarning(MODULE_ID, "LSPV-020", $"Provider mismatch: expected '{ProviderName}', got '{descriptor.Provider}'");
                return null;
            }

            // Parse descriptor.Id to get device index
            var idParts = descriptor.Id.Split(':');
            // Only the part count is checked: "logitech:switchpanel:1" gives three parts, and the
            // first two are not compared with anything.
            if (idParts.Length != 3)
            {
                _log?.LogWarning(MODULE_ID, "LSPV-021", $"Invalid device ID format: {descriptor.Id}");
                return null;
            }

            _log?.LogVerbose(MODULE_ID, "LSPV-022", $"Opening Logitech Switch Panel: {descriptor.DisplayName}");

            // Access device by index sequence
            // Since index is stable during runtime, we can just fetch the device at that index.
            HidSharp.HidDevice? targetDevice = null;
            // A numeric index picks from a fresh scan filtered the same way as Enumerate, so it
            // names the same panel only while the set and order of panels are unchanged. With two
            // panels, index 1 takes the second one. With one panel, index 1 is out of range and
            // leaves targetDevice null.
            if (int.TryParse(idParts[2], out int deviceIndex))
            {
                var currentFound = DeviceList.Local.GetHidDevices()
                    .Where(d => d.VendorID == LOGITECH_VID && d.ProductID == SWITCH_PANEL_PID)
                    .ToList();
                
                _log?.LogVerbose(MODULE_ID, "LSPV-022B", $"Re-scan found {currentFound.Count} Switch Panel(s), requesting index {deviceIndex}");

                if (deviceIndex >= 0 && deviceIndex < currentFound.Count)
                {
                    targetDevice = currentFound[deviceIndex];
                }
            }
            else
            {
                // Legacy fallback (in case some profiles used the old path-based ID)
                var devicePath = idParts[2];
                // A non-numeric third part is treated as a device path. If no panel has that path,
                // the first panel found is used instead, so this branch stays null only when no
                // panel is connected.
                targetDevice = DeviceList.Local.GetHidDevices()
                    .FirstOrDefault(d => d.DevicePath == devicePath && d.VendorID == LOGITECH_VID && d.ProductID == SWITCH_PANEL_PID);
                
                if (targetDevice is null)
                {
                    _log?.LogVerbose(MODULE_ID, "LSPV-022C", $"Legacy path not found, attempting fallback to first available Switch Panel");
                    targetDevice = DeviceList.Local.GetHidDevices()
                        .FirstOrDefault(d => d.VendorID == LOGITECH_VID && d.ProductID == SWITCH_PANEL_PID);
                }
            }

            // Reached for an out-of-range index, or when no matching panel is connected at all.
            if (targetDevice is null)
            {
                _log?.LogWarning(MODULE_ID, "LSPV-023", $"HID device not found for: {descriptor.Id}");
                return null;
            }

            var result = new LogitechSwitchPanelDevice(descriptor, targetDevice);
            _log?.LogVerbose(MODULE_ID, "LSPV-024", $"Successfully opened Logitech Switch Panel: {descriptor.DisplayName}");
            return result;
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "LSPV-025", $"Failed to open Logitech Switch Panel: {descriptor.DisplayName}", ex);
            return null;
        }
    }
}
