using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// One transfer from source to target. When ProtectsExistingFile is set, Operation is always
    /// Copy and BackupBeforeDeploy is also set.
    /// </summary>
    public class PlanStep
    {
        public string ItemId { get; set; } = "";
        public string SourceAbsolutePath { get; set; } = "";
        public string TargetAbsolutePath { get; set; } = "";
        public string TargetRelativePath { get; set; } = "";
        public OperationType Operation { get; set; }
        public ItemType ItemType { get; set; }
        public bool IsConflict { get; set; }
        public string? ConflictReason { get; set; }
        public bool BackupBeforeDeploy { get; set; }

        // Set when the step replaces a file we did not deploy, kept apart from the
        // user's own backup choice.
        public bool ProtectsExistingFile { get; set; }
    }
}
