/*
 * Keeps user presets in a JSON file under the roaming application data folder, wrapped in a Root
 * object whose list is read whole and rewritten whole on every change. Save and delete both reload
 * the file, edit the list by case-insensitive name, and pass it to WriteRoot, which writes a temp
 * file and swaps it in. Built-ins are never written to disk. Single presets can also be exported
 * or imported as one bare profile object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Persists user-created reverse thrust presets in reverse_thrust_presets.json.
    /// </summary>
    public sealed class ReverseThrustPresetStore
    {
        private readonly string _path;

        private static readonly JsonSerializerOptions s_json = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Gives the store file the shape {"Presets": [...]}, unlike exported files, which hold one
        /// bare profile.
        /// </summary>
        private sealed class Root
        {
            public List<ReverseThrustProfile> Presets { get; set; } = new();
        }

        public ReverseThrustPresetStore()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
            // Created up front so the later temp-file write has a folder to go into.
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "reverse_thrust_presets.json");
        }

        /// <summary>Returns only user-saved presets (not built-ins).</summary>
        public List<ReverseThrustProfile> LoadUserPresets()
        {
            try
            {
                if (!File.Exists(_path)) return new();
                var json = File.ReadAllText(_path);
                var root = JsonSerializer.Deserialize<Root>(json, s_json);
                // A missing file, a literal null document or a missing Presets list all give an
                // empty list, and any read or parse error is swallowed the same way.
                return root?.Presets ?? new();
            }
            catch
            {
                return new();
            }
        }

        private List<ReverseThrustProfile> ReadPresetsForWrite()
        {
            if (!File.Exists(_path)) return new();
            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<Root>(json, s_json)?.Presets ?? new();
        }

        /// <summary>Returns built-ins + user presets combined.</summary>
        public List<ReverseThrustProfile> LoadAllPresets()
        {
            var result = new List<ReverseThrustProfile>();
            result.AddRange(ReverseThrustPresets.GetAll());
            result.AddRange(LoadUserPresets());
            return result;
        }

        /// <summary>Save or overwrite a user preset by name.</summary>
        public void SaveUserPreset(ReverseThrustProfile profile)
        {
            var presets = ReadPresetsForWrite();
            // Replaces by name, ignoring case, so saving "my preset" over "My Preset" leaves one
            // entry, now at the end. If the file cannot be read, the error reaches the caller and
            // nothing is written.
            presets.RemoveAll(p => p.PresetName.Equals(profile.PresetName, StringComparison.OrdinalIgnoreCase));
            presets.Add(profile);
            WriteRoot(new Root { Presets = presets });
        }

        /// <summary>Delete a user preset by name.</summary>
        public void DeleteUserPreset(string presetName)
        {
            var presets = ReadPresetsForWrite();
            presets.RemoveAll(p => p.PresetName.Equals(presetName, StringComparison.OrdinalIgnoreCase));
            WriteRoot(new Root { Presets = presets });
        }

        public bool IsBuiltIn(string presetName) =>
            ReverseThrustPresets.GetAll().Any(p => p.PresetName.Equals(presetName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Export a preset to an arbitrary file path.</summary>
        public static void ExportToFile(ReverseThrustProfile profile, string filePath)
        {
            // Uses the same indented options as the store file; errors here are not caught and
            // reach the caller.
            var json = JsonSerializer.Serialize(profile, s_json);
            File.WriteAllText(filePath, json);
        }

        /// <summary>Import a preset from an arbitrary file path. Returns null on failure.</summary>
        public static ReverseThrustProfile? ImportFromFile(string filePath)
        {
            try
            {
                var json = File.ReadAllText(filePath);
                return JsonSerializer.Deserialize<ReverseThrustProfile>(json, s_json);
            }
            catch
            {
                // Any failure, such as a missing file or invalid JSON, gives null instead of an
                // exception.
                return null;
            }
        }

        private void WriteRoot(Root root)
        {
            try
            {
                var json = JsonSerializer.Serialize(root, s_json);
                var tmp = _path + ".tmp";
                // Writing to a temp file first means a failure during serialization or writing
                // leaves the existing preset file unchanged.
                File.WriteAllText(tmp, json);
                // File.Replace needs an existing target, so the first save moves the temp file
                // into place instead.
                if (File.Exists(_path))
                    File.Replace(tmp, _path, null);
                else
                    File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                // Failures are traced and rethrown, so save and delete report when nothing was
                // written.
                HcLog.Trace(nameof(ReverseThrustPresetStore), $"[ReverseThrustPresetStore] Write failed: {ex.Message}");
                throw;
            }
        }
    }
}
