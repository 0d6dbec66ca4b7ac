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

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public ItemSource Source { get; set; } = new();
    public ItemTarget Target { get; set; } = new();
    public OperationType Operation { get; set; } = OperationType.Auto;
    public bool Enabled { get; set; } = true;
    public bool BackupBeforeDeploy { get; set; } = true;
    public string? Title { get; set; }
    public string? Creator { get; set; }
    public string? Version { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Where an item comes from: an absolute path, or one relative to the repository folder.
/// </summary>
public sealed class ItemSource
{
    public string Path { get; set; } = "";
    public bool IsRelativeToRepository { get; set; }
}

/// <summary>
/// Where an item goes, relative to the target folder; empty uses the source's name.
/// </summary>
public sealed class ItemTarget
{
    public string? RelativePath { get; set; }
}
