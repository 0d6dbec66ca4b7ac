/*
 * Handles profile-level actions for the view: running the binding script dialog, setting, removing
 * or creating parent links for inheritance, and copying device-scoped bindings from one profile to
 * another. The inheritance actions edit a Profile held in the _profilesByHanger buckets, then save
 * to the store, re-sort the list and refresh the attached devices. Set and Remove go through
 * SaveInheritanceChange, which also updates a running input runtime. The copy helpers gather
 * device ids and pass them to CopyScopes, which duplicates layer bindings from each source-profile
 * scope to the matching destination-profile scope.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings
{
    public partial class HangersProfilesView
    {
        /// <summary>The WingFlex FCU CUBE and RMP keep their button bindings under these fixed ids.</summary>
        private static readonly Guid[] WingFlexBindingGuids =
        {
            Guid.Parse("57494E47-464C-4558-4355-424500000001"),
            Guid.Parse("57494E47-464C-4558-524D-500000000002"),
        };

        /// <summary>
        /// Does nothing without a selected profile; the attached-device list is refreshed whatever
        /// result the dialog closes with.
        /// </summary>
        private void OpenImportScript()
        {
            if (ProfilesList.SelectedItem is not Profile pr) return;
            new BindingScriptDialog(pr.Id, pr.Name) { Owner = Window.GetWindow(this) }.ShowDialog();
            RefreshAttachedDevicesForCurrentSelection();
        }

        private void SetParentProfile(Profile child)
        {
            var owner = Window.GetWindow(this);
            // A hangar with no bucket has no siblings, so the method returns without any message.
            if (!_profilesByHanger.TryGetValue(child.HangerId, out var siblings)) return;
            // A parent is another profile of the same hangar that does not inherit from this one.
            var choices = siblings
                .Where(p => p.Id != child.Id && ProfileInheritanceService.Instance.ValidateNoCircularReference(child.Id, p.Id))
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (choices.Count == 0)
            {
                CustomMessageBox.Show(owner, "There is no other profile in this hangar to inherit from.",
                    "Set Parent Profile", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Choices are already sorted by name ignoring case, so the alphabetically first
            // candidate is preselected.
            var combo = new ComboBox { ItemsSource = choices, SelectedIndex = 0, Margin = new Thickness(0, 8, 0, 12) };
            var ok = new Button { Content = "OK", Width = 70, IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
            var dlg = new Window
            {
                Title = "Set Parent Profile", Width = 360, SizeToContent = SizeToContent.Height, Owner = owner,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
                Content = new StackPanel
                {
                    Margin = new Thickness(12),
                    Children =
                    {
                        new TextBlock { Text = $"\"{child.Name}\" uses every binding of the parent it does not set itself.", TextWrapping = TextWrapping.Wrap },
                        combo,
                        new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                         Children = { ok, new Button { Content = "Cancel", Width = 70, IsCancel = true } } }
                    }
                }
            };
            // Only OK sets DialogResult; the Cancel button has IsCancel, so Cancel or Esc closes
            // with a non-true result.
            ok.Click += (_, __) => dlg.DialogResult = true;
            // A non-true result or an empty selection leaves the child's parent unchanged and
            // saves nothing.
            if (dlg.ShowDialog() != true || combo.SelectedItem is not Profile parent) return;

            child.ParentProfileId = parent.Id;
            SaveInheritanceChange();
        }

        private void RemoveParentProfile(Profile child)
        {
            // Falls back to the words "its parent" in the message when the service returns no
            // name.
            var parentName = ProfileInheritanceService.Instance.GetParentName(child.Id) ?? "its parent";
            if (CustomMessageBox.Show(Window.GetWindow(this),
                    $"Stop \"{child.Name}\" inheriting from \"{parentName}\"?\n\nIts own bindings stay; the inherited ones are no longer used.",
                    "Remove Parent", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            child.ParentProfileId = null;
            SaveInheritanceChange();
        }

        private void CreateChildProfile(Profile parent)
        {
            var name = Prompt(Window.GetWindow(this), "Name the child profile:", parent.Name + " Child");
            if (string.IsNullOrWhiteSpace(name)) return;
            // Creates the bucket when the parent's hangar has none yet, so the new child always
            // has a list to join.
            if (!_profilesByHanger.TryGetValue(parent.HangerId, out var list))
                _profilesByHanger[parent.HangerId] = list = new ObservableCollection<Profile>();

            // The name is trimmed here; blank or whitespace-only input was rejected above.
            var child = new Profile { Name = name.Trim(), HangerId = parent.HangerId, ParentProfileId = parent.Id };
            list.Add(child);
            SaveToStore();
            RefreshProfilesListSorted();
            // After re-sorting, the child is found by Id in the current ItemsSource and selected;
            // if it is not there, the selection is left as it is.
            if (ProfilesList.ItemsSource is IEnumerable<Profile> items && items.FirstOrDefault(p => p.Id == child.Id) is Profile inserted)
                ProfilesList.SelectedItem = inserted;
            RefreshAttachedDevicesForCurrentSelection();
        }

        /// <summary>Saves a changed parent link, re-sorts the list and lets a running service pick it up.</summary>
        private void SaveInheritanceChange()
        {
            SaveToStore();
            RefreshProfilesListSorted();
            RefreshAttachedDevicesForCurrentSelection();
            if (GlobalInputRuntime.Instance.IsRunning && ProfilesList.SelectedItem is Profile active && active.IsActive)
                GlobalInputRuntime.Instance.SetActiveProfile(active.Id);
        }

        /// <summary>
        /// MIDI controllers keep their button and axis bindings under the hashed input id, one id
        /// per bank; each of those scopes is copied to the duplicate.
        /// </summary>
        private static void CopyMidiButtonAndAxisBindings(Guid srcProfileId, Guid dstProfileId, Services.Midi.MidiDeviceBindingsStore midiDeviceStore)
        {
            // Seeds the id set with each stored device of the source profile whose display name
            // starts with "MIDI", ignoring case; a null name counts as empty and is skipped.
            var ids = new HashSet<Guid>(new DeviceStore().Load(srcProfileId)
                .Where(d => (d.DisplayName ?? "").StartsWith("MIDI", StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Id));
            var counts = midiDeviceStore.Load(srcProfileId).BankCounts;
            // With no bank counts, only the device ids collected above are copied.
            if (counts != null)
            {
                // Keys are "inputId|modeId"; bank 0 is the plain input id, bank n hashes "inputId|bank{n}".
                foreach (var kv in counts)
                {
                    // A key without '|' is used whole as the input id.
                    var input = kv.Key.Split('|')[0];
                    ids.Add(GenerateGuidFromString(input));
                    // Example: key "in7|mc" with value 3 adds the hashes of "in7", "in7|bank1" and
                    // "in7|bank2"; a value of 0 or 1 adds only "in7". The HashSet drops repeats,
                    // such as the same input stored under two modes.
                    for (int bank = 1; bank < kv.Value; bank++)
                        ids.Add(GenerateGuidFromString($"{input}|bank{bank}"));
                }
            }
            CopyScopes(srcProfileId, dstProfileId, ids);
        }

        private static void CopyWingFlexButtonBindings(Guid srcProfileId, Guid dstProfileId)
            => CopyScopes(srcProfileId, dstProfileId, WingFlexBindingGuids);

        private static void CopyScopes(Guid srcProfileId, Guid dstProfileId, IEnumerable<Guid> deviceGuids)
        {
            var copier = new DeviceExportService();
            // Each device id is copied once, from the source profile's scope to the destination
            // profile's scope for that same device id.
            foreach (var g in deviceGuids)
                copier.DuplicateLayerBindings(ScopedIds.ForDevice(srcProfileId, g), ScopedIds.ForDevice(dstProfileId, g));
        }
    }
}
