/*
 * Backs the first wizard step, which holds a site's identifying data: its location (region,
 * province and a list of municipalities), its name and regional code, its coordinates, several
 * classification choices and notes, each paired with a validation holder.
 * InitializeWiz01Identificativa must run first. It fills shared static lookup lists from BL.Campo
 * and the region service, points the instance combo lists at them, and creates the empty location
 * lists that the setters and commands use. Choosing a region clears the province, which clears the
 * municipality. Each level then reloads its child list in the background and discards results that
 * arrive after the selection has changed. Edits to the data fields set IsDirtyData, Clear resets
 * every field and the flag, and SetErrors maps a SaveResult onto the per-field validators.
 */
using DevExpress.Mvvm;
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.Entities;
using Rocks.Utils;
using Rocks.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Regione = Rocks.BL.Regione;
using Provincia = Rocks.BL.Provincia;
using Comune = Rocks.BL.Comune;

namespace Rocks.ViewModels
{
    /// <summary>
    /// View model for the identification step; the location selections cascade downward, while the
    /// classification selections are independent fields.
    /// </summary>
    public class Wiz01Identificativa : BaseWizardViewModel
    {


        /// <summary>
        /// Wizard help page for help screen lookup.
        /// </summary>
        public override int WizardHelpPage { get { return 1; } }


        #region static
        private static object _static_Object = new Object();


        /// <summary>
        /// Static lookup lists shared by all instances. Each InitializeWiz01Identificativa call
        /// replaces them with freshly loaded lists, so instances initialized earlier keep pointing
        /// at the previous lists.
        /// </summary>
        private static List<Fattore> _static_TipiDiSoggetto;
        private static List<Fattore> _static_RuoliDiSoggetto;
        private static List<Fattore> _static_FontiDiFinanziamento;
        private static List<Fattore> _static_TipologieAttivitaSemplificate;
        private static List<Fattore> _static_TipologieAttivitaComplete;
        private static BindingList<Regione> _static_Regioni;

        private static List<Fattore> _static_SistemiDiRiferimentoCoordinate;
        private static List<Fattore> _static_ProprietaSito;

        private static bool _static_Loaded = false;

        /// <summary>
        /// Initialize from Load in parent form.
        /// </summary>
        /// <returns></returns>
        public async Task InitializeWiz01Identificativa()
        {

            // Each await finishes before the next load starts, so the lookups are fetched one
            // after another rather than in parallel.
            _static_TipiDiSoggetto = await BL.Campo.GetFattori(CampoTypes.TipoSoggetto);
            _static_RuoliDiSoggetto = await BL.Campo.GetFattori(CampoTypes.RuoloSoggetto);
            _static_FontiDiFinanziamento = await BL.Campo.GetFattori(CampoTypes.FonteFinanziamento);
            _static_TipologieAttivitaSemplificate = await BL.Campo.GetFattori(CampoTypes.TipologieAttivitaSemplificate);
            _static_TipologieAttivitaComplete = await BL.Campo.GetFattori(CampoTypes.TipologieAttivitaComplete);

            _static_SistemiDiRiferimentoCoordinate = await BL.Campo.GetFattori(CampoTypes.SistemaRiferimentoCoordinate);
            _static_ProprietaSito = await BL.Campo.GetFattori(CampoTypes.ProprietaSito);

            _static_Regioni = new BindingList<Regione>();
            (await BL.Regione.GetRegioniAsync()).OrderBy(r => r.Descrizione).ToList().ForEach(r => _static_Regioni.Add(r));
            _static_Loaded = true;

            // The instance properties receive the static list objects themselves, not copies, so a
            // change made through either reference is seen through both.
            TipiDiSoggetto = _static_TipiDiSoggetto;
            RuoliDiSoggetto = _static_RuoliDiSoggetto;
            FontiDiFinanziamento = _static_FontiDiFinanziamento;
            TipologieAttivitaSemplificate = _static_TipologieAttivitaSemplificate;

            TipologieAttivitaComplete = _static_TipologieAttivitaComplete;
            // TipologieAttivitaComplete is the same object as the static list, so this ID 0
            // placeholder is also inserted into the shared list, at index 0 so it shows first.
            // First() reads the CampoId before the insert and throws InvalidOperationException if
            // the loaded list is empty.
            TipologieAttivitaComplete.Insert(0, new Fattore()
            {
                CampoId = _static_TipologieAttivitaComplete.First().CampoId,
                ID = 0,
                Descrizione = "(nessuna selezione)",
                DescrizioneShort = "(nessuna selezione)"
            });

            SistemiDiRiferimentoCoordinate = _static_SistemiDiRiferimentoCoordinate;
            ListaProprietaSito = _static_ProprietaSito;
            Regioni = _static_Regioni;
            // These lists start empty. The Regione setter, ReloadProvince, ReloadComuni, AddComune
            // and Clear use them without null checks, so this method must complete before any of
            // those run.
            Province = new BindingList<Provincia>();
            Comuni = new BindingList<Comune>();
            ComuniSito = new BindingList<Comune>();


        }
        #endregion


