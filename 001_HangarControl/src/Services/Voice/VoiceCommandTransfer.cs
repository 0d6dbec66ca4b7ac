using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.Voice;

/// <summary>
/// Moves voice commands between profiles - both ways. Export/Import use a small JSON file (send a
/// command set to someone, back one up), and "copy from another profile" does it in one go inside
/// the app, no file in between. Clicked bindings travel with it; link commands are left out of an
/// export because they point at other commands by internal index. Copying is safe:
/// anything the profile already has is skipped, nothing gets overwritten.
/// </summary>
public static class VoiceCommandTransfer
{
    private const string MODULE_ID = "VoiceCommandTransfer";
    public const string FileFormat = "HangarControl Voice Commands";
    public const int FileVersion = 1;

    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

    public sealed class ExportFile
    {
        public string Format { get; set; } = FileFormat;
        public int Version { get; set; } = FileVersion;
        public string Exported { get; set; } = "";
        public string Profile { get; set; } = "";
        public string Language { get; set; } = "";
        public List<string> Groups { get; set; } = new();
        public List<ExportedCommand> Commands { get; set; } = new();
    }

    public sealed class ExportedCommand
    {
        public string Phrase { get; set; } = "";
        public List<string> Aliases { get; set; } = new();
        public bool Enabled { get; set; } = true;
        public string? Pack { get; set; }
        public string? Group { get; set; }
        /// <summary>The value target of a command with a spoken value slot.</summary>
        public VoiceValueTarget? Value { get; set; }
        /// <summary>Only a command without a value carries one.</summary>
        public ButtonBindingStore.ButtonBinding? Binding { get; set; }
    }

    /// <summary>
    /// Linked means different things per call: broken links dropped on copy, link commands left out
    /// on export, always 0 on import.
    /// </summary>
    public readonly record struct Result(int Added, int Skipped, int Linked);

    // ===== PROFILE TO PROFILE =====

    /// <summary>
    /// Copies effective commands, groups and clicked bindings from one profile into another.
    /// Empty or identical ids copy nothing.
    /// </summary>
    public static Result CopyFromProfile(Guid sourceProfileId, Guid targetProfileId)
    {
        // Copying a profile into itself would find every phrase already present and skip it all,
        // and an empty id names no profile.
        if (sourceProfileId == Guid.Empty || targetProfileId == Guid.Empty || sourceProfileId == targetProfileId)
            return new Result(0, 0, 0);

        var device = VoiceRuntime.DeviceGuid;
        var store = new ButtonBindingStore();
        var targetScope = ScopedIds.ForDevice(targetProfileId, device);
        // The chain starts with the profile itself and runs outward. It serves both the origin map
        // and the binding lookup, so the nearest layer decides in both.
        var srcChain = Chain(sourceProfileId);

        // A command inherited from further down the chain still points (for bindings and for a
        // link) at the profile it was saved under. So remember which profile of the source's
        // chain each index actually lives under - the nearest one wins.
        var origin = new Dictionary<int, Guid>();
        foreach (var id in srcChain)
            foreach (var cmd in VoiceCommandStore.LoadScope(ScopedIds.ForDevice(id, device)))
                if (!origin.ContainsKey(cmd.Index)) origin[cmd.Index] = id;

        // A source command whose phrase or alias the target already has (by its normalized words)
        // is skipped rather than added twice. A link that points at nothing after re-pointing is
        // counted separately.
        var existing = Words(targetProfileId);
        int added = 0, skipped = 0, broken = 0;
        // Copied commands get fresh indices: the source index of each maps to its new one, and a
        // link at another voice command waits until that command has been copied.
        var copiedIndex = new Dictionary<int, int>();
        var voiceLinks = new List<VoiceCommandStore.VoiceCommand>();

        foreach (var src in VoiceCommandStore.ResolveEffective(sourceProfileId, device))
        {
            if (Have(existing, src.Phrase, src.Aliases)) { skipped++; continue; }

            var cmd = src.Clone();
            if (cmd.Link is { } link)
            {
                // A non-global link is re-pointed from the profile the command came from to the
                // target, then checked for whether it still reaches anything.
                var owner = origin.TryGetValue(src.Index, out var own) ? own : sourceProfileId;
                if (!link.Global)
                    link.ScopeId = HangarControl.Services.ScopedIds.Rebase(link.ScopeId, owner, targetProfileId);
                if (link.ScopeId == targetScope) { Mark(existing, cmd.Phrase, cmd.Aliases); voiceLinks.Add(cmd); continue; }
                // Broken links count toward Result.Linked, not Skipped.
                if (VoiceLinks.IsBroken(link)) { broken++; continue; }   // pointing at something that's gone - don't fake it
            }

            ButtonBindingStore.ButtonBinding? binding = null;
            // Link and value commands never get a binding, so only plain commands carry a clicked
            // binding over.
            if (cmd.Link is null && cmd.Value is null)
                binding = EffectiveBinding(store, srcChain, device, src.Index);

            // Add marks the new phrase in existing. A later source command with the same words is
            // then skipped rather than added twice.
            Add(store, targetProfileId, targetScope, cmd, binding, existing);
            copiedIndex[src.Index] = cmd.Index;
            added++;
        }

        // A link at a voice command that was not copied reaches nothing in the target.
        foreach (var cmd in voiceLinks)
        {
            if (!copiedIndex.TryGetValue(cmd.Link!.ButtonIndex, out var index)) { broken++; continue; }
            cmd.Link.ButtonIndex = index;
            if (VoiceLinks.IsBroken(cmd.Link)) { broken++; continue; }
            Add(store, targetProfileId, targetScope, cmd, null, existing);
            added++;
        }

        // Only the source's own group list is merged, not inherited layers' groups. Nothing is
        // merged when every command was skipped.
        if (added > 0)
            MergeGroups(targetScope, VoiceCommandStore.LoadGroups(ScopedIds.ForDevice(sourceProfileId, device)));
        return new Result(added, skipped, broken);
    }

