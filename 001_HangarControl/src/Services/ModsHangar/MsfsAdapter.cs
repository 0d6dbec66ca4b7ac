/*
 * Serves Microsoft Flight Simulator add-ons through the IGameAdapter contract. It finds the
 * Community folder to install into, reads each package's manifest.json for metadata, dependencies
 * and a known add-on label, and narrows an imported or picked folder down to the real package
 * root. SuggestDefaultTarget tries UserCfg.opt overrides through TryGetCustomCommunityPath before
 * it falls back to fixed default folders. ValidateItem uses DescribeMissingManifest when a folder
 * has no manifest and DetectFramework when it has one. The class holds no state, so every call
 * reads the disk fresh. Most read failures are caught and become null, an empty result or the
 * input path.
 */
using System;
using HangarControl.Diagnostics.Services;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Every method decides what counts as a package by whether a manifest.json sits directly
    /// inside a folder, so that file name is the shared rule across detection, validation and
    /// import.
    /// </summary>
    public class MsfsAdapter : IGameAdapter
    {
        public string GameKey => "msfs";
        public string DisplayName => "Microsoft Flight Simulator";

        /// <summary>
        /// Attempts to find a custom Community folder defined in UserCfg.opt
        /// (e.g. InstalledPackagesPath "D:\MyCommunity").
        /// This covers the edge case of users who moved
        /// their MSFS installation to a different drive/folder.
        /// </summary>
        private string? TryGetCustomCommunityPath(string userCfgPath)
        {
            try
            {
                // A missing config file returns null with no warning, because most of the four
                // candidate locations are expected not to exist.
                if (!File.Exists(userCfgPath)) return null;

                var lines = File.ReadAllLines(userCfgPath);
                // Lines are checked in file order. The first InstalledPackagesPath entry whose
                // resolved folder exists wins. An entry pointing at a missing folder only logs a
                // warning, and the scan goes on to later lines.
                foreach (var line in lines)
                {
                    if (line.TrimStart().StartsWith("InstalledPackagesPath", StringComparison.OrdinalIgnoreCase))
                    {
                        // Expected format: InstalledPackagesPath "D:\Path\To\FlightSimulator"
                        // or sometimes with Packages appended
                        int firstQuote = line.IndexOf('"');
                        // Using the last quote rather than the next one takes everything between
                        // the outermost quotes. For the line InstalledPackagesPath "D:\MSFS" this
                        // gives rawPath D:\MSFS. A line with fewer than two quotes fails the check
                        // below and is skipped.
                        int lastQuote = line.LastIndexOf('"');
                        if (firstQuote >= 0 && lastQuote > firstQuote)
                        {
                            string rawPath = line.Substring(firstQuote + 1, lastQuote - firstQuote - 1);

                            // Clean up path format
                            if (!rawPath.EndsWith("Community", StringComparison.OrdinalIgnoreCase) &&
                                !rawPath.EndsWith("Community2024", StringComparison.OrdinalIgnoreCase))
                            {
                                // Check for Community2024 first
                                string path2024 = Path.Combine(rawPath, "Community2024");
                                if (Directory.Exists(path2024)) return path2024;

                                // Check for standard Community
                                rawPath = Path.Combine(rawPath, "Community");
                            }

                            if (Directory.Exists(rawPath))
                            {
                                return rawPath;
                            }
                            else
                            {
                                App.Logger?.LogWarning(LogCategories.ModsHangar, "MH-2113", $"Custom Community path in UserCfg.opt doesn't exist: {rawPath}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or parse exception is logged and turned into null, so
                // SuggestDefaultTarget just moves on to its next candidate.
                App.Logger?.LogWarning(LogCategories.ModsHangar, "MH-2113", $"Failed to parse UserCfg.opt at {userCfgPath}: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Tries to detect third-party popular add-ons by scanning the content of manifest.json.
        /// Popular creators include FlyByWire (A32NX), PMDG, Fenix, WorkingTitle, iniBuilds.
        /// </summary>
        private string? DetectFramework(string sourceAbs)
        {
            string manifestPath = Path.Combine(sourceAbs, "manifest.json");
            // No manifest means no label; ValidateItem only calls this after it has seen the
            // manifest, but the check keeps the method usable on its own.
            if (!File.Exists(manifestPath)) return null;

            try
            {
                string json = File.ReadAllText(manifestPath);
                using JsonDocument doc = JsonDocument.Parse(json);

                // Check title or package_name
                string? name = null;
                // The title is preferred. package_name is used when title is absent or blank,
                // which differs from ReadManifestMetadata, where package_name is used only when
                // title is absent. The name is lower-cased so the substring checks below ignore
                // case.
                if (doc.RootElement.TryGetProperty("title", out var titleProp))
                {
                    name = titleProp.GetString()?.ToLowerInvariant();
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    if (doc.RootElement.TryGetProperty("package_name", out var pkgProp))
                    {
                        name = pkgProp.GetString()?.ToLowerInvariant();
                    }
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The checks run top to bottom and the first match returns. So a name carrying
                    // markers for two labels gets the earlier one: a name with both "a32nx" and
                    // "a380" gets the first label.
                    if (name.Contains("flybywire") || name.Contains("a32nx")) return "FlyByWire A32NX";
                    if (name.Contains("a380") && name.Contains("fbw")) return "FlyByWire A380X";
                    if (name.Contains("fenix") && name.Contains("a320")) return "Fenix A320";
                    // Inside a family branch, a name with no model number still returns the
                    // family's generic label, so matching the family marker never falls through to
                    // later checks.
                    if (name.Contains("pmdg"))
                    {
                        if (name.Contains("737")) return "PMDG 737";
                        if (name.Contains("777")) return "PMDG 777";
                        if (name.Contains("747")) return "PMDG 747";
                        return "PMDG Aircraft";
                    }
                    // "wt-" is a loose marker, so any name containing that text reaches this
                    // branch. For example, "wt-cj4-mod" gives the CJ4 label, and "wt-extras" gives
                    // the generic one.
                    if (name.Contains("workingtitle") || name.Contains("wt-"))
                    {
                        if (name.Contains("g1000")) return "Working Title G1000";
                        if (name.Contains("g3000")) return "Working Title G3000";
                        if (name.Contains("cj4")) return "Working Title CJ4";
                        return "Working Title Mod";
                    }
                    if (name.Contains("inibuilds") || name.Contains("inibuild")) return "iniBuilds Aircraft";
                    if (name.Contains("asobo") || name.Contains("fs-base")) return "Asobo/Microsoft Official";
                }
            }
            catch
            {
                // Ignore parse errors
            }
            return null;
        }

        public (string? Title, string? Creator, string? Version) ReadManifestMetadata(string sourceAbs)
        {
            string manifestPath = Path.Combine(sourceAbs, "manifest.json");
            // A missing manifest returns three nulls, the same shape as the failure path, so
            // callers cannot tell the two apart.
            if (!File.Exists(manifestPath)) return (null, null, null);

            try
            {
                string json = File.ReadAllText(manifestPath);
                using JsonDocument doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                string? title = null;
                // package_name is tried only when title is missing entirely. A present but empty
                // title stays empty.
                if (root.TryGetProperty("title", out var titleProp))
                {
                    title = titleProp.GetString();
                }
                else if (root.TryGetProperty("package_name", out var pkgProp))
                {
                    title = pkgProp.GetString();
                }

                string? creator = null;
                // Each field has its own fallback key. creator is preferred over manufacturer, and
                // package_version over version, in the same way.
                if (root.TryGetProperty("creator", out var creatorProp))
                {
                    creator = creatorProp.GetString();
                }
                else if (root.TryGetProperty("manufacturer", out var manProp))
                {
                    creator = manProp.GetString();
                }

                string? version = null;
                if (root.TryGetProperty("package_version", out var verProp))
                {
                    version = verProp.GetString();
                }
                else if (root.TryGetProperty("version", out var verProp2))
                {
                    version = verProp2.GetString();
                }

                return (title, creator, version);
            }
            catch (Exception ex)
            {
                // GetString throws when a property holds a non-string value. One bad field
                // therefore blanks all three values, not just the faulty one.
                App.Logger?.LogWarning(LogCategories.ModsHangar, "MH-2301", $"Failed to read manifest metadata from '{sourceAbs}': {ex.Message}");
                return (null, null, null);
            }
        }

        /// <summary>
        /// Returns the first existing folder from a fixed priority list. The four UserCfg.opt
        /// overrides come first, newer version before older, and LocalApplicationData before
        /// ApplicationData within each version. Six default folders follow. Returns null when none
        /// exist.
        /// </summary>
        public string? SuggestDefaultTarget()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // 1. Check for Custom Community paths in UserCfg.opt (Store 2024)
            string? customStore2024 = TryGetCustomCommunityPath(Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"));
            if (customStore2024 != null)
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2109", $"Detected MSFS 2024 Store custom Community folder: {customStore2024}");
                return customStore2024;
            }

            // 2. Check for Custom Community paths in UserCfg.opt (Steam 2024)
            string? customSteam2024 = TryGetCustomCommunityPath(Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024", "UserCfg.opt"));
            if (customSteam2024 != null)
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2110", $"Detected MSFS 2024 Steam custom Community folder: {customSteam2024}");
                return customSteam2024;
            }

            // 3. Check for Custom Community paths in UserCfg.opt (Store 2020)
            string? customStore2020 = TryGetCustomCommunityPath(Path.Combine(localAppData, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"));
            if (customStore2020 != null)
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2111", $"Detected MSFS 2020 Store custom Community folder: {customStore2020}");
                return customStore2020;
            }

            // 4. Check for Custom Community paths in UserCfg.opt (Steam 2020)
            string? customSteam2020 = TryGetCustomCommunityPath(Path.Combine(roamingAppData, "Microsoft Flight Simulator", "UserCfg.opt"));
            if (customSteam2020 != null)
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2112", $"Detected MSFS 2020 Steam custom Community folder: {customSteam2020}");
                return customSteam2020;
            }

            // We will scan for both Store and Steam MSFS 2020/2024 default paths in order of likelihood.
            
            // MSFS 2024 Microsoft Store (default)
            string storePath2024 = Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "Packages", "Community2024");
            // For each 2024 location, Community2024 is checked before Community, so if both
            // folders exist the 2024-named one is chosen.
            if (Directory.Exists(storePath2024))
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2104", $"Detected MSFS 2024 Store default Community2024 folder");
                return storePath2024;
            }
            
            string storePath2024Alt = Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "Packages", "Community");
            if (Directory.Exists(storePath2024Alt))
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2104", $"Detected MSFS 2024 Store default Community folder");
                return storePath2024Alt;
            }

            // MSFS 2020 Microsoft Store (default)
            string storePath2020 = Path.Combine(localAppData, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "Packages", "Community");
            if (Directory.Exists(storePath2020))
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2105", $"Detected MSFS 2020 Store default Community folder");
                return storePath2020;
            }

            // MSFS 2024 Steam (default)
            string steamPath2024 = Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024", "Packages", "Community2024");
            if (Directory.Exists(steamPath2024))
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2106", $"Detected MSFS 2024 Steam default Community2024 folder");
                return steamPath2024;
            }
            
            string steamPath2024Alt = Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024", "Packages", "Community");
            if (Directory.Exists(steamPath2024Alt))
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2106", $"Detected MSFS 2024 Steam default Community folder");
                return steamPath2024Alt;
            }

            // MSFS 2020 Steam (default)
            string steamPath2020 = Path.Combine(roamingAppData, "Microsoft Flight Simulator", "Packages", "Community");
            if (Directory.Exists(steamPath2020))
            {
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2107", $"Detected MSFS 2020 Steam default Community folder");
                return steamPath2020;
            }

            // A null result must be handled by the caller; nothing here creates a folder.
            App.Logger?.LogWarning(LogCategories.ModsHangar, "MH-2108", $"No MSFS installation detected");
            return null;
        }

        /// <summary>
        /// Tries to figure out where the real MSFS "package" folder (the one with manifest.json
        /// directly in it) is, given the folder the user picked.
        ///
        /// Handles the two common ways someone hands over a mod pack:
        ///   1. They picked the MSFS "Community" folder itself, or a folder that just contains one package folder.
        ///   2. They picked a zip that got unpacked one level too deep, so we have to go look inside it.
        /// </summary>
        public static string ResolvePackageRoot(string sourceAbs)
        {
            // Any exception in the checks below falls through to the final return, so the input is
            // returned unchanged.
            try
            {
                // A blank or non-existent path is handed back as given, not null, so the caller's
                // later checks see the same value.
                if (string.IsNullOrWhiteSpace(sourceAbs) || !Directory.Exists(sourceAbs))
                    return sourceAbs;

                // Already looks like a package folder, nothing to do.
                if (File.Exists(Path.Combine(sourceAbs, "manifest.json")))
                    return sourceAbs;

                // If this includes a Community folder, look at what is inside it.
                string communityDir = Path.Combine(sourceAbs, "Community");
                // This only applies when Community holds exactly one folder and that folder has a
                // manifest. Several packages, or one without a manifest, fall through to the next
                // checks.
                if (Directory.Exists(communityDir))
                {
                    var packages = Directory.GetDirectories(communityDir);
                    if (packages.Length == 1 && File.Exists(Path.Combine(packages[0], "manifest.json")))
                        return packages[0];
                }

                // Only one folder inside and it has a manifest in it, that is the package.
                var subDirs = Directory.GetDirectories(sourceAbs);
                if (subDirs.Length == 1 && File.Exists(Path.Combine(subDirs[0], "manifest.json")))
                    return subDirs[0];

                // Last resort, search all subfolders and use the manifest only if there is exactly one.
                var manifests = Directory.GetFiles(sourceAbs, "manifest.json", SearchOption.AllDirectories)
                                         .Take(2)
                                         .ToList();
                if (manifests.Count == 1)
                {
                    var parent = Path.GetDirectoryName(manifests[0]);
                    // GetDirectoryName can return null or empty for a root-level path; then the
                    // original argument is kept.
                    if (!string.IsNullOrEmpty(parent))
                        return parent!;
                }
            }
            catch
            {
                // Fall through and use the original argument, a mod folder we cannot
                // read shouldn't blow up the whole import.
            }

            return sourceAbs;
        }

        /// <summary>
        /// For the import path - describes what is missing when we can't find a manifest.json
        /// directly in the given folder, so the user sees something more useful than just "invalid folder".
        /// </summary>
        public static string? DescribeMissingManifest(string folderAbs, string displayName)
        {
            // Returns null when there is nothing to explain: the path is blank or missing, the
            // manifest is present, or an error occurs. ValidateItem then uses its own shorter
            // message.
            try
            {
                if (string.IsNullOrWhiteSpace(folderAbs) || !Directory.Exists(folderAbs))
                    return null;

                if (File.Exists(Path.Combine(folderAbs, "manifest.json")))
                    return null;

                // First look only at the folders directly inside; the deeper search below
                // is limited in depth so a huge or oddly-nested folder doesn't slow this down.
                var directlyUnder = Directory.GetDirectories(folderAbs)
                    .Where(d => File.Exists(Path.Combine(d, "manifest.json")))
                    .Select(d => Path.GetFileName(d))
                    .ToList();

                // Two or more direct packages list up to three names and count the rest. For
                // example, five packages a to e give "'a', 'b', 'c' and 2 more".
                if (directlyUnder.Count >= 2)
                {
                    var names = string.Join(", ", directlyUnder.Take(3).Select(n => $"'{n}'"));
                    var extra = directlyUnder.Count > 3 ? $" and {directlyUnder.Count - 3} more" : "";
                    return $"'{displayName}' isn't an addon itself, it's a folder holding {directlyUnder.Count} addons ({names}{extra}). " +
                           $"MSFS expects each addon folder (the one with manifest.json in it) to sit straight inside the Community folder, so it may not load from here. " +
                           $"To fix it, open the container, remove '{displayName}' and use Scan Folder on it so each addon gets added on its own.";
                }

                if (directlyUnder.Count == 1)
                {
                    return $"The actual addon in '{displayName}' is one folder down, in '{displayName}\\{directlyUnder[0]}'. " +
                           $"MSFS expects each addon folder (the one with manifest.json in it) to sit straight inside the Community folder, so it may not load from here. " +
                           $"To fix it, open the container, remove '{displayName}' and add the '{directlyUnder[0]}' folder instead.";
                }

                // Direct children are already ruled out, so any hit lies at least two folders
                // down. The search is capped by MaxRecursionDepth 3, skips folders it cannot open,
                // and stops lazily after the second file.
                var anyNested = Directory.EnumerateFiles(folderAbs, "manifest.json",
                        new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true })
                    .Take(2)
                    .ToList();

                if (anyNested.Count > 0)
                {
                    // Reports the path relative to the chosen folder, using the first file
                    // enumerated. For example, C:\X with C:\X\a\b\manifest.json gives a\b. With
                    // two hits, only the first is named and the note says there are more.
                    var relative = Path.GetRelativePath(folderAbs, Path.GetDirectoryName(anyNested[0]) ?? folderAbs);
                    var more = anyNested.Count > 1 ? " (there's more than one in there)" : "";
                    return $"The actual addon in '{displayName}' is buried a few folders down, in '{displayName}\\{relative}'{more}. " +
                           $"MSFS expects each addon folder (the one with manifest.json in it) to sit straight inside the Community folder, so it may not load from here. " +
                           $"To fix it, open the container, remove this entry and add the folder that has manifest.json in it instead.";
                }

                // Reached when no manifest turns up within the depth limit; a manifest deeper than
                // that also ends up with this message.
                return $"'{displayName}' has no manifest.json anywhere inside, so MSFS won't see it as an addon. " +
                       $"If it's a livery or files that belong inside another addon, put them there instead. If it isn't meant for the Community folder at all, you can ignore this.";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only folder items whose source exists are checked. Other item types and missing sources
        /// give an empty list.
        /// </summary>
        public IEnumerable<ValidationIssue> ValidateItem(ContainerItem item, string sourceAbs, string targetAbs)
        {
            var issues = new List<ValidationIssue>();

            // Check if it is a valid folder source with manifest.json
            if (item.Type == ItemType.Folder && Directory.Exists(sourceAbs))
            {
                string manifestPath = Path.Combine(sourceAbs, "manifest.json");
                if (!File.Exists(manifestPath))
                {
                    // The display name is the last segment of the target after trailing separators
                    // are trimmed. For example, C:\Community\MyMod\ gives MyMod. If the target
                    // yields a blank name, the source folder's name is used.
                    var folderName = Path.GetFileName(targetAbs.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (string.IsNullOrWhiteSpace(folderName))
                        folderName = Path.GetFileName(sourceAbs.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

                    // A missing manifest is only a warning, since the folder may still be meant as
                    // non-addon content, as the messages from DescribeMissingManifest say.
                    issues.Add(new ValidationIssue
                    {
                        Severity = IssueSeverity.Warning,
                        Code = "MSFS_NO_MANIFEST",
                        Message = DescribeMissingManifest(sourceAbs, folderName!)
                                  ?? $"'{folderName}' has no manifest.json in it, so MSFS may not see it as an addon.",
                        ItemId = item.Id
                    });
                }
                else
                {
                    // The Info issue is added only when the manifest exists and its name matches a
                    // known label; an unrecognized or unreadable manifest adds nothing.
                    string? framework = DetectFramework(sourceAbs);
                    if (!string.IsNullOrWhiteSpace(framework))
                    {
                        App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2201", $"Detected MSFS framework: {framework}");
                        issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Info,
                            Code = "MSFS_FRAMEWORK_DETECTED",
                            Message = "Detected: " + framework,
                            ItemId = item.Id
                        });
                    }
                }
            }

            return issues;
        }

        public IEnumerable<DependencyRef> GetDependencies(string sourceAbs)
        {
            string manifestPath = Path.Combine(sourceAbs, "manifest.json");
            // A missing manifest means no dependencies rather than an error.
            if (!File.Exists(manifestPath)) return Enumerable.Empty<DependencyRef>();

            try
            {
                string json = File.ReadAllText(manifestPath);
                using JsonDocument doc = JsonDocument.Parse(json);
                
                var dependencies = new List<DependencyRef>();
                if (doc.RootElement.TryGetProperty("dependencies", out var depsProp))
                {
                    // EnumerateArray throws when dependencies is not a JSON array. The catch below
                    // then returns an empty list, discarding nothing partial because the list is
                    // never returned.
                    foreach (var dep in depsProp.EnumerateArray())
                    {
                        // Entries without a name, or whose name is blank after null becomes "",
                        // are skipped. The version stays optional and is null when package_version
                        // is absent.
                        if (dep.TryGetProperty("name", out var nameProp))
                        {
                            string name = nameProp.GetString() ?? "";
                            string? version = dep.TryGetProperty("package_version", out var verProp) ? verProp.GetString() : null;

                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                // The dependency name serves as both the identifier and the
                                // display text, so matching against installed packages depends on
                                // that exact string.
                                dependencies.Add(new DependencyRef
                                {
                                    Id = name,
                                    Version = version,
                                    DisplayName = name
                                });
                            }
                        }
                    }
                }
                if (dependencies.Count > 0)
                    App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2102", $"Found {dependencies.Count} dependencies in manifest.json");
                return dependencies;
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(LogCategories.ModsHangar, "MH-2103", $"Failed to parse manifest.json dependencies: {ex.Message}");
                return Enumerable.Empty<DependencyRef>();
            }
        }

        /// <summary>
        /// Tries three narrowing steps in order and returns at the first that applies. Unlike
        /// ResolvePackageRoot, a Community subfolder always ends the search here, even when it
        /// holds several packages.
        /// </summary>
        public ImportResult NormalizeImport(string extractedRoot)
        {
            // 1. Search for "Community" subfolder in root (common structure)
            string communitySubfolder = Path.Combine(extractedRoot, "Community");
            // Once a Community subfolder exists, a result is always returned from this block. It
            // is either its single manifest-bearing package or Community itself, so steps 2 and 3
            // never run for such archives.
            if (Directory.Exists(communitySubfolder))
            {
                // If there's only one folder inside Community subfolder, flatten it into containerPackages
                var communityDirs = Directory.GetDirectories(communitySubfolder);
                if (communityDirs.Length == 1)
                {
                    string packageFolder = communityDirs[0];
                    if (File.Exists(Path.Combine(packageFolder, "manifest.json")))
                    {
                        App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2202", $"Normalized MSFS import by extracting package from Community folder");
                        return new ImportResult
                        {
                            Success = true,
                            NormalizedPath = packageFolder,
                            Message = "Extracted package from Community folder: " + Path.GetFileName(packageFolder)
                        };
                    }
                }

                // Otherwise use the Community subfolder itself as the import root
                App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2203", $"Normalized MSFS import by flattening Community subfolder");
                return new ImportResult
                {
                    Success = true,
                    NormalizedPath = communitySubfolder,
                    Message = "Flattened Community subfolder"
                };
            }

            // 2. Does the root hold a single subfolder containing manifest.json?
            var subDirs = Directory.GetDirectories(extractedRoot);
            // Reached only without a Community subfolder. A single child with a manifest becomes
            // the package root.
            if (subDirs.Length == 1)
            {
                string subDir = subDirs[0];
                if (File.Exists(Path.Combine(subDir, "manifest.json")))
                {
                    App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2204", $"Normalized MSFS import by flattening nested package folder");
                    return new ImportResult
                    {
                        Success = true,
                        NormalizedPath = subDir,
                        Message = "Flattened nested package: " + Path.GetFileName(subDir)
                    };
                }
            }

            // 3. Scan all subfolders for manifest.json and use it if exactly one is found
            var manifests = Directory.GetFiles(extractedRoot, "manifest.json", SearchOption.AllDirectories).Take(5).ToList();
            if (manifests.Count == 1)
            {
                string? manifestDir = Path.GetDirectoryName(manifests[0]);
                // A lone manifest directly in extractedRoot needs no narrowing, so it falls
                // through to the unchanged root.
                if (manifestDir != null && manifestDir != extractedRoot)
                {
                    App.Logger?.LogVerbose(LogCategories.ModsHangar, "MH-2205", $"Normalized MSFS import by locating manifest.json: {manifestDir}");
                    return new ImportResult
                    {
                        Success = true,
                        NormalizedPath = manifestDir,
                        Message = "Located package root by finding manifest.json"
                    };
                }
            }

            // Success is true even when nothing was narrowed. The root comes back as is with no
            // message, and this method never reports failure itself.
            return new ImportResult { Success = true, NormalizedPath = extractedRoot };
        }
    }
}
