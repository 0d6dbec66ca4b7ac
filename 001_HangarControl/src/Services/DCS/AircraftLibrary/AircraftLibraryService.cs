/*
 * Keeps the DCS aircraft definitions in a lock-guarded dictionary that ignores case. They are
 * loaded lazily on the first lookup and again after Reload. Every lookup goes through
 * EnsureLoaded, which runs the deployer only on the first load of this instance and then calls
 * Load. Load reads each JSON file, fills in a missing id, name or list, and merges in the custom
 * commands from CustomDcsCommandStore. It also adds any aircraft that has custom commands but no
 * file. A fixed set of universal LoSet commands and axes on device 0 sits beside the loaded data
 * and is handed out as fresh lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.DCS.AircraftLibrary
{
    /// <summary>
    /// The DCS aircraft libraries: one JSON file per aircraft in
    /// %APPDATA%\HangarControl\DCS\AircraftLibrary (the bundled ones are put there by
    /// DcsAircraftLibraryDeployer on first load), with the user's custom commands merged in.
    /// Aircraft ids, command ids and axis ids all match ignoring case.
    /// </summary>
    public sealed class AircraftLibraryService
    {
        private const string MODULE_ID = "DcsAircraftLib";
        /// <summary>
        /// This category is given to every universal command and axis, so they can be told apart
        /// from library entries.
        /// </summary>
        public const string UniversalCategory = "Universal (LoSet)";

        /// <summary>
        /// Everything shares this one instance, and so shares a single loaded dictionary.
        /// </summary>
        public static AircraftLibraryService Instance { get; } = new();

        private static readonly string LibraryFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HangarControl", "DCS", "AircraftLibrary");

        private readonly object _lock = new();
        /// <summary>
        /// Null means not loaded. Reload sets it back to null to force a fresh Load.
        /// </summary>
        private Dictionary<string, AircraftDefinition>? _aircraft;
        /// <summary>
        /// The deployer runs once per instance lifetime. Reload does not run it again.
        /// </summary>
        private bool _deployed;

        /// <summary>
        /// LoSetCommand codes every aircraft understands, sent on device 0. The codes are the ones
        /// the DCS plugin's CommandHandler.lua lists.
        /// </summary>
        private static readonly List<DcsCommand> _universalCommands = new()
        {
            U("LOSET_7", "Cockpit View", 7),
            U("LOSET_36", "View Center", 36),
            U("LOSET_97", "Trim Reset", 97),
            U("LOSET_152", "Info Bar On/Off", 152),
            U("LOSET_122", "Sound On/Off", 122),
            U("LOSET_1032", "Throttle Increase", 1032),
            U("LOSET_1033", "Throttle Decrease", 1033),
            U("LOSET_83", "Eject", 83),
        };

        private static readonly List<DcsAxis> _universalAxes = new()
        {
            A("LOSET_2007", "View Horizontal", 2007),
            A("LOSET_2008", "View Vertical", 2008),
            A("LOSET_2009", "Zoom View", 2009),
            A("LOSET_2019", "Trim Pitch", 2019),
            A("LOSET_2020", "Trim Roll", 2020),
            A("LOSET_2101", "Wheel Brake", 2101),
        };

        /// <summary>
        /// A universal command is momentary with press value 1. Its NaN release value means it
        /// sends no release.
        /// </summary>
        private static DcsCommand U(string id, string name, int code) => new()
        {
            Id = id, DisplayName = name, Category = UniversalCategory, DeviceId = 0, CommandCode = code,
            ControlType = "momentary", PressValue = 1f, ReleaseValue = float.NaN,
        };

        private static DcsAxis A(string id, string name, int code) => new()
        {
            Id = id, DisplayName = name, Category = UniversalCategory, DeviceId = 0, CommandCode = code,
        };

        /// <summary>
        /// Each call returns a new list, so adding or removing entries leaves the shared list
        /// alone. The command objects inside are the same ones.
        /// </summary>
        public static List<DcsCommand> GetUniversalCommands() => new(_universalCommands);

        public static List<DcsAxis> GetUniversalAxes() => new(_universalAxes);

        /// <summary>
        /// "LOSET_2019" resolves through the universal axes first, then as the number after the
        /// prefix. Returns false (command 0) when neither gives a code.
        /// </summary>
        public static bool TryResolveLoSetAxisCommand(string axisId, out int command)
        {
            // Every path that returns false leaves command at 0, including a failed parse.
            command = 0;
            if (string.IsNullOrWhiteSpace(axisId)) return false;
            var known = _universalAxes.FirstOrDefault(a => string.Equals(a.Id, axisId, StringComparison.OrdinalIgnoreCase));
            if (known != null)
            {
                command = known.CommandCode;
                return true;
            }
            // For example, "LOSET_3000" is not in the universal list, so it parses to 3000 and
            // returns true. "LOSET_abc" and "LOSET_0" both return false.
            return axisId.StartsWith("LOSET_", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(axisId.Substring(6), out command) && command > 0;
        }

        public void EnsureLoaded()
        {
            lock (_lock)
            {
                // This check runs under the lock, so threads racing on the first lookup wait here
                // and Load runs only once.
                if (_aircraft != null) return;
                if (!_deployed)
                {
                    _deployed = true;
                    DcsAircraftLibraryDeployer.EnsureDeployed();
                }
                _aircraft = Load();
            }
        }

        /// <summary>Reads the library files again, picking up custom commands saved since.</summary>
        public void Reload()
        {
            // Clearing and reloading happen in two lock sections. A lookup that falls between them
            // simply triggers the load itself.
            lock (_lock) { _aircraft = null; }
            EnsureLoaded();
        }

        public AircraftDefinition? GetAircraft(string? aircraftId)
        {
            if (string.IsNullOrWhiteSpace(aircraftId)) return null;
            EnsureLoaded();
            // The id is trimmed, and the dictionary's comparer makes the match ignore case.
            lock (_lock)
                return _aircraft!.TryGetValue(aircraftId.Trim(), out var a) ? a : null;
        }

        public List<AircraftDefinition> GetAllAircraft()
        {
            EnsureLoaded();
            // The caller gets a snapshot list of the values, not the live collection.
            lock (_lock)
                return _aircraft!.Values.ToList();
        }

        public DcsCommand? GetCommand(string? aircraftId, string? commandId)
        {
            if (string.IsNullOrWhiteSpace(commandId)) return null;
            // An unknown or blank aircraft id gives null rather than an error.
            return GetAircraft(aircraftId)?.Commands
                .FirstOrDefault(c => string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
        }

        public DcsAxis? GetAxis(string? aircraftId, string? axisId)
        {
            if (string.IsNullOrWhiteSpace(axisId)) return null;
            return GetAircraft(aircraftId)?.Axes
                .FirstOrDefault(a => string.Equals(a.Id, axisId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Categories drops blanks, removes duplicates ignoring case (the first spelling seen is
        /// kept) and sorts. For example, "Radio", "radio", " " and "Lights" give ["Lights",
        /// "Radio"].
        /// </summary>
        public List<string> GetCategories(string? aircraftId) =>
            Categories(GetAircraft(aircraftId)?.Commands.Select(c => c.Category));

        public List<string> GetAxisCategories(string? aircraftId) =>
            Categories(GetAircraft(aircraftId)?.Axes.Select(a => a.Category));

        /// <summary>A blank search returns every command of the aircraft.</summary>
        public IEnumerable<DcsCommand> SearchCommands(string? aircraftId, string? search)
        {
            // A blank search returns the aircraft's own command list rather than a filtered copy.
            var all = GetAircraft(aircraftId)?.Commands ?? new List<DcsCommand>();
            if (string.IsNullOrWhiteSpace(search)) return all;
            // A command matches when the trimmed search text appears, ignoring case, in its name,
            // id, category or description.
            return all.Where(c => Has(c.DisplayName, search) || Has(c.Id, search)
                                  || Has(c.Category, search) || Has(c.Description, search)).ToList();
        }

        public IEnumerable<DcsAxis> SearchAxes(string? aircraftId, string? search)
        {
            var all = GetAircraft(aircraftId)?.Axes ?? new List<DcsAxis>();
            if (string.IsNullOrWhiteSpace(search)) return all;
            return all.Where(a => Has(a.DisplayName, search) || Has(a.Id, search)
                                  || Has(a.Category, search) || Has(a.Description, search)).ToList();
        }

        private static bool Has(string? text, string search) =>
            text != null && text.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);

        private static List<string> Categories(IEnumerable<string?>? cats) =>
            (cats ?? Enumerable.Empty<string?>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();

        private static Dictionary<string, AircraftDefinition> Load()
        {
            var result = new Dictionary<string, AircraftDefinition>(StringComparer.OrdinalIgnoreCase);
            // Property names in the files may use any casing.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            try
            {
                // A missing folder is not an error. The result then holds only aircraft known from
                // custom commands.
                foreach (var file in Directory.Exists(LibraryFolder) ? Directory.GetFiles(LibraryFolder, "*.json") : Array.Empty<string>())
                {
                    try
                    {
                        // Each file has its own try, so one unreadable or malformed file is traced
                        // and skipped without stopping the rest.
                        var def = JsonSerializer.Deserialize<AircraftDefinition>(File.ReadAllText(file), options);
                        if (def == null) continue;
                        // A file without an id is known by its file name.
                        if (string.IsNullOrWhiteSpace(def.AircraftId))
                            def.AircraftId = Path.GetFileNameWithoutExtension(file);
                        if (string.IsNullOrWhiteSpace(def.DisplayName))
                            def.DisplayName = def.AircraftId;
                        // A JSON null for a list overwrites the property's initializer, so these
                        // lines restore empty lists before the merge uses them.
                        def.Commands ??= new();
                        def.Axes ??= new();
                        def.Indicators ??= new();
                        MergeCustomCommands(def);
                        // Two files with the same id (ignoring case) leave whichever was read
                        // last.
                        result[def.AircraftId] = def;
                    }
                    catch (Exception ex)
                    {
                        HcLog.Trace(MODULE_ID, $"[DcsAircraftLib] Skipped {Path.GetFileName(file)}: {ex.Message}");
                    }
                }
                // An aircraft the user saved custom commands for, with no library file, appears with those alone.
                foreach (var id in CustomDcsCommandStore.GetAllAircraftWithCustomCommands().Where(id => !result.ContainsKey(id)))
                {
                    var def = new AircraftDefinition { AircraftId = id, DisplayName = id };
                    MergeCustomCommands(def);
                    result[id] = def;
                }
            }
            catch (Exception ex)
            {
                // If enumerating the folder or the custom store fails, whatever was loaded so far
                // is still returned and cached.
                HcLog.Warning(MODULE_ID, "DCS-LIB-LOAD-001", $"Aircraft library load failed: {ex.Message}");
            }
            HcLog.Trace(MODULE_ID, $"[DcsAircraftLib] Loaded {result.Count} aircraft");
            return result;
        }

        /// <summary>A custom command replaces a library command with the same id.</summary>
        private static void MergeCustomCommands(AircraftDefinition def)
        {
            foreach (var entry in CustomDcsCommandStore.LoadForAircraft(def.AircraftId))
            {
                // Removal ignores case, so the custom entry wins even when its id differs from the
                // library's only in case. It is then appended at the end of the list.
                def.Commands.RemoveAll(c => string.Equals(c.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
                def.Commands.Add(CustomDcsCommandStore.ToLibraryCommand(entry));
            }
        }
    }
}
