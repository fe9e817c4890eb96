/*
 * An ICommand that relays Execute and CanExecute to the delegates it is built with.
 */
using System;
using System.Windows.Input;

namespace NimbusConfigurator.ViewModel
{
    public class RelayCommand : ICommand
    {
        readonly Action<object> m_Execute;
        readonly Predicate<object> m_CanExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            m_Execute = execute;
            m_CanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return m_CanExecute == null || m_CanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            m_Execute(parameter);
        }
    }
}
