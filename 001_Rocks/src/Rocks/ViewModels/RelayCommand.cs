/*
 * Wraps a delegate of T, with an optional predicate, as a WPF ICommand whose availability is
 * re-checked on CommandManager requery.
 */
using System;
using System.Windows.Input;

namespace Rocks.ViewModels
{
    public class RelayCommand<T> : ICommand
    {
        private Action<T> _execute;
        private Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always available; the parameter is cast to T, so a
            // parameter of another type, or null when T is a value type, throws.
            return (_canExecute == null) || _canExecute((T)parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
