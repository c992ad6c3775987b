/*
 * Checks that LocalizationProvider builds complete texts for each supported language. For every
 * language, getCurrent switches the thread cultures and builds the texts for a fixed change date.
 * The test then asserts that no property is blank, that the localized date appears in the
 * description, that the steps carry no numbering and that the footer names the undo command. Last,
 * an unsupported language must fall back to English.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

using RalneVan.SecurityPatch.Tls.Resources;
using Xunit;

namespace RalneVan.SecurityPatch.Tls.Tests
{
    public class LocalizationProviderTests
    {
        private static readonly DateTime CHANGE_DATE = new DateTime(2022, 2, 22);

        [Fact]
        public void GetCurrent_BuildsEveryTextForEachSupportedLanguage()
        {
            var languages = LocalizationProvider.GetSupportedLanguages();
            // English must come first; the other languages are compared only after sorting, so
            // their order is free.
            Assert.Equal("en", languages[0]);
            Assert.Equal(new[] { "de", "en", "es", "fr", "it", "ja", "nl", "pt", "ru", "sv", "zh" }, languages.OrderBy(l => l));

            foreach (string language in languages)
            {
                var texts = getCurrent(language);
                // Reflection checks every public property, so a newly added text is covered
                // without changing the test; the cast requires each property to be a string.
                foreach (var property in typeof(LocalizationProvider).GetProperties())
                {
                    Assert.False(string.IsNullOrWhiteSpace((string)property.GetValue(texts)), $"{language}_{property.Name}");
                }
                // Builds the expected date from the format string stored under the language's
                // "_DateFormat" resource and from that language's culture.
                string dateText = CHANGE_DATE.ToString(Texts.ResourceManager.GetString(language + "_DateFormat"), new CultureInfo(language));
                Assert.Contains(dateText, texts.Description1 + texts.Description2);
                // The view numbers the steps, so neither keeps its "1. " or "2. ".
                Assert.Matches(@"^[^\d\s.]", texts.Step1);
                Assert.Matches(@"^[^\d\s.]", texts.Step2);
                Assert.Contains(texts.UndoCommand, texts.Footer);
            }

            // A language without texts gets the English ones, with an English date.
            var fallback = getCurrent("fi");
            var english = getCurrent("en");
            Assert.Equal(english.Title, fallback.Title);
            Assert.Equal(english.Description1, fallback.Description1);
            Assert.Equal(english.Step2, fallback.Step2);
        }

        /// <summary>
        /// Switches both cultures, as MainWindow does for a language.
        /// </summary>
        private static LocalizationProvider getCurrent(string language)
        {
            var thread = Thread.CurrentThread;
            CultureInfo oldUICulture = thread.CurrentUICulture, oldCulture = thread.CurrentCulture;
            try
            {
                thread.CurrentUICulture = thread.CurrentCulture = new CultureInfo(language);
                return LocalizationProvider.GetCurrent(CHANGE_DATE);
            }
            finally
            {
                // Both cultures are restored in finally, so a throwing GetCurrent cannot leave
                // later tests running under a changed culture.
                thread.CurrentUICulture = oldUICulture;
                thread.CurrentCulture = oldCulture;
            }
        }
    }
}
