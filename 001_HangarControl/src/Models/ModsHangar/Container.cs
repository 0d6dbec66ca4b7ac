using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

public sealed class Container
{
    public string Id { get; set; } = "";
    public string Meta { get; set; } = "";
    public string? Description { get; set; }
    public string? PreviewImage { get; set; }
    /// <summary>
    /// A new instance starts with an empty list, but deserialized data can still set it to null.
    /// </summary>
    public List<ContainerItem> Items { get; set; } = new();
    public string Source { get; set; } = "";
    /// <summary>
    /// Both timestamps stay null until assigned; construction fills in neither.
    /// </summary>
    public DateTime? ImportedAt { get; set; }
    public DateTime? LastModified { get; set; }
}
