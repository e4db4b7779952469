/*
 * Compares a bound value to the converter parameter by ordinal string equality; on the way back,
 * true yields the parameter and anything else leaves the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DraneLix.Views.MainWindow;

public sealed class StringMatchConverter : IValueConverter
{
    public static readonly StringMatchConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null on either side compares as null, so null matches only a null parameter.
        return string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);
    }

    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? parameter?.ToString() : Binding.DoNothing;
    }
}
