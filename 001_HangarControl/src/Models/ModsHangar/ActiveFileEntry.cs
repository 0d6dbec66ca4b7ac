using System;

namespace HangarControl.Models.ModsHangar;

/// <summary>
/// One deployed target entry: who put it there, how (Copy or Link, and the link kind), its backup
/// set, the folder the deploy created, and the entry it covered (restored when this one goes).
/// </summary>
public sealed class ActiveFileEntry
{
    public string OwnerContainerId { get; set; } = "";
    public string Operation { get; set; } = "";
    public string? LinkType { get; set; }
    public string? BackupSetId { get; set; }
    public bool HasBackup { get; set; }
    public DateTime LastAppliedUtc { get; set; }
    public string? ItemType { get; set; }
    public string? SourcePath { get; set; }
    public string? CreatedDirectory { get; set; }
    public ActiveFileEntry? DisplacedEntry { get; set; }
}
