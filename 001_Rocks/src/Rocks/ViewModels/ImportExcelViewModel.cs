/*
 * Runs a four-page wizard that imports sites from an Excel workbook into the database for the
 * working session's region. Page 1 chooses between appending and replacing, page 2 loads and
 * validates the file, page 3 counts conflicts with the database, and page 4 runs the import. Each
 * navigation command changes CurrentWizardPage, and ProcessCurrentWizardPage then recomputes the
 * button flags. Next also starts that page's setup task without awaiting it. ElencoSiti and
 * ImportResultDataItems carry the loaded rows from page 2 to pages 3 and 4, and ResetPanel puts
 * the wizard back on page 1 with that state cleared.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using Ookii.Dialogs.Wpf;
using Rocks.BL;
using Rocks.DTS;
using Rocks.Utils;
using Rocks.Entities;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Input;

namespace Rocks.ViewModels;

public class ImportExcelViewModel : BaseRocksViewModel
{
  /// <summary>
  /// Holds 0 until ResetPanel sets page 1; navigation keeps it between 1 and 4.
  /// </summary>
  private int _CurrentWizardPage = 0;
  
  private bool _AllowBack = false;
  private bool _ShowBack = false;

  private bool _AllowNext = false;
  private bool _ShowNext = false;

  private bool _AllowFinish = false;
  private bool _ShowFinish = false;

  /// <summary>
  /// Each read of a command property builds a new DelegateCommand.
  /// </summary>
  public ICommand WizardNextCommand => new DelegateCommand(WizardNext);

  public ICommand WizardBackCommand => new DelegateCommand(WizardBack);

  public ICommand WizardCloseCommand => new DelegateCommand(WizardClose);

  public ICommand WizardFinishCommand => new DelegateCommand(WizardFinish);

  public ICommand SelectExcelCommand => new DelegateCommand(SelectExcel);

  public ICommand LoadSelectedExcelCommand => new DelegateCommand(LoadSelectedExcel);

  private void WizardNext()
  {
    // Button flags are recomputed before the page setup starts. Setup runs without being awaited,
    // so its assignments can land after this method returns, for example page 2 turning AllowNext
    // back off.
    if (CurrentWizardPage < 4)
    {
      CurrentWizardPage += 1;
      ProcessCurrentWizardPage();

      // Page 1 has no case here because only ResetPanel enters it with setup.
      switch (CurrentWizardPage)
      {
        case 2:
          TaskUtilities.FireAndForgetSafeAsync(SetWizardPage2(), this);
          break;

        case 3:
          TaskUtilities.FireAndForgetSafeAsync(SetWizardPage3(), this);
          break;

        case 4:
          TaskUtilities.FireAndForgetSafeAsync(SetWizardPage4(), this);
          break;
      }
    }
  }

  private void WizardBack()
  {
    // Going back runs no page setup, so the loaded rows and choices stay as they were.
    if (CurrentWizardPage > 1)
    {
      CurrentWizardPage -= 1;
      ProcessCurrentWizardPage();
    }
  }

  private void WizardClose()
  {
    this.OnClosePanel();
  }

  private void WizardFinish()
  {
    // Runs the import without awaiting it; ExecuteImport catches and reports its own failures.
    TaskUtilities.FireAndForgetSafeAsync(this.ExecuteImport(), this);
  }

  public int CurrentWizardPage
  {
    get { return _CurrentWizardPage; }
    set
    {
      SetProperty(ref _CurrentWizardPage, value, nameof(CurrentWizardPage));
    }
  }

  public bool AllowBack
  {
    get { return _AllowBack; }
    set { SetProperty(ref _AllowBack, value, nameof(AllowBack)); }
  }

  public bool ShowBack
  {
    get { return _ShowBack; }
    set { SetProperty(ref _ShowBack, value, nameof(ShowBack)); }
  }

  public bool AllowNext
  {
    get { return _AllowNext; }
    set { SetProperty(ref _AllowNext, value, nameof(AllowNext)); }
  }

  public bool ShowNext
  {
    get { return _ShowNext; }
    set { SetProperty(ref _ShowNext, value, nameof(ShowNext)); }
  }

  public bool AllowFinish
  {
    get { return _AllowFinish; }
    set { SetProperty(ref _AllowFinish, value, nameof(AllowFinish)); }
  }

  public bool ShowFinish
  {
    get { return _ShowFinish; }
    set { SetProperty(ref _ShowFinish, value, nameof(ShowFinish)); }
  }

  private bool _ImportAppendSites = false;
  public bool ImportAppendSites
  {
    get { return _ImportAppendSites; }
    set 
    {
      SetProperty(ref _ImportAppendSites, value, nameof(ImportAppendSites));
      
      // Exclusive or: Next is enabled only when exactly one mode is chosen. Both true or both
      // false gives false.
      this.AllowNext = this.ImportAppendSites ^ this.ImportDeleteExistingSites;
    }
  }

  private bool _ImportDeleteExistingSites = false;
  public bool ImportDeleteExistingSites
  {
    get { return _ImportDeleteExistingSites; }
    set
    {
      SetProperty(ref _ImportDeleteExistingSites, value, nameof(ImportDeleteExistingSites));
      this.AllowNext = this.ImportAppendSites ^ this.ImportDeleteExistingSites;
    }
  }

  private string _SelectedFile;
  public string SelectedFile
  {
    get { return _SelectedFile; }
    set { SetProperty(ref _SelectedFile, value, nameof(SelectedFile)); }
  }

  private bool _ShowSelectedFileMessage = false;
  public bool ShowSelectedFileMessage
  {
    get { return _ShowSelectedFileMessage; }
    set { SetProperty(ref _ShowSelectedFileMessage, value, nameof(ShowSelectedFileMessage)); }
  }

  private bool _ShowSelectedFileErrors = false;
  public bool ShowSelectedFileErrors
  {
    get { return _ShowSelectedFileErrors; }
    set { SetProperty(ref _ShowSelectedFileErrors, value, nameof(ShowSelectedFileErrors)); }
  }

  private bool _ShowSelectedFileOk = false;
  public bool ShowSelectedFileOk
  {
    get { return _ShowSelectedFileOk; }
    set { SetProperty(ref _ShowSelectedFileOk, value, nameof(ShowSelectedFileOk)); }
  }

  private string _SelectedFileMessage;
  public string SelectedFileMessage
  {
    get { return _SelectedFileMessage; }
    set { SetProperty(ref _SelectedFileMessage, value, nameof(SelectedFileMessage)); }
  }

  /// <summary>
  /// Sites from the loaded workbook for the session region. Stays null until a load passes the
  /// region and duplicate-code checks.
  /// </summary>
  private Sito[] ElencoSiti { get; set; }

  /// <summary>
  /// Every row kept after the region filter, with its validation result; ExecuteImport imports only
  /// the rows without errors.
  /// </summary>
  private ImportResultData.ImportResultDataItem[] ImportResultDataItems { get; set; }

  private int _NumSitiDb;
  public int NumSitiDb
  {
    get { return _NumSitiDb; }
    set { SetProperty(ref _NumSitiDb, value, nameof(NumSitiDb)); }
  }

  private bool _IsErrorsInExcelSites;
  public bool IsErrorsInExcelSites
  {
    get { return _IsErrorsInExcelSites; }
    set { SetProperty(ref _IsErrorsInExcelSites, value, nameof(IsErrorsInExcelSites)); }
  }

  private int _NumValidSitesToLoad = 0;
  public int NumValidSitesToLoad
  {
    get { return _NumValidSitesToLoad; }
    set { SetProperty(ref _NumValidSitesToLoad, value, nameof(NumValidSitesToLoad)); }
  }

  /// <summary>
  /// One entry in the error list: a label for the workbook row and all of its error messages.
  /// </summary>
  public class ExcelSiteErrorData : BaseRocksViewModel
  {
    private string _RowCode;
    private string[] _Messages;

    public string RowCode
    {
      get { return _RowCode; }
      set { SetProperty(ref _RowCode, value, nameof(RowCode)); }
    }

    public string[] Messages
    {
      get { return _Messages; }
      set { SetProperty(ref _Messages, value, nameof(Messages)); }
    }
  }

  private ObservableCollection<ExcelSiteErrorData> _ErrorsPerRegionalCode;
  public ObservableCollection<ExcelSiteErrorData> ErrorsPerRegionalCode
  {
    get { return _ErrorsPerRegionalCode; }
    set { SetProperty(ref _ErrorsPerRegionalCode, value, nameof(ErrorsPerRegionalCode)); }
  }

  private ExcelSiteErrorData _SelectedErrorRegionalCode;
  public ExcelSiteErrorData SelectedErrorRegionalCode
  {
    get { return _SelectedErrorRegionalCode; }
    set {
      SetProperty(ref _SelectedErrorRegionalCode, value, nameof(SelectedErrorRegionalCode));
      // Selecting an entry shows its messages; clearing the selection sets them to null.
      this.SelectedErrorMessages = value == null ? null : value.Messages;
    }
  }

  private string[] _SelectedErrorMessages;
  public string[] SelectedErrorMessages
  {
    get { return _SelectedErrorMessages; }
    set { SetProperty(ref _SelectedErrorMessages, value, nameof(SelectedErrorMessages)); }
  }

  private bool _IsProgressVisible = false;
  private bool _ShowAddSitesMode = false;
  private bool _ShowReplaceSitesMode = false;
  /// <summary>
  /// Starts true, so sites already in the database with a matching code are updated unless the user
  /// opts out.
  /// </summary>
  private bool _IsImportOverwrite = true;
  private bool _IsImportNewOnly = false;
  private int _ProgressMaximum = 0;
  private int _ProgressCurrent = 0;

  public bool IsProgressVisible
  {
    get { return _IsProgressVisible; }
    set { SetProperty(ref _IsProgressVisible, value, nameof(IsProgressVisible)); }
  }

  public int ProgressMaximum
  {
    get { return _ProgressMaximum; }
    set { SetProperty(ref _ProgressMaximum, value, nameof(ProgressMaximum)); }
  }

  public int ProgressCurrent
  {
    get { return _ProgressCurrent; }
    set { SetProperty(ref _ProgressCurrent, value, nameof(ProgressCurrent)); }
  }

  /// <summary>
  /// Page 1 shows Next only, pages 2 and 3 show Back and Next, and page 4 shows Back and Finish.
  /// </summary>
  private void ProcessCurrentWizardPage()
  {
    this.ShowBack = (this.CurrentWizardPage > 1);
    this.AllowBack = (this.CurrentWizardPage > 1);

    this.ShowNext = (this.CurrentWizardPage < 4);
    this.AllowNext = (this.CurrentWizardPage < 4);

    this.ShowFinish = (this.CurrentWizardPage == 4);
    this.AllowFinish = (this.CurrentWizardPage == 4);
  }

  /// <summary>
  /// Reports any exception with the same generic message box and ignores its details.
  /// </summary>
  private class ErrorHandler : IErrorHandler
  {
    ImportExcelViewModel _ViewModel;
    public ErrorHandler(ImportExcelViewModel viewModel)
    {
      _ViewModel = viewModel;
    }

    public void HandleError(Exception ex)
    {
      _ViewModel.MessageBoxService.Show("Si è verificato un errore durante l'esecuzione dell'operazione richiesta.", "", MessageBoxButton.OK, MessageBoxImage.Error);
    }

  }

  /// <summary>
  /// Disposes the session's tracked data and loaded rows before returning to page 1. Runs
  /// synchronously apart from the page 1 setup, which is not awaited.
  /// </summary>
  public async Task ResetPanel()
  {
    BL.WorkingSession.Current.ResetDbContext();

    this.ElencoSiti = null;
    this.ImportResultDataItems = null;

    this.CurrentWizardPage = 1;
    this.ProcessCurrentWizardPage();

    TaskUtilities.FireAndForgetSafeAsync(this.SetWizardPage1(), this);
  }

  /// <summary>
  /// Clearing both modes keeps Next disabled until the user picks exactly one.
  /// </summary>
  private async Task SetWizardPage1()
  {
    this.ImportAppendSites = false;
    this.ImportDeleteExistingSites = false;
  }

  /// <summary>
  /// Forces a fresh file selection and load. Setting AllowNext to false overrides the true that
  /// ProcessCurrentWizardPage just set.
  /// </summary>
  private async Task SetWizardPage2()
  {
    this.ElencoSiti = null;
    this.ImportResultDataItems = null;

    this.SelectedFile = null;
    this.SelectedFileMessage = null;
    this.ShowSelectedFileMessage = false;
    this.ShowSelectedFileOk = false;
    this.AllowNext = false;

    this.ShowSelectedFileErrors = false;
    this.ErrorsPerRegionalCode = new ObservableCollection<ExcelSiteErrorData>();
    this.SelectedErrorRegionalCode = null;
    this.SelectedErrorMessages = new string[0];
  }

  public void SelectExcel()
  {
    // The filter lists only .xlsm files.
    var openFile = new VistaOpenFileDialog() { CheckFileExists = true, AddExtension = true, Title = "Caricamento di un elenco di siti", DefaultExt = ".xlsx", Filter = "Files Excel con macro|*.xlsm" };
    // Cancelling or returning a blank name leaves the current selection unchanged. A new file
    // discards the loaded sites and blocks Next until that file is loaded.
    if (openFile.ShowDialog() == true && !String.IsNullOrWhiteSpace(openFile.FileName))
    {
      this.ElencoSiti = null;

      this.AllowNext = false;
      this.ShowSelectedFileOk = false;
      this.ShowSelectedFileMessage = false;

      this.SelectedFile = openFile.FileName;
    }
  }

  private void LoadSelectedExcel()
  {
    TaskUtilities.FireAndForgetSafeAsync(this.LoadSelectedExcelAsync(), this);
  }

  private async Task LoadSelectedExcelAsync()
  {
    // Loading requires a selected path; otherwise a warning is shown and nothing is cleared.
    if (String.IsNullOrWhiteSpace(this.SelectedFile))
    {
      MessageBoxService.Show("Selezionare il file Excel da caricare.", "", MessageBoxButton.OK, MessageBoxImage.Warning);
      return;
    }

    // Clears every earlier result so a failed load cannot leave stale data on screen.
    this.ElencoSiti = null;

    this.AllowNext = false;
    this.ShowSelectedFileOk = false;
    this.ShowSelectedFileMessage = false;

    this.ShowSelectedFileErrors = false;
    this.SelectedFileMessage = null;
    this.ErrorsPerRegionalCode = new ObservableCollection<ExcelSiteErrorData>();
    this.SelectedErrorRegionalCode = null;
    this.SelectedErrorMessages = new string[0];

    // Hides the progress bar until the importer reports records.
    await this.SetProgress(0, 0);

    var importer = new ExcelExportImport();
    importer.RefreshProgress += Importer_RefreshProgress;
    try
    {
      var result = await importer.Import(this.SelectedFile);
      await this.SetProgress(1, 1);

      Sito[] elencoSiti = result.Items.Select(r => r.Sito).ToArray();
      // Keeps only sites whose Regione equals the session region, compared through the session
      // region's Equals.
      elencoSiti = elencoSiti.Where(r => BL.WorkingSession.Current.Regione.Equals(r.Regione)).ToArray();
      // Drops the same rows from result.Items so that the row list and ElencoSiti describe the
      // same sites.
      result.Items.RemoveAll(r => !elencoSiti.Contains(r.Sito));
      // With nothing left, ElencoSiti stays null and Next stays disabled.
      if (elencoSiti.Length == 0)
      {
        await this.SetProgress(0, 0);

        this.ShowSelectedFileMessage = true;
        this.SelectedFileMessage = "L'excel selezionato non contiene nessun sito per la regione di competenza.";
        return;
      }

      // Codes are trimmed before grouping and blank codes are ignored, so "AB1" and " AB1 "
      // collide but two blank codes do not.
      if (elencoSiti
            .Where(r => !String.IsNullOrWhiteSpace(r.CodiceRegionale))
            .GroupBy(r => r.CodiceRegionale.Trim())
            .Any(r => r.Count() > 1))
      {
        await this.SetProgress(0, 0);

        this.ShowSelectedFileMessage = true;
        this.SelectedFileMessage = "Nell'Excel sono presenti più siti con lo stesso codice regionale. Non è possibile utilizzare lo stesso codice regionale per più siti.";
        return;
      }

      // Assigned only after both checks pass, so page 3 never sees rejected data.
      this.ElencoSiti = elencoSiti;

      int conta = 0;
      foreach (var resultItem in result.Items)
      {
        var currentSito = resultItem.Sito;

        // Reports the index before checking, so three rows show 0/3, 1/3 and 2/3, then 3/3 after
        // the loop.
        await this.SetProgress(conta++, result.Items.Count);

        // Only errors are recorded on the row; warnings are not, and blank messages are skipped.
        var wresults = await SitoBL.Current.CheckWarningsOrErrors(currentSito, true);
        if (wresults.IsError)
        {
          foreach (var v in wresults.GetErrors())
          {
            foreach (var msg in v.Messages)
            {
              if (!String.IsNullOrWhiteSpace(msg))
              {
                await resultItem.Validazione.AddErrorInfoOr(v.CampoType, true, msg);
              }
            }
          }
        }

      }

      await this.SetProgress(result.Items.Count, result.Items.Count);

      this.ImportResultDataItems = result.Items.ToArray();

      await this.SetProgress(0, 0);

      // A null Validazione counts as valid. With 10 rows and 3 in error, the list gets 3 entries,
      // NumValidSitesToLoad is 7 and Next is enabled; Next stays off only when every row fails.
      if (result.Items.Any(r => r.Validazione?.IsError ?? false))
      {
        result.Items.Where(r => r.Validazione?.IsError ?? false).ToList().ForEach(r =>
        {
          // The label combines the workbook row number with the regional code. The messages are
          // flattened from all error fields.
          this.ErrorsPerRegionalCode.Add(new ExcelSiteErrorData() { RowCode = $"Riga {r.NumRow} - Codice regionale: {r.Sito.CodiceRegionale}", Messages = r.Validazione.GetErrors().SelectMany(c => c.Messages).ToArray() });
        });
        this.NumValidSitesToLoad = result.Items.Count(r => !(r.Validazione?.IsError ?? false));

        this.ShowSelectedFileErrors = true;

        this.AllowNext = this.NumValidSitesToLoad > 0;
      }
      else
      {
        this.NumValidSitesToLoad = result.Items.Count();

        this.ShowSelectedFileOk = true;
        this.AllowNext = true;
      }
    }
    catch
    {
      // Any failure hides progress and shows a generic error. If the failure comes after the
      // duplicate check, ElencoSiti stays set while Next stays disabled.
      await this.SetProgress(0, 0);

      MessageBoxService.Show("Errore nel caricamento dell'Excel selezionato.", "", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }

  public bool ShowAddSitesMode
  {
    get { return _ShowAddSitesMode; }
    set
    {
      SetProperty(ref _ShowAddSitesMode, value, nameof(ShowAddSitesMode));
    }
  }

  public bool ShowReplaceSitesMode
  {
    get { return _ShowReplaceSitesMode; }
    set
    {
      SetProperty(ref _ShowReplaceSitesMode, value, nameof(ShowReplaceSitesMode));
    }
  }

  public bool IsImportOverwrite
  {
    get { return _IsImportOverwrite; }
    set
    {
      SetProperty(ref _IsImportOverwrite, value, nameof(IsImportOverwrite));
    }
  }

  public bool IsImportNewOnly
  {
    get { return _IsImportNewOnly; }
    set
    {
      SetProperty(ref _IsImportNewOnly, value, nameof(IsImportNewOnly));
    }
  }

  /// <summary>
  /// In append mode, counts Excel codes already used by the region's sites. In replace mode, counts
  /// all of the region's sites. A missing region gives id 0.
  /// </summary>
  private async Task SetWizardPage3()
  {
    var regioneId = BL.WorkingSession.Current.Regione?.Id ?? 0;
    if (this.ImportAppendSites)
    {
      // Codes are compared as stored, without trimming, and blank ones are excluded.
      var codiciRegionaliExcel = this.ElencoSiti.Select(r => r.CodiceRegionale).Distinct().Where(r => !String.IsNullOrWhiteSpace(r)).ToArray();
      var codiciRegionaliDB = await BL.WorkingSession.Current.DbContext.Siti
                                    .Where(r => r.IdRegione == regioneId)
                                    .Select(r => r.CodiceRegionale)
                                    .Distinct()
                                    .Where(r => !String.IsNullOrWhiteSpace(r))
                                    .ToArrayAsync();

      // Excel codes {A,B,C} against database codes {B,C,D} give 2, which shows the add-mode
      // choice.
      this.NumSitiDb = codiciRegionaliExcel.Intersect(codiciRegionaliDB).Count();

      this.ShowAddSitesMode = (this.NumSitiDb > 0);
      this.ShowReplaceSitesMode = false;
      // Entering page 3 in append mode always resets the choice to overwrite; replace mode leaves
      // these flags as they were.
      this.IsImportOverwrite = true;
      this.IsImportNewOnly = false;
    }
    else
    {
      this.NumSitiDb = await BL.WorkingSession.Current.DbContext.Siti
                                  .Where(r => r.IdRegione == regioneId)
                                  .CountAsync();
      this.ShowAddSitesMode = false;
      this.ShowReplaceSitesMode = (this.NumSitiDb > 0);
    }
  }

  private async Task SetWizardPage4()
  {
    // Hides the progress bar before the user presses Finish.
    await SetProgress(0, 0);
  }

  /// <summary>
  /// Bridges the importer's synchronous event to the async progress update without blocking the
  /// importer.
  /// </summary>
  private void Importer_RefreshProgress(object sender, ExportImportEventArgs e)
  {
    TaskUtilities.FireAndForgetSafeAsync(this.Importer_RefreshProgressAsync(sender, e), this);
  }

  private async Task Importer_RefreshProgressAsync(object sender, ExportImportEventArgs e)
  {
    await SetProgress(e.CurrentRecord, e.NumRecords);
  }

  private async Task SetProgress(int currentRecord, int numRecords)
  {
    // Zero records hides the bar, so SetProgress(0, 0) means "hide progress" throughout.
    this.IsProgressVisible = (numRecords > 0);

    this.ProgressCurrent = currentRecord;
    this.ProgressMaximum = numRecords;

    // Yields briefly so the UI can render each update between awaited steps.
    await Task.Delay(1);
  }

  /// <summary>
  /// Raised only after a successful import so listeners can reload their site lists.
  /// </summary>
  public event EventHandler ListChanged;
  protected void OnListChanged()
  {
    this.ListChanged?.Invoke(this, EventArgs.Empty);
  }

  public void Close()
  {
    this.OnClosePanel();
  }

  /// <summary>
  /// Raised by Close and WizardClose, and after a successful import.
  /// </summary>
  public event EventHandler ClosePanel;
  protected void OnClosePanel()
  {
    this.ClosePanel?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>
  /// Replaces or appends the valid rows, saves, and recalculates the regional ranking. Any failure
  /// discards unsaved changes and keeps the panel open.
  /// </summary>
  private async Task ExecuteImport()
  {
    try
    {
      // Starts with a fresh context so entities tracked during loading or page 3 do not mix with
      // the import.
      BL.WorkingSession.Current.ResetDbContext();

      var sites = ImportResultDataItems.Where(r => !(r.Validazione?.IsError ?? false)).ToArray();

      int maxSites = sites.Length;
      int current = 0;

      await this.SetProgress(current, maxSites);
      // Replace mode also walks the region's sites, drafts included, and adds them to the progress
      // maximum. For example, 5 valid rows and 8 stored sites give a maximum of 13.
      if (ImportDeleteExistingSites)
      {
        var sitesDb = await BL.SitoBL.Current.GetSites(BL.WorkingSession.Current.Regione.Id, discardDrafts: false);

        maxSites = maxSites + sitesDb.Count();
        foreach (var siteDb in sitesDb)
        {
          await this.SetProgress(current++, maxSites);

          // Deletes stored sites whose trimmed code is missing from the import; matches survive
          // and are updated below. Null codes on both sides compare equal, so such a stored site
          // is kept.
          if (!sites.Any(r => r.Sito.CodiceRegionale?.Trim() == siteDb.CodiceRegionale?.Trim()))
          {
            await BL.SitoBL.Current.Delete(siteDb.ID, true);
          }
        }
      }

      // Looks up each row by trimmed code within the region. It inserts when no match exists,
      // updates when a match exists and overwrite is on, and otherwise leaves the stored site
      // alone.
      foreach (var site in sites)
      {
        await this.SetProgress(current++, maxSites);

        var siteId = await BL.WorkingSession.Current.DbContext.Siti
                    .Where(s => s.IdRegione == BL.WorkingSession.Current.Regione.Id &&
                                s.CodiceRegionale != null && s.CodiceRegionale.Trim() == site.Sito.CodiceRegionale.Trim())
                    .Select(r => (int?)r.ID)
                    .FirstOrDefaultAsync();
        if (siteId == null)
        {
          await SitoBL.Current.Insert(site.Sito);
        }
        else if (this.IsImportOverwrite)
        {
          // Gives the imported entity the stored ID so Update targets the existing record instead
          // of creating one.
          site.Sito.ID = siteId.Value;
          await SitoBL.Current.Update(site.Sito);
        }

      }
      // The final step uses the valid-row count, so the bar reads full even in replace mode.
      await this.SetProgress(sites.Length, sites.Length);

      // Commits the changes tracked on the session context, then discards it before the ranking is
      // recalculated.
      await BL.WorkingSession.Current.DbContext.SaveChangesAsync();
      BL.WorkingSession.Current.ResetDbContext();

      // Recalculates the ranking after the save so it reflects the imported sites.
      await SitoBL.Current.RecalculateRegionalRanking();

      await this.SetProgress(0, 0);

      // The list refresh and panel close happen only after this message box is dismissed.
      MessageBoxService.Show("Caricamento completato.", "", MessageBoxButton.OK, MessageBoxImage.Information);

      this.OnListChanged();
      this.OnClosePanel();
    }
    catch
    {
      // Resetting the context drops any changes that were tracked but not saved; the panel stays
      // open for another attempt.
      BL.WorkingSession.Current.ResetDbContext();
      await this.SetProgress(0, 0);

      MessageBoxService.Show("Errore nel caricamento dell'Excel selezionato.", "", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }

}
