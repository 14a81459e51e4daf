/*
 * Holds the state of wizard help page 4: several single-choice factors with a data source for
 * each, three dates, a note, three factor multi-selections, and two class-to-contaminant
 * multi-selections, one for soil and one for water. InitializeWiz04CaratteristichePotenziale loads
 * the catalogs through BL into static lists and builds per-instance option and selection
 * collections from them. LoadTendineMultiselezione and LoadContaminantiSelezionati then map stored
 * entities onto those options by ID, so they must be called after initialization. Every editable
 * setter sets IsDirtyData when its value changes, and each Selected* setter moves a
 * CollectionChanged subscription so that edits made inside the collection are also seen. Clear
 * resets the page, and SetErrors turns a SaveResult into per-field validators.
 */
using Rocks.Entities;
using Rocks.Extensions;
using Rocks.Helpers;
using Rocks.Utils;
using Rocks.Utils.Interfaces;
using Rocks.ViewModels.Models;
using Rocks.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;

namespace Rocks.ViewModels
{
    /// <summary>
    /// The catalog fields below are static, so every instance shares them, and the most recent call
    /// to InitializeWiz04CaratteristichePotenziale on any instance decides what they hold.
    /// </summary>
    public class Wiz04CaratteristichePotenziale : BaseWizardViewModel
    {
        /// <summary>
        /// Always 4 for this page, whatever the instance state.
        /// </summary>
        public override int WizardHelpPage { get => 4; }

        #region "Campi da controllare alla chiusura dell'indagine"

        /// <summary>
        /// Catalog entities fetched during initialization. They are read only inside
        /// InitializeWiz04CaratteristichePotenziale, where they are projected into per-instance
        /// option lists or, for complexity and data sources, exposed directly.
        /// </summary>
        private static List<DL.Entities.Fattore> _static_RilascioInquinanti;
        private static List<DL.Entities.Fattore> _static_MatriciContaminante;
        private static List<DL.Entities.Fattore> _static_AltreMatrici;
        private static List<DL.Entities.Fattore> _static_ComplessitaContaminazioni;
        private static List<DL.Entities.Fattore> _static_FontiDati;
        /// <summary>
        /// Contaminant classes sorted by ID. The same list feeds both the soil and the water class
        /// options.
        /// </summary>
        private static List<DL.Entities.ClasseContaminante> _static_ClassiContaminanti;


        /// <summary>
        /// Single-choice values bound to drop-downs. Each setter marks the page dirty only when the
        /// new value differs from the stored one.
        /// </summary>
        private DL.Entities.Fattore _FonteDatoRilascioInquinante;
        private DL.Entities.Fattore _FonteDatoMatriceContaminante;
        private DL.Entities.Fattore _FonteDatoAltraMatrice;
        private DL.Entities.Fattore _FonteDatoComplessitaContaminazione;
        private DL.Entities.Fattore _ComplessitaContaminazione;
        /// <summary>
        /// Nullable assessment dates; null means no date has been entered.
        /// </summary>
        private DateTime? _DataAccertamentoMatriceSuolo;
        private DateTime? _DataAccertamentoMatriceAcqua;
        private DateTime? _DataAccertamentoMaterialiRiporto;

        #endregion

        #region "Comandi multiselezione"

        /// <summary>
        /// Option lists for the three factor multi-selections, filled during initialization.
        /// </summary>
        private ObservableCollection<Fattore> _RilascioInquinanti;
        private ObservableCollection<Fattore> _MatriciContaminanti;
        private ObservableCollection<Fattore> _AltreMatrici;

        /// <summary>
        /// Soil class options and the current soil class selection. A change to the selection
        /// rebuilds ContaminantiTerreni.
        /// </summary>
        private ObservableCollection<ClasseContaminante> _ClassiContaminantiTerreni;
        private ObservableCollection<ClasseContaminante> _SelectedClassiContaminantiTerreni;

        /// <summary>
        /// Soil contaminant options, rebuilt whenever the soil class selection changes, and the
        /// subset the user has selected.
        /// </summary>
        private ObservableCollection<Contaminante> _ContaminantiTerreni;
        private ObservableCollection<Contaminante> _SelectedContaminantiTerreni;

        /// <summary>
        /// Current selections for the three factor lists. Their items are instances taken from the
        /// matching option lists.
        /// </summary>
        private ObservableCollection<Fattore> _SelectedRilascioInquinanti;
        private ObservableCollection<Fattore> _SelectedMatriciContaminanti;
        private ObservableCollection<Fattore> _SelectedAltreMatrici;

        /// <summary>
        /// Water class options and selection. A change to the selection rebuilds ContaminantiAcque.
        /// </summary>
        private ObservableCollection<ClasseContaminante> _ClassiContaminantiAcque;
        private ObservableCollection<ClasseContaminante> _SelectedClassiContaminantiAcque;

        /// <summary>
        /// Water contaminant options and the current water contaminant selection.
        /// </summary>
        private ObservableCollection<Contaminante> _ContaminantiAcque;
        private ObservableCollection<Contaminante> _SelectedContaminantiAcque;

        #endregion

        #region "Campi non obbligatorio"

        /// <summary>
        /// Optional free text. No validator is defined for it.
        /// </summary>
        private string _Note;

        #endregion

        #region "Validator"

        /// <summary>
        /// Per-field validation state. Each starts as null, is replaced by SetErrors and is reset
        /// to null by Clear.
        /// </summary>
        private FieldValidationData _ValidatorRilascioInquinante;
        private FieldValidationData _ValidatorMatriceContaminante;
        private FieldValidationData _ValidatorAltraMatrice;
        private FieldValidationData _ValidatorComplessitaContaminazione;
        private FieldValidationData _ValidatorContaminantiAcque;
        private FieldValidationData _ValidatorContaminantiTerreni;
        private FieldValidationData _ValidatorDataAccertamentoMatriceSuolo;
        private FieldValidationData _ValidatorDataAccertamentoMatriceAcqua;
        private FieldValidationData _ValidatorDataAccertamentoMaterialiRiporto;

