using System;
using System.Linq;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.TouchPanel;

public sealed partial class TouchPanelRuntime
{
    /// <summary>A press slot's action mode as the binding stores it (ShortActionMode and the others).</summary>
    internal static class PressMode
    {
        public const int Single = 0;
        public const int Sequence = 1;
        public const int Cycle = 2;
        public const int Toggle = 3;
        public const int ToggleFromVariable = 4;
    }

    /// <summary>
    /// Keyboard and mouse output go to whichever window has the foreground, so an action using
    /// them needs the sim in front first.
    /// </summary>
    private static bool RefocusTransport(ButtonBindingStore.ActionSpec? action) =>
        action != null && (action.Kind == ButtonBindingStore.ActionKind.Keyboard || action.Kind == ButtonBindingStore.ActionKind.Mouse);

    /// <summary>True when the armed zone has an action on this knob or key token, so other engaged zones leave it to it.</summary>
    private static bool ZoneYieldsToArmed(TouchPanelWidget? armed, string deviceId, string token) =>
        armed?.ZoneActions != null && armed.ZoneActions.Any(za => za.Command != null
            && string.Equals(za.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(!string.IsNullOrEmpty(za.InputToken) ? za.InputToken : za.ButtonIndex >= 0 ? za.ButtonIndex.ToString() : null,
                             token, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the armed zone has an action on this button, so other engaged zones ignore it.</summary>
    private static bool IgnoreZoneSourceWhileArmedElsewhere(TouchPanelWidget? armed, ref Guid deviceId, ref int buttonIndex)
    {
        string dev = deviceId.ToString();
        int button = buttonIndex;
        return armed?.ZoneActions != null && armed.ZoneActions.Any(za => za.Command != null && za.ButtonIndex == button
            && string.Equals(za.DeviceId, dev, StringComparison.OrdinalIgnoreCase));
    }
}
