/*
 * Panel for choosing a region, then a province, then a municipality, and for exporting
 * municipalities to Excel. Picking a region clears the province and municipality and reloads
 * provinces in the background; picking a province clears the municipality and reloads
 * municipalities, and each reload drops its result if the selection changed meanwhile. Export uses
 * the selected region or province, asks for an .xlsx path, gathers enabled municipalities and
 * reports progress through IsProgressVisible, ProgressCurrent and ProgressMaximum. The close
 * command only raises ClosePanel.
 */
using DevExpress.Mvvm;
using Ookii.Dialogs.Wpf;
using Rocks.BL;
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
    public class BrowseComuniViewModel : BaseRocksViewModel
    {
        public event EventHandler ClosePanel;
        protected void OnClosePanel()
        {
            ClosePanel?.Invoke(this, EventArgs.Empty);
        }

        private Regione _Regione;
        private Provincia _Provincia;
        private Comune _Comune;
        private bool _IsExportPerRegione;
        private bool _IsExportPerProvincia;
        private bool _IsProgressVisible;
        private int _ProgressMaximum;
        private int _ProgressCurrent;

        /// <summary>
        /// The three lists are created once and afterwards only cleared and refilled, so bindings
        /// keep the same instances.
        /// </summary>
        public BrowseComuniViewModel()
        {
            Regioni = new ObservableCollection<Regione>();
            Province = new ObservableCollection<Provincia>();
            Comuni = new ObservableCollection<Comune>();
        }

        #region Comandi

        public ICommand CloseCommand
        {
            get { return new DelegateCommand(Close); }
        }

        public ICommand ExportRegioneCommand
        {
            get { return new DelegateCommand(ExportRegione); }
        }

        public ICommand ExportProvinciaCommand
        {
            get { return new DelegateCommand(ExportProvincia); }
        }

        #endregion

        #region Proprietà

        public ObservableCollection<Regione> Regioni { get; private set; }

        public ObservableCollection<Provincia> Province { get; private set; }

        public ObservableCollection<Comune> Comuni { get; private set; }

        public Regione Regione
        {
            get { return _Regione; }
            set
            {
                // Selections are compared by Id, so assigning another instance with the same Id,
                // or null over null, changes nothing and triggers no reload.
                if (_Regione?.Id != value?.Id)
                {
                    SetProperty(ref _Regione, value, nameof(Regione));
                    // Clearing the lower levels goes through their setters, so a previously
                    // selected province also starts its own ReloadComuni, which just empties
                    // Comuni since Provincia is now null.
                    Provincia = null;
                    Comune = null;
                    // Started without being awaited, so the setter returns before Province is
                    // refilled.
                    TaskUtilities.FireAndForgetSafeAsync(ReloadProvince(), this);
                    // Region export is enabled exactly while a region is selected.
                    IsExportPerRegione = _Regione != null;
                }
            }
        }

        public Provincia Provincia
        {
            get { return _Provincia; }
            set
            {
                if (_Provincia?.Id != value?.Id)
                {
                    SetProperty(ref _Provincia, value, nameof(Provincia));
                    Comune = null;
                    TaskUtilities.FireAndForgetSafeAsync(ReloadComuni(), this);
                    IsExportPerProvincia = _Provincia != null;
                }
            }
        }

        public Comune Comune
        {
            get { return _Comune; }
            set
            {
                if (_Comune?.Id != value?.Id)
                {
                    SetProperty(ref _Comune, value, nameof(Comune));
                }
            }
        }

        public bool IsExportPerRegione
        {
            get { return _IsExportPerRegione; }
            set { SetProperty(ref _IsExportPerRegione, value, nameof(IsExportPerRegione)); }
        }

        public bool IsExportPerProvincia
        {
            get { return _IsExportPerProvincia; }
            set { SetProperty(ref _IsExportPerProvincia, value, nameof(IsExportPerProvincia)); }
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

        private async Task ReloadProvince()
        {
            // Both child lists are emptied up front so stale entries never stay visible while
            // provinces load.
            Province.Clear();
            Comuni.Clear();

            if (Regione != null)
            {
                // Snapshot of the selection; if another region is picked during the await, this
                // result is discarded.
                var regione = _Regione;
                var province = await Provincia.GetProvinceAsync(regione.Id);
                if (regione != _Regione) return;
                // Cleared again just before filling, so two completed reloads for the same region
                // replace rather than duplicate entries.
                Province.Clear();
                // Disabled provinces are hidden and the rest sorted by Descrizione.
                province.Where(r => !r.IsDisabled).OrderBy(r => r.Descrizione).ToList().ForEach(r => Province.Add(r));
            }
        }

        private async Task ReloadComuni()
        {
            Comuni.Clear();

            if (Provincia != null)
            {
                var provincia = _Provincia;
                var comuni = await BL.Comune.GetComuniAsync(provincia.Id);
                if (provincia != _Provincia) return;
                Comuni.Clear();
                comuni.Where(r => !r.IsDisabled).OrderBy(r => r.Descrizione).ToList().ForEach(r => Comuni.Add(r));
            }
        }

        #endregion

        #region Metodi

        /// <summary>
        /// Resets selection, export flags and progress on every load; regions are fetched only on
        /// the first call and reused afterwards.
        /// </summary>
        public async Task LoadPanelData()
        {
            Regione = null;
            Provincia = null;
            Comune = null;
            IsExportPerRegione = false;
            IsExportPerProvincia = false;
            IsProgressVisible = false;

            // Fills Regioni only while it is empty or null, with enabled regions sorted by
            // Descrizione.
            if (!(Regioni?.Any() == true))
            {
                (await Regione.GetRegioniAsync()).Where(r => !r.IsDisabled).OrderBy(r => r.Descrizione).ToList().ForEach(r => Regioni.Add(r));
            }
        }

        #endregion

        private void Close()
        {
            TaskUtilities.FireAndForgetSafeAsync(CloseAsync(), this);
        }

        private async Task CloseAsync()
        {
            OnClosePanel();
        }

        private void ExportRegione()
        {
            TaskUtilities.FireAndForgetSafeAsync(ExportRegioneAsync(), this);
        }

        private async Task ExportRegioneAsync()
        {
            // A null province id makes Export take every enabled province of the region.
            if (Regione != null)
                await Export(Regione.Id, null);
        }

        private void ExportProvincia()
        {
            TaskUtilities.FireAndForgetSafeAsync(ExportProvinciaAsync(), this);
        }

        private async Task ExportProvinciaAsync()
        {
            // Needs both selections, since Export always requires a region id.
            if ((Regione != null) && (Provincia != null))
                await Export(Regione.Id, Provincia.Id);
        }

        /// <summary>
        /// Returns at once without a region id; cancelling the dialog or giving a blank file name
        /// ends it without exporting.
        /// </summary>
        private async Task Export(int? regioneId, int? provinciaId)
        {
            if (regioneId == null) return;

            VistaSaveFileDialog dialog = new VistaSaveFileDialog();
            dialog.OverwritePrompt = true;
            dialog.AddExtension = true;
            dialog.Title = "Esportazione dell'elenco dei comuni";
            dialog.DefaultExt = ".xlsx";
            dialog.Filter = "Files Excel|*.xlsx";

            if ((dialog.ShowDialog() == true) && !string.IsNullOrWhiteSpace(dialog.FileName))
            {
                List<int> provinceId = new List<int>();

                // A single province is exported alone; otherwise all enabled provinces of the
                // region, sorted by Descrizione, are used. This fetch sits before the try block,
                // so its failures do not reach the messages below.
                if (provinciaId.HasValue)
                    provinceId.Add(provinciaId.Value);
                else
                {
                    (await Provincia.GetProvinceAsync(regioneId.Value)).Where(r => !r.IsDisabled).OrderBy(r => r.Descrizione)
                        .ToList()
                        .ForEach(r => provinceId.Add(r.Id));
                }

                // Progress shows 0 of 1 until the exporter reports real counts.
                SetProgress(true, 0, 1);

                try
                {
                    List<Comune> comuni = new List<Comune>();
                    // Municipalities are gathered province by province, each batch sorted, so a
                    // region export is grouped in province order and then by municipality name.
                    foreach (int idProvincia in provinceId)
                        comuni.AddRange((await Rocks.BL.Comune.GetComuniAsync(idProvincia)).Where(r => !r.IsDisabled).OrderBy(r => r.Descrizione));

                    ExcelExportImport importer = new ExcelExportImport();
                    importer.RefreshProgress += Importer_RefreshProgress;

                    await importer.ExportComuni(dialog.FileName, comuni);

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
        /// Mirrors each exporter progress report into the bound progress properties.
        /// </summary>
        private void Importer_RefreshProgress(object sender, ExportImportEventArgs e)
        {
            SetProgress(true, e.CurrentRecord, e.NumRecords);
        }

        /// <summary>
        /// Omitted values become 0, so hiding the progress also resets current and maximum to 0.
        /// </summary>
        private void SetProgress(bool visible, int? current = null, int? maximum = null)
        {
            IsProgressVisible = visible;
            ProgressCurrent = current ?? 0;
            ProgressMaximum = maximum ?? 0;
        }
    }
}
