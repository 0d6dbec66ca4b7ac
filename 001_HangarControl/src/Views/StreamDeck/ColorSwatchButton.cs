using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HangarControl.Views.StreamDeck
{
    /// <summary>
    /// A button showing a colour and its hex text; a click opens the colour picker.
    /// </summary>
    public sealed class ColorSwatchButton : Button
    {
        /// <summary>Raised with the new hex after the user picks a colour.</summary>
        public Action<string> HexChanged;

        private string _hex = "#FFFFFF";

        public string Hex
        {
            get => _hex;
            set
            {
                _hex = value;
                var swatch = new Border { Width = 14, Height = 14, Margin = new Thickness(0, 0, 6, 0), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
                try { swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
                catch { swatch.Background = Brushes.Transparent; }
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(swatch);
                content.Children.Add(new TextBlock { Text = value, VerticalAlignment = VerticalAlignment.Center });
                Content = content;
            }
        }

        public ColorSwatchButton()
        {
            Hex = _hex;
        }

        protected override void OnClick()
        {
            var dlg = new ColorPickerDialog(Hex, Window.GetWindow(this));
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedHex))
            {
                Hex = dlg.SelectedHex;
                HexChanged?.Invoke(Hex);
            }
            base.OnClick();
        }
    }
}
