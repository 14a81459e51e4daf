/*
 * View model of the About panel. It reports the program version and raises ClosePanel when the
 * close command runs.
 */
using DevExpress.Mvvm;
using System;
using System.Reflection;
using System.Windows.Input;

namespace Rocks.ViewModels
{
    public class AboutViewModel : BaseRocksViewModel
    {
        #region Events
        public event EventHandler ClosePanel;
        protected void OnClosePanel()
        {
            ClosePanel?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Command
        public ICommand CloseCommand
        {
            get
            {
                // Each read returns a new command, and each of them raises ClosePanel.
                return new DelegateCommand(OnClosePanel);
            }
        }
        #endregion

        #region Properties

        public string Versione
        {
            get { return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3); }
        }

        #endregion
    }
}
