using System.IO;
using DCSExportManager.Models;

namespace DCSExportManager.Services;

/// <summary>A viewport the user named for an aircraft, shown beside the aircraft's preset displays.</summary>
public class CustomViewport
{
    public string AircraftId { get; set; } = AircraftDatabase.OtherModulesId;
    /// <summary>
    /// Follows the viewport name, so an ExportEntry keeps pointing at its custom viewport on
    /// another machine, where the viewport arrives from a shared profile file.
    /// </summary>
    public string DisplayId => "CUSTOM_" + ViewportName;
    public string DisplayName { get; set; } = "";
    public string ViewportName { get; set; } = "";
    public int DefaultWidth { get; set; }
    public int DefaultHeight { get; set; }
}

/// <summary>The custom viewports, in custom_viewports.json beside the other stores.</summary>
public static class CustomViewportStore
{
    private static readonly string StoreFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DCSExportManager", "custom_viewports.json");

    public static List<CustomViewport> LoadAll() => SafeJson.Read(StoreFile, () => new List<CustomViewport>());

    public static void SaveAll(List<CustomViewport> viewports) => SafeJson.Write(StoreFile, viewports);

    /// <summary>The aircraft catalogue with each saved custom viewport added to its aircraft as a display.</summary>
    public static List<AircraftDefinition> AircraftWithCustoms()
    {
        var all = AircraftDatabase.GetAll();
        foreach (var c in LoadAll())
        {
            var aircraft = all.FirstOrDefault(a => a.Id == c.AircraftId) ?? all.First(a => a.Id == AircraftDatabase.OtherModulesId);
            aircraft.Displays.Add(new ExportableDisplay
            {
                Id = c.DisplayId, DisplayName = c.DisplayName, ViewportName = c.ViewportName,
                DefaultWidth = c.DefaultWidth, DefaultHeight = c.DefaultHeight, IsCustom = true,
            });
        }
        return all;
    }
}
