/*
 * Keeps a list of confirmed Knobster devices in memory and mirrors it to knobster_devices.json
 * under the calibration root. The constructor loads the file once. After that, each lookup hit,
 * add or removal rewrites the whole file through a temp file that is swapped into place. Entries
 * are matched by VID/PID, with product name as the fallback for lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;
using HangarControl.Services;

namespace HangarControl.Devices.Knobster;

/// <summary>
/// Persists confirmed Knobster device fingerprints to JSON in the calibration folder.
/// </summary>
public sealed class KnobsterDeviceStore
{
    private static readonly ILogService? _log = App.Logger;

    private const string MODULE_ID = "KnobsterStore";
    private readonly string _path;
    /// <summary>
    /// Starts empty, so a missing or unreadable file leaves an empty list.
    /// </summary>
    private StoreRoot _root = new();
    /// <summary>
    /// Only Save uses these options. Loading uses the defaults, so JSON property names must match
    /// case exactly.
    /// </summary>
    private static readonly JsonSerializerOptions s_opts = new() { WriteIndented = true };
    
    public KnobsterDeviceStore()
    {
        string dir = StoragePaths.CalibrationRootPath();
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        _path = System.IO.Path.Combine(dir, "knobster_devices.json");
        TryLoad();
    }
    
    /// <summary>Find a persisted device by VID/PID fingerprint.</summary>
    public KnobsterDeviceEntry? GetByFingerprint(int vendorId, int productId, string productName)
    {
        // An exact VID/PID match comes first, and the first entry in list order wins. Every hit
        // updates LastSeen and rewrites the file.
        var device = _root.Devices.FirstOrDefault(d => d.VendorId == vendorId && d.ProductId == productId);
        if (device != null)
        {
            device.LastSeen = DateTime.UtcNow;
            Save();
            return device;
        }
        
        // Try by name string match
        var byName = _root.Devices.FirstOrDefault(d =>
            d.ProductName.Equals(productName, StringComparison.OrdinalIgnoreCase));
        // The name fallback is case-insensitive. It lets callers that pass VID/PID 0 still find an
        // entry.
        if (byName != null)
        {
            byName.LastSeen = DateTime.UtcNow;
            Save();
            return byName;
        }
        
        return null;
    }
    
    /// <summary>Add a confirmed Knobster device.</summary>
    public void AddConfirmed(KnobsterDetectionService.DetectionResult result)
    {
        // Results that are not Knobsters are ignored and nothing is saved.
        if (!result.IsKnobster) return;
        
        // Check for duplicate
        var existing = _root.Devices.FirstOrDefault(d =>
            d.VendorId == result.VendorId && d.ProductId == result.ProductId);
        
        if (existing != null)
        {
            existing.LastSeen = DateTime.UtcNow;
            // Confidence only rises: a stored 70 with a new 100 becomes 100, and a new 70 never
            // lowers a stored 100. The stored names are kept.
            existing.ConfidenceScore = Math.Max(existing.ConfidenceScore, result.ConfidenceScore);
            // An empty fingerprint, such as one from a VID/PID table match, never overwrites a
            // stored one.
            if (!string.IsNullOrEmpty(result.FingerprintSignature))
                existing.FingerprintSignature = result.FingerprintSignature;
        }
        else
        {
            // DeviceId is four-digit hex VID:PID; for example, 0x16D0 and 0x0E8A give "16D0:0E8A".
            var entry = new KnobsterDeviceEntry
            {
                DeviceId = $"{result.VendorId:X4}:{result.ProductId:X4}",
                VendorId = result.VendorId,
                ProductId = result.ProductId,
                Manufacturer = result.Manufacturer,
                ProductName = result.ProductName,
                FingerprintSignature = result.FingerprintSignature,
                DetectionSource = result.Source.ToString(),
                ConfidenceScore = result.ConfidenceScore,
                FirstSeen = DateTime.UtcNow,
                LastSeen = DateTime.UtcNow
            };
            _root.Devices.Add(entry);
            _log?.LogVerbose(MODULE_ID, "KST-001", $"Added confirmed Knobster: {entry.ProductName} ({entry.DeviceId})");
        }
        
        Save();
    }
    
    /// <summary>All persisted Knobster devices.</summary>
    public IReadOnlyList<KnobsterDeviceEntry> GetAll() => _root.Devices.AsReadOnly();
    
    /// <summary>Remove a stored Knobster entry.</summary>
    public void Remove(int vendorId, int productId)
    {
        // Removes every entry with this VID/PID, and saves only when at least one was removed.
        if (_root.Devices.RemoveAll(d => d.VendorId == vendorId && d.ProductId == productId) > 0)
        {
            _log?.LogVerbose(MODULE_ID, "KST-002", $"Removed Knobster: {vendorId:X4}:{productId:X4}");
            Save();
        }
    }
    
    private void TryLoad()
    {
        try
        {
            // Without a file the list stays empty and nothing is written until the first change.
            if (File.Exists(_path))
            {
                string json = File.ReadAllText(_path);
                // A JSON literal null deserializes to null and is replaced with an empty root.
                // Malformed JSON throws and is caught below.
                _root = JsonSerializer.Deserialize<StoreRoot>(json) ?? new StoreRoot();
                _log?.LogVerbose(MODULE_ID, "KST-010", $"Loaded {_root.Devices.Count} persisted Knobster device(s)");
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "KST-011", "Failed to load Knobster store", ex);
            // After a failed load the list is empty, and the next Save overwrites the unreadable
            // file.
            _root = new StoreRoot();
        }
    }
    
    private void Save()
    {
        try
        {
            string json = JsonSerializer.Serialize(_root, s_opts);
            // The JSON is written to a temp file first, so an interrupted write does not truncate
            // the existing file.
            string temp = _path + ".tmp";
            File.WriteAllText(temp, json);
            // File.Replace throws FileNotFoundException when the destination does not exist yet,
            // as on the first save, so Move is used instead.
            try { File.Replace(temp, _path, null); }
            catch (FileNotFoundException) { File.Move(temp, _path); }
        }
        catch (Exception ex)
        {
            // Save failures are only logged, and the in-memory list keeps the change.
            _log?.LogWarning(MODULE_ID, "KST-012", "Failed to save Knobster store", ex);
        }
    }
    
    /// <summary>
    /// Public setters let JSON deserialization fill the entry and let the store update LastSeen,
    /// ConfidenceScore and FingerprintSignature in place.
    /// </summary>
    public sealed class KnobsterDeviceEntry
    {
        public string DeviceId { get; set; } = "";
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string Manufacturer { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string FingerprintSignature { get; set; } = "";
        /// <summary>
        /// Holds the DetectionSource enum name as text.
        /// </summary>
        public string DetectionSource { get; set; } = "";
        public int ConfidenceScore { get; set; }
        /// <summary>
        /// Both timestamps are set from DateTime.UtcNow.
        /// </summary>
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
    }
    
    /// <summary>
    /// The root JSON object holds a single Devices array.
    /// </summary>
    private sealed class StoreRoot
    {
        public List<KnobsterDeviceEntry> Devices { get; set; } = new();
    }
}
