/*
 * Maps rows of NormalizzazionePunteggio, each giving a Pmin and Pmax pair for Tecnica and for
 * Amministrativa, tied to an IdRegione and optionally an IdProvincia.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("NormalizzazionePunteggio")]
    public class NormalizzazionePunteggio
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("ID")]
        public int ID { get; set; }

        /// <summary>
        /// Unlike in CriteriRegionali, IdRegione is required here, while IdProvincia may still be
        /// null.
        /// </summary>
        [Column("IdRegione")]
        public int IdRegione { get; set; }
        [Column("IdProvincia")]
        public int? IdProvincia { get; set; }

        /// <summary>
        /// All four values are non-nullable doubles, so a new object holds 0 in each until set.
        /// </summary>
        [Column("PminTecnica")]
        public double PminTecnica { get; set; }

        [Column("PmaxTecnica")]
        public double PmaxTecnica { get; set; }

        [Column("PminAmministrativa")]
        public double PminAmministrativa { get; set; }

        [Column("PmaxAmministrativa")]
        public double PmaxAmministrativa { get; set; }


    }
}
