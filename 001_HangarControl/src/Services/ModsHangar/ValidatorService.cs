/*
 * Resolves the repository and target roots, letting container overrides win over profile paths,
 * and stops with a single MISSING_PATHS error if either is blank. Each enabled item then gets its
 * absolute source resolved (an MSFS package root for the MSFS adapter), a SOURCE_NOT_FOUND error
 * if nothing is there, or else the adapter's own checks on source and target. Exceptions are
 * caught per item as INVALID_PATH, so one bad item never stops the others. An empty result means
 * no issues were found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Checks a container before it is enabled: both base paths set, every enabled item's source
    /// present, then the game adapter's own rules for each item.
    /// </summary>
    public class ValidatorService : IValidatorService
    {
        public List<ValidationIssue> ValidateContainer(Container container, Profile profile, IGameAdapter adapter)
        {
            var issues = new List<ValidationIssue>();
            // A whitespace-only override counts as unset and the profile path is used.
            var repositoryPath = string.IsNullOrWhiteSpace(container.Overrides.Repository) ? profile.Paths.Repository : container.Overrides.Repository;
            var targetPath = string.IsNullOrWhiteSpace(container.Overrides.Target) ? profile.Paths.Target : container.Overrides.Target;

            if (string.IsNullOrWhiteSpace(repositoryPath) || string.IsNullOrWhiteSpace(targetPath))
            {
                issues.Add(new ValidationIssue
                {
                    Severity = IssueSeverity.Error,
                    Code = "MISSING_PATHS",
                    Message = "Repository or Target path not configured"
                });
                // Without both roots no item is checked at all.
                return issues;
            }

            foreach (var item in container.Items)
            {
                if (!item.Enabled)
                    continue;

                try
                {
                    // Relative sources are joined to the repository and normalised, e.g. "D:\Repo"
                    // with "..\pkg" gives "D:\pkg".
                    var configuredSource = item.Source.IsRelativeToRepository
                        ? Path.GetFullPath(Path.Combine(repositoryPath, item.Source.Path))
                        : Path.GetFullPath(item.Source.Path);
                    // Only the MSFS adapter remaps the source; messages still show the configured
                    // path, not the remapped one.
                    var sourceAbs = adapter is MsfsAdapter ? MsfsAdapter.ResolvePackageRoot(configuredSource) : configuredSource;

                    if (!File.Exists(sourceAbs) && !Directory.Exists(sourceAbs))
                    {
                        issues.Add(new ValidationIssue
                        {
                            Severity = IssueSeverity.Error,
                            Code = "SOURCE_NOT_FOUND",
                            Message = SourcePathHelp.MissingSourceMessage(item, configuredSource,
                                item.Source.IsRelativeToRepository ? repositoryPath : null),
                            SourcePath = configuredSource,
                            ItemId = item.Id
                        });
                        // A missing source skips the adapter checks for that item.
                        continue;
                    }

                    // A blank target path reuses the source's last name, e.g. source "D:\Repo\pkg"
                    // and target "E:\Community" give "E:\Community\pkg".
                    var targetRel = string.IsNullOrWhiteSpace(item.Target.RelativePath) ? Path.GetFileName(sourceAbs) : item.Target.RelativePath;
                    var targetAbs = Path.GetFullPath(Path.Combine(targetPath, targetRel));
                    issues.AddRange(adapter.ValidateItem(item, sourceAbs, targetAbs));
                }
                catch (Exception ex)
                {
                    // Path errors and any exception thrown by the adapter's ValidateItem both land
                    // here under the same code.
                    issues.Add(new ValidationIssue
                    {
                        Severity = IssueSeverity.Error,
                        Code = "INVALID_PATH",
                        Message = $"Invalid path '{item.Source.Path}': {ex.Message}",
                        ItemId = item.Id
                    });
                }
            }

            return issues;
        }
    }
}
