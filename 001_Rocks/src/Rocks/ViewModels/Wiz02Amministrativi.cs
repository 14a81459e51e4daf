/*
 * Backs the administrative step of a site wizard. It loads the lookup lists for five selection
 * fields plus the active SIN entries, holds the user's choices and tracks whether any of them
 * changed. InitializeWiz02Amministrativi must run before the lists are read, since they stay null
 * until then. The choice setters raise the dirty flag. Clear resets fields and validators and then
 * lowers the flag, and SetErrors maps a save result onto the per-field validators.
 */
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.Entities;
using Rocks.Helpers;
using Rocks.Views;
using Campo = Rocks.BL.Campo;

namespace Rocks.ViewModels
{
  public class Wiz02Amministrativi : BaseWizardViewModel
  {
    /// <summary>
    /// Help page index the base wizard uses for this step.
    /// </summary>
    public override int WizardHelpPage => 2;

    public Wiz02Amministrativi() { }

    /// <summary>
    /// Awaits each lookup in turn and stores it in a static field, then points the instance
    /// properties at those same list objects. A later call overwrites the static fields, while
    /// instances built earlier keep the lists they already reference.
    /// </summary>
    public async Task InitializeWiz02Amministrativi()
    {
      _static_Mises = await Campo.GetFattori(CampoTypes.Mise);
      _static_StatiProcedurali = await Campo.GetFattori(CampoTypes.StatoProcedurale);
      _static_AppartenenzeSin = await Campo.GetFattori(CampoTypes.AppartenenzaSIN);
      _static_AppartenenzeSir = await Campo.GetFattori(CampoTypes.AppartenenzaSIR);
      _static_SitiOrfani = await Campo.GetFattori(CampoTypes.SitoOrfano);

      var elencoSin = await SitoBL.Current.GetSin();

      // Disabled SIN entries are dropped and the rest are sorted by name. The third SinData
      // argument is a display label, so a record with Codice "A1" and Denominazione "Nord" ends up
      // with Denominazione "A1: Nord".
      AppartenenzaSinCodiciSin = elencoSin
        .Where(r => !r.IsDisabled)
        .OrderBy(r => r.Denominazione)
        .Select(r => new SinData(r.ID, r.Codice, $"{r.Codice}: {r.Denominazione}"))
        .ToArray();

      _static_Loaded = true;

      Mises = _static_Mises;
      StatiProcedurali = _static_StatiProcedurali;
      AppartenenzeSin = _static_AppartenenzeSin;
      AppartenenzeSir = _static_AppartenenzeSir;
      SitiOrfani = _static_SitiOrfani;
    }

    public List<Fattore> Mises { get; private set; }
    public List<Fattore> StatiProcedurali { get; private set; }
    public List<Fattore> AppartenenzeSin { get; private set; }
    public List<Fattore> AppartenenzeSir { get; private set; }
    public List<Fattore> SitiOrfani { get; private set; }

    private static bool _static_Loaded = false;
    private static object _static_Object = new();
    /// <summary>
    /// Static copies of the lookups, shared by every instance of this step; the public list
    /// properties reference these same objects after initialization.
    /// </summary>
    private static List<Fattore> _static_Mises;
    private static List<Fattore> _static_StatiProcedurali;
    private static List<Fattore> _static_AppartenenzeSin;
    private static List<Fattore> _static_AppartenenzeSir;
    private static List<Fattore> _static_SitiOrfani;

    private Fattore _Mise;
    /// <summary>
    /// Shared by the choice properties: a value equal by != to the current one is ignored, so
    /// SetProperty is not called and the dirty flag keeps its state.
    /// </summary>
    public Fattore Mise
    {
      get => _Mise;
      set
      {
        if (value != _Mise)
        {
          SetProperty(ref _Mise, value);
          IsDirtyData = true;
        }
      }
    }

    private Fattore _StatoProcedurale;
    public Fattore StatoProcedurale
    {
      get => _StatoProcedurale;
      set
      {
        if (value != _StatoProcedurale)
        {
          SetProperty(ref _StatoProcedurale, value);
          IsDirtyData = true;
        }
      }
    }

    private Fattore _AppartenenzaSin;
    public Fattore AppartenenzaSin
    {
      get => _AppartenenzaSin;
      set
      {
        if (value != _AppartenenzaSin)
        {
          SetProperty(ref _AppartenenzaSin, value);

          // The SIN code picker is shown only when the chosen entry has IsCodiceSin true. A null
          // or other choice hides it and clears any picked code, so a hidden code is never kept.
          // Switching away from an IsCodiceSin entry therefore sets AppartenenzaSinCodiceSin to
          // null, which itself marks the data dirty.
          AppartenenzaSinCodiceSinVisibile = value?.IsCodiceSin == true;
          if (!AppartenenzaSinCodiceSinVisibile)
            AppartenenzaSinCodiceSin = null;

          IsDirtyData = true;
        }
      }
    }

    /// <summary>
    /// Item for the SIN code picker: Id and Codice come from the SIN record, while Denominazione
    /// holds the composed label built during initialization.
    /// </summary>
    public class SinData
    {
      public int Id { get; set; }
      public string Codice { get; set; }
      public string Denominazione { get; set; }
      public SinData(int id, string codice, string denominazione)
      {
        Id = id;
        Codice = codice;
        Denominazione = denominazione;
      }
    }

