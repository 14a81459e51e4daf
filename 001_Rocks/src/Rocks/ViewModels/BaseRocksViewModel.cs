/*
 * Base view model giving a message box service looked up preferably from parent view models, and a
 * SetProperty that stores and notifies only on a real change.
 */
using DevExpress.Mvvm;
using System.Collections.Generic;

namespace Rocks.ViewModels
{
    public class BaseRocksViewModel : ViewModelBase
    {
        protected IMessageBoxService MessageBoxService => GetService<IMessageBoxService>(ServiceSearchMode.PreferParents);

        private void ShowMessage()
        {
            MessageBoxService.Show("This is MainView!");
        }

        protected virtual bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Values equal by the default comparer leave storage untouched and return false.
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
