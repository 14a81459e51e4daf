/*
 * Maps Siti_AltraMatrice link rows joining a Sito, through SitoId and its navigation, to an
 * AltraMatriceId stored as a plain int with no navigation.
 */
using Rocks.DL;
using Rocks.DL.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("Siti_AltraMatrice")]
    public class Sito_AltraMatrice
    {
        [Column("SitoId")]
        public int SitoId { get; set; }
        [ForeignKey("SitoId")]
        public Sito Sito { get; set; }
        [Column("AltraMatriceId")]
        public int AltraMatriceId { get; set; }

        public Sito_AltraMatrice()
        {

        }
    }
}
