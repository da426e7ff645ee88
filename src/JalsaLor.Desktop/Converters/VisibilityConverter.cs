/*
 * Turns true or non-empty text into Visible and anything else, including false, null, empty text
 * and other types, into Collapsed. The parameter "Invert" swaps the two. Conversion back is not
 * supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JalsaLor.Desktop.Converters;

/// <summary>True, or a non-empty text, shows the element; ConverterParameter "Invert" turns that round.</summary>
public sealed class VisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var shown = value is true || value is string { Length: > 0 };
        // Works as an exclusive or: empty text with "Invert" gives false != true, so the element
        // is Visible.
        return shown != (parameter as string == "Invert") ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
