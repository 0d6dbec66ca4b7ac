/*
 * Implements the X-Plane game adapter: it locates an install, checks an extracted add-on folder,
 * reads the folder's declared dependencies and picks the root to import. SuggestDefaultTarget
 * probes fixed folders under Program Files and then under Steam's common folder, and returns the
 * first one that exists. ValidateItem inspects only folder items that exist on disk, and every
 * issue it raises is a warning. GetDependencies merges entries from acf.json and Dependencies.txt
 * into one list, parsing each file in its own try block so a failure in one still keeps the
 * other's results. NormalizeImport substitutes a lone child folder for the extracted root when
 * that child looks like an add-on.
 */
using System.IO;
using System.Text.Json;
using HangarControl.Models.ModsHangar;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.ModsHangar;

/// <summary>
/// Adapter for X-Plane addons
/// Recognized items: aircraft (plugins, acf.json, .acf), scenery (Earth nav data, .dsf), platform plugin folders
/// Validation: folder structure, acf.json if present
/// Dependencies: acf.json dependencies and required_plugins, Dependencies.txt
/// </summary>
public class XPlaneAdapter : IGameAdapter
{
    public string GameKey => "xplane";
    public string DisplayName => "X-Plane";

    /// <summary>
    /// Probe order decides ties: version 12 beats 11, and a direct install beats Steam. If both
    /// "X-Plane 12" under Program Files and a Steam copy exist, the Program Files path is returned.
    /// Null means none of the four folders exists.
    /// </summary>
    public string? SuggestDefaultTarget()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        
        // Try X-Plane 12 first
        var xplane12 = Path.Combine(programFiles, "X-Plane 12");
        if (Directory.Exists(xplane12))
        {
            App.Logger?.LogVerbose("ModsHangar", "MH-2301", $"Detected X-Plane 12 installation");
            return xplane12;
        }
        
        // Try X-Plane 11
        var xplane11 = Path.Combine(programFiles, "X-Plane 11");
        if (Directory.Exists(xplane11))
        {
            App.Logger?.LogVerbose("ModsHangar", "MH-2302", $"Detected X-Plane 11 installation");
            return xplane11;
        }
        
        // Check Steam
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // Only the default Steam library under Program Files (x86) is probed; libraries at other
        // locations are not searched.
        var steamPath = Path.Combine(programFilesX86, "Steam", "steamapps", "common");
        
        var steamXp12 = Path.Combine(steamPath, "X-Plane 12");
        if (Directory.Exists(steamXp12))
        {
            App.Logger?.LogVerbose("ModsHangar", "MH-2303", $"Detected X-Plane 12 Steam installation");
            return steamXp12;
        }
        
        var steamXp11 = Path.Combine(steamPath, "X-Plane 11");
        if (Directory.Exists(steamXp11))
        {
            App.Logger?.LogVerbose("ModsHangar", "MH-2304", $"Detected X-Plane 11 Steam installation");
            return steamXp11;
        }
        
