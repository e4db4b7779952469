/*
 * Turns the stored action-on-close value into localized text for a one-way multi-binding.
 */
using System.Windows.Data;

namespace DraneLix.Services.converters
{
    public sealed class ActionOnCloseValueToTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the first bound value is used. A null or empty array or a blank value gives an
            // empty string.
            if (values == null || values.Length == 0)
                return string.Empty;

            var v = values[0]?.ToString();
            if (string.IsNullOrWhiteSpace(v))
                return string.Empty;

            // The two known English values map to localized strings. Any other value passes
            // through unchanged.
            return v switch
            {
                "Close launcher" => LocalizationManager.GetString("Settings_ActionOnClose_CloseLauncher"),
                "Minimize to tray" => LocalizationManager.GetString("Settings_ActionOnClose_MinimizeToTray"),
                _ => v
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion back is unsupported, so bindings must be one-way.
            throw new NotSupportedException();
        }
    }
}
