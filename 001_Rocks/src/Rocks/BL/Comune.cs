/*
 * Builds read-only Comune models from the Comuni table of the session DbContext, each with its
 * Provincia attached, looked up by province, by id or by ISTAT code. Equality and hashing use only
 * Id, so two separately loaded copies compare equal and collapse in sets.
 */
using Microsoft.EntityFrameworkCore;

namespace Rocks.BL
{
    /// <summary>
    /// Modello del comune da utilizzare in maniera disconnessa dal layer DL, utilizzato
    /// solo per visualizzazione.
    /// </summary>
    public class Comune : IEquatable<Comune>
    {
        public int Id { get; set; }

        public string? Descrizione { get; set; }

        public string? codIstat { get; set; }

        public bool IsDisabled { get; set; }
        public Provincia? Provincia { get; set; }

        /// <summary>
        /// A null argument gives false, because comparing an int with a null int? is false.
        /// </summary>
        public bool Equals(Comune? other)
        {
            return this.Id == other?.Id;
        }

        public override int GetHashCode()
        {
            return this.Id;
        }

        /// <summary>
        /// Any object that is not a Comune, including null, is unequal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj is Comune == false)
            {
                return false;
            }

            return this.Equals(obj as Comune);
        }

        /// <summary>
        /// Lists only the enabled municipalities of the province, so IsDisabled is always false in
        /// the result. The province is loaded once before the query, and the same instance is
        /// assigned to every returned Comune.
        /// </summary>
        public static async Task<IList<Comune>> GetComuniAsync(int idProvincia)
        {
            var provincia = await Provincia.GetProvinciaAsync(idProvincia);
            var comuni = new List<Comune>();
            var elencoComuni = await WorkingSession.Current.DbContext.Comuni.Where(r => r.IdProvincia == idProvincia)
                                                                          .Where(r => r.IsDisabled == false)
                                                                          .Select(r => new Comune
                                                                          {
                                                                              Id = r.ID,
                                                                              Descrizione = r.Nome,
                                                                              codIstat = r.CodiceIstat,
                                                                              Provincia = provincia,
                                                                              IsDisabled= r.IsDisabled
                                                                          }).ToListAsync();

            comuni.AddRange(elencoComuni);
            return comuni;
        }

        /// <summary>
        /// Synchronous counterpart of GetComuneAsync. It returns null for an unknown id and, unlike
        /// GetComuniAsync, does not skip disabled rows.
        /// </summary>
        public static Comune GetComune(int idComune)
        {
            var datiComune = WorkingSession.Current.DbContext.Comuni.FirstOrDefault(r => r.ID == idComune);
            if (datiComune == null)
            {
                return null;
            }
            return new Comune
            {
                Id = datiComune.ID,
                Descrizione = datiComune.Nome,
                codIstat = datiComune.CodiceIstat,
                IsDisabled = datiComune.IsDisabled,
                Provincia = Provincia.GetProvincia(datiComune.IdProvincia)
            };
        }

        public static async Task<Comune> GetComuneAsync(int idComune)
        {
            var datiComune = await WorkingSession.Current.DbContext.Comuni.FirstOrDefaultAsync(r => r.ID == idComune);
            if (datiComune == null)
            {
                return null;
            }
            return new Comune
            {
                Id = datiComune.ID,
                Descrizione = datiComune.Nome,
                codIstat = datiComune.CodiceIstat,
                IsDisabled = datiComune.IsDisabled,
                Provincia = await Provincia.GetProvinciaAsync(datiComune.IdProvincia),
            };
        }

        /// <summary>
        /// Returns the first row with this ISTAT code, disabled or not, or null if there is none.
        /// </summary>
        public static async Task<Comune> GetComuneByCodiceIstat(string codiceIstat)
        {
            var datiComune = await WorkingSession.Current.DbContext.Comuni.FirstOrDefaultAsync(r => r.CodiceIstat == codiceIstat);
            if (datiComune == null)
            {
                return null;
            }
            return new Comune
            {
                Id = datiComune.ID,
                Descrizione = datiComune.Nome,
                codIstat = datiComune.CodiceIstat,
                IsDisabled = datiComune.IsDisabled,
                Provincia = await Provincia.GetProvinciaAsync(datiComune.IdProvincia),
            };
        }
    }
}
