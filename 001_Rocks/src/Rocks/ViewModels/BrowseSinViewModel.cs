/*
 * Panel listing SIN records sorted by Denominazione, with an export of the same list to an Excel
 * file. LoadPanelData fills Sins only once, while the export command asks for an .xlsx path,
 * reloads the records, hands them to ExcelExportImport and mirrors its progress events into
 * bindable progress properties. The close command only raises ClosePanel.
 */
using DevExpress.Mvvm;
using Ookii.Dialogs.Wpf;
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.DTS;
using Rocks.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Rocks.ViewModels
{
    public class BrowseSinViewModel : BaseRocksViewModel
    {
        public event EventHandler ClosePanel;
        protected void OnClosePanel()
        {
            ClosePanel?.Invoke(this, EventArgs.Empty);
        }
        private bool _IsProgressVisible;
        private int _ProgressMaximum;
        private int _ProgressCurrent;

        public BrowseSinViewModel()
        {
            // Created once; LoadPanelData only adds to it.
            Sins = new ObservableCollection<Sin>();
        }

        #region Comandi

        public ICommand CloseCommand
        {
            get { return new DelegateCommand(Close); }
        }

        public ICommand ExportCommand
        {
            get { return new DelegateCommand(Export); }
        }

        #endregion

        #region Proprietà

        public ObservableCollection<Sin> Sins { get; private set; }

        #endregion

        #region Metodi

        public async Task LoadPanelData()
        {
            // Loads only while the collection is empty, so later calls keep the first list; a null
            // collection is skipped because null == false is false.
            if (Sins?.Any() == false)
                (await SitoBL.Current.GetSin()).OrderBy(r => r.Denominazione).ToList().ForEach(r => Sins.Add(r));
        }

        #endregion

        /// <summary>
        /// Closing does no work besides raising ClosePanel.
        /// </summary>
        private void Close()
        {
            TaskUtilities.FireAndForgetSafeAsync(CloseAsync(), this);
        }

        private async Task CloseAsync()
        {
            OnClosePanel();
        }

        private void Export()
        {
            TaskUtilities.FireAndForgetSafeAsync(ExportAsync(), this);
        }

        public bool IsProgressVisible
        {
            get { return _IsProgressVisible; }
            set { SetProperty(ref _IsProgressVisible, value, nameof(IsProgressVisible)); }
        }
        public int ProgressMaximum
        {
            get { return _ProgressMaximum; }
            set { SetProperty(ref _ProgressMaximum, value, nameof(ProgressMaximum)); }
        }
        public int ProgressCurrent
        {
            get { return _ProgressCurrent; }
            set { SetProperty(ref _ProgressCurrent, value, nameof(ProgressCurrent)); }
        }

        /// <summary>
        /// Fetches the SIN list again instead of reading Sins, so the file reflects the data source
        /// at export time.
        /// </summary>
        private async Task ExportAsync()
        {
            VistaSaveFileDialog dialog = new VistaSaveFileDialog();
            dialog.OverwritePrompt = true;
            dialog.AddExtension = true;
            dialog.Title = "Esportazione dell'elenco dei SIN";
            dialog.DefaultExt = ".xlsx";
            dialog.Filter = "Files Excel|*.xlsx";

            // Cancelling or a blank file name ends the command without exporting.
            if ((dialog.ShowDialog() == true) && !string.IsNullOrWhiteSpace(dialog.FileName))
            {
                // Shown as 0 of 1 until the exporter reports real counts.
                SetProgress(true, 0, 1);

                try
                {
                    IList<Sin> sins = (await SitoBL.Current.GetSin()).OrderBy(r => r.Denominazione).ToList();

                    ExcelExportImport importer = new ExcelExportImport();
                    // The handler is attached before ExportSin runs, so progress updates arrive
                    // during the export.
                    importer.RefreshProgress += Importer_RefreshProgress;

                    await importer.ExportSin(dialog.FileName, sins);

                    SetProgress(false);

                    MessageBoxService.Show("Salvataggio effettuato.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (IOException)
                {
                    SetProgress(false);

                    MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file Excel. Verificare se il file Excel è già utilizzato da un'altra applicazione.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch
                {
                    SetProgress(false);

                    MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file Excel.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Copies CurrentRecord and NumRecords from each exporter report into the progress
        /// properties.
        /// </summary>
        private void Importer_RefreshProgress(object sender, ExportImportEventArgs e)
        {
            SetProgress(true, e.CurrentRecord, e.NumRecords);
        }

        /// <summary>
        /// Omitted counts become 0, so hiding also resets current and maximum.
        /// </summary>
        private void SetProgress(bool visible, int? current = null, int? maximum = null)
        {
            IsProgressVisible = visible;
            ProgressCurrent = current ?? 0;
            ProgressMaximum = maximum ?? 0;
        }
    }
}
