/*
 * Shows a no-crosshair marker only for items tagged that way.
 */
using DraneLix.DTO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace DraneLix.Services.converters;
public sealed class NoCrosshairVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only a List<Tag> is recognised. Null or any other collection type collapses the element.
        var tags = value as List<Tag>;
        if (tags is null)
            return Visibility.Collapsed;

        // Visible when at least one tag has the NoCrosshair property.
        return tags.Any(t => t.Property == TagType.NoCrosshair)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
