namespace HangarControl.Models;

/// <summary>
/// Progress of a snapshot being created or restored.
/// </summary>
public class SnapshotProgress
{
    public SnapshotPhase Phase { get; set; }
    public RestorePhase RestorePhase { get; set; }
    public int FilesProcessed { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFile { get; set; } = "";
}
