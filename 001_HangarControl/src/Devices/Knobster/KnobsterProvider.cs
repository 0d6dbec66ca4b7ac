/*
 * Finds Knobster devices in three independent passes and opens the matching input device for a
 * chosen descriptor. Enumerate first calls the native KB_Scan. It then scans HidSharp devices for
 * vendor 0x16D0 and product 0x0E8A, adding them only when the native pass found none, and finally
 * runs DirectInput detection. The id prefix of each descriptor, "knobster:", "knobster_hid:" or
 * "knobster_di:", later routes OpenInput to KnobsterDevice, KnobsterHidDevice or
 * KnobsterDirectInputDevice. Native availability and the handle array the last scan filled are
 * kept in static state shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.Hardware;
using HidSharp;

namespace HangarControl.Devices.Knobster;

public sealed class KnobsterProvider : IDeviceProvider
{
    private const string MODULE_ID = "KnobsterProvider";

    private static readonly ILogService? _log = App.Logger;
    /// <summary>
    /// Handle buffer of 8 entries that each KB_Scan call refills; _cachedCount holds how many were
    /// filled on the last scan, and OpenInput indexes into it.
    /// </summary>
    private static nint[] _cachedHandles = new nint[8];
    private static int _cachedCount;
    /// <summary>
    /// Read on every IsDllAvailable call; only a successful probe sets it back to true.
    /// </summary>
    private static bool _dllAvailable = true;
    private static bool _dllChecked;
    private static readonly object _dllCheckLock = new();

    public string ProviderName => "Knobster";

    /// <summary>
    /// Double-checked lock: the first caller probes by calling KB_Scan, which also fills the shared
    /// handle cache. A missing DLL, InvalidOperationException or a bad image format marks the check
    /// done with the DLL unavailable for the rest of the process. Any other exception leaves it
    /// unchecked, so the next read probes again.
    /// </summary>
    public static bool IsDllAvailable
    {
        get
        {
            if (!_dllChecked)
            {
                lock (_dllCheckLock)
                {
                    if (!_dllChecked)
                    {
                        try
                        {
                            _cachedCount = KnobsterNative.KB_Scan(_cachedHandles, 8);
                            _dllAvailable = true;
                        }
                        catch (DllNotFoundException)
                        {
                            _dllAvailable = false;
                            _dllChecked = true; // DLL not found = permanent absence
                            _log?.LogWarning(MODULE_ID, "KBPV-W001", "libknobster.dll not found - Knobster devices will be unavailable");
                        }
                        catch (InvalidOperationException)
                        {
                            _dllAvailable = false;
                            _dllChecked = true; // Invalid state = permanent absence
                            _log?.LogWarning(MODULE_ID, "KBPV-W001b", "libknobster.dll invalid state - Knobster devices will be unavailable");
                        }
                        catch (BadImageFormatException)
                        {
                            _dllAvailable = false;
                            _log?.LogWarning(MODULE_ID, "KBPV-W002", "libknobster.dll is corrupt or wrong architecture - Knobster devices will be unavailable");
                            _dllChecked = true;
                        }
                        catch (Exception ex)
                        {
                            // Transient failure — allow retry on next call
                            _dllAvailable = false;
                            _log?.LogWarning(MODULE_ID, "KBPV-W002", $"Knobster DLL check transient failure: {ex.Message}");
                        }
                    }
                    // A successful probe is recorded here, outside the catch blocks, so only
                    // success and the three lasting failures stop later probes.
                    if (_dllAvailable) _dllChecked = true;
                }
            }
            return _dllAvailable;
        }
    }

    /// <summary>
    /// Called when a Knobster operation detects the DLL has become unavailable.
    /// This keeps the provider's availability state in sync.
    /// </summary>
    internal static void MarkDllUnavailable()
    {
        // Logs only on the change from true to false, so repeated failures log once.
        if (_dllAvailable)
        {
            _dllAvailable = false;
            _log?.LogWarning(MODULE_ID, "KBPV-W003", "libknobster.dll became unavailable - disabling Knobster provider");
        }
    }

    public bool IsAvailable
    {
        get
        {
            // Each read runs a fresh KB_Scan into a throwaway buffer and returns true only when it
            // reports more than zero devices; the shared handle cache is left alone.
            if (!IsDllAvailable) return false;
            try
            {
                var count = KnobsterNative.KB_Scan(new nint[8], 8);
                return count > 0;
            }
            catch (DllNotFoundException)
            {
                MarkDllUnavailable();
                return false;
            }
            catch (InvalidOperationException)
            {
                return false; // Invalid state, may be transient
            }
            catch
            {
                return false;
            }
        }
    }

    public IEnumerable<DeviceDescriptor> Enumerate()
    {
        var result = new List<DeviceDescriptor>();
        // Native device count from phase 1; it decides whether phase 2 adds HID fallback entries.
        var nativeFound = 0;

        // --- Phase 1: Native DLL enumeration (genuine Knobster) ---
        if (IsDllAvailable)
        {
            try
            {
                _cachedCount = KnobsterNative.KB_Scan(_cachedHandles, 8);
                nativeFound = _cachedCount;
                // Native ids are the scan position: the second handle becomes id "knobster:1" with
                // the name "Knobster #2", and OpenInput relies on this index.
                for (int i = 0; i < _cachedCount; i++)
                {
                    var descriptor = new DeviceDescriptor(
                        ProviderName,
                        $"knobster:{i}",
                        $"Knobster #{i + 1}",
                        DeviceCapabilities.Input);
                    result.Add(descriptor);
                }
                if (_log != null)
                {
                    _log.LogVerbose(MODULE_ID, "KBPV-E01", $"Native DLL found {_cachedCount} Knobster(s)");
                }
            }
            catch (DllNotFoundException)
            {
                MarkDllUnavailable();
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.LogWarning(MODULE_ID, "KBPV-E02", $"Native enumeration failed: {ex.Message}");
                }
            }
        }

        // --- Phase 2: HidSharp VID/PID scan ---
        try
        {
            var devices = Services.Hardware.SafeHidDeviceList.GetHidDevices();
            var hidFound = 0;
            foreach (var device in devices)
            {
                // Vendor and product ids are matched for each HidSharp device; OpenInput checks
                // the same pair again.
                if (device.VendorID == 0x16D0 && device.ProductID == 0x0E8A)
                {
                    // Only add HID fallback if no genuine DLL device found
                    if (nativeFound == 0)
                    {
                        // The id embeds the device path's hash as eight hex digits; OpenInput
                        // rebuilds it the same way to find the device again.
                        var id = $"knobster_hid:{device.DevicePath.GetHashCode():X8}";
                        result.Add(new DeviceDescriptor(ProviderName, id, "Knobster (HID Fallback)", DeviceCapabilities.Input));
                        hidFound++;
                        if (_log != null)
                        {
                            _log.LogVerbose(MODULE_ID, "KBPV-E05", $"Found genuine Knobster via HidSharp fallback: {Services.Hardware.SafeHidDeviceList.TryGetProductName(device, 500) ?? "Knobster"}");
                        }
                    }
                }
            }
            if (hidFound > 0 && _log != null)
            {
                _log.LogVerbose(MODULE_ID, "KBPV-E06", $"HidSharp fallback found {hidFound} Knobster(s)");
            }
        }
        catch (Exception ex)
        {
            if (_log != null)
            {
                _log.LogWarning(MODULE_ID, "KBPV-E07", $"HidSharp Knobster scan failed: {ex.Message}");
            }
        }

        // --- Phase 3: DirectInput detection ---
        var directFound = 0;
        // Phase 3 runs even when earlier phases found devices. Each phase has its own catch, so
        // one failing scan does not discard the other phases' results.
        try
        {
            var detector = new KnobsterDetectionService();
            using var enumerator = new DirectInputEnumerator();

            foreach (var dev in enumerator.Enumerate())
            {
                // Devices whose VID/PID IsKnownKnobster accepts are skipped and never passed to
                // the detector.
                if (dev.HardwareId != null && KnobsterDetectionService.IsKnownKnobster(dev.HardwareId.VendorId, dev.HardwareId.ProductId))
                    continue;

                var detection = detector.Detect(dev.InstanceGuid, dev.DisplayName, dev.HardwareId);
                // Only detections flagged as Knobster with a confidence of 70 or more are listed;
                // a score of 69 is dropped.
                if (detection.IsKnobster && detection.ConfidenceScore >= 70)
                {
                    var id = $"knobster_di:{dev.InstanceGuid}";
                    result.Add(new DeviceDescriptor(
                        ProviderName,
                        id,
                        $"{detection.ProductName} (Detected)",
                        DeviceCapabilities.Input));
                    directFound++;
                    if (_log != null)
                    {
                        _log.LogVerbose(MODULE_ID, "KBPV-E10", $"Detected Knobster via DirectInput: {detection.ProductName} (confidence={detection.ConfidenceScore}, source={detection.Source})");
                    }
                }
            }
            if (directFound > 0 && _log != null)
            {
                _log.LogVerbose(MODULE_ID, "KBPV-E11", $"DirectInput detection found {directFound} additional Knobster(s)");
            }
        }
        catch (Exception ex)
        {
            if (_log != null)
            {
                _log.LogWarning(MODULE_ID, "KBPV-E12", $"DirectInput Knobster scan failed: {ex.Message}");
            }
        }

        return result;
    }

    public IInputDevice? OpenInput(DeviceDescriptor descriptor)
    {
        try
        {
            // Descriptors from other providers get null rather than an exception; the provider
            // name is compared ignoring case.
            if (!descriptor.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase))
                return null;

            // Both prefixed forms are handled before the native path, which needs the DLL and an
            // integer after the colon.
            if (descriptor.Id.StartsWith("knobster_hid:"))
            {
                if (_log != null)
                {
                    _log.LogVerbose(MODULE_ID, "KBPV-O20", $"Opening HidSharp fallback Knobster: {descriptor.DisplayName}");
                }
                // Find the matching HidSharp device
                var hidDevice = HangarControl.Services.Hardware.SafeHidDeviceList.GetHidDevices()
                    .FirstOrDefault(h => h.VendorID == 0x16D0 && h.ProductID == 0x0E8A
                        && $"knobster_hid:{h.DevicePath.GetHashCode():X8}" == descriptor.Id);
                // The hash part of the id is compared, so the device with the matching path is
                // used.
                if (hidDevice != null)
                    return new KnobsterHidDevice(descriptor, hidDevice);
                _log?.LogWarning(MODULE_ID, "KBPV-O21", "HidSharp fallback Knobster not found on re-scan");
                return null;
            }

            if (descriptor.Id.StartsWith("knobster_di:"))
            {
                // The text after the prefix must parse as a GUID, or null is returned; this only
                // builds the device, and DirectInput is not opened until Start.
                var guidStr = descriptor.Id.Substring("knobster_di:".Length);
                if (Guid.TryParse(guidStr, out var guid))
                {
                    if (_log != null)
                    {
                        _log.LogVerbose(MODULE_ID, "KBPV-O10", $"Opening DirectInput Knobster: {descriptor.DisplayName}");
                    }
                    return new KnobsterDirectInputDevice(descriptor, guid);
                }
                return null;
            }

            if (!IsDllAvailable) return null;
            // For a native id such as "knobster:1", parts[1] is "1" and becomes the handle index.
            var parts = descriptor.Id.Split(':');
            if (parts.Length < 2 || !int.TryParse(parts[1], out var index))
                return null;

            // Re-verify the device is still present before opening.
            _cachedCount = KnobsterNative.KB_Scan(_cachedHandles, 8);
            if (_log != null)
            {
                _log.LogVerbose(MODULE_ID, "KBPV-O01", $"OpenInput re-scan found {_cachedCount} devices");
            }
            // The index is checked against the fresh count: "knobster:1" after a rescan that finds
            // one device gives 1 >= 1 and returns null.
            if (index >= _cachedCount) return null;

            // The handle comes from the cache this rescan just refilled, at the position the
            // descriptor recorded.
            var handle = _cachedHandles[index];
            return new KnobsterDevice(descriptor, handle);
        }
        catch (DllNotFoundException)
        {
            // A missing DLL here disables the provider through MarkDllUnavailable; every failure
            // in OpenInput returns null instead of throwing.
            MarkDllUnavailable();
            return null;
        }
        catch (Exception ex)
        {
            if (_log != null)
            {
                _log.LogWarning(MODULE_ID, "KBPV-O02", $"Failed to open Knobster: {ex.Message}");
            }
            return null;
        }
    }

    /// <summary>
    /// This provider exposes only input; output and duplex opens always return null.
    /// </summary>
    public IOutputDevice? OpenOutput(DeviceDescriptor descriptor) => null;

    public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor) => null;
}
