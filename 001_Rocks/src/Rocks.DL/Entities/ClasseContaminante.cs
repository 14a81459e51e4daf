using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rocks.Entities;

namespace Rocks.DL.Entities
{
    /// <summary>
    /// Oggetto della tabella [ClassiContaminanti]
    /// </summary>
    [Table("ClassiContaminanti")]
    public class ClasseContaminante : IEntityIdDescription
    {

        [Key]
        [Column("ID")]
        public int ID { get; set; }
        [Column("Nome")]
        public string? Nome { get; set; }
        /// <summary>
        /// These flags are nullable in the entity, so null is possible besides true and false; a
        /// test on them needs == true or ?? false.
        /// </summary>
        [Column("IsExclusive")]
        public bool? IsExclusive { get; set; }
        /// <summary>
        /// Indicates that the item requires to have selected chemicals on CampoI_2
        /// </summary>
        [Column("IsRequiresChemicals")]
        public bool? IsRequiresChemicals { get; set; }
        [Column("Weight")]
        public int? Weight { get; set; }
        /// <summary>
        /// Descrizione del valore
        /// </summary>
        [NotMapped]
        public string? Descrizione
        {
            // This property is not mapped. It is only an alias of Nome, so reads and writes both
            // go to the Nome column.
            get
            {
                return this.Nome;
            }
            set
            {
                this.Nome = value;
            }
        }
        /// <summary>
        /// Descrizione per combo, ecc
        /// </summary>
        [NotMapped]
        public string? DescrizioneShort
        {
            // This is the same alias as Descrizione. Writing DescrizioneShort also changes Nome
            // and Descrizione, since they share the one value.
            get
            {
                return this.Nome;
            }
            set
            {
                this.Nome = value;
            }
        }
        /// <summary>
        /// If true, this category contains the "Substance hazardous selection" flag
        /// </summary>
        [Column("IsAutoSelectContaminante")]
        public bool? IsAutoSelectContaminante { get; set; }
    }
}
