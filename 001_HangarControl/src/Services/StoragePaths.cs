using System;
using System.IO;
using System.Linq;
using HangarControl.Services.Caching;

namespace HangarControl.Services
{
    /// <summary>
    /// Where HangarControl keeps its data. Each root is the folder chosen in Settings (settings.json),
    /// or its default under Documents\HangarControl when none is chosen. Profile folders live under
    /// the profiles root as Hangers\{HangarSlug}\{ProfileSlug}, named from the profile index.
    /// </summary>
    public static class StoragePaths
    {
        /// <summary>Documents\HangarControl, the home of every default root.</summary>
        public static string DefaultRootPath() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "HangarControl");

        private static string Root(Func<SettingsStore.Data, string?> chosen, string defaultFolder)
        {
            string? path = null;
            try { path = chosen(SettingsCache.Instance.GetMainSettings()); } catch { }
            return string.IsNullOrWhiteSpace(path)
                ? Path.Combine(DefaultRootPath(), defaultFolder)
                : Environment.ExpandEnvironmentVariables(path.Trim());
        }

        public static string ProfilesRootPath() => Root(s => s.ProfilesPath, "Profiles");
        public static string CalibrationRootPath() => Root(s => s.CalibrationPath, "Calibration");
        public static string AppHangarRootPath() => Root(s => s.AppHangarPath, "AppHangar");
        public static string DeviceLayoutsRootPath() => Root(s => s.DeviceLayoutsPath, "DeviceLayouts");
        public static string ModsHangarRootPath() => Root(s => s.ModsHangarPath, "ModsHangar");
        public static string MsfsConfigProfilesRootPath() => Root(s => s.MsfsConfigProfilesPath, "MsfsConfigProfiles");
        public static string SnapshotRootPath() => Root(s => s.SnapshotPath, "Snapshots");
        public static string DocumentationRootPath() => Root(s => s.DocumentationPath, "Documentation");
        public static string LoggingRootPath() => Root(s => s.LoggingPath, "Logging");

        /// <summary>Quarantine for folders that could not be deleted in place.</summary>
        public static string DeletedParkRootPath() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl", "DeletedPark");

        /// <summary>A named folder under Documents\HangarControl, created when missing.</summary>
        public static string UserDocumentsFolder(string name)
        {
            var dir = Path.Combine(DefaultRootPath(), name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Folder-safe form of a hangar or profile name: characters a file name cannot hold and
        /// white space become '_'.
        /// </summary>
        public static string SlugForName(string? name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var slug = new string((name ?? string.Empty).Trim()
                .Select(c => char.IsWhiteSpace(c) || invalid.Contains(c) || c == '\\' || c == '/' ? '_' : c).ToArray());
            slug = slug.Trim('.', ' ');
            return slug.Length == 0 ? "_" : slug;
        }

        private static string HangersRootPath() => Path.Combine(ProfilesRootPath(), "Hangers");

        private static string HangerFolder(string? hangerName) =>
            Path.Combine(HangersRootPath(), SlugForName(string.IsNullOrWhiteSpace(hangerName) ? "Unknown_Hangar" : hangerName));

        /// <summary>The hangar's folder, without creating it.</summary>
        public static string GetHangerFolderPathOnly(Guid hangerId)
            => HangerFolder(new ProfileStore().Load().Hangers.FirstOrDefault(h => h.Id == hangerId)?.Name);

        /// <summary>
        /// The profile's folder, created when missing. A profile the index does not know gets a
        /// folder named by its id under Unknown_Hangar.
        /// </summary>
        public static string GetProfileFolder(Guid profileId)
        {
            var path = GetProfileFolderPathOnly(profileId);
            Directory.CreateDirectory(path);
            return path;
        }

        private static string GetProfileFolderPathOnly(Guid profileId)
        {
            var index = new ProfileStore().Load();
            var profile = index.Profiles.FirstOrDefault(p => p.Id == profileId);
            if (profile == null)
                return Path.Combine(HangerFolder(null), profileId.ToString("N"));
            var hanger = index.Hangers.FirstOrDefault(h => h.Id == profile.HangerId);
            return Path.Combine(HangerFolder(hanger?.Name),
                SlugForName(string.IsNullOrWhiteSpace(profile.Name) ? "Unnamed_Profile" : profile.Name));
        }

        /// <summary>Renames the hangar's folder to follow a new hangar name.</summary>
        public static void MoveHangarFolder(Guid hangerId, string oldName, string newName)
            => MoveFolder(HangerFolder(oldName), HangerFolder(newName));

        /// <summary>Renames the profile's folder inside its hangar to follow a new profile name.</summary>
        public static void MoveProfileFolder(Guid hangerId, string hangerName, Guid profileId, string oldName, string newName)
        {
            var hangerFolder = HangerFolder(hangerName);
            MoveFolder(Path.Combine(hangerFolder, SlugForName(oldName)), Path.Combine(hangerFolder, SlugForName(newName)));
        }

        private static void MoveFolder(string from, string to)
        {
            if (string.Equals(from, to, StringComparison.Ordinal) || !Directory.Exists(from))
                return;
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            {
                // A change of case only: go through a temporary name.
                var temp = from + "_" + Guid.NewGuid().ToString("N");
                Directory.Move(from, temp);
                Directory.Move(temp, to);
                return;
            }
            if (Directory.Exists(to))
                throw new IOException($"A folder named '{Path.GetFileName(to)}' already exists.");
            Directory.Move(from, to);
        }

        /// <summary>Deletes the profile's folder with everything in it.</summary>
        public static void PurgeProfileData(Guid profileId)
        {
            var folder = GetProfileFolderPathOnly(profileId);
            if (Directory.Exists(folder))
                FileOps.DeleteDirectoryRobust(folder, DeletedParkRootPath(), out _);
        }
    }
}
