/*
 * Drives the main window: it owns the Sito grid, the cascading Regione/Provincia/Comune filter
 * lists and a set of child panel view models whose close and list-changed events it handles. The
 * constructor creates and wires every panel, then queues startup on the dispatcher; startup
 * upgrades the database, fills the Regioni list, restores the selection kept in
 * WorkingSession.Current, builds the grid source and starts cloud integration. The cloud
 * DataAvailable callback then decides registration, data alignment, the working-Regione prompt and
 * the disclaimer. Any selection change goes through the *_Int methods, then LoadData rebuilds the
 * grid query and ForceReloadDataFromDb refreshes it and asks the view for its filtered rows. Most
 * commands are thin synchronous wrappers that hand an async Task to
 * TaskUtilities.FireAndForgetSafeAsync.
 */
using DevExpress.Data.Async.Helpers;
using DevExpress.Data.Linq;
using DevExpress.Mvvm;
using DevExpress.Mvvm.Xpf;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Ookii.Dialogs.Wpf;
using Rocks.BL;
using Rocks.Common.Utils;
using Rocks.DL;
using Rocks.DL.Entities;
using Rocks.Helpers;
using Rocks.RocksServices;
using Rocks.Utils;
using Rocks.Utils.Exceptions;
using Rocks.Views;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using static Rocks.Views.RocksSplashScreen;
using Sito = Rocks.DL.Entities.Sito;
using Regione = Rocks.BL.Regione;
using Provincia = Rocks.BL.Provincia;
using Comune = Rocks.BL.Comune;

namespace Rocks.ViewModels
{
    /// <summary>
    /// Most persistent state lives in WorkingSession.Current (selected Regione, Provincia, Comune
    /// and the DbContext); this class mirrors it into bindable lists and texts and rebuilds the
    /// grid query whenever it changes.
    /// </summary>
    public class MainViewModel : BaseRocksViewModel, IDataFiltering
    {
        #region Booleans
        /// <summary>
        /// Constant value for bindings; the setter discards whatever is written, so a two-way
        /// binding can target it without altering it.
        /// </summary>
        public bool BooleanTrue
        {
            get { return true; }
            set { }
        }

        /// <summary>
        /// Same as BooleanTrue, but always reads false.
        /// </summary>
        public bool BooleanFalse
        {
            get { return false; }
            set { }
        }

        #endregion Booleans

        #region Start

        /// <summary>
        /// Executed once by the constructor through the dispatcher to begin
        /// InitializeMainViewModel; like every command property here it returns a new command
        /// object on each read.
        /// </summary>
        public DelegateCommand StartProgressCommand { get { return new DelegateCommand(StartProgress); } }

        #endregion Start

        #region Sites (Siti)

        /// <summary>
        /// Opens the wizard on an empty site, but only after the working-Regione check in
        /// AddNewSiteAsync passes.
        /// </summary>
        public ICommand AddNewSiteCommand { get { return new DelegateCommand(AddNewSite); } }

        /// <summary>
        /// The int variant takes a site ID directly; the object variant takes a grid row and
        /// unwraps the Sito from it before calling the same edit path.
        /// </summary>
        public ICommand EditSiteCommand { get { return new RelayCommand<int>(EditSite); } }
        public ICommand EditSiteCommand2 { get { return new RelayCommand<object>(EditSite2); } }

        /// <summary>
        /// Same split as the edit commands: ID or grid row, both ending in DeleteSite_Int.
        /// </summary>
        public ICommand DeleteSiteCommand { get { return new RelayCommand<int>(DeleteSite); } }
        public ICommand DeleteSiteCommand2 { get { return new RelayCommand<object>(DeleteSite2); } }

        /// <summary>
        /// Refreshes the existing grid source without rebuilding the query, so current filters stay
        /// in place.
        /// </summary>
        public ICommand RefreshList { get { return new DelegateCommand(DoRefreshList); } }

        #endregion Sites (Siti)

        #region Import/Export

        /// <summary>
        /// The four import/export commands share two panels, ImportData and ExportData; each sets
        /// the panel's DataType (Excel or DataFile) before resetting and showing it.
        /// </summary>
        public ICommand MenuImportExcelCommand { get { return new DelegateCommand(MenuImportExcel); } }

        public ICommand MenuExportExcelCommand { get { return new DelegateCommand(MenuExportExcel); } }

        public ICommand MenuImportFileDatiCommand { get { return new DelegateCommand(MenuImportFileDati); } }

        public ICommand MenuExportFileDatiCommand { get { return new DelegateCommand(MenuExportFileDati); } }

        #region Browsing (Navigazione)

        /// <summary>
        /// Shows the panel and then loads its data, so the panel is visible while loading.
        /// </summary>
        public ICommand BrowseComuniCommand { get { return new DelegateCommand(ShowBrowseComuni); } }

        public ICommand BrowseSinCommand { get { return new DelegateCommand(ShowBrowseSin); } }

        #endregion Browsing (Navigazione)

        #endregion Import/Export

        #region Regioni + Province

        /// <summary>
        /// The int argument is the Id of the clicked RegioneProvinciaData; a negative Id is the
        /// "(tutte)" entry and clears that level and every level below it.
        /// </summary>
        public ICommand RegioneSelectedCommand { get { return new RelayCommand<int>(RegioneSelected); } }

        public ICommand ProvinciaSelectedCommand { get { return new RelayCommand<int>(ProvinciaSelected); } }

        public ICommand ComuneSelectedCommand { get { return new RelayCommand<int>(ComuneSelected); } }


        /// <summary>
        /// Stays false until the cloud callback reports a working connection; also set from
        /// PingCloud.
        /// </summary>
        private bool _InternetConnectionIsWorking;
        public bool InternetConnectionIsWorking { get => _InternetConnectionIsWorking; set => SetProperty(ref _InternetConnectionIsWorking, value); }

        /// <summary>
        /// These three broadcast properties are always set together by ShowBroadcastedMessages.
        /// </summary>
        private bool _BroadcastedMessagesAvailable;
        public bool BroadcastedMessagesAvailable { get => _BroadcastedMessagesAvailable; set => SetProperty(ref _BroadcastedMessagesAvailable, value); }

        private int _BroadcastedMessagesCount;
        public int BroadcastedMessagesCount { get => _BroadcastedMessagesCount; set => SetProperty(ref _BroadcastedMessagesCount, value); }

        private ObservableCollection<string> _BroadcastedMessages;
        public ObservableCollection<string> BroadcastedMessages { get => _BroadcastedMessages; set => SetProperty(ref _BroadcastedMessages, value); }


        /// <summary>
        /// Caption texts built only by SetRegioneProvinciaSelectionTexts from the session
        /// selection, e.g. "Regione" when none is chosen or "Regione: " plus its Descrizione.
        /// </summary>
        private string _RegioneSelection;
        public string RegioneSelection { get => _RegioneSelection; set => SetProperty(ref _RegioneSelection, value); }

        private string _ProvinciaSelection;
        public string ProvinciaSelection { get => _ProvinciaSelection; set => SetProperty(ref _ProvinciaSelection, value); }

        private string _ComuneSelection;
        public string ComuneSelection { get => _ComuneSelection; set => SetProperty(ref _ComuneSelection, value); }



        /// <summary>
        /// Panel visibility flags; the menu handlers set IsWizardVisible to false before raising
        /// one of these, so the wizard and the import/export panel are not shown together.
        /// </summary>
        private bool _IsImportDataVisible;
        public bool IsImportDataVisible { get => _IsImportDataVisible; set => SetProperty(ref _IsImportDataVisible, value); }

        private bool _IsExportDataVisible;
        public bool IsExportDataVisible { get => _IsExportDataVisible; set => SetProperty(ref _IsExportDataVisible, value); }


        /// <summary>
        /// Province and Comuni are rebuilt by the selection methods with a "(tutte)" entry of Id -1
        /// first, followed by the entries sorted by Descrizione; Regioni is filled only from
        /// GetRegioniAsync.
        /// </summary>
        private ObservableCollection<RegioneProvinciaData> _Regioni;
        public ObservableCollection<RegioneProvinciaData> Regioni { get => _Regioni; set => SetProperty(ref _Regioni, value); }

        private ObservableCollection<RegioneProvinciaData> _Province;
        public ObservableCollection<RegioneProvinciaData> Province { get => _Province; set => SetProperty(ref _Province, value); }

        private ObservableCollection<RegioneProvinciaData> _Comuni;
        public ObservableCollection<RegioneProvinciaData> Comuni { get => _Comuni; set => SetProperty(ref _Comuni, value); }

        /// <summary>
        /// The ColumnVisibility* flags are not used for filtering; ExportPdfSitiAsync copies them
        /// into the report's ColumnsVisibility so the PDF shows the same sections as the grid.
        /// </summary>
        private bool _ColumnVisibilitySez01;
        public bool ColumnVisibilitySez01 { get => _ColumnVisibilitySez01; set => SetProperty(ref _ColumnVisibilitySez01, value); }

