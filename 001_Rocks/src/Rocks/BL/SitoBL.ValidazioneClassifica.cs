/*
 * Validates a site before saving, builds the database entity for a new site, recomputes regional
 * ranking positions and works out the minimum and maximum scores used to normalise the site score.
 * CheckWarningsOrErrors walks the identifying, administrative and technical sections and collects
 * every problem in one WarningErrorData. It uses CheckValori for choice fields and
 * SetDisabledSelection for references to disabled items, which also flags the site. All database
 * access goes through WorkingSession.Current.DbContext; the two methods that save reset that
 * context, log and rethrow when saving fails. Normalisation bounds are read from the
 * NormalizzazionePunteggio table when a row exists for the working region/province, otherwise
 * CalcolaNormalizzazionePunteggio computes them.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.Common.Utils;
using Rocks.DL.Entities;
using Rocks.Entities;

namespace Rocks.BL
{
    /// <summary>
    /// Esito della validazione di un sito e del calcolo del suo punteggio
    /// </summary>
    public class SiteDraftAndScoreResult
    {
        /// <summary>
        /// Errori, bozze e mancanti rilevati sui campi del sito
        /// </summary>
        public WarningErrorData CheckErrors { get; set; }
        /// <summary>
        /// Elenco degli errori, delle bozze e dei mancanti
        /// </summary>
        public WarningErrorData.WarningErrorDataInfo[] Errors { get; set; }
    }

    partial class SitoBL
    {
        private static readonly object _CurrentLock = new object();

        #region Validazione

        /// <summary>
        /// Verifica i dati del sito: i valori obbligatori mancanti rendono il sito una bozza,
        /// quelli incongruenti sono errori che ne impediscono il salvataggio.
        /// Con isImport (importazione) il codice regionale è la chiave del sito: deve essere indicato
        /// e il sito deve appartenere alla regione di lavoro.
        /// </summary>
        public async Task<WarningErrorData> CheckWarningsOrErrors(Sito sito, bool isImport = false)
        {
            var result = new WarningErrorData();
            // The flag is cleared first and only SetDisabledSelection sets it again, so after the
            // call it reflects just the disabled choices found in this run, not those of an
            // earlier validation.
            sito.IsDisabledSelections = false;

            //Sezione identificativa
            Regione regione = sito.Regione == null ? null : await Regione.GetRegioneAsync(sito.Regione.Id);
            if (regione == null)
            {
                // The two messages tell apart a region never chosen from one whose Id no longer
                // resolves.
                await result.SetErrorInfo(CampoTypes.Regione, true, sito.Regione == null ? "Regione non indicata" : "Regione non valida");
            }
            else
            {
                if (regione.IsDisabled)
                    await SetDisabledSelection(result, sito, CampoTypes.Regione, $"La regione {regione.Descrizione} non è più attiva");
                // Only on import, and only when a working region is set: a site of another region
                // is an error even if the region itself is valid.
                if (isImport && WorkingSession.Current.Regione != null && regione.Id != WorkingSession.Current.Regione.Id)
                    await result.AddErrorInfoOr(CampoTypes.Regione, true, $"La regione del sito ({regione.Descrizione}) non è la regione di lavoro");
            }

            // On import a missing code is an error, because the code identifies the site; in the
            // editor it only counts as missing, so the site can still be kept as a draft.
            if (string.IsNullOrWhiteSpace(sito.CodiceRegionale))
            {
                if (isImport)
                    await result.SetErrorInfo(CampoTypes.CodiceRegionale, true, "Codice regionale non indicato");
                else
                    await result.AddMissingInfoOr(CampoTypes.CodiceRegionale, true, "Codice regionale non indicato");
            }
            else if (!isImport && regione != null)
            {
                var codice = sito.CodiceRegionale.Trim();
                // Codes are compared trimmed and the site's own row is excluded by ID, so " AB12 "
                // and "AB12" on two sites of the same region collide, while re-saving a site with
                // its unchanged code does not.
                if (await WorkingSession.Current.DbContext.Siti.AsNoTracking().AnyAsync(r => r.ID != sito.ID && r.IdRegione == regione.Id && r.CodiceRegionale != null && r.CodiceRegionale.Trim() == codice))
                    await result.SetErrorInfo(CampoTypes.CodiceRegionale, true, $"Il codice regionale {codice} è già usato da un altro sito della stessa regione");
            }

            if (string.IsNullOrWhiteSpace(sito.Denominazione))
                await result.AddMissingInfoOr(CampoTypes.Denominazione, true, "Denominazione non indicata");

            // An empty list is only reported as missing; the loop below then does nothing.
            if (!sito.Comuni.Any())
                await result.AddMissingInfoOr(CampoTypes.Comune, true, "Comune non indicato");
            var comuni = new List<Comune>();
            // Each municipality is reloaded by Id; one that no longer resolves is reported and
            // left out of comuni, so the province check below considers only valid ones.
            foreach (var item in sito.Comuni)
            {
                var comune = await Comune.GetComuneAsync(item.Id);
                if (comune == null)
                {
                    await result.AddErrorInfoOr(CampoTypes.Comune, true, $"Il comune {item.Descrizione} non è valido");
                    continue;
                }
                comuni.Add(comune);
                // A municipality outside the region is an error and is not also checked for being
                // disabled, because of the else; a disabled municipality or province is only a
                // warning.
                if (regione != null && comune.Provincia?.Regione?.Id != regione.Id)
                    await result.AddErrorInfoOr(CampoTypes.Comune, true, $"Il comune {comune.Descrizione} non appartiene alla regione {regione.Descrizione}");
                else if (comune.IsDisabled || comune.Provincia.IsDisabled)
                    await SetDisabledSelection(result, sito, CampoTypes.Comune, $"Il comune {comune.Descrizione} non è più attivo");
            }
            // For regions with acting provinces, at least one valid municipality must lie in a
            // province that acts as a region; the check is skipped when no valid municipality
            // remains, since that case is already reported.
            if (regione != null && regione.IsHasActingProvinces && comuni.Any() && !comuni.Any(r => r.Provincia.IsActsAsRegione))
                await result.AddErrorInfoOr(CampoTypes.Comune, true, "Per la regione indicata, è necessario indicare anche un comune di una provincia di competenza");

            // Identifying choices are optional: CheckValori only verifies that any chosen value
            // exists for its field.
            await CheckValori(result, CampoTypes.SistemaRiferimentoCoordinate, false, sito.SistemaDiRiferimentoCoordinate);
            await CheckValori(result, CampoTypes.ProprietaSito, false, sito.ProprietaSito);
            await CheckValori(result, CampoTypes.TipoSoggetto, false, sito.TipoDiSoggetto);
            await CheckValori(result, CampoTypes.RuoloSoggetto, false, sito.RuoloDiSoggetto);
            await CheckValori(result, CampoTypes.FonteFinanziamento, false, sito.FonteFinanziamento);
            await CheckValori(result, CampoTypes.TipologieAttivitaSemplificate, false, sito.TipologiaAttivitaSemplificata);
            await CheckValori(result, CampoTypes.TipologieAttivitaComplete, false, sito.TipologiaAttivitaCompleta);

            //Sezione amministrativa
            await CheckValori(result, CampoTypes.Mise, true, sito.Mise);
            await CheckValori(result, CampoTypes.StatoProcedurale, true, sito.StatoProcedurale);
            await CheckValori(result, CampoTypes.AppartenenzaSIN, true, sito.AppartenenzaSin);
            await CheckValori(result, CampoTypes.AppartenenzaSIR, true, sito.AppartenenzaSir);
            await CheckValori(result, CampoTypes.SitoOrfano, true, sito.SitoOrfano);
            // The SIN code is separate from the SIN membership choice and is checked only when
            // given: it must exist and, if disabled, only flags the selection.
            if (sito.AppartenenzaSin_Sito != null)
            {
                var sin = await WorkingSession.Current.DbContext.Sin.AsNoTracking().FirstOrDefaultAsync(r => r.ID == sito.AppartenenzaSin_Sito.ID);
                if (sin == null)
                    await result.AddErrorInfoOr(CampoTypes.AppartenenzaSIN, true, "Il codice SIN di appartenenza non è valido");
                else if (sin.IsDisabled)
                    await SetDisabledSelection(result, sito, CampoTypes.AppartenenzaSIN, $"Il SIN {sin.Codice} non è più attivo");
            }

            //Sezioni tecniche: valore e fonte dato
            var campiTecnici = new (CampoTypes Campo, bool IsObbligatorio, Fattore?[] Valori, Fattore? FonteDato)[]
            {
                (CampoTypes.SuperficieContaminazione, true, new[] { sito.SuperficieContaminazione }, sito.FonteDatoSuperficieContaminazione),
                (CampoTypes.EventoInquinante, true, new[] { sito.EventoInquinante }, sito.FonteDatoEventoInquinante),
                (CampoTypes.UsoEffettivoSuolo, true, new[] { sito.UsoEffettivoSuolo }, sito.FonteDatoUsoEffettivoSuolo),
                (CampoTypes.AccessibilitaSito, true, new[] { sito.AccessibilitaSito }, sito.FonteDatoAccessibilitaSito),
                (CampoTypes.PotenzialeRecuperoSito, true, new[] { sito.PotenzialeRecuperoSito }, sito.FonteDatoPotenzialeRecuperoSito),
                (CampoTypes.RilascioInquinanti, true, sito.RilasciInquinanti.ToArray(), sito.FonteDatoRilascioInquinante),
                (CampoTypes.MatriceContaminante, true, sito.MatriciContaminante.ToArray(), sito.FonteDatoMatriceContaminante),
                (CampoTypes.AltraMatrice, false, sito.AltreMatrici.ToArray(), sito.FonteDatoAltraMatrice),
                (CampoTypes.ComplessitaContaminazione, true, new[] { sito.ComplessitaContaminazione }, sito.FonteDatoComplessitaContaminazione),
                (CampoTypes.SoggiacenzaFalda, true, new[] { sito.SoggiacenzaFalda }, sito.FonteDatoSoggiacenzaFalda),
                (CampoTypes.PresenzaImpermeabili, true, new[] { sito.PresenzaImpermeabili }, sito.FonteDatoPresenzaImpermeabili),
                (CampoTypes.UsoRisorsaIdrica, true, sito.UsiRisorsaIdrica.ToArray(), sito.FonteDatoUsoRisorsaIdrica),
                (CampoTypes.DistanzaPozziSorgenti, true, new[] { sito.DistanzaPozziSorgenti }, sito.FonteDatoDistanzaPozziSorgenti),
                (CampoTypes.DistanzaMare, true, new[] { sito.DistanzaMare }, sito.FonteDatoDistanzaMare),
                (CampoTypes.DistanzaCentroAbitato, true, sito.DistanzaCentroAbitato.ToArray(), sito.FonteDatoDistanzaCentroAbitato),
                (CampoTypes.DistanzaAreeProtette, true, new[] { sito.DistanzaAreeProtette }, sito.FonteDatoDistanzaAreeProtette),
                (CampoTypes.SitoDissestoIdrogeologico, true, new[] { sito.SitoDissestoIdrogeologico }, sito.FonteDatoSitoDissestoIdrogeologico),
                (CampoTypes.DiffusioneContaminazione, true, new[] { sito.DiffusioneContaminazione }, sito.FonteDatoDiffusioneContaminazione),
                (CampoTypes.CriticitaAggiuntive, false, sito.CriticitaAggiuntive.ToArray(), sito.FonteDatoCriticitaAggiuntive),
            };
            foreach (var campoTecnico in campiTecnici)
            {
                await CheckValori(result, campoTecnico.Campo, campoTecnico.IsObbligatorio, campoTecnico.Valori);
                var campo = await Campo.Get(campoTecnico.Campo);
                if (campoTecnico.FonteDato == null)
                {
                    // A missing data source is only a warning, and only when the field requires
                    // one and at least one value is chosen; with no value chosen there is nothing
                    // to attribute a source to.
                    if (campo.IsFonteDatoRequired && campoTecnico.Valori.Any(r => r != null))
                        await result.AddWarningInfoOr(campoTecnico.Campo, true, $"{campo.Intestazione}: fonte dato non indicata");
                }
                else if (await Campo.GetFattoreAsync(CampoTypes.FonteDato, campoTecnico.FonteDato.ID) == null)
                {
                    await result.AddErrorInfoOr(campoTecnico.Campo, true, $"{campo.Intestazione}: la fonte dato non è valida");
                }
            }

            // Contaminants and contaminant classes are checked one by one against their tables,
            // with one existence query per item, and each missing one produces its own error.
            foreach (var item in sito.ContaminantiAcqua.Where(r => !WorkingSession.Current.DbContext.Contaminanti.Any(c => c.ID == r.ID)))
                await result.AddErrorInfoOr(CampoTypes.ContaminantiAcque, true, $"Il contaminante {item.Nome} non è valido");
            foreach (var item in sito.ContaminantiTerreno.Where(r => !WorkingSession.Current.DbContext.Contaminanti.Any(c => c.ID == r.ID)))
                await result.AddErrorInfoOr(CampoTypes.ContaminantiTerreni, true, $"Il contaminante {item.Nome} non è valido");
            foreach (var item in sito.ClassiContaminantiAcqua.Where(r => !WorkingSession.Current.DbContext.ClassiContaminanti.Any(c => c.ID == r.ID)))
                await result.AddErrorInfoOr(CampoTypes.ContaminantiAcque, true, $"La classe di contaminanti {item.Nome} non è valida");
            foreach (var item in sito.ClassiContaminantiTerreno.Where(r => !WorkingSession.Current.DbContext.ClassiContaminanti.Any(c => c.ID == r.ID)))
                await result.AddErrorInfoOr(CampoTypes.ContaminantiTerreni, true, $"La classe di contaminanti {item.Nome} non è valida");

            return result;
        }

        /// <summary>
        /// Verifica che i valori scelti esistano per il campo; se il campo è obbligatorio ne segnala la mancanza
        /// </summary>
        private async Task CheckValori(WarningErrorData result, CampoTypes campoType, bool isObbligatorio, params Fattore?[] valori)
        {
            var campo = await Campo.Get(campoType);
            // When no entry is set, a mandatory field is reported once as missing and an optional
            // one produces nothing; the per-value checks are skipped either way.
            if (!valori.Any(r => r != null))
            {
                if (isObbligatorio)
                    await result.AddMissingInfoOr(campoType, true, $"{campo.Intestazione}: valore non indicato");
                return;
            }
            // Every chosen value is looked up among the field's factors; each one not found gives
            // its own error, so two invalid choices on one field give two messages.
            foreach (var valore in valori.Where(r => r != null))
            {
                if (await Campo.GetFattoreAsync(campoType, valore.ID) == null)
                    await result.AddErrorInfoOr(campoType, true, $"{campo.Intestazione}: il valore '{valore.Descrizione}' non è valido");
            }
        }

        /// <summary>
        /// Segnala una scelta che punta a un elemento disabilitato (regione, comune, SIN): il sito resta in bozza
        /// </summary>
        private async Task SetDisabledSelection(WarningErrorData result, Sito sito, CampoTypes campoType, string message)
        {
            sito.IsDisabledSelections = true;
            await result.AddWarningInfoOr(campoType, true, message);
        }

        #endregion

        #region Salvataggio

        /// <summary>
        /// Crea l'entità del database per un nuovo sito (le dipendenze sono aggiunte da RefreshDependenciesOnDb)
        /// </summary>
        public async Task<DL.Entities.Sito> GetSitoObjToDb(Sito site)
        {
            return new DL.Entities.Sito
            {
                RankRegione = site.RankRegione,
                IsDraft = site.IsDraft,
                IsDisabledSelections = site.IsDisabledSelections,
                Punteggio = site.Punteggio,
                PunteggioAmministrativo = site.PunteggioAmministrativo,
                PunteggioTecnico = site.PunteggioTecnico,
                PunteggioNormalizzato = site.PunteggioNormalizzato,
                PunteggioFonteDato1 = site.PunteggioFonteDato1,
                PunteggioFonteDato2 = site.PunteggioFonteDato2,
                PunteggioFonteDato3 = site.PunteggioFonteDato3,
                PunteggioFonteDato4 = site.PunteggioFonteDato4,
                PunteggioFonteDato5 = site.PunteggioFonteDato5,
                PunteggioFonteDato6 = site.PunteggioFonteDato6,
                DataCompilazione = site.DataCompilazione,
                Denominazione = string.IsNullOrWhiteSpace(site.Denominazione) ? null : site.Denominazione.Trim(),
                IdRegione = site.Regione?.Id,
                CodiceRegionale = string.IsNullOrWhiteSpace(site.CodiceRegionale) ? null : site.CodiceRegionale.Trim(),
                Coordinate_N = string.IsNullOrWhiteSpace(site.Coordinate_N) ? null : site.Coordinate_N.Trim(),
                Coordinate_E = string.IsNullOrWhiteSpace(site.Coordinate_E) ? null : site.Coordinate_E.Trim(),
                SistemaDiRiferimentoCoordinateId = site.SistemaDiRiferimentoCoordinate?.ID,
                ProprietaSitoId = site.ProprietaSito?.ID,
                TipoDiSoggettoId = site.TipoDiSoggetto?.ID,
                RuoloDiSoggettoId = site.RuoloDiSoggetto?.ID,
                FonteFinanziamentoId = site.FonteFinanziamento?.ID,
                TipologiaAttivitaSemplificataId = site.TipologiaAttivitaSemplificata?.ID,
                TipologiaAttivitaCompletaId = site.TipologiaAttivitaCompleta?.ID,
                DataAggiornamentoSezioneIdentificativa = site.DataAggiornamentoSezioneIdentificativa,
                NoteIdentificativa = string.IsNullOrWhiteSpace(site.NoteIdentificativa) ? null : site.NoteIdentificativa.Trim(),
                MiseId = site.Mise?.ID,
                StatoProceduraleId = site.StatoProcedurale?.ID,
                AppartenenzaSinId = site.AppartenenzaSin?.ID,
                AppartenenzaSinIdSin = site.AppartenenzaSin_Sito?.ID,
                AppartenenzaSirId = site.AppartenenzaSir?.ID,
                SitoOrfanoId = site.SitoOrfano?.ID,
                DataAggiornamentoSezioneAmministrativa = site.DataAggiornamentoSezioneAmministrativa,
                NoteAmministrativa = string.IsNullOrWhiteSpace(site.NoteAmministrativa) ? null : site.NoteAmministrativa.Trim(),
                SuperficieContaminazioneId = site.SuperficieContaminazione?.ID,
                EventoInquinanteId = site.EventoInquinante?.ID,
                UsoEffettivoSuoloId = site.UsoEffettivoSuolo?.ID,
                AccessibilitaSitoId = site.AccessibilitaSito?.ID,
                PotenzialeRecuperoSitoId = site.PotenzialeRecuperoSito?.ID,
                NoteCaratteristicheSito = string.IsNullOrWhiteSpace(site.NoteCaratteristicheSito) ? null : site.NoteCaratteristicheSito.Trim(),
                ComplessitaContaminazioneId = site.ComplessitaContaminazione?.ID,
                NoteCaratteristichePotenziale = string.IsNullOrWhiteSpace(site.NoteCaratteristichePotenziale) ? null : site.NoteCaratteristichePotenziale.Trim(),
                DataAccertamentoMatriceSuolo = site.DataAccertamentoMatriceSuolo,
                DataAccertamentoMatriceAcqua = site.DataAccertamentoMatriceAcqua,
                DataAccertamentoMaterialiRiporto = site.DataAccertamentoMaterialiRiporto,
                SoggiacenzaFaldaId = site.SoggiacenzaFalda?.ID,
                PresenzaImpermeabiliId = site.PresenzaImpermeabili?.ID,
                DistanzaPozziSorgentiId = site.DistanzaPozziSorgenti?.ID,
                NoteBersaglioFalda = string.IsNullOrWhiteSpace(site.NoteBersaglioFalda) ? null : site.NoteBersaglioFalda.Trim(),
                DistanzaMareId = site.DistanzaMare?.ID,
                DistanzaAreeProtetteId = site.DistanzaAreeProtette?.ID,
                NoteAltriBersagli = string.IsNullOrWhiteSpace(site.NoteAltriBersagli) ? null : site.NoteAltriBersagli.Trim(),
                SitoDissestoIdrogeologicoId = site.SitoDissestoIdrogeologico?.ID,
                DiffusioneContaminazioneId = site.DiffusioneContaminazione?.ID,
                NoteAltreCriticita = string.IsNullOrWhiteSpace(site.NoteAltreCriticita) ? null : site.NoteAltreCriticita.Trim(),
                FonteDatoSuperficieContaminazione = site.FonteDatoSuperficieContaminazione?.ID,
                FonteDatoEventoInquinante = site.FonteDatoEventoInquinante?.ID,
                FonteDatoUsoEffettivoSuolo = site.FonteDatoUsoEffettivoSuolo?.ID,
                FonteDatoAccessibilitaSito = site.FonteDatoAccessibilitaSito?.ID,
                FonteDatoPotenzialeRecuperoSito = site.FonteDatoPotenzialeRecuperoSito?.ID,
                FonteDatoRilascioInquinante = site.FonteDatoRilascioInquinante?.ID,
                FonteDatoMatriceContaminante = site.FonteDatoMatriceContaminante?.ID,
                FonteDatoAltraMatrice = site.FonteDatoAltraMatrice?.ID,
                FonteDatoComplessitaContaminazione = site.FonteDatoComplessitaContaminazione?.ID,
                FonteDatoSoggiacenzaFalda = site.FonteDatoSoggiacenzaFalda?.ID,
                FonteDatoPresenzaImpermeabili = site.FonteDatoPresenzaImpermeabili?.ID,
                FonteDatoUsoRisorsaIdrica = site.FonteDatoUsoRisorsaIdrica?.ID,
                FonteDatoDistanzaPozziSorgenti = site.FonteDatoDistanzaPozziSorgenti?.ID,
                FonteDatoDistanzaMare = site.FonteDatoDistanzaMare?.ID,
                FonteDatoDistanzaCentroAbitato = site.FonteDatoDistanzaCentroAbitato?.ID,
                FonteDatoDistanzaAreeProtette = site.FonteDatoDistanzaAreeProtette?.ID,
                FonteDatoSitoDissestoIdrogeologico = site.FonteDatoSitoDissestoIdrogeologico?.ID,
                FonteDatoDiffusioneContaminazione = site.FonteDatoDiffusioneContaminazione?.ID,
                FonteDatoCriticitaAggiuntive = site.FonteDatoCriticitaAggiuntive?.ID,
                Comuni = new List<Sito_Comune>(),
                RilascioInquinanti = new List<Sito_RilascioInquinanti>(),
                MatriciContaminante = new List<Sito_MatriceContaminante>(),
                AltreMatrici = new List<Sito_AltraMatrice>(),
                UsiRisorsaIdrica = new List<Sito_UsoRisorsaIdrica>(),
                DistanzeCentroAbitato = new List<Sito_DistanzaCentroAbitato>(),
                CriticitaAggiuntive = new List<Sito_CriticitaAggiuntiva>(),
                ContaminantiAcqua = new List<Sito_Contaminante_Acqua>(),
                ContaminantiTerreno = new List<Sito_Contaminante_Terreno>(),
                ClassiContaminantiAcqua = new List<Sito_ClasseContaminante_Acqua>(),
                ClassiContaminantiTerreno = new List<Sito_ClasseContaminante_Terreno>(),
            };
        }

        /// <summary>
        /// Consolida il database (verifica e, se richiesto, corregge i dati incongruenti dei siti)
        /// </summary>
        public async Task<List<string>> ConsolidateDb(bool doFix)
        {
            // Delegates to a new Administration instance; doFix is passed through unchanged and
            // the returned messages are returned as they are.
            return await new Administration().ConsolidateDb(doFix);
        }

        /// <summary>
        /// Elenco dei siti di interesse nazionale
        /// </summary>
        public async Task<List<Sin>> GetSin()
        {
            // Read without tracking, so changes made to the returned SIN objects are not saved by
            // the session context.
            return await WorkingSession.Current.DbContext.Sin.AsNoTracking().ToListAsync();
        }

        #endregion

        #region Classifica regionale

        /// <summary>
        /// Ricalcola la posizione in classifica (RankRegione) dei siti non in bozza delle regioni indicate
        /// (di tutte le regioni se non ne è indicata alcuna) e salva
        /// </summary>
        public async Task RecalculateRegionalRanking(int? idRegione = null, int? idRegioneAltra = null)
        {
            var db = WorkingSession.Current.DbContext;
            // Null arguments are dropped and a region passed twice is handled once.
            var idRegioni = new[] { idRegione, idRegioneAltra }.Where(r => r.HasValue).Select(r => r.Value).Distinct().ToList();
            if (!idRegioni.Any())
                idRegioni = await db.Siti.Where(r => r.IdRegione != null).Select(r => r.IdRegione.Value).Distinct().ToListAsync();

            foreach (var id in idRegioni)
            {
                //entità tracciate: valgono anche i punteggi aggiornati e non ancora salvati
                var siti = await db.Siti.Where(r => r.IdRegione == id).ToListAsync();
                // The counter restarts for each region, so ranks run from 1 within each region.
                int rank = 0;
                // Non-drafts sort first (false before true), then by normalised score and raw
                // score descending, with ID as a last tie-breaker so equal scores always get the
                // same order.
                foreach (var sito in siti.OrderBy(r => r.IsDraft).ThenByDescending(r => r.PunteggioNormalizzato).ThenByDescending(r => r.Punteggio).ThenBy(r => r.ID))
                {
                    // Drafts lose their rank. Example: A (norm 0.8, score 40), B (norm 0.8, score
                    // 55) and C (draft) give B = 1, A = 2, C = null.
                    sito.RankRegione = sito.IsDraft ? null : ++rank;
                }
            }

            try
            {
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // The shared context is reset before logging and rethrowing, so the caller still
                // sees the failure and later calls start from a new context.
                WorkingSession.Current.ResetDbContext();
                Logger.Current.Log($"{nameof(Rocks)}.{nameof(Rocks.BL)}.{nameof(RecalculateRegionalRanking)}", ex, Logger.LogTypes.Error);
                throw;
            }
        }

        #endregion

        #region Normalizzazione punteggio

        /// <summary>
        /// Punteggi minimo e massimo (tecnico e amministrativo) della regione/provincia di lavoro
        /// </summary>
        public async Task<NormalizzazionePunteggio> GetNormalizzazionePunteggio()
        {
            // With no working region selected, bounds are computed on the fly for the session
            // region, or region 0, and no province, and nothing is stored.
            if (!WorkingSession.Current.IsRegioneSelected())
                return await CalcolaNormalizzazionePunteggio(WorkingSession.Current.Regione?.Id ?? 0, null);

            var (idRegione, idProvincia) = GetRegioneProvinciaLavoro();
            // A stored row for the working region/province wins; without one the bounds are
            // computed but not saved here, which AggiornaValoriNormalizzazionePunteggio does.
            return await WorkingSession.Current.DbContext.NormalizzazionePunteggio.AsNoTracking().FirstOrDefaultAsync(r => r.IdRegione == idRegione && r.IdProvincia == idProvincia)
                   ?? await CalcolaNormalizzazionePunteggio(idRegione, idProvincia);
        }

        /// <summary>
        /// Calcola e salva i punteggi minimo e massimo della regione/provincia di lavoro
        /// (se già presenti, solo con forceRefresh, ad esempio dopo la modifica dei criteri regionali)
        /// </summary>
        public async Task AggiornaValoriNormalizzazionePunteggio(bool forceRefresh = false)
        {
            // Without a working region there is no key to store the row under, so nothing is done.
            if (!WorkingSession.Current.IsRegioneSelected())
                return;

            var db = WorkingSession.Current.DbContext;
            var (idRegione, idProvincia) = GetRegioneProvinciaLavoro();
            // Read with tracking, so copying the new values onto an existing row is enough for
            // SaveChangesAsync to update it.
            var row = await db.NormalizzazionePunteggio.FirstOrDefaultAsync(r => r.IdRegione == idRegione && r.IdProvincia == idProvincia);
            // An existing row is kept as is unless forceRefresh is set.
            if (row != null && !forceRefresh)
                return;

            var valori = await CalcolaNormalizzazionePunteggio(idRegione, idProvincia);
            if (row == null)
            {
                await db.NormalizzazionePunteggio.AddAsync(valori);
            }
            else
            {
                row.PminTecnica = valori.PminTecnica;
                row.PmaxTecnica = valori.PmaxTecnica;
                row.PminAmministrativa = valori.PminAmministrativa;
                row.PmaxAmministrativa = valori.PmaxAmministrativa;
            }

            try
            {
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                WorkingSession.Current.ResetDbContext();
                Logger.Current.Log($"{nameof(Rocks)}.{nameof(Rocks.BL)}.{nameof(AggiornaValoriNormalizzazionePunteggio)}", ex, Logger.LogTypes.Error);
                throw;
            }
        }

        /// <summary>
        /// Assumes a working region is set, which both callers check first; the province is part of
        /// the key only for regions with acting provinces, otherwise each region has one row.
        /// </summary>
        private (int, int?) GetRegioneProvinciaLavoro()
        {
            var regione = WorkingSession.Current.Regione;
            return (regione.Id, regione.IsHasActingProvinces ? WorkingSession.Current.Provincia?.Id : null);
        }

        /// <summary>
        /// Punteggi minimo e massimo ottenibili, calcolati come in CalcolaAggiornaPunteggio:
        /// parte tecnica dai pesi/punteggi dei fattori, parte amministrativa dai criteri regionali in vigore
        /// </summary>
        private async Task<NormalizzazionePunteggio> CalcolaNormalizzazionePunteggio(int idRegione, int? idProvincia)
        {
            var result = new NormalizzazionePunteggio { IdRegione = idRegione, IdProvincia = idProvincia };

            //Parte tecnica: campi a scelta singola e a massimo (uso risorsa idrica, distanza centro abitato), poi campi a somma (max 15 punti)
            var campiSingoli = new[] { CampoTypes.SuperficieContaminazione, CampoTypes.EventoInquinante, CampoTypes.UsoEffettivoSuolo, CampoTypes.AccessibilitaSito, CampoTypes.PotenzialeRecuperoSito,
                                       CampoTypes.ComplessitaContaminazione, CampoTypes.SoggiacenzaFalda, CampoTypes.PresenzaImpermeabili, CampoTypes.DistanzaPozziSorgenti, CampoTypes.DistanzaMare,
                                       CampoTypes.DistanzaAreeProtette, CampoTypes.SitoDissestoIdrogeologico, CampoTypes.DiffusioneContaminazione, CampoTypes.UsoRisorsaIdrica, CampoTypes.DistanzaCentroAbitato };
            foreach (var campo in campiSingoli)
            {
                // Each factor is worth Peso × Punteggio; the field adds its cheapest and dearest
                // factor. Example: products 0, 2 and 5 add 0 to the minimum and 5 to the maximum.
                // DefaultIfEmpty(0) lets a field with no factors add 0 instead of making Min
                // throw.
                var valori = (await Campo.GetFattori(campo)).Select(r => r.Peso * r.Punteggio).DefaultIfEmpty(0).ToArray();
                result.PminTecnica += valori.Min();
                result.PmaxTecnica += valori.Max();
            }
            var campiSomma = new[] { (CampoTypes.RilascioInquinanti, true), (CampoTypes.MatriceContaminante, true), (CampoTypes.AltraMatrice, false), (CampoTypes.CriticitaAggiuntive, false) };
            foreach (var (campo, isObbligatorio) in campiSomma)
            {
                var valori = (await Campo.GetFattori(campo)).Select(r => r.Peso * r.Punteggio).DefaultIfEmpty(0).ToArray();
                // A multi-choice field adds at most 15: a mandatory one needs at least one value,
                // so its minimum is its cheapest factor; an optional one can be left empty, so its
                // minimum is 0.
                result.PminTecnica += isObbligatorio ? Math.Min(15, valori.Min()) : 0;
                // The maximum chooses every positive factor, capped at 15. Example: products 6, 8
                // and 4 sum to 18, which counts as 15.
                result.PmaxTecnica += Math.Min(15, valori.Where(r => r > 0).Sum());
            }

            //Parte amministrativa: peso del campo per il punteggio del fattore
            var impostazioni = await new CriteriRegionali().Get();
            // When the regional criteria assign no score, both administrative bounds stay 0.
            if (!impostazioni.NonAssegnarePunteggio)
            {
                // Only criteria tied to a field count; each field contributes its weight times the
                // lowest and highest score its factors get.
                foreach (var criterioCampo in impostazioni.ElencoCriteri.Where(r => r.CampoId != null))
                {
                    var fattori = await Campo.GetFattori((CampoTypes)criterioCampo.CampoId.Value);
                    // A factor without a criterion scores 0. Example: weight 2 and factor scores
                    // 0, 1 and 3 add 0 to the minimum and 6 to the maximum.
                    var punteggi = fattori.Select(f => (double)(impostazioni.ElencoCriteri.FirstOrDefault(r => r.FattoreId == f.ID)?.Punteggio ?? 0)).DefaultIfEmpty(0).ToArray();
                    result.PminAmministrativa += (criterioCampo.Peso ?? 0) * punteggi.Min();
                    result.PmaxAmministrativa += (criterioCampo.Peso ?? 0) * punteggi.Max();
                }
            }
            return result;
        }

        #endregion
    }
}
