using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ookii.Dialogs.Wpf;
using HangarControl.Diagnostics.Services;
using HangarControl.Models.ModsHangar;
using Container = HangarControl.Models.ModsHangar.Container;
using HangarControl.Services.ModsHangar;

namespace HangarControl.Views.ModsHangar
{
    /// <summary>
    /// Modal editor for a single container: name, tags, category, optional repository/
    /// deploy directory overrides, free-text notes and the item list (files or folders).
    /// On save the edited values are written back into the caller-supplied container instance.
    /// </summary>
    public partial class ContainerEditorView : Window
    {
        private readonly Hangar _hangar;
        private readonly HangarControl.Models.ModsHangar.Profile _profile;
        private readonly List<Container> _otherContainers;

        public Container Container { get; private set; }
        private readonly List<DependencyChoice> _dependencyChoices = new();

        /// <param name="otherContainers">The other containers in the current profile,
        /// offered as dependency choices. The container being edited is matched out by
        /// <see cref="Container.Id"/>.</param>
        public ContainerEditorView(Container container, Hangar hangar,
                                   HangarControl.Models.ModsHangar.Profile profile,
                                   IEnumerable<Container>? otherContainers = null)
        {
            // Must run first, because every named control used below is created here.
            InitializeComponent();
            
            Container = container;
            _hangar = hangar;
            _profile = profile;
            // Container must be assigned before this query, which reads Container.Id, and ToList
            // runs it immediately. Excluding the edited container's id keeps it from being offered
            // as its own dependency. Null entries are dropped.
            _otherContainers = (otherContainers ?? Enumerable.Empty<Container>())
                               .Where(c => c != null && c.Id != Container.Id)
                               .ToList();

            CmbCategory.ItemsSource = ContainerCategories.All;

            TxtName.Text = Container.Name;
            TxtTags.Text = string.Join(", ", Container.Tags);
            // If the stored category is not in ContainerCategories.All, nothing is selected and
            // Save writes "Other".
            CmbCategory.SelectedItem = Container.Category ?? "Other";
            TxtCustomRepositoryDir.Text = Container.Overrides.Repository ?? "";
            TxtCustomDeployDir.Text = Container.Overrides.Target ?? "";
            // Assigning empty text to an empty box may not raise TextChanged, so the preview is
            // also refreshed explicitly below. The character count is filled only by TextChanged.
            TxtNotes.Text = Container.Notes ?? "";
            // The grid is bound to the container's own item list, so adds, removes and Operation
            // changes reach the container at once, not on Save, and Cancel does not undo them.
            ItemsGrid.ItemsSource = Container.Items;

            // Update notes preview
            UpdateNotesPreview();

            LoadDependencyChoices();
        }

