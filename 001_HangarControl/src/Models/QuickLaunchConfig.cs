using System.Collections.Generic;

namespace HangarControl.Models
{
    /// <summary>Quick Launch profiles and the one chosen on the home page (quicklaunch.json).</summary>
    public sealed class QuickLaunchConfig
    {
        public List<QuickLaunchProfile> Profiles { get; set; } = new();
        public string? SelectedProfileId { get; set; }
    }
}
