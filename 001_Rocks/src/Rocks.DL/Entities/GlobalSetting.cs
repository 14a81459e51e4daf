/*
 * Stores one named setting per row as text, where SettingName is required and SettingValue may be
 * null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("GlobalSettings")]
    public class GlobalSetting
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("ID")]
        public int ID { get; set; }

        /// <summary>
        /// The null! initializer leaves the name null until it is assigned.
        /// </summary>
        [Column("SettingName")]
        public string SettingName { get; set; } = null!;

        [Column("SettingValue")]
        public string? SettingValue { get; set; }
    }
}
