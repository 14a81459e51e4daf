/*
 * Drives a confirmation panel: ResetPanel shows a list of messages as one text block and clears
 * the flag, then Confirm or Close records the choice in IsConfirmed before raising ClosePanel for
 * the host to read.
 */
using DevExpress.Mvvm;
using Rocks.Common.Utils;
using Rocks.Entities;
using Rocks.RocksServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Rocks.ViewModels
{
    public class ConsolidateDbViewModel : BaseRocksViewModel
    {
        public ICommand ConfirmCommand => new DelegateCommand(Confirm);
        public ICommand CloseCommand => new DelegateCommand(Close);

        public event EventHandler ClosePanel;
        protected void OnClosePanel() { if (ClosePanel != null) { ClosePanel(this, EventArgs.Empty); } }

        #region data

        #region Messages
        private string _Messages;
        public string Messages
        {
            get { return _Messages; }
            set { SetProperty(ref _Messages, value, nameof(Messages)); }
        }
        #endregion

        #endregion

        public void ResetPanel(List<string> messages)
        {
            this.IsConfirmed = false;
            // A null list gives an empty string; otherwise the lines are joined with CR LF, so the
            // list a, b becomes a, CR LF, b.
            this.Messages = messages == null ? "" : string.Join("\r\n", messages.ToArray());
        }

        public bool IsConfirmed { get; private set; }

        private void Close()
        {
            this.OnClosePanel();
        }

        private void Confirm()
        {
            // Set before the event is raised, so handlers already read true.
            this.IsConfirmed = true;
            this.OnClosePanel();
        }
    }
}
