/*
 * Same shape as Sito_ClasseContaminante_Acqua but mapped to Siti_ClassiContaminanti_Terreni. Each
 * row pairs SitoId with ClasseContaminanteId, both with navigations, and a Sito lists these rows
 * in ClassiContaminantiTerreno.
 */
using Rocks.DL;
using Rocks.DL.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Siti_ClassiContaminanti_Terreni")]
    public class Sito_ClasseContaminante_Terreno
    {
        [Column("SitoId")]
        public int SitoId { get; set; }
        [Column("ClasseContaminanteId")]
        public int ClasseContaminanteId { get; set; }
        [ForeignKey("SitoId")]
        public Sito Sito { get; set; }
        [ForeignKey("ClasseContaminanteId")]
        public ClasseContaminante ClasseContaminante { get; set; }

        public Sito_ClasseContaminante_Terreno()
        {
        }
    }
}
