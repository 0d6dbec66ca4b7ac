using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

/// <summary>
/// A Mods Hangar: one game (GameKey picks the game adapter) and its profiles. Profiles are kept
/// in their own profile.json files, so hangar.json does not carry them.
/// </summary>
public sealed class Hangar
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string GameKey { get; set; } = "generic";
    [JsonIgnore]
    public List<Profile> Profiles { get; set; } = new();
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    public override string ToString() => Name;
}
