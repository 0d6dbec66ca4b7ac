/*
 * Keeps a process-wide snapshot of the attached DirectInput devices in two maps keyed by instance
 * guid. LoadFromSource enumerates the devices and builds both maps, and the enumerator's
 * list-changed event triggers Refresh on a thread-pool thread. Each reader calls EnsureLoaded
 * first, then reads under SyncLock.
 */
using HangarControl.Services.Hardware;

namespace HangarControl.Services.Caching;

/// <summary>
/// The DirectInput devices attached right now, with their names and hardware ids. Loads on
/// first use and reloads whenever DirectInputEnumerator reports a changed device list.
/// </summary>
internal sealed class DevicePresenceCache : CacheManager
{
    static readonly Lazy<DevicePresenceCache> _instance = new(() => new DevicePresenceCache());
    public static DevicePresenceCache Instance => _instance.Value;

    public override string CacheName => "DevicePresence";

    private Dictionary<Guid, string> _names = new();
    private Dictionary<Guid, HardwareId> _hardwareIds = new();

    private DevicePresenceCache()
    {
        // The constructor runs once through the Lazy, so this handler is subscribed once. The
        // refresh runs on the thread pool, not on the thread that raised the event.
        DirectInputEnumerator.DeviceListUpdated += () => ThreadPool.QueueUserWorkItem(_ => Refresh());
    }

    public bool IsDevicePresent(Guid deviceId)
    {
        EnsureLoaded();
        lock (SyncLock) return _names.ContainsKey(deviceId);
    }

    public Dictionary<Guid, string> GetPresentDevicesWithNames()
    {
        EnsureLoaded();
        // A copy is returned so the caller's dictionary is unaffected when a later load swaps in
        // new maps.
        lock (SyncLock) return new Dictionary<Guid, string>(_names);
    }

    public Dictionary<Guid, HardwareId> GetPresentHardwareIds()
    {
        EnsureLoaded();
        lock (SyncLock) return new Dictionary<Guid, HardwareId>(_hardwareIds);
    }

    private void EnsureLoaded()
    {
        if (IsLoaded) return;
        // A failed load is swallowed, so readers get whatever maps are in place (empty at first)
        // instead of an exception.
        try { Initialize(); } catch { }
    }

    protected override void LoadFromSource()
    {
        var names = new Dictionary<Guid, string>();
        var hardwareIds = new Dictionary<Guid, HardwareId>();
        using (var enumerator = new DirectInputEnumerator())
        {
            foreach (var d in enumerator.Enumerate())
            {
                names[d.InstanceGuid] = d.DisplayName;
                // A device without a hardware id appears only in the names map, so the two maps
                // can differ in count.
                if (d.HardwareId != null) hardwareIds[d.InstanceGuid] = d.HardwareId;
            }
        }
        // Both maps are built outside the lock and swapped in together, so a reader never sees a
        // half-filled or mismatched pair.
        lock (SyncLock) { _names = names; _hardwareIds = hardwareIds; }
    }

    protected override void ClearCache()
    {
        _names = new();
        _hardwareIds = new();
    }

    public override string GetDiagnostics() => $"{_names.Count} device(s) present";
}
