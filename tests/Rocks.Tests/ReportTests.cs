/*
 * Tests ReportManager.Export. Two region 12 sites go to a PDF, and the text is read back from the
 * page content streams. The checks cover landscape pages, sites in rank order, the comune name,
 * and the MISE description. A section's headers must appear only when ColumnsVisibility turns that
 * section on. An export with no columns selected must still write one page.
 */
using Microsoft.EntityFrameworkCore;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Rocks.BL;
using Rocks.Entities;
using Rocks.Report;
using Rocks.Report.PdfSiti;
using Xunit;
using Sito = Rocks.DL.Entities.Sito;
using Sito_Comune = Rocks.DL.Entities.Sito_Comune;

namespace Rocks.Tests;

public class ReportTests
{
    [Fact]
    public async Task ExportPdf_SitesInRankOrder_OnlyVisibleSectionsHeaded_NoColumnsStillWrites()
    {
        using var db = await TestDb.CreateAsync();
        db.Session.Regione = Regione.GetRegione(12);
        // Only the first site gets this MISE value, so its description can only come from that
        // site's row.
        var mise = await db.DbContext.Fattori.FirstAsync(f => f.CampoId == (int)CampoTypes.Mise);
        // Beta is added second but has rank 1, so it must still be printed first.
        db.DbContext.Siti.AddRange(
            new Sito { Denominazione = "Ex cava Alfa", CodiceRegionale = "RM-1", IdRegione = 12, Punteggio = 10, PunteggioNormalizzato = 0.4, RankRegione = 2, MiseId = mise.ID,
                       Comuni = [new Sito_Comune { RegioneId = 12, ProvinciaId = 58, ComuneId = 58091 }] },
            new Sito { Denominazione = "Discarica Beta", CodiceRegionale = "RM-2", IdRegione = 12, Punteggio = 20, PunteggioNormalizzato = 0.9, RankRegione = 1,
                       Comuni = [new Sito_Comune { RegioneId = 12, ProvinciaId = 58, ComuneId = 58091 }] });
        await db.DbContext.SaveChangesAsync();
        // the rows as the grid hands them over
        var sites = await db.DbContext.Siti.Include(r => r.Comuni).AsNoTracking().ToListAsync();
        string file = Path.Combine(Path.GetTempPath(), "rocks-report-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            // Turns on the base section, section 2 and the data-source columns, leaving section 3
            // off.
            await new ReportManager().Export(file, sites, new ColumnsVisibility(RankingTypes.Regionale) { SezioneBase = true, Sezione2 = true, FontiDato = true });

            var document = PdfReader.Open(file, PdfDocumentOpenMode.Import);
            // Width greater than height means landscape pages.
            Assert.True(document.Pages[0].Width.Point > document.Pages[0].Height.Point);
            var parts = new List<string>();
            // Collects every string operand, descending into sequences and operator operands. Text
            // can be split over several strings, so the checks search the joined result.
            void Walk(CObject o)
            {
                if (o is CString s) parts.Add(s.Value);
                else if (o is CSequence q) foreach (var c in q) Walk(c);
                else if (o is COperator op) foreach (var c in op.Operands) Walk(c);
            }
            foreach (var page in document.Pages)
                Walk(ContentReader.ReadContent(page));
            string text = string.Join(" ", parts);

            // Beta's index must lie between 0 and Alfa's index: it fails if Beta is missing or
            // comes after Alfa.
            Assert.InRange(text.IndexOf("Discarica Beta"), 0, text.IndexOf("Ex cava Alfa"));
            Assert.Contains("Roma", text);
            Assert.Contains(mise.Descrizione, text);
            // The short headers of section 2 must be present and those of section 3 absent.
            foreach (var campo in await Campo.GetCampiSezione(2))
                Assert.Contains(campo.IntestazioneBreve, text);
            foreach (var campo in await Campo.GetCampiSezione(3))
                Assert.DoesNotContain(campo.IntestazioneBreve, text);

            // Default visibility selects no optional columns, yet the file is written with one
            // page.
            await new ReportManager().Export(file, sites, new ColumnsVisibility(RankingTypes.Regionale));
            Assert.Equal(1, PdfReader.Open(file, PdfDocumentOpenMode.Import).PageCount);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
