/*
 * Shows the WinWing configuration window for one profile. On load it puts an FCU binding view into
 * DeviceContent and starts WinWingRuntime for the profile if it is not running. Buttons, Ctrl+D
 * and Ctrl+B open a device selector and a binding dialog. Choosing a device stores its path as the
 * profile's EFIS device and restarts the runtime, and a binding picked in WinWingBindingDialog is
 * passed to the FCU view's ApplyBinding.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Services.WinWing;

namespace HangarControl.Views.WinWing
{
    public partial class WinWingConfigView : Window
    {
        /// <summary>
        /// Profile whose bindings and runtime this window drives; Guid.Empty when the parameterless
        /// constructor is used.
        /// </summary>
        private readonly Guid _profileId;

        public WinWingConfigView() : this(Guid.Empty)
        {
        }

        public WinWingConfigView(Guid profileId)
        {
            InitializeComponent();
            _profileId = profileId;
            PreviewKeyDown += OnPreviewKeyDown;
            Loaded += OnLoaded;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try
                {
                    DragMove();
                }
                catch
                {
                }
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shared by both brightness sliders. The cast truncates, so 49.9 shows as "49%", and a
        /// missing value text block is skipped.
        /// </summary>
        private void Brightness_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!(sender is Slider slider))
            {
                return;
            }

            if (slider.Name == "DisplayBrightnessSlider" && FindName("DisplayBrightnessValue") is TextBlock displayValue)
            {
                displayValue.Text = $"{(int)slider.Value}%";
            }

            if (slider.Name == "ButtonBrightnessSlider" && FindName("ButtonBrightnessValue") is TextBlock buttonValue)
            {
                buttonValue.Text = $"{(int)slider.Value}%";
            }
        }

        /// <summary>
        /// Modifiers must be exactly Control, so Ctrl+Shift+D does not open the selector.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.D)
            {
                OpenDeviceSelector();
                e.Handled = true;
            }

            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.B)
            {
                OpenBindingDialog();
                e.Handled = true;
            }
        }

        private void OpenDeviceSelector()
        {
            var dialog = new WinWingDeviceSelectorDialog { Owner = this };
            if (dialog.ShowDialog() != true || dialog.SelectedItem == null)
            {
                return;
            }

            object selected = dialog.SelectedItem;
            // The selected item's type is not fixed here, so Id is read by reflection. An item
            // with no Id property, or a blank one, ends the selection.
            string id = selected.GetType().GetProperty("Id")?.GetValue(selected)?.ToString();
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            // Takes the third ':'-separated segment when there are at least three, so "a:b:c:d"
            // gives "c", while "a:b" keeps the whole id.
            string[] parts = id.Split(':', StringSplitOptions.None);
            string devicePath = parts.Length >= 3 ? parts[2] : id;

            if (MessageBox.Show(this, "Assign the selected WinWing device as EFIS panels?", "Assign EFIS",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var store = new WinWingBindingsStore();
                store.SetEfisDevicePath(_profileId, devicePath);
                var runtime = WinWingRuntime.Instance;
                // Stopping and then starting makes the runtime start again for this profile after
                // the new EFIS path is stored.
                runtime.Stop();
                runtime.StartForProfile(_profileId);
            }
        }

        private void OpenBindingDialog()
        {
            // No TargetKey is set, so the dialog skips its prefill and only a list or tree
            // selection comes back. ApplyBinding is skipped when no FCU view is found.
            var dialog = new WinWingBindingDialog { Owner = this };
            if (dialog.ShowDialog() == true && dialog.SelectedBinding != null)
            {
                GetFcuView()?.ApplyBinding(dialog.SelectedBinding);
            }
        }

        /// <summary>
        /// A Name assigned from code is not registered in the window's name scope, so the view
        /// created in OnLoaded is found by the depth-first visual-tree walk below. The walk stops
        /// at the first match and returns null when there is none.
        /// </summary>
        private WinWingFcuBindingView GetFcuView()
        {
            if (FindName("FcuBindingView") is WinWingFcuBindingView named)
            {
                return named;
            }

            WinWingFcuBindingView found = null;

            void Search(DependencyObject node)
            {
                if (found != null || node == null)
                {
                    return;
                }

                if (node is WinWingFcuBindingView view)
                {
                    found = view;
                    return;
                }

                int count = VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < count; i++)
                {
                    Search(VisualTreeHelper.GetChild(node, i));
                }
            }

            Search(this);
            return found;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (FindName("BtnSelectDevice") is Button selectDeviceButton)
            {
                selectDeviceButton.Click += (_, __) => OpenDeviceSelector();
            }

            if (FindName("BtnEditBinding") is Button editBindingButton)
            {
                editBindingButton.Click += (_, __) => OpenBindingDialog();
            }

            // The FCU view is created only when DeviceContent is empty, so content set in markup
            // is kept.
            if (FindName("DeviceContent") is ContentControl content && content.Content == null)
            {
                content.Content = new WinWingFcuBindingView { Name = "FcuBindingView" };
            }

            // A runtime that is already running is left as it is; otherwise it starts for
            // _profileId.
            if (!WinWingRuntime.Instance.IsRunning)
            {
                WinWingRuntime.Instance.StartForProfile(_profileId);
            }
        }
    }
}
