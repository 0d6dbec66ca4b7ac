/*
 * Shows the given containers sorted by name, preselects the first if there is one, and exposes the
 * user's pick through SelectedContainer. OK closes with a true result and Cancel with false,
 * leaving the property null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Views.ModsHangar
{
    public partial class ContainerSelectorDialog : Window
    {
        public Container? SelectedContainer { get; private set; }

        public ContainerSelectorDialog(List<Container> containers)
        {
            InitializeComponent();

            var orderedContainers = containers.OrderBy(c => c.Name).ToList();
            ContainersList.ItemsSource = orderedContainers;
            if (orderedContainers.Any())
            {
                ContainersList.SelectedIndex = 0;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // With no selected item the cast gives null, so a caller can get a true result
            // together with a null container.
            SelectedContainer = ContainersList.SelectedItem as Container;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
