/*
 * Builds one flat list of every mod found for a hangar and profile and lets the user filter it,
 * toggle mods and group them into containers. The list holds each top-level entry of the profile's
 * repository folder, plus container items whose source lies outside it, and each entry is tied to
 * the first container that references it. LoadMods rebuilds the shared _allMods collection, a
 * default collection view filters it by text, creator and status, and UpdateSummary counts over
 * the whole list. Each action that changes state therefore reloads, refreshes the view and updates
 * the summary, in that order. A mod in a container is toggled by enabling or disabling its whole
 * container through the deploy service. A mod in no container is linked or copied straight into
 * the target folder and recorded in the active state under a "__DIRECT__" key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using HangarControl.Models.ModsHangar;
using Container = HangarControl.Models.ModsHangar.Container;
using HangarControl.Services;
using HangarControl.Services.ModsHangar;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using HangarControl;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Views.ModsHangar
{
    /// <summary>
    /// Dialog for displaying all mods across all containers with filtering and bulk operations.
    /// </summary>
    public partial class AllModsDialog : Window
    {
        /// <summary>
        /// Loads and saves container definitions for the hangar and profile; read on every reload
        /// and written when mods are added to a container.
        /// </summary>
        private readonly ModsHangarStore _store;
        /// <summary>
        /// Read on every reload for the enabled container ids and direct keys, and written by the
        /// direct enable and disable paths.
        /// </summary>
        private readonly IActiveStateStore _activeStateStore;
        private readonly Hangar _hangar;
        private readonly Profile _profile;
        /// <summary>
        /// The single backing list. LoadMods clears and refills this same instance, so the
        /// collection view and grid binding built over it stay valid across reloads.
        /// </summary>
        private readonly ObservableCollection<ModViewModel> _allMods;
        /// <summary>
        /// Stays null until SetupFilter assigns it, which is why every caller uses the
        /// null-conditional form.
        /// </summary>
        private ICollectionView? _modsView;
        /// <summary>
        /// Each container enable or disable cancels the token source held here and replaces it with
        /// a new one; nothing else in the dialog cancels it.
        /// </summary>
        private CancellationTokenSource? _deployCts;
        /// <summary>
        /// Optional, and invoked only by the refresh button handler.
        /// </summary>
        private readonly Action? _refreshCallback;

        /// <summary>
        /// Initializes a new instance of the AllModsDialog.
        /// </summary>
        /// <param name="hangar">The hangar to display mods from.</param>
        /// <param name="profile">The profile containing repository and target paths.</param>
        /// <param name="store">The mods hangar store.</param>
        /// <param name="activeStateStore">The active state store.</param>
        /// <param name="refreshCallback">Callback to refresh parent view after changes.</param>
        public AllModsDialog(
            Hangar hangar, 
            Profile profile, 
            ModsHangarStore store, 
            IActiveStateStore activeStateStore,
            Action? refreshCallback = null)
        {
            // Must run before the steps below, because they read and write XAML controls such as
            // TxtSummary, ModsGrid and the filter combo boxes.
            InitializeComponent();

            _hangar = hangar ?? throw new ArgumentNullException(nameof(hangar));
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _activeStateStore = activeStateStore ?? throw new ArgumentNullException(nameof(activeStateStore));
            _refreshCallback = refreshCallback;
            _allMods = new ObservableCollection<ModViewModel>();

            // LoadMods fills _allMods before SetupFilter wraps it in a view. UpdateSummary and the
            // creator dropdown then work from the loaded list. Setting SelectedIndex in
            // InitializeFilterDropdowns fires the selection handlers, and by then the view already
            // exists.
            LoadMods();
            SetupFilter();
            UpdateSummary();
            InitializeFilterDropdowns();
        }

        // ========================================================================
        // EVENT HANDLERS
        // ========================================================================

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilding the dropdowns lets newly found creators appear, but it also resets both
            // filters to their first entry. The parent callback runs last, after this dialog has
            // reloaded.
            LoadMods();
            _modsView?.Refresh();
            UpdateSummary();
            InitializeFilterDropdowns();
            _refreshCallback?.Invoke();
        }

       private void InitializeFilterDropdowns()
        {
            // Creator options come from the non-empty creators of all loaded mods, deduplicated by
            // exact case-sensitive text and sorted with the default comparer, e.g. "Bob", "Ann",
            // "Bob" gives "Ann", "Bob".
            var creators = _allMods
                .Where(m => !string.IsNullOrEmpty(m.Creator))
                .Select(m => m.Creator!)
                .Distinct()
                .OrderBy(c => c)
                .ToList();
            
            // A sentinel placed first. FilterMods treats this exact text as "no creator filter",
            // so changing the wording here requires the same change there.
            creators.Insert(0, "All Creators");
            CmbCreatorFilter.ItemsSource = creators;
            CmbCreatorFilter.SelectedIndex = 0;
            
            // These exact strings are matched by the switch in FilterMods. "All Mods" has no case
            // there and so lets every mod through.
            var statuses = new[] { "All Mods", "Enabled Only", "Disabled Only", "In Containers", "Not in Containers" };
            CmbStatusFilter.ItemsSource = statuses;
            CmbStatusFilter.SelectedIndex = 0;
        }

    /// <summary>
    /// The summary counts come from the whole list, not the filtered view, so its numbers do not
    /// change with the filter.
    /// </summary>
    private void CmbCreatorFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _modsView?.Refresh();
        UpdateSummary();
    }

    private void CmbStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _modsView?.Refresh();
        UpdateSummary();
    }

        /// <summary>
        /// Loads all mods from the repository and all containers.
        /// </summary>
        private void LoadMods()
        {
            // Cleared first. If the repository check fails the list stays empty, and if an
            // exception is thrown it keeps only the entries added before the exception.
            _allMods.Clear();

            try
            {
                string? repoRoot = _profile.Paths.Repository;
                // Returns early with a warning before any containers are loaded, so the grid shows
                // nothing.
                if (string.IsNullOrWhiteSpace(repoRoot) || !Directory.Exists(repoRoot))
                {
                    CustomMessageBox.Show(this,
                        "Repository path is not configured or does not exist.\n\n" +
                        "Please configure the repository path in the profile settings.",
                        "Repository Not Found",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Loaded once per reload; both passes below match against this same snapshot of
                // containers and active state.
                var containers = _store.LoadContainers(_hangar, _profile);
                var activeState = _activeStateStore.Load(_hangar.Id);
                
                // STEP 1: Load ALL mods from repository (regardless of containers)
                var repositoryEntries = Directory.GetFileSystemEntries(repoRoot, "*", SearchOption.TopDirectoryOnly);
                // Only top-level entries are listed. Each file or folder directly under the
                // repository becomes one mod, and nested content is not enumerated in this pass.
                foreach (var entryPath in repositoryEntries)
                {
                    // Just the entry name. It also forms the direct-mod key suffix checked below.
                    var modPath = Path.GetFileName(entryPath);
                    var isFolder = Directory.Exists(entryPath);
                    
                    // Find if this mod is in any container
                    Container? container = null;
                    ContainerItem? item = null;
                    
                    // The first container in load order with a matching item wins, so a mod
                    // referenced by several containers is shown under only the first.
                    foreach (var c in containers)
                    {
                        // A container's override repository replaces the profile repository when
                        // its relative item paths are resolved.
                        var containerRepo = string.IsNullOrWhiteSpace(c.Overrides?.Repository)
                            ? repoRoot
                            : c.Overrides.Repository;
                        
                        var matchingItem = c.Items.FirstOrDefault(i =>
                        {
                            var resolvedPath = i.Source.IsRelativeToRepository
                                ? Path.Combine(containerRepo, i.Source.Path)
                                : i.Source.Path;
                            
                            // Full paths are compared ignoring case, e.g. a relative item "MyMod"
                            // under repository "C:\Repo" resolves to "C:\Repo\MyMod" and matches
                            // the entry "C:\Repo\MyMod".
                            return string.Equals(
                                Path.GetFullPath(resolvedPath),
                                Path.GetFullPath(entryPath),
                                StringComparison.OrdinalIgnoreCase);
                        });
                        
                        if (matchingItem != null)
                        {
                            container = c;
                            item = matchingItem;
                            break;
                        }
                    }
                    
                    // Check if mod is enabled
                    string directModKey = "__DIRECT__" + modPath;
                    // Enabled if the owning container id is in EnabledContainers, or if a direct
                    // key for this entry name is there. A mod that has a direct key therefore
                    // shows as enabled even after it is added to a container.
                    bool isEnabled = (container != null && activeState.EnabledContainers.Contains(container.Id)) ||
                                     activeState.EnabledContainers.Contains(directModKey);
                    
                    // Extract metadata
                    string? displayTitle = null;
                    string? creator = null;
                    string? version = null;
                    
                    // The manifest is read only for folders; for files these values stay null
                    // unless the container item supplies them.
                    if (isFolder)
                    {
                        _ = ModsHangarServiceProvider.Instance;
                        (displayTitle, creator, version) = new MsfsAdapter().ReadManifestMetadata(entryPath);
                    }
                    
                    // Item values take precedence over the manifest, field by field, e.g. an item
                    // with only a Title keeps the manifest's creator and version.
                    if (item != null)
                    {
                        displayTitle = item.Title ?? displayTitle;
                        creator = item.Creator ?? creator;
                        version = item.Version ?? version;
                    }

                    // A mod in no container gets a new random ModId on every load and an empty
                    // ContainerId, which makes IsInContainer false.
                    _allMods.Add(new ModViewModel
                    {
                        ModId = item?.Id ?? Guid.NewGuid().ToString(),
                        ContainerId = container?.Id ?? "",
                        ContainerName = container?.Name ?? "(Not in any container)",
                        ModPath = modPath,
                        FullSourcePath = entryPath,  // Store the absolute source path
                        ModType = isFolder ? ItemType.Folder : ItemType.File,
                        Operation = item?.Operation.ToString() ?? "N/A",
                        IsEnabled = isEnabled,
                        Container = container,
                        Item = item,
                        Title = displayTitle,
                        Creator = creator,
                        Version = version
                    });
                }

                // STEP 2: Load container items that point to OUTSIDE repository
                var repositoryPaths = new HashSet<string>(
                    _allMods.Select(m => Path.GetFullPath(m.FullSourcePath)),
                    StringComparer.OrdinalIgnoreCase);

                // Second pass: every path already listed is kept in a case-insensitive set, so
                // container items matched in the first pass are skipped here.
                foreach (var container in containers)
                {
                    // The same override rule as in the first pass decides which repository
                    // relative items resolve against.
                    var containerRepo = string.IsNullOrWhiteSpace(container.Overrides?.Repository)
                        ? repoRoot
                        : container.Overrides.Repository;
                    
                    foreach (var item in container.Items)
                    {
                        // Resolve to full path
                        var fullSourcePath = Path.GetFullPath(
                            item.Source.IsRelativeToRepository
                                ? Path.Combine(containerRepo, item.Source.Path)
                                : item.Source.Path);
                        
                        // Skip if already added from repository
                        if (repositoryPaths.Contains(fullSourcePath))
                            continue;
                        
                        // Skip if source doesn't exist
                        if (!File.Exists(fullSourcePath) && !Directory.Exists(fullSourcePath))
                            continue;
                        
                        // Adding the path means an outside source referenced by two containers is
                        // listed once, under the first container.
                        repositoryPaths.Add(fullSourcePath);
                        
                        var modPath = Path.GetFileName(fullSourcePath);
                        var isFolder = Directory.Exists(fullSourcePath);
                        // Enabled only through the container id; no direct key is checked for
                        // these entries.
                        var isEnabled = activeState.EnabledContainers.Contains(container.Id);
                        
                        string? title = item.Title;
                        string? creator = item.Creator;
                        string? version = item.Version;
                        
                        // The manifest is read only when the item has no title, and then its
                        // result replaces creator and version as well, even if the item set them.
                        if (isFolder && string.IsNullOrEmpty(title))
                        {
                            _ = ModsHangarServiceProvider.Instance;
                            (title, creator, version) = new MsfsAdapter().ReadManifestMetadata(fullSourcePath);
                        }

                        // For items outside repo, show only the file name in ModPath
                        var displayPath = item.Source.IsRelativeToRepository 
                            ? item.Source.Path 
                            : modPath;

                        // ModPath shows the stored relative path for repository-relative items and
                        // the bare file name otherwise. Relative items reach this point when their
                        // resolved path is not a top-level repository entry, e.g. a nested path or
                        // one under an override repository. FullSourcePath keeps the resolved
                        // absolute path that the toggle and add actions use.
                        _allMods.Add(new ModViewModel
                        {
                            ModId = item.Id ?? Guid.NewGuid().ToString(),
                            ContainerId = container.Id,
                            ContainerName = container.Name,
                            ModPath = displayPath,
                            FullSourcePath = fullSourcePath,
                            ModType = isFolder ? ItemType.Folder : ItemType.File,
                            Operation = item.Operation.ToString(),
                            IsEnabled = isEnabled,
                            Container = container,
                            Item = item,
                            Title = title,
                            Creator = creator,
                            Version = version
                        });
                    }
                }

                // The count covers both passes, not only repository entries.
                App.Logger?.LogVerbose("ModsHangar", "MH-ALLMOD-001",
                    $"Loaded {_allMods.Count} total mods from repository");
            }
            catch (Exception ex)
            {
                // The list may still hold the entries added before the failure.
                App.Logger?.LogError("ModsHangar", "MH-ALLMOD-E001",
                    $"Failed to load mods: {ex.Message}", ex);
                CustomMessageBox.Show(this, $"Failed to load mods:\n\n{ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets up the filter and binds the data to the DataGrid.
        /// </summary>
        private void SetupFilter()
        {
            // The default view for this collection instance. Because _allMods is never replaced,
            // the grid keeps this view across reloads.
            _modsView = CollectionViewSource.GetDefaultView(_allMods);
            // The predicate is applied to each item whenever the view refreshes; the filter
            // handlers call Refresh when text or selections change.
            _modsView.Filter = FilterMods;
            ModsGrid.ItemsSource = _modsView;
        }

        /// <summary>
        /// Filters mods based on the TxtFilter text and dropdown selections.
        /// </summary>
        private bool FilterMods(object obj)
        {
            // Items of any other type are hidden.
            if (obj is not ModViewModel mod)
                return false;

            // Text filter
            if (!string.IsNullOrWhiteSpace(TxtFilter.Text))
            {
                // A case-insensitive substring match over path, container name, title, creator and
                // version, where any one match keeps the mod, e.g. "boe" matches the title "Boeing
                // 747".
                var filterText = TxtFilter.Text.ToLowerInvariant();
                if (!mod.ModPath.ToLowerInvariant().Contains(filterText) &&
                    !mod.ContainerName.ToLowerInvariant().Contains(filterText) &&
                    !(mod.Title?.ToLowerInvariant().Contains(filterText) ?? false) &&
                    !(mod.Creator?.ToLowerInvariant().Contains(filterText) ?? false) &&
                    !(mod.Version?.ToLowerInvariant().Contains(filterText) ?? false))
                {
                    return false;
                }
            }

            // Creator filter
            var creatorFilter = CmbCreatorFilter?.SelectedItem as string;
            // The match is exact and case-sensitive, and mods with a null creator are hidden once
            // a specific creator is chosen.
            if (creatorFilter != null && creatorFilter != "All Creators")
            {
                if (mod.Creator != creatorFilter)
                    return false;
            }

            // Status filter
            var statusFilter = CmbStatusFilter?.SelectedItem as string;
            // A null selection applies no status filter.
            if (statusFilter != null)
            {
                switch (statusFilter)
                {
                    case "Enabled Only":
                        if (!mod.IsEnabled) return false;
                        break;
                    case "Disabled Only":
                        if (mod.IsEnabled) return false;
                        break;
                    // Container membership means a non-empty ContainerId.
                    case "In Containers":
                        if (!mod.IsInContainer) return false;
                        break;
                    case "Not in Containers":
                        if (mod.IsInContainer) return false;
                        break;
                }
            }

            // Reached only when the mod passes the text, creator and status checks.
            return true;
        }

        /// <summary>
        /// Updates the header summary text with container and mod counts.
        /// </summary>
        private void UpdateSummary()
        {
            // Mods in no container all share the empty ContainerId, which counts as one group,
            // e.g. mods in A, A, B plus one loose mod give 3.
            var containerCount = _allMods.Select(m => m.ContainerId).Distinct().Count();
            var enabledCount = _allMods.Count(m => m.IsEnabled);
            // Each mod is either enabled or disabled, so the disabled count is the remainder.
            var disabledCount = _allMods.Count - enabledCount;

            TxtSummary.Text = $"{containerCount} containers • {_allMods.Count} total mods ({enabledCount} enabled, {disabledCount} disabled)";
        }

        /// <summary>
        /// Handles text changes in the filter box.
        /// </summary>
        private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Unlike the dropdown handlers this does not touch the summary, which ignores
            // filtering anyway.
            _modsView?.Refresh();
        }

        /// <summary>
        /// Handles the toggle button click for enabling/disabling a mod.
        /// </summary>
        private async void BtnToggleMod_Click(object sender, RoutedEventArgs e)
        {
            // The row's view model is expected in the button's Tag; any other sender or tag is
            // ignored.
            if (sender is not Button button || button.Tag is not ModViewModel modVm)
                return;

            try
            {
                // Disabled while the awaited work runs so it cannot be clicked again; the finally
                // block turns it back on even after an error.
                button.IsEnabled = false;

                // The direction comes from the state captured at the last load.
                if (modVm.IsEnabled)
                {
                    // Currently enabled - disable it
                    if (modVm.IsInContainer)
                    {
                        // A new deploy service is created for each toggle, and the whole container
                        // identified by ContainerId is disabled, not just this mod.
                        var deployService = ModsHangarServiceProvider.Instance.CreateDeployService(_hangar.Id);
                        await DisableContainer(deployService, modVm);
                    }
                    else
                    {
                        await DisableModDirect(modVm);
                    }
                }
                else
                {
                    // Currently disabled - enable it
                    if (modVm.IsInContainer)
                    {
                        var deployService = ModsHangarServiceProvider.Instance.CreateDeployService(_hangar.Id);
                        await EnableContainer(deployService, modVm);
                    }
                    else
                    {
                        await EnableModDirect(modVm);
                    }
                }

                // Refresh the view to show updated state
                LoadMods();
                // Together with the LoadMods call above, the new state is read back from disk and
                // from the active state store instead of flipping IsEnabled in place.
                _modsView?.Refresh();
                UpdateSummary();
            }
            catch (Exception ex)
            {
                // Failures, including deploy results converted into exceptions, are shown here;
                // the list is not reloaded on this path.
                App.Logger?.LogError("ModsHangar", "MH-ALLMOD-E002",
                    $"Failed to toggle mod: {ex.Message}", ex);
                CustomMessageBox.Show(this,
                    $"Failed to toggle mod:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on both success and failure.
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Handles bulk enable for selected mods (by container).
        /// </summary>
        private async void BtnEnableSelected_Click(object sender, RoutedEventArgs e)
        {
            // Only selected mods that are currently disabled are considered.
            var selectedMods = ModsGrid.SelectedItems.Cast<ModViewModel>().Where(m => !m.IsEnabled).ToList();
            if (!selectedMods.Any())
            {
                CustomMessageBox.Show(this,
                    "No disabled mods selected.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Group by container
            var containerGroups = selectedMods.Select(m => m.ContainerId).Distinct().ToList();

            // The prompt counts distinct ContainerIds, and all loose mods collapse into one empty
            // id, e.g. two mods from container A plus three loose mods give "2 container(s)
            // containing 5".
            var result = CustomMessageBox.Show(this,
                $"Enable {containerGroups.Count} container(s) containing {selectedMods.Count} selected mod(s)?\n\n" +
                $"Note: This will enable entire containers, not individual mods.",
                "Enable Selected",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes cancels without changes.
            if (result != MessageBoxResult.Yes)
                return;

            // ProcessBatchOperation catches its own exceptions, so this async void handler does
            // not let them escape.
            await ProcessBatchOperation(selectedMods, isEnable: true);
        }

        /// <summary>
        /// Handles bulk disable for selected mods (by container).
        /// </summary>
        private async void BtnDisableSelected_Click(object sender, RoutedEventArgs e)
        {
            // The same flow as enabling, but limited to currently enabled mods.
            var selectedMods = ModsGrid.SelectedItems.Cast<ModViewModel>().Where(m => m.IsEnabled).ToList();
            if (!selectedMods.Any())
            {
                CustomMessageBox.Show(this,
                    "No enabled mods selected.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Group by container
            var containerGroups = selectedMods.Select(m => m.ContainerId).Distinct().ToList();

            // The container count shown here groups loose mods the same way as the enable prompt.
            var result = CustomMessageBox.Show(this,
                $"Disable {containerGroups.Count} container(s) containing {selectedMods.Count} selected mod(s)?\n\n" +
                $"Note: This will disable entire containers, not individual mods.",
                "Disable Selected",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes cancels without changes.
            if (result != MessageBoxResult.Yes)
                return;

            await ProcessBatchOperation(selectedMods, isEnable: false);
        }

        /// <summary>
        /// Handles the close button click.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window.
            Close();
        }

        /// <summary>
        /// Handles selection changes in the DataGrid.
        /// </summary>
        private void ModsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The singular wording is used only at exactly one.
            var selectedCount = ModsGrid.SelectedItems.Count;
            // Any other count, including zero, uses the plural form.
            TxtSelectionCount.Text = selectedCount == 1 ? "1 mod selected" : $"{selectedCount} mods selected";
            
            // Enable/disable move buttons based on selection
            BtnAddToExistingContainer.IsEnabled = selectedCount > 0;
            // Both add buttons require a selection; their handlers still check the count again.
            BtnAddToNewContainer.IsEnabled = selectedCount > 0;
        }

        /// <summary>
        /// Handles adding selected mods to an existing container.
        /// </summary>
        private void BtnAddToExistingContainer_Click(object sender, RoutedEventArgs e)
        {
            // Takes every selected mod, whatever its enabled state.
            var selectedMods = ModsGrid.SelectedItems.Cast<ModViewModel>().ToList();
            if (selectedMods.Count == 0)
                return;

            // Containers are loaded fresh from the store, so the selector sees the saved
            // containers rather than the snapshot from the last reload.
            var containers = _store.LoadContainers(_hangar, _profile);
            var selector = new ContainerSelectorDialog(containers)
            {
                Owner = this
            };

            // ShowDialog returns a nullable bool; only an explicit true with a chosen container
            // proceeds.
            if (selector.ShowDialog() == true && selector.SelectedContainer != null)
            {
                AddModsToContainer(selectedMods, selector.SelectedContainer);
            }
        }

        /// <summary>
        /// Handles creating a new container with selected mods.
        /// </summary>
        private void BtnAddToNewContainer_Click(object sender, RoutedEventArgs e)
        {
            // Takes every selected mod, whatever its enabled state.
            var selectedMods = ModsGrid.SelectedItems.Cast<ModViewModel>().ToList();
            if (selectedMods.Count == 0)
                return;

            // Create new container
            var newContainer = new Container
            {
                Id = Guid.NewGuid().ToString(),
                Name = selectedMods.Count == 1 ? selectedMods[0].DisplayTitle : "New Container",
                Category = "Other",
                Priority = 999
            };

            // The new container has a random id, "Other" as category and priority 999, and is
            // named after the mod's DisplayTitle when exactly one mod is selected, or "New
            // Container" otherwise. The editor may change these values before it returns.
            var editor = new ContainerEditorView(
                newContainer,
                _hangar,
                _profile,
                null)
            {
                Owner = this
            };

            // The edited container is saved first, and AddModsToContainer then appends the items
            // and saves it again.
            if (editor.ShowDialog() == true)
            {
                _store.SaveContainer(_hangar, _profile, editor.Container!);
                AddModsToContainer(selectedMods, editor.Container!);
            }
        }

        /// <summary>
        /// Adds the selected mods to the specified container.
        /// </summary>
        private void AddModsToContainer(List<ModViewModel> selectedMods, Container container)
        {
            try
            {
                // Relative paths are computed against the container's override repository when it
                // has one, else the profile repository, the same rule LoadMods uses to resolve
                // them.
                var repoRoot = string.IsNullOrWhiteSpace(container.Overrides?.Repository)
                    ? _profile.Paths.Repository
                    : container.Overrides.Repository;

                _ = ModsHangarServiceProvider.Instance;
                var msfsMeta = new MsfsAdapter();

                // Counts only the mods actually appended.
                int addedCount = 0;
                
                // Mods already listed under this container are skipped. A mod listed under another
                // container is appended here too and also stays in the other container.
                foreach (var mod in selectedMods)
                {
                    // Skip if already in this container
                    if (mod.ContainerId == container.Id)
                        continue;

                    // Get the relative path
                    var relativePath = GetRelativePath(repoRoot, mod.FullSourcePath);
                    // Inside the repository when a non-empty, unrooted relative path comes back,
                    // e.g. repository "C:\Repo" and source "C:\Repo\MyMod" give "MyMod". A source
                    // "D:\Other\X" gives null and is stored as an absolute path.
                    var isInRepo = !string.IsNullOrEmpty(relativePath) && !Path.IsPathRooted(relativePath);

                    // Extract metadata
                    string? title = mod.Title;
                    string? creator = mod.Creator;
                    string? version = mod.Version;

                    // The manifest is read again only for folders without a title, and its result
                    // replaces all three fields.
                    if (mod.ModType == ItemType.Folder && msfsMeta != null && string.IsNullOrEmpty(title))
                    {
                        var meta = msfsMeta.ReadManifestMetadata(mod.FullSourcePath);
                        title = meta.Title;
                        creator = meta.Creator;
                        version = meta.Version;
                    }

                    // Create the container item - relative path when inside the repository, full path otherwise
                    var newItem = new ContainerItem
                    {
                        Source = new ItemSource
                        {
                            Path = isInRepo ? relativePath : mod.FullSourcePath,
                            IsRelativeToRepository = isInRepo
                        },
                        Type = mod.ModType,
                        Operation = OperationType.Auto,
                        Title = title,
                        Creator = creator,
                        Version = version
                    };

                    // Every appended item uses the Auto operation.
                    container.Items.Add(newItem);
                    addedCount++;
                }

                // Save the updated container
                _store.SaveContainer(_hangar, _profile, container);

                // The container is saved once, after all items are appended. If the save throws,
                // the success message and reload are skipped and the catch below reports it.
                App.Logger?.LogVerbose("ModsHangar", "MH-ALLMOD-006",
                    $"Added {addedCount} mods to container '{container.Name}'");

                // addedCount may be zero when every selected mod already belonged to this
                // container.
                CustomMessageBox.Show(this,
                    $"Successfully added {addedCount} mod(s) to container '{container.Name}'.",
                    "Mods Added",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Refresh the view
                LoadMods();
                // Part of the reload that follows the save.
                _modsView?.Refresh();
                UpdateSummary();
            }
            catch (Exception ex)
            {
                // The view is not reloaded after a failure.
                App.Logger?.LogError("ModsHangar", "MH-ALLMOD-E005",
                    $"Failed to add mods to container: {ex.Message}", ex);
                CustomMessageBox.Show(this,
                    $"Failed to add mods to container:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gets the relative path from the base path to the target path.
        /// </summary>
        private string? GetRelativePath(string basePath, string targetPath)
        {
            // Blank input yields null, which callers treat as "not inside the repository".
            if (string.IsNullOrWhiteSpace(basePath) || string.IsNullOrWhiteSpace(targetPath))
                return null;

            try
            {
                // Trimming and then adding exactly one separator makes the base a directory URI,
                // e.g. "C:\Repo\" becomes "C:\Repo\" again. Without the trailing separator,
                // MakeRelativeUri would treat "Repo" as a file and compute paths relative to
                // "C:\".
                var normalizedBase = basePath.TrimEnd(Path.DirectorySeparatorChar);
                var baseUri = new Uri(normalizedBase + Path.DirectorySeparatorChar);
                // A relative target path makes this constructor throw, which the catch turns into
                // null.
                var targetUri = new Uri(targetPath);

                // Different schemes cannot produce a relative path.
                if (baseUri.Scheme != targetUri.Scheme)
                    return null;

                var relativeUri = baseUri.MakeRelativeUri(targetUri);
                // MakeRelativeUri escapes characters such as spaces as "%20"; unescaping restores
                // the real name.
                var relativePath = Uri.UnescapeDataString(relativeUri.ToString());
                
                // URI paths use '/', so they are converted to the platform separator.
                relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);
                
                // A target outside the base comes back with leading "..", e.g. base "C:\Repo\" and
                // target "C:\Other\X" give "..\Other\X", which is rejected.
                if (relativePath.StartsWith(".."))
                    return null;
                
                return relativePath;
            }
            catch
            {
                // Any parsing failure yields null.
                return null;
            }
        }

        // ========================================================================
        // MOD ENABLE/DISABLE OPERATIONS
        // ========================================================================

        /// <summary>
        /// Enables a container using the deploy service.
        /// </summary>
        private async Task EnableContainer(IDeployService deployService, ModViewModel modVm)
        {
            // No handler is attached, so progress reports are not shown.
            var progress = new Progress<DeployProgress>();

            // The previous token source is cancelled before a new one is created for this call.
            _deployCts?.Cancel();
            _deployCts = new CancellationTokenSource();

            // Enables the whole container identified by the row's ContainerId, asking the deploy
            // service to skip conflicts.
            var result = await deployService.EnableContainerAsync(
                _hangar.Id,
                _profile.Id,
                modVm.ContainerId,
                ConflictResolution.SkipConflicts,
                progress,
                _deployCts.Token);

            // A failed result becomes an exception, so the toggle handler and the batch loop
            // handle it the same way as any other failure.
            if (!result.Success)
                throw new Exception(result.Message ?? "Enable failed");

            App.Logger?.LogVerbose("ModsHangar", "MH-ALLMOD-002",
                $"Enabled container '{modVm.ContainerName}'");
        }

        /// <summary>
        /// Disables a container using the deploy service.
        /// </summary>
        private async Task DisableContainer(IDeployService deployService, ModViewModel modVm)
        {
            // No handler is attached, so progress reports are not shown.
            var progress = new Progress<DeployProgress>();

            // The previous token source is cancelled before a new one is created for this call.
            _deployCts?.Cancel();
            _deployCts = new CancellationTokenSource();

            // Disables the whole container identified by the row's ContainerId.
            var result = await deployService.DisableContainerAsync(
                _hangar.Id,
                _profile.Id,
                modVm.ContainerId,
                progress,
                _deployCts.Token);

            // A failed result becomes an exception for the caller to handle.
            if (!result.Success)
                throw new Exception(result.Message ?? "Disable failed");

            App.Logger?.LogVerbose("ModsHangar", "MH-ALLMOD-003",
                $"Disabled container '{modVm.ContainerName}'");
        }

        /// <summary>
        /// Enables a mod directly without a container (for mods in repository but not in containers).
        /// </summary>
        private async Task EnableModDirect(ModViewModel modVm)
        {
            // Get repository and target paths
            _ = _profile.Paths.Repository;
            // The target folder must already exist; it is not created here.
            string? targetPath = _profile.Paths.Target;

            if (string.IsNullOrWhiteSpace(targetPath) || !Directory.Exists(targetPath))
                throw new Exception("Target path is not configured or does not exist.");

            // Trailing separators are trimmed so the next call returns the folder name, e.g.
            // "C:\Repo\MyMod\" gives "MyMod". A null source leads to an empty name and the
            // exception below.
            var sourcePath = (modVm.FullSourcePath ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var modName = Path.GetFileName(sourcePath);

            if (string.IsNullOrWhiteSpace(modName))
                throw new Exception($"Cannot resolve a mod folder name from source path '{modVm.FullSourcePath}'.");

            // The mod is placed directly under the target folder under its own name, which is also
            // its key in the active state's Files map.
            var destPath = Path.Combine(targetPath, modName);

            // An existing file or folder with that name requires the user's consent to replace it.
            var hadConflict = File.Exists(destPath) || Directory.Exists(destPath);
            if (hadConflict)
            {
                var replaceResult = CustomMessageBox.Show(this,
                    $"'{modName}' already exists in the target directory.\n\n" +
                    $"Do you want to replace it?",
                    "Conflict Detected",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Declining returns without any change and without recording state.
                if (replaceResult != MessageBoxResult.Yes) return;

                if (Directory.Exists(destPath))
                {
                    // A false return from the directory removal aborts the enable with an
                    // exception before anything is written.
                    if (!Win32LinkHelper.SafeDeleteDirectory(destPath, targetPath))
                        throw new Exception($"Could not safely clear existing target '{destPath}'.");
                }
                else if (File.Exists(destPath)) FileOps.SafeDeleteFile(destPath);
            }

            // Apply based on operation
            string operation = modVm.Operation;
            // Operation holds the item's operation name, or "N/A" for mods in no container. Any
            // value other than "Link" or "Copy", including "N/A", takes the Auto branch.
            var linkService = ModsHangarServiceProvider.Instance.LinkService;
            string? linkType = null;

            // A folder becomes a junction and a file a hard link. The link type is recorded so
            // that disabling removes a link instead of deleting content.
            if (operation == "Link")
            {
                if (modVm.ModType == ItemType.Folder)
                {
                    linkService.CreateJunction(destPath, sourcePath);
                    linkType = "Junction";
                }
                else
                {
                    linkService.CreateHardLink(destPath, sourcePath);
                    linkType = "HardLink";
                }
            }
            else if (operation == "Copy")
            {
                // A copied mod leaves linkType null, so disabling deletes the copy.
                if (modVm.ModType == ItemType.Folder)
                    CopyDirectory(sourcePath, destPath);
                else
                    FileOps.CopyOverwrite(sourcePath, destPath);
            }
            else // Auto
            {
                // Auto tries a junction for folders and falls back to a recursive copy when the
                // call returns false or throws.
                if (modVm.ModType == ItemType.Folder)
                {
                    try
                    {
                        if (linkService.CreateJunction(destPath, sourcePath))
                            linkType = "Junction";
                        else
                            CopyDirectory(sourcePath, destPath);
                    }
                    catch
                    {
                        CopyDirectory(sourcePath, destPath);
                    }
                }
                else
                {
                    // Auto copies files outright, overwriting any existing file.
                    File.Copy(sourcePath, destPath, overwrite: true);
                }
            }

            // Record in active state
            var state = _activeStateStore.Load(_hangar.Id);
            // The same key LoadMods looks for to show a loose mod as enabled.
            string directModKey = "__DIRECT__" + modName;
            
            // Keyed by mod name, so an earlier entry with the same name is overwritten.
            state.Files[modName] = new ActiveFileEntry
            {
                OwnerContainerId = directModKey,
                Operation = operation,
                LinkType = linkType,
                HasBackup = false,
                LastAppliedUtc = DateTime.UtcNow
            };

            // Prevents a duplicate key in EnabledContainers.
            if (!state.EnabledContainers.Contains(directModKey))
                state.EnabledContainers.Add(directModKey);

            // Saved only after the file work succeeds; if that work throws, nothing is recorded.
            _activeStateStore.Save(state);

            App.Logger?.LogVerbose("ModsHangar", "MH-ALLMOD-004",
                $"Directly enabled mod '{modName}'");
        }

        /// <summary>
        /// Disables a mod directly without a container.
        /// </summary>
        private async Task DisableModDirect(ModViewModel modVm)
        {
            // The target and name are derived the same way as in EnableModDirect, so destPath
            // points at what that method created.
            string? targetPath = _profile.Paths.Target;
            var modName = Path.GetFileName(modVm.FullSourcePath);
            var destPath = Path.Combine(targetPath, modName);

            var state = _activeStateStore.Load(_hangar.Id);
            string directModKey = "__DIRECT__" + modName;

            // The entry recorded by EnableModDirect under the mod name is required; without it an
            // exception is thrown and nothing is removed.
            if (!state.Files.TryGetValue(modName, out var entry))
                throw new Exception("Mod is not in active state.");

            // A recorded link is removed as a link, and only "Junction" sets the junction flag, so
            // a hard link passes false.
            if (!string.IsNullOrEmpty(entry.LinkType))
            {
                bool isJunction = entry.LinkType == "Junction";
                ModsHangarServiceProvider.Instance.LinkService.RemoveLink(destPath, isJunction);
            }
            else if (System.IO.Directory.Exists(destPath))
            {
                // A copied folder is removed through the directory helper; a false return throws
                // and leaves the active state unchanged.
                if (!Win32LinkHelper.SafeDeleteDirectory(destPath, targetPath))
                    throw new Exception($"Could not safely remove target '{destPath}'.");
            }
            else if (File.Exists(destPath))
            {
                // A copied single file is deleted.
                File.Delete(destPath);
            }

            // The state entry and direct key are dropped only after the file cleanup succeeded.
            state.Files.Remove(modName);
            state.EnabledContainers.Remove(directModKey);
            _activeStateStore.Save(state);

            // Runs only after the state has been saved.
            App.Logger?.LogVerbose("ModsHangar", "MH-ALLMOD-005",
                $"Directly disabled mod '{modName}'");
        }

        /// <summary>
        /// Recursively copies a directory.
        /// </summary>
        private void CopyDirectory(string source, string target)
        {
            // Creates the target if needed and copies files with overwrite before recursing into
            // subfolders depth-first. Files already in the target that are absent from the source
            // are left in place.
            Directory.CreateDirectory(target);

            foreach (var file in Directory.GetFiles(source, "*", SearchOption.TopDirectoryOnly))
            {
                var fileName = Path.GetFileName(file);
                var destFile = Path.Combine(target, fileName);
                FileOps.CopyOverwrite(file, destFile);
            }

            // Each subfolder is copied by a recursive call into a folder of the same name.
            foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.TopDirectoryOnly))
            {
                var dirName = Path.GetFileName(dir);
                var destDir = Path.Combine(target, dirName);
                CopyDirectory(dir, destDir);
            }
        }

        /// <summary>
        /// Processes a batch enable/disable operation for selected mods.
        /// Groups by container and processes each container's mods.
        /// </summary>
        private async Task ProcessBatchOperation(List<ModViewModel> mods, bool isEnable)
        {
            try
            {
                // One deploy service is shared by all container operations in the batch.
                var deployService = ModsHangarServiceProvider.Instance.CreateDeployService(_hangar.Id);
                
                // Get unique container IDs
                var containerIds = mods.Where(m => m.IsInContainer).Select(m => m.ContainerId).Distinct();
                
                // Loose mods are counted one by one and containers once each, e.g. two loose mods
                // plus three mods in container A give at most 3 successes.
                int successCount = 0;
                int errorCount = 0;

                // Standalone mods have no container and are toggled one by one.
                foreach (var directMod in mods.Where(m => !m.IsInContainer))
                {
                    // Each loose mod runs in its own try so one failure does not stop the rest.
                    // These run before any container, and a name conflict prompts the user for
                    // each mod.
                    try
                    {
                        if (isEnable)
                            await EnableModDirect(directMod);
                        else
                            await DisableModDirect(directMod);

                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogError("ModsHangar", "MH-ALLMOD-E003",
                            $"Failed to {(isEnable ? "enable" : "disable")} mod: {ex.Message}", ex);
                        errorCount++;
                    }
                }

                // Each distinct container is enabled or disabled once, however many of its mods
                // were selected.
                foreach (var containerId in containerIds)
                {
                    try
                    {
                        var modVm = mods.First(m => m.ContainerId == containerId);
                        
                        if (isEnable)
                            await EnableContainer(deployService, modVm);
                        else
                            await DisableContainer(deployService, modVm);
                        
                        // Counted once per container.
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogError("ModsHangar", "MH-ALLMOD-E003",
                            $"Failed to {(isEnable ? "enable" : "disable")} container: {ex.Message}", ex);
                        errorCount++;
                    }
                }

                // Show results
                LoadMods();
                // The list is reloaded once after all operations, even when some failed.
                _modsView?.Refresh();
                UpdateSummary();

                // The totals combine loose mods and containers.
                string message = $"{successCount} container(s) {(isEnable ? "enabled" : "disabled")} successfully.";
                if (errorCount > 0)
                    message += $"\n\n{errorCount} container(s) failed.";

                CustomMessageBox.Show(this,
                    message,
                    "Batch Operation Complete",
                    MessageBoxButton.OK,
                    errorCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Covers failures outside the per-item tries, such as creating the deploy service
                // or reloading.
                App.Logger?.LogError("ModsHangar", "MH-ALLMOD-E004",
                    $"Batch operation failed: {ex.Message}", ex);
                CustomMessageBox.Show(this,
                    $"Batch operation failed:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// View model for displaying a mod in the DataGrid.
        /// </summary>
        private class ModViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing field, so the setter can raise change notifications.
            /// </summary>
            private bool _isEnabled;

            /// <summary>
            /// The unique mod ID.
            /// </summary>
            public string ModId { get; set; } = "";

            /// <summary>
            /// The container ID this mod belongs to.
            /// </summary>
            public string ContainerId { get; set; } = "";

            /// <summary>
            /// The container name this mod belongs to.
            /// </summary>
            public string ContainerName { get; set; } = "";

            /// <summary>
            /// The mod path/file name (relative for repository items, file name for outside-repo items).
            /// </summary>
            public string ModPath { get; set; } = "";

            /// <summary>
            /// The full absolute source path of the mod.
            /// </summary>
            public string FullSourcePath { get; set; } = "";

            /// <summary>
            /// Whether the mod is part of a container (true) or a standalone mod (false).
            /// </summary>
            public bool IsInContainer => !string.IsNullOrEmpty(ContainerId);

            /// <summary>
            /// The item type (File or Folder).
            /// </summary>
            public ItemType ModType { get; set; }

            /// <summary>
            /// The operation type as a string.
            /// </summary>
            public string Operation { get; set; } = "";

            /// <summary>
            /// The underlying ContainerItem, if available.
            /// </summary>
            public ContainerItem? Item { get; set; }

            /// <summary>
            /// The container this mod belongs to, if any.
            /// </summary>
            public Container? Container { get; set; }

            /// <summary>
            /// The title extracted from manifest or item.
            /// </summary>
            public string? Title { get; set; }

            /// <summary>
            /// The creator/author.
            /// </summary>
            public string? Creator { get; set; }

            /// <summary>
            /// The version string.
            /// </summary>
            public string? Version { get; set; }

            /// <summary>
            /// Display title (title or file name).
            /// </summary>
            public string DisplayTitle => !string.IsNullOrEmpty(Title) ? Title : ModPath;

            /// <summary>
            /// Whether the mod is enabled.
            /// </summary>
            public bool IsEnabled
            {
                // Returns the backing field.
                get => _isEnabled;
                set
                {
                    // Raises notifications only on a real change, including for the three display
                    // properties computed from IsEnabled. Other properties raise none; LoadMods
                    // replaces the objects instead.
                    if (_isEnabled != value)
                    {
                        _isEnabled = value;
                        OnPropertyChanged(nameof(IsEnabled));
                        OnPropertyChanged(nameof(StatusIcon));
                        OnPropertyChanged(nameof(StatusText));
                        OnPropertyChanged(nameof(ButtonText));
                    }
                }
            }

            /// <summary>
            /// The status icon for display.
            /// </summary>
            public string StatusIcon => IsEnabled ? "✅" : "⭕";

            /// <summary>
            /// The status text for display.
            /// </summary>
            public string StatusText => IsEnabled ? "Enabled" : "Disabled";

            /// <summary>
            /// The button text for the toggle action.
            /// </summary>
            public string ButtonText => IsEnabled ? "Disable" : "Enable";

            /// <summary>
            /// The item type icon.
            /// </summary>
            public string TypeIcon => ModType switch
            {
                ItemType.File => "📄",
                ItemType.Folder => "📁",
                _ => "📦"
            };

            /// <summary>
            /// Raised only by the IsEnabled setter.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged for the given property name when a handler is attached.
            /// </summary>
            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
