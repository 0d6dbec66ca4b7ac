using System.IO;
using System.Text.Json;

namespace HangarControl.Services;

public sealed class CalibrationStore
{
    private static readonly JsonSerializerOptions s_opts = new() { WriteIndented = true };
    private readonly string _path;
    private Root _root = new();
    private bool _loadFailed;

    public CalibrationStore()
    {
        var dir = StoragePaths.CalibrationRootPath();
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "calibrations.json");
        TryLoad();
    }

    // Load calibrations for a given device INSTANCE (by GUID only)
    public IReadOnlyList<AxisCal> Load(Guid instanceId)
        => _root.PerInstance.TryGetValue(instanceId.ToString("D"), out var list) ? list : [];

    public void Save(Guid instanceId, IEnumerable<AxisCal> axes)
    {
        // Null axes stores an empty list for the device rather than removing its entry.
        var list = axes?.ToList() ?? [];
        _root.PerInstance[instanceId.ToString("D")] = list;
        Save();
    }

    // Remove all calibrations for a profile by selecting all instance ids assigned to that profile
    public void RemoveForProfile(Guid profileId)
    {
        try
        {
            // Get all devices that currently belong to the profile
            var ds = new DeviceStore();
            var devices = ds.Load(profileId);

            bool changed = false;
            // Only devices still assigned to the profile are cleared. The file is rewritten only
            // if at least one entry was removed.
            foreach (var d in devices)
            {
                var key = d.Id.ToString("D");
                if (_root.PerInstance.Remove(key))
                    changed = true;
            }

            if (changed)
                Save();
        }
        catch (Exception ex) { Diagnostics.Services.HcLog.Trace("CalibrationStore", $"[CalibrationStore] Failed to save calibration: {ex.Message}"); }
    }

    private void TryLoad()
    {
        // A malformed file leaves the store empty, and the next save overwrites that file. A
        // file that can't be read leaves it empty too, but saves are then refused so they don't
        // wipe it.
        try
        {
            if (File.Exists(_path))
            {
                // read the entire file and deserialize
                var json = File.ReadAllText(_path);
                _root = JsonSerializer.Deserialize<Root>(json) ?? new Root();
                // System.Text.Json assigns PerInstance through its setter with a case-sensitive
                // dictionary, so rebuild it with OrdinalIgnoreCase. A null PerInstance in the file
                // becomes empty.
                _root.PerInstance = new Dictionary<string, List<AxisCal>>(_root.PerInstance ?? [], StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (JsonException) { _root = new Root(); }
        catch { _root = new Root(); _loadFailed = true; }
    }

    private void Save()
    {
        try
        {
            if (_loadFailed) throw new IOException("calibrations.json could not be read, so it was not written over.");
            var json = JsonSerializer.Serialize(_root, s_opts);
            SafeWriteAllText(_path, json);
        }
        catch (Exception ex)
        {
            Diagnostics.Services.HcLog.Trace("CalibrationStore", $"[CalibrationStore] Failed to save calibration: {ex.Message}");
            throw;
        }
    }

    private static void SafeWriteAllText(string path, string contents)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, contents);
        // File.Replace throws FileNotFoundException when the target does not exist yet, as on the
        // first save, so the temp file is moved into place instead.
        try { File.Replace(tmp, path, null); }
        catch (FileNotFoundException) { File.Move(tmp, path); }
    }

    private sealed class Root
    {
        public Dictionary<string, List<AxisCal>> PerInstance { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed record AxisCal(int SourceIndex, int Min, int Max, bool Invert, int CapturedMax = 0);
}
