/*
 * Keeps each profile's Logitech switch panel settings in one indented, camelCase JSON file in the
 * profile folder: which panels are enabled or disabled, the switch bindings and the LED bindings.
 * Every public operation reads the file again through Load and writes the whole state back through
 * Save, and nothing is held in memory between calls. Reads that must consider parent profiles go
 * through PanelInheritance. Lookups load each profile in the order Chain yields and return the
 * first hit. Whole-device views are merged by MergeNearestFirst, and enablement is judged from
 * each profile's own lists. Load also rewrites old device ids and copes with missing or broken
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.LogitechSwitchPanel
{
    // Per-profile, per-panel switch state storage for the Logitech Pro Flight Switch Panel.
    // The list of enabled/disabled panels is profile-scoped; each panel has its own binding.
    public sealed class LogitechSwitchPanelBindingsStore
    {
        private const string LogSource = "LogitechSwitchPanelBindingsStore";
        /// <summary>
        /// Ids made of this prefix plus an integer, such as "logitech:switchpanel:0", are the
        /// current numbered form. Any other text after the prefix marks an old path-based id.
        /// </summary>
        private const string DeviceIdPrefix = "logitech:switchpanel:";
        /// <summary>
        /// Every old path-based id is rewritten to this single id, so bindings from several old ids
        /// end up under one device.
        /// </summary>
        private const string DefaultDeviceId = "logitech:switchpanel:0";

        /// <summary>
        /// The same options are used for reading and writing, so the camelCase property names
        /// written by Save are the names Load matches.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private static string ProfileDir(Guid profileId) => StoragePaths.GetProfileFolder(profileId);
        private static string FilePath(Guid profileId) => Path.Combine(ProfileDir(profileId), "logitech_switch_panel.json");

        /// <summary>
        /// The whole content of one profile's file. States returned by Load always have non-null
        /// SwitchBindings and LedBindings, and the accessors below use them without null checks.
        /// </summary>
        public class State
        {
            // Panels the user has EXPLICITLY enabled for this profile (empty by default)
            public List<string> EnabledDevices { get; set; } = new();

            // Panels the user has EXPLICITLY disabled while an ancestor profile enables them;
            // never serialized when null.
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public List<string>? DisabledDevices { get; set; }

            // Per-switch bindings keyed by device_id|switch_name
            public Dictionary<string, SwitchBinding>? SwitchBindings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

            // Per-LED sim variable bindings keyed by device_id|LED|led_name
            public Dictionary<string, LedBinding>? LedBindings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

            // Set when Load could not read the file; such a state is never written back.
            [JsonIgnore]
            internal bool ReadFailed { get; set; }
        }

        /// <summary>
        /// ActionType decides which field holds the action, as GetEffectiveAction shows. Any value
        /// outside 0 to 7 yields no action.
        /// </summary>
        public class SwitchBinding
        {
            // Action type: 0 = Keyboard, 1-4 = sim event, 5-7 = local variable
            public int ActionType { get; set; }

            // Keyboard: chord string ("Ctrl+Shift+G")
            public string? KeyboardChord { get; set; }

            // Event: name and optional SimData
            public string? EventName { get; set; }
            public bool KeyboardHold { get; set; }
            public double? SimData { get; set; }

            // Local variable name (for ActionType 5, 6 and 7)
            public string? FlagName { get; set; }

            // Optional action sequence (steps + waits)
            public List<HangarControl.Services.ControlBindings.ButtonBindingStore.SequenceStep>? Sequence { get; set; }
            // Action steps that go inside the sequence
            public List<HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec>? StepActions { get; set; }
            public bool SingleActionCarrier { get; set; }
            // Conditional operations
            public List<HangarControl.Views.ControlBindings.ConditionalOperationVm>? Conditionals { get; set; }
            // Whole-binding enable gate
            public HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec? Gate { get; set; }

            // Helper to get the effective action (keyboard chord, event name or variable name)
            public string? GetEffectiveAction() => ActionType switch
            {
                0 => KeyboardChord,
                1 or 2 or 3 or 4 => EventName,
                5 or 6 or 7 => FlagName,
                _ => null
            };

            /// <summary>
            /// A null list and an empty list both count as no sequence, and the same holds for the
            /// two properties below.
            /// </summary>
            public bool HasSequence => Sequence != null && Sequence.Count > 0;

            public bool HasStepActions => StepActions != null && StepActions.Count > 0;

            public bool HasConditionals => Conditionals != null && Conditionals.Count > 0;
        }

        public class LedBinding
        {
            public string? SimVarName { get; set; }
            public string? SimVarUnit { get; set; }
            public bool InvertLogic { get; set; }
            /// <summary>
            /// The deserializer starts from a new object, so these defaults apply whenever the JSON
            /// leaves a threshold out.
            /// </summary>
            public double GreenThreshold { get; set; } = 1d;
            public double RedThreshold { get; set; } = 0.5;
        }

        public State Load(Guid profileId)
        {
            // Load never throws. If the file is missing, holds JSON null, or fails to read or
            // parse, it returns a new empty state. An unparsable file is set aside and replaced by
            // the next save. After a read error the state is marked so Save will not write it over
            // the existing file.
            try
            {
                var path = FilePath(profileId);
                if (!File.Exists(path))
                    return CreateDefaultState();

                // A file whose content is the JSON literal null deserializes to null and is
                // treated like a missing file.
                var state = JsonSerializer.Deserialize<State>(File.ReadAllBytes(path), Json);
                if (state == null)
                    return CreateDefaultState();

                // The deserialized dictionaries compare keys case-sensitively, so both are rebuilt
                // with OrdinalIgnoreCase. If a file holds two keys that differ only in case, this
                // copy throws ArgumentException, which lands in the non-JSON branch below and
                // marks the state ReadFailed.
                state.SwitchBindings = new Dictionary<string, SwitchBinding>(
                    state.SwitchBindings ?? new Dictionary<string, SwitchBinding>(), StringComparer.OrdinalIgnoreCase);
                state.LedBindings = new Dictionary<string, LedBinding>(
                    state.LedBindings ?? new Dictionary<string, LedBinding>(), StringComparer.OrdinalIgnoreCase);

                // The migrated ids are written back at once, so later loads find the numbered form
                // and skip this step. If that write fails, the migrated state is still returned.
                if (MigrateOldDeviceIds(state))
                    try { Save(profileId, state); } catch { }

                return state;
            }
            catch (Exception ex)
            {
                // A parse failure copies the bad file to ".corrupt.bak", replacing any earlier
                // backup, and returns a plain state that Save may write. Any other error, such as
                // an I/O or access error, returns a state flagged ReadFailed.
                if (ex is JsonException)
                {
                    try { File.Copy(FilePath(profileId), FilePath(profileId) + ".corrupt.bak", true); } catch { }
                    return CreateDefaultState();
                }
                var failed = CreateDefaultState();
                failed.ReadFailed = true;
                return failed;
            }
        }

        // Replaces old path-based device ids with the numbered default id.
        private static bool MigrateOldDeviceIds(State state)
        {
            // Migration runs in two passes: first the enabled device list, then the switch binding
            // keys. LED binding keys are not touched.
            bool changed = false;

            for (int i = 0; i < state.EnabledDevices.Count; i++)
            {
                var oldId = state.EnabledDevices[i];
                if (IsOldPathBasedId(oldId))
                {
                    state.EnabledDevices[i] = DefaultDeviceId;
                    changed = true;
                    HcLog.Trace(LogSource, $"[LSP-Migration] EnabledDevices: '{oldId}' -> '{DefaultDeviceId}'");
                }
            }

            if (changed)
            {
                // Rewriting can create duplicates. For example, the old ids X and Y both become
                // "logitech:switchpanel:0", so only the first copy is kept, in its original order.
                var distinct = state.EnabledDevices.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                state.EnabledDevices.Clear();
                state.EnabledDevices.AddRange(distinct);
            }

            // The matching keys are copied into a list first, because the loop below adds keys to
            // the dictionary and removes them.
            var oldKeys = state.SwitchBindings.Keys
                .Where(k => IsOldPathBasedId(k.Split('|').FirstOrDefault() ?? ""))
                .ToList();

            foreach (var oldKey in oldKeys)
            {
                var parts = oldKey.Split('|');
                if (parts.Length >= 1 && IsOldPathBasedId(parts[0]))
                {
                    parts[0] = DefaultDeviceId;
                    var newKey = string.Join("|", parts);
                    // When the new key already exists, for example "logitech:switchpanel:0|Gear"
                    // next to an old "X|Gear", the existing binding wins. The old binding is
                    // discarded either way.
                    if (!state.SwitchBindings.ContainsKey(newKey))
                    {
                        state.SwitchBindings[newKey] = state.SwitchBindings[oldKey];
                        HcLog.Trace(LogSource, $"[LSP-Migration] SwitchBindings: '{oldKey}' -> '{newKey}'");
                    }
                    state.SwitchBindings.Remove(oldKey);
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// For example, "logitech:switchpanel:3" returns false, "logitech:switchpanel:abc" and
        /// "logitech:switchpanel:" return true, and an id without the prefix returns false.
        /// </summary>
        private static bool IsOldPathBasedId(string deviceId)
        {
            if (!deviceId.StartsWith(DeviceIdPrefix, StringComparison.OrdinalIgnoreCase))
                return false;

            return !int.TryParse(deviceId.Substring(DeviceIdPrefix.Length), out _);
        }

        private static State CreateDefaultState() => new State();

        public void Save(Guid profileId, State state)
        {
            try
            {
                // The check throws inside the try block, so the refusal is logged and rethrown
                // like any other save error, and the unreadable file keeps its content.
                if (state.ReadFailed)
                    throw new IOException("The existing bindings file could not be read, so it was left unchanged.");
                Directory.CreateDirectory(ProfileDir(profileId));
                var path = FilePath(profileId);
                // The whole state is written in one go. ReadFailed is never written, and
                // DisabledDevices is left out while it is null.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
                File.WriteAllBytes(path, bytes);
            }
            catch (Exception ex)
            {
                HcLog.Trace(LogSource, $"[LogitechSwitchPanelBindingsStore] Failed to save state: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Callback given to PanelInheritance so it can read any profile's own enabled and disabled
        /// lists. Each call loads that profile's file again.
        /// </summary>
        private (IEnumerable<string>, IEnumerable<string>?) OwnEnableLists(Guid profileId)
        {
            var state = Load(profileId);
            return (state.EnabledDevices, state.DisabledDevices);
        }

        public bool IsDeviceEnabled(Guid profileId, string deviceId)
        {
            return PanelInheritance.IsEnabled(profileId, deviceId, OwnEnableLists);
        }

        public void EnableDevice(Guid profileId, string deviceId)
        {
            var state = Load(profileId);
            bool changed = false;

            // The comparison ignores case, so an id already present with different casing is not
            // added a second time.
            if (!state.EnabledDevices.Any(d => string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase)))
            {
                state.EnabledDevices.Add(deviceId);
                changed = true;
            }

            // An explicit disable is undone here. A list that becomes empty is set back to null so
            // the property is no longer written.
            if (state.DisabledDevices != null &&
                state.DisabledDevices.RemoveAll(d => string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                if (state.DisabledDevices.Count == 0)
                    state.DisabledDevices = null;
                changed = true;
            }

            // The file is written only when one of the lists actually changed.
            if (changed)
                Save(profileId, state);
        }

        public void DisableDevice(Guid profileId, string deviceId)
        {
            var state = Load(profileId);
            // The profile's own enable is always removed. An explicit disable entry is added only
            // when an ancestor enables the panel, because without an ancestor, not being listed
            // already means disabled. The file is always saved.
            state.EnabledDevices.RemoveAll(d => string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase));

            if (PanelInheritance.AncestorEnables(profileId, deviceId, OwnEnableLists))
            {
                state.DisabledDevices ??= new List<string>();
                if (!state.DisabledDevices.Any(d => string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase)))
                    state.DisabledDevices.Add(deviceId);
            }

            Save(profileId, state);
        }

        /// <summary>
        /// Produces keys such as "logitech:switchpanel:0|Gear".
        /// </summary>
        private static string MakeSwitchKey(string deviceId, string switchName) => deviceId + "|" + switchName;

        public SwitchBinding? GetSwitchBinding(Guid profileId, string deviceId, string switchName)
        {
            var key = MakeSwitchKey(deviceId, switchName);
            // Each profile in the chain is loaded from disk in turn. The first profile that holds
            // the key supplies the binding, and any later profiles are not read.
            foreach (var id in PanelInheritance.Chain(profileId))
            {
                if (Load(id).SwitchBindings.TryGetValue(key, out var binding))
                    return binding;
            }
            return null;
        }

        public void SetSwitchBinding(Guid profileId, string deviceId, string switchName, SwitchBinding binding)
        {
            var state = Load(profileId);
            var key = MakeSwitchKey(deviceId, switchName);
            // Writes only to this profile's file and replaces any binding already stored under the
            // key.
            state.SwitchBindings[key] = binding;
            Save(profileId, state);
        }

        public void ClearSwitchBinding(Guid profileId, string deviceId, string switchName)
        {
            var state = Load(profileId);
            var key = MakeSwitchKey(deviceId, switchName);
            // Removes only this profile's own entry. A binding under the same key in a later
            // profile of the chain can still be returned by GetSwitchBinding afterwards.
            state.SwitchBindings.Remove(key);
            Save(profileId, state);
        }

        public Dictionary<string, SwitchBinding> GetAllSwitchBindings(Guid profileId, string deviceId)
        {
            // Each profile's own bindings, keyed by switch name, are merged by PanelInheritance.
            return PanelInheritance.MergeNearestFirst<SwitchBinding>(profileId, id => GetOwnSwitchBindings(id, deviceId), null);
        }

        public Dictionary<string, SwitchBinding> GetOwnSwitchBindings(Guid profileId, string deviceId)
        {
            var state = Load(profileId);
            // The prefix ends with "|", so device "…:1" does not match keys of device "…:10".
            var prefix = deviceId + "|";
            var result = new Dictionary<string, SwitchBinding>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in state.SwitchBindings)
            {
                if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The switch name is everything after the prefix, including any further "|"
                    // characters.
                    var switchName = kv.Key.Substring(prefix.Length);
                    result[switchName] = kv.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Produces keys such as "logitech:switchpanel:0|LED|Gear". They are kept in LedBindings,
        /// apart from the switch keys.
        /// </summary>
        private static string MakeLedKey(string deviceId, string ledName) => deviceId + "|LED|" + ledName;

        public LedBinding? GetLedBinding(Guid profileId, string deviceId, string ledName)
        {
            var key = MakeLedKey(deviceId, ledName);
            foreach (var id in PanelInheritance.Chain(profileId))
            {
                if (Load(id).LedBindings.TryGetValue(key, out var binding))
                    return binding;
            }
            return null;
        }

        public void SetLedBinding(Guid profileId, string deviceId, string ledName, LedBinding binding)
        {
            var state = Load(profileId);
            var key = MakeLedKey(deviceId, ledName);
            state.LedBindings[key] = binding;
            Save(profileId, state);
        }

        public Dictionary<string, LedBinding> GetAllLedBindings(Guid profileId, string deviceId)
        {
            return PanelInheritance.MergeNearestFirst<LedBinding>(profileId, id => GetOwnLedBindings(id, deviceId), null);
        }

        private Dictionary<string, LedBinding> GetOwnLedBindings(Guid profileId, string deviceId)
        {
            var state = Load(profileId);
            // The prefix includes the LED segment, so the names returned are bare LED names that
            // can be merged across profiles.
            var prefix = deviceId + "|LED|";
            var result = new Dictionary<string, LedBinding>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in state.LedBindings)
            {
                if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    var ledName = kv.Key.Substring(prefix.Length);
                    result[ledName] = kv.Value;
                }
            }
            return result;
        }
    }
}
