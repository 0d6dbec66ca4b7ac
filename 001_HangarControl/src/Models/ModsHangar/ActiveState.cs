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

    /// <summary>
    /// Deployed entries by target-relative path.
    /// </summary>
    public Dictionary<string, ActiveFileEntry> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> EnabledContainers { get; set; } = new();

    /// <summary>
    /// Every container id that owns something in the target: enabled containers and the owners
    /// of deployed entries, including entries kept underneath another owner's.
    /// </summary>
    public List<string> AllOwnerIds()
    {
        var ids = new List<string>();
        void Add(string? id)
        {
            if (!string.IsNullOrWhiteSpace(id) && !ids.Contains(id, StringComparer.OrdinalIgnoreCase))
                ids.Add(id);
        }
        foreach (var id in EnabledContainers) Add(id);
        foreach (var entry in Files.Values)
            for (var e = entry; e != null; e = e.DisplacedEntry) Add(e.OwnerContainerId);
        return ids;
    }
}

/// <summary>
/// Per-container repository and target folders recorded with the active state.
/// </summary>
public sealed class ContainerOverride
{
    public string? Repository { get; set; }
    public string? Target { get; set; }
}
