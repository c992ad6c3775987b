/*
 * Adapts delegates to ICommand: Execute calls the action, and CanExecute calls the optional
 * predicate, treating none as always enabled.
 */
using System;
using System.Windows.Input;

namespace RalneVan.SecurityPatch.Tls
{
    public class RelayCommand : ICommand
    {
        private Action<object> m_Action;
        private Func<object, bool> m_CanExecute;

        /// <summary>
        /// Handlers go to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action<object> action, Func<object, bool> canExecute = null)
        {
            m_Action = action;
            m_CanExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return m_CanExecute == null || m_CanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            m_Action.Invoke(parameter);
        }
    }
}
