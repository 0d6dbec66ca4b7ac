using System;
using System.Collections.Generic;

namespace HangarControl.Models
{
    /// <summary>
    /// One Quick Launch: a Control Bindings profile to activate, a Mods Hangar profile to deploy,
    /// a snapshot preset to take, App Hangar profiles to launch, and whether to start the bridge.
    /// </summary>
    public sealed class QuickLaunchProfile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";

        public Guid? ControlBindingsHangarId { get; set; }
        public string? ControlBindingsHangarName { get; set; }
        public Guid? ControlBindingsProfileId { get; set; }
        public string? ControlBindingsProfileName { get; set; }

        public string? ModsHangarId { get; set; }
        public string? ModsHangarName { get; set; }
        public string? ModsProfileId { get; set; }
        public string? ModsProfileName { get; set; }
        public bool DisableActiveModsFirst { get; set; }

        public string? SnapshotPresetName { get; set; }
        public bool StartBridge { get; set; }
        public List<QuickLaunchAppItem> AppProfiles { get; set; } = new();
    }
}
