using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Rocks.BL
{
    class Contaminante
    {
        /// <summary>
        /// Metodo che restituisce la lista delle classi dei contaminanti appartenenti al Db
        /// </summary>
        public static async Task<List<DL.Entities.ClasseContaminante>> GetClassiContaminante()
        {
            // Passes no ids, so every class is returned.
            return await Contaminante.GetClassiContaminanteById();

        }

        /// <summary>
        /// Metodo che restituisce la lista dei contaminanti appartenenti alle classi passate come parametro
        /// se non viene specificato la/e classe/i il metodo restituisce tutti i contaminanti
        /// </summary>
        /// <param name="classiContaminanteId">
        /// Array 
        /// </param>
        public static async Task<List<DL.Entities.Contaminante>> GetContaminantiByClasse(int[] classiContaminanteId = null, bool isTerreni = false, bool isAcque = false)
        {
            // A null array skips the class filter, while an empty array matches nothing. isTerreni
            // and isAcque narrow the result only when true, so both true requires both flags.
            return await WorkingSession.Current.DbContext.Contaminanti
                                           .Where(r => classiContaminanteId == null || classiContaminanteId.Any(cc => cc == r.IdClasse))
                                           .Where(r => isTerreni == false || r.IsTerreno == true)
                                           .Where(r => isAcque == false || r.IsAcqua == true)
                                           .ToListAsync();
        }
        /// <summary>
        /// A null array returns every contaminant; an empty array returns none.
        /// </summary>
        public static async Task<List<DL.Entities.Contaminante>> GetContaminantiById(int[] contaminanteId = null)
        {
            return await WorkingSession.Current.DbContext.Contaminanti
                                           .Where(r => contaminanteId == null || contaminanteId.Any(cc => cc == r.ID))
                                           .ToListAsync();
        }
        /// <summary>
        /// Same rule as above, applied to class ids.
        /// </summary>
        public static async Task<List<DL.Entities.ClasseContaminante>> GetClassiContaminanteById(int[] classeContaminanteId = null)
        {
            return await WorkingSession.Current.DbContext.ClassiContaminanti
                                           .Where(r => classeContaminanteId == null || classeContaminanteId.Any(cc => cc == r.ID))
                                           .ToListAsync();
        }

    }
}
