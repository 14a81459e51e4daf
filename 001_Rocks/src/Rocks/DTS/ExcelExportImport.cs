/*
 * Exports and imports site data through Excel workbooks built with EPPlus (OfficeOpenXml), as one
 * part of a partial class that implements IExportImport. Shared setup runs once per process:
 * InitializeStatic, guarded by a semaphore, loads the Italian and US cultures and awaits
 * InitializeColumnInfos. Each instance's Initialize awaits that setup before setting its own flag.
 * DataTypes names the site fields handled, the VBA text is a worksheet macro for multi-select
 * dropdown cells, SetValidationList attaches list validation to a range, and RefreshProgress
 * reports record counts to subscribers.
 */
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Rocks.BL;
using Rocks.DL;
using Rocks.DL.Entities;
using Rocks.DTS.Models;
using System.Data.Common;
using System.Globalization;
using System.Windows;

namespace Rocks.DTS
{
    partial class ExcelExportImport : IExportImport
    {
        /// <summary>
        /// One member per site field, numbered from 0; NUM_TYPES comes last, so its value, 56,
        /// equals the number of field members before it.
        /// </summary>
        private enum DataTypes
        {
            Regione,
            CodiceRegionale,
            Denominazione,
            Bozza,
            Punteggio,
            DataCompilazione,
            Comune,
            CoordinateN,
            coordinateE,
            SistemaRifCoordinate,
            ProprietaSito,
            TipoSoggetto,
            RuoloSoggetto,
            FonteFinanziamento,
            TipologiaAttivitaSemp,
            TipologiaAttivitaComp,
            DataAggiornamentoIdent,
            NoteIdentificativa,
            Mise,
            StatoProcedurale,
            AppartenenzaSIN,
            AppartenenzaSIR,
            SitoOrfano,
            DataAggiornamentoAmmin,
            NoteAmministrativa,
            SuperficieContaminazione,
            EventoInquinante,
            UsoEffettivoSuolo,
            AccessibilitaSito,
            PotenzialeRecuperoSito,
            NoteCaratteristicheSito,
            RilascioInquinanti,
            MatriceContaminante,
            AltraMatrice,
            ComplessitaContaminazione,
            ClassiContaminantiTerreni,
            ContaminantiTerreni,
            ClassiContaminantiAcque,
            ContaminantiAcque,
            NoteCaratteristichePotenziale,
            DataAccertamentoMatriceSuolo,
            DataAccertamentoMatriceAcqua,
            DataAccertamentoMaterialiRiporto,
            SoggiacenzaFalda,
            PresenzaImpermeabili,
            UsoRisorsaIdrica,
            DistanzaPozziSorgenti,
            NoteBersaglioFalda,
            DistanzaMare,
            DistanzaCentroAbitato,
            DistanzaAreeProtette,
            NoteAltriBersagli,
            SitoDissestoIdrogeologico,
            DiffusioneContaminazione,
            CriticitaAggiuntive,
            NoteAltreCriticita,
            NUM_TYPES
        }

        /// <summary>
        /// Set by InitializeStatic; both are null until that call has completed.
        /// </summary>
        private static CultureInfo _CultureItalian;
        private static CultureInfo _CultureAmerican;

        private static bool IsInitializedStatic = false;
        private bool IsInitialized = false;

        /// <summary>
        /// In this verbatim string each doubled quote becomes one quote in the VBA, so
        /// DelimiterType is a single pipe. When a validated cell in a listed column changes, the
        /// macro reads the new value and calls Undo to recover the old one. It then appends the new
        /// value after a pipe unless the value is already present: old "A" and new "B" give "A|B",
        /// while old "A|B" and new "B" keep "A|B".
        /// </summary>
        private const string VBA_MultiSelectValidation = @"
Option Explicit

Private Sub ListBox1_Click()

End Sub

Private Sub Worksheet_Change(ByVal Destination As Range)
Dim rngDropdown As Range
Dim oldValue As String
Dim newValue As String 
Dim DelimiterType As String
DelimiterType = ""|""
 
' Esegui lo script solo per le colonne multiselect
Dim columnIndexes(||) As String
§§
If Not IsInArray(CStr(Destination.Column), columnIndexes) Then Exit Sub
 
On Error Resume Next
Set rngDropdown = Cells.SpecialCells(xlCellTypeAllValidation)
On Error GoTo exitError
 
If rngDropdown Is Nothing Then GoTo exitError
 
If Intersect(Destination, rngDropdown) Is Nothing Then
   'do nothing
Else
  Application.EnableEvents = False
  newValue = Destination.Value
  Application.Undo
  oldValue = Destination.Value
  Destination.Value = newValue
    If oldValue <> """" Then
    If newValue <> """" Then
        If oldValue = newValue Or _
            InStr(1, oldValue, DelimiterType & newValue) Or _
            InStr(1, oldValue, newValue & Replace(DelimiterType, "" "", """")) Then
            Destination.Value = oldValue
                Else
            Destination.Value = oldValue & DelimiterType & newValue
        End If
    End If
    End If
End If
 
exitError:
  Application.EnableEvents = True
End Sub
 
Private Sub Worksheet_SelectionChange(ByVal Target As Range)
 
End Sub

Private Function IsInArray(ByVal value As String, intArray As Variant) As Boolean
    IsInArray = (InStr(1, ""|"" & Join(intArray, ""|"") & ""|"", ""|"" & value & ""|"") > 0)
End Function

        ";


        #region Statics
        private static List<ColumnInfo> ColumnInfos { get; set; }

        private static readonly SemaphoreSlim _InitializeStaticLock = new SemaphoreSlim(1, 1);

        private static async Task InitializeStatic()
        {
            // Callers pass one at a time, and a later caller sees IsInitializedStatic true and
            // skips the work. If InitializeColumnInfos throws, the flag stays false, finally still
            // releases the lock, and the next call retries.
            await _InitializeStaticLock.WaitAsync();
            try
            {
                if (IsInitializedStatic == false)
                {
                    // Inizializza liste statiche

                    _CultureItalian = CultureInfo.GetCultureInfo("it-IT");
                    _CultureAmerican = CultureInfo.GetCultureInfo("en-US");

                    await InitializeColumnInfos();

                    IsInitializedStatic = true;
                }
            }
            finally
            {
                _InitializeStaticLock.Release();
            }
        }

        private async Task Initialize()
        {
            // The static setup is awaited on every call; the instance flag only records that this
            // object has been through it once.
            await InitializeStatic();

            if (IsInitialized == false)
            {
                IsInitialized = true;
            }
        }

        private static string[] ExcelColumns;

        private void SetValidationList(ExcelWorksheet ws, string address, string validationName)
        {
            // Validazione a elenco sull'intervallo: i valori ammessi sono quelli del nome definito nel foglio Liste
            var validation = ws.DataValidations.AddListValidation(address);
            // The formula is the list's name itself, and ShowErrorMessage makes Excel reject typed
            // values that are not in the list.
            validation.Formula.ExcelFormula = validationName;
            validation.ShowErrorMessage = true;
        }
        #endregion

        #region Public Event
        public event ExportImportHandler RefreshProgress;
        private void OnRefreshProgress(int currentRecord, int numRecords)
        {
            // Raised only when there are subscribers; the arguments carry the current record
            // first, then the total.
            if (RefreshProgress != null)
                RefreshProgress(this, new ExportImportEventArgs(currentRecord, numRecords));
        }
        #endregion
    }
}
