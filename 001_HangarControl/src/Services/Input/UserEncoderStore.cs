/*
 * Stores each device's UserEncoderDefinition list as an indented camelCase JSON file named after
 * the device GUID, under the user's application-data folder. Load hides suppressed entries and
 * LoadIncludingSuppressed returns them all. Save writes the caller's list plus the suppressed
 * entries already on disk, and deletes the file when nothing remains. AddOrUpdate, Remove and
 * Suppress each load the list, edit it in memory, then save it, and RemapDevice merges one
 * device's file into another's. Failures are logged and not rethrown: a failed load gives an empty
 * list and a failed save leaves the file untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.Input;

public sealed class UserEncoderStore
{
    /// <summary>
    /// Read once when the type is first used; if App.Logger is null at that moment, every log call
    /// in this class is skipped for the life of the process.
    /// </summary>
    private static readonly ILogService? _logger = App.Logger;
    private const string MODULE_ID = nameof(UserEncoderStore);

    /// <summary>
    /// Every read and write here uses these options, so property names on disk are camelCase and
    /// enums are written as strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly string _rootDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "HangarControl", "catalog", "user-encoders");

    public UserEncoderStore()
    {
        try { Directory.CreateDirectory(_rootDir); }
        catch (Exception ex) { _logger?.LogError(MODULE_ID, "UES-E001", "Failed to create user encoder directory", ex); }
    }

    /// <summary>
    /// The "D" format writes the GUID in hyphenated form, and LoadAll returns that file name as its
    /// dictionary key.
    /// </summary>
    private static string FilePath(Guid deviceId) =>
        Path.Combine(_rootDir, $"{deviceId:D}.json");

    // --- Load / Save ---

    public List<UserEncoderDefinition> Load(Guid deviceId)
    {
        try
        {
            var path = FilePath(deviceId);
            if (!File.Exists(path)) return new();
            var defs = JsonSerializer.Deserialize<List<UserEncoderDefinition>>(File.ReadAllBytes(path), Json) ?? new();
            // Callers that edit a list from Load never see suppressed entries; Save brings them
            // back by reading them from disk again.
            return defs.Where(e => !e.Suppressed).ToList();
        }
        catch (Exception ex) { _logger?.LogError(MODULE_ID, "UES-E010", $"Failed to load user encoders for device {deviceId}", ex); return new(); }
    }

    /// <summary>
    /// Load ALL encoders including suppressed ones from the file.
    /// </summary>
    public List<UserEncoderDefinition> LoadIncludingSuppressed(Guid deviceId)
    {
        try
        {
            var path = FilePath(deviceId);
            if (!File.Exists(path)) return new();
            return JsonSerializer.Deserialize<List<UserEncoderDefinition>>(File.ReadAllBytes(path), Json) ?? new();
        }
        catch (Exception ex) { _logger?.LogError(MODULE_ID, "UES-E010", $"Failed to load user encoders for device {deviceId}", ex); return new(); }
    }

    public void Save(Guid deviceId, List<UserEncoderDefinition> encoders)
    {
        try
        {
            Directory.CreateDirectory(_rootDir);
            var path = FilePath(deviceId);
            // Load existing so we can merge (all suppressed must stay available)
            var existing = new List<UserEncoderDefinition>();
            if (File.Exists(path))
            {
                // An unreadable file counts as empty here, so any suppressed entries it held are
                // not carried into the new write.
                try { existing = JsonSerializer.Deserialize<List<UserEncoderDefinition>>(File.ReadAllBytes(path), Json) ?? new(); }
                catch { }
            }
            var suppressedLibrary = existing.Where(e => e.Suppressed).ToList();
            // For example, if the caller passes visible A and B and the file holds A plus
            // suppressed S, the file is rewritten as A, B, S.
            var merged = (encoders ?? new List<UserEncoderDefinition>()).Concat(suppressedLibrary).ToList();

            // When there is nothing to keep, the file is removed, and a later Load takes the
            // missing-file path and returns an empty list.
            if (merged.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }

            encoders = merged;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(encoders, Json);
            File.WriteAllBytes(path, bytes);
            _logger?.LogVerbose(MODULE_ID, "UES-001", $"Saved {encoders.Count} user encoder(s) for device {deviceId}");
        }
        catch (Exception ex) { _logger?.LogError(MODULE_ID, "UES-E011", $"Failed to save user encoders for device {deviceId}", ex); }
    }

    /// <summary>
    /// Move per-device user encoders saved under an old GUID to a new one.
    /// Encoders already present under the new GUID are kept; old encoders are
    /// added only where their (cw, ccw) pair is not taken. No-op if the old
    /// file doesn't exist.
    /// </summary>
    public void RemapDevice(Guid oldDeviceId, Guid newDeviceId)
    {
        // Without this check the same file would be written and then deleted as the old path,
        // which would lose its encoders.
        if (oldDeviceId == newDeviceId) return;
        try
        {
            var oldPath = FilePath(oldDeviceId);
            if (!File.Exists(oldPath)) return;

            var oldEncoders = LoadIncludingSuppressed(oldDeviceId);
            // This branch also covers an unreadable old file, because LoadIncludingSuppressed
            // returns an empty list on error, so that file is deleted too.
            if (oldEncoders.Count == 0)
            {
                try { File.Delete(oldPath); } catch { }
                return;
            }

            // Merge: existing new encoders win on conflicting (cw, ccw) pairs.
            var newEncoders = LoadIncludingSuppressed(newDeviceId);
            foreach (var enc in oldEncoders)
            {
                // Only the (cw, ccw) pair is compared. An old entry for buttons 3 and 4 is dropped
                // whenever the new device already has any entry for 3 and 4, suppressed or not.
                bool conflict = newEncoders.Any(t =>
                    t.CwButton == enc.CwButton && t.CcwButton == enc.CcwButton);
                if (!conflict) newEncoders.Add(enc);
            }

            Directory.CreateDirectory(_rootDir);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(newEncoders, Json);
            File.WriteAllBytes(FilePath(newDeviceId), bytes);
            // Deletion runs only after the new file has been written; if the write throws, the
            // outer catch skips this and the old file stays.
            try { File.Delete(oldPath); } catch { }

            _logger?.LogVerbose(MODULE_ID, "UES-020",
                $"Remapped {oldEncoders.Count} user encoder(s) from {oldDeviceId} to {newDeviceId}");
        }
        catch (Exception ex)
        {
            _logger?.LogError(MODULE_ID, "UES-E020",
                $"Failed to remap user encoders {oldDeviceId} -> {newDeviceId}", ex);
        }
    }

    // --- Convenience ---

    public void AddOrUpdate(Guid deviceId, UserEncoderDefinition encoder)
    {
        var existing = Load(deviceId);
        // Any visible entry with the same button pair is replaced, so each pair has at most one
        // visible definition after the save.
        existing.RemoveAll(e => e.CwButton == encoder.CwButton && e.CcwButton == encoder.CcwButton);
        existing.Add(encoder);
        Save(deviceId, existing);
    }

    public void Remove(Guid deviceId, int cwButton, int ccwButton)
    {
        var existing = Load(deviceId);
        // Load has already filtered out suppressed entries, so only visible matches are removed,
        // and Save runs only when at least one was removed.
        int removed = existing.RemoveAll(e => e.CwButton == cwButton && e.CcwButton == ccwButton && !e.Suppressed);
        if (removed > 0)
        {
            Save(deviceId, existing);
            _logger?.LogVerbose(MODULE_ID, "UES-002", $"Removed encoder CW={cwButton} CCW={ccwButton} from device {deviceId}");
        }
    }

    public void Suppress(Guid deviceId, int cwButton, int ccwButton)
    {
        var existing = Load(deviceId);
        existing.RemoveAll(e => e.CwButton == cwButton && e.CcwButton == ccwButton);
        // A placeholder that carries only the button pair and the flag. Save keeps it through its
        // merge, Load hides it, and IsSuppressed finds it.
        existing.Add(new UserEncoderDefinition
        {
            Label    = "Suppressed",
            CwButton = cwButton,
            CcwButton = ccwButton,
            Suppressed = true,
        });
        Save(deviceId, existing);
        _logger?.LogVerbose(MODULE_ID, "UES-003", $"Suppressed library encoder CW={cwButton} CCW={ccwButton} for device {deviceId}");
    }

    /// <summary>
    /// The whole file is read on every call.
    /// </summary>
    public bool IsSuppressed(Guid deviceId, int cwButton, int ccwButton)
    {
        var list = LoadIncludingSuppressed(deviceId);
        return list.Any(e => e.CwButton == cwButton && e.CcwButton == ccwButton && e.Suppressed);
    }

    /// <summary>
    /// Enumerate every device's user-encoder file and return its encoders,
    /// keyed by the device id taken from the file name.
    /// </summary>
    public Dictionary<string, List<UserEncoderDefinition>> LoadAll()
    {
        // Returns deviceId-string → list of encoders for every device file on disk.
        var result = new Dictionary<string, List<UserEncoderDefinition>>(StringComparer.OrdinalIgnoreCase);
        // Suppressed entries are included, and the case-insensitive keys match device ids whatever
        // the casing of the file name.
        try
        {
            if (!Directory.Exists(_rootDir)) return result;
            foreach (var path in Directory.EnumerateFiles(_rootDir, "*.json"))
            {
                try
                {
                    var deviceId = Path.GetFileNameWithoutExtension(path);
                    var list = JsonSerializer.Deserialize<List<UserEncoderDefinition>>(File.ReadAllBytes(path), Json);
                    // Files whose list is null or empty are left out of the result; a file that
                    // fails to parse is logged as a warning and skipped.
                    if (list is { Count: > 0 })
                        result[deviceId] = list;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(MODULE_ID, "UES-W010",
                        $"Failed to load user encoder file: {Path.GetFileName(path)}", ex);
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(MODULE_ID, "UES-E020", "Failed to enumerate user encoder files", ex);
        }
        return result;
    }
}
