/*
 * Conflict handling passed when enabling a container: skip conflicts or overwrite.
 */
namespace HangarControl.Services.ModsHangar;

public enum ConflictResolution
{
    SkipConflicts,
    Overwrite
}
