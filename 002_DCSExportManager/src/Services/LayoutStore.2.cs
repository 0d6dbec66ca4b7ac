/*
 * Stores monitor layouts as one indented JSON list in the user's local application data folder.
 * SaveLayout reads the whole list, replaces or appends one entry keyed by profile name, and
 * rewrites the file.
 */
using DCSExportManager.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DCSExportManager.Services;

public class LayoutStore
{
    private static readonly string AppFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DCSExportManager");

    private static readonly string LayoutFile = Path.Combine(AppFolder, "monitor_layouts.json");

    public LayoutStore()
    {
        if (!Directory.Exists(AppFolder))
            Directory.CreateDirectory(AppFolder);
    }

    public List<MonitorLayout> LoadAll()
    {
        if (!File.Exists(LayoutFile))
            return [];

        var json = File.ReadAllText(LayoutFile);
        // A file holding the JSON literal null yields an empty list; malformed JSON throws a
        // JsonException out of this method.
        return JsonSerializer.Deserialize<List<MonitorLayout>>(json) ?? [];
    }

    public void SaveAll(List<MonitorLayout> layouts)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(layouts, options);
        File.WriteAllText(LayoutFile, json);
    }

    public void SaveLayout(MonitorLayout layout)
    {
        var all = LoadAll();
        // Only the first layout with this ProfileName is replaced, so any later duplicates stay in
        // the file.
        var index = all.FindIndex(l => l.ProfileName == layout.ProfileName);
        if (index >= 0)
            all[index] = layout;
        else
            all.Add(layout);
        SaveAll(all);
    }
}
