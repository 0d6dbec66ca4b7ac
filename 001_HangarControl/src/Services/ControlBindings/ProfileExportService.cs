/*
 * Serializes bindings profiles into a BundleFile and rebuilds them as new profiles on import.
 * Export walks each profile's device roster, loading button and axis rows for the device scope and
 * for each non-default layer, plus its layer config, control names and network messages. Import
 * reads the file and takes the device matches, proposed by ProfileImportMatcher, as an argument.
 * ImportOne then writes each profile under a fresh id, re-keying remapped devices and the name
 * entries that point at them. ImportHangar creates the hangar first and orders parents before
 * children, reading each new id from _lastImportedId right after ImportOne sets it.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Exports a bindings profile (.hcprofile) or a whole hangar (.hchangar) to one JSON file and
    /// imports it on this or another machine. The file names every device the bindings belong
    /// to, so an import can re-home them onto the controllers <see cref="ProfileImportMatcher"/>
    /// pairs them with here. Carried: the device list, button and axis bindings per layer, the
    /// layer sets, control names and the profile's network messages.
    /// </summary>
    public sealed class ProfileExportService
    {
        /// <summary>One device as it was on the machine that exported.</summary>
        public sealed class DeviceMapEntry
        {
            /// <summary>
            /// Matched against DeviceMatch.Source.RawDeviceId on import; ReadDeviceEntries also
            /// uses it to collapse a device named by several profiles into one entry.
            /// </summary>
            public Guid RawDeviceId { get; set; }
            /// <summary>The name-stable key its bindings were stored under there.</summary>
            public Guid BindingKey { get; set; }
            public string DisplayName { get; set; } = "";
            public string? FriendlyName { get; set; }
            public int? VendorId { get; set; }
            public int? ProductId { get; set; }
            /// <summary>"joystick" for DirectInput controllers, "voice" for voice control, else "other".</summary>
            public string Family { get; set; } = "other";
        }

        /// <summary>
        /// Success stays false only when ImportProfile finds no profile in the file; Details gets
        /// one summary line per imported profile.
        /// </summary>
        public sealed class ImportResult
        {
            public bool Success { get; set; }
            public string ProfileName { get; set; } = "";
            public string HangarName { get; set; } = "";
            public int ProfileCount { get; set; }
            public List<string> Details { get; } = new();
            public List<string> Warnings { get; } = new();
        }

        /// <summary>
        /// Rows of one scoped id as the stores return them; cleared rows are carried and written
        /// back, but left out of the import counts.
        /// </summary>
        private sealed class ScopeRows
        {
            public List<ButtonBindingStore.ButtonBinding> Buttons { get; set; } = new();
            public List<AxisBindingStore.AxisBinding> Axes { get; set; } = new();
        }

        private sealed class DeviceBundle
        {
            public DeviceMapEntry Device { get; set; } = new();
            public ScopeRows Rows { get; set; } = new();
            /// <summary>
            /// Stays true, with Layers and LayerRows null, when no layer config is found; import
            /// then writes no layer config for the device.
            /// </summary>
            public bool LayersEnabled { get; set; } = true;
            public List<DeviceLayerStore.DeviceLayer>? Layers { get; set; }
            /// <summary>Rows of each non-default layer, by layer id.</summary>
            public Dictionary<Guid, ScopeRows>? LayerRows { get; set; }
        }

        /// <summary>
        /// SourceProfileId and SourceParentProfileId are only used by ImportHangar, to relink
        /// children to the profiles imported for their parents.
        /// </summary>
        private sealed class ProfileBundle
        {
            public Guid SourceProfileId { get; set; }
            public Guid? SourceParentProfileId { get; set; }
            public string ProfileName { get; set; } = "";
            public List<DeviceBundle> Devices { get; set; } = new();
            public InputNameStore.NamesFile? Names { get; set; }
            public List<ProfileNetworkMessages.Message>? NetworkMessages { get; set; }
        }

        /// <summary>
        /// ImportProfile takes the first profile of any file, whatever its Kind; ImportHangar uses
        /// SimulatorType for the hangar it creates.
        /// </summary>
        private sealed class BundleFile
        {
            public int FormatVersion { get; set; } = 1;
            /// <summary>"profile" or "hangar".</summary>
            public string Kind { get; set; } = "profile";
            public string HangarName { get; set; } = "";
            public string SimulatorType { get; set; } = "msfs";
            public DateTime ExportedUtc { get; set; } = DateTime.UtcNow;
            public List<ProfileBundle> Profiles { get; set; } = new();
        }

        private static readonly JsonSerializerOptions s_json = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static string SuggestedProfileFileName(string profileName) => SafeName(profileName, "Profile") + ".hcprofile";

        public static string SuggestedHangarFileName(string hangarName) => SafeName(hangarName, "Hangar") + ".hchangar";

        /// <summary>
        /// Drops every character the platform rejects in file names, then trims. For example,
        /// "Cessna/172 " becomes "Cessna172", and a name left empty becomes the fallback.
        /// </summary>
        private static string SafeName(string? name, string fallback)
        {
            var safe = string.Concat((name ?? "").Split(Path.GetInvalidFileNameChars())).Trim();
            return safe.Length == 0 ? fallback : safe;
        }

        // ---- export -----------------------------------------------------------------------------

        public void ExportProfile(Guid profileId, string profileName, string hangerName, string simType, string filePath)
        {
            var file = new BundleFile { Kind = "profile", HangarName = hangerName, SimulatorType = simType };
            file.Profiles.Add(BuildProfile(profileId, profileName));
            File.WriteAllText(filePath, JsonSerializer.Serialize(file, s_json));
        }

        /// <summary>
        /// Each (id, name) pair becomes one bundle, in list order; the given path is returned
        /// unchanged.
        /// </summary>
        public string ExportHangar(string hangerName, string simType, List<(Guid, string)> profiles, string filePath)
        {
            var file = new BundleFile { Kind = "hangar", HangarName = hangerName, SimulatorType = simType };
            foreach (var (id, name) in profiles)
                file.Profiles.Add(BuildProfile(id, name));
            File.WriteAllText(filePath, JsonSerializer.Serialize(file, s_json));
            return filePath;
        }

        private ProfileBundle BuildProfile(Guid profileId, string profileName)
        {
            var buttons = new ButtonBindingStore();
            var axes = new AxisBindingStore();
            var layers = new DeviceLayerStore();
            // The parent id comes from the saved profile list; it is null when the profile has no
            // parent or is not found there.
            var bundle = new ProfileBundle
            {
                SourceProfileId = profileId,
                SourceParentProfileId = new ProfileStore().Load().Profiles.FirstOrDefault(p => p.Id == profileId)?.ParentProfileId,
                ProfileName = profileName,
            };

            // Rows are read under the scoped id built from the device's binding key, not its raw
            // id, so both ids go into the map entry.
            foreach (var d in new DeviceStore().Load(profileId))
            {
                var key = KeyFor(d.Id, d.DisplayName);
                var scoped = ScopedIds.ForDevice(profileId, key);
                var dev = new DeviceBundle
                {
                    Device = new DeviceMapEntry
                    {
                        RawDeviceId = d.Id, BindingKey = key, DisplayName = d.DisplayName ?? "", FriendlyName = d.FriendlyName,
                        VendorId = d.VendorId, ProductId = d.ProductId, Family = FamilyOf(d.Id),
                    },
                    Rows = new ScopeRows { Buttons = buttons.LoadAll(scoped), Axes = axes.LoadAll(scoped) },
                };
                // The layer set is looked up by profile, scoped id and raw device id.
                var cfg = layers.FindConfigKey(profileId, scoped, d.Id)?.Config;
                if (cfg != null)
                {
                    dev.LayersEnabled = cfg.Enabled;
                    dev.Layers = cfg.Layers;
                    // Only non-default layers get rows of their own, each under the scoped id
                    // derived from the device's scoped id and the layer; the default layer has no
                    // entry here.
                    dev.LayerRows = cfg.Layers.Where(l => !l.IsDefault).ToDictionary(l => l.Id, l =>
                    {
                        var ls = DeviceLayerStore.GetLayerScopedId(scoped, l);
                        return new ScopeRows { Buttons = buttons.LoadAll(ls), Axes = axes.LoadAll(ls) };
                    });
                }
                bundle.Devices.Add(dev);
            }

            bundle.Names = InputNameStore.ExportFor(bundle.Devices.Select(d => d.Device.BindingKey), profileId);
            var messages = ProfileNetworkMessages.Load(profileId);
            // An empty message list is stored as null; import saves messages only when the list
            // has entries.
            bundle.NetworkMessages = messages.Count > 0 ? messages : null;
            return bundle;
        }

        /// <summary>
        /// The voice runtime's device id is checked first; any other id counts as a joystick only
        /// when ProfileImportMatcher recognizes it as a DirectInput id.
        /// </summary>
        private static string FamilyOf(Guid deviceId)
        {
            if (deviceId == Voice.VoiceRuntime.DeviceGuid) return "voice";
            return ProfileImportMatcher.IsDirectInputId(deviceId) ? "joystick" : "other";
        }

        // ---- import -----------------------------------------------------------------------------

        /// <summary>The devices a .hcprofile or .hchangar file names, each once.</summary>
        public static List<DeviceMapEntry> ReadDeviceEntries(string filePath)
            => Read(filePath).Profiles.SelectMany(p => p.Devices).Select(d => d.Device)
                .GroupBy(d => d.RawDeviceId).Select(g => g.First()).ToList();

        /// <summary>A local device proposed for every device the file names.</summary>
        public List<ProfileImportMatcher.DeviceMatch> PlanDeviceMatches(string filePath)
            => ProfileImportMatcher.Propose(ReadDeviceEntries(filePath));

        /// <summary>
        /// Imports only the first profile, into the given hangar and with no parent. A file without
        /// profiles returns a warning with Success false and writes nothing.
        /// </summary>
        public ImportResult ImportProfile(string filePath, Guid targetHangerId, string targetHangerName,
            IReadOnlyList<ProfileImportMatcher.DeviceMatch> deviceMatches)
        {
            var result = new ImportResult { HangarName = targetHangerName };
            var file = Read(filePath);
            if (file.Profiles.Count == 0)
            {
                result.Warnings.Add("The file holds no profile.");
                return result;
            }
            var profile = file.Profiles[0];
            result.ProfileName = ImportOne(profile, targetHangerId, null, deviceMatches, result);
            result.ProfileCount = 1;
            result.Success = true;
            return result;
        }

        public ImportResult ImportHangar(string filePath, IReadOnlyList<ProfileImportMatcher.DeviceMatch> deviceMatches)
        {
            var result = new ImportResult();
            var file = Read(filePath);
            var store = new ProfileStore();
            var data = store.Load();

            // A hangar import always creates a new hangar, named uniquely among the existing ones,
            // and saves it before any profile is written.
            var hangerId = Guid.NewGuid();
            result.HangarName = UniqueName(file.HangarName, data.Hangers.Select(h => h.Name), "Hangar");
            store.Save(data.Hangers.Append(new ProfileStore.HangerDto(hangerId, result.HangarName, file.SimulatorType, false)), data.Profiles);

            // Parents first, so a child's parent link points at the profile imported for it.
            var newIds = new Dictionary<Guid, Guid>();
            // Example: the file lists child C (parent P) before P. C waits because P is still
            // pending, so P is imported first; C then finds P in newIds and gets P's new id. If A
            // and B name each other, neither qualifies and pending[0] goes first without a parent.
            var pending = file.Profiles.ToList();
            while (pending.Count > 0)
            {
                // A profile whose parent is still waiting goes later; a loop or a missing parent does not wait.
                var p = pending.FirstOrDefault(x => x.SourceParentProfileId is not { } sp || newIds.ContainsKey(sp)
                                                    || pending.All(o => o.SourceProfileId != sp)) ?? pending[0];
                pending.Remove(p);
                // A parent that is not in the file, or that is skipped by a loop, leaves the new
                // profile without a parent.
                Guid? parent = p.SourceParentProfileId is { } sp && newIds.TryGetValue(sp, out var np) ? np : null;
                ImportOne(p, hangerId, parent, deviceMatches, result);
                // Must be read right after ImportOne, which sets _lastImportedId to the id it just
                // created.
                newIds[p.SourceProfileId] = _lastImportedId;
                result.ProfileCount++;
            }
            result.Success = true;
            return result;
        }

        private Guid _lastImportedId;

        /// <summary>Writes one profile into the hangar and returns the name it got.</summary>
        private string ImportOne(ProfileBundle p, Guid hangerId, Guid? parentId,
            IReadOnlyList<ProfileImportMatcher.DeviceMatch> matches, ImportResult result)
        {
            // The profile store is reloaded on each call, so UniqueName sees the names taken by
            // profiles imported earlier in the same run.
            var store = new ProfileStore();
            var data = store.Load();
            var newId = Guid.NewGuid();
            _lastImportedId = newId;
            // Names only need to be unique within the target hangar, compared case-insensitively.
            var name = UniqueName(p.ProfileName, data.Profiles.Where(x => x.HangerId == hangerId).Select(x => x.Name), "Profile");
            store.Save(data.Hangers, data.Profiles.Append(new ProfileStore.ProfileDto(newId, hangerId, name, false) { ParentProfileId = parentId }));

            var buttons = new ButtonBindingStore();
            var axes = new AxisBindingStore();
            var layerStore = new DeviceLayerStore();
            // Maps each source binding key to the key used here, so control-name entries can be
            // pointed at the new keys once every device is written.
            var keyMap = new Dictionary<Guid, Guid>();
            var roster = new List<DeviceStore.DeviceDto>();
            int buttonCount = 0, axisCount = 0, layerCount = 0;

            foreach (var d in p.Devices)
            {
                var src = d.Device;
                // A device with no entry in the matches keeps its raw id and stored key, and no
                // warning is added.
                var match = matches.FirstOrDefault(m => m.Source.RawDeviceId == src.RawDeviceId);
                var target = match?.Target;
                if (match != null && match.Kind == ProfileImportMatcher.MatchKind.None && target == null)
                    result.Warnings.Add($"{src.DisplayName}: no matching controller here; its bindings keep the original device.");

                var deviceId = target?.Id ?? src.RawDeviceId;
                var deviceName = target != null && !string.IsNullOrWhiteSpace(target.Name) ? target.Name : src.DisplayName;
                // A remapped device takes the key this machine gives it; otherwise the stored key stays.
                var key = match?.Remaps == true ? KeyFor(deviceId, deviceName) : src.BindingKey;
                keyMap[src.BindingKey] = key;
                var scoped = ScopedIds.ForDevice(newId, key);
                // The target's vendor and product ids win; the source's are used when there is no
                // target or the target has none.
                roster.Add(new DeviceStore.DeviceDto(deviceId, deviceName, src.FriendlyName, true,
                    target?.VendorId ?? src.VendorId, target?.ProductId ?? src.ProductId));

                (buttonCount, axisCount) = Add(WriteRows(buttons, axes, d.Rows, scoped), (buttonCount, axisCount));
                // Layer ids are kept and only DeviceKey is rewritten, so each layer's scoped id is
                // derived afresh from the new base scoped id.
                if (d.Layers is { Count: > 0 })
                {
                    var layerKey = DeviceLayerStore.KeyFromScopedId(scoped);
                    foreach (var l in d.Layers) l.DeviceKey = layerKey;
                    layerStore.SaveConfig(new DeviceLayerStore.DeviceLayerConfig { DeviceKey = layerKey, Enabled = d.LayersEnabled, Layers = d.Layers });
                    foreach (var l in d.Layers.Where(l => !l.IsDefault))
                    {
                        // Every non-default layer is counted, whether or not the file carries rows
                        // for it.
                        layerCount++;
                        if (d.LayerRows != null && d.LayerRows.TryGetValue(l.Id, out var rows))
                            (buttonCount, axisCount) = Add(WriteRows(buttons, axes, rows, DeviceLayerStore.GetLayerScopedId(scoped, l)), (buttonCount, axisCount));
                    }
                }
            }
            new DeviceStore().Save(newId, roster);

            int names = 0;
            if (p.Names != null)
            {
                // Keys found in keyMap are rewritten in both the shared device names and each
                // per-profile entry; keys of devices not in this profile stay as they were.
                foreach (var dn in p.Names.Devices.Concat(p.Names.Profiles?.SelectMany(x => x.Devices) ?? Enumerable.Empty<InputNameStore.DeviceNames>()))
                    if (keyMap.TryGetValue(dn.Key, out var k)) dn.Key = k;
                // The reported count adds the names filled in where none existed to the names
                // stored for the new profile.
                names = InputNameStore.ImportFillMissing(p.Names) + InputNameStore.ImportProfileNames(p.Names, newId);
            }
            if (p.NetworkMessages is { Count: > 0 })
                ProfileNetworkMessages.Save(newId, p.NetworkMessages);

            // Example: "Bravo: 2 device(s), 10 button binding(s), 4 axis binding(s), 1 layer(s)";
            // the layer, name and message parts appear only when non-zero.
            result.Details.Add($"{name}: {roster.Count} device(s), {buttonCount} button binding(s), {axisCount} axis binding(s)"
                + (layerCount > 0 ? $", {layerCount} layer(s)" : "")
                + (names > 0 ? $", {names} control name(s)" : "")
                + (p.NetworkMessages is { Count: > 0 } ? $", {p.NetworkMessages.Count} network message(s)" : ""));
            return name;
        }

        private static (int, int) Add((int, int) a, (int, int) b) => (a.Item1 + b.Item1, a.Item2 + b.Item2);

        /// <summary>
        /// Saves the file's row objects directly: each axis row's DeviceId is overwritten with the
        /// target scoped id, while button rows take the scope as an argument.
        /// </summary>
        private static (int, int) WriteRows(ButtonBindingStore buttons, AxisBindingStore axes, ScopeRows rows, Guid scoped)
        {
            foreach (var b in rows.Buttons) buttons.Save(scoped, b);
            foreach (var a in rows.Axes)
            {
                a.DeviceId = scoped;
                axes.Save(a);
            }
            return (rows.Buttons.Count(b => !b.Cleared), rows.Axes.Count(a => !a.Cleared));
        }

        /// <summary>The name, or the name with " (2)", " (3)"… when the list already has it.</summary>
        private static string UniqueName(string? wanted, IEnumerable<string> taken, string fallback)
        {
            var baseName = string.IsNullOrWhiteSpace(wanted) ? fallback : wanted.Trim();
            var set = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
            var name = baseName;
            // Example: wanted "Default", with "default" and "Default (2)" already taken, tries
            // "Default (2)" and returns "Default (3)"; blank input starts from the fallback.
            for (int i = 2; set.Contains(name); i++) name = $"{baseName} ({i})";
            return name;
        }

        /// <summary>
        /// A file whose JSON is the literal null throws InvalidDataException; malformed JSON
        /// surfaces as the serializer's JsonException.
        /// </summary>
        private static BundleFile Read(string filePath)
            => JsonSerializer.Deserialize<BundleFile>(File.ReadAllText(filePath), s_json)
               ?? throw new InvalidDataException("The file holds no profile.");

        /// <summary>
        /// The device's binding key as the device page computes it. Its own rule is to fall back to
        /// the instance id whenever the key cannot be worked out, and so does this.
        /// </summary>
        private static Guid KeyFor(Guid deviceId, string? deviceName)
        {
            try { return PageKeyFor(deviceId, deviceName); }
            catch { return deviceId; }
        }

        /// <summary>
        /// NoInlining keeps the call into DeviceConfigView in its own method. A failure to load
        /// that type then surfaces when PageKeyFor runs, inside KeyFor's try, and not when KeyFor
        /// is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Guid PageKeyFor(Guid deviceId, string? deviceName)
            => DeviceConfigView.GetBindingKeyForDeviceStatic(deviceId, deviceName ?? string.Empty);
    }
}
