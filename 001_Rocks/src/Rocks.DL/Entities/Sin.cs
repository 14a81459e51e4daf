/*
 * Maps each row of the SitiInteresseNazionale table to a Codice, a Denominazione, a LastModified
 * time and an IsDisabled flag, keyed by ID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    /// <summary>
    /// The class name Sin differs from the table name, so the Table attribute supplies the name.
    /// </summary>
    [Table("SitiInteresseNazionale")]
    public class Sin
    {
        [Key]
        [Column("ID")]
        public int ID { get; set; }

        [Column("Codice")]
        public string Codice { get; set; } = null!;

        [Column("Denominazione")]
        public string Denominazione { get; set; } = null!;

        [Column("LastModified")]
        public DateTime LastModified { get; set; }

        [Column("IsDisabled")]
        public bool IsDisabled { get; set; }
    }
}
