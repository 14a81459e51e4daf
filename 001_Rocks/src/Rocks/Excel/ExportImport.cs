/*
 * Writes sites to Excel workbooks and reads them back through EPPlus, using one static column map
 * for both directions. InitializeStatic fills ColumnInfos once per process under a semaphore: each
 * DataTypes value gets its Siti column letters, its headers and, for coded fields, a lookup list
 * loaded through BL. Export puts those lists on a hidden Liste sheet behind workbook names, then
 * adds drop-down validation, a VBA module for multi-pick columns and one row per site. Import
 * reads Siti back with the same map and the same list matches, and returns one BL.Sito with its
 * errors for each filled row. Every public method reports its steps through RefreshProgress.
 */
using DevExpress.Data.Filtering;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.Entities;
using Rocks.Helpers;
using Rocks.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Rocks.Excel
{
    internal partial class ExportImport
    {
        #region Public EventArgs
        /// <summary>
        /// Progress payload for RefreshProgress: CurrentRecord is the step just reached and
        /// NumRecords the total. Export sends steps 0 to count + 2; Import sends sheet row numbers
        /// against the last filled row.
        /// </summary>
        public class ExportImportEventArgs : EventArgs
        {
            public ExportImportEventArgs(int currentRecord, int numRecords)
            {
                NumRecords = numRecords;
                CurrentRecord = currentRecord;
            }
            public int NumRecords { get; set; }
            public int CurrentRecord { get; set; }
        }
        #endregion

        #region Public Event
        public delegate void ExportImportHandler(object sender, ExportImportEventArgs e);
        public event ExportImportHandler RefreshProgress;
        /// <summary>
        /// Raises RefreshProgress only when a handler is attached; with none the call does nothing.
        /// The handler runs synchronously inside the export or import step that reported it.
        /// </summary>
        private void OnRefreshProgress(int currentRecord, int numRecords)
        {
            if (RefreshProgress != null)
                RefreshProgress(this, new ExportImportEventArgs(currentRecord, numRecords));
        }
        #endregion

        #region Helper Class
        /// <summary>
        /// One logical field of the Siti sheet: the DataTypes it stands for, one or more value
        /// columns in Columns, and an optional ColumnFonteDato column that holds the data source of
        /// that field.
        /// </summary>
        private class ColumnInfo
        {
            /// <summary>
            /// One sheet column. Letter is its place on Siti. ValidationName, ValidationColumn and
            /// ValidationHeader say which workbook name and which Liste column hold its lookup
            /// list. Items is that list, and Import also uses it to turn cell text back into
            /// entities.
            /// </summary>
            public class ColumnDataInfo
            {
                /// <summary>
                /// Plain text column with no list. ValidationName stays null, so Export skips it
                /// when it builds lists and validation. Items stays null, so ImportData finds no
                /// match and leaves ID null.
                /// </summary>
                public ColumnDataInfo(string letter, string header, bool isMultiselect = false)
                {
                    Letter = letter;
                    Header = header;
                    IsMultiselect = isMultiselect;
                }

                /// <summary>
                /// Coded column. Items gets its own copy of the list, so several columns built from
                /// one shared list (fontiDato) do not share a List instance. The items argument
                /// must not be null, because the List copy constructor throws on null.
                /// </summary>
                public ColumnDataInfo(string letter, string header, string validationName, string validationColumn, string validationHeader, List<IEntityIdDescription> items, bool isMultiselect = false) : this(letter, header, false)
                {
                    ValidationName = validationName;
                    ValidationColumn = validationColumn;
                    ValidationHeader = validationHeader;
                    Items = new List<IEntityIdDescription>(items);
                    IsMultiselect = isMultiselect;
                }
                public string Letter { get; set; }
                public string Header { get; set; }
                public string ValidationName { get; set; }
                public string ValidationColumn { get; set; }
                public string ValidationHeader { get; set; }
                public List<IEntityIdDescription> Items { get; private set; }
                public bool IsMultiselect { get; set; }
            }
            public ColumnInfo(DataTypes dataType, ColumnDataInfo column)
            {
                DataType = dataType;
                Columns = new List<ColumnDataInfo>();
                Columns.Add(column);
            }
            /// <summary>
            /// The data-source column is kept apart from Columns and is appended last by
            /// GetAllColumns, so callers can always find it as the last element.
            /// </summary>
            public ColumnInfo(DataTypes dataType, ColumnDataInfo column, ColumnDataInfo columnFonteDato) : this(dataType, column)
            {
                ColumnFonteDato = columnFonteDato;
            }
            public ColumnInfo(DataTypes dataType, List<ColumnDataInfo> columns)
            {
                DataType = dataType;
                Columns = new List<ColumnDataInfo>();
                Columns.AddRange(columns);
            }
            public ColumnInfo(DataTypes dataType, List<ColumnDataInfo> columns, ColumnDataInfo columnFonteDato) : this(dataType, columns)
            {
                ColumnFonteDato = columnFonteDato;
            }
            /// <summary>
            /// The array overloads forward to the list constructors, so array order becomes column
            /// order.
            /// </summary>
            public ColumnInfo(DataTypes dataType, ColumnDataInfo[] columns) : this(dataType, columns != null ? columns.ToList() : null)
            {
            }
            public ColumnInfo(DataTypes dataType, ColumnDataInfo[] columns, ColumnDataInfo columnFonteDato) : this(dataType, columns != null ? columns.ToList() : null, columnFonteDato)
            {
            }
            public DataTypes DataType { get; set; }
            public List<ColumnDataInfo> Columns { get; set; }
            public ColumnDataInfo ColumnFonteDato { get; set; }
            /// <summary>
            /// Returns Columns in order, followed by ColumnFonteDato when it is set. Export maps
            /// its values array onto this order by index, and Import reads the data source as the
            /// last element, so the order must stay fixed. For MatriceContaminante this yields AQ,
            /// then AR.
            /// </summary>
            public List<ColumnDataInfo> GetAllColumns()
            {
                var list = new List<ColumnDataInfo>();
                if (Columns != null)
                    list.AddRange(Columns);
                if (ColumnFonteDato != null)
                    list.Add(ColumnFonteDato);
                return list;
            }
        }

        /// <summary>
        /// Pairs one cell value with its column header and, when the column has a lookup list, with
        /// the matching list entry. Import treats a null ID as "the text matched nothing".
        /// </summary>
        private class ImportData
        {
            public ImportData(object value, string header, List<IEntityIdDescription> items)
            {
                Value = value;
                Header = header;
                IsListItem = (items?.Count ?? 0) > 0;
                // Matching trims the cell text but not the list descriptions, and uses exact,
                // case-sensitive string equality. So ' Foo ' matches an item 'Foo', but 'foo' does
                // not; the first item with an equal description wins.
                Item = items != null ? items.FirstOrDefault(r => r.Descrizione == value?.ToString().Trim()) : null;
                ID = Item?.ID;
                Descrizione = Item?.Descrizione?.ToString().Trim();
            }
            bool IsListItem { get; set; }
            public object Value { get; set; }
            public string Header { get; set; }
            public int? ID { get; set; }
            public string Descrizione { get; set; }
            public IEntityIdDescription Item { get; set; }
            /// <summary>
            /// Returns the raw cell value as text, untrimmed. Import uses it both for its blank
            /// tests and to copy free-text fields, so notes keep their spacing.
            /// </summary>
            public override string ToString()
            {
                return Value?.ToString();
            }
        }

        /// <summary>
        /// Result of Import: one ImportResultDataItem for each row of Siti whose column A holds
        /// text, in sheet order.
        /// </summary>
        public class ImportResultData
        {
            public ImportResultData()
            {
                Items = new List<ImportResultDataItem>();
            }

            public List<ImportResultDataItem> Items { get; private set; }

            /// <summary>
            /// NumRow is the 1-based sheet row the site came from. Sito holds every value that
            /// could be read, and Validazione collects the errors for the values that could not. A
            /// row with errors is still returned, with its bad fields left unset.
            /// </summary>
            public class ImportResultDataItem
            {
                public ImportResultDataItem()
                { }
                public int NumRow { get; set; }
                public BL.Sito Sito { get; set; }
                public WarningErrorData Validazione { get; set; }
            }
        }
        #endregion

        #region Variabili
        /// <summary>
        /// Logical fields in the order Export writes headers. NUM_TYPES is not a field but the
        /// count used as a loop bound, so new fields must go before it. Each value below it needs
        /// exactly one ColumnInfos entry, or Single throws. Column letters come from the order of
        /// ColumnInfos, not from this enum.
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
        /// Used only to parse imported dates; set once by InitializeStatic.
        /// </summary>
        private static CultureInfo _CultureItalian;
        private static CultureInfo _CultureAmerican;

        /// <summary>
        /// Static flag, read and written only under _InitializeStaticLock. It becomes true only
        /// after the column map has loaded, so a failed load is tried again on the next call.
        /// </summary>
        private static bool IsInitializedStatic = false;
        private bool IsInitialized = false;

        /// <summary>
        /// Macro text for the Siti sheet module. Export replaces '||' with the number of
        /// multiselect columns, which becomes the upper bound of columnIndexes, and '§§' with one
        /// assignment per column holding its 1-based column number. On a change in a listed column
        /// inside a validated range, the macro undoes the change to read the old text, then appends
        /// the new pick after '|' unless it is already there, so picks build up as 'A|B'. Import
        /// splits on that same '|'. Doubled quotes in the verbatim string reach VBA as single
        /// quotes.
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
        #endregion

        #region Statics
        /// <summary>
        /// Static column map shared by every instance. InitializeColumnInfos builds it, and every
        /// other method finds a field in it with Single on DataType.
        /// </summary>
        private static List<ColumnInfo> ColumnInfos { get; set; }

        /// <summary>
        /// One-slot semaphore, awaited asynchronously, so that concurrent first callers queue up
        /// instead of building the map twice.
        /// </summary>
        private static readonly SemaphoreSlim _InitializeStaticLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Runs its body once per process: the flag is checked inside the lock, so a caller that
        /// waited on the semaphore sees true and skips the load. The lookup lists are therefore a
        /// snapshot taken on the first call. Values added to the database later do not appear while
        /// IsInitializedStatic stays true.
        /// </summary>
        private static async Task InitializeStatic()
        {
            await _InitializeStaticLock.WaitAsync();
            try
            {
                if (IsInitializedStatic == false)
                {
                    // Inizializza liste statiche

                    _CultureItalian = CultureInfo.GetCultureInfo("it-IT");
                    _CultureAmerican = CultureInfo.GetCultureInfo("en-US");

                    // Queries the database through BL for every coded list, so the first call to
                    // any public method waits for all of these queries.
                    await InitializeColumnInfos();

                    IsInitializedStatic = true;
                }
            }
            finally
            {
                // Released in finally, so an exception from a BL query still frees the slot for
                // the next caller.
                _InitializeStaticLock.Release();
            }
        }

        /// <summary>
        /// Every public entry point awaits this first, so the column map and cultures are ready
        /// before any sheet is touched.
        /// </summary>
        private async Task Initialize()
        {
            await InitializeStatic();

            if (IsInitialized == false)
            {
                IsInitialized = true;
            }
        }

        /// <summary>
        /// Column names in sheet order, with index 0 = A. They are built as ten prefixes ('' and
        /// then A to I) times 26 letters: 260 names, A to Z, then AA to AZ, up to IZ. Export turns
        /// a letter back into a 1-based column number with IndexOf + 1: AQ is 26 + 16 = 42, so 43.
        /// </summary>
        private static string[] ExcelColumns;

        /// <summary>
        /// Assigns letters in call order. colIndex gives each value column the next letter on Siti,
        /// and validationColIndex gives each coded column the next letter on Liste; both index the
        /// same name list. With the calls below, Siti uses A to BZ (78 columns) and Liste uses A to
        /// BA. Inserting a call shifts every later letter, so workbooks exported before such a
        /// change no longer line up with what Import reads.
        /// </summary>
        private static async Task InitializeColumnInfos()
        {
            var columns = new List<string>();
            int colIndex, validationColIndex;
            foreach (string l in new[] { "", "A", "B", "C", "D", "E", "F", "G", "H", "I" })
            {
                for (var c = 'A'; c <= 'Z'; c++)
                {
                    columns.Add(l + c);
                }
            }
            ExcelColumns = columns.ToArray();

            colIndex = 0;
            validationColIndex = 0;

            // Loaded once and passed to every '- Fonte dato' column, each of which keeps its own
            // copy. All those columns share the ValidationName 'fontiDato', so Export writes the
            // list only for the first one it meets: Liste column O, from SuperficieContaminazione.
            // Later source columns reuse that name and leave their own Liste columns empty.
            var fontiDato = (await BL.Campo.GetFattori(CampoTypes.FonteDato)).Cast<IEntityIdDescription>().ToList();

            ColumnInfos = new List<ColumnInfo>();
            // Regione reads its list directly from the DbContext rather than through Campo.
            // Arguments are evaluated left to right, so columns[colIndex++] and
            // columns[validationColIndex++] both take index 0 here: column A on Siti and column A
            // on Liste. Import finds filled rows by testing the literal column A, which is this
            // field.
            ColumnInfos.Add(new ColumnInfo(DataTypes.Regione, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Regione", "regioni", columns[validationColIndex++], "Regioni", await BL.WorkingSession.Current.DbContext.Regioni.Cast<IEntityIdDescription>().ToListAsync(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.CodiceRegionale, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Codice Regionale", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.Denominazione, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Denominazione", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.Bozza, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Bozza", false)));
            // Punteggio spans three value columns, E, F and G, which Export fills by position from
            // a three-element array.
            ColumnInfos.Add(new ColumnInfo(DataTypes.Punteggio, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Punteggio", false), new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Punteggio sezione tecnica", false), new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Punteggio sezione amministrativa", false) }.ToList()));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DataCompilazione, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Data compilazione (gg/mm/aaaa)", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.Comune, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Comune 1", false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Cod. Istat 1", false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Comune 2", false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Cod. Istat 2", false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Comune 3", false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Cod. Istat 3", false)
            }.ToList()));
            ColumnInfos.Add(new ColumnInfo(DataTypes.CoordinateN, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Coordinate N", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.coordinateE, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Coordinate E", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.SistemaRifCoordinate, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Sistema rif. coordinate", "sistRifCoord", columns[validationColIndex++], "Sistemi rif. coord.", (await BL.Campo.GetFattori(CampoTypes.SistemaRiferimentoCoordinate)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.ProprietaSito, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Proprietà del sito", "proprietaSito", columns[validationColIndex++], "Proprietà sito", (await BL.Campo.GetFattori(CampoTypes.ProprietaSito)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.TipoSoggetto, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Tipo di soggetto", "tipiSoggetto", columns[validationColIndex++], "Tipi soggetto", (await BL.Campo.GetFattori(CampoTypes.TipoSoggetto)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.RuoloSoggetto, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Ruolo di soggetto", "ruoliSoggetto", columns[validationColIndex++], "Ruoli soggetto", (await BL.Campo.GetFattori(CampoTypes.RuoloSoggetto)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.FonteFinanziamento, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Fonte di finanziamento", "fontiFinanziamento", columns[validationColIndex++], "Fonti finanziamento", (await BL.Campo.GetFattori(CampoTypes.FonteFinanziamento)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.TipologiaAttivitaSemp, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Tipologia attività semplificata", "tipolAttivitaSemp", columns[validationColIndex++], "Tipologie attività semplificate", (await BL.Campo.GetFattori(CampoTypes.TipologieAttivitaSemplificate)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.TipologiaAttivitaComp, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Tipologia attività completa", "tipolAttivitaComp", columns[validationColIndex++], "Tipologie attività complete", (await BL.Campo.GetFattori(CampoTypes.TipologieAttivitaComplete)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DataAggiornamentoIdent, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Data aggiornamento sezione identificativa (gg/mm/aaaa)", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteIdentificativa, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione identificativa", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.Mise, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Mise", "mise", columns[validationColIndex++], "Mise", (await BL.Campo.GetFattori(CampoTypes.Mise)).Cast<IEntityIdDescription>().ToList(), false) }.ToList()));
            ColumnInfos.Add(new ColumnInfo(DataTypes.StatoProcedurale, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Stato procedurale", "statiProcedurali", columns[validationColIndex++], "Stati procedurali", (await BL.Campo.GetFattori(CampoTypes.StatoProcedurale)).Cast<IEntityIdDescription>().ToList(), false) }.ToList()));
            // The second SIN column has no list, so it holds free text and never causes a lookup
            // error.
            ColumnInfos.Add(new ColumnInfo(DataTypes.AppartenenzaSIN, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Appartenenza SIN", "appartenenzeSin", columns[validationColIndex++], "Appartenenze SIN", (await BL.Campo.GetFattori(CampoTypes.AppartenenzaSIN)).Cast<IEntityIdDescription>().ToList(), false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Appartenenza SIN - Codice Sin", false) }.ToList()));
            ColumnInfos.Add(new ColumnInfo(DataTypes.AppartenenzaSIR, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Appartenenza SIR", "appartenenzeSiR", columns[validationColIndex++], "Appartenenze SIR", (await BL.Campo.GetFattori(CampoTypes.AppartenenzaSIR)).Cast<IEntityIdDescription>().ToList(), false) }.ToList()));
            ColumnInfos.Add(new ColumnInfo(DataTypes.SitoOrfano, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Sito orfano", "sitiOrfani", columns[validationColIndex++], "Siti orfani", (await BL.Campo.GetFattori(CampoTypes.SitoOrfano)).Cast<IEntityIdDescription>().ToList(), false) }.ToList()));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DataAggiornamentoAmmin, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Data aggiornamento sezione amministrativa (gg/mm/aaaa)", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteAmministrativa, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione amministrativa", false)));
            // The value column and the data-source column are both passed in the Columns array
            // here, not as ColumnFonteDato. GetAllColumns still yields them in the same order, so
            // Export and Import treat index 1 as the source.
            ColumnInfos.Add(new ColumnInfo(DataTypes.SuperficieContaminazione, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Superficie contaminazione", "superficiContaminazione", columns[validationColIndex++], "Superfici Contaminazione", (await BL.Campo.GetFattori(CampoTypes.SuperficieContaminazione)).Cast<IEntityIdDescription>().ToList(), false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Superficie contaminazione - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false) }));
            ColumnInfos.Add(new ColumnInfo(DataTypes.EventoInquinante, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Evento inquinante", "eventiInquinanti", columns[validationColIndex++], "Eventi inquinanti", (await BL.Campo.GetFattori(CampoTypes.EventoInquinante)).Cast<IEntityIdDescription>().ToList(), false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Evento inquinante - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false) }));
            ColumnInfos.Add(new ColumnInfo(DataTypes.UsoEffettivoSuolo, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Uso effettivo suolo", "usiEffettiviSuolo", columns[validationColIndex++], "Usi effettivi suolo", (await BL.Campo.GetFattori(CampoTypes.UsoEffettivoSuolo)).Cast<IEntityIdDescription>().ToList(), false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Uso effettivo suolo - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false) }));
            ColumnInfos.Add(new ColumnInfo(DataTypes.AccessibilitaSito, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Accessibilità sito", "accessibilitaSito", columns[validationColIndex++], "Accessibilità sito", (await BL.Campo.GetFattori(CampoTypes.AccessibilitaSito)).Cast<IEntityIdDescription>().ToList(), false),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Accessibilità sito - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false) }));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteCaratteristicheSito, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione caratteristiche sito", false)));
            // Here the source goes into ColumnFonteDato and the value column is multiselect, so
            // its cell may hold several picks joined by '|'. Arguments run left to right, so the
            // value column takes AQ before the source column takes AR.
            ColumnInfos.Add(new ColumnInfo(DataTypes.MatriceContaminante, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Matrice contaminante", "matriciContaminante", columns[validationColIndex++], "Matrici contaminante", (await BL.Campo.GetFattori(CampoTypes.MatriceContaminante)).Cast<IEntityIdDescription>().ToList(), true)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Matrice contaminante - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.AltraMatrice, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Altra matrice", "altreMatrici", columns[validationColIndex++], "Altre matrici", (await BL.Campo.GetFattori(CampoTypes.AltraMatrice)).Cast<IEntityIdDescription>().ToList(), true)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Altra matrice - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.RilascioInquinanti, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Rilascio inquinanti", "rilasciInquinanti", columns[validationColIndex++], "Rilascio inquinanti", (await BL.Campo.GetFattori(CampoTypes.RilascioInquinanti)).Cast<IEntityIdDescription>().ToList(), true)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Rilascio inquinanti - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.ComplessitaContaminazione, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Complessita Contaminazione", "complessitaContaminazione", columns[validationColIndex++], "Complessita Contaminazione", (await BL.Campo.GetFattori(CampoTypes.ComplessitaContaminazione)).Cast<IEntityIdDescription>().ToList(), false) }.ToList(),
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Complessita Contaminazione - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));

            // Contaminant fields are multiselect and have no source column, so Import walks every
            // element of their split result. Both class fields load the same classes, but they
            // register under different validation names, so each gets its own Liste column.
            ColumnInfos.Add(new ColumnInfo(DataTypes.ClassiContaminantiTerreni, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Classi contaminanti terreni", "ClassiContaminTerr", columns[validationColIndex++], "Classi contaminanti terreni", (await BL.Contaminante.GetClassiContaminante()).Cast<IEntityIdDescription>().ToList(), true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.ContaminantiTerreni, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Contaminanti terreni", "ContaminTerr", columns[validationColIndex++], "Contaminanti terreni", (await BL.Contaminante.GetContaminantiByClasse(null, true)).Cast<IEntityIdDescription>().ToList(), true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.ClassiContaminantiAcque, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Classi contaminanti acque", "ClassiContaminAcque", columns[validationColIndex++], "Classi contaminanti acque", (await BL.Contaminante.GetClassiContaminante()).Cast<IEntityIdDescription>().ToList(), true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.ContaminantiAcque, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Contaminanti acque", "ContaminAcque", columns[validationColIndex++], "Contaminanti acque", (await BL.Contaminante.GetContaminantiByClasse(null, isAcque: true)).Cast<IEntityIdDescription>().ToList(), true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteCaratteristichePotenziale, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione caratteristiche potenziale", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.SoggiacenzaFalda, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Soggiacenza falda", "soggiacenzaFalda", columns[validationColIndex++], "Soggiacenze falda", (await BL.Campo.GetFattori(CampoTypes.SoggiacenzaFalda)).Cast<IEntityIdDescription>().ToList(), false)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Soggiacenza falda - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.PresenzaImpermeabili, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Presenza impermeabili", "presenzaIpermeabili", columns[validationColIndex++], "Presenze impermeabili", (await BL.Campo.GetFattori(CampoTypes.PresenzaImpermeabili)).Cast<IEntityIdDescription>().ToList(), false)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Presenza impermeabili - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.UsoRisorsaIdrica, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Uso risorsa idrica", "usoRisorsaIrica", columns[validationColIndex++], "Usi risorsa idrica", (await BL.Campo.GetFattori(CampoTypes.UsoRisorsaIdrica)).Cast<IEntityIdDescription>().ToList(), false)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Uso risorsa idrica - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DistanzaPozziSorgenti, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza pozzi sorgenti", "distanzaPozziSorgenti", columns[validationColIndex++], "Distanze pozzi sorgenti", (await BL.Campo.GetFattori(CampoTypes.DistanzaPozziSorgenti)).Cast<IEntityIdDescription>().ToList(), false)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza pozzi sorgenti - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteBersaglioFalda, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione bersaglio falda", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DistanzaMare, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza mare", "distanzeMare", columns[validationColIndex++], "Distanze mare", (await BL.Campo.GetFattori(CampoTypes.DistanzaMare)).Cast<IEntityIdDescription>().ToList(), false)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza mare - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            // This is the one distance field that is multiselect; the site keeps a list of values
            // for it, unlike the other distances.
            ColumnInfos.Add(new ColumnInfo(DataTypes.DistanzaCentroAbitato, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza centro abitato", "distanzeCentroAbitato", columns[validationColIndex++], "Distanze centro abitato", (await BL.Campo.GetFattori(CampoTypes.DistanzaCentroAbitato)).Cast<IEntityIdDescription>().ToList(), true)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza centro abitato - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DistanzaAreeProtette, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza aree protette", "distanzaAreeProtette", columns[validationColIndex++], "Distanze aree protette", (await BL.Campo.GetFattori(CampoTypes.DistanzaAreeProtette)).Cast<IEntityIdDescription>().ToList(), false)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza aree protette - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteAltriBersagli, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione altri bersagli", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.SitoDissestoIdrogeologico, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Sito dissesto idrogeologico", "sitoDissestoIdrogeologico", columns[validationColIndex++], "Sito Dissesto Idrogeologico", (await BL.Campo.GetFattori(CampoTypes.SitoDissestoIdrogeologico)).Cast<IEntityIdDescription>().ToList(), false)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Sito dissesto idrogeologico - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DiffusioneContaminazione, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Diffusione contaminazione", "diffusioneContaminazione", columns[validationColIndex++], "Diffusione contaminazione", (await BL.Campo.GetFattori(CampoTypes.DiffusioneContaminazione)).Cast<IEntityIdDescription>().ToList(), false)
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Diffusione contaminazione - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.CriticitaAggiuntive, new[] {
                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Criticità aggiuntiva", "criticitaAggiuntive", columns[validationColIndex++], "Criticità aggiuntive", (await BL.Campo.GetFattori(CampoTypes.CriticitaAggiuntive)).Cast<IEntityIdDescription>().ToList(), true),
            }, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Criticità aggiuntiva - Fonte dato", "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false)));
            // Uses the two-argument constructor: a plain text column, with isMultiselect left at
            // false, placed in the last letter, BZ.
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteAltreCriticita, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione altre criticità")));
        }
        #endregion

        #region ExportImport
        /// <summary>
        /// Writes the sites to fileName in stages: lookup lists and workbook names on a hidden
        /// Liste sheet, drop-down validation on Siti rows 2 to 100, the VBA multiselect module, the
        /// header row, and then one row per site. Progress runs from 0 to count + 2: step 0 at the
        /// start, 1 after setup, 2 + i before site i, and count + 2 before saving. With 3 sites it
        /// reports 0 through 5 of 5. A null sites still produces a workbook with headers and lists.
        /// </summary>
        public async Task Export(string fileName, IEnumerable<BL.Sito> sites)
        {
            await Initialize();

            OnRefreshProgress(0, (sites != null ? sites.Count() : 0) + 2);
            // Awaiting a short delay returns control to the caller before the heavy work starts,
            // so a UI thread awaiting this method can process messages and show the progress just
            // reported.
            await Task.Delay(1);

            // A new package has no sheets, so this adds Siti as sheet 0. The index-based lookups
            // below rely on Siti being sheet 0 and Liste sheet 1.
            using var pc = new ExcelPackage();
            ExcelWorksheet ws = null;
            if (pc.Workbook.Worksheets.Count == 0)
                pc.Workbook.Worksheets.Add("Siti");
            ws = pc.Workbook.Worksheets[0];

            // Searches only the Columns entries, never ColumnFonteDato. Nine columns are
            // multiselect at present: AQ, AS, AU, AY, AZ, BA, BB, BO and BX.
            var columnsConValidazioneMultiselect = ColumnInfos.SelectMany(w => w.Columns).Where(r => r.IsMultiselect).ToArray();

            var MultiSelectValidation = VBA_MultiSelectValidation;
            // With nine columns this gives 'Dim columnIndexes(9) As String'. VBA arrays start at 0
            // by default, so there are ten slots and the last one stays empty. IsInArray still
            // works, because an empty slot never equals a column number.
            MultiSelectValidation = MultiSelectValidation.Replace("||", "" + columnsConValidazioneMultiselect.Length);
            var columnIndexValidation = new List<string>();
            for (int i = 0; i < columnsConValidazioneMultiselect.Length; i++)
            {
                // Turns the letter back into a 1-based column number, the form that
                // Destination.Column has in the macro. AQ produces the line columnIndexes(0) =
                // "43". A letter missing from ExcelColumns is skipped, and its slot stays empty.
                var index = Array.IndexOf(ExcelColumns, columnsConValidazioneMultiselect[i].Letter);
                if (index >= 0)
                    columnIndexValidation.Add("columnIndexes(" + i + ")" + " = \"" + (index + 1) + "\"" + "\r\n");
            }
            // Each assignment line ends in CRLF, so VBA reads them as separate statements in the
            // §§ slot.
            MultiSelectValidation = MultiSelectValidation.Replace("§§", string.Join("", columnIndexValidation.ToArray()));

            // CreateVBAProject gives the workbook a macro project. The code goes into the module
            // whose name equals the Siti sheet name, and Single throws if there is none or more
            // than one.
            pc.Workbook.CreateVBAProject();
            pc.Workbook.VbaProject.Modules
                .Single(r => r.Name == ws.Name).Code =
                MultiSelectValidation;


            // Rows 2 to 100 get validation as one range per column up front. Rows written past 100
            // get it cell by cell through ExportAddExtraValidation.
            int minRowsWithValidation = 100;

            // Liste holds the lookup lists that the workbook names point at. It is hidden, and it
            // stays at index 1 because it is added right after Siti.
            pc.Workbook.Worksheets.Add("Liste");
            var validationWorkSheet = pc.Workbook.Worksheets[1];
            validationWorkSheet.Hidden = eWorkSheetHidden.Hidden;
            // Names already written to Liste. Columns that share a ValidationName, such as every
            // fontiDato column, reuse one list and one workbook name instead of registering it
            // again.
            var validationsRegistered = new List<string>();

            int row;

            // Gestione query per recuperare items delle tabelle esterne
            foreach (DataTypes dataType in new[] {
                DataTypes.Regione,
                DataTypes.SistemaRifCoordinate,
                DataTypes.ProprietaSito,
                DataTypes.TipoSoggetto,
                DataTypes.RuoloSoggetto,
                DataTypes.FonteFinanziamento,
                DataTypes.TipologiaAttivitaSemp,
                DataTypes.TipologiaAttivitaComp,
                DataTypes.Mise,
                DataTypes.StatoProcedurale,
                DataTypes.AppartenenzaSIN,
                DataTypes.AppartenenzaSIR,
                DataTypes.SitoOrfano,
                DataTypes.SuperficieContaminazione,
                DataTypes.EventoInquinante,
                DataTypes.UsoEffettivoSuolo,
                DataTypes.AccessibilitaSito,
                DataTypes.RilascioInquinanti,
                DataTypes.MatriceContaminante,
                DataTypes.AltraMatrice,
                DataTypes.ComplessitaContaminazione,
                DataTypes.ClassiContaminantiTerreni,
                DataTypes.ContaminantiTerreni,
                DataTypes.ClassiContaminantiAcque,
                DataTypes.ContaminantiAcque,
                DataTypes.SoggiacenzaFalda,
                DataTypes.PresenzaImpermeabili,
                DataTypes.UsoRisorsaIdrica,
                DataTypes.DistanzaPozziSorgenti,
                DataTypes.DistanzaMare,
                DataTypes.DistanzaCentroAbitato,
                DataTypes.DistanzaAreeProtette,
                DataTypes.SitoDissestoIdrogeologico,
                DataTypes.DiffusioneContaminazione,
                DataTypes.CriticitaAggiuntive
            })
            {
                // Each field in the array above must exist in ColumnInfos. For each of its columns
                // with a ValidationName, the list is written at most once, and validation is then
                // applied to rows 2 to 100 of that column, even when the list was written for an
                // earlier column.
                foreach (ColumnInfo.ColumnDataInfo column in ColumnInfos.Single(r => r.DataType == dataType).GetAllColumns())
                {
                    // Columns without a list are skipped; the null-conditional also covers a null
                    // entry.
                    if (string.IsNullOrWhiteSpace(column?.ValidationName))
                        continue;
                    if (!validationsRegistered.Contains(column.ValidationName))
                    {
                        // Row 1 of the Liste column holds ValidationHeader and the items start at
                        // row 2. With 4 items in column X, rows 2 to 5 are filled and the name
                        // covers X2:X5.
                        row = 1;
                        validationWorkSheet.Cells[column.ValidationColumn + row].Value = column.ValidationHeader;
                        foreach (var item in column.Items)
                        {
                            row++;
                            validationWorkSheet.Cells[column.ValidationColumn + row].Value = item.Descrizione;
                        }
                        pc.Workbook.Names.Add(column.ValidationName, validationWorkSheet.Cells[column.ValidationColumn + "2:" + column.ValidationColumn + row]); // Aggiunge l'area con i range della validazione
                        validationsRegistered.Add(column.ValidationName);
                    }

                    SetValidationList(ws, column.Letter + "2:" + column.Letter + minRowsWithValidation, column.ValidationName); // Aggiunge la validazione ai campi

                }
            }


            // Back to the header row on Siti; from here on, row is the sheet row counter for site
            // rows.
            row = 1;
            OnRefreshProgress(1, (sites != null ? sites.Count() : 0) + 2);

            await Task.Delay(5);

            // Walks DataTypes by value, not ColumnInfos by position. Each header lands at its own
            // letter, so the writing order does not change the layout: RilascioInquinanti comes
            // before MatriceContaminante in the enum but still lands at AU, after it.
            for (var numCol = 0; numCol < (int)DataTypes.NUM_TYPES; numCol++)
            {
                foreach (ColumnInfo.ColumnDataInfo column in ColumnInfos.Single(r => r.DataType == (DataTypes)numCol).GetAllColumns())
                {
                    if (string.IsNullOrWhiteSpace(column?.Header))
                        continue;
                    ws.Cells[column.Letter + row].Value = column.Header;
                    // Every field column gets width 11, and the header row then wraps long headers
                    // within that width.
                    ws.Cells[column.Letter + row].EntireColumn.Width = 11;
                }
            }

            ws.Cells[row + ":" + row].Style.WrapText = true;


            // Scratch list reused for each list-valued field; the Clear before each use keeps
            // values of the previous field or site out of the next cell.
            var multiValues = new List<object>();
            if (sites != null)
            {
                int numRecords = 0;
                foreach (var site in sites)
                {
                    // Reported before the site is written, so step 2 + i means site i is in
                    // progress.
                    OnRefreshProgress(2 + numRecords, (sites != null ? sites.Count() : 0) + 2);
                    numRecords++;

                    await Task.Delay(5);

                    // Site rows start at 2, one per site in enumeration order.
                    row++;

                    // Fields with a lookup list pass minRowsWithValidation, so rows past 100 still
                    // get drop-downs; free-text fields leave it out.
                    ExportSetSimpleValue(ws, row, DataTypes.Regione, site.Regione?.Descrizione, minRowsWithValidation);
                    ExportSetSimpleValue(ws, row, DataTypes.CodiceRegionale, site.CodiceRegionale);
                    ExportSetSimpleValue(ws, row, DataTypes.Denominazione, site.Denominazione);
                    // Bozza is written as SI or NO; Import does not read it back, nor the
                    // Punteggio columns.
                    ExportSetSimpleValue(ws, row, DataTypes.Bozza, site.IsDraft ? "SI" : "NO");
                    // Scores stay blank for drafts. The three values fill E, F and G in that
                    // order.
                    ExportSetMultiColumnValues(ws, row, DataTypes.Punteggio, new object[] { site.IsDraft ? null : site.Punteggio,
                                                                                            site.IsDraft ? null : site.PunteggioTecnico,
                                                                                            site.IsDraft ? null : site.PunteggioAmministrativo });
                    // Dates are written as text in the dd/MM/yyyy pattern that Import parses; in a
                    // custom format, '/' stands for the current culture's date separator.
                    ExportSetSimpleValue(ws, row, DataTypes.DataCompilazione, site.DataCompilazione?.ToString("dd/MM/yyyy"));
                    // Six slots for the Comune columns: the name with the province code in
                    // parentheses, then the ISTAT code, for each of the first three
                    // municipalities. Missing ones stay null, and a null code becomes empty text.
                    // Municipalities after the third are not written.
                    multiValues.Clear();
                    multiValues.Add((site.Comuni?.Count ?? 0) > 0 ? site.Comuni[0].Descrizione + " (" + site.Comuni[0].Provincia.codProvincia + ")" : null);
                    multiValues.Add((site.Comuni?.Count ?? 0) > 0 ? site.Comuni[0].codIstat ?? "" : null);
                    multiValues.Add((site.Comuni?.Count ?? 0) > 1 ? site.Comuni[1].Descrizione + " (" + site.Comuni[1].Provincia.codProvincia + ")" : null);
                    multiValues.Add((site.Comuni?.Count ?? 0) > 1 ? site.Comuni[1].codIstat ?? "" : null);
                    multiValues.Add((site.Comuni?.Count ?? 0) > 2 ? site.Comuni[2].Descrizione + " (" + site.Comuni[2].Provincia.codProvincia + ")" : null);
                    multiValues.Add((site.Comuni?.Count ?? 0) > 2 ? site.Comuni[2].codIstat ?? "" : null);
                    ExportSetMultiColumnValues(ws, row, DataTypes.Comune, multiValues.ToArray());
                    ExportSetSimpleValue(ws, row, DataTypes.CoordinateN, site.Coordinate_N);
                    ExportSetSimpleValue(ws, row, DataTypes.coordinateE, site.Coordinate_E);
                    ExportSetSimpleValue(ws, row, DataTypes.SistemaRifCoordinate, site.SistemaDiRiferimentoCoordinate?.Descrizione, minRowsWithValidation);
                    ExportSetSimpleValue(ws, row, DataTypes.ProprietaSito, site.ProprietaSito?.Descrizione, minRowsWithValidation);
                    // Single-column coded fields go through the multi-column writer with a
                    // one-element array. The array must have at least as many entries as
                    // GetAllColumns returns, or the indexing inside fails.
                    ExportSetMultiColumnValues(ws, row, DataTypes.TipoSoggetto, new object[] { site.TipoDiSoggetto?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.RuoloSoggetto, new object[] { site.RuoloDiSoggetto?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.FonteFinanziamento, new object[] { site.FonteFinanziamento?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.TipologiaAttivitaSemp, new object[] { site.TipologiaAttivitaSemplificata?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.TipologiaAttivitaComp, new object[] { site.TipologiaAttivitaCompleta?.Descrizione }, minRowsWithValidation);
                    ExportSetSimpleValue(ws, row, DataTypes.DataAggiornamentoIdent, site.DataAggiornamentoSezioneIdentificativa?.ToString("dd/MM/yyyy"));
                    ExportSetSimpleValue(ws, row, DataTypes.NoteIdentificativa, site.NoteIdentificativa);
                    ExportSetMultiColumnValues(ws, row, DataTypes.Mise, new object[] { site.Mise?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.StatoProcedurale, new object[] { site.StatoProcedurale?.Descrizione }, minRowsWithValidation);
                    // Two values for the two SIN columns: the description and the free-text SIN
                    // code.
                    ExportSetMultiColumnValues(ws, row, DataTypes.AppartenenzaSIN, new object[] { site.AppartenenzaSin?.Descrizione, site.AppartenenzaSinCodiceSin }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.AppartenenzaSIR, new object[] { site.AppartenenzaSir?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.SitoOrfano, new object[] { site.SitoOrfano?.Descrizione }, minRowsWithValidation);
                    ExportSetSimpleValue(ws, row, DataTypes.DataAggiornamentoAmmin, site.DataAggiornamentoSezioneAmministrativa?.ToString("dd/MM/yyyy"));
                    ExportSetSimpleValue(ws, row, DataTypes.NoteAmministrativa, site.NoteAmministrativa);
                    // Value and source pairs: index 0 is the field and index 1 its data source,
                    // matching GetAllColumns order.
                    ExportSetMultiColumnValues(ws, row, DataTypes.SuperficieContaminazione, new object[] { site.SuperficieContaminazione?.Descrizione, site.FonteDatoSuperficieContaminazione?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.EventoInquinante, new object[] { site.EventoInquinante?.Descrizione, site.FonteDatoEventoInquinante?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.UsoEffettivoSuolo, new object[] { site.UsoEffettivoSuolo?.Descrizione, site.FonteDatoUsoEffettivoSuolo?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.AccessibilitaSito, new object[] { site.AccessibilitaSito?.Descrizione, site.FonteDatoAccessibilitaSito?.Descrizione }, minRowsWithValidation);
                    ExportSetSimpleValue(ws, row, DataTypes.NoteCaratteristicheSito, site.NoteCaratteristicheSito);
                    multiValues.Clear();
                    // A list field becomes one cell: descriptions joined with '|', with blanks
                    // dropped. X, an empty description and Y give 'X|Y'. This is the separator the
                    // VBA macro appends with and the one Import splits on.
                    site.RilasciInquinanti?.ForEach(r => multiValues.Add(r.Descrizione));
                    ExportSetMultiColumnValues(ws, row, DataTypes.RilascioInquinanti, new object[] { string.Join("|", multiValues.Where(r => !string.IsNullOrWhiteSpace(r?.ToString())).ToArray()), site.FonteDatoRilascioInquinante?.Descrizione }, minRowsWithValidation);
                    multiValues.Clear();
                    site.MatriciContaminante?.ForEach(r => multiValues.Add(r.Descrizione));
                    ExportSetMultiColumnValues(ws, row, DataTypes.MatriceContaminante, new object[] { string.Join("|", multiValues.Where(r => !string.IsNullOrWhiteSpace(r?.ToString())).ToArray()), site.FonteDatoMatriceContaminante?.Descrizione }, minRowsWithValidation);
                    multiValues.Clear();
                    site.AltreMatrici?.ForEach(r => multiValues.Add(r.Descrizione));
                    ExportSetMultiColumnValues(ws, row, DataTypes.AltraMatrice, new object[] { string.Join("|", multiValues.Where(r => !string.IsNullOrWhiteSpace(r?.ToString())).ToArray()), site.FonteDatoAltraMatrice?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.ComplessitaContaminazione, new object[] { site.ComplessitaContaminazione?.Descrizione, site.FonteDatoComplessitaContaminazione?.Descrizione }, minRowsWithValidation);
                    multiValues.Clear();
                    // Contaminant fields use Nome instead of Descrizione and are written without
                    // minRowsWithValidation, so rows past 100 get no drop-down for them.
                    site.ClassiContaminantiTerreno?.ForEach(r => multiValues.Add(r.Nome));
                    ExportSetSimpleValue(ws, row, DataTypes.ClassiContaminantiTerreni, string.Join("|", multiValues.Where(r => !string.IsNullOrWhiteSpace(r?.ToString())).ToArray()));
                    multiValues.Clear();
                    site.ContaminantiTerreno?.ForEach(r => multiValues.Add(r.Nome));
                    ExportSetSimpleValue(ws, row, DataTypes.ContaminantiTerreni, string.Join("|", multiValues.Where(r => !string.IsNullOrWhiteSpace(r?.ToString())).ToArray()));
                    multiValues.Clear();
                    site.ClassiContaminantiAcqua?.ForEach(r => multiValues.Add(r.Nome));
                    ExportSetSimpleValue(ws, row, DataTypes.ClassiContaminantiAcque, string.Join("|", multiValues.Where(r => !string.IsNullOrWhiteSpace(r?.ToString())).ToArray()));
                    multiValues.Clear();
                    site.ContaminantiAcqua?.ForEach(r => multiValues.Add(r.Nome));
                    ExportSetSimpleValue(ws, row, DataTypes.ContaminantiAcque, string.Join("|", multiValues.Where(r => !string.IsNullOrWhiteSpace(r?.ToString())).ToArray()));
                    ExportSetSimpleValue(ws, row, DataTypes.NoteCaratteristichePotenziale, site.NoteCaratteristichePotenziale);
                    ExportSetMultiColumnValues(ws, row, DataTypes.SoggiacenzaFalda, new object[] { site.SoggiacenzaFalda?.Descrizione, site.FonteDatoSoggiacenzaFalda?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.PresenzaImpermeabili, new object[] { site.PresenzaImpermeabili?.Descrizione, site.FonteDatoPresenzaImpermeabili?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.UsoRisorsaIdrica, new object[] { site.UsoRisorsaIdrica?.Descrizione, site.FonteDatoUsoRisorsaIdrica?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.DistanzaPozziSorgenti, new object[] { site.DistanzaPozziSorgenti?.Descrizione, site.FonteDatoDistanzaPozziSorgenti?.Descrizione }, minRowsWithValidation);
                    ExportSetSimpleValue(ws, row, DataTypes.NoteBersaglioFalda, site.NoteBersaglioFalda);
                    ExportSetMultiColumnValues(ws, row, DataTypes.DistanzaMare, new object[] { site.DistanzaMare?.Descrizione, site.FonteDatoDistanzaMare?.Descrizione }, minRowsWithValidation);
                    multiValues.Clear();
                    site.DistanzaCentroAbitato?.ForEach(r => multiValues.Add(r.Descrizione));
                    ExportSetMultiColumnValues(ws, row, DataTypes.DistanzaCentroAbitato, new object[] { string.Join("|", multiValues.Where(r => !string.IsNullOrWhiteSpace(r?.ToString())).ToArray()), site.FonteDatoDistanzaCentroAbitato?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.DistanzaAreeProtette, new object[] { site.DistanzaAreeProtette?.Descrizione, site.FonteDatoDistanzaAreeProtette?.Descrizione }, minRowsWithValidation);
                    ExportSetSimpleValue(ws, row, DataTypes.NoteAltriBersagli, site.NoteAltriBersagli);
                    ExportSetMultiColumnValues(ws, row, DataTypes.SitoDissestoIdrogeologico, new object[] { site.SitoDissestoIdrogeologico?.Descrizione, site.FonteDatoSitoDissestoIdrogeologico?.Descrizione }, minRowsWithValidation);
                    ExportSetMultiColumnValues(ws, row, DataTypes.DiffusioneContaminazione, new object[] { site.DiffusioneContaminazione?.Descrizione, site.FonteDatoDiffusioneContaminazione?.Descrizione }, minRowsWithValidation);
                    multiValues.Clear();
                    site.CriticitaAggiuntive?.ForEach(r => multiValues.Add(r.Descrizione));
                    // CriticitaAggiuntive follows the same joining pattern: the picks go to BX and
                    // its source to BY.
                    ExportSetMultiColumnValues(ws, row, DataTypes.CriticitaAggiuntive, new object[] { string.Join("|", multiValues.Where(r => !string.IsNullOrWhiteSpace(r?.ToString())).ToArray()), site.FonteDatoCriticitaAggiuntive?.Descrizione }, minRowsWithValidation);
                    ExportSetSimpleValue(ws, row, DataTypes.NoteAltreCriticita, site.NoteAltreCriticita);
                }
            }

            // The final step equals the total. Nothing reaches disk before SaveAs, so an exception
            // earlier in the method leaves no file behind.
            OnRefreshProgress((sites != null ? sites.Count() : 0) + 2, (sites != null ? sites.Count() : 0) + 2);
            pc.SaveAs(new FileInfo(fileName));
        }

        /// <summary>
        /// Writes only the field's first value column; other columns of the field, such as a source
        /// column, are left alone. When a limit is given, rows past it get validation on all of the
        /// field's coded columns.
        /// </summary>
        private void ExportSetSimpleValue(ExcelWorksheet ws, int row, DataTypes dataType, object value, int? minRowsWithValidation = null)
        {
            var ci = ColumnInfos.Single(r => r.DataType == dataType);
            ws.Cells[ci.Columns[0].Letter + row].Value = value;
            ExportAddExtraValidation(ws, row, ci, minRowsWithValidation);
        }

        /// <summary>
        /// Reads the field's first value column as one ImportData, matched against that column's
        /// list. Multiselect text is not split here.
        /// </summary>
        private ImportData ImportGetSimpleValue(ExcelWorksheet ws, int row, DataTypes dataType)
        {
            var ci = ColumnInfos.Single(r => r.DataType == dataType);
            return new ImportData(ws.Cells[ci.Columns[0].Letter + row].Value, ci.Columns[0].Header, ci.Columns[0].Items);
        }

        /// <summary>
        /// Writes values by position into GetAllColumns. values needs at least as many entries as
        /// there are columns; extra entries are ignored.
        /// </summary>
        private void ExportSetMultiColumnValues(ExcelWorksheet ws, int row, DataTypes dataType, object[] values, int? minRowsWithValidation = null)
        {
            var ci = ColumnInfos.Single(r => r.DataType == dataType);
            var columns = ci.GetAllColumns();
            for (var numCol = 0; numCol < columns.Count; numCol++)
            {
                var column = columns[numCol];
                ws.Cells[column.Letter + row].Value = values[numCol];
            }
            ExportAddExtraValidation(ws, row, ci, minRowsWithValidation);
        }

        /// <summary>
        /// Reads every column of the field in GetAllColumns order. A multiselect cell containing
        /// '|' is split into one ImportData per piece, so the result can be longer than the column
        /// count: 'X|Y' in AQ plus a source in AR gives three entries, with the source last. Pieces
        /// are not trimmed here because ImportData trims when matching, and an empty piece, as from
        /// 'X||Y', becomes a blank entry that Import skips.
        /// </summary>
        private ImportData[] ImportGetMultiColumnValues(ExcelWorksheet ws, int row, DataTypes dataType)
        {
            var rows = new List<ImportData>();
            var columns = ColumnInfos.Single(r => r.DataType == dataType).GetAllColumns();
            for (var numCol = 0; numCol < columns.Count; numCol++)
            {
                var column = columns[numCol];
                var val = ws.Cells[column.Letter + row].Value;
                // Only string values are split; a number or a date in the cell passes through as a
                // single entry.
                if (column.IsMultiselect && !string.IsNullOrWhiteSpace(val as string) && (val as string).IndexOf("|") >= 0)
                {
                    foreach (var item in (val as string).Split(new[] { '|' }))
                        rows.Add(new ImportData(item, column.Header, column.Items));
                }
                else
                    rows.Add(new ImportData(val, column.Header, column.Items));
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Does nothing when no limit is given, or for rows 2 to 100, which already carry range
        /// validation. For row 101 of Regione it adds a list check on A101 for the regioni name.
        /// </summary>
        private void ExportAddExtraValidation(ExcelWorksheet ws, int row, ColumnInfo columnInfo, int? minRowsWithValidation)
        {
            if (minRowsWithValidation != null && row > minRowsWithValidation)
            {
                var columns = columnInfo.GetAllColumns();
                for (var numCol = 0; numCol < columns.Count; numCol++)
                {
                    var column = columns[numCol];
                    if (!string.IsNullOrWhiteSpace(column?.ValidationName))
                        SetValidationList(ws, column.Letter + row, column.ValidationName);
                }
            }
        }

        /// <summary>
        /// Reads the Siti sheet of fileName in two passes. The first finds the last filled row; the
        /// second builds a BL.Sito for each filled row from the ColumnInfos map, recording a
        /// validation error for every coded value that matches nothing. The Liste sheet and the
        /// macro play no part in reading. Progress reports row numbers against the last filled row.
        /// </summary>
        public async Task<ImportResultData> Import(string fileName)
        {
            var resultData = new ImportResultData();

            await Initialize();

            OnRefreshProgress(0, 1);
            await Task.Delay(5);

            using var pc = new ExcelPackage(new FileInfo(fileName));
            // The sheet is looked up by name, so sheet order in the file does not matter; First
            // throws if no sheet is named Siti.
            var ws = pc.Workbook.Worksheets.First(w => w.Name == "Siti");

            // Scans column A from row 2 down and stops after five blank cells in a row; maxRow is
            // the last non-blank row seen. With rows 2 and 3 filled and rows 4 to 8 blank, the
            // scan ends after row 8 with maxRow 3. Gaps of up to four blank rows are crossed, and
            // a non-text value in A counts as blank.
            int maxRow = 0;
            var numBlank = 0;
            var row = 1;
            while (numBlank < 5)
            {
                if (string.IsNullOrWhiteSpace(ws.Cells[string.Format("A{0}", ++row)].Value as string))
                    numBlank++;
                else
                {
                    numBlank = 0;
                    maxRow = row;
                }
            }

            // The increment happens inside the progress call, before the body, so rows 2 to maxRow
            // + 1 are visited. That last row is blank according to the scan above and is skipped.
            // Blank rows inside the range are skipped too and add no result item.
            row = 1;
            while (row <= maxRow)
            {
                OnRefreshProgress(++row, maxRow);
                await Task.Delay(5);

                if (!string.IsNullOrWhiteSpace(ws.Cells[string.Format("A{0}", row)].Value as string))
                {
                    var importResultDataItem = new ImportResultData.ImportResultDataItem();
                    // Each row gets its own error collector. Every failed lookup adds an entry
                    // with the field's CampoTypes and the column header in the message, and
                    // reading carries on with the next field.
                    importResultDataItem.Validazione = new WarningErrorData();
                    var site = new BL.Sito();
                    ImportData val;

                    // Regione is matched against the result of GetRegioniAsync, called for each
                    // row. The comparison uses the untrimmed cell text with exact equality, unlike
                    // list columns, which trim.
                    val = ImportGetSimpleValue(ws, row, DataTypes.Regione);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        var item = (await Regione.GetRegioniAsync()).FirstOrDefault(r => r.Descrizione == val.ToString());
                        if (item == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Regione, true, $"Valore '{val.Header}' non valido.");
                        else
                            site.Regione = item;
                    }

                    // Free-text fields are copied as text only when they are non-blank, so an
                    // empty cell leaves the new site's default in place.
                    val = ImportGetSimpleValue(ws, row, DataTypes.CodiceRegionale);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.CodiceRegionale = val.ToString();
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.Denominazione);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.Denominazione = val.ToString();
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.DataCompilazione);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        DateTime dt;
                        // Tries dd/MM/yyyy under it-IT first, then under en-US. A cell holding a
                        // real Excel date has a DateTime value whose text includes the time of
                        // day, so it fails both patterns and is reported as an error.
                        if (DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureItalian, DateTimeStyles.None, out dt) || DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureAmerican, DateTimeStyles.None, out dt))
                            site.DataCompilazione = dt;
                        else
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DataCompilazione, true, $"Valore '{val.Header}' non valido.");
                    }

                    // Only the ISTAT code columns, at indexes 1, 3 and 5, are looked up; the name
                    // columns are ignored. Found municipalities are added in column order, so a
                    // blank first code followed by a valid second code makes that second one
                    // Comuni[0].
                    var vals = ImportGetMultiColumnValues(ws, row, DataTypes.Comune);
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        // A null lookup result adds a Comune error naming the column header, such
                        // as 'Cod. Istat 1'.
                        var item = await Comune.GetComuneByCodiceIstat(vals[1].ToString());
                        if (item == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Comune, true, $"Valore '{vals[1].Header}' non valido."); // Comune 1
                        else
                            site.Comuni.Add(item);
                    }
                    if (!string.IsNullOrWhiteSpace(vals[3]?.ToString()))
                    {
                        var item = await Comune.GetComuneByCodiceIstat(vals[3].ToString());
                        if (item == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Comune, true, $"Valore '{vals[3].Header}' non valido."); // Comune 2
                        else
                            site.Comuni.Add(item);
                    }
                    if (!string.IsNullOrWhiteSpace(vals[5]?.ToString()))
                    {
                        var item = await Comune.GetComuneByCodiceIstat(vals[5].ToString());
                        if (item == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Comune, true, $"Valore '{vals[5].Header}' non valido."); // Comune 3
                        else
                            site.Comuni.Add(item);
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.CoordinateN);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.Coordinate_N = val.ToString();
                    };

                    val = ImportGetSimpleValue(ws, row, DataTypes.coordinateE);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.Coordinate_E = val.ToString();
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.SistemaRifCoordinate);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        // For list-backed columns, a null ID means the trimmed text matched no
                        // description in the list loaded at startup. A match stores the list entry
                        // itself, and the cast requires it to be a Fattore.
                        if (val.ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SistemaRiferimentoCoordinate, true, $"Valore '{val.Header}' non valido.");
                        else
                            site.SistemaDiRiferimentoCoordinate = (Fattore)val.Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.ProprietaSito);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (val.ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ProprietaSito, true, $"Valore '{val.Header}' non valido.");
                        else
                            site.ProprietaSito = (Fattore)val.Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.TipoSoggetto);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (val.ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.TipoSoggetto, true, $"Valore '{val.Header}' non valido.");
                        else
                            site.TipoDiSoggetto = (Fattore)val.Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.RuoloSoggetto);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (val.ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.RuoloSoggetto, true, $"Valore '{val.Header}' non valido.");
                        else
                            site.RuoloDiSoggetto = (Fattore)val.Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.FonteFinanziamento);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (val.ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.FonteFinanziamento, true, $"Valore '{val.Header}' non valido.");
                        else
                            site.FonteFinanziamento = (Fattore)val.Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.TipologiaAttivitaSemp);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (val.ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.TipologieAttivitaSemplificate, true, $"Valore '{val.Header}' non valido.");
                        else
                            site.TipologiaAttivitaSemplificata = (Fattore)val.Item;
                    }
                    val = ImportGetSimpleValue(ws, row, DataTypes.TipologiaAttivitaComp);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (val.ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.TipologieAttivitaComplete, true, $"Valore '{val.Header}' non valido.");
                        else
                            site.TipologiaAttivitaCompleta = (Fattore)val.Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.DataAggiornamentoIdent);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        DateTime dt;
                        if (DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureItalian, DateTimeStyles.None, out dt) || DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureAmerican, DateTimeStyles.None, out dt))
                            site.DataAggiornamentoSezioneIdentificativa = dt;
                        else
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DataAggiornamentoIdent, true, $"Valore '{val.Header}' non valido.");
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.NoteIdentificativa);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.NoteIdentificativa = val.ToString();
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.Mise);
                    // Single-field columns read through the multi-column reader, with index 0 as
                    // the value. Mise is not multiselect, so a '|' in its cell stays part of the
                    // text, and the whole text is matched as one.
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Mise, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.Mise = (Fattore)vals[0].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.StatoProcedurale);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.StatoProcedurale, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.StatoProcedurale = (Fattore)vals[0].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.AppartenenzaSIN);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AppartenenzaSIN, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.AppartenenzaSin = (Fattore)vals[0].Item;
                    }
                    // The SIN code column has no list, so any non-blank text is stored trimmed
                    // without a lookup.
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        site.AppartenenzaSinCodiceSin = vals[1]?.ToString().Trim();
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.AppartenenzaSIR);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AppartenenzaSIR, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.AppartenenzaSir = (Fattore)vals[0].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.SitoOrfano);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SitoOrfano, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.SitoOrfano = (Fattore)vals[0].Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.DataAggiornamentoAmmin);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        DateTime dt;
                        if (DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureItalian, DateTimeStyles.None, out dt) || DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureAmerican, DateTimeStyles.None, out dt))
                            site.DataAggiornamentoSezioneAmministrativa = dt;
                        else
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DataAggiornamentoAmmin, true, $"Valore '{val.Header}' non valido.");
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.NoteAmministrativa);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.NoteAmministrativa = val.ToString();
                    }

                    // Value and source pairs: index 1 is the data-source column, even though it
                    // belongs to Columns here. A bad source is reported under the field's own
                    // CampoTypes.
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.SuperficieContaminazione);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SuperficieContaminazione, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.SuperficieContaminazione = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SuperficieContaminazione, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoSuperficieContaminazione = (Fattore)vals[1].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.EventoInquinante);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.EventoInquinante, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.EventoInquinante = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.EventoInquinante, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoEventoInquinante = (Fattore)vals[1].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.UsoEffettivoSuolo);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.UsoEffettivoSuolo, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.UsoEffettivoSuolo = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.UsoEffettivoSuolo, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoUsoEffettivoSuolo = (Fattore)vals[1].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.AccessibilitaSito);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AccessibilitaSito, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.AccessibilitaSito = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AccessibilitaSito, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoAccessibilitaSito = (Fattore)vals[1].Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.NoteCaratteristicheSito);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.NoteCaratteristicheSito = val.ToString();
                    }

                    // Multiselect field with a separate source: every element except the last is a
                    // pick from the cell split on '|', and the last is the source column. 'X|Y'
                    // with 'S' gives X, Y, S: X and Y go into RilasciInquinanti and S becomes the
                    // source. Each unknown pick adds its own error.
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.RilascioInquinanti);
                    for (var i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (vals[i].ID == null)
                                await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.RilascioInquinanti, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                site.RilasciInquinanti.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        // The same null test as ID == null, written with HasValue.
                        if (!vals.Last().ID.HasValue)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.RilascioInquinanti, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            site.FonteDatoRilascioInquinante = (Fattore)vals.Last().Item;
                    }

                    // Same split pattern as RilascioInquinanti: the picks go into
                    // MatriciContaminante, and the last element is its source.
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.MatriceContaminante);
                    for (var i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (vals[i].ID == null)
                                await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.MatriceContaminante, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                site.MatriciContaminante.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.MatriceContaminante, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            site.FonteDatoMatriceContaminante = (Fattore)vals.Last().Item;
                    }

                    // Same pattern again, for AltreMatrici and its source.
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.AltraMatrice);
                    for (var i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (vals[i].ID == null)
                                await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AltraMatrice, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                site.AltreMatrici.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AltraMatrice, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            site.FonteDatoAltraMatrice = (Fattore)vals.Last().Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.ComplessitaContaminazione);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ComplessitaContaminazione, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.ComplessitaContaminazione = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ComplessitaContaminazione, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoComplessitaContaminazione = (Fattore)vals[1].Item;
                    }

                    // Contaminant fields have no source column, so every element of the split
                    // result is a pick.
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.ClassiContaminantiTerreni);
                    for (var i = 0; i < vals.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (vals[i].ID == null)
                                await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ContaminantiTerreni, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                site.ClassiContaminantiTerreno.Add((ClasseContaminante)vals[i].Item);
                        }
                    }
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.ContaminantiTerreni);
                    for (var i = 0; i < vals.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (vals[i].ID == null)
                                await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ContaminantiTerreni, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                site.ContaminantiTerreno.Add((Contaminante)vals[i].Item);
                        }
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.ClassiContaminantiAcque);
                    for (var i = 0; i < vals.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (vals[i].ID == null)
                                await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ContaminantiAcque, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                site.ClassiContaminantiAcqua.Add((ClasseContaminante)vals[i].Item);
                        }
                    }
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.ContaminantiAcque);
                    for (var i = 0; i < vals.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (vals[i].ID == null)
                                await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ContaminantiAcque, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                site.ContaminantiAcqua.Add((Contaminante)vals[i].Item);
                        }
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.NoteCaratteristichePotenziale);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.NoteCaratteristichePotenziale = val.ToString();
                    }

                    // Pairs again from here on: index 0 is the value and index 1 its source, each
                    // checked separately.
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.SoggiacenzaFalda);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SoggiacenzaFalda, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.SoggiacenzaFalda = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SoggiacenzaFalda, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoSoggiacenzaFalda = (Fattore)vals[1].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.PresenzaImpermeabili);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.PresenzaImpermeabili, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.PresenzaImpermeabili = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.PresenzaImpermeabili, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoPresenzaImpermeabili = (Fattore)vals[1].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.UsoRisorsaIdrica);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.UsoRisorsaIdrica, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.UsoRisorsaIdrica = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.UsoRisorsaIdrica, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoUsoRisorsaIdrica = (Fattore)vals[1].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.DistanzaPozziSorgenti);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaPozziSorgenti, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.DistanzaPozziSorgenti = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaPozziSorgenti, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoDistanzaPozziSorgenti = (Fattore)vals[1].Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.NoteBersaglioFalda);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.NoteBersaglioFalda = val.ToString();
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.DistanzaMare);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaMare, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.DistanzaMare = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaMare, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoDistanzaMare = (Fattore)vals[1].Item;
                    }

                    // Same split pattern as RilascioInquinanti: the picks go into the
                    // DistanzaCentroAbitato list, and the last element is its source.
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.DistanzaCentroAbitato);
                    for (var i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (vals[i].ID == null)
                                await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaCentroAbitato, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                site.DistanzaCentroAbitato.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaCentroAbitato, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            site.FonteDatoDistanzaCentroAbitato = (Fattore)vals.Last().Item;
                    }


                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.DistanzaAreeProtette);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaAreeProtette, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.DistanzaAreeProtette = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaAreeProtette, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoDistanzaAreeProtette = (Fattore)vals[1].Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.NoteAltriBersagli);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.NoteAltriBersagli = val.ToString();
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.SitoDissestoIdrogeologico);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SitoDissestoIdrogeologico, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.SitoDissestoIdrogeologico = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SitoDissestoIdrogeologico, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoSitoDissestoIdrogeologico = (Fattore)vals[1].Item;
                    }

                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.DiffusioneContaminazione);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (vals[0].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DiffusioneContaminazione, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            site.DiffusioneContaminazione = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (vals[1].ID == null)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DiffusioneContaminazione, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            site.FonteDatoDiffusioneContaminazione = (Fattore)vals[1].Item;
                    }

                    // Same split pattern: the picks go into CriticitaAggiuntive, and the last
                    // element, column BY, is its source.
                    vals = ImportGetMultiColumnValues(ws, row, DataTypes.CriticitaAggiuntive);
                    for (var i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (vals[i].ID == null)
                                await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.CriticitaAggiuntive, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                site.CriticitaAggiuntive.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await importResultDataItem.Validazione.AddErrorInfoOr(CampoTypes.CriticitaAggiuntive, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            site.FonteDatoCriticitaAggiuntive = (Fattore)vals.Last().Item;
                    }

                    val = ImportGetSimpleValue(ws, row, DataTypes.NoteAltreCriticita);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        site.NoteAltreCriticita = val.ToString();
                    }

                    // The site is attached even when Validazione holds errors; NumRow records the
                    // sheet row it came from.
                    importResultDataItem.Sito = site;
                    importResultDataItem.NumRow = row;
                    resultData.Items.Add(importResultDataItem);
                }
            }

            // Math.Max keeps the final report at 1 of 1 or more, so an empty sheet, with maxRow 0,
            // still ends on a full, non-zero total.
            OnRefreshProgress(Math.Max(1, maxRow), Math.Max(1, maxRow));
            await Task.Delay(5);

            return resultData;
        }

        /// <summary>
        /// Returns the cell's displayed text, or null when the text is empty or whitespace only.
        /// </summary>
        string ReadString(ExcelRange cell)
        {
            var text = cell.Text;
            if (!string.IsNullOrWhiteSpace(text))
                return text;
            return null;
        }

        /// <summary>
        /// Returns the cell value as a DateTime, or null for an empty or DBNull cell. Any other
        /// value type makes the unboxing cast throw InvalidCastException.
        /// </summary>
        DateTime? ReadDateTime(ExcelRange cell)
        {
            var val = cell.Value;
            if (val != null && !(val is DBNull))
                return (DateTime)val;
            return null;
        }
        #endregion


        /// <summary>
        /// Writes one row per municipality on a Comuni sheet: region, province, province code, name
        /// and ISTAT code, each trimmed. Progress follows the same 0 to count + 2 scheme as Export.
        /// Every comune needs Provincia and Provincia.Regione set, since both are dereferenced. No
        /// lists, validation or macro are added.
        /// </summary>
        public async Task ExportComuni(string fileName, IEnumerable<Comune> comuni)
        {
            await Initialize();

            OnRefreshProgress(0, (comuni != null ? comuni.Count() : 0) + 2);
            await Task.Delay(5);

            using var pc = new ExcelPackage();
            if (pc.Workbook.Worksheets.Count == 0)
                pc.Workbook.Worksheets.Add("Comuni");
            var ws = pc.Workbook.Worksheets[0];

            var row = 1;

            OnRefreshProgress(1, (comuni != null ? comuni.Count() : 0) + 2);
            await Task.Delay(5);

            // Fixed columns A to E, each with its own width; the header row wraps like the one on
            // Siti.
            ws.Cells[string.Format("A{0}", row)].Value = "Regione";
            ws.Cells[string.Format("A{0}", row)].EntireColumn.Width = 15;

            ws.Cells[string.Format("B{0}", row)].Value = "Provincia";
            ws.Cells[string.Format("B{0}", row)].EntireColumn.Width = 15;

            ws.Cells[string.Format("C{0}", row)].Value = "Sigla provincia";
            ws.Cells[string.Format("C{0}", row)].EntireColumn.Width = 16;

            ws.Cells[string.Format("D{0}", row)].Value = "Comune";
            ws.Cells[string.Format("D{0}", row)].EntireColumn.Width = 20;

            ws.Cells[string.Format("E{0}", row)].Value = "Codice ISTAT Comune";
            ws.Cells[string.Format("E{0}", row)].EntireColumn.Width = 26;

            ws.Cells[row + ":" + row].Style.WrapText = true;

            if (comuni != null)
            {
                var numRecords = 0;
                foreach (var comune in comuni)
                {
                    OnRefreshProgress(2 + numRecords, (comuni != null ? comuni.Count() : 0) + 2);
                    numRecords++;

                    await Task.Delay(5);

                    row++;

                    ws.Cells[string.Format("A{0}", row)].Value = comune.Provincia.Regione.Descrizione?.Trim();
                    ws.Cells[string.Format("B{0}", row)].Value = comune.Provincia.Descrizione?.Trim();
                    ws.Cells[string.Format("C{0}", row)].Value = comune.Provincia.codProvincia?.Trim();
                    ws.Cells[string.Format("D{0}", row)].Value = comune.Descrizione?.Trim();
                    ws.Cells[string.Format("E{0}", row)].Value = comune.codIstat?.Trim();
                }
            }

            OnRefreshProgress((comuni != null ? comuni.Count() : 0) + 2, (comuni != null ? comuni.Count() : 0) + 2);

            pc.SaveAs(new FileInfo(fileName));
        }


        /// <summary>
        /// Writes the code and name of each Sin, trimmed, on a Sin sheet, with the same progress
        /// scheme as Export. A null list produces a file with just the two headers.
        /// </summary>
        public async Task ExportSin(string fileName, IEnumerable<Sin> sin)
        {
            await Initialize();

            OnRefreshProgress(0, (sin != null ? sin.Count() : 0) + 2);
            await Task.Delay(5);

            using var pc = new ExcelPackage();
            if (pc.Workbook.Worksheets.Count == 0)
                pc.Workbook.Worksheets.Add("Sin");
            var ws = pc.Workbook.Worksheets[0];

            var row = 1;

            OnRefreshProgress(1, (sin != null ? sin.Count() : 0) + 2);
            await Task.Delay(5);

            ws.Cells[string.Format("A{0}", row)].Value = "Codice";
            ws.Cells[string.Format("A{0}", row)].EntireColumn.Width = 10;

            ws.Cells[string.Format("B{0}", row)].Value = "Denominazione";
            ws.Cells[string.Format("B{0}", row)].EntireColumn.Width = 50;

            ws.Cells[row + ":" + row].Style.WrapText = true;

            if (sin != null)
            {
                var numRecords = 0;
                foreach (var loopSin in sin)
                {
                    OnRefreshProgress(2 + numRecords, (sin != null ? sin.Count() : 0) + 2);
                    numRecords++;

                    await Task.Delay(5);

                    row++;

                    ws.Cells[string.Format("A{0}", row)].Value = loopSin.Codice?.Trim();
                    ws.Cells[string.Format("B{0}", row)].Value = loopSin.Denominazione?.Trim();
                }
            }

            OnRefreshProgress((sin != null ? sin.Count() : 0) + 2, (sin != null ? sin.Count() : 0) + 2);

            pc.SaveAs(new FileInfo(fileName));
        }
    }
}
