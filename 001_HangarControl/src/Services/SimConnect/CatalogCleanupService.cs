/*
 * Performs a one-time repair of JSON catalog files under the user's application data folder, and a
 * marker file makes later startups skip it. RunCleanupIfNeeded runs three passes in a fixed order:
 * the root sim event file, the custom events catalog, and every LVar JSON file. Each pass drops
 * entries whose names fail validation and writes the file back after a backup. The two event
 * passes also fill blank Category, Title and Notes from each entry's name, type, source and code.
 * Every pass catches and logs its own exceptions, so one bad file neither stops the others nor
 * prevents the marker from being written. Once the marker exists, both event catalogs are asked to
 * reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// Cleans up old catalog entries that may have invalid values.
    /// Runs once at startup to ensure catalog integrity.
    /// AGRESSIVELY rebuilds entries with missing/empty fields.
    /// </summary>
    public static class CatalogCleanupService
    {
        /// <summary>
        /// Serializes concurrent callers, so the check for the marker file and the cleanup that
        /// follows cannot interleave and run twice.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Only the existence of this file is checked; its text is informational. Renaming it makes
        /// the cleanup run again on machines that already hold the old marker.
        /// </summary>
        private const string CLEANUP_FLAG_FILE = "catalog_cleaned_v1.flag";

        /// <summary>
        /// Runs catalog cleanup if needed. Should be called at app startup.
        /// </summary>
        public static void RunCleanupIfNeeded()
        {
            // The whole check-then-run sequence sits inside the lock. Two threads cannot both see
            // a missing marker and both rewrite the same files.
            lock (_lock)
            {
                var appDataFolder = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "HangarControl");
                
                var flagFile = Path.Combine(appDataFolder, CLEANUP_FLAG_FILE);
                
                // Check if cleanup was already performed
                if (File.Exists(flagFile))
                {
                    HcLog.Trace("CatalogCleanupService", "[CatalogCleanup] Cleanup already completed, skipping");
                    return;
                }

                HcLog.Trace("CatalogCleanupService", "[CatalogCleanup] Starting automatic catalog cleanup...");

                // Exceptions that escape the passes, such as a failure to create the folder or to
                // write the marker, land in the outer catch. The marker is then never written, so
                // the cleanup is attempted again on the next startup.
                try
                {
                    // Ensures the folder exists so writing the marker cannot fail for lack of a
                    // directory. It does nothing if the folder is already there.
                    Directory.CreateDirectory(appDataFolder);

                    // Clean SimEvent catalog
                    CleanSimEventCatalog(appDataFolder);

                    // Clean CustomEvents catalog
                    CleanCustomEventsCatalog(appDataFolder);

                    // Clean LVar catalogs
                    CleanLVarCatalogs(appDataFolder);

                    // Mark cleanup as done
                    File.WriteAllText(flagFile, $"Catalog cleanup completed on {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
                    HcLog.Trace("CatalogCleanupService", "[CatalogCleanup] Cleanup completed successfully");
                    
                    // Trigger catalog reload AFTER cleanup completes
                    // This ensures catalogs are reloaded with the cleaned data
                    try
                    {
                        // Reloading happens only after the marker has been written. A reload
                        // failure is logged on its own and does not roll back the cleanup or the
                        // marker.
                        SimEventCatalog.Reload();
                        CustomEventsCatalog.Reload();
                    }
                    catch (System.Exception reloadEx)
                    {
                        HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Failed to reload catalogs: {reloadEx.Message}");
                    }
                }
                catch (System.Exception ex)
                {
                    HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Cleanup failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Cleans custom events catalog, removes invalid entries, and rebuilds missing fields.
        /// </summary>
        private static void CleanCustomEventsCatalog(string appDataFolder)
        {
            // The custom events catalog lives in the catalog subfolder, unlike the sim event file,
            // which sits at the folder root.
            var catalogFile = Path.Combine(appDataFolder, "catalog", "hc_events_custom.json");
            
            if (!File.Exists(catalogFile))
            {
                HcLog.Trace("CatalogCleanupService", "[CatalogCleanup] No custom events file found, skipping");
                return;
            }

            try
            {
                // Backup original file
                var backupFile = catalogFile + ".backup_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                // The backup name carries a timestamp to the second, so each run keeps its own
                // copy. Two runs within the same second overwrite each other. This pass never
                // deletes its backup.
                File.Copy(catalogFile, backupFile, overwrite: true);
                HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Backed up to: {backupFile}");

                var json = File.ReadAllText(catalogFile);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };
                // Property names match case-insensitively. JSON that is not an array of objects
                // throws here, and the catch below logs it while leaving the file and its backup
                // in place.
                var entries = JsonSerializer.Deserialize<List<CustomEventEntry>>(json, options);

                // A null or empty list returns before any write, so the file is untouched and the
                // backup remains.
                if (entries == null || entries.Count == 0)
                {
                    HcLog.Trace("CatalogCleanupService", "[CatalogCleanup] No entries to clean");
                    return;
                }

                var originalCount = entries.Count;
                var cleanedEntries = new List<CustomEventEntry>();
                int invalidCount = 0;
                int fixedCount = 0;

                // Entries are changed in place and only the valid ones are copied into
                // cleanedEntries. The output therefore keeps the original order minus the rejected
                // names.
                foreach (var entry in entries)
                {
                    // Validate entry name - skip completely invalid ones
                    if (!IsValidEntryName(entry.Name))
                    {
                        invalidCount++;
                        HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Removing invalid entry: '{entry.Name}'");
                        continue;
                    }

                    // AGGRESSIVE REBUILD: Fix empty fields
                    bool needsFix = false;

                    // Rebuild category if empty
                    if (string.IsNullOrWhiteSpace(entry.Category))
                    {
                        // Each blank field is filled on its own, and the derivations read Name,
                        // Source, Type and Code but never Title or Notes. The order of the three
                        // fills therefore does not change the result.
                        entry.Category = DeriveCategory(entry);
                        needsFix = true;
                    }

                    // Rebuild title if empty
                    if (string.IsNullOrWhiteSpace(entry.Title))
                    {
                        entry.Title = DeriveTitleFromName(entry.Name);
                        needsFix = true;
                    }

                    // Rebuild notes if empty
                    if (string.IsNullOrWhiteSpace(entry.Notes))
                    {
                        entry.Notes = DeriveNotes(entry);
                        needsFix = true;
                    }

                    // An entry counts once even when several of its fields were filled.
                    if (needsFix)
                    {
                        fixedCount++;
                    }

                    cleanedEntries.Add(entry);
                }

                HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Removed {invalidCount} invalid entries, fixed {fixedCount} entries with missing fields");

                // Unlike the sim event pass, this pass writes the file back every time, even when
                // nothing was removed or filled. The output is indented and UTF-8.
                var cleanedJson = JsonSerializer.Serialize(cleanedEntries, options);
                File.WriteAllText(catalogFile, cleanedJson, System.Text.Encoding.UTF8);
                
                HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Custom events: {originalCount} → {cleanedEntries.Count} entries");
            }
            catch (System.Exception ex)
            {
                HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Failed to clean custom events: {ex.Message}");
            }
        }

        /// <summary>
        /// Cleans SimEvent catalog files, removes invalid entries, and rebuilds missing fields.
        /// </summary>
        private static void CleanSimEventCatalog(string appDataFolder)
        {
            // Clean main simconnect-events.json at root
            var rootFile = Path.Combine(appDataFolder, "simconnect-events.json");
            // Only the root-level file is examined; a missing file skips the pass silently.
            if (File.Exists(rootFile))
            {
                CleanSimEventFile(rootFile);
            }
        }
        
        /// <summary>
        /// Cleans a SimEvent file, removes invalid entries, and rebuilds missing fields.
        /// </summary>
        private static void CleanSimEventFile(string filePath)
        {
            try
            {
                HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Checking SimEvent catalog: {filePath}");
                
                // Backup original file
                var backupFile = filePath + ".backup_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                // The backup is taken before the file is read. Any failure later in this method
                // therefore leaves a copy of the untouched file.
                FileOps.CopyOverwrite(filePath, backupFile);
                HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Backed up to: {backupFile}");

                var json = File.ReadAllText(filePath);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };
                // Properties absent from an entry keep the class defaults. For example, a missing
                // Name deserializes as an empty string and then fails validation.
                var entries = JsonSerializer.Deserialize<List<SimEventEntry>>(json, options);

                if (entries == null || entries.Count == 0)
                {
                    HcLog.Trace("CatalogCleanupService", "[CatalogCleanup] No SimEvent entries found");
                    return;
                }

                var originalCount = entries.Count;
                var cleanedEntries = new List<SimEventEntry>();
                int invalidCount = 0;
                int fixedCount = 0;

                foreach (var entry in entries)
                {
                    // Validate entry name - skip completely invalid ones
                    if (!IsValidEntryName(entry.Name))
                    {
                        invalidCount++;
                        HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Removing invalid SimEvent entry: '{entry.Name}'");
                        continue;
                    }

                    // AGGRESSIVE REBUILD: Fix empty fields
                    bool needsFix = false;

                    // Rebuild category if empty
                    if (string.IsNullOrWhiteSpace(entry.Category))
                    {
                        entry.Category = DeriveSimEventCategory(entry);
                        needsFix = true;
                    }

                    // Rebuild title if empty
                    if (string.IsNullOrWhiteSpace(entry.Title))
                    {
                        entry.Title = DeriveTitleFromName(entry.Name);
                        needsFix = true;
                    }

                    // Rebuild notes if empty
                    if (string.IsNullOrWhiteSpace(entry.Notes))
                    {
                        // Every blank sim event note gets the same fixed text. Notes is nullable
                        // here, so a missing or null value is also filled.
                        entry.Notes = "SimConnect Event";
                        needsFix = true;
                    }

                    if (needsFix)
                    {
                        fixedCount++;
                    }

                    cleanedEntries.Add(entry);
                }

                // The file is rewritten only if something was removed or filled. Otherwise the
                // fresh backup is deleted, so clean files leave no backups behind.
                if (invalidCount > 0 || fixedCount > 0)
                {
                    HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] SimEvent catalog: Removed {invalidCount} invalid entries, fixed {fixedCount} entries");
                    
                    var cleanedJson = JsonSerializer.Serialize(cleanedEntries, options);
                    File.WriteAllText(filePath, cleanedJson, System.Text.Encoding.UTF8);
                    
                    HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] SimEvent catalog: {originalCount} → {cleanedEntries.Count} entries");
                }
                else
                {
                    HcLog.Trace("CatalogCleanupService", "[CatalogCleanup] SimEvent catalog is clean, no changes needed");
                    
                    // Remove backup if no changes
                    if (File.Exists(backupFile))
                    {
                        File.Delete(backupFile);
                    }
                }
            }
            catch (System.Exception ex)
            {
                HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Failed to clean SimEvent catalog {filePath}: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Rules are tested top to bottom on the upper-cased name and the first match wins, so
        /// order matters. "AP_NAV1_HOLD" yields "Autopilot", not a radio category.
        /// "AVIONICS_MASTER_SET" skips the NAV rule and reaches "Electrical". "COM_RADIO_SET"
        /// yields "Navigation - Radios". A null name becomes empty and falls through to "Flight
        /// Controls".
        /// </summary>
        private static string DeriveSimEventCategory(SimEventEntry entry)
        {
            var name = entry.Name?.ToUpperInvariant() ?? "";
            
            if (name.Contains("AP_") || name.Contains("AUTOPILOT")) return "Autopilot";
            if (name.Contains("NAV") && !name.Contains("AVIONICS")) return "Navigation - Radios";
            if (name.Contains("COM") && name.Contains("RADIO")) return "Navigation - Radios";
            if (name.Contains("GEAR")) return "Landing Gear";
            if (name.Contains("LIGHT")) return "Lights";
            if (name.Contains("ENGINE") || name.Contains("THROTTLE") || name.Contains("MIXTURE") || name.Contains("PROP")) return "Engine - Controls";
            if (name.Contains("ELEC") || name.Contains("BATTERY") || name.Contains("ALTERNATOR") || name.Contains("AVIONICS")) return "Electrical";
            if (name.Contains("FUEL")) return "Engine - Fuel";
            if (name.Contains("FLAP")) return "Flaps";
            if (name.Contains("SPOILER")) return "Spoilers";
            if (name.Contains("BRAKE")) return "Brakes";
            if (name.Contains("TRIM")) return "Flight Controls - Trim";
            if (name.Contains("AILERON") || name.Contains("ELEVATOR") || name.Contains("RUDDER")) return "Flight Controls - Primary";
            if (name.Contains("PARKING")) return "Ground Operations";
            return "Flight Controls";
        }

        /// <summary>
        /// Cleans LVar catalog files (string arrays format).
        /// </summary>
        private static void CleanLVarCatalogs(string appDataFolder)
        {
            // LVar files sit in their own subfolder. If it is missing, this pass is skipped
            // without logging.
            var lvarsDir = Path.Combine(appDataFolder, "catalog", "lvars");
            if (!Directory.Exists(lvarsDir))
                return;

            try
            {
                // Only top-level *.json files are read; subfolders are not searched.
                var lvarFiles = Directory.GetFiles(lvarsDir, "*.json");
                foreach (var file in lvarFiles)
                {
                    // Each file handles its own exceptions, so one unreadable file does not stop
                    // the rest of the loop.
                    CleanLVarFile(file);
                }
            }
            catch (System.Exception ex)
            {
                HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Failed to clean LVar catalogs: {ex.Message}");
            }
        }

        private static void CleanLVarFile(string filePath)
        {
            try
            {
                var json = File.ReadAllText(filePath);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };
                
                // Try to deserialize as list of strings
                using var doc = JsonDocument.Parse(json);
                // The JSON is parsed first only to check its root kind. Files whose root is an
                // object or a scalar are left untouched.
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Array)
                {
                    // An array holding non-string elements throws here and is logged by the catch.
                    // Null elements come through as null and are then removed by the name filter.
                    var lvars = JsonSerializer.Deserialize<List<string>>(json, options);
                    if (lvars != null)
                    {
                        var originalCount = lvars.Count;
                        var cleanedLvars = lvars.Where(lvar => IsValidLVarName(lvar)).ToList();
                        
                        // A write happens only when at least one name was dropped. The backup has
                        // a fixed name, so each rewrite replaces the previous backup.
                        if (cleanedLvars.Count < originalCount)
                        {
                            // Backup and save
                            var backupFile = filePath + ".backup";
                            File.Copy(filePath, backupFile, overwrite: true);
                            
                            var cleanedJson = JsonSerializer.Serialize(cleanedLvars, options);
                            File.WriteAllText(filePath, cleanedJson, System.Text.Encoding.UTF8);
                            
                            HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] LVar file {Path.GetFileName(filePath)}: {originalCount} → {cleanedLvars.Count}");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                HcLog.Trace("CatalogCleanupService", $"[CatalogCleanup] Failed to clean {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates if an entry name is valid (not garbage like "/2", "1", "~", etc.)
        /// </summary>
        internal static bool IsValidEntryName(string? name)
        {
            // Worked cases: "1" fails the length check, "1A" fails the two-character digit rule,
            // and "1_COM_N1" fails the digit-underscore rule. "__" and "- -" fail the
            // all-separator rule. "AP" and "A1" pass. This method is internal and also serves as
            // the final check for LVar names.
            if (string.IsNullOrWhiteSpace(name))
                return false;

            // Too short (must be at least 2 characters for meaningful event names)
            if (name.Length < 2)
                return false;

            // Single character entries
            if (name.Length <= 2 && char.IsDigit(name[0]))
                return false; // "1", "2"

            // Only a single leading digit followed directly by an underscore is rejected. "10_X"
            // passes because its second character is '0'.
            if (name.Length > 2 && char.IsDigit(name[0]) && name[1] == '_')
                return false; // "1_COM_N1", "2_COM_POWER"

            // Only contains special characters - reject these entirely
            if (name.All(c => c == '_' || c == '-' || char.IsWhiteSpace(c)))
                return false;

            return true;
        }

        /// <summary>
        /// Strips an optional "L:" prefix, matched case-insensitively, and then applies the
        /// entry-name rules to the rest. "L:1" fails, "l:AB" passes and "L:" fails. The kept list
        /// still stores the original string with its prefix.
        /// </summary>
        private static bool IsValidLVarName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            if (name.Length < 2)
                return false;

            // L: prefix is optional but if present, must have more after it
            var cleanName = name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? name.Substring(2) : name;
            if (string.IsNullOrWhiteSpace(cleanName) || cleanName.Length < 2)
                return false;

            return IsValidEntryName(cleanName);
        }

        /// <summary>
        /// Derives a proper category from entry metadata.
        /// </summary>
        private static string DeriveCategory(CustomEventEntry entry)
        {
            // Check Source field first (from MSFS package)
            if (!string.IsNullOrWhiteSpace(entry.Source))
            {
                // Known source substrings are tested in order and map to fixed labels. After them,
                // any non-blank source of up to 40 characters is returned as-is. The name-based
                // rules below are therefore reached only when Source is blank or longer than 40
                // characters.
                if (entry.Source.Contains("PMDG", StringComparison.OrdinalIgnoreCase)) return "PMDG Aircraft";
                if (entry.Source.Contains("A32NX", StringComparison.OrdinalIgnoreCase) || 
                    entry.Source.Contains("FlyByWire", StringComparison.OrdinalIgnoreCase) || 
                    entry.Source.Contains("A380X", StringComparison.OrdinalIgnoreCase)) return "FlyByWire Aircraft";
                if (entry.Source.Contains("iniBuilds", StringComparison.OrdinalIgnoreCase)) return "iniBuilds Aircraft";
                if (entry.Source.Contains("Fenix", StringComparison.OrdinalIgnoreCase)) return "Fenix Aircraft";
                if (entry.Source.Contains("BlackSquare", StringComparison.OrdinalIgnoreCase)) return "BlackSquare Aircraft";
                if (entry.Source.Contains("Aerosoft", StringComparison.OrdinalIgnoreCase)) return "Aerosoft Aircraft";
                
                // For any valid source, use it as category
                if (entry.Source.Length > 0 && entry.Source.Length <= 40)
                    return entry.Source;
            }

            // Derive from event name/type
            var name = entry.Name.ToUpperInvariant();
            
            // These name rules use their own labels and fewer keywords than the sim event version.
            // "NAV" gives "Navigation" rather than "Navigation - Radios", and there is no COM,
            // PROP or AVIONICS-as-electrical rule. Name is non-null here because the entry already
            // passed validation.
            if (name.Contains("AP_") || name.Contains("AUTOPILOT")) return "Autopilot";
            if (name.Contains("NAV") && !name.Contains("AVIONICS")) return "Navigation";
            if (name.Contains("GEAR")) return "Landing Gear";
            if (name.Contains("LIGHT")) return "Lights";
            if (name.Contains("ENGINE") || name.Contains("THROTTLE") || name.Contains("MIXTURE")) return "Engine Controls";
            if (name.Contains("ELEC") || name.Contains("BATTERY") || name.Contains("ALTERNATOR")) return "Electrical";
            if (name.Contains("FUEL")) return "Fuel";
            if (name.Contains("FLAP")) return "Flaps";
            if (name.Contains("BRAKE")) return "Brakes";
            
            // Fallback by type
            var typeTag = entry.Type?.ToUpperInvariant() switch
            {
                "L" => "L:Vars - Aircraft Specific",
                "H" => "H:Events - HTML/Interaction",
                "K" => "K:Events - SimConnect",
                "B" => "B:Events - Binary Variables",
                "A" => "A:Vars - Simulation Variables",
                _ => "Custom Events"
            };
            
            // The type letter is matched case-insensitively. An empty, null or unrecognized type
            // gives "Custom Events".
            return typeTag;
        }

        /// <summary>
        /// Derives a readable title from event name (e.g., "AP_MASTER" -> "Ap Master").
        /// </summary>
        private static string DeriveTitleFromName(string name)
        {
            // Remove type prefix if present (e.g., "L:AP_MASTER" -> "AP_MASTER")
            var cleanName = name;
            // Any single character followed by a colon counts as a prefix, not just known type
            // letters. The name must also be longer than two characters, so "L:" itself is kept.
            if (name.Length > 2 && name[1] == ':')
            {
                cleanName = name.Substring(2);
            }

            // Convert underscores to spaces and proper case
            var words = cleanName.Split(new[] { '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w =>
                {
                    // Words of up to three characters that have no lowercase letters stay
                    // unchanged, such as "AP" or "N1". Longer words in the listed set are
                    // upper-cased, and every other word is capitalized. "L:AP_MASTER" becomes "AP
                    // Master", and "OVHD_panel" becomes "OVHD Panel".
                    if (w.Length <= 3 && w == w.ToUpperInvariant())
                        return w; // Keep short acronyms as-is
                    var upper = w.ToUpperInvariant();
                    return upper switch
                    {
                        "OVHD" or "EFIS" or "ECAM" or "MCP" or "FCU" or "CDU" or "FMS" or "EICAS" => upper,
                        _ => char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant()
                    };
                });

            // Words are joined with single spaces. A name made only of separators after the prefix
            // gives an empty title.
            return string.Join(" ", words);
        }

        /// <summary>
        /// Derives notes based on entry type and metadata.
        /// </summary>
        private static string DeriveNotes(CustomEventEntry entry)
        {
            // Parts are joined with " | ". For Type "l", Source "Pack" and Code "(L:X) ! (>L:X)",
            // the result is "Local Variable (L:Var) | Source: Pack | Toggle".
            var notes = new List<string>();
            
            // Add type description
            var typeDesc = entry.Type?.ToUpperInvariant() switch
            {
                "K" => "SimConnect Event",
                "L" => "Local Variable (L:Var)",
                "H" => "HTML Event (H:Event)",
                "B" => "Binary Variable (B:Event)",
                "A" => "Simulation Variable (A:Var)",
                _ => "Custom Event"
            };
            notes.Add(typeDesc);
            
            // Add source if meaningful
            if (!string.IsNullOrWhiteSpace(entry.Source) && entry.Source.Length <= 30)
            {
                // Sources longer than 30 characters are left out of the notes. This limit is
                // stricter than the 40 characters DeriveCategory accepts.
                notes.Add($"Source: {entry.Source}");
            }
            
            // Add code hint if it looks like a toggle or set value
            if (!string.IsNullOrWhiteSpace(entry.Code))
            {
                // The toggle test runs first, so code that both toggles and assigns is labeled
                // Toggle only. Code matching neither pattern adds no hint.
                if (entry.Code.Contains("++") || entry.Code.Contains("!"))
                {
                    notes.Add("Toggle");
                }
                else if (entry.Code.Contains(">L:") || entry.Code.Contains(">K:") || entry.Code.Contains(">H:") || entry.Code.Contains(">B:"))
                {
                    notes.Add("Set Value");
                }
            }
            
            return string.Join(" | ", notes);
        }

        /// <summary>
        /// Only the properties declared here survive a rewrite. Any other JSON fields in the file
        /// are dropped when the cleaned list is serialized. Aircraft and DefaultData are carried
        /// through unchanged.
        /// </summary>
        private class SimEventEntry
        {
            public string Name { get; set; } = "";
            public string Title { get; set; } = "";
            public string Category { get; set; } = "";
            public string? Notes { get; set; }
            public string? Aircraft { get; set; }
            public int? DefaultData { get; set; }
            public string Source { get; set; } = "Core";
        }

        /// <summary>
        /// The custom events rewrite likewise keeps only these seven properties. Every string
        /// defaults to empty, so a property missing from the JSON counts as blank and gets filled.
        /// </summary>
        private class CustomEventEntry
        {
            public string Name { get; set; } = "";
            public string Source { get; set; } = "";
            public string Type { get; set; } = "";
            public string Code { get; set; } = "";
            public string Category { get; set; } = "";
            public string Title { get; set; } = "";
            public string Notes { get; set; } = "";
        }
    }
}
