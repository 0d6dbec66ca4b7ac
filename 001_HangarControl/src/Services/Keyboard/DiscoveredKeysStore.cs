/*
 * Keeps a sorted list of integer key codes for each device, stored as an indented JSON array in a
 * file named after the device Guid under the user's application data folder. AddKey and RemoveKey
 * read the current list, change it and write it back through Save, while Clear deletes the file.
 * Each public and private method catches its own errors and logs them with its own code, so a
 * failed load yields an empty list and a failed write is skipped.
 */
using System.IO;
using System.Text.Json;

namespace HangarControl.Services.Keyboard;

/// <summary>
/// Stores discovered keyboard keys per keyboard device
/// </summary>
public sealed class DiscoveredKeysStore
{
    /// <summary>
    /// Static, so every instance shares one folder; the constructor creates it before any method
    /// reads or writes.
    /// </summary>
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "HangarControl",
        "DiscoveredKeys");

    public DiscoveredKeysStore()
    {
        if (!Directory.Exists(StorePath))
            Directory.CreateDirectory(StorePath);
    }

    /// <summary>
    /// A missing file, a file that parses to null, and any read or parse error all return an empty
    /// list, so callers cannot tell them apart from a device with no keys.
    /// </summary>
    public List<int> Load(Guid deviceId)
    {
        try
        {
            var filePath = GetFilePath(deviceId);
            if (!File.Exists(filePath))
                return new List<int>();

            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<List<int>>(json) ?? new List<int>();
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(nameof(DiscoveredKeysStore), "DKS-001", $"Failed to load discovered keys for device {deviceId}", ex);
            return new List<int>();
        }
    }

    public void AddKey(Guid deviceId, int keyCode)
    {
        try
        {
            // The file is read here rather than through Load, so a read error is logged below and
            // nothing is written. An unparsable file holds no keys to keep and is replaced.
            var filePath = GetFilePath(deviceId);
            List<int> keys;
            try
            {
                keys = File.Exists(filePath)
                    ? JsonSerializer.Deserialize<List<int>>(File.ReadAllText(filePath)) ?? new List<int>()
                    : new List<int>();
            }
            catch (JsonException) { keys = new List<int>(); }
            // Codes are never duplicated, and an existing code returns before any write. Example:
            // a file holding [65, 70] with AddKey 68 becomes [65, 68, 70]; AddKey 70 then writes
            // nothing.
            if (keys.Contains(keyCode))
                return;

            keys.Add(keyCode);
            keys.Sort();
            Save(deviceId, keys);
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(nameof(DiscoveredKeysStore), "DKS-002", $"Failed to add key {keyCode} for device {deviceId}", ex);
        }
    }

    /// <summary>
    /// Rewrites the whole file. Its own catch means the catch blocks of AddKey and RemoveKey never
    /// see write errors.
    /// </summary>
    private void Save(Guid deviceId, List<int> keyCodes)
    {
        try
        {
            var filePath = GetFilePath(deviceId);
            var json = JsonSerializer.Serialize(keyCodes, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(nameof(DiscoveredKeysStore), "DKS-003", $"Failed to save discovered keys for device {deviceId}", ex);
        }
    }

    public void RemoveKey(Guid deviceId, int keyCode)
    {
        try
        {
            var keys = Load(deviceId);
            // Nothing is written when the code is absent, which includes a file Load could not
            // read, since Load returns an empty list. Remove drops only the first match, and files
            // written by AddKey hold each code once.
            if (!keys.Remove(keyCode))
                return;
            
            Save(deviceId, keys);
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(nameof(DiscoveredKeysStore), "DKS-005", $"Failed to remove key {keyCode} for device {deviceId}", ex);
        }
    }

    public void Clear(Guid deviceId)
    {
        try
        {
            var filePath = GetFilePath(deviceId);
            // A device with no file is not an error; the call just does nothing.
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(nameof(DiscoveredKeysStore), "DKS-004", $"Failed to clear discovered keys for device {deviceId}", ex);
        }
    }

    private static string GetFilePath(Guid deviceId)
    {
        return Path.Combine(StorePath, $"{deviceId}.json");
    }
}
