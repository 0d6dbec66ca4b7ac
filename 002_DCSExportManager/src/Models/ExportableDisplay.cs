using System.Collections.Generic;

namespace DCSExportManager.Models;

public class ExportableDisplay
{
    public string Id { get; set; } = "";                // unique within the aircraft, e.g. "mph"
    public string DisplayName { get; set; } = "";       // shown to the user, e.g. "Multi-Purpose Display"
    public string ViewportName { get; set; } = "";      // e.g. "INS_UFC"
    /// <summary>
    /// Left at 0 unless set; nothing here enforces a minimum.
    /// </summary>
    public int DefaultWidth { get; set; }
    public int DefaultHeight { get; set; }
    public bool RequiresModification { get; set; }
    public string ModificationNote { get; set; } = "";  // shown as a warning on the tile
    /// <summary>
    /// Starts as an empty list, so it is null only if something sets it to null.
    /// </summary>
    public List<string> PatchFiles { get; set; } = new();

    /// <summary>True for viewports created by the user.</summary>
    public bool IsCustom { get; set; }
}
