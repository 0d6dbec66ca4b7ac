namespace HangarControl.Services.DCS.AircraftLibrary
{
    /// <summary>
    /// One continuous cockpit control from an aircraft library file (or the universal list).
    /// Values go out as 0..1, or -1..1 when SendsFullStickRange is set.
    /// </summary>
    public sealed class DcsAxis
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Category { get; set; } = "";
        public int DeviceId { get; set; }
        public int CommandCode { get; set; }
        public bool Inverted { get; set; }
        public bool SendsFullStickRange { get; set; }
        public string? Description { get; set; }
    }
}
