/*
 * Holds the state of the wizard page for DistanzaMare, DistanzeCentroAbitato and
 * DistanzaAreeProtette, along with a data-source choice per field and a note. It loads the option
 * lists through Campo.GetFattori and flags edits in IsDirtyData. InitializeWiz06AltriBersagli must
 * run first: it fills the lists and attaches an empty multi-select collection for
 * DistanzeCentroAbitato. LoadTendineMultiselezione maps saved values back onto those options,
 * SetErrors applies validation results from a SaveResult, and Clear resets the page to a clean
 * state.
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
  /// The same wizard-page pattern as the BaseWizardViewModel siblings: per-field selections,
  /// validators and a dirty flag.
  /// </summary>
  public class Wiz06AltriBersagli : BaseWizardViewModel
  {
    public override int WizardHelpPage => 6;

    private static object _static_Object = new();
    private static bool _static_Loaded = false;

    private static List<DL.Entities.Fattore>? _static_DistanzeMare;
    private static List<DL.Entities.Fattore>? _static_DistanzeCentroAbitato;
    private static List<DL.Entities.Fattore>? _static_DistanzeAreeProtette;
    private static List<DL.Entities.Fattore>? _static_FontiDati;

    public Wiz06AltriBersagli() : base() { }

    /// <summary>
    /// Loads four lookups in sequence and caches them in static fields shared by all instances. It
    /// then publishes them, turning only DistanzeCentroAbitato into an ObservableCollection of
    /// light Fattore built from ID and Descrizione for the multi-select.
    /// </summary>
    public async Task InitializeWiz06AltriBersagli()
    {
      _static_DistanzeMare = await Campo.GetFattori(CampoTypes.DistanzaMare);
      _static_DistanzeCentroAbitato = await Campo.GetFattori(CampoTypes.DistanzaCentroAbitato);
      _static_DistanzeAreeProtette = await Campo.GetFattori(CampoTypes.DistanzaAreeProtette);
      _static_FontiDati = await Campo.GetFattori(CampoTypes.FonteDato);

      _static_Loaded = true;

      DistanzeMare = _static_DistanzeMare;
      DistanzeCentroAbitato = new ObservableCollection<Fattore>(_static_DistanzeCentroAbitato.Select(r => new Fattore(r.ID, r.Descrizione)).ToList());
      DistanzeAreeProtette = _static_DistanzeAreeProtette;
      FontiDati = _static_FontiDati;
      // Adds an ID 0 "(nessuna selezione)" entry at the top, with CampoId taken from the first
      // fetched entry, so an empty lookup makes First() throw. The insert goes into the same list
      // object the static field holds.
      FontiDati.Insert(0, new DL.Entities.Fattore() { CampoId = FontiDati.First().CampoId, ID = 0, Descrizione = "(nessuna selezione)", DescrizioneShort = "(nessuna selezione)" });
      // Setting an empty selection here hooks CollectionChanged right away, so the view can add
      // items before any saved data is loaded.
      SelectedDistanzeCentroAbitato = new ObservableCollection<Fattore>();
    }

    public List<DL.Entities.Fattore>? DistanzeMare { get; private set; }
    public ObservableCollection<Fattore>? DistanzeCentroAbitato { get; private set; }
    public List<DL.Entities.Fattore>? DistanzeAreeProtette { get; private set; }
    public List<DL.Entities.Fattore>? FontiDati { get; private set; }

    private DL.Entities.Fattore? _FonteDatoDistanzaMare;
    /// <summary>
    /// Setters of this shape update the value and raise IsDirtyData only when the != comparison
    /// sees a change.
    /// </summary>
    public DL.Entities.Fattore? FonteDatoDistanzaMare { get => _FonteDatoDistanzaMare; set { if (value != _FonteDatoDistanzaMare) { SetProperty(ref _FonteDatoDistanzaMare, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _FonteDatoDistanzaCentroAbitato;
    public DL.Entities.Fattore? FonteDatoDistanzaCentroAbitato { get => _FonteDatoDistanzaCentroAbitato; set { if (value != _FonteDatoDistanzaCentroAbitato) { SetProperty(ref _FonteDatoDistanzaCentroAbitato, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _FonteDatoDistanzaAreeProtette;
    public DL.Entities.Fattore? FonteDatoDistanzaAreeProtette { get => _FonteDatoDistanzaAreeProtette; set { if (value != _FonteDatoDistanzaAreeProtette) { SetProperty(ref _FonteDatoDistanzaAreeProtette, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _DistanzaMare;
    public DL.Entities.Fattore? DistanzaMare { get => _DistanzaMare; set { if (value != _DistanzaMare) { SetProperty(ref _DistanzaMare, value); IsDirtyData = true; } } }

    private DL.Entities.Fattore? _DistanzaAreeProtette;
    public DL.Entities.Fattore? DistanzaAreeProtette { get => _DistanzaAreeProtette; set { if (value != _DistanzaAreeProtette) { SetProperty(ref _DistanzaAreeProtette, value); IsDirtyData = true; } } }

    /// <summary>
    /// The selected subset of DistanzeCentroAbitato; it is replaced through the setter and observed
    /// for item-level edits.
    /// </summary>
    private ObservableCollection<Fattore>? _SelectedDistanzeCentroAbitato;
    public ObservableCollection<Fattore>? SelectedDistanzeCentroAbitato
    {
      get => _SelectedDistanzeCentroAbitato;
      set
      {
        // The outer inequality rules out both sides being null, so when the old collection is
        // null, value is non-null and value.ToList() is safe to call.
        if (value != _SelectedDistanzeCentroAbitato)
        {
          IList<Fattore>? oldItems = null;
          IList<Fattore>? newItems = null;
          if (_SelectedDistanzeCentroAbitato != null && value != null)
          {
            oldItems = _SelectedDistanzeCentroAbitato;
            newItems = value;
          }
          else if (_SelectedDistanzeCentroAbitato == null)
          {
            newItems = value.ToList();
          }
          else if (value == null)
          {
            oldItems = _SelectedDistanzeCentroAbitato.ToList();
          }
          // The swap goes ahead only if IsCollectionChanged finds a real difference. For example,
          // replacing an empty collection with another empty one leaves the property, handlers and
          // IsDirtyData as they were.
          if (IsCollectionChanged(oldItems, newItems))
          {
            if (_SelectedDistanzeCentroAbitato != null)
            {
              // The old collection is detached before the swap and the new one attached after, so
              // only the current collection reports edits.
              _SelectedDistanzeCentroAbitato.CollectionChanged -= DistanzeCentroAbitato_CollectionChanged;
            }
            SetProperty(ref _SelectedDistanzeCentroAbitato, value);
            if (_SelectedDistanzeCentroAbitato != null)
            {
              _SelectedDistanzeCentroAbitato.CollectionChanged += DistanzeCentroAbitato_CollectionChanged;
            }
            IsDirtyData = true;
            DistanzeCentroAbitato_SelectedItemsChanged(oldItems, newItems);
          }
        }
      }
    }

    /// <summary>
    /// Relays in-place edits of the bound collection with the event's OldItems and NewItems.
    /// </summary>
    private void DistanzeCentroAbitato_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
      DistanzeCentroAbitato_SelectedItemsChanged(e.OldItems, e.NewItems);
    }
    private async void DistanzeCentroAbitato_SelectedItemsChanged(IEnumerable? oldItems, IEnumerable? newItems)
    {
    }

    private string? _Note;
    public string? Note { get => _Note; set { if (value != _Note) { SetProperty(ref _Note, value); IsDirtyData = true; } } }
    private FieldValidationData? _ValidatorDistanzaMare;
    public FieldValidationData? ValidatorDistanzaMare { get => _ValidatorDistanzaMare; set => SetProperty(ref _ValidatorDistanzaMare, value); }
    private FieldValidationData? _ValidatorDistanzaCentroAbitato;
    public FieldValidationData? ValidatorDistanzaCentroAbitato { get => _ValidatorDistanzaCentroAbitato; set => SetProperty(ref _ValidatorDistanzaCentroAbitato, value); }
    private FieldValidationData? _ValidatorDistanzaAreeProtette;
    public FieldValidationData? ValidatorDistanzaAreeProtette { get => _ValidatorDistanzaAreeProtette; set => SetProperty(ref _ValidatorDistanzaAreeProtette, value); }



    /// <summary>
    /// Selects the option objects whose ID matches any saved entry, so the view gets the same
    /// instances it lists. Saved IDs {2,5} against options {1,2,3} give a selection of option 2
    /// alone. DistanzeCentroAbitato must already be loaded by InitializeWiz06AltriBersagli.
    /// </summary>
    public void LoadTendineMultiselezione(List<DL.Entities.Fattore>? distanzeCentroAbitato)
    {
      if (distanzeCentroAbitato == null)
      {
        this.SelectedDistanzeCentroAbitato = new ObservableCollection<Fattore>();
      }
      else this.SelectedDistanzeCentroAbitato = new ObservableCollection<Fattore>(this.DistanzeCentroAbitato.Where(r => distanzeCentroAbitato.Any(s => s.ID == r.ID)));
    }

    /// <summary>
    /// Resets every field through its setter, which raises IsDirtyData along the way, then clears
    /// the flag as the final step.
    /// </summary>
    public void Clear()
    {
      ClearBase();
      this.DistanzaMare = null;
      this.SelectedDistanzeCentroAbitato = new ObservableCollection<Fattore>();
      this.DistanzaAreeProtette = null;
      this.FonteDatoDistanzaAreeProtette = null;
      this.FonteDatoDistanzaCentroAbitato = null;
      this.FonteDatoDistanzaMare = null;
      this.Note = null;
      this.ValidatorDistanzaMare = null;
      this.ValidatorDistanzaCentroAbitato = null;
      this.ValidatorDistanzaAreeProtette = null;
      this.IsDirtyData = false;
    }


    /// <summary>
    /// Returns early on null; otherwise it recomputes each of the three validators from its current
    /// value, its CampoTypes key and the result.
    /// </summary>
    public async Task SetErrors(SaveResult result)
    {
      if (result == null) { return; }
      this.ValidatorDistanzaMare = SetWizardFieldErrorStatus(ValidatorDistanzaMare, CampoTypes.DistanzaMare, result);
      this.ValidatorDistanzaCentroAbitato = SetWizardFieldErrorStatus(ValidatorDistanzaCentroAbitato, CampoTypes.DistanzaCentroAbitato, result);
      this.ValidatorDistanzaAreeProtette = SetWizardFieldErrorStatus(ValidatorDistanzaAreeProtette, CampoTypes.DistanzaAreeProtette, result);
    }

    private bool _IsDirtyData;
    /// <summary>
    /// Backed by a plain field, so changing it raises no property notification.
    /// </summary>
    public bool IsDirtyData { get => _IsDirtyData; protected internal set => _IsDirtyData = value; }

  }
}
