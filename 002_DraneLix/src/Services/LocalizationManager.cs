using DraneLix.DTO;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace DraneLix.Services
{
    /// <summary>
    /// Swaps the merged localisation dictionary at runtime and sets the thread culture to match.
    /// </summary>
    public static class LocalizationManager
    {
        private const string DictPrefix = "Resources/Localization/Strings.";
        private const string DefaultLanguage = "en-US";

        /// <summary>
        /// Установка и применение языка пользовательского интерфейса
        /// </summary>
        /// <param name="cultureName">Код языка</param>
        public static void SetLanguage(string cultureName)
        {
            var available = Application.Current.Resources["AvailableLanguages"] as LanguageInfo[];

            // An unknown code falls back to the first available language. If the list is null, the
            // comparison with 0 is false and the code is kept unchanged.
            if (available?.Where(x => x.Code == cultureName).Count() == 0)
            {
                cultureName = available.First().Code;
            }

            var ci = new CultureInfo(cultureName);

            var dictUri = new Uri($"{DictPrefix}{ci.Name}.xaml", UriKind.Relative);

            // fallback к en-US, если такой словарь отсутствует
            if (!LocalizationFileExists(dictUri))
            {
                if (available == null || available.Length == 0)
                {
                    throw new InvalidDataException("No languages loaded");
                }

                // The culture comes from the first available language, but the dictionary is
                // always the en-US file, so the two can differ.
                ci = new CultureInfo(available.First().Code);

                dictUri = new Uri($"{DictPrefix}{DefaultLanguage}.xaml", UriKind.Relative);

                if (!LocalizationFileExists(dictUri))
                {
                    // If even the default dictionary is missing, the method returns silently and
                    // leaves the current language in place.
                    return;
                }
            }

            // Создать новый словарь локализации
            var languageDictionary = new ResourceDictionary { Source = dictUri };
            
            // Получить MergedDictionaries приложения
            var appResources = Application.Current.Resources;
            
            // находим предыдущий языковой словарь и удаляем его
            var previousLangDict = appResources.MergedDictionaries
                .FirstOrDefault(d => d.Source != null &&
                      d.Source.OriginalString.StartsWith(DictPrefix, StringComparison.OrdinalIgnoreCase));
            // Only one dictionary with the prefix is removed, so only one language dictionary
            // should ever be merged at a time.
            if (previousLangDict != null)
                appResources.MergedDictionaries.Remove(previousLangDict);
            
            // добавляем новый
            appResources.MergedDictionaries.Add(languageDictionary);

            // указываем культуру
            CultureInfo.CurrentUICulture = ci;
            CultureInfo.CurrentCulture = ci;
        }

        /// <summary>
        /// The string resource <paramref name="key"/> of the application, formatted with
        /// <paramref name="args"/> when any are given. A missing resource gives the key itself, and
        /// a template that does not format gives the template unformatted.
        /// </summary>
        public static string GetString(string key, params object?[] args)
        {
            if (Application.Current?.TryFindResource(key) is not string template)
                return key;

            try
            {
                return args.Length > 0 ? string.Format(template, args) : template;
            }
            catch (FormatException)
            {
                return template;
            }
        }

        /// <summary>
        /// GetResourceStream throws for missing pack resources, so any exception is treated as
        /// "file not found".
        /// </summary>
        private static bool LocalizationFileExists(Uri resourceUri)
        {
            try
            {
                var streamInfo = Application.GetResourceStream(resourceUri);

                return streamInfo != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
