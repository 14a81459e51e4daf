/*
 * Maps one row of the Comuni table. Each property is bound to the column with the same name
 * through data annotation attributes, and ID is the primary key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Rocks.DL.Entities
{
    /// <summary>
    /// Oggetto della tabella [Comuni]
    /// </summary>
    [Table("Comuni")]
    public class Comune
    {
        [Key]
        [Column("ID")]
        public int ID { get; set; }
        /// <summary>
        /// Nullable, so a row may leave this column empty, unlike IdProvincia, Nome and the other
        /// value columns.
        /// </summary>
        [Column("CloudId")]
        public int? CloudId { get; set; }

        [Column("IdProvincia")]
        public int IdProvincia { get; set; }
        [Column("Nome")]
        public string Nome { get; set; }
        [Column("CodiceIstat")]
        public string CodiceIstat { get; set; }
        [Column("LastModified")]
        public DateTime LastModified { get; set; }
        [Column("IsDisabled")]
        public bool IsDisabled { get; set; }
    }
}
