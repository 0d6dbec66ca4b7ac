/*
 * Handles two user actions on the device view: importing control names from a file, and
 * test-firing one button's binding. The import reads a user-chosen .hcnames file, merges its names
 * into this device, refreshes the named visuals and reports the count. The button test resolves
 * the local or inherited binding and runs only its Short and Release actions, reporting the
 * outcome in StatusText. ClearAllButtonSelections unchecks every toggle button in ButtonsPanel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView : UserControl
    {
        /// <summary>
        /// Reads and parses the chosen file and merges its names into this device. A read or parse
        /// failure is reported to the user and nothing is imported.
        /// </summary>
        private void ImportControlNames()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import Control Names",
                Filter = "HangarControl names (*.hcnames)|*.hcnames",
            };
            var owner = Window.GetWindow(this);
            // The dialog is owned by the hosting window when there is one.
            var result = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
            if (result != true) return;
            HangarControl.Services.InputNameStore.NamesFile? file = null;
            // A null result from Deserialize is turned into an exception so it shares the error
            // path with read failures.
            try { file = HangarControl.Services.InputNameStore.Deserialize(File.ReadAllText(dlg.FileName)) ?? throw new InvalidDataException("It isn't a names file."); }
            catch (Exception ex)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    $"Couldn't read that file: {ex.Message}",
                    "HangarControl", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var imported = HangarControl.Services.InputNameStore.ImportIntoDevice(file, _nameKey, _deviceName, _nameModelKey);
            // A negative count means the file has no names for this device. Zero or more counts as
            // success, and the message is pluralised: 1 gives "control name", 3 gives "control
            // names".
            if (imported < 0)
            {
                CustomMessageBox.Show(Window.GetWindow(this),
                    "That file doesn't contain names for this device.",
                    "HangarControl", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            RefreshAllNamedVisuals();
            StatusText.Text = $"Imported {imported} control name{(imported == 1 ? "" : "s")}.";
        }

        private void ClearAllButtonSelections()
        {
            foreach (var child in ButtonsPanel.Children)
                if (child is ToggleButton tb)
                    tb.IsChecked = false;
        }

        private void TestButtonBinding(int index)
        {
            var listener = _bindingStore.Load(_storeDeviceId, index);
            
            // Inheritance is consulted only when the local store returns null. A stored binding,
            // even one flagged Cleared, is tested as it is.
            var b = listener ?? LoadBindingWithInheritance(index);
            
            // Only Short and Release count here, so long-press, hold, double-tap, sequence and
            // step actions are never run by this test.
            if (b == null || (IsEmptyAction(b.Short) && IsEmptyAction(b.Release)))
            {
                StatusText.Text = $"B{index + 1}: nothing bound to test.";
                return;
            }
            
            try
            {
                // Short runs before Release. An exception from either stops the test and its
                // message is shown in StatusText.
                if (!IsEmptyAction(b.Short))
                {
                    ActionExecutor.Execute(b.Short);
                }
                if (!IsEmptyAction(b.Release))
                {
                    ActionExecutor.Execute(b.Release);
                }
                StatusText.Text = $"Tested B{index + 1}.";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Test failed: {ex.Message}";
            }
        }
    }
}