        #region combos

        // Use pseudo static variable kind of strategy.


        public List<Fattore> SistemiDiRiferimentoCoordinate { get; private set; }
        public List<Fattore> ListaProprietaSito { get; private set; }

        /// <summary>
        /// Items sources for the classification combos; the private setters mean only
        /// initialization can replace them.
        /// </summary>
        public List<Fattore> TipiDiSoggetto { get; private set; }
        public List<Fattore> RuoliDiSoggetto { get; private set; }
        public List<Fattore> FontiDiFinanziamento { get; private set; }
        public List<Fattore> TipologieAttivitaSemplificate { get; private set; }
        public List<Fattore> TipologieAttivitaComplete { get; private set; }

        /// <summary>
        /// Regioni is the shared static list, while Province and Comuni belong to this instance and
        /// are refilled by ReloadProvince and ReloadComuni.
        /// </summary>
        public BindingList<Regione> Regioni { get; private set; }
        public BindingList<Provincia> Province { get; private set; }
        public BindingList<Comune> Comuni { get; private set; }

        #endregion

        #region Proprietà

        /// <summary>
        /// Gets or sets Regione
        /// </summary>
        private Regione _Regione;
        /// <summary>
        /// Selected region, the top of the location cascade; it drives Province, Provincia, Comune
        /// and the filtering of ComuniSito.
        /// </summary>
        public Regione Regione
        {
            get
            {
                return _Regione;
            }
            set
            {
                // Ids are compared, so assigning a different object with the same Id is ignored,
                // and null to null is a no-op; the null-conditional turns a null side into a null
                // Id for the comparison.
                if (_Regione?.Id != value?.Id)
                {
                    SetProperty(ref _Regione, value, () => Regione);
                    IsDirtyData = true;
                    // Assigning null runs the Provincia setter, which also clears Comune and
                    // reloads Comuni, so no province or municipality of the old region stays
                    // selected.
                    Provincia = null;

                    // Drops site municipalities whose region does not equal the new one. ToList
                    // materializes the matches first so the BindingList is not modified while
                    // being enumerated.
                    ComuniSito.Where(r => !r.Provincia.Regione.Equals(value)).ToList().ForEach(r => ComuniSito.Remove(r));
                    // The reload is not awaited; the discard keeps the setter synchronous, and
                    // FireAndForgetSafeAsync receives this view model along with the task.
                    _ = TaskUtilities.FireAndForgetSafeAsync(ReloadProvince(), this);
                }
            }
        }


        /// <summary>
        /// Refills Province for the current Regione and ignores its own result if the selection
        /// changed while the fetch was running.
        /// </summary>
        private async Task ReloadProvince()
        {
            // Cleared at once so the previous region's provinces disappear while the new ones
            // load, and stay empty when Regione is null.
            Province.Clear();


            if (Regione != null)
            {
                // Captures the selection before the await so that a late result can be recognized
                // afterwards.
                var regione = Regione;
                var province = await Provincia.GetProvinceAsync(regione.Id);
                // If Regione changed during the await, this result belongs to an older selection
                // and is dropped; the newer call fills the list instead.
                if (regione != Regione) return;
                // Cleared again because another reload for the same region may have finished
                // during the await. For example, select A, then B, then A again: the first A call
                // passes the check and fills the list, and the second A call would then add the
                // same provinces a second time without this clear.
                Province.Clear();
                province.OrderBy(r => r.Descrizione)
                    .ToList().ForEach(r => Province.Add(r));
            }

        }

