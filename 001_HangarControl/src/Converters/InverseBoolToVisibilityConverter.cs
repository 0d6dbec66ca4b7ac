/*
 * WPF value converter for bindings that show an element only while a flag is false; for bool
 * input, Convert and ConvertBack undo each other.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace HangarControl.Converters;

/// <summary>
/// Converts boolean value to Visibility (inverse).
/// True → Collapsed
/// False → Visible
/// </summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            return b ? Visibility.Collapsed : Visibility.Visible;
        }
        // Non-bool input, including null, hides the element.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility v)
        {
            // Hidden and Collapsed both map back to true.
            return v != Visibility.Visible;
        }
        return false;
    }
}
