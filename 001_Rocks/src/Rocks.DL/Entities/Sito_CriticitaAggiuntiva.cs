/*
 * Maps Siti_CriticitaAggiuntive rows linking a Sito to a CriticitaAggiuntivaId. Only SitoId has a
 * navigation; the other id is a plain int. Sito lists these rows as CriticitaAggiuntive.
 */
using Rocks.DL;
using Rocks.DL.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Siti_CriticitaAggiuntive")]
    public class Sito_CriticitaAggiuntiva
    {
        [Column("SitoId")]
        public int SitoId { get; set; }
        [ForeignKey("SitoId")]
        public Sito Sito { get; set; }
        [Column("CriticitaAggiuntivaId")]
        public int CriticitaAggiuntivaId { get; set; }

        public Sito_CriticitaAggiuntiva()
        {
        }
    }
}
