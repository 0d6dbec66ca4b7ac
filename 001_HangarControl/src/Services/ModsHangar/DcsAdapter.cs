using System;
using HangarControl.Diagnostics.Services;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Adapter for DCS World: finds the default mods location, classifies dropped folders, reads
    /// declared dependencies from entry.lua and repairs the layout of unpacked archives.
    /// </summary>
    public class DcsAdapter : IGameAdapter
    {
        public string GameKey => "dcs";
        public string DisplayName => "DCS World";

        /// <summary>
        /// Detects if a mod folder uses OVGME deployment structure (contains _snapshot folder)
        /// OVGME mods use _snapshot to store original file structure for virtual filesystem
        /// </summary>
        private bool IsOvgmeMod(string folderPath)
        {
            // A missing folder counts as not OVGME, so callers need no existence check of their
            // own.
            if (!Directory.Exists(folderPath))
                return false;

            // OVGME mods contain a _snapshot folder that preserves the original mod structure
            return Directory.Exists(Path.Combine(folderPath, "_snapshot"));
        }

        /// <summary>
        /// Detects if a mod folder is a DCS livery (contains description.lua and .dds/.png files)
        /// DCS liveries are standalone skin collections that go in Liveries/[AircraftType]/
        /// </summary>
        private bool IsLivery(string folderPath)
        {
            if (!Directory.Exists(folderPath))
                return false;

            // DCS liveries structure:
            // - description.lua (required)
            // - *.dds or *.png files (required)
            bool hasDescription = File.Exists(Path.Combine(folderPath, "description.lua"));
            // Only the folder itself is searched, so a skin set whose textures sit one level down
            // is not treated as a livery.
            bool hasTextures = Directory.GetFiles(folderPath, "*.dds", SearchOption.TopDirectoryOnly).Any() ||
                               Directory.GetFiles(folderPath, "*.png", SearchOption.TopDirectoryOnly).Any();

            // Both are required; description.lua with no texture beside it is not a livery.
            return hasDescription && hasTextures;
        }

        /// <summary>
        /// Detects aircraft type from livery folder structure
        /// Example: C:\...\Saved Games\DCS.openbeta\Liveries\FA-18C_hornet\LiveryName
        /// Returns: "FA-18C_hornet"
        /// </summary>
        private string? DetectAircraftFromLiveryPath(string folderPath)
        {
            // Splitting on both separators means mixed forward and back slashes still give one
            // segment per folder.
            string[] pathParts = folderPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            
            // Look for "Liveries" folder followed by aircraft type
            int liveriesIndex = Array.FindIndex(pathParts, p => 
                p.Equals("Liveries", StringComparison.OrdinalIgnoreCase));
            
            // The index test keeps "Liveries" as the last segment from reading past the array. A
            // trailing separator leaves an empty last segment, so "...\Liveries\" returns "". The
            // caller treats that as no aircraft type.
            if (liveriesIndex >= 0 && liveriesIndex < pathParts.Length - 1)
            {
                // Next folder after "Liveries" is the aircraft type
                return pathParts[liveriesIndex + 1];
            }
            
            return null;
        }

        /// <summary>
        /// Returns the first location that exists, or null. Saved Games folders win over
        /// installation Mods folders, and OpenBeta wins over Stable at each level. Reordering the
        /// checks changes which folder is picked when several exist.
        /// </summary>
        public string? SuggestDefaultTarget()
        {
            // DCS default Mods folder locations (standard installation only)
            // 1. Saved Games\DCS.openbeta\ - OVGME virtual filesystem (OpenBeta/Early Access)
            // 2. Saved Games\DCS\ - OVGME virtual filesystem (Stable release)
            // 3. Program Files\Eagle Dynamics\DCS World OpenBeta\Mods\ - Standard installation (OpenBeta)
            // 4. Program Files\Eagle Dynamics\DCS World\Mods\ - Standard installation (Stable)
            
            string programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Saved Games is built from the user profile path, so a relocated Saved Games folder
            // is not found here.
            string savedGamesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games");
            
            // Priority 1: Check for DCS OpenBeta Saved Games (OVGME virtual filesystem)
            string openBetaSavedGamesPath = Path.Combine(savedGamesPath, "DCS.openbeta");
            if (Directory.Exists(openBetaSavedGamesPath))
            {
                App.Logger?.LogVerbose("ModsHangar", "MH-3001", "Detected DCS OpenBeta Saved Games location (OVGME-compatible)");
                return openBetaSavedGamesPath;
            }
            
            // Priority 2: Check for DCS Stable Saved Games (OVGME virtual filesystem)
            string stableSavedGamesPath = Path.Combine(savedGamesPath, "DCS");
            if (Directory.Exists(stableSavedGamesPath))
            {
                App.Logger?.LogVerbose("ModsHangar", "MH-3002", "Detected DCS Stable Saved Games location (OVGME-compatible)");
                return stableSavedGamesPath;
            }
            
            // Priority 3: Check for DCS OpenBeta installation
            string openBetaMods = Path.Combine(programFilesPath, "Eagle Dynamics", "DCS World OpenBeta", "Mods");
            if (Directory.Exists(openBetaMods))
            {
                App.Logger?.LogVerbose("ModsHangar", "MH-3003", "Detected DCS OpenBeta installation Mods folder");
                return openBetaMods;
            }

            // Priority 4: Check for DCS Stable installation
            string stableMods = Path.Combine(programFilesPath, "Eagle Dynamics", "DCS World", "Mods");
            if (Directory.Exists(stableMods))
            {
                App.Logger?.LogVerbose("ModsHangar", "MH-3004", "Detected DCS Stable installation Mods folder");
                return stableMods;
            }

            App.Logger?.LogWarning("ModsHangar", "MH-3005", "No DCS installation detected");
            return null;
        }

        /// <summary>
        /// Only folder items whose source exists are checked; anything else gives an empty list.
        /// The OVGME, livery and plugin branches are exclusive, so a folder yields at most one of
        /// DCS_OVGME_DETECTED and DCS_LIVERY_DETECTED.
        /// </summary>
        public IEnumerable<ValidationIssue> ValidateItem(ContainerItem item, string sourceAbs, string targetAbs)
        {
            var issues = new List<ValidationIssue>();

            // DCS-specific validation: check for entry.lua or mainmenu_*.lua
            if (item.Type == ItemType.Folder && Directory.Exists(sourceAbs))
            {
                // 1) OVGME mods store everything under a virtual root, `_snapshot`.
                // If the dropped folder contains `_snapshot`, treat it as an OVGME-packaged mod.
                if (IsOvgmeMod(sourceAbs))
                {
                    App.Logger?.LogVerbose("ModsHangar", "MH-3006", $"Detected OVGME mod structure: {Path.GetFileName(sourceAbs)}");
                    issues.Add(new ValidationIssue
                    {
                        Severity = IssueSeverity.Info,
                        Code = "DCS_OVGME_DETECTED",
                        Message = "OVGME mod detected (_snapshot folder found). Deploy to Saved Games\\DCS.openbeta\\ or DCS\\ root.",
                        ItemId = item.Id
                    });
                }
                // 2) DCS liveries (commonly distributed as standalone skin folders)
                else if (IsLivery(sourceAbs))
                {
                    // Try to detect aircraft type from path structure
                    string? aircraftType = DetectAircraftFromLiveryPath(sourceAbs);
                    string typeInfo = !string.IsNullOrWhiteSpace(aircraftType) 
                        ? $" for {aircraftType}" 
                        : "";
                    
                    App.Logger?.LogVerbose("ModsHangar", "MH-3011", $"Detected DCS livery{typeInfo}: {Path.GetFileName(sourceAbs)}");
                    issues.Add(new ValidationIssue
                    {
                        Severity = IssueSeverity.Info,
                        Code = "DCS_LIVERY_DETECTED",
                        Message = $"DCS Livery detected{typeInfo}. Deploy to Liveries/[Aircraft]/[LiveryName]/",
                        ItemId = item.Id
                    });
                }
                else
                {
                    bool hasEntryLua = File.Exists(Path.Combine(sourceAbs, "entry.lua"));
                    // The search covers only the top level, so mainmenu_*.lua files in subfolders
                    // do not count.
                    bool hasMainmenuLua = Directory.GetFiles(sourceAbs, "mainmenu_*.lua").Length > 0;

                    // Only warn about missing entry.lua / mainmenu_*.lua when the *target* is a DCS mod folder.
                    // (Liveries/Terrain/etc. typically do NOT need entry.lua or mainmenu_*.lua)
                    if (!hasEntryLua && !hasMainmenuLua && IsPluginFolderTarget(targetAbs))
                    {
                        issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Warning,
                            Code = "DCS_NO_ENTRY",
                            Message = "DCS mod folder missing entry.lua or mainmenu_*.lua (not an OVGME mod either)",
                            ItemId = item.Id
                        });
                    }

                    // Check for expected structure
                    var expectedSubfolders = new[] { "aircraft", "tech", "terrain", "sounds", "liveries" };
                    // This is a substring test on the whole source path, not on its subfolder
                    // names. "...\aircraft\X" matches, and so does any path segment that merely
                    // contains one of these words.
                    bool hasExpectedStructure = expectedSubfolders.Any(cat =>
                        sourceAbs.IndexOf(cat, StringComparison.OrdinalIgnoreCase) >= 0);

                    // The hint appears only when the path has none of the category words and the
                    // folder has no subfolders at all.
                    if (!hasExpectedStructure && Directory.GetDirectories(sourceAbs).Length == 0)
                    {
                        issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Info,
                            Code = "DCS_UNUSUAL_STRUCTURE",
                            Message = "DCS mod may need to be in aircraft/tech/terrain/sounds/liveries subfolder",
                            ItemId = item.Id
                        });
                    }
                }
            }

            return issues;
        }

        /// <summary>
        /// True only when the target's parent is "aircraft" or "tech" and its grandparent is
        /// "Mods", ignoring case. Example: "D:\DCS\Mods\tech\MyPlugin" gives true;
        /// "D:\DCS\Mods\MyPlugin" gives false.
        /// </summary>
        private static bool IsPluginFolderTarget(string targetAbs)
        {
            try
            {
                // Target looks like: .../Mods/tech/<PluginFolder>
                // parentFolder = .../Mods/tech
                string parentFolder = Path.GetDirectoryName(Path.GetFullPath(targetAbs)) ?? "";
                // A drive root has no parent, so it can never be a plugin folder.
                if (string.IsNullOrEmpty(parentFolder))
                    return false;

                string parentName = Path.GetFileName(parentFolder);
                string grandParentName = Path.GetFileName(Path.GetDirectoryName(parentFolder) ?? "");

                return string.Equals(grandParentName, "Mods", StringComparison.OrdinalIgnoreCase)
                       && (string.Equals(parentName, "aircraft", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(parentName, "tech", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Paths that GetFullPath rejects count as not a plugin target instead of failing
                // validation.
                return false;
            }
        }

        /// <summary>
        /// Reads only entry.lua in the folder's top level. A missing folder or file gives an empty
        /// list, and a read failure is logged and returns whatever was gathered before it.
        /// </summary>
        public IEnumerable<DependencyRef> GetDependencies(string sourceAbs)
        {
            var deps = new List<DependencyRef>();

            if (!Directory.Exists(sourceAbs))
                return deps;

            // Parse entry.lua for requires
            string entryPath = Path.Combine(sourceAbs, "entry.lua");
            if (File.Exists(entryPath))
            {
                try
                {
                    string content = File.ReadAllText(entryPath);

                    // Look for declare_plugin() dependencies
                    var pluginPattern = @"declare_plugin\s*\(\s*[""']([^""']+)[""']";
                    // The capture is the first quoted argument. Example: declare_plugin("F-16C by
                    // X", {...}) yields the Id "F-16C by X".
                    foreach (Match match in Regex.Matches(content, pluginPattern))
                    {
                        if (match.Groups.Count > 1)
                        {
                            string pluginName = match.Groups[1].Value;
                            deps.Add(new DependencyRef
                            {
                                Id = pluginName,
                                DisplayName = pluginName
                            });
                        }
                    }

                    // Look for require() statements
                    var requirePattern = @"require\s*\(\s*[""']([^""']+)[""']";
                    foreach (Match match in Regex.Matches(content, requirePattern))
                    {
                        if (match.Groups.Count > 1)
                        {
                            string modName = match.Groups[1].Value;
                            // string.Contains is ordinal and case-sensitive, so a required name
                            // with "Mod" or "Plugin" but not the lower-case word is ignored.
                            if (modName.Contains("mod") || modName.Contains("plugin"))
                            {
                                deps.Add(new DependencyRef
                                {
                                    Id = modName,
                                    DisplayName = modName
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning("ModsHangar", "MH-2101", $"Failed to parse DCS entry.lua: {ex.Message}");
                }
            }

            // Distinct relies on DependencyRef's own equality, so a name found by both patterns
            // may still appear twice.
            return deps.Distinct().ToList();
        }

        /// <summary>
        /// The checks run in a fixed order: OVGME _snapshot, livery description.lua, entry.lua,
        /// wrapping Mods folder, then the root unchanged. The first check that finds something
        /// wins. extractedRoot must exist, or the recursive search throws.
        /// </summary>
        public ImportResult NormalizeImport(string extractedRoot)
        {
            // Handle OVGME mods (contain _snapshot folder)
            // OVGME mods should NOT be normalized - they need to stay as-is with _snapshot
            var snapshotDirs = Directory.GetDirectories(extractedRoot, "_snapshot", SearchOption.AllDirectories);
            if (snapshotDirs.Any())
            {
                // OVGME mod detected - return the root folder that contains _snapshot
                var parentDir = Path.GetDirectoryName(snapshotDirs.First());
                // A _snapshot directly under the root leaves nothing to unwrap, so the root is
                // returned as-is. The test compares strings exactly, so extractedRoot must be
                // spelled the way GetDirectories returns it.
                if (parentDir != null && parentDir != extractedRoot)
                {
                    App.Logger?.LogVerbose("ModsHangar", "MH-3007", $"Normalized OVGME mod by locating _snapshot folder: {parentDir}");
                    return new ImportResult
                    {
                        Success = true,
                        NormalizedPath = parentDir,
                        Message = "Normalized OVGME mod structure by locating _snapshot folder"
                    };
                }
                else if (parentDir == extractedRoot)
                {
                    App.Logger?.LogVerbose("ModsHangar", "MH-3010", "No normalization needed for DCS mod");
                    return new ImportResult
                    {
                        Success = true,
                        NormalizedPath = extractedRoot,
                        Message = "No normalization needed"
                    };
                }
            }

            // Handle DCS liveries (standalone skin collections)
            // Look for description.lua to detect liveries
            var liveryDescriptions = Directory.GetFiles(extractedRoot, "description.lua", SearchOption.AllDirectories);
            // description.lua files that sit without textures beside them are skipped, and the
            // search moves on to the next one.
            foreach (var descPath in liveryDescriptions)
            {
                string? liveryFolder = Path.GetDirectoryName(descPath);
                if (liveryFolder != null && IsLivery(liveryFolder))
                {
                    // Check if this is already in a Liveries/[Aircraft]/ structure
                    string[] pathSegments = liveryFolder.Split(Path.DirectorySeparatorChar);
                    int liveriesIdx = Array.FindIndex(pathSegments, s => 
                        s.Equals("Liveries", StringComparison.OrdinalIgnoreCase));
                    
                    // Returns the path up to and including "Liveries". Example:
                    // root\Pack\Liveries\FA-18C_hornet\Skin becomes root\Pack\Liveries. When
                    // extractedRoot is absolute this prefix is rooted, and Path.Combine then
                    // returns it as it is.
                    if (liveriesIdx >= 0)
                    {
                        // Already in Liveries structure, check if we should go deeper
                        string relativePath = string.Join(Path.DirectorySeparatorChar.ToString(), 
                            pathSegments.Take(liveriesIdx + 1));
                        
                        App.Logger?.LogVerbose("ModsHangar", "MH-3012", $"Normalized DCS livery structure: {relativePath}");
                        return new ImportResult
                        {
                            Success = true,
                            NormalizedPath = Path.Combine(extractedRoot, relativePath),
                            Message = $"Normalized DCS livery structure by locating Liveries folder"
                        };
                    }
                    else
                    {
                        // Standalone livery, return the folder itself
                        App.Logger?.LogVerbose("ModsHangar", "MH-3013", $"Detected standalone DCS livery: {Path.GetFileName(liveryFolder)}");
                        return new ImportResult
                        {
                            Success = true,
                            NormalizedPath = liveryFolder,
                            Message = "Detected standalone DCS livery"
                        };
                    }
                }
            }

            // DCS mods may be packaged with various folder structures
            // Look for entry.lua to find the mod root
            var entryLua = Directory.GetFiles(extractedRoot, "entry.lua", SearchOption.AllDirectories)
                .FirstOrDefault();

            // Only the first entry.lua in enumeration order is used when the archive holds
            // several.
            if (entryLua != null)
            {
                var modRoot = Path.GetDirectoryName(entryLua);
                if (modRoot != null && modRoot != extractedRoot)
                {
                    App.Logger?.LogVerbose("ModsHangar", "MH-3008", $"Normalized DCS mod by locating entry.lua: {modRoot}");
                    return new ImportResult
                    {
                        Success = true,
                        NormalizedPath = modRoot,
                        Message = "Normalized DCS mod structure by locating entry.lua"
                    };
                }
            }

            // Check for common wrapper folders
            var modsFolder = Directory.GetDirectories(extractedRoot, "Mods", SearchOption.AllDirectories)
                .FirstOrDefault();
            
            if (modsFolder != null)
            {
                var parentDir = Path.GetDirectoryName(modsFolder);
                // The result is the folder that contains Mods. Example: root\Wrapper\Mods\tech\X
                // gives root\Wrapper. A Mods folder directly under the root falls through to no
                // normalization.
                if (parentDir != null && parentDir != extractedRoot)
                {
                    App.Logger?.LogVerbose("ModsHangar", "MH-3009", $"Normalized DCS mod by locating Mods folder: {parentDir}");
                    return new ImportResult
                    {
                        Success = true,
                        NormalizedPath = parentDir,
                        Message = "Normalized DCS mod structure by locating Mods folder"
                    };
                }
            }

            App.Logger?.LogVerbose("ModsHangar", "MH-3010", "No normalization needed for DCS mod");
            return new ImportResult
            {
                Success = true,
                NormalizedPath = extractedRoot,
                Message = "No normalization needed"
            };
        }
    }
}
