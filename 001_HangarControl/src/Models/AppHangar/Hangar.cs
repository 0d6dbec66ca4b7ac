using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HangarControl.Models.AppHangar;

/// <summary>
/// An App Hangar: a named group of launch profiles. Profiles are kept in their own folders, so
/// hangar.json does not carry them.
/// </summary>
public sealed class Hangar
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    [JsonIgnore]
    public List<Profile> Profiles { get; set; } = new();
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }

    public override string ToString() => Name;
}
