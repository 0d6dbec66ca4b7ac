/*
 * Whether a container is disabled, enabled or only partly enabled.
 */
namespace HangarControl.Models.ModsHangar;

public enum ContainerStatus
{
    Disabled,
    Enabled,
    Partial
}