        #endregion

        /// <summary>
        /// Set to true by the editable setters whenever their value changes, and set back to false
        /// at the end of Clear.
        /// </summary>
        private bool _IsDirtyData = false;

        /// <summary>
        /// Becomes true once the static catalogs have been loaded.
        /// </summary>
        private static bool _static_Loaded = false;
        private static object _static_Object = new object();

        /// <summary>
        /// Leaves every collection null. InitializeWiz04CaratteristichePotenziale must be awaited
        /// before the Load methods are called, because they read the option lists it creates.
        /// </summary>
        public Wiz04CaratteristichePotenziale() { }

        /// <summary>
        /// Awaits the five factor catalogs and the class catalog one after another, then builds
        /// fresh option lists and empty selections. The Selected* properties are assigned through
        /// their setters, so those setters decide whether to subscribe to the new collections and
        /// whether to run their follow-up handlers.
        /// </summary>
        public async Task InitializeWiz04CaratteristichePotenziale()
        {
            _static_RilascioInquinanti = await BL.Campo.GetFattori(CampoTypes.RilascioInquinanti);
            _static_MatriciContaminante = await BL.Campo.GetFattori(CampoTypes.MatriceContaminante);
            _static_AltreMatrici = await BL.Campo.GetFattori(CampoTypes.AltraMatrice);
            _static_ComplessitaContaminazioni = await BL.Campo.GetFattori(CampoTypes.ComplessitaContaminazione);
            _static_FontiDati = await BL.Campo.GetFattori(CampoTypes.FonteDato);
            // Sorting by ID fixes the order in which classes appear in both the soil and the water
            // lists.
            _static_ClassiContaminanti = (await BL.Contaminante.GetClassiContaminante()).OrderBy(r => r.ID).ToList();
            _static_Loaded = true;

            // Each catalog entity becomes a new Fattore holding only ID and Descrizione. Later
            // selections are resolved against these instances by ID, not against the entities
            // themselves.
            RilascioInquinanti = new ObservableCollection<Fattore>((from r in _static_RilascioInquinanti
                                                                    select new Fattore(r.ID, r.Descrizione)).ToList());
            MatriciContaminanti = new ObservableCollection<Fattore>((from r in _static_MatriciContaminante
                                                                      select new Fattore(r.ID, r.Descrizione)).ToList());
            AltreMatrici = new ObservableCollection<Fattore>((from r in _static_AltreMatrici
                                                              select new Fattore(r.ID, r.Descrizione)).ToList());
            // These two stay plain entity lists rather than ObservableCollections, so later
            // changes to their contents raise no collection notifications.
            ComplessitaContaminazioni = _static_ComplessitaContaminazioni;
            FontiDati = _static_FontiDati;
            // Adds a placeholder with ID 0 at the top of the data-source choices, copying CampoId
            // from the first catalog entry. First throws on an empty list, so at least one
            // data-source entry must come back from the catalog.
            FontiDati.Insert(0, new DL.Entities.Fattore { CampoId = FontiDati.First().CampoId, ID = 0, Descrizione = "(nessuna selezione)", DescrizioneShort = "(nessuna selezione)" });

            // Soil and water each get their own ClasseContaminante instances built from the same
            // catalog. Selecting a class in one list therefore leaves the other list unaffected.
            ClassiContaminantiTerreni = new ObservableCollection<ClasseContaminante>((from r in _static_ClassiContaminanti
                                                                                       select new ClasseContaminante(r.ID, r.Nome, r.IsAutoSelectContaminante)).ToList());
            SelectedClassiContaminantiTerreni = new ObservableCollection<ClasseContaminante>();
            // Contaminant options start empty and are filled only when a class selection change
            // triggers a reload.
            ContaminantiTerreni = new ObservableCollection<Contaminante>();
            SelectedContaminantiTerreni = new ObservableCollection<Contaminante>();

            ClassiContaminantiAcque = new ObservableCollection<ClasseContaminante>((from r in _static_ClassiContaminanti
                                                                                     select new ClasseContaminante(r.ID, r.Nome, r.IsAutoSelectContaminante)).ToList());
            SelectedClassiContaminantiAcque = new ObservableCollection<ClasseContaminante>();
            ContaminantiAcque = new ObservableCollection<Contaminante>();
            SelectedContaminantiAcque = new ObservableCollection<Contaminante>();

            // Factor selections start empty. LoadTendineMultiselezione later replaces them with
            // stored values.
            SelectedRilascioInquinanti = new ObservableCollection<Fattore>();
            SelectedMatriciContaminanti = new ObservableCollection<Fattore>();
            SelectedAltreMatrici = new ObservableCollection<Fattore>();
        }

