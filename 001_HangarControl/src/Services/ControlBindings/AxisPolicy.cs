/*
 * Ways an input axis can be interpreted: centered, slider, brakes or throttle-like.
 */
namespace HangarControl.Services.ControlBindings;

public enum AxisPolicy
{
    Centered,
    Slider,
    BrakeToe,
    CombinedBrake,
    ThrottleLike
}
