using System;
using System.Collections.Generic;

namespace HangarControl.Models;

/// <summary>
/// snapshot.json of one snapshot: what it covered and, per file, the content hash of the copy in
/// the shared store (identical files are stored once across snapshots).
/// </summary>
public class SnapshotMetadata
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string? PresetName { get; set; }
    public DateTime CreatedUtc { get; set; }
    public bool Compressed { get; set; }
    public int FileCount { get; set; }
    public long TotalSizeBytes { get; set; }
    public long CompressedSizeBytes { get; set; }
    public List<SnapshotDirectory> Directories { get; set; } = new();
    public List<SnapshotFileEntry> Files { get; set; } = new();
}

public class SnapshotFileEntry
{
    public string Path { get; set; } = "";
    public string Hash { get; set; } = "";
    public long Size { get; set; }
    public DateTime LastWriteUtc { get; set; }
}

/// <summary>
/// Size of a planned snapshot before identical files are merged.
/// </summary>
public class SnapshotEstimate
{
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public long EstimatedStoredBytes { get; set; }
}
