using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Rocks.DL.Entities;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Rocks.BL
{
    /// <summary>
    /// Two provinces are equal when their Id matches. Name, code, flags and region are ignored, so
    /// instances built by different queries compare equal.
    /// </summary>
    public class Provincia : IEquatable<Provincia>
    {
        public int Id { get; set; }
        public string Descrizione { get; set; }
        public string codProvincia { get; set; }
        public bool IsActsAsRegione { get; set; }
        public bool IsDisabled { get; set; }
        /// <summary>
        /// Null when the region id matches no region; otherwise the same instance is shared by
        /// every province returned from one GetProvince call.
        /// </summary>
        public Regione Regione { get; set; }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="other">The object to compare with the current object. </param>
        public bool Equals([AllowNull] Provincia other)
        {
            // A null argument yields a null Id, which never equals an int, so the result is false.
            return Id == other?.Id;
        }

        /// <summary>
        /// Serves as a hash function for this type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Uses the Id alone so that hashing agrees with Equals.
            return Id;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare with the current object. </param>
        public override bool Equals(object obj)
        {
            // The type pattern never matches null, so a null argument also returns false here.
            if (obj is not Provincia)
                return false;
            return Equals(obj as Provincia);
        }

        /// <summary>
        /// Restituisce l'elenco delle province italiane in base a un filtro
        /// </summary>
        public static IList<Provincia> GetProvince(int idRegione)
        {
            // Loaded once before the query and assigned to every projected province. GetRegione
            // reads the whole region table to find it.
            Regione regione = BL.Regione.GetRegione(idRegione);
            List<Provincia> province = new List<Provincia>();
            // Disabled provinces are filtered out, so every returned item has IsDisabled false. An
            // unknown region id yields an empty list.
            province.AddRange(WorkingSession.Current.DbContext.Province.Where(r => r.IdRegione == idRegione && !r.IsDisabled).Select(r => new Provincia() {
                Id = r.ID,
                Descrizione = r.Nome,
                codProvincia = r.Sigla,
                IsActsAsRegione = r.IsActsAsRegion,
                Regione = regione,
                IsDisabled = r.IsDisabled
            } ).ToList());
            return province;
        }

        /// <summary>
        /// Restituisce l'elenco delle province italiane in base a un filtro
        /// </summary>
        public static async Task<IList<Provincia>> GetProvinceAsync(int idRegione)
        {
            Regione regione = await BL.Regione.GetRegioneAsync(idRegione);
            List<Provincia> province = new List<Provincia>();
            // Same filter and projection as GetProvince, so both overloads return the same set.
            province.AddRange(await WorkingSession.Current.DbContext.Province.Where(r => r.IdRegione == idRegione && !r.IsDisabled).Select(r => new Provincia()
            {
                Id = r.ID,
                Descrizione = r.Nome,
                codProvincia = r.Sigla,
                IsActsAsRegione = r.IsActsAsRegion,
                Regione = regione,
                IsDisabled = r.IsDisabled
            }).ToListAsync());
            return province;
        }


        /// <summary>
        /// Restituisce la provincia in base all'id specificato
        /// </summary>
        public static Provincia GetProvincia(int idProvincia) {
            // Unlike GetProvince, disabled provinces are returned here too. An unknown id returns
            // null.
            var pProv = WorkingSession.Current.DbContext.Province.FirstOrDefault(r => r.ID == idProvincia);
            if (pProv == null)
                return null;
            // The region comes from a separate query on each call, so provinces fetched this way
            // never share a region instance.
            Provincia provincia = new Provincia()
            {
                Id = pProv.ID,
                Descrizione = pProv.Nome,
                codProvincia = pProv.Sigla,
                IsActsAsRegione = pProv.IsActsAsRegion,
                IsDisabled = pProv.IsDisabled,
                Regione = BL.Regione.GetRegione(pProv.IdRegione)
            };
            return provincia;
        }

        /// <summary>
        /// Restituisce la provincia in base all'id specificato
        /// </summary>
        public static async Task<Provincia> GetProvinciaAsync(int idProvincia)
        {
            var pProv = await WorkingSession.Current.DbContext.Province.FirstOrDefaultAsync(r => r.ID == idProvincia);
            if (pProv == null)
                return null;
            Provincia provincia = new Provincia()
            {
                Id = pProv.ID,
                Descrizione = pProv.Nome,
                codProvincia = pProv.Sigla,
                IsActsAsRegione = pProv.IsActsAsRegion,
                IsDisabled = pProv.IsDisabled,
                Regione = await BL.Regione.GetRegioneAsync(pProv.IdRegione)
            };
            return provincia;
        }
    }
}
