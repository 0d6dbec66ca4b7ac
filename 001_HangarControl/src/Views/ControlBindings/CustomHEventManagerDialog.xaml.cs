/*
 * Lets the user maintain a per-aircraft list of custom H:event entries held by CustomHEventStore,
 * keyed by the aircraft title. _events is bound to EventsGrid. Each add, edit, delete or import
 * mutates it, passes the whole list to SaveForAircraft and then reloads it through LoadEvents, so
 * the grid shows what the store hands back. CustomHEventEditDialog returns a new object rather
 * than changing the selected one, which is why edits replace the entry at its index in the list.
 * Export and import use .hchevents files, and an import can either replace the list or merge into
 * it by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using HangarControl.Services.SimConnect;

namespace HangarControl.Views.ControlBindings
{
    public partial class CustomHEventManagerDialog : Window
    {
        /// <summary>
        /// Key for every store call and part of the default export file name; it is never blank
        /// after construction.
        /// </summary>
        private readonly string _aircraftTitle;
        /// <summary>
        /// Replaced on every LoadEvents call and on a replacing import, so no handler should keep
        /// an older reference.
        /// </summary>
        private List<CustomHEventStore.CustomHEvent> _events;

        public CustomHEventManagerDialog(string aircraftTitle)
        {
            InitializeComponent();

            // Null, empty or whitespace titles all map to one fixed label and therefore share one
            // event list.
            _aircraftTitle = string.IsNullOrWhiteSpace(aircraftTitle)
                ? "Unknown Aircraft"
                : aircraftTitle;

            TxtAircraftTitle.Text = _aircraftTitle;
            LoadEvents();
        }

        private void LoadEvents()
        {
            _events = CustomHEventStore.LoadForAircraft(_aircraftTitle);
            // Setting ItemsSource to null first makes the grid rebuild its rows even when the
            // store returns the same list object, because a List sends no change notifications.
            EventsGrid.ItemsSource = null;
            EventsGrid.ItemsSource = _events;
        }

        private void SaveEvents()
        {
            CustomHEventStore.SaveForAircraft(_aircraftTitle, _events);
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new CustomHEventEditDialog(null) { Owner = this };
            // A cancelled dialog or a missing Result leaves the list unchanged.
            if (dlg.ShowDialog() == true && dlg.Result is not null)
            {
                _events.Add(dlg.Result);
                SaveEvents();
                LoadEvents();
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (EventsGrid.SelectedItem is not CustomHEventStore.CustomHEvent selected)
            {
                MessageBox.Show(this,
                    "Please select an event to edit.",
                    "Edit Event", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new CustomHEventEditDialog(selected) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result is not null)
            {
                // The grid is bound to _events, so the selected row is normally found; if it is
                // not, the edit is discarded and nothing is saved.
                var idx = _events.IndexOf(selected);
                if (idx >= 0)
                {
                    _events[idx] = dlg.Result;
                    SaveEvents();
                    LoadEvents();
                }
            }
        }

        /// <summary>
        /// Mirrors BtnEdit_Click, but a double-click with no row selected does nothing instead of
        /// showing a message.
        /// </summary>
        private void EventsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (EventsGrid.SelectedItem is CustomHEventStore.CustomHEvent item)
            {
                var dlg = new CustomHEventEditDialog(item) { Owner = this };
                if (dlg.ShowDialog() == true && dlg.Result is not null)
                {
                    var idx = _events.IndexOf(item);
                    if (idx >= 0)
                    {
                        _events[idx] = dlg.Result;
                        SaveEvents();
                        LoadEvents();
                    }
                }
            }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            if (EventsGrid.SelectedItem is not CustomHEventStore.CustomHEvent item)
            {
                MessageBox.Show(this,
                    "Please select an event to copy.",
                    "Copy Event", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Copies the full name, including its prefix; clipboard exceptions are swallowed, so a
            // failure gives no feedback.
            try { Clipboard.SetText(item.Name); }
            catch { }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (EventsGrid.SelectedItem is not CustomHEventStore.CustomHEvent selected)
            {
                MessageBox.Show(this,
                    "Please select an event to delete.",
                    "Delete Event", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only Yes removes the entry; No keeps the list as it was.
            var result = MessageBox.Show(this,
                $"Delete event '{selected.Name}'?\n\nThis cannot be undone.",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The first entry equal to the selection is removed and the list is saved
                // immediately, so there is no undo.
                _events.Remove(selected);
                SaveEvents();
                LoadEvents();
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // An empty list is refused before any file picker is shown, so ExportToFile always
            // receives at least one event.
            if (_events.Count == 0)
            {
                MessageBox.Show(this,
                    "No events to export.",
                    "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The suggested name is built from the aircraft title, e.g. "Unknown
            // Aircraft_HEvents.hchevents" when no title was given.
            var sfd = new SaveFileDialog
            {
                Title = "Export Custom H:Events",
                Filter = "HangarControl H:Events (*.hchevents)|*.hchevents",
                FileName = $"{_aircraftTitle}_HEvents.hchevents"
            };

            if (sfd.ShowDialog() == true)
            {
                // An exception from ExportToFile is shown with its message; _events is left as it
                // is either way.
                try
                {
                    CustomHEventStore.ExportToFile(_aircraftTitle, _events, sfd.FileName);
                    MessageBox.Show(this,
                        $"Exported {_events.Count} event(s) to:\n{sfd.FileName}",
                        "Export Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        $"Export failed:\n\n{ex.Message}",
                        "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Title = "Import Custom H:Events",
                Filter = "HangarControl H:Events (*.hchevents)|*.hchevents",
                CheckFileExists = true
            };

            if (ofd.ShowDialog() == true)
            {
                // The store returns a success flag, a message and the parsed events; on failure
                // only the message is shown and nothing is saved.
                var (ok, message, events) = CustomHEventStore.ImportFromFile(ofd.FileName);
                if (!ok)
                {
                    MessageBox.Show(this,
                        message,
                        "Import Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Yes replaces the list and No merges into it; the default button and closing the
                // box give Cancel, which returns without saving.
                var result = MessageBox.Show(this,
                    $"{message}\n\nReplace existing events or merge?",
                    "Import Events",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Cancel);

                if (result == MessageBoxResult.Cancel) return;

                // Replace takes the imported list unchanged, including any duplicate names within
                // it.
                if (result == MessageBoxResult.Yes)
                    _events = events;
                else
                {
                    // Merge skips any imported event whose name matches an existing one, ignoring
                    // case; e.g. an existing "H:Panel_Btn" blocks an imported "h:panel_btn".
                    // Because accepted events are added to _events as the loop runs, a name
                    // repeated inside the file is added only once, the first time.
                    foreach (var ev in events)
                        if (!_events.Any(g => g.Name.Equals(ev.Name, StringComparison.OrdinalIgnoreCase)))
                            _events.Add(ev);
                }

                // Save, then reload, so the reported total matches what the store holds.
                SaveEvents();
                LoadEvents();

                MessageBox.Show(this,
                    $"Import complete. Total events: {_events.Count}",
                    "Import Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // All changes were already saved by each action, so closing only ends the modal dialog
            // with a true result.
            DialogResult = true;
        }
    }
}
