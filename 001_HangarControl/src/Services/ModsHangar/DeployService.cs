/*
 * Enables and disables containers by copying or linking each planned item into a target folder and
 * recording which container owns every target path in a hangar-wide active state. Enabling looks
 * up the hangar, profile and container, builds a file plan, drops stale records, marks conflicts,
 * then backs up, deploys and records each step, nesting any entry it covers inside its own.
 * Disabling walks the container's records, removes what it deployed, hands covered items back to
 * their owners or restores backups, unhooks its entries buried under other containers, and prunes
 * folders it created. Both save the container status and active state at the end. The per-run
 * warning lists are instance fields that each enable clears and refills, and the batch enable
 * reads them right after each awaited enable on the same instance.
 */
using System;
using HangarControl.Diagnostics.Services;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Service for deploying (enabling/disabling) containers.
    /// </summary>
    public class DeployService : IDeployService
    {
        /// <summary>
        /// Source of hangar, profile and container lookups; each enable and disable that passes its
        /// lookups saves the container status back through it.
        /// </summary>
        private readonly ModsHangarStore _store;
        /// <summary>
        /// Loads and saves the per-hangar map from target-relative path to owning entry, plus the
        /// list of enabled container ids. Both public operations load it once, change it in memory
        /// and save it once at the end.
        /// </summary>
        private readonly IActiveStateStore _activeStateStore;
        private readonly IFilePlanService _filePlanService;
        private readonly IBackupService _backupService;
        private readonly ILinkService _linkService;
        private readonly IGameAdapter _adapter;
        /// <summary>
        /// Ids of every container in the hangar across all profiles, filled by
        /// PruneOrphanedActiveState only when that load finds at least one id. It stays null until
        /// the first load and is loaded again whenever a recorded owner is missing from it.
        /// </summary>
        private HashSet<string>? _knownContainerIdsCache;
        /// <summary>
        /// Per-file failures collected by CopyDirectory during one enable. Cleared at the start of
        /// each enable and added to the error count and message at its end.
        /// </summary>
        private List<string> _copyWarnings = new List<string>();
        /// <summary>
        /// Messages for Link steps that were copied instead; they are appended after all other
        /// warnings in the enable's result message.
        /// </summary>
        private List<string> _linkFallbacks = new List<string>();
        /// <summary>
        /// Plan issues that the last enable downgraded to warnings. EnableContainersAsync reads it
        /// right after each awaited enable to list them in the batch summary.
        /// </summary>
        private List<string> _plannedSkipWarnings = new List<string>();

        public DeployService(
            ModsHangarStore store, 
            IActiveStateStore activeStateStore,
            IFilePlanService filePlanService,
            IBackupService backupService,
            ILinkService linkService,
            IGameAdapter adapter)
        {
            _store = store;
            _activeStateStore = activeStateStore;
            _filePlanService = filePlanService;
            _backupService = backupService;
            _linkService = linkService;
            _adapter = adapter;
        }

        /// <summary>
        /// Deploys (enables) a container.
        /// </summary>
        public async Task<DeployResult> EnableContainerAsync(
            string hangarId,
            string profileId,
            string containerId,
            ConflictResolution conflictResolution,
            IProgress<DeployProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            App.Logger?.LogVerbose("ModsHangar", "MH-1001", $"Starting deployment of container '{containerId}' in profile '{profileId}'");
            
            // The enable runs on a thread-pool thread. The token given to Task.Run only prevents
            // it from starting; once running, the step loop checks the token itself between steps.
            return await Task.Run(() =>
            {
                var result = new DeployResult();
                var warnings = new List<string>();
                // All three instance lists are reset inside the task, so messages from an earlier
                // enable on this instance never leak into this run's counts or message.
                _linkFallbacks.Clear();

                _copyWarnings.Clear();
                _plannedSkipWarnings.Clear();

                // Each failed lookup returns early with only Message set; nothing is changed or
                // saved, and Success is not set here.
                var hangar = _store.FindHangarById(hangarId);
                if (hangar == null)
                {
                    result.Message = "Hangar not found";
                    return result;
                }

                var profile = _store.FindProfileById(hangarId, profileId);
                if (profile == null)
                {
                    result.Message = "Profile not found";
                    return result;
                }

                var container = _store.FindContainerById(hangarId, profileId, containerId);
                if (container == null)
                {
                    result.Message = "Container not found";
                    return result;
                }

                // Build plan
                var plan = _filePlanService.BuildPlan(container, profile, _adapter);

                // Load the hangar-wide active state, used for conflict detection
                var activeState = _activeStateStore.Load(hangarId);

                // A non-blank container target override wins over the profile target. This root
                // bounds folder creation tracking and link clearing; the step paths themselves
                // arrive absolute from the plan.
                var targetPath = string.IsNullOrWhiteSpace(container.Overrides?.Target) ? profile.Paths.Target : container.Overrides.Target;
                // Runs before conflict marking so that records whose owner container no longer
                // exists are removed and do not show up as conflicts below.
                PruneOrphanedActiveState(hangar, activeState, plan);

                // Check for conflicts
                foreach (var step in plan.Steps)
                {
                    // Any recorded entry at the same relative path marks a conflict, including
                    // this container's own entry from an earlier enable; the step loop tells the
                    // two cases apart by owner.
                    if (activeState.Files.ContainsKey(step.TargetRelativePath))
                    {
                        step.IsConflict = true;
                        step.ConflictReason = $"Owned by container {activeState.Files[step.TargetRelativePath].OwnerContainerId}";
                    }
                }

                // Create backup if needed (one shared backup set for this container)
                string? backupSetId = null;
                // Total counts every step, skipped ones included, because progress is reported for
                // each step before it is skipped or deployed.
                int total = plan.Steps.Count;
                int current = 0;

                foreach (var step in plan.Steps)
                {
                    current++;
                    progress?.Report(new DeployProgress
                    {
                        Current = current,
                        Total = total,
                        CurrentItem = step.TargetRelativePath,
                        Status = "Deploying..."
                    });

                    // Cancellation stops before the next step touches disk. Steps already done
                    // stay recorded, and the state and status are still saved after the loop, so
                    // the stored record matches what was deployed.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // This also skips paths that this container already owns from an earlier
                    // enable, since those are marked as conflicts too; each counts as skipped,
                    // which makes the final status Partial.
                    if (step.IsConflict && conflictResolution == ConflictResolution.SkipConflicts)
                    {
                        result.ItemsSkipped++;
                        continue;
                    }

                    try
                    {
                        ActiveFileEntry? coveredEntry = null; // another container's entry this step will cover over
                        ActiveFileEntry? coveringEntry = null; // our own entry from an earlier enable that this one replaces in place
                        // Starts from the plan's choice and is overridden below: off when
                        // replacing this container's own output, forced on when covering another
                        // container's copy.
                        bool backupBeforeDeploy = step.BackupBeforeDeploy;
                        if (step.IsConflict && activeState.Files.TryGetValue(step.TargetRelativePath, out var existingForStep))
                        {
                            if (string.Equals(existingForStep.OwnerContainerId, containerId, StringComparison.OrdinalIgnoreCase))
                            {
                                // Our own entry from an earlier enable: replaced in place, without backing up our own previous output
                                coveringEntry = existingForStep;
                                // The earlier record's backup set is carried into the new entry
                                // further down, so the backup of whatever was there before this
                                // container keeps being the one restored on disable.
                                backupBeforeDeploy = false;
                            }
                            else
                            {
                                coveredEntry = existingForStep;
                                // Another container's copy is backed up before it is covered; a link needs no backup
                                var coveredIsLink = string.Equals(existingForStep.Operation, "Link", StringComparison.OrdinalIgnoreCase);
                                if (!coveredIsLink)
                                {
                                    // Without a Backup folder there is nowhere to keep the covered copy
                                    if (string.IsNullOrWhiteSpace(profile.Paths.Backup))
                                        throw new IOException("Another container owns this file and the profile has no Backup folder to keep its copy in, so it was left alone");
                                    // Forced on even when the plan did not ask for it, because
                                    // handing the covered copy back on disable can only be done
                                    // from this backup.
                                    backupBeforeDeploy = true;
                                }
                            }
                        }

                        // A real folder (not a link) where no copy is recorded, or where a link is recorded, is left alone
                        if (step.ItemType == ItemType.Folder && Directory.Exists(step.TargetAbsolutePath) && !IsReparsePoint(step.TargetAbsolutePath))
                        {
                            // Whichever record exists decides. A real folder with no record, or
                            // where the record says Link, is not something this code deployed as a
                            // copy; throwing here happens before any backup or deletion, so the
                            // folder and the state stay as they were.
                            var record = coveringEntry ?? coveredEntry;
                            if (record == null || string.Equals(record.Operation, "Link", StringComparison.OrdinalIgnoreCase))
                                throw new IOException("a real folder is there now instead of the link Mods Hangar made, most likely put there by the addon's own updater. It was left alone. Keep the newer copy (move it into your repository in place of the old one, or delete it), then enable again");
                        }

                        // Recorded before the deploy runs, because the deploy creates the missing folders
                        var topmostMissingParent = TopmostMissingParent(step.TargetAbsolutePath, targetPath);

                        // Backup existing file if needed
                        if (backupBeforeDeploy && (File.Exists(step.TargetAbsolutePath) || Directory.Exists(step.TargetAbsolutePath)))
                        {
                            // Only back up files that are NOT directory junctions/symlinks
                            var isLink = false;
                            // Only a directory has its attributes read; any file at the target,
                            // whatever it is, goes on to be backed up.
                            if (Directory.Exists(step.TargetAbsolutePath))
                            {
                                var attrs = File.GetAttributes(step.TargetAbsolutePath);
                                if ((attrs & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                                    isLink = true;
                            }

                            if (!isLink)
                            {
                                Diagnostics.Services.HcLog.Trace("DeployService", $"Creating backup for: {step.TargetRelativePath}");

                                // One backup set per enable call, created lazily at the first item
                                // that needs backing up, so an enable that backs up nothing leaves
                                // no empty set folder.
                                if (backupSetId == null)
                                {
                                    // The set name is the UTC time to the second followed by the
                                    // container id; CreateDirectory does nothing if that folder
                                    // already exists.
                                    backupSetId = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ") + "_" + containerId;
                                    var backupSetDir = Path.Combine(profile.Paths.Backup, backupSetId);
                                    Directory.CreateDirectory(backupSetDir);
                                    Diagnostics.Services.HcLog.Trace("DeployService", $"Created backup set: {backupSetId}");
                                }

                                try
                                {
                                    // The item is stored in the set under its target-relative
                                    // path, which is the key later used to restore or discard it.
                                    _backupService.BackupSingleItem(backupSetId, profile.Paths.Backup, step.TargetAbsolutePath, step.TargetRelativePath);
                                    Diagnostics.Services.HcLog.Trace("DeployService", $"Backup created successfully");
                                }
                                catch (Exception backupEx)
                                {
                                    // A failed backup only aborts the step when the item is marked
                                    // protected or belongs to another container; otherwise the
                                    // deploy goes ahead over it.
                                    Diagnostics.Services.HcLog.Trace("DeployService", $"Backup failed: {backupEx.Message}");
                                    // A protected file, or another container's copy, is not overwritten without a backup
                                    if (step.ProtectsExistingFile || coveredEntry != null)
                                        throw new IOException($"Could not back up the existing file, so it was left untouched ({backupEx.Message})");
                                }
                            }
                        }

                        // A link that cannot be created falls back to a copy
                        string? actualLinkType = null;
                        // Tracks what was actually done rather than what was planned, so the
                        // recorded Operation tells disable whether to remove a link or a copy.
                        var actualOperation = step.Operation;
                        if (step.Operation == OperationType.Copy)
                        {
                            // A single file copy throws to the step's catch on failure; a folder
                            // copy instead collects per-file failures in _copyWarnings and still
                            // succeeds.
                            CopyItem(step);
                        }
                        else if (step.Operation == OperationType.Link)
                        {
                            // On failure the step is copied instead, counted as a warning and
                            // reported with the reason from TryCreateLinkItem, or a generic reason
                            // when it gave none.
                            if (!TryCreateLinkItem(step, targetPath, out var fellBackLinkType, out var fellBackWhy))
                            {
                                // Recorded as a Copy; the fallback message keeps the downgrade visible
                                CopyItem(step);
                                actualOperation = OperationType.Copy;
                                // The Warnings count does not affect Success or the container
                                // status; only the message shows the downgrade.
                                result.Warnings++;
                                var fallbackReason = fellBackWhy ?? "the link could not be created.";
                                _linkFallbacks.Add($"'{step.TargetRelativePath}' was set to Link but had to be copied because {fallbackReason}");
                                App.Logger?.LogWarning("ModsHangar", "MH-1022", $"Link downgraded to Copy for '{step.TargetRelativePath}': {fellBackWhy}");
                            }
                            else
                            {
                                actualLinkType = fellBackLinkType;
                            }
                        }
                        else if (step.Operation == OperationType.Auto)
                        {
                            // Auto: folders try a link first and fall back to a copy; files are copied
                            if (step.ItemType == ItemType.Folder)
                            {
                                // An Auto folder that cannot be linked is copied silently: unlike
                                // an explicit Link step, it adds no fallback message and no
                                // warning count.
                                if (!TryCreateLinkItem(step, targetPath, out var autoLinkType, out _))
                                {
                                    CopyItem(step);
                                    actualOperation = OperationType.Copy;
                                }
                                else
                                {
                                    actualOperation = OperationType.Link;
                                    actualLinkType = autoLinkType;
                                }
                            }
                            else
                            {
                                CopyItem(step);
                                actualOperation = OperationType.Copy;
                            }
                        }

                        // LinkType is set only for links; when the link service reported no kind
                        // it defaults to Junction for a folder and HardLink for a file. HasBackup
                        // is true only when a backup was wanted and a set was created in this
                        // call. The covered container's entry is nested as DisplacedEntry, forming
                        // the chain that disable walks.
                        var entry = new ActiveFileEntry
                        {
                            OwnerContainerId = containerId,
                            Operation = actualOperation.ToString(),
                            LinkType = actualOperation == OperationType.Link
                                ? (actualLinkType ?? (step.ItemType == ItemType.Folder ? "Junction" : "HardLink"))
                                : null,
                            BackupSetId = backupSetId,
                            HasBackup = backupBeforeDeploy && backupSetId != null,
                            LastAppliedUtc = DateTime.UtcNow,
                            ItemType = step.ItemType.ToString(),
                            SourcePath = step.SourceAbsolutePath,
                            CreatedDirectory = topmostMissingParent,
                            DisplacedEntry = coveredEntry
                        };
                        // Example: container A covered B's copy, then A is enabled again. The new
                        // A entry keeps B nested underneath and keeps A's original backup set, so
                        // disabling A still gives B its copy back.
                        if (coveringEntry != null)
                        {
                            // Replacing this container's own earlier record: its backup/undo chain still holds
                            entry.DisplacedEntry = coveringEntry.DisplacedEntry;
                            entry.BackupSetId = coveringEntry.BackupSetId;
                            entry.HasBackup = coveringEntry.HasBackup;
                            // What the earlier record created still counts, so a later disable still removes it
                            if (coveringEntry.CreatedDirectory != null)
                                entry.CreatedDirectory = coveringEntry.CreatedDirectory;
                        }
                        else if (coveredEntry != null)
                        {
                            // The covered container's record of created folders wins; its entry is kept underneath
                            entry.CreatedDirectory = coveredEntry.CreatedDirectory;
                            App.Logger?.LogInfo("ModsHangar", "MH-1015", $"'{step.TargetRelativePath}' now comes from container '{containerId}'; container '{coveredEntry.OwnerContainerId}' keeps it underneath and gets it back when this one is disabled");
                        }
                        // Only the in-memory state changes here; nothing is persisted until the
                        // save after the loop.
                        activeState.Files[step.TargetRelativePath] = entry;

                        // Counts one per deployed step; files inside a folder step are not counted
                        // separately.
                        result.ItemsProcessed++;

                        // MSFS: a top-level package folder is checked for a missing manifest
                        if (step.ItemType == ItemType.Folder && _adapter.GameKey == "msfs" && IsTopLevel(step.TargetRelativePath) && Directory.Exists(step.TargetAbsolutePath))
                        {
                            var manifestAdvice = MsfsAdapter.DescribeMissingManifest(step.TargetAbsolutePath, step.TargetRelativePath);
                            if (manifestAdvice != null)
                            {
                                // Logged once per (container, top-level name, diagnosis) instead of on every enable
                                if (ShouldLogManifestAdvice(containerId, step.TargetRelativePath, manifestAdvice))
                                    App.Logger?.LogWarning("ModsHangar", "MH-1010", $"Container '{container.Name}': {manifestAdvice}");
                                // The advice goes into the result message on every enable, even
                                // when its log line is suppressed, and it does not count as an
                                // error.
                                warnings.Add(manifestAdvice);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception ends only this step: one error is counted, its message is
                        // added to warnings and the loop moves on; entries already written in
                        // earlier steps stay.
                        result.Errors++;
                        warnings.Add($"{step.TargetRelativePath}: {ex.Message}");
                        Diagnostics.Services.HcLog.Trace("DeployService", $"Deploy error for {step.TargetRelativePath}: {ex.Message}");
                        App.Logger?.LogError("ModsHangar", "MH-1002", $"Failed to deploy '{step.TargetRelativePath}': {ex.Message}");
                    }
                }
                
                // Files that failed to copy inside a copied folder count as errors
                result.Errors += _copyWarnings.Count;
                // Order of the final message: step errors and manifest advice, then per-file copy
                // failures, then plan issues, then link fallbacks.
                warnings.AddRange(_copyWarnings);

                // Plan issues: planned skips are warnings when something was deployed or this container owns a file; everything else is an error
                foreach (var issue in plan.Issues.Where(i => i.Severity == IssueSeverity.Error))
                {
                    // Ownership includes files kept from earlier enables, so a container that
                    // deployed nothing this time but still owns files gets its planned skips as
                    // warnings. Only Error-severity plan issues are looked at; lower severities
                    // are ignored here.
                    var ownsSomething = result.ItemsProcessed > 0
                        || activeState.Files.Values.Any(f => string.Equals(f.OwnerContainerId, containerId, StringComparison.OrdinalIgnoreCase));
                    // Whether an issue is a planned skip is decided by FilePlanService from its
                    // code alone.
                    if (ownsSomething && FilePlanService.IsPlannedSkip(issue.Code))
                    {
                        result.Warnings++;
                        _plannedSkipWarnings.Add(issue.Message);
                        warnings.Add(issue.Message);
                        App.Logger?.LogWarning("ModsHangar", "MH-1023", $"Container '{container.Name}': {issue.Message}");
                        continue;
                    }
                    result.Errors++;
                    warnings.Add(issue.Message);
                }
                
                // Update container status: no owned file means Disabled; skips, errors or planned skips mean Partial
                var createdCount = activeState.Files.Values.Count(f => f.OwnerContainerId == containerId);
                
                if (createdCount > 0)
                {
                    if (!activeState.EnabledContainers.Contains(containerId))
                        activeState.EnabledContainers.Add(containerId);
                    // Example: 5 steps, 4 deployed and 1 conflict skipped gives Partial; 5
                    // deployed plus one planned-skip warning also gives Partial even though
                    // Success ends up true.
                    container.Status = (result.ItemsSkipped > 0 || result.Errors > 0 || _plannedSkipWarnings.Count > 0) ? ContainerStatus.Partial : ContainerStatus.Enabled;
                }
                else
                {
                    // A container that ends up owning nothing is taken off the enabled list even
                    // if it was listed before this call.
                    activeState.EnabledContainers.Remove(containerId);
                    container.Status = ContainerStatus.Disabled;
                }

                // The container status and the active state are saved whatever happened in the
                // loop, including errors and cancellation.
                _store.SaveContainer(hangar, profile, container);
                _activeStateStore.Save(activeState);

                if (createdCount == 0 && App.Logger is { } nothingLogger)
                    nothingLogger.LogWarning("ModsHangar", "MH-1012", $"Container '{container.Name}' deployed nothing " +
                        $"(plan steps: {plan.Steps.Count}, conflict-skipped: {result.ItemsSkipped}, errors: {result.Errors}, " +
                        $"plan issues: {plan.Issues.Count}). It stays Disabled because it owns no files." + (warnings.Count > 0 ? $" First problem: {warnings[0]}" : ""));

                // Success depends only on Errors, which sums step failures, per-file copy failures
                // and plan issues that were not downgraded; skipped conflicts and link fallbacks
                // still allow success. When there are neither warnings nor fallbacks, Message is
                // left as DeployResult sets it.
                result.Success = result.Errors == 0;
                // Link fallbacks are appended to the result message
                if (warnings.Count > 0)
                    result.Message = string.Join("\n", warnings.Concat(_linkFallbacks));
                else if (_linkFallbacks.Count > 0)
                    result.Message = string.Join("\n", _linkFallbacks);
                if (result.Success)
                {
                    App.Logger?.LogVerbose("ModsHangar", "MH-1003", $"Deployment completed successfully: {result.ItemsProcessed} items processed, {result.ItemsSkipped} skipped");
                }
                else
                {
                    App.Logger?.LogError("ModsHangar", "MH-1004", $"Deployment completed with errors: {result.Errors} errors, {result.ItemsProcessed} items processed");
                }
                return result;
            }, cancellationToken);
        }

        /// <summary>
        /// Disables a container: removes its deployed files, restores backups and hands covered files back to their owners.
        /// </summary>
        public async Task<DeployResult> DisableContainerAsync(
            string hangarId,
            string profileId,
            string containerId,
            IProgress<DeployProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            App.Logger?.LogVerbose("ModsHangar", "MH-1005", $"Starting disable of container '{containerId}' in profile '{profileId}'");

            // Runs on a thread-pool thread like the enable; the token passed to Task.Run only
            // prevents the start, and the loop checks it between items.
            return await Task.Run(() =>
            {
                var result = new DeployResult();
                // Loaded before the lookups; the early returns below leave it unsaved.
                var activeState = _activeStateStore.Load(hangarId);

                var hangar = _store.FindHangarById(hangarId);
                if (hangar == null)
                {
                    result.Message = "Hangar not found";
                    return result;
                }

                var profile = _store.FindProfileById(hangarId, profileId);
                if (profile == null)
                {
                    result.Message = "Profile not found";
                    return result;
                }

                // Unlike the enable, a missing container does not stop the disable: the profile
                // target is used and every record still owned by the id is removed, and only the
                // status save is skipped.
                var container = _store.FindContainerById(hangarId, profileId, containerId);
                var targetPath = string.IsNullOrWhiteSpace(container?.Overrides?.Target) ? profile.Paths.Target : container.Overrides.Target;

                Diagnostics.Services.HcLog.Trace("DeployService", $"DisableContainer using target path: {targetPath}");
                Diagnostics.Services.HcLog.Trace("DeployService", $"  Container override: {container?.Overrides?.Target ?? "none"}");
                Diagnostics.Services.HcLog.Trace("DeployService", $"  Profile default: {profile.Paths.Target}");

                // The container's own source folders: a recorded copy that overlaps one of them is never deleted
                var protectedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (container != null)
                {
                    // Same override rule as the target: a non-blank container repository wins over
                    // the profile's.
                    var repository = string.IsNullOrWhiteSpace(container.Overrides?.Repository) ? profile.Paths.Repository : container.Overrides.Repository;
                    foreach (var item in container.Items)
                    {
                        if (item.Source != null && !string.IsNullOrWhiteSpace(item.Source.Path))
                        {
                            try
                            {
                                // A relative source is resolved against the repository only when
                                // the item says so and a repository is set; otherwise GetFullPath
                                // resolves it against the process's current directory.
                                var sourceFull = item.Source.IsRelativeToRepository && !string.IsNullOrWhiteSpace(repository)
                                    ? Path.GetFullPath(Path.Combine(repository, item.Source.Path))
                                    : Path.GetFullPath(item.Source.Path);
                                // Trailing separators are trimmed so that "X\Mods\" and "X\Mods"
                                // compare equal in OverlapsProtectedSource.
                                protectedSources.Add(sourceFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                            }
                            catch { /* an unresolvable source protects nothing */ }
                        }
                    }
                }

                // A snapshot, because the loop replaces and removes entries of activeState.Files
                // while walking it. Owner ids are matched exactly here.
                var ownedFiles = activeState.Files.Where(kvp => kvp.Value.OwnerContainerId == containerId).ToList();

                int current = 0;
                foreach (var kvp in ownedFiles)
                {
                    current++;
                    progress?.Report(new DeployProgress
                    {
                        Current = current,
                        Total = ownedFiles.Count,
                        CurrentItem = kvp.Key,
                        Status = "Removing..."
                    });

                    if (cancellationToken.IsCancellationRequested)
                        break;

                    try
                    {
                        // The absolute path is rebuilt from the current target root and the stored
                        // relative key; entries hold no absolute target path.
                        var targetAbsolutePath = Path.Combine(targetPath, kvp.Key);
                        if (kvp.Value.Operation == "Link")
                        {
                            Diagnostics.Services.HcLog.Trace("DeployService", $"Removing link: {targetAbsolutePath}");
                            // The second argument is true for folder links (Junction or Symlink)
                            // and false for any other kind, such as HardLink.
                            _linkService.RemoveLink(targetAbsolutePath, kvp.Value.LinkType == "Junction" || kvp.Value.LinkType == "Symlink");
                        }
                        else
                        {
                            Diagnostics.Services.HcLog.Trace("DeployService", $"Removing copy: {targetAbsolutePath}");
                            // A recorded copy that is a directory is deleted through
                            // SafeDeleteDirectory, bounded by the target root, unless it overlaps
                            // one of the container's own source folders.
                            if (Directory.Exists(targetAbsolutePath))
                            {
                                // A refusal is only logged; the record is still dropped and
                                // counted as processed further down.
                                if (OverlapsProtectedSource(targetAbsolutePath, protectedSources))
                                {
                                    App.Logger?.LogWarning("ModsHangar", "MH-1011", $"Refused to delete '{targetAbsolutePath}' on disable because it is one of the container's own source folders. Your files were left untouched.");
                                }
                                else
                                {
                                    Diagnostics.Services.HcLog.Trace("DeployService", "  Is directory, removing safely");
                                    Win32LinkHelper.SafeDeleteDirectory(targetAbsolutePath, targetPath);
                                    Diagnostics.Services.HcLog.Trace("DeployService", $"  Removed. Still exists: {Directory.Exists(targetAbsolutePath)}");
                                }
                            }
                            else if (File.Exists(targetAbsolutePath))
                            {
                                Diagnostics.Services.HcLog.Trace("DeployService", "  Is file, deleting");
                                // The read-only flag is cleared first, since File.Delete fails on
                                // a read-only file.
                                FileOps.ClearReadOnly(targetAbsolutePath);
                                File.Delete(targetAbsolutePath);
                                Diagnostics.Services.HcLog.Trace("DeployService", $"  Deleted. Still exists: {File.Exists(targetAbsolutePath)}");
                            }
                            else
                            {
                                // A path that is already gone is not an error; its record is still
                                // dropped below.
                                Diagnostics.Services.HcLog.Trace("DeployService", "  Path doesn't exist (already removed or wrong path)");
                            }
                        }

                        // A file covered underneath is handed back to its still-enabled owner
                        var displaced = kvp.Value.DisplacedEntry;
                        // Hand-back only happens while the covered owner is still listed as
                        // enabled; otherwise the code falls through to this container's own backup
                        // restore and removal.
                        if (displaced != null && !string.IsNullOrWhiteSpace(displaced.OwnerContainerId) && activeState.EnabledContainers.Contains(displaced.OwnerContainerId))
                        {
                            // On success the covered entry takes over the path in the state, and
                            // continue skips the backup restore and folder pruning because the
                            // path is occupied again.
                            if (RestoreCoveredEntry(kvp.Key, targetAbsolutePath, kvp.Value, displaced, profile.Paths.Backup))
                            {
                                displaced.LastAppliedUtc = DateTime.UtcNow;
                                activeState.Files[kvp.Key] = displaced;
                                result.ItemsProcessed++;
                                App.Logger?.LogInfo("ModsHangar", "MH-1016", $"'{kvp.Key}' handed back to container '{displaced.OwnerContainerId}'");
                                continue;
                            }
                            // After a failed hand-back an error is counted, and the code still
                            // falls through to restore this container's own backup and drop its
                            // record.
                            result.Errors++;
                            App.Logger?.LogError("ModsHangar", "MH-1017", $"'{kvp.Key}' was removed but the copy that container '{displaced.OwnerContainerId}' had underneath could not be put back. Disable and enable that container to restore it.");
                        }

                        // Restores what was at the path before this container deployed; a restore
                        // failure is only traced and does not count as an error.
                        if (kvp.Value.HasBackup && !string.IsNullOrEmpty(kvp.Value.BackupSetId))
                        {
                            Diagnostics.Services.HcLog.Trace("DeployService", $"Restoring backup for: {kvp.Key}");
                            try
                            {
                                _backupService.RestoreSingleItem(kvp.Value.BackupSetId, profile.Paths.Backup, targetAbsolutePath, kvp.Key);
                            }
                            catch (Exception restoreEx)
                            {
                                Diagnostics.Services.HcLog.Trace("DeployService", $"  Restore failed: {restoreEx.Message}");
                            }
                        }

                        // Pruning runs only after the record is dropped and any backup is back, so
                        // a restored item keeps its parent folders non-empty and they survive.
                        activeState.Files.Remove(kvp.Key);
                        result.ItemsProcessed++;
                        PruneEmptyParents(targetAbsolutePath, targetPath, kvp.Value.CreatedDirectory);
                    }
                    catch (Exception ex)
                    {
                        result.Errors++;
                        App.Logger?.LogError("ModsHangar", "MH-1006", $"Failed to remove '{kvp.Key}': {ex.Message}");
                    }
                }

                // This container's records deeper in another container's chain drop out; their backup/undo state moves to the entry above
                int unlinked = 0;
                // Second pass over every path: this container's entries buried under other
                // containers are removed from the chains. Example: on path P, C sits on top of
                // this container B, which covers A. C's backup of B's copy is discarded, C takes
                // B's backup set, created-folder record and nested entry, and the chain becomes C
                // over A.
                foreach (var kvp in activeState.Files.ToList())
                {
                    var above = kvp.Value;
                    var below = above.DisplacedEntry;
                    int depth = 0;
                    // At most 64 nested entries are walked per path, so even a cyclic chain ends.
                    while (below != null && depth++ < 64)
                    {
                        if (string.Equals(below.OwnerContainerId, containerId, StringComparison.OrdinalIgnoreCase))
                        {
                            // The entry above held a backup of the buried entry's copy; that
                            // backup is dropped only when the buried entry was a copy, since a
                            // link below was never backed up.
                            if (!string.IsNullOrEmpty(above.BackupSetId) && above.HasBackup && !string.Equals(below.Operation, "Link", StringComparison.OrdinalIgnoreCase))
                                _backupService.DiscardSingleItem(above.BackupSetId, profile.Paths.Backup, kvp.Key);
                            above.BackupSetId = below.BackupSetId;
                            above.HasBackup = below.HasBackup;
                            above.DisplacedEntry = below.DisplacedEntry;
                            above.CreatedDirectory = below.CreatedDirectory;
                            unlinked++;
                            // The entry above stays in place and its new nested entry is checked
                            // next, so several consecutive entries of this container are all
                            // removed.
                            below = above.DisplacedEntry;
                        }
                        else
                        {
                            above = below;
                            below = below.DisplacedEntry;
                        }
                    }
                }
                if (unlinked > 0)
                    App.Logger?.LogInfo("ModsHangar", "MH-1018", $"{unlinked} file(s) of this container were covered by another container and stay as that container has them");

                // The container leaves the enabled list regardless of errors or cancellation in
                // the loop above.
                activeState.EnabledContainers.Remove(containerId);
                if (container != null)
                {
                    container.Status = ContainerStatus.Disabled;
                    _store.SaveContainer(hangar, profile, container);
                }
                // Saved once, after both passes, so the hand-backs and chain changes are persisted
                // together.
                _activeStateStore.Save(activeState);

                result.Success = result.Errors == 0;
                if (result.Success)
                {
                    App.Logger?.LogVerbose("ModsHangar", "MH-1007", $"Disable completed successfully: {result.ItemsProcessed} items removed");
                }
                else
                {
                    App.Logger?.LogError("ModsHangar", "MH-1008", $"Disable completed with errors: {result.Errors} errors");
                }
                return result;
            }, cancellationToken);
        }

        /// <summary>
        /// Copies a file or folder from its source to the target.
        /// </summary>
        private void CopyItem(PlanStep step)
        {
            // A file copy creates the parent folders, removes the existing target and copies over
            // it; a failure is logged and rethrown so the caller counts the step as failed. Item
            // types other than File and Folder copy nothing.
            if (step.ItemType == ItemType.File)
            {
                // Ensure target directory exists
                var targetDir = Path.GetDirectoryName(step.TargetAbsolutePath);
                if (targetDir != null)
                    Directory.CreateDirectory(targetDir);

                try
                {
                    FileOps.RemoveBeforeOverwrite(step.TargetAbsolutePath);
                    FileOps.CopyOverwrite(step.SourceAbsolutePath, step.TargetAbsolutePath);
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError("ModsHangar", "MH-1009",
                        $"Failed to copy file '{step.SourceAbsolutePath}' to '{step.TargetAbsolutePath}': {ex.Message}");
                    throw;
                }
            }
            else if (step.ItemType == ItemType.Folder)
            {
                // A folder link at the target is removed first, so the copy does not write through it
                if (Directory.Exists(step.TargetAbsolutePath)
                    && IsReparsePoint(step.TargetAbsolutePath)
                    && !Win32LinkHelper.SafeDeleteDirectory(step.TargetAbsolutePath, null))
                {
                    // Thrown before any copying so nothing is written through a link into another
                    // source folder.
                    throw new IOException("The target is a folder link that could not be removed, so nothing was copied over it");
                }
                // Merges into any real folder already at the target: files with the same name are
                // overwritten and extra files already there are left in place.
                CopyDirectory(step.SourceAbsolutePath, step.TargetAbsolutePath);
            }
        }

        /// <summary>
        /// Creates a junction for a folder, or a hard link for a file (a copy when a hard link is not possible).
        /// </summary>
        private void CreateLinkItem(PlanStep step)
        {
            // Folders become junctions; files become hard links when the one-argument
            // CanCreateHardLink check allows it, otherwise they are copied through CopyItem.
            if (step.ItemType == ItemType.Folder)
            {
                _linkService.CreateJunction(step.TargetAbsolutePath, step.SourceAbsolutePath);
            }
            else if (step.ItemType == ItemType.File)
            {
                if (_linkService.CanCreateHardLink(step.TargetAbsolutePath))
                    _linkService.CreateHardLink(step.TargetAbsolutePath, step.SourceAbsolutePath);
                else
                    CopyItem(step); // different volume: hard links cannot span a disk
            }
        }

        /// <summary>
        /// Drops active-state records whose owner container no longer exists, for the paths this plan touches.
        /// </summary>
        private void PruneOrphanedActiveState(Hangar hangar, ActiveState activeState, FilePlan plan)
        {
            // Any exception here is logged as a warning and the enable carries on with the state
            // as far as it was changed.
            try
            {
                // The cached ids are used as they stand unless one of this plan's recorded owners
                // is missing from them.
                var known = _knownContainerIdsCache;
                // An owner missing from the cached ids may have been created since it was filled, so the ids are loaded again
                if (known != null && plan.Steps.Any(s => activeState.Files.TryGetValue(s.TargetRelativePath, out var e) && !string.IsNullOrWhiteSpace(e.OwnerContainerId) && !known.Contains(e.OwnerContainerId)))
                    known = null;
                if (known == null)
                {
                    known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Containers of every profile in the hangar are loaded, so an owner living in
                    // another profile is never treated as orphaned.
                    foreach (var profile in hangar.Profiles)
                        foreach (var c in _store.LoadContainersForProfile(hangar, profile))
                            if (!string.IsNullOrWhiteSpace(c.Id))
                                known.Add(c.Id);
                    // Only a non-empty set is cached; an empty load is retried on the next enable.
                    if (known.Count > 0)
                        _knownContainerIdsCache = known;
                }
                if (known.Count == 0)
                    return; // nothing loaded - never judge "orphan" against an empty world

                // Step 1: records of this plan's targets whose owner no longer exists
                var orphaned = new List<string>();
                // Only paths targeted by this plan are checked; stale records elsewhere in the
                // state are left alone.
                foreach (var step in plan.Steps)
                {
                    // The Contains check on the list keeps a path targeted by two steps from being
                    // listed twice.
                    if (activeState.Files.TryGetValue(step.TargetRelativePath, out var existing) &&
                        !string.IsNullOrWhiteSpace(existing.OwnerContainerId) &&
                        !known.Contains(existing.OwnerContainerId) &&
                        !orphaned.Contains(step.TargetRelativePath))
                    {
                        orphaned.Add(step.TargetRelativePath);
                    }
                }

                // With no orphans found, the enabled list is not touched either.
                if (orphaned.Count == 0)
                    return;

                // Step 2: remove them
                foreach (var rel in orphaned)
                    activeState.Files.Remove(rel);

                // Step 3: unknown containers listed as enabled that own no file any more
                foreach (var id in activeState.EnabledContainers.Where(id => !known.Contains(id)).Where(id => !activeState.Files.Values.Any(f => string.Equals(f.OwnerContainerId, id, StringComparison.OrdinalIgnoreCase))).ToList())
                {
                    // The ToList snapshot lets ids be removed while iterating. An id is dropped
                    // only when it is unknown and owns no file anywhere in the state.
                    activeState.EnabledContainers.Remove(id);
                }
                App.Logger?.LogWarning("ModsHangar", "MH-1014", $"Cleared {orphaned.Count} stale active-state record(s) owned by container(s) that no longer exist.");
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("ModsHangar", "MH-1013", $"Stale active-state cleanup skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// Convenience overload that discards the reported link kind and failure reason.
        /// </summary>
        private bool TryCreateLinkItem(PlanStep step, string targetRoot)
        {
            return TryCreateLinkItem(step, targetRoot, out _, out _);
        }

        /// <summary>
        /// Creates a link for a folder or file without throwing; returns false when the link could not be created.</summary>
        /// <param name="linkKind">What was actually created on success.</param>
        /// <param name="failureReason">Set when the link could not be created - the known reasons (network source, different drive) in friendly form, anything else as-is.</param>
        private bool TryCreateLinkItem(PlanStep step, string targetRoot, out string? linkKind, out string? failureReason)
        {
            // Both outputs are set first so every return path leaves them defined.
            linkKind = null;
            failureReason = null;
            try
            {
                if (step.ItemType == ItemType.Folder)
                {
                    // The parent folder is created so the link itself has somewhere to go.
                    var parent = Path.GetDirectoryName(step.TargetAbsolutePath);
                    if (parent != null && !Directory.Exists(parent))
                        Directory.CreateDirectory(parent);

                    // An existing target folder must be removed before linking. When
                    // SafeDeleteDirectory refuses or fails, false is returned with no reason, so
                    // the enable's fallback message uses its generic wording.
                    if (Directory.Exists(step.TargetAbsolutePath) && !Win32LinkHelper.SafeDeleteDirectory(step.TargetAbsolutePath, targetRoot))
                    {
                        HangarControl.Diagnostics.Services.HcLog.Trace("DeployService", $"TryCreateLinkItem: refused/failed to clear existing target '{step.TargetAbsolutePath}'");
                        return false;
                    }

                    // The link service picks the link kind and reports it, or the reason for
                    // failure.
                    return _linkService.CreateDirectoryLink(step.TargetAbsolutePath, step.SourceAbsolutePath, out linkKind, out failureReason);
                }

                if (step.ItemType == ItemType.File)
                {
                    var dir = Path.GetDirectoryName(step.TargetAbsolutePath);
                    if (dir != null && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    // An existing target file is deleted, read-only flag cleared first, because a
                    // hard link cannot be created over it; the caller's fallback copy writes to an
                    // empty path.
                    if (File.Exists(step.TargetAbsolutePath))
                    {
                        FileOps.ClearReadOnly(step.TargetAbsolutePath);
                        File.Delete(step.TargetAbsolutePath);
                    }

                    // This two-argument check considers both paths, unlike the one-argument check
                    // in CreateLinkItem.
                    if (_linkService.CanCreateHardLink(step.TargetAbsolutePath, step.SourceAbsolutePath))
                    {
                        if (_linkService.CreateHardLink(step.TargetAbsolutePath, step.SourceAbsolutePath))
                        {
                            linkKind = "HardLink";
                            return true;
                        }
                        // The check passed but creation failed, so this reason is reported instead
                        // of a drive mismatch.
                        failureReason = "Windows refused to create a hard link at the target.";
                        return false;
                    }

                    // When the check fails, the reason is chosen by whether the source is a
                    // network path; any other failure is reported as a different drive.
                    failureReason = Win32LinkHelper.IsNetworkPath(step.SourceAbsolutePath)
                        ? "the source file is on a network location, and hard links cannot cross to a network share."
                        : "the source file is on a different drive to the target, and hard links cannot span drives.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                return false;
            }
            // Reached only for item types other than File and Folder; failureReason stays null.
            return false;
        }

        /// <summary>
        /// Puts a file this container covered back in place for the container underneath - a link to that container's source, or its backed-up copy. Returns true when something was put back.</summary>
        /// <param name="relativePath">Its path relative to the target directory.</param>
        /// <param name="targetAbsolutePath">The same file's absolute path.</param>
        /// <param name="covering">This container's own entry for it.</param>
        /// <param name="covered">The entry underneath that gets the file back.</param>
        /// <param name="backupDir">This profile's Paths.Backup.</param>
        private bool RestoreCoveredEntry(string relativePath, string targetAbsolutePath, ActiveFileEntry covering, ActiveFileEntry covered, string backupDir)
        {
            try
            {
                // Entries with an ItemType are judged by it; entries without one are treated as
                // folders only when their LinkType is Junction.
                var coveredIsFolder = string.Equals(covered.ItemType, "Folder", StringComparison.OrdinalIgnoreCase) || (covered.ItemType == null && covered.LinkType == "Junction");

                if (string.Equals(covered.Operation, "Link", StringComparison.OrdinalIgnoreCase))
                {
                    // A link needs no backup of the covered file, so this container's backup is discarded
                    if (covering.HasBackup && !string.IsNullOrEmpty(covering.BackupSetId))
                        _backupService.DiscardSingleItem(covering.BackupSetId, backupDir, relativePath);

                    // Without a source there is nothing to link to
                    if (string.IsNullOrWhiteSpace(covered.SourcePath) || (!File.Exists(covered.SourcePath) && !Directory.Exists(covered.SourcePath)))
                    {
                        App.Logger?.LogWarning("ModsHangar", "MH-1019", $"Cannot put '{relativePath}' back for container '{covered.OwnerContainerId}': its source is not known or no longer exists");
                        return false;
                    }

                    var parent = Path.GetDirectoryName(targetAbsolutePath);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

                    if (coveredIsFolder)
                    {
                        // Something already at the target is not overwritten
                        if (Directory.Exists(targetAbsolutePath))
                            return false;
                        // On success the entry keeps Link and takes the reported kind; when
                        // linking fails the source folder is copied instead and the entry is
                        // rewritten as a Copy. The caller stores this changed entry back into the
                        // state.
                        if (_linkService.CreateDirectoryLink(targetAbsolutePath, covered.SourcePath, out var restoredKind, out _))
                        {
                            covered.LinkType = restoredKind ?? covered.LinkType;
                            return true;
                        }
                        CopyDirectory(covered.SourcePath, targetAbsolutePath);
                        covered.Operation = "Copy";
                        covered.LinkType = null;
                        return true;
                    }

                    // A file already at the target is left untouched and counts as not put back.
                    if (File.Exists(targetAbsolutePath))
                        return false;
                    if (_linkService.CanCreateHardLink(targetAbsolutePath, covered.SourcePath) && _linkService.CreateHardLink(targetAbsolutePath, covered.SourcePath))
                    {
                        covered.LinkType = "HardLink";
                        return true;
                    }
                    // The hard link could not be made, so the source is copied and the covered
                    // entry is rewritten as a Copy.
                    FileOps.CopyOverwrite(covered.SourcePath, targetAbsolutePath);
                    covered.Operation = "Copy";
                    covered.LinkType = null;
                    return true;
                }

                // Copy: put the covered file's backup back
                if (!covering.HasBackup || string.IsNullOrEmpty(covering.BackupSetId))
                {
                    // Without a backup there is no copy of the covered container's file to put
                    // back; false makes the caller count an error.
                    App.Logger?.LogWarning("ModsHangar", "MH-1020", $"Cannot put '{relativePath}' back for container '{covered.OwnerContainerId}': no backup of it was kept");
                    return false;
                }
                // The covering entry's set holds the covered container's copy under this relative
                // path, taken when this container covered it; the restore's own result is passed
                // through.
                return _backupService.RestoreSingleItem(covering.BackupSetId, backupDir, targetAbsolutePath, relativePath);
            }
            catch (Exception ex)
            {
                // Any exception counts as not put back; the caller then logs an error and still
                // restores this container's own backup.
                App.Logger?.LogWarning("ModsHangar", "MH-1021", $"Could not put '{relativePath}' back for container '{covered.OwnerContainerId}': {ex.Message}");
                return false;
            }
        }

        /// <summary>True when the path is a reparse point (junction or symlink); false when it cannot be read.</summary>
        private static bool IsReparsePoint(string path)
        {
            try
            {
                // A missing or unreadable path throws in GetAttributes and is reported as false.
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch { return false; }
        }

        /// <summary>
        /// Example: "X\Target\" and "X\Target" both become the same full path without a trailing
        /// separator, so string comparisons and containment checks line up.
        /// </summary>
        private static string NormalizeDir(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>Separator-aware containment - a sibling that merely shares a name prefix (X\Work2 next to X\Work) is not inside the root.</summary>
        private static bool IsStrictlyInside(string dir, string root) => dir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The topmost folder under targetRoot that the target path is missing at THIS moment - the folder the deploy will create - relative to targetRoot. Empty string when nothing is missing.
        /// </summary>
        private static string TopmostMissingParent(string targetAbsolutePath, string targetRoot)
        {
            // Example: root X\T exists, target X\T\a\b\f.dll with a missing. X\T\a\b is missing,
            // then X\T\a is missing, then X\T is the root and not strictly inside it, so "a" is
            // returned. If X\T\a existed, "a\b" would be returned.
            try
            {
                var root = NormalizeDir(targetRoot);
                string? current = Path.GetDirectoryName(NormalizeDir(targetAbsolutePath));
                string? topmostMissing = null;
                // The root itself never counts, because IsStrictlyInside excludes it.
                while (!string.IsNullOrEmpty(current) && IsStrictlyInside(current!, root))
                {
                    if (Directory.Exists(current))
                        break;
                    topmostMissing = current;
                    current = Path.GetDirectoryName(current);
                }
                return topmostMissing == null ? "" : Path.GetRelativePath(root, topmostMissing);
            }
            catch
            {
                // Any failure is treated as nothing missing, which later makes PruneEmptyParents
                // do nothing for this entry.
                return "";
            }
        }

        /// <summary>
        /// Removes the folders a container created along with a deploy - but ONLY the folders that were missing before it ran (recorded per entry as the topmost missing parent, relative to targetRoot), and only while they are still empty. Folders that already existed, and anything that appears later, are never touched.
        /// </summary>
        /// <param name="createdDirectory">Topmost missing parent recorded at deploy time, relative to targetRoot. null = legacy entry with no record (the old rule applies, so upgrading does not strand folders nobody owns); "" = nothing was missing, so there is nothing of this container's to clean up at all.</param>
        private static void PruneEmptyParents(string targetAbsolutePath, string targetRoot, string? createdDirectory)
        {
            // An empty record means the deploy created no folders, so no folder is removed at all.
            if (createdDirectory == "")
                return;
            try
            {
                var root = NormalizeDir(targetRoot);
                var created = createdDirectory == null ? null : NormalizeDir(Path.Combine(root, createdDirectory));
                // A recorded folder outside the root makes the whole cleanup stop before deleting
                // anything.
                if (created != null && !IsStrictlyInside(created, root))
                    return; // ownership that points outside its own root is dropped, never acted on

                // Example: record "a", removed file X\T\a\b\f.dll. X\T\a\b is empty and deleted;
                // X\T\a is then empty and deleted, and since it equals the record the walk stops.
                // If X\T\a\b still held a file, the walk would stop at once.
                string? dir = Path.GetDirectoryName(NormalizeDir(targetAbsolutePath));
                while (!string.IsNullOrEmpty(dir) && IsStrictlyInside(dir!, root))
                {
                    if (Directory.Exists(dir))
                    {
                        // The walk stops at a link so nothing behind it is ever enumerated or
                        // deleted.
                        if (IsReparsePoint(dir))
                            return;
                        if (Directory.EnumerateFileSystemEntries(dir).Any())
                            return;
                        // A non-recursive delete: if anything appeared after the emptiness check,
                        // it throws and the catch ends the walk.
                        Directory.Delete(dir);
                        HangarControl.Diagnostics.Services.HcLog.Trace("DeployService", $"Removed empty folder: {dir}");
                    }
                    // Stop exactly at the recorded topmost created folder
                    if (created != null && string.Equals(dir, created, StringComparison.OrdinalIgnoreCase))
                        return;
                    // With no record (null) the walk only ends at a non-empty folder, a link, or
                    // the root.
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("DeployService", $"Empty folder cleanup stopped: {ex.Message}");
            }
        }

        /// <summary>
        /// True when the relative path names a single top-level item.
        /// </summary>
        private static bool IsTopLevel(string relativePath)
        {
            // Example: "Pkg\" trims to "Pkg" and is top-level; "Pkg\sub" is not; null and "" give
            // false.
            var trimmed = (relativePath ?? "").Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length > 0 && trimmed.IndexOf(Path.DirectorySeparatorChar) < 0 && trimmed.IndexOf(Path.AltDirectorySeparatorChar) < 0;
        }

        /// <summary>
        /// Static, so it is shared by every instance and keeps the last advice per container and
        /// path for the life of the process.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _manifestAdviceLogged = new(StringComparer.OrdinalIgnoreCase);

        private static bool ShouldLogManifestAdvice(string containerId, string targetRelativePath, string advice)
        {
            // The key joins container id and path, compared case-insensitively. A different advice
            // text for the same key is logged again and replaces the stored one.
            var key = containerId + "|" + targetRelativePath;
            if (_manifestAdviceLogged.TryGetValue(key, out var previous) && string.Equals(previous, advice, StringComparison.Ordinal))
                return false;
            _manifestAdviceLogged[key] = advice;
            return true;
        }

        private static bool OverlapsProtectedSource(string target, HashSet<string>? sources)
        {
            // With no protected sources nothing is refused.
            if (sources == null || sources.Count == 0)
                return false;
            string targetFull;
            // A path that cannot be resolved counts as overlapping, so the caller refuses to
            // delete it.
            try { targetFull = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return true; } // unresolvable - refuse, never guess
            // Comparing against the separator-terminated prefix keeps X\Mods2 from being treated
            // as inside X\Mods.
            var targetPrefix = targetFull + Path.DirectorySeparatorChar;

            foreach (var source in sources)
            {
                if (string.Equals(targetFull, source, StringComparison.OrdinalIgnoreCase))
                    return true; // recorded target IS a protected source
                var sourcePrefix = source + Path.DirectorySeparatorChar;
                // Example: source X\Repo\Pkg. A target of X\Repo\Pkg\sub is inside it, and a
                // target of X\Repo contains it; either way deleting the target would remove source
                // files, so both are refused.
                if (targetFull.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase) // target is inside source
                    || source.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase)) // source is inside target (whole-tree delete hazard)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Recursive merge copy: files at each level first, then subfolders. Per-file failures are
        /// only collected, while a failure to list or create a folder throws to the enabling step's
        /// catch.
        /// </summary>
        private void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);

            foreach (var file in Directory.GetFiles(source, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(file);
                var destFile = Path.Combine(target, name);
                try
                {
                    FileOps.RemoveBeforeOverwrite(destFile);
                    // Folder contents are copied with their attributes, unlike the plain
                    // CopyOverwrite used for a single-file step.
                    FileOps.CopyOverwritePreservingAttributes(file, destFile);
                }
                catch (Exception ex)
                {
                    var warning = $"Failed to copy '{name}': {ex.Message}";
                    // A file that fails to copy is collected in _copyWarnings. The folder step
                    // still succeeds and is recorded as owned.
                    _copyWarnings.Add(warning);
                    Diagnostics.Services.HcLog.Trace("DeployService", $"[DeployService] {warning}");
                    App.Logger?.LogWarning("ModsHangar", "MH-2002", warning, ex);
                }
            }

            foreach (var subDir in Directory.GetDirectories(source, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(subDir);
                CopyDirectory(subDir, Path.Combine(target, name));
            }
        }

        /// <summary>
        /// Deploys multiple containers in batch.
        /// </summary>
        public async Task<BatchDeployResult> EnableContainersAsync(
            string hangarId,
            string profileId,
            List<string> containerIds,
            IProgress<DeployProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Containers are enabled one after another, each with SkipConflicts, so a conflict
            // never overwrites another container's file in a batch.
            var batchResult = new BatchDeployResult();
            var current = 0;
            var total = containerIds.Count;

            foreach (var containerId in containerIds)
            {
                // Incremented before the cancellation check; after a cancel the remaining
                // containers are not counted in the result.
                current++;

                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // Wraps the inner progress so each report carries the batch position; for the
                    // second of three containers an item appears as "[2/3] path".
                    var progressReporter = new Progress<DeployProgress>(p =>
                    {
                        progress?.Report(new DeployProgress
                        {
                            Current = current,
                            Total = total,
                            CurrentItem = $"[{current}/{total}] {p.CurrentItem}",
                            Status = p.Status
                        });
                    });

                    // Each enable runs to completion before the next starts, so the instance lists
                    // read below belong to this container's run.
                    var result = await EnableContainerAsync(hangarId, profileId, containerId, ConflictResolution.SkipConflicts, progressReporter, cancellationToken);

                    if (result.Success)
                    {
                        // Planned skips of a successful container are listed under Errors but do
                        // not count as failures; batch Success depends only on FailedCount.
                        batchResult.SuccessCount++;
                        // Planned skips of a successful container are surfaced in the batch summary too
                        if (_plannedSkipWarnings.Count > 0)
                            batchResult.Errors.Add(ContainerLabel(hangarId, profileId, containerId) + ": " + string.Join("\n", _plannedSkipWarnings));
                    }
                    else
                    {
                        batchResult.FailedCount++;
                        // The message may be a lookup failure such as "Container not found", or
                        // the joined warnings of the run.
                        batchResult.Errors.Add(ContainerLabel(hangarId, profileId, containerId) + ": " + result.Message);
                    }
                }
                catch (Exception ex)
                {
                    batchResult.FailedCount++;
                    batchResult.Errors.Add(ContainerLabel(hangarId, profileId, containerId) + ": " + ex.Message);
                }
            }

            // True when no container failed, including when cancellation stopped the batch early.
            batchResult.Success = batchResult.FailedCount == 0;
            return batchResult;
        }

        /// <summary>
        /// Container display name for batch error summaries: the real Name, falling back to the bare id when the lookup fails.
        /// </summary>
        private string ContainerLabel(string hangarId, string profileId, string containerId)
        {
            try
            {
                // Any lookup failure is swallowed and falls back to the bare id, so building a
                // label never replaces the error being reported.
                var name = _store.FindContainerById(hangarId, profileId, containerId)?.Name;
                if (!string.IsNullOrWhiteSpace(name))
                    return $"Container '{name}'";
            }
            catch { /* label-only lookup must never mask the batch error */ }
            return $"Container {containerId}";
        }

        /// <summary>
        /// Disables multiple containers in batch.
        /// </summary>
        public async Task<BatchDeployResult> DisableContainersAsync(
            string hangarId,
            string profileId,
            List<string> containerIds,
            IProgress<DeployProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Same sequential pattern as the batch enable, but failures are labelled with the bare
            // container id rather than its name.
            var batchResult = new BatchDeployResult();
            var current = 0;
            var total = containerIds.Count;

            foreach (var containerId in containerIds)
            {
                current++;
                
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    var progressReporter = new Progress<DeployProgress>(p =>
                    {
                        progress?.Report(new DeployProgress
                        {
                            Current = current,
                            Total = total,
                            CurrentItem = $"[{current}/{total}] {p.CurrentItem}",
                            Status = p.Status
                        });
                    });

                    // Each disable completes before the next starts; an exception, such as
                    // cancellation before the task starts, counts as a failure for that container.
                    var result = await DisableContainerAsync(hangarId, profileId, containerId, progressReporter, cancellationToken);
                    
                    if (result.Success)
                    {
                        batchResult.SuccessCount++;
                    }
                    else
                    {
                        batchResult.FailedCount++;
                        batchResult.Errors.Add($"Container {containerId}: {result.Message}");
                    }
                }
                catch (Exception ex)
                {
                    batchResult.FailedCount++;
                    batchResult.Errors.Add($"Container {containerId}: {ex.Message}");
                }
            }

            // True when no container failed; containers never reached after cancellation are
            // counted neither way.
            batchResult.Success = batchResult.FailedCount == 0;
            return batchResult;
        }
    }
}
