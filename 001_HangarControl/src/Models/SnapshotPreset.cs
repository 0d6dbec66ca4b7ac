using System.Collections.Generic;

namespace HangarControl.Models;

/// <summary>
/// A named list of folders to snapshot. Built-in presets are supplied by the service and cannot
/// be deleted.
/// </summary>
public class SnapshotPreset
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Compress { get; set; } = true;
    public bool IsBuiltIn { get; set; }
    public List<SnapshotDirectory> Directories { get; set; } = new();
}
