using System.Collections.Generic;

namespace HangarControl.Models.ModsHangar;

/// <summary>
/// The categories a container can be filed under; "Other" is the fallback.
/// </summary>
public static class ContainerCategories
{
    public static readonly IReadOnlyList<string> All = new[]
    {
        "Aircraft", "Liveries", "Scenery", "Airports", "Utilities", "Sounds", "Missions", "Other"
    };
}
