/*
 * Driver lifecycle states: starting, then ready, or not installed or failed.
 */
namespace HangarControl.Devices.LogitechFip;

public enum FipDriverState
{
    Starting,
    Ready,
    NotInstalled,
    Failed,
}
