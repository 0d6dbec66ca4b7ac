/*
 * Connects voice commands to button bindings across a profile inheritance chain. A link names a
 * button index and a slot: HasAction uses reflection to check whether the stored binding has
 * anything for that slot, and IsBroken builds on that check. Chain, OwnerProfiles, ForProfile and
 * ResolveScope together map a link stored under an ancestor profile to the scope the current
 * profile should use. EffectiveScope runs that mapping for one link, and Linked runs it for every
 * effective command. The last two helpers add the voice device to a profile's device list and
 * restart the voice runtime in the background when that profile is the running one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.Voice
{

    public static class VoiceLinks
    {
        /// <summary>
        /// Slot names passed to HasAction, which looks them up as property names and as
        /// property-name prefixes on the binding type.
        /// </summary>
        public const string Short = "Short";
        public const string Long = "Long";
        public const string DoubleTap = "DoubleTap";
        public const string Release = "Release";

        public static Guid EditingProfileId { get; set; } = Guid.Empty;

        public static bool HasAction(ButtonBindingStore.ButtonBinding b, string slot)
        {
            // A cleared binding or an empty slot counts as having no action.
            if (b == null || b.Cleared || string.IsNullOrEmpty(slot)) return false;
            var t = b.GetType();
            // True only when property p exists and holds a collection with at least one item; a
            // missing property or a non-collection value gives false.
            bool Has(string p) => (t.GetProperty(p)?.GetValue(b) as System.Collections.ICollection)?.Count > 0;
            // A single ActionSpec stored in the property named after the slot is enough.
            if (t.GetProperty(slot)?.GetValue(b) is ButtonBindingStore.ActionSpec) return true;
            // Example: slot "Long" checks LongSequence, LongStep, LongToggleOnSeq and
            // LongToggleOffSeq.
            if (Has(slot + "Sequence") || Has(slot + "Step") ||
                Has(slot + "ToggleOnSeq") || Has(slot + "ToggleOffSeq")) return true;

            // The Short slot also accepts the unprefixed Sequence and Step collections.
            if (slot == Short && (Has("Sequence") || Has("Step"))) return true;
            return false;
        }

        public static bool IsBroken(VoiceCommandStore.VoiceLink link)
            => IsBroken(link, link.ScopeId);

        public static bool IsBroken(VoiceCommandStore.VoiceLink link, Guid scopeId)
        {
            // Each call loads a fresh store. A missing binding fails HasAction, and any exception
            // while loading also counts as broken.
            try
            {
                var b = new ButtonBindingStore().Load(scopeId, link.ButtonIndex);
                return !HasAction(b, link.Slot);
            }
            catch { return true; }
        }

        private static List<Guid> Chain(Guid profileId)
        {
            // Falls back to the profile alone when the lookup throws or returns nothing, so
            // callers always get at least one id.
            List<Guid> c;
            try { c = ProfileInheritanceService.Instance.GetInheritanceChain(profileId); }
            catch { c = new List<Guid>(); }
            if (c.Count == 0) c.Add(profileId);
            return c;
        }

        public static Dictionary<int, Guid> OwnerProfiles(Guid profileId)
        {
            // Maps each command index to the first chain profile whose device scope holds it.
            // TryAdd keeps the earliest entry, so later profiles in the chain cannot replace it.
            // An empty profile id gives an empty map.
            var owners = new Dictionary<int, Guid>();
            if (profileId == Guid.Empty) return owners;
            foreach (var id in Chain(profileId))
                foreach (var c in VoiceCommandStore.LoadScope(ScopedIds.ForDevice(id, VoiceRuntime.DeviceGuid)))
                    owners.TryAdd(c.Index, id);
            return owners;
        }

        public static VoiceCommandStore.VoiceLink ForProfile(VoiceCommandStore.VoiceLink link, Guid ownerProfileId, Guid profileId)
        {
            // Works on a copy. The scope is rebased only for non-global links when both ids are
            // set and differ; otherwise the copy is returned unchanged.
            var r = link.Clone();
            if (!r.Global && ownerProfileId != Guid.Empty && profileId != Guid.Empty && ownerProfileId != profileId)
                r.ScopeId = ScopedIds.Rebase(r.ScopeId, ownerProfileId, profileId);
            return r;
        }

        public static Guid ResolveScope(VoiceCommandStore.VoiceLink link, Guid profileId)
        {
            if (link.Global || profileId == Guid.Empty) return link.ScopeId;
            try
            {
                var bs = new ButtonBindingStore();
                foreach (var id in Chain(profileId))
                {
                    // Tries each chain profile's version of the scope and returns the first one
                    // that has a stored binding. If none matches, or loading throws, it falls back
                    // to link.ScopeId.
                    var s = id == profileId ? link.ScopeId : ScopedIds.Rebase(link.ScopeId, profileId, id);
                    if (bs.Load(s, link.ButtonIndex) != null) return s;
                }
            }
            catch { /* ignore */ }
            return link.ScopeId;
        }

        public static Guid EffectiveScope(Guid profileId, int index, VoiceCommandStore.VoiceLink link)
            => EffectiveScope(profileId, index, link, null);

        public static Guid EffectiveScope(Guid profileId, int index, VoiceCommandStore.VoiceLink link,
                                           Dictionary<int, Guid>? owners)
        {
            if (link.Global || profileId == Guid.Empty) return link.ScopeId;
            // Passing in a precomputed map avoids reloading every chain scope on each call.
            owners ??= OwnerProfiles(profileId);
            // An index with no owner treats the current profile as owner, so ForProfile leaves the
            // scope as it is.
            var owner = owners.TryGetValue(index, out var o) ? o : profileId;
            return ResolveScope(ForProfile(link, owner, profileId), profileId);
        }

        public static List<(VoiceCommandStore.VoiceCommand Cmd, bool Inherited)>
            Linked(Guid profileId, Guid scopeId, int buttonIndex, string slot)
        {
            var list = new List<(VoiceCommandStore.VoiceCommand, bool)>();
            if (profileId == Guid.Empty) return list;

            // Holds the indexes of non-cleared commands in the profile's own scope. Any matching
            // command outside this set is reported as Inherited.
            var own = VoiceCommandStore.LoadScope(ScopedIds.ForDevice(profileId, VoiceRuntime.DeviceGuid))
                      .Where(c => !c.Cleared).Select(c => c.Index).ToHashSet();
            var owners = OwnerProfiles(profileId);
            var all = VoiceCommandStore.ResolveEffective(profileId, VoiceRuntime.DeviceGuid);

            foreach (var c in all)
            {
                var l = c.Link;
                if (l == null) continue;
                if (l.ButtonIndex != buttonIndex || l.Slot != slot) continue;
                var owner = owners.TryGetValue(c.Index, out var ow) ? ow : profileId;
                var s = ForProfile(l, owner, profileId).ScopeId;
                // Compares the rebased scope with the requested one, not the raw stored scope.
                if (s != scopeId) continue;
                list.Add((c, !own.Contains(c.Index)));
            }
            return list;
        }

        /// <summary>
        /// The first ancestor that has a command at this index decides the result: a cleared
        /// command gives false, even if a later ancestor defines it. A failed chain lookup also
        /// gives false.
        /// </summary>
        public static bool ParentHasPhrase(Guid profileId, int index)
        {
            List<Guid> chain;
            try { chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId); }
            catch { return false; }
            foreach (var pid in chain.Where(p => p != profileId))
            {
                var c = VoiceCommandStore.LoadScope(ScopedIds.ForDevice(pid, VoiceRuntime.DeviceGuid))
                    .FirstOrDefault(x => x.Index == index);
                if (c != null) return !c.Cleared;
            }
            return false;
        }

        public static bool EnsureVoiceDeviceActive(Guid profileId)
        {
            if (profileId == Guid.Empty) return false;
            var store = new DeviceStore();
            var list = store.Load(profileId).ToList();
            // Returns false when the device is already present and active; returns true only after
            // saving.
            if (list.Any(d => d.Id == VoiceRuntime.DeviceGuid && d.IsActive)) return false;

            // Drops any existing entry with that id, such as an inactive one, before adding the
            // active entry.
            list.RemoveAll(d => d.Id == VoiceRuntime.DeviceGuid);
            list.Add(new DeviceStore.DeviceDto(VoiceRuntime.DeviceGuid, "Voice Commands",
                                               "Voice Commands", true, null, null));
            store.Save(profileId, list);
            return true;
        }

        public static void ReloadIfActive(Guid profileId)
        {
            if (!GlobalInputRuntime.Instance.IsRunning) return;
            if (GlobalInputRuntime.Instance.ActiveProfileId != profileId) return;
            // Runs in the background and discards the result and any exception, so the caller
            // returns at once.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try { VoiceRuntime.Instance.StartForProfile(profileId); }
                catch { /* ignore */ }
            });
        }
    }
}