        /// <summary>
        /// Gets or sets ComuniSito
        /// </summary>
        private BindingList<Comune> _ComuniSito;
        /// <summary>
        /// Municipalities attached to the site. Entries are added by AddComune, removed by
        /// DeleteComune, and filtered when Regione changes.
        /// </summary>
        public BindingList<Comune> ComuniSito
        {
            get
            {
                return _ComuniSito;

            }
            set
            {
                SetProperty(ref _ComuniSito, value, () => ComuniSito);
            }
        }


        /// <summary>
        /// Gets or sets Provincia
        /// </summary>
        private Provincia _Provincia;
        public Provincia Provincia
        {
            get
            {
                return _Provincia;
            }
            set
            {
                // Uses the same Id comparison as Regione, so re-selecting an equal province does
                // not reset Comune or reload the list.
                if (_Provincia?.Id != value?.Id)
                {
                    SetProperty(ref _Provincia, value, () => Provincia);
                    // Comune is cleared before the reload starts so the old province's
                    // municipality never stays selected against the new list.
                    Comune = null;
                    _ = TaskUtilities.FireAndForgetSafeAsync(ReloadComuni(), this);
                }
            }
        }


        /// <summary>
        /// Follows the same pattern as ReloadProvince, keyed on the _Provincia field: an immediate
        /// clear, a captured selection, stale results dropped, and a second clear that prevents
        /// duplicates from an overlapping reload for the same province.
        /// </summary>
        private async Task ReloadComuni()
        {
            Comuni.Clear();

            if (_Provincia != null)
            {

                var provincia = _Provincia;
                var comuni = await Comune.GetComuniAsync(provincia.Id);
                if (provincia != _Provincia) return;
                Comuni.Clear();
                comuni.OrderBy(r => r.Descrizione).ToList().ForEach(r => Comuni.Add(r));
            }

        }


        /// <summary>
        /// Gets or sets Comune
        /// </summary>
        private Comune _Comune;
        /// <summary>
        /// Municipality currently picked in the combo; AddComune copies it into ComuniSito.
        /// Changing it does not set IsDirtyData.
        /// </summary>
        public Comune Comune
        {
            get
            {
                return _Comune;
            }
            set
            {
                if (_Comune?.Id != value?.Id)
                {
                    SetProperty(ref _Comune, value, () => Comune);
                }
            }
        }


        /// <summary>
        /// Gets or sets DataCompilazione
        /// </summary>
        private DateTime? _DataCompilazione;
        public DateTime? DataCompilazione
        {
            get
            {
                return _DataCompilazione;
            }
            set
            {
                // There is no equality check, so every assignment, including the same date or the
                // null from Clear, sets IsDirtyData.
                SetProperty(ref _DataCompilazione, value, () => DataCompilazione);
                IsDirtyData = true;
            }
        }


