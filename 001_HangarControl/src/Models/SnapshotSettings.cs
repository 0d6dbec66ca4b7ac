using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HangarControl.Models;

/// <summary>
/// Snapshot limits (0 = no limit), what happens when a limit is reached, compression and the
/// presets. StorageLocation is the snapshot folder from the main settings.
/// </summary>
public class SnapshotSettings
{
    [JsonIgnore]
    public string StorageLocation { get; set; } = "";
    public int MaxSnapshotCount { get; set; }
    public int MaxAgeDays { get; set; }
    public long MaxStorageSizeBytes { get; set; }
    public CleanupBehavior CleanupBehavior { get; set; }
    public bool CompressEnabled { get; set; } = true;
    public bool SkipCompressedFiles { get; set; } = true;
    public List<SnapshotPreset> Presets { get; set; } = new();
}
