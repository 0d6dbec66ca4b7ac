using HangarControl.Models;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Interfaces;


namespace HangarControl.Services.Caching;

/// <summary>
/// Focused device cache — only manages device entries within profiles.
///
/// Devices are loaded lazily per profile (on first access), avoiding
/// the cost of loading all profiles' devices upfront.
///
/// Thread-safe: all public methods are synchronized via SyncLock.
/// </summary>
sealed class DeviceConfigCache : CacheManager
{
    /// <summary>
    /// Lazy's default mode runs the private constructor once, even under concurrent first access.
    /// </summary>
    static readonly Lazy<DeviceConfigCache> _instance = new(() => new DeviceConfigCache());
    private const string MODULE_ID = nameof(DeviceConfigCache);
    static readonly ILogService? _log = App.Logger;

    public static DeviceConfigCache Instance => _instance.Value;

    public override string CacheName => "DeviceConfig";

    readonly DeviceStore _store = new();
    private readonly Dictionary<Guid, List<DeviceStore.DeviceDto>> _devicesByProfile = [];

    private DeviceConfigCache() { }

    /// <summary>
    /// Get devices for a profile. Lazy-loads from disk on first access.
    /// </summary>
    public IReadOnlyList<DeviceStore.DeviceDto> GetDevices(Guid profileId)
    {
        lock (SyncLock)
        {
            if (!_devicesByProfile.TryGetValue(profileId, out List<DeviceStore.DeviceDto>? cached))
            {
                _log?.LogVerbose(MODULE_ID, "DCC-LOAD", $"Loading devices for profile {profileId} (first access)");
                // An empty load is cached as an empty list, so the disk is not read again until
                // the profile is invalidated.
                cached = [.. _store.Load(profileId)];
                _devicesByProfile[profileId] = cached;
            }
            // Returns the cached list itself, not a copy. SaveDevices replaces the list rather
            // than changing it, so earlier callers keep the old contents.
            return cached;
        }
    }

    /// <summary>
    /// Save devices for a profile. Writes to disk immediately (write-through).
    /// </summary>
    public void SaveDevices(Guid profileId, IEnumerable<DeviceStore.DeviceDto> devices)
    {
        lock (SyncLock)
        {
            _log?.LogVerbose(MODULE_ID, "DCC-SAVE", $"Saving devices for profile {profileId}");
            _store.Save(profileId, devices);
            // Cached only after the store write, so if Save throws, the cached list stays as it
            // was.
            _devicesByProfile[profileId] = [.. devices]; // Update cache
            OnDataChanged();
            _log?.LogVerbose(MODULE_ID, "DCC-SAVE-DONE", $"Devices saved for profile {profileId}");
        }
    }

    /// <summary>
    /// Invalidate device cache for a specific profile (forces re-read from disk on next access).
    /// </summary>
    public void InvalidateProfile(Guid profileId)
    {
        lock (SyncLock)
        {
            // OnDataChanged is raised only if the profile was actually cached.
            if (_devicesByProfile.Remove(profileId))
            {
                _log?.LogVerbose(MODULE_ID, "DCC-INVALIDATE", $"Cache invalidated for profile {profileId}");
                OnDataChanged();
            }
        }
    }

    /// <summary>
    /// Pre-load devices for a specific profile (eager prefetch).
    /// Use when you know the active profile at startup.
    /// </summary>
    public void PreloadProfile(Guid profileId)
    {
        lock (SyncLock)
        {
            // Does nothing when the profile is already cached and, unlike SaveDevices, raises no
            // OnDataChanged.
            if (!_devicesByProfile.ContainsKey(profileId))
            {
                _log?.LogVerbose(MODULE_ID, "DCC-PRELOAD", $"Preloading devices for profile {profileId}");
                _devicesByProfile[profileId] = [.. _store.Load(profileId)];
            }
        }
    }

    protected override void LoadFromSource()
    {
        // Lazy loading — no upfront disk read.
        // Devices loaded on first GetDevices() call per profile.
        _log?.LogVerbose(MODULE_ID, "DCC-INIT", "DeviceConfigCache initialized (lazy loading mode)");
    }

    protected override void ClearCache()
    {
        // Drops every profile, so each one is read from disk again on next access.
        _devicesByProfile.Clear();
    }

    public override string GetDiagnostics()
    {
        lock (SyncLock)
        {
            var totalDevices = _devicesByProfile.Values.Sum(list => list.Count);
            return $"{_devicesByProfile.Count} profile(s) cached, {totalDevices} device(s) total";
        }
    }
}
