/*
 * Turns a database site record into the business-layer Sito object that the rest of the program
 * uses. Scalar columns are copied as they are. Each stored lookup id becomes an object, either
 * through Campo.GetFattoreAsync with the matching CampoTypes category or through a query on the
 * shared WorkingSession DbContext. Each join-table collection on the record becomes a list of the
 * referenced Fattore, Contaminante or ClasseContaminante entities. The record's navigation
 * collections must already be loaded, as the SitoBL queries do with Include. Every lookup is
 * awaited in turn, so only one operation runs against the shared context at a time.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Rocks.Common;
using Rocks.DL.Entities;
using Rocks.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Rocks.BL
{
    internal partial class SitoBL
    {
        /// <summary>
        /// Builds the Sito one step after another, with one await per lookup. A record with N join
        /// rows in total costs at least N extra database queries on top of the scalar lookups.
        /// </summary>
        public async Task<Sito>  GetSitoObjFromDb(DL.Entities.Sito sitoDb)
        {
            // Stays null when sitoDb is null, so a failed lookup such as GetSite on a missing id
            // comes back as null instead of throwing here.
            Sito sito = null;
            if (sitoDb != null)
            {
                 // A null IsDisabledSelections becomes false. Regione is the first entry from
                 // GetRegioniAsync whose Id equals IdRegione, or null if none does. The other
                 // lookup-backed properties pass their stored id to GetFattoreAsync together with
                 // the CampoTypes category for that field. AppartenenzaSin_Sito is the one
                 // exception and is read straight from the Sin set by ID.
                 sito = new Sito
                {
                    ID = sitoDb.ID,
                    RankRegione = sitoDb.RankRegione,
                    IsDraft = sitoDb.IsDraft,
                    IsDisabledSelections = sitoDb.IsDisabledSelections??false,
                    Punteggio = sitoDb.Punteggio,
                    PunteggioAmministrativo = sitoDb.PunteggioAmministrativo,
                    PunteggioTecnico = sitoDb.PunteggioTecnico,
                    PunteggioNormalizzato = sitoDb.PunteggioNormalizzato,
                    PunteggioFonteDato1 = sitoDb.PunteggioFonteDato1,
                    PunteggioFonteDato2 = sitoDb.PunteggioFonteDato2,
                    PunteggioFonteDato3 = sitoDb.PunteggioFonteDato3,
                    PunteggioFonteDato4 = sitoDb.PunteggioFonteDato4,
                    PunteggioFonteDato5 = sitoDb.PunteggioFonteDato5,
                    PunteggioFonteDato6 = sitoDb.PunteggioFonteDato6,
                    DataCompilazione = sitoDb.DataCompilazione,
                    Denominazione = sitoDb.Denominazione,
                    Regione = (await Regione.GetRegioniAsync()).FirstOrDefault(r => r.Id== sitoDb.IdRegione),
                    CodiceRegionale = sitoDb.CodiceRegionale,
                    Coordinate_N = sitoDb.Coordinate_N,
                    Coordinate_E = sitoDb.Coordinate_E,
                    SistemaDiRiferimentoCoordinate = await Campo.GetFattoreAsync(CampoTypes.SistemaRiferimentoCoordinate, sitoDb.SistemaDiRiferimentoCoordinateId),
                    ProprietaSito= await Campo.GetFattoreAsync(CampoTypes.ProprietaSito, sitoDb.ProprietaSitoId),
                    TipoDiSoggetto= await Campo.GetFattoreAsync(CampoTypes.TipoSoggetto, sitoDb.TipoDiSoggettoId),
                    RuoloDiSoggetto= await Campo.GetFattoreAsync(CampoTypes.RuoloSoggetto, sitoDb.RuoloDiSoggettoId),
                    FonteFinanziamento= await Campo.GetFattoreAsync(CampoTypes.FonteFinanziamento, sitoDb.FonteFinanziamentoId),
                    TipologiaAttivitaSemplificata= await Campo.GetFattoreAsync(CampoTypes.TipologieAttivitaSemplificate, sitoDb.TipologiaAttivitaSemplificataId),
                    TipologiaAttivitaCompleta = await Campo.GetFattoreAsync(CampoTypes.TipologieAttivitaComplete, sitoDb.TipologiaAttivitaCompletaId),
                    DataAggiornamentoSezioneIdentificativa=sitoDb.DataAggiornamentoSezioneIdentificativa,
                    DataAccertamentoMatriceSuolo=sitoDb.DataAccertamentoMatriceSuolo,
                    DataAccertamentoMatriceAcqua=sitoDb.DataAccertamentoMatriceAcqua,
                    DataAccertamentoMaterialiRiporto=sitoDb.DataAccertamentoMaterialiRiporto,
                    NoteIdentificativa=sitoDb.NoteIdentificativa,
                    NoteAmministrativa=sitoDb.NoteAmministrativa,
                    NoteCaratteristicheSito=sitoDb.NoteCaratteristicheSito,
                    NoteCaratteristichePotenziale=sitoDb.NoteCaratteristichePotenziale,
                    NoteBersaglioFalda=sitoDb.NoteBersaglioFalda,
                    NoteAltriBersagli=sitoDb.NoteAltriBersagli,
                    NoteAltreCriticita=sitoDb.NoteAltreCriticita,
                    Mise= await Campo.GetFattoreAsync(CampoTypes.Mise, sitoDb.MiseId),
                    StatoProcedurale= await Campo.GetFattoreAsync(CampoTypes.StatoProcedurale, sitoDb.StatoProceduraleId),
                    AppartenenzaSin= await Campo.GetFattoreAsync(CampoTypes.AppartenenzaSIN, sitoDb.AppartenenzaSinId),
                    AppartenenzaSin_Sito=await WorkingSession.Current.DbContext.Sin.FirstOrDefaultAsync(r => r.ID == sitoDb.AppartenenzaSinIdSin),
                    AppartenenzaSir= await Campo.GetFattoreAsync(CampoTypes.AppartenenzaSIR, sitoDb.AppartenenzaSirId),
                    SitoOrfano= await Campo.GetFattoreAsync(CampoTypes.SitoOrfano, sitoDb.SitoOrfanoId),
                    DataAggiornamentoSezioneAmministrativa=sitoDb.DataAggiornamentoSezioneAmministrativa,
                    SuperficieContaminazione= await Campo.GetFattoreAsync(CampoTypes.SuperficieContaminazione, sitoDb.SuperficieContaminazioneId),
                    EventoInquinante= await Campo.GetFattoreAsync(CampoTypes.EventoInquinante, sitoDb.EventoInquinanteId),
                    UsoEffettivoSuolo= await Campo.GetFattoreAsync(CampoTypes.UsoEffettivoSuolo, sitoDb.UsoEffettivoSuoloId),
                    AccessibilitaSito= await Campo.GetFattoreAsync(CampoTypes.AccessibilitaSito, sitoDb.AccessibilitaSitoId),
                    PotenzialeRecuperoSito = await Campo.GetFattoreAsync(CampoTypes.PotenzialeRecuperoSito, sitoDb.PotenzialeRecuperoSitoId),
                    ComplessitaContaminazione= await Campo.GetFattoreAsync(CampoTypes.ComplessitaContaminazione, sitoDb.ComplessitaContaminazioneId),
                    SoggiacenzaFalda = await Campo.GetFattoreAsync(CampoTypes.SoggiacenzaFalda, sitoDb.SoggiacenzaFaldaId),
                    PresenzaImpermeabili= await Campo.GetFattoreAsync(CampoTypes.PresenzaImpermeabili, sitoDb.PresenzaImpermeabiliId),
                    DistanzaPozziSorgenti= await Campo.GetFattoreAsync(CampoTypes.DistanzaPozziSorgenti, sitoDb.DistanzaPozziSorgentiId),
                    DistanzaMare= await Campo.GetFattoreAsync(CampoTypes.DistanzaMare, sitoDb.DistanzaMareId),
                    DistanzaAreeProtette = await Campo.GetFattoreAsync(CampoTypes.DistanzaAreeProtette, sitoDb.DistanzaAreeProtetteId),
                    SitoDissestoIdrogeologico = await Campo.GetFattoreAsync(CampoTypes.SitoDissestoIdrogeologico, sitoDb.SitoDissestoIdrogeologicoId),
                    DiffusioneContaminazione = await Campo.GetFattoreAsync(CampoTypes.DiffusioneContaminazione, sitoDb.DiffusioneContaminazioneId),
                };

                //Parte Tecnica
                sito.FonteDatoSuperficieContaminazione = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoSuperficieContaminazione);
                // Every source-of-data field uses the same CampoTypes.FonteDato category and
                // differs only in which stored id it resolves. So one list of sources backs all of
                // them.
                sito.FonteDatoEventoInquinante = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoEventoInquinante);
                sito.FonteDatoUsoEffettivoSuolo = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoUsoEffettivoSuolo);
                sito.FonteDatoAccessibilitaSito = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoAccessibilitaSito);
                sito.FonteDatoPotenzialeRecuperoSito = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoPotenzialeRecuperoSito);
                sito.FonteDatoRilascioInquinante = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoRilascioInquinante);
                sito.FonteDatoMatriceContaminante = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoMatriceContaminante);
                sito.FonteDatoAltraMatrice = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoAltraMatrice);
                sito.FonteDatoComplessitaContaminazione = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoComplessitaContaminazione);
                sito.FonteDatoSoggiacenzaFalda = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoSoggiacenzaFalda);
                sito.FonteDatoPresenzaImpermeabili = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoPresenzaImpermeabili);
                sito.FonteDatoUsoRisorsaIdrica = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoUsoRisorsaIdrica);
                sito.FonteDatoDistanzaPozziSorgenti = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoDistanzaPozziSorgenti);
                sito.FonteDatoDistanzaMare = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoDistanzaMare);
                sito.FonteDatoDistanzaCentroAbitato = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoDistanzaCentroAbitato);
                sito.FonteDatoDistanzaAreeProtette = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoDistanzaAreeProtette);
                sito.FonteDatoSitoDissestoIdrogeologico = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoSitoDissestoIdrogeologico);
                sito.FonteDatoDiffusioneContaminazione = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoDiffusioneContaminazione);
                sito.FonteDatoCriticitaAggiuntive = await Campo.GetFattoreAsync(CampoTypes.FonteDato, sitoDb.FonteDatoCriticitaAggiuntive);

                // Clearing first means the list holds only rows from sitoDb, whatever the freshly
                // built Sito already contained.
                sito.Comuni.Clear();
                // Each municipality is added exactly as GetComuneAsync returns it. Unlike the
                // lists below, no null check filters it.
                foreach (DL.Entities.Sito_Comune row in sitoDb.Comuni)
                {
                    sito.Comuni.Add(await Comune.GetComuneAsync(row.ComuneId));
                }
                // This pattern repeats for every Fattore list that follows: take the id from each
                // join row, look it up in Fattori, and add it only if found.
                sito.RilasciInquinanti.Clear();
                foreach (DL.Entities.Sito_RilascioInquinanti row in sitoDb.RilascioInquinanti)
                {
                    // SingleOrDefaultAsync returns null when no Fattore has this id, and throws if
                    // more than one does. Each row costs its own query.
                    DL.Entities.Fattore item = await WorkingSession.Current.DbContext.Fattori.SingleOrDefaultAsync(r => r.ID == row.RilascioInquinantiId);
                    // Join rows that point to a Fattore no longer in the table are dropped without
                    // a trace. The resulting list can therefore be shorter than
                    // sitoDb.RilascioInquinanti.
                    if (item != null)
                    {
                        sito.RilasciInquinanti.Add(item);
                    }
                }
                // Contaminated matrices are resolved by MatriceContaminanteId, with the same
                // skip-if-missing rule.
                sito.MatriciContaminante.Clear();
                foreach (DL.Entities.Sito_MatriceContaminante row in sitoDb.MatriciContaminante)
                {
                    DL.Entities.Fattore item = await WorkingSession.Current.DbContext.Fattori.SingleOrDefaultAsync(r => r.ID == row.MatriceContaminanteId);
                    if (item != null)
                    {
                        sito.MatriciContaminante.Add(item);
                    }
                }
                // Other matrices are resolved by AltraMatriceId against the same Fattori set.
                sito.AltreMatrici.Clear();
                foreach (DL.Entities.Sito_AltraMatrice row in sitoDb.AltreMatrici)
                {
                    DL.Entities.Fattore item = await WorkingSession.Current.DbContext.Fattori.SingleOrDefaultAsync(r => r.ID == row.AltraMatriceId);
                    if (item != null)
                    {
                        sito.AltreMatrici.Add(item);
                    }
                }
                // Water-resource uses are resolved by UsoRisorsaIdricaId.
                sito.UsiRisorsaIdrica.Clear();
                foreach (DL.Entities.Sito_UsoRisorsaIdrica row in sitoDb.UsiRisorsaIdrica)
                {
                    DL.Entities.Fattore item = await WorkingSession.Current.DbContext.Fattori.SingleOrDefaultAsync(r => r.ID == row.UsoRisorsaIdricaId);
                    if (item != null)
                    {
                        sito.UsiRisorsaIdrica.Add(item);
                    }
                }
                // The database collection is DistanzeCentroAbitato, while the Sito list is
                // DistanzaCentroAbitato. Both names are used here exactly as they stand.
                sito.DistanzaCentroAbitato.Clear();
                foreach (DL.Entities.Sito_DistanzaCentroAbitato row in sitoDb.DistanzeCentroAbitato)
                {
                    DL.Entities.Fattore item = await WorkingSession.Current.DbContext.Fattori.SingleOrDefaultAsync(r => r.ID == row.DistanzaCentroAbitatoId);
                    if (item != null)
                    {
                        sito.DistanzaCentroAbitato.Add(item);
                    }
                }
                // Additional critical issues are resolved by CriticitaAggiuntivaId, with the same
                // skip-if-missing rule.
                sito.CriticitaAggiuntive.Clear();
                foreach (DL.Entities.Sito_CriticitaAggiuntiva row in sitoDb.CriticitaAggiuntive)
                {
                    DL.Entities.Fattore item = await WorkingSession.Current.DbContext.Fattori.SingleOrDefaultAsync(r => r.ID == row.CriticitaAggiuntivaId);
                    if (item != null)
                    {
                        sito.CriticitaAggiuntive.Add(item);
                    }
                }
                //Parte Tecnica: Contaminanti, Classi
                sito.ContaminantiAcqua.Clear();
                // The water and soil contaminant lists both look up the same Contaminanti set.
                // Only the join collection they read from tells them apart.
                foreach (DL.Entities.Sito_Contaminante_Acqua row in sitoDb.ContaminantiAcqua)
                {
                    DL.Entities.Contaminante item = await WorkingSession.Current.DbContext.Contaminanti.SingleOrDefaultAsync(r => r.ID == row.ContaminanteId);
                    if (item != null)
                    {
                        sito.ContaminantiAcqua.Add(item);
                    }
                }
                // Soil contaminants use ContaminanteId from the soil join rows. Ids that don't
                // resolve are skipped.
                sito.ContaminantiTerreno.Clear();
                foreach (DL.Entities.Sito_Contaminante_Terreno row in sitoDb.ContaminantiTerreno)
                {
                    DL.Entities.Contaminante item = await WorkingSession.Current.DbContext.Contaminanti.SingleOrDefaultAsync(r => r.ID == row.ContaminanteId);
                    if (item != null)
                    {
                        sito.ContaminantiTerreno.Add(item);
                    }
                }
                // The contaminant-class lists work the same way against ClassiContaminanti, one
                // for water and one for soil.
                sito.ClassiContaminantiAcqua.Clear();
                foreach (DL.Entities.Sito_ClasseContaminante_Acqua row in sitoDb.ClassiContaminantiAcqua)
                {
                    DL.Entities.ClasseContaminante item = await WorkingSession.Current.DbContext.ClassiContaminanti.SingleOrDefaultAsync(r => r.ID == row.ClasseContaminanteId);
                    if (item != null)
                    {
                        sito.ClassiContaminantiAcqua.Add(item);
                    }
                }
                // Soil contaminant classes are resolved by ClasseContaminanteId, with missing ones
                // skipped.
                sito.ClassiContaminantiTerreno.Clear();
                foreach (DL.Entities.Sito_ClasseContaminante_Terreno row in sitoDb.ClassiContaminantiTerreno)
                {
                    DL.Entities.ClasseContaminante item = await WorkingSession.Current.DbContext.ClassiContaminanti.SingleOrDefaultAsync(r => r.ID == row.ClasseContaminanteId);
                    if (item != null)
                    {
                        sito.ClassiContaminantiTerreno.Add(item);
                    }
                }
            }
            // Returns either null, for null input, or a fully populated Sito.
            return sito;
        }

    }
}
