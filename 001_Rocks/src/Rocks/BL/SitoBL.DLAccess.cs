/*
 * Part of SitoBL that edits sites through the shared DbContext of WorkingSession.Current.
 * RefreshDependenciesOnDb rewrites a stored site's link collections from an in-memory Sito and
 * does not save. Delete removes a site and saves at once unless the caller asks it to wait, so
 * several changes can be committed together.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.DL;
using Rocks.DL.Entities;
using Rocks.Common.Utils;
using Rocks.Common;

namespace Rocks.BL
{
    partial class SitoBL
    {
        private async Task RefreshDependenciesOnDb(Sito site, Rocks.DL.Entities.Sito siteDb)
        {
            // All eleven collections are emptied before refilling, so the stored links end up
            // matching the source exactly: a site linked to three comuni before and two now keeps
            // only those two.
            siteDb.Comuni.Clear();
            siteDb.RilascioInquinanti.Clear();
            siteDb.MatriciContaminante.Clear();
            siteDb.AltreMatrici.Clear();
            siteDb.UsiRisorsaIdrica.Clear();
            siteDb.DistanzeCentroAbitato.Clear();
            siteDb.CriticitaAggiuntive.Clear();

            siteDb.ContaminantiAcqua.Clear();
            siteDb.ContaminantiTerreno.Clear();
            siteDb.ClassiContaminantiAcqua.Clear();
            siteDb.ClassiContaminantiTerreno.Clear();

            // Each link row holds only the foreign key of the source item, one row per item in the
            // source list.
            foreach (Fattore f in site.RilasciInquinanti)
                siteDb.RilascioInquinanti.Add(new Sito_RilascioInquinanti() { RilascioInquinantiId = f.ID });

            foreach (Fattore f in site.MatriciContaminante)
                siteDb.MatriciContaminante.Add(new Sito_MatriceContaminante() { MatriceContaminanteId = f.ID });

            foreach (Fattore f in site.AltreMatrici)
                siteDb.AltreMatrici.Add(new Sito_AltraMatrice() { AltraMatriceId = f.ID });

            foreach (Fattore f in site.UsiRisorsaIdrica)
                siteDb.UsiRisorsaIdrica.Add(new Sito_UsoRisorsaIdrica() { UsoRisorsaIdricaId = f.ID });

            foreach (Fattore f in site.DistanzaCentroAbitato)
                siteDb.DistanzeCentroAbitato.Add(new Sito_DistanzaCentroAbitato() { DistanzaCentroAbitatoId = f.ID });

            foreach (Fattore f in site.CriticitaAggiuntive)
                siteDb.CriticitaAggiuntive.Add(new Sito_CriticitaAggiuntiva() { CriticitaAggiuntivaId = f.ID });

            // Besides the comune ID, the link stores the province and region IDs, so each comune
            // needs Provincia and Provincia.Regione loaded and non-null.
            foreach (var c in site.Comuni)
                siteDb.Comuni.Add(
                    new Sito_Comune()
                    {
                        ComuneId = c.Id,
                        ProvinciaId = c.Provincia.Id,
                        RegioneId = c.Provincia.Regione.Id,
                    });

            foreach (DL.Entities.Contaminante cont in site.ContaminantiAcqua)
                siteDb.ContaminantiAcqua.Add(new Sito_Contaminante_Acqua() { ContaminanteId = cont.ID });

            foreach (DL.Entities.Contaminante cont in site.ContaminantiTerreno)
                siteDb.ContaminantiTerreno.Add(new Sito_Contaminante_Terreno() { ContaminanteId = cont.ID });

            foreach (ClasseContaminante cont in site.ClassiContaminantiAcqua)
                siteDb.ClassiContaminantiAcqua.Add(new Sito_ClasseContaminante_Acqua() { ClasseContaminanteId = cont.ID });

            foreach (ClasseContaminante cont in site.ClassiContaminantiTerreno)
                siteDb.ClassiContaminantiTerreno.Add(new Sito_ClasseContaminante_Terreno() { ClasseContaminanteId = cont.ID });
        }

        public async Task Delete(int siteId, bool doNotCommit = false)
        {
            // SingleOrDefaultAsync throws if more than one site has this ID.
            var sito = await WorkingSession.Current.DbContext.Siti.SingleOrDefaultAsync(s => s.ID == siteId);
            WorkingSession.Current.DbContext.Siti.Remove(sito);

            // Passing doNotCommit as true leaves the removal pending until the caller saves the
            // context.
            if (!doNotCommit)
            {
                try
                {
                    WorkingSession.Current.DbContext.SaveChanges();
                }
                catch (Exception ex)
                {
                    // The context is reset before the exception is logged and rethrown unchanged
                    // to the caller.
                    WorkingSession.Current.ResetDbContext();
                    Logger.Current.Log("Rocks.BL.Delete", ex, Logger.LogTypes.Error);
                    throw;
                }
            }
        }
    }
}
