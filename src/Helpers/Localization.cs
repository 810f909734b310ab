using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ObdeDex.Helpers
{
    /// <summary>
    /// Тексты программы на языке пользователя. Языковые файлы встроены в сборку (папка Languages)
    /// </summary>
    public static class Localization
    {
        private const string DefaultLanguage = "en-US";
        private const string ResourcePrefix = "ObdeDex.Languages.";
        private const string ResourceExtension = ".xml";

        private static Dictionary<string, string> _items = new Dictionary<string, string>();

        /// <summary>
        /// Событие смены языка
        /// </summary>
        public static event EventHandler LanguageChanged;

        /// <summary>
        /// Загрузить языковые файлы и выбрать язык интерфейса Windows, а если его нет - английский
        /// </summary>
        public static void InitLanguages()
        {
            var assembly = typeof(Localization).Assembly;
            var languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var resourceName in assembly.GetManifestResourceNames()
                         .Where(n => n.StartsWith(ResourcePrefix) && n.EndsWith(ResourceExtension)))
            {
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    var language = resourceName.Substring(ResourcePrefix.Length,
                        resourceName.Length - ResourcePrefix.Length - ResourceExtension.Length);
                    languages[language] = XElement.Load(stream).Elements()
                        .ToDictionary(e => e.Name.LocalName, e => e.Value);
                }
            }

            if (!languages.TryGetValue(CultureInfo.CurrentUICulture.Name, out var items))
                languages.TryGetValue(DefaultLanguage, out items);
            _items = items ?? new Dictionary<string, string>();
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Текст по ключу на текущем языке
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <returns>Текст, а если его нет - ключ</returns>
        public static string GetItem(string key) => GetItem(key, key);

        /// <summary>
        /// Текст по ключу на текущем языке
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="defaultValue">Значение, если текста нет</param>
        public static string GetItem(string key, string defaultValue)
        {
            return _items.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}
