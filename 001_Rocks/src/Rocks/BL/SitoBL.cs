/*
 * Gives a single shared SitoBL instance for reading, validating, scoring and saving sites through
 * the DbContext held by WorkingSession.Current. Reads load a site record together with all its
 * join collections, then hand it to GetSitoObjFromDb. Insert and Update first call
 * SetSiteDraftAndScore, which validates the site and stops on errors. Otherwise they write the
 * entity, sync the join rows with RefreshDependenciesOnDb, and save unless told to defer. The
 * doNotCommit flag leaves the changes pending in the shared context, so a caller can batch several
 * saves and commit them itself.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rocks.DL.Entities;
using Rocks.Common.Utils;
using Rocks.Entities;

namespace Rocks.BL
{
    partial class SitoBL
    {
        #region Singleton

        /// <summary>
        /// Set lazily, the first time Current is read.
        /// </summary>
        private static SitoBL _Current;
        public static SitoBL Current
        {
            get
            {
                // This first check skips the lock on every call after the instance exists.
                if (_Current == null)
                {
                    lock (_CurrentLock)
                    {
                        // The check is repeated inside the lock, so two threads that both passed
                        // the first check still create only one instance.
                        if (_Current == null)
                        {
                            _Current = new SitoBL();
                        }
                    }
                }
                return _Current;
            }
        }
        /// <summary>
        /// Because the constructor is private, Current is the only way to get a SitoBL.
        /// </summary>
        private SitoBL() { }

        #endregion

        /// <summary>
        /// Returns every site of one region, with drafts left out when discardDrafts is true. Sites
        /// are sorted by normalized score from highest to lowest, and equal scores are sorted by
        /// ascending ID so the order stays the same. For example, scores 80 (ID 7), 80 (ID 3) and
        /// 95 come back in the order 95, then ID 3, then ID 7.
        /// </summary>
        public async Task<IEnumerable<Sito>> GetSites(int idRegione, bool discardDrafts = false)
        {
            // The Includes load every join collection that GetSitoObjFromDb walks. AsNoTracking
            // keeps these read-only entities out of the context's change tracker.
            var sitiDb = await WorkingSession.Current.DbContext.Siti
                .Include(r => r.Comuni)
                .Include(r => r.RilascioInquinanti)
                .Include(r => r.MatriciContaminante)
                .Include(r => r.AltreMatrici)
                .Include(r => r.UsiRisorsaIdrica)
                .Include(r => r.DistanzeCentroAbitato)
                .Include(r => r.CriticitaAggiuntive)
                .Include(r => r.ContaminantiAcqua)
                .Include(r => r.ContaminantiTerreno)
                .Include(r => r.ClassiContaminantiAcqua)
                .Include(r => r.ClassiContaminantiTerreno)
                .Where(r => r.IdRegione == idRegione && (!discardDrafts || !r.IsDraft))
                .OrderByDescending(r => r.PunteggioNormalizzato)
                .ThenBy(r => r.ID)
                .AsNoTracking()
                .ToArrayAsync();

            var siti = new List<Sito>();
            // Each site is mapped and awaited before the next one starts. This keeps to EF Core's
            // rule of one operation at a time per context, since the mapping itself queries the
            // same context.
            foreach (var s in sitiDb)
            {
                siti.Add(await GetSitoObjFromDb(s));
            }
            return siti;
        }
        /// <summary>
        /// Loads one site with the same Includes as GetSites. SingleOrDefaultAsync throws if more
        /// than one row matches the id.
        /// </summary>
        public async Task<Sito> GetSite(int id)
        {
            var dbSite = await WorkingSession.Current.DbContext.Siti
                .Include(r => r.Comuni)
                .Include(r => r.RilascioInquinanti)
                .Include(r => r.MatriciContaminante)
                .Include(r => r.AltreMatrici)
                .Include(r => r.UsiRisorsaIdrica)
                .Include(r => r.DistanzeCentroAbitato)
                .Include(r => r.CriticitaAggiuntive)
                .Include(r => r.ContaminantiAcqua)
                .Include(r => r.ContaminantiTerreno)
                .Include(r => r.ClassiContaminantiAcqua)
                .Include(r => r.ClassiContaminantiTerreno)
                .AsNoTracking()
                .SingleOrDefaultAsync(s => s.ID == id);
            // When no row matches, dbSite is null and the mapper returns null, so the caller gets
            // null.
            return await GetSitoObjFromDb(dbSite);
        }
        /// <summary>
        /// Runs the checks, stores the full list of error, warning and missing-data messages, and
        /// changes the site only when there is no error.
        /// </summary>
        public async Task<SiteDraftAndScoreResult> SetSiteDraftAndScore(Sito sito)
        {
            var result = new SiteDraftAndScoreResult();
            result.CheckErrors = await CheckWarningsOrErrors(sito);
            result.Errors = result.CheckErrors.GetErrorsWarningsMissings();
            // If there is an error, the site keeps its previous IsDraft value and scores.
            if (!result.CheckErrors.IsError)
            {
                // Any warning, any missing data, or disabled selections makes the site a draft.
                // For example, no error, no warning, some missing data and IsDisabledSelections
                // false still gives IsDraft = true. Drafts can then be left out of GetSites with
                // discardDrafts.
                sito.IsDraft = result.CheckErrors.IsWarning || result.CheckErrors.IsMissing || sito.IsDisabledSelections;
                await CalcolaAggiornaPunteggio(sito);
            }
            return result;
        }
        /// <summary>
        /// Adds a new site. If validation fails, it returns the result with the messages and
        /// without setting IsOk, and nothing is added to the context.
        /// </summary>
        public async Task<SaveResult> Insert(Sito site, bool doNotCommit = false)
        {
            var result = new SaveResult();

            var draftAndScoreResult = await SetSiteDraftAndScore(site);
            result.Errors = draftAndScoreResult.Errors;
            if (draftAndScoreResult.CheckErrors.IsError)
            {
                return result;
            }

            // The entity is added and then its join rows are built against it, both before any
            // save, so a single SaveChangesAsync writes them together.
            var sitoDb = await GetSitoObjToDb(site);
            await WorkingSession.Current.DbContext.Siti.AddAsync(sitoDb);

            await RefreshDependenciesOnDb(site, sitoDb);

            // When doNotCommit is true, the new entity stays pending in the shared context until
            // some later SaveChangesAsync, and site.ID is left unchanged.
            if (!doNotCommit)
            {
                try
                {
                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    // The shared context is reset before the failure is logged as critical. The
                    // bare throw then rethrows the same exception with its original stack trace.
                    WorkingSession.Current.ResetDbContext();
                    Logger.Current.Log($"{nameof(Rocks)}.{nameof(Rocks.BL)}.{nameof(Insert)}", ex, Logger.LogTypes.Critical);
                    throw;
                }
                // sitoDb.ID is read only after the save, which is where the new record's id is
                // taken from.
                site.ID = sitoDb.ID;
            }
            result.IsOk = true;
            return result;
        }
        /// <summary>
        /// Overwrites an existing site with the values of site, using the same validation gate,
        /// join sync and deferred-commit option as Insert.
        /// </summary>
        public async Task<SaveResult> Update(Sito site, bool doNotCommit = false)
        {
            var result = new SaveResult();

            var draftAndScoreResult = await SetSiteDraftAndScore(site);
            result.Errors = draftAndScoreResult.Errors;
            if (draftAndScoreResult.CheckErrors.IsError)
            {
                return result;
            }

            // This load is tracked, with no AsNoTracking, so the assignments below are detected
            // and written by SaveChangesAsync. The Includes give RefreshDependenciesOnDb the
            // current join rows to compare against.
            var sitoDb = await WorkingSession.Current.DbContext.Siti
                .Include(r => r.Comuni)
                .Include(r => r.RilascioInquinanti)
                .Include(r => r.MatriciContaminante)
                .Include(r => r.AltreMatrici)
                .Include(r => r.UsiRisorsaIdrica)
                .Include(r => r.DistanzeCentroAbitato)
                .Include(r => r.CriticitaAggiuntive)
                .Include(r => r.ContaminantiAcqua)
                .Include(r => r.ContaminantiTerreno)
                .Include(r => r.ClassiContaminantiAcqua)
                .Include(r => r.ClassiContaminantiTerreno)
                .SingleOrDefaultAsync(s => s.ID == site.ID);

            // Copies the draft flag and scores that SetSiteDraftAndScore has just set on site.
            sitoDb.RankRegione = site.RankRegione;
            sitoDb.IsDraft = site.IsDraft;
            sitoDb.IsDisabledSelections = site.IsDisabledSelections;
            sitoDb.Punteggio = site.Punteggio;
            sitoDb.PunteggioAmministrativo = site.PunteggioAmministrativo;
            sitoDb.PunteggioTecnico = site.PunteggioTecnico;
            sitoDb.PunteggioNormalizzato = site.PunteggioNormalizzato;
            sitoDb.PunteggioFonteDato1 = site.PunteggioFonteDato1;
            sitoDb.PunteggioFonteDato2 = site.PunteggioFonteDato2;
            sitoDb.PunteggioFonteDato3 = site.PunteggioFonteDato3;
            sitoDb.PunteggioFonteDato4 = site.PunteggioFonteDato4;
            sitoDb.PunteggioFonteDato5 = site.PunteggioFonteDato5;
            sitoDb.PunteggioFonteDato6 = site.PunteggioFonteDato6;
            sitoDb.DataCompilazione = site.DataCompilazione;
            // Text fields are stored trimmed, and null or whitespace-only text is stored as null.
            // For example, "  Cava Nord " becomes "Cava Nord", and "   " becomes null.
            sitoDb.Denominazione = string.IsNullOrWhiteSpace(site.Denominazione) ? null : site.Denominazione.Trim();
            // A null Regione leaves the stored IdRegione as it was. The lookup fields below work
            // differently: a null value on site clears their stored id.
            if (site.Regione != null) sitoDb.IdRegione = site.Regione.Id;
            sitoDb.CodiceRegionale = string.IsNullOrWhiteSpace(site.CodiceRegionale) ? null : site.CodiceRegionale.Trim();
            sitoDb.Coordinate_N = string.IsNullOrWhiteSpace(site.Coordinate_N) ? null : site.Coordinate_N.Trim();
            sitoDb.Coordinate_E = string.IsNullOrWhiteSpace(site.Coordinate_E) ? null : site.Coordinate_E.Trim();
            // Each lookup object is saved by its ID alone, and a null object gives a null id.
            sitoDb.SistemaDiRiferimentoCoordinateId = site.SistemaDiRiferimentoCoordinate?.ID;
            sitoDb.ProprietaSitoId = site.ProprietaSito?.ID;
            sitoDb.TipoDiSoggettoId = site.TipoDiSoggetto?.ID;
            sitoDb.RuoloDiSoggettoId = site.RuoloDiSoggetto?.ID;
            sitoDb.FonteFinanziamentoId = site.FonteFinanziamento?.ID;
            sitoDb.TipologiaAttivitaSemplificataId = site.TipologiaAttivitaSemplificata?.ID;
            sitoDb.TipologiaAttivitaCompletaId = site.TipologiaAttivitaCompleta?.ID;
            sitoDb.DataAggiornamentoSezioneIdentificativa = site.DataAggiornamentoSezioneIdentificativa;
            sitoDb.NoteIdentificativa = string.IsNullOrWhiteSpace(site.NoteIdentificativa) ? null : site.NoteIdentificativa.Trim();
            sitoDb.MiseId = site.Mise?.ID;
            sitoDb.StatoProceduraleId = site.StatoProcedurale?.ID;
            sitoDb.AppartenenzaSinId = site.AppartenenzaSin?.ID;
            sitoDb.AppartenenzaSinIdSin = site.AppartenenzaSin_Sito?.ID;
            sitoDb.AppartenenzaSirId = site.AppartenenzaSir?.ID;
            sitoDb.SitoOrfanoId = site.SitoOrfano?.ID;
            sitoDb.DataAggiornamentoSezioneAmministrativa = site.DataAggiornamentoSezioneAmministrativa;
            sitoDb.NoteAmministrativa = string.IsNullOrWhiteSpace(site.NoteAmministrativa) ? null : site.NoteAmministrativa.Trim();
            sitoDb.SuperficieContaminazioneId = site.SuperficieContaminazione?.ID;
            sitoDb.EventoInquinanteId = site.EventoInquinante?.ID;
            sitoDb.UsoEffettivoSuoloId = site.UsoEffettivoSuolo?.ID;
            sitoDb.AccessibilitaSitoId = site.AccessibilitaSito?.ID;
            sitoDb.PotenzialeRecuperoSitoId = site.PotenzialeRecuperoSito?.ID;
            sitoDb.NoteCaratteristicheSito = string.IsNullOrWhiteSpace(site.NoteCaratteristicheSito) ? null : site.NoteCaratteristicheSito.Trim();
            sitoDb.ComplessitaContaminazioneId = site.ComplessitaContaminazione?.ID;
            sitoDb.NoteCaratteristichePotenziale = string.IsNullOrWhiteSpace(site.NoteCaratteristichePotenziale) ? null : site.NoteCaratteristichePotenziale.Trim();
            sitoDb.DataAccertamentoMatriceSuolo = site.DataAccertamentoMatriceSuolo;
            sitoDb.DataAccertamentoMatriceAcqua = site.DataAccertamentoMatriceAcqua;
            sitoDb.DataAccertamentoMaterialiRiporto = site.DataAccertamentoMaterialiRiporto;
            sitoDb.SoggiacenzaFaldaId = site.SoggiacenzaFalda?.ID;
            sitoDb.PresenzaImpermeabiliId = site.PresenzaImpermeabili?.ID;
            sitoDb.DistanzaPozziSorgentiId = site.DistanzaPozziSorgenti?.ID;
            sitoDb.NoteBersaglioFalda = string.IsNullOrWhiteSpace(site.NoteBersaglioFalda) ? null : site.NoteBersaglioFalda.Trim();
            sitoDb.DistanzaMareId = site.DistanzaMare?.ID;
            sitoDb.DistanzaAreeProtetteId = site.DistanzaAreeProtette?.ID;
            sitoDb.NoteAltriBersagli = string.IsNullOrWhiteSpace(site.NoteAltriBersagli) ? null : site.NoteAltriBersagli.Trim();
            sitoDb.SitoDissestoIdrogeologicoId = site.SitoDissestoIdrogeologico?.ID;
            sitoDb.DiffusioneContaminazioneId = site.DiffusioneContaminazione?.ID;
            sitoDb.NoteAltreCriticita = string.IsNullOrWhiteSpace(site.NoteAltreCriticita) ? null : site.NoteAltreCriticita.Trim();
            // All the source-of-data fields are saved as the ID of their FonteDato entry.
            sitoDb.FonteDatoSuperficieContaminazione = site.FonteDatoSuperficieContaminazione?.ID;
            sitoDb.FonteDatoEventoInquinante = site.FonteDatoEventoInquinante?.ID;
            sitoDb.FonteDatoUsoEffettivoSuolo = site.FonteDatoUsoEffettivoSuolo?.ID;
            sitoDb.FonteDatoAccessibilitaSito = site.FonteDatoAccessibilitaSito?.ID;
            sitoDb.FonteDatoPotenzialeRecuperoSito = site.FonteDatoPotenzialeRecuperoSito?.ID;
            sitoDb.FonteDatoRilascioInquinante = site.FonteDatoRilascioInquinante?.ID;
            sitoDb.FonteDatoMatriceContaminante = site.FonteDatoMatriceContaminante?.ID;
            sitoDb.FonteDatoAltraMatrice = site.FonteDatoAltraMatrice?.ID;
            sitoDb.FonteDatoComplessitaContaminazione = site.FonteDatoComplessitaContaminazione?.ID;
            sitoDb.FonteDatoSoggiacenzaFalda = site.FonteDatoSoggiacenzaFalda?.ID;
            sitoDb.FonteDatoPresenzaImpermeabili = site.FonteDatoPresenzaImpermeabili?.ID;
            sitoDb.FonteDatoUsoRisorsaIdrica = site.FonteDatoUsoRisorsaIdrica?.ID;
            sitoDb.FonteDatoDistanzaPozziSorgenti = site.FonteDatoDistanzaPozziSorgenti?.ID;
            sitoDb.FonteDatoDistanzaMare = site.FonteDatoDistanzaMare?.ID;
            sitoDb.FonteDatoDistanzaCentroAbitato = site.FonteDatoDistanzaCentroAbitato?.ID;
            sitoDb.FonteDatoDistanzaAreeProtette = site.FonteDatoDistanzaAreeProtette?.ID;
            sitoDb.FonteDatoSitoDissestoIdrogeologico = site.FonteDatoSitoDissestoIdrogeologico?.ID;
            sitoDb.FonteDatoDiffusioneContaminazione = site.FonteDatoDiffusioneContaminazione?.ID;
            sitoDb.FonteDatoCriticitaAggiuntive = site.FonteDatoCriticitaAggiuntive?.ID;

            // Join rows are synced after the scalar copy, against the tracked entity loaded above.
            await RefreshDependenciesOnDb(site, sitoDb);

            if (!doNotCommit)
            {
                try
                {
                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    // A failed save resets the context, logs, and rethrows, as in Insert. No id
                    // needs copying back here.
                    WorkingSession.Current.ResetDbContext();
                    Logger.Current.Log($"{nameof(Rocks)}.{nameof(Rocks.BL)}.{nameof(Update)}", ex, Logger.LogTypes.Critical);
                    throw;
                }
            }
            // IsOk is also set when doNotCommit deferred the save. In that case it means the
            // changes were validated and staged, not that they are stored yet.
            result.IsOk = true;
            return result;
        }
    }
}
