/*
 * Maps Siti_Contaminanti_Acque link rows pairing a Sito and a Contaminante, each through an id and
 * a [ForeignKey] navigation. Sito exposes these rows as ContaminantiAcqua.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Siti_Contaminanti_Acque")]
    public class Sito_Contaminante_Acqua
    {
        [Column("SitoId")]
        public int SitoId { get; set; }
        [Column("ContaminanteId")]
        public int ContaminanteId { get; set; }
        [ForeignKey("SitoId")]
        public Sito Sito { get; set; }
        [ForeignKey("ContaminanteId")]
        public Contaminante Contaminante { get; set; }

        public Sito_Contaminante_Acqua()
        {
        }
    }
}
