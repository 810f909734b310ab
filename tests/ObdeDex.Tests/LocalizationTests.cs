/*
 * Checks that Localization picks its texts from the current UI culture, raises LanguageChanged on
 * each InitLanguages, and falls back to a default or to the key itself. It also checks that the
 * embedded English and Russian files hold the same keys.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ObdeDex.Helpers;
using Xunit;

namespace ObdeDex.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// InitLanguages reads the current thread's UI culture, so the culture has to be set first.
        /// </summary>
        private static void InitLanguages(string culture)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            Localization.InitLanguages();
        }

        [Fact]
        public void GivesTheTextOfTheCurrentLanguageAndRaisesLanguageChanged()
        {
            var original = Thread.CurrentThread.CurrentUICulture;
            var raised = 0;
            void OnChanged(object sender, System.EventArgs e) => raised++;
            Localization.LanguageChanged += OnChanged;
            try
            {
                // ru-RU gives the Russian text and de-DE gives the English one. Two InitLanguages
                // calls mean two LanguageChanged events.
                InitLanguages("ru-RU");
                Assert.Equal("Закрыть", Localization.GetItem("b1"));
                InitLanguages("de-DE");
                Assert.Equal("Close", Localization.GetItem("b1"));
                Assert.Equal(2, raised);

                // A missing key returns the given default, and with no default it returns the key
                // itself.
                Assert.Equal("fallback", Localization.GetItem("no-such-key", "fallback"));
                Assert.Equal("no-such-key", Localization.GetItem("no-such-key"));
            }
            finally
            {
                Localization.LanguageChanged -= OnChanged;
                // Restores the culture and reloads, so other tests see the language they started
                // with.
                InitLanguages(original.Name);
            }
        }

        [Fact]
        public void BothLanguageFilesHoldTheSameKeys()
        {
            var assembly = typeof(Localization).Assembly;
            // The language files are embedded resources named ObdeDex.Languages.<culture>.xml.
            XElement Load(string name) => XElement.Load(assembly.GetManifestResourceStream("ObdeDex.Languages." + name + ".xml"));

            // Sorting the element names makes the comparison ignore their order in each file,
            // though a repeated name still counts as a difference.
            var english = Load("en-US").Elements().Select(e => e.Name.LocalName).OrderBy(k => k);
            var russian = Load("ru-RU").Elements().Select(e => e.Name.LocalName).OrderBy(k => k);
            Assert.Equal(english, russian);
        }
    }
}
