/*
 * Drives a four-page wizard that imports sites from an Excel macro file or an .rck data file into
 * the current region's database. Page 1 asks whether to append to or replace the existing sites.
 * Page 2 picks and loads a file, keeps only the region's sites and validates each one. Page 3
 * counts the database sites that overlap or would be replaced. Page 4 runs the import. WizardNext
 * and WizardBack move CurrentWizardPage and refresh the button flags, and entering pages 2–4
 * starts that page's setup task without awaiting it. ResetPanel must run first: it opens page 1
 * and clears the loaded data, which is otherwise kept in ElencoSiti and ImportResultDataItems
 * between pages.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DevExpress.Mvvm;
using Microsoft.EntityFrameworkCore;
using Ookii.Dialogs.Wpf;
using Rocks.BL;
using Rocks.DTS;
using Rocks.DTS.Models;
using Rocks.Utils;

namespace Rocks.ViewModels
{
    /// <summary>
    /// Relies on BaseRocksViewModel for SetProperty change notification and for the
    /// MessageBoxService used by every prompt here.
    /// </summary>
    public class ImportDataViewModel : BaseRocksViewModel
    {
        #region Commands
        /// <summary>
        /// Each command property builds a new DelegateCommand on every read. None passes a
        /// can-execute check, so the wrapped methods run whenever invoked and do their own
        /// guarding.
        /// </summary>
        public ICommand WizardNextCommand => new DelegateCommand(WizardNext);

        public ICommand WizardBackCommand => new DelegateCommand(WizardBack);

        public ICommand WizardCloseCommand => new DelegateCommand(WizardClose);

        public ICommand WizardFinishCommand => new DelegateCommand(WizardFinish);

        public ICommand SelectExcelCommand => new DelegateCommand(SelectExcel);

        public ICommand LoadSelectedExcelCommand => new DelegateCommand(LoadSelectedExcel);
        #endregion

        #region Methods
        /// <summary>
        /// Moves forward at most to page 4. The page is incremented before
        /// ProcessCurrentWizardPage, so the button flags match the new page. The page's setup task
        /// then runs fire-and-forget, and TaskUtilities routes its failures to this view model.
        /// Page 1 has no case because it is only reached through ResetPanel or Back.
        /// </summary>
        private void WizardNext()
        {
            if (CurrentWizardPage < 4)
            {
                CurrentWizardPage++;
                ProcessCurrentWizardPage();

                switch (CurrentWizardPage)
                {
                    case 2:
                        // ProcessCurrentWizardPage has just set AllowNext to true. SetWizardPage2
                        // then turns it off, so the user must load a valid file before advancing.
                        _ = TaskUtilities.FireAndForgetSafeAsync(SetWizardPage2(), this);
                        break;
                    case 3:
                        _ = TaskUtilities.FireAndForgetSafeAsync(SetWizardPage3(), this);
                        break;
                    case 4:
                        _ = TaskUtilities.FireAndForgetSafeAsync(SetWizardPage4(), this);
                        break;
                }
            }
        }
        /// <summary>
        /// Back runs no page setup, so the options, file and loaded sites of earlier pages stay as
        /// they were. Moving Next from page 1, by contrast, clears the file state of page 2.
        /// </summary>
        private void WizardBack()
        {
            if (CurrentWizardPage > 1)
            {
                CurrentWizardPage--;
                ProcessCurrentWizardPage();
            }
        }
        private void WizardClose() => OnClosePanel();
        /// <summary>
        /// ExecuteImport clears AllowFinish as its first step and sets it back only when the import
        /// fails.
        /// </summary>
        private void WizardFinish() => _ = TaskUtilities.FireAndForgetSafeAsync(ExecuteImport(), this);
        #endregion

        #region Properties
        /// <summary>
        /// Chooses both the file dialog filter and the importer class. The default, DataFile, means
        /// .rck files read by DataExportImport.
        /// </summary>
        public DataTypes DataType
        {
            get => _DataType;
            set => SetProperty(ref _DataType, value, nameof(DataType));
        }
        private DataTypes _DataType = DataTypes.DataFile;

        /// <summary>
        /// Stays 0 until ResetPanel sets it to 1. After that, the guards in WizardNext and
        /// WizardBack keep it within 1 to 4.
        /// </summary>
        public int CurrentWizardPage
        {
            get => _CurrentWizardPage;
            set => SetProperty(ref _CurrentWizardPage, value, nameof(CurrentWizardPage));
        }
        private int _CurrentWizardPage = 0;

        public bool AllowBack
        {
            get => _AllowBack;
            set => SetProperty(ref _AllowBack, value, nameof(AllowBack));
        }
        private bool _AllowBack = false;
        public bool ShowBack
        {
            get => _ShowBack;
            set => SetProperty(ref _ShowBack, value, nameof(ShowBack));
        }
        private bool _ShowBack = false;
        public bool AllowNext
        {
            get => _AllowNext;
            set => SetProperty(ref _AllowNext, value, nameof(AllowNext));
        }
        private bool _AllowNext = false;
        public bool ShowNext
        {
            get => _ShowNext;
            set => SetProperty(ref _ShowNext, value, nameof(ShowNext));
        }
        private bool _ShowNext = false;
        public bool AllowFinish
        {
            get => _AllowFinish;
            set => SetProperty(ref _AllowFinish, value, nameof(AllowFinish));
        }
        private bool _AllowFinish = false;
        public bool ShowFinish
        {
            get => _ShowFinish;
            set => SetProperty(ref _ShowFinish, value, nameof(ShowFinish));
        }
        private bool _ShowFinish = false;
        /// <summary>
        /// This option and ImportDeleteExistingSites work as a pair: Next is allowed only when
        /// exactly one of them is true. Both false, as SetWizardPage1 leaves them, gives false !=
        /// false, so AllowNext is false. Setting this one to true gives true.
        /// </summary>
        public bool ImportAppendSites
        {
            get => _ImportAppendSites;
            set
            {
                SetProperty(ref _ImportAppendSites, value, nameof(ImportAppendSites));
                // Runs after SetProperty, so the comparison sees the new value.
                AllowNext = ImportAppendSites != ImportDeleteExistingSites;
            }
        }
        private bool _ImportAppendSites = false;
        public bool ImportDeleteExistingSites
        {
            get => _ImportDeleteExistingSites;
            set
            {
                SetProperty(ref _ImportDeleteExistingSites, value, nameof(ImportDeleteExistingSites));
                AllowNext = ImportAppendSites != ImportDeleteExistingSites;
            }
        }
        private bool _ImportDeleteExistingSites = false;
        public string SelectedFile
        {
            get => _SelectedFile;
            set => SetProperty(ref _SelectedFile, value, nameof(SelectedFile));
        }
        private string _SelectedFile;
        public bool ShowSelectedFileMessage
        {
            get => _ShowSelectedFileMessage;
            set => SetProperty(ref _ShowSelectedFileMessage, value, nameof(ShowSelectedFileMessage));
        }
        private bool _ShowSelectedFileMessage = false;
        public bool ShowSelectedFileErrors
        {
            get => _ShowSelectedFileErrors;
            set => SetProperty(ref _ShowSelectedFileErrors, value, nameof(ShowSelectedFileErrors));
        }
        private bool _ShowSelectedFileErrors = false;
        public bool ShowSelectedFileOk
        {
            get => _ShowSelectedFileOk;
            set => SetProperty(ref _ShowSelectedFileOk, value, nameof(ShowSelectedFileOk));
        }
        private bool _ShowSelectedFileOk = false;
        public string SelectedFileMessage
        {
            get => _SelectedFileMessage;
            set => SetProperty(ref _SelectedFileMessage, value, nameof(SelectedFileMessage));
        }
        private string _SelectedFileMessage;
        /// <summary>
        /// Holds the file's sites for the current region. It is assigned only after the region and
        /// duplicate-code checks pass, and page 3 reads it in append mode.
        /// </summary>
        private BL.Sito[] ElencoSiti { get; set; }
        /// <summary>
        /// Holds the per-row import results with their validation, set once validation finishes.
        /// ExecuteImport imports only the rows without errors.
        /// </summary>
        private ImportResultData.ImportResultDataItem[] ImportResultDataItems { get; set; }
        /// <summary>
        /// Means different things per mode. In append mode it is the number of distinct regional
        /// codes found in both the file and the database. In replace mode it is the total count of
        /// the region's sites in the database.
        /// </summary>
        public int NumSitiDb
        {
            get => _NumSitiDb;
            set => SetProperty(ref _NumSitiDb, value, nameof(NumSitiDb));
        }
        private int _NumSitiDb;
        public bool IsErrorsInExcelSites
        {
            get => _IsErrorsInExcelSites;
            set => SetProperty(ref _IsErrorsInExcelSites, value, nameof(IsErrorsInExcelSites));
        }
        private bool _IsErrorsInExcelSites = false;
        /// <summary>
        /// The number of loaded rows with no validation error. Rows whose Validazione is null count
        /// as valid.
        /// </summary>
        public int NumValidSitesToLoad
        {
            get => _NumValidSitesToLoad;
            set => SetProperty(ref _NumValidSitesToLoad, value, nameof(NumValidSitesToLoad));
        }
        private int _NumValidSitesToLoad;
        public ObservableCollection<ExcelSiteErrorData> ErrorsPerRegionalCode
        {
            get => _ErrorsPerRegionalCode;
            set => SetProperty(ref _ErrorsPerRegionalCode, value, nameof(ErrorsPerRegionalCode));
        }
        private ObservableCollection<ExcelSiteErrorData> _ErrorsPerRegionalCode;
        /// <summary>
        /// Choosing an error row publishes that row's messages. A null selection sets
        /// SelectedErrorMessages to null.
        /// </summary>
        public ExcelSiteErrorData SelectedErrorRegionalCode
        {
            get => _SelectedErrorRegionalCode;
            set
            {
                SetProperty(ref _SelectedErrorRegionalCode, value, nameof(SelectedErrorRegionalCode));
                SelectedErrorMessages = value?.Messages;
            }
        }
        private ExcelSiteErrorData _SelectedErrorRegionalCode;
        public string[] SelectedErrorMessages
        {
            get => _SelectedErrorMessages;
            set => SetProperty(ref _SelectedErrorMessages, value, nameof(SelectedErrorMessages));
        }
        private string[] _SelectedErrorMessages;

        /// <summary>
        /// The three progress properties are written only by SetProgress.
        /// </summary>
        public bool IsProgressVisible
        {
            get => _IsProgressVisible;
            set => SetProperty(ref _IsProgressVisible, value, nameof(IsProgressVisible));
        }
        private bool _IsProgressVisible = false;

        public int ProgressMaximum
        {
            get => _ProgressMaximum;
            set => SetProperty(ref _ProgressMaximum, value, nameof(ProgressMaximum));
        }
        private int _ProgressMaximum = 0;

        public int ProgressCurrent
        {
            get => _ProgressCurrent;
            set => SetProperty(ref _ProgressCurrent, value, nameof(ProgressCurrent));
        }
        private int _ProgressCurrent = 0;

        public bool ShowAddSitesMode
        {
            get => _ShowAddSitesMode;
            set => SetProperty(ref _ShowAddSitesMode, value, nameof(ShowAddSitesMode));
        }
        private bool _ShowAddSitesMode = false;
        public bool ShowReplaceSitesMode
        {
            get => _ShowReplaceSitesMode;
            set => SetProperty(ref _ShowReplaceSitesMode, value, nameof(ShowReplaceSitesMode));
        }
        private bool _ShowReplaceSitesMode = false;
        /// <summary>
        /// Of this pair, only IsImportNewOnly is read by ExecuteImport. When it is true, sites
        /// already in the database are skipped rather than updated.
        /// </summary>
        public bool IsImportOverwrite
        {
            get => _IsImportOverwrite;
            set => SetProperty(ref _IsImportOverwrite, value, nameof(IsImportOverwrite));
        }
        private bool _IsImportOverwrite = false;
        public bool IsImportNewOnly
        {
            get => _IsImportNewOnly;
            set => SetProperty(ref _IsImportNewOnly, value, nameof(IsImportNewOnly));
        }
        private bool _IsImportNewOnly = false;
        #endregion

        /// <summary>
        /// Back is shown on pages 2–4, Next on 1–3, and Finish only on 4. Show and Allow get the
        /// same value here, and later page logic narrows the Allow flags.
        /// </summary>
        private void ProcessCurrentWizardPage()
        {
            ShowBack = CurrentWizardPage > 1;
            AllowBack = CurrentWizardPage > 1;

            ShowNext = CurrentWizardPage < 4;
            AllowNext = CurrentWizardPage < 4;

            ShowFinish = CurrentWizardPage == 4;
            AllowFinish = CurrentWizardPage == 4;
        }
        /// <summary>
        /// Starts with a fresh DbContext so nothing tracked by an earlier run remains, clears any
        /// loaded data, then moves to page 1. The page 1 setup is launched without being awaited.
        /// </summary>
        public async Task ResetPanel()
        {
            WorkingSession.Current.ResetDbContext();

            ElencoSiti = null;
            ImportResultDataItems = null;

            CurrentWizardPage = 1;
            ProcessCurrentWizardPage();

            _ = TaskUtilities.FireAndForgetSafeAsync(SetWizardPage1(), this);
        }
        /// <summary>
        /// Clearing both options sets AllowNext to false through their setters. This overrides the
        /// true value that ProcessCurrentWizardPage has just set, so Next stays off until an option
        /// is chosen.
        /// </summary>
        private async Task SetWizardPage1()
        {
            ImportAppendSites = false;
            ImportDeleteExistingSites = false;
        }
        /// <summary>
        /// Discards everything from an earlier file. The error list and message list become empty
        /// instances rather than null.
        /// </summary>
        private async Task SetWizardPage2()
        {
            ElencoSiti = null;
            ImportResultDataItems = null;

            SelectedFile = null;
            SelectedFileMessage = null;
            ShowSelectedFileMessage = false;
            ShowSelectedFileOk = false;

            AllowNext = false;

            ShowSelectedFileErrors = false;
            ErrorsPerRegionalCode = new ObservableCollection<ExcelSiteErrorData>();
            SelectedErrorRegionalCode = null;
            SelectedErrorMessages = new string[] { };
        }
        /// <summary>
        /// Only picks a path; LoadSelectedExcel does the loading. A cancelled dialog or a blank
        /// name leaves the earlier selection and its results in place. A new pick drops the loaded
        /// sites and disables Next until the new file is loaded.
        /// </summary>
        public void SelectExcel()
        {
            var dlg = new VistaOpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.AddExtension = true;
            dlg.Title = "Caricamento di un elenco di siti";

            if (DataType == DataTypes.Excel)
            {
                dlg.DefaultExt = ".xlsm";
                dlg.Filter = "Files Excel con macro|*.xlsm";
            }
            else
            {
                dlg.DefaultExt = ".rck";
                dlg.Filter = "Files dati Rocks|*.rck";
            }

            var result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, and null is treated as not confirmed.
            if ((result ?? false) && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                ElencoSiti = null;

                AllowNext = false;

                ShowSelectedFileOk = false;
                ShowSelectedFileMessage = false;
                SelectedFile = dlg.FileName;
            }
        }
        private void LoadSelectedExcel() => _ = TaskUtilities.FireAndForgetSafeAsync(LoadSelectedExcelAsync(), this);
        /// <summary>
        /// Loads and validates the selected file. It first resets every result flag and the error
        /// list, so a failed or rejected load leaves AllowNext false and ElencoSiti null.
        /// </summary>
        private async Task LoadSelectedExcelAsync()
        {
            if (string.IsNullOrWhiteSpace(SelectedFile))
            {
                _ = MessageBoxService.Show("Selezionare il file Excel da caricare.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            ElencoSiti = null;

            AllowNext = false;

            ShowSelectedFileOk = false;
            ShowSelectedFileMessage = false;
            ShowSelectedFileErrors = false;
            SelectedFileMessage = null;

            ErrorsPerRegionalCode = new ObservableCollection<ExcelSiteErrorData>();
            SelectedErrorRegionalCode = null;
            SelectedErrorMessages = new string[] { };

            await SetProgress(0, 0);
            // Progress events raised by the importer are forwarded to SetProgress through
            // Importer_RefreshProgress.
            IExportImport importer = DataType == DataTypes.Excel ? new ExcelExportImport() : new DataExportImport();
            importer.RefreshProgress += Importer_RefreshProgress;

            try
            {
                var result = await importer.Import(SelectedFile);
                await SetProgress(1, 1);

                // Keeps only the sites whose Regione equals the session's region, then removes the
                // other rows from result.Items. This way the validation loop and the later counts
                // see only the region's rows.
                BL.Sito[] importedSites = result.Items.Select(r => r.Sito).ToArray();
                importedSites = importedSites.Where(r => WorkingSession.Current.Regione.Equals(r.Regione)).ToArray();
                result.Items.RemoveAll(r => !importedSites.Contains(r.Sito));
                if (!importedSites.Any())
                {
                    await SetProgress(0, 0);
                    ShowSelectedFileMessage = true;
                    SelectedFileMessage = "Il file selezionato non contiene nessun sito per la regione di competenza.";
                    return;
                }
                // Blank codes are ignored and codes are trimmed before grouping, so " A1" and "A1"
                // collide. A single duplicate rejects the whole file.
                if (importedSites.Where(r => !string.IsNullOrWhiteSpace(r.CodiceRegionale)).GroupBy(r => r.CodiceRegionale.Trim()).Where(r => r.Count() > 1).Any())
                {
                    await SetProgress(0, 0);
                    ShowSelectedFileMessage = true;
                    SelectedFileMessage = "Nel file selezionato sono presenti più siti con lo stesso codice regionale. Non è possibile utilizzare lo stesso codice regionale per più siti.";
                    return;
                }

                ElencoSiti = importedSites;

                int count = 0;
                // The progress call passes count before incrementing it, so three rows report 0/3,
                // 1/3 and 2/3, and 3/3 follows after the loop.
                foreach (var resultItem in result.Items)
                {
                    await SetProgress(count++, result.Items.Count);

                    var sito = resultItem.Sito;
                    // Business validation from SitoBL is added to each row's Validazione under the
                    // failing field type, next to whatever the importer recorded. Blank messages
                    // are dropped.
                    var sitoValidation = await SitoBL.Current.CheckWarningsOrErrors(sito, true);
                    if (sitoValidation.IsError)
                    {
                        foreach (var error in sitoValidation.GetErrors())
                        {
                            foreach (var errorMessage in error.Messages)
                            {
                                if (!string.IsNullOrWhiteSpace(errorMessage))
                                    await resultItem.Validazione.AddErrorInfoOr(error.CampoType, true, errorMessage);
                            }
                        }
                    }
                }

                await SetProgress(result.Items.Count, result.Items.Count);
                ImportResultDataItems = result.Items.ToArray();
                await SetProgress(0, 0);

                // Each row with errors becomes one list entry. Example: 10 rows with 3 in error
                // give 3 entries, NumValidSitesToLoad 7, and Next enabled. If all 10 failed, Next
                // would stay off.
                if (result.Items.Any(r => r.Validazione?.IsError ?? false))
                {
                    result.Items.Where(r => r.Validazione?.IsError ?? false).ToList().ForEach(r => ErrorsPerRegionalCode.Add(new ExcelSiteErrorData()
                    {
                        RowCode = $"Riga {r.NumRow} - Codice regionale: {r.Sito.CodiceRegionale}",
                        Messages = r.Validazione.GetErrors().SelectMany(c => c.Messages).ToArray()
                    }));

                    NumValidSitesToLoad = result.Items.Count(r => !(r.Validazione?.IsError ?? false));

                    ShowSelectedFileErrors = true;
                    AllowNext = NumValidSitesToLoad > 0;
                }
                else
                {
                    NumValidSitesToLoad = result.Items.Count();

                    ShowSelectedFileOk = true;
                    AllowNext = true;
                }
            }
            catch (Exception)
            {
                await SetProgress(0, 0);
                _ = MessageBoxService.Show($"Errore nel caricamento del file selezionato.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The region id falls back to 0 when the session has no region. Append mode counts the
        /// distinct non-blank codes, compared as stored without trimming, that appear in both the
        /// file and the database, and defaults to overwriting. Replace mode counts all of the
        /// region's database sites.
        /// </summary>
        private async Task SetWizardPage3()
        {
            int regioneId = WorkingSession.Current.Regione?.Id ?? 0;
            if (ImportAppendSites)
            {
                string[] codiciRegionaliExcel = ElencoSiti.Select(r => r.CodiceRegionale).Distinct().Where(r => !string.IsNullOrWhiteSpace(r)).ToArray();
                string[] codiciRegionaliDb = await WorkingSession.Current.DbContext.Siti.Where(r => r.IdRegione == regioneId).Select(r => r.CodiceRegionale).Distinct().Where(r => !string.IsNullOrWhiteSpace(r)).ToArrayAsync();
                NumSitiDb = codiciRegionaliExcel.Intersect(codiciRegionaliDb).Count();
                ShowAddSitesMode = (NumSitiDb > 0);
                ShowReplaceSitesMode = false;
                IsImportOverwrite = true;
                IsImportNewOnly = false;
            }
            else
            {
                NumSitiDb = await WorkingSession.Current.DbContext.Siti.Where(r => r.IdRegione == regioneId).CountAsync();
                ShowAddSitesMode = false;
                ShowReplaceSitesMode = NumSitiDb > 0;
                IsImportNewOnly = false;
            }
        }
        /// <summary>
        /// Entering the last page only hides the progress bar.
        /// </summary>
        private async Task SetWizardPage4()
        {
            await SetProgress(0, 0);
        }

        /// <summary>
        /// Each importer event starts its own fire-and-forget progress update.
        /// </summary>
        private void Importer_RefreshProgress(object sender, ExportImportEventArgs e) => _ = TaskUtilities.FireAndForgetSafeAsync(Importer_RefreshProgressAsync(sender, e), this);
        private async Task Importer_RefreshProgressAsync(object sender, ExportImportEventArgs e)
        {
            await SetProgress(e.CurrentRecord, e.NumRecords);
        }
        /// <summary>
        /// Passing numRecords 0 hides the bar, so (0, 0) acts as a reset. The awaited
        /// one-millisecond delay yields so the dispatcher can render between the steps of the
        /// import loops.
        /// </summary>
        private async Task SetProgress(int currentRecord, int numRecords)
        {
            IsProgressVisible = numRecords > 0;
            ProgressCurrent = currentRecord;
            ProgressMaximum = numRecords;

            await Task.Delay(1);
        }

        public event EventHandler ListChanged;
        /// <summary>
        /// Raised only after a successful import, just before ClosePanel.
        /// </summary>
        protected void OnListChanged() { if (ListChanged != null) ListChanged(this, EventArgs.Empty); }

        public void Close() => OnClosePanel();

        public event EventHandler ClosePanel;
        /// <summary>
        /// Raised by Close, by WizardClose and after a successful import.
        /// </summary>
        protected void OnClosePanel() { if (ClosePanel != null) ClosePanel(this, EventArgs.Empty); }

        #region Execute Import
        /// <summary>
        /// Imports only the rows without errors, into a fresh DbContext. In replace mode, database
        /// sites whose trimmed code is not among those rows are deleted first. Example: the
        /// database holds A, B and C, and the file's valid rows are A and D. B and C are deleted, A
        /// is updated and D is inserted, with the progress maximum at 2 + 3 = 5.
        /// </summary>
        private async Task ExecuteImport()
        {
            try
            {
                AllowFinish = false;
                WorkingSession.Current.ResetDbContext();

                var sites = ImportResultDataItems.Where(r => !(r.Validazione?.IsError ?? false)).ToArray();
                int maxSites = sites.Length;
                int current = 0;
                await SetProgress(current, maxSites);

                if (ImportDeleteExistingSites)
                {
                    // In replace mode the database sites are loaded and the progress maximum grows
                    // by their count, so the deletions and the inserts share one progress bar.
                    var siteDbItems = await SitoBL.Current.GetSites(WorkingSession.Current.Regione.Id, false);
                    maxSites += siteDbItems.Count();

                    foreach (BL.Sito siteDb in siteDbItems)
                    {
                        await SetProgress(current++, maxSites);
                        if (!sites.Any(r => r.Sito.CodiceRegionale?.Trim() == siteDb.CodiceRegionale?.Trim()))
                        {
                            await SitoBL.Current.Delete(siteDb.ID, true);
                        }
                    }
                }

                foreach (ImportResultData.ImportResultDataItem site in sites)
                {
                    await SetProgress(current++, maxSites);

                    // Looks up an existing site by region and trimmed regional code. With no match
                    // the site is inserted. With a match it is updated, unless only new sites are
                    // wanted.
                    int? idSitoSelected = await WorkingSession.Current.DbContext.Siti.Where(s => s.IdRegione == WorkingSession.Current.Regione.Id && s.CodiceRegionale != null && s.CodiceRegionale.Trim() == site.Sito.CodiceRegionale.Trim()).Select(r => (int?)r.ID).FirstOrDefaultAsync();
                    if (idSitoSelected == null)
                    {
                        await SitoBL.Current.Insert(site.Sito, false);
                    }
                    else if (!IsImportNewOnly)
                    {
                        // Copies the database ID onto the imported entity so Update targets the
                        // existing row.
                        site.Sito.ID = idSitoSelected.Value;
                        await SitoBL.Current.Update(site.Sito, false);
                    }
                }

                await SetProgress(sites.Length, sites.Length);
                // Insert and Update are called with false, and the changes are saved once after
                // the loop.
                await WorkingSession.Current.DbContext.SaveChangesAsync();

                // The context is reset again before the regional ranking is recalculated.
                WorkingSession.Current.ResetDbContext();

                await SitoBL.Current.RecalculateRegionalRanking();

                await SetProgress(0, 0);

                _ = MessageBoxService.Show($"Caricamento completato.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                OnListChanged();
                OnClosePanel();
            }
            catch (Exception)
            {
                // Resetting the context drops unsaved changes. Re-enabling Finish lets the user
                // try the import again.
                WorkingSession.Current.ResetDbContext();
                await SetProgress(0, 0);
                AllowFinish = true;
                _ = MessageBoxService.Show($"Errore nel caricamento del file selezionato.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion

        /// <summary>
        /// Turns any exception into one generic message box through the owning view model; the
        /// exception details are not shown.
        /// </summary>
        private class ErrorHandler : IErrorHandler
        {
            ImportDataViewModel _ViewModel;
            public ErrorHandler(ImportDataViewModel viewModel) => _ViewModel = viewModel;
            public void HandleError(Exception ex) => _ = _ViewModel.MessageBoxService.Show($"Si è verificato un errore durante l'esecuzione dell'operazione richiesta.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

        /// <summary>
        /// DataFile selects .rck files and DataExportImport. Excel selects .xlsm files and
        /// ExcelExportImport.
        /// </summary>
        public enum DataTypes
        {
            DataFile,
            Excel
        }

        /// <summary>
        /// One entry per row with errors. RowCode combines the row number and the regional code,
        /// and Messages holds all of that row's error messages flattened into one array.
        /// </summary>
        public class ExcelSiteErrorData : BaseRocksViewModel
        {
            public string RowCode
            {
                get => _RowCode;
                set => SetProperty(ref _RowCode, value, nameof(RowCode));
            }
            private string _RowCode;
            public string[] Messages
            {
                get => _Messages;
                set => SetProperty(ref _Messages, value, nameof(Messages));
            }
            private string[] _Messages;
        }
    }
}
