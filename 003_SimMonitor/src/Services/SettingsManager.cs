using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimMonitor.Services
{
    /// <summary>
    /// Path overrides the Settings window edits. A null override means the default path is used.
    /// </summary>
    public class SimMonitorSettings
    {
        public string? HEventsPathOverride { get; set; }
        public string? BEventsCatalogPathOverride { get; set; }
        public string? SimEventsCatalogPathOverride { get; set; }
        public string? HangarControlAppFolderOverride { get; set; }

        /// <summary>HangarControl's custom H:Event files, one JSON file per aircraft title.</summary>
        [JsonIgnore]
        public string HEventsPath => !string.IsNullOrWhiteSpace(HEventsPathOverride)
            ? HEventsPathOverride!
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "HangarControl", "CustomHEvents");

        /// <summary>
        /// HangarControl unpacks SimMonitor into its own Tools\SimMonitor folder, so by default
        /// HangarControl's folder is two levels above this program's folder.
        /// </summary>
        [JsonIgnore]
        public string HangarControlAppFolder => !string.IsNullOrWhiteSpace(HangarControlAppFolderOverride)
            ? HangarControlAppFolderOverride!
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));

        [JsonIgnore]
        public string BEventsCatalogPath => Path.Combine(HangarControlAppFolder, "Data", "bevents.json");

        [JsonIgnore]
        public string BEventsCatalogPathFallback => Path.Combine(HangarControlAppFolder, "bevents.json");
    }

    /// <summary>
    /// Loads the settings once from settings.json and saves them back on request.
    /// </summary>
    public static class SettingsManager
    {
        private static SimMonitorSettings? _current;

        /// <summary>Where the settings are kept: %LOCALAPPDATA%\SimMonitor\settings.json.</summary>
        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SimMonitor", "settings.json");

        public static SimMonitorSettings Current => _current ??= Load();

        private static SimMonitorSettings Load()
        {
            // A missing or unreadable file gives the defaults.
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<SimMonitorSettings>(File.ReadAllText(SettingsPath)) ?? new SimMonitorSettings();
            }
            catch (Exception) { }
            return new SimMonitorSettings();
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
