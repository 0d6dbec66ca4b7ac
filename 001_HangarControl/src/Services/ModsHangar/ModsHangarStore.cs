/*
 * Stores hangars, their profiles and each profile's containers as JSON files in a folder tree
 * under the mods hangar root. The layout is Hangars/<name>/hangar.json, then
 * Profiles/<name>/profile.json, then Containers/<folder>/container.json plus an optional
 * items.json. Hangar and profile folders are named from their sanitized names, while container
 * folders are found by the Id stored in container.json. Nothing is cached, so every lookup
 * re-reads the disk. SaveHangar writes hangar.json and then saves each profile. When a stored item
 * with the same Id has a different name, its old folder is moved before writing. All file access
 * goes through helpers that retry three times with 200 ms pauses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using HangarControl.Diagnostics.Services;
using HangarControl.Models.ModsHangar;
using HangarControl.Views;

namespace HangarControl.Services.ModsHangar
{
    public class ModsHangarStore
    {
        /// <summary>
        /// One options instance is used for every serialize and deserialize call, so all files are
        /// written indented and read with the same settings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// This is re-evaluated on every access, so every path in this class is rebuilt from
        /// StoragePaths each time it is needed.
        /// </summary>
        private static string RootFolder => StoragePaths.ModsHangarRootPath();

        public ModsHangarStore()
        {
            // Construction fails if the root folder cannot be created. SafeCreateDirectory lets
            // the third failed attempt propagate, and the catch below logs it and rethrows.
            HcLog.Trace(nameof(ModsHangarStore), $"ModsHangarStore RootFolder: {RootFolder}");
            
            try
            {
                SafeCreateDirectory(RootFolder);
                HcLog.Trace(nameof(ModsHangarStore), $"  Directory created/verified: {Directory.Exists(RootFolder)}");
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(ModsHangarStore), $"  ERROR creating directory: {ex.Message}");
                throw;
            }
        }

        // HANGARS

        public List<Hangar> LoadAllHangars()
        {
            // Each subfolder of Hangars that holds a hangar.json becomes one Hangar, with its
            // profiles attached. Subfolders without the file are ignored. A file that fails to
            // read or parse is skipped, so one broken hangar does not stop the others from
            // loading.
            string hangarsPath = Path.Combine(RootFolder, "Hangars");
            if (!Directory.Exists(hangarsPath))
                return new List<Hangar>();

            var result = new List<Hangar>();

            // The result follows the directory enumeration order and is not sorted.
            foreach (string dir in SafeGetDirectories(hangarsPath))
            {
                string hangarFile = Path.Combine(dir, "hangar.json");
                if (!File.Exists(hangarFile))
                    continue;

                try
                {
                    string json = SafeReadAllText(hangarFile);
                    // Deserialize returns null when the file holds the JSON literal null, and that
                    // case is skipped quietly.
                    Hangar? hangar = JsonSerializer.Deserialize<Hangar>(json, JsonOptions);
                    if (hangar == null)
                        continue;

                    // The profile folder is located from the Name stored inside hangar.json, not
                    // from the folder this file was found in.
                    hangar.Profiles = LoadProfilesForHangar(hangar);
                    result.Add(hangar);
                }
                catch (Exception ex)
                {
                    // LogReadSkip warns only the first time a given path fails in this process, so
                    // a persistently broken file does not flood the log.
                    LogReadSkip(hangarFile, $"Could not read hangar file '{hangarFile}', skipping it: {ex.Message}");
                    continue;
                }
            }

            return result;
        }

        public Hangar? FindHangarById(string hangarId)
        {
            // Every call reloads all hangars and all of their profiles from disk. The Id
            // comparison is ordinal, and the first match in enumeration order wins.
            var hangars = LoadAllHangars();
            return hangars.FirstOrDefault(h => h.Id == hangarId);
        }

        public Profile? FindProfileById(string hangarId, string profileId)
        {
            var hangar = FindHangarById(hangarId);
            if (hangar == null)
                return null;

            // The profiles come from the hangar just loaded from disk, not from any in-memory
            // Hangar the caller holds.
            return hangar.Profiles.FirstOrDefault(p => p.Id == profileId);
        }

        public Container? FindContainerById(string hangarId, string profileId, string containerId)
        {
            var hangar = FindHangarById(hangarId);
            if (hangar == null)
                return null;

            var profile = hangar.Profiles.FirstOrDefault(p => p.Id == profileId);
            if (profile == null)
                return null;

            // Containers are only loaded here, after the hangar and profile have been found,
            // because LoadAllHangars does not attach them.
            List<Container> containers = LoadContainersForProfile(hangar, profile);
            return containers.FirstOrDefault(c => c.Id == containerId);
        }

        public void SaveHangar(Hangar hangar)
        {
            // Any exception from the save is handled here and not rethrown, so callers cannot tell
            // from the return whether the save succeeded.
            try
            {
                SaveHangarCore(hangar);
            }
            catch (Exception ex)
            {
                // SafeWriteAllText already retried; if it still failed, the folder is
                // most likely locked by a sync tool or not reachable right now. Tell
                // the user clearly what went wrong and where, then keep going.
                string path = Path.Combine(RootFolder, "Hangars");
                // The path logged and shown is the Hangars parent folder, not the specific hangar
                // folder that failed.
                App.Logger?.LogError(nameof(ModsHangar), "MH-2009",
                    $"Failed to save hangar '{hangar.Name}' under '{path}': {ex.Message}");

                try
                {
                    // A failure in showing the dialog is caught separately, so the logged error
                    // still stands and SaveHangar still returns normally.
                    ShowWarning(
                        $"HangarControl couldn't save the hangar '{hangar.Name}'.\n\n" +
                        $"Folder:\n{path}\n\n" +
                        $"Windows reported:\n{ex.Message}\n\n" +
                        "This usually means the folder is managed by OneDrive or another sync tool " +
                        "and isn't available right now, or the drive it lives on isn't reachable. " +
                        "Check that the folder opens in File Explorer and try again.",
                        "Mods Hangar");
                }
                catch
                {
                    // Logging the error above was the important part; if the dialog
                    // itself can't show (e.g. no dispatcher available), swallow it.
                }
            }
        }

        // Kept apart from SaveHangar so the dialog's WPF types load only when it shows.
        private static void ShowWarning(string text, string title)
            => CustomMessageBox.Show(null, text, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

        private void SaveHangarCore(Hangar hangar)
        {
            // The timestamp is set before serialization so that the written hangar.json carries
            // the new time.
            hangar.ModifiedUtc = DateTime.UtcNow;

            // Check if hangar already exists with a different name (rename case)
            var existingHangar = FindHangarById(hangar.Id);
            // The target folder is derived from the new name. The name recorded on disk is read
            // back just above to detect a rename.
            string dir = GetHangarDirectory(hangar);
            
            // For example, renaming "Alpha" to "Beta" finds the stored hangar still called
            // "Alpha", moves Hangars/Alpha to Hangars/Beta, and then rewrites hangar.json inside
            // Beta.
            if (existingHangar != null && existingHangar.Name != hangar.Name)
            {
                // Renaming the hangar - move the directory
                string oldDir = GetHangarDirectoryByName(existingHangar.Name);
                // The move happens only when the old folder exists and the target does not. If a
                // folder with the new name already exists, the old folder is left where it is and
                // the save writes into the existing target.
                if (Directory.Exists(oldDir) && !Directory.Exists(dir))
                {
                    try
                    {
                        Directory.Move(oldDir, dir);
                        App.Logger?.LogVerbose(nameof(ModsHangar), "MH-RENAME-01", $"Renamed hangar directory from '{Path.GetFileName(oldDir)}' to '{Path.GetFileName(dir)}'");
                    }
                    catch (Exception ex)
                    {
                        // If move fails (e.g., directory doesn't exist or access issues),
                        // proceed with creating the new directory - we'll write fresh data
                        App.Logger?.LogWarning(nameof(ModsHangar), "MH-RENAME-02", $"Failed to rename hangar directory: {ex.Message}");
                    }
                }
            }

            // This creates the folder for a new hangar, or for one whose move was skipped or
            // failed. After a successful move it does nothing.
            SafeCreateDirectory(dir);

            string hangarFile = Path.Combine(dir, "hangar.json");
            string json = JsonSerializer.Serialize(hangar, JsonOptions);
            // hangar.json must be written under the new name before the profiles are saved. Each
            // SaveProfile looks the hangar up on disk, and until this file is rewritten the lookup
            // would still resolve profile folders under the old name.
            SafeWriteAllText(hangarFile, json);

            foreach (Profile profile in hangar.Profiles)
            {
                // Each profile save reloads every hangar from disk and catches its own errors. A
                // failing profile is logged and the loop moves on to the next one.
                SaveProfile(hangar, profile);
            }
        }

        public void DeleteHangar(Hangar hangar)
        {
            // The folder is resolved from the hangar's current name. Deleting it removes its
            // profiles and containers too. If no folder matches, nothing happens.
            string dir = GetHangarDirectory(hangar);
            if (Directory.Exists(dir))
            {
                DeleteDirectoryRobust(dir);
            }
        }

        // PROFILES

        public List<Profile> LoadProfilesForHangar(Hangar hangar)
        {
            // Profiles are looked up under the folder derived from the hangar's current Name, as
            // with every other path here.
            string profilesPath = Path.Combine(GetHangarDirectory(hangar), "Profiles");
            if (!Directory.Exists(profilesPath))
                return new List<Profile>();

            var result = new List<Profile>();

            foreach (string dir in SafeGetDirectories(profilesPath))
            {
                string profileFile = Path.Combine(dir, "profile.json");
                if (!File.Exists(profileFile))
                    continue;

                try
                {
                    string json = SafeReadAllText(profileFile);
                    Profile? profile = JsonSerializer.Deserialize<Profile>(json, JsonOptions);
                    if (profile == null)
                        continue;

                    // Containers are not attached here; they are loaded separately per profile.
                    result.Add(profile);
                }
                catch (Exception ex)
                {
                    LogReadSkip(profileFile, $"Could not read profile file '{profileFile}', skipping it: {ex.Message}");
                    continue;
                }
            }

            return result;
        }

        public Profile? LoadProfile(Hangar hangar, Profile profile)
        {
            // The file path is built from the profile's current name, so a profile renamed in
            // memory but not yet saved will not be found.
            string filePath = GetProfileFilePath(hangar, profile);
            if (!File.Exists(filePath))
            {
                // The hangar and profile objects are interpolated directly, so the message shows
                // whatever their ToString returns.
                App.Logger?.LogWarning(nameof(ModsHangar), "MH-2006", $"Profile file not found: hangar='{hangar}', profile='{profile}'");
                return null;
            }

            // Both a read failure and a parse failure end up as null, the same result as a missing
            // file, with only the log telling them apart.
            try
            {
                string json = SafeReadAllText(filePath);
                Profile? result = JsonSerializer.Deserialize<Profile>(json, JsonOptions);
                if (result != null)
                    App.Logger?.LogVerbose(nameof(ModsHangar), "MH-2007", $"Profile loaded: '{result.Name}'");
                return result;
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(nameof(ModsHangar), "MH-2008", $"Failed to load profile '{profile}': {ex.Message}");
                return null;
            }
        }

        public void SaveProfile(Hangar hangar, Profile profile)
        {
            try
            {
                // Every error in the save is caught at the end of this method and logged, not
                // thrown, so SaveHangar's loop continues past a failing profile.
                profile.ModifiedUtc = DateTime.UtcNow;

                // Check if profile already exists with a different name (rename case)
                var existingProfile = FindProfileById(hangar.Id, profile.Id);
                string dir = GetProfileDirectory(hangar, profile);
                
                if (existingProfile != null && existingProfile.Name != profile.Name)
                {
                    // Renaming the profile - move the directory
                    string oldDir = GetProfileDirectoryByName(hangar, existingProfile.Name);
                    // As with hangars, the folder is moved only when the old one exists and the
                    // new one does not. Otherwise the profile is written into the folder for its
                    // new name.
                    if (Directory.Exists(oldDir) && !Directory.Exists(dir))
                    {
                        try
                        {
                            Directory.Move(oldDir, dir);
                            App.Logger?.LogVerbose(nameof(ModsHangar), "MH-RENAME-03", $"Renamed profile directory from '{Path.GetFileName(oldDir)}' to '{Path.GetFileName(dir)}'");
                        }
                        catch (Exception ex)
                        {
                            // If move fails, proceed with creating the new directory - we'll write fresh data
                            App.Logger?.LogWarning(nameof(ModsHangar), "MH-RENAME-04", $"Failed to rename profile directory: {ex.Message}");
                        }
                    }
                }
                
                // This is needed for a new profile, or when the move was skipped or failed.
                // Creating an existing folder does nothing.
                SafeCreateDirectory(dir);

                string filePath = GetProfileFilePath(hangar, profile);
                string json = JsonSerializer.Serialize(profile, JsonOptions);
                SafeWriteAllText(filePath, json);
                
                App.Logger?.LogVerbose(nameof(ModsHangar), "MH-2009", $"Profile saved: '{profile.Name}'");
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(nameof(ModsHangar), "MH-2010", $"Failed to save profile '{profile.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// The folder is resolved from the profile's current name, and everything under it is
        /// deleted, including its containers.
        /// </summary>
        public void DeleteProfile(Hangar hangar, Profile profile)
        {
            string dir = GetProfileDirectory(hangar, profile);
            if (Directory.Exists(dir))
            {
                DeleteDirectoryRobust(dir);
            }
        }

        // CONTAINERS

        public List<Container> LoadContainers(Hangar hangar, Profile profile)
        {
            // This is a straight pass-through to LoadContainersForProfile.
            return LoadContainersForProfile(hangar, profile);
        }

        public List<Container> LoadContainersForProfile(Hangar hangar, Profile profile)
        {
            // The containers live beneath the profile folder that is derived from the current
            // hangar and profile names.
            string containersPath = Path.Combine(GetProfileDirectory(hangar, profile), "Containers");
            if (!Directory.Exists(containersPath))
                return new List<Container>();

            var result = new List<Container>();

            foreach (string dir in SafeGetDirectories(containersPath))
            {
                string containerFile = Path.Combine(dir, "container.json");
                string itemsFile = Path.Combine(dir, "items.json");

                // A folder without container.json is ignored, even if it holds an items.json.
                if (!File.Exists(containerFile))
                    continue;

                try
                {
                    string containerJson = SafeReadAllText(containerFile);
                    Container? container = JsonSerializer.Deserialize<Container>(containerJson, JsonOptions);
                    if (container == null)
                        continue;

                    // items.json is optional. When it is absent, the container keeps whatever
                    // Items value deserialization left it with.
                    if (File.Exists(itemsFile))
                    {
                        string itemsJson = SafeReadAllText(itemsFile);
                        ItemsWrapper? itemsWrapper = JsonSerializer.Deserialize<ItemsWrapper>(itemsJson, JsonOptions);
                        // A null wrapper, or a wrapper without Items, gives an empty collection,
                        // so Items is never left null from this path.
                        container.Items = itemsWrapper?.Items ?? new();
                    }

                    result.Add(container);
                }
                catch (Exception ex)
                {
                    // A failure in either file drops the whole container. The warning is keyed by
                    // the folder, so it appears once per folder.
                    LogReadSkip(dir, $"Could not read container in '{dir}', skipping it: {ex.Message}");
                    continue;
                }
            }

            // OrderBy is stable, so containers with equal Priority keep their directory order. For
            // example, priorities 3, 1 and 1 come out as the two 1s first, in folder order, then
            // the 3.
            return result.OrderBy(c => c.Priority).ToList();
        }

        public Container? LoadContainer(Hangar hangar, Profile profile, Container container)
        {
            // The path is resolved by scanning for a folder whose container.json carries this
            // container's Id, and only falls back to a name-based folder when none does.
            string filePath = GetContainerFilePath(hangar, profile, container);
            if (!File.Exists(filePath))
            {
                App.Logger?.LogWarning(nameof(ModsHangar), "MH-2001", $"Container file not found: hangar='{hangar.Name}', profile='{profile.Name}', container='{container.Name}'");
                return null;
            }

            try
            {
                string json = SafeReadAllText(filePath);
                Container? result = JsonSerializer.Deserialize<Container>(json, JsonOptions);

                if (result != null)
                {
                    // The items path is resolved again from the deserialized result's own Id,
                    // which means another scan of the container folders.
                    string itemsFile = GetContainerItemsFilePath(hangar, profile, result);
                    if (File.Exists(itemsFile))
                    {
                        string itemsJson = SafeReadAllText(itemsFile);
                        ItemsWrapper? itemsWrapper = JsonSerializer.Deserialize<ItemsWrapper>(itemsJson, JsonOptions);
                        result.Items = itemsWrapper?.Items ?? new();
                    }

                    App.Logger?.LogVerbose(nameof(ModsHangar), "MH-2002", $"Container loaded: '{result.Name}' with {result.Items.Count} items");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Read and parse failures return null, just like a missing file.
                App.Logger?.LogError(nameof(ModsHangar), "MH-2003", $"Failed to load container '{container}': {ex.Message}");
                return null;
            }
        }

        public void SaveContainer(Hangar hangar, Profile profile, Container container)
        {
            try
            {
                // All errors in this method are caught at its end and logged. Nothing propagates
                // to the caller.
                container.ModifiedUtc = DateTime.UtcNow;

                string containersRoot = Path.Combine(GetProfileDirectory(hangar, profile), "Containers");

                // The folder name is derived from the container's name, so find the existing
                // folder by the stable Id stored in container.json and move it when the name
                // has changed.
                string? candidateDir = FindContainerDirectoryById(containersRoot, container.Id);
                // The name-based target is chosen so that it never takes a folder already owned by
                // a different container Id.
                string dir = BuildUniqueContainerDirectory(containersRoot, container);

                // The comparison ignores case and trailing separators, so the same folder spelled
                // differently does not count as a rename. When candidateDir is null, the container
                // is new and the name-based folder is used as is.
                if (candidateDir != null && !string.Equals(
                        candidateDir.TrimEnd(Path.DirectorySeparatorChar),
                        dir.TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Example: a container stored in Containers/Weapons and renamed "Armor"
                    // resolves candidateDir to Weapons and dir to Armor. Because Armor does not
                    // exist yet, Weapons is moved to Armor.
                    if (!Directory.Exists(dir))
                    {
                        try
                        {
                            // Directory.Move needs the destination's parent to exist, so the
                            // Containers folder is created first.
                            string? parent = Path.GetDirectoryName(dir);
                            if (!string.IsNullOrEmpty(parent))
                                Directory.CreateDirectory(parent);

                            Directory.Move(candidateDir, dir);
                            App.Logger?.LogVerbose(nameof(ModsHangar), "MH-RENAME-05", $"Renamed container directory from '{Path.GetFileName(candidateDir)}' to '{Path.GetFileName(dir)}'");
                        }
                        catch (Exception ex)
                        {
                            // If the rename fails, write into the existing folder instead so the
                            // save still succeeds and we at least keep all of the data.
                            App.Logger?.LogWarning(nameof(ModsHangar), "MH-RENAME-06", $"Could not move container directory '{candidateDir}' to '{dir}': {ex.Message}. Writing in place.");
                            // Falling back to the old folder keeps the container under its
                            // previous folder name. Its container.json still records the new name.
                            dir = candidateDir;
                        }
                    }
                    else
                    {
                        // The target exists but holds no readable container Id of its own, such as
                        // an empty folder. In that case the container stays in its current folder
                        // rather than merging into that one.
                        dir = candidateDir;
                    }
                }

                HcLog.Trace(nameof(ModsHangarStore), $"SaveContainer:");
                HcLog.Trace(nameof(ModsHangarStore), $"  Hangar: {hangar.Name}");
                HcLog.Trace(nameof(ModsHangarStore), $"  Profile: {profile.Name}");
                HcLog.Trace(nameof(ModsHangarStore), $"  Container: {container.Name}");
                HcLog.Trace(nameof(ModsHangarStore), $"  ContainerDir: {dir}");

                // For a brand-new container, this is where its folder first comes into existence.
                SafeCreateDirectory(dir);

                string containerFile = Path.Combine(dir, "container.json");
                string containerJson = JsonSerializer.Serialize(container, JsonOptions);
                // container.json is written before items.json. If the items write fails, the new
                // container.json remains on disk and the error is only logged below.
                SafeWriteAllText(containerFile, containerJson);

                string itemsFile = Path.Combine(dir, "items.json");
                // The wrapper refers to the container's own Items collection and is used only to
                // shape the items.json file.
                var itemsWrapper = new ItemsWrapper { ContainerId = container.Id, Items = container.Items };
                string itemsJson = JsonSerializer.Serialize(itemsWrapper, JsonOptions);
                SafeWriteAllText(itemsFile, itemsJson);

                App.Logger?.LogVerbose(nameof(ModsHangar), "MH-2004", $"Container saved: '{container.Name}' with {container.Items.Count} items");
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(nameof(ModsHangar), "MH-2005", $"Failed to save container '{container.Name}': {ex.Message}");
            }
        }

        public void DeleteContainer(Hangar hangar, Profile profile, Container container)
        {
            // The folder is resolved by Id first. This removes the folder that actually holds the
            // container, even if it was saved under an older name.
            string dir = GetContainerDirectory(hangar, profile, container);
            if (Directory.Exists(dir))
            {
                DeleteDirectoryRobust(dir);
            }
        }

        // ROBUST DELETION HELPERS

        /// <summary>
        /// Forcefully and robustly deletes a directory and all its contents.
        /// Handles read-only files and locked files gracefully.
        /// </summary>
        private static void DeleteDirectoryRobust(string directoryPath)
        {
            // A missing folder returns at once. Otherwise failures on individual files or folders
            // are logged and skipped, and only the final root delete decides overall success,
            // which is also just logged.
            if (!Directory.Exists(directoryPath))
                return;

            try
            {
                // First pass: Remove read-only attributes from all files
                foreach (string filePath in Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var attributes = File.GetAttributes(filePath);
                        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            // Only the read-only bit is cleared, and all other attributes are
                            // kept. File.Delete refuses read-only files, which is why this pass
                            // runs first.
                            File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
                        }
                    }
                    catch
                    {
                        // Ignore errors when trying to remove readonly attribute
                    }
                }

                // Second pass: Delete all files
                foreach (string filePath in Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // A file that stays locked remains in place, and that later keeps its
                        // folder and the root from being deleted.
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogWarning(nameof(ModsHangar), "MH-2009", $"Could not delete file '{filePath}': {ex.Message}");
                        // Continue trying to delete other files
                    }
                }

                // Third pass: Delete all subdirectories (starting from deepest)
                var subdirs = Directory.GetDirectories(directoryPath, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Length)
                    .ToList();
                
                // Sorting by path length puts children before their parents, because a child's
                // path always extends its parent's path. For example, a\b\c is deleted before a\b.
                foreach (string subdir in subdirs)
                {
                    try
                    {
                        // A non-recursive delete fails on any folder that still holds a file left
                        // over from the file pass. That folder is then logged and skipped.
                        Directory.Delete(subdir, recursive: false);
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogWarning(nameof(ModsHangar), "MH-2010", $"Could not delete directory '{subdir}': {ex.Message}");
                        // Continue trying to delete other directories
                    }
                }

                // Finally, delete the root directory itself
                Directory.Delete(directoryPath, recursive: false);
                // This line is reached only if the root delete above did not throw. Any leftover
                // content makes it throw, which the catch below logs as a failure.
                App.Logger?.LogVerbose(nameof(ModsHangar), "MH-2011", $"Successfully deleted directory: '{directoryPath}'");
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(nameof(ModsHangar), "MH-2012", $"Failed to delete directory '{directoryPath}': {ex.Message}");
            }
        }

        // SAFE I/O HELPERS

        private static void SafeWriteAllText(string path, string contents)
        {
            // Write to a temp file then atomically rename over the target, so a failed/partial
            // write never leaves a truncated config behind - and a file that's locked for a
            // moment still gets written on retry.
            string tempPath = path + ".tmp";
            
            try
            {
                // The temp file sits next to the target with ".tmp" appended, for example
                // profile.json.tmp, so the rename stays on the same volume.
                File.WriteAllText(tempPath, contents);
                
                // Now move the temp file to the actual path (atomic operation)
                if (File.Exists(path))
                {
                    // File.Replace requires the destination to already exist, which is why a new
                    // file takes the Move branch instead. No backup file is kept.
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    // If the target appears between the existence check and this move, the move
                    // throws and the direct-write fallback below runs.
                    File.Move(tempPath, path);
                }
                
                return; // Success on first try
            }
            catch (Exception ex1)
            {
                // Any failure in the temp-and-rename path leads to this fallback, not only a lock
                // on the target.
                HcLog.Trace(nameof(ModsHangarStore), $"SafeWriteAllText error for {path}: {ex1.Message}");
                
                // Clean up temp file if it exists
                if (File.Exists(tempPath))
                {
                    // A leftover temp file is removed on a best-effort basis. A failure to delete
                    // it is ignored.
                    try { File.Delete(tempPath); } catch { }
                }
                // Fall back to writing the target directly, up to 3 attempts
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        // This fallback writes the target in place rather than through the temp
                        // file. Attempts 0 and 1 retry after 200 ms, and the third failure
                        // propagates to the caller, because the filter no longer matches.
                        File.WriteAllText(path, contents);
                        return;
                    }
                    catch (Exception ex) when (attempt < 2)
                    {
                        HcLog.Trace(nameof(ModsHangarStore), $"SafeWriteAllText retry {attempt + 1} for {path}: {ex.Message}");
                        Thread.Sleep(200);
                    }
                }
            }
        }

        /// <summary>
        /// Files that could not be read are skipped with a single warning in the log.
        /// Keyed by path, since a file that stays broken would otherwise re-warn on every
        /// single load.
        /// </summary>
        private static readonly HashSet<string> _readSkipLogged =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The set is static and shared by all instances, so it is locked. Add returns false for a
        /// path already recorded, case-insensitively. The set is never cleared, so each path warns
        /// at most once per process.
        /// </summary>
        private static void LogReadSkip(string path, string message)
        {
            lock (_readSkipLogged)
            {
                if (!_readSkipLogged.Add(path))
                    return;
            }

            // The warning is issued outside the lock, so logging never blocks other readers.
            App.Logger?.LogWarning(nameof(ModsHangar), "MH-IO-READ", message);
        }

        private static string SafeReadAllText(string path)
        {
            // Up to three attempts are made with a 200 ms pause between them. A failure on the
            // third attempt is not caught by the filtered clause, so it propagates to the caller.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite | FileShare.Delete lets us read a file that another
                    // process currently holds open instead of failing with
                    // "being used by another process".
                    using (var stream = new FileStream(path,
                               FileMode.Open,
                               FileAccess.Read,
                               FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true))
                        return reader.ReadToEnd();
                }
                catch (FileNotFoundException)
                {
                    // Nothing at the path means there's nothing to read; let callers decide.
                    throw;
                }
                catch (DirectoryNotFoundException)
                {
                    // A missing folder, like a missing file, is rethrown at once without retrying,
                    // because waiting will not make it appear.
                    throw;
                }
                catch (Exception ex) when (attempt < 2)
                {
                    HcLog.Trace(nameof(ModsHangarStore), $"SafeReadAllText retry {attempt + 1} for {path}: {ex.Message}");
                    Thread.Sleep(200);
                }
            }

            return string.Empty;
        }

        // Listing a folder gets the same three-try treatment the other I/O helpers here
        // get, and if it still can't see the folder after that, it is treated as empty
        // instead of throwing.
        private static string[] SafeGetDirectories(string path)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // Only the immediate subfolders are listed, not the deeper levels.
                    return Directory.GetDirectories(path);
                }
                catch (DirectoryNotFoundException)
                {
                    // A folder that disappears between the caller's existence check and this
                    // listing is treated as empty right away, without retrying.
                    return Array.Empty<string>();
                }
                catch (Exception ex) when (attempt < 2)
                {
                    HcLog.Trace(nameof(ModsHangarStore), $"SafeGetDirectories retry {attempt + 1} for {path}: {ex.Message}");
                    Thread.Sleep(200);
                }
                catch (Exception ex)
                {
                    // After the third failure, the listing is reported as empty rather than
                    // throwing. Loads then return empty lists without raising an error.
                    App.Logger?.LogWarning(nameof(ModsHangar), "MH-IO-ENUM", $"Could not list '{path}' after 3 attempts, treating it as empty: {ex.Message}");
                    return Array.Empty<string>();
                }
            }

            return Array.Empty<string>();
        }

        private static void SafeCreateDirectory(string path)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // CreateDirectory also creates any missing parent folders, and does nothing
                    // when the folder already exists.
                    Directory.CreateDirectory(path);
                    return;
                }
                catch (Exception ex) when (attempt < 2)
                {
                    HcLog.Trace(nameof(ModsHangarStore), $"SafeCreateDirectory retry {attempt + 1} for {path}: {ex.Message}");
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Each run of invalid filename characters becomes one underscore. For example, "A/B:C"
        /// gives "A_B_C", and "a//b" gives "a_b". Different names can therefore share a folder,
        /// since "A/B" and "A:B" both give "A_B".
        /// </summary>
        private string SanitizeFolderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Unnamed";

            // The invalid character set depends on the operating system. On Windows it includes
            // characters such as '/', ':' and '*'.
            char[] invalid = Path.GetInvalidFileNameChars();
            string result = string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
            // Trailing spaces and dots are removed, because Windows does not allow folder names
            // ending with them. Leading ones are kept. A name such as "..." ends up empty and
            // becomes "Unnamed".
            result = result.TrimEnd(' ', '.');

            return string.IsNullOrWhiteSpace(result) ? "Unnamed" : result;
        }

        private string GetHangarDirectory(Hangar hangar)
        {
            string safeName = SanitizeFolderName(hangar.Name);
            // The hangar folder depends only on the name, so two hangars whose names sanitize to
            // the same string resolve to the same folder.
            return Path.Combine(RootFolder, "Hangars", safeName);
        }

        private string GetHangarDirectoryByName(string hangarName)
        {
            // This is the same computation from a plain name string, used to find a hangar's
            // folder under the name it had before a rename.
            string safeName = SanitizeFolderName(hangarName);
            return Path.Combine(RootFolder, "Hangars", safeName);
        }

        private string GetHangarFilePath(Hangar hangar)
        {
            return Path.Combine(GetHangarDirectory(hangar), "hangar.json");
        }

        private string GetProfileDirectory(Hangar hangar, Profile profile)
        {
            string hangarDir = GetHangarDirectory(hangar);
            string safeName = SanitizeFolderName(profile.Name);
            // The profile folder is nested under the hangar folder derived from the hangar's
            // current name.
            return Path.Combine(hangarDir, "Profiles", safeName);
        }
        
        private string GetProfileDirectoryByName(Hangar hangar, string profileName)
        {
            string hangarDir = GetHangarDirectory(hangar);
            string safeName = SanitizeFolderName(profileName);
            // This takes the profile's previous name so that SaveProfile can find the folder to
            // move when a profile is renamed.
            return Path.Combine(hangarDir, "Profiles", safeName);
        }

        private string GetProfileFilePath(Hangar hangar, Profile profile)
        {
            // profile.json sits directly inside the name-based profile folder.
            return Path.Combine(GetProfileDirectory(hangar, profile), "profile.json");
        }

        /// <summary>
        /// Resolves the folder a container's files are kept in. Containers are matched to a
        /// folder by the stable id stored in container.json first (see
        /// <see cref="FindContainerDirectoryById"/>), and only land on a name based folder
        /// when no existing folder owns that id.
        /// </summary>
        private string GetContainerDirectory(Hangar hangar, Profile profile, Container container)
        {
            // The profile folder is derived from names, but the container folder inside it is
            // found by Id.
            string profileDir = GetProfileDirectory(hangar, profile);
            string containersRoot = Path.Combine(profileDir, "Containers");

            // This scans every container folder of the profile and reads each container.json, so
            // the cost grows with the number of containers.
            string? existing = FindContainerDirectoryById(containersRoot, container.Id);
            if (existing != null)
                return existing;

            // For a container with no folder yet, this returns the name-based folder it would be
            // saved into.
            return BuildUniqueContainerDirectory(containersRoot, container);
        }

        /// <summary>
        /// Finds the folder already owned by a container with the given id, matching on
        /// the "Id" property of each folder's container.json. Returns null if none exists.
        /// </summary>
        private string? FindContainerDirectoryById(string containersRoot, string containerId)
        {
            // An empty Id or a missing Containers folder means no folder can own the Id, so null
            // is returned.
            if (string.IsNullOrWhiteSpace(containerId) || !Directory.Exists(containersRoot))
                return null;

            foreach (string dir in SafeGetDirectories(containersRoot))
            {
                string? dirId = ReadContainerIdFromDirectory(dir);
                // The match ignores case, and the first folder in enumeration order that carries
                // the Id wins.
                if (string.Equals(dirId, containerId, StringComparison.OrdinalIgnoreCase))
                    return dir;
            }

            return null;
        }

        /// <summary>
        /// Reads just the "Id" property out of a folder's container.json without
        /// deserializing the whole Container.
        /// </summary>
        private static string? ReadContainerIdFromDirectory(string containerDir)
        {
            try
            {
                // A folder without container.json has no owner Id, so null is returned.
                string containerFile = Path.Combine(containerDir, "container.json");
                if (!File.Exists(containerFile))
                    return null;

                // This reads the file directly, without the retry or sharing settings of
                // SafeReadAllText. A locked file therefore falls into the catch and reads as
                // having no Id.
                using var document = JsonDocument.Parse(File.ReadAllText(containerFile));
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return null;

                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // The property name is matched case-insensitively, so "id" and "ID" also count
                    // as the Id.
                    if (!string.Equals(property.Name, nameof(Container.Id), StringComparison.OrdinalIgnoreCase))
                        continue;

                    // An Id that is not a JSON string is ignored, and the scan continues through
                    // the remaining properties.
                    if (property.Value.ValueKind == JsonValueKind.String)
                        return property.Value.GetString();
                }

                return null;
            }
            catch
            {
                // Any read or parse failure reports no Id. IsContainerDirectoryAvailable then
                // treats that folder as free.
                return null;
            }
        }

        /// <summary>
        /// Picks a folder for a container by its name, but never points it at a folder that
        /// already belongs to a different container's id - in that situation it falls back
        /// to appending a short id slice and, if that *still* collides, a numeric suffix.
        /// </summary>
        private string BuildUniqueContainerDirectory(string containersRoot, Container container)
        {
            // Example: "Weapons" with Id "a1b2c3d4-e5f6-..." tries Containers/Weapons first. If a
            // different Id owns that folder, it tries Weapons_a1b2c3d4, and after that
            // Weapons_a1b2c3d4_2 and onward.
            string baseName = SanitizeFolderName(container.Name);
            string baseDir = Path.Combine(containersRoot, baseName);

            if (IsContainerDirectoryAvailable(baseDir, container.Id))
                return baseDir;

            // Dashes are removed before the first eight characters are taken, so a GUID-style Id
            // yields its first eight hex digits.
            string idSlice = (container.Id ?? string.Empty).Replace("-", "");
            if (idSlice.Length > 8)
                idSlice = idSlice.Substring(0, 8);
            // A random slice is used for an empty Id and is drawn anew on each call, so it is not
            // stable between saves.
            if (string.IsNullOrWhiteSpace(idSlice))
                idSlice = Guid.NewGuid().ToString("N").Substring(0, 8);

            // The combined name is sanitized again, because the Id slice itself could contain
            // characters that are invalid in a folder name.
            string suffixedDir = Path.Combine(containersRoot, SanitizeFolderName($"{baseName}_{idSlice}"));
            if (IsContainerDirectoryAvailable(suffixedDir, container.Id))
                return suffixedDir;

            // Suffixes run from 2 to 999, giving at most 998 numbered candidates after the base
            // name and the id-slice name.
            for (int suffix = 2; suffix < 1000; suffix++)
            {
                string candidate = Path.Combine(containersRoot, SanitizeFolderName($"{baseName}_{idSlice}_{suffix}"));
                if (IsContainerDirectoryAvailable(candidate, container.Id))
                    return candidate;
            }

            // When every numbered candidate is taken, the id-slice folder is returned anyway.
            return suffixedDir;
        }

        /// <summary>
        /// A folder is a usable home for a container if it doesn't exist yet, or if it
        /// already holds *this* container's container.json (e.g. an Id slice fallback
        /// that this very container already wrote into, so saves don't bounce around).
        /// </summary>
        private static bool IsContainerDirectoryAvailable(string containerDir, string containerId)
        {
            // A folder that does not exist yet is always available.
            if (!Directory.Exists(containerDir))
                return true;

            string? existingId = ReadContainerIdFromDirectory(containerDir);
            // An existing folder with no readable Id, for example an empty folder or one whose
            // container.json cannot be parsed, counts as free and may be written into.
            if (existingId == null)
                return true;

            // The Id comparison ignores case, matching FindContainerDirectoryById, so a container
            // recognizes the folder it already owns.
            return string.Equals(existingId, containerId, StringComparison.OrdinalIgnoreCase);
        }

        private string GetContainerFilePath(Hangar hangar, Profile profile, Container container)
        {
            // Each call repeats the Id scan that GetContainerDirectory performs.
            return Path.Combine(GetContainerDirectory(hangar, profile, container), "container.json");
        }

        private string GetContainerItemsFilePath(Hangar hangar, Profile profile, Container container)
        {
            // items.json is resolved through the same Id-first lookup, so it always sits beside
            // the container.json that was found.
            return Path.Combine(GetContainerDirectory(hangar, profile, container), "items.json");
        }

        /// <summary>
        /// This wrapper gives items.json its shape. ContainerId is written on save, but loading
        /// reads back only Items.
        /// </summary>
        private class ItemsWrapper
        {
            public string ContainerId { get; set; } = "";
            /// <summary>
            /// It defaults to an empty collection, so a file that omits Items still deserializes to
            /// a wrapper with an empty list.
            /// </summary>
            public System.Collections.ObjectModel.ObservableCollection<ContainerItem> Items { get; set; } = new();
        }
    }
}
