/*
 * Persists one ActiveState per hangar as indented JSON in ActiveState/{hangarId}/activestate.json
 * under the mods-hangar storage root. Load, Save and Clear catch errors from reading, writing and
 * deleting, log them, and do not rethrow. When Load fails it returns an empty state with the
 * requested ID instead. Save writes to a temporary file first and then swaps it into place.
 */
using System;
using HangarControl.Diagnostics.Services;
using System.IO;
using System.Text.Json;
using HangarControl.Diagnostics.Models;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

public class ActiveStateStore : IActiveStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private static string RootFolder => Path.Combine(
        StoragePaths.ModsHangarRootPath(),
        "ActiveState"
    );

    public ActiveState Load(string hangarId)
    {
        var path = GetStateFilePath(hangarId);
        // A missing file is logged only as verbose, not as an error, and yields an empty state for
        // this hangar.
        if (!File.Exists(path))
        {
            App.Logger?.LogVerbose("ModsHangar", "MH-1701", $"No active state file found for hangar '{hangarId}', returning empty state");
            return new ActiveState { HangarId = hangarId };
        }

        try
        {
            var json = File.ReadAllText(path);
            // Deserialize returns null when the file holds the JSON literal null, which also falls
            // back to an empty state. Otherwise HangarId is taken from the file, not from the
            // argument.
            var state = JsonSerializer.Deserialize<ActiveState>(json, JsonOptions) ?? new ActiveState
            {
                HangarId = hangarId
            };
            App.Logger?.LogVerbose("ModsHangar", "MH-1702", $"Active state loaded for hangar '{hangarId}': {state.Files.Count} files, {state.EnabledContainers.Count} containers");
            return state;
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ModsHangar", "MH-1703", $"Failed to load active state for hangar '{hangarId}': {ex.Message}");
            return new ActiveState { HangarId = hangarId };
        }
    }

    public void Save(ActiveState state)
    {
        try
        {
            // Exceptions here or in SafeWriteAllText are only logged, so callers cannot tell from
            // Save whether the state reached disk.
            Directory.CreateDirectory(RootFolder);
            var path = GetStateFilePath(state.HangarId);
            var json = JsonSerializer.Serialize(state, JsonOptions);
            SafeWriteAllText(path, json);
            App.Logger?.LogVerbose("ModsHangar", "MH-1704", $"Active state saved for hangar '{state.HangarId}': {state.Files.Count} files, {state.EnabledContainers.Count} containers");
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ModsHangar", "MH-1705", $"Failed to save active state for hangar '{state.HangarId}': {ex.Message}");
        }
    }

    public void Clear(string hangarId)
    {
        var path = GetStateFilePath(hangarId);
        if (File.Exists(path))
        {
            try
            {
                File.Delete(path);
                App.Logger?.LogVerbose("ModsHangar", "MH-1706", $"Active state cleared for hangar '{hangarId}'");
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-1707", $"Failed to clear active state for hangar '{hangarId}': {ex.Message}");
            }
        }
    }

    private string GetStateFilePath(string hangarId)
    {
        // For example, hangar "abc" maps to ActiveState/abc/activestate.json under the root.
        return Path.Combine(RootFolder, hangarId, "activestate.json");
    }

    private static void SafeWriteAllText(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, contents);
        try
        {
            // The existing file is swapped out only after the new content is fully written to the
            // temp file. File.Replace throws FileNotFoundException when no state file exists yet,
            // as on the first save, and the temp file is then simply moved into place.
            File.Replace(temp, path, null);
        }
        catch (FileNotFoundException)
        {
            File.Move(temp, path);
        }
    }
}
