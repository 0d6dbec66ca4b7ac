/*
 * Adapts the mod hangar to American Truck Simulator and Euro Truck Simulator 2 mods.
 * SuggestDefaultTarget looks for a mod folder under Documents. ValidateItem checks one item's
 * source on disk and reports problems as issues rather than exceptions. NormalizeImport picks
 * which folder of an extracted archive is the mod root. No method writes to disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

public class AtsAdapter : IGameAdapter
{
    public string GameKey => "ats";
    public string DisplayName => "American/Euro Truck Simulator";
    
    /// <summary>
    /// Returns the ATS Documents mod folder if it exists, otherwise the ETS2 one, so ATS wins when
    /// both exist. Workshop folders are only logged, never returned.
    /// </summary>
    public string SuggestDefaultTarget()
    {
        var documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        
        // Check for ATS mod directory
        var atsModDir = Path.Combine(documents, "American Truck Simulator", "mod");
        if (Directory.Exists(atsModDir))
        {
            return atsModDir;
        }
        
        // Check for ETS2 mod directory
        var ets2ModDir = Path.Combine(documents, "Euro Truck Simulator 2", "mod");
        if (Directory.Exists(ets2ModDir))
        {
            return ets2ModDir;
        }
        
        // Check for Steam Workshop path
        var steamPath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86),
            "Steam", "steamapps", "workshop", "content"
        );
        
        // ATS Steam Workshop ID: 270880
        var atsWorkshop = Path.Combine(steamPath, "270880");
        if (Directory.Exists(atsWorkshop))
        {
            HangarControl.App.Logger?.LogVerbose("ModsHangar", "MH-2201", $"Found ATS Steam Workshop mods at {atsWorkshop} (read-only)");
        }
        
        // ETS2 Steam Workshop ID: 227300
        var ets2Workshop = Path.Combine(steamPath, "227300");
        if (Directory.Exists(ets2Workshop))
        {
            HangarControl.App.Logger?.LogVerbose("ModsHangar", "MH-2202", $"Found ETS2 Steam Workshop mods at {ets2Workshop} (read-only)");
        }
        
        // Null is returned whenever neither Documents mod folder exists, even if a Workshop folder
        // was found.
        return null;
    }
    
    /// <summary>
    /// A File item gets at most one issue and a Folder item at most one. An item of any other type
    /// gets an empty list.
    /// </summary>
    public IEnumerable<ValidationIssue> ValidateItem(ContainerItem item, string sourceAbs, string targetAbs)
    {
        var issues = new List<ValidationIssue>();
        
        // Check if the item is a .scs file (ATS/ETS2 mod format)
        if (item.Type == ItemType.File)
        {
            // Lower-casing makes the match case-insensitive, so "Truck.SCS" is checked as an SCS
            // file. .zip and .7z files pass without any issue.
            var ext = Path.GetExtension(sourceAbs).ToLowerInvariant();
            if (ext == ".scs")
            {
                if (!File.Exists(sourceAbs))
                {
                    issues.Add(new ValidationIssue
                    {
                        Severity = IssueSeverity.Error,
                        Code = "ATS_FILE_NOT_FOUND",
                        Message = $"SCS file not found: {sourceAbs}",
                        ItemId = item.Id
                    });
                }
                else
                {
                    // Check the file size for plausibility
                    var fileInfo = new FileInfo(sourceAbs);
                    // Both bounds are strict: 1023 bytes warns but 1024 does not. 2147483648 is 2
                    // GiB, so exactly 2 GiB passes and one byte more warns.
                    if (fileInfo.Length < 1024) // Arbitrary small size check
                    {
                        issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Warning,
                            Code = "ATS_SMALL_SCS",
                            Message = "SCS file is unusually small, may be incomplete",
                            ItemId = item.Id
                        });
                    }
                    else if (fileInfo.Length > 2147483648) // >2GB warning
                    {
                        issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Warning,
                            Code = "ATS_LARGE_SCS",
                            Message = "SCS file is very large, deployment may be slow",
                            ItemId = item.Id
                        });
                    }
                }
            }
            else if (ext != ".zip" && ext != ".7z")
            {
                // Warn about unexpected file types
                issues.Add(new ValidationIssue
                {
                    Severity = IssueSeverity.Warning,
                    Code = "ATS_UNKNOWN_FORMAT",
                    Message = "File is not a .scs mod file (ATS/ETS2 standard format)",
                    ItemId = item.Id
                });
            }
        }
        
        // Check if the item is a folder that might contain mod structure
        if (item.Type == ItemType.Folder)
        {
            // A Folder item whose source is missing gets no issue at all.
            if (Directory.Exists(sourceAbs))
            {
                var hasDef = Directory.Exists(Path.Combine(sourceAbs, "def"));
                var hasVehicle = Directory.Exists(Path.Combine(sourceAbs, "vehicle"));
                var hasMap = Directory.Exists(Path.Combine(sourceAbs, "map"));
                
                // Any one of def, vehicle or map at the top level is enough; deeper folders are
                // not searched.
                if (!hasDef && !hasVehicle && !hasMap)
                {
                    issues.Add(new ValidationIssue
                    {
                        Severity = IssueSeverity.Info,
                        Code = "ATS_UNUSUAL_STRUCTURE",
                        Message = "Folder doesn't contain typical ATS/ETS2 mod structure (def, vehicle, or map folders)",
                        ItemId = item.Id
                    });
                }
            }
        }
        
        return issues;
    }
    
    /// <summary>
    /// Returns a new empty list for any path without touching the disk.
    /// </summary>
    public IEnumerable<DependencyRef> GetDependencies(string sourceAbs)
    {
        // ATS/ETS2 mods are typically self-contained
        return new List<DependencyRef>();
    }
    
    /// <summary>
    /// Every return reports Success = true; only NormalizedPath and Message differ. The checks run
    /// in order: standard folders at the root, the same test one level down, then a lone .scs file.
    /// Directory.GetDirectories throws if extractedRoot does not exist, and that exception is not
    /// caught here.
    /// </summary>
    public ImportResult NormalizeImport(string extractedRoot)
    {
        // ATS/ETS2 mod structure detection
        // Standard structure: def/, vehicle/, map/, material/, etc.
        
        var standardFolders = new[] { "def", "vehicle", "map", "material", "model", "sound" };
        var hasStandardStructure = standardFolders.Any(folder => 
            Directory.Exists(Path.Combine(extractedRoot, folder))
        );
        
        if (hasStandardStructure)
        {
            // Already in standard structure
            return new ImportResult
            {
                Success = true,
                NormalizedPath = extractedRoot,
                Message = "Mod structure is already normalized"
            };
        }
        
        // Check for nested structure (e.g., ModName/def/...)
        var subdirs = Directory.GetDirectories(extractedRoot);
        // The first subfolder, in GetDirectories order, that holds any standard folder becomes the
        // root. Nothing is moved; for example, root/MyMod/def makes root/MyMod the returned path.
        foreach (var subdir in subdirs)
        {
            var hasStandardInSubdir = standardFolders.Any(folder =>
                Directory.Exists(Path.Combine(subdir, folder))
            );
            
            if (hasStandardInSubdir)
            {
                return new ImportResult
                {
                    Success = true,
                    NormalizedPath = subdir,
                    Message = $"Normalized structure by moving up from nested folder: {Path.GetFileName(subdir)}"
                };
            }
        }
        
        // Check if it's a single .scs file (ATS/ETS2 often comes as .scs which is just an archive)
        var scsFiles = Directory.GetFiles(extractedRoot, "*.scs");
        // This requires exactly one .scs file and no subfolders. Two .scs files, or one next to a
        // subfolder, fall through to the warning result, which still reports success.
        if (scsFiles.Length == 1 && subdirs.Length == 0)
        {
            return new ImportResult
            {
                Success = true,
                NormalizedPath = extractedRoot,
                Message = "SCS file detected, no extraction needed"
            };
        }
        
        // Return the extracted root as-is
        return new ImportResult
        {
            Success = true,
            NormalizedPath = extractedRoot,
            Message = "Warning: Could not detect standard ATS/ETS2 mod structure"
        };
    }
}
