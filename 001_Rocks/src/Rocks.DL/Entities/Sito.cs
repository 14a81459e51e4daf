/*
 * Maps one row of the Siti table to an object holding scores, text notes, dates and many optional
 * lookup references. Most references come in pairs: a nullable int key column and a navigation
 * property tied to it by [ForeignKey]. Either the key can be set directly, or the related Fattore,
 * Regione or Sin row can be reached through the navigation once it is loaded. The list properties
 * at the end hold link rows. Each link class points back here through its own SitoId, and a list
 * stays null until it is assigned or loaded.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.DL.Entities;

/// <summary>
/// Class name and table name differ, so hand-written SQL must use Siti, not Sito.
/// </summary>
[Table("Siti")]
public class Sito
{
    /// <summary>
    /// Sets nothing. A new instance has ID 0, IsDraft false, and Punteggio and
    /// PunteggioNormalizzato at 0.0. Every nullable property and every list starts as null.
    /// </summary>
    public Sito() { }

    /// <summary>
    /// Identity column: the database assigns the value on insert, so a new object should leave ID
    /// at 0.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("ID")]
    public int ID { get; set; }
    /// <summary>
    /// Nullable, so a row can exist without a rank; 0 would be read as a real rank, not as a
    /// missing one.
    /// </summary>
    [Column("RankRegione")]
    public int? RankRegione { get; set; }
    [Column("IsDraft")]
    public bool IsDraft { get; set; }
    /// <summary>
    /// Property and column names differ: code uses Punteggio while the stored column is
    /// PunteggioTotale. Unlike the partial scores below it is a non-nullable double, so every
    /// instance carries a number, 0.0 by default.
    /// </summary>
    [Column("PunteggioTotale")]
    public double Punteggio { get; set; }
    /// <summary>
    /// PunteggioAmministrativo and PunteggioTecnico are double?, so null stays distinct from a real
    /// score of 0.0.
    /// </summary>
    [Column("PunteggioAmministrativo")]
    public double? PunteggioAmministrativo { get; set; }
    [Column("PunteggioTecnico")]
    public double? PunteggioTecnico { get; set; }
    /// <summary>
    /// Six numbered partial scores, each nullable. Nothing in this class ties a number to a
    /// particular source or combines the six into Punteggio.
    /// </summary>
    [Column("PunteggioFonteDato1")]
    public double? PunteggioFonteDato1 { get; set; }
    [Column("PunteggioFonteDato2")]
    public double? PunteggioFonteDato2 { get; set; }
    [Column("PunteggioFonteDato3")]
    public double? PunteggioFonteDato3 { get; set; }
    [Column("PunteggioFonteDato4")]
    public double? PunteggioFonteDato4 { get; set; }
    [Column("PunteggioFonteDato5")]
    public double? PunteggioFonteDato5 { get; set; }
    [Column("PunteggioFonteDato6")]
    public double? PunteggioFonteDato6 { get; set; }
    /// <summary>
    /// Non-nullable like Punteggio but stored in its own column. Any relation between the two
    /// values is kept by the code that writes them, not by this mapping.
    /// </summary>
    [Column("PunteggioNormalizzato")]
    public double PunteggioNormalizzato { get; set; }
    [Column("Denominazione")]
    public string? Denominazione { get; set; }
    [Column("DataCompilazione")]
    public DateTime? DataCompilazione { get; set; }
    /// <summary>
    /// IdRegione is the key and Regione the navigation. Because the key is int?, the link is
    /// optional, and a null IdRegione means the row has no Regione.
    /// </summary>
    [Column("IdRegione")]
    public int? IdRegione { get; set; }
    [ForeignKey("IdRegione")]
    public Regione? Regione { get; set; }
    [Column("CodiceRegionale")]
    public string? CodiceRegionale { get; set; }
    /// <summary>
    /// Coordinates are kept as strings, not numbers. Parsing them, and reading them against
    /// SistemaDiRiferimentoCoordinate below, is left to callers.
    /// </summary>
    [Column("Coordinate_N")]
    public string? Coordinate_N { get; set; }
    [Column("Coordinate_E")]
    public string? Coordinate_E { get; set; }
    /// <summary>
    /// Pattern repeated through most of the class: an int? column plus a Fattore navigation named
    /// in [ForeignKey]. Many navigations point at the same Fattore type, and each attribute binds
    /// one navigation to its own key column, so setting the key and setting the navigation describe
    /// the same column.
    /// </summary>
    [Column("SistemaDiRiferimentoCoordinateId")]
    public int? SistemaDiRiferimentoCoordinateId { get; set; }
    [ForeignKey("SistemaDiRiferimentoCoordinateId")]
    public Fattore? SistemaDiRiferimentoCoordinate { get; set; }
    [Column("ProprietaSitoId")]
    public int? ProprietaSitoId { get; set; }
    [ForeignKey("ProprietaSitoId")]
    public Fattore? ProprietaSito { get; set; }
    [Column("TipoDiSoggettoId")]
    public int? TipoDiSoggettoId { get; set; }
    [ForeignKey("TipoDiSoggettoId")]
    public Fattore? TipoDiSoggetto { get; set; }
    [Column("RuoloDiSoggettoId")]
    public int? RuoloDiSoggettoId { get; set; }
    [ForeignKey("RuoloDiSoggettoId")]
    public Fattore? RuoloDiSoggetto { get; set; }
    [Column("FonteFinanziamentoId")]
    public int? FonteFinanziamentoId { get; set; }
    [ForeignKey("FonteFinanziamentoId")]
    public Fattore? FonteFinanziamento { get; set; }
    [Column("TipologiaAttivitaSemplificataId")]
    public int? TipologiaAttivitaSemplificataId { get; set; }
    [ForeignKey("TipologiaAttivitaSemplificataId")]
    public Fattore? TipologiaAttivitaSemplificata { get; set; }
    [Column("TipologiaAttivitaCompletaId")]
    public int? TipologiaAttivitaCompletaId { get; set; }
    [ForeignKey("TipologiaAttivitaCompletaId")]
    public Fattore? TipologiaAttivitaCompleta { get; set; }
    [Column("DataAggiornamentoSezioneIdentificativa")]
    public DateTime? DataAggiornamentoSezioneIdentificativa { get; set; }
    [Column("NoteIdentificativa")]
    public string? NoteIdentificativa { get; set; }
    [Column("NoteAmministrativa")]
    public string? NoteAmministrativa { get; set; }
    [Column("NoteCaratteristicheSito")]
    public string? NoteCaratteristicheSito { get; set; }
    [Column("NoteCaratteristichePotenziale")]
    public string? NoteCaratteristichePotenziale { get; set; }
    [Column("NoteBersaglioFalda")]
    public string? NoteBersaglioFalda { get; set; }
    [Column("NoteAltriBersagli")]
    public string? NoteAltriBersagli { get; set; }
    [Column("NoteAltreCriticita")]
    public string? NoteAltreCriticita { get; set; }
    [Column("MiseId")]
    public int? MiseId { get; set; }
    [ForeignKey("MiseId")]
    public Fattore? Mise { get; set; }
    [Column("StatoProceduraleId")]
    public int? StatoProceduraleId { get; set; }
    [ForeignKey("StatoProceduraleId")]
    public Fattore? StatoProcedurale { get; set; }
    [Column("AppartenenzaSinId")]
    public int? AppartenenzaSinId { get; set; }
    [ForeignKey("AppartenenzaSinId")]
    public Fattore? AppartenenzaSin { get; set; }
    /// <summary>
    /// A second membership reference. AppartenenzaSinId above points to a Fattore, while
    /// AppartenenzaSinIdSin points to a Sin row. They are separate columns, and this class enforces
    /// no rule between them.
    /// </summary>
    [Column("AppartenenzaSinIdSin")]
    public int? AppartenenzaSinIdSin { get; set; }
    [ForeignKey("AppartenenzaSinIdSin")]
    public Sin? AppartenenzaSinSin { get; set; }
    [Column("AppartenenzaSirId")]
    public int? AppartenenzaSirId { get; set; }
    [ForeignKey("AppartenenzaSirId")]
    public Fattore? AppartenenzaSir { get; set; }
    [Column("SitoOrfanoId")]
    public int? SitoOrfanoId { get; set; }
    [ForeignKey("SitoOrfanoId")]
    public Fattore? SitoOrfano { get; set; }
    [Column("DataAggiornamentoSezioneAmministrativa")]
    public DateTime? DataAggiornamentoSezioneAmministrativa { get; set; }
    //CARATTERISTICHE SITO
    [Column("SuperficieContaminazioneId")]
    public int? SuperficieContaminazioneId { get; set; }
    [ForeignKey("SuperficieContaminazioneId")]
    public Fattore? SuperficieContaminazione { get; set; }
    [Column("EventoInquinanteId")]
    public int? EventoInquinanteId { get; set; }
    [ForeignKey("EventoInquinanteId")]
    public Fattore? EventoInquinante { get; set; }
    [Column("UsoEffettivoSuoloId")]
    public int? UsoEffettivoSuoloId { get; set; }
    [ForeignKey("UsoEffettivoSuoloId")]
    public Fattore? UsoEffettivoSuolo { get; set; }
    [Column("AccessibilitaSitoId")]
    public int? AccessibilitaSitoId { get; set; }
    [ForeignKey("AccessibilitaSitoId")]
    public Fattore? AccessibilitaSito { get; set; }
    [Column("PotenzialeRecuperoSitoId")]
    public int? PotenzialeRecuperoSitoId { get; set; }
    [ForeignKey("PotenzialeRecuperoSitoId")]
    public Fattore? PotenzialeRecuperoSito { get; set; }
    [Column("ComplessitaContaminazioneId")]
    public int? ComplessitaContaminazioneId { get; set; }
    [ForeignKey("ComplessitaContaminazioneId")]
    public Fattore? ComplessitaContaminazione { get; set; }
    /// <summary>
    /// Three optional dates; null means no date is recorded.
    /// </summary>
    [Column("DataAccertamentoMatriceSuolo")]
    public DateTime? DataAccertamentoMatriceSuolo { get; set; }
    [Column("DataAccertamentoMatriceAcqua")]
    public DateTime? DataAccertamentoMatriceAcqua { get; set; }
    [Column("DataAccertamentoMaterialiRiporto")]
    public DateTime? DataAccertamentoMaterialiRiporto { get; set; }
    [Column("SoggiacenzaFaldaId")]
    public int? SoggiacenzaFaldaId { get; set; }
    [ForeignKey("SoggiacenzaFaldaId")]
    public Fattore? SoggiacenzaFalda { get; set; }
    [Column("PresenzaImpermeabiliId")]
    public int? PresenzaImpermeabiliId { get; set; }
    [ForeignKey("PresenzaImpermeabiliId")]
    public Fattore? PresenzaImpermeabili { get; set; }
    [Column("DistanzaPozziSorgentiId")]
    public int? DistanzaPozziSorgentiId { get; set; }
    [ForeignKey("DistanzaPozziSorgentiId")]
    public Fattore? DistanzaPozziSorgenti { get; set; }
    [Column("DistanzaMareId")]
    public int? DistanzaMareId { get; set; }
    [ForeignKey("DistanzaMareId")]
    public Fattore? DistanzaMare { get; set; }
    [Column("DistanzaAreeProtetteId")]
    public int? DistanzaAreeProtetteId { get; set; }
    [ForeignKey("DistanzaAreeProtetteId")]
    public Fattore? DistanzaAreeProtette { get; set; }
    [Column("SitoDissestoIdrogeologicoId")]
    public int? SitoDissestoIdrogeologicoId { get; set; }
    [ForeignKey("SitoDissestoIdrogeologicoId")]
    public Fattore? SitoDissestoIdrogeologico { get; set; }
    [Column("DiffusioneContaminazioneId")]
    public int? DiffusioneContaminazioneId { get; set; }
    [ForeignKey("DiffusioneContaminazioneId")]
    public Fattore? DiffusioneContaminazione { get; set; }
    //FONTE DATO
    [Column("FonteDatoSuperficieContaminazione")]
    public int? FonteDatoSuperficieContaminazione { get; set; }
    /// <summary>
    /// From FonteDatoSuperficieContaminazione above through FonteDatoCriticitaAggiuntive, these
    /// int? columns have no navigation and no [ForeignKey]. They are stored as plain numbers, and
    /// no related row can be loaded through them.
    /// </summary>
    [Column("FonteDatoEventoInquinante")]
    public int? FonteDatoEventoInquinante { get; set; }
    [Column("FonteDatoUsoEffettivoSuolo")]
    public int? FonteDatoUsoEffettivoSuolo { get; set; }
    [Column("FonteDatoAccessibilitaSito")]
    public int? FonteDatoAccessibilitaSito { get; set; }
    [Column("FonteDatoPotenzialeRecuperoSito")]
    public int? FonteDatoPotenzialeRecuperoSito { get; set; }
    [Column("FonteDatoRilascioInquinante")]
    public int? FonteDatoRilascioInquinante { get; set; }
    [Column("FonteDatoMatriceContaminante")]
    public int? FonteDatoMatriceContaminante { get; set; }
    [Column("FonteDatoAltraMatrice")]
    public int? FonteDatoAltraMatrice { get; set; }
    [Column("FonteDatoComplessitaContaminazione")]
    public int? FonteDatoComplessitaContaminazione { get; set; }
    [Column("FonteDatoSoggiacenzaFalda")]
    public int? FonteDatoSoggiacenzaFalda { get; set; }
    [Column("FonteDatoPresenzaImpermeabili")]
    public int? FonteDatoPresenzaImpermeabili { get; set; }
    [Column("FonteDatoUsoRisorsaIdrica")]
    public int? FonteDatoUsoRisorsaIdrica { get; set; }
    [Column("FonteDatoDistanzaPozziSorgenti")]
    public int? FonteDatoDistanzaPozziSorgenti { get; set; }
    [Column("FonteDatoDistanzaMare")]
    public int? FonteDatoDistanzaMare { get; set; }
    [Column("FonteDatoDistanzaCentroAbitato")]
    public int? FonteDatoDistanzaCentroAbitato { get; set; }
    [Column("FonteDatoDistanzaAreeProtette")]
    public int? FonteDatoDistanzaAreeProtette { get; set; }
    [Column("FonteDatoSitoDissestoIdrogeologico")]
    public int? FonteDatoSitoDissestoIdrogeologico { get; set; }
    [Column("FonteDatoDiffusioneContaminazione")]
    public int? FonteDatoDiffusioneContaminazione { get; set; }
    [Column("FonteDatoCriticitaAggiuntive")]
    public int? FonteDatoCriticitaAggiuntive { get; set; }
    /// <summary>
    /// bool? has three states, so null stays distinct from false.
    /// </summary>
    [Column("IsDisabledSelections")]
    public bool? IsDisabledSelections { get; set; }

    /// <summary>
    /// These collection navigations carry no [ForeignKey] here. Each link class declares SitoId
    /// with [ForeignKey("SitoId")] on its Sito property, and that is how its rows join back to this
    /// class. A null list means not assigned or not loaded, which differs from an empty list.
    /// </summary>
    public List<Sito_Comune>? Comuni { get; set; }
    public List<Sito_RilascioInquinanti>? RilascioInquinanti { get; set; }
    public List<Sito_MatriceContaminante>? MatriciContaminante { get; set; }
    public List<Sito_AltraMatrice>? AltreMatrici { get; set; }
    public List<Sito_UsoRisorsaIdrica>? UsiRisorsaIdrica { get; set; }
    public List<Sito_DistanzaCentroAbitato>? DistanzeCentroAbitato { get; set; }
    public List<Sito_CriticitaAggiuntiva>? CriticitaAggiuntive { get; set; }
    /// <summary>
    /// The Acqua and Terreno variants are separate classes mapped to separate tables, so a row in
    /// ContaminantiAcqua says nothing about ContaminantiTerreno. The same holds for
    /// ClassiContaminantiAcqua and ClassiContaminantiTerreno.
    /// </summary>
    public List<Sito_Contaminante_Acqua>? ContaminantiAcqua { get; set; }
    public List<Sito_Contaminante_Terreno>? ContaminantiTerreno { get; set; }
    public List<Sito_ClasseContaminante_Acqua>? ClassiContaminantiAcqua { get; set; }
    public List<Sito_ClasseContaminante_Terreno>? ClassiContaminantiTerreno { get; set; }
}
