/*
 * Produces the suffix after a player or server count. The converter parameter picks the kind. For
 * a non-Russian interface it returns the localized suffix string as is. For Russian it chooses the
 * grammatical form from the count and adds a leading space. The language is looked up in three
 * places in turn: the settings store, the loaded localization dictionary's file name, then the OS
 * UI culture.
 */
using System.Globalization;
using System.Windows.Data;

namespace DraneLix.Services.converters;

[ValueConversion(typeof(object), typeof(string))]
public sealed class RussianPluralSuffixConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // An unknown or missing parameter falls back to the players key. GetRussianForm also
        // treats it as players, since it checks only for servers.
        var kind = parameter?.ToString()?.Trim().ToLowerInvariant();
        var key = kind switch
        {
            "players" => "MainWindow_TopBar_CurrentOnline_Suffix",
            "servers" => "MainWindow_TopBar_TotalServers_Suffix",
            _ => "MainWindow_TopBar_CurrentOnline_Suffix",
        };

        if (!IsRussianUi())
            return LocalizationManager.GetString(key);

        // An unreadable count becomes 0, which takes the plural form, for example ИГРОКОВ.
        if (!TryGetNumber(value, out var count))
            count = 0;

        var form = GetRussianForm(count, kind ?? "players");
        return " " + form;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static bool IsRussianUi()
    {
        // The saved setting wins. The runtime dictionary is used only when no language is saved.
        var fromSettings = TryGetSettingsLanguageCode();
        if (!string.IsNullOrWhiteSpace(fromSettings))
            return fromSettings.StartsWith("ru", StringComparison.OrdinalIgnoreCase);

        var runtime = TryGetCurrentLanguageCode();
        if (!string.IsNullOrWhiteSpace(runtime))
            return runtime.StartsWith("ru", StringComparison.OrdinalIgnoreCase);

        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            .Equals("ru", StringComparison.OrdinalIgnoreCase);
    }

    private static string? TryGetSettingsLanguageCode()
    {
        try
        {
            // Returns null when the host or store is not available or the lookup throws.
            var store = App.HostApp?.Services?.GetService(typeof(Services.stores.SettingsStore))
                as Services.stores.SettingsStore;
            return store?.Settings?.Language;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetCurrentLanguageCode()
    {
        try
        {
            var app = System.Windows.Application.Current;
            var dictionaries = app?.Resources?.MergedDictionaries;
            if (dictionaries == null)
                return null;

            // The first merged dictionary with the localization prefix decides. Example:
            // "Resources/Localization/Strings.ru.xaml" yields "ru".
            foreach (var dict in dictionaries)
            {
                var source = dict?.Source?.OriginalString;
                if (string.IsNullOrWhiteSpace(source))
                    continue;

                const string prefix = "Resources/Localization/Strings.";
                if (!source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                var code = source[prefix.Length..];
                if (code.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                    code = code[..^5];

                return code;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static bool TryGetNumber(object? value, out long result)
    {
        result = 0;
        if (value is null)
            return false;

        if (value is int i)
        {
            result = i;
            return true;
        }

        if (value is long l)
        {
            result = l;
            return true;
        }

        if (value is double d)
        {
            // Math.Round uses banker's rounding here, so 2.5 becomes 2 and 3.5 becomes 4.
            result = (long)Math.Round(d);
            return true;
        }

        if (value is string s && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            result = parsed;
            return true;
        }

        // Last resort for other convertible values such as decimal or short. Anything that fails
        // conversion returns false.
        try
        {
            result = System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Follows Russian count agreement. Endings of 1 except 11 take the singular (1, 21, 101).
    /// Endings of 2 to 4 except 12 to 14 take the paucal form (2, 23). All others take the genitive
    /// plural (0, 5, 11, 12).
    /// </summary>
    private static string GetRussianForm(long count, string kind)
    {
        var n = Math.Abs(count);
        var mod10 = n % 10;
        var mod100 = n % 100;

        if (mod10 == 1 && mod100 != 11)
            return kind == "servers" ? "СЕРВЕР" : "ИГРОК";
        if (mod10 is >= 2 and <= 4 && !(mod100 is >= 12 and <= 14))
            return kind == "servers" ? "СЕРВЕРА" : "ИГРОКА";
        return kind == "servers" ? "СЕРВЕРОВ" : "ИГРОКОВ";
    }
}
