using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Rocks.DL.Entities
{
    /// <summary>
    /// Oggetto della tabella [Campi]
    /// </summary>
    [Table("Campi")]
    public class Campo
    {
        /// <summary>
        /// ID is the key that WarningErrorData looks up per CampoType; the other columns describe
        /// how the field is shown.
        /// </summary>
        [Key]
        [Column("ID")]
        public int ID { get; set; }
        [Column("Intestazione")]
        public string Intestazione { get; set; }
        [Column("IntestazioneBreve")]
        public string IntestazioneBreve { get; set; }
        [Column("DescrizioneSing")]
        public string DescrizioneSing { get; set; }
        [Column("DescrizionePlur")]
        public string DescrizionePlur { get; set; }
        [Column("DescrizioneCompact")]
        public string DescrizioneCompact { get; set; }
        /// <summary>
        /// Sezione groups fields. WarningErrorData and SaveResult filter by this value, and
        /// WarningErrorData's overall checks only scan sections 1 to 7.
        /// </summary>
        [Column("Sezione")]
        public int Sezione { get; set; }
        [Column("NumValori")]
        public int NumValori { get; set; }
        /// <summary>
        /// If true checks the FonteDato field
        /// </summary>
        [Column("IsFonteDatoRequired")]
        public bool IsFonteDatoRequired { get; set; }
        /// <summary>
        /// If true, the field represents a FonteDato field
        /// </summary>
        [Column("IsFonteDato")]
        public bool IsFonteDato { get; set; }
    }
}