        /// <summary>
        /// Gets or sets DenominazioneSito
        /// </summary>
        private string _DenominazioneSito;
        public string DenominazioneSito
        {
            get
            {
                return _DenominazioneSito;
            }
            set
            {
                // Strings compare by value, so re-entering identical text leaves IsDirtyData
                // unchanged.
                if (value != _DenominazioneSito)
                {
                    SetProperty(ref _DenominazioneSito, value, () => DenominazioneSito);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets CodiceRegionale
        /// </summary>
        private string _CodiceRegionale;
        public string CodiceRegionale
        {
            get
            {
                return _CodiceRegionale;
            }
            set
            {
                if (value != _CodiceRegionale)
                {
                    SetProperty(ref _CodiceRegionale, value, () => CodiceRegionale);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets Coordinate_N
        /// </summary>
        private string _Coordinate_N;
        /// <summary>
        /// Coordinates are held as plain strings with no parsing here; SetErrors reports them
        /// together with the reference system through ValidatorCoordinate.
        /// </summary>
        public string Coordinate_N
        {
            get
            {
                return _Coordinate_N;
            }
            set
            {
                if (value != _Coordinate_N)
                {
                    SetProperty(ref _Coordinate_N, value, () => Coordinate_N);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets Coordinate_E
        /// </summary>
        private string _Coordinate_E;
        public string Coordinate_E
        {
            get
            {
                return _Coordinate_E;
            }
            set
            {
                if (value != _Coordinate_E)
                {
                    SetProperty(ref _Coordinate_E, value, () => Coordinate_E);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets SistemaDiRiferimentoCoordinate
        /// </summary>
        private Fattore _SistemaDiRiferimentoCoordinate;
        public Fattore SistemaDiRiferimentoCoordinate
        {
            get
            {
                return _SistemaDiRiferimentoCoordinate;
            }
            set
            {
                // Fattore values are compared with the != operator, not by Id as the location
                // setters do.
                if (value != _SistemaDiRiferimentoCoordinate)
                {
                    SetProperty(ref _SistemaDiRiferimentoCoordinate, value, () => SistemaDiRiferimentoCoordinate);
                    IsDirtyData = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets ProprietaSito
        /// </summary>
        private Fattore _ProprietaSito;
        public Fattore ProprietaSito
        {
            get
            {
                return _ProprietaSito;
            }
            set
            {
                if (value != _ProprietaSito)
                {
                    SetProperty(ref _ProprietaSito, value, () => ProprietaSito);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets TipoDiSoggetto
        /// </summary>
        private Fattore _TipoDiSoggetto;
        public Fattore TipoDiSoggetto
        {
            get
            {
                return _TipoDiSoggetto;
            }
            set
            {
                if (value != _TipoDiSoggetto)
                {
                    SetProperty(ref _TipoDiSoggetto, value, () => TipoDiSoggetto);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets RuoloDiSoggetto
        /// </summary>
        private Fattore _RuoloDiSoggetto;
        public Fattore RuoloDiSoggetto
        {
            get
            {
                return _RuoloDiSoggetto;
            }
            set
            {
                if (value != _RuoloDiSoggetto)
                {
                    SetProperty(ref _RuoloDiSoggetto, value, () => RuoloDiSoggetto);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets FonteDiFinanziamento
        /// </summary>
        private Fattore _FonteDiFinanziamento;
        public Fattore FonteDiFinanziamento
        {
            get
            {
                return _FonteDiFinanziamento;
            }
            set
            {
                if (value != _FonteDiFinanziamento)
                {
                    SetProperty(ref _FonteDiFinanziamento, value, () => FonteDiFinanziamento);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets TipologiaAttivitaSemplificata
        /// </summary>
        private Fattore _TipologiaAttivitaSemplificata;
        public Fattore TipologiaAttivitaSemplificata
        {
            get
            {
                return _TipologiaAttivitaSemplificata;
            }
            set
            {
                if (value != _TipologiaAttivitaSemplificata)
                {
                    SetProperty(ref _TipologiaAttivitaSemplificata, value, () => TipologiaAttivitaSemplificata);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets TipologiaAttivitaCompleta
        /// </summary>
        private Fattore _TipologiaAttivitaCompleta;
        public Fattore TipologiaAttivitaCompleta
        {
            get
            {
                return _TipologiaAttivitaCompleta;
            }
            set
            {
                // The ID 0 placeholder inserted at initialization is a selectable item, so
                // choosing it assigns a non-null Fattore and marks the data dirty.
                if (value != _TipologiaAttivitaCompleta)
                {
                    SetProperty(ref _TipologiaAttivitaCompleta, value, () => TipologiaAttivitaCompleta);
                    IsDirtyData = true;
                }
            }
        }


        /// <summary>
        /// Gets or sets DataAggiornamentoSezione
        /// </summary>
        private DateTime? _DataAggiornamentoSezione;
        public DateTime? DataAggiornamentoSezione
        {
            get
            {
                return _DataAggiornamentoSezione;
            }
            set
            {
                // Like DataCompilazione, this sets IsDirtyData on every assignment, even when the
                // value is unchanged.
                SetProperty(ref _DataAggiornamentoSezione, value, () => DataAggiornamentoSezione);
                IsDirtyData = true;
            }
        }


        /// <summary>
        /// Gets or sets Note
        /// </summary>
        private string _Note;
        public string Note
        {
            get
            {
                return _Note;
            }
            set
            {
                if (value != _Note)
                {
                    SetProperty(ref _Note, value, () => Note);
                    IsDirtyData = true;
                }
            }
        }

        #endregion

        #region commands

        public ICommand DeleteComuneCommand
        {
            // A new RelayCommand is built on each read; its int parameter is the Id of the site
            // municipality to remove.
            get { return new RelayCommand<int>(DeleteComune); }
        }

        public void DeleteComune(int comuneId)
        {
            // Single throws InvalidOperationException when no entry, or more than one entry, has
            // that Id; AddComune's duplicate check keeps the Ids in this list unique.
            ComuniSito.Remove(ComuniSito.Single(r => r.Id == comuneId));
            IsDirtyData = true;
        }

        public ICommand AddComuneCommand
        {
            // There is no CanExecute, so the command always runs and AddComune makes its own
            // checks.
            get { return new DelegateCommand(AddComune); }
        }

        public void AddComune()
        {
            // A province and a municipality must both be selected; otherwise a warning is shown
            // and ComuniSito is left unchanged.
            if (Provincia == null || Comune == null)
            {
                _ = MessageBoxService.Show("Selezionare la provincia e il comune da aggiungere.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            else
            {
                // Duplicates are found by Id, so a different object representing the same
                // municipality is also rejected.
                if (ComuniSito.Any(r => r.Id == Comune.Id))
                {
                    _ = MessageBoxService.Show("Il comune selezionato è già presente nell'elenco.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
            // The selected Comune object itself is added, and it stays selected afterwards.
            ComuniSito.Add(Comune);
            IsDirtyData = true;
        }

        #endregion

        #region validators
        /// <summary>
        /// Gets or sets ValidatorRegione
        /// </summary>
        private FieldValidationData _ValidatorRegione;
        /// <summary>
        /// Each validator holds the error state for one field or group of fields; SetErrors
        /// replaces it, and Clear resets it to null.
        /// </summary>
        public FieldValidationData ValidatorRegione
        {
            get
            {
                return _ValidatorRegione;
            }
            set
            {
                SetProperty(ref _ValidatorRegione, value, () => ValidatorRegione);
            }
        }


        /// <summary>
        /// Gets or sets ValidatorComuni
        /// </summary>
        private FieldValidationData _ValidatorComuni;
        public FieldValidationData ValidatorComuni
        {
            get
            {
                return _ValidatorComuni;
            }
            set
            {
                SetProperty(ref _ValidatorComuni, value, () => ValidatorComuni);
            }
        }


        /// <summary>
        /// Gets or sets ValidatorDenominazioneSito
        /// </summary>
        private FieldValidationData _ValidatorDenominazioneSito;
        public FieldValidationData ValidatorDenominazioneSito
        {
            get
            {
                return _ValidatorDenominazioneSito;
            }
            set
            {
                SetProperty(ref _ValidatorDenominazioneSito, value, () => ValidatorDenominazioneSito);
            }
        }

        /// <summary>
        /// Gets or sets ValidatorCodiceRegionale
        /// </summary>
        private FieldValidationData _ValidatorCodiceRegionale;
        public FieldValidationData ValidatorCodiceRegionale
        {
            get
            {
                return _ValidatorCodiceRegionale;
            }
            set
            {
                SetProperty(ref _ValidatorCodiceRegionale, value, () => ValidatorCodiceRegionale);
            }
        }


        /// <summary>
        /// Gets or sets ValidatorCoordinate
        /// </summary>
        private FieldValidationData _ValidatorCoordinate;
        /// <summary>
        /// One validator covers three inputs, the east coordinate, the north coordinate and the
        /// reference system, as the SetErrors call shows.
        /// </summary>
        public FieldValidationData ValidatorCoordinate
        {
            get
            {
                return _ValidatorCoordinate;
            }
            set
            {
                SetProperty(ref _ValidatorCoordinate, value, () => ValidatorCoordinate);
            }
        }


        /// <summary>
        /// Gets or sets ValidatorProprietaSito
        /// </summary>
        private FieldValidationData _ValidatorProprietaSito;
        public FieldValidationData ValidatorProprietaSito
        {
            get
            {
                return _ValidatorProprietaSito;
            }
            set
            {
                SetProperty(ref _ValidatorProprietaSito, value, () => ValidatorProprietaSito);
            }
        }


        /// <summary>
        /// Gets or sets ValidatorTipoDiSoggetto
        /// </summary>
        private FieldValidationData _ValidatorTipoDiSoggetto;
        public FieldValidationData ValidatorTipoDiSoggetto
        {
            get
            {
                return _ValidatorTipoDiSoggetto;
            }
            set
            {
                SetProperty(ref _ValidatorTipoDiSoggetto, value, () => ValidatorTipoDiSoggetto);
            }
        }


        /// <summary>
        /// Gets or sets ValidatorRuoloDiSoggetto
        /// </summary>
        private FieldValidationData _ValidatorRuoloDiSoggetto;
        public FieldValidationData ValidatorRuoloDiSoggetto
        {
            get
            {
                return _ValidatorRuoloDiSoggetto;
            }
            set
            {
                SetProperty(ref _ValidatorRuoloDiSoggetto, value, () => ValidatorRuoloDiSoggetto);
            }
        }


        /// <summary>
        /// Gets or sets ValidatorFonteDiFinanziamento
        /// </summary>
        private FieldValidationData _ValidatorFonteDiFinanziamento;
        public FieldValidationData ValidatorFonteDiFinanziamento
        {
            get
            {
                return _ValidatorFonteDiFinanziamento;
            }
            set
            {
                SetProperty(ref _ValidatorFonteDiFinanziamento, value, () => ValidatorFonteDiFinanziamento);
            }
        }


        /// <summary>
        /// Gets or sets ValidatorTipologiaAttivitaSemplificata
        /// </summary>
        private FieldValidationData _ValidatorTipologiaAttivitaSemplificata;
        public FieldValidationData ValidatorTipologiaAttivitaSemplificata
        {
            get
            {
                return _ValidatorTipologiaAttivitaSemplificata;
            }
            set
            {
                SetProperty(ref _ValidatorTipologiaAttivitaSemplificata, value, () => ValidatorTipologiaAttivitaSemplificata);
            }
        }


        /// <summary>
        /// Gets or sets ValidatorTipologiaAttivitaCompleta
        /// </summary>
        private FieldValidationData _ValidatorTipologiaAttivitaCompleta;
        public FieldValidationData ValidatorTipologiaAttivitaCompleta
        {
            get
            {
                return _ValidatorTipologiaAttivitaCompleta;
            }
            set
            {
                SetProperty(ref _ValidatorTipologiaAttivitaCompleta, value, () => ValidatorTipologiaAttivitaCompleta);
            }
        }

        /// <summary>
        /// Gets or sets ValidatorNote
        /// </summary>
        private FieldValidationData _ValidatorNote;
        public FieldValidationData ValidatorNote
        {
            get
            {
                return _ValidatorNote;
            }
            set
            {
                SetProperty(ref _ValidatorNote, value, () => ValidatorNote);
            }
        }


        #endregion

        #region metodi pubblici

        /// <summary>
        /// Returns the step to an empty, non-dirty state while keeping the loaded lookup lists.
        /// </summary>
        public void Clear()
        {
            ClearBase();

            // Assigning null here runs the cascade: Provincia and Comune are cleared, ComuniSito
            // is filtered, and a province reload starts that empties Province.
            Regione = null;
            Provincia = null;
            Comune = null;
            // ComuniSito is cleared explicitly because the Regione setter does nothing, including
            // filtering, when the region was already null.
            ComuniSito.Clear();
            DataCompilazione = null;
            DenominazioneSito = null;
            CodiceRegionale = null;
            Coordinate_E = null;
            Coordinate_N = null;
            SistemaDiRiferimentoCoordinate = null;
            ProprietaSito = null;
            TipoDiSoggetto = null;
            RuoloDiSoggetto = null;
            FonteDiFinanziamento = null;
            TipologiaAttivitaSemplificata = null;
            TipologiaAttivitaCompleta = null;
            DataAggiornamentoSezione = null;
            Note = null;

            // Nulling the validators removes any errors left over from the previous save attempt.
            ValidatorRegione = null;
            ValidatorComuni = null;
            ValidatorDenominazioneSito = null;
            ValidatorCodiceRegionale = null;
            ValidatorCoordinate = null;
            ValidatorProprietaSito = null;
            ValidatorTipoDiSoggetto = null;
            ValidatorRuoloDiSoggetto = null;
            ValidatorFonteDiFinanziamento = null;
            ValidatorTipologiaAttivitaSemplificata = null;
            ValidatorTipologiaAttivitaCompleta = null;
            ValidatorNote = null;
            // Must stay last: DataCompilazione, DataAggiornamentoSezione and the changed fields
            // above set IsDirtyData when assigned, so an earlier reset would be undone.
            IsDirtyData = false;
        }


        /// <summary>
        /// Returns at once on a null result and leaves the validators as they are. Otherwise each
        /// validator is replaced with the status that SetWizardFieldErrorStatus computes from its
        /// previous value, the field's CampoTypes and the result.
        /// </summary>
        public async Task SetErrors(SaveResult result)
        {

            if (result == null)
            {
                return;
            }
            ValidatorRegione = SetWizardFieldErrorStatus(ValidatorRegione, CampoTypes.Regione, result);
            ValidatorComuni = SetWizardFieldErrorStatus(ValidatorComuni, CampoTypes.Comune, result);
            ValidatorDenominazioneSito = SetWizardFieldErrorStatus(ValidatorDenominazioneSito, CampoTypes.Denominazione, result);
            ValidatorCodiceRegionale = SetWizardFieldErrorStatus(ValidatorCodiceRegionale, CampoTypes.CodiceRegionale, result);
            // This call receives three field types, grouping the east, north and reference-system
            // fields under the single coordinate validator.
            ValidatorCoordinate = SetWizardFieldErrorStatus(ValidatorCoordinate, CampoTypes.CoordinateE, CampoTypes.CoordinateN, CampoTypes.SistemaRiferimentoCoordinate, result);
            ValidatorProprietaSito = SetWizardFieldErrorStatus(ValidatorProprietaSito, CampoTypes.ProprietaSito, result);
            ValidatorTipoDiSoggetto = SetWizardFieldErrorStatus(ValidatorTipoDiSoggetto, CampoTypes.TipoSoggetto, result);
            ValidatorRuoloDiSoggetto = SetWizardFieldErrorStatus(ValidatorRuoloDiSoggetto, CampoTypes.RuoloSoggetto, result);
            ValidatorFonteDiFinanziamento = SetWizardFieldErrorStatus(ValidatorFonteDiFinanziamento, CampoTypes.FonteFinanziamento, result);
            ValidatorTipologiaAttivitaSemplificata = SetWizardFieldErrorStatus(ValidatorTipologiaAttivitaSemplificata, CampoTypes.TipologieAttivitaSemplificate, result);
            ValidatorTipologiaAttivitaCompleta = SetWizardFieldErrorStatus(ValidatorTipologiaAttivitaCompleta, CampoTypes.TipologieAttivitaComplete, result);
            ValidatorNote = SetWizardFieldErrorStatus(ValidatorNote, CampoTypes.Note, result);


        }


        /// <summary>
        /// Set by the data setters and the ComuniSito commands, and reset by Clear; the protected
        /// internal setter means only derived types or code in the same assembly can change it from
        /// outside.
        /// </summary>
        public bool IsDirtyData { get; protected internal set; }
        #endregion

    }
}
