using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DCSExportManager.Services;

/// <summary>
/// A named, saveable multi-monitor configuration captured by stable identity rather
/// than by GDI name. The display guard re-applies the default profile whenever the
/// topology drifts away from it.
/// </summary>
public class DisplayProfile
{
    /// <summary>
    /// Profiles are keyed by Name: saving replaces any profile with the same name.
    /// </summary>
    public string Name { get; set; } = "";
    public List<ProfileDisplay> Displays { get; set; } = [];
    public DateTime CapturedUtc { get; set; } = DateTime.UtcNow;
    public bool IsDefault { get; set; }
}

public class ProfileDisplay
{
    /// <summary>Stable identity of the monitor — survives GDI renumbering.</summary>
    public string StableKey { get; set; } = "";
    public string FriendlyName { get; set; } = "";
    /// <summary>Informational only.</summary>
    public string GdiName { get; set; } = "";
    public string EdidSerial { get; set; } = "";
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
    /// <summary>0 = unknown; not enforced until a value is captured.</summary>
    public uint Rotation { get; set; }
}

public class DisplayProfileStore
{
    private static readonly string AppFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DCSExportManager");

    private static readonly string ProfileFile = Path.Combine(AppFolder, "display_profiles.json");

    public DisplayProfileStore()
    {
        // Ensures SaveAll can write without creating the folder itself.
        if (!Directory.Exists(AppFolder))
            Directory.CreateDirectory(AppFolder);
    }

    public List<DisplayProfile> LoadAll()
    {
        if (!File.Exists(ProfileFile)) return [];
        try
        {
            var json = File.ReadAllText(ProfileFile);
            // A file containing JSON null yields an empty list.
            return JsonSerializer.Deserialize<List<DisplayProfile>>(json) ?? [];
        }
        catch
        {
            // A corrupt file must not prevent the app from launching. Its contents are kept in a
            // copy so that a later save does not lose them.
            try { File.Copy(ProfileFile, ProfileFile + ".corrupt", true); } catch { }
            return [];
        }
    }

    public void SaveAll(List<DisplayProfile> profiles)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(ProfileFile, JsonSerializer.Serialize(profiles, options));
    }

    public void SaveProfile(DisplayProfile profile)
    {
        var all = LoadAll();
        // The comparison is ordinal and case-sensitive, and every entry with this name is
        // replaced.
        all.RemoveAll(p => p.Name == profile.Name);
        all.Add(profile);
        SaveAll(all);
    }

    /// <summary>
    /// Reads the file on every call, so saves made elsewhere are seen at the next evaluation. If
    /// several profiles are flagged, the first in file order wins.
    /// </summary>
    public DisplayProfile? GetDefault() => LoadAll().FirstOrDefault(p => p.IsDefault);

    public void SetDefault(string name)
    {
        var all = LoadAll();
        foreach (var p in all)
            p.IsDefault = p.Name == name;
        SaveAll(all);
    }
}
