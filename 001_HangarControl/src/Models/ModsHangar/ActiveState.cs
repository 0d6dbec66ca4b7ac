using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

public sealed class ActiveState
{
    public string HangarId { get; set; } = "";
    public string? ActiveProfileId { get; set; }
    /// <summary>
    /// This may be null; callers must handle null as well as an empty dictionary.
    /// </summary>
    public Dictionary<string, ContainerOverride>? ContainerOverrides { get; set; }
}