    // ===== FILE EXPORT =====

    /// <summary>Writes the profile's effective command set to a JSON file. Link commands are left out - they point at other profiles' commands by internal index, rather useless elsewhere.</summary>
    public static Result Export(Guid profileId, string profileName, string language, string path)
    {
        var built = Build(profileId, profileName, language);
        File.WriteAllText(path, JsonSerializer.Serialize(built.File, s_json));
        // Added is the number of exported rows. Linked is the number of link commands left out.
        return new Result(built.File.Commands.Count, 0, built.Links);
    }

    /// <summary>Builds an export from the profile's effective command set without writing anything - the file, and the count of link commands left out.</summary>
    public static (ExportFile File, int Links) Build(Guid profileId, string profileName, string language)
    {
        var device = VoiceRuntime.DeviceGuid;
        var store = new ButtonBindingStore();
        var chain = Chain(profileId);
        var file = new ExportFile
        {
            Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Profile = profileName ?? "", Language = language ?? "",
            Groups = VoiceCommandStore.LoadGroups(ScopedIds.ForDevice(profileId, device))
        };
        var linked = 0;
        foreach (var cmd in VoiceCommandStore.ResolveEffective(profileId, device))
        {
            if (cmd.Link is not null) { linked++; continue; }
            var row = new ExportedCommand
            {
                Phrase = cmd.Phrase, Aliases = new List<string>(cmd.Aliases), Enabled = cmd.Enabled,
                Pack = cmd.Pack, Group = cmd.Group, Value = cmd.Value?.Clone()
            };
            // Only standalone commands (value is null) carry a binding.
            if (cmd.Value is null)
                row.Binding = CloneBinding(EffectiveBinding(store, chain, device, cmd.Index));
            file.Commands.Add(row);
        }
        return (file, linked);
    }

    /// <summary>Serializes the file the same way the export writes it.</summary>
    public static string Serialize(ExportFile file) => JsonSerializer.Serialize(file, s_json);

    public static ExportFile ReadFile(string path) => Parse(File.ReadAllText(path));

