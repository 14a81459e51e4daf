/*
 * Checks stored site records for broken references and, on request, repairs them, returning one
 * human-readable message for each failed check. ConsolidateDb first refreshes the shared session
 * context. It then loads the selected sites with their child collections and runs a fixed sequence
 * of checks on each site: region, regional code, municipalities, lookup fields and child rows.
 * When the whole table is scanned, it also looks for child rows that point to deleted sites. Each
 * repair only edits entities tracked by WorkingSession.Current.DbContext, so nothing reaches the
 * database until the single SaveChangesAsync at the end, and only when doFix is true.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.DL.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Rocks.BL
{
    /// <summary>
    /// Holds no state of its own; all data access goes through WorkingSession.Current.DbContext,
    /// which is shared with the rest of the session.
    /// </summary>
    internal class Administration
    {
        /// <summary>
        /// Validates every site, or only the one whose ID equals siteId, and returns the messages
        /// found. With doFix false the list is a report only, because every assignment and removal
        /// below sits inside a doFix branch. With doFix true the same checks run, each failure is
        /// repaired in memory, and everything is saved together at the end. The cross-table orphan
        /// scan runs only when siteId is null. An empty list means no check failed, not that
        /// nothing was fixed.
        /// </summary>
        public async Task<List<string>> ConsolidateDb(bool doFix, int? siteId = null)
        {
            // Called before any query so that the sites loaded below, and all edits to them,
            // belong to the context in place from this point on. The final SaveChangesAsync and
            // the second reset rely on that same context.
            WorkingSession.Current.ResetDbContext();
            // Gets one entry for each failed check, not for each bad row; a site with three
            // invalid municipalities adds a single message.
            List<string> errs = new List<string>();


            // Loads the sites as tracked entities, with no AsNoTracking, together with their seven
            // child collections, so that later property changes and collection removals are picked
            // up by SaveChangesAsync. When siteId is null the predicate is true for every row, so
            // all sites are loaded; when it is 5, only the site with ID 5 is loaded, and none if
            // that ID does not exist.
            List<DL.Entities.Sito> sites = await WorkingSession.Current.DbContext.Siti.Include(r => r.Comuni).Include(r => r.RilascioInquinanti).Include(r => r.MatriciContaminante).Include(r => r.AltreMatrici).Include(r => r.UsiRisorsaIdrica).Include(r => r.DistanzeCentroAbitato).Include(r => r.CriticitaAggiuntive).Where(r => !siteId.HasValue || r.ID == siteId.Value).ToListAsync();
            foreach (DL.Entities.Sito sito in sites)
            {
                // Label used in messages. The ?? operator skips only null, so an empty
                // CodiceRegionale is kept as an empty label; Denominazione is used only when the
                // code is null, and the fixed text only when both are null.
                string siteNameOrCode = sito.CodiceRegionale ?? sito.Denominazione ?? "sito senza nome";

                // A null IdRegione is turned into -1 so the lookup is a plain equality; the site
                // then counts as having no region unless some region really has ID -1. The result,
                // reg, is reused by the duplicate-code, municipality and acting-province checks
                // below.
                DL.Entities.Regione? reg = await WorkingSession.Current.DbContext.Regioni.FirstOrDefaultAsync(r => r.ID == (sito.IdRegione ?? -1));
                if (reg == null)
                {
                    errs.Add($"{siteNameOrCode}: Regione non valida");

                    // FirstAsync throws when the Regioni table is empty. After this fix reg is no
                    // longer null, so the later region-dependent checks run against the substitute
                    // region, while the label keeps the form without the region.
                    if (doFix)
                    {
                        // reimposta sulla prima Regione disponibile
                        reg = await WorkingSession.Current.DbContext.Regioni.FirstAsync();
                        sito.IdRegione = reg.ID;
                    }
                }
                else
                {
                    // Adds the region description to the label only on this path, so the messages
                    // about a site with a valid region read, for example, "ABC01 (Description)".
                    siteNameOrCode = $"{siteNameOrCode} ({reg.Descrizione})";
                }

                // Missing or whitespace-only codes are reported here, and the duplicate test in
                // the else branch is skipped for them. The repair writes a fresh GUID string,
                // which cannot collide with any other site's code.
                if (string.IsNullOrWhiteSpace(sito.CodiceRegionale))
                {
                    errs.Add($"{siteNameOrCode}: Codice regionale non valorizzato");
                    if (doFix)
                    {
                        sito.CodiceRegionale = System.Guid.NewGuid().ToString();
                    }
                }
                else if (reg != null && await WorkingSession.Current.DbContext.Siti.AsNoTracking().Where(r => r.ID != sito.ID && r.IdRegione == sito.IdRegione && r.CodiceRegionale != null && r.CodiceRegionale.Trim() == sito.CodiceRegionale.Trim()).AnyAsync())
                {
                    errs.Add($"{siteNameOrCode}: il sito ha lo stesso codice regionale di un altro sito della stessa regione");
                    if (doFix)
                    {
                        sito.CodiceRegionale = System.Guid.NewGuid().ToString();
                    }
                }

                // Municipality links are checked before the acting-province rule below, so that
                // rule sees the list after invalid links are removed when doFix is true.
                if (sito.Comuni != null)
                {
                    // Bad links are collected first and removed after the loop, because removing
                    // items from the collection while foreach walks it would break the
                    // enumeration.
                    List<Sito_Comune> invalidComuni = new List<Sito_Comune>();
                    foreach (Sito_Comune sitoComune in sito.Comuni)
                    {
                        bool invalid = false;
                        // A link is invalid when its municipality is not found.
                        Comune? com = await Comune.GetComuneAsync(sitoComune.ComuneId);
                        if (com == null)
                        {
                            invalid = true;
                        }
                        else if (sitoComune.ProvinciaId != com.Provincia.Id || sitoComune.RegioneId != com.Provincia.Regione.Id || (reg != null && sitoComune.RegioneId != reg.ID))
                        {
                            invalid = true;
                        }

                        if (invalid)
                        {
                            invalidComuni.Add(sitoComune);
                        }

                    }

                    if (invalidComuni.Any())
                    {
                        // One message covers all the bad links of the site. The removals in doFix
                        // mode are only registered in the tracked collection and are applied at
                        // save time.
                        errs.Add($"{siteNameOrCode}: il sito è associato ad un comune non valido");
                        if (doFix)
                        {
                            invalidComuni.ForEach(r => sito.Comuni.Remove(r));
                        }
                    }
                }


                // For regions flagged IsHasActingProvinces, the site must have at least one
                // municipality in a province whose IsActsAsRegione flag is set.
                if (reg != null && reg.IsHasActingProvinces)
                {
                    List<Comune> coms = new List<Comune>();

                    // Resolves each remaining link again; links whose municipality is not found
                    // are left out of coms. In report mode that includes links already reported as
                    // invalid above, since they were not removed.
                    if (sito.Comuni != null)
                    {
                        foreach (Sito_Comune sitoComune in sito.Comuni)
                        {
                            Comune com = await Comune.GetComuneAsync(sitoComune.ComuneId);
                            if (com != null) coms.Add(com);
                        }
                    }

                    // Any on an empty list is false, so a site with no municipalities, or a null
                    // collection, always fails this check for such a region.
                    if (!coms.Any(r => r.Provincia.IsActsAsRegione))
                    {
                        errs.Add($"{siteNameOrCode}: per la regione indicata, è necessario indicare anche un comune di una provincia di competenza");
                        if (doFix)
                        {
                            // Creates the collection when it was never loaded or set, so the new
                            // link below has a place to go.
                            if (sito.Comuni == null)
                            {
                                sito.Comuni = new List<Sito_Comune>();
                            }

                            // The repair picks the first province of the region with
                            // IsActsAsRegione set, then the first municipality of that province,
                            // and links the site to it with matching province and region IDs. Both
                            // First calls throw if no such province or municipality exists.
                            IList<Provincia> provs = await Provincia.GetProvinceAsync(reg.ID);
                            Provincia provinciaCompetenza = provs.Where(r => r.IsActsAsRegione).First();
                            IList<Comune> comuni = await Comune.GetComuniAsync(provinciaCompetenza.Id);
                            Comune comFirst = comuni.First();
                            sito.Comuni.Add(new Sito_Comune { ComuneId = comFirst.Id, ProvinciaId = provinciaCompetenza.Id, RegioneId = reg.ID });
                        }
                    }
                }

                // From here on, each optional lookup ID that has a value is checked with
                // Campo.GetFattoreAsync under its CampoTypes category. A null result counts as
                // invalid, and the repair clears the field to null rather than picking a
                // replacement. Fields without a value are not checked at all.
                if (sito.SistemaDiRiferimentoCoordinateId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.SistemaRiferimentoCoordinate, sito.SistemaDiRiferimentoCoordinateId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: il sistema di riferimento coordinate non è valido");
                    if (doFix)
                    {
                        sito.SistemaDiRiferimentoCoordinateId = null;
                    }
                }

                if (sito.ProprietaSitoId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.ProprietaSito, sito.ProprietaSitoId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la proprietà del sito non è valida");
                    if (doFix)
                    {
                        sito.ProprietaSitoId = null;
                    }
                }

                // The subject type and subject role fields are checked separately, each under its
                // own category, so one can be cleared while the other is kept.
                if (sito.TipoDiSoggettoId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.TipoSoggetto, sito.TipoDiSoggettoId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: il tipo di soggetto non è valido");
                    if (doFix)
                    {
                        sito.TipoDiSoggettoId = null;
                    }
                }


                if (sito.RuoloDiSoggettoId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.RuoloSoggetto, sito.RuoloDiSoggettoId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: il ruolo di soggetto non è valido");
                    if (doFix)
                    {
                        sito.RuoloDiSoggettoId = null;
                    }
                }


                if (sito.FonteFinanziamentoId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteFinanziamento, sito.FonteFinanziamentoId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte di finanziamento non è valida");
                    if (doFix)
                    {
                        sito.FonteFinanziamentoId = null;
                    }
                }


                if (sito.TipologiaAttivitaSemplificataId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.TipologieAttivitaSemplificate, sito.TipologiaAttivitaSemplificataId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la tipologia attività semplificata non è valida");
                    if (doFix)
                    {
                        sito.TipologiaAttivitaSemplificataId = null;
                    }
                }


                // The simplified and complete activity types each use their own CampoTypes
                // category; a value that is valid in one category is still reported here if it is
                // missing from the other category.
                if (sito.TipologiaAttivitaCompletaId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.TipologieAttivitaComplete, sito.TipologiaAttivitaCompletaId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la tipologia attività completa non è valida");
                    if (doFix)
                    {
                        sito.TipologiaAttivitaCompletaId = null;
                    }
                }


                if (sito.MiseId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.Mise, sito.MiseId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: il Mise non è valido");
                    if (doFix)
                    {
                        sito.MiseId = null;
                    }
                }

                if (sito.StatoProceduraleId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.StatoProcedurale, sito.StatoProceduraleId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: lo stato procedurale non è valido");
                    if (doFix)
                    {
                        sito.StatoProceduraleId = null;
                    }
                }

                if (sito.AppartenenzaSinId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.AppartenenzaSIN, sito.AppartenenzaSinId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: l'appartenenza SIN non è valida");
                    if (doFix)
                    {
                        sito.AppartenenzaSinId = null;
                    }
                }


                // The SIN code is the one reference here checked against a table, Sin, instead of
                // a Campo category. The lookup is untracked, because it only tests whether a row
                // exists.
                if (sito.AppartenenzaSinIdSin.HasValue && !await WorkingSession.Current.DbContext.Sin.AsNoTracking().AnyAsync(r => r.ID == sito.AppartenenzaSinIdSin.Value))
                {
                    errs.Add($"{siteNameOrCode}: il codice SIN di appartenenza non è valido");
                    if (doFix)
                    {
                        sito.AppartenenzaSinIdSin = null;
                    }
                }

                if (sito.AppartenenzaSirId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.AppartenenzaSIR, sito.AppartenenzaSirId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: l'appartenenza SIR non è valida");
                    if (doFix)
                    {
                        sito.AppartenenzaSirId = null;
                    }
                }

                if (sito.SitoOrfanoId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.SitoOrfano, sito.SitoOrfanoId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: il sito orfano non è valido");
                    if (doFix)
                    {
                        sito.SitoOrfanoId = null;
                    }
                }

                if (sito.SuperficieContaminazioneId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.SuperficieContaminazione, sito.SuperficieContaminazioneId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la superficie contaminazione non è valida");
                    if (doFix)
                    {
                        sito.SuperficieContaminazioneId = null;
                    }
                }
                // All FonteDato... fields share the CampoTypes.FonteDato category, so one source
                // list validates every data-source field of the site. Each one sits right after
                // the value it describes and is checked and cleared on its own.
                if (sito.FonteDatoSuperficieContaminazione.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoSuperficieContaminazione.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della superficie contaminazione non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoSuperficieContaminazione = null;
                    }
                }

                if (sito.EventoInquinanteId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.EventoInquinante, sito.EventoInquinanteId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: l'evento inquinante non è valido");
                    if (doFix)
                    {
                        sito.EventoInquinanteId = null;
                    }
                }
                if (sito.FonteDatoEventoInquinante.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoEventoInquinante.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato dell'evento inquinante non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoEventoInquinante = null;
                    }
                }

                if (sito.UsoEffettivoSuoloId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.UsoEffettivoSuolo, sito.UsoEffettivoSuoloId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: l'uso effettivo del suolo non è valido");
                    if (doFix)
                    {
                        sito.UsoEffettivoSuoloId = null;
                    }
                }
                if (sito.FonteDatoUsoEffettivoSuolo.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoUsoEffettivoSuolo.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato dell'uso effettivo del suolo non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoUsoEffettivoSuolo = null;
                    }
                }

                if (sito.AccessibilitaSitoId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.AccessibilitaSito, sito.AccessibilitaSitoId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: l'accessibilità del sito non è valida");
                    if (doFix)
                    {
                        sito.AccessibilitaSitoId = null;
                    }
                }

                if (sito.PotenzialeRecuperoSitoId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.PotenzialeRecuperoSito, sito.PotenzialeRecuperoSitoId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: il potenziale recupero del sito non è valido");
                    if (doFix)
                    {
                        sito.PotenzialeRecuperoSitoId = null;
                    }
                }
                if (sito.FonteDatoAccessibilitaSito.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoAccessibilitaSito.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato dell'accessibilità del sito non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoAccessibilitaSito = null;
                    }
                }
                if (sito.FonteDatoPotenzialeRecuperoSito.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoPotenzialeRecuperoSito.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato del potenziale recupero del sito non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoPotenzialeRecuperoSito = null;
                    }
                }


                // Collection checks follow one pattern: each child row's lookup ID is tested under
                // its category, failing rows are gathered, one message is added, and in doFix mode
                // the rows are removed from the tracked collection. The ?. passes a null ID for a
                // null entry instead of throwing here.
                if (sito.RilascioInquinanti != null)
                {
                    List<Sito_RilascioInquinanti> invalidRilasci = new List<Sito_RilascioInquinanti>();
                    foreach (Sito_RilascioInquinanti si in sito.RilascioInquinanti)
                    {
                        if (await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.RilascioInquinanti, si?.RilascioInquinantiId) == null)
                        {
                            invalidRilasci.Add(si);
                        }
                    }

                    if (invalidRilasci.Any())
                    {
                        errs.Add($"{siteNameOrCode}: il rilascio inquinanti non è valido");
                        if (doFix)
                        {
                            // Removal runs over the separate list, after the enumeration of
                            // sito.RilascioInquinanti has finished.
                            invalidRilasci.ForEach(r => sito.RilascioInquinanti.Remove(r));
                        }
                    }
                }
                // The source field of the pollutant release is checked even when the collection is
                // null or empty; the two checks are independent.
                if (sito.FonteDatoRilascioInquinante.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoRilascioInquinante.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato del rilascio inquinanti non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoRilascioInquinante = null;
                    }
                }


                // Same pattern as the pollutant releases, for the contaminated matrices and their
                // MatriceContaminanteId.
                if (sito.MatriciContaminante != null)
                {
                    List<Sito_MatriceContaminante> invalidMatrici = new List<Sito_MatriceContaminante>();
                    foreach (Sito_MatriceContaminante si in sito.MatriciContaminante)
                    {
                        if (await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.MatriceContaminante, si?.MatriceContaminanteId) == null)
                        {
                            invalidMatrici.Add(si);
                        }
                    }

                    if (invalidMatrici.Any())
                    {
                        errs.Add($"{siteNameOrCode}: la matrice contaminante non valida");
                        if (doFix)
                        {
                            invalidMatrici.ForEach(r => sito.MatriciContaminante.Remove(r));
                        }
                    }
                }
                if (sito.FonteDatoMatriceContaminante.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoMatriceContaminante.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della matrice contaminante non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoMatriceContaminante = null;
                    }
                }



                // Same pattern for the other matrices; one message stands for any number of bad
                // rows.
                if (sito.AltreMatrici != null)
                {
                    List<Sito_AltraMatrice> invalidAltreMatrici = new List<Sito_AltraMatrice>();
                    foreach (Sito_AltraMatrice si in sito.AltreMatrici)
                    {
                        if (await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.AltraMatrice, si?.AltraMatriceId) == null)
                        {
                            invalidAltreMatrici.Add(si);
                        }
                    }

                    if (invalidAltreMatrici.Any())
                    {
                        errs.Add($"{siteNameOrCode}: le altre matrici non sono valide");
                        if (doFix)
                        {
                            invalidAltreMatrici.ForEach(r => sito.AltreMatrici.Remove(r));
                        }
                    }
                }
                if (sito.FonteDatoAltraMatrice.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoAltraMatrice.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato delle altre matrici non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoAltraMatrice = null;
                    }
                }

                // Single-value fields again: the contamination complexity, groundwater depth and
                // impermeable-layer fields each pair a value with its FonteDato source.
                if (sito.ComplessitaContaminazioneId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.ComplessitaContaminazione, sito.ComplessitaContaminazioneId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la complessità contaminazione non è valida");
                    if (doFix)
                    {
                        sito.ComplessitaContaminazioneId = null;
                    }
                }
                if (sito.FonteDatoComplessitaContaminazione.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoComplessitaContaminazione.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della complessità contaminazione non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoComplessitaContaminazione = null;
                    }
                }
                if (sito.SoggiacenzaFaldaId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.SoggiacenzaFalda, sito.SoggiacenzaFaldaId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la soggiacenza falda non è valida");
                    if (doFix)
                    {
                        sito.SoggiacenzaFaldaId = null;
                    }
                }
                if (sito.FonteDatoSoggiacenzaFalda.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoSoggiacenzaFalda.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della soggiacenza falda non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoSoggiacenzaFalda = null;
                    }
                }

                if (sito.PresenzaImpermeabiliId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.PresenzaImpermeabili, sito.PresenzaImpermeabiliId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la presenza impermeabili non è valida");
                    if (doFix)
                    {
                        sito.PresenzaImpermeabiliId = null;
                    }
                }
                if (sito.FonteDatoPresenzaImpermeabili.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoPresenzaImpermeabili.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della presenza impermeabili non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoPresenzaImpermeabili = null;
                    }
                }


                // Same collection pattern for water resource uses, checked under
                // CampoTypes.UsoRisorsaIdrica.
                if (sito.UsiRisorsaIdrica != null)
                {
                    List<Sito_UsoRisorsaIdrica> invalidUsiRisorsaIdrica = new List<Sito_UsoRisorsaIdrica>();
                    foreach (Sito_UsoRisorsaIdrica si in sito.UsiRisorsaIdrica)
                    {
                        if (await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.UsoRisorsaIdrica, si?.UsoRisorsaIdricaId) == null)
                        {
                            invalidUsiRisorsaIdrica.Add(si);
                        }
                    }

                    if (invalidUsiRisorsaIdrica.Any())
                    {
                        errs.Add($"{siteNameOrCode}: l'uso della risorsa idrica non è valida");
                        if (doFix)
                        {
                            invalidUsiRisorsaIdrica.ForEach(r => sito.UsiRisorsaIdrica.Remove(r));
                        }
                    }
                }
                if (sito.FonteDatoUsoRisorsaIdrica.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoUsoRisorsaIdrica.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato dell'uso della risorsa idrica non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoUsoRisorsaIdrica = null;
                    }
                }

                if (sito.DistanzaPozziSorgentiId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.DistanzaPozziSorgenti, sito.DistanzaPozziSorgentiId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la distanza da pozzi e sorgenti non è valida");
                    if (doFix)
                    {
                        sito.DistanzaPozziSorgentiId = null;
                    }
                }
                if (sito.FonteDatoDistanzaPozziSorgenti.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoDistanzaPozziSorgenti.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della distanza da pozzi e sorgenti non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoDistanzaPozziSorgenti = null;
                    }
                }

                if (sito.DistanzaMareId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.DistanzaMare, sito.DistanzaMareId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la distanza dal mare non è valida");
                    if (doFix)
                    {
                        sito.DistanzaMareId = null;
                    }
                }
                if (sito.FonteDatoDistanzaMare.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoDistanzaMare.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della distanza dal mare non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoDistanzaMare = null;
                    }
                }


                // Same collection pattern for distances from built-up areas; unlike the other
                // distances, this one is stored as a collection of rows.
                if (sito.DistanzeCentroAbitato != null)
                {
                    List<Sito_DistanzaCentroAbitato> invalidDistanzeCentroAbitato = new List<Sito_DistanzaCentroAbitato>();
                    foreach (Sito_DistanzaCentroAbitato si in sito.DistanzeCentroAbitato)
                    {
                        if (await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.DistanzaCentroAbitato, si?.DistanzaCentroAbitatoId) == null)
                        {
                            invalidDistanzeCentroAbitato.Add(si);
                        }
                    }

                    if (invalidDistanzeCentroAbitato.Any())
                    {
                        errs.Add($"{siteNameOrCode}: la distanza dal centro abitato non è valida");
                        if (doFix)
                        {
                            invalidDistanzeCentroAbitato.ForEach(r => sito.DistanzeCentroAbitato.Remove(r));
                        }
                    }
                }
                if (sito.FonteDatoDistanzaCentroAbitato.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoDistanzaCentroAbitato.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della distanza dal centro abitato non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoDistanzaCentroAbitato = null;
                    }
                }

                if (sito.DistanzaAreeProtetteId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.DistanzaAreeProtette, sito.DistanzaAreeProtetteId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la distanza da aree protette non è valida");
                    if (doFix)
                    {
                        sito.DistanzaAreeProtetteId = null;
                    }
                }
                if (sito.FonteDatoDistanzaAreeProtette.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoDistanzaAreeProtette.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della distanza da aree protette non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoDistanzaAreeProtette = null;
                    }
                }

                if (sito.SitoDissestoIdrogeologicoId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.SitoDissestoIdrogeologico, sito.SitoDissestoIdrogeologicoId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: il sito dissesto idrogeologico non è valido");
                    if (doFix)
                    {
                        sito.SitoDissestoIdrogeologicoId = null;
                    }
                }
                if (sito.FonteDatoSitoDissestoIdrogeologico.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoSitoDissestoIdrogeologico.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato del sito dissesto idrogeologico non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoSitoDissestoIdrogeologico = null;
                    }
                }

                if (sito.DiffusioneContaminazioneId.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.DiffusioneContaminazione, sito.DiffusioneContaminazioneId.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la diffusione contaminazione non è valida");
                    if (doFix)
                    {
                        sito.DiffusioneContaminazioneId = null;
                    }
                }
                if (sito.FonteDatoDiffusioneContaminazione.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoDiffusioneContaminazione.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato della diffusione contaminazione non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoDiffusioneContaminazione = null;
                    }
                }


                // Last collection check, for additional critical issues; its FonteDato source
                // field follows.
                if (sito.CriticitaAggiuntive != null)
                {
                    List<Sito_CriticitaAggiuntiva> invalidCriticita = new List<Sito_CriticitaAggiuntiva>();
                    foreach (Sito_CriticitaAggiuntiva si in sito.CriticitaAggiuntive)
                    {
                        if (await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.CriticitaAggiuntive, si?.CriticitaAggiuntivaId) == null)
                        {
                            invalidCriticita.Add(si);
                        }
                    }

                    if (invalidCriticita.Any())
                    {
                        errs.Add($"{siteNameOrCode}: le criticità aggiuntive non sono valide");
                        if (doFix)
                        {
                            invalidCriticita.ForEach(r => sito.CriticitaAggiuntive.Remove(r));
                        }
                    }
                }
                if (sito.FonteDatoCriticitaAggiuntive.HasValue && await Campo.GetFattoreAsync(Rocks.Entities.CampoTypes.FonteDato, sito.FonteDatoCriticitaAggiuntive.Value) == null)
                {
                    errs.Add($"{siteNameOrCode}: la fonte dato delle criticità aggiuntive non è valida");
                    if (doFix)
                    {
                        sito.FonteDatoCriticitaAggiuntive = null;
                    }
                }

            }


            // The orphan scan runs only in whole-table mode, because the scope of a single site
            // cannot reveal rows left by sites that were deleted. It covers six child tables, one
            // block each. Each block reads the distinct SitoId values and runs one existence query
            // per ID.
            if (!siteId.HasValue)
            {
                // Distinct keeps the number of existence queries to one per referenced site ID.
                // With rows for sites 7, 7 and 9, only 7 and 9 are checked.
                List<int> altreMatriciSiteIds = await WorkingSession.Current.DbContext.Sito_AltreMatrici.Select(r => r.SitoId).Distinct().ToListAsync();
                foreach (int testSiteId in altreMatriciSiteIds)
                {
                    // Every block uses the same message text, so a missing site ID referenced from
                    // several tables is listed once for each table.
                    if (!await WorkingSession.Current.DbContext.Siti.Where(r => r.ID == testSiteId).AnyAsync())
                    {
                        errs.Add($"Riferimento a ID sito non esistente: {testSiteId}");
                        if (doFix)
                        {
                            // RemoveRange enumerates the query, loading the matching rows into the
                            // context and marking them deleted. They are deleted only by the
                            // SaveChangesAsync below.
                            WorkingSession.Current.DbContext.Sito_AltreMatrici.RemoveRange(WorkingSession.Current.DbContext.Sito_AltreMatrici.Where(r => r.SitoId == testSiteId));
                        }
                    }
                }

                List<int> comuniSiteIds = await WorkingSession.Current.DbContext.Sito_Comuni.Select(r => r.SitoId).Distinct().ToListAsync();
                foreach (int testSiteId in comuniSiteIds)
                {
                    if (!await WorkingSession.Current.DbContext.Siti.Where(r => r.ID == testSiteId).AnyAsync())
                    {
                        errs.Add($"Riferimento a ID sito non esistente: {testSiteId}");
                        if (doFix)
                        {
                            // Orphaned municipality links are deleted here. Site-linked rows were
                            // handled through sito.Comuni above, and rows queued here point to no
                            // loaded site.
                            WorkingSession.Current.DbContext.Sito_Comuni.RemoveRange(WorkingSession.Current.DbContext.Sito_Comuni.Where(r => r.SitoId == testSiteId));
                        }
                    }
                }

                List<int> criticitaSiteIds = await WorkingSession.Current.DbContext.Sito_CriticitaAggiuntive.Select(r => r.SitoId).Distinct().ToListAsync();
                foreach (int testSiteId in criticitaSiteIds)
                {
                    if (!await WorkingSession.Current.DbContext.Siti.Where(r => r.ID == testSiteId).AnyAsync())
                    {
                        errs.Add($"Riferimento a ID sito non esistente: {testSiteId}");
                        if (doFix)
                        {
                            // Same deletion for orphaned additional critical-issue rows.
                            WorkingSession.Current.DbContext.Sito_CriticitaAggiuntive.RemoveRange(WorkingSession.Current.DbContext.Sito_CriticitaAggiuntive.Where(r => r.SitoId == testSiteId));
                        }
                    }
                }

                List<int> distanzeSiteIds = await WorkingSession.Current.DbContext.Sito_DistanzeCentroAbitato.Select(r => r.SitoId).Distinct().ToListAsync();
                foreach (int testSiteId in distanzeSiteIds)
                {
                    if (!await WorkingSession.Current.DbContext.Siti.Where(r => r.ID == testSiteId).AnyAsync())
                    {
                        errs.Add($"Riferimento a ID sito non esistente: {testSiteId}");
                        if (doFix)
                        {
                            // Same deletion for orphaned rows of distances from built-up areas.
                            WorkingSession.Current.DbContext.Sito_DistanzeCentroAbitato.RemoveRange(WorkingSession.Current.DbContext.Sito_DistanzeCentroAbitato.Where(r => r.SitoId == testSiteId));
                        }
                    }
                }

                List<int> matriciSiteIds = await WorkingSession.Current.DbContext.Sito_MatriciContaminante.Select(r => r.SitoId).Distinct().ToListAsync();
                foreach (int testSiteId in matriciSiteIds)
                {
                    if (!await WorkingSession.Current.DbContext.Siti.Where(r => r.ID == testSiteId).AnyAsync())
                    {
                        errs.Add($"Riferimento a ID sito non esistente: {testSiteId}");
                        if (doFix)
                        {
                            // Same deletion for orphaned contaminated-matrix rows.
                            WorkingSession.Current.DbContext.Sito_MatriciContaminante.RemoveRange(WorkingSession.Current.DbContext.Sito_MatriciContaminante.Where(r => r.SitoId == testSiteId));
                        }
                    }
                }

                List<int> rilasciSiteIds = await WorkingSession.Current.DbContext.Sito_RilascioInquinanti.Select(r => r.SitoId).Distinct().ToListAsync();
                foreach (int testSiteId in rilasciSiteIds)
                {
                    if (!await WorkingSession.Current.DbContext.Siti.Where(r => r.ID == testSiteId).AnyAsync())
                    {
                        errs.Add($"Riferimento a ID sito non esistente: {testSiteId}");
                        if (doFix)
                        {
                            // Same deletion for orphaned pollutant-release rows, the last of the
                            // six tables.
                            WorkingSession.Current.DbContext.Sito_RilascioInquinanti.RemoveRange(WorkingSession.Current.DbContext.Sito_RilascioInquinanti.Where(r => r.SitoId == testSiteId));
                        }
                    }
                }

            }

            // In report mode nothing was changed, so nothing is saved. In doFix mode every
            // property change, collection removal and RemoveRange made above is written in a
            // single SaveChangesAsync call.
            if (doFix)
            {
                try
                {
                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                }
                finally
                {
                    // Runs whether or not the save throws, so a failed save does not leave its
                    // pending changes in the context used by the rest of the session. In that case
                    // the exception still propagates, and no message list is returned.
                    WorkingSession.Current.ResetDbContext();
                }
            }

            // Messages follow the order of the checks: sites in load order, then the orphan
            // blocks. In doFix mode they describe what was found before the repairs.
            return errs;
        }

    }
}