    private SinData[] _AppartenenzaSinCodiciSin;
    public SinData[] AppartenenzaSinCodiciSin
    {
      get => _AppartenenzaSinCodiciSin;
      // Replacing the option list does not mark the data dirty, unlike the choice setters.
      set => SetProperty(ref _AppartenenzaSinCodiciSin, value);
    }

    private SinData _AppartenenzaSinCodiceSin;
    public SinData AppartenenzaSinCodiceSin
    {
      get => _AppartenenzaSinCodiceSin;
      set
      {
        if (value != _AppartenenzaSinCodiceSin)
        {
          SetProperty(ref _AppartenenzaSinCodiceSin, value);
          IsDirtyData = true;
        }
      }
    }

    private bool _AppartenenzaSinCodiceSinVisibile = false;
    /// <summary>
    /// Set only by the AppartenenzaSin setter; changing it leaves the dirty flag alone.
    /// </summary>
    public bool AppartenenzaSinCodiceSinVisibile
    {
      get => _AppartenenzaSinCodiceSinVisibile;
      set => SetProperty(ref _AppartenenzaSinCodiceSinVisibile, value);
    }

    private Fattore _AppartenenzaSir;
    public Fattore AppartenenzaSir
    {
      get => _AppartenenzaSir;
      set
      {
        if (value != _AppartenenzaSir)
        {
          SetProperty(ref _AppartenenzaSir, value);
          IsDirtyData = true;
        }
      }
    }

    private Fattore _SitoOrfano;
    public Fattore SitoOrfano
    {
      get => _SitoOrfano;
      set
      {
        if (value != _SitoOrfano)
        {
          SetProperty(ref _SitoOrfano, value);
          IsDirtyData = true;
        }
      }
    }

    private DateTime? _DataAggiornamentoSezione;
    public DateTime? DataAggiornamentoSezione
    {
      get => _DataAggiornamentoSezione;
      // This setter has no equality guard, so assigning even the same date marks the data dirty.
      set { SetProperty(ref _DataAggiornamentoSezione, value); IsDirtyData = true; }
    }

    private string _Note;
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

    private FieldValidationData _ValidatorMise;
    public FieldValidationData ValidatorMise
    {
      get => _ValidatorMise;
      set => SetProperty(ref _ValidatorMise, value);
    }
    private FieldValidationData _ValidatorStatoProcedurale;
    public FieldValidationData ValidatorStatoProcedurale
    {
      get => _ValidatorStatoProcedurale;
      set => SetProperty(ref _ValidatorStatoProcedurale, value);
    }
    private FieldValidationData _ValidatorAppartenenzaSin;
    public FieldValidationData ValidatorAppartenenzaSin
    {
      get => _ValidatorAppartenenzaSin;
      set => SetProperty(ref _ValidatorAppartenenzaSin, value);
    }
    private FieldValidationData _ValidatorAppartenenzaSir;
    public FieldValidationData ValidatorAppartenenzaSir
    {
      get => _ValidatorAppartenenzaSir;
      set => SetProperty(ref _ValidatorAppartenenzaSir, value);
    }
    private FieldValidationData _ValidatorSitoOrfano;
    public FieldValidationData ValidatorSitoOrfano
    {
      get => _ValidatorSitoOrfano;
      set => SetProperty(ref _ValidatorSitoOrfano, value);
    }

    /// <summary>
    /// Runs ClearBase first, then nulls every choice and validator. Each choice setter can raise
    /// IsDirtyData, so the flag is lowered only at the end. Nulling AppartenenzaSin already drops a
    /// set SIN code. The explicit reset of AppartenenzaSinCodiceSin covers the case where
    /// AppartenenzaSin was already null and its setter did nothing.
    /// </summary>
    public void Clear()
    {
      ClearBase();

      Mise = null;
      StatoProcedurale = null;
      AppartenenzaSin = null;
      AppartenenzaSir = null;
      SitoOrfano = null;
      DataAggiornamentoSezione = null;
      AppartenenzaSinCodiceSin = null;
      Note = null;

      ValidatorMise = null;
      ValidatorStatoProcedurale = null;
      ValidatorAppartenenzaSin = null;
      ValidatorAppartenenzaSir = null;
      ValidatorSitoOrfano = null;

      IsDirtyData = false;
    }

    /// <summary>
    /// A null result leaves all validators unchanged. Otherwise each validator is replaced by what
    /// SetWizardFieldErrorStatus returns for the current validator, its CampoTypes key and the
    /// result.
    /// </summary>
    public async Task SetErrors(SaveResult result)
    {
      if (result == null) return;

      ValidatorMise = SetWizardFieldErrorStatus(ValidatorMise, CampoTypes.Mise, result);
      ValidatorStatoProcedurale = SetWizardFieldErrorStatus(ValidatorStatoProcedurale, CampoTypes.StatoProcedurale, result);
      ValidatorAppartenenzaSin = SetWizardFieldErrorStatus(ValidatorAppartenenzaSin, CampoTypes.AppartenenzaSIN, result);
      ValidatorAppartenenzaSir = SetWizardFieldErrorStatus(ValidatorAppartenenzaSir, CampoTypes.AppartenenzaSIR, result);
      ValidatorSitoOrfano = SetWizardFieldErrorStatus(ValidatorSitoOrfano, CampoTypes.SitoOrfano, result);
    }

    /// <summary>
    /// Plain auto-property, so changing it sends no change notification. Code in the same assembly
    /// or in derived classes can reset it, as Clear does.
    /// </summary>
    public bool IsDirtyData { get; protected internal set; }
  }
}
