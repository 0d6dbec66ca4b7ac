/*
 * Keeps lists of ignored button indices per device in JSON files: one shared file at the profiles
 * root and one inside each profile folder. It answers lookups against them. Toggle, clear and
 * remap calls load through LoadGlobalData or LoadProfileData, change the returned object, and pass
 * it to the matching save. The save stores it in a static cache and writes the file through a temp
 * file. The cache is shared by every instance, lasts 5000 ms, and holds one global and one profile
 * object at a time. IsGloballyIgnored and IsProfileIgnored skip the cache and read the file on
 * each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Store per-profile and global ignored buttons.
    /// Two scopes: Global (machine) and Profile.
    /// </summary>
    public sealed class IgnoredButtonsStore
    {
        /// <summary>
        /// Shape of both files: the global file fills GlobalIgnored, and a profile file fills
        /// ProfileIgnored, still keyed by its own profile id inside. Every key is a Guid.ToString()
        /// string.
        /// </summary>
        public sealed class IgnoredData
        {
            // deviceId -> list of ignored button indices
            public Dictionary<string, List<int>> GlobalIgnored { get; set; } = new();
            
            // profileId -> deviceId -> list of ignored button indices
            public Dictionary<string, Dictionary<string, List<int>>> ProfileIgnored { get; set; } = new();
        }

        /// <summary>
        /// The same options are used for reading and writing; with no naming policy set, JSON
        /// property names match the C# property names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        /// <summary>
        /// Moment each cached object was stored, compared against UtcNow and CacheExpiryMs on every
        /// load.
        /// </summary>
        private static DateTime _globalCacheTime = DateTime.MinValue;
        private static DateTime _profileCacheTime = DateTime.MinValue;
        /// <summary>
        /// Guards only the cache fields; file reads and writes happen outside this lock.
        /// </summary>
        private static readonly object _cacheLock = new object();
        
        // Cache to avoid repeated disk reads (5 second expiry)
        private static IgnoredData? _cachedGlobal;
        private static IgnoredData? _cachedProfile;
        /// <summary>
        /// Only one profile is cached: a request for a different id misses and replaces this slot,
        /// while the global slot is kept separately.
        /// </summary>
        private static Guid _cachedProfileId;
        /// <summary>
        /// Data stored at time t is reused while less than 5000 ms have passed; a load at t + 5000
        /// ms reads the file again.
        /// </summary>
        private const int CacheExpiryMs = 5000;

        /// <summary>
        /// The folder is not created here; SaveProfileData creates it before writing.
        /// </summary>
        private static string GetFilePath(Guid profileId)
        {
            var profileFolder = StoragePaths.GetProfileFolder(profileId);
            return Path.Combine(profileFolder, "ignored_buttons.json");
        }

        private static string GetGlobalFilePath()
        {
            var profilesPath = StoragePaths.ProfilesRootPath();
            return Path.Combine(profilesPath, "global_ignored_buttons.json");
        }

        /// <summary>
        /// Check if a button is ignored (checks both global and profile scopes).
        /// </summary>
        public bool IsButtonIgnored(Guid deviceId, int buttonIndex, Guid? profileId = null)
        {
            // Check global first
            if (IsGloballyIgnored(deviceId, buttonIndex))
                return true;

            // Check profile ignore if profile exists
            if (profileId != null && IsProfileIgnored(deviceId, buttonIndex, profileId.Value))
                return true;

            // Also reached when either file failed to read, since both checks turn errors into
            // false.
            return false;
        }

        /// <summary>
        /// Check if a button is ignored globally.
        /// </summary>
        public bool IsGloballyIgnored(Guid deviceId, int buttonIndex)
        {
            // Parses the file on every call without touching the cache, so a just-saved change is
            // seen at once; any exception, I/O or malformed JSON, gives false.
            try
            {
                var filePath = GetGlobalFilePath();
                if (!File.Exists(filePath))
                    return false;

                var json = File.ReadAllText(filePath);
                var data = JsonSerializer.Deserialize<IgnoredData>(json, JsonOptions);
                if (data?.GlobalIgnored == null)
                    return false;

                // Matches the string form used for keys when saving, so the same Guid finds its
                // entry.
                var deviceIdStr = deviceId.ToString();
                if (data.GlobalIgnored.TryGetValue(deviceIdStr, out var ignoredList))
                {
                    return ignoredList.Contains(buttonIndex);
                }
            }
            catch
            {
                // Ignore errors
            }

            return false;
        }

        /// <summary>
        /// Check if a button is ignored for a specific profile.
        /// </summary>
        public bool IsProfileIgnored(Guid deviceId, int buttonIndex, Guid profileId)
        {
            // Same uncached read as IsGloballyIgnored, but looks up two levels, profile id then
            // device id, inside that profile's own file.
            try
            {
                var filePath = GetFilePath(profileId);
                if (!File.Exists(filePath))
                    return false;

                var json = File.ReadAllText(filePath);
                var data = JsonSerializer.Deserialize<IgnoredData>(json, JsonOptions);
                if (data?.ProfileIgnored == null)
                    return false;

                var profileIdStr = profileId.ToString();
                if (data.ProfileIgnored.TryGetValue(profileIdStr, out var deviceIgnores))
                {
                    var deviceIdStr = deviceId.ToString();
                    if (deviceIgnores.TryGetValue(deviceIdStr, out var ignoredList))
                    {
                        return ignoredList.Contains(buttonIndex);
                    }
                }
            }
            catch
            {
                // Ignore errors
            }

            return false;
        }

        /// <summary>
        /// Toggle globally ignored status for a button.
        /// </summary>
        public void ToggleGlobalIgnore(Guid deviceId, int buttonIndex)
        {
            var filePath = GetGlobalFilePath();
            // This may be the shared cached instance, so the edits below change the cache before
            // the save. A missing or malformed file loads as empty, and the save then writes only
            // this change.
            var data = LoadGlobalData();

            // Example: a device list of [3], toggled with 3, becomes empty and its key is dropped;
            // toggling 5 on a device with no key creates [5].
            var deviceIdStr = deviceId.ToString();
            if (!data.GlobalIgnored.ContainsKey(deviceIdStr))
                data.GlobalIgnored[deviceIdStr] = new List<int>();

            var ignoredList = data.GlobalIgnored[deviceIdStr];
            if (ignoredList.Contains(buttonIndex))
                ignoredList.Remove(buttonIndex);
            else
                ignoredList.Add(buttonIndex);

            // Toggling never leaves an empty list behind, so a device with nothing ignored has no
            // key after a toggle.
            if (ignoredList.Count == 0)
                data.GlobalIgnored.Remove(deviceIdStr);

            SaveGlobalData(data);
        }

        /// <summary>
        /// Toggle profile-specific ignored status for a button.
        /// </summary>
        public void ToggleProfileIgnore(Guid deviceId, int buttonIndex, Guid profileId)
        {
            var filePath = GetFilePath(profileId);
            // The loaded object may be the cached instance, so the edits below change the cache
            // before SaveProfileData writes it.
            var data = LoadProfileData(profileId);

            var profileIdStr = profileId.ToString();
            if (!data.ProfileIgnored.ContainsKey(profileIdStr))
                data.ProfileIgnored[profileIdStr] = new Dictionary<string, List<int>>();

            var deviceIgnores = data.ProfileIgnored[profileIdStr];
            var deviceIdStr = deviceId.ToString();
            if (!deviceIgnores.ContainsKey(deviceIdStr))
                deviceIgnores[deviceIdStr] = new List<int>();

            var ignoredList = deviceIgnores[deviceIdStr];
            if (ignoredList.Contains(buttonIndex))
                ignoredList.Remove(buttonIndex);
            else
                ignoredList.Add(buttonIndex);

            if (ignoredList.Count == 0)
                deviceIgnores.Remove(deviceIdStr);

            // Dropping the profile key once its last device is gone keeps empty maps out of the
            // file.
            if (deviceIgnores.Count == 0)
                data.ProfileIgnored.Remove(profileIdStr);

            SaveProfileData(profileId, data);
        }

        /// <summary>
        /// Get all ignored buttons for a device (Global + Profile scope combined).
        /// </summary>
        public HashSet<int> GetIgnoredButtons(Guid deviceId, Guid? profileId = null)
        {
            // A new set is returned, so callers can change it without touching cached lists;
            // scopes merge without duplicates, e.g. global [1,2] and profile [2,4] give {1,2,4}.
            var result = new HashSet<int>();

            // Load from global
            try
            {
                // LoadGlobalData lets non-JSON errors through; the surrounding catch turns them
                // into no global contribution.
                var globalData = LoadGlobalData();
                var deviceIdStr = deviceId.ToString();
                if (globalData.GlobalIgnored.TryGetValue(deviceIdStr, out var globalIgnored))
                {
                    foreach (var btn in globalIgnored)
                        result.Add(btn);
                }
            }
            catch { }

            // Load from profile if provided
            if (profileId != null)
            {
                // Profile errors are caught on their own, so a failed profile read still returns
                // the global buttons.
                try
                {
                    var profileData = LoadProfileData(profileId.Value);
                    var profileIdStr = profileId.Value.ToString();
                    if (profileData.ProfileIgnored.TryGetValue(profileIdStr, out var deviceToButtons))
                    {
                        var deviceIdStr = deviceId.ToString();
                        if (deviceToButtons.TryGetValue(deviceIdStr, out var ignoredList))
                        {
                            foreach (var btn in ignoredList)
                                result.Add(btn);
                        }
                    }
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Clear all ignored buttons for a device (can specify scope).
        /// </summary>
        public void ClearDeviceIgnored(Guid deviceId, bool global = true, Guid? profileId = null)
        {
            // Clear from global
            if (global)
            {
                // Unlike GetIgnoredButtons, load and save errors here reach the caller, and the
                // file is written even when the device had no entry.
                var data = LoadGlobalData();
                data.GlobalIgnored.Remove(deviceId.ToString());
                SaveGlobalData(data);
            }

            // Clear from profile if specified
            if (profileId != null)
            {
                // Both scopes can be cleared in one call; global defaults to true, so clearing
                // just a profile needs global set to false.
                var data = LoadProfileData(profileId.Value);
                var profileIdStr = profileId.Value.ToString();
                if (data.ProfileIgnored.TryGetValue(profileIdStr, out var deviceIgnores))
                {
                    deviceIgnores.Remove(deviceId.ToString());
                    if (deviceIgnores.Count == 0)
                        data.ProfileIgnored.Remove(profileIdStr);
                }
                SaveProfileData(profileId.Value, data);
            }
        }

        /// <summary>
        /// Migrate ignored buttons from one device id to another (used after USB
        /// re-enumeration gives a device a fresh System.Guid while keeping the same
        /// physical device-number).
        /// 
        /// Moves any entries keyed under <paramref name="oldDeviceId"/> to the key
        /// <paramref name="newDeviceId"/>. The old key is removed. Other device
        /// entries in the same file are untouched.
        /// 
        /// Safe to call when either or both ids have no entries — no-op in that case.
        /// </summary>
        public void RemapDevice(Guid oldDeviceId, Guid newDeviceId, Guid? profileId)
        {
            // Needed because with equal keys the merge below writes under newKey and then
            // Remove(oldKey) deletes that same key, erasing the list.
            if (oldDeviceId == newDeviceId) return;

            var oldKey = oldDeviceId.ToString();
            var newKey = newDeviceId.ToString();

            // Global scope
            if (profileId == null)
            {
                // A null profileId touches only the global file and a non-null one only that
                // profile's file, so remapping both scopes takes two calls.
                var data = LoadGlobalData();
                if (data.GlobalIgnored.TryGetValue(oldKey, out var oldList) && oldList.Count > 0)
                {
                    var existing = data.GlobalIgnored.TryGetValue(newKey, out var newList)
                        ? newList
                        : null;
                    // Union drops duplicates: new [1,2] and old [2,3] become [1,2,3]; ToList gives
                    // the new key its own list rather than the old instance.
                    data.GlobalIgnored[newKey] = existing is null
                        ? oldList.ToList()
                        : existing.Union(oldList).ToList();
                    data.GlobalIgnored.Remove(oldKey);
                    SaveGlobalData(data);
                }
                // A missing or empty old list writes nothing, and an empty old list stays under
                // its key.
                return;
            }

            // Profile scope
            var pData = LoadProfileData(profileId.Value);
            var profKey = profileId.Value.ToString();
            if (!pData.ProfileIgnored.TryGetValue(profKey, out var deviceMap)) return;
            if (!deviceMap.TryGetValue(oldKey, out var oldProfileList) || oldProfileList.Count == 0)
                return;

            if (deviceMap.TryGetValue(newKey, out var newProfileList))
            {
                // Same duplicate-free merge as the global branch.
                deviceMap[newKey] = newProfileList.Union(oldProfileList).ToList();
            }
            else
            {
                deviceMap[newKey] = oldProfileList.ToList();
            }
            deviceMap.Remove(oldKey);
            // The profile key stays because the device map still holds at least the new key.
            SaveProfileData(profileId.Value, pData);
        }

        /// <summary>
        /// Returns the cached object itself while fresh, so callers that change it change the
        /// cache. A missing file or null parse returns a new empty object that is not cached. Only
        /// JsonException is swallowed, and other read errors propagate.
        /// </summary>
        private IgnoredData LoadGlobalData()
        {
            lock (_cacheLock)
            {
                // The lock is released before the file read, so two callers can both miss; the
                // later one's object then replaces the earlier in the cache.
                if (_cachedGlobal != null && 
                    (DateTime.UtcNow - _globalCacheTime).TotalMilliseconds < CacheExpiryMs)
                {
                    return _cachedGlobal;
                }
            }

            try
            {
                var filePath = GetGlobalFilePath();
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    var data = JsonSerializer.Deserialize<IgnoredData>(json, JsonOptions);
                    if (data != null)
                    {
                        lock (_cacheLock)
                        {
                            _cachedGlobal = data;
                            _globalCacheTime = DateTime.UtcNow;
                        }
                        return data;
                    }
                }
            }
            catch (JsonException)
            {
                // Ignore errors
            }

            return new IgnoredData();
        }

        /// <summary>
        /// Empties both slots so the next load reads from disk; the stored times stay, which is
        /// harmless because each lookup checks for null first.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (_cacheLock)
            {
                _cachedProfile = null;
                _cachedGlobal = null;
            }
        }

        private IgnoredData LoadProfileData(Guid profileId)
        {
            lock (_cacheLock)
            {
                // A hit needs the same profile id as well as an entry younger than CacheExpiryMs.
                if (_cachedProfile != null && 
                    _cachedProfileId == profileId && 
                    (DateTime.UtcNow - _profileCacheTime).TotalMilliseconds < CacheExpiryMs)
                {
                    return _cachedProfile;
                }
            }

            try
            {
                var filePath = GetFilePath(profileId);
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    var data = JsonSerializer.Deserialize<IgnoredData>(json, JsonOptions);
                    if (data != null)
                    {
                        lock (_cacheLock)
                        {
                            _cachedProfile = data;
                            _cachedProfileId = profileId;
                            _profileCacheTime = DateTime.UtcNow;
                        }
                        return data;
                    }
                }
            }
            catch (JsonException)
            {
                // Ignore errors
            }

            return new IgnoredData();
        }


        /// <summary>
        /// The cache is updated before the write, so if the write throws, loads in the next 5000 ms
        /// return data the file does not hold.
        /// </summary>
        private void SaveGlobalData(IgnoredData data)
        {
            lock (_cacheLock)
            {
                _cachedGlobal = data;
                _globalCacheTime = DateTime.UtcNow;
            }

            var filePath = GetGlobalFilePath();
            var dir = Path.GetDirectoryName(filePath);
            // Creates the folder on the first save; CreateDirectory does nothing when it already
            // exists.
            if (dir != null)
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(data, JsonOptions);
            SafeWriteAllText(filePath, json);
        }

        private void SaveProfileData(Guid profileId, IgnoredData data)
        {
            lock (_cacheLock)
            {
                _cachedProfile = data;
                _cachedProfileId = profileId;
                _profileCacheTime = DateTime.UtcNow;
            }

            var filePath = GetFilePath(profileId);
            var dir = Path.GetDirectoryName(filePath);
            if (dir != null)
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(data, JsonOptions);
            SafeWriteAllText(filePath, json);
        }

        /// <summary>
        /// Writes a JSON file atomically using write-to-temp + File.Replace.
        /// Prevents corruption when the app is killed mid-write.
        /// </summary>
        private static void SafeWriteAllText(string path, string contents)
        {
            // The temp file sits beside the target, on the same volume as File.Replace requires; a
            // leftover .tmp from an interrupted run is overwritten.
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, contents);
            try
            {
                // Replace needs an existing target and throws FileNotFoundException on the first
                // save, which falls back to a plain Move; the null backup name keeps no backup
                // copy.
                System.IO.File.Replace(tmp, path, null);
            }
            catch (System.IO.FileNotFoundException)
            {
                System.IO.File.Move(tmp, path);
            }
        }
    }
}
