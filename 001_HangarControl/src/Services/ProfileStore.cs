/*
 * Keeps the hangar and profile index in one JSON file, read whole on every query and rewritten
 * whole on every change. One static lock guards every instance's reads and writes, so two stores
 * in the process never interleave. ActivateProfile runs its load, change and save inside that
 * lock, so no other writer can slip in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services
{
    /// <summary>
    /// The profile index (index.json in the profiles root): the Control Bindings hangars and their
    /// profiles, with the active hangar and profile flagged.
    /// </summary>
    public sealed class ProfileStore
    {
        /// <summary>
        /// Static, so separate ProfileStore instances still share one lock.
        /// </summary>
        private static readonly object s_gate = new();
        private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

        public record HangerDto(Guid Id, string Name, string SimulatorType, bool IsActive);

        public record ProfileDto(Guid Id, Guid HangerId, string Name, bool IsActive)
        {
            public Guid? ParentProfileId { get; init; }
        }

        public record Data(IReadOnlyList<HangerDto> Hangers, IReadOnlyList<ProfileDto> Profiles);

        private sealed class IndexFile
        {
            public List<HangerDto> Hangers { get; set; } = new();
            public List<ProfileDto> Profiles { get; set; } = new();
        }

        public static string IndexFilePath => Path.Combine(StoragePaths.ProfilesRootPath(), "index.json");

        /// <summary>A missing or unreadable index loads as empty.</summary>
        public Data Load()
        {
            lock (s_gate)
            {
                IndexFile? file = null;
                try
                {
                    if (File.Exists(IndexFilePath))
                        file = JsonSerializer.Deserialize<IndexFile>(File.ReadAllText(IndexFilePath), s_json);
                }
                catch (Exception ex)
                {
                    HcLog.Warning("ProfileStore", "PS-LOAD", "Profile index could not be read", ex);
                }
                // A missing or unreadable index yields two empty lists, never null.
                return new Data(file?.Hangers ?? new List<HangerDto>(), file?.Profiles ?? new List<ProfileDto>());
            }
        }

        public void Save(IEnumerable<HangerDto> hangers, IEnumerable<ProfileDto> profiles)
        {
            var file = new IndexFile { Hangers = hangers.ToList(), Profiles = profiles.ToList() };
            lock (s_gate)
                AtomicFile.WriteAllText(IndexFilePath, JsonSerializer.Serialize(file, s_json));
        }

        /// <summary>
        /// Reads the file on every call and takes the first active profile if several are flagged.
        /// </summary>
        public ProfileDto? GetActiveProfile() => Load().Profiles.FirstOrDefault(p => p.IsActive);

        /// <summary>
        /// Makes the profile the only active one and its hangar the active hangar. False when the
        /// index holds no such profile.
        /// </summary>
        public bool ActivateProfile(Guid profileId)
        {
            // C# lock is re-entrant, so the Load and Save calls inside this block take the same
            // lock again without deadlocking.
            lock (s_gate)
            {
                var data = Load();
                var profile = data.Profiles.FirstOrDefault(p => p.Id == profileId);
                // An unknown id returns false and leaves the file unwritten.
                if (profile == null) return false;
                // Records are copied with new flags: only the hangar whose id equals the profile's
                // HangerId stays active, so if that hangar is missing from the index no hangar is
                // active.
                Save(data.Hangers.Select(h => h with { IsActive = h.Id == profile.HangerId }),
                     data.Profiles.Select(p => p with { IsActive = p.Id == profileId }));
                return true;
            }
        }
    }
}
