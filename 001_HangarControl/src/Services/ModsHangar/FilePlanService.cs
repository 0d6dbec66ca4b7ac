/*
 * Turns a container and profile into a FilePlan: it resolves the repository and target bases
 * (container overrides first, profile paths as fallback), then walks each enabled item and either
 * records issues that skip it or adds PlanSteps for it. Target paths already recorded in the
 * active state store for the hangar count as owned, and owned paths may be replaced without a
 * backup. AddSteps recurses into folders whose target already exists as a plain directory, so
 * foreign files are handled one by one. It picks Copy or Link through ResolveOperation and
 * ResolveChildOperation. The MSFS adapter adds package-root resolution and detection of packages
 * already installed in the target folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar
{
    public class FilePlanService : IFilePlanService
    {
        // Records which target paths are currently deployed.
        private readonly IActiveStateStore _activeStateStore;

        /// <summary>
        /// No null check is made here; BuildPlan calls Load inside a catch-all, so a missing or
        /// failing store only leaves the owned set empty.
        /// </summary>
        public FilePlanService(IActiveStateStore activeStateStore)
        {
            _activeStateStore = activeStateStore;
        }

        // Case-insensitive, trimmed version match.
        private static bool SameVersion(string? a, string? b)
            => !string.IsNullOrWhiteSpace(a)
               && !string.IsNullOrWhiteSpace(b)
               && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        // Issue codes for items that were deliberately left out of a deploy.
        public static bool IsPlannedSkip(string code)
            => string.Equals(code, "EXISTING_FILES_NO_BACKUP", StringComparison.Ordinal)
               || string.Equals(code, "MSFS_PACKAGE_ALREADY_INSTALLED", StringComparison.Ordinal);

        /// <summary>
        /// Returns early with a single Error issue and no steps when a base path is missing or
        /// invalid. Otherwise each enabled item ends with its steps, plus any adapter issues, or
        /// with at least one Error issue; exceptions inside an item become PLAN_ERROR and do not
        /// stop the remaining items.
        /// </summary>
        public FilePlan BuildPlan(Models.ModsHangar.Container container, Models.ModsHangar.Profile profile, IGameAdapter adapter)
        {
            var plan = new FilePlan();
            
            // Determine repository and target paths
            var repositoryPath = string.IsNullOrWhiteSpace(container.Overrides.Repository)
                ? profile.Paths.Repository
                : container.Overrides.Repository;
            // An empty or whitespace-only override falls back to the profile path.
            var targetPath = string.IsNullOrWhiteSpace(container.Overrides.Target)
                ? profile.Paths.Target
                : container.Overrides.Target;
            
            // Both bases are checked after the fallback, so an override can supply a path the
            // profile lacks; for example, an empty profile Target with a container Target override
            // still plans.
            if (string.IsNullOrWhiteSpace(repositoryPath) || string.IsNullOrWhiteSpace(targetPath))
            {
                plan.Issues.Add(new ValidationIssue
                {
                    Severity = IssueSeverity.Error,
                    Code = "MISSING_PATHS",
                    Message = "Repository or Target path not configured"
                });
                return plan;
            }
            
            // Resolve the base paths
            string? validatedRepo;
            string? validatedTarget;
            
            try
            {
                // GetFullPath makes a relative configured path absolute against the process's
                // current directory and throws on malformed input, which the catch below reports
                // as INVALID_BASE_PATH.
                validatedRepo = Path.GetFullPath(repositoryPath);
                validatedTarget = Path.GetFullPath(targetPath);
            }
            catch (Exception ex)
            {
                plan.Issues.Add(new ValidationIssue
                {
                    Severity = IssueSeverity.Error,
                    Code = "INVALID_BASE_PATH",
                    Message = $"Invalid base path: {ex.Message}"
                });
                return plan;
            }
            
            // Target paths already deployed for this hangar; these are not foreign
            // files and may be replaced without a backup.
            var ownedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If loading fails the set stays empty, so every existing target counts as foreign:
            // replaced files then need a backup folder, and MSFS packages already present are
            // reported rather than deployed.
            try
            {
                // Keys are normalized the same way as targetRel below, and the set ignores case,
                // so 'Mods/A/' in the store matches 'mods\A' from an item.
                foreach (var key in _activeStateStore.Load(profile.HangarId).Files.Keys)
                    ownedTargets.Add(NormalizeRel(key));
            }
            catch { /* best-effort only */ }
            // Only whether a Backup path is set matters here; the path itself is not checked.
            var backupConfigured = !string.IsNullOrWhiteSpace(profile.Paths.Backup);

            // Process each enabled item
            foreach (var item in container.Items)
            {
                // Disabled items produce neither steps nor issues.
                if (!item.Enabled)
                    continue;
                
                // A bad absolute source path, a directory access failure or an adapter exception
                // all land in the catch below, which affects this item only.
                try
                {
                    // Resolve source path
                    string sourceAbs;
                    if (item.Source.IsRelativeToRepository)
                    {
                        // Relative to repository - validate it doesn't traverse outside
                        var resolved = ValidatePath(validatedRepo, item.Source.Path, "repository");
                        // ValidatePath returns null for an empty path, a path equal to the base, a
                        // path outside the base and a malformed path, so all four cases are
                        // reported here as PATH_TRAVERSAL.
                        if (resolved == null)
                        {
                            plan.Issues.Add(new ValidationIssue
                            {
                                Severity = IssueSeverity.Error,
                                Code = "PATH_TRAVERSAL",
                                Message = $"Source path attempts to escape repository: {item.Source.Path}",
                                ItemId = item.Id
                            });
                            continue;
                        }
                        sourceAbs = resolved;
                    }
                    else
                    {
                        // Absolute path - used as given.
                        sourceAbs = Path.GetFullPath(item.Source.Path);
                    }

                    // Remember what the container actually ships before anything below
                    // rewrites sourceAbs, so messages can name the real path.
                    var configuredSource = sourceAbs;

                    // MSFS only: resolve a package wrapped in an extra folder to its root.
                    if (adapter is MsfsAdapter)
                    {
                        // From here on the checks and steps use the resolved root, while the
                        // missing-source message still names configuredSource.
                        sourceAbs = MsfsAdapter.ResolvePackageRoot(sourceAbs);
                    }

                    // Validate source exists
                    if (!File.Exists(sourceAbs) && !Directory.Exists(sourceAbs))
                    {
                        plan.Issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Error,
                            Code = "SOURCE_NOT_FOUND",
                            Message = SourcePathHelp.MissingSourceMessage(
                                item, configuredSource,
                                item.Source.IsRelativeToRepository ? validatedRepo : null),
                            ItemId = item.Id
                        });
                        continue;
                    }
                    
                    // Determine target path
                    var targetRel = item.Target.RelativePath ?? Path.GetFileName(sourceAbs);
                    // Despite its name, validatedTargetRel holds the absolute path inside the
                    // target base, or null.
                    var validatedTargetRel = ValidatePath(validatedTarget, targetRel, "target");
                    
                    if (validatedTargetRel == null)
                    {
                        plan.Issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Error,
                            Code = "PATH_TRAVERSAL",
                            Message = $"Target path attempts to escape target directory: {targetRel}",
                            ItemId = item.Id
                        });
                        continue;
                    }
                    
                    // Check for source-target overlap
                    if (PathsOverlap(sourceAbs, validatedTargetRel))
                    {
                        // Overlap means equality or nesting in either direction; e.g. a source
                        // C:\Games\Community\Pkg with target base C:\Games\Community and target
                        // 'Pkg' resolves to the same path. The flag tells the message whether the
                        // target came from the container override.
                        plan.Issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Error,
                            Code = "SOURCE_TARGET_OVERLAP",
                            Message = SourcePathHelp.OverlapMessage(
                                sourceAbs, validatedTargetRel, validatedTarget,
                                targetOverridden: !string.IsNullOrWhiteSpace(container.Overrides.Target)),
                            ItemId = item.Id
                        });
                        continue;
                    }

                    // MSFS only: a folder package that is already in the target folder
                    // and was not deployed by us is reported instead of overwritten.
                    if (adapter is MsfsAdapter
                        && item.Type == ItemType.Folder
                        && !ownedTargets.Contains(NormalizeRel(targetRel))
                        && IsRealDirectory(validatedTargetRel)
                        && File.Exists(Path.Combine(sourceAbs, "manifest.json"))
                        && File.Exists(Path.Combine(validatedTargetRel, "manifest.json")))
                    {
                        // Only the third element of each manifest tuple, the version, is used.
                        // Both reads happen only after both manifest.json files were found.
                        var (_, _, communityVersion) = ((MsfsAdapter)adapter).ReadManifestMetadata(validatedTargetRel);
                        var (_, _, containerVersion) = ((MsfsAdapter)adapter).ReadManifestMetadata(sourceAbs);

                        // Recorded so the conflict can be acted on.
                        plan.CommunityCopies.Add(new CommunityCopy
                        {
                            ItemId = item.Id,
                            TargetRelativePath = targetRel,
                            SourceAbsolutePath = sourceAbs,
                            TargetAbsolutePath = validatedTargetRel,
                            CommunityVersion = communityVersion,
                            ContainerVersion = containerVersion
                        });

                        // IsPlannedSkip treats this code as a deliberate skip despite its Error
                        // severity. The wording depends on the versions: when they match after
                        // trimming, ignoring case, it says nothing needs doing. Otherwise a blank
                        // version is left out, e.g. Community 1.2.0 with a blank container version
                        // gives '(version 1.2.0) ... This container has its own copy'.
                        plan.Issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Error,
                            Code = "MSFS_PACKAGE_ALREADY_INSTALLED",
                            Message = SameVersion(communityVersion, containerVersion)
                                ? $"'{targetRel}' is already in your Community folder as its own copy (version {communityVersion}), " +
                                  "put there by its installer or updater, not by Mods Hangar. This container has the same version, " +
                                  "so nothing was copied and nothing needs doing. To stop this message, remove it from this " +
                                  "container or delete the Community copy."
                                : $"'{targetRel}' is already in your Community folder as its own copy" +
                                  (string.IsNullOrWhiteSpace(communityVersion)
                                      ? ", put there by its installer or updater, not by Mods Hangar. This container has" +
                                        (string.IsNullOrWhiteSpace(containerVersion) ? " its own copy" : $" version {containerVersion}")
                                      : $" (version {communityVersion}), put there by its installer or updater, not by Mods Hangar. This container has" +
                                        (string.IsNullOrWhiteSpace(containerVersion) ? " its own copy" : $" version {containerVersion}")) +
                                  ". Nothing was copied over it. Keep the newer one: move the Community copy into your " +
                                  "repository in place of the container's, or delete the Community copy, then enable again.",
                            ItemId = item.Id
                        });
                        // The whole item is skipped, including every file inside the package.
                        continue;
                    }
                    
                    // Determine operation type
                    var operation = ResolveOperation(item, sourceAbs, validatedTargetRel);

                    // Build the steps; files that would be replaced without a backup
                    // folder are collected in blocked.
                    var steps = new List<PlanStep>();
                    var blocked = new List<string>();
                    // Both lists are filled by one recursive pass over the item.
                    AddSteps(steps, blocked, item, sourceAbs, validatedTargetRel, targetRel, operation,
                             item.Type, ownedTargets, backupConfigured);

                    // Steps are merged only when nothing was blocked, so an item is either
                    // deployed whole or not at all.
                    if (blocked.Count > 0)
                    {
                        // The message reports the count and the first blocked path in traversal
                        // order (subfolders before files), e.g. 3 blocked files under 'Mod' gives
                        // "would replace 3 file(s) ... (first: Mod\data.cfg)".
                        plan.Issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Error,
                            Code = "EXISTING_FILES_NO_BACKUP",
                            Message =
                                $"'{targetRel}' would replace {blocked.Count} file(s) already in your game folder " +
                                $"(first: {blocked[0]}). Set a Backup folder in the profile so HangarControl can put " +
                                "the originals back on disable. Nothing from this addon was deployed.",
                            ItemId = item.Id
                        });
                        continue;
                    }

                    plan.Steps.AddRange(steps);

                    // Add adapter-specific validations
                    var adapterIssues = adapter.ValidateItem(item, sourceAbs, validatedTargetRel);
                    // Adapter issues are added after the steps, so an item can have both steps and
                    // issues; their severity is set by the adapter.
                    foreach (var issue in adapterIssues)
                    {
                        plan.Issues.Add(issue);
                    }
                }
                catch (Exception ex)
                {
                    plan.Issues.Add(new ValidationIssue
                    {
                        Severity = IssueSeverity.Error,
                        Code = "PLAN_ERROR",
                        Message = $"Error planning item: {ex.Message}",
                        ItemId = item.Id
                    });
                }
            }
            
            return plan;
        }
        
        /// <summary>
        /// Returns the absolute path of relativePath under basePath. A rooted relativePath replaces
        /// the base in Combine and passes only if it still points inside the base. Example with
        /// base C:\Target: 'Mods\A' gives C:\Target\Mods\A, while 'Mods\..\..\x' gives C:\x and
        /// returns null.
        /// </summary>
        private static string? ValidatePath(string basePath, string relativePath, string pathType)
        {
            try
            {
                // Reject an empty path up front. Combine(base, "") returns the base
                // itself, so an empty path would otherwise resolve to the base.
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    HcLog.Trace("FilePlanService", $"[FilePlanService] Empty relative path rejected for {pathType} (would resolve to root '{basePath}')");
                    return null;
                }

                // Combine and get full path - this handles .. and . automatically
                var combined = Path.GetFullPath(Path.Combine(basePath, relativePath));
                // Trailing separators are trimmed so the prefix test adds exactly one; a root such
                // as C:\ becomes C: and the test is against C:\ again.
                var basePathNormalized = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                
                // The combined path must lie strictly inside the base path.
                // This prevents escaping via ../../ etc.
                if (combined.Equals(basePathNormalized, StringComparison.OrdinalIgnoreCase) ||
                    !combined.StartsWith(basePathNormalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    HcLog.Trace("FilePlanService", $"[FilePlanService] Path traversal detected in {pathType}: '{relativePath}' would escape or equal '{basePath}'");
                    return null;
                }
                
                // Reached only for paths strictly below the base. The separator in the prefix test
                // stops a sibling such as C:\TargetOld from passing for base C:\Target.
                return combined;
            }
            catch (Exception ex)
            {
                HcLog.Trace("FilePlanService", $"[FilePlanService] Invalid path in {pathType}: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Compares two paths after resolving them, ignoring case and trailing separators. C:\A and
        /// C:\A\B overlap, but C:\A and C:\AB do not, because the prefix includes a separator.
        /// </summary>
        private static bool PathsOverlap(string path1, string path2)
        {
            try
            {
                var norm1 = Path.GetFullPath(path1).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var norm2 = Path.GetFullPath(path2).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                
                // Check if one path is a prefix of the other (source==target, or
                // one is nested inside the other).
                return norm1.Equals(norm2, StringComparison.OrdinalIgnoreCase) ||
                       norm1.StartsWith(norm2 + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                       norm2.StartsWith(norm1 + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If we can't validate, assume overlap for safety
                return true;
            }
        }
        
        /// <summary>
        /// Add transfer steps for an item. A folder whose target already exists as a
        /// real directory not deployed by us is expanded into one step per child.
        ///
        /// A file that would replace one we did not deploy is copied and backed up
        /// first; without a backup folder it is added to <paramref name="blocked"/>
        /// instead.
        /// </summary>
        private void AddSteps(List<PlanStep> steps, List<string> blocked, ContainerItem item,
                              string sourceAbs, string targetAbs, string targetRel,
                              OperationType op, ItemType type,
                              HashSet<string> ownedTargets, bool backupConfigured)
        {
            // Ownership is rechecked at every level of recursion, so a child path recorded in the
            // state store counts as owned even when its parent folder does not.
            bool owned = ownedTargets.Contains(NormalizeRel(targetRel));

            // Expansion needs all four conditions. A target that is missing, is a file or is a
            // link keeps the folder as one step with the item's operation.
            if (!owned
                && type == ItemType.Folder
                && Directory.Exists(sourceAbs)
                && IsRealDirectory(targetAbs))
            {
                // Subfolders recurse before files, and each child's own target is rechecked, so
                // expansion goes only as deep as real target directories exist. Source children
                // with no matching target directory become single steps.
                foreach (var dir in Directory.GetDirectories(sourceAbs))
                {
                    var name = Path.GetFileName(dir);
                    AddSteps(steps, blocked, item, dir, Path.Combine(targetAbs, name),
                             Path.Combine(targetRel, name), ResolveChildOperation(item, dir, ItemType.Folder),
                             ItemType.Folder, ownedTargets, backupConfigured);
                }
                foreach (var file in Directory.GetFiles(sourceAbs))
                {
                    var name = Path.GetFileName(file);
                    AddSteps(steps, blocked, item, file, Path.Combine(targetAbs, name),
                             Path.Combine(targetRel, name), ResolveChildOperation(item, file, ItemType.File),
                             ItemType.File, ownedTargets, backupConfigured);
                }
                return;
            }

            // Folder steps never set this. A file counts only if a file already exists at its
            // target and its relative path is not owned.
            bool willReplace = !owned && type == ItemType.File && File.Exists(targetAbs);

            // A blocked file adds no step, but the other children of the same folder still add
            // theirs; BuildPlan then drops all of them because blocked is not empty.
            if (willReplace && !backupConfigured)
            {
                // No backup to restore the original to on disable.
                blocked.Add(targetRel);
                return;
            }

            // Example: a foreign 'Mod\a.cfg' with a backup folder set becomes a Copy step with
            // BackupBeforeDeploy and ProtectsExistingFile both true, whatever op was passed in.
            steps.Add(new PlanStep
            {
                ItemId = item.Id,
                SourceAbsolutePath = sourceAbs,
                TargetAbsolutePath = targetAbs,
                TargetRelativePath = targetRel,
                // A replaced file is always copied, never linked.
                Operation = willReplace ? OperationType.Copy : op,
                ItemType = type,
                BackupBeforeDeploy = item.BackupBeforeDeploy || willReplace,
                ProtectsExistingFile = willReplace
            });
        }

        /// <summary>
        /// Mirrors ResolveOperation but judges the child's own type and path, so a file inside a
        /// Folder item does not inherit the folder's Link default. Example with no explicit
        /// operation: child 'settings.ini' gives Copy, and an 80 MB 'textures.bin' gives Link.
        /// </summary>
        private OperationType ResolveChildOperation(ContainerItem item, string path, ItemType type)
        {
            if (item.Operation == OperationType.Copy || item.Operation == OperationType.Link)
                return item.Operation;
            if (type == ItemType.Folder)
                return OperationType.Link;
            if (IsConfigLike(path))
                return OperationType.Copy;
            if (IsLargeFile(path))
                return OperationType.Link;
            return OperationType.Copy;
        }

        // A directory that is not a reparse point (symbolic link or junction).
        private static bool IsRealDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                    return false;
                // The ReparsePoint flag marks symbolic links and junctions, so a linked folder
                // does not count as a real directory.
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
            }
            catch
            {
                // If the attributes cannot be read, an existing directory is treated as real,
                // which allows folder expansion and the MSFS Community check.
                return Directory.Exists(path);
            }
        }

        /// <summary>
        /// Null becomes empty. Separators are unified and stripped from both ends, but case is kept
        /// because the sets this feeds ignore case. On Windows, '/Mods/A/' becomes 'Mods\A'.
        /// </summary>
        private static string NormalizeRel(string rel)
            => (rel ?? "").Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                          .Trim(Path.DirectorySeparatorChar);

        /// <summary>
        /// An explicit Copy or Link wins; any other value of item.Operation falls through to the
        /// defaults below, which look at the source only.
        /// </summary>
        private OperationType ResolveOperation(ContainerItem item, string sourceAbs, string targetAbs)
        {
            // If operation is already set, use it
            if (item.Operation == OperationType.Copy || item.Operation == OperationType.Link)
                return item.Operation;
            
            // Default logic based on item type and file characteristics
            if (item.Type == ItemType.Folder)
            {
                // Folders use Link by default (zero-copy)
                return OperationType.Link;
            }
            
            // For files, check if it's config-like (small text files) or large binary
            if (IsConfigLike(sourceAbs))
            {
                // Config files use copy (small, safe to modify)
                return OperationType.Copy;
            }
            
            if (IsLargeFile(sourceAbs))
            {
                // Large files use link (save disk space)
                return OperationType.Link;
            }
            
            // Default to copy (safe)
            return OperationType.Copy;
        }
        
        /// <summary>
        /// Checks only the extension, ignoring case; a path with no extension returns false.
        /// </summary>
        private bool IsConfigLike(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".cfg" || ext == ".ini" || ext == ".json" || 
                   ext == ".xml" || ext == ".txt" || ext == ".lua";
        }
        
        /// <summary>
        /// Only existing files over 50 MB (52,428,800 bytes) count. A directory, a missing path or
        /// a read error gives false, which sends the item on to the Copy default.
        /// </summary>
        private bool IsLargeFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    return info.Length > 50 * 1024 * 1024; // > 50MB
                }
            }
            catch
            {
                // Ignore errors
            }
            return false;
        }
    }
}
