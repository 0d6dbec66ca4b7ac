/*
 * Mutable model of a mod container: items, metadata, tags, dependency ids, status and optional
 * folder overrides. A new instance gets a fresh GUID string id, Disabled status, category Other,
 * and both UTC timestamps set to construction time, until a caller or serializer overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

public sealed class Container
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Meta { get; set; } = "";
    public string? Description { get; set; }
    public string? PreviewImage { get; set; }
    /// <summary>
    /// Unlike the List properties, Items raises collection-change notifications on add and remove.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ContainerItem> Items { get; set; } = new();
    public string Source { get; set; } = "";
    /// <summary>
    /// ImportedAt and LastModified stay null until set.
    /// </summary>
    public DateTime? ImportedAt { get; set; }
    public DateTime? LastModified { get; set; }

    public string Name { get; set; } = "";
    public string Category { get; set; } = "Other";
    public string? Notes { get; set; }
    public List<string> Tags { get; set; } = new();
    public int Priority { get; set; }
    public ContainerStatus Status { get; set; } = ContainerStatus.Disabled;
    public List<string> DependsOn { get; set; } = new();
    public PathOverrides Overrides { get; set; } = new();
    public bool ExcludedFromActivation { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Per-container repository and target folders; null uses the profile's paths.
/// </summary>
public sealed class PathOverrides
{
    public string? Repository { get; set; }
    public string? Target { get; set; }
}
