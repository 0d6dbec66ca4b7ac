/*
 * Stores touch panels, panel groups and each profile's references to them as indented JSON files
 * under the user's application data folder. Nearly all loads and saves run inside one shared lock.
 * Panels and groups are stored once, globally. A profile file holds only two id lists, which
 * LoadAllPanelsForProfile resolves against the stored panels, adding the panels of each referenced
 * group. Files are written to a temporary file that is then moved over the target. A failed panel
 * read sets GlobalLoadPoisoned, which stops SaveAllGlobal and MigrateIfNeeded until a later read
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Touch panels are global: %APPDATA%\HangarControl\touchpanels\panels.json holds every panel and
    /// groups.json every group. A profile only refers to them, in profiles\{profileId}.json (its panel
    /// ids and group ids). Images the panels show are copied into assets\.
    /// </summary>
    public static class TouchPanelStore
    {
        private const string MODULE_ID = "TouchPanelStore";
        /// <summary>
        /// Starting point of the upward search in GetNextPort.
        /// </summary>
        private const int FirstPort = 19860;
        /// <summary>
        /// Read on every use, so a logger set later is picked up; while it is null, the ?. calls
        /// skip logging.
        /// </summary>
        private static ILogService? _log => HcLog.Logger;
        /// <summary>
        /// C# lock is reentrant for the thread that holds it, so SaveGlobal and MigrateIfNeeded can
        /// call LoadAllGlobal and SaveAllGlobal while already holding _gate.
        /// </summary>
        private static readonly object _gate = new();
        /// <summary>
        /// Case-insensitive matching lets properties bind whatever casing the file uses.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// True while panels.json exists but could not be read this session. SaveAllGlobal then
        /// writes nothing, so the unreadable file is never replaced by what the program holds.
        /// </summary>
        public static bool GlobalLoadPoisoned { get; private set; }

        /// <summary>
        /// Shape of profiles\{profileId}.json; both lists start empty, so a file missing either
        /// property still reads as an empty list.
        /// </summary>
        private sealed class ProfileRefs
        {
            public List<Guid> Panels { get; set; } = new();
            public List<Guid> Groups { get; set; } = new();
        }

        /// <summary>
        /// Every path helper goes through here, so the folder is created on first use;
        /// CreateDirectory does nothing when it already exists.
        /// </summary>
        private static string RootDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "touchpanels");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string PanelsPath => Path.Combine(RootDir(), "panels.json");
        private static string GroupsPath => Path.Combine(RootDir(), "groups.json");
        private static string ProfilePath(Guid profileId)
        {
            string dir = Path.Combine(RootDir(), "profiles");
            Directory.CreateDirectory(dir);
            // Format "D" gives the hyphenated form, e.g. 8-4-4-4-12 hex digits.
            return Path.Combine(dir, profileId.ToString("D") + ".json");
        }

        public static string AssetsDir()
        {
            string dir = Path.Combine(RootDir(), "assets");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Full path of an asset, or null when the name is empty or the file is gone.</summary>
        public static string? GetAssetPath(string? asset)
        {
            // A name with any directory part fails the GetFileName comparison, e.g. "sub\a.png"
            // gives "a.png", so only files directly in the assets folder are returned.
            if (string.IsNullOrWhiteSpace(asset) || asset != Path.GetFileName(asset)) return null;
            string path = Path.Combine(AssetsDir(), asset);
            return File.Exists(path) ? path : null;
        }

        /// <summary>Copies an image into the assets folder under a new name and returns that name.</summary>
        public static string ImportAsset(string sourcePath)
        {
            // A new 32-hex-digit name plus the lower-cased extension, so "Logo.PNG" is stored as
            // "<hex>.png" and two imports of one file never collide.
            string name = Guid.NewGuid().ToString("N") + Path.GetExtension(sourcePath).ToLowerInvariant();
            File.Copy(sourcePath, Path.Combine(AssetsDir(), name));
            _log?.LogVerbose(MODULE_ID, "TPS-ASSET", $"Imported asset '{Path.GetFileName(sourcePath)}' as {name}");
            return name;
        }

        private static T? Read<T>(string path) where T : class
        {
            // A missing file gives null, which each caller turns into an empty result.
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }

        private static void Write<T>(string path, T value)
        {
            // The target is replaced only after the full text has been written to the .tmp file,
            // so a failed write leaves the previous file in place.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
            File.Move(tmp, path, true);
        }

        public static List<TouchPanelConfig> LoadAllGlobal()
        {
            lock (_gate)
            {
                try
                {
                    // A missing panels.json counts as a successful read: empty list, and the flag
                    // is cleared.
                    var list = Read<List<TouchPanelConfig>>(PanelsPath) ?? new List<TouchPanelConfig>();
                    // Clearing here lets a later successful read lift a block set earlier in the
                    // session.
                    GlobalLoadPoisoned = false;
                    // Null array entries are dropped and null page lists replaced, so callers can
                    // iterate without checks.
                    list.RemoveAll(p => p == null);
                    foreach (var p in list) p.Pages ??= new List<TouchPanelPage>();
                    return list;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                    // Only I/O, access and JSON errors are caught; any other exception propagates
                    // and leaves the flag unchanged.
                    GlobalLoadPoisoned = true;
                    _log?.LogError(MODULE_ID, "TPS-LOAD-E", $"Touch panels could not be read from {PanelsPath}; they will not be saved over this session: {ex.Message}", ex);
                    return new List<TouchPanelConfig>();
                }
            }
        }

        public static void SaveAllGlobal(IEnumerable<TouchPanelConfig> panels)
        {
            lock (_gate)
            {
                // Checked inside the lock, so a load running on another thread cannot change the
                // flag between this check and the write.
                if (GlobalLoadPoisoned)
                {
                    _log?.LogWarning(MODULE_ID, "TPS-SAVE-W", "Touch panels not saved: the panel file could not be read this session");
                    return;
                }
                // ToList runs the caller's sequence once, before the file is touched.
                Write(PanelsPath, panels.ToList());
            }
        }

        /// <summary>Saves one panel, replacing the stored panel with the same id or adding it.</summary>
        public static void SaveGlobal(TouchPanelConfig config)
        {
            lock (_gate)
            {
                // When this load fails it returns an empty list and sets the flag, so the
                // SaveAllGlobal below writes nothing and the panel is not stored.
                var all = LoadAllGlobal();
                // Only the first entry with a matching id is replaced.
                int idx = all.FindIndex(p => p.Id == config.Id);
                if (idx >= 0) all[idx] = config;
                else all.Add(config);
                SaveAllGlobal(all);
            }
        }

        public static List<TouchPanelGroup> LoadAllGroups()
        {
            lock (_gate)
            {
                // Unlike panels, a failed group read sets no flag; it only logs a warning and
                // gives an empty list.
                try { return Read<List<TouchPanelGroup>>(GroupsPath) ?? new List<TouchPanelGroup>(); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                    _log?.LogWarning(MODULE_ID, "TPS-GRP-E", $"Touch panel groups could not be read: {ex.Message}");
                    return new List<TouchPanelGroup>();
                }
            }
        }

        public static void SaveAllGroups(IEnumerable<TouchPanelGroup> groups)
        {
            lock (_gate) Write(GroupsPath, groups.ToList());
        }

        /// <summary>
        /// Takes no lock itself; every caller already holds _gate.
        /// </summary>
        private static ProfileRefs LoadRefs(Guid profileId)
        {
            try { return Read<ProfileRefs>(ProfilePath(profileId)) ?? new ProfileRefs(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                _log?.LogWarning(MODULE_ID, "TPS-REF-E", $"Touch panel references of profile {profileId} could not be read: {ex.Message}");
                return new ProfileRefs();
            }
        }

        public static List<Guid> LoadProfileRefs(Guid profileId)
        {
            // Each call reads the file again, so changing the returned list does not change what
            // is stored.
            lock (_gate) return LoadRefs(profileId).Panels;
        }

        public static void SaveProfileRefs(Guid profileId, IEnumerable<Guid> panelIds)
        {
            lock (_gate)
            {
                // The file is read again first so the group list is written back unchanged;
                // Distinct keeps the first occurrence of each id in order.
                var refs = LoadRefs(profileId);
                refs.Panels = panelIds.Distinct().ToList();
                Write(ProfilePath(profileId), refs);
            }
        }

        public static List<Guid> LoadProfileGroupRefs(Guid profileId)
        {
            lock (_gate) return LoadRefs(profileId).Groups;
        }

        public static void SaveProfileGroupRefs(Guid profileId, IEnumerable<Guid> groupIds)
        {
            lock (_gate)
            {
                var refs = LoadRefs(profileId);
                refs.Groups = groupIds.Distinct().ToList();
                Write(ProfilePath(profileId), refs);
            }
        }

        public static void AttachToProfile(Guid profileId, Guid panelId)
        {
            lock (_gate)
            {
                var refs = LoadRefs(profileId);
                // Attaching a panel already listed writes nothing.
                if (refs.Panels.Contains(panelId)) return;
                refs.Panels.Add(panelId);
                Write(ProfilePath(profileId), refs);
            }
        }

        public static void DetachFromProfile(Guid profileId, Guid panelId)
        {
            lock (_gate)
            {
                var refs = LoadRefs(profileId);
                // The file is written only when the id was actually present.
                if (refs.Panels.Remove(panelId)) Write(ProfilePath(profileId), refs);
            }
        }

        /// <summary>Attaches the group and every panel in it.</summary>
        public static void AttachGroupToProfile(Guid profileId, Guid groupId)
        {
            lock (_gate)
            {
                var refs = LoadRefs(profileId);
                if (!refs.Groups.Contains(groupId)) refs.Groups.Add(groupId);
                // When the group is not stored, only its id is recorded, and the file is still
                // written.
                var group = LoadAllGroups().FirstOrDefault(g => g.Id == groupId);
                if (group != null)
                    foreach (var id in group.PanelIds)
                        if (!refs.Panels.Contains(id)) refs.Panels.Add(id);
                Write(ProfilePath(profileId), refs);
            }
        }

        /// <summary>Detaches the group and the panels it brought; neither is deleted.</summary>
        public static void DetachGroupFromProfile(Guid profileId, Guid groupId)
        {
            lock (_gate)
            {
                var refs = LoadRefs(profileId);
                refs.Groups.Remove(groupId);
                var group = LoadAllGroups().FirstOrDefault(g => g.Id == groupId);
                if (group != null)
                    refs.Panels.RemoveAll(group.PanelIds.Contains);
                Write(ProfilePath(profileId), refs);
            }
        }

        /// <summary>Every panel the profile refers to, directly or through its groups, disabled ones too.</summary>
        public static List<TouchPanelConfig> LoadAllPanelsForProfile(Guid profileId)
        {
            lock (_gate)
            {
                var refs = LoadRefs(profileId);
                // Direct references come first in their stored order, then group panels not yet
                // present; e.g. panels [A] and a group [B, A] give [A, B].
                var ids = new List<Guid>(refs.Panels);
                var groups = LoadAllGroups();
                foreach (var gid in refs.Groups)
                    foreach (var id in groups.FirstOrDefault(g => g.Id == gid)?.PanelIds ?? new List<Guid>())
                        if (!ids.Contains(id)) ids.Add(id);
                var all = LoadAllGlobal();
                // Ids with no stored panel are skipped; if two stored panels share an id, the
                // first one is used.
                return ids.Select(id => all.FirstOrDefault(p => p.Id == id)).Where(p => p != null).Select(p => p!).ToList();
            }
        }

        /// <summary>The profile's panels that are enabled: the ones its runtime serves.</summary>
        public static List<TouchPanelConfig> LoadPanelsForProfile(Guid profileId) =>
            LoadAllPanelsForProfile(profileId).Where(p => p.Enabled).ToList();

        /// <summary>
        /// Brings a profile's references up to the stored panels and groups: ids of panels or groups
        /// that no longer exist are dropped. Nothing is changed while the panel file is unreadable.
        /// </summary>
        public static void MigrateIfNeeded(Guid profileId)
        {
            lock (_gate)
            {
                // A profile with no reference file is left as it is, and no file is created.
                if (!File.Exists(ProfilePath(profileId))) return;
                var panelIds = new HashSet<Guid>(LoadAllGlobal().Select(p => p.Id));
                // Checked after the load because LoadAllGlobal is what sets the flag; an empty
                // list from a failed read would otherwise drop every panel reference.
                if (GlobalLoadPoisoned) return;
                var groupIds = new HashSet<Guid>(LoadAllGroups().Select(g => g.Id));
                var refs = LoadRefs(profileId);
                // Both RemoveAll calls always run, and dropped is their sum, e.g. two panel ids
                // and one group id give 3.
                int dropped = refs.Panels.RemoveAll(id => !panelIds.Contains(id)) + refs.Groups.RemoveAll(id => !groupIds.Contains(id));
                if (dropped == 0) return;
                Write(ProfilePath(profileId), refs);
                _log?.LogVerbose(MODULE_ID, "TPS-MIG", $"Dropped {dropped} reference(s) to deleted touch panels or groups from profile {profileId}");
            }
        }

        /// <summary>The lowest port from 19860 up that no stored panel uses and no server has reserved.</summary>
        public static int GetNextPort()
        {
            // After a failed panel read this set is empty, so the search then skips only reserved
            // ports.
            var used = new HashSet<int>(LoadAllGlobal().Select(p => p.Port));
            int port = FirstPort;
            while (used.Contains(port) || TouchPanelServer.IsReserved(port)) port++;
            return port;
        }
    }
}
