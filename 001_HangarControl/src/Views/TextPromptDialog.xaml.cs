/*
 * A modal text-entry window: callers set Prompt, and optionally InputText, before showing it, then
 * read InputText afterwards. Assigning null to either property stores an empty string. Pressing OK
 * trims the text and sets DialogResult to true.
 */
using System;
using System.Windows;

namespace HangarControl.Views
{
    public partial class TextPromptDialog : Window
    {
        public string InputText
        {
            get => InputBox.Text;
            set => InputBox.Text = value ?? string.Empty;
        }

        public string Prompt
        {
            get => PromptText.Text;
            set => PromptText.Text = value ?? string.Empty;
        }

        public TextPromptDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The focus and select-all wait until the content has rendered, so the caller's preset
        /// text is already in the box and typing replaces it.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            InputBox.Focus();
            InputBox.SelectAll();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Trim whitespace before returning - callers don't have to worry about stray spaces
            InputBox.Text = (InputBox.Text ?? string.Empty).Trim();
            DialogResult = true;
        }
    }
}
