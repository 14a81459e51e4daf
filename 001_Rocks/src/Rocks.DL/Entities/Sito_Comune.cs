/*
 * Maps Siti_Comuni rows that attach a Sito to a RegioneId, ProvinciaId and ComuneId, with optional
 * RankProvincia and RankComune values. A Sito holds these rows in its Comuni list.
 */
using Rocks.DL;
using Rocks.DL.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Siti_Comuni")]
    public class Sito_Comune
    {
        /// <summary>
        /// Unlike the other link classes, this one has its own database-generated Id, so the row
        /// key does not depend on SitoId or ComuneId.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("Id")]
        public int Id { get; set; }
        [Column("SitoId")]
        public int SitoId { get; set; }
        [ForeignKey("SitoId")]
        public Sito? Sito { get; set; }
        /// <summary>
        /// RegioneId, ProvinciaId and ComuneId are non-nullable ints with no navigation, so an
        /// unset value is saved as 0, not null.
        /// </summary>
        [Column("RegioneId")]
        public int RegioneId { get; set; }
        [Column("ProvinciaId")]
        public int ProvinciaId { get; set; }
        [Column("ComuneId")]
        public int ComuneId { get; set; }
        [Column("RankProvincia")]
        public int? RankProvincia { get; set; }
        [Column("RankComune")]
        public int? RankComune { get; set; }

        public Sito_Comune()
        {

        }
    }
}
