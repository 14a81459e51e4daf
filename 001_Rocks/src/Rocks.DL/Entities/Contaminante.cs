/*
 * Maps one row of the Contaminanti table and exposes it through IEntityIdDescription. Nome is the
 * only stored text, and Descrizione and DescrizioneShort are unmapped aliases that read and write
 * it, so they add no columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rocks.Entities;

namespace Rocks.DL.Entities
{
    /// <summary>
    /// Oggetto della tabella [Contaminanti]
    /// </summary>
    [Table("Contaminanti")]
    public class Contaminante : IEntityIdDescription
    {

        [Key]
        [Column("ID")]
        public int ID { get; set; }
        [Column("IdClasse")]
        public int IdClasse { get; set; }
        [Column("Nome")]
        public string Nome { get; set; }
        [Column("IsTerreno")]
        public bool IsTerreno { get; set; }
        [Column("IsAcqua")]
        public bool IsAcqua { get; set; }
        /// <summary>
        /// Descrizione del valore
        /// </summary>
        [NotMapped]
        public string? Descrizione
        {
            get
            {
                // Both aliases return Nome unchanged, so a caller gets the same text through
                // either interface member.
                return this.Nome;
            }
            set
            {
                // Writing through either alias overwrites Nome, so Nome, Descrizione and
                // DescrizioneShort always hold one shared value.
                this.Nome = value;
            }
        }
        /// <summary>
        /// Descrizione per combo, ecc
        /// </summary>
        [NotMapped]
        public string? DescrizioneShort
        {
            get
            {
                return this.Nome;
            }
            set
            {
                this.Nome = value;
            }
        }
    }
}
