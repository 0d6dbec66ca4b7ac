/*
 * Lists whether the output service is missing, running, stopped or disabled.
 */
namespace HangarControl.Devices.LogitechFip;

public enum DirectOutputServiceState
{
    NotInstalled,
    Running,
    Stopped,
    Disabled
}
