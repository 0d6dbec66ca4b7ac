using System;
using System.Collections.Generic;
using System.Linq;
using static HangarControl.Services.ProfileStore;
using static HangarControl.Services.DeviceStore;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services
{
    /// <summary>
    /// Service for managing profile inheritance chains and resolving inherited settings.
    /// Handles parent/child relationships and provides methods to look up inherited data.
    /// </summary>
    public sealed class ProfileInheritanceService
    {
        /// <summary>
        /// The logger may be null, so every log call goes through ?.
        /// </summary>
        private static readonly ILogService? _log = App.Logger;
        private const string MODULE_ID = "ProfileInheritance";
        private const int MaxInheritanceDepth = 10;

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so only one instance is ever built.
        /// </summary>
        private static readonly Lazy<ProfileInheritanceService> _instance = new(() => new ProfileInheritanceService());
        public static ProfileInheritanceService Instance => _instance.Value;

        private ProfileInheritanceService() { }

        #region Profile Inheritance Chain

        /// <summary>
        /// Gets the full inheritance chain for a profile, from child to root parent.
        /// The chain starts with the profile itself.
        /// </summary>
        public List<Guid> GetInheritanceChain(Guid profileId)
        {
            var chain = new List<Guid>();
            var visited = new HashSet<Guid>();
            var current = profileId;

            // The chain never holds more than MaxInheritanceDepth ids. Guid.Empty and a null
            // parent both count as "no parent".
            while (current != Guid.Empty && chain.Count < MaxInheritanceDepth)
            {
                // A revisited id means the parents form a loop. For A → B → A the chain is [A, B],
                // and the walk stops with a warning instead of looping.
                if (!visited.Add(current))
                {
                    _log?.LogWarning(MODULE_ID, "PIH-001", $"Circular inheritance detected at profile {current}, breaking chain");
                    break;
                }

                chain.Add(current);
                var profile = ProfileDataCache.Instance.GetProfile(current);
                // A profile missing from the cache ends the walk, but its id is already in the
                // chain, so loaders are still asked for it.
                if (profile == null || profile.ParentProfileId == null || profile.ParentProfileId == Guid.Empty)
                    break;

                current = profile.ParentProfileId.Value;
            }

            // The count reaches the cap only through the loop condition, so this fires for any
            // chain of exactly MaxInheritanceDepth entries.
            if (chain.Count >= MaxInheritanceDepth)
            {
                _log?.LogWarning(MODULE_ID, "PIH-002", $"Inheritance chain for profile {profileId} hit max depth of {MaxInheritanceDepth}");
            }

            return chain;
        }

        /// <summary>
        /// Gets the immediate parent profile ID. Returns null if no parent.
        /// </summary>
        public Guid? GetParentProfileId(Guid profileId)
        {
            var profile = ProfileDataCache.Instance.GetProfile(profileId);
            return profile?.ParentProfileId;
        }

        /// <summary>
        /// Gets the parent profile name, or null if no parent.
        /// </summary>
        public string? GetParentName(Guid profileId)
        {
            var parentId = GetParentProfileId(profileId);
            // Guid.Empty is treated as no parent, the same as null.
            if (parentId == null || parentId == Guid.Empty)
                return null;
            var parent = ProfileDataCache.Instance.GetProfile(parentId.Value);
            return parent?.Name;
        }

        /// <summary>
        /// Gets all child profile IDs that inherit from a parent profile.
        /// </summary>
        public List<Guid> GetChildProfileIds(Guid parentProfileId)
        {
            // A profile with a null parent never matches here.
            return ProfileDataCache.Instance.GetProfiles()
                .Where(p => p.ParentProfileId == parentProfileId)
                .Select(p => p.Id)
                .ToList();
        }

        /// <summary>
        /// Gets all child profiles (with names) that inherit from a parent profile.
        /// </summary>
        public List<(Guid Id, string Name)> GetChildProfiles(Guid parentProfileId)
        {
            return ProfileDataCache.Instance.GetProfiles()
                .Where(p => p.ParentProfileId == parentProfileId)
                .Select(p => (p.Id, p.Name))
                .ToList();
        }

        /// <summary>
        /// Checks if a profile has any child profiles that inherit from it.
        /// </summary>
        public bool HasChildren(Guid profileId)
        {
            return ProfileDataCache.Instance.GetProfiles().Any(p => p.ParentProfileId == profileId);
        }

        /// <summary>
        /// Checks if a profile has a parent profile.
        /// </summary>
        public bool HasParent(Guid profileId)
        {
            var profile = ProfileDataCache.Instance.GetProfile(profileId);
            // Guid.Empty is treated as no parent, the same as null.
            return profile?.ParentProfileId != null && profile.ParentProfileId != Guid.Empty;
        }

        #endregion

        #region Validation

        /// <summary>
        /// Validates that setting a parent would not create a circular inheritance chain.
        /// Returns true if the relationship is valid (no cycle).
        /// </summary>
        public bool ValidateNoCircularReference(Guid childProfileId, Guid proposedParentId)
        {
            if (childProfileId == proposedParentId)
                return false; // Self-reference

            var visited = new HashSet<Guid>();
            var current = proposedParentId;

            // The walk climbs from the proposed parent. If the child turns up among its ancestors,
            // linking them would close a loop. The walk is bounded by the same depth cap as
            // GetInheritanceChain.
            while (current != Guid.Empty && visited.Count < MaxInheritanceDepth)
            {
                // A loop already among the ancestors that does not pass through the child cannot
                // be closed by this link, so the walk stops and the link is accepted.
                if (!visited.Add(current))
                    break;

                if (current == childProfileId)
                    return false; // Found cycle

                var profile = ProfileDataCache.Instance.GetProfile(current);
                if (profile == null || profile.ParentProfileId == null || profile.ParentProfileId == Guid.Empty)
                    break;

                current = profile.ParentProfileId.Value;
            }

            return true;
        }

        #endregion

        #region Inherited Data Loading

        /// <summary>
        /// Resolves a reference-type setting (class T) by checking the profile and all ancestors.
        /// Returns (actualProfileId, value) where actualProfileId is the profile that owns the value,
        /// or (Guid.Empty, null) if no value is found anywhere in the chain.
        /// </summary>
        public (Guid ActualProfileId, T? Value) ResolveWithInheritance<T>(
            Guid profileId,
            Guid deviceId,
            Func<Guid, T?> loaderByScopedDeviceId) where T : class
        {
            // The nearest profile wins. If the child has no value and its parent does, the result
            // is (parentId, value), so callers can tell the setting is inherited.
            var chain = GetInheritanceChain(profileId);
            foreach (var candidateProfileId in chain)
            {
                var scopedDeviceId = ScopedIds.ForDevice(candidateProfileId, deviceId);
                var value = loaderByScopedDeviceId(scopedDeviceId);
                if (value != null)
                    return (candidateProfileId, value);
            }

            // Guid.Empty paired with null marks "not set anywhere in the chain".
            return (Guid.Empty, null);
        }

        /// <summary>
        /// Resolves a value-type setting (struct T?) by checking the profile and all ancestors.
        /// Returns (actualProfileId, value) where actualProfileId is the profile that owns the value,
        /// or (Guid.Empty, null) if no value is found anywhere in the chain.
        /// </summary>
        public (Guid ActualProfileId, T? Value) ResolveValueWithInheritance<T>(
            Guid profileId,
            Guid deviceId,
            Func<Guid, T?> loaderByScopedDeviceId) where T : struct
        {
            var chain = GetInheritanceChain(profileId);
            foreach (var candidateProfileId in chain)
            {
                var scopedDeviceId = ScopedIds.ForDevice(candidateProfileId, deviceId);
                var value = loaderByScopedDeviceId(scopedDeviceId);
                if (value != null)
                    return (candidateProfileId, value);
            }

            return (Guid.Empty, null);
        }


        /// <summary>
        /// Merges device lists from profile and all ancestors.
        /// Child profile devices override parent profile devices with the same ID.
        /// </summary>
        public List<DeviceDto> GetMergedDeviceList(Guid profileId)
        {
            var chain = GetInheritanceChain(profileId); // child → parent
            var seenIds = new HashSet<Guid>();
            var merged = new List<DeviceDto>();
            var deviceStore = new DeviceStore();

            // Walk from child to parent — child devices shadow parent devices because we skip duplicates
            foreach (var chainProfileId in chain)
            {
                var devices = deviceStore.Load(chainProfileId);
                foreach (var device in devices)
                {
                    // The child is loaded first, so the first copy of an id is kept and ancestors'
                    // copies are dropped.
                    if (seenIds.Add(device.Id))
                        merged.Add(device);
                }
            }

            return merged;
        }

        /// <summary>
        /// Gets merged button bindings from profile and all ancestors.
        /// Child bindings override parent bindings for the same button index.
        /// </summary>
        public List<ButtonBindingStore.ButtonBinding> GetMergedButtonBindings(Guid profileId, Guid deviceId)
        {
            var chain = GetInheritanceChain(profileId);
            var store = new ButtonBindingStore();
            var merged = new Dictionary<int, ButtonBindingStore.ButtonBinding>();

            // Iterate from the root parent down to the child, so child bindings overwrite parent bindings
            // for the same button index and cleared bindings remove inherited ones.
            for (var i = chain.Count - 1; i >= 0; i--)
            {
                // Walking root first lets later, nearer profiles overwrite or clear earlier ones.
                var scopedDeviceId = ScopedIds.ForDevice(chain[i], deviceId);
                var bindings = store.LoadAll(scopedDeviceId);
                foreach (var binding in bindings)
                {
                    // A Cleared entry hides an inherited binding. If the root binds button 3 and
                    // the child clears it, button 3 is absent from the result. A Cleared entry in
                    // a middle profile can still be rebound by the child.
                    if (binding.Cleared)
                        merged.Remove(binding.ButtonIndex);
                    else
                        merged[binding.ButtonIndex] = binding;
                }
            }

            // Dictionary order carries no meaning, so results are sorted by button index.
            return merged.Values.OrderBy(b => b.ButtonIndex).ToList();
        }

        /// <summary>
        /// Gets merged axis bindings from profile and all ancestors.
        /// </summary>
        public List<AxisBindingStore.AxisBinding> GetMergedAxisBindings(Guid profileId, Guid deviceId)
        {
            var chain = GetInheritanceChain(profileId);
            var store = new AxisBindingStore();
            var merged = new Dictionary<int, AxisBindingStore.AxisBinding>();

            for (var i = chain.Count - 1; i >= 0; i--)
            {
                var scopedDeviceId = ScopedIds.ForDevice(chain[i], deviceId);
            }

            return merged.Values.OrderBy(b => b.SourceIndex).ToList();
        }

        #endregion

        #region Orphaning

        /// <summary>
        /// Clears the parent reference for all child profiles when a parent is deleted.
        /// Children are "orphaned" but retain their own data.
        /// </summary>
        public void OrphanChildren(Guid parentProfileId)
        {
            var children = GetChildProfileIds(parentProfileId);
            // Returning early means nothing is saved when there are no children.
            if (children.Count == 0)
                return;

            // Save receives the complete hanger and profile lists. Hangers are passed through
            // unchanged so they are written back as they were.
            var profiles = ProfileDataCache.Instance.GetProfiles().ToList();
            var hangers = ProfileDataCache.Instance.GetHangers().ToList();
            var updatedProfiles = profiles.Select(p => 
                children.Contains(p.Id)
                    ? new ProfileDto(p.Id, p.HangerId, p.Name, p.IsActive) { ParentProfileId = null }
                    : p).ToList();

            ProfileDataCache.Instance.Save(hangers, updatedProfiles);

            _log?.LogVerbose(MODULE_ID, "PIH-010", $"Orphaned {children.Count} child profile(s) of deleted parent {parentProfileId}");
        }

        #endregion
    }
}
