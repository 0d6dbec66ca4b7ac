/*
 * Keeps user-chosen names for the buttons and axes of input devices. The names are stored in one
 * JSON file under the user's application-data folder and cached in two static maps guarded by a
 * single lock. Global names are kept per device key, and profile names are kept per profile id,
 * then per device key. Lookups and changes that touch the maps call EnsureLoaded under the lock,
 * which reads the file on first use, and changes are written back by Save, which rewrites the
 * whole file from both maps. Lookups fall back from a profile's inheritance chain to the device's
 * global entry, and then to names held by another device with the same VID:PID model key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.Hardware;
using HangarControl.Views.ControlBindings;
namespace HangarControl.Services;
public static class InputNameStore
{
    /// <summary>
    /// Names for one device. Buttons are keyed by button index and Axes by source axis index. In
    /// the global store a value of "" is a deliberate blank, which hides a name that would
    /// otherwise come from the model fallback.
    /// </summary>
    public sealed class DeviceNames
    {
        public Guid Key { get; set; }
        public string? DeviceName { get; set; }
        public string? ModelKey { get; set; }
        public Dictionary<int, string> Buttons { get; set; } = new();
        public Dictionary<int, string> Axes { get; set; } = new();
    }
    /// <summary>Jméno-sada vázaná na profil; potomci ji dědí přes řetězec předků.</summary>
    public sealed class ProfileNames
    {
        public Guid ProfileId { get; set; }
        public List<DeviceNames> Devices { get; set; } = new();
    }
    /// <summary>
    /// Shape of the JSON file, and also of export and import data. Profiles stays null when no
    /// profile holds names.
    /// </summary>
    public sealed class NamesFile
    {
        public int Version { get; set; } = 1;
        public List<DeviceNames> Devices { get; set; } = new();
        public List<ProfileNames>? Profiles { get; set; }
    }
    /// <summary>
    /// Upper bound applied by Clean. Longer names are cut to their first 40 characters.
    /// </summary>
    public const int MaxNameLength = 40;
    /// <summary>
    /// Guards s_byKey and s_byProfile. Every read or write of either map in this class happens
    /// inside this lock.
    /// </summary>
    private static readonly object s_lock = new();
    private static readonly JsonSerializerOptions s_opts = new() { WriteIndented = true };
    /// <summary>
    /// Global names by device key. Null until EnsureLoaded has read the file successfully, and Save
    /// checks it for that reason.
    /// </summary>
    private static Dictionary<Guid, DeviceNames>? s_byKey;
    /// <summary>Jména vázaná na profil: profilId → jména pod bindingKey. Prázdné = žádné jméno v profilu.</summary>
    private static Dictionary<Guid, Dictionary<Guid, DeviceNames>> s_byProfile = new();
    /// <summary>
    /// Creates the folder on every access, so callers can read or write the returned path without
    /// checking that the folder exists.
    /// </summary>
    private static string FilePath
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "input_names.json");
        }
    }
    /// <summary>Stabilní klíč zařízení podle jeho svázání.</summary>
    public static Guid KeyFor(Guid instanceGuid, string? deviceName) =>
        DeviceConfigView.GetBindingKeyForDeviceStatic(instanceGuid, deviceName ?? string.Empty);
    /// <summary>Modelový klíč (VID:PID, hex).</summary>
    public static string ModelKey(int vendorId, int productId) => $"{vendorId:X4}:{productId:X4}";
    /// <summary>Modelový klíč pro živé zařízení; null, když ho nelze zjistit.</summary>
    public static string? ModelKeyFor(Guid instanceGuid, string? deviceName)
    {
        // Any failure while looking up the hardware id, as well as a missing id, yields null, and
        // callers then skip the model fallback.
        try
        {
            var hw = UsbDeviceMapper.GetHardwareId(instanceGuid, deviceName ?? string.Empty);
            return hw is null ? null : ModelKey(hw.VendorId, hw.ProductId);
        }
        catch
        {
            return null;
        }
    }
    public static string? GetButtonName(Guid key, string? modelKey, int index) =>
        Resolve(key, modelKey, axis: false, index);
    public static string? GetAxisName(Guid key, string? modelKey, int sourceIndex) =>
        Resolve(key, modelKey, axis: true, sourceIndex);
    /// <summary>Jméno podle profilu: nejprve řetězec předků profilu, pak globální jména.</summary>
    public static string? GetButtonName(Guid key, string? modelKey, int index, Guid profileId) =>
        ResolveForProfile(key, modelKey, axis: false, index, profileId);
    public static string? GetAxisName(Guid key, string? modelKey, int sourceIndex, Guid profileId) =>
        ResolveForProfile(key, modelKey, axis: true, sourceIndex, profileId);
    /// <summary>Má profil pro tento vstup vlastní (neprázdné) jméno.</summary>
    public static bool HasProfileButtonName(Guid profileId, Guid key, int index) =>
        HasProfileOwn(profileId, key, axis: false, index);
    public static bool HasProfileAxisName(Guid profileId, Guid key, int sourceIndex) =>
        HasProfileOwn(profileId, key, axis: true, sourceIndex);
    /// <summary>Jméno: řetězec předků (vlastní klíč, pak modelová sada v profilu) → globální klíč → modelová sada → null.</summary>
    private static string? ResolveForProfile(Guid key, string? modelKey, bool axis, int index, Guid profileId)
    {
        // The first lock only checks whether any profile names exist. When none do, the
        // inheritance service is never called and lookup goes straight to the global names.
        bool hasProfiles;
        lock (s_lock)
        {
            EnsureLoaded();
            hasProfiles = s_byProfile.Count > 0;
        }
        if (profileId != Guid.Empty && hasProfiles)
        {
            List<Guid> chain;
            // The chain is fetched outside the lock. If the service throws or returns an empty
            // list, only the profile itself is searched.
            try { chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId); }
            catch { chain = new List<Guid> { profileId }; }
            if (chain.Count == 0) chain.Add(profileId);
            lock (s_lock)
            {
                EnsureLoaded();
                // Profiles are searched in the order the chain returns them. Within each profile,
                // the device's own name is tried first, then a name from another device of the
                // same model in that profile. The first non-blank hit wins.
                foreach (Guid pid in chain)
                {
                    if (!s_byProfile.TryGetValue(pid, out var devices)) continue;
                    if (devices.TryGetValue(key, out var own))
                    {
                        if ((axis ? own.Axes : own.Buttons).TryGetValue(index, out var v)
                            && !string.IsNullOrWhiteSpace(v))
                            return v;
                    }
                    // With no model key passed in, the key stored on this profile's own entry is
                    // used instead.
                    string? mk = modelKey ?? (devices.TryGetValue(key, out var self) ? self.ModelKey : null);
                    string? modelHit = ModelFallback(devices, key, mk, axis, index);
                    if (modelHit != null) return modelHit;
                }
            }
        }
        // Reached when there is no profile id, no profile names at all, or no hit in the chain.
        return Resolve(key, modelKey, axis, index);
    }
    /// <summary>
    /// Looks only at the given profile, not at its ancestors. A stored name that is blank counts as
    /// absent.
    /// </summary>
    private static bool HasProfileOwn(Guid profileId, Guid key, bool axis, int index)
    {
        lock (s_lock)
        {
            EnsureLoaded();
            if (s_byProfile.TryGetValue(profileId, out var devices)
                && devices.TryGetValue(key, out var own)
                && (axis ? own.Axes : own.Buttons).TryGetValue(index, out var v))
                return !string.IsNullOrWhiteSpace(v);
            return false;
        }
    }
    /// <summary>Vlastní globální jméno zařízení (bez modelové sady).</summary>
    public static bool HasOwnButtonName(Guid key, int index) => HasOwn(key, axis: false, index);
    public static bool HasOwnAxisName(Guid key, int sourceIndex) => HasOwn(key, axis: true, sourceIndex);
    /// <summary>Jméno: ruční přejmenování zařízení (prázdné = bez jména) → modelová sada jiného exempláře stejného typu → null.</summary>
    private static string? Resolve(Guid key, string? modelKey, bool axis, int index)
    {
        lock (s_lock)
        {
            var all = EnsureLoaded();
            // The device's own entry takes priority. An entry that exists but is blank returns
            // null at once, so the model fallback is skipped for that index.
            if (all.TryGetValue(key, out var e))
            {
                var map = axis ? e.Axes : e.Buttons;
                if (map.TryGetValue(index, out var v))
                    return string.IsNullOrWhiteSpace(v) ? null : v;
                modelKey ??= e.ModelKey;           // bez předaného modelu se použije uložený
            }
            return ModelFallback(all, key, modelKey, axis, index);
        }
    }
    /// <summary>
    /// Only the device's own global entry counts. Blank entries and names reached through the model
    /// fallback return false.
    /// </summary>
    private static bool HasOwn(Guid key, bool axis, int index)
    {
        lock (s_lock)
        {
            return EnsureLoaded().TryGetValue(key, out var e)
                && (axis ? e.Axes : e.Buttons).TryGetValue(index, out var v)
                && !string.IsNullOrWhiteSpace(v);
        }
    }
    /// <summary>Modelová sada jiného exempláře stejného typu (VID:PID).</summary>
    private static string? ModelFallback(Dictionary<Guid, DeviceNames> all, Guid key, string? modelKey, bool axis, int index)
    {
        if (string.IsNullOrEmpty(modelKey)) return null;
        foreach (var other in all.Values)
        {
            if (other.Key == key || !string.Equals(other.ModelKey, modelKey, StringComparison.OrdinalIgnoreCase))
                continue;
            if ((axis ? other.Axes : other.Buttons).TryGetValue(index, out var n)
                && !string.IsNullOrWhiteSpace(n)) return n;
        }
        return null;
    }
    /// <summary>Null/prázdné = smazat jméno.</summary>
    public static void SetButtonName(Guid key, string deviceName, string? modelKey, int index, string? name)
    {
        Set(key, deviceName, modelKey, axis: false, index, name);
    }
    public static void SetAxisName(Guid key, string deviceName, string? modelKey, int sourceIndex, string? name)
    {
        Set(key, deviceName, modelKey, axis: true, sourceIndex, name);
    }
    /// <summary>Jméno vázané na profil; potomci ho zdědí. Null/prázdné = jméno se z profilu odstraní.</summary>
    public static void SetProfileButtonName(Guid profileId, Guid key, string deviceName,
                                            string? modelKey, int index, string? name)
    {
        SetForProfile(profileId, key, deviceName, modelKey, axis: false, index, name);
    }
    public static void SetProfileAxisName(Guid profileId, Guid key, string deviceName,
                                          string? modelKey, int sourceIndex, string? name)
    {
        SetForProfile(profileId, key, deviceName, modelKey, axis: true, sourceIndex, name);
    }
    private static void SetForProfile(Guid profileId, Guid key, string? deviceName, string? modelKey,
                                      bool axis, int index, string? name)
    {
        // An empty profile id or device key is ignored without saving.
        if (profileId == Guid.Empty || key == Guid.Empty) return;
        name = Clean(name);
        lock (s_lock)
        {
            var all = EnsureLoaded();
            if (!s_byProfile.TryGetValue(profileId, out var devices))
            {
                devices = new Dictionary<Guid, DeviceNames>();
                s_byProfile[profileId] = devices;
            }
            if (!devices.TryGetValue(key, out var e))
            {
                e = new DeviceNames { Key = key };
                devices[key] = e;
            }
            // Blank device names and model keys never overwrite stored ones.
            if (!string.IsNullOrWhiteSpace(deviceName)) e.DeviceName = deviceName;
            if (!string.IsNullOrWhiteSpace(modelKey)) e.ModelKey = modelKey;
            var map = axis ? e.Axes : e.Buttons;
            // Unlike Set, clearing here just removes the index and leaves no "" marker, so after a
            // clear the lookup continues to ancestor profiles and then to the global names.
            if (name != null) map[index] = name;
            else map.Remove(index);
            // Empty device entries and empty profiles are pruned, so s_byProfile never keeps empty
            // maps from this path.
            if (e.Buttons.Count == 0 && e.Axes.Count == 0) devices.Remove(key);
            if (devices.Count == 0) s_byProfile.Remove(profileId);
            Save(all);
        }
    }
    /// <summary>Nový profil (save-as/klon) dostane kopii jmen zdrojového profilu.</summary>
    public static void CopyProfileNames(Guid sourceProfileId, Guid targetProfileId)
    {
        // Does nothing for empty ids, for a copy onto itself, or when the source profile has no
        // names. In those cases an existing target is left untouched.
        if (sourceProfileId == Guid.Empty || targetProfileId == Guid.Empty
            || sourceProfileId == targetProfileId) return;
        lock (s_lock)
        {
            var all = EnsureLoaded();
            if (!s_byProfile.TryGetValue(sourceProfileId, out var srcDevices) || srcDevices.Count == 0)
                return;
            // Replaces the target's names entirely with deep copies, so later edits to one profile
            // never show up in the other.
            s_byProfile[targetProfileId] = srcDevices.Values.Select(Clone).ToDictionary(d => d.Key);
            Save(all);
        }
    }
    /// <summary>Smazání profilu odstraní jeho jména.</summary>
    public static void RemoveProfileNames(Guid profileId)
    {
        lock (s_lock)
        {
            var all = EnsureLoaded();
            // The file is rewritten only when the profile actually had names.
            if (s_byProfile.Remove(profileId)) Save(all);
        }
    }
    private static void Set(Guid key, string deviceName, string? modelKey, bool axis, int index, string? name)
    {
        // Global counterpart of SetForProfile. An empty key is ignored.
        if (key == Guid.Empty) return;
        name = Clean(name);
        lock (s_lock)
        {
            var all = EnsureLoaded();
            if (!all.TryGetValue(key, out var e))
            {
                e = new DeviceNames { Key = key };
                all[key] = e;
            }
            if (!string.IsNullOrWhiteSpace(deviceName)) e.DeviceName = deviceName;
            if (!string.IsNullOrWhiteSpace(modelKey)) e.ModelKey = modelKey;
            var map = axis ? e.Axes : e.Buttons;
            if (name != null) map[index] = name;
            else
            {
                // Prázdný záznam přebije modelové jméno, aby se po smazání nevrátilo.
                map.Remove(index);
                // Example: devices A and B share a model key, and B names button 3 "Fire".
                // Clearing A's button 3 would bring "Fire" back through the fallback, so "" is
                // stored instead. Resolve then returns null for A's button 3.
                if (ModelFallback(all, key, e.ModelKey, axis, index) != null) map[index] = "";
            }
            // An entry holding only "" markers is not empty, so it survives here.
            if (e.Buttons.Count == 0 && e.Axes.Count == 0) all.Remove(key);
            Save(all);
        }
    }
    /// <summary>
    /// Turns blank input into null, which means delete. Otherwise it trims, replaces CR and LF with
    /// spaces, and truncates. For example, " Fire\r\nTrigger " becomes "Fire  Trigger" with two
    /// spaces.
    /// </summary>
    private static string? Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var t = name.Trim().Replace("\r", " ").Replace("\n", " ");
        return t.Length <= MaxNameLength ? t : t.Substring(0, MaxNameLength);
    }
    /// <summary>Převede jména ze starého klíče zařízení na nový (globálně i v profilech); existující jména pod novým klíčem zůstanou.</summary>
    public static void RemapDevice(Guid oldKey, Guid newKey)
    {
        if (oldKey == Guid.Empty || newKey == Guid.Empty || oldKey == newKey) return;
        lock (s_lock)
        {
            var all = EnsureLoaded();
            // Global step. If only the old key exists, its entry is moved under the new key. If
            // both keys exist, names are merged with TryAdd, so names already under the new key
            // win, and the model key and device name are filled only when missing.
            if (!all.TryGetValue(oldKey, out var e)) { }
            else if (!all.TryGetValue(newKey, out var target))
            {
                e.Key = newKey;
                all[newKey] = e;
            }
            else
            {
                foreach (var kv in e.Buttons) target.Buttons.TryAdd(kv.Key, kv.Value);
                foreach (var kv in e.Axes) target.Axes.TryAdd(kv.Key, kv.Value);
                target.ModelKey ??= e.ModelKey;
                target.DeviceName ??= e.DeviceName;
            }
            all.Remove(oldKey);
            // The same move-or-merge is applied in every profile. Here only button and axis names
            // are merged; the target's device name and model key are left as they are.
            foreach (var devices in s_byProfile.Values)
            {
                if (!devices.TryGetValue(oldKey, out var own)) continue;
                if (!devices.TryGetValue(newKey, out var ownTarget))
                {
                    own.Key = newKey;
                    devices[newKey] = own;
                }
                else
                {
                    foreach (var kv in own.Buttons) ownTarget.Buttons.TryAdd(kv.Key, kv.Value);
                    foreach (var kv in own.Axes) ownTarget.Axes.TryAdd(kv.Key, kv.Value);
                }
                devices.Remove(oldKey);
            }
            // Saves even when nothing was moved.
            Save(all);
        }
    }
    /// <summary>Export globálních jmen pro dané klíče, bez prázdných slotů.</summary>
    public static NamesFile ExportFor(IEnumerable<Guid> keys)
    {
        // Only keys that have a global entry with at least one non-blank name end up in the
        // result.
        var file = new NamesFile();
        lock (s_lock)
        {
            var all = EnsureLoaded();
            foreach (var key in keys.Distinct())
                if (all.TryGetValue(key, out var e))
                {
                    // The entry is cloned before blanks are stripped, so the stored "" markers
                    // stay in place.
                    var copy = Clone(e);
                    Strip(copy.Buttons);
                    Strip(copy.Axes);
                    if (copy.Buttons.Count > 0 || copy.Axes.Count > 0) file.Devices.Add(copy);
                }
        }
        return file;
    }
    /// <summary>Navíc ponese jména přejmenovaná v samotném profilu.</summary>
    public static NamesFile ExportFor(IEnumerable<Guid> keys, Guid profileId)
    {
        // The keys are materialised once because they are enumerated twice: by the global export
        // and by the profile filter.
        var keyList = keys.Distinct().ToList();
        var file = ExportFor(keyList);
        lock (s_lock)
        {
            EnsureLoaded();
            if (profileId != Guid.Empty && s_byProfile.TryGetValue(profileId, out var devices))
            {
                // Only the profile's own entries are exported, not names inherited from its
                // ancestors.
                var ownDevices = keyList.Where(devices.ContainsKey)
                    .Select(k => Clone(devices[k])).Where(d => d.Buttons.Count > 0 || d.Axes.Count > 0).ToList();
                if (ownDevices.Count > 0)
                    file.Profiles = new List<ProfileNames> { new ProfileNames { ProfileId = profileId, Devices = ownDevices } };
            }
        }
        return file;
    }
    /// <summary>Doplní do cílového profilu chybějící profilová jména z exportu; existující se nepřepíší.</summary>
    public static int ImportProfileNames(NamesFile? file, Guid targetProfileId)
    {
        // Only the first profile section that has devices is used, and its ProfileId is ignored in
        // favour of targetProfileId.
        var profile = file?.Profiles?.FirstOrDefault(p => p?.Devices != null && p.Devices.Count > 0);
        if (profile == null || targetProfileId == Guid.Empty) return 0;
        int added = 0;
        lock (s_lock)
        {
            var all = EnsureLoaded();
            if (!s_byProfile.TryGetValue(targetProfileId, out var devices))
            {
                devices = new Dictionary<Guid, DeviceNames>();
                s_byProfile[targetProfileId] = devices;
            }
            foreach (var src in profile.Devices)
            {
                if (src == null || src.Key == Guid.Empty) continue;
                if (!devices.TryGetValue(src.Key, out var e))
                {
                    // A new entry copies the source's device name and model key. An existing entry
                    // keeps its own.
                    e = new DeviceNames { Key = src.Key, DeviceName = src.DeviceName, ModelKey = src.ModelKey };
                    devices[src.Key] = e;
                }
                added += Fill(e.Buttons, src.Buttons, overwrite: false);
                added += Fill(e.Axes, src.Axes, overwrite: false);
                if (e.Buttons.Count == 0 && e.Axes.Count == 0) devices.Remove(src.Key);
            }
            if (devices.Count == 0) s_byProfile.Remove(targetProfileId);
            // Returns the number of names written. The file is rewritten only when that number is
            // above zero.
            if (added > 0) Save(all);
        }
        return added;
    }
    /// <summary>
    /// Uses the same indented options as Save, so exported text has the same layout as the store
    /// file.
    /// </summary>
    public static string Serialize(NamesFile file) => JsonSerializer.Serialize(file, s_opts);
    public static NamesFile? Deserialize(string json)
    {
        // Malformed JSON yields null instead of an exception. The import methods treat null as
        // nothing to import.
        try { return JsonSerializer.Deserialize<NamesFile>(json); } catch { return null; }
    }
    /// <summary>Import doplní globální jména zařízení, která chybí; existující se nepřepíší.</summary>
    public static int ImportFillMissing(NamesFile? file)
    {
        // Returns 0 without loading or saving when there is nothing to import.
        if (file?.Devices == null || file.Devices.Count == 0) return 0;
        int added = 0;
        lock (s_lock)
        {
            var all = EnsureLoaded();
            foreach (var src in file.Devices)
            {
                if (src == null || src.Key == Guid.Empty) continue;
                if (!all.TryGetValue(src.Key, out var e))
                {
                    e = new DeviceNames { Key = src.Key };
                    all[src.Key] = e;
                }
                // Device name and model key are taken from the import only where the stored entry
                // has none.
                e.DeviceName ??= src.DeviceName;
                e.ModelKey ??= src.ModelKey;
                added += Fill(e.Buttons, src.Buttons, overwrite: false);
                added += Fill(e.Axes, src.Axes, overwrite: false);
                if (e.Buttons.Count == 0 && e.Axes.Count == 0) all.Remove(src.Key);
            }
            if (added > 0) Save(all);
        }
        return added;
    }
    /// <summary>Import do jednoho zařízení: zdroj se hledá podle klíče, pak podle modelu, jinak jediný záznam souboru; jména zdroje přepíší existující. -1 = zdroj nenalezen.</summary>
    public static int ImportIntoDevice(NamesFile? file, Guid key, string? deviceName, string? modelKey)
    {
        if (file?.Devices == null || file.Devices.Count == 0 || key == Guid.Empty) return -1;
        // Source order: an entry with the same key, then one whose model key matches ignoring
        // case, then the single entry of a one-device file. The caller's file is read outside the
        // lock.
        var src = file.Devices.FirstOrDefault(d => d.Key == key)
            ?? (string.IsNullOrEmpty(modelKey) ? null : file.Devices.FirstOrDefault(d => string.Equals(d.ModelKey, modelKey, StringComparison.OrdinalIgnoreCase)))
            ?? (file.Devices.Count == 1 ? file.Devices[0] : null);
        if (src == null) return -1;                // zdroj nenalezen
        int filled;
        lock (s_lock)
        {
            var all = EnsureLoaded();
            if (!all.TryGetValue(key, out var e))
            {
                e = new DeviceNames { Key = key };
                all[key] = e;
            }
            if (!string.IsNullOrWhiteSpace(deviceName)) e.DeviceName = deviceName;
            if (!string.IsNullOrWhiteSpace(modelKey)) e.ModelKey = modelKey;
            // Overwriting replaces existing names, including "" markers. Indexes missing from the
            // source keep their current names.
            filled = Fill(e.Buttons, src.Buttons, overwrite: true) + Fill(e.Axes, src.Axes, overwrite: true);
            if (e.Buttons.Count == 0 && e.Axes.Count == 0) all.Remove(key);
            Save(all);
        }
        return filled;
    }
    /// <summary>
    /// Returns how many entries were written. Blank source values are skipped, so they never delete
    /// a name. For example, dest {1:"A"} with src {1:"B", 2:"C", 3:" "} and overwrite false leaves
    /// 1 as "A", adds 2 as "C", and returns 1.
    /// </summary>
    private static int Fill(Dictionary<int, string> dest, Dictionary<int, string>? src, bool overwrite)
    {
        if (src == null) return 0;
        int n = 0;
        foreach (var kv in src)
        {
            var clean = Clean(kv.Value);
            if (clean == null) continue;
            if (overwrite || !dest.TryGetValue(kv.Key, out var existing) || existing == null)
            {
                dest[kv.Key] = clean;
                n++;
            }
        }
        return n;
    }
    private static void Strip(Dictionary<int, string> map)
    {
        // The keys are collected into a list first, because the dictionary cannot be changed while
        // it is being enumerated.
        foreach (var k in map.Where(kv => string.IsNullOrWhiteSpace(kv.Value)).Select(kv => kv.Key).ToList())
            map.Remove(k);
    }
    /// <summary>
    /// Copies both maps, so changes to the clone never reach the cached entry.
    /// </summary>
    private static DeviceNames Clone(DeviceNames e) => new()
    {
        Key = e.Key, DeviceName = e.DeviceName, ModelKey = e.ModelKey,
        Buttons = new Dictionary<int, string>(e.Buttons),
        Axes = new Dictionary<int, string>(e.Axes)
    };
    private static Dictionary<Guid, DeviceNames> EnsureLoaded()
    {
        // The file is read once and then cached. After a failed read, nothing is cached and the
        // read is retried on the next access. An unparsable file is set aside and names start
        // afresh.
        if (s_byKey != null) return s_byKey;
        var map = new Dictionary<Guid, DeviceNames>();
        try
        {
            string path = FilePath;
            if (File.Exists(path))
            {
                var file = JsonSerializer.Deserialize<NamesFile>(File.ReadAllText(path));
                if (file?.Devices != null)
                    foreach (var e in file.Devices)
                    {
                        // Entries with an empty key are dropped, and missing maps are replaced by
                        // empty ones, so later code can index Buttons and Axes without null
                        // checks.
                        if (e == null || e.Key == Guid.Empty) continue;
                        e.Buttons ??= new Dictionary<int, string>();
                        e.Axes ??= new Dictionary<int, string>();
                        map[e.Key] = e;
                    }
                if (file?.Profiles != null)
                    foreach (var ps in file.Profiles)
                    {
                        if (ps == null || ps.ProfileId == Guid.Empty || ps.Devices == null) continue;
                        var devices = new Dictionary<Guid, DeviceNames>();
                        foreach (var e in ps.Devices)
                        {
                            if (e == null || e.Key == Guid.Empty) continue;
                            e.Buttons ??= new Dictionary<int, string>();
                            e.Axes ??= new Dictionary<int, string>();
                            devices[e.Key] = e;
                        }
                        // Profiles left with no usable devices are not added.
                        if (devices.Count > 0) s_byProfile[ps.ProfileId] = devices;
                    }
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning(nameof(InputNameStore), "INS-LOAD-ERR", $"Failed to load input names: {ex.Message}");
            // After a JSON error, the file is copied aside and the empty map is still cached, so
            // the next Save overwrites the unreadable file. Other errors clear the profile map and
            // return the empty map without caching it.
            if (ex is JsonException) { try { File.Copy(FilePath, FilePath + ".corrupt.bak", true); } catch { } }
            else { s_byProfile.Clear(); return map; }
        }
        return (s_byKey = map);
    }
    private static void Save(Dictionary<Guid, DeviceNames> all)
    {
        // Nothing is written until the file has been read successfully.
        if (s_byKey == null) return;
        try
        {
            // The whole store is rewritten each time. Devices are sorted by device name, and
            // profile sections are written only when some exist.
            var file = new NamesFile
            {
                Devices = all.Values.OrderBy(d => d.DeviceName).ToList(),
                Profiles = s_byProfile.Count == 0 ? null
                    : s_byProfile.Select(kv => new ProfileNames
                    {
                        ProfileId = kv.Key,
                        Devices = kv.Value.Values.OrderBy(d => d.DeviceName).ToList()
                    }).ToList()
            };
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(file, s_opts));
        }
        catch (Exception ex)
        {
            // A failed write is only logged. The names stay in memory and go out with the next
            // successful Save.
            App.Logger?.LogWarning(nameof(InputNameStore), "INS-SAVE-ERR", $"Failed to save input names: {ex.Message}");
        }
    }
}
