/*
 * Runs the Mods Hangar screen as a WPF user control. It lists hangars, lets the user pick one of a
 * hangar's profiles, and shows that profile's containers, which can be filtered, sorted, edited,
 * copied, deleted, scanned for and deployed or withdrawn. Choosing a hangar and then a profile
 * leads to LoadContainers, which reads containers from the store, sets each status from file
 * ownership in the active state and hands the full list to ApplyCategoryFilter to build the bound
 * collection and status bar. Enable, disable and batch handlers create a deploy service per hangar
 * and report into a DeployProgressDialog. They share the _deployCts field, which each operation
 * creates and then disposes in its finally. After each deploy the cards take their status from
 * what the store holds, and most store-wide edits end in LoadData, which reloads hangars and
 * selects the first one again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using HangarControl.Models.ModsHangar;
using HangarControl.Services.ModsHangar;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Views.ModsHangar
{
    public partial class ModsHangarView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Assigned once in the constructor from the provider singleton. The container handlers
        /// create deploy services and get the hangar adapter, the validator and the file plan
        /// service through it.
        /// </summary>
        private readonly ModsHangarServiceProvider _services;
        /// <summary>
        /// Persists hangars, profiles and containers. After a deploy the view reads a container's
        /// status back from here instead of trusting its own card object.
        /// </summary>
        private readonly ModsHangarStore _store;
        /// <summary>
        /// Per-hangar record of deployed files and the container id that owns each one. A container
        /// shows as Enabled in LoadContainers and LoadActiveState when at least one file here names
        /// it as owner.
        /// </summary>
        private readonly IActiveStateStore _activeStateStore;

        /// <summary>
        /// Holds the hangars from the last LoadData and is bound to HangarsList. Profile handlers
        /// search it by profile id to find the owning hangar, because a profile button can belong
        /// to a hangar other than _selectedHangar.
        /// </summary>
        private List<Hangar> _hangars = new();
        /// <summary>
        /// Null until a hangar is chosen. SelectHangar also resets _selectedProfile, and most
        /// container handlers return early or warn when either of the two is null.
        /// </summary>
        private Hangar? _selectedHangar;
        /// <summary>
        /// Set only by SelectProfile. LoadContainers, the deploy handlers and the scans all read
        /// the profile id and paths from here.
        /// </summary>
        private Profile? _selectedProfile;
        /// <summary>
        /// Shared by single enable and disable, the dependency chain and the batch loops. Each one
        /// assigns a new source, passes its token to the deploy service, and disposes and nulls it
        /// in its finally block.
        /// </summary>
        private CancellationTokenSource? _deployCts;
        /// <summary>
        /// ApplyCategoryFilter replaces this collection wholesale each time it runs. Handlers that
        /// change one card therefore look it up here by id after any reload, not through an object
        /// reference kept from before.
        /// </summary>
        private ObservableCollection<Container>? _containerCollection;  // Current displayed collection
        /// <summary>
        /// Every container of the selected profile with its computed status, whatever the filter
        /// is. Dependency checks and the container editor use this list so that a hidden container
        /// still counts.
        /// </summary>
        private List<Container>? _allContainers;  // All containers before filtering
        /// <summary>
        /// The literal "All Categories" means no filtering. It must match the first item that
        /// InitializeCategoryFilter puts in the combo box, and UpdateStatusBar compares against it
        /// too.
        /// </summary>
        private string _selectedCategoryFilter = "All Categories";
        /// <summary>
        /// Starts on the name-ascending mode, matching the item InitializeSortMode selects.
        /// </summary>
        private string _selectedSortMode = "Name (A-Z)";
        /// <summary>
        /// Keeps a reference to the card object that was copied. Paste builds a new container from
        /// the fields that object has at paste time.
        /// </summary>
        private Container? _copiedContainer;

        // Sort mode constants
        private const string SortByNameAsc = "Name (A-Z)";
        /// <summary>
        /// Each mode is matched as a literal in the switch in ApplyCategoryFilter, so a renamed
        /// constant changes both the combo text and the branch.
        /// </summary>
        private const string SortByNameDesc = "Name (Z-A)";
        private const string SortByCategory = "Category";

        /// <summary>
        /// Gets the provider, falls into the error display when it or its store or active-state
        /// store is missing, then loads hangars and fills both combo boxes. Any exception during
        /// these steps ends in the same error display instead of escaping construction.
        /// </summary>
        public ModsHangarView()
        {
            // Must run first, because ShowErrorState and the loaders use named controls that are
            // created here.
            InitializeComponent();

            try
            {
                // Get services from provider
                _services = ModsHangarServiceProvider.Instance;

                // A null provider leaves every service field unset, so the constructor returns
                // before any loader can touch them.
                if (_services == null)
                {
                    App.Logger?.LogError("ModsHangar", "MH-VIEW-001", "Failed to get ModsHangarServiceProvider instance", null);
                    ShowErrorState("Service initialization failed");
                    return;
                }

                _store = _services.Store;
                _activeStateStore = _services.ActiveStateStore;

                // Both stores are read by nearly every handler, so construction stops here instead
                // of failing later on first use.
                if (_store == null || _activeStateStore == null)
                {
                    App.Logger?.LogError("ModsHangar", "MH-VIEW-002", "One or more required services are null", null);
                    ShowErrorState("Required services not available");
                    return;
                }

                // The combo boxes are filled after LoadData. Setting SelectedItem raises the
                // selection-changed handlers, which call ApplyCategoryFilter, and that call
                // returns at once because no profile's containers are loaded yet.
                LoadData();
                InitializeCategoryFilter();
                InitializeSortMode();
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-VIEW-003", $@"Critical error initializing ModsHangarView: {ex.Message}", ex);
                ShowErrorState($@"Initialization error: {ex.Message}");
            }
        }

        /// <summary>
        /// Shows the failure in the profile header and unbinds both lists. Each control is
        /// null-checked because this can run from the constructor's catch block.
        /// </summary>
        private void ShowErrorState(string message)
        {
            // Set a flag to show error in UI
            if (TxtSelectedProfile != null)
            {
                TxtSelectedProfile.Text = $@"ERROR: {message}";
            }

            // Clear the lists to show empty state
            if (HangarsList != null)
            {
                HangarsList.ItemsSource = null;
            }

            if (ContainersList != null)
            {
                ContainersList.ItemsSource = null;
            }
        }

        /// <summary>
        /// Reloads every hangar from the store, rebinds the list and selects the first hangar,
        /// which drops any profile selection and empties the container grid. With no hangars
        /// nothing is selected. A load failure shows the error state instead.
        /// </summary>
        private void LoadData()
        {
            try
            {
                _hangars = _store.LoadAllHangars();
                if (HangarsList != null)
                {
                    // The list is bound to the same List instance that _hangars holds, so the
                    // owner-hangar lookups search exactly what is on screen.
                    HangarsList.ItemsSource = _hangars;
                }

                // Select first hangar by default
                if (_hangars != null && _hangars.Any())
                {
                    SelectHangar(_hangars[0]);
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-VIEW-004", $@"Failed to load data: {ex.Message}", ex);
                ShowErrorState($@"Failed to load hangars: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes the hangar current and forgets the profile. Only the grid binding is cleared here,
        /// and containers load again once a profile is picked.
        /// </summary>
        private void SelectHangar(Hangar hangar)
        {
            _selectedHangar = hangar;
            _selectedProfile = null;
            if (TxtSelectedProfile != null)
            {
                // Until a profile is chosen, the header asks for one under the hangar's name.
                TxtSelectedProfile.Text = $@"Hangar: {hangar.Name} - Select a Profile";
            }
            if (ContainersList != null)
            {
                ContainersList.ItemsSource = null;
            }
        }

        /// <summary>
        /// Hangar cards carry their Hangar object in Tag. A click from any other sender, or with
        /// another Tag, is ignored.
        /// </summary>
        private void HangarBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.Border border && border.Tag is Hangar hangar)
            {
                SelectHangar(hangar);
            }
        }

        /// <summary>
        /// Sets the header to hangar, profile and target path, then loads the profile's containers
        /// and their active status. Callers set _selectedHangar first, because the header and both
        /// loaders read it.
        /// </summary>
        private void SelectProfile(Profile profile)
        {
            _selectedProfile = profile;
            if (TxtSelectedProfile != null && _selectedHangar != null)
            {
                // A profile with an empty or whitespace target gets the warning suffix. Otherwise
                // the target path follows the arrow in the header.
                var repoInfo = !string.IsNullOrWhiteSpace(profile.Paths.Target)
                    ? $@"  ⟶  {profile.Paths.Target}"
                    : "  ⟶  ⚠\uFE0F No target path configured";

                TxtSelectedProfile.Text = $@"{_selectedHangar.Name} → {profile.Name}{repoInfo}";
            }
            // LoadContainers rebuilds _containerCollection, and LoadActiveState then works on the
            // new collection, so the two must be called in this order.
            LoadContainers();
            LoadActiveState();
        }

        /// <summary>
        /// Marks each visible container Enabled if the hangar's active state lists at least one
        /// file it owns, otherwise Disabled. A container owning three tracked files becomes
        /// Enabled; one owning none becomes Disabled even if the store said Partial. Failures are
        /// only logged.
        /// </summary>
        private void LoadActiveState()
        {
            // Needs a loaded collection. When called before any profile is chosen this does
            // nothing.
            if (_selectedHangar == null || _selectedProfile == null || _containerCollection == null)
                return;

            try
            {
                // The active state is stored per hangar, not per profile, so files owned by
                // containers of other profiles are in it as well. The owner-id match keeps them
                // apart.
                var state = _activeStateStore.Load(_selectedHangar.Id);

                foreach (var container in _containerCollection)
                {
                    var enabled = state.Files.Values.Count(f => f.OwnerContainerId == container.Id);
                    container.Status = enabled > 0 ? ContainerStatus.Enabled : ContainerStatus.Disabled;
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-1001", $@"Failed to load active state: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the profile's containers, sets each status from file ownership in the active
        /// state, keeps the full list in _allContainers and lets ApplyCategoryFilter build the
        /// visible list. Without a hangar and profile, or on any failure, the grid is cleared
        /// instead.
        /// </summary>
        private void LoadContainers()
        {
            // The collection is reset together with the binding, so UpdateStatusBar and the Enable
            // All and Disable All handlers see no containers.
            if (_selectedHangar == null || _selectedProfile == null)
            {
                if (ContainersList != null)
                {
                    ContainersList.ItemsSource = null;
                    _containerCollection = null;
                }
                return;
            }

            try
            {
                // Containers and state are read from disk on every call, so each reload shows what
                // the deploy service last wrote.
                var containers = _store.LoadContainers(_selectedHangar, _selectedProfile);
                var state = _activeStateStore.Load(_selectedHangar.Id);

                foreach (var container in containers)
                {
                    // File ownership decides the status, not the value saved with the container:
                    // any file owned by this id means Enabled. Partial never results from this
                    // step.
                    var enabled = state.Files.Values.Count(f => f.OwnerContainerId == container.Id);
                    container.Status = enabled > 0 ? ContainerStatus.Enabled : ContainerStatus.Disabled;
                }

                // Store all containers for filtering
                _allContainers = containers;

                // Apply current filter
                ApplyCategoryFilter();
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-1004", $@"Failed to load containers: {ex.Message}");
                if (ContainersList != null)
                {
                    ContainersList.ItemsSource = null;
                    _containerCollection = null;
                }
            }
        }

        /// <summary>
        /// Builds the filter list as "All Categories" followed by ContainerCategories.All. A
        /// container whose category is not in that list can only be shown through "All Categories".
        /// </summary>
        private void InitializeCategoryFilter()
        {
            if (CmbCategoryFilter == null) return;

            var filterItems = new List<string> { "All Categories" };
            filterItems.AddRange(ContainerCategories.All);

            CmbCategoryFilter.ItemsSource = filterItems;
            // Setting this raises CmbCategoryFilter_SelectionChanged, which stores the same value
            // and calls ApplyCategoryFilter.
            CmbCategoryFilter.SelectedItem = "All Categories";
        }

        /// <summary>
        /// Events with no string selection, such as those raised while ItemsSource is replaced,
        /// leave the filter unchanged.
        /// </summary>
        private void CmbCategoryFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = CmbCategoryFilter?.SelectedItem as string;
            if (selected != null)
            {
                _selectedCategoryFilter = selected;
                ApplyCategoryFilter();
            }
        }

        /// <summary>
        /// Offers the three sort constants. Any other value would fall to the name-ascending
        /// default branch in ApplyCategoryFilter.
        /// </summary>
        private void InitializeSortMode()
        {
            if (CmbSortMode == null) return;

            var sortItems = new List<string>
            {
                SortByNameAsc,
                SortByNameDesc,
                SortByCategory
            };

            CmbSortMode.ItemsSource = sortItems;
            CmbSortMode.SelectedItem = SortByNameAsc;
        }

        /// <summary>
        /// Sorting lives inside ApplyCategoryFilter, so a new sort mode runs filter and sort again
        /// together on _allContainers.
        /// </summary>
        private void CmbSortMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = CmbSortMode?.SelectedItem as string;
            if (selected != null)
            {
                _selectedSortMode = selected;
                ApplyCategoryFilter(); // Re-apply both filter and sort
            }
        }

        /// <summary>
        /// Rebuilds the visible list from _allContainers: keep everything or only exact category
        /// matches, then order by the chosen mode, case-insensitively, with null names or
        /// categories treated as empty. The category match uses ==, so it is case-sensitive, while
        /// the sorting ignores case. A new collection is bound on each call.
        /// </summary>
        private void ApplyCategoryFilter()
        {
            // Nothing to filter before a profile's containers have loaded, which is the case while
            // the constructor fills the combo boxes.
            if (_allContainers == null || ContainersList == null) return;

            // Step 1: Filter by category
            var filtered = _selectedCategoryFilter == "All Categories"
                ? _allContainers
                : _allContainers.Where(c => c.Category == _selectedCategoryFilter);

            // Step 2: Sort based on selected mode
            filtered = _selectedSortMode switch
            {
                SortByNameDesc => filtered.OrderByDescending(c => c.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase),
                SortByCategory => filtered
                    .OrderBy(c => c.Category ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(c => c.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase),
                _ => filtered.OrderBy(c => c.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            };

            // Update collection
            _containerCollection = new ObservableCollection<Container>(filtered.ToList());
            // Cards from the previous collection are no longer displayed after this rebinding.
            // That is why the handlers look cards up again by id.
            ContainersList.ItemsSource = _containerCollection;

            // The counts come from the new collection, so they follow the filter.
            UpdateStatusBar();
        }

        /// <summary>
        /// Navigates back only when the control is hosted in a MainWindow. In any other window the
        /// click does nothing.
        /// </summary>
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow main)
                    main.NavigateBack();
        }

        /// <summary>
        /// Passing null opens the editor for a new hangar. It is saved only when the dialog returns
        /// true and produced a hangar. LoadData then selects the first hangar, not the new one.
        /// </summary>
        private void BtnAddHangar_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new HangarEditorDialog(null) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true && dialog.Hangar != null)
            {
                // The store writes the new hangar, and the reload that follows picks it up with
                // the others.
                _store.SaveHangar(dialog.Hangar);
                LoadData();
            }
        }

        /// <summary>
        /// The tagged hangar object, not a dialog result, is what gets saved when the dialog
        /// returns true.
        /// </summary>
        private void BtnEditHangar_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is Hangar hangar)
            {
                var dialog = new HangarEditorDialog(hangar) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() == true)
                {
                    _store.SaveHangar(hangar);
                    LoadData();
                }
            }
        }

        private void BtnDeleteHangar_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation prompt is part of the condition, so it appears only when the sender
            // is a button tagged with a Hangar.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is Hangar hangar &&
                CustomMessageBox.Show(Window.GetWindow(this), $@"Delete hangar '{hangar.Name}' and all its profiles?", "Confirm Delete",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The store removes the hangar, and LoadData rebinds the list and selects whatever
                // hangar is now first.
                _store.DeleteHangar(hangar);
                LoadData();
            }
        }

        /// <summary>
        /// The new profile is linked to the selected hangar before the editor opens. It is added to
        /// that hangar's list and persisted only when the editor returns true. LoadData then
        /// selects the first hangar again.
        /// </summary>
        private void BtnAddProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedHangar == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Please select a hangar first.", "No Hangar Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var profile = new Profile { HangarId = _selectedHangar.Id };
            var dialog = new ProfileEditorDialog(profile, _selectedHangar) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                // Profiles live in the hangar record, so adding to the list and saving the hangar
                // together persist the new profile.
                _selectedHangar.Profiles.Add(profile);
                _store.SaveHangar(_selectedHangar);
                LoadData();
            }
        }

        /// <summary>
        /// Makes the tagged profile the active one in its owning hangar. After confirmation and the
        /// Community copy offer, it disables every container that owns files in that hangar except
        /// those marked ExcludedFromActivation in any profile. It then enables this profile's
        /// non-excluded containers in one batch call and reports the counts plus at most eight
        /// error lines.
        /// </summary>
        private async void BtnActivateProfile_Click(object sender, RoutedEventArgs e)
        {
            // Only a button tagged with a Profile can start activation.
            if (!(sender is System.Windows.Controls.Button btn && btn.Tag is Profile profile))
                return;

            // Find the hangar that owns this profile (may differ from _selectedHangar)
            var ownerHangar = _hangars.FirstOrDefault(h => h.Profiles.Any(p => p.Id == profile.Id));
            // Profiles are found by id across all loaded hangars. Without an owner there is no
            // hangar to load containers from, so activation stops here.
            if (ownerHangar == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Could not find the hangar containing this profile.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Nothing has changed before this prompt, so answering No leaves the hangar as it was.
            var result = CustomMessageBox.Show(Window.GetWindow(this),
                $@"Activate profile '{profile.Name}'?

This will:
1. Disable all currently active mods in this hangar
2. Enable all containers in this profile",
                "Activate Profile",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // Offer newer Community copies before anything gets disabled, since the prompt
            // looks at what is currently deployed.
            try
            {
                // An exception here, from loading containers or from the copy offer, ends
                // activation with an error before anything is disabled.
                var profileContainers = _store.LoadContainers(ownerHangar, profile)
                    .Where(c => !c.ExcludedFromActivation);
                // Runs before the main try, so the activate button is still enabled while the adopt
                // prompt and its progress are shown. Excluded containers are left out, matching the
                // set enabled in step 2.
                await OfferCommunityCopyUpdatesAsync(ownerHangar, profile, profileContainers);
            }
            catch (Exception ex)
            {
                // Shows the same heading as a failure in the deploy phase, so the user sees one
                // kind of activation error.
                CustomMessageBox.Show(Window.GetWindow(this), $@"Failed to activate profile:

{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // The button is off only during the deploy phase, and the finally turns it back on
                // whatever the outcome.
                btn.IsEnabled = false;

                // Uses the provider singleton directly and keys the service by the owner hangar,
                // which may differ from the hangar selected on screen.
                var deployService = ModsHangarServiceProvider.Instance.CreateDeployService(ownerHangar.Id);

                // Step 1: Disable ALL active containers in this hangar (except excluded ones)
                var state = _activeStateStore.Load(ownerHangar.Id);

                // Collect all containers marked ExcludedFromActivation across all profiles
                var protectedContainerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every profile's containers are read from disk to build the protected set. Ids
                // are compared case-insensitively, so the same id found in two profiles is counted
                // once.
                foreach (var p in ownerHangar.Profiles)
                {
                    var allContainers = _store.LoadContainers(ownerHangar, p);
                    foreach (var container in allContainers)
                    {
                        if (container.ExcludedFromActivation)
                        {
                            protectedContainerIds.Add(container.Id);
                        }
                    }
                }

                // Filter out protected containers from the disable list
                var containerIdsToDisable = state.AllOwnerIds()
                    .Where(id => !protectedContainerIds.Contains(id))
                    .ToList();

                // Errors from both the disable and the enable phase collect here. Disable problems
                // never raise failedCount, which counts only enable failures.
                var activationErrors = new List<string>();
                int disabledCount = 0;
                // Disables are grouped by profile because each deploy call takes one profile id.
                // For example, with active owner ids A, B and C where profile P1 holds A and B and
                // P2 holds none, P1 gets one call with [A, B], P2 is skipped, and C is left for
                // the fallback call.
                if (containerIdsToDisable.Count > 0)
                {
                    // A case-insensitive set of the ids still to disable. Once it is empty, the
                    // remaining profiles are no longer loaded.
                    var remainingToDisable = new HashSet<string>(containerIdsToDisable, StringComparer.OrdinalIgnoreCase);

                    foreach (var p in ownerHangar.Profiles)
                    {
                        if (remainingToDisable.Count == 0)
                        {
                            break;
                        }

                        var pContainers = _store.LoadContainers(ownerHangar, p);
                        // The id match against a profile's containers uses ==, so it is
                        // case-sensitive, even though the set itself ignores case.
                        var ownedByThisProfile = remainingToDisable
                            .Where(id => pContainers.Any(c => c.Id == id))
                            .ToList();

                        if (ownedByThisProfile.Count == 0)
                        {
                            continue;
                        }

                        // A null result adds neither a count nor errors. Otherwise its successes
                        // and error lines are added to the totals.
                        var disableByProfile = await deployService.DisableContainersAsync(
                            ownerHangar.Id,
                            p.Id,
                            ownedByThisProfile);

                        if (disableByProfile != null)
                        {
                            disabledCount += disableByProfile.SuccessCount;
                            if (disableByProfile.Errors.Count > 0)
                            {
                                activationErrors.AddRange(disableByProfile.Errors);
                            }
                        }

                        // Ids are removed whether or not their disable succeeded, so a failed one
                        // is not tried again by the fallback.
                        foreach (var ownerId in ownedByThisProfile)
                        {
                            remainingToDisable.Remove(ownerId);
                        }
                    }

                    // Ids that match no profile's containers are sent in one call under the
                    // activating profile's id.
                    if (remainingToDisable.Count > 0)
                    {
                        var fallbackDisable = await deployService.DisableContainersAsync(
                            ownerHangar.Id,
                            profile.Id.ToString(),
                            remainingToDisable.ToList());

                        if (fallbackDisable != null)
                        {
                            disabledCount += fallbackDisable.SuccessCount;
                            if (fallbackDisable.Errors.Count > 0)
                            {
                                activationErrors.AddRange(fallbackDisable.Errors);
                            }
                        }
                    }
                }

                // Step 2: Enable all containers in this profile
                // CRITICAL: Load fresh from disk to ensure we have up-to-date status after DisableAll
                var containers = _store.LoadContainers(ownerHangar, profile);

                // Filter out containers that are excluded from activation
                var containerIdsToEnable = containers
                    .Where(c => !c.ExcludedFromActivation)
                    .Select(c => c.Id)
                    .ToList();

                // Both counts stay zero when nothing is eligible or the batch result is null, and
                // the summary then reports zero enabled.
                int enabledCount = 0;
                int failedCount = 0;
                if (containerIdsToEnable.Count > 0)
                {
                    // The containers are read again after the disable phase, so each container's
                    // exclusion flag and id come from what is on disk now.
                    var enableBatchResult = await deployService.EnableContainersAsync(
                        ownerHangar.Id,
                        profile.Id.ToString(),
                        containerIdsToEnable);

                    if (enableBatchResult != null)
                    {
                        enabledCount = enableBatchResult.SuccessCount;
                        failedCount = enableBatchResult.FailedCount;

                        // Maps ids to names for readable error text. A container with a blank name
                        // maps to its own id, and containers with a blank id are left out.
                        var containerNameById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var c in containers)
                        {
                            if (!string.IsNullOrWhiteSpace(c.Id))
                            {
                                containerNameById[c.Id] = string.IsNullOrWhiteSpace(c.Name) ? c.Id : c.Name;
                            }
                        }

                        // For each error line the known ids are tried in turn. The first id whose
                        // "Container {id}" text appears has every occurrence replaced by the
                        // quoted name, and later ids are not tried. For example, "Container 7f3
                        // failed" for a container named Lights becomes "'Lights' failed".
                        foreach (var rawError in enableBatchResult.Errors)
                        {
                            var renderedError = rawError ?? "";
                            foreach (var item in containerNameById)
                            {
                                if (renderedError.Contains($@"Container {item.Key}"))
                                {
                                    renderedError = renderedError.Replace($@"Container {item.Key}", $@"'{item.Value}'");
                                    break;
                                }
                            }

                            activationErrors.Add(renderedError);
                        }
                    }
                }

                // Select the owner hangar and this profile
                _selectedHangar = ownerHangar;
                // Setting the owner hangar and selecting the profile reloads its containers from
                // disk, so the grid shows the state after activation even if another hangar was on
                // screen.
                SelectProfile(profile);

                var message = $@"Profile '{profile.Name}' activated.

" +
                             $@"Disabled: {disabledCount} containers
" +
                             $@"Enabled: {enabledCount} containers";

                // The Failed line appears only when enables failed. Disable-phase problems show up
                // only among the error lines below.
                if (failedCount > 0)
                {
                    message += $@"
Failed: {failedCount} containers";
                }

                if (activationErrors.Count > 0)
                {
                    // At most eight lines go into the dialog, and the full list goes to the log.
                    // With no enable failures the lines appear under a "Warnings:" heading.
                    var topErrors = activationErrors.Take(8).ToList();
                    message += (failedCount > 0 ? "\n\n" : "\n\nWarnings:\n") + string.Join("\n", topErrors);
                    if (activationErrors.Count > topErrors.Count)
                    {
                        message += $@"
(+{activationErrors.Count - topErrors.Count} more, see the log)";
                    }

                    var activationLog = $@"Activate profile '{profile.Name}': {enabledCount} enabled, {failedCount} failed, {disabledCount} disabled. " + string.Join(" | ", activationErrors);
                    // The log entry is an error when any enable failed and a warning otherwise.
                    if (failedCount > 0)
                    {
                        App.Logger?.LogError("ModsHangar", "MH-ACT-01", activationLog, null);
                    }
                    else
                    {
                        App.Logger?.LogWarning("ModsHangar", "MH-ACT-02", activationLog, null);
                    }
                }

                CustomMessageBox.Show(Window.GetWindow(this),
                    message,
                    failedCount > 0 ? "Profile Activated With Errors" : "Profile Activated",
                    MessageBoxButton.OK,
                    failedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(Window.GetWindow(this), $@"Failed to activate profile:

{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs even after an early exception in the deploy phase, so the button never
                // stays disabled.
                btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Needs some hangar selected, then saves whichever loaded hangar lists the profile by id,
        /// falling back to the selected hangar when none does. LoadData afterwards selects the
        /// first hangar again.
        /// </summary>
        private void BtnEditProfile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is Profile profile && _selectedHangar != null)
            {
                var ownerHangar = _hangars.FirstOrDefault(h => h.Profiles.Any(p => p.Id == profile.Id)) ?? _selectedHangar;
                var dialog = new ProfileEditorDialog(profile, ownerHangar) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() == true)
                {
                    _store.SaveHangar(ownerHangar);
                    LoadData();
                }
            }
        }

        /// <summary>
        /// Finds the owner with the list's Contains on the tagged object, unlike the id lookups in
        /// the other profile handlers. Without an owner the delete is refused.
        /// </summary>
        private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is Profile profile)
            {
                // Find the hangar that has this profile
                var ownerHangar = _hangars.FirstOrDefault(h => h.Profiles.Contains(profile));
                if (ownerHangar == null)
                {
                    CustomMessageBox.Show(Window.GetWindow(this), "Could not find the hangar containing this profile.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var result = CustomMessageBox.Show(Window.GetWindow(this),
                    $@"Delete profile '{profile.Name}' and all its containers?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The store removes the profile's own data first. The hangar record is then
                    // saved without the profile, and the view reloads.
                    _store.DeleteProfile(ownerHangar, profile);
                    ownerHangar.Profiles.Remove(profile);
                    _store.SaveHangar(ownerHangar);
                    LoadData();
                }
            }
        }

        /// <summary>
        /// Copies the selected profile inside its hangar under a new name. The copy has a new id,
        /// the same paths and logging settings, and every container cloned with new container and
        /// item ids, dependencies mapped to the clones and status Disabled. The hangar is saved
        /// with the new profile before any container is written, so an exception midway leaves the
        /// profile with only the containers saved so far.
        /// </summary>
        private void BtnDuplicateProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProfile == null || _selectedHangar == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Please select a profile to duplicate.",
                    "No Profile Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var defaultName = $@"{_selectedProfile.Name} - Copy";
            // The default name is the current name plus " - Copy", and the user may change it.
            var newName = PromptForText("Enter name for the duplicated profile:", "Duplicate Profile", defaultName);

            // A cancelled prompt returns null, and a blank answer is treated the same. Both end
            // the command with no changes.
            if (string.IsNullOrWhiteSpace(newName))
                return;

            try
            {
                // Create new profile as a copy of the selected one
                var newProfile = new Profile
                {
                    Id = Guid.NewGuid().ToString(),
                    HangarId = _selectedProfile.HangarId,
                    Name = newName.Trim(),
                    Paths = new ProfilePaths
                    {
                        Repository = _selectedProfile.Paths.Repository,
                        Target = _selectedProfile.Paths.Target,
                        Backup = _selectedProfile.Paths.Backup
                    },
                    Logging = new LoggingConfig
                    {
                        Enabled = _selectedProfile.Logging.Enabled,
                        Directory = _selectedProfile.Logging.Directory
                    },
                    CreatedUtc = DateTime.UtcNow,
                    ModifiedUtc = DateTime.UtcNow
                };

                // Add new profile to hangar
                _selectedHangar.Profiles.Add(newProfile);
                // The profile exists on disk from this point on, before any of its containers.
                _store.SaveHangar(_selectedHangar);

                // Load all containers from the original profile
                var originalContainers = _store.LoadContainers(_selectedHangar, _selectedProfile);

                // Copy each container to the new profile with new IDs and GUID remapping
                var containerIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var duplicatedContainers = new List<Container>();

                foreach (var originalContainer in originalContainers)
                {
                    // Items are rebuilt field by field, so no item, source or target object is
                    // shared with the original. Tags and DependsOn are new lists, and a null
                    // DependsOn becomes an empty list.
                    var newContainer = new Container
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = originalContainer.Name,
                        Category = originalContainer.Category,
                        Notes = originalContainer.Notes,
                        Priority = originalContainer.Priority,
                        DependsOn = new List<string>(originalContainer.DependsOn ?? new List<string>()),
                        Tags = new List<string>(originalContainer.Tags),
                        Status = ContainerStatus.Disabled, // Duplicated containers start disabled
                        Items = new ObservableCollection<ContainerItem>(originalContainer.Items.Select(item => new ContainerItem
                        {
                            Id = Guid.NewGuid().ToString(), // Always generate new item ID
                            Type = item.Type,
                            Source = new ItemSource
                            {
                                Path = item.Source.Path,
                                IsRelativeToRepository = item.Source.IsRelativeToRepository
                            },
                            Target = new ItemTarget
                            {
                                RelativePath = item.Target.RelativePath
                            },
                            Operation = item.Operation,
                            BackupBeforeDeploy = item.BackupBeforeDeploy,
                            Enabled = item.Enabled,
                            Notes = item.Notes,
                            Title = item.Title,
                            Creator = item.Creator,
                            Version = item.Version
                        }).ToList()),
                        Overrides = new PathOverrides
                        {
                            Repository = originalContainer.Overrides.Repository,
                            Target = originalContainer.Overrides.Target
                        },
                        ExcludedFromActivation = originalContainer.ExcludedFromActivation
                    };

                    // Filled for every container before any remapping, so a dependency on a
                    // container later in the list still resolves.
                    containerIdMap[originalContainer.Id] = newContainer.Id;
                    duplicatedContainers.Add(newContainer);
                }

                // Remap all container dependency IDs
                foreach (var container in duplicatedContainers)
                {
                    // Dependencies on ids outside this profile are dropped. For example, if A
                    // depends on B in the same profile and on X elsewhere, the clone of A ends up
                    // depending only on the clone of B.
                    container.DependsOn = container.DependsOn
                        .Where(oldId => containerIdMap.ContainsKey(oldId))
                        .Select(oldId => containerIdMap[oldId])
                        .ToList();

                    // Save the duplicated container
                    _store.SaveContainer(_selectedHangar, newProfile, container);
                }

                // The count is the number of containers read from the original profile, which is
                // also the number written.
                App.Logger?.LogVerbose("ModsHangar", "MH-2600", $@"Profile '{_selectedProfile.Name}' duplicated as '{newProfile.Name}' with {originalContainers.Count} containers");

                CustomMessageBox.Show(Window.GetWindow(this),
                    $@"Profile '{newProfile.Name}' created successfully with {originalContainers.Count} containers.",
                    "Profile Duplicated",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The reload selects the first hangar, not the new profile.
                LoadData();
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-2601", $@"Failed to duplicate profile: {ex.Message}");

                CustomMessageBox.Show(Window.GetWindow(this),
                    $@"Error duplicating profile: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the entered text as it is, or null when the dialog is not confirmed. Trimming
        /// and blank checks are left to the callers.
        /// </summary>
        private string? PromptForText(string prompt, string title, string defaultText)
        {
            var dialog = new TextPromptDialog
            {
                Owner = Window.GetWindow(this),
                Title = title,
                Prompt = prompt,
                InputText = defaultText
            };

            if (dialog.ShowDialog() != true)
                return null;

            return dialog.InputText;
        }

        /// <summary>
        /// Clones the selected profile into another hangar with the same steps as duplication,
        /// keeping ExcludedFromActivation. Containers are read from the source hangar and saved
        /// under the target hangar and new profile.
        /// </summary>
        private void BtnCopyProfileToHangar_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProfile == null || _selectedHangar == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Please select a profile to copy.",
                    "No Profile Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Get all hangars except the current one
            var availableHangars = _hangars.Where(h => h.Id != _selectedHangar.Id).ToList();

            // If no other hangars exist, show warning
            if (availableHangars.Count == 0)
            {
                // With a single hangar there is no target, so the user is told to create one
                // first.
                CustomMessageBox.Show(Window.GetWindow(this),
                    $@"No other hangars available.

Create another hangar first using the '+ Hangar' button.",
                    "No Target Hangars",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Show hangar selector dialog
            var selectorDialog = new ModsHangarSelectorDialog(_selectedProfile.Name, availableHangars)
            {
                Owner = Window.GetWindow(this)
            };

            // Cancelling the selector, or confirming without a hangar, ends the command.
            if (selectorDialog.ShowDialog() != true || selectorDialog.SelectedHangar == null)
                return;

            var targetHangar = selectorDialog.SelectedHangar;

            // Suggest a name for the copied profile
            var suggestedName = _selectedProfile.Name;
            // Names already in the target are compared case-insensitively. A clash suggests " -
            // Copy", and that suggestion is not checked again.
            var existingNamesInTarget = targetHangar.Profiles.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (existingNamesInTarget.Contains(suggestedName))
            {
                suggestedName = $@"{_selectedProfile.Name} - Copy";
            }

            // Prompt for new profile name
            var newName = PromptForText($@"Enter name for the profile in '{targetHangar.Name}':", "Profile Name", suggestedName);

            if (string.IsNullOrWhiteSpace(newName))
                return;

            try
            {
                // Create new profile as a copy
                var newProfile = new Profile
                {
                    Id = Guid.NewGuid().ToString(),
                    HangarId = targetHangar.Id,
                    Name = newName.Trim(),
                    Paths = new ProfilePaths
                    {
                        Repository = _selectedProfile.Paths.Repository,
                        Target = _selectedProfile.Paths.Target,
                        Backup = _selectedProfile.Paths.Backup
                    },
                    Logging = new LoggingConfig
                    {
                        Enabled = _selectedProfile.Logging.Enabled,
                        Directory = _selectedProfile.Logging.Directory
                    },
                    CreatedUtc = DateTime.UtcNow,
                    ModifiedUtc = DateTime.UtcNow
                };

                // Add new profile to target hangar
                targetHangar.Profiles.Add(newProfile);
                // The target hangar object comes from the selector, which was given a subset of
                // _hangars, so this save updates that same instance.
                _store.SaveHangar(targetHangar);

                // Load all containers from the original profile
                var originalContainers = _store.LoadContainers(_selectedHangar, _selectedProfile);

                // Copy each container to the new profile with new IDs and GUID remapping
                var containerIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var copiedContainers = new List<Container>();

                foreach (var originalContainer in originalContainers)
                {
                    var newContainer = new Container
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = originalContainer.Name,
                        Category = originalContainer.Category,
                        Notes = originalContainer.Notes,
                        Priority = originalContainer.Priority,
                        ExcludedFromActivation = originalContainer.ExcludedFromActivation,
                        DependsOn = new List<string>(originalContainer.DependsOn ?? new List<string>()),
                        Tags = new List<string>(originalContainer.Tags),
                        Status = ContainerStatus.Disabled, // Copied containers start disabled
                        Items = new ObservableCollection<ContainerItem>(originalContainer.Items.Select(item => new ContainerItem
                        {
                            Id = Guid.NewGuid().ToString(), // Always generate new item ID
                            Type = item.Type,
                            Source = new ItemSource
                            {
                                Path = item.Source.Path,
                                IsRelativeToRepository = item.Source.IsRelativeToRepository
                            },
                            Target = new ItemTarget
                            {
                                RelativePath = item.Target.RelativePath
                            },
                            Operation = item.Operation,
                            BackupBeforeDeploy = item.BackupBeforeDeploy,
                            Enabled = item.Enabled,
                            Notes = item.Notes,
                            Title = item.Title,
                            Creator = item.Creator,
                            Version = item.Version
                        }).ToList()),
                        Overrides = new PathOverrides
                        {
                            Repository = originalContainer.Overrides.Repository,
                            Target = originalContainer.Overrides.Target
                        }
                    };

                    // Filled before remapping, as in duplication, so forward references between
                    // containers resolve.
                    containerIdMap[originalContainer.Id] = newContainer.Id;
                    copiedContainers.Add(newContainer);
                }

                // Remap all container dependency IDs
                foreach (var container in copiedContainers)
                {
                    // Dependencies that point outside the copied profile are dropped, so the new
                    // hangar holds no ids from the old one.
                    container.DependsOn = container.DependsOn
                        .Where(oldId => containerIdMap.ContainsKey(oldId))
                        .Select(oldId => containerIdMap[oldId])
                        .ToList();

                    // Save the copied container
                    _store.SaveContainer(targetHangar, newProfile, container);
                }

                App.Logger?.LogVerbose("ModsHangar", "MH-2700", $@"Profile '{_selectedProfile.Name}' copied to hangar '{targetHangar.Name}' as '{newProfile.Name}' with {originalContainers.Count} containers");

                CustomMessageBox.Show(Window.GetWindow(this),
                    $@"Profile '{newProfile.Name}' successfully copied to hangar '{targetHangar.Name}'.

" +
                    $@"{originalContainers.Count} containers copied.

" +
                    "Note: All containers start disabled in the new location.",
                    "Profile Copied",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The reload selects the first hangar, so the view may not show the target hangar
                // afterwards.
                LoadData();
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-2701", $@"Failed to copy profile to hangar: {ex.Message}");

                CustomMessageBox.Show(Window.GetWindow(this),
                    $@"Error copying profile: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Switches _selectedHangar to the profile's owner only when it differs. If no loaded
        /// hangar lists the profile, the current hangar stays and the profile is still selected.
        /// </summary>
        private void ProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is Profile profile)
            {
                // Find the hangar that contains this profile (may be different from _selectedHangar)
                var ownerHangar = _hangars.FirstOrDefault(h => h.Profiles.Any(p => p.Id == profile.Id));

                if (ownerHangar != null)
                {
                    // Only change _selectedHangar if the profile belongs to a different one
                    // This preserves the current DataGrid context
                    if (_selectedHangar?.Id != ownerHangar.Id)
                    {
                        _selectedHangar = ownerHangar;
                    }
                }
                SelectProfile(profile);
            }
        }

        /// <summary>
        /// The editor gets _allContainers, the profile's unfiltered list. The blank container is
        /// saved only when the dialog returns true, and a reload follows.
        /// </summary>
        private void BtnAddContainer_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedHangar == null || _selectedProfile == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Please select a hangar and profile first.", "No Profile Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var container = new Container();
            var dialog = new ContainerEditorView(container, _selectedHangar, _selectedProfile, _allContainers) { Owner = Window.GetWindow(this) };

            if (dialog.ShowDialog() == true)
            {
                _store.SaveContainer(_selectedHangar, _selectedProfile, container);
                LoadContainers();
            }
        }

        /// <summary>
        /// Records whether the container was Enabled or Partial and its file signature before
        /// editing. If it was active and the signature changed after saving, the user is offered to
        /// apply the change at once through the normal enable path, which disables first and then
        /// redeploys the new item list.
        /// </summary>
        private void BtnEditContainer_Click(object sender, RoutedEventArgs e)
        {
            var container = GetContainerFromSender(sender);
            if (container != null && _selectedHangar != null && _selectedProfile != null)
            {
                bool wasEnabled = container.Status == ContainerStatus.Enabled ||
                                  container.Status == ContainerStatus.Partial;
                // The signature is a string value taken before the dialog, so edits made in place
                // to the container's items still count as changes.
                var filesBefore = ItemsSignature(container);

                var dialog = new ContainerEditorView(container, _selectedHangar, _selectedProfile, _allContainers) { Owner = Window.GetWindow(this) };

                if (dialog.ShowDialog() == true)
                {
                    _store.SaveContainer(_selectedHangar, _selectedProfile, container);
                    LoadContainers();

                    // Editing an enabled container only rewrites its saved list. The files on
                    // disk still match the OLD list until you run enable again, which straight
                    // lies to the user since the card says Enabled.
                    if (wasEnabled && filesBefore != ItemsSignature(container) &&
                        CustomMessageBox.Show(Window.GetWindow(this),
                            $@"'{container.Name}' is enabled. Apply your changes now?

Unchecked addons are removed from the sim folder and checked ones are added.",
                            "Apply Changes",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // The reload replaced the card objects, so the edited container is looked
                        // up by id in the new collection. A throwaway button carrying it in Tag
                        // drives the enable handler.
                        var freshContainer = _containerCollection?.FirstOrDefault(c => c.Id == container.Id) ?? container;
                        BtnEnableContainer_Click(new System.Windows.Controls.Button { Tag = freshContainer }, e);
                    }
                }
            }
        }

        /// <summary>
        /// Nothing goes to the system clipboard. The container is kept in _copiedContainer for
        /// paste within this view only.
        /// </summary>
        private void BtnCopyContainer_Click(object sender, RoutedEventArgs e)
        {
            var container = GetContainerFromSender(sender);
            if (container == null)
            {
                return;
            }

            // Store a copy of the container for pasting
            _copiedContainer = container;

            CustomMessageBox.Show(Window.GetWindow(this),
                $@"Container '{container.Name}' copied.

You can now paste it into any profile.",
                "Container Copied",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            App.Logger?.LogVerbose("ModsHangar", "MH-COPY-01", $@"Container '{container.Name}' copied to clipboard");
        }

        /// <summary>
        /// Builds a new Disabled container in the selected profile from the copied one, with new
        /// container and item ids. DependsOn is not set on the new container.
        /// </summary>
        private void BtnPasteContainer_Click(object sender, RoutedEventArgs e)
        {
            if (_copiedContainer == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "No container has been copied yet.", "Nothing to Paste", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_selectedHangar == null || _selectedProfile == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Please select a hangar and profile first.", "No Profile Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Create a deep copy of the copied container
            var newContainer = new Container
            {
                Id = Guid.NewGuid().ToString(),
                Name = _copiedContainer.Name,
                Category = _copiedContainer.Category,
                Tags = new List<string>(_copiedContainer.Tags),
                Priority = _copiedContainer.Priority,
                Notes = _copiedContainer.Notes,
                Status = ContainerStatus.Disabled, // New container starts disabled
        Items = new ObservableCollection<ContainerItem>(_copiedContainer.Items.Select(item => new ContainerItem
        {
            Id = Guid.NewGuid().ToString(), // Always generate new item ID
                    Type = item.Type,
                    Source = new ItemSource
                    {
                        Path = item.Source.Path,
                        IsRelativeToRepository = item.Source.IsRelativeToRepository
                    },
                    Target = new ItemTarget
                    {
                        RelativePath = item.Target.RelativePath
                    },
                    Operation = item.Operation,
                    BackupBeforeDeploy = item.BackupBeforeDeploy,
                    Enabled = item.Enabled,
                    Notes = item.Notes,
                    Title = item.Title,
                    Creator = item.Creator,
                    Version = item.Version
                }).ToList()),
                Overrides = new PathOverrides
                {
                    Repository = _copiedContainer.Overrides.Repository,
                    Target = _copiedContainer.Overrides.Target
                },
                ExcludedFromActivation = _copiedContainer.ExcludedFromActivation
            };

            // Save the new container to the current profile
            _store.SaveContainer(_selectedHangar, _selectedProfile, newContainer);

            // Refresh the container list
            LoadContainers();

            CustomMessageBox.Show(Window.GetWindow(this),
                $@"Container '{newContainer.Name}' pasted successfully with {newContainer.Items.Count} items.",
                "Container Pasted",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            App.Logger?.LogVerbose("ModsHangar", "MH-PASTE-01", $@"Container '{newContainer.Name}' pasted into profile '{_selectedProfile.Name}' with {newContainer.Items.Count} items");
        }

        /// <summary>
        /// Confirms first. An Enabled or Partial container is disabled through the deploy service
        /// before it is removed from the store; if that disable fails or throws, the cards are
        /// reloaded and the delete is refused. A container in any other status is removed at once.
        /// </summary>
        private async void BtnDeleteContainer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var container = GetContainerFromSender(sender);
                if (container == null)
                {
                    App.Logger?.LogWarning("ModsHangar", "MH-9001", "Delete button: Could not get container from sender");
                    CustomMessageBox.Show(Window.GetWindow(this),
                        "Could not identify the container to delete. Please select it and try again.",
                        "Delete Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (_selectedHangar == null || _selectedProfile == null)
                {
                    App.Logger?.LogWarning("ModsHangar", "MH-9002", "Delete button: No hangar or profile selected");
                    CustomMessageBox.Show(Window.GetWindow(this),
                        "Please select a hangar and profile first.",
                        "Delete Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var result = CustomMessageBox.Show(Window.GetWindow(this),
                    $@"Delete container '{container.Name}'?

This action cannot be undone.",
                "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Log the request
                    App.Logger?.LogVerbose("ModsHangar", "MH-9003", $@"Deleting container: {container.Name} from {_selectedHangar.Name}/{_selectedProfile.Name}");

                    // Disable before delete. Deleting an enabled container without this takes its
                    // files away while the state file still lists it as owner, which orphans every
                    // one of those files. Only disable when something is actually active.
                    if (container.Status == ContainerStatus.Enabled ||
                        container.Status == ContainerStatus.Partial)
                    {
                        bool disabled;
                        try
                        {
                            // No progress reporter or token is passed, so this disable shows no
                            // progress dialog and cannot be cancelled.
                            var deployService = _services.CreateDeployService(_selectedHangar.Id);
                            var disableResult = await deployService.DisableContainerAsync(
                                _selectedHangar.Id, _selectedProfile.Id, container.Id);
                            disabled = disableResult.Success;
                        }
                        catch (Exception ex)
                        {
                            disabled = false;
                            App.Logger?.LogWarning("ModsHangar", "MH-9004",
                                $@"Failed to disable container before delete: {ex.Message}");
                        }

                        if (!disabled)
                        {
                            // Reloads so the card shows whatever state the failed disable left
                            // behind.
                            LoadContainers();
                            CustomMessageBox.Show(Window.GetWindow(this),
                                $@"Container '{container.Name}' could not be disabled cleanly, so it was not deleted.

This prevents leaving deployed files behind. Resolve the issue and try again.",
                                "Delete Skipped",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // Delete from store
                    _store.DeleteContainer(_selectedHangar, _selectedProfile, container);

                    // Refresh the display
                    LoadContainers();

                    CustomMessageBox.Show(Window.GetWindow(this),
                        $@"Container '{container.Name}' deleted successfully.",
                        "Delete Complete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Log the error
                App.Logger?.LogError("ModsHangar", "MH-E9001", $@"Error deleting container: {ex.Message}", ex);

                CustomMessageBox.Show(Window.GetWindow(this),
                    $@"Failed to delete container:

{ex.Message}",
                    "Delete Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Enables one container in this order: dependency prompt and enabling the missing
        /// dependencies, the Community copy offer, validation where errors block and warnings ask,
        /// conflict analysis with an optional choice, then a disable if already active, and the
        /// enable with progress. An early return leaves this container as it was, but dependencies
        /// enabled earlier stay enabled.
        /// </summary>
        private async void BtnEnableContainer_Click(object sender, RoutedEventArgs e)
        {
            var container = GetContainerFromSender(sender);
            if (container == null || _selectedHangar == null || _selectedProfile == null) return;

            // Check for dependencies FIRST, before anything else
            // Use _allContainers to avoid filtering issues. A card is missing from the
            // filtered list when the container's own category isn't a dropdown option.
            if (_allContainers != null)
            {
                // The resolver's result is listed for the user and then enabled in the order it
                // was returned.
                var deps = ContainerDependencyResolver.GetExtraDependencies(container, _allContainers, true);
                if (deps.Count > 0)
                {
                    var depsList = string.Join("\n", deps.Select(d => $"• {d.Name}"));
                    var result = CustomMessageBox.Show(Window.GetWindow(this),
                        $@"'{container.Name}' depends on the following container(s), which will be enabled first:

{depsList}

Proceed?",
                        "Enable Dependencies",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result != MessageBoxResult.Yes)
                        return;

                    // A failed or cancelled chain stops here. EnableDependencyChainAsync has
                    // already shown any error message.
                    if (!await EnableDependencyChainAsync(deps))
                        return;
                }
            }

            // Community copy updates live outside the mods folder, so ticking "update" / "add" there is the only way they ever land. Fresh adopt so the user chooses per folder.
            await OfferCommunityCopyUpdatesAsync(_selectedHangar, _selectedProfile, new[] { container });

            // Container validation
            var adapter = _services.GetAdapterForHangar(_selectedHangar);
            // Validation uses the hangar's adapter. Only issues with Error or Warning severity are
            // acted on.
            var validationIssues = _services.ValidatorService.ValidateContainer(
                container, _selectedProfile, adapter);

            var errors = validationIssues.Where(i => i.Severity == IssueSeverity.Error).ToList();
            if (errors.Any())
            {
                var errorText = string.Join("\n", errors.Select(i => $@"• {i.Message}"));
                // This uses the standard WPF message box rather than CustomMessageBox, as the
                // other validation messages below do.
                System.Windows.MessageBox.Show(Window.GetWindow(this), $@"Cannot enable container due to errors:

{errorText}",
                    "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var warnings = validationIssues.Where(i => i.Severity == IssueSeverity.Warning).ToList();
            if (warnings.Any())
            {
                var warningText = string.Join("\n", warnings.Select(i => $@"• {i.Message}"));
                var proceed = System.Windows.MessageBox.Show(Window.GetWindow(this),
                    $@"Warnings detected:

{warningText}

Continue anyway?",
                    "Validation Warnings", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (proceed != MessageBoxResult.Yes)
                    return;
            }

            // THEN analyze conflicts (SKIP dependency checking since we already did it)
            var conflictService = new ConflictDetectionService(
                _services.ActiveStateStore,
                _services.FilePlanService,
                _store);

            var analysis = conflictService.AnalyzeContainer(
                _selectedHangar.Id,
                _selectedProfile.Id,
                container.Id,
                adapter);

            // SkipConflicts is used when the analysis finds no conflicts. Closing the dialog
            // without confirming cancels the enable.
            ConflictResolution resolution = ConflictResolution.SkipConflicts;

            // Show conflict dialog if conflicts exist
            if (analysis.HasConflicts)
            {
                var dialog = new ConflictDialog(analysis)
                {
                    Owner = Window.GetWindow(this)
                };

                if (dialog.ShowDialog() != true)
                    return;

                resolution = dialog.SelectedResolution;
            }

            // The dialog is modeless and is closed on each path below: after the deploy calls or
            // in either catch block.
            var progressDialog = new DeployProgressDialog { Owner = Window.GetWindow(this) };
            progressDialog.Show();

            _deployCts = new CancellationTokenSource();
            // Progress<T> created here raises its callback through the UI thread's synchronization
            // context, so the dialog can be updated directly from it.
            var progress = new Progress<DeployProgress>(p =>
            {
                progressDialog.UpdateProgress(p.Current, p.Total, p.CurrentItem, p.Status);
            });

            try
            {
                var deployService = _services.CreateDeployService(_selectedHangar.Id);

                // An already active container is taken down first, so enabling deploys its current item list
                if (container.Status == ContainerStatus.Enabled ||
                    container.Status == ContainerStatus.Partial)
                {
                    await deployService.DisableContainerAsync(
                        _selectedHangar.Id,
                        _selectedProfile.Id,
                        container.Id,
                        progress,
                        _deployCts.Token);
                }

                var result = await deployService.EnableContainerAsync(
                    _selectedHangar.Id,
                    _selectedProfile.Id,
                    container.Id,
                    resolution,
                    progress,
                    _deployCts.Token);

                // Closed before the result branch, so success and failure messages appear without
                // the progress window.
                progressDialog.Close();

                if (result.Success)
                {
                    HcLog.Trace("ModsHangarView", $@"=== ENABLE SUCCESS for container {container.Id} ===");

                    // Read status from store (written by deploy service)
                    var savedStatus = _store.FindContainerById(
                        _selectedHangar.Id, _selectedProfile.Id, container.Id)?.Status
                        ?? ContainerStatus.Enabled;

                    // Set status on the displayed collection item
                    if (_containerCollection != null)
                    {
                        // A card hidden by the filter is not changed here. The next reload
                        // computes its status again from file ownership.
                        var existing = _containerCollection.FirstOrDefault(c => c.Id == container.Id);
                        if (existing != null)
                        {
                            HcLog.Trace("ModsHangarView", $@"Setting status to {savedStatus} on existing container object");
                            existing.Status = savedStatus;
                        }
                    }
                    UpdateStatusBar();

                    // Lets queued dispatcher work up to render priority run, plus a 100 ms pause,
                    // before the modal message box opens.
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    await Task.Delay(100);

                    // Skipping everything is not a success, it enables nothing. Telling the user
                    // "Container enabled successfully! Files copied: 0" is the exact failure mode
                    // this dialog used to hide behind a shared message.
                    var message = savedStatus == ContainerStatus.Disabled
                        ? $@"Nothing from this container was deployed.

" +
                          $@"Items skipped: {result.ItemsSkipped}
" +
                          "Every file in it is owned by another enabled container, so it was skipped and the container stays disabled. " +
                          "Enable it again and choose Overwrite to put its files on top."
                        : $@"Container enabled successfully!

" +
                          $@"Items processed: {result.ItemsProcessed}
" +
                          $@"Items skipped: {result.ItemsSkipped}
" +
                          $@"Warnings: {result.Warnings}
" +
                          $@"Errors: {result.Errors}";

                    // The service's message is added only when warnings were counted, and the icon
                    // then switches to a warning.
                    if (result.Warnings > 0 && !string.IsNullOrWhiteSpace(result.Message))
                    {
                        message += $@"

{result.Message}";
                    }

                    CustomMessageBox.Show(Window.GetWindow(this),
                        message,
                        savedStatus == ContainerStatus.Disabled ? "Nothing Deployed" : "Success",
                        MessageBoxButton.OK,
                        (result.Warnings > 0 || savedStatus == ContainerStatus.Disabled)
                            ? MessageBoxImage.Warning
                            : MessageBoxImage.Information);
                }
                else
                {
                    // On failure the card takes whatever status the store holds, if the container
                    // is still found there.
                    RefreshCardStatusFromStore(container.Id);
                    CustomMessageBox.Show(Window.GetWindow(this), $@"Container enable failed: {result.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (OperationCanceledException)
            {
                progressDialog.Close();
                CustomMessageBox.Show(Window.GetWindow(this), "Operation cancelled.", "Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                progressDialog.Close();
                CustomMessageBox.Show(Window.GetWindow(this), $@"Error enabling container: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                App.Logger?.LogError("ModsHangar", "MH-1002", $@"Failed to enable container '{container.Name}': {ex.Message}");
            }
            finally
            {
                // Every exit clears the shared token source, so the next operation starts with a
                // new one.
                _deployCts?.Dispose();
                _deployCts = null;
            }
        }

        /// <summary>
        /// Offers to take newer Community copies of the given containers' addons into the repository.
        /// Fresh adopt over the whole affected set, so the user chooses per folder.
        /// </summary>
        private async Task OfferCommunityCopyUpdatesAsync(
            Hangar hangar,
            Profile profile,
            IEnumerable<Container> containers)
        {
            // Collects the Community copies in each container's file plan that
            // CommunityCopyService deems worth offering, de-duplicated case-insensitively by
            // source path, so the first container listing a path is the one named. Only a hangar
            // whose adapter is MsfsAdapter is checked, and any error while checking is logged and
            // ends the offer without a prompt.
            var qualifying = new List<(Container container, CommunityCopy copy)>();
            try
            {
                var adapter = _services.GetAdapterForHangar(hangar);
                if (!(adapter is MsfsAdapter)) return;

                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var container in containers)
                {
                    var plan = _services.FilePlanService.BuildPlan(container, profile, adapter);
                    foreach (var copy in plan.CommunityCopies)
                    {
                        // seen.Add returns false for a path already queued, so two containers
                        // planning the same addon produce one entry.
                        if (CommunityCopyService.IsWorthOffering(copy) && seen.Add(copy.SourceAbsolutePath))
                        {
                            qualifying.Add((container, copy));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("ModsHangar", "MH-2403",
                    $@"Checking for newer Community copies failed: {ex.Message}");
                return;
            }

            // Nothing qualifying means no prompt at all, and the caller carries on.
            if (qualifying.Count == 0) return;

            // Lists at most 15 entries as path, container version and Community version, with
            // "unknown" for blank versions, and adds a count for the rest.
            var message = string.Join("\n",
                qualifying.Take(15).Select(q =>
                    $@"• {q.copy.TargetRelativePath}: {VersionOrUnknown(q.copy.ContainerVersion)} in '{q.container.Name}', {VersionOrUnknown(q.copy.CommunityVersion)} in Community"));
            if (qualifying.Count > 15)
            {
                message += $@"
…and {qualifying.Count - 15} more";
            }

            var choice = CustomMessageBox.Show(Window.GetWindow(this),
                $@"These addons were updated outside Mods Hangar (by their installer or updater), so your Community folder has a newer copy than the container:

{message}

Update the containers with the newer copy? It moves into your repository in place of the old one, and Mods Hangar links it back in like your other addons. The old copy is kept in a 'HangarControl Replaced Addons' folder on the same drive as your repository, so you can delete it once you're happy.

Close the sim first.",
                "Newer Copies Found",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Declining changes nothing. Every caller shown continues its own enable or activation
            // afterwards either way.
            if (choice != MessageBoxResult.Yes) return;

            // progress is AFTER the prompt. It's a topmost modal window and creating it
            // before the MessageBox buried the prompt, so the activate click looked like
            // it did nothing.
            var progressDialog = new DeployProgressDialog { Owner = Window.GetWindow(this) };
            progressDialog.Show();
            var progress = new Progress<DeployProgress>(p =>
            {
                progressDialog.UpdateProgress(p.Current, p.Total, p.CurrentItem, p.Status);
            });

            // null means the adopt threw. A list means each copy got its own success or failure.
            List<CommunityCopyService.AdoptResult>? results;
            try
            {
                // Not cancellable. If the adopt throws, the failure is logged, the finally closes
                // the progress dialog and the user is told before the caller carries on.
                results = await CommunityCopyService.AdoptAsync(
                    qualifying.Select(q => q.copy).ToList(),
                    progress,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("ModsHangar", "MH-2403",
                    $@"Taking newer Community copies failed: {ex.Message}");
                results = null;
            }
            finally
            {
                progressDialog.Close();
            }

            if (results == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "The newer copies could not be taken into the repository. See the log for details.",
                    "Newer Copies",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Example: five results with four successes, one of them left behind, and one failure
            // produce "Updated 4 of 5.", the folders holding the old copies, the left-behind path
            // and the failure with its error, shown with a warning icon.
            var updated = results.Where(r => r.Success).ToList();
            var failed = results.Where(r => !r.Success).ToList();
            var leftBehind = updated.Where(r => r.CommunityCopyLeftBehind).ToList();
            var summary = $@"Updated {updated.Count} of {results.Count}.";

            if (updated.Count > 0)
            {
                // Users need to know where the old bytes went. We deliberately don't delete them.
                var replacedFolders = updated
                    .Select(r => Path.GetDirectoryName(r.OldCopyMovedTo ?? ""))
                    .Where(d => !string.IsNullOrEmpty(d))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                // Folder of each moved old copy, de-duplicated case-insensitively. A result
                // without OldCopyMovedTo adds no folder.
                summary += "\n\nOld copies are in:\n" + string.Join("\n", replacedFolders);
            }

            if (leftBehind.Count > 0)
            {
                summary += "\n\nThese were updated, but their Community copy couldn't be removed (the sim or the updater may still be using it). Delete it from the Community folder yourself, then enable again:\n" + string.Join("\n", leftBehind.Select(r => $"• {r.Copy.TargetRelativePath}"));
            }

            if (failed.Count > 0)
            {
                // Failures are listed with the error the adopt reported for each one.
                summary += "\n\nNot updated, nothing was changed for these:\n" + string.Join("\n", failed.Select(f => $"• {f.Copy.TargetRelativePath}: {f.Error}"));
            }

            CustomMessageBox.Show(Window.GetWindow(this),
                summary,
                "Newer Copies",
                MessageBoxButton.OK,
                (failed.Count > 0 || leftBehind.Count > 0) ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>Enables dependencies in order. Returns false on the first failure.</summary>
        private async Task<bool> EnableDependencyChainAsync(List<Container> deps)
        {
            // Enables each dependency in list order with SkipConflicts and stops at the first
            // failure with a message naming it. Empty input or no selection counts as success.
            // After each success the dependency's card, visible or not, takes the status the store
            // now holds.
            if (deps == null || deps.Count == 0 || _selectedHangar == null || _selectedProfile == null)
                return true;

            var progressDialog = new DeployProgressDialog { Owner = Window.GetWindow(this) };
            progressDialog.Show();

            // The chain uses the shared field like the other operations. EnableContainer assigns
            // it again after this returns.
            _deployCts = new CancellationTokenSource();

            try
            {
                var deployService = _services.CreateDeployService(_selectedHangar.Id);

                int index = 0;
                foreach (var dep in deps)
                {
                    index++;

                    // Checked before each dependency, so a cancellation between dependencies ends
                    // the chain as a failure without a message.
                    if (_deployCts.Token.IsCancellationRequested)
                    {
                        progressDialog.Close();
                        return false;
                    }

                    // The bar counts dependencies rather than files. File-level detail goes into
                    // the item text after the dependency's name.
                    var progress = new Progress<DeployProgress>(p =>
                    {
                        progressDialog.UpdateProgress(index, deps.Count,
                            $@"[{index}/{deps.Count}] {dep.Name}: {p.CurrentItem}",
                            "Enabling dependencies...");
                    });

                    var result = await deployService.EnableContainerAsync(
                        _selectedHangar.Id,
                        _selectedProfile.Id,
                        dep.Id,
                        ConflictResolution.SkipConflicts,
                        progress,
                        _deployCts.Token);

                    if (!result.Success)
                    {
                        progressDialog.Close();
                        CustomMessageBox.Show(Window.GetWindow(this),
                            $@"Dependency '{dep.Name}' could not be enabled:

{result.Message}

The original container was not enabled.",
                            "Dependency Failed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return false;
                    }

                    // Update the displayed card, or the unfiltered entry when the card is
                    // filtered out, with the status the deploy service stored.
                    var cardToUpdate = _containerCollection?.FirstOrDefault(c => c.Id == dep.Id)
                        ?? _allContainers?.FirstOrDefault(c => c.Id == dep.Id);
                    // Looks in the visible collection first and then in the full list, so a
                    // filtered-out dependency still shows its new status once the filter changes.
                    if (cardToUpdate != null)
                    {
                        cardToUpdate.Status = _store
                            .FindContainerById(_selectedHangar.Id, _selectedProfile.Id, dep.Id)
                            ?.Status ?? ContainerStatus.Enabled;
                    }
                }

                progressDialog.Close();
                return true;
            }
            catch (OperationCanceledException)
            {
                progressDialog.Close();
                return false;
            }
            catch (Exception ex)
            {
                progressDialog.Close();
                App.Logger?.LogError("ModsHangar", "MH-DEP-001",
                    $@"Failed to enable dependency chain: {ex.Message}");
                CustomMessageBox.Show(Window.GetWindow(this), $@"Error enabling dependencies: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                _deployCts?.Dispose();
                _deployCts = null;
            }
        }

        /// <summary>
        /// Warns when other containers in the full list that are exactly Enabled name this one in
        /// DependsOn; Partial ones are not counted. It then confirms and disables with progress. On
        /// success the visible card is set Disabled and saved to the store.
        /// </summary>
        private async void BtnDisableContainer_Click(object sender, RoutedEventArgs e)
        {
            var container = GetContainerFromSender(sender);
            if (container == null || _selectedHangar == null || _selectedProfile == null) return;

            // Check for dependent containers
            if (_allContainers != null)
            {
                // DependsOn is matched case-insensitively, and a container never counts as its own
                // dependent.
                var dependents = _allContainers
                    .Where(c => c.Id != container.Id &&
                                c.Status == ContainerStatus.Enabled &&
                                c.DependsOn?.Contains(container.Id, StringComparer.OrdinalIgnoreCase) == true)
                    .ToList();

                if (dependents.Count > 0)
                {
                    var depsList = string.Join("\n", dependents.Select(d => $"• {d.Name}"));
                    var result = CustomMessageBox.Show(Window.GetWindow(this),
                        $@"These enabled container(s) depend on '{container.Name}':

{depsList}

Disabling it may break them. Disable anyway?",
                        "Dependency Warning",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result != MessageBoxResult.Yes) return;
                }
            }

            // Confirm
            var confirm = CustomMessageBox.Show(Window.GetWindow(this),
                $@"Disable container '{container.Name}'?

This will remove deployed files and restore backups.",
                "Confirm Disable",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            var progressDialog = new DeployProgressDialog { Owner = Window.GetWindow(this) };
            progressDialog.Show();

            _deployCts = new CancellationTokenSource();
            var progress = new Progress<DeployProgress>(p =>
            {
                progressDialog.UpdateProgress(p.Current, p.Total, p.CurrentItem, p.Status);
            });

            try
            {
                var deployService = _services.CreateDeployService(_selectedHangar.Id);
                var result = await deployService.DisableContainerAsync(
                    _selectedHangar.Id,
                    _selectedProfile.Id,
                    container.Id,
                    progress,
                    _deployCts.Token);

                // Closed before the branch, as in the enable path, so result messages appear
                // without it.
                progressDialog.Close();

                if (result.Success)
                {
                    HcLog.Trace("ModsHangarView", $@"=== DISABLE SUCCESS for container {container.Id} ===");

                    // Update the status in the displayed collection
                    if (_containerCollection != null)
                    {
                        // A card hidden by the filter is neither updated nor saved here.
                        var existingContainer = _containerCollection.FirstOrDefault(c => c.Id == container.Id);
                        if (existingContainer != null)
                        {
                            HcLog.Trace("ModsHangarView", "Setting status to Disabled on existing container object");
                            existingContainer.Status = ContainerStatus.Disabled;
                            // Save the status change to persist it
                            _store.SaveContainer(_selectedHangar, _selectedProfile, existingContainer);
                        }
                    }
                    UpdateStatusBar();

                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    await Task.Delay(100);

                    System.Windows.MessageBox.Show(Window.GetWindow(this),
                        $@"Container disabled successfully!

" +
                        $@"Items removed: {result.ItemsProcessed}",
                        "Success",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(Window.GetWindow(this),
                        $@"Container disable failed: {result.Message}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, closes the dialog and reports an error.
                progressDialog.Close();
                System.Windows.MessageBox.Show(Window.GetWindow(this),
                    $@"Error disabling container: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                App.Logger?.LogError("ModsHangar", "MH-1003", $@"Failed to disable container '{container.Name}': {ex.Message}");
            }
            finally
            {
                _deployCts?.Dispose();
                _deployCts = null;
            }
        }

        /// <summary>
        /// The one modeless active-mods window, if open. It is set back to null when that window
        /// closes.
        /// </summary>
        private AllModsDialog? _allModsDialog;

        /// <summary>
        /// Activates the existing window while it is still loaded. Otherwise a new modeless window
        /// is created with RefreshAfterModsChange as its callback, so changes made there reload
        /// this grid.
        /// </summary>
        private void BtnShowAllActiveMods_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedHangar == null || _selectedProfile == null) return;

            // Don't open another one if already open
            if (_allModsDialog != null && _allModsDialog.IsLoaded)
            {
                _allModsDialog.Activate();
                return;
            }

            // Non-modal: disabling a mod here used to be impossible because this dialog was
            // modal to the main window, and reparenting a modal window never unblocks it.
            _allModsDialog = new AllModsDialog(
                _selectedHangar,
                _selectedProfile,
                _store,
                _activeStateStore,
                RefreshAfterModsChange)
            {
                Owner = Window.GetWindow(this),
                ShowInTaskbar = true
            };
            _allModsDialog.Closed += (s, args) => _allModsDialog = null;
            _allModsDialog.Show();
        }

        /// <summary>
        /// Reloads containers, then sets statuses again from the active state for the visible
        /// cards, in the same order as SelectProfile.
        /// </summary>
        private void RefreshAfterModsChange()
        {
            LoadContainers();
            LoadActiveState();
        }

        /// <summary>
        /// A fingerprint of a container's file list, so "changed" can be decided by a value
        /// comparison instead of trusting the dialog to have rebound its collections.
        /// </summary>
        private static string ItemsSignature(Container c)
        {
            // Example: items (a1, enabled, path P) and (b2, disabled, no source) give "a1|True|P"
            // and "b2|False|" joined by a newline. Adding, removing, reordering, toggling or
            // repointing an item changes the string, while edits to other item fields do not.
            return string.Join("\n",
                (c.Items ?? Enumerable.Empty<ContainerItem>()).Select(i => $"{i.Id}|{i.Enabled}|{i.Source?.Path}"));
        }

        /// <summary>
        /// Button Tag first, then the grid's selected item. Returns null when neither holds a
        /// Container.
        /// </summary>
        private Container? GetContainerFromSender(object sender)
        {
            // First try to get from button's Tag property (most reliable)
            if (sender is System.Windows.Controls.Button btn && btn.Tag is Container container)
            {
                return container;
            }

            // Fallback: get from selected item in the DataGrid
            if (ContainersList?.SelectedItem is Container selectedContainer)
            {
                return selectedContainer;
            }

            return null;
        }

        private void ContainersList_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private async void BtnEnableSelected_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the grid's current selection, not on any Tag. An empty selection gets a
            // message and no batch.
            var selected = ContainersList.SelectedItems.Cast<Container>().ToList();
            if (!selected.Any())
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this), "Please select one or more containers to enable.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await ProcessBatchOperation(selected, true);
        }

        private async void BtnDisableSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = ContainersList.SelectedItems.Cast<Container>().ToList();
            if (!selected.Any())
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this), "Please select one or more containers to disable.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await ProcessBatchOperation(selected, false);
        }

        /// <summary>
        /// Takes only visible cards whose status is exactly Disabled. Cards in any other status,
        /// and filtered-out containers, are left out.
        /// </summary>
        private async void BtnEnableAll_Click(object sender, RoutedEventArgs e)
        {
            if (_containerCollection == null || !_containerCollection.Any())
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this), "No containers available to enable.", "No Containers", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dependency expansion in ProcessBatchOperation may add hidden containers to this
            // list.
            var toProcess = _containerCollection.Where(c => c.Status == ContainerStatus.Disabled).ToList();
            if (!toProcess.Any())
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this), "All containers are already enabled.", "Nothing to Enable", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await ProcessBatchOperation(toProcess, true);
        }

        /// <summary>
        /// Takes visible Enabled or Partial cards and confirms with their count before disabling
        /// them.
        /// </summary>
        private async void BtnDisableAll_Click(object sender, RoutedEventArgs e)
        {
            if (_containerCollection == null || !_containerCollection.Any())
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this), "No containers available to disable.", "No Containers", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var toProcess = _containerCollection.Where(c =>
                c.Status == ContainerStatus.Enabled || c.Status == ContainerStatus.Partial).ToList();

            if (!toProcess.Any())
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this), "All containers are already disabled.", "Nothing to Disable", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Confirm
            var confirm = CustomMessageBox.Show(Window.GetWindow(this),
                $@"Disable all {toProcess.Count} enabled containers?

" +
                "This will remove all deployed files and restore backups.",
                "Confirm Disable All",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            await ProcessBatchOperation(toProcess, false);
        }

        /// <summary>
        /// Enables or disables a list one container at a time under one progress dialog, counting
        /// successes and failures and collecting errors and enable warnings for a final summary. A
        /// failure on one container is recorded and the loop continues. Only an exception outside
        /// the per-container try ends the batch, and the cards are then reloaded from the store.
        /// </summary>
        private async Task ProcessBatchOperation(List<Container> containers, bool isEnable)
        {
            if (_selectedHangar == null || _selectedProfile == null)
                return;

            // Expand to dependency chain for enables
            if (isEnable && _allContainers != null)
            {
                // Capture the originals before growing the list so we can tell which ones
                // the user actually picked.
                var originalIds = new HashSet<string>(containers.Select(c => c.Id), StringComparer.OrdinalIgnoreCase);

                // The resolver returns the picked containers plus their dependencies in enable
                // order. Dependencies already Enabled are dropped, while picked containers stay
                // even if already enabled. Picking C, which needs B (Enabled) and A (Disabled),
                // leaves A and C in the resolver's order.
                containers = ContainerDependencyResolver.ResolveEnableOrder(containers, _allContainers)
                    .Where(c => originalIds.Contains(c.Id) || c.Status != ContainerStatus.Enabled)
                    .ToList();
            }

            // Newer Community copies only matter for containers that are about to be enabled.
            if (isEnable)
            {
                // The offer covers the expanded list, so dependencies brought in above are offered
                // too. It runs before the batch progress dialog is created.
                await OfferCommunityCopyUpdatesAsync(_selectedHangar, _selectedProfile, containers);
            }

            var progressDialog = new DeployProgressDialog { Owner = Window.GetWindow(this) };
            progressDialog.Show();

            _deployCts = new CancellationTokenSource();
            // Fixed before the loop, so Total in the summary counts every container even if the
            // loop stopped early.
            int totalContainers = containers.Count;
            int currentContainerIndex = 0;
            int successCount = 0;
            int failedCount = 0;
            var errors = new List<string>();
            var warnings = new List<string>();

            try
            {
                var deployService = _services.CreateDeployService(_selectedHangar.Id);
                var adapter = _services.GetAdapterForHangar(_selectedHangar);

                // Capture profile in local variable to satisfy compiler null check
                var currentProfile = _selectedProfile;

                foreach (var container in containers)
                {
                    currentContainerIndex++;

                    if (_deployCts.Token.IsCancellationRequested)
                        break;

                    // Fresh progress reporter per container so each gets its own tooltip status
                    var progress = new Progress<DeployProgress>(p =>
                    {
                        // Blends finished containers with the current one's progress. For
                        // container 3 of 4 at 50 of 200 items this gives (2*100 + 50*100/200) / 4
                        // = (200 + 25) / 4 = 56 with integer division.
                        var overall = ((currentContainerIndex - 1) * 100 + p.Current * 100 / p.Total)
                            / totalContainers;
                        progressDialog.UpdateProgress(
                            currentContainerIndex, totalContainers,
                            $@"[{currentContainerIndex}/{totalContainers}] {container.Name}: {p.CurrentItem}",
                            $@"{(isEnable ? "Enabling" : "Disabling")} containers... {overall}%");
                    });

                    try
                    {
                        DeployResult result;

                        if (isEnable)
                        {
                            // Validate before enabling
                            var validationIssues = _services.ValidatorService.ValidateContainer(container, currentProfile, adapter);
                            var containerErrors = validationIssues.Where(i => i.Severity == IssueSeverity.Error).ToList();

                            // A validation error counts as a failure and skips the deploy.
                            // Validation warnings are not asked about in a batch.
                            if (containerErrors.Any())
                            {
                                failedCount++;
                                errors.Add($@"{container.Name}: Validation failed - {containerErrors.First().Message}");
                                continue;
                            }

                            // Conflicts are resolved at the FILE level inside the deploy service.
                            // ("Enable All" is a superset of what is enabled, so prompting here would fire almost every time.)
                            var conflicts = new ConflictDetectionService(
                                _services.ActiveStateStore,
                                _services.FilePlanService,
                                _store)
                                .AnalyzeContainer(_selectedHangar.Id, currentProfile.Id, container.Id, adapter);

                            // Every batch enable uses SkipConflicts, with no conflict prompt.
                            result = await deployService.EnableContainerAsync(
                                _selectedHangar.Id,
                                currentProfile.Id,
                                container.Id,
                                ConflictResolution.SkipConflicts,
                                progress,
                                _deployCts.Token);
                        }
                        else
                        {
                            result = await deployService.DisableContainerAsync(
                                _selectedHangar.Id,
                                currentProfile.Id,
                                container.Id,
                                progress,
                                _deployCts.Token);
                        }

                        if (result.Success)
                        {
                            successCount++;

                            // Report warnings of a successful enable (for example, files that were skipped)
                            if (isEnable && result.Warnings > 0 && !string.IsNullOrWhiteSpace(result.Message))
                            {
                                warnings.Add($@"{container.Name}: {result.Message}");
                            }

                            // Update status on the displayed item
                            if (_containerCollection != null)
                            {
                                // A hidden card is not updated here. Disable sets Disabled
                                // directly, while enable reads the status the store now holds.
                                var item = _containerCollection.FirstOrDefault(c => c.Id == container.Id);
                                if (item != null)
                                {
                                    // Read status from store on enable (the real status may be
                                    // Partial or Error set by the deploy service)
                                    item.Status = !isEnable ? ContainerStatus.Disabled
                                        : _store.FindContainerById(_selectedHangar.Id, currentProfile.Id, container.Id)
                                            ?.Status ?? ContainerStatus.Enabled;
                                }
                            }
                        }
                        else
                        {
                            failedCount++;
                            errors.Add($@"{container.Name}: {result.Message}");

                            // Sync the displayed card with the status the deploy service stored.
                            RefreshCardStatusFromStore(container.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        errors.Add($@"{container.Name}: {ex.Message}");

                        RefreshCardStatusFromStore(container.Id);

                        App.Logger?.LogError("ModsHangar", "MH-BATCH-001",
                            $@"Batch operation failed for container '{container.Name}': {ex.Message}");
                    }
                }

                progressDialog.Close();

                // Refresh the enabled count
                UpdateStatusBar();

                var resultMessage = $@"Batch operation completed:

" +
                    $@"Successful: {successCount}
" +
                    $@"Failed: {failedCount}
" +
                    $@"Total: {totalContainers}";

                // Only the first five errors and the first five warnings are shown, each followed
                // by a count of the rest.
                if (errors.Any())
                {
                    resultMessage += $@"

Errors:
" + string.Join("\n", errors.Take(5));
                    if (errors.Count > 5)
                        resultMessage += $@"
... and {errors.Count - 5} more";
                }

                if (warnings.Any())
                {
                    resultMessage += $@"

Warnings:
" + string.Join("\n", warnings.Take(5));
                    if (warnings.Count > 5)
                        resultMessage += $@"
... and {warnings.Count - 5} more";
                }

                CustomMessageBox.Show(Window.GetWindow(this),
                    resultMessage,
                    "Batch Operation Complete",
                    MessageBoxButton.OK,
                    failedCount > 0 || warnings.Any() ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                progressDialog.Close();
                CustomMessageBox.Show(Window.GetWindow(this),
                    "Batch operation cancelled.",
                    "Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-BATCH-001",
                    $@"{(isEnable ? "Enable" : "Disable")} Selected stopped: {ex.Message}", ex);
                // Close and reload are each wrapped so that a second exception cannot stop the
                // message below from showing.
                try { progressDialog.Close(); } catch { }

                // The cards still say whatever they said before the batch, which is no longer
                // true. Re-read from the store so the display matches what's on disk.
                try { LoadContainers(); } catch { }

                CustomMessageBox.Show(Window.GetWindow(this),
                    BatchFailureMessage(isEnable ? "enable" : "disable", ex),
                    "Mods Hangar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _deployCts?.Dispose();
                _deployCts = null;
            }
        }

        /// <summary>
        /// Batch failure text. A hangar that could not be read back from disk gets its own
        /// explanation instead of surfacing as a raw exception.
        /// </summary>
        private string BatchFailureMessage(string verb, Exception ex)
        {
            // An InvalidOperationException whose message starts with "Hangar '" gets the read-back
            // explanation. The test is an ordinal prefix match, so any other wording falls through
            // to the generic text with the raw message.
            if (ex is InvalidOperationException && ex.Message.StartsWith(@"Hangar '", StringComparison.Ordinal))
            {
                return $@"HangarControl couldn't {verb} those containers because it couldn't read the hangar " +
                       $@"'{_selectedHangar?.Name}' back from disk just now.

" +
                       "Usually antivirus or a sync tool like OneDrive was holding its files for a moment. " +
                       "Close and reopen Mods Hangar and try again. Nothing was changed.";
            }

            return $@"HangarControl couldn't {verb} those containers.

{ex.Message}";
        }

        private async void BtnDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // Deletes what is selected in the grid, after one confirmation in ProcessBatchDelete.
            var selected = ContainersList.SelectedItems.Cast<Container>().ToList();
            if (!selected.Any())
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Please select one or more containers to delete.",
                    "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await ProcessBatchDelete(selected);
        }

        private async void BtnDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            if (_containerCollection == null || !_containerCollection.Any())
            {
                CustomMessageBox.Show(Window.GetWindow(this), "No containers available to delete.",
                    "No Containers", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Passes the visible collection as a copy, so containers hidden by the filter are
            // kept.
            await ProcessBatchDelete(_containerCollection.ToList());
        }

        /// <summary>
        /// After one confirmation, deletes each container in turn, disabling Enabled or Partial
        /// ones first and skipping the delete when that disable does not succeed. Failures are
        /// counted per container and the loop goes on. The grid is reloaded from the store at the
        /// end.
        /// </summary>
        private async Task ProcessBatchDelete(List<Container> containers)
        {
            if (_selectedHangar == null || _selectedProfile == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Please select a hangar and profile first.",
                    "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Confirm
            var confirm = CustomMessageBox.Show(Window.GetWindow(this),
                $@"Delete {containers.Count} container(s)?

This action cannot be undone.",
                "Confirm Batch Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            var progressDialog = new DeployProgressDialog { Owner = Window.GetWindow(this) };
            progressDialog.Show();

            _deployCts = new CancellationTokenSource();
            int totalContainers = containers.Count;
            int currentContainerIndex = 0;
            int successCount = 0;
            int failedCount = 0;
            var errors = new List<string>();

            try
            {
                var deployService = _services.CreateDeployService(_selectedHangar.Id);

                foreach (var container in containers)
                {
                    // The percentage is set before each container is handled: for the third of
                    // eight it shows 3*100/8 = 37 with integer division.
                    currentContainerIndex++;

                    if (_deployCts.Token.IsCancellationRequested)
                        break;

                    // Show current progress and failed count
                    progressDialog.UpdateProgress(
                        currentContainerIndex, totalContainers,
                        $@"[{currentContainerIndex}/{totalContainers}] {container.Name}",
                        $@"{@"Deleting containers"}... {currentContainerIndex * 100 / totalContainers}%");

                    try
                    {
                        // Disable before delete. Deleting an enabled container without this takes
                        // its files away while the state file still lists it as owner, which
                        // orphans every one of those files. Only disable when something is
                        // actually active.
                        if (container.Status == ContainerStatus.Enabled ||
                            container.Status == ContainerStatus.Partial)
                        {
                            bool disabled;
                            try
                            {
                                // No progress reporter is passed, so the bar moves per container
                                // only. The batch token is passed through.
                                var disableResult = await deployService.DisableContainerAsync(
                                    _selectedHangar.Id, _selectedProfile.Id, container.Id, null, _deployCts.Token);
                                disabled = disableResult.Success;
                            }
                            catch (Exception ex)
                            {
                                disabled = false;
                                App.Logger?.LogWarning("ModsHangar", "MH-9104",
                                    $@"Failed to disable container before delete: {ex.Message}");
                            }

                            if (!disabled)
                            {
                                failedCount++;
                                errors.Add($@"{container.Name}: could not disable cleanly, delete skipped to avoid orphaned files");
                                // Counted as a failure and the container is kept with its record,
                                // so its deployed files still have an owner.
                                continue;
                            }
                        }

                        // Delete from store
                        _store.DeleteContainer(_selectedHangar, _selectedProfile, container);
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        errors.Add($@"{container.Name}: {ex.Message}");

                        App.Logger?.LogError("ModsHangar", "MH-BATCH-DEL-001",
                            $@"Batch delete failed for container '{container.Name}': {ex.Message}");
                    }
                }

                progressDialog.Close();

                // Reload containers to get fresh data from disk
                LoadContainers();
                UpdateStatusBar();

                var resultMessage = $@"Batch delete completed:

" +
                    $@"Deleted: {successCount}
" +
                    $@"Failed: {failedCount}
" +
                    $@"Total: {totalContainers}";

                if (errors.Any())
                {
                    resultMessage += $@"

Errors:
" + string.Join("\n", errors.Take(5));
                    if (errors.Count > 5)
                        resultMessage += $@"
... and {errors.Count - 5} more";
                }

                CustomMessageBox.Show(Window.GetWindow(this),
                    resultMessage,
                    "Batch Delete Complete",
                    MessageBoxButton.OK,
                    failedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                progressDialog.Close();
                LoadContainers();
                CustomMessageBox.Show(Window.GetWindow(this),
                    "Batch delete cancelled.",
                    "Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("ModsHangar", "MH-BATCH-002",
                    $@"Delete Selected stopped: {ex.Message}", ex);
                try { progressDialog.Close(); } catch { }
                try { LoadContainers(); } catch { }
                CustomMessageBox.Show(Window.GetWindow(this),
                    BatchFailureMessage("delete", ex),
                    "Mods Hangar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _deployCts?.Dispose();
                _deployCts = null;
            }
        }

        /// <summary>
        /// Scans the selected profile's repository for addon folders not yet tracked, lets the user
        /// pick from them and creates one disabled container per pick. A repository that overlaps
        /// the deploy folder only triggers a warning here, and the scan still runs if the user
        /// agrees.
        /// </summary>
        private void BtnRefreshProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedHangar == null || _selectedProfile == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Please select a hangar and profile first.", "No Profile Selected",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (RepoOverlapsTarget(_selectedProfile.Paths.Repository, _selectedProfile.Paths.Target))
            {
                if (CustomMessageBox.Show(Window.GetWindow(this),
                    $@"Your repository folder is the same as (or inside) your deploy/Community folder.

Mods stored here are already live, so HangarControl can't deploy them and enabling any container made from them will be blocked to protect your files.

You almost certainly want your repository to be a SEPARATE storage folder, with the Community folder as the deploy target.

Scan anyway?", "Repository Overlaps Deploy Folder",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            var candidates = CollectScanCandidates(_selectedHangar, _selectedProfile,
                out int skippedCount, out int errorCount);

            if (candidates.Count == 0)
            {
                // No candidates but some skipped means everything is already tracked. None of
                // either means nothing was found, which includes an unset or missing repository.
                var msg = skippedCount > 0
                    ? $@"All {skippedCount} addon(s) in the repository are already tracked by existing containers."
                    : $@"No addons found in the repository folder.

Make sure the repository path is set and contains subdirectories with manifest.json files.";
                CustomMessageBox.Show(Window.GetWindow(this), msg, "Scan Complete",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new ScanPreviewDialog(candidates,
                $@"Found {candidates.Count} new addon(s) in '{_selectedProfile.Name}'. Pick which ones to turn into containers (each is created disabled).",
                showProfile: false)
            { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;

            var selected = dialog.SelectedCandidates;
            // Shared across the picks so that each new name is checked against names given earlier
            // in the same run.
            var nameCache = new Dictionary<string, HashSet<string>>();
            foreach (var c in selected)
                CreateContainerFromCandidate(_selectedHangar, _selectedProfile, c, nameCache);

            CustomMessageBox.Show(Window.GetWindow(this),
                $@"Created {selected.Count} container(s) (disabled by default).

Skipped {skippedCount} already tracked.",
                "Scan Complete", MessageBoxButton.OK, MessageBoxImage.Information);

            // Nothing is reloaded when no container was created.
            if (selected.Count > 0)
                LoadContainers();
        }

        /// <summary>
        /// Runs the same scan over every profile of the selected hangar, skipping profiles without
        /// an existing repository folder and those whose repository overlaps their target, then
        /// offers all candidates in one dialog grouped by profile.
        /// </summary>
        private void BtnRefreshHangar_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedHangar == null)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Please select a hangar first.", "No Hangar Selected",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_selectedHangar.Profiles.Count == 0)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "This hangar has no profiles to refresh.", "No Profiles",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = CustomMessageBox.Show(Window.GetWindow(this),
                $@"Scan all {_selectedHangar.Profiles.Count} profile(s) in '{_selectedHangar.Name}'?

" +
                $@"This will scan each profile's repository folder for addons that aren't tracked by any existing container.

" +
                "A new container (disabled by default) will be created for each new addon found.",
                "Scan Hangar for New Addons",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // Warn about any profiles whose repository IS the deploy folder (common misconfiguration)
            var overlapping = _selectedHangar.Profiles
                .Where(p => RepoOverlapsTarget(p.Paths.Repository, p.Paths.Target))
                .Select(p => p.Name)
                .ToList();
            if (overlapping.Count > 0)
            {
                if (CustomMessageBox.Show(Window.GetWindow(this),
                    $@"These profiles have a repository folder that is the same as (or inside) their deploy/Community folder:

" +
                    string.Join("\n", overlapping.Select(n => $@"  • {n}")) +
                    $@"

Mods stored there are already live, so they can't be deployed and will be skipped. You probably want each repository to be a SEPARATE storage folder.

Continue scanning the other profiles?",
                    "Repository Overlaps Deploy Folder",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            // Gather candidates across all profiles — no disk writes yet
            var allCandidates = new List<ScanCandidate>();
            int totalSkipped = 0, totalErrors = 0;
            // Overlapping profiles are skipped without being counted in either profileCount or
            // skippedProfiles.
            int profileCount = 0, skippedProfiles = 0;

            foreach (var profile in _selectedHangar.Profiles)
            {
                var repoPath = profile.Paths.Repository;
                if (string.IsNullOrWhiteSpace(repoPath) || !Directory.Exists(repoPath))
                {
                    skippedProfiles++;
                    continue;
                }

                // Skip profiles whose repository IS the deploy folder — scanning them would find
                // files that are already live in Community.
                if (RepoOverlapsTarget(repoPath, profile.Paths.Target))
                {
                    continue;
                }

                var found = CollectScanCandidates(_selectedHangar, profile, out int skipped, out int errors);
                allCandidates.AddRange(found);
                totalSkipped += skipped;
                totalErrors += errors;
                profileCount++;
            }

            if (allCandidates.Count == 0)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    $@"No new addons found.

Profiles scanned: {profileCount}
Profiles skipped (no repository): {skippedProfiles}
Already tracked: {totalSkipped}",
                    "Hangar Scan Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Let user pick which ones to copy, then create disabled
            var dialog = new ScanPreviewDialog(allCandidates,
                $@"Found {allCandidates.Count} new addon(s) across {profileCount} profile(s). Pick which ones to turn into containers (each is created disabled).",
                showProfile: true)
            { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;

            var selected = dialog.SelectedCandidates;

            // Cache existing names per profile so a batch of same-named addons doesn't re-load the
            // whole container list from disk for every single candidate.
            var nameCache = new Dictionary<string, HashSet<string>>();
            foreach (var c in selected)
            {
                // Each candidate carries the profile it was found in, and its container is created
                // there.
                if (c.TargetProfile != null)
                    CreateContainerFromCandidate(_selectedHangar, c.TargetProfile, c, nameCache);
            }

            CustomMessageBox.Show(Window.GetWindow(this),
                $@"Created {selected.Count} container(s) (disabled).

" +
                $@"Profiles scanned: {profileCount}
" +
                $@"Profiles skipped (no repository): {skippedProfiles}
" +
                $@"Addons already tracked: {totalSkipped}",
                "Hangar Scan Complete", MessageBoxButton.OK,
                totalErrors > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

            if (selected.Count > 0)
            {
                LoadContainers();
            }
        }

        /// <summary>
        /// True when the two full paths are equal or one lies inside the other, ignoring case and
        /// trailing separators. "D:\Mods" and "D:\Mods\Community" overlap, while "D:\Mods" and
        /// "D:\Mods2" do not, because a separator is added before the prefix test. Blank input, or
        /// a path GetFullPath rejects, gives false.
        /// </summary>
        private static bool RepoOverlapsTarget(string repo, string target)
        {
            if (string.IsNullOrWhiteSpace(repo) || string.IsNullOrWhiteSpace(target)) return false;
            try
            {
                var r = Path.GetFullPath(repo).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var t = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(r, t, StringComparison.OrdinalIgnoreCase)) return true;
                // Nested in either direction
                var rs = r + Path.DirectorySeparatorChar;
                var ts = t + Path.DirectorySeparatorChar;
                return r.StartsWith(ts, StringComparison.OrdinalIgnoreCase) ||
                       t.StartsWith(rs, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns a container name that does not collide with existing containers in the
        /// profile (or with names already assigned during this batch run, which is what
        /// nameCache tracks). Tries the plain name first, then appends the subfolder name, then
        /// a numeric suffix.
        /// </summary>
        private string MakeUniqueContainerName(Hangar hangar, Profile profile, ScanCandidate c,
            Dictionary<string, HashSet<string>>? nameCache)
        {
            // The base name is the candidate's name, else the last segment of its subfolder, else
            // "Unnamed". Two addons named Livery in folders a and b become "Livery" and "Livery
            // (b)"; a third named Livery in another folder b becomes "Livery (b) (2)".
            var baseName = string.IsNullOrWhiteSpace(c.Name)
                ? Path.GetFileName(c.SubDir ?? "")
                : c.Name;
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "Unnamed";

            // One disk load per profile per batch, not per candidate
            HashSet<string>? existing = null;
            if (nameCache != null && !string.IsNullOrWhiteSpace(profile.Id))
                nameCache.TryGetValue(profile.Id, out existing);

            // The first request for a profile loads its names from the store and caches the set. A
            // load failure returns the base name without caching or reserving it.
            if (existing == null)
            {
                existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var existingContainer in _store.LoadContainers(hangar, profile))
                    {
                        if (!string.IsNullOrWhiteSpace(existingContainer.Name))
                            existing.Add(existingContainer.Name);
                    }
                }
                catch
                {
                    // If we can't read existing containers, use the plain name
                    return baseName;
                }

                if (nameCache != null && !string.IsNullOrWhiteSpace(profile.Id))
                    nameCache[profile.Id] = existing;
            }

            var candidate = baseName;
            if (existing.Contains(candidate))
            {
                // Fall back to "Name (Subfolder)" for the usual case of same-named packages
                var sub = Path.GetFileName((c.SubDir ?? "").TrimEnd(Path.DirectorySeparatorChar));
                // The subfolder form is skipped when it would only repeat the base name, and the
                // numeric suffix then goes on the base name.
                if (!string.IsNullOrWhiteSpace(sub) &&
                    !string.Equals(sub, baseName, StringComparison.OrdinalIgnoreCase))
                {
                    candidate = $@"{baseName} ({sub})";
                }

                // Last resort: numeric suffix
                if (existing.Contains(candidate))
                {
                    var stem = candidate;
                    // Tries suffixes 2 through 999 on the current candidate and takes the first
                    // free one.
                    for (int suffix = 2; suffix < 1000; suffix++)
                    {
                        var attempt = $@"{stem} ({suffix})";
                        if (!existing.Contains(attempt))
                        {
                            candidate = attempt;
                            break;
                        }
                    }
                }
            }

            // Reserves the chosen name in the cached set, so later candidates in the same batch
            // avoid it.
            existing.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Creates a disabled container for a scan candidate.
        /// nameCache (keyed by profile id, names already assigned in this batch) keeps
        /// MakeUniqueContainerName from reloading the profile's container list for every candidate.
        /// </summary>
        private void CreateContainerFromCandidate(Hangar hangar, Profile profile, ScanCandidate c,
            Dictionary<string, HashSet<string>>? nameCache = null)
        {
            // Creates one Disabled container in category "Other" with a single folder item. The
            // source is stored relative to the repository when the candidate has a relative path,
            // otherwise as the absolute subfolder. Operation is Auto and the target is left as a
            // new ItemTarget.
            var container = new Container
            {
                Id = Guid.NewGuid().ToString(),
                Name = MakeUniqueContainerName(hangar, profile, c, nameCache),
                Category = "Other",
                Status = ContainerStatus.Disabled,
                Items = new ObservableCollection<ContainerItem>
                {
                    new ContainerItem
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = ItemType.Folder,
                        Source = new ItemSource
                        {
                            Path = c.IsRelative ? c.RelativePath : c.SubDir,
                            IsRelativeToRepository = c.IsRelative
                        },
                        Target = new ItemTarget(),
                        Operation = OperationType.Auto,
                        Title = c.Title,
                        Creator = c.Creator,
                        Version = c.Version
                    }
                }
            };

            _store.SaveContainer(hangar, profile, container);
        }

        /// <summary>
        /// Collects scan candidates for a profile. Existing items are resolved through
        /// IsRelativeToRepository, so detection works on absolute paths too.
        /// </summary>
        private List<ScanCandidate> CollectScanCandidates(Hangar hangar, Profile profile, out int skipped, out int errors)
        {
            // Visits every subfolder of the repository that holds a manifest.json. It skips
            // set-aside replaced copies, folders at or under a deploy root, and folders equal to,
            // inside or containing a tracked source path. Each remaining folder becomes a
            // candidate with its manifest metadata. skipped counts folders passed over as deployed
            // or tracked; errors counts failed candidate builds plus one for a failed directory
            // walk.
            var candidates = new List<ScanCandidate>();
            skipped = 0;
            errors = 0;

            var repo = profile.Paths.Repository;
            if (string.IsNullOrWhiteSpace(repo) || !Directory.Exists(repo))
                return candidates;

            // A failure loading containers here is not caught in this method and reaches the
            // caller.
            var containers = _store.LoadContainers(hangar, profile);

            // Collect all known subfolder paths from existing containers to skip later
            var existingSubDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in containers)
            {
                foreach (var item in c.Items)
                {
                    if (item.Source != null && !string.IsNullOrWhiteSpace(item.Source.Path))
                    {
                        string fullPath;
                        // A relative source resolves against the container's repository override
                        // when it has one, so tracked paths are compared as full paths whatever
                        // form they were saved in.
                        if (item.Source.IsRelativeToRepository)
                        {
                            var effectiveRepo = string.IsNullOrWhiteSpace(c.Overrides.Repository) ? repo : c.Overrides.Repository;
                            fullPath = Path.GetFullPath(Path.Combine(effectiveRepo, item.Source.Path));
                        }
                        else
                        {
                            fullPath = Path.GetFullPath(item.Source.Path);
                        }

                        existingSubDirs.Add(fullPath.TrimEnd(Path.DirectorySeparatorChar));
                    }
                }
            }

            // Deploy folders of the profile and of container overrides; addons found there are already live.
            var deployRoots = new List<string>();

            // Blank paths and paths GetFullPath rejects are dropped without error.
            void AddDeployRoot(string? path)
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                try { deployRoots.Add(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)); } catch { }
            }

            AddDeployRoot(profile.Paths.Target);
            foreach (var otherC in containers)
            {
                // Target overrides on containers count as deploy roots too, so addons already
                // placed there are not offered again.
                AddDeployRoot(otherC.Overrides?.Target);
            }

            var adapter = new MsfsAdapter();

            try
            {
                // AllDirectories visits nested folders as well. The containment checks below,
                // together with adding each new candidate to the tracked set, keep nested addon
                // folders from becoming two candidates.
                var subDirs = Directory.GetDirectories(repo, "*", SearchOption.AllDirectories);
                foreach (var subDir in subDirs)
                {
                    if (!File.Exists(Path.Combine(subDir, "manifest.json"))) continue;

                    // Skip copies that were set aside when a newer Community copy was adopted
                    if (HangarControl.Services.ModsHangar.CommunityCopyService.IsInReplacedFolder(subDir))
                        continue;

                    var fullSubDir = Path.GetFullPath(subDir).TrimEnd(Path.DirectorySeparatorChar);

                    // Already deployed there: not a repository addon
                    if (deployRoots.Any(root => string.Equals(fullSubDir, root, StringComparison.OrdinalIgnoreCase) ||
                                                fullSubDir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    {
                        skipped++;
                        continue;
                    }

                    // Skip if already tracked by any known subdir (exact or containing)
                    if (existingSubDirs.Contains(fullSubDir))
                    {
                        skipped++;
                        continue;
                    }

                    // With "R\A" tracked, both "R\A\B" (inside it) and "R" (containing it) are
                    // skipped as tracked.
                    bool isChild = false;
                    foreach (var existing in existingSubDirs)
                    {
                        if (fullSubDir == existing || fullSubDir.StartsWith(existing + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || existing.StartsWith(fullSubDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            isChild = true;
                            break;
                        }
                    }

                    if (isChild)
                    {
                        skipped++;
                        continue;
                    }

                    try
                    {
                        var relativePath = GetRelativePathFromBase(repo, subDir);
                        // isRelative is true only for a non-empty result that is not rooted, so a
                        // null from GetRelativePathFromBase leads to an absolute source path.
                        var isRelative = !string.IsNullOrEmpty(relativePath) && !Path.IsPathRooted(relativePath);

                        // Manifest metadata is read with MsfsAdapter whatever adapter the hangar
                        // uses.
                        var (title, creator, version) = adapter.ReadManifestMetadata(subDir);
                        // The display name falls back to the folder name when the manifest has no
                        // title. Detail joins creator and version, leaving out blanks.
                        candidates.Add(new ScanCandidate
                        {
                            Name = title ?? Path.GetFileName(subDir),
                            PathDisplay = subDir,
                            Detail = string.Join("   ", new[] { creator, version }
                                .Where(s => !string.IsNullOrWhiteSpace(s))),
                            Group = profile.Name,
                            TargetProfile = profile,
                            SubDir = subDir,
                            RelativePath = relativePath,
                            IsRelative = isRelative,
                            Title = title,
                            Creator = creator,
                            Version = version
                        });

                        // Mark as seen so it doesn't appear again in this scan
                        existingSubDirs.Add(fullSubDir);
                    }
                    catch (Exception ex)
                    {
                        errors++;
                        App.Logger?.LogWarning("ModsHangar", "MH-REFRESH-02",
                            $@"Failed to create container for '{subDir}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                errors++;
                App.Logger?.LogError("ModsHangar", "MH-REFRESH-01",
                    $@"Error scanning repository '{repo}': {ex.Message}");
            }

            if (candidates.Count > 0)
                App.Logger?.LogVerbose("ModsHangar", "MH-REFRESH-03",
                    $@"Scan for profile '{profile.Name}': {candidates.Count} candidate(s), {skipped} existing, {errors} errors");

            return candidates;
        }

        /// <summary>
        /// Returns the relative path from basePath to targetPath, or null if not possible.
        /// </summary>
        private string? GetRelativePathFromBase(string basePath, string targetPath)
        {
            try
            {
                // Adds a trailing separator to the base so MakeRelativeUri treats it as a folder,
                // then unescapes the result and converts slashes back. Base "D:\Repo" and target
                // "D:\Repo\Pack A" give "Pack A", with the %20 unescaped. A target outside the
                // base starts with "..", and that, a different scheme or any exception returns
                // null.
                var baseDir = new Uri(basePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                var target = new Uri(targetPath);

                if (baseDir.Scheme != target.Scheme)
                    return null;

                var relative = Uri.UnescapeDataString(baseDir.MakeRelativeUri(target).ToString())
                    .Replace('/', Path.DirectorySeparatorChar);

                // If it starts with "..", it's outside
                if (relative.StartsWith(".."))
                    return null;

                return relative;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the stored status of one container onto its visible card. Nothing happens when
        /// the container is missing from the store, not visible, or an error occurs.
        /// </summary>
        private void RefreshCardStatusFromStore(string containerId)
        {
            try
            {
                if (_selectedHangar == null || _selectedProfile == null || _containerCollection == null)
                    return;

                var storeStatus = _store.FindContainerById(
                    _selectedHangar.Id, _selectedProfile.Id, containerId)?.Status;

                if (storeStatus == null) return;

                var card = _containerCollection.FirstOrDefault(c => c.Id == containerId);
                if (card != null)
                    card.Status = storeStatus.Value;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts Enabled and Partial among the visible cards. With a filter on, three enabled of
        /// five shown and twenty in the profile, the text reads "3 of 5 containers enabled
        /// (filtered from 20 total)".
        /// </summary>
        private void UpdateStatusBar()
        {
            if (_containerCollection == null || TxtStatusBar == null) return;

            var enabled = _containerCollection.Count(c =>
                c.Status == ContainerStatus.Enabled || c.Status == ContainerStatus.Partial);
            var total = _containerCollection.Count;

            var statusText = $@"{enabled} of {total} containers enabled";

            // The suffix depends only on the category filter, since sorting never changes the
            // count.
            if (_selectedCategoryFilter != "All Categories" && _allContainers != null)
            {
                statusText += $@" (filtered from {_allContainers.Count} total)";
            }

            TxtStatusBar.Text = statusText;
        }

        /// <summary>
        /// A null, empty or whitespace version prints as "unknown", as in the Community copy
        /// prompt.
        /// </summary>
        internal static string VersionOrUnknown(string? version)
        {
            if (!string.IsNullOrWhiteSpace(version))
            {
                return version;
            }

            return "unknown";
        }
    }
}
