namespace HangarControl.Models
{
    /// <summary>An App Hangar profile a Quick Launch starts, in Order.</summary>
    public sealed class QuickLaunchAppItem
    {
        public string HangarId { get; set; } = "";
        public string HangarName { get; set; } = "";
        public string? ProfileId { get; set; }
        public string ProfileName { get; set; } = "";
        public int Order { get; set; }
    }
}