        /// <summary>
        /// Both lists are assigned only during initialization, because the setters are private.
        /// </summary>
        public List<DL.Entities.Fattore> ComplessitaContaminazioni { get; private set; }
        public List<DL.Entities.Fattore> FontiDati { get; private set; }
        /// <summary>
        /// The != guard keeps IsDirtyData unchanged when a binding writes back the value that is
        /// already stored. The same guard is used by each single-value property below.
        /// </summary>
        public DL.Entities.Fattore FonteDatoRilascioInquinante
        {
            get => _FonteDatoRilascioInquinante;
            set
            {
                if (value != _FonteDatoRilascioInquinante)
                {
                    SetProperty(ref _FonteDatoRilascioInquinante, value);
                    IsDirtyData = true;
                }
            }
        }
        public DL.Entities.Fattore FonteDatoMatriceContaminante
        {
            get => _FonteDatoMatriceContaminante;
            set
            {
                if (value != _FonteDatoMatriceContaminante)
                {
                    SetProperty(ref _FonteDatoMatriceContaminante, value);
                    IsDirtyData = true;
                }
            }
        }
        public DL.Entities.Fattore FonteDatoAltraMatrice
        {
            get => _FonteDatoAltraMatrice;
            set
            {
                if (value != _FonteDatoAltraMatrice)
                {
                    SetProperty(ref _FonteDatoAltraMatrice, value);
                    IsDirtyData = true;
                }
            }
        }
        public DL.Entities.Fattore FonteDatoComplessitaContaminazione
        {
            get => _FonteDatoComplessitaContaminazione;
            set
            {
                if (value != _FonteDatoComplessitaContaminazione)
                {
                    SetProperty(ref _FonteDatoComplessitaContaminazione, value);
                    IsDirtyData = true;
                }
            }
        }
        public DL.Entities.Fattore ComplessitaContaminazione
        {
            get => _ComplessitaContaminazione;
            set
            {
                if (value != _ComplessitaContaminazione)
                {
                    SetProperty(ref _ComplessitaContaminazione, value);
                    IsDirtyData = true;
                }
            }
        }
        /// <summary>
        /// Comparison of nullable dates is by value. Writing null over null, or the same date
        /// again, does not mark the page dirty, but going from null to a date or back does.
        /// </summary>
        public DateTime? DataAccertamentoMatriceSuolo
        {
            get => _DataAccertamentoMatriceSuolo;
            set
            {
                if (value != _DataAccertamentoMatriceSuolo)
                {
                    SetProperty(ref _DataAccertamentoMatriceSuolo, value);
                    IsDirtyData = true;
                }
            }
        }
        public DateTime? DataAccertamentoMatriceAcqua
        {
            get => _DataAccertamentoMatriceAcqua;
            set
            {
                if (value != _DataAccertamentoMatriceAcqua)
                {
                    SetProperty(ref _DataAccertamentoMatriceAcqua, value);
                    IsDirtyData = true;
                }
            }
        }
        public DateTime? DataAccertamentoMaterialiRiporto
        {
            get => _DataAccertamentoMaterialiRiporto;
            set
            {
                if (value != _DataAccertamentoMaterialiRiporto)
                {
                    SetProperty(ref _DataAccertamentoMaterialiRiporto, value);
                    IsDirtyData = true;
                }
            }
        }

        /// <summary>
        /// Restores the three factor selections. Each new selection is built from the option list,
        /// keeping only the options whose ID appears in the argument, so the selected items are the
        /// same instances the view shows. For example, options with IDs 1, 2 and 3 and stored IDs 2
        /// and 5 give a selection that holds only option 2. A null argument gives an empty
        /// selection. Each assignment goes through its Selected* setter.
        /// </summary>
        public void LoadTendineMultiselezione(List<DL.Entities.Fattore> rilascioInquinanti, List<DL.Entities.Fattore> matriciContaminanti, List<DL.Entities.Fattore> altreMatrici)
        {
            if (rilascioInquinanti == null) SelectedRilascioInquinanti = new ObservableCollection<Fattore>();
            else SelectedRilascioInquinanti = new ObservableCollection<Fattore>(RilascioInquinanti.Where(r => rilascioInquinanti.Any(s => s.ID == r.ID)));

            if (matriciContaminanti == null) SelectedMatriciContaminanti = new ObservableCollection<Fattore>();
            else SelectedMatriciContaminanti = new ObservableCollection<Fattore>(MatriciContaminanti.Where(r => matriciContaminanti.Any(s => s.ID == r.ID)));

            if (altreMatrici == null) SelectedAltreMatrici = new ObservableCollection<Fattore>();
            else SelectedAltreMatrici = new ObservableCollection<Fattore>(AltreMatrici.Where(r => altreMatrici.Any(s => s.ID == r.ID)));
        }

        /// <summary>
        /// Restores selections in this order: water classes, soil classes, water contaminants, soil
        /// contaminants. Each one is filtered by ID against the option collection the property
        /// holds when that line runs, and a null argument gives an empty selection. Assigning a
        /// class selection goes through its setter and can start the asynchronous contaminant
        /// reload in the matching *_SelectedItemsChanged method.
        /// </summary>
        public void LoadContaminantiSelezionati(List<DL.Entities.ClasseContaminante> classiContaminantiAcque, List<DL.Entities.Contaminante> contaminantiAcque,
            List<DL.Entities.ClasseContaminante> classiContaminantiTerreni, List<DL.Entities.Contaminante> contaminantiTerreni)
        {
            if (classiContaminantiAcque == null) SelectedClassiContaminantiAcque = new ObservableCollection<ClasseContaminante>();
            else SelectedClassiContaminantiAcque = new ObservableCollection<ClasseContaminante>(ClassiContaminantiAcque.Where(r => classiContaminantiAcque.Any(s => s.ID == r.ID)));
            
            if (classiContaminantiTerreni == null) SelectedClassiContaminantiTerreni = new ObservableCollection<ClasseContaminante>();
            else SelectedClassiContaminantiTerreni = new ObservableCollection<ClasseContaminante>(ClassiContaminantiTerreni.Where(r => classiContaminantiTerreni.Any(s => s.ID == r.ID)));

            if (contaminantiAcque == null) SelectedContaminantiAcque = new ObservableCollection<Contaminante>();
            else SelectedContaminantiAcque = new ObservableCollection<Contaminante>(ContaminantiAcque.Where(r => contaminantiAcque.Any(s => s.ID == r.ID)));

            if (contaminantiTerreni == null) SelectedContaminantiTerreni = new ObservableCollection<Contaminante>();
            else SelectedContaminantiTerreni = new ObservableCollection<Contaminante>(ContaminantiTerreni.Where(r => contaminantiTerreni.Any(s => s.ID == r.ID)));
        }

        /// <summary>
        /// Option-list setters only raise the property notification and never set IsDirtyData.
        /// Replacing the offered options, as the class handlers do, therefore does not by itself
        /// make the page dirty.
        /// </summary>
        public ObservableCollection<Fattore> RilascioInquinanti
        {
            get => _RilascioInquinanti;
            set
            {
                if (value != _RilascioInquinanti) SetProperty(ref _RilascioInquinanti, value);
            }
        }
        public ObservableCollection<Fattore> MatriciContaminanti
        {
            get => _MatriciContaminanti;
            set
            {
                if (value != _MatriciContaminanti) SetProperty(ref _MatriciContaminanti, value);
            }
        }
        public ObservableCollection<Fattore> AltreMatrici
        {
            get => _AltreMatrici;
            set
            {
                if (value != _AltreMatrici) SetProperty(ref _AltreMatrici, value);
            }
        }

