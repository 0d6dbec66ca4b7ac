namespace DCSExportManager.Services;

/// <summary>One file edit the app made, as kept in file_patches.json.</summary>
public class PatchRecord
{
    public string InstallPath { get; set; } = "";
    /// <summary>Relative to the install, with forward slashes, as in ExportableDisplay.PatchFiles.</summary>
    public string RelativePath { get; set; } = "";
    public string ViewportName { get; set; } = "";
    public DateTime AppliedUtc { get; set; }
}
