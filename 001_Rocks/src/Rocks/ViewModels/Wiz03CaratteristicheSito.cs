/*
 * Backs the site-characteristics step of the wizard. It loads six lookup lists, holds five main
 * choices, each paired with a FonteDato choice, plus a free-text note, and tracks whether anything
 * changed. InitializeWiz03CaratteristicheSito must run first: the list properties stay null until
 * it does, and it also prepends an empty-choice entry to FontiDati. The choice setters raise the
 * dirty flag. Clear resets choices and validators and lowers the flag last, and SetErrors maps a
 * save result onto validators for the five main fields only.
 */
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.Entities;
using Rocks.Helpers;
using Rocks.Views;
using Campo = Rocks.BL.Campo;

namespace Rocks.ViewModels
{
  public class Wiz03CaratteristicheSito : BaseWizardViewModel
  {
    /// <summary>
    /// Help page index the base wizard uses for this step.
    /// </summary>
    public override int WizardHelpPage => 3;

    public Wiz03CaratteristicheSito() { }

    /// <summary>
    /// Lookups are awaited one after another into the static fields, then the instance properties
    /// are pointed at those same list objects.
    /// </summary>
    public async Task InitializeWiz03CaratteristicheSito()
    {
      _static_SuperficiContaminazione = await Campo.GetFattori(CampoTypes.SuperficieContaminazione);
      _static_EventiInquinanti = await Campo.GetFattori(CampoTypes.EventoInquinante);
      _static_UsiEffettiviSuolo = await Campo.GetFattori(CampoTypes.UsoEffettivoSuolo);
      _static_AccessibilitaSiti = await Campo.GetFattori(CampoTypes.AccessibilitaSito);
      _static_PotenzialiRecuperiSito = await Campo.GetFattori(CampoTypes.PotenzialeRecuperoSito);
      _static_FontiDati = await Campo.GetFattori(CampoTypes.FonteDato);

      _static_Loaded = true;

      SuperficiContaminazione = _static_SuperficiContaminazione;
      EventiInquinanti = _static_EventiInquinanti;
      UsiEffettiviSuolo = _static_UsiEffettiviSuolo;
      AccessibilitaSiti = _static_AccessibilitaSiti;
      PotenzialiRecuperiSito = _static_PotenzialiRecuperiSito;
      FontiDati = _static_FontiDati;

      // Adds a placeholder at index 0 so a FonteDato choice can be left unset; it borrows CampoId
      // from the current first entry and uses ID 0. For example, a list [A, B] becomes [(nessuna
      // selezione), A, B]. FontiDati and _static_FontiDati are the same List object, so the insert
      // shows in the static field too. First() throws InvalidOperationException if the lookup
      // returned no entries.
      FontiDati.Insert(0, new Fattore { CampoId = FontiDati.First().CampoId, ID = 0, Descrizione = "(nessuna selezione)", DescrizioneShort = "(nessuna selezione)" });
    }

    public List<Fattore> SuperficiContaminazione { get; private set; }
    public List<Fattore> EventiInquinanti { get; private set; }
    public List<Fattore> UsiEffettiviSuolo { get; private set; }
    public List<Fattore> AccessibilitaSiti { get; private set; }
    public List<Fattore> PotenzialiRecuperiSito { get; private set; }
    public List<Fattore> FontiDati { get; private set; }

    private static bool _static_Loaded = false;
    private static object _static_Object = new();
    /// <summary>
    /// Static copies of the lookups, shared by every instance of this step; the public list
    /// properties reference these same objects.
    /// </summary>
    private static List<Fattore> _static_SuperficiContaminazione;
    private static List<Fattore> _static_EventiInquinanti;
    private static List<Fattore> _static_UsiEffettiviSuolo;
    private static List<Fattore> _static_AccessibilitaSiti;
    private static List<Fattore> _static_PotenzialiRecuperiSito;
    private static List<Fattore> _static_FontiDati;

