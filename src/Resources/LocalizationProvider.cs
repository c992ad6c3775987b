/*
 * Builds the UI texts for the thread's current UI language from one resource table whose keys
 * carry a two-letter language prefix. GetCurrent looks up each text, splits the description and
 * install steps into the parts the view shows, and fills in the date and command names.
 * GetSupportedLanguages lists the prefixes found in that table. Instances come only from
 * GetCurrent and are read-only afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

using RalneVan.SecurityPatch.Tls.Properties;

namespace RalneVan.SecurityPatch.Tls.Resources
{
    public class LocalizationProvider
    {
        #region Fields

        private const string DEFAULT_CULTURE_NAME = "en";

        #endregion Fields

        #region Constructors

        public static LocalizationProvider GetCurrent(DateTime oldTlsOffDate)
        {
            var shouldUseDefaultCulture = false;
            string currentLanguageName = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            // The title is fetched without throwing to test whether the language has texts; if it
            // is missing or empty, every later lookup uses the "en" prefix, and a text missing
            // there throws.
            string title_cur = GetResource(nameof(Title), currentLanguageName, throwIfNotFound: false);
            if (string.IsNullOrEmpty(title_cur))
            {
                currentLanguageName = DEFAULT_CULTURE_NAME;
                title_cur = GetResource(nameof(Title), currentLanguageName);
                shouldUseDefaultCulture = true;
            }

            string description = GetResource("Description", currentLanguageName);
            // Japanese and Chinese texts split at the full-width stop, others at a period followed
            // by a space.
            string separator = currentLanguageName == "ja" || currentLanguageName == "zh" ? "。" : ". ";
            string[] splittedDescription = description.Split(new[] { separator }, StringSplitOptions.None);
            // The first three sentences form Description1, ending with the separator minus its
            // space, and the rest form Description2; "A. B. C. D. E" gives "A. B. C." and "D. E".
            string description1 = string.Join(separator, splittedDescription.Take(3)) + separator.TrimEnd();
            string description2 = string.Join(separator, splittedDescription.Skip(3));

            string dateFormat = GetResource("DateFormat", currentLanguageName);
            // On fallback the date is formatted with the "en" culture to match the English text;
            // otherwise the thread's current culture applies.
            string oldTlsOffDateText = shouldUseDefaultCulture ? oldTlsOffDate.ToString(dateFormat, new CultureInfo(DEFAULT_CULTURE_NAME)) : oldTlsOffDate.ToString(dateFormat);

            string installSteps = GetResource("InstallSteps", currentLanguageName);
            string installCommand = GetResource(nameof(InstallCommand), currentLanguageName);
            // The steps text must split into at least three non-empty lines, a heading and two
            // numbered lines whose first three characters, such as "1. ", are cut off below, or
            // the indexing throws.
            string[] steps = string.Format(installSteps, installCommand).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            string footer = GetResource(nameof(Footer), currentLanguageName);
            string undoCommand = GetResource(nameof(UndoCommand), currentLanguageName);

            // Both description halves receive the date as {0}, and the footer receives the undo
            // command text.
            return new LocalizationProvider
            {
                Title = title_cur,
                Header = GetResource(nameof(Header), currentLanguageName),
                Description1 = string.Format(description1, oldTlsOffDateText),
                Description2 = string.Format(description2, oldTlsOffDateText),
                LearnMore = GetResource(nameof(LearnMore), currentLanguageName),
                Steps = steps[0],
                Step1 = steps[1].Remove(0, 3),
                Step2 = steps[2].Remove(0, 3),
                Footer = string.Format(footer, undoCommand),
                InstallCommand = installCommand,
                UndoCommand = undoCommand,
                InstallSuccessully = GetResource(nameof(InstallSuccessully), currentLanguageName),
                InstallDotNet = GetResource(nameof(InstallDotNet), currentLanguageName),
                InstallFailed = GetResource(nameof(InstallFailed), currentLanguageName),
                UndoSuccessully = GetResource(nameof(UndoSuccessully), currentLanguageName),
                UndoFailed = GetResource(nameof(UndoFailed), currentLanguageName),
                ErrorTitle = GetResource(nameof(ErrorTitle), currentLanguageName),
                ErrorMessage = GetResource(nameof(ErrorMessage), currentLanguageName),
            };
        }

        #endregion Constructors

        #region Properties

        public string Title { get; private set; }

        public string Header { get; private set; }

        public string Description1 { get; private set; }

        public string Description2 { get; private set; }

        public string LearnMore { get; private set; }

        public string Steps { get; private set; }

        public string Step1 { get; private set; }

        public string Step2 { get; private set; }

        public string Footer { get; private set; }

        public string InstallCommand { get; private set; }

        public string UndoCommand { get; private set; }

        public string InstallSuccessully { get; private set; }

        public string InstallDotNet { get; private set; }

        public string InstallFailed { get; private set; }

        public string UndoSuccessully { get; private set; }

        public string UndoFailed { get; private set; }

        public string ErrorTitle { get; private set; }

        public string ErrorMessage { get; private set; }

        #endregion Properties

        #region Methods

        private static string GetResource(string resourceName, string languageName, bool throwIfNotFound = true)
        {
            // Keys take the form language_name, for example "de_Title"; an empty string counts as
            // missing, and with throwIfNotFound false a missing key returns null.
            string key = $"{languageName}_{resourceName}";
            string value = Texts.ResourceManager.GetString(key);
            if (throwIfNotFound && string.IsNullOrEmpty(value)) throw new KeyNotFoundException(key);
            return value;
        }

        internal static List<string> GetSupportedLanguages()
        {
            // "en" is placed first, so it is index 0, where MainWindow lands when the UI language
            // is not found.
            var languages = new List<string>(capacity: 17) { DEFAULT_CULTURE_NAME };

            var defaultCulture = new CultureInfo(DEFAULT_CULTURE_NAME);
            // Each key with two lowercase letters before an underscore adds its prefix once; keys
            // en_Title, de_Title and de_Header yield en and de.
            var resourceSet = Texts.ResourceManager.GetResourceSet(defaultCulture, true, true);
            foreach (var item in resourceSet)
            {
                if (item is System.Collections.DictionaryEntry kvp)
                {
                    string key = kvp.Key.ToString();
                    if (key.Length >= 3 && key[2] == '_')
                    {
                        if (key.Take(2).All(c => char.IsLetter(c) && char.IsLower(c)))
                        {
                            string newLanguage = key.Substring(0, 2);
                            if (!languages.Contains(newLanguage)) languages.Add(newLanguage);
                        }
                    }
                }
            }

            return languages;
        }

        #endregion Methods
    }
}
