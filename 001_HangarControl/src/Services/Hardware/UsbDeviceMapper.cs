/*
 * Finds a vendor and product HardwareId for a device name by searching a process-wide cache of HID
 * devices. GetHardwareId and GetDiagnosticInfo both go through RefreshHidDeviceCache, which
 * rebuilds the list under a lock when it is missing or older than 30 seconds. A handler registered
 * once on the local HID device list counts change events and expires the cache timestamp, so the
 * next lookup rescans. ClearCache forces a rescan by dropping both the list and the timestamp.
 * Errors are logged verbosely or swallowed, so callers get null or an error line rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.Hardware
{
    public sealed class UsbDeviceMapper
    {
        private const string MODULE_ID = nameof(UsbDeviceMapper);
        private static readonly ILogService? _log = App.Logger;

        private static List<HidDeviceInfo>? _cachedHidDevices;
        private static DateTime _cacheTime = DateTime.MinValue;
        private static readonly TimeSpan CacheExpiry = TimeSpan.FromSeconds(30);

        private sealed class HidDeviceInfo
        {
            public string ProductName { get; set; } = string.Empty;
            public HardwareId HardwareId { get; set; } = new HardwareId();
        }

        private static bool _changeHookInstalled;
        private static readonly object _changeHookLock = new object();
        /// <summary>
        /// Counts device-list change events. A refresh compares this value before and after
        /// enumerating to detect a change it may have missed.
        /// </summary>
        private static int _changeCount;

        private static void EnsureDeviceChangeHook()
        {
            lock (_changeHookLock)
            {
                if (_changeHookInstalled) return;
                // The flag is set before subscribing, so a subscription that throws is not tried
                // again.
                _changeHookInstalled = true;
                try
                {
                    // Setting the time to MinValue makes the cache age exceed CacheExpiry, so the
                    // next lookup rebuilds the list while the old list stays readable.
                    HidSharp.DeviceList.Local.Changed += (_, __) => { System.Threading.Interlocked.Increment(ref _changeCount); _cacheTime = DateTime.MinValue; };
                }
                catch { }
            }
        }

        public static HardwareId? GetHardwareId(Guid instanceGuid, string deviceName)
        {
            try
            {
                // Working on a local copy means a concurrent refresh or ClearCache cannot swap the
                // list during the search.
                var devices = _cachedHidDevices;
                if (devices == null || DateTime.Now - _cacheTime > CacheExpiry)
                {
                    RefreshHidDeviceCache();
                    devices = _cachedHidDevices;
                }

                if (devices == null || devices.Count == 0)
                {
                    if (_log != null)
                        _log.LogVerbose(MODULE_ID, "USBMAP-001", $"No HID devices in cache for hardware ID lookup (device: {deviceName})");
                    return null;
                }

                // An exact case-insensitive name match wins first. Otherwise either name may
                // contain the other, so "Pad" matches a product named "Game Pad X". The first
                // device in enumeration order is taken.
                var exactMatch = devices.FirstOrDefault(d =>
                    string.Equals(d.ProductName, deviceName, StringComparison.OrdinalIgnoreCase));
                if (exactMatch != null)
                    return exactMatch.HardwareId;

                var partialMatch = devices.FirstOrDefault(d =>
                    !string.IsNullOrEmpty(d.ProductName) &&
                    !string.IsNullOrEmpty(deviceName) &&
                    (d.ProductName.Contains(deviceName, StringComparison.OrdinalIgnoreCase) ||
                     deviceName.Contains(d.ProductName, StringComparison.OrdinalIgnoreCase)));

                if (partialMatch != null)
                    return partialMatch.HardwareId;

                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "USBMAP-002", $"Failed to find hardware ID for '{deviceName}' - no name match found in {devices.Count} HID device(s)");

                // Device names are listed only when there are at most 20 devices, which keeps the
                // log line bounded.
                if (devices.Count > 0 && devices.Count <= 20)
                {
                    if (_log != null)
                        _log.LogVerbose(MODULE_ID, "USBMAP-003", $"Available HID devices: {string.Join(", ", devices.Select(d => $"'{d.ProductName}'"))}");
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static readonly object _refreshLock = new object();

        private static void RefreshHidDeviceCache()
        {
            EnsureDeviceChangeHook();

            lock (_refreshLock)
            {
                // Another thread may have rebuilt the cache while this one waited for the lock, so
                // the age is checked again inside it.
                if (_cachedHidDevices != null && DateTime.Now - _cacheTime <= CacheExpiry) return;

                var changesBefore = System.Threading.Volatile.Read(ref _changeCount);
                var devices = new List<HidDeviceInfo>();
                try
                {
                    foreach (var device in SafeHidDeviceList.GetHidDevices())
                    {
                        // A device that fails to read is logged and skipped, and the rest are
                        // still collected. The outer catch keeps whatever was gathered before
                        // enumeration itself failed.
                        try
                        {
                            var vendorId = device.VendorID;
                            var productId = device.ProductID;
                            var productName = SafeHidDeviceList.TryGetProductName(device, 500) ?? "Unknown";
                            devices.Add(new HidDeviceInfo
                            {
                                ProductName = productName,
                                HardwareId = new HardwareId(vendorId, productId)
                            });
                        }
                        catch (Exception ex)
                        {
                            if (_log != null)
                                _log.LogVerbose(MODULE_ID, "USBMAP-011", $"Failed to read HID device: {ex.Message}");
                        }
                    }
                }
                catch { }

                _cachedHidDevices = devices;
                // If a change event arrived during enumeration, the new list is still stored but
                // left expired, so the next lookup rescans.
                _cacheTime = System.Threading.Volatile.Read(ref _changeCount) == changesBefore ? DateTime.Now : DateTime.MinValue;

                if (_log != null)
                    _log.LogVerbose(MODULE_ID, "USBMAP-010", $"HID device cache refreshed: {devices.Count} device(s) available for hardware ID matching");
            }
        }

        public static void ClearCache()
        {
            // With the list null, the next GetHardwareId or GetDiagnosticInfo call rebuilds it.
            _cachedHidDevices = null;
            _cacheTime = DateTime.MinValue;
        }

        public static List<string> GetDiagnosticInfo()
        {
            var info = new List<string>();
            try
            {
                // The expiry is honoured here too, so a fresh cache is reported without
                // rescanning.
                RefreshHidDeviceCache();
                var cached = _cachedHidDevices;
                if (cached == null || cached.Count == 0)
                {
                    info.Add("No HID devices detected");
                    return info;
                }
                
                info.Add($"Found {cached.Count} HID device(s):");
                foreach (var device in cached)
                {
                    info.Add($"  - {device.ProductName} [{device.HardwareId}]");
                }
            }
            catch (Exception ex)
            {
                info.Add($"Error: {ex.Message}");
            }
            return info;
        }
    }
}
