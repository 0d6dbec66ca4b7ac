/*
 * Shows a modal replacement for the standard WPF message box and returns the button that closed
 * it. Show builds the window through the private constructor and fills in the message, the icon
 * and the visible buttons from its arguments. It then blocks in ShowDialog. Each button handler
 * stores its MessageBoxResult in Result and closes, and Show returns that value once ShowDialog
 * ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SimMonitor.Dialogs
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Stays None if the window is closed without pressing a button, for example from the title
        /// bar.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        private CustomMessageBox()
        {
            InitializeComponent();
        }

        public static MessageBoxResult Show(Window? owner, string message, string title = "SimMonitor", 
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            CustomMessageBox msgBox = new CustomMessageBox
            {
                Owner = owner?.IsLoaded == true ? owner : null,
                Title = title
            };

            msgBox.MessageText.Text = message;

            // Set icon
            switch (icon)
            {
                // Hand and Stop share Error's enum value, Exclamation shares Warning's and
                // Asterisk shares Information's, so those names land in the matching cases. None
                // falls to default and hides the icon area.
                case MessageBoxImage.Question:
                    msgBox.IconText.Text = "?";
                    msgBox.IconBorder.Background = new SolidColorBrush(Color.FromRgb(30, 144, 255)); // Blue
                    break;
                case MessageBoxImage.Warning:
                    msgBox.IconText.Text = "⚠";
                    msgBox.IconBorder.Background = new SolidColorBrush(Color.FromRgb(255, 165, 0)); // Orange
                    break;
                case MessageBoxImage.Error:
                    msgBox.IconText.Text = "✖";
                    msgBox.IconBorder.Background = new SolidColorBrush(Color.FromRgb(220, 20, 60)); // Red
                    break;
                case MessageBoxImage.Information:
                    msgBox.IconText.Text = "ℹ";
                    msgBox.IconBorder.Background = new SolidColorBrush(Color.FromRgb(192, 64, 0));
                    break;
                default:
                    msgBox.IconBorder.Visibility = Visibility.Collapsed;
                    break;
            }

            // Set buttons
            switch (buttons)
            {
                // Only the buttons for the requested set are switched to Visible; the others keep
                // the visibility given in the markup.
                case MessageBoxButton.OK:
                    msgBox.BtnOk.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    msgBox.BtnOk.Visibility = Visibility.Visible;
                    msgBox.BtnCancel.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                    msgBox.BtnYes.Visibility = Visibility.Visible;
                    msgBox.BtnNo.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    msgBox.BtnYes.Visibility = Visibility.Visible;
                    msgBox.BtnNo.Visibility = Visibility.Visible;
                    msgBox.BtnCancel.Visibility = Visibility.Visible;
                    break;
            }

            // ShowDialog returns only after the box has closed, so Result is final when it is read
            // here.
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            Close();
        }

        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            Close();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }
    }
}
