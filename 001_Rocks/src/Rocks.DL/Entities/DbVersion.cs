/*
 * Maps each row of the DbVersions table to an ID and the InstallationDate stored with it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities
{
    [Table("DbVersions")]
    public class DbVersion
    {
        [Key]
        [Column("ID")]
        public int ID { get; set; }

        [Column("InstallationDate")]
        public DateTime InstallationDate { get; set; }
    }
}