    /// <summary>
    /// Each of the five main choices has a matching FonteDato field below, and all ten go through
    /// the same guarded setter pattern.
    /// </summary>
    private Fattore _SuperficieContaminazione;
    private Fattore _EventoInquinante;
    private Fattore _UsoEffettivoSuolo;
    private Fattore _AccessibilitaSito;
    private Fattore _PotenzialeRecuperoSito;
    private Fattore _FonteDatoSuperficieContaminazione;
    private Fattore _FonteDatoEventoInquinante;
    private Fattore _FonteDatoUsoEffettivoSuolo;
    private Fattore _FonteDatoAccessibilitaSito;
    private Fattore _FonteDatoPotenzialeRecuperoSito;

    private string _Note;
    /// <summary>
    /// As with every choice setter here, a value equal by != to the current one is ignored, so
    /// SetProperty is not called and the dirty flag is not raised. Any real change marks the data
    /// dirty.
    /// </summary>
    public Fattore FonteDatoSuperficieContaminazione
    {
      get => _FonteDatoSuperficieContaminazione;
      set
      {
        if (value != _FonteDatoSuperficieContaminazione)
        {
          SetProperty(ref _FonteDatoSuperficieContaminazione, value);
          IsDirtyData = true;
        }
      }
    }
    public Fattore FonteDatoEventoInquinante
    {
      get => _FonteDatoEventoInquinante;
      set
      {
        if (value != _FonteDatoEventoInquinante)
        {
          SetProperty(ref _FonteDatoEventoInquinante, value);
          IsDirtyData = true;
        }
      }
    }
    public Fattore FonteDatoUsoEffettivoSuolo
    {
      get => _FonteDatoUsoEffettivoSuolo;
      set
      {
        if (value != _FonteDatoUsoEffettivoSuolo)
        {
          SetProperty(ref _FonteDatoUsoEffettivoSuolo, value);
          IsDirtyData = true;
        }
      }

    }
    public Fattore FonteDatoAccessibilitaSito
    {
      get => _FonteDatoAccessibilitaSito;
      set
      {
        if (value != _FonteDatoAccessibilitaSito)
        {
          SetProperty(ref _FonteDatoAccessibilitaSito, value);
          IsDirtyData = true;
        }
      }
    }
    public Fattore FonteDatoPotenzialeRecuperoSito
    {
      get => _FonteDatoPotenzialeRecuperoSito;
      set
      {
        if (value != _FonteDatoPotenzialeRecuperoSito)
        {
          SetProperty(ref _FonteDatoPotenzialeRecuperoSito, value);
          IsDirtyData = true;
        }
      }
    }

    /// <summary>
    /// The main choices use the same guard, so reselecting the current entry leaves IsDirtyData as
    /// it was.
    /// </summary>
    public Fattore SuperficieContaminazione
    {
      get => _SuperficieContaminazione;
      set
      {
        if (value != _SuperficieContaminazione)
        {
          SetProperty(ref _SuperficieContaminazione, value);
          IsDirtyData = true;
        }
      }
    }
    public Fattore EventoInquinante
    {
      get => _EventoInquinante;
      set
      {
        if (value != _EventoInquinante)
        {
          SetProperty(ref _EventoInquinante, value);
          IsDirtyData = true;
        }
      }
    }
    public Fattore UsoEffettivoSuolo
    {
      get => _UsoEffettivoSuolo;
      set
      {
        if (value != _UsoEffettivoSuolo)
        {
          SetProperty(ref _UsoEffettivoSuolo, value);
          IsDirtyData = true;
        }
      }
    }
    public Fattore AccessibilitaSito
    {
      get => _AccessibilitaSito;
      set
      {
        if (value != _AccessibilitaSito)
        {
          SetProperty(ref _AccessibilitaSito, value);
          IsDirtyData = true;
        }
      }
    }

    public Fattore PotenzialeRecuperoSito
    {
      get => _PotenzialeRecuperoSito;
      set
      {
        if (value != _PotenzialeRecuperoSito)
        {
          SetProperty(ref _PotenzialeRecuperoSito, value);
          IsDirtyData = true;
        }
      }
    }

    /// <summary>
    /// Assigning an identical string is ignored, but switching between null and an empty string
    /// still counts as a change and marks the data dirty.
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

