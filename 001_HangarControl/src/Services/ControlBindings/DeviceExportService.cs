using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Services.StreamDeck;
using HangarControl.Views.HoneycombBravo;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Moves one device's configuration between scopes: to and from a shared .hcdevice file,
    /// from another profile, and between scoped ids when a profile is duplicated or a device
    /// replaced. Scoped ids are the keys the binding stores use (profile + device, or a layer).
    /// </summary>
    public sealed class DeviceExportService
    {
        public enum DeviceType { Joystick, StreamDeck }

        /// <summary>The .hcdevice file: the device it came from and its bindings as JSON.</summary>
        public sealed class DeviceExportData
        {
            public int FormatVersion { get; set; } = 1;
            public DeviceType DeviceType { get; set; }
            public string DeviceName { get; set; } = "";
            public string? DisplayName { get; set; }
            public int? VendorId { get; set; }
            public int? ProductId { get; set; }
            public string? UserDescription { get; set; }
            public DateTime ExportedUtc { get; set; } = DateTime.UtcNow;
            /// <summary>List&lt;ButtonBindingStore.ButtonBinding&gt; as JSON.</summary>
            public string? ButtonBindingsJson { get; set; }
            /// <summary>List&lt;AxisBindingStore.AxisBinding&gt; as JSON.</summary>
            public string? AxisBindingsJson { get; set; }
            /// <summary>The Stream Deck keys and pages, as JSON.</summary>
            public string? StreamDeckJson { get; set; }
        }

        private sealed class StreamDeckExport
        {
            public List<StreamDeckBindingsStore.ButtonConfig> Buttons { get; set; } = new();
            public List<StreamDeckBindingsStore.PageDefinition> Pages { get; set; } = new();
        }

        private static readonly JsonSerializerOptions s_json = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly ButtonBindingStore _buttons = new();
        private readonly AxisBindingStore _axes = new();

        // ---- shared files ---------------------------------------------------------------------

        /// <summary>
        /// The bindings the device page shows: for each button and axis, the first row along the
        /// chain (own scope first, then inherited ones); a cleared row hides the ones behind it.
        /// </summary>
        public DeviceExportData ExportDirectInputDeviceEffective(Guid[] inheritanceChain, string deviceName,
            string displayName, int? vendorId, int? productId)
        {
            var buttons = new Dictionary<int, ButtonBindingStore.ButtonBinding?>();
            var axes = new Dictionary<int, AxisBindingStore.AxisBinding?>();
            foreach (var scope in inheritanceChain)
            {
                foreach (var b in _buttons.LoadAll(scope))
                    buttons.TryAdd(b.ButtonIndex, b.Cleared ? null : b);
                foreach (var a in _axes.LoadAll(scope))
                    axes.TryAdd(a.SourceIndex, a.Cleared ? null : a);
            }

            return new DeviceExportData
            {
                DeviceType = DeviceType.Joystick,
                DeviceName = deviceName,
                DisplayName = displayName,
                VendorId = vendorId,
                ProductId = productId,
                ButtonBindingsJson = JsonSerializer.Serialize(buttons.Values.Where(b => b != null).OrderBy(b => b!.ButtonIndex).ToList(), s_json),
                AxisBindingsJson = JsonSerializer.Serialize(axes.Values.Where(a => a != null).OrderBy(a => a!.SourceIndex).ToList(), s_json),
            };
        }

        /// <summary>"Device - description.hcdevice", with characters a file name cannot hold left out.</summary>
        public string GetSuggestedFilename(string? deviceName, string? userDescription)
        {
            var name = string.IsNullOrWhiteSpace(userDescription) ? deviceName ?? "Device" : $"{deviceName} - {userDescription}";
            var safe = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();
            return (safe.Length == 0 ? "Device" : safe) + ".hcdevice";
        }

        public void SaveToFile(DeviceExportData data, string path)
        {
            data.ExportedUtc = DateTime.UtcNow;
            File.WriteAllText(path, JsonSerializer.Serialize(data, s_json));
        }

        public DeviceExportData LoadFromFile(string path)
            => JsonSerializer.Deserialize<DeviceExportData>(File.ReadAllText(path), s_json)
               ?? throw new InvalidDataException("The file holds no device configuration.");

        /// <summary>
        /// Writes the file's bindings to the target scope. clearExisting first removes every row
        /// the target has; otherwise overwriteExisting decides whether a button or axis the target
        /// already binds is replaced (true) or kept (false).
        /// </summary>
        public void ImportDirectInputDevice(DeviceExportData data, Guid targetScopedId, bool clearExisting = false, bool overwriteExisting = false)
        {
            var buttons = string.IsNullOrEmpty(data.ButtonBindingsJson) ? new List<ButtonBindingStore.ButtonBinding>()
                : JsonSerializer.Deserialize<List<ButtonBindingStore.ButtonBinding>>(data.ButtonBindingsJson, s_json) ?? new();
            var axes = string.IsNullOrEmpty(data.AxisBindingsJson) ? new List<AxisBindingStore.AxisBinding>()
                : JsonSerializer.Deserialize<List<AxisBindingStore.AxisBinding>>(data.AxisBindingsJson, s_json) ?? new();
            if (clearExisting)
            {
                _buttons.RemoveDevice(targetScopedId);
                _axes.RemoveDevice(targetScopedId);
            }
            WriteRows(buttons, axes, targetScopedId, clearExisting || overwriteExisting);
        }

        // ---- copies between scopes ------------------------------------------------------------

        /// <summary>Copies what the source chain shows (inherited bindings included) onto the target.</summary>
        public void CopyDirectInputDeviceFromProfileEffective(Guid[] sourceChain, Guid targetScopedId, bool overwriteExisting)
        {
            var data = ExportDirectInputDeviceEffective(sourceChain, "", "", null, null);
            ImportDirectInputDevice(data, targetScopedId, overwriteExisting: overwriteExisting);
        }

        /// <summary>
        /// Copies one scope's own button rows (cleared rows too) onto another; copySetting also
        /// carries the axis rows, which hold each axis's tuning as well as its binding.
        /// </summary>
        public void CopyDirectInputDeviceFromProfile(Guid sourceScopedId, Guid targetScopedId, bool copySetting)
        {
            WriteRows(_buttons.LoadAll(sourceScopedId),
                copySetting ? _axes.LoadAll(sourceScopedId) : new List<AxisBindingStore.AxisBinding>(),
                targetScopedId, overwrite: true);
        }

        /// <summary>Every row of one scope (buttons, axes, Bravo LEDs) copied to another scope.</summary>
        public void DuplicateLayerBindings(Guid sourceScopedId, Guid targetScopedId)
        {
            if (sourceScopedId == targetScopedId) return;
            WriteRows(_buttons.LoadAll(sourceScopedId), _axes.LoadAll(sourceScopedId), targetScopedId, overwrite: true);
            var leds = new BravoLedBindingStore();
            foreach (var led in leds.GetAllBindings(sourceScopedId).ToList())
                leds.SetBinding(targetScopedId, led);
        }

        /// <summary>
        /// The device's layer set when a profile is duplicated: the layer config found for the
        /// source profile and device, saved under the target's key, with each layer's bindings.
        /// </summary>
        public void DuplicateDeviceLayers(Guid sourceProfileId, Guid sourceScopedId, Guid targetProfileId, Guid targetScopedId, Guid rawDeviceId)
        {
            var store = new DeviceLayerStore();
            var found = store.FindConfigKey(sourceProfileId, sourceScopedId, rawDeviceId);
            if (found == null) return;
            CopyLayers(store, found.Config, DeviceLayerStore.RebuildKey(found.Kind, found.Suffix, targetProfileId, targetScopedId),
                sourceScopedId, targetScopedId);
        }

        /// <summary>The layer set kept under one scoped id, copied to another scoped id.</summary>
        public void DuplicateDeviceLayers(Guid sourceScopedId, Guid targetScopedId)
        {
            var store = new DeviceLayerStore();
            var config = store.LoadConfig(DeviceLayerStore.KeyFromScopedId(sourceScopedId));
            if (config == null || config.Layers.Count == 0) return;
            CopyLayers(store, config, DeviceLayerStore.KeyFromScopedId(targetScopedId), sourceScopedId, targetScopedId);
        }

        private void CopyLayers(DeviceLayerStore store, DeviceLayerStore.DeviceLayerConfig config, string targetKey, Guid sourceScopedId, Guid targetScopedId)
        {
            var json = JsonSerializer.Serialize(config.Layers, s_json);
            var layers = JsonSerializer.Deserialize<List<DeviceLayerStore.DeviceLayer>>(json, s_json) ?? new();
            foreach (var l in layers) l.DeviceKey = targetKey;
            store.SaveConfig(new DeviceLayerStore.DeviceLayerConfig { DeviceKey = targetKey, Enabled = config.Enabled, Layers = layers });
            // Layer ids are kept, so each layer's scoped id moves with the device's base id. The
            // default layer's bindings are the base scope, which the caller copies.
            foreach (var l in layers.Where(l => !l.IsDefault))
                DuplicateLayerBindings(DeviceLayerStore.GetLayerScopedId(sourceScopedId, l), DeviceLayerStore.GetLayerScopedId(targetScopedId, l));
        }

        private void WriteRows(IEnumerable<ButtonBindingStore.ButtonBinding> buttons, IEnumerable<AxisBindingStore.AxisBinding> axes,
            Guid target, bool overwrite)
        {
            foreach (var b in buttons.ToList())
            {
                if (!overwrite && _buttons.Load(target, b.ButtonIndex) is { Cleared: false }) continue;
                _buttons.Save(target, Clone(b));
            }
            foreach (var a in axes.ToList())
            {
                if (!overwrite && _axes.Load(target, a.SourceIndex) is { Cleared: false }) continue;
                var copy = Clone(a);
                copy.DeviceId = target;
                _axes.Save(copy);
            }
        }

        private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, s_json), s_json)!;

        // ---- Stream Deck ------------------------------------------------------------------------

        public DeviceExportData ExportStreamDeckDevice(Guid profileId, string? deviceId, string? deviceName)
        {
            var state = new StreamDeckBindingsStore().Load(profileId);
            var export = new StreamDeckExport
            {
                Buttons = state.Buttons.Where(b => b.DeviceId == deviceId).ToList(),
                Pages = state.Pages.Select(p => new StreamDeckBindingsStore.PageDefinition
                {
                    Id = p.Id, Name = p.Name, Buttons = p.Buttons.Where(b => b.DeviceId == deviceId).ToList()
                }).ToList()
            };
            return new DeviceExportData
            {
                DeviceType = DeviceType.StreamDeck,
                DeviceName = deviceName ?? deviceId ?? "Stream Deck",
                StreamDeckJson = JsonSerializer.Serialize(export, s_json)
            };
        }

        /// <summary>
        /// Puts the exported keys on the device. Pages are matched by name (missing ones are
        /// added); without merge the device's existing keys are removed first.
        /// </summary>
        public void ImportStreamDeckDevice(DeviceExportData data, Guid profileId, string? deviceId, bool merge)
        {
            var export = JsonSerializer.Deserialize<StreamDeckExport>(data.StreamDeckJson ?? "{}", s_json) ?? new();
            var store = new StreamDeckBindingsStore();
            var state = store.Load(profileId);
            var id = deviceId ?? "";

            void Put(List<StreamDeckBindingsStore.ButtonConfig> target, IEnumerable<StreamDeckBindingsStore.ButtonConfig> incoming)
            {
                if (!merge) target.RemoveAll(b => b.DeviceId == id);
                foreach (var b in incoming)
                {
                    var copy = Clone(b);
                    copy.DeviceId = id;
                    target.RemoveAll(x => x.DeviceId == id && x.ButtonIndex == copy.ButtonIndex);
                    target.Add(copy);
                }
            }

            Put(state.Buttons, export.Buttons);
            foreach (var page in export.Pages)
            {
                var mine = state.Pages.FirstOrDefault(p => string.Equals(p.Name, page.Name, StringComparison.OrdinalIgnoreCase));
                if (mine == null)
                {
                    mine = new StreamDeckBindingsStore.PageDefinition { Name = page.Name };
                    state.Pages.Add(mine);
                }
                Put(mine.Buttons, page.Buttons);
            }
            store.Save(profileId, state);
        }

        public void CopyStreamDeckDeviceFromProfile(Guid sourceProfileId, Guid targetProfileId, string? sourceDeviceId, string? targetDeviceId, bool merge)
            => ImportStreamDeckDevice(ExportStreamDeckDevice(sourceProfileId, sourceDeviceId, sourceDeviceId), targetProfileId, targetDeviceId, merge);
    }
}
