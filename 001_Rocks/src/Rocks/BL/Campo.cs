/*
 * Static query helpers that read Campo and Fattore rows through the DbContext held by
 * WorkingSession.Current, so that session must exist before any call. Fattore queries load Tags
 * eagerly and sort by Ordine, then ID. Three of the four Fattore queries filter by the CampoTypes
 * value cast to int. Those three also keep only factors that have no region or whose region
 * matches the session's current Regione.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.DL.Entities;
using Rocks.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Rocks.BL
{
    public class Campo
    {
        /// <summary>
        /// SingleAsync throws if no Campo row, or more than one, has an ID equal to the enum's int
        /// value.
        /// </summary>
        public static async Task<DL.Entities.Campo> Get(CampoTypes campoType)
        {
            return await WorkingSession.Current.DbContext.Campi.SingleAsync(r => r.ID == (int)campoType);
        }
        /// <summary>
        /// Returns an empty list when no Campo has that sezione, and sorts the rest by ID.
        /// </summary>
        public static async Task<List<DL.Entities.Campo>> GetCampiSezione(int sezione)
        {
            return await WorkingSession.Current.DbContext.Campi.Where(r => r.Sezione == sezione).
                                                                    OrderBy(r => r.ID).ToListAsync();
        }
        /// <summary>
        /// When the session has no Regione, only factors without a RegioneId come back. For
        /// example, a factor with RegioneId 3 is included only while the current Regione.Id is 3.
        /// </summary>
        public static async Task<List<Fattore>> GetFattori(CampoTypes campoType)
        {
            return await WorkingSession.Current.DbContext.Fattori.
                                                          Include(r => r.Tags).
                                                          Where(r => r.CampoId == (int)campoType).
                                                          Where(r => !r.RegioneId.HasValue ||
                                                                     (WorkingSession.Current.Regione!=null && r.RegioneId.Value== WorkingSession.Current.Regione.Id)).
                                                          OrderBy(r => r.Ordine).
                                                          ThenBy(r => r.ID).
                                                          ToListAsync();
        }
        /// <summary>
        /// A null ids array returns every Fattore, with no campo or region filter. An empty array
        /// returns an empty list.
        /// </summary>
        public static async Task<List<Fattore>> GetFattori(int[] ids)
        {
            return await WorkingSession.Current.DbContext.Fattori.
                                                          Include(r => r.Tags).
                                                          Where(r => ids == null || ids.Contains(r.ID)).
                                                          OrderBy(r => r.Ordine).
                                                          ThenBy(r => r.ID).
                                                          ToListAsync();
        }
        /// <summary>
        /// Returns null for a missing id, and also when the id exists but belongs to another campo
        /// or region, so callers cannot tell these cases apart.
        /// </summary>
        public static async Task<Fattore?> GetFattoreAsync(CampoTypes campoType, int? id)
        {
            if (!id.HasValue)
                return null;
            return await WorkingSession.Current.DbContext.Fattori.
                                                          Include(r => r.Tags).
                                                          Where(r => r.CampoId == (int)campoType).
                                                          Where(r => !r.RegioneId.HasValue || 
                                                                       (WorkingSession.Current.Regione != null && r.RegioneId.Value == WorkingSession.Current.Regione.Id)).
                                                          Where(r => r.ID == id).
                                                          FirstOrDefaultAsync();
        }
        /// <summary>
        /// Synchronous counterpart of GetFattoreAsync with the same filters, blocking the caller
        /// while the database query runs.
        /// </summary>
        public static Fattore? GetFattore(CampoTypes campoType, int? id)
        {
            if (!id.HasValue)
                return null;
            return WorkingSession.Current.DbContext.Fattori.
                                                          Include(r => r.Tags).
                                                          Where(r => r.CampoId == (int)campoType).
                                                          Where(r => !r.RegioneId.HasValue ||
                                                                       (WorkingSession.Current.Regione != null && r.RegioneId.Value == WorkingSession.Current.Regione.Id)).
                                                          Where(r => r.ID == id).
                                                          FirstOrDefault();
        }
    }
}
