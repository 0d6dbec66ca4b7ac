using System;
using HangarControl.Diagnostics.Services;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.StreamDeck;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Services.Maintenance
{
    /// <summary>
    /// Finds (and, when not a dry run, deletes) stored data that no live profile references:
    /// Hangers\{Hanger}\{Profile} folders, device entries in the button, axis and Bravo LED
    /// binding stores, and layer configs.
    ///
    /// The two tiers are independent. The folder tier stands down when the profile index
    /// cannot be read, or is empty while folders exist on disk. The store tier stands down
    /// when any profile device cannot be confidently resolved, when the Stream Deck key file
    /// cannot be read, or when the live keys match none of the entries already stored.
    /// The whitelist of live keys only ever widens.
    /// </summary>
    public sealed class OrphanReaperService
    {
        /// <summary>
        /// What a sweep found (and, when not a dry run, what it removed).
        /// </summary>
        public sealed class ReapReport
        {
            /// <summary>True when the folder tier stood down (profile index unreadable/empty).</summary>
            public bool FolderTierAborted { get; set; }
            /// <summary>
            /// Set only together with FolderTierAborted.
            /// </summary>
            public string? FolderAbortReason { get; set; }
            /// <summary>True when the store tier stood down (live state not confidently resolved).</summary>
            public bool StoreTierAborted { get; set; }
            public string? StoreAbortReason { get; set; }
            /// <summary>
            /// Counts what was found, whether or not it was deleted or the deletion succeeded.
            /// </summary>
            public int TotalFolderOrphans => OrphanedHangarFolders.Count + OrphanedProfileFolders.Count;
            public int TotalStoreOrphans => OrphanedButtonDevices.Count + OrphanedAxisDevices.Count
                                          + OrphanedLedDevices.Count + OrphanedLayerKeys.Count;
            public List<string> OrphanedHangarFolders { get; } = new();
            public List<string> OrphanedProfileFolders { get; } = new();
            public List<Guid> OrphanedButtonDevices { get; } = new();
            public List<Guid> OrphanedAxisDevices { get; } = new();
            public List<Guid> OrphanedLedDevices { get; } = new();
            public List<string> OrphanedLayerKeys { get; } = new();
        }

        /// <summary>
        /// Runs the same scan as Execute but only reports.
        /// </summary>
        public ReapReport DryRun() => Run(delete: false);
        public ReapReport Execute() => Run(delete: true);

        private ReapReport Run(bool delete)
        {
            var report = new ReapReport();
            // The folder tier's outcome never stops the store tier. Each tier loads the profile
            // index on its own and has its own abort flag.
            ScanFolders(report, delete);
            ScanStores(report, delete);
            return report;
        }

        // ---------------------------------------------------------------------------
        // Tier 1: Hangers\{HangerName}\{ProfileName}\ folders
        // ---------------------------------------------------------------------------

        private void ScanFolders(ReapReport report, bool delete)
        {
            string hangarsRoot;
            try { hangarsRoot = Path.Combine(StoragePaths.ProfilesRootPath(), "Hangers"); }
            catch (Exception ex)
            {
                report.FolderTierAborted = true;
                report.FolderAbortReason = "Could not resolve profiles root: " + ex.Message;
                return;
            }
            // A missing Hangers folder leaves nothing to scan. This is not an abort.
            if (!Directory.Exists(hangarsRoot)) return;

            ProfileStore.Data data;
            try { data = new ProfileStore().Load(); }
            catch (Exception ex)
            {
                report.FolderTierAborted = true;
                report.FolderAbortReason = "Could not load profile index: " + ex.Message;
                return;
            }

            // An empty index with folders on disk points at a failed index load,
            // not at profiles the user deleted.
            bool foldersExist = Directory.EnumerateDirectories(hangarsRoot).Any();
            if (data.Profiles.Count == 0 && foldersExist)
            {
                report.FolderTierAborted = true;
                report.FolderAbortReason = "Profile index is empty but folders exist on disk — refusing to delete (possible index load failure).";
                return;
            }

            // Slugs are compared ignoring case. Folders are matched by slugs derived from names,
            // never by id.
            var liveHangarSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in data.Hangers) liveHangarSlugs.Add(StoragePaths.SlugForName(h.Name));

            // Folder path encodes {HangerSlug}/{ProfileSlug}; the hanger name comes from HangerId.
            var liveProfileFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in data.Profiles)
            {
                // A profile whose HangerId matches no hanger, or whose hanger has a blank name, is
                // keyed under the slug of "Unknown_Hangar", as StoragePaths names its folder.
                string? hangarName = data.Hangers.FirstOrDefault(x => x.Id == p.HangerId)?.Name;
                string hangarSlug = StoragePaths.SlugForName(string.IsNullOrWhiteSpace(hangarName) ? "Unknown_Hangar" : hangarName);
                string profileSlug = StoragePaths.SlugForName(string.IsNullOrWhiteSpace(p.Name) ? "Unnamed_Profile" : p.Name);
                liveProfileFolders.Add(hangarSlug + "/" + profileSlug);
                liveHangarSlugs.Add(hangarSlug);
            }

            // The directory list is snapshotted first, so deleting folders does not disturb the
            // enumeration.
            foreach (var hangerDir in Directory.EnumerateDirectories(hangarsRoot).ToList())
            {
                string hangerSlug = Path.GetFileName(hangerDir);
                if (!liveHangarSlugs.Contains(hangerSlug))
                {
                    report.OrphanedHangarFolders.Add(hangerDir);
                    if (delete) TryDeleteFolder(hangerDir);
                    // An orphaned hangar folder is reported and removed whole, so its profile
                    // folders are not listed separately.
                    continue;
                }

                foreach (var profileDir in Directory.EnumerateDirectories(hangerDir).ToList())
                {
                    string profileSlug = Path.GetFileName(profileDir);
                    if (!liveProfileFolders.Contains(hangerSlug + "/" + profileSlug))
                    {
                        report.OrphanedProfileFolders.Add(profileDir);
                        if (delete) TryDeleteFolder(profileDir);
                    }
                }
            }
        }

        // ---------------------------------------------------------------------------
        // Tier 2: button, axis and Bravo LED binding stores + layer config
        // ---------------------------------------------------------------------------

        private void ScanStores(ReapReport report, bool delete)
        {
            ProfileStore.Data data;
            try { data = new ProfileStore().Load(); }
            catch (Exception ex)
            {
                report.StoreTierAborted = true;
                report.StoreAbortReason = "Could not load profile index: " + ex.Message;
                return;
            }
            // Unlike the folder tier, this tier stands down on zero profiles even when the stores
            // are empty.
            if (data.Profiles.Count == 0)
            {
                report.StoreTierAborted = true;
                report.StoreAbortReason = "No live profiles — refusing to touch binding stores.";
                return;
            }

            var whitelistGuids = new HashSet<Guid>();
            var whitelistLayerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var devStore = new DeviceStore();
            var layerStore = new DeviceLayerStore();

            // Any single failure below aborts the whole tier. A partial whitelist would mark every
            // binding of the skipped devices as orphaned.
            foreach (var p in data.Profiles)
            {
                // --- Devices of each profile ---
                IReadOnlyList<DeviceStore.DeviceDto> devices;
                try { devices = devStore.Load(p.Id); }
                catch (Exception ex)
                {
                    report.StoreTierAborted = true;
                    report.StoreAbortReason = $"Could not read device list for profile '{p.Name}': {ex.Message}";
                    return;
                }

                foreach (var d in devices)
                {
                    // The same fallback name (DisplayName, then FriendlyName, then empty) feeds
                    // both the confidence check and key derivation, so both see the same device.
                    string name = d.DisplayName ?? d.FriendlyName ?? "";
                    // The voice pseudo-device never gates the sweep.
                    if (d.Id != Services.Voice.VoiceRuntime.DeviceGuid
                        && !DeviceResolvesConfidently(d.Id, name, out var unresolvedReason))
                    {
                        report.StoreTierAborted = true;
                        report.StoreAbortReason = $"Skipped store cleanup — {unresolvedReason}.";
                        return;
                    }

                    Guid bindingKey;
                    try { bindingKey = DeviceConfigView.GetBindingKeyForDeviceStatic(d.Id, name); }
                    catch (Exception ex)
                    {
                        report.StoreTierAborted = true;
                        report.StoreAbortReason = $"Key resolution failed for '{name}': {ex.Message}";
                        return;
                    }

                    // The whitelisted id is the binding key scoped to this profile, so the same
                    // device in two profiles yields two entries.
                    AddProfileDevice(whitelistGuids, whitelistLayerKeys, layerStore,
                        p.Id, ScopedIds.ForDevice(p.Id, bindingKey), d.Id);
                }

                // --- Extra binding scopes ---
                foreach (var es in ExtraBindingScopes.ForProfile(p.Id, 32))
                    AddProfileDevice(whitelistGuids, whitelistLayerKeys, layerStore,
                        p.Id, ScopedIds.ForDevice(p.Id, es.RawKey), es.RawKey);
            }

            // --- Stream Deck key ids ---
            var globalGuids = new StreamDeckKeyConfigStore().AllScopedIds();
            // Null means the key file could not be read. That differs from an empty set, which
            // simply adds nothing.
            if (globalGuids == null)
            {
                report.StoreTierAborted = true;
                report.StoreAbortReason = "Skipped store cleanup — the Stream Deck key file could not be read.";
                return;
            }

            // Each stored Stream Deck id is whitelisted as-is and rebased from the global
            // scope onto every live profile.
            var globalScopeId = StreamDeckBindingRegistry.GlobalScopeProfileId;
            // Each stored id is added once as-is plus once per live profile. For example, 3 ids
            // and 2 profiles add up to 9 entries.
            foreach (var natGuid in globalGuids)
            {
                whitelistGuids.Add(natGuid);
                foreach (var prof in data.Profiles)
                    whitelistGuids.Add(ScopedIds.Rebase(natGuid, globalScopeId, prof.Id));
            }

            var btnStore = new ButtonBindingStore();
            var axisStore = new AxisBindingStore();
            var ledStore = new HangarControl.Views.HoneycombBravo.BravoLedBindingStore();

            var btnStoreIds = btnStore.GetAllDeviceIds();
            var axisStoreIds = axisStore.GetAllDeviceIds();
            var ledStoreIds = ledStore.GetAllDeviceIds();
            var layerKeysOnDisk = layerStore.GetAllDeviceKeys();

            // Example: 10 button, 4 axis, 2 LED and 3 layer entries give 19.
            int totalStoredIds = btnStoreIds.Count + axisStoreIds.Count + ledStoreIds.Count + layerKeysOnDisk.Count;
            // Stored data with an empty whitelist points at failed resolution, not at orphaned
            // entries.
            bool whitelistLooksBroken =
                whitelistGuids.Count == 0 && totalStoredIds > 0;

            if (whitelistLooksBroken)
            {
                report.StoreTierAborted = true;
                report.StoreAbortReason = "Resolved no live device keys while stores contain data — refusing to delete.";
                return;
            }

            // If not a single stored entry matches the live whitelist, the profile identities
            // changed rather than the data going stale: stand down.
            int liveMatches = btnStoreIds.Count(id => whitelistGuids.Contains(id))
                            + axisStoreIds.Count(id => whitelistGuids.Contains(id))
                            + ledStoreIds.Count(id => whitelistGuids.Contains(id))
                            + layerKeysOnDisk.Count(k => whitelistLayerKeys.Contains(k));
            // Example: 19 stored entries and 12 resolved keys with 0 matches leads to a
            // stand-down. Even one match lets the sweep go on.
            if (liveMatches == 0 && totalStoredIds > 0)
            {
                report.StoreTierAborted = true;
                report.StoreAbortReason = $"Live profiles resolved {whitelistGuids.Count} device key(s), but not one of them matches " +
                    $"any of the {totalStoredIds} entries already in the binding stores. That means the profile " +
                    "identities changed rather than the data going stale, so every entry would be deleted. Refusing. " +
                    "If profiles were recently lost or rebuilt, the existing bindings still belong to the original profile IDs and are recoverable — do not clean up.";
                return;
            }

            // The orphan test runs against the ids read before any deletion. The matches are
            // materialised first so that removals do not alter the sequence being walked. Deletion
            // happens only when delete is true.
            void SweepIfFresh(
                string storeLabel,
                IReadOnlyCollection<Guid> storeIds,
                Func<Guid, bool> isOrphan,
                List<Guid> reportList,
                Action<Guid> deleteAction)
            {
                foreach (var id in storeIds.Where(isOrphan).ToList())
                {
                    reportList.Add(id);
                    if (delete) deleteAction(id);
                }
            }

            SweepIfFresh("Button", btnStoreIds,
                id => !whitelistGuids.Contains(id),
                report.OrphanedButtonDevices, id => btnStore.RemoveDevice(id));
            SweepIfFresh("Axis", axisStoreIds,
                id => !whitelistGuids.Contains(id),
                report.OrphanedAxisDevices, id => axisStore.RemoveDevice(id));
            // The LED store clears a device through RemoveAllForDevice rather than RemoveDevice.
            SweepIfFresh("Bravo LED", ledStoreIds,
                id => !whitelistGuids.Contains(id),
                report.OrphanedLedDevices, id => ledStore.RemoveAllForDevice(id));

            // Layer config keys either are whitelisted or carry a live "{profileId}:" prefix;
            // match on either form before declaring an orphan.
            var liveProfilePrefixes = data.Profiles
                .Select(lp => lp.Id.ToString("D") + ":")
                .ToList();
            foreach (var key in layerKeysOnDisk)
            {
                // Layer keys are checked against whitelistLayerKeys, not whitelistGuids.
                if (whitelistLayerKeys.Contains(key)) continue;
                if (liveProfilePrefixes.Any(pre => key.StartsWith(pre, StringComparison.OrdinalIgnoreCase))) continue;

                report.OrphanedLayerKeys.Add(key);
                if (delete) layerStore.DeleteConfig(key);
            }
        }

        /// <summary>
        /// Whitelists one (profile, raw device GUID) pairing: the device's scoped id, its layer
        /// config key, and, when a layer config exists, that config's key and every layer's
        /// scoped id. Widen-only by design.
        /// </summary>
        private static void AddProfileDevice(
            HashSet<Guid> whitelistGuids,
            HashSet<string> whitelistLayerKeys,
            DeviceLayerStore layerStore,
            Guid profileId, Guid baseScoped, Guid rawDeviceId)
        {
            // The base scoped id and its derived layer key are whitelisted even when no layer
            // config is found.
            whitelistGuids.Add(baseScoped);
            whitelistLayerKeys.Add(DeviceLayerStore.KeyFromScopedId(baseScoped));

            DeviceLayerStore.LayerKeyInfo? cfgInfo = layerStore.FindConfigKey(profileId, baseScoped, rawDeviceId);
            // With no config, only the base entries above are whitelisted.
            if (cfgInfo == null) return;
            whitelistLayerKeys.Add(cfgInfo.Key);
            // Null Layers counts as no layers. Each layer adds its own scoped id, derived from the
            // base.
            foreach (var layer in cfgInfo.Config.Layers ?? new List<DeviceLayerStore.DeviceLayer>())
                whitelistGuids.Add(DeviceLayerStore.GetLayerScopedId(baseScoped, layer));
        }

        /// <summary>
        /// Whether HangarControl identifies this device well enough to derive its binding
        /// key with no doubt. On failure <paramref name="reason"/> says why.
        /// </summary>
        private static bool DeviceResolvesConfidently(Guid id, string name, out string reason)
        {
            reason = "";
            // Any exception counts as unresolved and is never rethrown, so one bad device aborts
            // the tier instead of the sweep.
            try
            {
                var hid = UsbDeviceMapper.GetHardwareId(id, name);
                // A device that yields no hardware id cannot be resolved.
                if (hid == null) { reason = $"device '{name}' is not connected/identifiable (connect all devices to deep-clean)"; return false; }
                // Devices outside the variable-capability set are settled by their hardware id
                // alone. The others also need valid HID capabilities.
                if (!VariableCapabilityDevices.IsVariableCapabilityDevice(hid)) return true;
                var caps = HidCapabilitiesReader.GetCapabilities(id, name);
                if (caps == null || !caps.IsValid) { reason = $"variable-capability device '{name}' could not be read (connect it to deep-clean)"; return false; }
                return true;
            }
            catch (Exception ex) { reason = $"resolution failed for '{name}': {ex.Message}"; return false; }
        }

        private static void TryDeleteFolder(string dir)
        {
            // A failed delete is logged, not thrown, so the sweep continues. The folder stays in
            // the report either way.
            if (FileOps.DeleteDirectoryRobust(dir, StoragePaths.DeletedParkRootPath(), out var ex))
                App.Logger?.LogVerbose("OrphanReaper", "OR-DEL", $"Deleted orphan folder: {dir}");
            else App.Logger?.LogWarning("OrphanReaper", "OR-DEL-ERR", $"Failed to delete {dir}: {ex?.Message}");
        }
    }
}
