/*
 * Holds the state of one wizard page. It fetches five Fattore option lists through
 * Campo.GetFattori and exposes one selected value per field, a data-source choice per field, a
 * multi-select of UsiRisorsaIdrica and a note. Every user-facing setter marks IsDirtyData when the
 * value changes. InitializeWiz05BersaglioFalda must run before the page is bound, because the
 * option lists stay null until it does. LoadTendineMultiselezione maps saved uses back onto those
 * options, SetErrors pulls per-field validation state from a SaveResult, and Clear empties every
 * field and leaves the page not dirty.
 */
using Rocks.BL;
using Rocks.DL;
using Rocks.Entities;
using Rocks.Helpers;
using Rocks.Utils;
using Rocks.ViewModels.Models;
using Rocks.Views;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Rocks.ViewModels
{
  /// <summary>
  /// The base class supplies SetProperty, ClearBase, IsCollectionChanged and
  /// SetWizardFieldErrorStatus, which this page drives.
  /// </summary>
  public class Wiz05BersaglioFalda : BaseWizardViewModel
  {
    /// <summary>
    /// The fixed help page number the base wizard uses for this step.
    /// </summary>
    public override int WizardHelpPage => 5;

    private static object _static_Object = new();
    private static bool _static_Loaded = false;

    /// <summary>
    /// These are static, so they are shared by every instance and overwritten by each call to
    /// InitializeWiz05BersaglioFalda; the public list properties below refer to these same list
    /// objects.
    /// </summary>
    private static List<DL.Entities.Fattore>? _static_SoggiacenzeFalda;
    private static List<DL.Entities.Fattore>? _static_PresenzeImpermeabili;
    private static List<DL.Entities.Fattore>? _static_UsiRisorsaIdrica;
    private static List<DL.Entities.Fattore>? _static_DistanzePozziSorgenti;
    private static List<DL.Entities.Fattore>? _static_FontiDati;

    public Wiz05BersaglioFalda() : base() { }

    /// <summary>
    /// Awaits the five lookups one after another, then publishes them. UsiRisorsaIdrica is the only
    /// list rebuilt into a new collection; the others are handed out as the cached list instances.
    /// </summary>
    public async Task InitializeWiz05BersaglioFalda()
    {
      _static_SoggiacenzeFalda = await Campo.GetFattori(CampoTypes.SoggiacenzaFalda);
      _static_PresenzeImpermeabili = await Campo.GetFattori(CampoTypes.PresenzaImpermeabili);
      _static_UsiRisorsaIdrica = await Campo.GetFattori(CampoTypes.UsoRisorsaIdrica);
      _static_DistanzePozziSorgenti = await Campo.GetFattori(CampoTypes.DistanzaPozziSorgenti);
      _static_FontiDati = await Campo.GetFattori(CampoTypes.FonteDato);

      _static_Loaded = true;

      SoggiacenzeFalda = _static_SoggiacenzeFalda;
      PresenzeImpermeabili = _static_PresenzeImpermeabili;
      // The multi-select needs an ObservableCollection of the light Fattore built from ID and
      // Descrizione only, so each entry is projected into a new object.
      UsiRisorsaIdrica = new ObservableCollection<Fattore>(_static_UsiRisorsaIdrica.Select(r => new Fattore(r.ID, r.Descrizione)).ToList());
      DistanzePozziSorgenti = _static_DistanzePozziSorgenti;
      FontiDati = _static_FontiDati;
      // Puts an ID 0 "(nessuna selezione)" entry at the top so a data source can be left unset.
      // CampoId is copied from the first fetched entry, so the lookup must return at least one
      // item or First() throws. The insert lands in the same list object the static field holds.
      FontiDati.Insert(0, new DL.Entities.Fattore() { CampoId = FontiDati.First().CampoId, ID = 0, Descrizione = "(nessuna selezione)", DescrizioneShort = "(nessuna selezione)" });
    }

    public List<DL.Entities.Fattore>? SoggiacenzeFalda { get; private set; }
    public List<DL.Entities.Fattore>? PresenzeImpermeabili { get; private set; }
    public ObservableCollection<Fattore>? UsiRisorsaIdrica { get; private set; }
    public List<DL.Entities.Fattore>? DistanzePozziSorgenti { get; private set; }
    public List<DL.Entities.Fattore>? FontiDati { get; private set; }

    private DL.Entities.Fattore? _SoggiacenzaFalda;
    /// <summary>
    /// Setters of this shape skip the work when the != comparison finds no change, so re-assigning
    /// the same value does not mark the page dirty.
    /// </summary>
    public DL.Entities.Fattore? SoggiacenzaFalda { get => _SoggiacenzaFalda; set { if (value != _SoggiacenzaFalda) { SetProperty(ref _SoggiacenzaFalda, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _PresenzaImpermeabili;
    public DL.Entities.Fattore? PresenzaImpermeabili { get => _PresenzaImpermeabili; set { if (value != _PresenzaImpermeabili) { SetProperty(ref _PresenzaImpermeabili, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _DistanzaPozziSorgenti;
    public DL.Entities.Fattore? DistanzaPozziSorgenti { get => _DistanzaPozziSorgenti; set { if (value != _DistanzaPozziSorgenti) { SetProperty(ref _DistanzaPozziSorgenti, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _FonteDatoSoggiacenzaFalda;
    public DL.Entities.Fattore? FonteDatoSoggiacenzaFalda { get => _FonteDatoSoggiacenzaFalda; set { if (value != _FonteDatoSoggiacenzaFalda) { SetProperty(ref _FonteDatoSoggiacenzaFalda, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _FonteDatoPresenzaImpermeabili;
    public DL.Entities.Fattore? FonteDatoPresenzaImpermeabili { get => _FonteDatoPresenzaImpermeabili; set { if (value != _FonteDatoPresenzaImpermeabili) { SetProperty(ref _FonteDatoPresenzaImpermeabili, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _FonteDatoUsoRisorsaIdrica;
    public DL.Entities.Fattore? FonteDatoUsoRisorsaIdrica { get => _FonteDatoUsoRisorsaIdrica; set { if (value != _FonteDatoUsoRisorsaIdrica) { SetProperty(ref _FonteDatoUsoRisorsaIdrica, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _FonteDatoDistanzaPozziSorgenti;
    public DL.Entities.Fattore? FonteDatoDistanzaPozziSorgenti { get => _FonteDatoDistanzaPozziSorgenti; set { if (value != _FonteDatoDistanzaPozziSorgenti) { SetProperty(ref _FonteDatoDistanzaPozziSorgenti, value); IsDirtyData = true; } } }

    private string? _Note;
    public string? Note { get => _Note; set { if (value != _Note) { SetProperty(ref _Note, value); IsDirtyData = true; } } }


    /// <summary>
    /// Validator properties only carry per-field error state for the view and never touch
    /// IsDirtyData; SetErrors and Clear are what assign them.
    /// </summary>
    private FieldValidationData? _ValidatorSoggiacenzaFalda;
    public FieldValidationData? ValidatorSoggiacenzaFalda { get => _ValidatorSoggiacenzaFalda; set => SetProperty(ref _ValidatorSoggiacenzaFalda, value); }
    private FieldValidationData? _ValidatorPresenzaImpermeabili;
    public FieldValidationData? ValidatorPresenzaImpermeabili { get => _ValidatorPresenzaImpermeabili; set => SetProperty(ref _ValidatorPresenzaImpermeabili, value); }
    private FieldValidationData? _ValidatorUsoRisorsaIdrica;
    public FieldValidationData? ValidatorUsoRisorsaIdrica { get => _ValidatorUsoRisorsaIdrica; set => SetProperty(ref _ValidatorUsoRisorsaIdrica, value); }
    private FieldValidationData? _ValidatorDistanzaPozziSorgenti;
    public FieldValidationData? ValidatorDistanzaPozziSorgenti { get => _ValidatorDistanzaPozziSorgenti; set => SetProperty(ref _ValidatorDistanzaPozziSorgenti, value); }



    /// <summary>
    /// The selection collection is replaced as a whole by the setter and also observed for in-place
    /// edits through its CollectionChanged event.
    /// </summary>
    private ObservableCollection<Fattore>? _SelectedUsiRisorsaIdrica;
    public ObservableCollection<Fattore>? SelectedUsiRisorsaIdrica
    {
      get => _SelectedUsiRisorsaIdrica;
      set
      {
        // Because of this check, the branches below never see both old and new as null: if the old
        // collection is null, value must be non-null, so value.ToList() cannot be called on null.
        if (value != _SelectedUsiRisorsaIdrica)
        {
          IList<Fattore>? oldItems = null;
          IList<Fattore>? newItems = null;
          // When both collections exist they are compared directly. When only one exists, it is
          // snapshotted with ToList and the missing side stays null, so IsCollectionChanged sees a
          // plain add or remove.
          if (_SelectedUsiRisorsaIdrica != null && value != null)
          {
            oldItems = _SelectedUsiRisorsaIdrica;
            newItems = value;
          }
          else if (_SelectedUsiRisorsaIdrica == null)
          {
            newItems = value.ToList();
          }
          else if (value == null)
          {
            oldItems = _SelectedUsiRisorsaIdrica.ToList();
          }
          // The swap happens only when IsCollectionChanged reports a difference, for example an
          // old set {1,2} replaced by a new empty collection. An equal replacement leaves the
          // property, subscriptions and dirty flag as they were.
          if (IsCollectionChanged(oldItems, newItems))
          {
            // Unhooking the old collection before the swap stops it from forwarding later edits,
            // and hooking the new one after keeps exactly one handler attached.
            if (_SelectedUsiRisorsaIdrica != null)
            {
              _SelectedUsiRisorsaIdrica.CollectionChanged -= UsiRisorsaIdrica_CollectionChanged;
            }
            SetProperty(ref _SelectedUsiRisorsaIdrica, value);
            if (_SelectedUsiRisorsaIdrica != null)
            {
              _SelectedUsiRisorsaIdrica.CollectionChanged += UsiRisorsaIdrica_CollectionChanged;
            }
            IsDirtyData = true;
            // The whole-collection replacement is reported through the same path as item-level
            // edits.
            UsiRisorsaIdrica_SelectedItemsChanged(oldItems, newItems);
          }
        }
      }
    }

    /// <summary>
    /// Forwards in-place adds and removes in the bound collection, using the event's own OldItems
    /// and NewItems.
    /// </summary>
    private void UsiRisorsaIdrica_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
      UsiRisorsaIdrica_SelectedItemsChanged(e.OldItems, e.NewItems);
    }
    private async void UsiRisorsaIdrica_SelectedItemsChanged(IEnumerable? oldItems, IEnumerable? newItems)
    {
    }

    /// <summary>
    /// The setters below raise IsDirtyData as they reset values, so the flag is cleared last. The
    /// selection is reset to an empty collection rather than null so that a collection stays
    /// attached for the view to edit.
    /// </summary>
    public void Clear()
    {
      ClearBase();
      this.SoggiacenzaFalda = null;
      this.PresenzaImpermeabili = null;
      this.SelectedUsiRisorsaIdrica = new ObservableCollection<Fattore>();
      this.DistanzaPozziSorgenti = null;
      this.FonteDatoDistanzaPozziSorgenti = null;
      this.FonteDatoPresenzaImpermeabili = null;
      this.FonteDatoSoggiacenzaFalda = null;
      this.FonteDatoUsoRisorsaIdrica = null;
      this.Note = null;
      this.ValidatorSoggiacenzaFalda = null;
      this.ValidatorPresenzaImpermeabili = null;
      this.ValidatorUsoRisorsaIdrica = null;
      this.ValidatorDistanzaPozziSorgenti = null;
      this.IsDirtyData = false;
    }

    /// <summary>
    /// Rebuilds the selection from the page's own option objects whose ID appears in the saved
    /// list. For example, options {1,2,3} and saved {3,7} give a selection holding only option 3,
    /// and 7 is dropped. Without options or saved data, the selection becomes empty.
    /// </summary>
    public void LoadTendineMultiselezione(List<DL.Entities.Fattore>? usiRisorsaIdrica)
    {
      if (UsiRisorsaIdrica == null || usiRisorsaIdrica == null)
      {
        this.SelectedUsiRisorsaIdrica = new ObservableCollection<Fattore>();
      }
      else this.SelectedUsiRisorsaIdrica = new ObservableCollection<Fattore>(this.UsiRisorsaIdrica.Where(r => usiRisorsaIdrica.Any(s => s.ID == r.ID)));
    }

    /// <summary>
    /// A null result leaves the validators untouched. Otherwise each field's validator is
    /// recomputed from its current state, its CampoTypes key and the result.
    /// </summary>
    public async Task SetErrors(SaveResult result)
    {
      if (result == null) { return; }
      this.ValidatorSoggiacenzaFalda = SetWizardFieldErrorStatus(ValidatorSoggiacenzaFalda, CampoTypes.SoggiacenzaFalda, result);
      this.ValidatorPresenzaImpermeabili = SetWizardFieldErrorStatus(ValidatorPresenzaImpermeabili, CampoTypes.PresenzaImpermeabili, result);
      this.ValidatorUsoRisorsaIdrica = SetWizardFieldErrorStatus(ValidatorUsoRisorsaIdrica, CampoTypes.UsoRisorsaIdrica, result);
      this.ValidatorDistanzaPozziSorgenti = SetWizardFieldErrorStatus(ValidatorDistanzaPozziSorgenti, CampoTypes.DistanzaPozziSorgenti, result);
    }

    /// <summary>
    /// Set by every data setter and reset by Clear; the setter is not exposed publicly.
    /// </summary>
    public bool IsDirtyData { get; protected internal set; }


  }
}
