using DCSExportManager.Models;

namespace DCSExportManager.Services;

/// <summary>What a .dcsem.json file holds: one profile and the custom viewports its exports use.</summary>
public class SharedProfileFile
{
    public string Format { get; set; } = ProfileShare.FormatTag;
    public int FormatVersion { get; set; } = 1;
    public MasterExportProfile? Profile { get; set; }
    public List<CustomViewport>? CustomViewports { get; set; } = new();
}
