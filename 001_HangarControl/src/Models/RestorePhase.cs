/*
 * Restore stages from Preparing through Decompressing, Copying and Verifying to Complete.
 */
namespace HangarControl.Models;

public enum RestorePhase
{
    Preparing,
    Decompressing,
    Copying,
    Verifying,
    Complete
}
