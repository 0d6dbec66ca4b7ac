using System;
using System.Collections.Generic;

namespace HangarControl.Services.ModsHangar;

/// <summary>
/// manifest.json of one Mods Hangar backup set: which container's deploy it protects and the
/// files copied into the set.
/// </summary>
public class BackupManifest
{
    public string BackupSetId { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string ContainerId { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public List<BackupEntry> Entries { get; set; } = new();
}

public class BackupEntry
{
    public string TargetRelativePath { get; set; } = "";
    public long OriginalSize { get; set; }
    public DateTime OriginalLastWriteUtc { get; set; }
}
