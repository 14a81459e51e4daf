// Stand-in for DevExpress.Mvvm.DelegateCommand (DevExpress MVVM Framework): an ICommand that runs an Action.
using System.Windows.Input;

namespace DevExpress.Mvvm
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _Execute;

        public DelegateCommand(Action execute)
        {
            _Execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _Execute();
        }
    }
}
