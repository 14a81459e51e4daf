/*
 * Runs a three-page wizard that exports the sites of the current session's region, or an empty
 * list, to an Excel macro workbook. Commands move CurrentWizardPage between 1 and 3. Each move
 * recomputes the Back/Next/Finish flags from the page number, and then a page setup method adjusts
 * them. Page 1 allows Next only when exactly one export option is set, and page 2 allows it only
 * after an .xlsm path is picked. Finish runs StartAsync, which feeds ExcelExportImport's progress
 * events into the progress properties, shows the result and raises ClosePanel on success;
 * ResetPanel must run first to start on page 1.
 */
using Rocks.BL;
using Rocks.DTS;
using Rocks.Utils;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DevExpress.Mvvm;

namespace Rocks.ViewModels
{
    public class ExportExcelViewModel :  BaseRocksViewModel
    {
        #region Nested classes

        /// <summary>
        /// Shows one fixed error message through the owning view model's MessageBoxService,
        /// whatever the exception is; the exception's details are not displayed.
        /// </summary>
        private class ErrorHandler : IErrorHandler
        {
            ExportExcelViewModel _ViewModel;
            
            public ErrorHandler(ExportExcelViewModel viewModel)
            {
                _ViewModel = viewModel;
            }

            public void HandleError(Exception ex)
            {
                _ViewModel.MessageBoxService.Show("Si è verificato un errore durante l'esecuzione dell'operazione richiesta.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region Variables
        
        /// <summary>
        /// Kept between 1 and 3 by WizardNext and WizardBack; it stays 0 until ResetPanel sets it
        /// to 1.
        /// </summary>
        int _CurrentWizardPage;
        /// <summary>
        /// ProcessCurrentWizardPage derives these flags from the page number; page setup and input
        /// on pages 1 and 2 then override AllowNext.
        /// </summary>
        bool _AllowBack;
        bool _ShowBack;
        bool _AllowNext;
        bool _ShowNext;
        bool _AllowFinish;
        bool _ShowFinish;

        /// <summary>
        /// Page-1 choices: Next is allowed only when exactly one is true.
        /// </summary>
        bool _ExportAllSites;
        bool _ExportEmptyExcel;
        string _SelectedFile;

        int _ProgressMaximum;
        int _ProgressCurrent;
        bool _IsProgressVisible;

        #endregion

        #region Commands

        /// <summary>
        /// Each read builds a new DelegateCommand around the same method.
        /// </summary>
        public ICommand WizardNextCommand
        {
            get
            {
                return new DevExpress.Mvvm.DelegateCommand(WizardNext);
            }
        }

        public ICommand WizardBackCommand
        {
            get
            {
                return new DevExpress.Mvvm.DelegateCommand(WizardBack);
            }
        }
        
        public ICommand WizardCloseCommand
        {
            get
            {
                return new DevExpress.Mvvm.DelegateCommand(WizardClose);
            }
        }

        public ICommand WizardFinishCommand
        {
            get
            {
                return new DevExpress.Mvvm.DelegateCommand(WizardFinish);
            }
        }

        public ICommand SelectExcelCommand
        {
            get
            {
                return new DevExpress.Mvvm.DelegateCommand(SelectExcel);
            }
        }

        #endregion

        #region Navigation

        /// <summary>
        /// ProcessCurrentWizardPage must run before the page setup, because on page 2 it sets
        /// AllowNext true and SetWizardPage2 then turns it off. The setup methods have no await, so
        /// they complete synchronously within this call.
        /// </summary>
        private void WizardNext()
        {
            if(this.CurrentWizardPage < 3)
            {
                this.CurrentWizardPage += 1;
                
                ProcessCurrentWizardPage();

                switch(this.CurrentWizardPage)
                {
                    case 2:
                        TaskUtilities.FireAndForgetSafeAsync(SetWizardPage2(), this);
                        break;
                    case 3:
                        TaskUtilities.FireAndForgetSafeAsync(SetWizardPage3(), this);
                        break;
                }
                
            }
        }

        /// <summary>
        /// No page setup runs on Back: the chosen file and options are kept, and the buttons follow
        /// only the page number.
        /// </summary>
        private void WizardBack()
        {
            if(this.CurrentWizardPage > 1)
            {
                this.CurrentWizardPage -= 1;

                ProcessCurrentWizardPage();
            }
        }

        private void WizardClose()
        {
            OnClosePanel();
        }

        private void WizardFinish()
        {
            Start();
        }

        #endregion

        #region Properties
        
        public int CurrentWizardPage
        {
            get
            {
                return _CurrentWizardPage;
            }
            set
            {
                SetProperty(ref _CurrentWizardPage, value, nameof(CurrentWizardPage));
            }
        }
        
        public bool AllowBack
        {
            get
            {
                return _AllowBack;
            }
            set
            {
                SetProperty(ref _AllowBack, value, nameof(AllowBack));
            }
        }

        public bool ShowBack
        {
            get
            {
                return _ShowBack;
            }
            set
            {
                SetProperty(ref _ShowBack, value, nameof(ShowBack));
            }
        }
        
        public bool AllowNext
        {
            get
            {
                return _AllowNext;
            }
            set
            {
                SetProperty(ref _AllowNext, value, nameof(AllowNext));
            }
        }
        
        public bool ShowNext
        {
            get
            {
                return _ShowNext;
            }
            set
            {
                SetProperty(ref _ShowNext, value, nameof(ShowNext));
            }
        }

        public bool AllowFinish
        {
            get
            {
                return _AllowFinish;
            }
            set
            {
                SetProperty(ref _AllowFinish, value, nameof(AllowFinish));
            }
        }
        
        public bool ShowFinish
        {
            get
            {
                return _ShowFinish;
            }
            set
            {
                SetProperty(ref _ShowFinish, value, nameof(ShowFinish));
            }
        }

        #endregion

        #region Wizard helpers

        /// <summary>
        /// Page 1 shows only Next, page 2 shows Back and Next, and page 3 shows Back and Finish.
        /// Each Allow flag equals its Show flag here.
        /// </summary>
        private void ProcessCurrentWizardPage()
        {
            this.ShowBack = this.CurrentWizardPage > 1;
            this.AllowBack = this.CurrentWizardPage > 1;

            this.ShowNext = this.CurrentWizardPage < 3;
            this.AllowNext = this.CurrentWizardPage < 3;

            this.ShowFinish = this.CurrentWizardPage == 3;
            this.AllowFinish = this.CurrentWizardPage == 3;
        }

        #endregion

        #region ResetPanel
        /// <summary>
        /// AllowNext is true after ProcessCurrentWizardPage on page 1. SetWizardPage1 then clears
        /// both options; if a previous run left ExportEmptyExcel true, the first assignment makes
        /// AllowNext true (false XOR true) and the second makes it false.
        /// </summary>
        public async Task ResetPanel()
        {
            this.SelectedFile = null;
            
            this.CurrentWizardPage = 1;
            
            ProcessCurrentWizardPage();

            TaskUtilities.FireAndForgetSafeAsync(SetWizardPage1(), this);
        }
        #endregion

        #region Wizard Page 1
        /// <summary>
        /// Both setters recompute AllowNext, so Next ends disabled.
        /// </summary>
        private async Task SetWizardPage1()
        {
            this.ExportAllSites = false;
            this.ExportEmptyExcel = false;
        }
        
        public bool ExportAllSites
        {
            get
            {
                return _ExportAllSites;
            }
            set
            {
                SetProperty(ref _ExportAllSites, value, nameof(ExportAllSites));

                // XOR: exactly one option on enables Next; both on or both off disables it.
                this.AllowNext = (this.ExportAllSites ^ this.ExportEmptyExcel);
            }
        }

        public bool ExportEmptyExcel
        {
            get
            {
                return _ExportEmptyExcel;
            }
            set
            {
                SetProperty(ref _ExportEmptyExcel, value, nameof(ExportEmptyExcel));

                this.AllowNext = (this.ExportAllSites ^ this.ExportEmptyExcel);
            }
        }
        #endregion

        #region Wizard Page 2

        /// <summary>
        /// Forces a new file pick on each forward entry to page 2; SelectExcel turns Next back on.
        /// </summary>
        private async Task SetWizardPage2()
        {
            this.SelectedFile = null;
            this.AllowNext = false;
        }

        public string SelectedFile
        {
            get
            {
                return _SelectedFile;
            }
            set
            {
                SetProperty(ref _SelectedFile, value, nameof(SelectedFile));
            }
        }

        public void SelectExcel()
        {
            VistaSaveFileDialog dlg = new VistaSaveFileDialog();
            // OverwritePrompt asks before an existing file is chosen, and AddExtension appends
            // .xlsm to a typed name with no extension.
            dlg.OverwritePrompt = true;
            dlg.AddExtension = true;
            dlg.Title = "Esportazione dell'elenco dei siti";
            dlg.DefaultExt = ".xlsm";
            dlg.Filter = "Files Excel con macro|*.xlsm";

            // Show save file dialog box
            bool? bIsSelected = dlg.ShowDialog();

            // Process save file dialog box results
            if (bIsSelected.GetValueOrDefault() && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                // Only a confirmed, non-blank name is stored. A cancelled dialog, whose null or
                // false result becomes false through GetValueOrDefault, leaves SelectedFile and
                // AllowNext unchanged.
                this.SelectedFile = dlg.FileName;
                this.AllowNext = true;
            }
        }
        #endregion

        #region Wizard Page 3
        /// <summary>
        /// Page 3 opens with the progress bar hidden, since zero records makes IsProgressVisible
        /// false.
        /// </summary>
        private async Task SetWizardPage3()
        {
            await this.SetProgress(0, 0);
        }
        #endregion

        #region Close

        public event EventHandler ClosePanel;
        /// <summary>
        /// Does nothing when no handler is attached; both Close and a successful export raise it.
        /// </summary>
        protected void OnClosePanel()
        {
            if(ClosePanel != null)
            {
                ClosePanel(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Start

        /// <summary>
        /// StartAsync is not awaited; its errors are handled by its own catch blocks.
        /// </summary>
        private void Start()
        {
            StartAsync();
        }

        private async Task StartAsync()
        {
            try
            {
                // Turning Finish off stops a second export from starting during this one; both
                // catch blocks turn it back on.
                this.AllowFinish = false;

                // Aggiornamento barra di avanzamento
                await SetProgress(0, 1);

                // Creazione dell'oggetto Exporter
                ExcelExportImport exporter = new ExcelExportImport();
                // Subscribing before Export lets the bar follow the exporter's record-by-record
                // reports.
                exporter.RefreshProgress += Exporter_RefreshProgress;

                // Caricamento dei siti da esportare
                List<BL.Sito> siti = new List<BL.Sito>();
                // With ExportEmptyExcel chosen instead, the exporter receives an empty list;
                // otherwise it gets the sites of the session's region.
                if(this.ExportAllSites)
                    siti.AddRange(await BL.SitoBL.Current.GetSites(BL.WorkingSession.Current.Regione.Id, false));


                // Generazione del file Excel
                await exporter.Export(this.SelectedFile, siti);

                // Aggiornamento barra di avanzamento
                await SetProgress(0, 0);

                // Visualizzazione del messaggio di avvenuto salvataggio
                this.MessageBoxService.Show("Il file Excel è stato salvato correttamente.", "", MessageBoxButton.OK, MessageBoxImage.Information);

                // Chiusura
                OnClosePanel();
            }
            catch(System.IO.IOException)
            {
                // Hides the bar and turns Finish back on so the user can retry after closing the
                // program that holds the file. This catch must stay before catch(Exception), which
                // C# requires.
                await SetProgress(0, 0);
                this.AllowFinish = true;
                
                this.MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file Excel. Verificare se il file Excel è già utilizzato da un'altra applicazione.", "", MessageBoxButton.OK, MessageBoxImage.Error);

            }
            catch(Exception)
            {
                // Any other failure gets the same recovery with a generic message, and the panel
                // stays open.
                await SetProgress(0, 0);
                this.AllowFinish = true;
                
                this.MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file Excel.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region Progress

        /// <summary>
        /// The returned Task is ignored, but the properties change synchronously; CurrentRecord 5
        /// with NumRecords 20, for example, shows the bar at 5 of 20.
        /// </summary>
        private void Exporter_RefreshProgress(object sender, ExportImportEventArgs e)
        {
            SetProgress(e.CurrentRecord, e.NumRecords);
        }

        /// <summary>
        /// (0, 1) shows an empty bar, and (0, 0) hides it because visibility needs a positive
        /// maximum. The 1 ms awaited delay hands control back, on the UI thread to its message
        /// loop, before the method finishes.
        /// </summary>
        private async Task SetProgress(int currentRecord, int numRecords)
        {
            this.IsProgressVisible = (numRecords > 0);

            this.ProgressCurrent = currentRecord;
            this.ProgressMaximum = numRecords;

            await Task.Delay(1);
        }

        /// <summary>
        /// 0 whenever no export is running, because every path through StartAsync ends with
        /// SetProgress(0, 0).
        /// </summary>
        public int ProgressMaximum
        {
            get
            {
                return _ProgressMaximum;
            }
            set
            {
                SetProperty(ref _ProgressMaximum, value, nameof(ProgressMaximum));
            }
        }

        public int ProgressCurrent
        {
            get
            {
                return _ProgressCurrent;
            }
            set
            {
                SetProperty(ref _ProgressCurrent, value, nameof(ProgressCurrent));
            }
        }

        public bool IsProgressVisible
        {
            get
            {
                return _IsProgressVisible;
            }
            set
            {
                SetProperty(ref _IsProgressVisible, value, nameof(IsProgressVisible));
            }
        }

        #endregion
    }
}
