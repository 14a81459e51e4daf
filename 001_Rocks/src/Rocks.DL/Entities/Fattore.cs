using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rocks.Entities;

namespace Rocks.DL.Entities
{
    /// <summary>
    /// Oggetto della tabella [Fattori]: i valori selezionabili di un campo, con peso e punteggio
    /// </summary>
    [Table("Fattori")]
    public class Fattore : IEntityIdDescription
    {
        [Key]
        [Column("ID")]
        public int ID { get; set; }
        [Column("CampoId")]
        public int CampoId { get; set; }
        /// <summary>
        /// Regione a cui è riservato il valore (null: tutte le regioni)
        /// </summary>
        [Column("RegioneId")]
        public int? RegioneId { get; set; }
        [Column("Ordine")]
        public int Ordine { get; set; }
        [Column("Descrizione")]
        public string Descrizione { get; set; } = null!;
        [Column("DescrizioneShort")]
        public string DescrizioneShort { get; set; } = null!;
        [Column("Peso")]
        public double Peso { get; set; }
        [Column("Punteggio")]
        public double Punteggio { get; set; }
        /// <summary>
        /// Vero se il valore richiede l'indicazione del SIN di appartenenza (Appartenenza SIN: "Sì")
        /// </summary>
        [Column("IsCodiceSin")]
        public bool IsCodiceSin { get; set; }

        public List<Fattore_Tag> Tags { get; set; } = new();
    }
}
