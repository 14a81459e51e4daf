/*
 * Drives a seven-page wizard for entering site data. The Wizard view model owns one view model per
 * page, routes every page's help request to one shared WizHelpViewModel, and moves data between
 * the pages and SitoBL. A session starts with ResetToNew for a blank site or ResetToSiteId for a
 * stored one. Both clear the pages through ResetCommon and refresh tab errors through SetErrors,
 * which needs Pages to have been built by SetPanels first. SaveAsync turns the pages into a site
 * entity, inserts or updates it, recalculates the regional ranking and reloads the site. Close and
 * SaveAsync tell the host what happened through the CloseWizard and SitiListChanged events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using Rocks.BL;
using Rocks.Common.Utils;
using Rocks.Entities;
using Rocks.Utils;
using Rocks.Utils.Exceptions;
using Rocks.Views;

namespace Rocks.ViewModels
{
    /// <summary>
    /// The page view models are created once in the constructor and, in this class, never replaced.
    /// Resets clear and refill them instead, so the help subscriptions and the Pages entries stay
    /// attached to the same instances.
    /// </summary>
    public class Wizard : BaseWizardViewModel
    {
        /// <summary>
        /// One view model per wizard section, numbered 01 to 07 in tab order, each exposed through
        /// a matching property.
        /// </summary>
        private Wiz01Identificativa _Identificativa;
        private Wiz02Amministrativi _Amministrativi;
        private Wiz03CaratteristicheSito _CaratteristicheSito;
        private Wiz04CaratteristichePotenziale _CaratteristichePotenziale;
        private Wiz05BersaglioFalda _BersaglioFalda;
        private Wiz06AltriBersagli _AltriBersagli;
        private Wiz07AltreCriticita _AltreCriticita;
        /// <summary>
        /// Built by SetPanels in tab order. SetErrors looks up every page in it by Type, so it must
        /// exist and hold each page exactly once before any error refresh.
        /// </summary>
        private ObservableCollection<PageViewModel> _Pages;
        /// <summary>
        /// Zero or less means the site has not been saved yet, and SaveAsync inserts in that case
        /// and updates otherwise. ResetCommon sets it to 0, and a successful insert sets it to the
        /// new entity ID.
        /// </summary>
        private Int32 _SiteId;
        /// <summary>
        /// True while the help panel is open. WizPage_RequestShowHelp sets it, HideHelp clears it,
        /// and ProcessTabChanged reloads help only while it is true.
        /// </summary>
        private Boolean isHelpShown;
        private WizHelpViewModel _WizHelp;

        public Wiz01Identificativa Identificativa
        {
            get => _Identificativa;
            set => SetProperty(ref _Identificativa, value, nameof(Identificativa));
        }

        public Wiz02Amministrativi Amministrativi
        {
            get => _Amministrativi;
            set => SetProperty(ref _Amministrativi, value, nameof(Amministrativi));
        }

        public Wiz03CaratteristicheSito CaratteristicheSito
        {
            get => _CaratteristicheSito;
            set => SetProperty(ref _CaratteristicheSito, value, nameof(CaratteristicheSito));
        }

        public Wiz04CaratteristichePotenziale CaratteristichePotenziale
        {
            get => _CaratteristichePotenziale;
            set => SetProperty(ref _CaratteristichePotenziale, value, nameof(CaratteristichePotenziale));
        }

        public Wiz05BersaglioFalda BersaglioFalda
        {
            get => _BersaglioFalda;
            set => SetProperty(ref _BersaglioFalda, value, nameof(BersaglioFalda));
        }

        public Wiz06AltriBersagli AltriBersagli
        {
            get => _AltriBersagli;
            set => SetProperty(ref _AltriBersagli, value, nameof(AltriBersagli));
        }

        public Wiz07AltreCriticita AltreCriticita
        {
            get => _AltreCriticita;
            set => SetProperty(ref _AltreCriticita, value, nameof(AltreCriticita));
        }

        public ObservableCollection<PageViewModel> Pages
        {
            get => _Pages;
            set => SetProperty(ref _Pages, value, nameof(Pages));
        }

        public Int32 SiteId
        {
            get => _SiteId;
            set => SetProperty(ref _SiteId, value, nameof(SiteId));
        }

        public bool IsHelpShown
        {
            get => isHelpShown;
            set => SetProperty(ref isHelpShown, value, nameof(IsHelpShown));
        }

        public WizHelpViewModel WizHelp
        {
            get
            {
                return _WizHelp;
            }
            set
            {
                SetProperty(ref _WizHelp, value, nameof(WizHelp));
            }
        }

        /// <summary>
        /// Keeps an open help panel in step with the selected tab by switching it to that tab's
        /// WizardHelpPage and reloading its lines. When help is hidden, or no tab is selected,
        /// nothing changes, and the next help request sets the page instead.
        /// </summary>
        public void ProcessTabChanged(BaseWizardViewModel selectedTab)
        {
            if (this.IsHelpShown && selectedTab != null)
            {
                this.WizHelp.CurrentHelpPage = selectedTab.WizardHelpPage;
                // The load is started without being awaited, so this method returns before the new
                // lines reach DocLines.
                TaskUtilities.FireAndForgetSafeAsync(this.WizHelp.LoadDocLines(), this);
            }
        }

        /// <summary>
        /// Creates all seven pages and the help view model. Tab captions, colors, parent links and
        /// Pages are set later by SetPanels, so one of the reset methods must run before SetErrors
        /// is called.
        /// </summary>
        public Wizard()
        {
            SaveCommand = new DelegateCommand(Save);
            CloseCommand = new DelegateCommand(Close);
            Identificativa = new Wiz01Identificativa();
            Amministrativi = new Wiz02Amministrativi();
            CaratteristicheSito = new Wiz03CaratteristicheSito();
            CaratteristichePotenziale = new Wiz04CaratteristichePotenziale();
            BersaglioFalda = new Wiz05BersaglioFalda();
            AltriBersagli = new Wiz06AltriBersagli();
            AltreCriticita = new Wiz07AltreCriticita();

            // Each page raises RequestShowHelp with its help page number, and one shared handler
            // sends all of these requests to the single WizHelp instance.
            Identificativa.RequestShowHelp += WizPage_RequestShowHelp;
            Amministrativi.RequestShowHelp += WizPage_RequestShowHelp;
            CaratteristicheSito.RequestShowHelp += WizPage_RequestShowHelp;
            CaratteristichePotenziale.RequestShowHelp += WizPage_RequestShowHelp;
            BersaglioFalda.RequestShowHelp += WizPage_RequestShowHelp;
            AltriBersagli.RequestShowHelp += WizPage_RequestShowHelp;
            AltreCriticita.RequestShowHelp += WizPage_RequestShowHelp;

            // The backing field is assigned directly, so no change notification is raised in the
            // constructor. The parent link and the Closed subscription let the help panel's close
            // command hide help in this wizard.
            _WizHelp = new WizHelpViewModel();
            ((ISupportParentViewModel)_WizHelp).ParentViewModel = this;
            _WizHelp.Closed += _WizHelp_Closed;
        }

        /// <summary>
        /// CurrentHelpPage is set before the load starts because LoadDocLines reads it. The panel
        /// is shown at once, while its lines may still be loading.
        /// </summary>
        private void WizPage_RequestShowHelp(object sender, Int32 wizardHelpPage)
        {
            WizHelp.CurrentHelpPage = wizardHelpPage;
            TaskUtilities.FireAndForgetSafeAsync(WizHelp.LoadDocLines(), this);
            this.IsHelpShown = true;
        }

        /// <summary>
        /// Raised by WizHelpViewModel when its ChiudiCommand runs.
        /// </summary>
        private void _WizHelp_Closed(object sender, EventArgs e)
        {
            HideHelp();
        }

        private void HideHelp()
        {
            this.IsHelpShown = false;
        }

        /// <summary>
        /// Awaits each page's initialization one after another, in tab order, so an exception from
        /// one page stops the pages after it. ResetCommon runs it again after a sync from the
        /// cloud.
        /// </summary>
        public async Task InitializeWizard()
        {
            await Identificativa.InitializeWiz01Identificativa();
            await Amministrativi.InitializeWiz02Amministrativi();
            await CaratteristicheSito.InitializeWiz03CaratteristicheSito();
            await CaratteristichePotenziale.InitializeWiz04CaratteristichePotenziale();
            await BersaglioFalda.InitializeWiz05BersaglioFalda();
            await AltriBersagli.InitializeWiz06AltriBersagli();
            await AltreCriticita.InitializeWiz07AltreCriticita();
        }

        #region -- IsDataChanged -- 

        /// <summary>
        /// Records whether the latest save succeeded, so that Close can raise SitiListChanged.
        /// ResetCommon clears it, and SaveAsync overwrites it with the outcome of a save that
        /// completed without an exception.
        /// </summary>
        private bool IsDataChanged { get; set; }

        /// <summary>
        /// True as soon as any one page reports unsaved edits. Both reset methods clear every
        /// page's flag after filling the pages, so the values they load do not count as edits.
        /// </summary>
        public bool IsDirtyData => Identificativa.IsDirtyData || Amministrativi.IsDirtyData || CaratteristicheSito.IsDirtyData ||
                           CaratteristichePotenziale.IsDirtyData || BersaglioFalda.IsDirtyData || AltriBersagli.IsDirtyData ||
                           AltreCriticita.IsDirtyData;

        #endregion

        /// <summary>
        /// Shared first step of both reset paths. It hides help, forgets the site id and the save
        /// flag, reloads the page data only when the session reports a cloud sync, and then clears
        /// every page. The reload comes before the pages are cleared, so they are emptied after any
        /// fresh initialization.
        /// </summary>
        private async Task ResetCommon()
        {
            HideHelp();

            SiteId = 0;
            IsDataChanged = false;

            if (WorkingSession.Current.ReloadDataAfterSyncFromCloud)
            {
                await InitializeWizard();
                // The flag is cleared only after InitializeWizard has completed. If initialization
                // throws, the flag stays set and the next reset tries again.
                WorkingSession.Current.ReloadDataAfterSyncFromCloud = false;
            }

            //resetting all fields
            Identificativa.Clear();
            Amministrativi.Clear();
            CaratteristicheSito.Clear();
            CaratteristichePotenziale.Clear();
            BersaglioFalda.Clear();
            AltriBersagli.Clear();
            AltreCriticita.Clear();
        }

        /// <summary>
        /// Prepares a blank site. SetPanels runs first because SetErrors searches Pages, and
        /// SetErrors with no result resets the error state of every tab. The session's region,
        /// province and optional municipality then become defaults. The dirty flags are cleared
        /// last, so these defaults do not trigger the unsaved-changes prompt in Close.
        /// </summary>
        public async Task ResetToNew()
        {
            SetPanels();
            await ResetCommon();
            await SetErrors();

            //da valorizzare di default
            Identificativa.Regione = WorkingSession.Current.Regione;
            Identificativa.Provincia = WorkingSession.Current.Provincia;
            // Only the municipality is checked here. The region and the province are copied from
            // the session even when they are null.
            if (WorkingSession.Current.Comune != null)
            {
                Identificativa.ComuniSito.Add(WorkingSession.Current.Comune);
            }

            Identificativa.IsDirtyData = false;
            Amministrativi.IsDirtyData = false;
            CaratteristicheSito.IsDirtyData = false;
            CaratteristichePotenziale.IsDirtyData = false;
            BersaglioFalda.IsDirtyData = false;
            AltriBersagli.IsDirtyData = false;
            AltreCriticita.IsDirtyData = false;
        }

        /// <summary>
        /// Loads a stored site into the pages: it resets them, consolidates the database for this
        /// site, reads the site entity, copies its fields section by section, and then validates
        /// the entity to mark tab errors. SaveAsync also calls it after a successful save, so the
        /// screen shows what was stored.
        /// </summary>
        public async Task ResetToSiteId(Int32 siteId)
        {
            await ResetCommon();
            this.SiteId = siteId;

            // Awaited before the site is read, so whatever this call changes for the site is
            // already in place when GetSite runs.
            await new Administration().ConsolidateDb(true, siteId);

            var sitoObj = await SitoBL.Current.GetSite(SiteId);

            //imposto i dati di identificativa
            Identificativa.RuoloDiSoggetto = sitoObj.RuoloDiSoggetto;
            Identificativa.TipoDiSoggetto = sitoObj.TipoDiSoggetto;
            Identificativa.FonteDiFinanziamento = sitoObj.FonteFinanziamento;
            Identificativa.TipologiaAttivitaSemplificata = sitoObj.TipologiaAttivitaSemplificata;
            Identificativa.TipologiaAttivitaCompleta = sitoObj.TipologiaAttivitaCompleta;
            Identificativa.DataCompilazione = sitoObj.DataCompilazione;
            Identificativa.DenominazioneSito = sitoObj.Denominazione;
            Identificativa.Regione = sitoObj.Regione;

            // The list is emptied before it is filled, so it holds only this site's
            // municipalities, in the order the entity gives them.
            Identificativa.ComuniSito.Clear();
            sitoObj.Comuni.ForEach(r => Identificativa.ComuniSito.Add(r));

            Identificativa.CodiceRegionale = sitoObj.CodiceRegionale;
            Identificativa.Coordinate_N = sitoObj.Coordinate_N;
            Identificativa.Coordinate_E = sitoObj.Coordinate_E;
            Identificativa.SistemaDiRiferimentoCoordinate = sitoObj.SistemaDiRiferimentoCoordinate;
            Identificativa.ProprietaSito = sitoObj.ProprietaSito;
            Identificativa.DataAggiornamentoSezione = sitoObj.DataAggiornamentoSezioneIdentificativa;
            Identificativa.Note = sitoObj.NoteIdentificativa;

            // The session province is applied only when it belongs to the loaded site's region.
            // For example, with a session province in one region and a site in another, Provincia
            // keeps whatever Clear left on the page.
            if (WorkingSession.Current.Provincia != null && WorkingSession.Current.Provincia.Regione.Equals(Identificativa.Regione))
            {
                Identificativa.Provincia = WorkingSession.Current.Provincia;
            }

            //imposto i dati di Amministrativi
            Amministrativi.AppartenenzaSin = sitoObj.AppartenenzaSin;
            // The SIN code is matched by id against the page's own list of options rather than
            // copied from the entity, so the selection is an item of that list. When the site has
            // no SIN record, ?.ID gives null, no option matches, and the selection becomes null.
            Amministrativi.AppartenenzaSinCodiceSin = Amministrativi.AppartenenzaSinCodiciSin.FirstOrDefault(r => r.Id == sitoObj.AppartenenzaSin_Sito?.ID);
            Amministrativi.AppartenenzaSir = sitoObj.AppartenenzaSir;
            Amministrativi.Mise = sitoObj.Mise;
            Amministrativi.SitoOrfano = sitoObj.SitoOrfano;
            Amministrativi.StatoProcedurale = sitoObj.StatoProcedurale;
            Amministrativi.DataAggiornamentoSezione = sitoObj.DataAggiornamentoSezioneAmministrativa;
            Amministrativi.Note = sitoObj.NoteAmministrativa;

            //imposto i dati di Caratteristiche del sito
            CaratteristicheSito.SuperficieContaminazione = sitoObj.SuperficieContaminazione;
            CaratteristicheSito.EventoInquinante = sitoObj.EventoInquinante;
            CaratteristicheSito.UsoEffettivoSuolo = sitoObj.UsoEffettivoSuolo;
            CaratteristicheSito.AccessibilitaSito = sitoObj.AccessibilitaSito;
            CaratteristicheSito.PotenzialeRecuperoSito = sitoObj.PotenzialeRecuperoSito;
            CaratteristicheSito.FonteDatoPotenzialeRecuperoSito = sitoObj.FonteDatoPotenzialeRecuperoSito;
            CaratteristicheSito.FonteDatoAccessibilitaSito = sitoObj.FonteDatoAccessibilitaSito;
            CaratteristicheSito.FonteDatoEventoInquinante = sitoObj.FonteDatoEventoInquinante;
            CaratteristicheSito.FonteDatoSuperficieContaminazione = sitoObj.FonteDatoSuperficieContaminazione;
            CaratteristicheSito.FonteDatoUsoEffettivoSuolo = sitoObj.FonteDatoUsoEffettivoSuolo;

            CaratteristicheSito.Note = sitoObj.NoteCaratteristicheSito;

            //Tendine multiselezione
            CaratteristichePotenziale.LoadTendineMultiselezione(sitoObj.RilasciInquinanti, sitoObj.MatriciContaminante,
                sitoObj.AltreMatrici);
            //imposto i dati di Caratteristiche potenziale
            CaratteristichePotenziale.ComplessitaContaminazione = sitoObj.ComplessitaContaminazione;
            CaratteristichePotenziale.FonteDatoAltraMatrice = sitoObj.FonteDatoAltraMatrice;
            CaratteristichePotenziale.FonteDatoComplessitaContaminazione = sitoObj.FonteDatoComplessitaContaminazione;
            CaratteristichePotenziale.FonteDatoMatriceContaminante = sitoObj.FonteDatoMatriceContaminante;
            CaratteristichePotenziale.FonteDatoRilascioInquinante = sitoObj.FonteDatoRilascioInquinante;

            // Contaminant classes and contaminants are loaded in a single call, for water and for
            // soil.
            CaratteristichePotenziale.LoadContaminantiSelezionati(sitoObj.ClassiContaminantiAcqua, sitoObj.ContaminantiAcqua,
                sitoObj.ClassiContaminantiTerreno, sitoObj.ContaminantiTerreno);

            CaratteristichePotenziale.DataAccertamentoMatriceSuolo = sitoObj.DataAccertamentoMatriceSuolo;
            CaratteristichePotenziale.DataAccertamentoMatriceAcqua = sitoObj.DataAccertamentoMatriceAcqua;
            CaratteristichePotenziale.DataAccertamentoMaterialiRiporto = sitoObj.DataAccertamentoMaterialiRiporto;
            CaratteristichePotenziale.Note = sitoObj.NoteCaratteristichePotenziale;

            //imposto i dati di bersaglio falda
            BersaglioFalda.SoggiacenzaFalda = sitoObj.SoggiacenzaFalda;
            BersaglioFalda.PresenzaImpermeabili = sitoObj.PresenzaImpermeabili;
            BersaglioFalda.LoadTendineMultiselezione(sitoObj.UsiRisorsaIdrica);
            BersaglioFalda.DistanzaPozziSorgenti = sitoObj.DistanzaPozziSorgenti;
            BersaglioFalda.FonteDatoDistanzaPozziSorgenti = sitoObj.FonteDatoDistanzaPozziSorgenti;
            BersaglioFalda.FonteDatoPresenzaImpermeabili = sitoObj.FonteDatoPresenzaImpermeabili;
            BersaglioFalda.FonteDatoSoggiacenzaFalda = sitoObj.FonteDatoSoggiacenzaFalda;
            BersaglioFalda.FonteDatoUsoRisorsaIdrica = sitoObj.FonteDatoUsoRisorsaIdrica;
            BersaglioFalda.Note = sitoObj.NoteBersaglioFalda;

            //imposto i dati di Altri bersagli
            AltriBersagli.DistanzaMare = sitoObj.DistanzaMare;
            AltriBersagli.DistanzaAreeProtette = sitoObj.DistanzaAreeProtette;
            AltriBersagli.LoadTendineMultiselezione(sitoObj.DistanzaCentroAbitato);
            AltriBersagli.FonteDatoDistanzaAreeProtette = sitoObj.FonteDatoDistanzaAreeProtette;
            AltriBersagli.FonteDatoDistanzaCentroAbitato = sitoObj.FonteDatoDistanzaCentroAbitato;
            AltriBersagli.FonteDatoDistanzaMare = sitoObj.FonteDatoDistanzaMare;
            AltriBersagli.Note = sitoObj.NoteAltriBersagli;


            //imposto i dati di Ulteriori elementi critici
            AltreCriticita.SitoDissestoIdrogeologico = sitoObj.SitoDissestoIdrogeologico;
            AltreCriticita.DiffusioneContaminazione = sitoObj.DiffusioneContaminazione;
            AltreCriticita.LoadTendineMultiselezione(sitoObj.CriticitaAggiuntive);
            AltreCriticita.FonteDatoCriticitaAggiuntive = sitoObj.FonteDatoCriticitaAggiuntive;
            AltreCriticita.FonteDatoDiffusioneContaminazione = sitoObj.FonteDatoDiffusioneContaminazione;
            AltreCriticita.FonteDatoSitoDissestoIdrogeologico = sitoObj.FonteDatoSitoDissestoIdrogeologico;
            AltreCriticita.Note = sitoObj.NoteAltreCriticita;

            // Runs again after the pages are filled. It reassigns the tab settings and parent
            // links, and it builds Pages only if Pages is still empty, so Pages exists for the
            // SetErrors call below.
            SetPanels();

            //exec validations
            var warnErr = await SitoBL.Current.CheckWarningsOrErrors(sitoObj, false);
            var saveResult = new SaveResult { Errors = warnErr?.GetErrorsWarningsMissings() };

            await SetErrors(saveResult);

            // Cleared after all the assignments and the validation, so loading stored values is
            // not reported as unsaved edits by IsDirtyData.
            Identificativa.IsDirtyData = false;
            Amministrativi.IsDirtyData = false;
            CaratteristicheSito.IsDirtyData = false;
            CaratteristichePotenziale.IsDirtyData = false;
            BersaglioFalda.IsDirtyData = false;
            AltriBersagli.IsDirtyData = false;
            AltreCriticita.IsDirtyData = false;
        }

        /// <summary>
        /// Sets each page's tab caption, colors, PageType and width, and makes this wizard the
        /// page's parent. It can run on every reset because it only reassigns these values, and it
        /// creates Pages only when Pages is null or empty, so later calls keep the existing
        /// collection.
        /// </summary>
        private void SetPanels()
        {
            Identificativa.TabText = "1. Sezione identificativa";
            Identificativa.TabColor = new SolidColorBrush(Color.FromRgb(0xe7, 0xe6, 0xe6));
            Identificativa.FontColor = Brushes.Black;
            Identificativa.Type = PageType.Wiz01Identificativa;
            Identificativa.TabWidth = 173;
            ((ISupportParentViewModel)Identificativa).ParentViewModel = this;

            Amministrativi.TabText = "2. Sezione amministrativa";
            Amministrativi.TabColor = new SolidColorBrush(Color.FromRgb(0xe7, 0xe6, 0xe6));
            Amministrativi.FontColor = Brushes.Black;
            Amministrativi.Type = PageType.Wiz02Amministrativi;
            Amministrativi.TabWidth = 173;
            ((ISupportParentViewModel)Amministrativi).ParentViewModel = this;

            CaratteristicheSito.TabText = "3. Caratteristiche sito";
            CaratteristicheSito.TabColor = new SolidColorBrush(Color.FromRgb(0xfc, 0xe4, 0xd6));
            CaratteristicheSito.FontColor = Brushes.Black;
            CaratteristicheSito.Type = PageType.Wiz03CaratteristicheSito;
            CaratteristicheSito.TabWidth = 173;
            ((ISupportParentViewModel)CaratteristicheSito).ParentViewModel = this;

            CaratteristichePotenziale.TabText = "4. Caratteristiche potenziale contaminazione";
            CaratteristichePotenziale.TabColor = new SolidColorBrush(Color.FromRgb(0xfc, 0xe4, 0xd6));
            CaratteristichePotenziale.FontColor = Brushes.Black;
            CaratteristichePotenziale.Type = PageType.Wiz04CaratteristichePotenziale;
            CaratteristichePotenziale.TabWidth = 190;
            ((ISupportParentViewModel)CaratteristichePotenziale).ParentViewModel = this;

            BersaglioFalda.TabText = "5. Bersaglio falda";
            BersaglioFalda.TabColor = new SolidColorBrush(Color.FromRgb(0xdd, 0xeb, 0xf7));
            BersaglioFalda.FontColor = Brushes.Black;
            BersaglioFalda.Type = PageType.Wiz05BersaglioFalda;
            BersaglioFalda.TabWidth = 100;
            ((ISupportParentViewModel)BersaglioFalda).ParentViewModel = this;

            AltriBersagli.TabText = "6. Altri bersagli";
            AltriBersagli.TabColor = new SolidColorBrush(Color.FromRgb(0xe2, 0xef, 0xda));
            AltriBersagli.FontColor = Brushes.Black;
            AltriBersagli.Type = PageType.Wiz06AltriBersagli;
            AltriBersagli.TabWidth = 100;
            ((ISupportParentViewModel)AltriBersagli).ParentViewModel = this;

            AltreCriticita.TabText = "7. Ulteriori elementi critici";
            AltreCriticita.TabColor = new SolidColorBrush(Color.FromRgb(0xff, 0xf2, 0xcc));
            AltreCriticita.FontColor = Brushes.Black;
            AltreCriticita.Type = PageType.Wiz07AltreCriticita;
            AltreCriticita.TabWidth = 130;
            ((ISupportParentViewModel)AltreCriticita).ParentViewModel = this;

            if (Pages == null || Pages.Count == 0)
            {
                // This order is the tab order. SetErrors finds pages by Type, so it does not
                // depend on this order, but it does need each Type to appear exactly once.
                Pages = new ObservableCollection<PageViewModel>
                {
                    Identificativa,
                    Amministrativi,
                    CaratteristicheSito,
                    CaratteristichePotenziale,
                    BersaglioFalda,
                    AltriBersagli,
                    AltreCriticita
                };
            }
        }

        /// <summary>
        /// Raised by Close, and by SaveAsync when a save succeeded but the reload failed and the
        /// screen has to close.
        /// </summary>
        public event EventHandler CloseWizard;
        protected void OnCloseWizard()
        {
            CloseWizard?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Tells the host that the site list may have changed. It is raised by Close after a
        /// successful save, and by SaveAsync just before it closes the screen.
        /// </summary>
        public event EventHandler SitiListChanged;
        protected void OnSitiListChanged()
        {
            SitiListChanged?.Invoke(this, EventArgs.Empty);
        }

        public ICommand SaveCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }

        /// <summary>
        /// Entry point for the command. It starts SaveAsync without awaiting it, so the command
        /// returns at once, and SaveAsync handles its own errors with message boxes.
        /// </summary>
        public void Save()
        {
            TaskUtilities.FireAndForgetSafeAsync(SaveAsync(), this);
        }

        /// <summary>
        /// Save sequence: clear the tab errors, build the site entity from the pages behind a wait
        /// splash screen, insert or update it, recalculate the ranking, reload from the database,
        /// and then mark drafts or errors. A MsgException carries a message for the user, which is
        /// shown as is; any other exception is logged and replaced by a generic message.
        /// </summary>
        public async Task SaveAsync()
        {
            // Clears the previous error markers first, so markers from an earlier attempt do not
            // remain next to the new result.
            await SetErrors();

            //vedi commento sotto riguardo closeWizard
            var closeWizard = false;

            try
            {
                //validazione e salvataggio dei dati
                SaveResult result;
                // The splash screen is disposed when the using block ends, including when an
                // exception leaves it, so it is gone before any message box below appears.
                using (new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
                {
                    var sitoVm = new SitoModel();
                    sitoVm.Id = SiteId;
                    sitoVm.Wiz01Identificativa = this.Identificativa;
                    sitoVm.Wiz02Amministrativi = this.Amministrativi;
                    sitoVm.Wiz03CaratteristicheSito = this.CaratteristicheSito;
                    sitoVm.Wiz04CaratteristichePotenziale = this.CaratteristichePotenziale;
                    sitoVm.Wiz05BersaglioFalda = this.BersaglioFalda;
                    sitoVm.Wiz06AltriBersagli = this.AltriBersagli;
                    sitoVm.Wiz07AltreCriticita = this.AltreCriticita;

                    // Builds the entity to save from the page view models. Its Id is SiteId, so an
                    // update targets the site that is already loaded.
                    var sito = await SitoBL.Current.GetSitoFromViewModel(sitoVm);

                    // Stays null on insert. RecalculateRegionalRanking receives the region before
                    // and after the save: moving a site from region 3 to region 5 passes (3, 5),
                    // and inserting a site in region 5 passes (null, 5).
                    int? oldIdRegione = null;

                    //inserimento
                    if (SiteId <= 0)
                    {
                        try
                        {
                            result = await SitoBL.Current.Insert(sito);
                        }
                        catch (Exception ex)
                        {
                            Logger.Current.Log("Wizard.Save - Insert", ex, Logger.LogTypes.Error);
                            throw new MsgException("Si è verificato un errore durante il salvataggio dei dati.");
                        }

                        // Prelevo l'id del sito appena creato
                        if (result?.IsOk ?? false) SiteId = sito.ID;
                    }
                    else //update
                    {
                        try
                        {
                            //per il ricalcolo del ranking occorre prelevare l'old Regione
                            var oldSito = await SitoBL.Current.GetSite(SiteId);
                            oldIdRegione = oldSito?.Regione?.Id;

                            result = await SitoBL.Current.Update(sito);
                        }
                        catch (Exception ex)
                        {
                            Logger.Current.Log("Wizard.Save - Update", ex, Logger.LogTypes.Error);
                            throw new MsgException("Si è verificato un errore durante il salvataggio dei dati.");
                        }
                    }

                    // Both a null result and an IsOk value of false skip the ranking and reload
                    // steps, and the result is then only used to mark errors.
                    if (result?.IsOk ?? false)
                    {
                        try
                        {
                            //Aggiornamento del campo RegionalRanking
                            var currSite = await SitoBL.Current.GetSite(SiteId);
                            int? currIdRegione = currSite?.Regione?.Id;
                            await SitoBL.Current.RecalculateRegionalRanking(oldIdRegione, currIdRegione);
                        }
                        catch
                        {
                            WorkingSession.Current.ResetDbContext();
                            //Se la procedura evocata in RecalculateRegionalRanking va in errore
                            //facciamo un reset del context e lanciamo un exception
                            //che bloccherà il codice come se non fosse stato fatto nulla.
                            //Quando l'utente cliccherà di nuovo salva, questa volta salverà tutto correttamente
                            throw new Exception("Si è verificato un errore durante il salvataggio dei dati.");
                        }

                        //Aggiorno i dati a schermo
                        try
                        {
                            // Reloads the saved site, which resets the pages, their dirty flags
                            // and their errors from what the database now holds. It also clears
                            // IsDataChanged, which is set again at the end of the try block.
                            await ResetToSiteId(SiteId);
                        }
                        catch (Exception ex)
                        {
                            // Il salvataggio dei dati è andato a buon fine, 
                            // ma non è stato possibile aggiornare il contenuto dalla maschera
                            // e quindi verrà chiusa in seguito all'OK ricevuto alla successiva msg.
                            closeWizard = true;
                            Logger.Current.Log("Wizard.Save - ResetToSiteId", ex, Logger.LogTypes.Error);
                            throw new MsgException("Salvataggio eseguito, ma si è verificato un errore nella rilettura dei dati. " +
                                                   "La schermata del sito attualmente visualizzato verrà chiusa.");
                        }
                    }
                }

                //in caso di alert o warning sui pannelli
                if ((result?.IsDrafts ?? false) || (result?.IsErrors ?? false))
                {
                    await SetErrors(result);
                    if (result?.IsErrors ?? false)
                    {
                        MessageBoxService.Show("Attenzione: correggere gli errori indicati prima di salvare.", "", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // Reached only when no exception was thrown. After a failed save that threw, the
                // flag keeps whatever value it had when the exception occurred.
                IsDataChanged = result?.IsOk ?? false;
            }
            catch (MsgException ex)
            {
                MessageBoxService.Show(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Current.Log("Wizard.Save", ex, Logger.LogTypes.Error);
                MessageBoxService.Show("Si è verificato un errore durante il salvataggio dei dati.");
            }

            // Se richiesto, chiudo la maschera
            if (closeWizard)
            {
                OnSitiListChanged();
                OnCloseWizard();
            }
        }

        /// <summary>
        /// Works in two passes: first each tab header gets its status by section number, 1 to 7,
        /// then each page marks its own fields. A null result, as passed by the reset paths and at
        /// the start of a save, is handed to every page unchanged. Pages.Single throws if Pages is
        /// null or if a PageType is missing or repeated.
        /// </summary>
        public async Task SetErrors(SaveResult result = null)
        {
            var pageVm = Pages.Single(r => r.Type == PageType.Wiz01Identificativa);
            SetWizardTabErrorStatus(pageVm, 1, result);
            pageVm = Pages.Single(r => r.Type == PageType.Wiz02Amministrativi);
            SetWizardTabErrorStatus(pageVm, 2, result);
            pageVm = Pages.Single(r => r.Type == PageType.Wiz03CaratteristicheSito);
            SetWizardTabErrorStatus(pageVm, 3, result);
            pageVm = Pages.Single(r => r.Type == PageType.Wiz04CaratteristichePotenziale);
            SetWizardTabErrorStatus(pageVm, 4, result);
            pageVm = Pages.Single(r => r.Type == PageType.Wiz05BersaglioFalda);
            SetWizardTabErrorStatus(pageVm, 5, result);
            pageVm = Pages.Single(r => r.Type == PageType.Wiz06AltriBersagli);
            SetWizardTabErrorStatus(pageVm, 6, result);
            pageVm = Pages.Single(r => r.Type == PageType.Wiz07AltreCriticita);
            SetWizardTabErrorStatus(pageVm, 7, result);

            await Identificativa.SetErrors(result);
            await Amministrativi.SetErrors(result);
            await CaratteristicheSito.SetErrors(result);
            await CaratteristichePotenziale.SetErrors(result);
            await BersaglioFalda.SetErrors(result);
            await AltriBersagli.SetErrors(result);
            await AltreCriticita.SetErrors(result);
        }

        /// <summary>
        /// Asks for confirmation only when a page has unsaved edits. Any answer other than Yes
        /// cancels the close, and then neither event is raised. When the close goes ahead,
        /// SitiListChanged is raised before CloseWizard, and only if the latest save succeeded.
        /// </summary>
        public void Close()
        {
            if (IsDirtyData)
            {
                MessageBoxResult result = MessageBoxService.Show(
                    $"Ci sono modifiche non salvate. Chiudere la finestra e perdere le modifiche non salvate?",
                    "", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes) return;
            }

            if (IsDataChanged) this.OnSitiListChanged();
            this.OnCloseWizard();
        }
    }

    /// <summary>
    /// Holds the help panel's state: the section whose help is shown and the lines built for it.
    /// The panel's close command raises Closed, which the owning wizard handles by hiding help.
    /// </summary>
    public class WizHelpViewModel : BaseRocksViewModel
    {
        private Int32 _CurrentHelpPage;
        private List<WizHelpDocLineInfo> _DocLines;

        public ICommand ChiudiCommand
        {
            get
            {
                return new DelegateCommand(Chiudi);
            }
        }

        private void Chiudi()
        {
            this.OnClosed();
        }

        public event EventHandler Closed;
        private void OnClosed()
        {
            this.Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The help page number, as sent by a page's RequestShowHelp or taken from a tab's
        /// WizardHelpPage. Setting it does not load anything; callers start LoadDocLines
        /// afterwards.
        /// </summary>
        public Int32 CurrentHelpPage
        {
            get { return this._CurrentHelpPage; }
            set
            {
                if (value != this._CurrentHelpPage)
                {
                    this.SetProperty(ref this._CurrentHelpPage, value, nameof(this.CurrentHelpPage));
                }
            }
        }

        /// <summary>
        /// Each load replaces the list rather than editing it in place, so every completed load
        /// raises a change notification.
        /// </summary>
        public List<WizHelpDocLineInfo> DocLines
        {
            get { return this._DocLines; }
            set
            {
                if (!Object.ReferenceEquals(this._DocLines, value))
                {

                    this.SetProperty(ref this._DocLines, value, nameof(this.DocLines));
                }
            }
        }

        public WizHelpViewModel()
        {

        }

        /// <summary>
        /// Carica le righe della guida: i campi della sezione corrente dell'assistente con i valori ammessi
        /// </summary>
        public async Task LoadDocLines()
        {
            var righe = new List<WizHelpDocLineInfo>();
            // Fetches the fields of the current section, then the allowed values for each field,
            // awaiting each lookup in turn. The field ID is cast to CampoTypes for the value
            // lookup. The lines are collected in a local list and assigned once at the end, so the
            // panel never shows a partly built list.
            foreach (var campo in await BL.Campo.GetCampiSezione(this.CurrentHelpPage))
            {
                var valori = (await BL.Campo.GetFattori((CampoTypes)campo.ID)).Select(r => r.Descrizione).ToList();
                // Example: a field with allowed values A and B and a required data source gets
                // "Valori ammessi: A; B", then a newline, then the source note. With no values but
                // a required source, the text is only the note. With neither, the text stays null.
                var testo = valori.Count > 0 ? "Valori ammessi: " + string.Join("; ", valori) : null;
                if (campo.IsFonteDatoRequired) testo = (testo == null ? "" : testo + Environment.NewLine) + "Indicare la fonte del dato.";
                righe.Add(new WizHelpDocLineInfo(campo.Intestazione, testo));
            }
            this.DocLines = righe;
        }
    }
}
