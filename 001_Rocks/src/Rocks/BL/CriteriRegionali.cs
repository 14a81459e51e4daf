/*
 * Loads and stores the scoring criteria for the region selected in the working session, and also
 * for the province when the region uses provinces: a weight per administrative field and points
 * per factor. Get falls back to the default rows with no region when no custom rows exist, and
 * flags whether every score is zero. Save either deletes the custom rows to revert to defaults, or
 * writes one Peso row per field and one Punteggio row per factor through SetPeso and SetPunteggio.
 * Save only stages changes in the DbContext and does not call SaveChanges.
 */
using Rocks.DL.Entities;
using Rocks.Entities;

using Microsoft.EntityFrameworkCore;

namespace Rocks.BL
{
    public class CriteriRegionali
    {
        /// <summary>
        /// Recupera le impostazioni per la regione selezionata.
        /// </summary>
        public async Task<DatiImpostazioni> Get()
        {
            DatiImpostazioni impostazioni = new DatiImpostazioni();

            List<DL.Entities.CriteriRegionali> criteriPersonalizzati;
            // Without a selected region no custom lookup is tried, and the defaults are used.
            if (WorkingSession.Current.IsRegioneSelected() == false)
            {
                criteriPersonalizzati = null;
            }
            else if (WorkingSession.Current.Regione.IsHasActingProvinces)
            {
                criteriPersonalizzati = await WorkingSession.Current.DbContext.CriteriRegionali.Where(r => r.IdRegione == WorkingSession.Current.Regione.Id && r.IdProvincia == WorkingSession.Current.Provincia.Id && r.Disabilitato == false).ToListAsync();
            }
            else
            {
                // IdProvincia is not filtered here, so rows for any province of the region match.
                criteriPersonalizzati = await WorkingSession.Current.DbContext.CriteriRegionali.Where(r => r.IdRegione == WorkingSession.Current.Regione.Id && r.Disabilitato == false).ToListAsync();
            }


            // Defaults are rows with a null IdRegione. UtilizzaDefault tells callers and Save that
            // no custom set exists.
            if (criteriPersonalizzati == null || criteriPersonalizzati.Any() == false)
            {
                criteriPersonalizzati = await WorkingSession.Current.DbContext.CriteriRegionali.Where(r => r.IdRegione == null && r.Disabilitato == false).ToListAsync();
                impostazioni.UtilizzaDefault = true;
            }
            else
            {
                // Nulls count as zero. For example, rows with Peso null and Punteggio 0 sum to 0,
                // which marks the set as saved without scoring.
                if (criteriPersonalizzati.Sum(r => r.Peso.GetValueOrDefault() + r.Punteggio.GetValueOrDefault()) == 0)
                {
                    impostazioni.NonAssegnarePunteggio = true;
                }

            }

            impostazioni.ElencoCriteri.AddRange(criteriPersonalizzati);



            return impostazioni;
        }