        /// <summary>
        /// Builds the dependency checklist from the other containers in the profile,
        /// pre-ticking the ones already named in <see cref="Container.DependsOn"/>.
        /// Dependencies that point at containers which are NOT in this profile are
        /// still preserved on save (merged into the written list) so nothing is
        /// silently dropped just because the target lives in another profile.
        /// </summary>
        private void LoadDependencyChoices()
        {
            _dependencyChoices.Clear();

            foreach (var other in _otherContainers.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Ids are matched ignoring case, and a null DependsOn ticks nothing. Blank names
                // get a placeholder so the checkbox is never empty.
                _dependencyChoices.Add(new DependencyChoice
                {
                    Id = other.Id,
                    Name = string.IsNullOrWhiteSpace(other.Name) ? "(unnamed container)" : other.Name,
                    IsSelected = Container.DependsOn != null && Container.DependsOn.Contains(other.Id, StringComparer.OrdinalIgnoreCase)
                });
            }

            DependenciesList.ItemsSource = _dependencyChoices;

            if (TxtNoDependencies != null)
            {
                TxtNoDependencies.Text = _dependencyChoices.Count == 0
                    ? "No other containers in this profile to depend on yet."
                    : "Checked containers are enabled automatically before this one.";
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Only the name is required; every other field may be empty.
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show(this, "Container name is required.", "Validation Error",
                              MessageBoxButton.OK, MessageBoxImage.Exclamation);
                TxtName.Focus();
                return;
            }

            Container.Name = TxtName.Text.Trim();
            // Example: "a, ,b ," gives ["a", "b"]. Duplicates are kept as typed.
            Container.Tags = TxtTags.Text.Split(',')
                .Select(t => t.Trim())
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();
            Container.Category = CmbCategory.SelectedItem as string ?? "Other";
            // Notes are stored untrimmed, line breaks included.
            Container.Notes = TxtNotes.Text ?? "";
            // Blank or whitespace-only text becomes null, which makes the profile's path apply
            // again.
            Container.Overrides.Repository = string.IsNullOrWhiteSpace(TxtCustomRepositoryDir.Text) ? null : TxtCustomRepositoryDir.Text.Trim();
            Container.Overrides.Target = string.IsNullOrWhiteSpace(TxtCustomDeployDir.Text) ? null : TxtCustomDeployDir.Text.Trim();

            // Rebuild the dependency list from the checklist.
            // Keep any dependency ids that point at containers outside this
            // profile so those relationships are not silently lost when editing from this UI.
            var shownIds = new HashSet<string>(_dependencyChoices.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
            // Lazy query over the old list. The ToList below enumerates it before DependsOn is
            // reassigned, so it still sees the previous ids. A null list preserves nothing.
            var preserved = (Container.DependsOn ?? new List<string>())
                .Where(id => !shownIds.Contains(id));
            // Ticked ids come first, in checklist (name) order, then the ids outside the
            // checklist. Example: old ["X", "A"], checklist holds A and B, only B ticked: the
            // result is ["B", "X"]. Because shownIds ignores case, an old "a" for the shown
            // container "A" is dropped and replaced by the checklist's id.
            Container.DependsOn = _dependencyChoices.Where(d => d.IsSelected).Select(d => d.Id)
                .Concat(preserved)
                .ToList();

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnAddFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            
            // Set initial directory to repository path
            string? repoPath = EffectiveRepositoryPath();
            // The initial directory is set only for an existing folder; otherwise the dialog picks
            // its own start.
            if (!string.IsNullOrWhiteSpace(repoPath) && Directory.Exists(repoPath))
            {
                dialog.InitialDirectory = repoPath;
            }

            dialog.Filter = "All Files (*.*)|*.*|Archives (*.zip)|*.zip";
            dialog.Multiselect = true;

            if (dialog.ShowDialog() == true)
            {
                foreach (var file in dialog.FileNames)
                {
                    // Try to make path relative if it's in the repository
                    string? relativePath = !string.IsNullOrWhiteSpace(repoPath)
                        ? GetRelativePath(repoPath, file)
                        : null;

                    // A rooted result also counts as outside the repository, so only a non-empty,
                    // unrooted path is stored as relative.
                    bool isRelative = !string.IsNullOrEmpty(relativePath) && !Path.IsPathRooted(relativePath);

                    // If file is outside repository, warn user
                    if (!isRelative)
                    {
                        var warnResult = CustomMessageBox.Show(
                            this,
                            $"⚠️ Selected file is outside your repository:\n\n{file}\n\n" +
                            "This will store an absolute path, making the container non-portable.\n\n" +
                            "Consider moving this file to your repository first.\n\n" +
                            "Continue anyway?",
                            "Absolute Path Warning",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning
                        );

                        // Answering No stops the whole selection, but files already added earlier
                        // in this loop stay in the container.
                        if (warnResult != MessageBoxResult.Yes)
                            return;
                    }

                    var item = new ContainerItem
                    {
                        Source = new ItemSource
                        {
                            Path = isRelative ? relativePath! : file,
                            IsRelativeToRepository = isRelative
                        },
                        Type = ItemType.File,
                        Operation = OperationType.Auto
                    };
                    Container.Items.Add(item);
                }
            }
        }

        private void BtnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            HcLog.Trace("ContainerEditorView", "=== BtnAddFolder_Click Debug ===");
            HcLog.Trace("ContainerEditorView", $"Container.Overrides.Repository: '{Container.Overrides.Repository ?? "NULL"}'");
            HcLog.Trace("ContainerEditorView", $"_profile.Paths.Repository: '{_profile.Paths.Repository}'");
            HcLog.Trace("ContainerEditorView", $"TxtCustomRepositoryDir.Text: '{TxtCustomRepositoryDir.Text}'");

            // Use Ookii.Dialogs.Wpf for true multi-select folder picker
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Select folder(s) to add to this container (hold CTRL or SHIFT for multiple)",
                UseDescriptionForTitle = true,
                Multiselect = true
            };

