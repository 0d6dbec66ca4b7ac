using System.Collections.Generic;

namespace HangarControl.Services.DCS.AircraftLibrary
{
    /// <summary>
    /// One aircraft library file. AircraftId is the name DCS reports for the airframe.
    /// </summary>
    public sealed class AircraftDefinition
    {
        public string AircraftId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public List<DcsCommand> Commands { get; set; } = new();
        public List<DcsAxis> Axes { get; set; } = new();
        public List<DcsIndicator> Indicators { get; set; } = new();
    }

    /// <summary>A cockpit argument (lamp, gauge needle) the aircraft exports.</summary>
    public sealed class DcsIndicator
    {
        public int ArgumentId { get; set; }
        public string DisplayName { get; set; } = "";
        public string Category { get; set; } = "";
        /// <summary>lamp when not given.</summary>
        public string? Type { get; set; }
    }
}
