using System.Collections.Generic;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Output of BuildPlan. An item contributes Steps only when its own path, package and backup
    /// checks passed. Issues can sit alongside steps, such as those from adapter validation.
    /// </summary>
    public class FilePlan
    {
        public List<PlanStep> Steps { get; set; } = new();
        public List<ValidationIssue> Issues { get; set; } = new();

        // MSFS_PACKAGE_ALREADY_INSTALLED issues, with the means to act on them.
        public List<CommunityCopy> CommunityCopies { get; set; } = new();
    }

    /// <summary>
    /// A container item that duplicates a package already sitting in the Community
    /// folder.
    /// </summary>
    public class CommunityCopy
    {
        public string ItemId { get; set; } = "";
        public string TargetRelativePath { get; set; } = "";
        public string SourceAbsolutePath { get; set; } = "";
        public string TargetAbsolutePath { get; set; } = "";
        public string? CommunityVersion { get; set; }
        public string? ContainerVersion { get; set; }
    }
}