            // Set initial directory to repository path
            string? repoPath = EffectiveRepositoryPath();

            if (!string.IsNullOrWhiteSpace(repoPath) && Directory.Exists(repoPath))
            {
                // Ookii.Dialogs.Wpf requires a trailing backslash for SelectedPath
                string selectedPath = Path.GetFullPath(repoPath);
                if (!selectedPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    selectedPath += Path.DirectorySeparatorChar;

                HcLog.Trace("ContainerEditorView", $"Setting dialog.SelectedPath to: '{selectedPath}'");
                dialog.SelectedPath = selectedPath;
            }
            else
            {
                HcLog.Trace("ContainerEditorView", "Repository path is null, empty, or doesn't exist");
            }

            HcLog.Trace("ContainerEditorView", "About to show dialog...");
            var result = dialog.ShowDialog(this);
            HcLog.Trace("ContainerEditorView", $"Dialog closed. Selected {dialog.SelectedPaths?.Length ?? 0} folder(s)");

            if (result == true && dialog.SelectedPaths != null && dialog.SelectedPaths.Length > 0)
            {
                // Create one adapter for reading manifests (reused across all selected folders)
                var adapter = new MsfsAdapter();

                // One warning covers the whole multi-selection and names the first outside folder
                // found. Answering No stops the loop but keeps folders already added.
                bool warnedOnce = false;

                foreach (var selectedPath in dialog.SelectedPaths)
                {
                    if (string.IsNullOrWhiteSpace(selectedPath))
                        continue;

                    // Try to make path relative if it's in the repository
                    string? relativePath = !string.IsNullOrWhiteSpace(repoPath)
                        ? GetRelativePath(repoPath, selectedPath)
                        : null;

                    bool isRelative = !string.IsNullOrEmpty(relativePath) && !Path.IsPathRooted(relativePath);

                    // If folder is outside repository, warn once
                    if (!isRelative && !warnedOnce)
                    {
                        var warnResult = CustomMessageBox.Show(
                            this,
                            $"⚠️ One or more selected folders are outside your repository:\n\n{selectedPath}\n\n" +
                            "This will store absolute paths, making the container non-portable.\n\n" +
                            "Consider moving these folders to your repository first.\n\n" +
                            "Continue anyway?",
                            "Absolute Path Warning",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning
                        );

                        if (warnResult != MessageBoxResult.Yes)
                            return;

                        warnedOnce = true;
                    }

                    // Read manifest metadata during add
                    string? title = null;
                    string? creator = null;
                    string? version = null;

                    // A folder that no longer exists is still added, just without a title, creator
                    // or version.
                    if (adapter != null && Directory.Exists(selectedPath))
                    {
                        (title, creator, version) = adapter.ReadManifestMetadata(selectedPath);
                    }

                    var item = new ContainerItem
                    {
                        Source = new ItemSource
                        {
                            Path = isRelative ? relativePath! : selectedPath,
                            IsRelativeToRepository = isRelative
                        },
                        Type = ItemType.Folder,
                        Operation = OperationType.Auto,
                        Title = title,
                        Creator = creator,
                        Version = version
                    };
                    Container.Items.Add(item);
                }
            }
        }

