/*
 * Backs one wizard step that loads four lookup lists of Fattore and tracks what the user picks
 * from them: two single choices, a multi-selection, three data-source choices and a free note.
 * InitializeWiz07AltreCriticita must run first, because it fills the shared static lists and the
 * list properties the other members read. LoadTendineMultiselezione then restores a saved
 * multi-selection, Clear resets the step, and SetErrors maps a save result onto the three
 * validators. Each user-facing setter sets IsDirtyData when the value changes.
 */
using Rocks.DL.Entities;
using Rocks.Entities;
using Rocks.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Rocks.ViewModels
{
    public class Wiz07AltreCriticita : BaseWizardViewModel
    {
        /// <summary>
        /// These statics are shared by every instance; each InitializeWiz07AltreCriticita call
        /// reassigns them with the lists returned by GetFattori.
        /// </summary>
        static bool _static_Loaded = false;
        static object _static_Object = new object();
        static List<Fattore> _static_SitiDissestoIdrogeologico;
        static List<Fattore> _static_DiffusioniContaminazione;
        static List<Fattore> _static_CriticitaAggiuntive;
        static List<Fattore> _static_FontiDati;

        public override int WizardHelpPage { get { return 7;  } }

        #region "Fields"
        private Fattore _FonteDatoSitoDissestoIdrogeologico;
        private Fattore _FonteDatoDiffusioneContaminazione;
        private Fattore _FonteDatoCriticitaAggiuntive;
        private Fattore _SitoDissestoIdrogeologico;
        private Fattore _DiffusioneContaminazione;
        /// <summary>
        /// Holds Models.Fattore wrappers, not DL entities; LoadTendineMultiselezione fills it with
        /// the very objects found in CriticitaAggiuntive.
        /// </summary>
        private ObservableCollection<Models.Fattore> _SelectedCriticitaAggiuntive;
        private string _Note;
        private FieldValidationData _ValidatorSitoDissestoIdrogeologico;
        private FieldValidationData _ValidatorDiffusioneContaminazione;
        private FieldValidationData _ValidatorCriticitaAggiuntiva;
        #endregion

        #region "Constructors"
        public Wiz07AltreCriticita()
        {

        }

        /// <summary>
        /// Awaits the four fetches one after another, then fills the properties. It must finish
        /// before LoadTendineMultiselezione, which filters CriticitaAggiuntive, and Where throws on
        /// a null source.
        /// </summary>
        public async Task InitializeWiz07AltreCriticita()
        {
            _static_SitiDissestoIdrogeologico = await BL.Campo.GetFattori(CampoTypes.SitoDissestoIdrogeologico);
            _static_DiffusioniContaminazione = await BL.Campo.GetFattori(CampoTypes.DiffusioneContaminazione);
            _static_CriticitaAggiuntive = await BL.Campo.GetFattori(CampoTypes.CriticitaAggiuntive);
            _static_FontiDati = await BL.Campo.GetFattori(CampoTypes.FonteDato);
            _static_Loaded = true;

            // Popolamento delle tendine:
            SitiDissestoIdrogeologico = _static_SitiDissestoIdrogeologico;
            DiffusioniContaminazione = _static_DiffusioniContaminazione;
            // Wraps each entry in a Models.Fattore that carries only ID and Descrizione; the
            // multi-select list and its selection work with these wrappers.
            CriticitaAggiuntive = new ObservableCollection<Models.Fattore>(
                _static_CriticitaAggiuntive
                .Select(r =>new Models.Fattore(r.ID, r.Descrizione))
                .ToList()
            );

            // Fonti dati:
            FontiDati = _static_FontiDati;
            // Adds a placeholder with ID 0 at index 0 so no data source can be chosen. It takes
            // CampoId from the first entry, so the fetched list needs at least one item, because
            // First() throws on an empty list. FontiDati refers to the same List object as
            // _static_FontiDati, so the insert changes that static list too.
            FontiDati.Insert(0, new Fattore() { CampoId = FontiDati.First().CampoId, ID = 0, Descrizione = "(nessuna selezione)", DescrizioneShort = "(nessuna selezione)" });
            

            // Assigned through the setter, so the comparison and event wiring below also apply to
            // this first selection.
            SelectedCriticitaAggiuntive = new ObservableCollection<Models.Fattore>();
        }
        #endregion

        #region "Properties"
        public List<Rocks.DL.Entities.Fattore> SitiDissestoIdrogeologico { get; private set; }
        public List<Rocks.DL.Entities.Fattore> DiffusioniContaminazione { get; private set; }
        public ObservableCollection<Models.Fattore> CriticitaAggiuntive { get; private set; }        

        public List<Rocks.DL.Entities.Fattore> FontiDati { get; private set; }

        public Fattore FonteDatoSitoDissestoIdrogeologico 
        { 
            get { return _FonteDatoSitoDissestoIdrogeologico; }
            set
            {
                // Only a value unequal to the stored one reaches SetProperty and marks the step
                // dirty; assigning the same value again leaves IsDirtyData as it was.
                if (value != _FonteDatoSitoDissestoIdrogeologico)
                {
                    SetProperty(ref _FonteDatoSitoDissestoIdrogeologico, value);
                    IsDirtyData = true;
                }
            }
        }
        public Fattore FonteDatoDiffusioneContaminazione
        {
            get { return _FonteDatoDiffusioneContaminazione; }
            set
            {
                if (value != _FonteDatoDiffusioneContaminazione)
                {
                    SetProperty(ref _FonteDatoDiffusioneContaminazione, value);
                    IsDirtyData = true;
                }
            }
        }
        public Fattore FonteDatoCriticitaAggiuntive 
        {
            get { return _FonteDatoCriticitaAggiuntive; }
            set
            {
                if (value != _FonteDatoCriticitaAggiuntive)
                {
                    SetProperty(ref _FonteDatoCriticitaAggiuntive, value);
                    IsDirtyData = true;
                }
            }
        }         

        public Fattore SitoDissestoIdrogeologico 
        {
            get { return _SitoDissestoIdrogeologico; }
            set
            {
                if (value != _SitoDissestoIdrogeologico)
                {
                    SetProperty(ref _SitoDissestoIdrogeologico, value);
                    IsDirtyData = true;
                }
            }
        }
        public Fattore DiffusioneContaminazione
        {
            get { return _DiffusioneContaminazione; }
            set
            {
                if (value != _DiffusioneContaminazione)
                {
                    SetProperty(ref _DiffusioneContaminazione, value);
                    IsDirtyData= true;
                }
            }
        }                 
        public ObservableCollection<Models.Fattore> SelectedCriticitaAggiuntive 
        { 
            get { return _SelectedCriticitaAggiuntive; }
            set
            {
                if (value != _SelectedCriticitaAggiuntive)
                {
                    IList<Models.Fattore> oldItems = null;
                    IList<Models.Fattore> newItems = null;
                    // Builds the old and new lists for the comparison. When both collections exist
                    // they are passed as they are. When one side is null, the other side is copied
                    // with ToList and the null side stays null. Both being null never gets here,
                    // because the outer check rejects equal values. Example: replacing a null
                    // selection with {A, B} gives oldItems null and newItems [A, B].
                    if (_SelectedCriticitaAggiuntive != null && value != null)
                    {
                        oldItems = _SelectedCriticitaAggiuntive;
                        newItems = value;
                    }
                    else if (_SelectedCriticitaAggiuntive == null)
                    {
                        newItems = value.ToList();
                    }
                    else if (value == null)
                    {
                        oldItems = _SelectedCriticitaAggiuntive.ToList();
                    }

                    // The inherited IsCollectionChanged decides; if it reports no change, the new
                    // collection is not stored and IsDirtyData is untouched.
                    if (this.IsCollectionChanged(oldItems, newItems))
                    {
                        // Moves the CollectionChanged handler from the old collection to the new
                        // one. Only the current selection then reports in-place adds and removes,
                        // and a replaced collection stops calling into this view model.
                        if (_SelectedCriticitaAggiuntive != null)
                        {
                            _SelectedCriticitaAggiuntive.CollectionChanged -= CriticitaAggiuntive_CollectionChanged;
                        }
                        SetProperty(ref _SelectedCriticitaAggiuntive, value);

                        if (_SelectedCriticitaAggiuntive != null)
                        {
                            _SelectedCriticitaAggiuntive.CollectionChanged += CriticitaAggiuntive_CollectionChanged;
                        }
                        IsDirtyData = true;
                        CriticitaAggiuntive_SelectedItemsChanged(oldItems, newItems);
                    }
                }
            }
        }        

        /// <summary>
        /// Forwards in-place changes of the selected collection using the event's OldItems and
        /// NewItems; for an add OldItems is null, and for a remove NewItems is null.
        /// </summary>
        private void CriticitaAggiuntive_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {            
            CriticitaAggiuntive_SelectedItemsChanged(e.OldItems, e.NewItems);
        }

        private async void CriticitaAggiuntive_SelectedItemsChanged(System.Collections.IEnumerable oldItems, System.Collections.IEnumerable newItems)
        {
            
        }

        public string Note 
        { 
            get { return _Note; } 
            set
            {
                // Same pattern as the other user fields: only a changed note marks the step dirty.
                if (value != _Note)
                {
                    SetProperty(ref _Note, value);
                    IsDirtyData = true;
                }
            }
        }

        /// <summary>
        /// The validator setters leave IsDirtyData unchanged, so error state written by SetErrors
        /// never marks the step as edited.
        /// </summary>
        public FieldValidationData ValidatorSitoDissestoIdrogeologico 
        { 
            get { return _ValidatorSitoDissestoIdrogeologico;  } 
            set
            {
                SetProperty(ref _ValidatorSitoDissestoIdrogeologico, value);
            }
        }
        public FieldValidationData ValidatorDiffusioneContaminazione
        {
            get { return _ValidatorDiffusioneContaminazione; }
            set
            {
                SetProperty(ref _ValidatorDiffusioneContaminazione, value);
            }
        }
        public FieldValidationData ValidatorCriticitaAggiuntiva 
        { 
            get { return _ValidatorCriticitaAggiuntiva;  } 
            set
            {
                SetProperty(ref _ValidatorCriticitaAggiuntiva, value);
            }
        }
        #endregion

        #region "Methods"        
        /// <summary>
        /// Keeps the entries of CriticitaAggiuntive whose ID appears in the given list, so the
        /// selection holds the existing wrappers rather than new objects, and IDs with no match are
        /// dropped. Example: saved IDs 3 and 9, with only 3 present, give a selection holding the
        /// wrapper for 3. A null list gives an empty selection.
        /// </summary>
        public void LoadTendineMultiselezione(List<Fattore> criticitaAggiuntive)
        {
            if (criticitaAggiuntive == null)
            {
                SelectedCriticitaAggiuntive = new ObservableCollection<Models.Fattore>();
                return;
            }
            SelectedCriticitaAggiuntive = new ObservableCollection<Models.Fattore>(CriticitaAggiuntive.Where(r => criticitaAggiuntive.Any(s => s.ID == r.ID)));                       
        }    
        
        /// <summary>
        /// Calls ClearBase first, then resets each field. The setters mark the step dirty along the
        /// way, so IsDirtyData = false has to stay the last step.
        /// </summary>
        public void Clear()
        {
            this.ClearBase();
            SitoDissestoIdrogeologico = null;
            DiffusioneContaminazione = null;
            SelectedCriticitaAggiuntive = new ObservableCollection<Models.Fattore>();
            FonteDatoCriticitaAggiuntive = null; FonteDatoDiffusioneContaminazione = null; FonteDatoSitoDissestoIdrogeologico = null;
            Note = null;
            ValidatorSitoDissestoIdrogeologico = null;
            ValidatorDiffusioneContaminazione = null;
            ValidatorCriticitaAggiuntiva = null;           
            IsDirtyData = false;
        }

        /// <summary>
        /// A null result returns at once and leaves the validators as they were. Otherwise each
        /// validator is recomputed by SetWizardFieldErrorStatus from its current value, its
        /// CampoTypes key and the result.
        /// </summary>
        public async Task SetErrors(SaveResult result)
        {
            if (result == null) { return; }

            ValidatorSitoDissestoIdrogeologico = SetWizardFieldErrorStatus(ValidatorSitoDissestoIdrogeologico, CampoTypes.SitoDissestoIdrogeologico, result);
            ValidatorDiffusioneContaminazione = SetWizardFieldErrorStatus(ValidatorDiffusioneContaminazione, CampoTypes.DiffusioneContaminazione, result);
            ValidatorCriticitaAggiuntiva = SetWizardFieldErrorStatus(ValidatorCriticitaAggiuntiva, CampoTypes.CriticitaAggiuntive, result);

        }

        /// <summary>
        /// IsDirtyData uses a plain field and does not go through SetProperty. Its protected
        /// internal setter lets only this class, derived classes and the same assembly write it.
        /// </summary>
        bool _IsDirtyData = false;
        public bool IsDirtyData 
        {
            get
            {
                return _IsDirtyData;
            }
            protected internal set
            {
                _IsDirtyData = value;
            }
        }
        #endregion
    }
}
