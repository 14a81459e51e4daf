/*
 * Maps Siti_DistanzaCentroAbitato rows linking a Sito to a DistanzaCentroAbitatoId. Only SitoId
 * has a navigation; the other id is a plain int. Sito lists these rows as DistanzeCentroAbitato.
 */
using Rocks.DL;
using Rocks.DL.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Siti_DistanzaCentroAbitato")]
    public class Sito_DistanzaCentroAbitato
    {
        [Column("SitoId")]
        public int SitoId { get; set; }
        [ForeignKey("SitoId")]
        public Sito Sito { get; set; }
        [Column("DistanzaCentroAbitatoId")]
        public int DistanzaCentroAbitatoId { get; set; }

        public Sito_DistanzaCentroAbitato()
        {
        }
    }
}