        public ObservableCollection<ClasseContaminante> ClassiContaminantiTerreni
        {
            get => _ClassiContaminantiTerreni;
            set
            {
                if (value != _ClassiContaminantiTerreni) SetProperty(ref _ClassiContaminantiTerreni, value);
            }
        }
        /// <summary>
        /// When a new collection is assigned, the setter first works out the old and new item
        /// lists. Only if IsCollectionChanged reports a difference does it move the
        /// CollectionChanged subscription to the new collection, mark the page dirty and run the
        /// reload. Unsubscribing must happen before SetProperty and subscribing after it, because
        /// the field is the reference being swapped. Without the unsubscribe, the discarded
        /// collection would keep triggering reloads.
        /// </summary>
        public ObservableCollection<ClasseContaminante> SelectedClassiContaminantiTerreni
        {
            get => _SelectedClassiContaminantiTerreni;
            set
            {
                if (value != _SelectedClassiContaminantiTerreni)
                {
                    IList<ClasseContaminante> oldItems = null;
                    IList<ClasseContaminante> newItems = null;

                    // The outer != check rules out both sides being null, so exactly one of these
                    // branches applies. When both sides exist, the live collections are passed on;
                    // otherwise a list copy of the non-null side is used and the other side stays
                    // null.
                    if (_SelectedClassiContaminantiTerreni != null && value != null)
                    {
                        oldItems = _SelectedClassiContaminantiTerreni;
                        newItems = value;
                    }
                    else if (_SelectedClassiContaminantiTerreni == null)
                    {
                        newItems = value.ToList();
                    }
                    else if (value == null)
                    {
                        oldItems = _SelectedClassiContaminantiTerreni.ToList();
                    }

                    if (IsCollectionChanged(oldItems, newItems))
                    {
                        if (_SelectedClassiContaminantiTerreni != null)
                        {
                            _SelectedClassiContaminantiTerreni.CollectionChanged -= ClassiContaminantiTerreni_CollectionChanged;
                        }
                        SetProperty(ref _SelectedClassiContaminantiTerreni, value);

                        if (_SelectedClassiContaminantiTerreni != null)
                        {
                            _SelectedClassiContaminantiTerreni.CollectionChanged += ClassiContaminantiTerreni_CollectionChanged;
                        }
                        IsDirtyData = true;

                        // Passes the whole old and new selections, so the handler compares full
                        // sets, for example old {1,2} against new {2,3}, rather than a single
                        // added or removed item.
                        ClassiContaminantiTerreni_SelectedItemsChanged(oldItems, newItems);
                    }
                }

            }
        }

        /// <summary>
        /// Edits made inside the selected collection arrive here. For an Add, e.OldItems is null,
        /// and for a Remove, e.NewItems is null; the handler treats a null side as an empty list. A
        /// Reset carries neither list, so both sides are empty, the skip test below sees 0 against
        /// 0, and nothing is reloaded.
        /// </summary>
        private void ClassiContaminantiTerreni_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ClassiContaminantiTerreni_SelectedItemsChanged(e.OldItems, e.NewItems);
        }

        /// <summary>
        /// Rebuilds the soil contaminant options and selection after the soil class selection
        /// changes. Because it is async void, the setters and event handlers that call it do not
        /// wait for it, and the new options appear only after the BL queries complete.
        /// </summary>
        private async void ClassiContaminantiTerreni_SelectedItemsChanged(System.Collections.IEnumerable oldItems, System.Collections.IEnumerable newItems)
        {
            // Worked example of the skip test below. Old {1,2} and new {2,1} have equal counts and
            // a union of 2 distinct IDs, so no refresh happens. Old {1,2} and new {1,3} give a
            // union of 3 IDs, which differs from 2, so the contaminant options are rebuilt. An Add
            // event always refreshes, because its old side is empty and the counts differ.
            List<ClasseContaminante> oldItemsTyped = new List<ClasseContaminante>();
            List<ClasseContaminante> newItemsTyped = new List<ClasseContaminante>();

            if (oldItems != null)
            {
                foreach (var i in oldItems)
                {
                    oldItemsTyped.Add(i as ClasseContaminante);
                }
            }

            if (newItems != null)
            {
                foreach (var i in newItems)
                {
                    newItemsTyped.Add(i as ClasseContaminante);
                }
            }

            // Se sostanzialmente sono gli stessi gli item non c'è bisogno di fare il refresh
            if (oldItemsTyped.Count != newItemsTyped.Count || oldItemsTyped.Select(r => r.ID).Union(newItemsTyped.Select(r => r.ID)).Distinct().Count() != newItemsTyped.Count)
            {
                // Mappo quelli precedentemente selezionati per reimpostare la selezione
                List<Contaminante> selectedContaminanti = SelectedContaminantiTerreni?.ToList() ?? new List<Contaminante>();

                // Queries the contaminants of every currently selected soil class, not only the
                // newly added ones, and falls back to the new items if the selection is null. The
                // boolean arguments are true,false here and false,true in the water version.
                var result = await BL.Contaminante.GetContaminantiByClasse((SelectedClassiContaminantiTerreni?.ToList() ?? newItemsTyped).Select(r => r.ID).ToArray(), true, false);
                // Replaces the options with fresh Contaminante instances holding only ID and name,
                // sorted by class ID and then by name. The Intersect that follows returns elements
                // from this new list, so a previously selected contaminant survives only if it is
                // still offered. For example, selected IDs 10 and 20 with new options 20 and 30
                // leave only 20, now as the new instance.
                ContaminantiTerreni = new ObservableCollection<Contaminante>((from r in result
                                                                               orderby r.IdClasse, r.Nome
                                                                               select new Contaminante(r.ID, r.Nome)).ToList());

                // Intersezione tra quelli precedentemente selezionati e i risultati della query (senza far comparire quelli tolti)
                selectedContaminanti = (from r in ContaminantiTerreni.ToList().Intersect(selectedContaminanti, new IdEqualityComparer()) select r as Contaminante).ToList();

                // Aggiungo quelli autoselezionabili delle nuove voci
                foreach (var classe in newItemsTyped.Where(r => r.IsAutoSelectContaminante == true))
                {
                    // Auto-selection applies only to classes that appear in the new items but not
                    // in the old ones. A class that was already selected does not re-add
                    // contaminants the user has since deselected.
                    if (!oldItemsTyped.Any(r => r.ID == classe.ID))
                    {
                        // A separate query per newly added auto-select class finds which
                        // contaminants to add. Only those also present in the freshly built
                        // options are actually added, through the ID lookup below.
                        result = await BL.Contaminante.GetContaminantiByClasse(new[] { classe.ID }, true, false);
                        foreach (var item in result)
                        {
                            // The ID check prevents duplicates when a contaminant was kept from
                            // the previous selection or already added by an earlier auto-select
                            // class.
                            if(!selectedContaminanti.Any(r => r.ID == item.ID))
                            {
                                selectedContaminanti.AddRange(ContaminantiTerreni.Where(r => r.ID == item.ID));
                            }
                        }
                    }
                }

                // Assigns through the property, so the setter compares old and new, moves the
                // subscription and marks the page dirty when IsCollectionChanged reports a
                // difference.
                SelectedContaminantiTerreni = new ObservableCollection<Contaminante>(selectedContaminanti);
            }
        }