        private bool _ColumnVisibilitySez02;
        public bool ColumnVisibilitySez02 { get => _ColumnVisibilitySez02; set => SetProperty(ref _ColumnVisibilitySez02, value); }

        private bool _ColumnVisibilityFontiDato;
        public bool ColumnVisibilityFontiDato { get => _ColumnVisibilityFontiDato; set => SetProperty(ref _ColumnVisibilityFontiDato, value); }

        private bool _ColumnVisibilitySez03;
        public bool ColumnVisibilitySez03 { get => _ColumnVisibilitySez03; set => SetProperty(ref _ColumnVisibilitySez03, value); }

        private bool _ColumnVisibilitySez04;
        public bool ColumnVisibilitySez04 { get => _ColumnVisibilitySez04; set => SetProperty(ref _ColumnVisibilitySez04, value); }

        private bool _ColumnVisibilitySez05;
        public bool ColumnVisibilitySez05 { get => _ColumnVisibilitySez05; set => SetProperty(ref _ColumnVisibilitySez05, value); }

        private bool _ColumnVisibilitySez06;
        public bool ColumnVisibilitySez06 { get => _ColumnVisibilitySez06; set => SetProperty(ref _ColumnVisibilitySez06, value); }

        private bool _ColumnVisibilitySez07;
        public bool ColumnVisibilitySez07 { get => _ColumnVisibilitySez07; set => SetProperty(ref _ColumnVisibilitySez07, value); }

        #endregion Regioni + Province

        #region Disclaimer

        private bool _DisclaimerVisible;
        public bool DisclaimerVisible { get => _DisclaimerVisible; set => SetProperty(ref _DisclaimerVisible, value); }

        private bool _AboutVisible;
        public bool AboutVisible { get => _AboutVisible; set => SetProperty(ref _AboutVisible, value); }

        private bool _IsSelectWorkingRegioneVisible;
        public bool IsSelectWorkingRegioneVisible { get => _IsSelectWorkingRegioneVisible; set => SetProperty(ref _IsSelectWorkingRegioneVisible, value); }

        /// <summary>
        /// Guards the disclaimer so ProcessDisclaimer raises it at most once until
        /// InitializeMainViewModel resets this to false.
        /// </summary>
        private bool DisclaimerDisplayed { get; set; }

        #endregion Disclaimer

        #region Panels

        /// <summary>
        /// Each child panel below is created once in the constructor, where its events are
        /// subscribed; an instance assigned later through a setter would not have those handlers
        /// attached.
        /// </summary>
        private DisclaimerViewModel _Disclaimer;
        public DisclaimerViewModel Disclaimer { get => _Disclaimer; set => SetProperty(ref _Disclaimer, value); }

        private AboutViewModel _About;
        public AboutViewModel About { get => _About; set => SetProperty(ref _About, value); }

        private SelectWorkingRegioneViewModel _SelectWorkingRegione;
        public SelectWorkingRegioneViewModel SelectWorkingRegione { get => _SelectWorkingRegione; set => SetProperty(ref _SelectWorkingRegione, value); }

        private bool _IsWizardVisible;
        public bool IsWizardVisible { get => _IsWizardVisible; set => SetProperty(ref _IsWizardVisible, value); }

        /// <summary>
        /// The wizard handles both new and existing sites; its SitiListChanged event makes this
        /// view model refresh the grid.
        /// </summary>
        private Wizard _Wizard;
        public Wizard Wizard { get => _Wizard; set => SetProperty(ref _Wizard, value); }


        private bool _IsCriteriRegionaliVisible;
        public bool IsCriteriRegionaliVisible { get => _IsCriteriRegionaliVisible; set => SetProperty(ref _IsCriteriRegionaliVisible, value); }

        private CriteriRegionaliViewModel _CriteriRegionali;
        public CriteriRegionaliViewModel CriteriRegionali { get => _CriteriRegionali; set => SetProperty(ref _CriteriRegionali, value); }


        private ExportDataViewModel _ExportData;
        public ExportDataViewModel ExportData { get => _ExportData; set => SetProperty(ref _ExportData, value); }

        private ImportDataViewModel _ImportData;
        public ImportDataViewModel ImportData { get => _ImportData; set => SetProperty(ref _ImportData, value); }


        private bool _IsBrowseComuniVisible;
        public bool IsBrowseComuniVisible { get => _IsBrowseComuniVisible; set => SetProperty(ref _IsBrowseComuniVisible, value); }

        private BrowseComuniViewModel _BrowseComuni;
        public BrowseComuniViewModel BrowseComuni { get => _BrowseComuni; set => SetProperty(ref _BrowseComuni, value); }


        private bool _IsBrowseSinVisible;
        public bool IsBrowseSinVisible { get => _IsBrowseSinVisible; set => SetProperty(ref _IsBrowseSinVisible, value); }

        private BrowseSinViewModel _BrowseSin;
        public BrowseSinViewModel BrowseSin { get => _BrowseSin; set => SetProperty(ref _BrowseSin, value); }


        private bool _IsProxySettingsVisible;
        public bool IsProxySettingsVisible { get => _IsProxySettingsVisible; set => SetProperty(ref _IsProxySettingsVisible, value); }

        private bool _IsCloudSettingsVisible;
        public bool IsCloudSettingsVisible { get => _IsCloudSettingsVisible; set => SetProperty(ref _IsCloudSettingsVisible, value); }

        /// <summary>
        /// Part of the grid filter: while false, GetQueryForGrid returns no rows. Only the
        /// CheckRegistration cloud callback changes it.
        /// </summary>
        private bool _IsUserRegistered;
        public bool IsUserRegistered { get => _IsUserRegistered; set => SetProperty(ref _IsUserRegistered, value); }

        /// <summary>
        /// Closing this panel while IsUserRegistered is still false shuts the application down.
        /// </summary>
        private bool _IsUserRegistrationVisible;
        public bool IsUserRegistrationVisible { get => _IsUserRegistrationVisible; set => SetProperty(ref _IsUserRegistrationVisible, value); }


        private bool _IsConsolidateDbVisible;
        public bool IsConsolidateDbVisible { get => _IsConsolidateDbVisible; set => SetProperty(ref _IsConsolidateDbVisible, value); }

        private ConsolidateDbViewModel _ConsolidateDb;
        public ConsolidateDbViewModel ConsolidateDb { get => _ConsolidateDb; set => SetProperty(ref _ConsolidateDb, value); }

        private ProxySettingsViewModel _ProxySettings;
        public ProxySettingsViewModel ProxySettings { get => _ProxySettings; set => SetProperty(ref _ProxySettings, value); }

        private CloudSettingsViewModel _CloudSettings;
        public CloudSettingsViewModel CloudSettings { get => _CloudSettings; set => SetProperty(ref _CloudSettings, value); }

        private UserRegistrationViewModel _UserRegistration;
        public UserRegistrationViewModel UserRegistration { get => _UserRegistration; set => SetProperty(ref _UserRegistration, value); }


        #endregion Panels

        #region Grid

        /// <summary>
        /// Rebuilt from a fresh query by LoadData; ForceReloadDataFromDb only calls Refresh on
        /// whichever instance is current.
        /// </summary>
        private EntityInstantFeedbackSource _Source;
        public EntityInstantFeedbackSource Source { get => _Source; set => SetProperty(ref _Source, value); }

        #endregion Grid

        #region MainViewModel

