using System.IO;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// User-facing texts for an item whose source is missing and for a source that overlaps the
    /// deploy target.
    /// </summary>
    public static class SourcePathHelp
    {
        /// <summary>
        /// Only reads the disk to check whether the repository folder exists; everything else is
        /// string building.
        /// </summary>
        public static string MissingSourceMessage(ContainerItem item, string configuredSource, string? repositoryRoot)
        {
            // Without a title the last path segment is used, e.g. "D:\Repo\my-livery" shows as
            // 'my-livery'.
            var name = !string.IsNullOrWhiteSpace(item.Title) ? item.Title : Path.GetFileName(configuredSource);
            var text = $"'{name}': the source was not found at '{configuredSource}'.";
            // A non-null repository root means the source was resolved inside it; the hint then
            // depends on whether that folder exists right now.
            if (repositoryRoot != null)
                text += Directory.Exists(repositoryRoot)
                    ? $" It is looked up inside the repository folder '{repositoryRoot}'; it may have been moved or renamed there."
                    : $" The repository folder '{repositoryRoot}' itself is missing or not reachable; check the profile's repository path.";
            else
                text += " It may have been moved, renamed or deleted, or its drive is not connected.";
            return text;
        }

        public static string OverlapMessage(string sourceAbs, string targetAbs, string targetRoot, bool targetOverridden)
        {
            return $"The source '{sourceAbs}' and its deploy location '{targetAbs}' are the same folder or inside one another, " +
                   "so deploying would copy or link the addon onto itself. " +
                   (targetOverridden
                       ? $"This container's own deploy folder ('{targetRoot}') overlaps its source; change it in the container editor."
                       : $"The profile's target folder ('{targetRoot}') overlaps the repository; keep the repository in a separate folder.");
        }
    }
}
