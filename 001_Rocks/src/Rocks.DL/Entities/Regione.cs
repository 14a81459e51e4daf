/*
 * Maps rows of the Regioni table and implements IEntityIdDescription, whose two description
 * properties read and write Nome rather than columns of their own.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rocks.Entities;

namespace Rocks.DL.Entities
{
    [Table("Regioni")]
    public class Regione : IEntityIdDescription
    {
        [Key]
        [Column("ID")]
        public int ID { get; set; }

        [Column("CloudId")]
        public int? CloudId { get; set; }

        [Column("Nome")]
        public string Nome { get; set; } = null!;

        [Column("IsHasActingProvinces")]
        public bool IsHasActingProvinces { get; set; }

        [Column("LastModified")]
        public DateTime LastModified { get; set; }

        [Column("IsDisabled")]
        public bool IsDisabled { get; set; }


		#region IEntityIdDescription

		/// <summary>
		/// NotMapped keeps both properties out of the table mapping, and a write to either one
		/// overwrites Nome, so Descrizione, DescrizioneShort and Nome always hold the same text.
		/// </summary>
		[NotMapped]
		public string Descrizione { get => Nome; set => Nome = value; }
		[NotMapped]
        public string DescrizioneShort { get => Nome; set => Nome = value; }

        #endregion
	}
}
