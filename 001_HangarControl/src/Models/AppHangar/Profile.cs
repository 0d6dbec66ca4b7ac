using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HangarControl.Models.AppHangar;

/// <summary>
/// A launch profile: the apps it starts, in SequenceNumber order. Apps are kept in their own
/// files, so profile.json does not carry them.
/// </summary>
public sealed class Profile
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string HangarId { get; set; } = "";
    [JsonIgnore]
    public List<LaunchableApp> Applications { get; set; } = new();
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }

    public override string ToString() => Name;
}
