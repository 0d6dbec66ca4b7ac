/*
 * Stores monitor layouts as one JSON list in a DCSExportManager folder under local app data.
 * SaveLayout reads the whole list, replaces or appends one entry by profile name, then writes the
 * full list back.
 */
using System.IO;
using DCSExportManager.Models;

namespace DCSExportManager.Services;

public class LayoutStore
{
    private static readonly string AppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DCSExportManager");
    private static readonly string LayoutFile = Path.Combine(AppFolder, "monitor_layouts.json");

    public LayoutStore()
    {
        if (!Directory.Exists(AppFolder)) Directory.CreateDirectory(AppFolder);
    }

    public List<MonitorLayout> LoadAll() => SafeJson.Read(LayoutFile, () => new List<MonitorLayout>());

    public void SaveAll(List<MonitorLayout> layouts) => SafeJson.Write(LayoutFile, layouts);

    public void SaveLayout(MonitorLayout layout)
    {
        var layouts = LoadAll();
        // FindIndex returns only the first layout with an exact, case-sensitive name match, so a
        // name that isn't found yet is appended.
        int idx = layouts.FindIndex(l => l.ProfileName == layout.ProfileName);

        if (idx >= 0) layouts[idx] = layout;
        else layouts.Add(layout);

        SaveAll(layouts);
    }
}
