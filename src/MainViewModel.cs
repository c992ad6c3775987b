/*
 * Backs the main window with localized texts and three commands. The constructor copies every
 * string from a LocalizationProvider into notifying properties once, appends the detected .NET
 * version to the title, and wires Learn more, Install and Undo to commands. Install and Undo run
 * through safeExecute, which turns any exception into an error dialog. Each reports its outcome in
 * a message box owned by the window, then closes the window unless StaysOpen is set.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using RalneVan.SecurityPatch.Tls.Resources;

namespace RalneVan.SecurityPatch.Tls
{
    public class MainViewModel : ViewModelBase
    {
        #region Fields

        private string _Title;
        private string _Header;
        private string _Description1;
        private string _Description2;
        private string _LearnMoreText;
        private string _Steps;
        private string _Step1;
        private string _Step2;
        private string _Footer;
        private string _InstallCommandText;
        private string _UndoCommandText;

        /// <summary>
        /// m_Localization supplies the result and error texts read after construction; m_MainWindow
        /// owns the dialogs and is closed after Install or Undo.
        /// </summary>
        private readonly LocalizationProvider m_Localization;
        private readonly Window m_MainWindow;

        #endregion Fields

        #region Constructors

        public MainViewModel(LocalizationProvider localization, Window mainWindow)
        {
            m_Localization = localization;
            m_MainWindow = mainWindow;

            // The version text comes from DotNetProvider's cached release number, so every new
            // view model shows the same value.
            Title = string.Format("{0} | {1}", m_Localization.Title, DotNetProvider.GetVersion());
            Header = m_Localization.Header;
            Description1 = m_Localization.Description1;
            Description2 = m_Localization.Description2;
            LearnMoreText = m_Localization.LearnMore;
            Steps = m_Localization.Steps;
            Step1 = m_Localization.Step1;
            Step2 = m_Localization.Step2;
            Footer = m_Localization.Footer;
            InstallCommandText = m_Localization.InstallCommand;
            UndoCommandText = m_Localization.UndoCommand;

            LearnMoreCommand = new RelayCommand(obj =>
            {
                // Opening the link runs as a separate task and any exception from Process.Start is
                // swallowed, so a failed launch shows nothing and does not block the window.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Process.Start(Texts.LearnMoreUrl);
                    }
                    catch { }
                });
            });
            InstallCommand = new RelayCommand(obj =>
            {
                // Both commands go through safeExecute, so an exception from Patch ends in the
                // error dialog instead of escaping the command.
                safeExecute(install);
            });
            UndoCommand = new RelayCommand(obj =>
            {
                safeExecute(undoChanges);
            });
        }

        #endregion Constructors

        #region Properties

        public string Title
        {
            get { return _Title; }
            set { setPropertyValue(ref _Title, value, nameof(Title)); }
        }

        public string Header
        {
            get { return _Header; }
            set { setPropertyValue(ref _Header, value, nameof(Header)); }
        }

        public string Description1
        {
            get { return _Description1; }
            set { setPropertyValue(ref _Description1, value, nameof(Description1)); }
        }

        public string Description2
        {
            get { return _Description2; }
            set { setPropertyValue(ref _Description2, value, nameof(Description2)); }
        }

        public string LearnMoreText
        {
            get { return _LearnMoreText; }
            set { setPropertyValue(ref _LearnMoreText, value, nameof(LearnMoreText)); }
        }

        public string Steps
        {
            get { return _Steps; }
            set { setPropertyValue(ref _Steps, value, nameof(Steps)); }
        }

        public string Step1
        {
            get { return _Step1; }
            set { setPropertyValue(ref _Step1, value, nameof(Step1)); }
        }

        public string Step2
        {
            get { return _Step2; }
            set { setPropertyValue(ref _Step2, value, nameof(Step2)); }
        }

        public string Footer
        {
            get { return _Footer; }
            set { setPropertyValue(ref _Footer, value, nameof(Footer)); }
        }

        public string InstallCommandText
        {
            get { return _InstallCommandText; }
            set { setPropertyValue(ref _InstallCommandText, value, nameof(InstallCommandText)); }
        }

        public string UndoCommandText
        {
            get { return _UndoCommandText; }
            set { setPropertyValue(ref _UndoCommandText, value, nameof(UndoCommandText)); }
        }

        public ICommand LearnMoreCommand { get; }

        public ICommand InstallCommand { get; }

        public ICommand UndoCommand { get; }

        /// <summary>
        /// MainWindow copies its flag in when it creates the view model and sets it here from its
        /// Ctrl+O handler.
        /// </summary>
        public bool StaysOpen { get; set; }

        public string Language { get; set; }

        #endregion Properties

        #region Methods

        private void install()
        {
            // Patch.Install stops at the first registry step that fails and returns false, leaving
            // earlier steps in place; shouldUpdateDotNet is set before any registry work but is
            // only shown on success.
            if (Patch.Install(out bool shouldUpdateDotNet))
            {
                string message = m_Localization.InstallSuccessully;
                if (shouldUpdateDotNet) message = message + Environment.NewLine + m_Localization.InstallDotNet;
                showMessage(message, icon: MessageBoxImage.Information);
            }
            else
            {
                showMessage(m_Localization.InstallFailed, icon: MessageBoxImage.Warning);
            }
            // This close runs only after a result dialog; when Patch throws, safeExecute shows the
            // error and the window stays open.
            if (!StaysOpen) m_MainWindow.Close();
        }

        private void undoChanges()
        {
            // A missing key or backup counts as success, so Undo without a prior Install still
            // reports success.
            if (Patch.RoolBack())
            {
                showMessage(m_Localization.UndoSuccessully, icon: MessageBoxImage.Information);
            }
            else
            {
                showMessage(m_Localization.UndoFailed, icon: MessageBoxImage.Information);
            }
            if (!StaysOpen) m_MainWindow.Close();
        }

        private void safeExecute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                var errorMessage = new StringBuilder();
                errorMessage.AppendLine(m_Localization.ErrorMessage);
                Exception exception = ex;
                // Walks the whole InnerException chain, one bullet per level; an
                // InvalidOperationException wrapping an IOException yields two bullets, outer
                // first.
                while (exception != null)
                {
                    errorMessage.AppendLine($"• {exception.GetType().Name}: {exception.Message}");
                    exception = exception.InnerException;
                }
                // A line of 50 dashes separates the messages from the stack trace, which is taken
                // from the outermost exception only.
                errorMessage.AppendLine(string.Empty.PadRight(50, '-'));
                errorMessage.AppendLine(ex.StackTrace);

                showMessage(errorMessage.ToString(), m_Localization.ErrorTitle, MessageBoxImage.Error);
            }
        }

        private void showMessage(string message, string title = null, MessageBoxImage icon = MessageBoxImage.Information)
        {
            // Without an explicit title the dialog uses Title, which includes the .NET version.
            if (title == null) title = Title;
            MessageBox.Show(m_MainWindow, message, title, MessageBoxButton.OK, icon);
        }

        #endregion Methods
    }
}
