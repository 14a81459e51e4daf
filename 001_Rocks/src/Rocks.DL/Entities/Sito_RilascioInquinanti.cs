/*
 * Maps Siti_RilascioInquinanti rows linking a Sito to a RilascioInquinantiId. Only SitoId has a
 * navigation; the other id is a plain int. Sito lists these rows as RilascioInquinanti.
 */
using Rocks.DL;
using Rocks.DL.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Siti_RilascioInquinanti")]
    public class Sito_RilascioInquinanti
    {
        [Column("SitoId")]
        public int SitoId { get; set; }
        [ForeignKey("SitoId")]
        public Sito Sito { get; set; }
        [Column("RilascioInquinantiId")]
        public int RilascioInquinantiId { get; set; }

        public Sito_RilascioInquinanti()
        {
        }
    }
}
