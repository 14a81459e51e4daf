using Rocks.DL.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Rocks.BL
{
    /// <summary>
    /// Equality and hashing use Id only. GetRegioni does not filter out disabled regions.
    /// GetRegione loads the whole table and filters in memory, returning null when no Id matches.
    /// </summary>
    public class Regione : IEquatable<Regione>
    {
        public int Id { get; set; }
        public string Descrizione { get; set; }
        public bool IsHasActingProvinces { get; set; }
        public bool IsDisabled { get; set; }

        /// <summary>
        /// Crea una copia della regione
        /// </summary>
        public Regione Clone() {
            
            // Every property is a value type or a string, so the copy shares no mutable state with
            // the source.
            return new Regione()
            {
                Id = Id,
                Descrizione = Descrizione,
                IsHasActingProvinces = IsHasActingProvinces,
                IsDisabled = IsDisabled
            };
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="other">The object to compare with the current object. </param>
        public bool Equals([AllowNull] Regione other)
        {
            // A null argument gives a null Id, so the result is false.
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
            // Matches Equals, which compares Id only.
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
            // The type pattern never matches null, so a null argument also returns false.
            if (obj is not Regione)
                return false;
            return Equals(obj as Regione);
        }

        /// <summary>
        /// Restituisce la lista delle regioni
        /// </summary>
        public static IList<Regione> GetRegioni() => WorkingSession.Current.DbContext.Regioni.Select(r => new Regione()
        {
            Id = r.ID,
            Descrizione = r.Nome,
            IsHasActingProvinces = r.IsHasActingProvinces,
            IsDisabled = r.IsDisabled
        }).ToList();

        /// <summary>
        /// Restituisce l'elenco delle regioni italiane
        /// </summary>
        public static async Task<IList<Regione>> GetRegioniAsync() => await WorkingSession.Current.DbContext.Regioni.Select(r => new Regione()
        {
            Id = r.ID,
            Descrizione = r.Nome,
            IsHasActingProvinces = r.IsHasActingProvinces,
            IsDisabled = r.IsDisabled
        }).ToListAsync();

        /// <summary>
        /// Restituisce le informazioni della regione specificata
        /// </summary>
        public static Regione GetRegione(int idRegione) => GetRegioni().FirstOrDefault(r => r.Id == idRegione);

        /// <summary>
        /// Restituisce le informazioni della regione specificata
        /// </summary>
        public static async Task<Regione> GetRegioneAsync(int idRegione) => (await GetRegioniAsync()).FirstOrDefault(r => r.Id == idRegione);
    }
}
