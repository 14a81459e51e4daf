/*
 * Maps Siti_MatriceContaminante rows linking a Sito to a MatriceContaminanteId. Only SitoId has a
 * navigation; the other id is a plain int. Sito lists these rows as MatriciContaminante.
 */
using Rocks.DL;
using Rocks.DL.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Siti_MatriceContaminante")]
    public class Sito_MatriceContaminante
    {
        [Column("SitoId")]
        public int SitoId { get; set; }
        [ForeignKey("SitoId")]
        public Sito Sito { get; set; }
        [Column("MatriceContaminanteId")]
        public int MatriceContaminanteId { get; set; }

        public Sito_MatriceContaminante()
        {
        }
    }
}
