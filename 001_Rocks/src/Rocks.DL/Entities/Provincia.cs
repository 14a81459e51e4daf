/*
 * Maps rows of the Province table, each linked to a Regione by IdRegione, with an optional
 * CloudId, a LastModified time and an IsDisabled flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Province")]
    public class Provincia
    {
        /// <summary>
        /// Unlike CriteriRegionali, ID carries no DatabaseGenerated attribute here.
        /// </summary>
        [Key]
        [Column("ID")]
        public int ID { get; set; }

        [Column("CloudId")]
        public int? CloudId { get; set; }

        [Column("IdRegione")]
        public int IdRegione { get; set; }

        [Column("Nome")]
        public string Nome { get; set; } = null!;

        [Column("Sigla")]
        public string Sigla { get; set; } = null!;

        /// <summary>
        /// Regione has the matching flag IsHasActingProvinces on its side.
        /// </summary>
        [Column("IsActsAsRegion")]
        public bool IsActsAsRegion { get; set; }

        [Column("LastModified")]
        public DateTime LastModified { get; set; }

        [Column("IsDisabled")]
        public bool IsDisabled { get; set; }
    }
}
