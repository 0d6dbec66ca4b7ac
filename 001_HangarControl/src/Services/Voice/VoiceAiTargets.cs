/*
 * Builds a per-profile list of voice-assistant commands, each paired with a link to a button slot
 * that the profile's merged bindings actually use, and caches the result for twenty seconds.
 * ForProfile checks the cache under a lock and otherwise calls Collect. Collect walks the
 * inheritance chain, flattens each device's layers and bindings, and emits one command per bound
 * slot. Describe and DescribeAction turn actions, sequences and step cycles into text, shortened
 * by Cap. Invalidate makes the next call rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.Voice;

/// <summary>
/// Builds the catalogue the AI assistant links to: every command the ACTIVE profile actually
/// has. The catalogue is built per profile, so it changes when you switch profile.
/// </summary>
public static class VoiceAiTargets
{
    private const string MODULE_ID = "VoiceAiTargets";
    // Number targets well above anything the real build uses, so a voice command can't
    // collide with a binding index.
    public const int TargetIdBase = 1000000;
    private static readonly ILogService _log = App.Logger;

    /// <summary>
    /// Order sets the emission order within a button; the tag is appended to the location text for
    /// every slot except Short.
    /// </summary>
    private static readonly (string Slot, string Tag)[] s_slots =
    {
        ("Short", "press"),
        ("Long", "long press"),
        ("DoubleTap", "double tap")
    };

    /// <summary>
    /// Every slot the profile's bindings use — so the assistant can only link to something
    /// that exists.
    /// </summary>
    public static List<(VoiceAiAssist.Command Command, VoiceCommandStore.VoiceLink Link)> ForProfile(Guid profileId)
    {
        // An empty id returns a fresh empty list and leaves the cache untouched.
        if (profileId == Guid.Empty) return new List<(VoiceAiAssist.Command, VoiceCommandStore.VoiceLink)>();
        // A hit needs the same profile and an entry under twenty seconds old; callers then share
        // the same list instance.
        lock (s_gate)
            if (s_cachedProfile == profileId && DateTime.UtcNow - s_cachedAt < TimeSpan.FromSeconds(20))
                return s_cached;

        // The list is built outside the lock, so concurrent misses may each build one, and the
        // last store wins.
        var list = new List<(VoiceAiAssist.Command, VoiceCommandStore.VoiceLink)>();
        // If reading fails partway, whatever was added so far is still cached and returned.
        try { Collect(profileId, list); }
        catch (Exception ex) { _log?.LogWarning(MODULE_ID, "VAT-W001", "Couldn't read bindings for AI assist", ex); }

        lock (s_gate) { s_cachedProfile = profileId; s_cachedAt = DateTime.UtcNow; s_cached = list; }
        return list;
    }

    private static readonly object s_gate = new();
    private static Guid s_cachedProfile;
    private static DateTime s_cachedAt;
    private static List<(VoiceAiAssist.Command, VoiceCommandStore.VoiceLink)> s_cached = new();

    /// <summary>
    /// Only the timestamp is reset, which makes the age check fail; the profile and list stay until
    /// the next rebuild.
    /// </summary>
    public static void Invalidate() { lock (s_gate) s_cachedAt = DateTime.MinValue; }

    private static void Collect(Guid profileId, List<(VoiceAiAssist.Command, VoiceCommandStore.VoiceLink)> list)
    {
        List<Guid> chain;
        // A failed lookup falls back to an empty chain, which the next line turns into just this
        // profile.
        try { chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId); }
        catch { chain = new List<Guid>(); }
        if (chain.Count == 0) chain.Add(profileId);

        var deviceStore = new DeviceStore();
        var buttons = new ButtonBindingStore();
        var layers = new DeviceLayerStore();

        // A device listed by several chain profiles is handled once, using the first profile that
        // lists it.
        var seenDevices = new HashSet<Guid>();
        // Ids run sequentially across all devices in emission order: the first command gets
        // 1000000, the third 1000002.
        int n = TargetIdBase;

        foreach (var chainProfile in chain)
        foreach (var d in deviceStore.Load(chainProfile))
        {
            if (!seenDevices.Add(d.Id)) continue;
            if (d.Id == VoiceRuntime.DeviceGuid) continue;

            string devLabel = d.FriendlyName ?? d.DisplayName ?? "device";
            var nameKey = InputNameStore.KeyFor(d.Id, d.DisplayName ?? string.Empty);
            string modelKey = d.VendorId is not null && d.ProductId is not null
                ? InputNameStore.ModelKey(d.VendorId.Value, d.ProductId.Value)
                : InputNameStore.ModelKeyFor(d.Id, d.DisplayName ?? string.Empty);

            // Flatten like the executor does: base first, then each layer over it.
            var orderedLayers = new List<DeviceLayerStore.DeviceLayer>();
            // Layer names match case-insensitively, and the first chain entry to declare a name
            // supplies that layer.
            var seenLayer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ch in chain)
            {
                var cfg = layers.LoadConfig(DeviceLayerStore.KeyFromProfileDevice(ch, d.Id.ToString("D")));
                if (cfg is null) continue;
                foreach (var l in cfg.Layers)
                    if (seenLayer.Add(l.Name)) orderedLayers.Add(l);
            }
            // Without any layer config, a synthetic default layer still lets the unlayered
            // bindings be read.
            if (orderedLayers.Count == 0) orderedLayers.Add(new DeviceLayerStore.DeviceLayer { Name = "Default", IsDefault = true });

            foreach (var layer in orderedLayers)
            {
                var merged = new Dictionary<int, ButtonBindingStore.ButtonBinding>();
                // Walking from the end means chain[0] is applied last and overrides the others; a
                // Cleared entry removes an inherited binding for that index.
                for (int i = chain.Count - 1; i >= 0; i--)
                {
                    var scoped = ScopedIds.ForDevice(chain[i], d.Id);
                    if (!layer.IsDefault) scoped = DeviceLayerStore.GetLayerScopedId(scoped, layer);
                    foreach (var b in buttons.LoadAll(scoped))
                    {
                        if (b.Cleared) merged.Remove(b.ButtonIndex);
                        else merged[b.ButtonIndex] = b;
                    }
                }

                // Links always target the requested profile's scope, even when the binding came
                // from an ancestor.
                var mergedScope = ScopedIds.ForDevice(profileId, d.Id);
                if (!layer.IsDefault) mergedScope = DeviceLayerStore.GetLayerScopedId(mergedScope, layer);

                foreach (var b in merged.Values.OrderBy(x => x.ButtonIndex))
                {
                    string buttonName = InputNameStore.GetButtonName(nameKey, modelKey, b.ButtonIndex, profileId);

                    foreach (var (slot, tag) in s_slots)
                    {
                        if (!VoiceLinks.HasAction(b, slot)) continue;

                        string action = Describe(b, slot);
                        // A slot with no action text, description or button name has nothing to
                        // offer, so it is skipped.
                        if (string.IsNullOrWhiteSpace(action) && string.IsNullOrWhiteSpace(b.Description) && string.IsNullOrWhiteSpace(buttonName)) continue;

                        // Device "Stick", index 4, name "Trigger", layer "Combat", Long gives:
                        // Stick button 5 "Trigger", layer Combat, long press.
                        string where = $"{devLabel} button {b.ButtonIndex + 1}" +
                                       (string.IsNullOrWhiteSpace(buttonName) ? "" : $" \"{buttonName}\"") +
                                       (layer.IsDefault ? "" : $", layer {layer.Name}") +
                                       (slot == "Short" ? "" : $", {tag}");

                        // Joins the description and action with ": ", dropping blanks. If both are
                        // blank, the button name is used.
                        string label = string.Join(": ", new[] { b.Description, action }.Where(x => !string.IsNullOrWhiteSpace(x)));
                        if (label.Length == 0) label = buttonName;

                        var link = new VoiceCommandStore.VoiceLink
                        {
                            ScopeId = mergedScope,
                            ButtonIndex = b.ButtonIndex,
                            Slot = slot,
                            Label = $"Button {b.ButtonIndex + 1} • {devLabel}" + (slot == "Short" ? "" : $" • {tag}")
                        };

                        list.Add((new VoiceAiAssist.Command(n++, $"{label} [{where}]"), link));
                    }
                }
            }
        }
    }

    /// <summary>
    /// What the press actually DOES, in words — a raw SimConnect event id means nothing to
    /// the assistant or the person, who knows it as "panel lights".
    /// </summary>
    internal static string DescribeAction(ButtonBindingStore.ActionSpec? a)
    {
        if (a is null || a.Kind == ButtonBindingStore.ActionKind.None) return "";
        return (!string.IsNullOrWhiteSpace(a.DisplayName) ? a.DisplayName : a.ToDisplay()).Replace('_', ' ');
    }

    private static string Describe(ButtonBindingStore.ButtonBinding b, string slot)
    {
        // One action per slot is the easy case...
        string single = DescribeAction(slot switch { "Short" => b.Short, "Long" => b.Long, "DoubleTap" => b.DoubleTap, _ => null });
        if (single.Length > 0) return Cap(single);

        // ...but the slots can ALSO carry ordered sequences and step cycles, and a
        // binding that uses only those has no single action.
        var type = b.GetType();

        // Reflection looks up properties such as LongSequence or DoubleTapStep. A missing property
        // yields null and falls through, and only the first four non-empty step descriptions are
        // listed.
        if (type.GetProperty(slot + "Sequence")?.GetValue(b) is List<ButtonBindingStore.SequenceStep> dSeq && dSeq.Count > 0)
            return Cap("sequence: " + string.Join(", ", dSeq.Select(s => DescribeAction(s.Action)).Where(x => x.Length > 0).Take(4)));

        if (type.GetProperty(slot + "Step")?.GetValue(b) is List<ButtonBindingStore.ActionSpec> dSteps && dSteps.Count > 0)
            return Cap("cycles: " + string.Join(" / ", dSteps.Select(DescribeAction).Where(x => x.Length > 0).Take(4)));

        // The plain Sequence property is consulted only for the Short slot.
        if (slot == "Short" && b.Sequence is { Count: > 0 } seq)
        {
            return Cap("sequence: " + string.Join(", ", b.Sequence.Select(s => DescribeAction(s.Action)).Where(x => x.Length > 0).Take(4)));
        }
        return "";
    }

    /// <summary>
    /// A 200-character string becomes its first 137 characters plus "...", exactly 140.
    /// </summary>
    private static string Cap(string s) => s.Length <= 140 ? s : s[..137] + "...";
}
