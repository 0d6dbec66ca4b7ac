/*
 * Keeps a set of device GUIDs as a JSON array in the HangarControl folder under the user's
 * application data. Loading turns a missing, unreadable or malformed file into an empty set, and
 * saving replaces the file through a temporary copy.
 */
namespace HangarControl.Services
{
    using System;
    using System.Text.Json;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;

    public sealed class CalibrationVisibilityStore
    {
        private readonly string _path;
        private static readonly JsonSerializerOptions s_opts = new() { WriteIndented = true };


        public CalibrationVisibilityStore()
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
            System.IO.Directory.CreateDirectory(dir);
            _path = System.IO.Path.Combine(dir, "calibration_hidden.json");
        }

        public HashSet<Guid> LoadHiddenDeviceIds()
        {
            try
            {
                if (!File.Exists(_path)) return new HashSet<Guid>();
                var json = File.ReadAllText(_path);
                // A JSON null deserializes to null, which also becomes an empty set.
                var ids = JsonSerializer.Deserialize<Guid[]>(json) ?? Array.Empty<Guid>();
                return new HashSet<Guid>(ids);
            }
            catch { return new HashSet<Guid>(); }
        }

        static void SafeWriteAllText(string path, string contents)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, contents);
            // When the target doesn't exist yet, Replace throws FileNotFoundException and the
            // temporary file is moved into place instead.
            try { File.Replace(tmp, path, null); }
            catch (FileNotFoundException) { File.Move(tmp, path); }
        }

        public void SaveHiddenDeviceIds(IEnumerable<Guid> ids)
        {
            // Any failure is swallowed, so callers never learn that a save failed.
            try
            {
                // Duplicates are dropped and the ids sorted, so [b, a, b] is written as [a, b];
                // null writes [].
                var json = JsonSerializer.Serialize(ids?.Distinct().OrderBy(g => g).ToList() ?? [], s_opts);
                SafeWriteAllText(_path, json);
            }
            catch { }
        }
    }
}
