/*
 * WPF binding converters that turn booleans into Visible or Collapsed, and byte counts into
 * readable sizes. Each class is stateless. The multi-value converters and the byte formatter
 * convert one way only and throw NotSupportedException from ConvertBack.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Linq;

namespace DraneLix.Services;

public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Anything that is not a bool, including null, counts as false and collapses the element.
        var flag = value is bool b && b;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is bool b && !b ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is Visibility v && v != Visibility.Visible;
}

public sealed class AllTrueToVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => values.OfType<bool>().All(b => b) ? Visibility.Visible : Visibility.Collapsed;
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class AllFalseToVisibilityConverter : IMultiValueConverter
{
    /// <summary>
    /// Uses the same filtering as above: only bool entries are checked, and having none at all also
    /// yields Visible.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => values.OfType<bool>().All(b => !b) ? Visibility.Visible : Visibility.Collapsed;
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class BytesToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only a boxed long qualifies; an int or a null shows a dash.
        if (value is not long bytes)
        {
            return "—";
        }

        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var order = 0;

        // Divides by 1024 until the size is under 1024 or the unit is TB; for example, 1536
        // becomes 1.5 KB, and anything beyond TB stays in TB as a large number.
        while (size >= 1024 && order < suffixes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size.ToString("0.##", culture)} {suffixes[order]}";
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
