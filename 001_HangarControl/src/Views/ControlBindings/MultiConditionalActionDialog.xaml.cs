/*
 * Lets the user build an ordered list of conditional operations in a modal window. The constructor
 * copies any given operations into an observable collection that is bound to the list view. The
 * add, edit, reorder and delete handlers change that collection, and edits go through a
 * ConditionalActionEditDialog child window owned by this one. Each collection change resets the
 * list's ItemsSource so that the row numbers, which IndexText_Loaded sets once per row, are worked
 * out again. OK copies the collection into ResultOperations and returns true, while Cancel returns
 * false and leaves ResultOperations null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Dialog for configuring multiple conditional actions
    /// </summary>
    public partial class MultiConditionalActionDialog : Window
    {
        /// <summary>
        /// Working list shown in the view. The caller's list is copied into it, but its items are
        /// the same instances, so in-place edits reach objects the caller still holds, while adds,
        /// removes and moves do not touch the caller's list.
        /// </summary>
        private readonly ObservableCollection<ConditionalOperationVm> _operations;
        
        /// <summary>
        /// Set only by OK_Click to a snapshot of the working list. It stays null when the dialog is
        /// cancelled or closed another way.
        /// </summary>
        public List<ConditionalOperationVm> ResultOperations { get; private set; }

        public MultiConditionalActionDialog(List<ConditionalOperationVm> existingOperations = null)
        {
            InitializeComponent();
            // A null argument gives an empty list, so the dialog opens with no rows.
            _operations = new ObservableCollection<ConditionalOperationVm>(
                existingOperations ?? new List<ConditionalOperationVm>()
            );
            // The CollectionChanged handler hooked below covers adds, removes and moves alike. The
            // in-place edits made by EditCondition_Click do not raise it.
            OperationsListView.ItemsSource = _operations;
            
            // Update index numbers when collection changes
            _operations.CollectionChanged += (s, e) =>
            {
                // Force refresh by refreshing the ItemsSource
                RefreshIndexNumbers();
            };
        }
        
        /// <summary>
        /// Setting ItemsSource to null and back makes the list view regenerate its row containers.
        /// Each row's index TextBlock then loads again and IndexText_Loaded writes its new
        /// position; without this, numbers would stay as they were when each row first loaded.
        /// </summary>
        private void RefreshIndexNumbers()
        {
            // Force a binding refresh by temporarily detaching and reattaching
            var itemsSource = OperationsListView.ItemsSource;
            OperationsListView.ItemsSource = null;
            OperationsListView.ItemsSource = itemsSource;
        }

        private void AddCondition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passing null opens the editor for a new operation. The result is appended at the
                // end, which raises CollectionChanged and renumbers the rows.
                var dialog = new ConditionalActionEditDialog(null)
                {
                    Owner = this
                };
                
                if (dialog.ShowDialog() == true && dialog.ResultOperation != null)
                {
                    _operations.Add(dialog.ResultOperation);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Failed to add conditional action:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void EditCondition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Row buttons carry their operation in Tag; clicks from anything else are ignored.
                if (sender is Button button && button.Tag is ConditionalOperationVm operation)
                {
                    var dialog = new ConditionalActionEditDialog(operation)
                    {
                        Owner = this
                    };
                    
                    if (dialog.ShowDialog() == true && dialog.ResultOperation != null)
                    {
                        // Check if the operation still exists in the collection
                        var index = _operations.IndexOf(operation);
                        // The edited values are copied into the existing instance rather than
                        // replacing it, so its position in the list and any references to it stay
                        // the same. Only an instance still found in the list is updated.
                        if (index >= 0)
                        {
                            // Update properties to trigger UI refresh
                            var result = dialog.ResultOperation;
                            // Property changes alone do not touch the collection, so no
                            // renumbering happens here. The summary text is refreshed by the
                            // explicit call after these assignments.
                            operation.ConditionType = result.ConditionType;
                            operation.FlagName = result.FlagName;
                            operation.VariableName = result.VariableName;
                            operation.Operator = result.Operator;
                            operation.Value = result.Value;
                            operation.ButtonDeviceId = result.ButtonDeviceId;
                            operation.ButtonIndex = result.ButtonIndex;
                            operation.ButtonState = result.ButtonState;
                            operation.ActionWhenTrue = result.ActionWhenTrue;
                            operation.ActionWhenFalse = result.ActionWhenFalse;

                            // Trigger display summary update
                            operation.RaiseDisplaySummaryChanged();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Failed to edit conditional action:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.Tag is ConditionalOperationVm operation)
                {
                    int index = _operations.IndexOf(operation);
                    // The first row, at index 0, cannot move up. A row at index 2 goes through
                    // Move(2, 1), which swaps it with the row above, and renumbering follows from
                    // CollectionChanged.
                    if (index > 0)
                    {
                        _operations.Move(index, index - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Failed to move condition:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.Tag is ConditionalOperationVm operation)
                {
                    int index = _operations.IndexOf(operation);
                    // The last row stays where it is: with 3 rows, index 2 fails the test against
                    // Count - 1 = 2.
                    if (index < _operations.Count - 1)
                    {
                        _operations.Move(index, index + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Failed to move condition:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void DeleteCondition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.Tag is ConditionalOperationVm operation)
                {
                    // The row is removed only after an explicit Yes; answering No keeps it.
                    var result = MessageBox.Show(this,
                        "Are you sure you want to delete this conditional action?",
                        "Confirm Delete",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    
                    if (result == MessageBoxResult.Yes)
                    {
                        _operations.Remove(operation);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Failed to delete condition:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // ToList takes a copy, so later changes to the working collection do not alter the
            // result.
            ResultOperations = _operations.ToList();
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        
        private void IndexText_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBlock textBlock && textBlock.DataContext is ConditionalOperationVm operation)
            {
                // Get the current index from the collection
                int index = _operations.IndexOf(operation);
                // Positions are shown counting from 1, so the row at index 0 reads "1".
                textBlock.Text = (index + 1).ToString();
            }
        }
    }
}
