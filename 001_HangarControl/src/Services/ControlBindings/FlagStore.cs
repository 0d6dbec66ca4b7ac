using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.ControlBindings;

/// <summary>
/// Flags — boolean state variables that can be set by button presses and read by conditions.
/// </summary>
public class FlagStore
{
    public enum TriggerType { Hardware, LVar, SimVar }
    public enum FlagBehavior { Toggle, OnOff }

    public class FlagTrigger
    {
        public TriggerType Type { get; set; }
        public Guid? DeviceId { get; set; }
        public int? ButtonIndex { get; set; }
        public string? PressType { get; set; }
        public string? VariableName { get; set; }
        public string? Operator { get; set; }
        public string? Value { get; set; }
        public string Action { get; set; } = "Toggle";
    }

    public class FlagDefinition
    {
        [Obsolete("Use Triggers list instead")]
        public TriggerType Type { get; set; }
        [Obsolete("Use Triggers list instead")]
        public Guid? DeviceId { get; set; }
        [Obsolete("Use Triggers list instead")]
        public int? ButtonIndex { get; set; }
        [Obsolete("Use Triggers list instead")]
        public string? PressType { get; set; }
        [Obsolete("Use Triggers list instead")]
        public string? VariableName { get; set; }
        [Obsolete("Use Triggers list instead")]
        public string? Operator { get; set; }
        [Obsolete("Use Triggers list instead")]
        public string? Value { get; set; }

        public string Name { get; set; } = "";
        public FlagBehavior Behavior { get; set; } = FlagBehavior.Toggle;
        public bool ShowPopup { get; set; } = false;
        public List<FlagTrigger> Triggers { get; set; } = new();
        public Guid? ProfileId { get; set; }
    }

    // Reads and writes of flags.json are each run under one lock.
    private static readonly object s_ioLock = new();
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = false
    };

    // Last input that parsed cleanly, for when a transient read error means
    // that's all that's wrong with the file.
    private static string? s_lastGoodJson;

    // Set when a read fails, so repeated reads don't hammer the failing disk.
    private static long s_readRetryAfterTicks;
    private const int ReadRetryMs = 750;

    // Null if the text isn't a flags.json.
    [SuppressMessage("Trimming", "IL2026", Justification = "The tool is not trimmed.")]
    private static Root? ParseRoot(string json)
    {
        Root? root = JsonSerializer.Deserialize<Root>(json, s_json);
        if (root == null) return null;

        root.Flags ??= new List<FlagDefinition>();
        root.Flags.RemoveAll(f => f == null);
        return root;
    }

    // The last good flag set (or an empty one) with the refusal flag already
    // set, so a read failure derived from this never reaches a save.
    private static Root LastGoodOrEmpty()
    {
        Root? root = null;
        string? json = s_lastGoodJson;
        try { if (json != null) root = ParseRoot(json); } catch { root = null; }
        root ??= new Root();
        root.LoadFailed = true;
        return root;
    }

    public FlagStore()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "flags.json");
    }

    private readonly string _path;

    private Root ReadRoot()
    {
        // A read failing for I/O reasons usually stays failing for a while,
        // not for one button event; within the window this returns what's
        // already known without trying the file again.
        var now = DateTime.UtcNow;
        if (now.Ticks < System.Threading.Interlocked.Read(ref s_readRetryAfterTicks))
            return LastGoodOrEmpty();

        try
        {
            // Under the shared lock, and through the validating load: a reader
            // never sees a half-written file.
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(s_ioLock, ref lockTaken);
                var result = BindingFileSafety.Load(_path, "flags", ParseRoot, s_lastGoodJson);
                s_lastGoodJson = result.Json;
                return result.Value ?? new Root();
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(s_ioLock);
            }
        }
        catch (Exception ex)
        {
            HcLog.Trace("FlagStore", $"[FlagStore] Failed to read: {ex.Message}");
            System.Threading.Interlocked.Exchange(ref s_readRetryAfterTicks,
                DateTime.UtcNow.AddMilliseconds(ReadRetryMs).Ticks);
            BindingFileSafety.LogThrottled("CB-1520", "read|" + _path,
                $"Could not read flags.json, treating it as unknown (not empty): {ex.Message}");
            return LastGoodOrEmpty();
        }
    }

    private void WriteRoot(Root root)
    {
        // A root that couldn't be read is refused outright: rewriting it would
        // turn every flag into "not set".
        if (root.LoadFailed)
        {
            BindingFileSafety.LogThrottled("CB-1521", "refused|" + _path,
                "Save refused: flags.json could not be read, so nothing was written over it.");
            BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveRefused, "flags", _path);
            return;
        }

        bool saved = false;
        try
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(s_ioLock, ref lockTaken);
                string json = JsonSerializer.Serialize(root, s_json);
                // Never write back something that wouldn't itself be accepted.
                saved = ParseRoot(json) != null && BindingFileSafety.WriteText(_path, json);
                if (saved) s_lastGoodJson = json;
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(s_ioLock);
            }
        }
        catch (Exception ex)
        {
            saved = false;
            HcLog.Trace("FlagStore", $"[FlagStore] Save failed: {ex.Message}");
            BindingFileSafety.LogThrottled("CB-1522", "save|" + _path,
                $"Saving flags.json failed: {ex.Message}");
        }

        if (!saved)
            BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveFailed, "flags", _path);
    }

    public List<FlagDefinition> LoadAll()
    {
        try { return new List<FlagDefinition>(ReadRoot().Flags); }
        catch (Exception ex) { HcLog.Trace("FlagStore", $"[FlagStore] Failed to load all flags: {ex.Message}"); return new(); }
    }

    public void Save(FlagDefinition flag)
    {
        try
        {
            var root = ReadRoot();
            root.Flags.RemoveAll(f => f.Name.Equals(flag.Name, StringComparison.OrdinalIgnoreCase));
            root.Flags.Add(flag);
            WriteRoot(root);
        }
        catch (Exception ex) { HcLog.Trace("FlagStore", $"[FlagStore] Failed to save flag: {ex.Message}"); }
    }

    public void Delete(string flagName)
    {
        try
        {
            var root = ReadRoot();
            root.Flags.RemoveAll(f => f.Name.Equals(flagName, StringComparison.OrdinalIgnoreCase));
            WriteRoot(root);
        }
        catch (Exception ex) { HcLog.Trace("FlagStore", $"[FlagStore] Failed to delete flag: {ex.Message}"); }
    }

    private class Root
    {
        public List<FlagDefinition> Flags { get; set; } = new();

        [JsonIgnore]
        public bool LoadFailed { get; set; }
    }
}
