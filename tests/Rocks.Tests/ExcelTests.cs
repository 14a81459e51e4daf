/*
 * Tests of ExcelExportImport. Sites are exported to a macro-enabled workbook and imported back. An
 * edited cell must come back as an error of its row. The comuni and SIN exports are also checked.
 * NewSito builds Lombardia sites whose values differ with n. Values serialises a site through the
 * DTS model to JSON, so the original, the imported and the saved sites compare as strings. Each
 * file sits beside the test database and is deleted in a finally block.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using OfficeOpenXml;
using Rocks.BL;
using Rocks.DTS;
using Rocks.Entities;
using Xunit;

namespace Rocks.Tests;

public class ExcelTests
{
    /// <summary>A site of Lombardia with values in every kind of column (list, fonte dato, multi-select, contaminants, dates, notes).</summary>
    internal static async Task<Sito> NewSito(int n)
    {
        // Picks the i-th value of a field and wraps with the modulo: with 3 values, i = 4 gives
        // index 1. Any n therefore yields a valid value.
        async Task<DL.Entities.Fattore> F(CampoTypes campo, int i) { var l = await Campo.GetFattori(campo); return l[i % l.Count]; }
        var contaminanti = await Contaminante.GetContaminantiByClasse(null, false, true);
        // Dates and codes include n so the two sites differ; the day 10 + n in March limits n to
        // at most 21, or the DateTime constructor throws.
        var sito = new Sito
        {
            Regione = Regione.GetRegione(3),
            CodiceRegionale = $"LOM-{n}",
            Denominazione = $"Sito {n}",
            DataCompilazione = new DateTime(2024, 3, 10 + n),
            Coordinate_N = $"45.4{n}",
            Coordinate_E = $"9.1{n}",
            SistemaDiRiferimentoCoordinate = await F(CampoTypes.SistemaRiferimentoCoordinate, n),
            ProprietaSito = await F(CampoTypes.ProprietaSito, n),
            TipoDiSoggetto = await F(CampoTypes.TipoSoggetto, n),
            Mise = await F(CampoTypes.Mise, n),
            AppartenenzaSin = await F(CampoTypes.AppartenenzaSIN, n),
            SuperficieContaminazione = await F(CampoTypes.SuperficieContaminazione, n),
            FonteDatoSuperficieContaminazione = await F(CampoTypes.FonteDato, n),
            FonteDatoRilascioInquinante = await F(CampoTypes.FonteDato, n + 1),
            SoggiacenzaFalda = await F(CampoTypes.SoggiacenzaFalda, n),
            DataAccertamentoMatriceSuolo = new DateTime(2023, 5, n + 1),
            DataAggiornamentoSezioneIdentificativa = new DateTime(2024, 1, n + 1),
            NoteIdentificativa = $"Nota {n}",
            NoteAltreCriticita = $"Altra nota {n}",
        };
        // The SIN is chosen by position in ID order, so the database needs at least n + 1 SIN
        // rows.
        sito.AppartenenzaSin_Sito = (await WorkingSession.Current.DbContext.Sin.OrderBy(s => s.ID).ToListAsync())[n];
        sito.Comuni.Add(Comune.GetComune(15146));
        // Only sites after the first get a second comune, so the sites differ in the number of
        // linked comuni.
        if (n > 0) sito.Comuni.Add(Comune.GetComune(15209));
        sito.RilasciInquinanti.Add(await F(CampoTypes.RilascioInquinanti, 0));
        sito.RilasciInquinanti.Add(await F(CampoTypes.RilascioInquinanti, n + 1));
        // n + 1 soil classes and two water contaminants starting at position n give each site
        // different multi-select contents.
        sito.ClassiContaminantiTerreno.AddRange((await Contaminante.GetClassiContaminante()).Take(n + 1));
        sito.ContaminantiAcqua.AddRange(contaminanti.Skip(n).Take(2));
        return sito;
    }

    /// <summary>
    /// Serialising the DTS model rather than the entity compares the values the workbook carries.
    /// </summary>
    internal static string Values(Sito sito) => JsonConvert.SerializeObject(new DTS.Models.Sito(sito));

    [Fact]
    public async Task ExportedSites_ImportBackWithTheSameValues()
    {
        using var db = await TestDb.CreateAsync();
        var siti = new[] { await NewSito(0), await NewSito(1) };
        var file = Path.ChangeExtension(db.FilePath, ".xlsm");
        try
        {
            await new ExcelExportImport().Export(file, siti);
            var result = await new ExcelExportImport().Import(file);

            // Row 1 holds the headers, so the two sites come back as rows 2 and 3, in export
            // order.
            Assert.Equal(new[] { 2, 3 }, result.Items.Select(i => i.NumRow));
            Assert.All(result.Items, i => Assert.False(i.Validazione.IsError));
            Assert.Equal(siti.Select(Values), result.Items.Select(i => Values(i.Sito)));

            // loaded as the import panel does it
            WorkingSession.Current.ResetDbContext();
            // Each imported site is inserted on a reset context, as in the import panel, and must
            // be accepted.
            foreach (var item in result.Items)
                Assert.True((await SitoBL.Current.Insert(item.Sito, false)).IsOk);
            // Ordering by code puts LOM-0 before LOM-1, the order of the siti array.
            var saved = (await SitoBL.Current.GetSites(3)).OrderBy(s => s.CodiceRegionale);
            Assert.Equal(siti.Select(Values), saved.Select(Values));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task ValueNotInTheLists_IsReportedAsErrorOfItsRow()
    {
        using var db = await TestDb.CreateAsync();
        var file = Path.ChangeExtension(db.FilePath, ".xlsm");
        try
        {
            await new ExcelExportImport().Export(file, new[] { await NewSito(0), await NewSito(1) });
            using (var package = new ExcelPackage(new FileInfo(file)))
            {
                var ws = package.Workbook.Worksheets["Siti"];
                // Columns are located by their header text in row 1, not by a fixed position.
                var column = ws.Cells["1:1"].First(c => c.Text == "Proprietà del sito").Start.Column;
                // Row 3 is the second site, so only its result should carry the error.
                ws.Cells[3, column].Value = "Valore non in elenco";
                // the multi-select macro sits in the sheet's own module and knows the multi-select columns
                var rilascio = ws.Cells["1:1"].First(c => c.Text == "Rilascio inquinanti").Start.Column;
                // The sheet module must compare the column number, written as a quoted string, of
                // the multi-select column.
                Assert.Contains($"= \"{rilascio}\"", package.Workbook.VbaProject.Modules[ws.Name].Code);
                package.Save();
            }

            var result = await new ExcelExportImport().Import(file);

            // The first site is untouched and stays valid; the rest of the file still imports.
            Assert.False(result.Items[0].Validazione.IsError);
            var wrong = result.Items[1];
            Assert.True(wrong.Validazione.IsError);
            // The unknown value is not kept: the field comes back null and the row carries the
            // error message.
            Assert.Null(wrong.Sito.ProprietaSito);
            Assert.Contains("Valore 'Proprietà del sito' non valido.", wrong.Validazione.GetErrors().SelectMany(e => e.Messages));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task ExportComuniAndSin_WriteTheRowsOfTheDatabase()
    {
        using var db = await TestDb.CreateAsync();
        // All comuni of province 15, which the expected rows below place in Lombardia, Milano, MI.
        var comuni = await Comune.GetComuniAsync(15);
        var sin = await db.DbContext.Sin.ToListAsync();
        var fileComuni = Path.ChangeExtension(db.FilePath, ".comuni.xlsx");
        var fileSin = Path.ChangeExtension(db.FilePath, ".sin.xlsx");
        try
        {
            await new ExcelExportImport().ExportComuni(fileComuni, comuni);
            await new ExcelExportImport().ExportSin(fileSin, sin);

            // Reads every row from 2 to the last used one and joins the cells of the given column
            // letters with ';'. If the last used row is 5, rows 2 to 5 are read.
            string[] Rows(string file, string columns)
            {
                using var package = new ExcelPackage(new FileInfo(file));
                var ws = package.Workbook.Worksheets.First();
                return Enumerable.Range(2, ws.Dimension.End.Row - 1).Select(r => string.Join(";", columns.Select(c => ws.Cells[$"{c}{r}"].Text))).ToArray();
            }
            // Columns A to E hold region, province, sigla, comune name and ISTAT code, in the
            // order GetComuniAsync returned them.
            Assert.Equal(comuni.Select(c => $"Lombardia;Milano;MI;{c.Descrizione};{c.codIstat}"), Rows(fileComuni, "ABCDE"));
            Assert.Equal(sin.Select(s => $"{s.Codice};{s.Denominazione}"), Rows(fileSin, "AB"));
        }
        finally { File.Delete(fileComuni); File.Delete(fileSin); }
    }
}
