/*
 * Hosts the main view and drives language switching. At start-up it picks the thread's UI language
 * if it is among the supported languages, otherwise the first one. Each Ctrl+L moves on
 * cyclically, resets the thread cultures and replaces the DataContext with a fresh MainViewModel.
 * Ctrl+O sets a flag that is carried into the current and every later view model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;

using RalneVan.SecurityPatch.Tls.Resources;

namespace RalneVan.SecurityPatch.Tls
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields

        private static readonly DateTime CHANGE_DATE = new DateTime(2022, 2, 22);

        private int m_LangIndex;
        private bool m_StaysOpen;
        private List<string> m_SupportedLanguages;

        #endregion Fields

        #region Constructors

        public MainWindow()
        {
            InitializeComponent();

            // Ctrl+L switches to the next language, Ctrl+O keeps the window open after Install or
            // Undo.
            CommandBindings.Add(new CommandBinding(NextLanguageCommand, nextLanguage_Execute));
            InputBindings.Add(new KeyBinding(NextLanguageCommand, Key.L, ModifierKeys.Control));
            CommandBindings.Add(new CommandBinding(StaysOpenCommand, staysOpen_Execute));
            InputBindings.Add(new KeyBinding(StaysOpenCommand, Key.O, ModifierKeys.Control));

            initLanguage();
        }

        #endregion Constructors

        public RoutedCommand NextLanguageCommand { get; } = new RoutedCommand();

        public RoutedCommand StaysOpenCommand { get; } = new RoutedCommand();

        private void initLanguage()
        {
            m_SupportedLanguages = LocalizationProvider.GetSupportedLanguages();

            string currentLang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            // The index is decremented because nextLanguage_Execute increments first; with en, de,
            // fr and a German UI, 1 becomes 0 and the call selects de, while a missing language
            // stays -1 and lands on 0.
            m_LangIndex = m_SupportedLanguages.FindIndex(i => i == currentLang);
            if (m_LangIndex != -1) m_LangIndex--;

            nextLanguage_Execute(null, null);
        }

        private void nextLanguage_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            m_LangIndex = (m_LangIndex + 1) % m_SupportedLanguages.Count;

            var newCulture = new CultureInfo(m_SupportedLanguages[m_LangIndex]);
            // Both cultures are set so LocalizationProvider's resource lookup and date formatting
            // follow the chosen language.
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture = newCulture;

            var localization = LocalizationProvider.GetCurrent(CHANGE_DATE);
            // Language stays null on the initial call, where sender is null.
            DataContext = new MainViewModel(localization, this) { StaysOpen = m_StaysOpen, Language = sender == null ? null : newCulture.EnglishName, };
        }

        private void staysOpen_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            // The flag only turns on, and is kept here so view models built by later switches
            // inherit it.
            m_StaysOpen = true;
            if (DataContext is MainViewModel vm) vm.StaysOpen = m_StaysOpen;
        }
    }
}