        /// <summary>True when the two paths are the same folder, or one of them is inside the other.</summary>
        private static bool RepoOverlapsTarget(string repo, string target)
        {
            if (string.IsNullOrWhiteSpace(repo) || string.IsNullOrWhiteSpace(target))
                return false;
            try
            {
                // Both sides are normalised and stripped of trailing separators, so "C:\A\" and
                // "C:\A" compare equal. Any path that GetFullPath rejects makes the method return
                // false.
                string r = Path.GetFullPath(repo).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string t = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(r, t, StringComparison.OrdinalIgnoreCase)) return true;
                string rSep = r + Path.DirectorySeparatorChar;
                string tSep = t + Path.DirectorySeparatorChar;
                // The separator is appended before the prefix test so that "C:\Mods2" is not taken
                // as inside "C:\Mods". Example: repo "C:\Sim\Community\pack" with target
                // "C:\Sim\Community" is true, while repo "C:\Sim\CommunityBackup" is false.
                return r.StartsWith(tSep, StringComparison.OrdinalIgnoreCase) ||
                       t.StartsWith(rSep, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Scan a parent folder for addon subdirectories (folders with manifest.json)
        /// and batch-add them to this container.
        /// </summary>
        private void BtnScanFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Select a parent folder to scan for addons (subdirectories with manifest.json)",
                UseDescriptionForTitle = true,
                Multiselect = false
            };

            // Start the dialog at the repository path.
            string? repoPath = EffectiveRepositoryPath();
            if (!string.IsNullOrWhiteSpace(repoPath) && Directory.Exists(repoPath))
            {
                // Same trailing separator as in BtnAddFolder_Click, for the Ookii dialog's
                // SelectedPath.
                string selectedPath = Path.GetFullPath(repoPath);
                if (!selectedPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    selectedPath += Path.DirectorySeparatorChar;
                dialog.SelectedPath = selectedPath;
            }

            // A cancelled dialog or an empty selection ends the scan without changes.
            if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.SelectedPath))
                return;

            string scanDir = dialog.SelectedPath;
            if (!Directory.Exists(scanDir))
                return;

            // Guard: warn when the scanned folder is the same as (or overlaps) the deploy target.
            // Addons in a deploy folder are already live and count as installed, so enabling
            // them would do nothing.
            string targetPath = EffectiveTargetPath();
            // Answering Yes only lets the scan continue. The exclusion below still skips every
            // addon at or inside the target, so scanning the target folder itself finds nothing
            // new.
            if (RepoOverlapsTarget(scanDir, targetPath))
            {
                var overlapChoice = CustomMessageBox.Show(
                    this,
                    "The folder you picked is the same as (or inside) your deploy/Community folder.\n\n" +
                    "Addons here are already live, so HangarControl can't deploy them and enabling this " +
                    "container will be blocked to protect your files.\n\n" +
                    "Pick a SEPARATE storage folder as your source instead.\n\nScan anyway?",
                    "Folder Overlaps Deploy Folder",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (overlapChoice != MessageBoxResult.Yes)
                    return;
            }

            // Collect existing container item paths (full paths) for dedup
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in Container.Items)
            {
                if (item.Source != null && !string.IsNullOrWhiteSpace(item.Source.Path))
                {
                    // Stored relative items are resolved against the current effective repository
                    // and trimmed like fullSubDir, so they match scanned folders compared by full
                    // path.
                    string fullPath = item.Source.IsRelativeToRepository && !string.IsNullOrWhiteSpace(repoPath)
                        ? Path.GetFullPath(Path.Combine(repoPath, item.Source.Path))
                        : Path.GetFullPath(item.Source.Path);
                    existing.Add(fullPath.TrimEnd(Path.DirectorySeparatorChar));
                }
            }

            // The effective target folder (container override or profile) and the profile's own
            // target. Any addon found at or inside one of them is already deployed and is skipped.
            var deployedRootsForExclusion = new List<string>();
            // Both the effective target and the profile's own target are excluded, so a
            // container-level deploy override does not let addons in the profile's target be
            // imported. A root listed twice does no harm.
            foreach (var root in new[] { targetPath, _profile.Paths.Target })
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                try
                {
                    deployedRootsForExclusion.Add(
                        Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                }
                catch
                {
                    // Ignore a path that won't resolve; treat as no constraint on it.
                }
            }

            var adapter = new MsfsAdapter();
            var subDirs = new List<ScanCandidate>();
            int skippedExisting = 0;
            int skippedDeployed = 0;