        public ObservableCollection<Contaminante> ContaminantiTerreni
        {
            get => _ContaminantiTerreni;
            set
            {
                if (value != _ContaminantiTerreni) SetProperty(ref _ContaminantiTerreni, value);
            }
        }
        /// <summary>
        /// Follows the same replace-and-resubscribe pattern as SelectedClassiContaminantiTerreni.
        /// Changing which contaminants are selected does not rebuild any other list.
        /// </summary>
        public ObservableCollection<Contaminante> SelectedContaminantiTerreni
        {
            get => _SelectedContaminantiTerreni;
            set
            {
                if (value != _SelectedContaminantiTerreni)
                {
                    IList<Contaminante> oldItems = null;
                    IList<Contaminante> newItems = null;

                    if (_SelectedContaminantiTerreni != null && value != null)
                    {
                        oldItems = _SelectedContaminantiTerreni;
                        newItems = value;
                    }
                    else if (_SelectedContaminantiTerreni == null)
                    {
                        newItems = value.ToList();
                    }
                    else if (value == null)
                    {
                        oldItems = _SelectedContaminantiTerreni.ToList();
                    }

                    if (IsCollectionChanged(oldItems, newItems))
                    {
                        if (_SelectedContaminantiTerreni != null)
                        {
                            _SelectedContaminantiTerreni.CollectionChanged -= ContaminantiTerreni_CollectionChanged;
                        }
                        SetProperty(ref _SelectedContaminantiTerreni, value);

                        if (_SelectedContaminantiTerreni != null)
                        {
                            _SelectedContaminantiTerreni.CollectionChanged += ContaminantiTerreni_CollectionChanged;
                        }
                        IsDirtyData = true;

                        ContaminantiTerreni_SelectedItemsChanged(oldItems, newItems);
                    }
                }

            }
        }
        
