/*
 * A modal window that lets the user pick one of three WinWing device entries and reports the
 * choice through SelectedItem and DialogResult. On load it fills the items control named
 * DevicesList with anonymous objects carrying Key, Model, Subtitle and Desc. Accept, reached from
 * OK, Enter or a card click, falls back to a list box or combo box selection when nothing is
 * chosen yet, and closes with true only once something is selected. Cancel and Escape close with
 * false, and the title bar drags the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace HangarControl.Views.WinWing
{
    public partial class WinWingDeviceSelectorDialog : Window
    {
        public object? SelectedItem { get; private set; }

        public WinWingDeviceSelectorDialog()
        {
            InitializeComponent();
            
            Loaded += OnLoaded;
            PreviewKeyDown += OnPreviewKeyDown;
        }

        private void TitleBar_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) 
            { 
                // DragMove throws if the left button is no longer down; the empty catch swallows
                // that.
                try { DragMove(); } catch { } 
            }
        }

        private void BtnClose_Click(object s, RoutedEventArgs e) 
        {
            // DialogResult is left unset here, so ShowDialog returns false.
            Close();
        }

        private void BtnCancel_Click(object s, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnOK_Click(object s, RoutedEventArgs e)
        {
            // While nothing is selected, OK does nothing and the dialog stays open.
            if (SelectedItem != null) 
            { 
                DialogResult = true; 
                Close(); 
            }
        }

        private void OnLoaded(object s, RoutedEventArgs e)
        {
            // Defensive wiring if XAML does not attach handlers
            if (FindName("BtnClose") is Button b) b.Click += (_, __) => { Close(); };
            if (FindName("BtnCancel") is Button c) c.Click += (_, __) => { Cancel(); };
            // These lambdas go through Accept, so OK here also tries the list box and combo box
            // fallback, unlike BtnOK_Click.
            if (FindName("BtnOK") is Button d) d.Click += (_, __) => { Accept(); };

            // Device list
            var devices = new List<object>
            {
                new { Key = "fcu", Model = "FCU-32", Subtitle = "Flight Control Unit", Desc = "Configure FCU bindings & display output" },
                new { Key = "efis_l", Model = "EFIS-32L", Subtitle = "Left EFIS Panel", Desc = "Configure left EFIS bindings" },
                new { Key = "efis_r", Model = "EFIS-32R", Subtitle = "Right EFIS Panel", Desc = "Configure right EFIS bindings" }
            };

            if (FindName("DevicesList") is ItemsControl list)
            {
                list.ItemsSource = devices;
            }
        }

        private void DeviceCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // SelectedItem takes whatever the card's Tag holds; a sender that is not a
                // FrameworkElement leaves it unchanged for Accept's fallback.
                SelectedItem = element.Tag;
            }
            Accept();
        }

        private void OnPreviewKeyDown(object s, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels, so these keys are caught before the focused child sees them,
            // and Handled stops further routing.
            if (e.Key == Key.Escape) { Cancel(); e.Handled = true; }
            if (e.Key == Key.Enter)  { Accept();  e.Handled = true; }
        }

        private void Accept()
        {
            if (SelectedItem is null)
            {
                // The list box is checked first, and the combo box only if that gives null.
                if (FindName("DeviceList") is ListBox lb)
                    SelectedItem = lb.SelectedItem;
                if (SelectedItem is null && FindName("DeviceCombo") is ComboBox cb)
                    SelectedItem = cb.SelectedItem;
            }
            if (SelectedItem is not null)
            {
                DialogResult = true;
                Close();
            }
        }

        private void Cancel()
        {
            DialogResult = false;
            Close();
        }
        
        private void DeviceCard_Click(object s, RoutedEventArgs e)
        {
            // This overload sets DialogResult to true without checking SelectedItem, so ShowDialog
            // can return true while SelectedItem is null.
            DialogResult = true;
            Close();
        }
    }
}
