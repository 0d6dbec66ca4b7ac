namespace HangarControl.Models;

/// <summary>
/// A folder (or, with IsFile, a single file) a snapshot covers. RecursionDepth -1 takes every
/// subfolder, 0 only the folder's own files, n that many levels below it.
/// </summary>
public class SnapshotDirectory
{
    public string Path { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsFile { get; set; }
    public int RecursionDepth { get; set; } = -1;
}
