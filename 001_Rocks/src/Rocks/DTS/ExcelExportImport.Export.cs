/*
 * Builds a new Excel workbook from a sequence of sites and saves it to the given path. The visible
 * "Siti" sheet gets one header row and one row per site. A hidden "Liste" sheet holds named lists
 * that back the dropdown validation on the data columns. A VBA macro, built from a template, is
 * placed in the "Siti" sheet's module and given the sheet positions of the multi-select columns.
 * Each field is written by its DataTypes value through ExportSetSimpleValue or
 * ExportSetMultiColumnValues. Progress is reported through OnRefreshProgress against a total of
 * site count plus two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rocks.DTS.Models;
using Rocks.BL;
using OfficeOpenXml;
using OfficeOpenXml.VBA;
using System.IO;
using Rocks.DL.Entities;
using System.Runtime.CompilerServices;
using Rocks.Entities;

namespace Rocks.DTS
{
	partial class ExcelExportImport : IExportImport
	{
		/// <summary>
		/// A null sites still yields a workbook with lists, validation and headers, but no data
		/// rows. Note that sites is enumerated several times, once for each Count() call and once
		/// in the loop.
		/// </summary>
		public async Task Export(string fileName, IEnumerable<BL.Sito> sites)
		{
			// Awaited before ColumnInfos, ExcelColumns and the VBA template are read below.
			await Initialize();

			// The total is site count plus two: one step for setup, one per site and one at the
			// end. For 3 sites the total is 5, and the values sent are 0, 1, 2, 3, 4 and then 5.
			OnRefreshProgress(0, (sites?.Count() ?? 0) + 2);
			// The short await yields, so progress listeners can run between steps.
			await Task.Delay(1);

			using ExcelPackage ep = new ExcelPackage();
			ExcelWorksheet ws = null;

			#region Validation

			// A fresh package has no sheets, so "Siti" is always added here and becomes ws.
			if (ep.Workbook.Worksheets.Count == 0)
				ep.Workbook.Worksheets.Add("Siti");

			ws = ep.Workbook.Worksheets.First();

			// Collects the column definitions of every ColumnInfos group that are flagged
			// multi-select, in group order. The position of each one in this array becomes its
			// slot in the macro's columnIndexes array.
			var cdis = ColumnInfos.SelectMany(ci => ci.Columns).Where(cdi => cdi.IsMultiselect).ToArray();

			// Line endings are normalised to CRLF so the template matches the generated assignment
			// lines, which also end in \r\n.
			string code = VBA_MultiSelectValidation.ReplaceLineEndings("\r\n");

			// The "||" placeholder receives the number of multi-select columns. For example, four
			// such columns turn it into "4".
			code = code.Replace("||", cdis.Length.ToString());

			List<string> lineAssignVariables = new List<string>();
			for (int i = 0; i < cdis.Length; i++)
			{
				// Converts the column letter to a 0-based position in ExcelColumns. Letters not
				// found there emit no line, but i still advances, so that slot stays unassigned.
				int index = Array.IndexOf(ExcelColumns, cdis[i].Letter);
				if (index >= 0)
				{
					// Writes the position 1-based for VBA. A letter at position 9 produces
					// columnIndexes(i) = "10".
					lineAssignVariables.Add($"columnIndexes({i}) = \"{index + 1}\"\r\n");
				}
			}

			// The "§§" placeholder receives all assignment lines joined together.
			code = code.Replace("§§", string.Join("", lineAssignVariables.ToArray()));

			// The VBA project must exist before a module can be looked up. Single finds the module
			// named after the "Siti" sheet and throws if there is none or more than one.
			ep.Workbook.CreateVBAProject();
			ep.Workbook.VbaProject.Modules.Single(cm => cm.Name == ws.Name).Code = code;

			#endregion

			#region Liste

			// Validation dropdowns are applied to data rows 2 through 100.
			const int minRowsWithValidation = 100;

			ep.Workbook.Worksheets.Add("Liste");
			ExcelWorksheet wsl = ep.Workbook.Worksheets["Liste"];
			// The lists sheet stays in the file, because the named ranges point into it, but it is
			// not shown to the user.
			wsl.Hidden = eWorkSheetHidden.Hidden;

			// Tracks validation names already written. A name shared by several columns is written
			// and named once, but is still applied to every column that uses it.
			List<string> validationListsDone = new List<string>();
			// These are the data types whose columns may carry dropdown lists. Each must match
			// exactly one ColumnInfos entry, or Single throws.
			DataTypes[] dataTypesValida = new DataTypes[]
			{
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
					DataTypes.SitoOrfano ,
					DataTypes.SuperficieContaminazione,
					DataTypes.EventoInquinante,
					DataTypes.UsoEffettivoSuolo,
					DataTypes.AccessibilitaSito,
					DataTypes.PotenzialeRecuperoSito,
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
					DataTypes.CriticitaAggiuntive,
			};
			int row;
			foreach (var dataType in dataTypesValida)
			{
				foreach (var col in ColumnInfos.Single(ci => ci.DataType == dataType).GetAllColumns())
				{
					// Null columns and columns without a validation name get no dropdown.
					if (string.IsNullOrWhiteSpace(col?.ValidationName))
						continue;
					if (!validationListsDone.Contains(col.ValidationName))
					{
						// Each list goes in its own ValidationColumn: the header in row 1 and the
						// items from row 2 down. With three items, they fill rows 2 to 4, and row
						// ends at 4.
						row = 1;
						wsl.Cells[$"{col.ValidationColumn}{row}"].Value = col.ValidationHeader;
						foreach (var item in col.Items)
						{
							row++;
							// A null IsUseDescrizioneShort counts as false, so the full
							// description is used.
							if (col.IsUseDescrizioneShort ?? false)
								wsl.Cells[$"{col.ValidationColumn}{row}"].Value = item.DescrizioneShort;
							else
								wsl.Cells[$"{col.ValidationColumn}{row}"].Value = item.Descrizione;
						}

						// The workbook name covers only the item rows, for example X2:X4, so the
						// header is not offered as a choice.
						ep.Workbook.Names.Add(col.ValidationName, wsl.Cells[$"{col.ValidationColumn}2:{col.ValidationColumn}{row}"]);
						validationListsDone.Add(col.ValidationName);
					}
					// Runs for every qualifying column, including those whose list was already
					// written.
					SetValidationList(ws, $"{col.Letter}2:{col.Letter}{minRowsWithValidation}", col.ValidationName);
				}
			}

			#endregion

			#region Intestazioni

			// row is reused; the headers go in row 1 of the data sheet.
			row = 1;
			int numRecords = 1;
			// Progress step 1 marks the end of setup.
			OnRefreshProgress(numRecords, (sites?.Count() ?? 0) + 2);
			await Task.Delay(5);

			// Walks every integer from Regione to NoteAltreCriticita as a DataTypes value. Each
			// value in that range needs exactly one ColumnInfos entry, or Single throws.
			for (int dt = (int)DataTypes.Regione; dt <= (int)DataTypes.NoteAltreCriticita; dt++)
			{
				foreach (var col in ColumnInfos.Single(ci => ci.DataType == (DataTypes)dt).GetAllColumns())
				{
					if (string.IsNullOrWhiteSpace(col?.Header))
						continue;
					ws.Cells[$"{col.Letter}{row}"].Value = col.Header;
					// Every column that has a header gets a fixed width of 11.
					ws.Column(ws.Cells[$"{col.Letter}{row}"].Start.Column).Width = 11;
				}
			}

			// "1:1" addresses the whole header row, so long headers wrap within the narrow
			// columns.
			ws.Cells[$"{row}:{row}"].Style.WrapText = true;

			#endregion

			#region Dati

			// A scratch list reused for each multi-valued field. It is cleared before every use.
			List<object> multiValues = new List<object>();

			if (sites != null)
				foreach (BL.Sito site in sites)
				{
					// The post-increment makes the first site report 2, the second 3, and so on.
					// This fits between setup step 1 and the final total.
					OnRefreshProgress(1 + numRecords++, (sites?.Count() ?? 0) + 2);
					await Task.Delay(5);

					// The first site lands in row 2, right under the headers.
					row++;

					ExportSetSimpleValue(ws, row, DataTypes.Regione, site.Regione?.Descrizione, minRowsWithValidation);
					ExportSetSimpleValue(ws, row, DataTypes.CodiceRegionale, site.CodiceRegionale);
					ExportSetSimpleValue(ws, row, DataTypes.Denominazione, site.Denominazione);

					ExportSetSimpleValue(ws, row, DataTypes.Bozza, site.IsDraft ? "SI" : "NO");

					// Draft sites get all three score cells as null, so the scores are left blank.
					ExportSetMultiColumnValues(ws, row, DataTypes.Punteggio, new object[] {
							site.IsDraft ? null : site.Punteggio,
							site.IsDraft ? null : site.PunteggioTecnico,
							site.IsDraft ? null : site.PunteggioAmministrativo });

					// Dates are written as dd/MM/yyyy text; a missing date gives null.
					ExportSetSimpleValue(ws, row, DataTypes.DataCompilazione, site.DataCompilazione?.ToString("dd/MM/yyyy"));

					multiValues.Clear();
					// Up to three municipalities fill six cells in pairs: "name (province code)"
					// and then the ISTAT code. A null code becomes an empty string, and absent
					// municipalities give null. One municipality yields ["X (AB)", code, null,
					// null, null, null].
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

					// These types receive a one-element array holding just the description.
					ExportSetMultiColumnValues(ws, row, DataTypes.TipoSoggetto, new object[] { site.TipoDiSoggetto?.Descrizione }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.RuoloSoggetto, new object[] { site.RuoloDiSoggetto?.Descrizione }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.FonteFinanziamento, new object[] { site.FonteFinanziamento?.Descrizione }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.TipologiaAttivitaSemp, new object[] { site.TipologiaAttivitaSemplificata?.Descrizione }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.TipologiaAttivitaComp, new object[] { site.TipologiaAttivitaCompleta?.Descrizione }, minRowsWithValidation);

					ExportSetSimpleValue(ws, row, DataTypes.DataAggiornamentoIdent, site.DataAggiornamentoSezioneIdentificativa?.ToString("dd/MM/yyyy"));

					ExportSetSimpleValue(ws, row, DataTypes.NoteIdentificativa, site.NoteIdentificativa);

					ExportSetMultiColumnValues(ws, row, DataTypes.Mise, new object[] { site.Mise?.Descrizione }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.StatoProcedurale, new object[] { site.StatoProcedurale?.Descrizione }, minRowsWithValidation);

					// The SIN pair is the membership description plus the code of the linked SIN
					// site.
					ExportSetMultiColumnValues(ws, row, DataTypes.AppartenenzaSIN, new object[] { site.AppartenenzaSin?.Descrizione, site.AppartenenzaSin_Sito?.Codice }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.AppartenenzaSIR, new object[] { site.AppartenenzaSir?.Descrizione }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.SitoOrfano, new object[] { site.SitoOrfano?.Descrizione }, minRowsWithValidation);

					ExportSetSimpleValue(ws, row, DataTypes.DataAggiornamentoAmmin, site.DataAggiornamentoSezioneAmministrativa?.ToString("dd/MM/yyyy"));

					ExportSetSimpleValue(ws, row, DataTypes.NoteAmministrativa, site.NoteAmministrativa);

					// From here on, most pairs are the field's description followed by the short
					// description of its data source.
					ExportSetMultiColumnValues(ws, row, DataTypes.SuperficieContaminazione, new object[] { site.SuperficieContaminazione?.Descrizione, site.FonteDatoSuperficieContaminazione?.DescrizioneShort }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.EventoInquinante, new object[] { site.EventoInquinante?.Descrizione, site.FonteDatoEventoInquinante?.DescrizioneShort }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.UsoEffettivoSuolo, new object[] { site.UsoEffettivoSuolo?.Descrizione, site.FonteDatoUsoEffettivoSuolo?.DescrizioneShort }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.AccessibilitaSito, new object[] { site.AccessibilitaSito?.Descrizione, site.FonteDatoAccessibilitaSito?.DescrizioneShort }, minRowsWithValidation);
					ExportSetMultiColumnValues(ws, row, DataTypes.PotenzialeRecuperoSito, new object[] { site.PotenzialeRecuperoSito?.Descrizione, site.FonteDatoPotenzialeRecuperoSito?.DescrizioneShort }, minRowsWithValidation);

					ExportSetSimpleValue(ws, row, DataTypes.NoteCaratteristicheSito, site.NoteCaratteristicheSito);

					multiValues.Clear();
					site.RilasciInquinanti?.ForEach(v => multiValues.Add(v.Descrizione));
					// Multi-valued fields are joined with "|", with null descriptions dropped. For
					// example, ["A", null, "B"] becomes "A|B", and a null list gives an empty
					// string.
					ExportSetMultiColumnValues(ws, row, DataTypes.RilascioInquinanti, new object[] { string.Join("|", multiValues.ToArray().Where(d => d != null)), site.FonteDatoRilascioInquinante?.DescrizioneShort }, minRowsWithValidation);

					multiValues.Clear();
					site.MatriciContaminante?.ForEach(v => multiValues.Add(v.Descrizione));
					ExportSetMultiColumnValues(ws, row, DataTypes.MatriceContaminante, new object[] { string.Join("|", multiValues.ToArray().Where(d => d != null)), site.FonteDatoMatriceContaminante?.DescrizioneShort }, minRowsWithValidation);

					multiValues.Clear();
					site.AltreMatrici?.ForEach(v => multiValues.Add(v.Descrizione));
					ExportSetMultiColumnValues(ws, row, DataTypes.AltraMatrice, new object[] { string.Join("|", multiValues.ToArray().Where(d => d != null)), site.FonteDatoAltraMatrice?.DescrizioneShort }, minRowsWithValidation);

					ExportSetMultiColumnValues(ws, row, DataTypes.ComplessitaContaminazione, new object[] { site.ComplessitaContaminazione?.Descrizione, site.FonteDatoComplessitaContaminazione?.DescrizioneShort }, minRowsWithValidation);

					multiValues.Clear();
					site.ClassiContaminantiTerreno?.ForEach(v => multiValues.Add(v.Descrizione));
					// Contaminant classes and contaminants use the same "|" join, written to a
					// single column with no source value.
					ExportSetSimpleValue(ws, row, DataTypes.ClassiContaminantiTerreni, string.Join("|", multiValues.ToArray().Where(d => d != null)));

					multiValues.Clear();
					site.ContaminantiTerreno?.ForEach(v => multiValues.Add(v.Descrizione));
					ExportSetSimpleValue(ws, row, DataTypes.ContaminantiTerreni, string.Join("|", multiValues.ToArray().Where(d => d != null)));

					multiValues.Clear();
					site.ClassiContaminantiAcqua?.ForEach(v => multiValues.Add(v.Descrizione));
					ExportSetSimpleValue(ws, row, DataTypes.ClassiContaminantiAcque, string.Join("|", multiValues.ToArray().Where(d => d != null)));

					multiValues.Clear();
					site.ContaminantiAcqua?.ForEach(v => multiValues.Add(v.Descrizione));
					ExportSetSimpleValue(ws, row, DataTypes.ContaminantiAcque, string.Join("|", multiValues.ToArray().Where(d => d != null)));

					ExportSetSimpleValue(ws, row, DataTypes.NoteCaratteristichePotenziale, site.NoteCaratteristichePotenziale);

					// The three assessment dates use the same dd/MM/yyyy text format.
					ExportSetSimpleValue(ws, row, DataTypes.DataAccertamentoMatriceSuolo, site.DataAccertamentoMatriceSuolo?.ToString("dd/MM/yyyy"));
					ExportSetSimpleValue(ws, row, DataTypes.DataAccertamentoMatriceAcqua, site.DataAccertamentoMatriceAcqua?.ToString("dd/MM/yyyy"));
					ExportSetSimpleValue(ws, row, DataTypes.DataAccertamentoMaterialiRiporto, site.DataAccertamentoMaterialiRiporto?.ToString("dd/MM/yyyy"));

					ExportSetMultiColumnValues(ws, row, DataTypes.SoggiacenzaFalda, new object[] { site.SoggiacenzaFalda?.Descrizione, site.FonteDatoSoggiacenzaFalda?.DescrizioneShort }, minRowsWithValidation);

					ExportSetMultiColumnValues(ws, row, DataTypes.PresenzaImpermeabili, new object[] { site.PresenzaImpermeabili?.Descrizione, site.FonteDatoPresenzaImpermeabili?.DescrizioneShort }, minRowsWithValidation);

					multiValues.Clear();
					site.UsiRisorsaIdrica?.ForEach(v => multiValues.Add(v.Descrizione));
					ExportSetMultiColumnValues(ws, row, DataTypes.UsoRisorsaIdrica, new object[] { string.Join("|", multiValues.ToArray().Where(d => d != null)), site.FonteDatoUsoRisorsaIdrica?.DescrizioneShort }, minRowsWithValidation);

					ExportSetMultiColumnValues(ws, row, DataTypes.DistanzaPozziSorgenti, new object[] { site.DistanzaPozziSorgenti?.Descrizione, site.FonteDatoDistanzaPozziSorgenti?.DescrizioneShort }, minRowsWithValidation);

					ExportSetSimpleValue(ws, row, DataTypes.NoteBersaglioFalda, site.NoteBersaglioFalda);

					ExportSetMultiColumnValues(ws, row, DataTypes.DistanzaMare, new object[] { site.DistanzaMare?.Descrizione, site.FonteDatoDistanzaMare?.DescrizioneShort }, minRowsWithValidation);

					multiValues.Clear();
					site.DistanzaCentroAbitato?.ForEach(v => multiValues.Add(v.Descrizione));
					ExportSetMultiColumnValues(ws, row, DataTypes.DistanzaCentroAbitato, new object[] { string.Join("|", multiValues.ToArray().Where(d => d != null)), site.FonteDatoDistanzaCentroAbitato?.DescrizioneShort }, minRowsWithValidation);

					ExportSetMultiColumnValues(ws, row, DataTypes.DistanzaAreeProtette, new object[] { site.DistanzaAreeProtette?.Descrizione, site.FonteDatoDistanzaAreeProtette?.DescrizioneShort }, minRowsWithValidation);

					ExportSetSimpleValue(ws, row, DataTypes.NoteAltriBersagli, site.NoteAltriBersagli);

					ExportSetMultiColumnValues(ws, row, DataTypes.SitoDissestoIdrogeologico, new object[] { site.SitoDissestoIdrogeologico?.Descrizione, site.FonteDatoSitoDissestoIdrogeologico?.DescrizioneShort }, minRowsWithValidation);

					ExportSetMultiColumnValues(ws, row, DataTypes.DiffusioneContaminazione, new object[] { site.DiffusioneContaminazione?.Descrizione, site.FonteDatoDiffusioneContaminazione?.DescrizioneShort }, minRowsWithValidation);

					multiValues.Clear();
					site.CriticitaAggiuntive?.ForEach(v => multiValues.Add(v.Descrizione));
					ExportSetMultiColumnValues(ws, row, DataTypes.CriticitaAggiuntive, new object[] { string.Join("|", multiValues.ToArray().Where(d => d != null)), site.FonteDatoCriticitaAggiuntive?.DescrizioneShort }, minRowsWithValidation);

					ExportSetSimpleValue(ws, row, DataTypes.NoteAltreCriticita, site.NoteAltreCriticita);

				}

			#endregion

			// The final progress value equals the total and signals completion.
			OnRefreshProgress((sites?.Count() ?? 0) + 2, (sites?.Count() ?? 0) + 2);

			// Writes the workbook, including the VBA project, to fileName. The using declaration
			// disposes the package when the method returns.
			ep.SaveAs(new FileInfo(fileName));
		}
	}
}
