/*
 * Keeps serial encoder entries in an in-memory list and mirrors them to a JSON file under the
 * calibration root. The constructor resolves the path and loads the file once. Lookups read the
 * list; Add, Update, Remove and MarkUsed change it and then rewrite the whole file. Load and save
 * failures are logged as warnings, not thrown, so an unreadable or missing file leaves an empty
 * list.
 */
using System.IO;
using System.Text.Json;

using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services;

namespace HangarControl.Devices.SerialEncoder;

public sealed class SerialEncoderStore
{
    private const string MODULE_ID = "SerialEncoderStore";
    private static readonly ILogService? _log = App.Logger;
    private static readonly JsonSerializerOptions s_opts = new() { WriteIndented = true };

    private readonly string _path;
    private StoreRoot _root = new();

    public SerialEncoderStore()
    {
        var dir = StoragePaths.CalibrationRootPath();
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "serial_encoders.json");
        TryLoad();
    }

    public IReadOnlyList<SerialEncoderEntry> GetAll()
        => _root.Devices.AsReadOnly();

    public SerialEncoderEntry? GetById(string id)
        => _root.Devices.FirstOrDefault(d =>
            d.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public SerialEncoderEntry? GetByComPort(string comPort)
        => _root.Devices.FirstOrDefault(d =>
            d.ComPort.Equals(comPort, StringComparison.OrdinalIgnoreCase));

    public void Add(SerialEncoderEntry entry)
    {
        if (string.IsNullOrEmpty(entry.Id))
            entry.Id = $"serial_encoder_{Guid.NewGuid():N}"[..24];
        // Created is reset on every Add, overwriting any value the caller set.
        entry.Created = DateTime.UtcNow;
        entry.LastUsed = DateTime.UtcNow;

        // Remove existing entry with same COM port
        _root.Devices.RemoveAll(d =>
            d.ComPort.Equals(entry.ComPort, StringComparison.OrdinalIgnoreCase));
        // Only the COM port is compared before adding, so there is at most one entry per port,
        // ignoring case.
        _root.Devices.Add(entry);
        Save();
        _log?.LogVerbose(MODULE_ID, "SES-001", $"Added serial encoder: {entry.Name} on {entry.ComPort}");
    }

    public void Update(SerialEncoderEntry entry)
    {
        // Id matching here is case-sensitive, unlike GetById. An unknown Id changes nothing and
        // skips the save.
        var idx = _root.Devices.FindIndex(d => d.Id == entry.Id);
        if (idx >= 0)
        {
            entry.LastUsed = DateTime.UtcNow;
            // The caller's instance replaces the stored one, so Created survives only if the
            // caller carried it over.
            _root.Devices[idx] = entry;
            Save();
            _log?.LogVerbose(MODULE_ID, "SES-002", $"Updated serial encoder: {entry.Name}");
        }
    }

    public void Remove(string id)
    {
        if (_root.Devices.RemoveAll(d => d.Id == id) > 0)
        {
            Save();
            _log?.LogVerbose(MODULE_ID, "SES-003", $"Removed serial encoder: {id}");
        }
    }

    public void MarkUsed(string id)
    {
        var entry = GetById(id);
        // GetById returns the list's own object, so setting LastUsed here updates the stored entry
        // before saving.
        if (entry != null) { entry.LastUsed = DateTime.UtcNow; Save(); }
    }

    private void TryLoad()
    {
        try
        {
            if (File.Exists(_path))
            {
                var json = File.ReadAllText(_path);
                // A JSON literal null deserializes to null, which is replaced by an empty root.
                _root = JsonSerializer.Deserialize<StoreRoot>(json) ?? new();
                _log?.LogVerbose(MODULE_ID, "SES-010",
                    $"Loaded {_root.Devices.Count} serial encoder(s)");
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "SES-011", "Failed to load serial encoder store", ex);
            _root = new();
        }
    }

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_root, s_opts);
            // The file is written to a temp file first and then swapped in. File.Replace throws
            // FileNotFoundException when the target does not exist yet, as on the first save, and
            // Move handles that case.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, json);
            try { File.Replace(tmp, _path, null); }
            catch (FileNotFoundException) { File.Move(tmp, _path); }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "SES-012", "Failed to save serial encoder store", ex);
        }
    }

    // ── Models ───────────────────────────────────────────────────────────────

    public sealed class SerialEncoderEntry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string ComPort { get; set; } = "";
        /// <summary>
        /// When the JSON omits a property, the deserializer leaves this initializer's value in
        /// place.
        /// </summary>
        public int BaudRate { get; set; } = 115200;
        public LearnedPatterns Patterns { get; set; } = new();
        public DateTime Created { get; set; }
        public DateTime LastUsed { get; set; }
    }

    public sealed class LearnedPatterns
    {
        public string InnerCW { get; set; } = "";
        public string InnerCCW { get; set; } = "";
        public string OuterCW { get; set; } = "";
        public string OuterCCW { get; set; } = "";
        public string Button { get; set; } = "";
    }

    private sealed class StoreRoot
    {
        public List<SerialEncoderEntry> Devices { get; set; } = [];
    }
}
