/*
 * Maps each row of the CriteriRegionali table to an object through data annotations, with every
 * link column nullable so a row may carry any mix of IdRegione, IdProvincia, CampoId and
 * FattoreId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("CriteriRegionali")]
    public class CriteriRegionali
    {
        /// <summary>
        /// The database generates ID when the row is inserted.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("ID")]
        public int ID { get; set; }

        [Column("IdRegione")]
        public int? IdRegione { get; set; }
        [Column("IdProvincia")]
        public int? IdProvincia { get; set; }

        [Column("CampoId")]
        public int? CampoId { get; set; }

        [Column("FattoreId")]
        public int? FattoreId { get; set; }

        /// <summary>
        /// Null in Peso or Punteggio means the column holds no value for that row.
        /// </summary>
        [Column("Peso")]
        public double? Peso { get; set; }

        [Column("Punteggio")]
        public int? Punteggio { get; set; }

        /// <summary>
        /// Disabilitato is not nullable, so a new object starts as false.
        /// </summary>
        [Column("Disabilitato")]
        public bool Disabilitato { get; set; }
    }
}