            try
            {
                // AllDirectories also lists addon folders nested inside other addon folders, each
                // becoming its own candidate when it has a manifest.json.
                foreach (var subDir in Directory.GetDirectories(scanDir, "*", SearchOption.AllDirectories))
                {
                    // Only subdirectories with manifest.json
                    if (!File.Exists(Path.Combine(subDir, "manifest.json")))
                        continue;

                    // Skip content stashed in a *.replaced folder.
                    if (CommunityCopyService.IsInReplacedFolder(subDir))
                        continue;

                    string fullSubDir = Path.GetFullPath(subDir).TrimEnd(Path.DirectorySeparatorChar);

                    // Skip anything at (or inside) the effective deploy/Community target: those are
                    // already installed copies, never new containers to import.
                    bool insideDeployTarget = deployedRootsForExclusion.Any(root =>
                        string.Equals(fullSubDir, root, StringComparison.OrdinalIgnoreCase) ||
                        fullSubDir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                    if (insideDeployTarget)
                    {
                        // Deployed copies are counted apart from items already in the
                        // container, so the messages can report each kind correctly.
                        skippedDeployed++;
                        continue;
                    }

                    // Check for duplicates
                    if (existing.Contains(fullSubDir))
                    {
                        skippedExisting++;
                        continue;
                    }

                    // Build a relative path if possible
                    string? relativePath = !string.IsNullOrWhiteSpace(repoPath)
                        ? GetRelativePath(repoPath, subDir)
                        : null;
                    bool isRelative = !string.IsNullOrEmpty(relativePath) && !Path.IsPathRooted(relativePath);

                    // Read manifest metadata
                    var (title, creator, version) = adapter.ReadManifestMetadata(subDir);

                    subDirs.Add(new ScanCandidate
                    {
                        Name = title ?? Path.GetFileName(subDir),
                        PathDisplay = subDir,
                        Detail = string.Join("   ", new[] { creator, version }.Where(s => !string.IsNullOrWhiteSpace(s))),
                        SubDir = subDir,
                        RelativePath = relativePath,
                        IsRelative = isRelative,
                        Title = title,
                        Creator = creator,
                        Version = version
                    });

                    // The set is kept current so each path is offered at most once per scan.
                    existing.Add(fullSubDir);
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-SCAN-01",
                    $"Error scanning folder '{scanDir}': {ex.Message}");
                CustomMessageBox.Show(this,
                    $"Error scanning folder:\n{ex.Message}",
                    "Scan Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // An empty result with skippedExisting at 0 means no folder with a manifest.json was
            // found outside the deploy targets and the container.
            if (subDirs.Count == 0)
            {
                string msg = skippedDeployed > 0
                    ? $"No new addons found. Skipped {skippedDeployed} addon(s) already in the deploy folder and {skippedExisting} already in this container."
                    : skippedExisting > 0
                    ? $"All {skippedExisting} addon(s) found were already in this container."
                    : "No addons found. Scanned folder contained no subdirectories with manifest.json files.";
                CustomMessageBox.Show(this, msg,
                    "Scan Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Show selection dialog so user can pick which folders to add
            var previewDialog = new ScanPreviewDialog(subDirs,
                $"Found {subDirs.Count} new addon(s) in '{Path.GetFileName(scanDir)}'. Pick which ones to add to this container:")
            { Owner = this };

            // Candidates are added only after the preview dialog is confirmed; closing it adds
            // nothing.
            if (previewDialog.ShowDialog() != true)
                return;

            var selectedCandidates = previewDialog.SelectedCandidates;
            foreach (var candidate in selectedCandidates)
            {
                Container.Items.Add(new ContainerItem
                {
                    Source = new ItemSource
                    {
                        Path = candidate.IsRelative ? candidate.RelativePath! : candidate.SubDir,
                        IsRelativeToRepository = candidate.IsRelative
                    },
                    Type = ItemType.Folder,
                    Operation = OperationType.Auto,
                    Title = candidate.Title,
                    Creator = candidate.Creator,
                    Version = candidate.Version
                });
            }

            // Counts what the preview dialog returned as selected.
            string resultMsg = $"Added {selectedCandidates.Count} addon(s). Skipped {skippedExisting} already in container.";
            CustomMessageBox.Show(this, resultMsg,
                "Scan Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a selected row, and the grid allows only one at a time.
            if (ItemsGrid.SelectedItem is ContainerItem item)
            {
                var result = CustomMessageBox.Show(
                    this,
                    $"Remove item '{Path.GetFileName(item.Source.Path)}'?",
                    "Confirm Remove",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    Container.Items.Remove(item);
                }
            }
        }

        #region Path Computation Helpers

        /// <summary>
        /// Gets the effective repository path: container's custom repository if set,
        /// otherwise the profile's repository path. Reads from the Repository text box if already initialized.
        /// </summary>
        private string? EffectiveRepositoryPath()
        {
            // Fallback for when the named text box does not exist yet.
            if (TxtCustomRepositoryDir == null)
            {
                // TextBox not initialized yet, use container/profile values
                return string.IsNullOrWhiteSpace(Container.Overrides.Repository) ? _profile.Paths.Repository : Container.Overrides.Repository;
            }

            // Empty text means the override was cleared, so the profile path applies rather than
            // the stored Container.Overrides.Repository. This matches what Save will write.
            var textBoxValue = TxtCustomRepositoryDir.Text;

            // Prefer the live edit-box text even when not saved yet.
            if (!string.IsNullOrWhiteSpace(textBoxValue))
            {
                return textBoxValue.Trim();
            }

            return _profile.Paths.Repository;
        }
        /// <summary>
        /// Gets the effective deploy target path: container's custom target if set,
        /// otherwise the profile's target path. Reads from the TxtCustomDeployDir text box if already initialized.
        /// </summary>
        private string? EffectiveTargetPath()
        {
            if (TxtCustomDeployDir == null)
            {
                // TextBox not initialized yet, use container/profile values
                return string.IsNullOrWhiteSpace(Container.Overrides.Target) ? _profile.Paths.Target : Container.Overrides.Target;
            }

            // Same rule as EffectiveRepositoryPath: non-blank text wins, and blank falls back to
            // the profile target.
            var textBoxValue = TxtCustomDeployDir.Text;

            if (!string.IsNullOrWhiteSpace(textBoxValue))
            {
                return textBoxValue.Trim();
            }

            return _profile.Paths.Target;
        }

        /// <summary>
        /// Applies the repository/deploy overrides currently typed into the dialog's
        /// text boxes onto the in-memory <see cref="Container"/> as live overrides,
        /// then restores the originals on <see cref="IDisposable.Dispose"/>.
        ///
        /// <para>
        /// Dependency detection reads the overrides off the container object, not the
        /// text boxes. Without this, a user who typed a new repository/deploy directory
        /// but hadn't clicked Save yet would run detection against the old overrides.
        /// </para>
        ///
        /// <para>
        /// Restoring in <see cref="IDisposable.Dispose"/> means a failed or cancelled
        /// detection never leaves the in-memory container with overrides the user
        /// never committed with Save.
        /// </para>
        /// </summary>
        private IDisposable UseLivePathOverrides()
        {
            // The scope applies at construction, so the container carries the unsaved text-box
            // values until the returned object is disposed. Blank text becomes null, as on Save.
            return new PathOverrideScope(
                Container,
                string.IsNullOrWhiteSpace(TxtCustomRepositoryDir?.Text) ? null : TxtCustomRepositoryDir.Text.Trim(),
                string.IsNullOrWhiteSpace(TxtCustomDeployDir?.Text) ? null : TxtCustomDeployDir.Text.Trim());
        }

        /// <summary>
        /// Saves the previous overrides and applies new ones on construction; restores
        /// the previous values (always, even on an exception mid-scope) on Dispose.
        /// </summary>
        private sealed class PathOverrideScope : IDisposable
        {
            private readonly Container _container;
            private readonly string? _previousRepository;
            private readonly string? _previousTarget;

            public PathOverrideScope(Container container, string? repository, string? target)
            {
                _container = container;
                _previousRepository = container.Overrides.Repository;
                _previousTarget = container.Overrides.Target;

                // Applied after the old values are captured, so Dispose restores exactly what was
                // there, including null.
                container.Overrides.Repository = repository;
                container.Overrides.Target = target;
            }

            public void Dispose()
            {
                _container.Overrides.Repository = _previousRepository;
                _container.Overrides.Target = _previousTarget;
            }
        }

        /// <summary>
        /// Computes the relative path from base path to target path.
        /// Returns null if target is outside the base path.
        /// </summary>
        private string? GetRelativePath(string basePath, string? targetPath)
        {
            if (string.IsNullOrWhiteSpace(basePath) || string.IsNullOrWhiteSpace(targetPath))
                return null;

            try
            {
                // The trailing separator makes the base a directory URI. Without it,
                // MakeRelativeUri treats the last segment as a file, and the result would start
                // with that folder's name. Example: base "C:\Repo" and target "C:\Repo\Addons\x"
                // give "Addons\x".
                var baseUri = new Uri(basePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                var targetUri = new Uri(targetPath);

                // Check if target is within base path
                if (baseUri.Scheme != targetUri.Scheme)
                    return null; // Different drive or scheme

                var relativeUri = baseUri.MakeRelativeUri(targetUri);
                // MakeRelativeUri percent-encodes characters such as spaces ("My%20Addon"), so the
                // result is unescaped back to a plain file name.
                var relativePath = Uri.UnescapeDataString(relativeUri.ToString());

                // MakeRelativeUri returns paths with / separator, convert to OS separator
                relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);

                // Check if the relative path goes outside base (starts with ..)
                if (relativePath.StartsWith(".."))
                    return null;

                return relativePath;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Browse button handlers for overrides

        private void BtnBrowseDeployDir_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select custom deployment directory for this container"
            };

            string? currentPath = EffectiveTargetPath();
            if (!string.IsNullOrWhiteSpace(currentPath) && Directory.Exists(currentPath))
            {
                // Only an existing folder is passed to the dialog as its starting point.
                dialog.SelectedPath = currentPath;
            }

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Writes only to the text box, and the container changes on Save. Later browse and
                // add actions read the new text at once.
                TxtCustomDeployDir.Text = dialog.SelectedPath;
            }
        }

        private void BtnBrowseRepositoryDir_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select custom repository directory for this container"
            };

            string? currentPath = EffectiveRepositoryPath();
            if (!string.IsNullOrWhiteSpace(currentPath) && Directory.Exists(currentPath))
            {
                dialog.SelectedPath = currentPath;
            }

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TxtCustomRepositoryDir.Text = dialog.SelectedPath;
            }
        }

        #endregion

        /// <summary>
        /// Auto-detect missing dependencies for this container, look them up in the
        /// repository and offer to add the ones that were found.
        /// </summary>
        private void BtnDetectDependencies_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Use the dialog's current (possibly unsaved) path-box text for
                // detection, not just the last-saved container overrides.
                using var _ = UseLivePathOverrides();

                var adapter = ModsHangarServiceProvider.Instance.GameAdapterFactory.GetAdapter(_hangar.GameKey);
                var service = ModsHangarServiceProvider.Instance.DependencyService;

                // Find missing dependencies
                var missing = service.FindMissingDependencies(Container, _profile, adapter);

                if (missing.Count == 0)
                {
                    CustomMessageBox.Show(this,
                        "No missing dependencies detected!\n\n" +
                        "All required dependencies are already in this container.",
                        "Dependencies OK",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Find which ones exist in the repository.
                var repoPath = string.IsNullOrWhiteSpace(Container.Overrides.Repository) ? _profile.Paths.Repository : Container.Overrides.Repository;
                if (string.IsNullOrWhiteSpace(repoPath))
                {
                    CustomMessageBox.Show(this,
                        "Repository path not configured.\n\n" +
                        "Please set a repository path in the profile or container settings.",
                        "Configuration Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var foundDeps = service.FindDependenciesInRepository(missing, repoPath);

                // Show results
                string message = $"Found {missing.Count} missing dependencies:\n\n";
                foreach (var dep in missing)
                {
                    // Missing and found entries are matched by id, ignoring case.
                    bool found = foundDeps.Any(d => d.Id.Equals(dep.Id, StringComparison.OrdinalIgnoreCase));
                    message += $"{(found ? "✓ Available" : "✗ Not found")}: {dep.DisplayName}\n";
                }

                if (foundDeps.Count > 0)
                {
                    message += $"\n{foundDeps.Count} dependencies are available in the repository.\n\n" +
                              "Would you like to add them to this container?";

                    var result = CustomMessageBox.Show(this,
                        message,
                        "Add Dependencies?",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Add the found dependencies
                        foreach (var dep in foundDeps)
                        {
                            // dep.Id is treated as a path relative to the repository, and only
                            // entries that exist as a folder or file are added. Example:
                            // "vendor-pack" under "D:\Repo" is checked as "D:\Repo\vendor-pack".
                            var fullPath = Path.Combine(repoPath, dep.Id);
                            if (Directory.Exists(fullPath) || File.Exists(fullPath))
                            {
                                // The target gets only the last segment of dep.Id, so
                                // "x\vendor-pack" deploys as "vendor-pack". The source path stays
                                // repository-relative.
                                var newItem = new ContainerItem
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    Type = Directory.Exists(fullPath) ? ItemType.Folder : ItemType.File,
                                    Source = new ItemSource
                                    {
                                        Path = dep.Id,
                                        IsRelativeToRepository = true
                                    },
                                    Target = new ItemTarget
                                    {
                                        RelativePath = Path.GetFileName(dep.Id)
                                    },
                                    Operation = OperationType.Auto,
                                    BackupBeforeDeploy = false
                                };
                                Container.Items.Add(newItem);
                            }
                        }

                        CustomMessageBox.Show(this,
                            $"Added {foundDeps.Count} dependencies to the container.\n\n" +
                            "Remember to save the container!",
                            "Dependencies Added",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                else
                {
                    CustomMessageBox.Show(this,
                        message,
                        "Missing Dependencies",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this,
                    $"Error detecting dependencies:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Makes a click on the operation combobox head an explicit open/close toggle,
        /// while clicks on an item row inside the drop-down pass through unchanged.
        /// </summary>
        private void OperationComboBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var combo = sender as System.Windows.Controls.ComboBox;
            if (combo == null) return;

            // Let the click through when it landed on an item row inside the drop-down,
            // found by walking the hit element's ancestry.
            var source = e.OriginalSource as System.Windows.DependencyObject;
            // The walk stops at the combo itself. A hit with no ComboBoxItem between it and the
            // combo counts as a click on the head.
            while (source != null && source != combo)
            {
                if (source is System.Windows.Controls.ComboBoxItem)
                    return; // clicked an item row inside the popup - let it through
                // VisualTreeHelper.GetParent accepts only a Visual or Visual3D and throws for
                // other elements, such as text content elements, so those climb through the
                // logical tree instead.
                source = source is System.Windows.Media.Visual || source is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                    : System.Windows.LogicalTreeHelper.GetParent(source);
            }

            // Otherwise: flip the drop-down ourselves and mark the event handled so the
            // default toggle doesn't also fire.
            combo.IsDropDownOpen = !combo.IsDropDownOpen;
            // Handled stops the ComboBox's own mouse handling, so this flip is the only toggle.
            e.Handled = true;
        }

        /// <summary>
        /// Handles text changes in the notes field to update preview and character count.
        /// </summary>
        private void TxtNotes_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateNotesPreview();
            UpdateCharCount();
        }

        /// <summary>
        /// Updates the notes preview text to show truncated content.
        /// </summary>
        private void UpdateNotesPreview()
        {
            if (TxtNotesPreview == null || TxtNotes == null) return;

            var notes = TxtNotes.Text ?? "";

            // Whitespace-only notes count as empty and show the placeholder.
            if (string.IsNullOrWhiteSpace(notes))
            {
                TxtNotesPreview.Text = "Click to add notes, instructions, or links...";
                TxtNotesPreview.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"));
            }
            else
            {
                // Truncate to first 60 chars with ellipsis
                var preview = notes.Length > 60 ? notes.Substring(0, 60) + "..." : notes;
                // Replace newlines with spaces for single-line preview
                preview = preview.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");

                // Truncation happens before newline replacement, so a preview is at most 63
                // characters: 60 kept plus "...". "\r\n" is replaced first so a Windows line break
                // becomes one space, not two.
                TxtNotesPreview.Text = preview;
                TxtNotesPreview.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#999999"));
            }
        }

        /// <summary>
        /// Updates the character count display.
        /// </summary>
        private void UpdateCharCount()
        {
            if (TxtCharCount == null || TxtNotes == null) return;

            // Counts UTF-16 characters including line breaks, so "a\r\nb" is 4.
            var charCount = TxtNotes.Text?.Length ?? 0;
            TxtCharCount.Text = $"{charCount} characters";
        }

        /// <summary>
        /// One row in the dependency checklist: an ID plus its display name and whether
        /// it's currently picked.
        /// </summary>
        private sealed class DependencyChoice : INotifyPropertyChanged
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Raises only on an actual change, which keeps the TwoWay CheckBox binding in
                    // step.
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    }
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
