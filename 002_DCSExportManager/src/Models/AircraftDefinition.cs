using System.Collections.Generic;

namespace DCSExportManager.Models;

/// <summary>
/// Displays starts as an empty list rather than null.
/// </summary>
public class AircraftDefinition
{
    public string Id { get; set; } = "";                // e.g. "FA-18C_hornet"
    public string DisplayName { get; set; } = "";       // shown in the tab title
    public List<ExportableDisplay> Displays { get; set; } = new();
}
