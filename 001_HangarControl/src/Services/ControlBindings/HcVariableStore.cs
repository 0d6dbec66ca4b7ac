using System.IO;
using System.Text.Json;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Stores variable definitions as a single JSON file in the user's application data folder.
    /// </summary>
    public class HcVariableStore
    {
        private readonly string _path;
        private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };
        private bool _readFailed;

        public HcVariableStore()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "hcvariables.json");
        }

        private Root ReadRoot()
        {
            _readFailed = false;
            try
            {
                // A missing or malformed file is treated as having no variables. A file that
                // can't be read is marked, so Save and Delete don't write over it.
                if (!File.Exists(_path)) return new Root();
                return JsonSerializer.Deserialize<Root>(File.ReadAllText(_path), s_json)
                    ?? new Root();
            }
            catch (JsonException) { return new Root(); }
            catch { _readFailed = true; return new Root(); }
        }

        private void WriteRoot(Root root)
        {
            try
            {
                var json = JsonSerializer.Serialize(root, s_json);
                // Writing to a temp file and then swapping it in means the settings file is never
                // left half-written.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, json);
                // File.Replace needs an existing destination, so the first save moves the temp
                // file into place instead.
                if (File.Exists(_path))
                    File.Replace(tmp, _path, null);
                else
                    File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                HcLog.Trace("HcVariableStore", $"[HcVariableStore] Write failed: {ex.Message}");
            }
        }

        public class HcVariableDefinition
        {
            public string Name { get; set; } = "";
            public double DefaultValue { get; set; }
            public double? MinValue { get; set; }
            public double? MaxValue { get; set; }
            public bool WrapAround { get; set; }  // wrap on overflow instead of clamping
            /// <summary>
            /// Source:
            /// - Empty / "Custom" = runtime value only.
            /// - Plain name (B:Name / Name) = SimSource (SimConnect sim vars / LVars / A:).
            /// - "DCS:29" / "DCS:167" / "DCS:LightsPwrOnOff" / "DCS:CockpitLightingMode" =
            ///   DcsSource (DCS arguments / named exports).
            /// </summary>
            public string? SourceExpression { get; set; } // null/empty = Custom, anything = Follow
            /// <summary>Null/"number" = plain number. "hhmmss" = HH:MM:SS, "hhmmz" = HHMMZ, "hhmm" = HH:MM, "hmm" = H:MM, "mmss" = MM:SS.</summary>
            public string? DisplayFormat { get; set; }
            /// <summary>Milliseconds between re-evaluations when following. Defaults to 250ms.</summary>
            public int UpdateIntervalMs { get; set; } = 250;
            /// <summary>Optional labels shown instead of the number.</summary>
            public List<HcEnumEntry>? EnumEntries { get; set; } // null/empty = plain number mode
            /// <summary>Show a status popup with the value whenever it changes through Set, Increment or Decrement.</summary>
            public bool ShowPopup { get; set; }
        }

        public class HcEnumEntry
        {
            /// <summary>Display text shown instead of the number (e.g. "Take Off", "Strobe On").</summary>
            public string Label { get; set; } = "";
            /// <summary>Numeric value stored in the variable.</summary>
            public double Value { get; set; }

            public override string ToString() => $"{Label} = {Value}";
        }

        private class Root
        {
            public List<HcVariableDefinition> Variables { get; set; } = new();
        }

        /// <summary>
        /// Callers get a new list, not the deserialized one.
        /// </summary>
        public List<HcVariableDefinition> LoadAll()
            => new(ReadRoot().Variables);

        public void Save(HcVariableDefinition variable)
        {
            var root = ReadRoot();
            if (_readFailed) { HcLog.Trace("HcVariableStore", "[HcVariableStore] Read failed, save skipped"); return; }
            // Matching is case-insensitive, so saving replaces any same-named entry and moves it
            // to the end.
            root.Variables.RemoveAll(v => v.Name.Equals(variable.Name, StringComparison.OrdinalIgnoreCase));
            root.Variables.Add(variable);
            WriteRoot(root);
        }

        public void Delete(string name)
        {
            var root = ReadRoot();
            if (_readFailed) { HcLog.Trace("HcVariableStore", "[HcVariableStore] Read failed, delete skipped"); return; }
            root.Variables.RemoveAll(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            WriteRoot(root);
        }
    }
}
