namespace HangarControl.Services.Caching;

using HangarControl.Diagnostics.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// In-memory cache for profile and hanger data. Write-through: all persistence
/// goes through ProfileStore; this cache wraps accesses and invalidates after writes.
/// </summary>
internal sealed class ProfileDataCache : CacheManager
{
    private const string MODULE_ID = "ProfileDataCache";

    /// <summary>
    /// Lazy defaults to thread-safe creation, so concurrent first calls share one instance, and the
    /// private constructor keeps it the only one.
    /// </summary>
    private static readonly Lazy<ProfileDataCache> _instance = new(() => new ProfileDataCache());
    public static ProfileDataCache Instance => _instance.Value;
    private static readonly ILogService? _log = App.Logger;

    public override string CacheName => "ProfileData";

    private readonly ProfileStore _store = new();

    /// <summary>
    /// Starts empty rather than null, so reads before any load return empty lists and lookups
    /// return null.
    /// </summary>
    private ProfileStore.Data _data = new(
        Array.Empty<ProfileStore.HangerDto>(),
        Array.Empty<ProfileStore.ProfileDto>());

    private ProfileDataCache() { }

    /// <summary>
    /// Gets all hangers from cache.
    /// </summary>
    public IReadOnlyList<ProfileStore.HangerDto> GetHangers()
    {
        lock (SyncLock)
        {
            // Returns the cached list itself; the lock only keeps the read of _data consistent
            // with a concurrent Save or reload.
            return _data.Hangers;
        }
    }

    /// <summary>
    /// Gets all profiles from cache.
    /// </summary>
    public IReadOnlyList<ProfileStore.ProfileDto> GetProfiles()
    {
        lock (SyncLock)
        {
            return _data.Profiles;
        }
    }

    /// <summary>
    /// Gets a hanger by ID from cache.
    /// </summary>
    public ProfileStore.HangerDto? GetHanger(Guid hangerId)
    {
        lock (SyncLock)
        {
            return _data.Hangers.FirstOrDefault(h => h.Id == hangerId);
        }
    }

    /// <summary>
    /// Gets a profile by ID from cache.
    /// </summary>
    public ProfileStore.ProfileDto? GetProfile(Guid profileId)
    {
        lock (SyncLock)
        {
            return _data.Profiles.FirstOrDefault(p => p.Id == profileId);
        }
    }

    /// <summary>
    /// Gets the currently active profile from cache.
    /// </summary>
    public ProfileStore.ProfileDto? GetActiveProfile()
    {
        lock (SyncLock)
        {
            // Null when no profile is active; if several are flagged active, the first in list
            // order wins.
            return _data.Profiles.FirstOrDefault(p => p.IsActive);
        }
    }

    /// <summary>
    /// Gets the currently active hanger from cache.
    /// </summary>
    public ProfileStore.HangerDto? GetActiveHanger()
    {
        lock (SyncLock)
        {
            return _data.Hangers.FirstOrDefault(h => h.IsActive);
        }
    }

    /// <summary>
    /// Gets all profiles for a specific hanger from cache.
    /// </summary>
    public IReadOnlyList<ProfileStore.ProfileDto> GetProfilesForHanger(Guid hangerId)
    {
        lock (SyncLock)
        {
            // Built inside the lock as a separate list, so the result is unaffected by a later
            // replacement of _data.
            return _data.Profiles.Where(p => p.HangerId == hangerId).ToList();
        }
    }

    /// <summary>
    /// Saves hangers and profiles to disk and updates cache. Write-through pattern.
    /// </summary>
    public void Save(IEnumerable<ProfileStore.HangerDto> hangers, IEnumerable<ProfileStore.ProfileDto> profiles)
    {
        lock (SyncLock)
        {
            _log?.LogVerbose(MODULE_ID, "PDC-SAVE", "Saving profile data and updating cache");

            // Disk write comes first: if it throws, _data and listeners keep the previous state.
            _store.Save(hangers, profiles);
            // ToList copies both inputs, so later changes to the caller's collections do not reach
            // the cache.
            _data = new ProfileStore.Data(hangers.ToList(), profiles.ToList());
            OnDataChanged();

            _log?.LogVerbose(MODULE_ID, "PDC-SAVE-DONE",
                $"Profile data saved and cached. {GetDiagnostics()}");
        }
    }

    /// <summary>
    /// Activates the specified profile, deactivating all others.
    /// </summary>
    public bool ActivateProfile(Guid profileId)
    {
        lock (SyncLock)
        {
            _log?.LogVerbose(MODULE_ID, "PDC-ACTIVATE", $"Activating profile {profileId}");

            var result = _store.ActivateProfile(profileId);
            if (result)
            {
                // Activation changes the IsActive flags of other profiles too, so the whole data
                // set is reloaded from the store rather than patched.
                LoadFromSource();
                OnDataChanged();
            }
            return result;
        }
    }

    // ============================================================
    // Source read
    // ============================================================

    protected override void LoadFromSource()
    {
        // Takes no lock of its own; ActivateProfile calls it while holding SyncLock, and
        // GetDiagnostics below re-enters that lock, which is allowed on the same thread.
        _log?.LogVerbose(MODULE_ID, "PDC-LOAD", "Loading profile data from disk");

        _data = _store.Load();

        _log?.LogVerbose(MODULE_ID, "PDC-LOAD-DONE",
            $"Profile data loaded. {GetDiagnostics()}");
    }

    protected override void ClearCache()
    {
        // Reset to empty lists, not null, so the getters keep working after a clear.
        _data = new ProfileStore.Data(
            Array.Empty<ProfileStore.HangerDto>(),
            Array.Empty<ProfileStore.ProfileDto>());
    }

    public override string GetDiagnostics()
    {
        lock (SyncLock)
        {
            return $"{_data.Hangers.Count} hanger(s), {_data.Profiles.Count} profile(s)";
        }
    }
}
