/*
 * Keeps voice commands and named empty groups per scoped Guid in one JSON file under the user's
 * application data folder, with a single in-memory copy guarded by one lock. Every read goes
 * through Read_NoLock, which loads the file once and caches the Root. Every write goes through
 * Write_NoLock, which saves the file and keeps the cache, or drops the cache if saving fails.
 * Mutating methods take the lock, edit the cached lists in place and write. They then raise
 * Changed with the affected scope outside the lock and swallow handler exceptions.
 * ResolveEffective merges a profile's inheritance chain by command index.
 */
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HangarControl.Services.Voice;

public static class VoiceCommandStore
{
    private const string MODULE_ID = "VoiceCommandStore";
    /// <summary>
    /// Captured once when the type initializes, so errors go unlogged if App.Logger is null at that
    /// moment.
    /// </summary>
    private static readonly ILogService? _log = App.Logger;
    private static readonly object _lock = new();
    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };
    /// <summary>
    /// Null means not loaded yet or invalidated. Callers only ever receive clones or copies of
    /// these lists, so the cached lists stay unchanged outside the lock.
    /// </summary>
    private static Root? _cache;

    public static event Action<Guid>? Changed;

    /// <summary>
    /// The directory is created on every access, so a first write needs no separate setup step.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   "HangarControl");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "voice-commands.json");
        }
    }

    /// <summary>
    /// Tombstoned (Cleared) entries are included. An unknown scope yields an empty list rather than
    /// null.
    /// </summary>
    public static List<VoiceCommand> LoadScope(Guid scopedId)
    {
        lock (_lock)
        {
            return Read_NoLock().Scopes.TryGetValue(scopedId, out var list)
                ? list.Select(c => c.Clone()).OrderBy(c => c.Index).ToList() : new List<VoiceCommand>();
        }
    }

    /// <summary>
    /// Earlier profiles in the chain take precedence. For a chain [child, parent], where child has
    /// index 3 tombstoned and parent has 3 "gear down" and 5 "flaps": index 3 is marked seen from
    /// child and skipped as cleared. Parent's 3 is then ignored, and the result is only index 5.
    /// </summary>
    public static List<VoiceCommand> ResolveEffective(Guid profileId, Guid deviceId)
    {
        var byIndex = new List<VoiceCommand>();
        var seen = new HashSet<int>();
        List<Guid> chain;
        // If the inheritance lookup throws or returns nothing, only the profile itself is
        // searched.
        try { chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId); }
        catch { chain = new List<Guid> { profileId }; }
        if (chain.Count == 0) chain.Add(profileId);

        lock (_lock)
        {
            var root = Read_NoLock();
            foreach (var p in chain)
            {
                var scoped = ScopedIds.ForDevice(p, deviceId);
                if (!root.Scopes.TryGetValue(scoped, out var list)) continue;
                foreach (var c in list)
                {
                    // Marking the index seen before the Cleared check is what lets a tombstone
                    // hide the same index further up the chain.
                    if (!seen.Add(c.Index)) continue;
                    if (c.Cleared || string.IsNullOrWhiteSpace(c.Phrase)) continue;
                    byIndex.Add(c.Clone());
                }
            }
        }
        return byIndex.OrderBy(c => c.Index).ToList();
    }

    /// <summary>
    /// Scans every scope in the file, so the new index is above any index used anywhere. A highest
    /// index of 7 gives 8, and an empty store gives 1.
    /// </summary>
    public static int AllocateIndex(Guid profileId, Guid deviceId)
    {
        List<Guid> chain;
        try { chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId); }
        catch { chain = new List<Guid> { profileId }; }
        if (chain.Count == 0) chain.Add(profileId);

        int max = 0;
        lock (_lock)
        {
            foreach (var list in Read_NoLock().Scopes.Values)
                foreach (var c in list)
                    if (c.Index > max) max = c.Index;
        }
        return max + 1;
    }

    /// <summary>
    /// Stores a normalized clone rather than the caller's object. For phrase " Gear Up " with
    /// aliases ["gear up", " raise gear", "Raise Gear", ""], the result is phrase "Gear Up" and
    /// aliases ["raise gear"]. Blanks and phrase matches are dropped, and Distinct keeps the first
    /// spelling.
    /// </summary>
    public static void Upsert(Guid scopedId, VoiceCommand command)
    {
        if (command.Index <= 0) throw new ArgumentOutOfRangeException(nameof(command), "Index must be 1 or higher");

        var copy = command.Clone();
        copy.Phrase = (copy.Phrase ?? "").Trim();
        copy.Group = copy.Group?.Trim();
        copy.Aliases = (copy.Aliases ?? new List<string>())
            .Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim())
            .Where(a => !a.Equals(copy.Phrase, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        Mutate(scopedId, list =>
        {
            // Removing first keeps one entry per index in a scope, replacing a tombstone as well.
            list.RemoveAll(c => c.Index == copy.Index);
            list.Add(copy);
        });
    }

    /// <summary>
    /// Missing and tombstoned commands are left alone, and aliases are compared case-insensitively.
    /// Mutate still writes and raises Changed even when nothing was added.
    /// </summary>
    public static void AddAlias(Guid scopedId, int index, string alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) return;
        alias = alias.Trim();

        Mutate(scopedId, list =>
        {
            var cmd = list.FirstOrDefault(x => x.Index == index && !x.Cleared);
            if (cmd is null) return;

            if (cmd.Phrase.Equals(alias, StringComparison.OrdinalIgnoreCase)) return;
            if (cmd.Aliases.Any(a => a.Equals(alias, StringComparison.OrdinalIgnoreCase))) return;

            cmd.Aliases.Add(alias);
        });
    }

    /// <summary>
    /// Unlike Tombstone, removing the entry lets an inherited command with the same index show
    /// through in ResolveEffective again.
    /// </summary>
    public static void Delete(Guid scopedId, int index)
    {
        Mutate(scopedId, list => list.RemoveAll(c => c.Index == index));
    }

    /// <summary>
    /// The placeholder keeps the index, so ResolveEffective hides that index for every later
    /// profile in the chain.
    /// </summary>
    public static void Tombstone(Guid scopedId, int index)
    {
        Mutate(scopedId, list =>
        {
            list.RemoveAll(c => c.Index == index);
            list.Add(new VoiceCommand { Index = index, Cleared = true, Enabled = false });
        });
    }

    /// <summary>Copies a profile's voice commands and empty groups onto another profile.
    /// The source keeps its own.</summary>
    public static void CopyProfile(Guid sourceProfileId, Guid targetProfileId)
    {
        if (sourceProfileId == Guid.Empty || targetProfileId == Guid.Empty || sourceProfileId == targetProfileId) return;

        // Only the scope of VoiceRuntime.DeviceGuid is copied.
        var fromKey = ScopedIds.ForDevice(sourceProfileId, VoiceRuntime.DeviceGuid);
        var toKey = ScopedIds.ForDevice(targetProfileId, VoiceRuntime.DeviceGuid);

        lock (_lock)
        {
            var root = Read_NoLock();
            if (!root.Scopes.TryGetValue(fromKey, out var source) || source.Count == 0) return;

            // Non-global button links are rebased onto the target profile.
            var carried = source.Select(c =>
            {
                var copy = c.Clone();
                if (copy.Link != null && !copy.Link.Global)
                    copy.Link.ScopeId = ScopedIds.Rebase(copy.Link.ScopeId, sourceProfileId, targetProfileId);
                return copy;
            }).ToList();

            // The target's commands are replaced wholesale. Its empty groups are replaced only
            // when the source has an entry for them, and otherwise stay as they were.
            root.Scopes[toKey] = carried;

            if (root.Groups.TryGetValue(fromKey, out var groups))
                root.Groups[toKey] = new List<string>(groups);

            Write_NoLock(root);
        }

        try { Changed?.Invoke(toKey); } catch { }
    }

    /// <summary>
    /// Writes and notifies only when either dictionary actually held the scope.
    /// </summary>
    public static void DeleteScope(Guid scopedId)
    {
        lock (_lock)
        {
            var root = Read_NoLock();
            var a = root.Scopes.Remove(scopedId);
            var b = root.Groups.Remove(scopedId);
            if (!a && !b) return;
            Write_NoLock(root);
        }
        try { Changed?.Invoke(scopedId); } catch { }
    }

    /// <summary>
    /// An explicit Group wins even when it is "". Only a null Group falls back to the pack name. An
    /// unknown or null pack gives "", the generic group.
    /// </summary>
    public static string GroupOf(VoiceCommand c) => c.Group ?? PackGroup(c.Pack);

    public static string PackGroup(string? pack) => pack switch
    {
        "values" => "Value commands",
        "autopilot" => "Autopilot",
        "systems" => "Aircraft systems",
        "tacpad" => "TacPad",
        _ => "",
    };

    /// <summary>The scope's empty groups, alphabetical. A group with commands exists from them, so this
    /// only has to carry the ones waiting to be filled.</summary>
    public static List<string> LoadGroups(Guid scopedId)
    {
        lock (_lock)
        {
            return Read_NoLock().Groups.TryGetValue(scopedId, out var list) ? new List<string>(list) : new List<string>();
        }
    }

    /// <summary>
    /// Names are trimmed, deduplicated case-insensitively and sorted. An empty result removes the
    /// scope's entry instead of storing an empty list.
    /// </summary>
    public static void SaveGroups(Guid scopedId, IEnumerable<string> names)
    {
        var list = names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        lock (_lock)
        {
            var root = Read_NoLock();
            if (list.Count == 0) root.Groups.Remove(scopedId);
            else root.Groups[scopedId] = list;
            Write_NoLock(root);
        }
        try { Changed?.Invoke(scopedId); } catch { }
    }

    /// <summary>
    /// The no-op check is ordinal, so a case-only rename such as "autopilot" to "Autopilot" still
    /// applies, while matching is case-insensitive. A command with pack "autopilot" and null Group
    /// resolves to "Autopilot", so renaming "Autopilot" to "AP" gives it the explicit Group "AP".
    /// </summary>
    public static void RenameGroup(Guid scopedId, string oldName, string newName)
    {
        var from = (oldName ?? "").Trim();
        var to = (newName ?? "").Trim();
        if (from.Length == 0 || to.Length == 0 || from.Equals(to, StringComparison.Ordinal)) return;

        lock (_lock)
        {
            var root = Read_NoLock();
            if (root.Groups.TryGetValue(scopedId, out var empties))
            {
                empties.RemoveAll(n => n.Equals(from, StringComparison.OrdinalIgnoreCase));
                if (!empties.Any(n => n.Equals(to, StringComparison.OrdinalIgnoreCase))) empties.Add(to);
                empties.Sort(StringComparer.OrdinalIgnoreCase);
            }
            else root.Groups[scopedId] = new List<string> { to };

            if (root.Scopes.TryGetValue(scopedId, out var cmds))
                foreach (var c in cmds)
                    if (!c.Cleared && GroupOf(c).Equals(from, StringComparison.OrdinalIgnoreCase)) c.Group = to;

            Write_NoLock(root);
        }
        try { Changed?.Invoke(scopedId); } catch { }
    }

    /// <summary>Deleting a group never deletes commands; they just land back in the generic group.</summary>
    public static void DeleteGroup(Guid scopedId, string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return;

        lock (_lock)
        {
            var root = Read_NoLock();
            if (root.Groups.TryGetValue(scopedId, out var empties))
            {
                empties.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (empties.Count == 0) root.Groups.Remove(scopedId);
            }
            if (root.Scopes.TryGetValue(scopedId, out var cmds))
                foreach (var c in cmds)
                    if (!c.Cleared && GroupOf(c).Equals(name, StringComparison.OrdinalIgnoreCase)) c.Group = "";
            Write_NoLock(root);
        }
        try { Changed?.Invoke(scopedId); } catch { }
    }

    /// <summary>
    /// Creates the scope's list if needed so the change always has a list to work on.
    /// </summary>
    private static void Mutate(Guid scopedId, Action<List<VoiceCommand>> change)
    {
        lock (_lock)
        {
            var root = Read_NoLock();
            if (!root.Scopes.TryGetValue(scopedId, out var list))
            {
                list = new List<VoiceCommand>();
                root.Scopes[scopedId] = list;
            }
            change(list);
            // Keeps each stored list ordered by index.
            list.Sort((a, b) => a.Index.CompareTo(b.Index));
            // A scope whose last command was removed is dropped rather than saved as an empty
            // list.
            if (list.Count == 0) root.Scopes.Remove(scopedId);
            Write_NoLock(root);
        }
        try { Changed?.Invoke(scopedId); } catch { }
    }

    /// <summary>
    /// Returns the cached Root after the first successful load. A missing file gives an empty Root
    /// without touching the disk again.
    /// </summary>
    private static Root Read_NoLock()
    {
        if (_cache is not null) return _cache;

        var root = new Root();
        try
        {
            var path = FilePath;
            if (File.Exists(path))
            {
                string text = "";
                // An IOException is retried while attempt is below 4, which means five reads with
                // 150 ms pauses. The fifth failure, like a JSON error, falls to the outer catch.
                for (int attempt = 0; ; attempt++)
                {
                    try { text = File.ReadAllText(path); break; }
                    catch (IOException) when (attempt < 4) { Thread.Sleep(150); }
                }
                root = JsonSerializer.Deserialize<Root>(text, s_json) ?? new Root();
            }
        }
        catch (Exception ex)
        {
            // The unreadable file is copied aside with a timestamp and an empty Root is cached.
            // The next successful write then replaces the file.
            _log?.LogError(MODULE_ID, "VCMD-E001", "voice-commands.json unreadable, set aside as .corrupt", ex, null);
            try
            {
                var path = FilePath;
                File.Copy(path, path + $".corrupt-{DateTime.Now:yyyyMMdd-HHmmss}", true);
            }
            catch { }
            root = new Root();
        }

        // Collections that were null in the JSON are filled in, so the rest of the class can use
        // them without null checks.
        root.Scopes ??= new Dictionary<Guid, List<VoiceCommand>>();
        root.Groups ??= new Dictionary<Guid, List<string>>();
        foreach (var list in root.Scopes.Values)
            foreach (var c in list)
                c.Aliases ??= new List<string>();

        _cache = root;
        return root;
    }

    /// <summary>
    /// If saving throws, dropping the cache makes the next read reload from disk. The in-place
    /// edits that failed to save are lost with it.
    /// </summary>
    private static void Write_NoLock(Root root)
    {
        try
        {
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(root, s_json));
            _cache = root;
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "VCMD-E002", "Failed to save voice commands", ex, null);
            _cache = null;
        }
    }

    /// <summary>
    /// Forces the next access to reread the file, picking up any change made to it since the cache
    /// was filled.
    /// </summary>
    public static void InvalidateCache()
    {
        lock (_lock) { _cache = null; }
    }

    public sealed class VoiceCommand
    {
        public int Index { get; set; }
        public string Phrase { get; set; } = "";
        public List<string> Aliases { get; set; } = new();
        public bool Enabled { get; set; } = true;
        public bool Cleared { get; set; }
        public VoiceLink? Link { get; set; }
        public VoiceValueTarget? Value { get; set; }
        /// <summary>Id of the canned pack the command came from.</summary>
        public string? Pack { get; set; }
        /// <summary>Display grouping only.</summary>
        public string? Group { get; set; }

        /// <summary>
        /// Copies the alias list and clones Link and Value, so editing the clone does not reach the
        /// cached instance.
        /// </summary>
        public VoiceCommand Clone() => new()
        {
            Index = Index, Phrase = Phrase, Aliases = new List<string>(Aliases ?? new()),
            Enabled = Enabled, Cleared = Cleared, Link = Link?.Clone(), Value = Value?.Clone(), Pack = Pack, Group = Group,
        };
    }

    public sealed class VoiceLink
    {
        /// <summary>
        /// CopyProfile rebases this onto the target profile unless Global is set.
        /// </summary>
        public Guid ScopeId { get; set; }
        public int ButtonIndex { get; set; }
        public string Slot { get; set; } = "Short";
        public string Label { get; set; } = "";
        public bool Global { get; set; }

        public VoiceLink Clone() => new()
        {
            ScopeId = ScopeId, ButtonIndex = ButtonIndex, Slot = Slot, Label = Label, Global = Global,
        };
    }

    /// <summary>
    /// The serialized shape of the whole file, with scoped Guids as dictionary keys.
    /// </summary>
    private sealed class Root
    {
        public Dictionary<Guid, List<VoiceCommand>> Scopes { get; set; } = new();
        /// <summary>Groups that exist with nothing in them yet. A group with commands in it is derived
        /// from them, so an empty one has to be remembered here or it would not survive a restart.</summary>
        public Dictionary<Guid, List<string>> Groups { get; set; } = new();
    }
}
