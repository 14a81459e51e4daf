/*
 * Writes Excel sheets and reads values back from them, row by row, for the ExcelExportImport
 * class, using EPPlus (OfficeOpenXml). ColumnInfo ties a DataTypes value to one or more column
 * letters, headers and optional validation lists. The Export/Import helpers find that entry in
 * ColumnInfos and write or read cells on a given row. ImportData matches each read value against
 * the column's item list. ExportComuni and ExportSin call Initialize first, then build a new
 * one-sheet workbook with a header row and one row per record, report progress in count + 2 steps,
 * and save it to fileName.
 */
using OfficeOpenXml;
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.DTS.Models;
using Rocks.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Rocks.DTS
{
    internal partial class ExcelExportImport : IExportImport
    {
        #region ColumnInfo

        /// <summary>
        /// Columns holds the value columns in order; ColumnFonteDato is an optional extra column
        /// that GetAllColumns always puts last.
        /// </summary>
        private class ColumnInfo
        {
            /// <summary>
            /// One worksheet column: its letter, its header text and, when the longer constructor
            /// is used, a validation list name and the items that cell text is matched against.
            /// </summary>
            public class ColumnDataInfo
            {
                public ColumnDataInfo(string letter, string header, bool isMultiselect = false)
                {
                    this.Letter = letter;
                    this.Header = header;
                    this.IsMultiselect = isMultiselect;
                }

                /// <summary>
                /// The chained constructor sets IsMultiselect to false, and this body then sets it
                /// again from the argument.
                /// </summary>
                public ColumnDataInfo(string letter, string header, string validationName, string validationColumn, string validationHeader, List<IEntityIdDescription> items, bool isMultiselect = false, bool? isUseDescrizioneShort = null) : this(letter, header)
                {
                    this.ValidationName = validationName;
                    this.ValidationColumn = validationColumn;
                    this.ValidationHeader = validationHeader;
                    // The list is copied, so later changes to the caller's list do not reach the
                    // column; passing null items makes the List constructor throw
                    // ArgumentNullException.
                    this.Items = new List<IEntityIdDescription>(items);
                    this.IsMultiselect = isMultiselect;
                    this.IsUseDescrizioneShort = isUseDescrizioneShort;
                }

                public string Letter { get; set; }
                public string Header { get; set; }

                public string ValidationName { get; set; }
                public string ValidationColumn { get; set; }
                public string ValidationHeader { get; set; }

                /// <summary>
                /// Stays null when the short constructor is used; ImportData then finds no match
                /// and leaves ID null.
                /// </summary>
                public List<IEntityIdDescription> Items { get; private set; }

                /// <summary>
                /// Only true selects matching on DescrizioneShort; null and false both match on
                /// Descrizione, through GetValueOrDefault.
                /// </summary>
                public bool? IsUseDescrizioneShort { get; set; }
                public bool IsMultiselect { get; set; }
            }
            #region Costruttori

            public ColumnInfo(DataTypes dataType, ColumnDataInfo column)
            {
                this.DataType = dataType;
                this.Columns = new List<ColumnDataInfo>();

                this.Columns.Add(column);
            }

            public ColumnInfo(DataTypes dataType, ColumnDataInfo column, ColumnDataInfo columnFonteDato) : this(dataType, column)
            {
                this.ColumnFonteDato = columnFonteDato;
            }

            public ColumnInfo(DataTypes dataType, List<ColumnDataInfo> columns)
            {
                this.DataType = dataType;
                this.Columns = new List<ColumnDataInfo>();

                this.Columns.AddRange(columns);
            }

            public ColumnInfo(DataTypes dataType, List<ColumnDataInfo> columns, ColumnDataInfo columnFonteDato) : this(dataType, columns)
            {
                this.ColumnFonteDato = columnFonteDato;
            }

            /// <summary>
            /// A null array becomes a null list, which makes AddRange in the list constructor throw
            /// ArgumentNullException.
            /// </summary>
            public ColumnInfo(DataTypes dataType, ColumnDataInfo[] columns) : this(dataType, columns?.ToList()) { }

            public ColumnInfo(DataTypes dataType, ColumnDataInfo[] columns, ColumnDataInfo columnFonteDato) : this(dataType, columns?.ToList(), columnFonteDato) { }

            #endregion Costruttori

            public DataTypes DataType { get; set; }
            public List<ColumnDataInfo> Columns { get; set; }
            public ColumnDataInfo ColumnFonteDato { get; set; }

            /// <summary>
            /// Builds a new list each call, so callers may index it freely. Its order sets the
            /// layout of the values array: with two Columns plus ColumnFonteDato it holds 3
            /// entries, and values[2] goes to the ColumnFonteDato column.
            /// </summary>
            public List<ColumnDataInfo> GetAllColumns()
            {
                List<ColumnDataInfo> columns = new List<ColumnDataInfo>();
                if (this.Columns != null)
                {
                    columns.AddRange(this.Columns);
                }

                if (this.ColumnFonteDato != null)
                {
                    columns.Add(this.ColumnFonteDato);
                }

                return columns;
            }
        }

        #endregion ColumnInfo

        #region ImportData

        /// <summary>
        /// Holds one cell value together with the list item it resolved to, if any.
        /// </summary>
        private class ImportData
        {
            public ImportData(object value, string header, List<IEntityIdDescription> items, bool? isUseDescrizioneShort = false)
            {
                this.Value = value;
                this.Header = header;

                this.IsListItem = (items?.Count ?? 0) > 0;

                // Matching compares the value's ToString(), trimmed, against the item text with
                // ordinal equality, so case must agree and the item text itself is not trimmed.
                // For example, a cell "  Lazio " with an item Descrizione "Lazio" and ID 12 gives
                // ID 12; when nothing matches, Item, Descrizione and ID are all null.
                if (isUseDescrizioneShort.GetValueOrDefault())
                {
                    this.Item = items?.FirstOrDefault(r => r.DescrizioneShort == value?.ToString().Trim());
                    this.Descrizione = this.Item?.DescrizioneShort?.ToString().Trim();
                }
                else
                {
                    this.Item = items?.FirstOrDefault(r => r.Descrizione == value?.ToString().Trim());
                    this.Descrizione = this.Item?.Descrizione?.ToString().Trim();
                }
                this.ID = this.Item?.ID;
            }

            private bool IsListItem { get; set; }
            public object Value { get; set; }
            public string Header { get; set; }
            public int? ID { get; set; }
            public string Descrizione { get; set; }
            public IEntityIdDescription Item { get; set; }

            public override string ToString()
            {
                return this.Value?.ToString();
            }
        }

        #endregion ImportData

        /// <summary>
        /// Writes only to the first column. Single throws if ColumnInfos has zero entries or more
        /// than one entry for dataType.
        /// </summary>
        private void ExportSetSimpleValue(ExcelWorksheet ws, int row, DataTypes dataType, object value, int? minRowsWithValidation = null)
        {
            var columnInfo = ColumnInfos.Single(r => r.DataType == dataType);

            ws.Cells[$"{columnInfo.Columns[0].Letter}{row}"].Value = value;

            this.ExportAddExtraValidation(ws, row, columnInfo, minRowsWithValidation);
        }

        /// <summary>
        /// Reads only the first column and resolves it with that column's header, items and
        /// DescrizioneShort setting.
        /// </summary>
        private ImportData ImportGetSimpleValue(ExcelWorksheet ws, int row, DataTypes dataType)
        {
            var columnInfo = ColumnInfos.Single(r => r.DataType == dataType);

            return new ImportData(ws.Cells[$"{columnInfo.Columns[0].Letter}{row}"].Value, columnInfo.Columns[0].Header, columnInfo.Columns[0].Items, columnInfo.Columns[0].IsUseDescrizioneShort);
        }

        /// <summary>
        /// values needs at least one entry per column from GetAllColumns, or indexing throws
        /// IndexOutOfRangeException; extra entries are ignored.
        /// </summary>
        private void ExportSetMultiColumnValues(ExcelWorksheet ws, int row, DataTypes dataType, object[] values, int? minRowsWithValidation = null)
        {
            var columnInfo = ColumnInfos.Single(r => r.DataType == dataType);

            var columns = columnInfo.GetAllColumns();
            for (int index = 0; index < columns.Count; index++)
            {
                var column = columns[index];
                ws.Cells[$"{column.Letter}{row}"].Value = values[index];
            }

            this.ExportAddExtraValidation(ws, row, columnInfo, minRowsWithValidation);
        }

        /// <summary>
        /// The returned array can be longer than the column count, because multiselect cells add
        /// one entry per part.
        /// </summary>
        private ImportData[] ImportGetMultiColumnValues(ExcelWorksheet ws, int row, DataTypes dataType)
        {
            List<ImportData> result = new List<ImportData>();

            var columnInfo = ColumnInfos.Single(r => r.DataType == dataType);

            var columns = columnInfo.GetAllColumns();
            for (int index = 0; index < columns.Count; index++)
            {
                var column = columns[index];
                var value = ws.Cells[$"{column.Letter}{row}"].Value;

                // Only string cells that contain "|" are split. For example, "A|B" yields two
                // ImportData with the same header, and "A||B" yields an empty middle part that
                // matches no item. Numbers and dates are never split.
                if (column.IsMultiselect && !string.IsNullOrWhiteSpace(value as string) && (value as string).IndexOf("|") >= 0)
                {
                    foreach (string item in (value as string).Split("|"))
                    {
                        result.Add(new ImportData(item, column.Header, column.Items, column.IsUseDescrizioneShort));
                    }
                }
                else
                {
                    result.Add(new ImportData(value, column.Header, column.Items, column.IsUseDescrizioneShort));
                }
            }

            return result.ToArray();
        }

        private void ExportAddExtraValidation(ExcelWorksheet ws, int row, ColumnInfo columnInfo, int? minRowsWithValidation)
        {
            // NB: Aggiungo a mano le righe di validazione, perchè altrimenti l'openxml di excel non le aggiunge
            if (minRowsWithValidation != null && row > minRowsWithValidation)
            {
                // Only columns with a non-blank ValidationName get a list. The strict > means that
                // with minRowsWithValidation 100, row 101 gets validation and row 100 does not.
                var columns = columnInfo.GetAllColumns();
                for (int index = 0;  index < columns.Count; index++)
                {
                    var column = columns[index];
                    if (!string.IsNullOrWhiteSpace(column?.ValidationName))
                    {
                        this.SetValidationList(ws, $"{column.Letter}{row}", column.ValidationName);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the formatted display Text, not the raw Value. Returns null for empty or
        /// whitespace-only text and otherwise returns the text untrimmed.
        /// </summary>
        private string ReadString(ExcelRange cell)
        {
            string result = cell.Text;

            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// The direct cast throws InvalidCastException when the cell holds anything other than a
        /// boxed DateTime, such as a string or a number.
        /// </summary>
        private DateTime? ReadDateTime(ExcelRange cell)
        {
            object result = cell.Value;

            if (result != null && !(result is DBNull))
            {
                return (DateTime)result;
            }

            return null;
        }

        /// <summary>
        /// The progress total is count + 2. With 3 comuni the reports are 0, 1, then 2, 3, 4 for
        /// the records, then a final 5. Each Count() call enumerates the sequence again.
        /// </summary>
        public async Task ExportComuni(string fileName, IEnumerable<BL.Comune> comuni)
        {
            await this.Initialize();

            this.OnRefreshProgress(0, (comuni?.Count() ?? 0) + 2);

            // The short delays after progress reports return control to the caller before work
            // continues.
            await Task.Delay(5);

            using (ExcelPackage package = new ExcelPackage())
            {
                // A new ExcelPackage has no worksheets, so the "Comuni" sheet is added here and
                // First() returns it.
                if (package.Workbook.Worksheets.Count == 0)
                {
                    package.Workbook.Worksheets.Add("Comuni");
                }
                var ws = package.Workbook.Worksheets.First();

                int row = 1;
                this.OnRefreshProgress(1, (comuni?.Count() ?? 0) + 2);

                await Task.Delay(5);

                ws.Cells[$"A{row}"].Value = "Regione";
                ws.Column(ws.Cells[$"A{row}"].Start.Column).Width = 15;
                ws.Cells[$"B{row}"].Value = "Provincia";
                ws.Column(ws.Cells[$"B{row}"].Start.Column).Width = 15;
                ws.Cells[$"C{row}"].Value = "Sigla provincia";
                ws.Column(ws.Cells[$"C{row}"].Start.Column).Width = 16;
                ws.Cells[$"D{row}"].Value = "Comune";
                ws.Column(ws.Cells[$"D{row}"].Start.Column).Width = 20;
                ws.Cells[$"E{row}"].Value = "Codice ISTAT Comune";
                ws.Column(ws.Cells[$"E{row}"].Start.Column).Width = 26;
                // The row range "1:1" covers the whole header row, so long headers wrap within the
                // widths set above.
                ws.Cells[$"{row}:{row}"].Style.WrapText = true;

                if (comuni != null)
                {
                    int numRecords = 0;
                    foreach (var comune in comuni)
                    {
                        // Reported before numRecords is incremented, so the first record reports
                        // 2.
                        this.OnRefreshProgress(2 + numRecords, (comuni?.Count() ?? 0) + 2);

                        numRecords++;

                        await Task.Delay(5);

                        row++;

                        // Provincia and Provincia.Regione are dereferenced without a null check;
                        // if either is null this throws NullReferenceException.
                        ws.Cells[$"A{row}"].Value = comune.Provincia.Regione.Descrizione?.Trim();
                        ws.Cells[$"B{row}"].Value = comune.Provincia.Descrizione?.Trim();
                        ws.Cells[$"C{row}"].Value = comune.Provincia.codProvincia?.Trim();
                        ws.Cells[$"D{row}"].Value = comune.Descrizione?.Trim();
                        ws.Cells[$"E{row}"].Value = comune.codIstat?.Trim();
                    }
                }

                // The final report equals the total, marking completion just before the file is
                // saved.
                this.OnRefreshProgress(2 + (comuni?.Count() ?? 0), (comuni?.Count() ?? 0) + 2);

                package.SaveAs(new FileInfo(fileName));
            }
        }

        /// <summary>
        /// Follows the same pattern as ExportComuni: a "Sin" sheet with Codice and Denominazione
        /// columns and count + 2 progress steps.
        /// </summary>
        public async Task ExportSin(string fileName, IEnumerable<DL.Entities.Sin> sin)
        {
            await this.Initialize();

            this.OnRefreshProgress(0, (sin?.Count() ?? 0) + 2);

            await Task.Delay(5);

            using (ExcelPackage package = new ExcelPackage())
            {
                if (package.Workbook.Worksheets.Count == 0)
                {
                    package.Workbook.Worksheets.Add("Sin");
                }
                var ws = package.Workbook.Worksheets.First();

                int row = 1;
                this.OnRefreshProgress(1, (sin?.Count() ?? 0) + 2);

                await Task.Delay(5);

                ws.Cells[$"A{row}"].Value = "Codice";
                ws.Column(ws.Cells[$"A{row}"].Start.Column).Width = 10;
                ws.Cells[$"B{row}"].Value = "Denominazione";
                ws.Column(ws.Cells[$"B{row}"].Start.Column).Width = 50;
                ws.Cells[$"{row}:{row}"].Style.WrapText = true;

                if (sin != null)
                {
                    int numRecords = 0;
                    foreach (var loopSin in sin)
                    {
                        // With 2 records the reports are 0, 1, 2, 3, then a final 4 after the
                        // loop.
                        this.OnRefreshProgress(2 + numRecords, (sin?.Count() ?? 0) + 2);

                        numRecords++;

                        await Task.Delay(5);

                        row++;

                        // Values are trimmed, and null Codice or Denominazione leaves the cell
                        // empty.
                        ws.Cells[$"A{row}"].Value = loopSin.Codice?.Trim();
                        ws.Cells[$"B{row}"].Value = loopSin.Denominazione?.Trim();
                    }
                }

                this.OnRefreshProgress(2 + (sin?.Count() ?? 0), (sin?.Count() ?? 0) + 2);

                package.SaveAs(new FileInfo(fileName));
            }
        }
    }
}