        private void ContaminantiTerreni_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ContaminantiTerreni_SelectedItemsChanged(e.OldItems, e.NewItems);
        }

        private void ContaminantiTerreni_SelectedItemsChanged(System.Collections.IEnumerable oldItems, System.Collections.IEnumerable newItems)
        {

        }

        /// <summary>
        /// Follows the same pattern as the class selections. Items added or removed inside the
        /// current collection reach only RilascioInquinanti_CollectionChanged and skip this setter,
        /// so they do not change IsDirtyData.
        /// </summary>
        public ObservableCollection<Fattore> SelectedRilascioInquinanti
        {
            get => _SelectedRilascioInquinanti;
            set
            {
                if (value != _SelectedRilascioInquinanti)
                {
                    IList<Fattore> oldItems = null;
                    IList<Fattore> newItems = null;

                    if (_SelectedRilascioInquinanti != null && value != null)
                    {
                        oldItems = _SelectedRilascioInquinanti;
                        newItems = value;
                    }
                    else if (_SelectedRilascioInquinanti == null)
                    {
                        newItems = value.ToList();
                    }
                    else if (value == null)
                    {
                        oldItems = _SelectedRilascioInquinanti.ToList();
                    }

                    // The subscription is moved and the page marked dirty only when
                    // IsCollectionChanged reports that the old and new items differ.
                    if (IsCollectionChanged(oldItems, newItems))
                    {
                        if (_SelectedRilascioInquinanti != null)
                        {
                            _SelectedRilascioInquinanti.CollectionChanged -= RilascioInquinanti_CollectionChanged;
                        }
                        SetProperty(ref _SelectedRilascioInquinanti, value);

                        if (_SelectedRilascioInquinanti != null)
                        {
                            _SelectedRilascioInquinanti.CollectionChanged += RilascioInquinanti_CollectionChanged;
                        }
                        IsDirtyData = true;

                        RilascioInquinanti_SelectedItemsChanged(oldItems, newItems);
                    }
                }

            }
        }

        private void RilascioInquinanti_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RilascioInquinanti_SelectedItemsChanged(e.OldItems, e.NewItems);
        }

        private async void RilascioInquinanti_SelectedItemsChanged(System.Collections.IEnumerable oldItems, System.Collections.IEnumerable newItems)
        {           
        }

        /// <summary>
        /// Follows the same pattern as SelectedRilascioInquinanti. In-place edits of the collection
        /// go to MatriciContaminanti_CollectionChanged and leave IsDirtyData as it is.
        /// </summary>
        public ObservableCollection<Fattore> SelectedMatriciContaminanti
        {
            get => _SelectedMatriciContaminanti;
            set
            {
                if (value != _SelectedMatriciContaminanti)
                {
                    IList<Fattore> oldItems = null;
                    IList<Fattore> newItems = null;

                    if (_SelectedMatriciContaminanti != null && value != null)
                    {
                        oldItems = _SelectedMatriciContaminanti;
                        newItems = value;
                    }
                    else if (_SelectedMatriciContaminanti == null)
                    {
                        newItems = value.ToList();
                    }
                    else if (value == null)
                    {
                        oldItems = _SelectedMatriciContaminanti.ToList();
                    }

                    if (IsCollectionChanged(oldItems, newItems))
                    {
                        if (_SelectedMatriciContaminanti != null)
                        {
                            _SelectedMatriciContaminanti.CollectionChanged -= MatriciContaminanti_CollectionChanged;
                        }
                        SetProperty(ref _SelectedMatriciContaminanti, value);

                        if (_SelectedMatriciContaminanti != null)
                        {
                            _SelectedMatriciContaminanti.CollectionChanged += MatriciContaminanti_CollectionChanged;
                        }
                        IsDirtyData = true;

                        MatriciContaminanti_SelectedItemsChanged(oldItems, newItems);
                    }
                }

            }
        }

        private void MatriciContaminanti_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            MatriciContaminanti_SelectedItemsChanged(e.OldItems, e.NewItems);
        }

        private async void MatriciContaminanti_SelectedItemsChanged(System.Collections.IEnumerable oldItems, System.Collections.IEnumerable newItems)
        {          
        }

        /// <summary>
        /// Follows the same pattern as SelectedRilascioInquinanti. In-place edits of the collection
        /// go to AltreMatrici_CollectionChanged and leave IsDirtyData as it is.
        /// </summary>
        public ObservableCollection<Fattore> SelectedAltreMatrici
        {
            get => _SelectedAltreMatrici;
            set
            {
                if (value != _SelectedAltreMatrici)
                {
                    IList<Fattore> oldItems = null;
                    IList<Fattore> newItems = null;

                    if (_SelectedAltreMatrici != null && value != null)
                    {
                        oldItems = _SelectedAltreMatrici;
                        newItems = value;
                    }
                    else if (_SelectedAltreMatrici == null)
                    {
                        newItems = value.ToList();
                    }
                    else if (value == null)
                    {
                        oldItems = _SelectedAltreMatrici.ToList();
                    }

                    if (IsCollectionChanged(oldItems, newItems))
                    {
                        if (_SelectedAltreMatrici != null)
                        {
                            _SelectedAltreMatrici.CollectionChanged -= AltreMatrici_CollectionChanged;
                        }
                        SetProperty(ref _SelectedAltreMatrici, value);

                        if (_SelectedAltreMatrici != null)
                        {
                            _SelectedAltreMatrici.CollectionChanged += AltreMatrici_CollectionChanged;
                        }
                        IsDirtyData = true;

                        AltreMatrici_SelectedItemsChanged(oldItems, newItems);
                    }
                }

            }
        }

        private void AltreMatrici_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            AltreMatrici_SelectedItemsChanged(e.OldItems, e.NewItems);
        }

        private async void AltreMatrici_SelectedItemsChanged(System.Collections.IEnumerable oldItems, System.Collections.IEnumerable newItems)
        {
        }


        public ObservableCollection<ClasseContaminante> ClassiContaminantiAcque
        {
            get => _ClassiContaminantiAcque;
            set
            {
                if (value != _ClassiContaminantiAcque) SetProperty(ref _ClassiContaminantiAcque, value);
            }
        }
        /// <summary>
        /// Water counterpart of SelectedClassiContaminantiTerreni. A reported change moves the
        /// subscription, marks the page dirty and starts
        /// ClassiContaminantiAcque_SelectedItemsChanged.
        /// </summary>
        public ObservableCollection<ClasseContaminante> SelectedClassiContaminantiAcque
        {
            get => _SelectedClassiContaminantiAcque;
            set
            {
                if (value != _SelectedClassiContaminantiAcque)
                {
                    IList<ClasseContaminante> oldItems = null;
                    IList<ClasseContaminante> newItems = null;

                    if (_SelectedClassiContaminantiAcque != null && value != null)
                    {
                        oldItems = _SelectedClassiContaminantiAcque;
                        newItems = value;
                    }
                    else if (_SelectedClassiContaminantiAcque == null)
                    {
                        newItems = value.ToList();
                    }
                    else if (value == null)
                    {
                        oldItems = _SelectedClassiContaminantiAcque.ToList();
                    }

                    if (IsCollectionChanged(oldItems, newItems))
                    {
                        if (_SelectedClassiContaminantiAcque != null)
                        {
                            _SelectedClassiContaminantiAcque.CollectionChanged -= ClassiContaminantiAcque_CollectionChanged;
                        }
                        SetProperty(ref _SelectedClassiContaminantiAcque, value);

                        if (_SelectedClassiContaminantiAcque != null)
                        {
                            _SelectedClassiContaminantiAcque.CollectionChanged += ClassiContaminantiAcque_CollectionChanged;
                        }
                        IsDirtyData = true;

                        ClassiContaminantiAcque_SelectedItemsChanged(oldItems, newItems);
                    }
                }

            }
        }

        private void ClassiContaminantiAcque_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ClassiContaminantiAcque_SelectedItemsChanged(e.OldItems, e.NewItems);
        }

        /// <summary>
        /// Mirrors the soil handler for water: the same skip test on class IDs, a full re-query of
        /// all selected water classes with the arguments false,true, intersection with the previous
        /// water selection, then auto-selection for newly added classes. Like the soil handler, it
        /// is async void, so callers do not wait for the reload to finish.
        /// </summary>
        private async void ClassiContaminantiAcque_SelectedItemsChanged(System.Collections.IEnumerable oldItems, System.Collections.IEnumerable newItems)
        {
            List<ClasseContaminante> oldItemsTyped = new List<ClasseContaminante>();
            List<ClasseContaminante> newItemsTyped = new List<ClasseContaminante>();

            if (oldItems != null)
            {
                foreach (var i in oldItems)
                {
                    oldItemsTyped.Add(i as ClasseContaminante);
                }
            }

            if (newItems != null)
            {
                foreach (var i in newItems)
                {
                    newItemsTyped.Add(i as ClasseContaminante);
                }
            }

            // Se sostanzialmente sono gli stessi gli item non c'è bisogno di fare il refresh
            if (oldItemsTyped.Count != newItemsTyped.Count || oldItemsTyped.Select(r => r.ID).Union(newItemsTyped.Select(r => r.ID)).Distinct().Count() != newItemsTyped.Count)
            {
                // Mappo quelli precedentemente selezionati per reimpostare la selezione
                List<Contaminante> selectedContaminanti = SelectedContaminantiAcque?.ToList() ?? new List<Contaminante>();
                
                // Falls back to the new items only when SelectedClassiContaminantiAcque is null.
                // Otherwise the query covers every class in the current water selection.
                var result = await BL.Contaminante.GetContaminantiByClasse((SelectedClassiContaminantiAcque?.ToList() ?? newItemsTyped).Select(r => r.ID).ToArray(), false, true);
                ContaminantiAcque = new ObservableCollection<Contaminante>((from r in result
                                                                             orderby r.IdClasse, r.Nome
                                                                             select new Contaminante(r.ID, r.Nome)).ToList());


                // Intersezione tra quelli precedentemente selezionati e i risultati della query (senza far comparire quelli tolti)
                selectedContaminanti = (from r in ContaminantiAcque.ToList().Intersect(selectedContaminanti, new IdEqualityComparer()) select r as Contaminante).ToList();

                // Aggiungo quelli autoselezionabili delle nuove voci
                foreach (var classe in newItemsTyped.Where(r => r.IsAutoSelectContaminante == true))
                {
                    if (!oldItemsTyped.Any(r => r.ID == classe.ID))
                    {
                        // Queries per newly added class. Matches are then taken from
                        // ContaminantiAcque by ID, so only contaminants present in the rebuilt
                        // options can become selected.
                        result = await BL.Contaminante.GetContaminantiByClasse(new[] { classe.ID }, false, true);
                        foreach (var item in result)
                        {
                            if (!selectedContaminanti.Any(r => r.ID == item.ID))
                            {
                                selectedContaminanti.AddRange(ContaminantiAcque.Where(r => r.ID == item.ID));
                            }
                        }
                    }
                }

                // Goes through the setter, which rewires the CollectionChanged subscription and
                // marks the page dirty when the selection actually differs.
                SelectedContaminantiAcque = new ObservableCollection<Contaminante>(selectedContaminanti);
            }
        }

        public ObservableCollection<Contaminante> ContaminantiAcque
        {
            get => _ContaminantiAcque;
            set
            {
                if (value != _ContaminantiAcque) SetProperty(ref _ContaminantiAcque, value);
            }
        }
        /// <summary>
        /// Follows the same replace-and-resubscribe pattern as the soil contaminant selection,
        /// using ContaminantiAcque_CollectionChanged for in-place edits.
        /// </summary>
        public ObservableCollection<Contaminante> SelectedContaminantiAcque
        {
            get => _SelectedContaminantiAcque;
            set
            {
                if (value != _SelectedContaminantiAcque)
                {
                    IList<Contaminante> oldItems = null;
                    IList<Contaminante> newItems = null;

                    if (_SelectedContaminantiAcque != null && value != null)
                    {
                        oldItems = _SelectedContaminantiAcque;
                        newItems = value;
                    }
                    else if (_SelectedContaminantiAcque == null)
                    {
                        newItems = value.ToList();
                    }
                    else if (value == null)
                    {
                        oldItems = _SelectedContaminantiAcque.ToList();
                    }

                    if (IsCollectionChanged(oldItems, newItems))
                    {
                        if (_SelectedContaminantiAcque != null)
                        {
                            _SelectedContaminantiAcque.CollectionChanged -= ContaminantiAcque_CollectionChanged;
                        }
                        SetProperty(ref _SelectedContaminantiAcque, value);

                        if (_SelectedContaminantiAcque != null)
                        {
                            _SelectedContaminantiAcque.CollectionChanged += ContaminantiAcque_CollectionChanged;
                        }
                        IsDirtyData = true;

                        ContaminantiAcque_SelectedItemsChanged(oldItems, newItems);
                    }
                }

            }
        }

        private void ContaminantiAcque_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ContaminantiAcque_SelectedItemsChanged(e.OldItems, e.NewItems);
        }

        private void ContaminantiAcque_SelectedItemsChanged(System.Collections.IEnumerable oldItems, System.Collections.IEnumerable newItems)
        {

        }


        #region "Campi non obbligatorio"

        /// <summary>
        /// String != compares by value, so retyping identical text leaves IsDirtyData unchanged,
        /// while changing between null and an empty string counts as a change.
        /// </summary>
        public string Note
        {
            get => _Note;
            set
            {
                if (value != _Note)
                {
                    SetProperty(ref _Note, value);
                    IsDirtyData = true;
                }
            }
        }

        #endregion

        #region "Validator"

        /// <summary>
        /// Validator setters always call SetProperty and never set IsDirtyData, so showing or
        /// clearing errors does not count as an edit.
        /// </summary>
        public FieldValidationData ValidatorRilascioInquinante
        {
            get => _ValidatorRilascioInquinante;
            set { SetProperty(ref _ValidatorRilascioInquinante, value); }
        }

        public FieldValidationData ValidatorMatriceContaminante
        {
            get => _ValidatorMatriceContaminante;
            set { SetProperty(ref _ValidatorMatriceContaminante, value); }
        }

        public FieldValidationData ValidatorAltraMatrice
        {
            get => _ValidatorAltraMatrice;
            set { SetProperty(ref _ValidatorAltraMatrice, value); }
        }

        public FieldValidationData ValidatorComplessitaContaminazione
        {
            get => _ValidatorComplessitaContaminazione;
            set { SetProperty(ref _ValidatorComplessitaContaminazione, value); }
        }

        public FieldValidationData ValidatorContaminantiAcque
        {
            get => _ValidatorContaminantiAcque;
            set { SetProperty(ref _ValidatorContaminantiAcque, value); }
        }

        public FieldValidationData ValidatorContaminantiTerreni
        {
            get => _ValidatorContaminantiTerreni;
            set { SetProperty(ref _ValidatorContaminantiTerreni, value); }
        }

        public FieldValidationData ValidatorDataAccertamentoMatriceSuolo
        {
            get => _ValidatorDataAccertamentoMatriceSuolo;
            set { SetProperty(ref _ValidatorDataAccertamentoMatriceSuolo, value); }
        }

        public FieldValidationData ValidatorDataAccertamentoMatriceAcqua
        {
            get => _ValidatorDataAccertamentoMatriceAcqua;
            set { SetProperty(ref _ValidatorDataAccertamentoMatriceAcqua, value); }
        }

        public FieldValidationData ValidatorDataAccertamentoMaterialiRiporto
        {
            get => _ValidatorDataAccertamentoMaterialiRiporto;
            set { SetProperty(ref _ValidatorDataAccertamentoMaterialiRiporto, value); }
        }

        #endregion

        /// <summary>
        /// Resets the page for a new record: ClearBase first, then every value and selection, then
        /// the validators. Each assignment goes through its setter, so the class selections may
        /// start asynchronous contaminant reloads, and the earlier setters may set IsDirtyData
        /// along the way.
        /// </summary>
        public void Clear()
        {
            ClearBase();

            ComplessitaContaminazione = null;
            FonteDatoAltraMatrice = null;
            FonteDatoComplessitaContaminazione = null;
            FonteDatoMatriceContaminante = null;
            FonteDatoRilascioInquinante = null;
            // Each class selection is cleared before its contaminant options and contaminant
            // selection, which are then set explicitly to empty collections.
            SelectedClassiContaminantiTerreni = new ObservableCollection<ClasseContaminante>();
            ContaminantiTerreni = new ObservableCollection<Contaminante>();
            SelectedContaminantiTerreni = new ObservableCollection<Contaminante>();
            SelectedClassiContaminantiAcque = new ObservableCollection<ClasseContaminante>();
            ContaminantiAcque = new ObservableCollection<Contaminante>();
            SelectedContaminantiAcque = new ObservableCollection<Contaminante>();
            SelectedRilascioInquinanti = new ObservableCollection<Fattore>();
            SelectedMatriciContaminanti = new ObservableCollection<Fattore>();
            SelectedAltreMatrici = new ObservableCollection<Fattore>();
            Note = null;
            DataAccertamentoMatriceSuolo = null;
            DataAccertamentoMatriceAcqua = null;
            DataAccertamentoMaterialiRiporto = null;

            // Validators are reset to null, which is also their value before SetErrors is first
            // called.
            ValidatorRilascioInquinante = null;
            ValidatorMatriceContaminante = null;
            ValidatorAltraMatrice = null;
            ValidatorComplessitaContaminazione = null;
            ValidatorContaminantiAcque = null;
            ValidatorContaminantiTerreni = null;
            ValidatorDataAccertamentoMatriceSuolo = null;
            ValidatorDataAccertamentoMatriceAcqua = null;
            ValidatorDataAccertamentoMaterialiRiporto = null;

            // Must stay last, because the setters above set IsDirtyData to true whenever their
            // value changes.
            IsDirtyData = false;
        }

        /// <summary>
        /// Returns immediately for a null result. Otherwise it recomputes each validator from the
        /// result for its CampoTypes key, passing in the current validator and storing whatever
        /// comes back. It contains no await, so the returned task is already complete when the
        /// method returns.
        /// </summary>
        public async Task SetErrors(SaveResult result)
        {
            if (result == null) return;

            ValidatorRilascioInquinante = SetWizardFieldErrorStatus(ValidatorRilascioInquinante, CampoTypes.RilascioInquinanti, result);
            ValidatorMatriceContaminante = SetWizardFieldErrorStatus(ValidatorMatriceContaminante, CampoTypes.MatriceContaminante, result);
            ValidatorAltraMatrice = SetWizardFieldErrorStatus(ValidatorAltraMatrice, CampoTypes.AltraMatrice, result);
            ValidatorComplessitaContaminazione = SetWizardFieldErrorStatus(ValidatorComplessitaContaminazione, CampoTypes.ComplessitaContaminazione, result);
            ValidatorContaminantiAcque = SetWizardFieldErrorStatus(ValidatorContaminantiAcque, CampoTypes.ContaminantiAcque, result);
            ValidatorContaminantiTerreni = SetWizardFieldErrorStatus(ValidatorContaminantiTerreni, CampoTypes.ContaminantiTerreni, result);
            ValidatorDataAccertamentoMatriceSuolo = SetWizardFieldErrorStatus(ValidatorDataAccertamentoMatriceSuolo, CampoTypes.DataAccertamentoMatriceSuolo, result);
            ValidatorDataAccertamentoMatriceAcqua = SetWizardFieldErrorStatus(ValidatorDataAccertamentoMatriceAcqua, CampoTypes.DataAccertamentoMatriceAcqua, result);
            ValidatorDataAccertamentoMaterialiRiporto = SetWizardFieldErrorStatus(ValidatorDataAccertamentoMaterialiRiporto, CampoTypes.DataAccertamentoMaterialiRiporto, result);
        }

        /// <summary>
        /// Plain flag that raises no change notification, unlike the other properties. The setter
        /// is protected internal, so only this class, subclasses and code in the same assembly can
        /// change it.
        /// </summary>
        public bool IsDirtyData
        {
            get => _IsDirtyData;
            protected internal set
            {
                _IsDirtyData = value;
            }
        }
    }
}
