/*
 * Asks for a target value and a tolerance range, or for no filter at all. The result is reported
 * through TargetValue, Range and FilterCleared. Apply and Clear both end with a true DialogResult,
 * so the caller checks FilterCleared to tell clearing apart from setting a target.
 */
using System;
using System.Windows;

namespace SimMonitor.Dialogs
{
    public partial class ValueFilterDialog : Window
    {
        /// <summary>
        /// These start as null and 10 whatever the constructor is given; its arguments only
        /// pre-fill the boxes.
        /// </summary>
        public double? TargetValue { get; private set; }
        public double Range { get; private set; } = 10;
        public bool FilterCleared { get; private set; } = false;

        public ValueFilterDialog(double? currentTarget = null, double currentRange = 10)
        {
            InitializeComponent();

            if (currentTarget.HasValue)
            {
                // The values are written and later parsed with the current culture, so a
                // pre-filled number reads back through TryParse.
                TargetValueBox.Text = currentTarget.Value.ToString();
            }

            RangeBox.Text = currentRange.ToString();
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Check if user wants to clear filter (empty input)
            if (string.IsNullOrWhiteSpace(TargetValueBox.Text))
            {
                // Clearing leaves Range at its earlier value.
                FilterCleared = true;
                TargetValue = null;
                DialogResult = true;
                Close();
                return;
            }

            // Try to parse target value
            if (double.TryParse(TargetValueBox.Text, out double targetValue))
            {
                TargetValue = targetValue;

                // Parse range (default to 10 if fails)
                if (!double.TryParse(RangeBox.Text, out double range))
                {
                    // A range that cannot be read falls back to 10, so a target of 50 with range
                    // "abc" yields 50 and 10.
                    range = 10;
                }
                Range = range;

                DialogResult = true;
                Close();
            }
            else
            {
                // A bad target keeps the dialog open with the text in place, so it can be
                // corrected.
                CustomMessageBox.Show(
                    this,
                    "Please enter a valid number or leave blank to clear.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            FilterCleared = true;
            TargetValue = null;
            DialogResult = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
