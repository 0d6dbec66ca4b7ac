/*
 * Finds WingFlex A320 panels among local HID devices by vendor and product ID, describes each one
 * as a duplex device, and opens it as an RMP or FCU CUBE device. Enumerate writes each descriptor
 * id as "wingflex:pid:" plus the PID in four hex digits, and OpenDuplex parses that id back before
 * it scans the HID list again. Failures are logged and turned into false, an empty list or null,
 * so callers see no exceptions. Only OpenDuplex can return a device.
 */
namespace HangarControl.Devices.WingFlex;

using System;
using System.Collections.Generic;
using System.Linq;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;

/// <summary>
/// Device provider for WingFlex A320 panels (RMP and FCU CUBE).
/// </summary>
public sealed class WingFlexProvider : IDeviceProvider
{
    private const string MODULE_ID = "WingFlexProvider";

    /// <summary>WingFlex USB Vendor ID.</summary>
    private const int WINGFLEX_VID = 0xA316; // 41750

    /// <summary>WingFlex USB Vendor ID for RMP (different VID).</summary>
    private const int WINGFLEX_VID_RMP = 0xA616; // 42518

    /// <summary>WingFlex A320 FCU CUBE Unit Product ID.</summary>
    private const int PID_FCU_CUBE = 0xC787; // 51079

    /// <summary>WingFlex A320 RMP Unit Product ID.</summary>
    private const int PID_RMP = 0x5750; // 22352

    /// <summary>Known WingFlex Product IDs.</summary>
    private static readonly HashSet<int> KnownPids = new() { PID_FCU_CUBE, PID_RMP };

    /// <summary>
    /// Read once when the type is initialised; if it is null, every log call is skipped through the
    /// null-conditional operator.
    /// </summary>
    private static readonly ILogService? _log = App.Logger;

    public string ProviderName => "WingFlex";

