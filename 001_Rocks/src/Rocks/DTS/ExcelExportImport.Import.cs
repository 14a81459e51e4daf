/*
 * Reads the "Siti" worksheet of an Excel workbook and turns each filled row into a BL.Sito built
 * in memory, paired with that row's validation errors, and returns them together in an
 * ImportResultData. Import first scans column A to find the last filled row, then walks the rows
 * again. For each field it reads the cells through ImportGetSimpleValue or
 * ImportGetMultiColumnValues and then does one of four things: copies the text, parses a date,
 * looks up a region, comune or SIN in the business layer, or takes the matched Fattore,
 * ClasseContaminante or Contaminante item. A value that cannot be resolved leaves its property
 * unset and records an error that names the field, and the row is still added to the result.
 * Progress is reported through OnRefreshProgress before, during and after the row walk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using Rocks.DL.Entities;
using Rocks.DTS.Models;
using Rocks.Entities;

namespace Rocks.DTS
{
    partial class ExcelExportImport : IExportImport
    {
        /// <summary>
        /// Importa un file specifico Excel
        /// </summary>
        public async Task<ImportResultData> Import(string fileName)
        {
            // Collects one item per imported sheet row. The result is returned even when rows
            // carry errors, so callers must inspect each item's Validazione rather than treat a
            // returned result as a clean import.
            var result = new ImportResultData();
            // Initialize completes before the workbook is opened or any cell is read, so the
            // helper readers used below are called only after it has finished.
            await Initialize();
            // Reports zero of one as the starting state, because the number of rows is not known
            // yet. The real total, lastRow, is only available once the scan below has finished.
            OnRefreshProgress(0, 1);
            // Each progress report is followed by a 5 ms await, which hands control back to the
            // caller's context so the notification can be handled before more rows are read.
            await Task.Delay(5);

            // The using declaration disposes the package when the method returns, and also when an
            // exception is thrown while a row is being read.
            using var package = new ExcelPackage(new FileInfo(fileName));
            // First throws InvalidOperationException when no sheet has exactly this name. The ==
            // comparison is ordinal and case-sensitive, so a sheet named "siti" is not found.
            var worksheet = package.Workbook.Worksheets.First(w => w.Name == "Siti");

            // blankRows counts consecutive blank cells in column A. lastRow keeps the latest row
            // that had text, and it stays 0 when no row has any.
            int blankRows = 0;
            int lastRow = 0;
            // Row 1 is treated as the header: the loop increments before reading, so the first
            // cell checked is A2.
            int row = 1;
            do
            {
                row++;
                // Only string cell values count as filled. A cell holding a number, a date or
                // nothing reads as null through the as-cast and counts as blank.
                if (string.IsNullOrWhiteSpace(worksheet.Cells[$"A{row}"].Value as string))
                    blankRows++;
                else
                {
                    // Any filled cell resets the counter, so gaps of up to four blank rows between
                    // sites do not end the scan. Example: with text in A2, A3 and A6 and nothing
                    // below, blankRows reaches 2 at A5, resets at A6, then reaches 5 at A11. The
                    // scan stops there with lastRow = 6.
                    blankRows = 0;
                    lastRow = row;
                }

            } while (blankRows < 5);

            // The walk increments before reading, so it visits rows 2 through lastRow + 1. With
            // lastRow = 6 it reads rows 2 to 7, and row 7 is passed over by the column-A check
            // below because the scan found it blank. When lastRow is 0 the condition fails at once
            // and no row is read.
            int numRow = 1;
            while (numRow <= lastRow)
            {
                numRow++;
                // The current value is the sheet row number, not a count of imported sites, and
                // the total is lastRow.
                OnRefreshProgress(numRow, lastRow);
                await Task.Delay(5);

                // A row whose column A holds no string text is skipped entirely and produces no
                // item, even if other columns of that row are filled.
                if (!string.IsNullOrWhiteSpace(worksheet.Cells[$"A{numRow}"].Value as string))
                {
                    // Each row gets its own validation container, so errors from one row never
                    // appear on another.
                    var resultDataItem = new ImportResultData.ImportResultDataItem();
                    resultDataItem.Validazione = new WarningErrorData();

                    #region ---- importa anagrafica base sito

                    // The entity is built in memory only; this method never saves it. A field
                    // whose cell is blank stays at whatever value the BL.Sito constructor leaves.
                    var siteAnag = new BL.Sito();

                    // Every field below follows the same rule: a value that is null or
                    // whitespace-only text is skipped without error. An empty cell therefore never
                    // produces an error and never assigns anything.
                    var val = ImportGetSimpleValue(worksheet, numRow, DataTypes.Regione);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        // Regions are matched on their description, trimmed on both sides and
                        // compared ignoring case, so cell text with extra spaces or different
                        // letter case still matches. The full region list is fetched again for
                        // each row that has a value. The error message quotes val.Header rather
                        // than the cell text.
                        var regione = (await BL.Regione.GetRegioniAsync()).FirstOrDefault(r => r.Descrizione.Trim().Equals(val.ToString().Trim(), StringComparison.OrdinalIgnoreCase));
                        if (regione == null)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Regione, true, $"Valore '{val.Header}' non valido.");
                        else
                            siteAnag.Regione = regione;
                    }
                    // The regional code, the name and, further down, the coordinates and the note
                    // fields are copied as the value's text, with no trimming and no format check.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.CodiceRegionale);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.CodiceRegionale = val.ToString();

                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.Denominazione);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.Denominazione = val.ToString();

                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.DataCompilazione);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        // The text must match dd/MM/yyyy exactly. It is parsed first with the
                        // Italian culture object and then with the American one, and an error is
                        // recorded only if both fail. Both calls write to the same dt, so the date
                        // assigned is the one from the parse that succeeded. Example: 05/03
                        // followed by a slash and a four-digit year is read day first, as 5 March.
                        // Text written with dashes fails both parses and is reported.
                        if (DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureItalian, System.Globalization.DateTimeStyles.None, out var dt) || DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureAmerican, System.Globalization.DateTimeStyles.None, out dt))
                            siteAnag.DataCompilazione = dt;
                        else
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DataCompilazione, true, $"Valore '{val.Header}' non valido.");
                    }

                    // The comune group returns several columns, but only positions 1, 3 and 5 are
                    // read, each as an ISTAT code. Up to three comuni are attached in column
                    // order, and the other positions are not used here.
                    var vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.Comune);
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        // The code is passed to the lookup as it stands, without trimming. A code
                        // with no match records a Comune error, and the following codes are still
                        // tried.
                        var com = await BL.Comune.GetComuneByCodiceIstat(vals[1].ToString());
                        if (com == null)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Comune, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.Comuni.Add(com);
                    }
                    // Second comune code; it follows the same lookup and error rule as position 1,
                    // and a match is appended after the first.
                    if (!string.IsNullOrWhiteSpace(vals[3]?.ToString()))
                    {
                        var com = await BL.Comune.GetComuneByCodiceIstat(vals[3].ToString());
                        if (com == null)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Comune, true, $"Valore '{vals[3].Header}' non valido.");
                        else
                            siteAnag.Comuni.Add(com);
                    }
                    // Third comune code. Errors for all three positions are filed under the same
                    // Comune field and differ only in the Header they quote.
                    if (!string.IsNullOrWhiteSpace(vals[5]?.ToString()))
                    {
                        var com = await BL.Comune.GetComuneByCodiceIstat(vals[5].ToString());
                        if (com == null)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Comune, true, $"Valore '{vals[5].Header}' non valido.");
                        else
                            siteAnag.Comuni.Add(com);
                    }

                    // Coordinates are stored as raw text. They are not parsed as numbers here, and
                    // they are not checked against the reference system read just below.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.CoordinateN);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.Coordinate_N = val.ToString();

                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.coordinateE);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.Coordinate_E = val.ToString();

                    // For lookup fields the helper's result carries a nullable ID. When ID has a
                    // value, the text matched an entry and Item holds that entry, so Item is cast
                    // to Fattore only after ID.HasValue is checked. Non-empty text without an ID
                    // becomes an error, and the property stays unset.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.SistemaRifCoordinate);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (!val.ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SistemaRiferimentoCoordinate, true, $"Valore '{val.Header}' non valido.");
                        else
                            siteAnag.SistemaDiRiferimentoCoordinate = (Fattore)val.Item;
                    }

                    // Site ownership uses the same match-or-error rule. An unmatched value does
                    // not stop the row; later fields are still read.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.ProprietaSito);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (!val.ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ProprietaSito, true, $"Valore '{val.Header}' non valido.");
                        else
                            siteAnag.ProprietaSito = (Fattore)val.Item;
                    }

                    // The subject type and subject role, read next, are independent lookups, so
                    // one can be set while the other is reported as invalid.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.TipoSoggetto);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (!val.ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.TipoSoggetto, true, $"Valore '{val.Header}' non valido.");
                        else
                            siteAnag.TipoDiSoggetto = (Fattore)val.Item;
                    }

                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.RuoloSoggetto);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (!val.ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.RuoloSoggetto, true, $"Valore '{val.Header}' non valido.");
                        else
                            siteAnag.RuoloDiSoggetto = (Fattore)val.Item;
                    }

                    // The funding source follows the same rule. The cast to Fattore relies on the
                    // helper returning a Fattore in Item for this field.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.FonteFinanziamento);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (!val.ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.FonteFinanziamento, true, $"Valore '{val.Header}' non valido.");
                        else
                            siteAnag.FonteFinanziamento = (Fattore)val.Item;
                    }

                    // The simplified and complete activity types are separate columns with
                    // separate errors. Nothing here checks that the two agree.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.TipologiaAttivitaSemp);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (!val.ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.TipologieAttivitaSemplificate, true, $"Valore '{val.Header}' non valido.");
                        else
                            siteAnag.TipologiaAttivitaSemplificata = (Fattore)val.Item;
                    }

                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.TipologiaAttivitaComp);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (!val.ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.TipologieAttivitaComplete, true, $"Valore '{val.Header}' non valido.");
                        else
                            siteAnag.TipologiaAttivitaCompleta = (Fattore)val.Item;
                    }

                    // The identification-section update date uses the same two-culture dd/MM/yyyy
                    // parse as the compilation date.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.DataAggiornamentoIdent);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureItalian, System.Globalization.DateTimeStyles.None, out var dt) || DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureAmerican, System.Globalization.DateTimeStyles.None, out dt))
                            siteAnag.DataAggiornamentoSezioneIdentificativa = dt;
                        else
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DataAggiornamentoIdent, true, $"Valore '{val.Header}' non valido.");
                    }

                    // The identification notes are copied as text. This is the last field of the
                    // base registry section.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.NoteIdentificativa);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.NoteIdentificativa = val.ToString();
                    #endregion

                    #region ---- importa sezione amministrativa
                    // From here many fields are read through ImportGetMultiColumnValues even when
                    // only position 0 is used. The other positions returned for Mise,
                    // StatoProcedurale, AppartenenzaSIR and SitoOrfano are ignored.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.Mise);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.Mise, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.Mise = (Fattore)vals[0].Item;
                    }

                    // The procedural state is a single Fattore taken from position 0, with the
                    // usual match-or-error rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.StatoProcedurale);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.StatoProcedurale, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.StatoProcedurale = (Fattore)vals[0].Item;
                    }

                    // For SIN, position 0 is the membership Fattore and position 1 is the code of
                    // a specific SIN.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.AppartenenzaSIN);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AppartenenzaSIN, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.AppartenenzaSin = (Fattore)vals[0].Item;
                    }
                    // The code is trimmed and must equal Sin.Codice exactly. FirstOrDefaultAsync
                    // yields null when nothing matches, so an unknown code leaves
                    // AppartenenzaSin_Sito null without recording an error, unlike the other
                    // lookups. The lookup runs even when the Fattore in position 0 was invalid.
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                        siteAnag.AppartenenzaSin_Sito = vals[1] == null ? null : await BL.WorkingSession.Current.DbContext.Sin.FirstOrDefaultAsync(r => r.Codice == vals[1].ToString().Trim());

                    // SIR membership reads only position 0. No SIR counterpart of the SIN code
                    // lookup happens here.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.AppartenenzaSIR);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AppartenenzaSIR, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.AppartenenzaSir = (Fattore)vals[0].Item;
                    }

                    // The orphan-site flag is a Fattore from position 0 with the usual rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.SitoOrfano);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SitoOrfano, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.SitoOrfano = (Fattore)vals[0].Item;
                    }

                    // The administrative-section update date uses the same two-culture dd/MM/yyyy
                    // parse.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.DataAggiornamentoAmmin);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                    {
                        if (DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureItalian, System.Globalization.DateTimeStyles.None, out var dt) || DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureAmerican, System.Globalization.DateTimeStyles.None, out dt))
                            siteAnag.DataAggiornamentoSezioneAmministrativa = dt;
                        else
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DataAggiornamentoAmmin, true, $"Valore '{val.Header}' non valido.");
                    }

                    // The administrative notes are copied as text, closing the administrative
                    // section.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.NoteAmministrativa);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.NoteAmministrativa = val.ToString();
                    #endregion

                    #region ---- importa sezione caratteristiche sito
                    // Most fields in this section come as a pair: position 0 is the value and
                    // position 1 is the source of that value, stored in the matching FonteDato
                    // property. The two positions are checked independently, so a valid source is
                    // kept even when the value is invalid, and errors for either one are filed
                    // under the same field.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.SuperficieContaminazione);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SuperficieContaminazione, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.SuperficieContaminazione = (Fattore)vals[0].Item;
                    }
                    // The source of the contamination surface; an error here is still filed under
                    // SuperficieContaminazione.
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SuperficieContaminazione, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoSuperficieContaminazione = (Fattore)vals[1].Item;
                    }

                    // Pollution event and its source, handled as an independent value and source
                    // pair.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.EventoInquinante);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.EventoInquinante, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.EventoInquinante = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.EventoInquinante, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoEventoInquinante = (Fattore)vals[1].Item;
                    }

                    // Actual land use and its source, following the same pair rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.UsoEffettivoSuolo);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.UsoEffettivoSuolo, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.UsoEffettivoSuolo = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.UsoEffettivoSuolo, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoUsoEffettivoSuolo = (Fattore)vals[1].Item;
                    }

                    // Site accessibility and its source, following the same pair rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.AccessibilitaSito);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AccessibilitaSito, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.AccessibilitaSito = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AccessibilitaSito, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoAccessibilitaSito = (Fattore)vals[1].Item;
                    }

                    // Recovery potential and its source, following the same pair rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.PotenzialeRecuperoSito);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.PotenzialeRecuperoSito, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.PotenzialeRecuperoSito = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.PotenzialeRecuperoSito, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoPotenzialeRecuperoSito = (Fattore)vals[1].Item;
                    }

                    // The site-characteristics notes are copied as text.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.NoteCaratteristicheSito);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.NoteCaratteristicheSito = val.ToString();

                    // In a multi-select field, every position except the last is one selected
                    // entry added to the collection, and the last position is the source. Example
                    // with four positions: indices 0 to 2 go to RilasciInquinanti and index 3 goes
                    // to FonteDatoRilascioInquinante. Blank positions in between are skipped, so
                    // the selections do not need to sit in adjacent columns.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.RilascioInquinanti);
                    for (int i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.RilascioInquinanti, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.RilasciInquinanti.Add((Fattore)vals[i].Item);
                        }
                    }
                    // Last() returns the element the loop stops before. It follows the same blank,
                    // match and error rule and sets the single source property.
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.RilascioInquinanti, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            siteAnag.FonteDatoRilascioInquinante = (Fattore)vals.Last().Item;
                    }

                    // Contaminated matrices use the same layout: every position but the last goes
                    // to MatriciContaminante, and the last is the source.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.MatriceContaminante);
                    for (int i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.MatriceContaminante, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.MatriciContaminante.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.MatriceContaminante, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            siteAnag.FonteDatoMatriceContaminante = (Fattore)vals.Last().Item;
                    }

                    // Other matrices use the same multi-select layout, with AltreMatrici as the
                    // collection and FonteDatoAltraMatrice as the source.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.AltraMatrice);
                    for (int i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AltraMatrice, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.AltreMatrici.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.AltraMatrice, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            siteAnag.FonteDatoAltraMatrice = (Fattore)vals.Last().Item;
                    }

                    // Contamination complexity goes back to the two-position value and source
                    // pair.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.ComplessitaContaminazione);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ComplessitaContaminazione, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.ComplessitaContaminazione = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ComplessitaContaminazione, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoComplessitaContaminazione = (Fattore)vals[1].Item;
                    }
                    #endregion

                    #region ---- importa sezione caratteristiche potenziale contaminazione
                    // Contaminant classes and contaminants have no source column, so these loops
                    // cover every position. Items are cast to ClasseContaminante here and to
                    // Contaminante below. Errors for soil classes are filed under the
                    // ContaminantiTerreni field, the same field used for the soil contaminants
                    // themselves.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.ClassiContaminantiTerreni);
                    for (int i = 0; i < vals.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ContaminantiTerreni, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.ClassiContaminantiTerreno.Add((ClasseContaminante)vals[i].Item);
                        }
                    }

                    // Soil contaminants: each matched position adds a Contaminante to
                    // ContaminantiTerreno.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.ContaminantiTerreni);
                    for (int i = 0; i < vals.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ContaminantiTerreni, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.ContaminantiTerreno.Add((Contaminante)vals[i].Item);
                        }
                    }

                    // Water contaminant classes; errors here are filed under ContaminantiAcque.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.ClassiContaminantiAcque);
                    for (int i = 0; i < vals.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ContaminantiAcque, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.ClassiContaminantiAcqua.Add((ClasseContaminante)vals[i].Item);
                        }
                    }

                    // Water contaminants: each matched position adds a Contaminante to
                    // ContaminantiAcqua.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.ContaminantiAcque);
                    for (int i = 0; i < vals.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.ContaminantiAcque, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.ContaminantiAcqua.Add((Contaminante)vals[i].Item);
                        }
                    }

                    // The three assessment dates follow the same rule as the other dates: a blank
                    // value is skipped, and any other value must parse as dd/MM/yyyy under one of
                    // the two cultures.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.DataAccertamentoMatriceSuolo);
                    if (!string.IsNullOrWhiteSpace(val.ToString()))
                    {
                        if (DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureItalian, System.Globalization.DateTimeStyles.None, out var dt) || DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureAmerican, System.Globalization.DateTimeStyles.None, out dt))
                            siteAnag.DataAccertamentoMatriceSuolo = dt;
                        else
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DataAccertamentoMatriceSuolo, true, $"Valore '{val.Header}' non valido.");
                    }
                    // The water-matrix assessment date uses the same parse and its own error
                    // field.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.DataAccertamentoMatriceAcqua);
                    if (!string.IsNullOrWhiteSpace(val.ToString()))
                    {
                        if (DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureItalian, System.Globalization.DateTimeStyles.None, out var dt) || DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureAmerican, System.Globalization.DateTimeStyles.None, out dt))
                            siteAnag.DataAccertamentoMatriceAcqua = dt;
                        else
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DataAccertamentoMatriceAcqua, true, $"Valore '{val.Header}' non valido.");
                    }
                    // The fill-material assessment date uses the same parse and its own error
                    // field.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.DataAccertamentoMaterialiRiporto);
                    if (!string.IsNullOrWhiteSpace(val.ToString()))
                    {
                        if (DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureItalian, System.Globalization.DateTimeStyles.None, out var dt) || DateTime.TryParseExact(val.ToString(), "dd/MM/yyyy", _CultureAmerican, System.Globalization.DateTimeStyles.None, out dt))
                            siteAnag.DataAccertamentoMaterialiRiporto = dt;
                        else
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DataAccertamentoMaterialiRiporto, true, $"Valore '{val.Header}' non valido.");
                    }

                    // The potential-contamination notes are copied as text.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.NoteCaratteristichePotenziale);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.NoteCaratteristichePotenziale = val.ToString();
                    #endregion

                    #region ---- importa sezione bersaglio falda
                    // Groundwater depth and its source, handled as an independent value and source
                    // pair.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.SoggiacenzaFalda);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SoggiacenzaFalda, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.SoggiacenzaFalda = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SoggiacenzaFalda, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoSoggiacenzaFalda = (Fattore)vals[1].Item;
                    }

                    // Impermeable layers and their source, following the same pair rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.PresenzaImpermeabili);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.PresenzaImpermeabili, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.PresenzaImpermeabili = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.PresenzaImpermeabili, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoPresenzaImpermeabili = (Fattore)vals[1].Item;
                    }

                    // Water-resource uses are multi-select: every position but the last is added
                    // to UsiRisorsaIdrica, and the last is the source.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.UsoRisorsaIdrica);
                    for (int i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.UsoRisorsaIdrica, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.UsiRisorsaIdrica.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.UsoRisorsaIdrica, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            siteAnag.FonteDatoUsoRisorsaIdrica = (Fattore)vals.Last().Item;
                    }

                    // Distance from wells and springs, and its source, following the pair rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.DistanzaPozziSorgenti);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaPozziSorgenti, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.DistanzaPozziSorgenti = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaPozziSorgenti, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoDistanzaPozziSorgenti = (Fattore)vals[1].Item;
                    }

                    // The groundwater-target notes are copied as text.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.NoteBersaglioFalda);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.NoteBersaglioFalda = val.ToString();
                    #endregion

                    #region ---- importa sezione altri bersagli
                    // Distance from the sea and its source, following the pair rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.DistanzaMare);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaMare, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.DistanzaMare = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaMare, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoDistanzaMare = (Fattore)vals[1].Item;
                    }

                    // Distance from inhabited areas is multi-select here, unlike the other
                    // distances: every position but the last is added to the DistanzaCentroAbitato
                    // collection.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.DistanzaCentroAbitato);
                    for (int i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaCentroAbitato, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.DistanzaCentroAbitato.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaCentroAbitato, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            siteAnag.FonteDatoDistanzaCentroAbitato = (Fattore)vals.Last().Item;
                    }

                    // Distance from protected areas and its source, following the pair rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.DistanzaAreeProtette);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaAreeProtette, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.DistanzaAreeProtette = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DistanzaAreeProtette, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoDistanzaAreeProtette = (Fattore)vals[1].Item;
                    }

                    // The notes on other targets are copied as text.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.NoteAltriBersagli);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.NoteAltriBersagli = val.ToString();
                    #endregion

                    #region ---- importa sezione altre criticità
                    // Hydrogeological instability and its source, following the pair rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.SitoDissestoIdrogeologico);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SitoDissestoIdrogeologico, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.SitoDissestoIdrogeologico = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.SitoDissestoIdrogeologico, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoSitoDissestoIdrogeologico = (Fattore)vals[1].Item;
                    }

                    // Contamination spread and its source, following the pair rule.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.DiffusioneContaminazione);
                    if (!string.IsNullOrWhiteSpace(vals[0]?.ToString()))
                    {
                        if (!vals[0].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DiffusioneContaminazione, true, $"Valore '{vals[0].Header}' non valido.");
                        else
                            siteAnag.DiffusioneContaminazione = (Fattore)vals[0].Item;
                    }
                    if (!string.IsNullOrWhiteSpace(vals[1]?.ToString()))
                    {
                        if (!vals[1].ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.DiffusioneContaminazione, true, $"Valore '{vals[1].Header}' non valido.");
                        else
                            siteAnag.FonteDatoDiffusioneContaminazione = (Fattore)vals[1].Item;
                    }

                    // Additional issues are multi-select: every position but the last is added to
                    // CriticitaAggiuntive, and the last sets FonteDatoCriticitaAggiuntive.
                    vals = ImportGetMultiColumnValues(worksheet, numRow, DataTypes.CriticitaAggiuntive);
                    for (int i = 0; i < vals.Length - 1; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vals[i]?.ToString()))
                        {
                            if (!vals[i].ID.HasValue)
                                await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.CriticitaAggiuntive, true, $"Valore '{vals[i].Header}' non valido.");
                            else
                                siteAnag.CriticitaAggiuntive.Add((Fattore)vals[i].Item);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(vals.Last()?.ToString()))
                    {
                        if (!vals.Last().ID.HasValue)
                            await resultDataItem.Validazione.AddErrorInfoOr(CampoTypes.CriticitaAggiuntive, true, $"Valore '{vals.Last().Header}' non valido.");
                        else
                            siteAnag.FonteDatoCriticitaAggiuntive = (Fattore)vals.Last().Item;
                    }

                    // The notes on other issues are copied as text. This is the last field read
                    // for the row.
                    val = ImportGetSimpleValue(worksheet, numRow, DataTypes.NoteAltreCriticita);
                    if (!string.IsNullOrWhiteSpace(val?.ToString()))
                        siteAnag.NoteAltreCriticita = val.ToString();
                    #endregion

                    // The site is attached whether or not errors were recorded, so deciding what
                    // to do with rows that have errors is left to the caller.
                    resultDataItem.Sito = siteAnag;
                    // NumRow is the sheet's own row number, with the header as row 1, so it can be
                    // shown next to the row's errors to point at the spreadsheet line.
                    resultDataItem.NumRow = numRow;
                    result.Items.Add(resultDataItem);
                }
            }
            // The final report sets the current value equal to the total. Math.Max keeps both at
            // least 1, so a sheet with no filled rows (lastRow 0) reports 1 of 1 instead of 0 of
            // 0.
            OnRefreshProgress(Math.Max(1, lastRow), Math.Max(1, lastRow));
            await Task.Delay(5);
            // The package is disposed only as this return leaves the method's scope, after all
            // rows have been read.
            return result;
        }
    }
}
