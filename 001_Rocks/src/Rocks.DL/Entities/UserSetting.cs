/*
 * Maps one UserSettings row holding a UserName, the selected Regione, Provincia and Comune ids,
 * and a SilentDisclaimer flag. Every value besides the generated ID is nullable, so an unset
 * choice stays null rather than 0 or false.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities;

[Table("UserSettings")]
public class UserSetting
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("ID")]
    public int ID { get; set; }
    [Column("UserName")]
    public string? UserName { get; set; }
    [Column("SelectedRegioneId")]
    public int? SelectedRegioneId { get; set; }
    [Column("SelectedProvinciaId")]
    public int? SelectedProvinciaId { get; set; }
    [Column("SelectedComuneId")]
    public int? SelectedComuneId { get; set; }
    [Column("SilentDisclaimer")]
    public bool? SilentDisclaimer { get; set; }
}
