namespace DCSExportManager.Services;

/// <summary>Where one display's file edit stands on an install (FilePatcher.GetState).</summary>
public enum PatchState
{
    NoPatchAvailable,
    NoInstallPath,
    FileMissing,
    Applied,
    /// <summary>Recorded as applied, but the block is gone (a DCS update replaced the file).</summary>
    Wiped,
    NotApplied,
}