    public bool IsAvailable
    {
        get
        {
            try
            {
                // Scans the HID list again on every read; an exception from HidSharp makes the
                // property report false.
                bool available = HidSharp.DeviceList.Local.GetHidDevices().Any(d => IsWingFlexDevice(d));
                _log?.LogVerbose(MODULE_ID, "WFPV-001",
                    $"WingFlex availability check: {(available ? "Available" : "Not available")}");
                return available;
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "WFPV-002", "WingFlex availability check failed", ex);
                return false;
            }
        }
    }

    public IEnumerable<DeviceDescriptor> Enumerate()
    {
        var results = new List<DeviceDescriptor>();

        try
        {
            _log?.LogVerbose(MODULE_ID, "WFPV-010", "Starting WingFlex device enumeration");

            var devices = HidSharp.DeviceList.Local.GetHidDevices();
            // One descriptor is built per matching HID entry, so two entries with the same PID
            // give two descriptors with the same id.
            var wingFlexDevices = devices.Where(d => IsWingFlexDevice(d)).ToList();

            foreach (var device in wingFlexDevices)
            {
                var productName = GetProductName(device.ProductID) ?? $"WingFlex Device ({device.ProductID:X4})";
                // The PID is formatted as four hex digits, so PID_RMP (0x5750) gives the id
                // "wingflex:pid:5750".
                var deviceInfo = new DeviceDescriptor(
                    provider: ProviderName,
                    id: $"wingflex:pid:{device.ProductID:X4}",
                    displayName: productName,
                    capabilities: DeviceCapabilities.Duplex
                );

                _log?.LogVerbose(MODULE_ID, "WFPV-014", $"Found connected WingFlex device: {deviceInfo.DisplayName}");
                results.Add(deviceInfo);
            }

            if (results.Count == 0)
            {
                _log?.LogVerbose(MODULE_ID, "WFPV-015", "No WingFlex devices connected");
            }
        }
        catch (Exception ex)
        {
            // Descriptors added before the exception are still returned.
            _log?.LogError(MODULE_ID, "WFPV-013", "WingFlex enumeration failed", ex);
        }

        return results;
    }

    /// <summary>
    /// Gets WingFlex product name from Product ID.
    /// </summary>
    private static string? GetProductName(int pid)
    {
        // Returns null for any PID outside the two known units.
        return pid switch
        {
            PID_RMP => "WingFlex A320 RMP",
            PID_FCU_CUBE => "WingFlex A320 FCU CUBE",
            _ => null
        };
    }

    /// <summary>
    /// Determines if a HID device is a WingFlex device by checking VID and PID.
    /// </summary>
    private static bool IsWingFlexDevice(HidSharp.HidDevice d)
    {
        // Either vendor ID is accepted with either known PID; the pairs are not matched, so VID
        // 0xA616 with PID 0xC787 also passes.
        return (d.VendorID == WINGFLEX_VID || d.VendorID == WINGFLEX_VID_RMP)
            && KnownPids.Contains(d.ProductID);
    }

    public IInputDevice? OpenInput(DeviceDescriptor descriptor)
    {
        // WingFlex devices are duplex, not input-only
        return null;
    }

    public IOutputDevice? OpenOutput(DeviceDescriptor descriptor)
    {
        // WingFlex devices are duplex, not output-only
        return null;
    }

    public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor)
    {
        try
        {
            HcLog.Trace(MODULE_ID, $"[WingFlexProvider] OpenDuplex called for: {descriptor.Id}");

            // The comparison ignores case, so "wingflex" is accepted as well.
            if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
            {
                _log?.LogWarning(MODULE_ID, "WFPV-020", $"Provider mismatch: expected '{ProviderName}', got '{descriptor.Provider}'");
                return null;
            }

            // Parse device ID format: wingflex:pid:{pid}
            var parts = descriptor.Id.Split(':');
            // Only the count of parts and the middle part are checked; the first part can be any
            // text.
            if (parts.Length != 3 || parts[1] != "pid")
            {
                _log?.LogWarning(MODULE_ID, "WFPV-021", $"Invalid device ID format: {descriptor.Id}");
                return null;
            }

            // The PID is parsed as hex, so "5750" becomes 22352. A "0x" prefix fails under
            // HexNumber.
            if (!int.TryParse(parts[2], System.Globalization.NumberStyles.HexNumber, null, out int pid))
            {
                _log?.LogWarning(MODULE_ID, "WFPV-022", $"Invalid PID in device ID: {descriptor.Id}");
                return null;
            }

            _log?.LogVerbose(MODULE_ID, "WFPV-023", $"Opening WingFlex device: {descriptor.DisplayName} (PID {pid:X4})");

            // This filter tests the exact parsed PID and does not consult KnownPids. When several
            // entries match, the one with the largest feature report length is taken.
            var hidDevice = HidSharp.DeviceList.Local.GetHidDevices()
                .Where(d => (d.VendorID == WINGFLEX_VID || d.VendorID == WINGFLEX_VID_RMP)
                    && d.ProductID == pid)
                .OrderByDescending(d => d.GetMaxFeatureReportLength())
                .FirstOrDefault();

            if (hidDevice == null)
            {
                _log?.LogWarning(MODULE_ID, "WFPV-024", $"HID device not found for: {descriptor.Id}");
                return null;
            }

            HcLog.Trace(MODULE_ID, $"[WingFlexProvider] Found HID: MaxFeat={hidDevice.GetMaxFeatureReportLength()} MaxIn={hidDevice.GetMaxInputReportLength()}");

            // A PID that parses but belongs to neither known unit gives null here, and no warning
            // is logged.
            IDuplexDevice? result = pid switch
            {
                PID_RMP => new WingFlexRmpDevice(descriptor, hidDevice),
                PID_FCU_CUBE => new WingFlexFcuCubeDevice(descriptor, hidDevice),
                _ => null
            };

            if (result != null)
            {
                _log?.LogVerbose(MODULE_ID, "WFPV-025", $"Successfully opened WingFlex device: {descriptor.DisplayName}");
            }

            return result;
        }
        catch (Exception ex)
        {
            // An exception from a device constructor is also caught here and gives null.
            _log?.LogError(MODULE_ID, "WFPV-026", $"Failed to open WingFlex device: {descriptor.DisplayName}", ex);
            return null;
        }
    }
}
