/*
 * Works out which files a container would take over from containers already active in its hangar,
 * without changing anything on disk. AnalyzeContainer looks up the hangar, profile and container
 * in the store, builds the container's file plan, and loads the hangar's active state. Each
 * planned target path that the active state records as belonging to another container that still
 * exists becomes a FileConflict, grouped by that owner into a ContainerConflict inside a
 * ConflictAnalysis. A missing item or blocking validation errors end the analysis early with
 * HasError set, and HasConflicts runs the same analysis to answer yes or no.
 */
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

public class ConflictAnalysis
{
    public string TargetContainerId { get; set; } = "";
    public List<ContainerConflict> Conflicts { get; set; } = new();
    /// <summary>
    /// Filled in only at the end of AnalyzeContainer, so HasConflicts stays false on every early
    /// error return.
    /// </summary>
    public int TotalConflicts { get; set; }
    public int ConflictingContainerCount { get; set; }
    public bool HasConflicts => TotalConflicts > 0;
    public bool HasError { get; set; }
    public string? ErrorMessage { get; set; }
    public List<ValidationIssue>? ValidationIssues { get; set; }
    /// <summary>
    /// Null ValidationIssues counts as no issues; an Error-severity issue blocks only when its code
    /// is not one FilePlanService treats as a planned skip.
    /// </summary>
    public bool CanProceed => !HasError && (ValidationIssues == null || !ValidationIssues.Any(i => i.Severity == IssueSeverity.Error && !FilePlanService.IsPlannedSkip(i.Code)));
}

public class ContainerConflict
{
    public string ContainerId { get; set; } = "";
    public string ContainerName { get; set; } = "";
    public List<FileConflict> FileConflicts { get; set; } = new();
    /// <summary>
    /// Equals FileConflicts.Count when the record is built; it is not updated if the list changes
    /// later.
    /// </summary>
    public int ConflictCount { get; set; }
}

public class FileConflict
{
    public string FilePath { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string NewOperation { get; set; } = "";
    public string ExistingOperation { get; set; } = "";
    public string? ExistingLinkType { get; set; }
    /// <summary>
    /// Set only when the existing operation is exactly the string "Link", compared
    /// case-sensitively.
    /// </summary>
    public bool IsLink { get; set; }
    public string ItemType { get; set; } = "";
}

public class ConflictDetectionService
{
    private readonly IActiveStateStore _activeStateStore;
    private readonly IFilePlanService _filePlanService;
    /// <summary>
    /// Used for the hangar, profile and container lookups and again to find owner names.
    /// </summary>
    private readonly ModsHangarStore _store;

    public ConflictDetectionService(IActiveStateStore activeStateStore, IFilePlanService filePlanService, ModsHangarStore store)
    {
        _activeStateStore = activeStateStore;
        _filePlanService = filePlanService;
        _store = store;
    }

    /// <summary>
    /// Analyzes a container to check for conflicts with already-active containers.
    /// Returns conflicts grouped by the container that owns each conflicting file.
    /// Does not modify anything.
    /// </summary>
    public ConflictAnalysis AnalyzeContainer(string hangarId, string profileId, string containerId, IGameAdapter adapter)
    {
        // TargetContainerId is filled in before any check, so even an early error result still
        // names the container asked about.
        var analysis = new ConflictAnalysis
        {
            TargetContainerId = containerId
        };

        var hangar = _store.FindHangarById(hangarId);
        if (hangar == null)
        {
            analysis.HasError = true;
            analysis.ErrorMessage = "Hangar not found";
            return analysis;
        }

        var profile = _store.FindProfileById(hangarId, profileId);
        if (profile == null)
        {
            analysis.HasError = true;
            analysis.ErrorMessage = "Profile not found";
            return analysis;
        }

        var container = _store.FindContainerById(hangarId, profileId, containerId);
        if (container == null)
        {
            analysis.HasError = true;
            analysis.ErrorMessage = "Container not found";
            return analysis;
        }

        // Build the file plan to get all destination paths
        var plan = _filePlanService.BuildPlan(container, profile, adapter);
        // A plan with steps whose errors are all planned skips goes on, with its issues attached
        // so CanProceed can judge. For example, 3 steps and one planned-skip error goes on, but 0
        // steps with that same error falls to the next branch and fails.
        if (plan.Steps.Count > 0 && plan.Issues.Where(i => i.Severity == IssueSeverity.Error).All(i => FilePlanService.IsPlannedSkip(i.Code)))
            analysis.ValidationIssues = plan.Issues;
        else if (plan.Issues.Any(i => i.Severity == IssueSeverity.Error))
        {
            analysis.HasError = true;
            analysis.ErrorMessage = "Container has validation errors";
            analysis.ValidationIssues = plan.Issues;
            return analysis;
        }

        // Load active state across all containers in the hangar
        var activeState = _activeStateStore.Load(hangarId);

        // Group conflicts by owner container
        var conflictsByContainer = new Dictionary<string, List<FileConflict>>();

        // An owner the user has removed must not be named in the conflict list,
        // so the store itself is checked for the containers that still exist.
        var hangarForLookup = hangar;
        // Filled lazily on the first lookup of another container's owner and reused after that, so
        // the profiles are read at most once for each analysis.
        HashSet<string>? knownContainerIds = null;
        bool OwnerStillExists(string ownerId)
        {
            if (knownContainerIds == null)
            {
                knownContainerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var prof in hangarForLookup.Profiles)
                        foreach (var c in _store.LoadContainersForProfile(hangarForLookup, prof))
                            if (!string.IsNullOrWhiteSpace(c.Id)) knownContainerIds.Add(c.Id);
                }
                catch { /* can't list right now — trust ActiveState */ }
            }
            // An empty set, whether the listing threw or found nothing, makes every owner count as
            // existing, so the active state is relied on as it stands.
            return knownContainerIds.Count == 0 || knownContainerIds.Contains(ownerId);
        }