        public async Task Save(DatiImpostazioni impostazioni)
        {
            var idRegione = WorkingSession.Current.Regione.Id;
            // Null for regions without acting provinces. EF Core translates a comparison with a
            // null variable into IS NULL, so region-wide rows match.
            int? idProvincia = WorkingSession.Current.Regione.IsHasActingProvinces ? WorkingSession.Current.Provincia.Id : null;

            if (impostazioni.UtilizzaDefault == true)
            {
                // Removing the custom rows makes the next Get fall back to the defaults.
                WorkingSession.Current.DbContext.CriteriRegionali.RemoveRange(WorkingSession.Current.DbContext.CriteriRegionali.Where(r => r.IdRegione == idRegione && r.IdProvincia == idProvincia));
            }
            else
            {
                // Fields with no factors are skipped, so they get neither a Peso row nor Punteggio
                // rows.
                var campiAmministrativi = await Campo.GetCampiSezione(SezioneTypes.Amministrativa);
                foreach (DL.Entities.Campo campo in campiAmministrativi)
                {
                    // The cast relies on the field ID equalling its CampoTypes value.
                    var fattori = await Campo.GetFattori((Rocks.Entities.CampoTypes)campo.ID);
                    if (fattori.Any())
                    {
                        double peso = 0;
                        if (impostazioni.NonAssegnarePunteggio == false)
                        {
                            // Takes the weight of the first matching criterion. A missing row or a
                            // null Peso gives 0, the same value stored when scoring is disabled.
                            peso = impostazioni.ElencoCriteri.Where(r => r.CampoId == campo.ID).Select(r => r.Peso.GetValueOrDefault()).FirstOrDefault();
                        }

                        await this.SetPeso(campo, peso, idRegione, idProvincia);

                        foreach (DL.Entities.Fattore fatt in fattori)
                        {
                            int intPunteggio = 0;
                            if (impostazioni.NonAssegnarePunteggio == false)
                            {
                                // Same lookup keyed by factor: no matching row or a null Punteggio
                                // stores 0.
                                intPunteggio = impostazioni.ElencoCriteri.Where(r => r.FattoreId == fatt.ID).Select(r => r.Punteggio.GetValueOrDefault()).FirstOrDefault();
                            }

                            await this.SetPunteggio(fatt, intPunteggio, idRegione, idProvincia);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates every existing row for this field and scope, or adds one if none exists.
        /// </summary>
        private async Task SetPeso(DL.Entities.Campo campo, double peso, int regioneId, int? provinciaId)
        {
            if (WorkingSession.Current.DbContext.CriteriRegionali.Any(r => r.IdRegione == regioneId && r.IdProvincia == provinciaId && r.CampoId == campo.ID))
            {
                (await WorkingSession.Current.DbContext.CriteriRegionali.Where(r => r.IdRegione == regioneId && r.IdProvincia == provinciaId && r.CampoId == campo.ID).ToListAsync()).ForEach(r => { r.Peso = peso; });
            }
            else
            {
                await WorkingSession.Current.DbContext.CriteriRegionali.AddAsync(new DL.Entities.CriteriRegionali
                {
                    IdRegione = regioneId,
                    IdProvincia = provinciaId,
                    CampoId = campo.ID,
                    Peso = peso
                });
            }
        }
        /// <summary>
        /// Same upsert as SetPeso, keyed by factor instead of field, and setting only Punteggio.
        /// </summary>
        private async Task SetPunteggio(DL.Entities.Fattore fattore, int punteggio, int regioneId, int? provinciaId)
        {
            if (WorkingSession.Current.DbContext.CriteriRegionali.Any(r => r.IdRegione == regioneId && r.IdProvincia == provinciaId && r.FattoreId == fattore.ID))
            {
                (await WorkingSession.Current.DbContext.CriteriRegionali.Where(r => r.IdRegione == regioneId && r.IdProvincia == provinciaId && r.FattoreId == fattore.ID).ToListAsync()).ForEach(r => { r.Punteggio = punteggio; });
            }
            else
            {
                await WorkingSession.Current.DbContext.CriteriRegionali.AddAsync(new DL.Entities.CriteriRegionali
                {
                    IdRegione = regioneId,
                    IdProvincia = provinciaId,
                    FattoreId = fattore.ID,
                    Punteggio = punteggio
                });
            }
        }

        /// <summary>
        /// Carries the criteria between Get, the caller and Save. ElencoCriteri starts empty and
        /// cannot be replaced from outside the class.
        /// </summary>
        public class DatiImpostazioni
        {
            public DatiImpostazioni()
            {
                this.ElencoCriteri = new();
            }

            public bool NonAssegnarePunteggio { get; set; }

            public bool UtilizzaDefault { get; set; }

            public List<DL.Entities.CriteriRegionali> ElencoCriteri { get; private set; }

        }
    }
}
