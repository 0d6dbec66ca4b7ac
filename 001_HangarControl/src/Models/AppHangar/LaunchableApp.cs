using System;
using System.Collections.Generic;

namespace HangarControl.Models.AppHangar;

/// <summary>
/// One app of a launch profile: what to start and how, the wait before and after it, its saved
/// window position and the device button that shows or hides its window.
/// </summary>
public sealed class LaunchableApp
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Arguments { get; set; } = "";
    public AppLaunchType LaunchType { get; set; }
    public int SequenceNumber { get; set; }
    /// <summary>
    /// Wait before this app is started.
    /// </summary>
    public int DelaySeconds { get; set; }
    public bool OpenInNewBrowserWindow { get; set; }
    public bool IsToggleable { get; set; }
    public bool WaitForWindow { get; set; }
    public int WaitForWindowTimeoutSeconds { get; set; } = 30;
    public bool WaitForSimConnect { get; set; }
    public bool AutoCloseOnServiceStop { get; set; }
    /// <summary>
    /// Id of another app of the same profile this one is closed together with.
    /// </summary>
    public string? CloseWithId { get; set; }

    public bool HasSavedPosition { get; set; }
    public int SavedX { get; set; }
    public int SavedY { get; set; }
    public int SavedWidth { get; set; }
    public int SavedHeight { get; set; }

    public WindowToggleBinding? ToggleBinding { get; set; }

    public sealed class WindowToggleBinding
    {
        public Guid DeviceId { get; set; }
        public int ButtonIndex { get; set; }
        public ToggleTrigger Trigger { get; set; }
    }

    /// <summary>
    /// The ordinal is part of the runtime's binding key: keep the order.
    /// </summary>
    public enum ToggleTrigger
    {
        ShortPress,
        LongPress,
        OnRelease,
        WhileHeld
    }

    /// <summary>
    /// After a profile copy (copies[i] made from originals[i]) points each copy's CloseWithId at
    /// the copy of the app its original pointed at.
    /// </summary>
    public static void RemapCloseWithLinks(IList<LaunchableApp> originals, IList<LaunchableApp> copies)
    {
        for (int i = 0; i < originals.Count && i < copies.Count; i++)
        {
            var linkedId = originals[i].CloseWithId;
            int j = -1;
            for (int k = 0; k < originals.Count && linkedId != null; k++)
                if (originals[k].Id == linkedId) { j = k; break; }
            copies[i].CloseWithId = j >= 0 && j < copies.Count ? copies[j].Id : null;
        }
    }
}
