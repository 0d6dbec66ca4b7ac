/*
 * Snapshot stages from Scanning through hashing, copying, compressing and verifying to Complete.
 */
namespace HangarControl.Models;

public enum SnapshotPhase
{
    Scanning,
    Hashing,
    Copying,
    Compressing,
    Verifying,
    Complete
}
