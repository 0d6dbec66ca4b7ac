/*
 * Finds the profiles that reference a device, moves a device's stored configuration from one
 * instance GUID to another, and automatically pairs vanished DirectInput devices with newly
 * present ones. AutoReconnect compares every profile's device list with what is present, collects
 * configured-but-absent devices (Ghost) and present-but-unclaimed ones (Fresh), and pairs them
 * only when the match is unambiguous. It then queues ApplyAutoReconnect on the UI dispatcher. That
 * method back-fills missing vendor/product ids, calls ReplaceDevice for each pair, restarts the
 * input runtimes and raises AutoReconnected. ReplaceDevice rewrites per-profile device lists and
 * bindings first, and touches the global stores only once some profile has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.Backup;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.Midi;
using HangarControl.Services.WinWing;
using HangarControl.Views.ControlBindings;
using HangarControl.Views.HoneycombBravo;

namespace HangarControl.Services.Hardware
{
    /// <summary>
    /// Detects and repairs DirectInput devices whose instance GUID changed.
    /// </summary>
    public static class DeviceIdentityService
    {
        private const string MODULE_ID = "DeviceIdentityService";

        /// <summary>
        /// Returns the ids of profiles whose stored device list contains deviceId, read straight
        /// from DeviceStore rather than the cache. An empty GUID yields an empty list. An error
        /// reading one profile is swallowed so the scan goes on; an error loading the profile list
        /// is logged and returns what was gathered so far.
        /// </summary>
        public static List<Guid> FindProfilesUsingDevice(Guid deviceId)
        {
            var result = new List<Guid>();
            if (deviceId == Guid.Empty)
                return result;

            try
            {
                var deviceStore = new DeviceStore();
                foreach (var profile in new ProfileStore().Load().Profiles)
                {
                    try
                    {
                        var devices = deviceStore.Load(profile.Id);
                        if (devices.Any(d => d.Id == deviceId))
                            result.Add(profile.Id);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "DIS-SCAN-ERR",
                    $"Failed to scan profiles for device {deviceId}: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Moves everything keyed by oldDeviceId to newDeviceId in each listed profile and then in
        /// the global stores. The counts and Failures in the result are summed over all profiles,
        /// and a failing profile does not stop the others.
        /// </summary>
        public static RemapResult ReplaceDevice(
            Guid oldDeviceId,
            Guid newDeviceId,
            string newDisplayName,
            HardwareId? newHardwareId,
            IEnumerable<Guid> profileIds)
        {
            var result = new RemapResult();
            // An empty id or identical ids cannot be remapped, so the method returns one failure
            // message and zero counts.
            if (oldDeviceId == Guid.Empty || newDeviceId == Guid.Empty || oldDeviceId == newDeviceId)
            {
                result.Failures.Add("Invalid device pairing.");
                return result;
            }

            // A null list is treated as empty, and Distinct stops a profile that is listed twice
            // from being remapped twice.
            var affectedProfiles = (profileIds ?? Enumerable.Empty<Guid>()).Distinct().ToList();
            if (affectedProfiles.Count == 0)
                return result;

            var exportService = new DeviceExportService();
            var buttonStore = new ButtonBindingStore();
            var axisStore = new AxisBindingStore();
            var ledStore = new BravoLedBindingStore();
            var layerStore = new DeviceLayerStore();

            foreach (var profileId in affectedProfiles)
            {
                try
                {
                    // The list is copied so it can be edited before saving. A profile that does
                    // not contain the old id is skipped and not counted.
                    var devices = DeviceConfigCache.Instance.GetDevices(profileId).ToList();
                    var idx = devices.FindIndex(d => d.Id == oldDeviceId);
                    if (idx < 0)
                        continue;

                    var old = devices[idx];
                    var oldKey = DeviceConfigView.GetBindingKeyForDeviceStatic(oldDeviceId, old.DisplayName ?? string.Empty);
                    var newKey = DeviceConfigView.GetBindingKeyForDeviceStatic(newDeviceId, newDisplayName ?? string.Empty);

                    // The binding key is built from the id and the display name. When both keys
                    // come out equal, bindings already sit under the right key, and only the
                    // device entry is rewritten below.
                    if (oldKey != newKey)
                    {
                        var oldScoped = ScopedIds.ForDevice(profileId, oldKey);
                        var newScoped = ScopedIds.ForDevice(profileId, newKey);
                        // The counts are taken before the old bindings are removed further down;
                        // counting afterwards would give zero.
                        result.ButtonsMoved += buttonStore.LoadAll(oldScoped).Count;
                        result.AxesMoved += CountAxes(axisStore, oldScoped);

                        // The base bindings are copied to the new scope before the old scope is
                        // cleared at the end of this block.
                        exportService.DuplicateLayerBindings(oldScoped, newScoped);
                        var oldLayerKey = DeviceLayerStore.KeyFromScopedId(oldScoped);
                        var oldConfig = layerStore.LoadConfig(oldLayerKey);
                        // Layered devices also get their layer config copied. Each non-default
                        // layer's own scoped bindings are then deleted, and the old layer config
                        // is dropped.
                        if (oldConfig != null && oldConfig.Layers.Count > 0)
                        {
                            exportService.DuplicateDeviceLayers(oldScoped, newScoped);
                            // The default layer is left out of LayersMoved. For example, default,
                            // Taxi and Climb count as 2.
                            result.LayersMoved += oldConfig.Layers.Count(layer => !layer.IsDefault);
                            foreach (var layer in oldConfig.Layers)
                            {
                                if (layer.IsDefault)
                                    continue;
                                var layerScoped = DeviceLayerStore.GetLayerScopedId(oldScoped, layer);
                                buttonStore.RemoveDevice(layerScoped);
                                axisStore.RemoveDevice(layerScoped);
                                ledStore.RemoveAllForDevice(layerScoped);
                            }
                            layerStore.DeleteConfig(oldLayerKey);
                        }

                        buttonStore.RemoveDevice(oldScoped);
                        axisStore.RemoveDevice(oldScoped);
                        ledStore.RemoveAllForDevice(oldScoped);
                        // Both layer keys are invalidated so the gate does not keep serving the
                        // old layer config or a stale absence for the new key.
                        DeviceLayerGate.InvalidateCache(oldLayerKey);
                        DeviceLayerGate.InvalidateCache(DeviceLayerStore.KeyFromScopedId(newScoped));
                    }

                    // Ignored buttons are remapped inside this profile; any failure here is
                    // ignored and does not fail the profile.
                    try { new IgnoredButtonsStore().RemapDevice(oldDeviceId, newDeviceId, profileId); } catch { }

                    // If the profile already lists the new id, that entry fills gaps. For example,
                    // an old FriendlyName of "" with an existing new entry named "Left stick"
                    // keeps "Left stick". The device stays active if either entry was active, and
                    // hardware ids given by the caller take priority.
                    var existingNew = devices.FirstOrDefault(d => d.Id == newDeviceId);
                    var replacement = new DeviceStore.DeviceDto(
                        newDeviceId,
                        string.IsNullOrWhiteSpace(newDisplayName) ? old.DisplayName : newDisplayName,
                        string.IsNullOrWhiteSpace(old.FriendlyName) ? existingNew?.FriendlyName : old.FriendlyName,
                        old.IsActive || (existingNew?.IsActive ?? false),
                        newHardwareId?.VendorId ?? existingNew?.VendorId,
                        newHardwareId?.ProductId ?? existingNew?.ProductId);

                    // Both ids are removed before the merged entry is added, so the profile never
                    // ends up with two entries for the new id.
                    devices.RemoveAll(d => d.Id == oldDeviceId || d.Id == newDeviceId);
                    devices.Add(replacement);
                    DeviceConfigCache.Instance.SaveDevices(profileId, devices);
                    result.ProfilesUpdated++;
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError(MODULE_ID, "DIS-REMAP-ERR",
                        $"Failed to remap device in profile {profileId}", ex);
                    result.Failures.Add($"Profile {profileId:D}: {ex.Message}");
                }
            }

            // Global stores are changed only when at least one profile was rewritten. Each store
            // has its own try, so one failure does not skip the rest.
            if (result.ProfilesUpdated > 0)
            {
                try { DeviceIdAliases.Record(oldDeviceId, newDeviceId); }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning(MODULE_ID, "DIS-ALIAS-ERR",
                        $"Could not record the id change: {ex.Message}");
                }

                try
                {
                    var calStore = new CalibrationStore();
                    var calibs = calStore.Load(oldDeviceId);
                    // Calibration moves only when the old device has some. The old entry is then
                    // saved empty, so an existing calibration for the new id is not wiped when
                    // there is nothing to move.
                    if (calibs.Count > 0)
                    {
                        calStore.Save(newDeviceId, calibs);
                        calStore.Save(oldDeviceId, Array.Empty<CalibrationStore.AxisCal>());
                    }
                }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning(MODULE_ID, "DIS-CAL-ERR",
                        $"Calibration remap failed: {ex.Message}");
                }

                try { new UserEncoderStore().RemapDevice(oldDeviceId, newDeviceId); }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning(MODULE_ID, "DIS-ENC-ERR",
                        $"User encoder remap failed: {ex.Message}");
                }

                try { InputNameStore.RemapDevice(oldDeviceId, newDeviceId); }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning(MODULE_ID, "DIS-NAME-ERR",
                        $"Control name remap failed: {ex.Message}");
                }

                // After the per-profile calls, the ignored-buttons remap runs once more with a
                // null profile id; failures are ignored here too.
                try { new IgnoredButtonsStore().RemapDevice(oldDeviceId, newDeviceId, null); } catch { }

                try
                {
                    var calVis = new CalibrationVisibilityStore();
                    var ids = calVis.LoadHiddenDeviceIds();
                    // Remove returns true only when the old id was hidden, so the hidden list is
                    // saved only when it actually changes.
                    if (ids.Remove(oldDeviceId))
                    {
                        ids.Add(newDeviceId);
                        calVis.SaveHiddenDeviceIds(ids);
                    }
                }
                catch { }

                App.Logger?.LogVerbose(MODULE_ID, "DIS-REMAP-OK",
                    $"Remapped {oldDeviceId} -> {newDeviceId} across {result.ProfilesUpdated} profile(s): " +
                    $"{result.ButtonsMoved} button(s), {result.AxesMoved} axis/axes, {result.LayersMoved} layer(s)");
            }

            return result;
        }

        /// <summary>
        /// Raised on the UI thread after one or more devices were reconnected automatically.
        /// </summary>
        public static event Action? AutoReconnected;

        /// <summary>
        /// Compares the last twelve hex digits of the GUID's "D" form with a fixed suffix, ignoring
        /// case. Ids that fail this test take no part in automatic matching or back-filling.
        /// </summary>
        private static bool IsDirectInputId(Guid id)
            => id.ToString("D").EndsWith("444553540000", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs one scan and queues any repairs on the UI thread. A second call made while a scan
        /// is running returns at once.
        /// </summary>
        public static void AutoReconnect()
        {
            // Exchange returns the previous value, so a 1 means another scan holds the flag. The
            // finally block resets it even on early returns, and the queued apply step runs after
            // the reset, outside the flag's cover.
            if (System.Threading.Interlocked.Exchange(ref _autoBusy, 1) == 1)
                return;
            try
            {
                var present = DevicePresenceCache.Instance.GetPresentDevicesWithNames();
                var presentHw = DevicePresenceCache.Instance.GetPresentHardwareIds();
                // With no device present there is nothing to pair with, and no hardware ids to
                // back-fill.
                if (present.Count == 0)
                    return;

                // Filled lazily, so the DirectInput enumeration runs at most once per scan and
                // only when a configured device is missing from the presence cache.
                HashSet<Guid>? presentDi = null;
                // Holds every non-empty id from every profile, present or not, so a device
                // configured anywhere can never be offered as a fresh candidate.
                var claimed = new HashSet<Guid>();
                var ghosts = new Dictionary<Guid, Ghost>();
                var needVidPid = new List<Guid>();

                foreach (var profile in new ProfileStore().Load().Profiles)
                {
                    IReadOnlyList<DeviceStore.DeviceDto> devs;
                    try { devs = DeviceConfigCache.Instance.GetDevices(profile.Id); }
                    catch { continue; }

                    bool patchProfile = false;
                    foreach (var d in devs)
                    {
                        if (d.Id == Guid.Empty) continue;
                        claimed.Add(d.Id);
                        if (!IsDirectInputId(d.Id)) continue;
                        // Devices whose display name starts with this prefix are never treated as
                        // ghosts.
                        if ((d.DisplayName ?? string.Empty).StartsWith("TouchPanel", StringComparison.OrdinalIgnoreCase)) continue;

                        if (present.ContainsKey(d.Id))
                        {
                            // A present device without both vendor and product ids marks its
                            // profile for back-filling, but only when the presence cache has
                            // hardware ids for it.
                            bool hasVid = d.VendorId.HasValue && d.ProductId.HasValue;
                            if (!hasVid && presentHw.ContainsKey(d.Id))
                                patchProfile = true;
                            continue;
                        }

                        if (presentDi == null)
                        {
                            using (var enumerator = new DirectInputEnumerator())
                                presentDi = enumerator.EnumerateGuidsOnly();
                        }
                        // A device missing from the presence cache but found by direct enumeration
                        // is not treated as a ghost.
                        if (presentDi.Contains(d.Id)) continue;

                        // One ghost stands for the id across all profiles. The label comes from
                        // the first profile seen, names from all profiles are merged (trimmed,
                        // case-insensitive), and vendor/product ids come from the first entry that
                        // has both.
                        if (!ghosts.TryGetValue(d.Id, out var g))
                        {
                            g = new Ghost
                            {
                                Id = d.Id,
                                Label = !string.IsNullOrWhiteSpace(d.FriendlyName) ? d.FriendlyName!
                                      : !string.IsNullOrWhiteSpace(d.DisplayName) ? d.DisplayName!
                                      : "Unknown device"
                            };
                            ghosts[d.Id] = g;
                        }
                        if (!string.IsNullOrWhiteSpace(d.DisplayName)) g.Names.Add(d.DisplayName.Trim());
                        if (!string.IsNullOrWhiteSpace(d.FriendlyName)) g.Names.Add(d.FriendlyName.Trim());
                        if (!g.Vid.HasValue && d.VendorId.HasValue && d.ProductId.HasValue)
                        {
                            g.Vid = d.VendorId;
                            g.Pid = d.ProductId;
                        }
                    }
                    if (patchProfile)
                        needVidPid.Add(profile.Id);
                }

                var pairs = new List<(Ghost G, Fresh F)>();
                if (ghosts.Count > 0)
                {
                    try
                    {
                        // Backup hints only fill ghosts that still lack ids, and only with
                        // non-zero values. A failure to read the hints is ignored.
                        foreach (var hint in HcBackupService.LoadDeviceHints())
                        {
                            if (ghosts.TryGetValue(hint.Id, out var gg) && !gg.Vid.HasValue
                                && hint.VendorId != 0 && hint.ProductId != 0)
                            {
                                gg.Vid = hint.VendorId;
                                gg.Pid = hint.ProductId;
                            }
                        }
                    }
                    catch { }

                    // The candidates are present DirectInput ids that no profile claims. Hw is
                    // null when the presence cache has no hardware id for that device.
                    var fresh = present
                        .Where(kv => IsDirectInputId(kv.Key) && !claimed.Contains(kv.Key))
                        .Select(kv => new Fresh
                        {
                            Id = kv.Key,
                            Name = (kv.Value ?? string.Empty).Trim(),
                            Hw = presentHw.TryGetValue(kv.Key, out var hw) ? hw : null
                        })
                        .ToList();

                    var usedFresh = new HashSet<Guid>();

                    // Pairs are accepted only when unambiguous on both sides. For example, if two
                    // identical units vanish with the same vendor/product ids, the count of ghosts
                    // with those ids is 2, so matching falls to names. If both ghosts share a
                    // name, ghostsWithName is 2 and neither is paired.
                    foreach (var g in ghosts.Values)
                    {
                        Fresh? match = null;
                        if (g.Vid.HasValue && g.Pid.HasValue)
                        {
                            var vidPidMatch = fresh.Where(f =>
                                f.Hw != null && f.Hw.VendorId == g.Vid && f.Hw.ProductId == g.Pid).ToList();
                            // This count includes g itself, so a value of 1 means no other ghost
                            // shares these ids.
                            var ghostsWithSameVidPid = ghosts.Values
                                .Where(o => o.Vid == g.Vid && o.Pid == g.Pid).ToList();
                            if (vidPidMatch.Count == 1 && ghostsWithSameVidPid.Count == 1)
                            {
                                match = vidPidMatch[0];
                            }
                            else
                            {
                                var m2 = vidPidMatch.Where(f => f.Name.Length > 0 && g.Names.Contains(f.Name)).ToList();
                                var ghostsWithName = ghostsWithSameVidPid
                                    .Count(o => o.Names.Overlaps(g.Names));
                                if (m2.Count == 1 && ghostsWithName == 1)
                                    match = m2[0];
                            }
                        }
                        else
                        {
                            // Ghosts without hardware ids are matched by exact name among all
                            // candidates, and the name must not overlap any other ghost's names.
                            var m = fresh.Where(f => f.Name.Length > 0 && g.Names.Contains(f.Name)).ToList();
                            var ghostsWithName = ghosts.Values.Count(o => o.Names.Overlaps(g.Names));
                            if (m.Count == 1 && ghostsWithName == 1)
                                match = m[0];
                        }

                        if (match == null) continue;
                        // If two ghosts resolve to the same candidate, the first one in dictionary
                        // order keeps it and the later one is skipped.
                        if (!usedFresh.Add(match.Id)) continue;
                        pairs.Add((g, match));
                    }
                }

                if (pairs.Count == 0 && needVidPid.Count == 0)
                    return;

                // Without an application dispatcher nothing is applied. BeginInvoke only queues
                // the work, so the captured lists are used after this method returns.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null) return;
                dispatcher.BeginInvoke((Action)(() => ApplyAutoReconnect(pairs, needVidPid, presentHw)));
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "DIS-AUTO-ERR",
                    $"Automatic device reconnect failed: {ex.Message}");
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _autoBusy, 0);
            }
        }

        /// <summary>
        /// Runs on the UI thread. It first writes hardware ids into profiles flagged during the
        /// scan, then performs the paired remaps. Runtimes are restarted and the event raised only
        /// when at least one remap succeeded.
        /// </summary>
        private static void ApplyAutoReconnect(
            List<(Ghost G, Fresh F)> pairs,
            List<Guid>                needVidPid,
            Dictionary<Guid, HardwareId> presentHw)
        {
            try
            {
                foreach (var pid in needVidPid)
                {
                    try
                    {
                        var devs = DeviceConfigCache.Instance.GetDevices(pid).ToList();
                        bool changed = false;
                        for (int i = 0; i < devs.Count; i++)
                        {
                            var d = devs[i];
                            if (d.VendorId.HasValue && d.ProductId.HasValue) continue;
                            if (!IsDirectInputId(d.Id)) continue;
                            if (!presentHw.TryGetValue(d.Id, out var hw)) continue;
                            // The record is copied with the ids filled in. The profile is saved
                            // only if some entry changed.
                            devs[i] = d with { VendorId = hw.VendorId, ProductId = hw.ProductId };
                            changed = true;
                        }
                        if (changed)
                            DeviceConfigCache.Instance.SaveDevices(pid, devs);
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogWarning(MODULE_ID, "DIS-AUTO-HWID",
                            $"Could not save hardware ids for profile {pid}: {ex.Message}");
                    }
                }

                int reconnected = 0;
                foreach (var (ghost, fresh) in pairs)
                {
                    try
                    {
                        // Both checks run again at apply time, since profiles may have changed
                        // after the scan. The ghost must still be in use, and the candidate must
                        // still be unused, which can change after an earlier pair in this loop.
                        var affected = FindProfilesUsingDevice(ghost.Id);
                        if (affected.Count == 0) continue;
                        if (FindProfilesUsingDevice(fresh.Id).Count > 0) continue;

                        // A blank fresh.Name makes ReplaceDevice keep the old display name.
                        var r = ReplaceDevice(ghost.Id, fresh.Id, fresh.Name, fresh.Hw, affected);
                        if (r.ProfilesUpdated == 0) continue;

                        reconnected++;
                        App.Logger?.LogWarning(MODULE_ID, "DIS-AUTO-OK",
                            $"Windows gave '{ghost.Label}' a new ID. Reconnected it automatically: " +
                            $"{ghost.Id} -> {fresh.Id} ('{fresh.Name}'), {r.ProfilesUpdated} profile(s), " +
                            $"{r.ButtonsMoved} button(s), {r.AxesMoved} axis/axes, {r.LayersMoved} layer(s).");
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogError(MODULE_ID, "DIS-AUTO-FAIL",
                            $"Automatic reconnect failed for {ghost.Id} -> {fresh.Id}", ex);
                    }
                }

                if (reconnected == 0)
                    return;

                RestartRuntimesAfterReconnect();
                // Exceptions from subscribers are swallowed so that one handler cannot turn a
                // successful reconnect into a logged failure.
                try { AutoReconnected?.Invoke(); } catch { }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "DIS-AUTO-APPLY-ERR",
                    $"Automatic device reconnect failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing unless the input runtime is running. It stops it, restores the active
        /// profile, and starts it again so the remapped ids are picked up.
        /// </summary>
        private static void RestartRuntimesAfterReconnect()
        {
            try
            {
                var input = GlobalInputRuntime.Instance;
                if (!input.IsRunning)
                    return;
                var activeProfile = input.ActiveProfileId;
                input.Stop();
                if (activeProfile != Guid.Empty)
                    input.SetActiveProfile(activeProfile);
                input.Start();
                // The other two runtimes are restarted only for a non-empty active profile, each
                // in its own try so one failure does not block the other.
                if (activeProfile == Guid.Empty)
                    return;
                try
                {
                    MidiRuntime.Instance.Stop();
                    MidiRuntime.Instance.StartForProfile(activeProfile);
                }
                catch { }
                try
                {
                    WinWingRuntime.Instance.Stop();
                    WinWingRuntime.Instance.StartForProfile(activeProfile);
                }
                catch { }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "DIS-AUTO-RESTART",
                    $"Runtime restart failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Probes axis indices 0 through 31 and counts the slots that have a stored binding. For
        /// example, bindings at 0, 1 and 5 give 3, and indices above 31 are never counted.
        /// </summary>
        private static int CountAxes(AxisBindingStore store, Guid scopedId)
        {
            int count = 0;
            for (var i = 0; i < 32; i++)
                if (store.Load(scopedId, i) != null)
                    count++;
            return count;
        }

        /// <summary>
        /// 0 means idle and 1 means a scan is running. It is changed only through
        /// Interlocked.Exchange.
        /// </summary>
        private static int _autoBusy;

        /// <summary>
        /// ButtonsMoved and AxesMoved count only the base scoped bindings, not the per-layer ones.
        /// Failures holds one message per invalid pairing or failed profile.
        /// </summary>
        public sealed class RemapResult
        {
            public int ProfilesUpdated { get; set; }
            public int ButtonsMoved { get; set; }
            public int AxesMoved { get; set; }
            public int LayersMoved { get; set; }
            public List<string> Failures { get; } = new();
        }

        /// <summary>
        /// A configured DirectInput device that is absent both from the presence cache and from
        /// direct enumeration. Its names are compared case-insensitively.
        /// </summary>
        private sealed class Ghost
        {
            public Guid Id;
            public string Label = string.Empty;
            public int? Vid;
            public int? Pid;
            public readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A present, unclaimed DirectInput device offered as a replacement. Its Name is trimmed
        /// and may be empty, and an empty name never matches by name.
        /// </summary>
        private sealed class Fresh
        {
            public Guid Id;
            public string Name = string.Empty;
            public HardwareId? Hw;
        }
    }
}