        // Check each planned file against ActiveState
        foreach (var step in plan.Steps)
        {
            // A planned path with no entry in the active state belongs to no one and cannot
            // conflict.
            if (!activeState.Files.TryGetValue(step.TargetRelativePath, out var existingEntry))
                continue;

            var ownerContainerId = existingEntry.OwnerContainerId;
            // Files this container already owns are not conflicts; the IDs are compared without
            // regard to case.
            if (string.Equals(ownerContainerId, containerId, StringComparison.OrdinalIgnoreCase))
                continue;

            // A conflict with a container that has been removed isn't a conflict any more.
            if (!string.IsNullOrWhiteSpace(ownerContainerId) && !OwnerStillExists(ownerContainerId))
                continue;

            // An owner ID that is empty or only whitespace skips the existence check, so such
            // entries are still grouped, under that ID.
            if (!conflictsByContainer.ContainsKey(ownerContainerId))
                conflictsByContainer[ownerContainerId] = new List<FileConflict>();

            conflictsByContainer[ownerContainerId].Add(new FileConflict
            {
                FilePath = step.TargetRelativePath,
                SourcePath = step.SourceAbsolutePath,
                NewOperation = step.Operation.ToString(),
                ExistingOperation = existingEntry.Operation,
                ExistingLinkType = existingEntry.LinkType,
                IsLink = existingEntry.Operation == "Link",
                ItemType = step.ItemType.ToString()
            });
        }

        // Build container conflict records
        foreach (var kvp in conflictsByContainer)
        {
            var ownerId = kvp.Key;
            var fileConflicts = kvp.Value;

            // Find container name
            var ownerContainer = _store.FindContainerById(hangarId, profileId, ownerId);
            // The first lookup searches only the target's profile; the owner may sit in another
            // profile of the same hangar, so all of the hangar's profiles are searched next.
            if (ownerContainer == null)
            {
                try
                {
                    ownerContainer = hangarForLookup.Profiles
                        .SelectMany(p => _store.LoadContainersForProfile(hangarForLookup, p))
                        .FirstOrDefault(c => string.Equals(c.Id, ownerId, StringComparison.OrdinalIgnoreCase));
                }
                catch { /* can't list right now — name stays unknown */ }
            }
            // When no container can be found, the conflict still appears, labelled with the raw
            // owner ID.
            var ownerName = ownerContainer?.Name ?? $"Unknown ({ownerId})";

            analysis.Conflicts.Add(new ContainerConflict
            {
                ContainerId = ownerId,
                ContainerName = ownerName,
                FileConflicts = fileConflicts,
                ConflictCount = fileConflicts.Count
            });
        }

        // For example, two owners with 3 and 2 clashing files give TotalConflicts 5 and
        // ConflictingContainerCount 2.
        analysis.TotalConflicts = analysis.Conflicts.Sum(c => c.ConflictCount);
        analysis.ConflictingContainerCount = analysis.Conflicts.Count;

        if (analysis.TotalConflicts > 0)
        {
            var log = App.Logger;
            if (log != null)
                log.LogWarning("ModsHangar", "MH-4001", $"Conflict analysis found {analysis.TotalConflicts} conflicts across {analysis.ConflictingContainerCount} containers");
        }
        else
        {
            App.Logger?.LogVerbose("ModsHangar", "MH-4002", "Conflict analysis: no conflicts detected");
        }

        return analysis;
    }

    /// <summary>
    /// Quick check if a container would have any conflicts.
    /// </summary>
    public bool HasConflicts(string hangarId, string profileId, string containerId, IGameAdapter adapter)
    {
        // A failed analysis leaves TotalConflicts at 0, so a missing hangar or a validation error
        // also returns false here.
        var analysis = AnalyzeContainer(hangarId, profileId, containerId, adapter);
        return analysis.TotalConflicts > 0;
    }
}