    /// <summary>
    /// Validators exist only for the five main choices. The FonteDato fields and the note have
    /// none, and SetErrors updates only these five.
    /// </summary>
    private FieldValidationData _ValidatorSuperficieContaminazione;
    public FieldValidationData ValidatorSuperficieContaminazione
    {
      get => _ValidatorSuperficieContaminazione;
      set => SetProperty(ref _ValidatorSuperficieContaminazione, value);
    }
    private FieldValidationData _ValidatorEventoInquinante;
    public FieldValidationData ValidatorEventoInquinante
    {
      get => _ValidatorEventoInquinante;
      set => SetProperty(ref _ValidatorEventoInquinante, value);
    }
    private FieldValidationData _ValidatorUsoEffettivoSuolo;
    public FieldValidationData ValidatorUsoEffettivoSuolo
    {
      get => _ValidatorUsoEffettivoSuolo;
      set => SetProperty(ref _ValidatorUsoEffettivoSuolo, value);
    }
    private FieldValidationData _ValidatorAccessibilitaSito;
    public FieldValidationData ValidatorAccessibilitaSito
    {
      get => _ValidatorAccessibilitaSito;
      set => SetProperty(ref _ValidatorAccessibilitaSito, value);
    }
    private FieldValidationData _ValidatorPotenzialeRecuperoSito;
    public FieldValidationData ValidatorPotenzialeRecuperoSito
    {
      get => _ValidatorPotenzialeRecuperoSito;
      set => SetProperty(ref _ValidatorPotenzialeRecuperoSito, value);
    }

    /// <summary>
    /// ClearBase runs first, then every choice, FonteDato, note and validator is nulled. Each
    /// choice setter can raise IsDirtyData, so the flag is lowered only as the final step. Moving
    /// that step earlier would leave the page marked dirty after a reset.
    /// </summary>
    public void Clear()
    {
      ClearBase();

      SuperficieContaminazione = null;
      EventoInquinante = null;
      UsoEffettivoSuolo = null;
      AccessibilitaSito = null;
      PotenzialeRecuperoSito = null;
      FonteDatoAccessibilitaSito = null;
      FonteDatoEventoInquinante = null;
      FonteDatoSuperficieContaminazione = null;
      FonteDatoUsoEffettivoSuolo = null;
      FonteDatoPotenzialeRecuperoSito = null;
      Note = null;
      ValidatorSuperficieContaminazione = null;
      ValidatorEventoInquinante = null;
      ValidatorUsoEffettivoSuolo = null;
      ValidatorAccessibilitaSito = null;
      ValidatorPotenzialeRecuperoSito = null;

      IsDirtyData = false;
    }

    /// <summary>
    /// A null result returns before any validator changes. Otherwise each of the five validators is
    /// replaced with what SetWizardFieldErrorStatus returns for its current value, its CampoTypes
    /// key and the result.
    /// </summary>
    public async Task SetErrors(SaveResult result)
    {
      if (result == null) return;

      ValidatorSuperficieContaminazione = SetWizardFieldErrorStatus(ValidatorSuperficieContaminazione, CampoTypes.SuperficieContaminazione, result);
      ValidatorEventoInquinante = SetWizardFieldErrorStatus(ValidatorEventoInquinante, CampoTypes.EventoInquinante, result);
      ValidatorUsoEffettivoSuolo = SetWizardFieldErrorStatus(ValidatorUsoEffettivoSuolo, CampoTypes.UsoEffettivoSuolo, result);
      ValidatorAccessibilitaSito = SetWizardFieldErrorStatus(ValidatorAccessibilitaSito, CampoTypes.AccessibilitaSito, result);
      ValidatorPotenzialeRecuperoSito = SetWizardFieldErrorStatus(ValidatorPotenzialeRecuperoSito, CampoTypes.PotenzialeRecuperoSito, result);
    }
    /// <summary>
    /// Auto-property with no change notification. The same assembly or derived classes can lower
    /// it, as Clear does after resetting the fields.
    /// </summary>
    public bool IsDirtyData { get; protected internal set; }
  }
}