        /// <summary>
        /// Only builds and wires objects; all database and cloud work is postponed to the
        /// dispatcher callback at the end, so construction never waits on I/O.
        /// </summary>
        public MainViewModel() : base()
        {
            // Each panel gets ParentViewModel set to this instance and has its close or change
            // events routed to the handlers below; later code reaches the panels through these
            // same fields.
            _Wizard = new Wizard();
            _Wizard.ParentViewModel = this;
            _Wizard.CloseWizard += Wizard_CloseWizard;
            _Wizard.SitiListChanged += Wizard_SitiListChanged;

            _ExportData = new ExportDataViewModel();
            _ExportData.ParentViewModel = this;
            _ExportData.ClosePanel += ExportData_ClosePanel;

            _ImportData = new ImportDataViewModel();
            _ImportData.ParentViewModel = this;
            _ImportData.ClosePanel += ImportData_ClosePanel;
            _ImportData.ListChanged += ImportExportData_ListChanged;

            _CriteriRegionali = new CriteriRegionaliViewModel();
            _CriteriRegionali.ParentViewModel = this;
            _CriteriRegionali.RefreshSiteList += _CriteriRegionali_RefreshSiteList;
            _CriteriRegionali.ClosePanel += _CriteriRegionali_ClosePanel;

            _BrowseComuni = new BrowseComuniViewModel();
            _BrowseComuni.ClosePanel += _BrowseComuni_ClosePanel;
            _BrowseComuni.ParentViewModel = this;
            _BrowseSin = new BrowseSinViewModel();
            _BrowseSin.ClosePanel += _BrowseSin_ClosePanel;
            _BrowseSin.ParentViewModel = this;

            _ConsolidateDb = new ConsolidateDbViewModel();
            _ConsolidateDb.ClosePanel += _ConsolidateDb_ClosePanel;
            _ConsolidateDb.ParentViewModel = this;

            _ProxySettings = new ProxySettingsViewModel();
            _ProxySettings.ClosePanel += _ProxySettings_ClosePanel;
            _ProxySettings.ParentViewModel = this;

            _CloudSettings = new CloudSettingsViewModel();
            _CloudSettings.ClosePanel += _CloudSettings_ClosePanel;
            _CloudSettings.ParentViewModel = this;

            _UserRegistration = new UserRegistrationViewModel();
            _UserRegistration.ClosePanel += _UserRegistration_ClosePanel;
            _UserRegistration.ParentViewModel = this;

            _SelectWorkingRegione = new SelectWorkingRegioneViewModel();
            _SelectWorkingRegione.ClosePanel += _SelectWorkingRegione_ClosePanel;
            _SelectWorkingRegione.ParentViewModel = this;

            _Disclaimer = new DisclaimerViewModel();
            _Disclaimer.ClosePanel += _ProcessDisclaimer_Closed;
            _Disclaimer.ParentViewModel = this;
            _About = new AboutViewModel();
            _About.ClosePanel += About_Closed;
            _About.ParentViewModel = this;

            // Initial grid page size; SetPageSizeAsync later clamps values to the range 10 to 40.
            PageSize = 20;

            // The cloud service reports back through this handler, which drives registration,
            // alignment and the end of the startup wait splash.
            WorkingSession.Current.CloudIntegration.DataAvailable += CloudIntegration_DataAvailable;
            IsUserRegistered = false;
            InternetConnectionIsWorking = false;

            BroadcastedMessages = null;
            BroadcastedMessagesCount = 0;
            BroadcastedMessagesAvailable = false;

            // ApplicationIdle priority runs startup only after the dispatcher has done its
            // higher-priority work, such as loading and rendering the window, so the window
            // appears before initialization starts.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(() =>
            {
                StartProgressCommand.Execute(null);
            }));
        }

        /// <summary>
        /// Raised by the CriteriRegionali panel; the grid is refreshed under a wait splash.
        /// </summary>
        private void _CriteriRegionali_RefreshSiteList(object sender, EventArgs e)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(_CriteriRegionali_RefreshSiteListAsync(), this);
        }

        private async Task _CriteriRegionali_RefreshSiteListAsync()
        {
            using (new RocksSplashScreen(SplashScreenTypes.Wait))
            {
                await ForceReloadDataFromDb();
            }
        }

        /// <summary>
        /// Runs after the user has picked a working Regione in its panel.
        /// </summary>
        private void _SelectWorkingRegione_ClosePanel(object sender, EventArgs e)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(_SelectWorkingRegione_ClosePanelAsync(), this);
        }

        /// <summary>
        /// The three *_Int calls run in order because each level reads the one above it from the
        /// session. RegioneSelected_Int gets isInitialize so it keeps the session Provincia;
        /// ProvinciaSelected_Int runs without it, so when a Provincia exists it resets the session
        /// Comune to none before the next line reads it, and the Comune step then receives -1. The
        /// grid query is rebuilt and refreshed, and only then is the disclaimer considered.
        /// </summary>
        private async Task _SelectWorkingRegione_ClosePanelAsync()
        {
            IsSelectWorkingRegioneVisible = false;
            await RegioneSelected_Int(WorkingSession.Current?.Regione?.Id ?? -1, true, true);
            await ProvinciaSelected_Int(WorkingSession.Current?.Provincia?.Id ?? -1, true);
            await ComuneSelected_Int(WorkingSession.Current?.Comune?.Id ?? -1, true);
            SetRegioneProvinciaSelectionTexts();
            using (new RocksSplashScreen(SplashScreenTypes.Wait))
            {
                await LoadData();
                await ForceReloadDataFromDb();
            }
            await ProcessDisclaimer();
        }

        /// <summary>
        /// Registration is mandatory: if the panel closes while the cloud has not confirmed
        /// registration, the application exits.
        /// </summary>
        private void _UserRegistration_ClosePanel(object sender, EventArgs e)
        {
            IsUserRegistrationVisible = false;
            if (!IsUserRegistered)
            {
                Application.Current.Shutdown();
            }
        }

        private void _ProxySettings_ClosePanel(object sender, EventArgs e)
        {
            IsProxySettingsVisible = false;
        }

        private void _CloudSettings_ClosePanel(object sender, EventArgs e)
        {
            IsCloudSettingsVisible = false;
        }

        /// <summary>
        /// Closing the consolidation panel may start the confirmed consolidation, see
        /// ConsolidateDb_ClosePanelAsync.
        /// </summary>
        private void _ConsolidateDb_ClosePanel(object sender, EventArgs e)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ConsolidateDb_ClosePanelAsync(), this);
        }

        private void _BrowseSin_ClosePanel(object sender, EventArgs e)
        {
            IsBrowseSinVisible = false;
        }

        private void _BrowseComuni_ClosePanel(object sender, EventArgs e)
        {
            IsBrowseComuniVisible = false;
        }

        private void StartProgress()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(InitializeMainViewModel(), this);
        }

        /// <summary>
        /// Order matters: the schema upgrade runs before any query, the lists must exist before the
        /// *_Int methods touch them, and the grid source needs the restored selection. Any failure
        /// here ends the sequence with a generic error box, so later steps such as the cloud start
        /// do not run.
        /// </summary>
        private async Task InitializeMainViewModel()
        {
            try
            {
                DbVersioning dbVersioning = new DbVersioning();
                await dbVersioning.UpgradeAll();

                await _Wizard.InitializeWizard();

                DisclaimerDisplayed = false;
                IsWizardVisible = false;

                IsImportDataVisible = false;


                // Fresh collections replace any earlier ones; Province and Comuni stay empty until
                // a parent selection fills them.
                Regioni = new ObservableCollection<RegioneProvinciaData>();
                Province = new ObservableCollection<RegioneProvinciaData>();
                Comuni = new ObservableCollection<RegioneProvinciaData>();

                var regioni = await Regione.GetRegioniAsync();
                regioni.OrderBy(r => r.Descrizione).ToList().ForEach(r => { Regioni.Add(new RegioneProvinciaData() { Id = r.Id, Nome = r.Descrizione }); });
                // force makes each level refill its child list even though the session already
                // holds that Id, and isInitialize stops each level from resetting the level below,
                // so the saved Provincia and Comune survive startup. With no saved Regione the id
                // is -1 and every level is cleared.
                await RegioneSelected_Int(WorkingSession.Current?.Regione?.Id ?? -1, true, true);
                await ProvinciaSelected_Int(WorkingSession.Current?.Provincia?.Id ?? -1, true, true);
                await ComuneSelected_Int(WorkingSession.Current?.Comune?.Id ?? -1, true, true);
                SetRegioneProvinciaSelectionTexts();

                // Null makes GetFilteredRows fall back to the full grid query until the view
                // supplies its filtered rows through FeedFilteredRows.
                FilteredRows = null;
                await LoadData();

                // Opens a wait splash that stays up until the first cloud callback reaches
                // CloudIntegration_EndWait.
                CloudIntegration_StartWait();
                await WorkingSession.Current.CloudIntegration.Start();
            }
            catch (Exception)
            {
                MessageBoxService.Show("Si è verificato un errore durante il caricamento dell'applicazione.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Disclaimer

        /// <summary>
        /// The disclaimer is shown only when the user has not already confirmed it (as reported by
        /// IsUserSilentDisclaimer) and it has not been shown yet in this session.
        /// </summary>
        private async Task ProcessDisclaimer()
        {
            bool disclaimerConfirmed = await WorkingSession.Current.IsUserSilentDisclaimer();
            if (!disclaimerConfirmed)
            {
                if (!DisclaimerDisplayed)
                {
                    DisclaimerDisplayed = true;
                    DisclaimerVisible = true;
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Both close handlers only hide their panel; they go through the fire-and-forget wrapper
        /// like the other handlers.
        /// </summary>
        private void About_Closed(object sender, EventArgs e)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(About_Closed_Async(), this);
        }
        private async Task About_Closed_Async()
        {
            AboutVisible = false;
        }

        private void _ProcessDisclaimer_Closed(object sender, EventArgs e)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ProcessDisclaimer_Closed_Async(), this);
        }

        private async Task ProcessDisclaimer_Closed_Async()
        {
            DisclaimerVisible = false;
        }

        #endregion Disclaimer

        #region Regioni + Province

        private void RegioneSelected(int id)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(RegioneSelectedAsync(id), this);
        }

        /// <summary>
        /// The grid is rebuilt and refreshed only when the selection actually changed; clicking the
        /// current Regione again does nothing else.
        /// </summary>
        private async Task RegioneSelectedAsync(int id)
        {
            bool changed = await RegioneSelected_Int(id);
            if (changed)
            {
                SetRegioneProvinciaSelectionTexts();
                await LoadData();
                await ForceReloadDataFromDb();
            }
        }

        /// <summary>
        /// Returns true when the session Regione was changed, cleared or forced. All Selected flags
        /// are cleared first. For id &gt;= 0, id must exist in Regioni or First throws. Example:
        /// session has Regione 3 and Provincia 12, user picks 7: session Regione becomes 7,
        /// Province becomes "(tutte)" plus the sorted Province of 7, ProvinciaSelected_Int(-1)
        /// clears Provincia 12 and the Comuni, scores are renormalized, and true is returned.
        /// </summary>
        private async Task<bool> RegioneSelected_Int(int id, bool force = false, bool isInitialize = false)
        {
            bool changed = false;
            Regioni.ToList().ForEach(r => { r.Selected = false; });
            if (id < 0)
            {
                // A negative id only counts as a change if a Regione was set or force is given;
                // otherwise nothing is cleared and false is returned.
                if (force || WorkingSession.Current.Regione != null)
                {
                    Regioni.Where(r => r.Id < 0).ToList().ForEach(r => { r.Selected = true; });
                    WorkingSession.Current.Regione = null;
                    // Clearing the parent always empties the child list and cascades the clear
                    // down to Provincia and Comune.
                    Province.Clear();
                    await ProvinciaSelected_Int(-1);
                    changed = true;
                }
            }
            else
            {
                if (force || WorkingSession.Current.Regione == null || WorkingSession.Current.Regione.Id != id)
                {
                    WorkingSession.Current.Regione = await Regione.GetRegioneAsync(id);
                    Regioni.First(r => r.Id == id).Selected = true;
                    Province.Clear();
                    Province.Add(new RegioneProvinciaData() { Id = -1, Nome = "(tutte)" });
                    var province = await Provincia.GetProvinceAsync(id);
                    province.OrderBy(r => r.Descrizione).ToList().ForEach(r => { Province.Add(new RegioneProvinciaData() { Id = r.Id, Nome = r.Descrizione }); });
                    // During initialization the saved Provincia is kept; a user choice of Regione
                    // always resets the Provincia to "(tutte)".
                    if (!isInitialize)
                    {
                        await ProvinciaSelected_Int(-1);
                    }
                    // Normalized scores depend on the current selection, so they are recomputed
                    // after every effective change.
                    await AggiornaValoriNormalizzazionePunteggio();
                    changed = true;
                }
            }
            return changed;
        }

        private void ProvinciaSelected(int id)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ProvinciaSelectedAsync(id), this);
        }

        private async Task ProvinciaSelectedAsync(int id)
        {
            bool changed = await ProvinciaSelected_Int(id);
            if (changed)
            {
                SetRegioneProvinciaSelectionTexts();
                await LoadData();
                await ForceReloadDataFromDb();
            }
        }

        /// <summary>
        /// Same scheme as RegioneSelected_Int one level down: clear flags, then either clear the
        /// session Provincia and cascade to the Comune, or load the Provincia, rebuild Comuni with
        /// "(tutte)" first and, unless initializing, reset the Comune. A non-negative id must exist
        /// in Province.
        /// </summary>
        private async Task<bool> ProvinciaSelected_Int(int id, bool force = false, bool isInitialize = false)
        {
            bool changed = false;
            Province.ToList().ForEach(r => { r.Selected = false; });
            if (id < 0)
            {
                if (force || WorkingSession.Current.Provincia != null)
                {
                    Province.Where(r => r.Id < 0).ToList().ForEach(r => { r.Selected = true; });
                    WorkingSession.Current.Provincia = null;
                    Comuni.Clear();
                    await ComuneSelected_Int(-1);
                    changed = true;
                }
            }
            else
            {
                if (force || WorkingSession.Current.Provincia == null || WorkingSession.Current.Provincia.Id != id)
                {
                    WorkingSession.Current.Provincia = await Provincia.GetProvinciaAsync(id);
                    Province.First(r => r.Id == id).Selected = true;
                    Comuni.Clear();
                    Comuni.Add(new RegioneProvinciaData() { Id = -1, Nome = "(tutte)" });
                    var comuni = await Comune.GetComuniAsync(id);
                    comuni.OrderBy(r => r.Descrizione).ToList().ForEach(r => { Comuni.Add(new RegioneProvinciaData() { Id = r.Id, Nome = r.Descrizione }); });
                    if (!isInitialize)
                    {
                        await ComuneSelected_Int(-1);
                    }
                    await AggiornaValoriNormalizzazionePunteggio();
                    changed = true;
                }
            }
            return changed;
        }

        private void ComuneSelected(int id)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ComuneSelectedAsync(id), this);
        }

        private async Task ComuneSelectedAsync(int id)
        {
            bool changed = await ComuneSelected_Int(id);
            if (changed)
            {
                SetRegioneProvinciaSelectionTexts();
                await LoadData();
                await ForceReloadDataFromDb();
            }
        }

        /// <summary>
        /// Leaf of the cascade: there is no child list to rebuild, so it only sets or clears the
        /// session Comune, updates the Selected flags and, for a real Comune, recomputes the
        /// normalized scores. A non-negative id must exist in Comuni.
        /// </summary>
        private async Task<bool> ComuneSelected_Int(int id, bool force = false, bool isInitialize = false)
        {
            bool changed = false;
            Comuni.ToList().ForEach(r => { r.Selected = false; });
            if (id < 0)
            {
                if (force || WorkingSession.Current.Comune != null)
                {
                    Comuni.Where(r => r.Id < 0).ToList().ForEach(r => { r.Selected = true; });
                    WorkingSession.Current.Comune = null;
                    changed = true;
                }
            }
            else
            {
                if (force || WorkingSession.Current.Comune == null || WorkingSession.Current.Comune.Id != id)
                {
                    WorkingSession.Current.Comune = await Comune.GetComuneAsync(id);
                    Comuni.First(r => r.Id == id).Selected = true;
                    await AggiornaValoriNormalizzazionePunteggio();
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Builds each caption from the session, not from the lists, so it reflects what the *_Int
        /// methods stored.
        /// </summary>
        private void SetRegioneProvinciaSelectionTexts()
        {
            if (WorkingSession.Current.Regione == null)
            {
                RegioneSelection = "Regione";
            }
            else
            {
                RegioneSelection = "Regione: " + WorkingSession.Current.Regione.Descrizione;
            }
            if (WorkingSession.Current.Provincia == null)
            {
                ProvinciaSelection = "Provincia";
            }
            else
            {
                ProvinciaSelection = "Provincia: " + WorkingSession.Current.Provincia.Descrizione;
            }
            if (WorkingSession.Current.Comune == null)
            {
                ComuneSelection = "Comune";
            }
            else
            {
                ComuneSelection = "Comune: " + WorkingSession.Current.Comune.Descrizione;
            }
        }

        #endregion Regioni + Province

        #region Wizard

        /// <summary>
        /// Raised when the wizard saves or removes sites; the grid is refreshed under a wait
        /// splash.
        /// </summary>
        private void Wizard_SitiListChanged(object sender, EventArgs e)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(Wizard_SitiListChangedAsync(), this);
        }

        private async Task Wizard_SitiListChangedAsync()
        {
            using (new RocksSplashScreen(SplashScreenTypes.Wait))
            {
                await ForceReloadDataFromDb();
            }
        }

        private void Wizard_CloseWizard(object sender, EventArgs e)
        {
            IsWizardVisible = false;
        }

        #endregion Wizard

        #region Export

        private void ExportData_ClosePanel(object sender, EventArgs e)
        {
            IsExportDataVisible = false;
        }

        #endregion Export

        #region Import

        private void ImportData_ClosePanel(object sender, EventArgs e)
        {
            IsImportDataVisible = false;
        }

        #endregion Import

        #region CriteriRegionali

        private void _CriteriRegionali_ClosePanel(object sender, EventArgs e)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(_CriteriRegionali_ClosePanelAsync(), this);
        }

        /// <summary>
        /// The grid is refreshed only when the panel reports its changes were saved; a cancelled
        /// panel just hides.
        /// </summary>
        private async Task _CriteriRegionali_ClosePanelAsync()
        {
            IsCriteriRegionaliVisible = false;
            if (_CriteriRegionali.IsSaved)
            {
                using (new RocksSplashScreen(SplashScreenTypes.Wait))
                {
                    await ForceReloadDataFromDb();
                }
            }
        }

        #endregion CriteriRegionali

        #region Import | Export | Delete

        private void ImportExportData_ListChanged(object sender, EventArgs e)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ImportExportData_ListChangedAsync(), this);
        }

        /// <summary>
        /// Shared handler for import list changes; the refresh runs under a wait splash.
        /// </summary>
        private async Task ImportExportData_ListChangedAsync()
        {
            using (new RocksSplashScreen(SplashScreenTypes.Wait))
            {
                await ForceReloadDataFromDb();
            }
        }

        #endregion

        public void AddNewSite()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(AddNewSiteAsync(), this);
        }

        /// <summary>
        /// The guard at the top recurs in most commands: without a working Regione
        /// (IsRegioneSelected false) it warns and stops. The warning also mentions the Provincia
        /// when the chosen Regione has IsHasActingProvinces set, because there a Provincia is
        /// needed as well.
        /// </summary>
        private async Task AddNewSiteAsync()
        {
            if (!WorkingSession.Current.IsRegioneSelected())
            {
                if (WorkingSession.Current.Regione != null && WorkingSession.Current.Regione.IsHasActingProvinces)
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione e una provincia per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }
            using (new RocksSplashScreen(SplashScreenTypes.Wait))
            {
                // The wizard is reset before it becomes visible, so it never shows data from a
                // previous site.
                await _Wizard.ResetToNew();
                IsWizardVisible = true;
            }
        }

        public void EditSite(int siteId)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(EditSiteAsync(siteId), this);
        }

        private async Task EditSiteAsync(int siteId)
        {
            if (!WorkingSession.Current.IsRegioneSelected())
            {
                if (WorkingSession.Current.Regione != null && WorkingSession.Current.Regione.IsHasActingProvinces)
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione e una provincia per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }
            using (new RocksSplashScreen(SplashScreenTypes.Wait))
            {
                await _Wizard.ResetToSiteId(siteId);
                IsWizardVisible = true;
            }
        }

        public void EditSite2(object rowContext)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(EditSite2Async(rowContext), this);
        }

        /// <summary>
        /// Grid rows arrive wrapped in ReadonlyThreadSafeProxyForObjectFromAnotherThread; anything
        /// else, or a row whose OriginalRow is not a Sito, is ignored without a message.
        /// </summary>
        private async Task EditSite2Async(object rowContext)
        {
            if (rowContext is ReadonlyThreadSafeProxyForObjectFromAnotherThread row)
            {
                var sito = row.OriginalRow as Sito;
                if (sito != null)
                {
                    await EditSiteAsync(sito.ID);
                }
            }
        }


        public void DeleteSite(int siteId)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(DeleteSiteAsync(siteId), this);
        }

        /// <summary>
        /// Both delete commands end in DeleteSite_Int, which holds the guard and the confirmation.
        /// </summary>
        private async Task DeleteSiteAsync(int siteId)
        {
            await DeleteSite_Int(siteId);
        }

        public void DeleteSite2(object rowContext)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(DeleteSite2Async(rowContext), this);
        }

        private async Task DeleteSite2Async(object rowContext)
        {
            if (rowContext is ReadonlyThreadSafeProxyForObjectFromAnotherThread row)
            {
                var sito = row.OriginalRow as Sito;
                if (sito != null)
                {
                    await DeleteSite_Int(sito.ID);
                }
            }
        }

        /// <summary>
        /// Steps: the Regione guard, a Yes/No confirmation, loading the site, deleting it,
        /// recalculating the regional ranking, saving, and refreshing the grid. A missing site
        /// makes the whole block a no-op. On any exception the DbContext is reset so pending
        /// changes from the failed attempt are not kept, then the error is logged and shown.
        /// </summary>
        private async Task DeleteSite_Int(int siteId)
        {
            if (!WorkingSession.Current.IsRegioneSelected())
            {
                if (WorkingSession.Current.Regione != null && WorkingSession.Current.Regione.IsHasActingProvinces)
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione e una provincia per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }
            if (MessageBoxService.Show("Confermi la cancellazione del sito selezionato?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    using (new RocksSplashScreen(SplashScreenTypes.Wait))
                    {
                        Rocks.BL.Sito siteToDelete = await SitoBL.Current.GetSite(siteId);
                        if (siteToDelete != null)
                        {
                            await SitoBL.Current.Delete(siteId, false);
                            // The ranking recalculation and SaveChanges run whenever the deleted
                            // site had a Regione loaded; a site without one skips straight to the
                            // refresh.
                            if (siteToDelete?.Regione?.Id != null)
                            {
                                await SitoBL.Current.RecalculateRegionalRanking(siteToDelete.Regione.Id, null);
                                WorkingSession.Current.DbContext.SaveChanges();
                            }

                            await ForceReloadDataFromDb();
                        }
                    }
                }
                catch (Exception ex)
                {
                    WorkingSession.Current.ResetDbContext();
                    Logger.Current.Log("MainViewModel.DeleteSite", ex, Logger.LogTypes.Error);
                    MessageBoxService.Show("Si è verificato un errore durante la cancellazione del sito selezionato.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Builds the query and a new EntityInstantFeedbackSource on a thread-pool thread; the
        /// query is not run here, the source runs it when the grid reads from it. Errors are logged
        /// and rethrown so the awaiting caller also sees the failure.
        /// </summary>
        private async Task LoadData()
        {
            await Task.Run(() =>
            {
                try
                {
                    IQueryable<Sito> query = GetQueryForGrid();
                    Source = new EntityInstantFeedbackSource((e) =>
                    {
                        // ID is the row key; the grid's default order puts non-draft sites first,
                        // then sorts by RankRegione ascending.
                        e.KeyExpression = "ID";
                        e.QueryableSource = query;
                    })
                    {
                        DefaultSorting = "IsDraft ASC; RankRegione ASC",
                    };

                    // Asks the view to supply its filtered rows through FeedFilteredRows for the
                    // new source.
                    OnRequiresFilteredRows();
                }
                catch (Exception ex)
                {
                    Logger.Current.Log("MainViewModel.LoadData", ex, Logger.LogTypes.Error);
                    throw;
                }
            });
        }

        /// <summary>
        /// Builds a read-only query: the includes load every related entity the grid columns show,
        /// and AsNoTracking keeps these rows out of the shared DbContext's change tracker. Which
        /// filters are added depends on the session at call time, so after a selection change
        /// callers call LoadData to build a new query.
        /// </summary>
        private IQueryable<Sito> GetQueryForGrid()
        {
            IQueryable<Sito> query = WorkingSession.Current.DbContext.Siti
                .Include(r => r.Regione)
                .Include(r => r.Comuni)
                .Include(r => r.SistemaDiRiferimentoCoordinate)
                .Include(r => r.ProprietaSito)
                .Include(r => r.TipoDiSoggetto)
                .Include(r => r.RuoloDiSoggetto)
                .Include(r => r.FonteFinanziamento)
                .Include(r => r.TipologiaAttivitaSemplificata)
                .Include(r => r.TipologiaAttivitaCompleta)
                .Include(r => r.Mise)
                .Include(r => r.StatoProcedurale)
                .Include(r => r.AppartenenzaSin)
                .Include(r => r.AppartenenzaSinSin)
                .Include(r => r.AppartenenzaSir)
                .Include(r => r.SitoOrfano)
                .Include(r => r.SuperficieContaminazione)
                .Include(r => r.EventoInquinante)
                .Include(r => r.UsoEffettivoSuolo)
                .Include(r => r.AccessibilitaSito)
                .Include(r => r.PotenzialeRecuperoSito)
                .Include(r => r.ComplessitaContaminazione)
                .Include(r => r.SoggiacenzaFalda)
                .Include(r => r.PresenzaImpermeabili)
                .Include(r => r.DistanzaPozziSorgenti)
                .Include(r => r.DistanzaMare)
                .Include(r => r.DistanzaAreeProtette)
                .Include(r => r.SitoDissestoIdrogeologico)
                .Include(r => r.DiffusioneContaminazione)
                .AsNoTracking();
            // A site with IsDisabledSelections true passes every location filter. Example: Regione
            // 3 selected, no Provincia or Comune: rows with IdRegione 3 plus every site whose
            // IsDisabledSelections is true.
            if (WorkingSession.Current.Regione != null)
            {
                query = query.Where(r => (r.IsDisabledSelections.HasValue && r.IsDisabledSelections.Value) || r.IdRegione == WorkingSession.Current.Regione.Id);
            }
            if (WorkingSession.Current.Provincia != null)
            {
                // Provincia and Comune filters go through the site's Comuni collection, so a site
                // matches if any of its Comuni is in the chosen Provincia or is the chosen Comune.
                query = query.Where(r => (r.IsDisabledSelections.HasValue && r.IsDisabledSelections.Value) || (r.Comuni != null && r.Comuni.Any(c => c.ProvinciaId == WorkingSession.Current.Provincia.Id)));
            }
            if (WorkingSession.Current.Comune != null)
            {
                query = query.Where(r => (r.IsDisabledSelections.HasValue && r.IsDisabledSelections.Value) || (r.Comuni != null && r.Comuni.Any(c => c.ComuneId == WorkingSession.Current.Comune.Id)));
            }
            // An unregistered user or a missing working Regione gives an empty grid while keeping
            // the query shape intact.
            if (!IsUserRegistered || !WorkingSession.Current.IsRegioneSelected())
            {
                query = query.Take(0);
            }
            query = query.OrderByDescending(r => r.RankRegione);
            return query;
        }

        /// <summary>
        /// Raised after every rebuild or refresh; the subscriber is expected to respond through
        /// FeedFilteredRows.
        /// </summary>
        public event EventHandler RequiresFilteredRows;
        protected void OnRequiresFilteredRows()
        {
            RequiresFilteredRows?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-executes the current source's query; when Source is still null only the filtered-rows
        /// request is raised. Refresh errors are logged and rethrown.
        /// </summary>
        public async Task ForceReloadDataFromDb()
        {
            try
            {
                Source?.Refresh();
            }
            catch (Exception ex)
            {
                Logger.Current.Log("MainViewModel.ForceReloadDataFromDb", ex, Logger.LogTypes.Error);
                throw;
            }
            OnRequiresFilteredRows();
        }

        /// <summary>
        /// Grid rows after the user's grid filtering, as supplied by the view; null until supplied.
        /// </summary>
        private IList FilteredRows { get; set; }
        public void FeedFilteredRows(IList rows)
        {
            FilteredRows = rows;
        }

        /// <summary>
        /// With no rows from the view, it runs the full grid query, including its location and
        /// registration filters. Otherwise it unwraps each proxy row; an entry that is not a proxy
        /// or not a Sito adds a null element.
        /// </summary>
        protected async Task<List<Sito>> GetFilteredRows()
        {
            if (FilteredRows == null)
            {
                return await GetQueryForGrid().ToListAsync();
            }
            else
            {
                List<Sito> returnValue = new List<Sito>();
                foreach (var r in FilteredRows)
                {
                    Sito rt = (r as ReadonlyThreadSafeProxyForObjectFromAnotherThread)?.OriginalRow as Sito;
                    returnValue.Add(rt);
                }
                return returnValue;
            }
        }

        #region --> Browsing

        private void ShowBrowseComuni()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ShowBrowseComuniAsync(), this);
        }

        private async Task ShowBrowseComuniAsync()
        {
            IsBrowseComuniVisible = true;
            await _BrowseComuni.LoadPanelData();
        }


        private void ShowBrowseSin()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ShowBrowseSinAsync(), this);
        }

        private async Task ShowBrowseSinAsync()
        {
            IsBrowseSinVisible = true;
            await _BrowseSin.LoadPanelData();
        }

        #endregion <-- Browsing

        /// <summary>
        /// DataType is set before ResetPanel so the reset prepares the panel for the chosen format.
        /// </summary>
        private void MenuImportExcel()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(MenuImportExcelAsync(), this);
        }

        private async Task MenuImportExcelAsync()
        {
            if (!WorkingSession.Current.IsRegioneSelected())
            {
                if (WorkingSession.Current.Regione != null && WorkingSession.Current.Regione.IsHasActingProvinces)
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione e una provincia per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }
            ImportData.DataType = ImportDataViewModel.DataTypes.Excel;
            await ImportData.ResetPanel();
            IsWizardVisible = false;
            IsImportDataVisible = true;
        }

        private void MenuExportExcel()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(MenuExportExcelAsync(), this);
        }

        private async Task MenuExportExcelAsync()
        {
            if (!WorkingSession.Current.IsRegioneSelected())
            {
                if (WorkingSession.Current.Regione != null && WorkingSession.Current.Regione.IsHasActingProvinces)
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione e una provincia per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }
            ExportData.DataType = ExportDataViewModel.DataTypes.Excel;
            await ExportData.ResetPanel();
            IsWizardVisible = false;
            IsExportDataVisible = true;
        }

        private void MenuImportFileDati()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(MenuImportFileDatiAsync(), this);
        }

        private async Task MenuImportFileDatiAsync()
        {
            if (!WorkingSession.Current.IsRegioneSelected())
            {
                if (WorkingSession.Current.Regione != null && WorkingSession.Current.Regione.IsHasActingProvinces)
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione e una provincia per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }
            ImportData.DataType = ImportDataViewModel.DataTypes.DataFile;
            await ImportData.ResetPanel();
            IsWizardVisible = false;
            IsImportDataVisible = true;
        }

        private void MenuExportFileDati()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(MenuExportFileDatiAsync(), this);
        }

        private async Task MenuExportFileDatiAsync()
        {
            if (!WorkingSession.Current.IsRegioneSelected())
            {
                if (WorkingSession.Current.Regione != null && WorkingSession.Current.Regione.IsHasActingProvinces)
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione e una provincia per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }
            ExportData.DataType = ExportDataViewModel.DataTypes.DataFile;
            await ExportData.ResetPanel();
            IsWizardVisible = false;
            IsExportDataVisible = true;
        }


        private void DoRefreshList()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(DoRefreshListAsync(), this);
        }

        private async Task DoRefreshListAsync()
        {
            using (new RocksSplashScreen(SplashScreenTypes.Wait))
            {
                await ForceReloadDataFromDb();
            }
        }


        public ICommand ShowCriteriRegionaliCommand { get { return new DelegateCommand(ShowCriteriRegionali); } }

        private void ShowCriteriRegionali()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ShowCriteriRegionaliAsync(), this);
        }

        /// <summary>
        /// The panel is shown first and then loads its data.
        /// </summary>
        private async Task ShowCriteriRegionaliAsync()
        {
            if (!WorkingSession.Current.IsRegioneSelected())
            {
                if (WorkingSession.Current.Regione != null && WorkingSession.Current.Regione.IsHasActingProvinces)
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione e una provincia per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }
            IsCriteriRegionaliVisible = true;
            await CriteriRegionali.LoadPanelData();
        }


        public ICommand ConsolidateDbCommand { get { return new DelegateCommand(DoConsolidateDb); } }

        private void DoConsolidateDb()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(DoConsolidateDbAsync(), this);
        }

        /// <summary>
        /// First step of a two-step consolidation: ConsolidateDb(false) returns a list of findings.
        /// A non-empty list opens the ConsolidateDb panel with it; the return inside the using
        /// still disposes the splash. A null or empty list ends with the message that nothing needs
        /// consolidating.
        /// </summary>
        private async Task DoConsolidateDbAsync()
        {
            if (MessageBoxService.Show("Attezione: avviare la procedura di consolidamento del DB? L'operazione potrebbe richiedere qualche minuto.", "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    using (new RocksSplashScreen(SplashScreenTypes.Wait))
                    {
                        var r = await SitoBL.Current.ConsolidateDb(false);
                        if (r?.Count > 0)
                        {
                            ConsolidateDb.ResetPanel(r);
                            IsConsolidateDbVisible = true;
                            return;
                        }
                    }
                    MessageBoxService.Show("Il DB è stato analizzato e non necessita di consolidamenti.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Logger.Current.Log("ConsolidateDb.Check", ex, Logger.LogTypes.Error);
                    MessageBoxService.Show("Si è verificato un errore durante l'esecuzione della procedura.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Second step, reached only from the panel after confirmation: ConsolidateDb(true), then a
        /// grid refresh through the wizard's refresh handler. MsgException messages are shown as
        /// they are; other exceptions are logged and shown with a generic message.
        /// </summary>
        private async Task DoConsolidateDbConfirmedAsync()
        {
            try
            {
                using (new RocksSplashScreen(SplashScreenTypes.Wait))
                {
                    await SitoBL.Current.ConsolidateDb(true);
                }
                MessageBoxService.Show("La procedura di consolidamento del DB è stata completata correttamente.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                await Wizard_SitiListChangedAsync();
            }
            catch (MsgException ex)
            {
                MessageBoxService.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                Logger.Current.Log("ConsolidateDb.Execute", ex, Logger.LogTypes.Error);
                MessageBoxService.Show("Si è verificato un errore durante l'esecuzione della procedura.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The consolidation runs only if the user confirmed in the panel; a plain close just hides
        /// it.
        /// </summary>
        private async Task ConsolidateDb_ClosePanelAsync()
        {
            IsConsolidateDbVisible = false;
            if (ConsolidateDb.IsConfirmed)
            {
                await DoConsolidateDbConfirmedAsync();
            }
        }

        public ICommand ExportLogCommand { get { return new DelegateCommand(ExportLog); } }

        private void ExportLog()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ExportLogAsync(), this);
        }

        /// <summary>
        /// Nothing happens if the dialog is cancelled or returns a blank name. The log folder is
        /// zipped on a thread pool; an IOException gets a message suggesting the file is in use by
        /// another application, and any other error gets a generic message.
        /// </summary>
        private async Task ExportLogAsync()
        {
            VistaSaveFileDialog dialog = new VistaSaveFileDialog();
            dialog.OverwritePrompt = true;
            dialog.AddExtension = true;
            dialog.Title = "Salvataggio dei file di log";
            dialog.DefaultExt = ".zip";
            dialog.Filter = "Files zip|*.zip";
            if ((dialog.ShowDialog() ?? false) && !String.IsNullOrWhiteSpace(dialog.FileName))
            {
                try
                {
                    using (new RocksSplashScreen(SplashScreenTypes.Wait))
                    {
                        await Task.Run(() =>
                        {
                            Rocks.Helpers.Compression.CompressDirectory(Logger.Current.LogFolder, dialog.FileName);
                        });
                    }
                    MessageBoxService.Show("I file di log sono stati salvati correttamente.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (IOException)
                {
                    MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file. Verificare se il file è già utilizzato da un'altra applicazione.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch
                {
                    MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public ICommand ShowProxySettingsCommand { get { return new DelegateCommand(ShowProxySettings); } }

        private void ShowProxySettings()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ShowProxySettingsAsync(), this);
        }

        /// <summary>
        /// The panel is reset before it becomes visible so it never shows stale values; the cloud
        /// settings command follows the same order.
        /// </summary>
        private async Task ShowProxySettingsAsync()
        {
            await ProxySettings.ResetPanel();
            IsProxySettingsVisible = true;
        }

        public ICommand ShowAboutCommand { get { return new DelegateCommand(ShowAbout); } }

        private void ShowAbout()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ShowAboutAsync(), this);
        }

        private async Task ShowAboutAsync()
        {
            AboutVisible = true;
        }

        public ICommand OpenManualCommand { get { return new DelegateCommand(OpenManual); } }

        private void OpenManual()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(OpenManualAsync(), this);
        }

        /// <summary>
        /// The URL comes from the service's connection settings; a missing setting or a blank URL
        /// shows a configuration warning. UseShellExecute must be true so the URL is opened by the
        /// system's default handler instead of being started as an executable.
        /// </summary>
        private async Task OpenManualAsync()
        {
            string manualUrl = RocksServiceClient.Current.GetConnectionSettings()?.UserManualUrl ?? "";
            if (string.IsNullOrWhiteSpace(manualUrl))
            {
                MessageBoxService.Show("Il manuale non è stato configurato correttamente. Correggere la configurazione, e provare nuovamente ad aprire il manuale.", "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                Process.Start(new ProcessStartInfo(manualUrl) { UseShellExecute = true, Verb = "open" });
            }
        }


        public ICommand OpenTechnicalGuideCommand { get { return new DelegateCommand(OpenTechnicalGuide); } }

        private void OpenTechnicalGuide()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(OpenTechnicalGuideAsync(), this);
        }

        /// <summary>
        /// Same flow as OpenManualAsync with TechnicalGuideUrl, including the same warning text.
        /// </summary>
        private async Task OpenTechnicalGuideAsync()
        {
            string technicalGuideUrl = RocksServiceClient.Current.GetConnectionSettings()?.TechnicalGuideUrl ?? "";
            if (string.IsNullOrWhiteSpace(technicalGuideUrl))
            {
                MessageBoxService.Show("Il manuale non è stato configurato correttamente. Correggere la configurazione, e provare nuovamente ad aprire il manuale.", "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                Process.Start(new ProcessStartInfo(technicalGuideUrl) { UseShellExecute = true, Verb = "open" });
            }
        }

        public ICommand ShowCloudSettingsCommand { get { return new DelegateCommand(ShowCloudSettings); } }

        private void ShowCloudSettings()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ShowCloudSettingsAsync(), this);
        }

        private async Task ShowCloudSettingsAsync()
        {
            await CloudSettings.ResetPanel();
            IsCloudSettingsVisible = true;
        }

        public ICommand ExportDbCommand { get { return new DelegateCommand(ExportDb); } }

        private void ExportDb()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ExportDbAsync(), this);
        }

        /// <summary>
        /// Same dialog and error handling as ExportLogAsync, but zips the single database file
        /// found at GetDbFullPath.
        /// </summary>
        private async Task ExportDbAsync()
        {
            VistaSaveFileDialog dialog = new VistaSaveFileDialog();
            dialog.OverwritePrompt = true;
            dialog.AddExtension = true;
            dialog.Title = "Salvataggio del file di DB";
            dialog.DefaultExt = ".zip";
            dialog.Filter = "Files zip|*.zip";
            if ((dialog.ShowDialog() ?? false) && !String.IsNullOrWhiteSpace(dialog.FileName))
            {
                try
                {
                    using (new RocksSplashScreen(SplashScreenTypes.Wait))
                    {
                        await Task.Run(() =>
                        {
                            Rocks.Helpers.Compression.CompressFile(WorkingSession.Current.GetDbFullPath(), dialog.FileName);
                        });
                    }
                    MessageBoxService.Show("Il file di DB è stato salvato correttamente.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (IOException)
                {
                    MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file. Verificare se il file è già utilizzato da un'altra applicazione.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch
                {
                    MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public ICommand ExportPdfSitiCommand { get { return new DelegateCommand(ExportPdfSiti); } }

        private void ExportPdfSiti()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(ExportPdfSitiAsync(), this);
        }

        /// <summary>
        /// Sites come from the grid's filtered rows, or the full query if the view has sent none,
        /// minus drafts. If nothing is left it warns before asking for a file. The report always
        /// includes the base section; the other sections follow the grid's column-visibility flags.
        /// IOException and other failures get the same messages as the zip exports.
        /// </summary>
        private async Task ExportPdfSitiAsync()
        {
            if (!WorkingSession.Current.IsRegioneSelected())
            {
                if (WorkingSession.Current.Regione != null && WorkingSession.Current.Regione.IsHasActingProvinces)
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione e una provincia per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBoxService.Show("Occorre prima selezionare una regione per il proprio ambiente di lavoro.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }
            var sites = await GetFilteredRows();
            sites = sites.Where(r => !r.IsDraft).ToList();
            if (!sites.Any())
            {
                MessageBoxService.Show("Non ci sono siti da caricare nel report.", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            VistaSaveFileDialog dialog = new VistaSaveFileDialog();
            dialog.OverwritePrompt = true;
            dialog.AddExtension = true;
            dialog.Title = "Salvataggio del report PDF";
            dialog.DefaultExt = ".pdf";
            dialog.Filter = "Files pdf|*.pdf";
            if ((dialog.ShowDialog() ?? false) && !String.IsNullOrWhiteSpace(dialog.FileName))
            {
                try
                {
                    var cols = new Report.ColumnsVisibility(Rocks.BL.RankingTypes.Regionale)
                    {
                        SezioneBase = true,
                        Sezione1 = ColumnVisibilitySez01,
                        Sezione2 = ColumnVisibilitySez02,
                        Sezione3 = ColumnVisibilitySez03,
                        Sezione4 = ColumnVisibilitySez04,
                        Sezione5 = ColumnVisibilitySez05,
                        Sezione6 = ColumnVisibilitySez06,
                        Sezione7 = ColumnVisibilitySez07,
                        FontiDato = ColumnVisibilityFontiDato
                    };
                    using (new RocksSplashScreen(SplashScreenTypes.Wait))
                    {
                        await new Rocks.Report.PdfSiti.ReportManager().Export(dialog.FileName, sites, cols);
                    }
                    MessageBoxService.Show("Il report è stato salvato correttamente.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (IOException)
                {
                    MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file. Verificare se il file è già utilizzato da un'altra applicazione.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch
                {
                    MessageBoxService.Show("Si è verificato un errore durante il salvataggio del file.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }


        private int _PageSize;
        public int PageSize { get => _PageSize; set => SetProperty(ref _PageSize, value); }

        /// <summary>
        /// Shows PunteggioNormalizzato values with two decimals using the current culture's
        /// separator, e.g. 3.14159 becomes "3.14" in an invariant culture; other columns and
        /// non-double values keep the grid's default text.
        /// </summary>
        [DevExpress.Mvvm.DataAnnotations.Command]
        public void GridColumnDisplayText(ColumnDisplayTextArgs args)
        {
            if (args.FieldName == "PunteggioNormalizzato" && args.Value is double d)
            {
                args.DisplayText = d.ToString("0.00");
            }
        }

        public ICommand SetPageSizeCommand { get { return new RelayCommand<string>(SetPageSize); } }

        private void SetPageSize(string pageSize)
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(SetPageSizeAsync(pageSize), this);
        }

        /// <summary>
        /// Setting 1 first forces a change notification even when the new size equals the current
        /// one. The parsed value is clamped: "5" gives 10, "25" gives 25, "100" gives 40; int.Parse
        /// throws on a non-numeric string.
        /// </summary>
        private async Task SetPageSizeAsync(string pageSize)
        {
            PageSize = 1;
            PageSize = Math.Max(10, Math.Min(40, int.Parse(pageSize)));
        }

        /// <summary>
        /// Row for the Regioni, Province and Comuni lists; Id -1 marks the "(tutte)" entry and
        /// Selected marks the current choice.
        /// </summary>
        public class RegioneProvinciaData : BaseRocksViewModel
        {
            private int _Id;
            public int Id { get => _Id; set => SetProperty(ref _Id, value); }

            private string _Nome;
            public string Nome { get => _Nome; set => SetProperty(ref _Nome, value); }

            private bool _Selected;
            public bool Selected { get => _Selected; set => SetProperty(ref _Selected, value); }
        }

        /// <summary>
        /// Equality and hash code use only ID, so two instances with the same ID but different
        /// score or name are equal; Equals with null returns false because ID is compared with a
        /// null int?.
        /// </summary>
        public class GroupingClass : IEquatable<GroupingClass>
        {
            public GroupingClass(int id, int punteggio, string isDraftStr, string denominazione)
            {
                this.ID = id;
                this.Punteggio = punteggio;
                this.IsDraftStr = isDraftStr;
                this.Denominazione = denominazione;
            }

            public int ID { get; set; }
            public int Punteggio { get; set; }
            public string IsDraftStr { get; set; }
            public string Denominazione { get; set; }

            public bool Equals([AllowNull] GroupingClass other)
            {
                return this.ID == other?.ID;
            }

            public override int GetHashCode()
            {
                return this.ID;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is GroupingClass))
                    return false;

                return Equals(obj as GroupingClass);
            }
        }

        #region --> Calcolo normalizzazione punteggio

        /// <summary>
        /// Delegates to SitoBL; the selection methods call it with forceRefresh false after every
        /// effective change.
        /// </summary>
        private async Task AggiornaValoriNormalizzazionePunteggio(bool forceRefresh = false)
        {
            await SitoBL.Current.AggiornaValoriNormalizzazionePunteggio(forceRefresh);
        }

        #endregion <-- Calcolo normalizzazione punteggio

        #region --> Cloud

        /// <summary>
        /// Keeps at most one wait splash; a second call while one is open does nothing.
        /// </summary>
        private async Task CloudIntegration_StartWait()
        {
            if (_CloudIntegrationWait == null)
            {
                _CloudIntegrationWait = new RocksSplashScreen(SplashScreenTypes.Wait);
            }
        }

        /// <summary>
        /// Disposing closes the splash; nulling the field lets the method run again harmlessly, as
        /// happens in the finally block of CloudIntegration_DataAvailable.
        /// </summary>
        private async Task CloudIntegration_EndWait()
        {
            if (_CloudIntegrationWait != null)
            {
                _CloudIntegrationWait.Dispose();
                _CloudIntegrationWait = null;
            }
        }

        private RocksSplashScreen _CloudIntegrationWait;

        /// <summary>
        /// Every callback ends the startup wait splash in the finally block, whatever the data.
        /// Null data or a non-working connection only mark the connection as down. With a working
        /// connection the function type decides: CheckRegistration handles registration and
        /// alignment, BroadcastMessages updates the message list.
        /// </summary>
        private async Task CloudIntegration_DataAvailable(object sender, CloudIntegration.CloudIntegrationEventArgs e)
        {
            try
            {
                if (e.Data == null)
                {
                    InternetConnectionIsWorking = false;
                }
                else
                {
                    bool notifyConfirmEmail = false;

                    if (!e.Data.IsWorkingConnection)
                    {
                        InternetConnectionIsWorking = false;
                    }
                    else
                    {
                        InternetConnectionIsWorking = true;
                        bool isUserRegisteredOld = IsUserRegistered;
                        switch (e.Data.Function)
                        {
                            case CloudIntegration.FunctionTypes.CheckRegistration:
                                if (e.Data.RegistrationInfo != null)
                                {
                                    // The registration panel is reset and shown only if it is not
                                    // already open, so repeated callbacks do not wipe what the
                                    // user has typed.
                                    if (!e.Data.RegistrationInfo.UserRegistered)
                                    {
                                        IsUserRegistered = false;
                                        if (!IsUserRegistrationVisible)
                                        {
                                            UserRegistration.ResetPanel();
                                            IsUserRegistrationVisible = true;
                                        }
                                        if (e.Data.RegistrationInfo.isEmailWaitingToBeConfirmed)
                                        {
                                            notifyConfirmEmail = true;
                                        }
                                    }
                                    else
                                    {
                                        IsUserRegistered = true;
                                        IsUserRegistrationVisible = false;
                                        try
                                        {
                                            // The alignment may change reference data, so the
                                            // three lists are rebuilt and the session selection
                                            // reapplied with force and isInitialize. An alignment
                                            // failure is only logged, and the Regione check below
                                            // still runs.
                                            CloudAlignment cloudAlignment = new CloudAlignment();
                                            await cloudAlignment.StartupAlignment(OnCloudDataChanged);

                                            Comuni.Clear();
                                            Province.Clear();
                                            Regioni.Clear();
                                            var regioni = await Regione.GetRegioniAsync();
                                            regioni.OrderBy(r => r.Descrizione).ToList().ForEach(r => { Regioni.Add(new RegioneProvinciaData() { Id = r.Id, Nome = r.Descrizione }); });
                                            await RegioneSelected_Int(WorkingSession.Current?.Regione?.Id ?? -1, true, true);
                                            await ProvinciaSelected_Int(WorkingSession.Current?.Provincia?.Id ?? -1, true, true);
                                            await ComuneSelected_Int(WorkingSession.Current?.Comune?.Id ?? -1, true, true);
                                            SetRegioneProvinciaSelectionTexts();
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Current.Log("CloudAlignment.StartupAlignment", ex, Logger.LogTypes.Error);
                                        }
                                        // A registered user with no working Regione gets the
                                        // selection panel; its close handler then loads the grid
                                        // and handles the disclaimer.
                                        if (!WorkingSession.Current.IsRegioneSelected())
                                        {
                                            await SelectWorkingRegione.LoadPanel();
                                            IsSelectWorkingRegioneVisible = true;
                                        }
                                        await ProcessDisclaimer();
                                    }
                                }
                                break;

                            case CloudIntegration.FunctionTypes.BroadcastMessages:
                                if (e.Data.BroadcastingInfo != null)
                                {
                                    ShowBroadcastedMessages(e.Data.BroadcastingInfo.Messages);
                                }
                                break;
                        }

                        // The grid query depends on IsUserRegistered, so a change in either
                        // direction rebuilds and refreshes it.
                        bool newIsUserRegistered = IsUserRegistered;
                        if (isUserRegisteredOld != newIsUserRegistered)
                        {
                            await LoadData();
                            await ForceReloadDataFromDb();
                        }
                        // The splash is closed before the message boxes so they are not hidden
                        // behind it.
                        await CloudIntegration_EndWait();

                        if (notifyConfirmEmail)
                        {
                            MessageBoxService.Show("Per poter utilizzare l'applicazione, occorre completare la procedura di registrazione, confermando il proprio indirizzo e-mail cliccando sul link contenuto nella e-mail che è stata inviata. Si consiglia di controllare anche nella cartella di spam.\r\n" +
                                "Se necessario, è possibile inviare una nuova richiesta di registrazione, indicando un indirizzo e-mail differente.", "", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }

                        // The flag is set by OnCloudDataChanged during StartupAlignment and
                        // consumed here, so the warning appears once, after alignment and the grid
                        // refresh.
                        if (DisplayCloudDataChanged)
                        {
                            DisplayCloudDataChanged = false;
                            await ProcessCloudDataChanged();
                        }
                    }
                }
            }
            finally
            {
                await CloudIntegration_EndWait();
            }
        }

        #endregion <-- Cloud

        #region --> Cloud data changed

        /// <summary>
        /// Set by the alignment callback, cleared when the warning is shown.
        /// </summary>
        private bool DisplayCloudDataChanged { get; set; }

        private async Task OnCloudDataChanged()
        {
            DisplayCloudDataChanged = true;
        }

        private async Task ProcessCloudDataChanged()
        {
            MessageBoxService.Show("Ci sono aggiornamenti dei dati in cloud. \r\n" +
                "Alcuni siti presenti nel database potrebbero aver subito delle variazioni che devono essere verificate (incongruenze) e corrette. \r\n" +
                "Qualora i siti avessero già l'IRR calcolato, risulterebbero provvisoriamente in bozza (punteggio: 0).", "", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #endregion <-- Cloud data changed

        #region --> Internet status

        /// <summary>
        /// Sets the connection flag directly from the Ping result.
        /// </summary>
        private async Task PingCloud()
        {
            Functions functions = new Functions();
            InternetConnectionIsWorking = await functions.Ping();
        }

        #endregion <-- Internet status

        #region --> Broadcasted messages

        /// <summary>
        /// Null clears the list; any array, empty or not, becomes a new collection. Example:
        /// ["a","b"] gives Count 2 and Available true; an empty array gives an empty collection,
        /// Count 0 and Available false.
        /// </summary>
        private void ShowBroadcastedMessages(string[] messages)
        {
            if (messages == null)
            {
                BroadcastedMessages = null;
            }
            else
            {
                BroadcastedMessages = new ObservableCollection<string>(messages);
            }
            BroadcastedMessagesAvailable = (messages != null) && (messages.Any());
            BroadcastedMessagesCount = (messages != null) ? messages.Length : 0;
        }

        #endregion <-- Broadcasted messages

        #endregion MainViewModel
    }
}
