/*
 * Shows the disclaimer panel, and on close stores the user's choice to silence the disclaimer
 * before raising ClosePanel.
 */
using DevExpress.Mvvm;
using Rocks.BL;
using System;
using Rocks.Utils;
using System.Windows.Input;
using System.Threading.Tasks;

namespace Rocks.ViewModels
{
    public class DisclaimerViewModel : BaseRocksViewModel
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
                return new DelegateCommand(Close);
            }
        }
        #endregion

        #region Properties

        bool _SilentDisclaimer;

        /// <summary>
        /// Bound to the checkbox; it is read only when the panel closes.
        /// </summary>
        public bool SilentDisclaimer
        {
            get { return _SilentDisclaimer; }
            set { SetProperty(ref _SilentDisclaimer, value); }
        }

        #endregion


        private void Close()
        {
            CloseAsync().FireAndForgetSafeAsync(this);
        }

        private async Task CloseAsync()
        {
            // An unchecked box stores nothing, so a silence setting saved earlier is never cleared
            // here.
            if (SilentDisclaimer)
            {
                await WorkingSession.Current.SetUserSilentDisclaimer(true);
            }

            // Raised only after the setting call has finished.
            OnClosePanel();
        }
    }
}