        App.Logger?.LogWarning("ModsHangar", "MH-2305", $"No X-Plane installation detected");
        return null;
    }

    /// <summary>
    /// Items that are not folders, or whose source path does not exist, get an empty list.
    /// </summary>
    public IEnumerable<ValidationIssue> ValidateItem(ContainerItem item, string sourceAbs, string targetAbs)
    {
        var issues = new List<ValidationIssue>();
        
        if (item.Type == ItemType.Folder && Directory.Exists(sourceAbs))
        {
            // Check for expected X-Plane structure
            var hasAircraftContent = Directory.Exists(Path.Combine(sourceAbs, "plugins")) ||
                                     File.Exists(Path.Combine(sourceAbs, "acf.json")) ||
                                     Directory.GetFiles(sourceAbs, "*.acf").Any();
            // The .dsf search walks every subdirectory, so a tile nested deep in the tree still
            // counts as scenery, at the cost of enumerating the whole tree.
            var hasSceneryContent = Directory.Exists(Path.Combine(sourceAbs, "Earth nav data")) ||
                                    Directory.GetFiles(sourceAbs, "*.dsf", SearchOption.AllDirectories).Any();
            // Platform folders mark a bare plugin folder that has no aircraft or scenery markers.
            var hasPlatformFolders = Directory.Exists(Path.Combine(sourceAbs, "win_x64")) || 
                                    Directory.Exists(Path.Combine(sourceAbs, "mac_x64")) ||
                                    Directory.Exists(Path.Combine(sourceAbs, "lin_x64"));
            
            // Must have at least one recognizable X-Plane structure
            if (!hasAircraftContent && !hasSceneryContent && !hasPlatformFolders)
            {
                // Raised only when none of the three signatures match, for example a folder
                // holding just a readme.
                issues.Add(new ValidationIssue
                {
                    Severity = IssueSeverity.Warning,
                    Code = "XPLANE_UNKNOWN_STRUCTURE",
                    Message = "Folder doesn't appear to contain a standard X-Plane add-on structure",
                    ItemId = item.Id
                });
            }
            
            // Check acf.json if present
            var acfJsonPath = Path.Combine(sourceAbs, "acf.json");
            // The file is parsed only to prove it is valid JSON; its contents are not examined
            // here, and the document is disposed on leaving the block.
            if (File.Exists(acfJsonPath))
            {
                try
                {
                    var json = File.ReadAllText(acfJsonPath);
                    using var doc = JsonDocument.Parse(json);
                    App.Logger?.LogVerbose("ModsHangar", "MH-2306", $"Valid acf.json found in {Path.GetFileName(sourceAbs)}");
                }
                catch (Exception ex)
                {
                    // Any exception lands here, including a read failure, so an unreadable file
                    // also gets this code.
                    issues.Add(new ValidationIssue
                    {
                        Severity = IssueSeverity.Warning,
                        Code = "XPLANE_INVALID_ACF_JSON",
                        Message = "acf.json file exists but is not valid JSON",
                        ItemId = item.Id
                    });
                    App.Logger?.LogWarning("ModsHangar", "MH-2307", $"Invalid acf.json in {Path.GetFileName(sourceAbs)}: {ex.Message}");
                }
            }
            
            // Aircraft should have .acf file
            if (!Directory.GetFiles(sourceAbs, "*.acf").Any() && hasAircraftContent)
            {
                // hasAircraftContent can be true from plugins or acf.json alone, so a folder with
                // plugins but no top-level .acf gets this warning. GetFiles without a search
                // option looks only at the top directory, so an .acf file in a subfolder is not
                // seen.
                issues.Add(new ValidationIssue
                {
                    Severity = IssueSeverity.Warning,
                    Code = "XPLANE_NO_ACF",
                    Message = "Aircraft folder detected but no .acf file found",
                    ItemId = item.Id
                });
            }
        }
        
        return issues;
    }

    public IEnumerable<DependencyRef> GetDependencies(string sourceAbs)
    {
        var deps = new List<DependencyRef>();
        
        // A missing source gives an empty list rather than an exception.
        if (!Directory.Exists(sourceAbs))
            return deps;
        
        // Check acf.json for dependencies
        var acfJsonPath = Path.Combine(sourceAbs, "acf.json");
        if (File.Exists(acfJsonPath))
        {
            try
            {
                var json = File.ReadAllText(acfJsonPath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                
                // Expects an array of objects with a name and an optional version. If it is not an
                // array, EnumerateArray throws into the catch below. Entries added before that
                // point stay in the list, and required_plugins is not read.
                if (root.TryGetProperty("dependencies", out var dependenciesProp))
                {
                    foreach (var dep in dependenciesProp.EnumerateArray())
                    {
                        if (dep.TryGetProperty("name", out var nameProp))
                        {
                            var name = nameProp.GetString() ?? "";
                            // A missing version gives null; a version that is present but not a
                            // string makes GetString throw and ends acf.json processing.
                            var version = dep.TryGetProperty("version", out var verProp) ? verProp.GetString() : null;
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                deps.Add(new DependencyRef
                                {
                                    Id = name,
                                    Version = version,
                                    DisplayName = name
                                });
                            }
                        }
                    }
                }
                
                // Check for required_plugins
                if (root.TryGetProperty("required_plugins", out var requiredProp))
                {
                    // required_plugins entries are plain strings and are recorded without a
                    // version.
                    foreach (var plugin in requiredProp.EnumerateArray())
                    {
                        var pluginName = plugin.GetString() ?? "";
                        if (!string.IsNullOrWhiteSpace(pluginName))
                        {
                            deps.Add(new DependencyRef
                            {
                                Id = pluginName,
                                DisplayName = pluginName
                            });
                        }
                    }
                }
                
                // The list was empty before this file was read, so this count covers acf.json
                // alone.
                if (deps.Count > 0)
                {
                    App.Logger?.LogVerbose("ModsHangar", "MH-2308", $"Found {deps.Count} dependencies in acf.json");
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("ModsHangar", "MH-2309", $"Failed to parse X-Plane acf.json: {ex.Message}");
            }
        }
        
        // Check Dependencies.txt
        var depsPath = Path.Combine(sourceAbs, "Dependencies.txt");
        if (File.Exists(depsPath))
        {
            try
            {
                // Each line is trimmed, and blank lines and lines starting with # are skipped.
                // Every other line becomes an ID as written, and there is no de-duplication, so a
                // name listed in both files yields two entries.
                var lines = File.ReadAllLines(depsPath);
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmed) && !trimmed.StartsWith("#"))
                    {
                        deps.Add(new DependencyRef
                        {
                            Id = trimmed,
                            DisplayName = trimmed
                        });
                    }
                }
                
                // This count is the running total, so it includes entries already taken from
                // acf.json.
                if (deps.Count > 0)
                {
                    App.Logger?.LogVerbose("ModsHangar", "MH-2310", $"Found {deps.Count} dependencies in Dependencies.txt");
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("ModsHangar", "MH-2311", $"Failed to parse Dependencies.txt: {ex.Message}");
            }
        }
        
        return deps;
    }

    /// <summary>
    /// Flattening happens only when the root has exactly one subdirectory, and only one level deep.
    /// Loose files beside that folder are ignored: a root with readme.txt and a "MyPlane" folder
    /// holding an .acf returns MyPlane. The markers here include objects and omit acf.json and
    /// platform folders, unlike ValidateItem.
    /// </summary>
    public ImportResult NormalizeImport(string extractedRoot)
    {
        // Flatten nested folders if lonely
        var directories = Directory.GetDirectories(extractedRoot);
        
        if (directories.Length == 1)
        {
            var onlyDir = directories[0];
            var dirName = Path.GetFileName(onlyDir);
            
            // Check if this looks like an addon folder
            if (Directory.Exists(Path.Combine(onlyDir, "plugins")) ||
                Directory.GetFiles(onlyDir, "*.acf").Any() ||
                Directory.Exists(Path.Combine(onlyDir, "objects")) ||
                Directory.Exists(Path.Combine(onlyDir, "Earth nav data")))
            {
                App.Logger?.LogVerbose("ModsHangar", "MH-2312", $"Normalized X-Plane import by flattening: {dirName}");
                return new ImportResult
                {
                    Success = true,
                    NormalizedPath = onlyDir,
                    Message = $"Flattened nested folder: {dirName}"
                };
            }
        }
        
        // Zero subfolders, several subfolders, or a lone folder without markers all keep the
        // extracted root; Success is true on both paths.
        return new ImportResult
        {
            Success = true,
            NormalizedPath = extractedRoot
        };
    }
}
