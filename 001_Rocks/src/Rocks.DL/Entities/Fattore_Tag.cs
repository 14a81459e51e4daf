/*
 * Maps rows of Fattori_Tags, each holding a NomeTag and Valore text pair for one Fattore reached
 * through the FattoreId foreign key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Fattori_Tags")]
    public class Fattore_Tag
    {
        [Key]
        [Column("Id")]
        public int ID { get; set; }

        [Column("FattoreId")]
        public int FattoreId { get; set; }

        [Column("NomeTag")]
        public string NomeTag { get; set; } = null!;

        [Column("Valore")]
        public string Valore { get; set; } = null!;

        [ForeignKey("FattoreId")]
        public Fattore Fattore { get; set; }
    }
}
