/*
 * Maps a ping value to a style category name.
 */
using System.Windows.Data;

namespace DraneLix.Services.converters;

public sealed class PingToCategoryConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Non-int input is treated as unknown.
        if (value is not int ping)
            return "muted";
        // The -2 arm must precede <= 0, or it would be classed bad. Example: 50 gives good, 150
        // gives warn, 0 or 250 gives bad.
        return ping switch
        {
            -2 => "muted",
            <= 0 => "bad",
            < 100 => "good",
            < 200 => "warn",
            _ => "bad",
        };
    }

    public object ConvertBack(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
