/*
 * Maps Siti_UsoRisorsaIdrica rows linking a Sito to a UsoRisorsaIdricaId. Only SitoId has a
 * navigation; the other id is a plain int. Sito lists these rows as UsiRisorsaIdrica.
 */
using Rocks.DL;
using Rocks.DL.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Siti_UsoRisorsaIdrica")]
    public class Sito_UsoRisorsaIdrica
    {
        [Column("SitoId")]
        public int SitoId { get; set; }
        [ForeignKey("SitoId")]
        public Sito Sito { get; set; }
        [Column("UsoRisorsaIdricaId")]
        public int UsoRisorsaIdricaId { get; set; }

        public Sito_UsoRisorsaIdrica()
        {
        }
    }
}