    public static ExportFile Parse(string json)
    {
        // A file holding JSON null deserializes to null and is rejected here. Malformed JSON
        // throws JsonException from Deserialize instead.
        var file = JsonSerializer.Deserialize<ExportFile>(json, s_json)
            ?? throw new InvalidDataException("Empty file.");
        // Format is matched ignoring case. Version is not checked.
        if (!string.Equals(file.Format, FileFormat, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Not a HangarControl voice commands file.");
        file.Commands ??= new List<ExportedCommand>();
        foreach (var c in file.Commands)
        {
            c.Phrase = (c.Phrase ?? "").Trim();
            c.Aliases = (c.Aliases ?? new List<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToList();
        }
        // Trimming runs first, so a phrase of only spaces is removed too.
        file.Commands.RemoveAll(c => c.Phrase.Length == 0);
        file.Profile ??= ""; file.Language ??= ""; file.Groups ??= new List<string>();
        // This runs after the removal, so a file whose phrases are all blank is rejected rather
        // than importing nothing.
        if (file.Commands.Count == 0) throw new InvalidDataException("No commands in the file.");
        return file;
    }

    // ===== FILE IMPORT =====

    /// <summary>Adds the file's commands to <paramref name="targetProfileId"/>. Anything the profile already has is skipped, never overwritten.</summary>
    public static Result Import(ExportFile file, Guid targetProfileId)
    {
        if (targetProfileId == Guid.Empty) return new Result(0, 0, 0);
        var device = VoiceRuntime.DeviceGuid;
        var store = new ButtonBindingStore();
        var targetScope = ScopedIds.ForDevice(targetProfileId, device);
        var existing = Words(targetProfileId);
        int added = 0, skipped = 0;

        foreach (var row in file.Commands)
        {
            // A phrase with no words would land as an invisible command - count it as skipped
            // instead of letting it in.
            if (VoicePhraseMatcher.Tokenize(row.Phrase).Count == 0) { skipped++; continue; }
            if (Have(existing, row.Phrase, row.Aliases)) { skipped++; continue; }

            // Only a phrase with a value slot keeps the file's value, or gets one guessed.
            var value = HasSlot(row.Phrase) ? row.Value?.Clone() ?? VoiceValues.Guess(row.Phrase) : null;
            // A link is left out on import too: it points at a command index, which means nothing
            // in a file built on someone else's machine and maps onto some unrelated command here.
            var cmd = new VoiceCommandStore.VoiceCommand
            {
                Phrase = row.Phrase,
                Aliases = new List<string>(row.Aliases),
                Enabled = row.Enabled, Pack = row.Pack, Group = row.Group?.Trim(),
                Value = value
            };
            // A command with a value gets no binding, matching what Build writes.
            Add(store, targetProfileId, targetScope, cmd, value is null ? row.Binding : null, existing);
            added++;
        }

        if (added > 0) MergeGroups(targetScope, file.Groups);
        return new Result(added, skipped, 0);
    }

    // ===== SHARED =====

    private static void Add(ButtonBindingStore store, Guid targetProfileId, Guid targetScope,
        VoiceCommandStore.VoiceCommand cmd, ButtonBindingStore.ButtonBinding? binding, HashSet<string> have)
    {
        // Each command gets a fresh index in the target. Its binding is re-keyed to that same
        // index below, so the pair stays tied.
        var index = VoiceCommandStore.AllocateIndex(targetProfileId, VoiceRuntime.DeviceGuid);
        cmd.Index = index;
        // Reset so a flag carried over from the source can't land the new entry already cleared.
        cmd.Cleared = false;
        VoiceCommandStore.Upsert(targetScope, cmd);

        var clone = CloneBinding(binding);
        if (clone is not null)
        {
            clone.ButtonIndex = index;
            clone.Cleared = false;
            store.Save(targetScope, clone);
        }

        // Marking after every add makes duplicates within one file or one copy run skip as well.
        Mark(have, cmd.Phrase, cmd.Aliases);
    }

    private static void MergeGroups(Guid targetScope, IEnumerable<string> names)
    {
        var have = VoiceCommandStore.LoadGroups(targetScope);
        bool changed = false;
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Names match trimmed and ignoring case. Existing names keep their order and new ones
            // are appended.
            if (have.Any(g => g.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
            have.Add(name.Trim());
            changed = true;
        }
        if (changed) VoiceCommandStore.SaveGroups(targetScope, have);
    }

    private static List<Guid> Chain(Guid profileId)
    {
        List<Guid> chain;
        // Any failure resolving inheritance, or an empty chain, falls back to the profile alone.
        try { chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId); }
        catch { chain = new List<Guid> { profileId }; }
        if (chain.Count == 0) chain.Add(profileId);
        return chain;
    }

    /// <summary>The binding a command really uses: nearest clicking layer that has one, or none if a child cleared it.</summary>
    private static ButtonBindingStore.ButtonBinding? EffectiveBinding(
        ButtonBindingStore store, List<Guid> chain, Guid device, int index)
    {
        foreach (var id in chain)
        {
            var b = store.Load(ScopedIds.ForDevice(id, device), index);
            // The first layer with any record decides. A cleared record in a nearer layer hides a
            // binding further out.
            if (b is not null) return b.Cleared ? null : b;
        }
        return null;
    }

    /// <summary>Detached copy of a binding, so editing it can never reach the source profile's.</summary>
    private static ButtonBindingStore.ButtonBinding? CloneBinding(ButtonBindingStore.ButtonBinding? b)
    {
        if (b is null || b.Cleared) return null;
        try
        {
            // A JSON round trip yields a separate object, but only what System.Text.Json
            // serializes survives it.
            return JsonSerializer.Deserialize<ButtonBindingStore.ButtonBinding>(JsonSerializer.Serialize(b, s_json), s_json);
        }
        catch (Exception ex)
        {
            App.Logger?.LogWarning(MODULE_ID, "VCT-W001", "Couldn't copy a voice command's binding", ex);
            return null;
        }
    }

    private static HashSet<string> Words(Guid profileId)
    {
        // Keys are already Norm output, so exact comparison is enough.
        var have = new HashSet<string>(StringComparer.Ordinal);
        foreach (var cmd in VoiceCommandStore.ResolveEffective(profileId, VoiceRuntime.DeviceGuid))
            Mark(have, cmd.Phrase, cmd.Aliases);
        return have;
    }

    private static string Norm(string? s) => string.Join(" ", VoicePhraseMatcher.Tokenize(s ?? ""));

    private static bool Have(HashSet<string> have, string phrase, IEnumerable<string> aliases)
        => have.Contains(Norm(phrase)) || aliases.Any(a => have.Contains(Norm(a)));

    private static void Mark(HashSet<string> have, string phrase, IEnumerable<string> aliases)
    {
        // Empty normalized forms are never stored, so a wordless phrase or alias can't match
        // anything.
        var p = Norm(phrase); if (p.Length > 0) have.Add(p);
        foreach (var a in aliases) { var n = Norm(a); if (n.Length > 0) have.Add(n); }
    }

    /// <summary>
    /// Matched as a whole token after tokenizing.
    /// </summary>
    private static bool HasSlot(string phrase) => VoicePhraseMatcher.Tokenize(phrase ?? "").Contains("slotx");
}
