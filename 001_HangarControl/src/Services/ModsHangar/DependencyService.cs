/*
 * Works out which dependencies a container's items declare but do not provide, and whether the
 * repository holds something matching them. FindMissingDependencies picks the repository path,
 * asks the adapter for each item's declared dependencies, and drops any whose id matches an item's
 * name. FindDependenciesInRepository checks each remaining id against the repository's top-level
 * entries. GetDependencyStatus chains the two and wraps each missing dependency in a
 * DependencyStatus. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using HangarControl.Models.ModsHangar;
using HangarControl.Models;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Service for detecting and managing mod dependencies.
    /// </summary>
    public class DependencyService : IDependencyService
    {
        /// <summary>
        /// Identifies missing dependencies for a container by examining items and adapter-specific metadata.
        /// </summary>
        public List<DependencyRef> FindMissingDependencies(Container container, Profile profile, IGameAdapter adapter)
        {
            // A null argument yields an empty list instead of throwing.
            if (container == null || profile == null || adapter == null)
                return new List<DependencyRef>();

            // A non-blank container override wins over the profile path; if both are blank nothing
            // is checked, so relative item paths are never joined to an empty root.
            var repoPath = string.IsNullOrWhiteSpace(container.Overrides.Repository) ? profile.Paths.Repository : container.Overrides.Repository;
            if (string.IsNullOrWhiteSpace(repoPath))
                return new List<DependencyRef>();

            // Collect all dependencies from all items in the container
            var allDependencies = new Dictionary<string, DependencyRef>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var item in container.Items)
            {
                // Relative sources are joined to the chosen repository path, while absolute ones
                // are used unchanged.
                var itemSourcePath = item.Source.IsRelativeToRepository 
                    ? Path.Combine(repoPath, item.Source.Path) 
                    : item.Source.Path;

                // Items whose source no longer exists are skipped rather than reported.
                if (!Directory.Exists(itemSourcePath) && !File.Exists(itemSourcePath))
                    continue;

                try
                {
                    // An adapter failure for one item is traced and skipped, so the other items
                    // still contribute dependencies.
                    var dependencies = adapter.GetDependencies(itemSourcePath);
                    foreach (var dep in dependencies)
                    {
                        // Blank ids are dropped, and only the first dependency seen for an id is
                        // kept, so "Foo" and "foo" collapse into one entry.
                        if (!string.IsNullOrWhiteSpace(dep.Id) && !allDependencies.ContainsKey(dep.Id))
                        {
                            allDependencies[dep.Id] = dep;
                        }
                    }
                }
                catch (Exception ex)
                {
                    HcLog.Trace("DependencyService", $"[DependencyService] Error getting dependencies for {item.Source.Path}: {ex.Message}");
                }
            }

            // Dependencies already provided by an item of the container are not missing
            var resolvedDeps = new HashSet<string>(
                container.Items.Select(i => GetItemIdentifier(i.Source.Path)),
                StringComparer.OrdinalIgnoreCase);

            // Example: an item at "Repo/Foo.zip" yields identifier "Foo", so a dependency with id
            // "foo" counts as provided and is left out here.
            var missingDeps = new List<DependencyRef>();
            foreach (var dep in allDependencies.Values)
            {
                if (!resolvedDeps.Contains(dep.Id))
                {
                    missingDeps.Add(dep);
                }
            }

            return missingDeps;
        }

        /// <summary>
        /// Searches the repository for items that could satisfy given dependencies.
        /// </summary>
        public List<DependencyRef> FindDependenciesInRepository(List<DependencyRef> missing, string repoPath)
        {
            // Empty input or a blank or missing repository both give an empty list, the same
            // result as "nothing found".
            if (missing == null || missing.Count == 0 || string.IsNullOrWhiteSpace(repoPath))
                return new List<DependencyRef>();

            if (!Directory.Exists(repoPath))
                return new List<DependencyRef>();

            var satisfiedDeps = new List<DependencyRef>();

            foreach (var dep in missing)
            {
                if (string.IsNullOrWhiteSpace(dep.Id))
                    continue;

                try
                {
                    // Search for folders or zip files matching the dependency ID
                    // Try exact match first
                    string exactPath = Path.Combine(repoPath, dep.Id);
                    // The first check treats the id as a direct child name, with or without an
                    // extension in the id itself.
                    if (Directory.Exists(exactPath) || File.Exists(exactPath))
                    {
                        satisfiedDeps.Add(dep);
                        continue;
                    }

                    // Search for name matches ignoring the extension
                    var entries = Directory.GetFileSystemEntries(repoPath, "*", SearchOption.TopDirectoryOnly);
                    // Matches ignore case and the extension, so the entry "Foo.zip" satisfies id
                    // "foo"; the entry list is read once and reused by the next pass.
                    var matchingEntry = entries.FirstOrDefault(entry =>
                        string.Equals(Path.GetFileNameWithoutExtension(entry), dep.Id, StringComparison.OrdinalIgnoreCase));

                    if (matchingEntry != null)
                    {
                        satisfiedDeps.Add(dep);
                        continue;
                    }

                    // Search for contains matches
                    matchingEntry = entries.FirstOrDefault(entry =>
                        Path.GetFileNameWithoutExtension(entry).Contains(dep.Id, StringComparison.OrdinalIgnoreCase));

                    // The last pass accepts any entry whose name contains the id, so id "Foo" is
                    // matched by "FooPack-v2.zip".
                    if (matchingEntry != null)
                    {
                        satisfiedDeps.Add(dep);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one dependency is traced and the loop moves on to the next.
                    HcLog.Trace("DependencyService", $"[DependencyService] Error searching for dependency {dep.Id}: {ex.Message}");
                }
            }

            return satisfiedDeps;
        }

        /// <summary>
        /// Trailing separators are trimmed first so "Mods/Foo/" gives "Foo" rather than an empty
        /// name, and any extension is stripped, so "Foo.zip" also gives "Foo"; errors give an empty
        /// string, which never matches because blank dependency ids are already dropped.
        /// </summary>
        private static string GetItemIdentifier(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
                return string.Empty;

            try
            {
                var fileName = Path.GetFileName(sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (Path.HasExtension(fileName))
                {
                    fileName = Path.GetFileNameWithoutExtension(fileName);
                }
                return fileName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns detailed dependency status for a container.
        /// </summary>
        public List<DependencyStatus> GetDependencyStatus(Container container, Profile profile, IGameAdapter adapter)
        {
            var missingDeps = FindMissingDependencies(container, profile, adapter);
            // The repository path is resolved by the same rule as in FindMissingDependencies.
            var repoPath = string.IsNullOrWhiteSpace(container.Overrides.Repository) ? profile.Paths.Repository : container.Overrides.Repository;

            // Without a repository path, every missing dependency is reported as not found.
            if (string.IsNullOrWhiteSpace(repoPath))
            {
                return missingDeps.Select(d => new DependencyStatus
                {
                    Dependency = d,
                    IsSatisfied = false,
                    FoundInRepository = false,
                    Message = "Repository path not configured"
                }).ToList();
            }

            var foundInRepo = FindDependenciesInRepository(missingDeps, repoPath);
            var foundIds = new HashSet<string>(foundInRepo.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);

            // IsSatisfied is false for every entry because the list holds only missing
            // dependencies; FoundInRepository tells whether some repository entry matched the id.
            return missingDeps.Select(d => new DependencyStatus
            {
                Dependency = d,
                IsSatisfied = false,
                FoundInRepository = foundIds.Contains(d.Id),
                Message = foundIds.Contains(d.Id) 
                    ? "Available in repository - not yet added to container"
                    : "Not found in repository"
            }).ToList();
        }
    }

    /// <summary>
    /// Represents the status of a dependency.
    /// </summary>
    public class DependencyStatus
    {
        /// <summary>
        /// Starts as a new instance so the property is not null on a fresh object.
        /// </summary>
        public DependencyRef Dependency { get; set; } = new();
        public bool IsSatisfied { get; set; }
        public bool FoundInRepository { get; set; }
        public string Message { get; set; } = "";
    }
}
