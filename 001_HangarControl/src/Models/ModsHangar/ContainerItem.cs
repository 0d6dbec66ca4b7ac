using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

public sealed class ContainerItem
{
    public string Path { get; set; } = "";
    public ItemType Type { get; set; } = ItemType.File;
    public string? SharedKey { get; set; }
    public List<string> Tags { get; set; } = new();
    /// <summary>
    /// Defaults to Auto; Copy and Link are the explicit choices.
    /// </summary>
    public OperationType OperationOverride { get; set; } = OperationType.Auto;
}
