/*
 * Loads and saves the full list of export profiles as one JSON file in the app's folder under
 * local application data, passing SafeJson.Read a factory for an empty list as its fallback.
 */
using System.IO;
using DCSExportManager.Models;

namespace DCSExportManager.Services;

/// <summary>The export profiles, in export_profiles.json beside monitor_layouts.json.</summary>
public class ExportConfigStore
{
    private static readonly string AppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DCSExportManager");
    private static readonly string ConfigFile = Path.Combine(AppFolder, "export_profiles.json");

    public List<MasterExportProfile> LoadAll() => SafeJson.Read(ConfigFile, () => new List<MasterExportProfile>());

    public void SaveAll(List<MasterExportProfile> profiles) => SafeJson.Write(ConfigFile, profiles);
}
