/*
 * Flat transfer form of a site record, holding plain values and integer IDs instead of the BL.Sito
 * object graph. Single choices become nullable IDs, each FonteDato property holds the ID of the
 * BL.Sito member with the same name, and multi-choice fields become lists of IDs. The converting
 * constructor reads a BL.Sito and copies its fields, taking the ID of each referenced object and
 * of each list element. A missing reference or list therefore arrives here as null rather than
 * causing an error. The parameterless constructor leaves every property null, to be filled one by
 * one.
 */
using Rocks.BL;
using Rocks.DL;
using Rocks.DL.Entities;

namespace Rocks.DTS.Models
{
    public class Sito
    {        
        /// <summary>
        /// Text and date values are copied unchanged from BL.Sito; nothing here parses or validates
        /// them, so an empty string stays an empty string.
        /// </summary>
        public string? Denominazione { get; set; }
        public DateTime? DataCompilazione { get; set; }
        public int? IdRegione { get; set; }
        public string? CodiceRegionale { get; set; }
        /// <summary>
        /// Coordinates are kept as strings exactly as the business object holds them;
        /// SistemaDiRiferimentoCoordinateId is stored beside them without being applied to them.
        /// </summary>
        public string? Coordinate_N { get; set; }
        public string? Coordinate_E { get; set; }
        /// <summary>
        /// Each single-choice field stores only the chosen object's ID; null means no object was
        /// set on the source.
        /// </summary>
        public int? SistemaDiRiferimentoCoordinateId { get; set; }
        public int? ProprietaSitoId { get; set; }
        public int? TipoDiSoggettoId { get; set; }
        public int? RuoloDiSoggettoId { get; set; }
        public int? FonteFinanziamentoId { get; set; }
        public int? TipologiaAttivitaSemplificataId { get; set; }
        public int? TipologiaAttivitaCompletaId { get; set; }
        public DateTime? DataAggiornamentoSezioneIdentificativa { get; set; }
        public string? NoteIdentificativa { get; set; }

        public string? NoteAmministrativa { get; set; }

        public string? NoteCaratteristicheSito { get; set; }
        public string? NoteCaratteristichePotenziale { get; set; }
        public string? NoteBersaglioFalda { get; set; }
        public string? NoteAltriBersagli { get; set; }
        public string? NoteAltreCriticita { get; set; }        
        public int? MiseId { get; set; }
        public int? StatoProceduraleId { get; set; }
        public int? AppartenenzaSinId { get; set; }
        /// <summary>
        /// Filled from AppartenenzaSin_Sito, a separate reference from AppartenenzaSin, so the two
        /// IDs can differ, or either can be null.
        /// </summary>
        public int? AppartenenzaSinIdSin { get; set; }
        public int? AppartenenzaSirId { get; set; }
        public int? SitoOrfanoId { get; set; }
        public DateTime? DataAggiornamentoSezioneAmministrativa { get; set; }
        public int? SuperficieContaminazioneId { get; set; }
        public int? EventoInquinanteId { get; set; }
        public int? UsoEffettivoSuoloId { get; set; }
        public int? AccessibilitaSitoId { get; set; }
        public int? PotenzialeRecuperoSitoId { get; set; }
        public int? ComplessitaContaminazioneId { get; set; }
        public DateTime? DataAccertamentoMatriceSuolo { get; set; }
        public DateTime? DataAccertamentoMatriceAcqua { get; set; }
        public DateTime? DataAccertamentoMaterialiRiporto { get; set; }
        public int? SoggiacenzaFaldaId { get; set; }
        public int? PresenzaImpermeabiliId { get; set; }        
        public int? DistanzaPozziSorgentiId { get; set; }                
        public int? DistanzaMareId { get; set; }        
        public int? DistanzaAreeProtetteId { get; set; }        
        public int? SitoDissestoIdrogeologicoId { get; set; }
        public int? DiffusioneContaminazioneId { get; set; }

        /// <summary>
        /// These carry no Id suffix but still hold IDs. RilascioInquinante, MatriceContaminante,
        /// AltraMatrice, UsoRisorsaIdrica, DistanzaCentroAbitato and CriticitaAggiuntive have a
        /// FonteDato value here, while their own values live in the lists below.
        /// </summary>
        public int? FonteDatoSuperficieContaminazione { get; set; }
        public int? FonteDatoEventoInquinante { get; set; }
        public int? FonteDatoUsoEffettivoSuolo { get; set; }
        public int? FonteDatoAccessibilitaSito { get; set; }
        public int? FonteDatoPotenzialeRecuperoSito { get; set; }
        public int? FonteDatoRilascioInquinante { get; set; }
        public int? FonteDatoMatriceContaminante { get; set; }
        public int? FonteDatoAltraMatrice { get; set; }
        public int? FonteDatoComplessitaContaminazione { get; set; }
        public int? FonteDatoSoggiacenzaFalda { get; set; }
        public int? FonteDatoPresenzaImpermeabili { get; set; }
        public int? FonteDatoUsoRisorsaIdrica { get; set; }
        public int? FonteDatoDistanzaPozziSorgenti { get; set; }
        public int? FonteDatoDistanzaMare { get; set; }
        public int? FonteDatoDistanzaCentroAbitato { get; set; }
        public int? FonteDatoDistanzaAreeProtette { get; set; }
        public int? FonteDatoSitoDissestoIdrogeologico { get; set; }
        public int? FonteDatoDiffusioneContaminazione { get; set; }
        public int? FonteDatoCriticitaAggiuntive { get; set; }

        /// <summary>
        /// Multi-choice fields. Null means the source collection was null, while an empty list
        /// means it existed with no non-null entries.
        /// </summary>
        public List<int>? ComuniId { get; set; }
        public List<int>? RilascioInquinantiId { get; set; }
        public List<int>? MatriciContaminanteId { get; set; }
        public List<int>? AltreMatriciId { get; set; }
        public List<int>? UsiRisorsaIdricaId { get; set; }
        public List<int>? DistanzeCentroAbitatoId { get; set; }
        public List<int>? CriticitaAggiuntiveId { get; set; }
        public List<int>? ContaminantiAcquaId { get; set; }
        public List<int>? ContaminantiTerrenoId { get; set; }
        public List<int>? ClassiContaminantiAcquaId { get; set; }
        public List<int>? ClassiContaminantiTerrenoId { get; set; }

        /// <summary>
        /// Leaves every property at null, lists included, so code reading these objects must handle
        /// null.
        /// </summary>
        public Sito()
        {

        }

        /// <summary>
        /// sitoBl must not be null, because its members are read directly from the first line on.
        /// Each line reads one source property, so adding a field means adding the property above
        /// and a line here.
        /// </summary>
        public Sito(BL.Sito sitoBl)
        {
            Denominazione = sitoBl.Denominazione;
            DataCompilazione = sitoBl.DataCompilazione;
            // Regione and Comuni expose Id while the other referenced types expose ID, hence the
            // two spellings in this constructor.
            IdRegione = sitoBl.Regione?.Id;
            CodiceRegionale = sitoBl.CodiceRegionale;
            Coordinate_N = sitoBl.Coordinate_N;
            Coordinate_E = sitoBl.Coordinate_E;
            // The null-conditional turns a missing reference into a null ID instead of throwing; a
            // site with no ProprietaSito yields a null ProprietaSitoId while the other IDs are
            // still copied.
            SistemaDiRiferimentoCoordinateId = sitoBl.SistemaDiRiferimentoCoordinate?.ID;
            ProprietaSitoId = sitoBl.ProprietaSito?.ID;
            TipoDiSoggettoId = sitoBl.TipoDiSoggetto?.ID;
            RuoloDiSoggettoId = sitoBl.RuoloDiSoggetto?.ID;
            FonteFinanziamentoId = sitoBl.FonteFinanziamento?.ID;
            TipologiaAttivitaSemplificataId = sitoBl.TipologiaAttivitaSemplificata?.ID;
            TipologiaAttivitaCompletaId = sitoBl.TipologiaAttivitaCompleta?.ID;
            DataAggiornamentoSezioneIdentificativa = sitoBl.DataAggiornamentoSezioneIdentificativa;
            NoteIdentificativa = sitoBl.NoteIdentificativa;
            NoteAmministrativa = sitoBl.NoteAmministrativa;
            NoteCaratteristicheSito = sitoBl.NoteCaratteristicheSito;
            NoteCaratteristichePotenziale = sitoBl.NoteCaratteristichePotenziale;
            NoteBersaglioFalda = sitoBl.NoteBersaglioFalda;
            NoteAltriBersagli = sitoBl.NoteAltriBersagli;
            NoteAltreCriticita = sitoBl.NoteAltreCriticita;
            MiseId = sitoBl.Mise?.ID;
            StatoProceduraleId = sitoBl.StatoProcedurale?.ID;
            AppartenenzaSinId = sitoBl.AppartenenzaSin?.ID;
            AppartenenzaSinIdSin = sitoBl.AppartenenzaSin_Sito?.ID;
            AppartenenzaSirId = sitoBl.AppartenenzaSir?.ID;
            SitoOrfanoId = sitoBl.SitoOrfano?.ID;
            DataAggiornamentoSezioneAmministrativa = sitoBl.DataAggiornamentoSezioneAmministrativa;
            SuperficieContaminazioneId = sitoBl.SuperficieContaminazione?.ID;
            EventoInquinanteId = sitoBl.EventoInquinante?.ID;
            UsoEffettivoSuoloId = sitoBl.UsoEffettivoSuolo?.ID;
            AccessibilitaSitoId = sitoBl.AccessibilitaSito?.ID;
            PotenzialeRecuperoSitoId = sitoBl.PotenzialeRecuperoSito?.ID;
            ComplessitaContaminazioneId = sitoBl.ComplessitaContaminazione?.ID;
            DataAccertamentoMatriceSuolo = sitoBl.DataAccertamentoMatriceSuolo;
            DataAccertamentoMatriceAcqua = sitoBl.DataAccertamentoMatriceAcqua;
            DataAccertamentoMaterialiRiporto = sitoBl.DataAccertamentoMaterialiRiporto;
            SoggiacenzaFaldaId = sitoBl.SoggiacenzaFalda?.ID;
            PresenzaImpermeabiliId = sitoBl.PresenzaImpermeabili?.ID;
            DistanzaPozziSorgentiId = sitoBl.DistanzaPozziSorgenti?.ID;
            DistanzaMareId = sitoBl.DistanzaMare?.ID;
            DistanzaAreeProtetteId = sitoBl.DistanzaAreeProtette?.ID;
            SitoDissestoIdrogeologicoId = sitoBl.SitoDissestoIdrogeologico?.ID;
            DiffusioneContaminazioneId = sitoBl.DiffusioneContaminazione?.ID;
            // FonteDato values follow the same rule: the ID of the referenced object, or null when
            // it is absent.
            FonteDatoSuperficieContaminazione = sitoBl.FonteDatoSuperficieContaminazione?.ID;
            FonteDatoEventoInquinante = sitoBl.FonteDatoEventoInquinante?.ID;
            FonteDatoUsoEffettivoSuolo = sitoBl.FonteDatoUsoEffettivoSuolo?.ID;
            FonteDatoAccessibilitaSito = sitoBl.FonteDatoAccessibilitaSito?.ID;
            FonteDatoPotenzialeRecuperoSito = sitoBl.FonteDatoPotenzialeRecuperoSito?.ID;
            FonteDatoRilascioInquinante = sitoBl.FonteDatoRilascioInquinante?.ID;
            FonteDatoMatriceContaminante = sitoBl.FonteDatoMatriceContaminante?.ID;
            FonteDatoAltraMatrice = sitoBl.FonteDatoAltraMatrice?.ID;
            FonteDatoComplessitaContaminazione = sitoBl.FonteDatoComplessitaContaminazione?.ID;
            FonteDatoSoggiacenzaFalda = sitoBl.FonteDatoSoggiacenzaFalda?.ID;
            FonteDatoPresenzaImpermeabili = sitoBl.FonteDatoPresenzaImpermeabili?.ID;
            FonteDatoUsoRisorsaIdrica = sitoBl.FonteDatoUsoRisorsaIdrica?.ID;
            FonteDatoDistanzaPozziSorgenti = sitoBl.FonteDatoDistanzaPozziSorgenti?.ID;
            FonteDatoDistanzaMare = sitoBl.FonteDatoDistanzaMare?.ID;
            FonteDatoDistanzaCentroAbitato = sitoBl.FonteDatoDistanzaCentroAbitato?.ID;
            FonteDatoDistanzaAreeProtette = sitoBl.FonteDatoDistanzaAreeProtette?.ID;
            FonteDatoSitoDissestoIdrogeologico = sitoBl.FonteDatoSitoDissestoIdrogeologico?.ID;
            FonteDatoDiffusioneContaminazione = sitoBl.FonteDatoDiffusioneContaminazione?.ID;
            FonteDatoCriticitaAggiuntive = sitoBl.FonteDatoCriticitaAggiuntive?.ID;
            // Each list is a new List built by ToList, so later changes to it do not touch the
            // BL.Sito collection. Null entries are dropped first: Comuni holding an item with Id
            // 5, a null and one with Id 9 gives [5, 9], while a null Comuni gives a null ComuniId.
            ComuniId = sitoBl.Comuni?.Where(r => r != null).Select(r => r.Id).ToList();
            RilascioInquinantiId = sitoBl.RilasciInquinanti?.Where(r => r != null).Select(r => r.ID).ToList();
            MatriciContaminanteId = sitoBl.MatriciContaminante?.Where(r => r != null).Select(r => r.ID).ToList();
            AltreMatriciId = sitoBl.AltreMatrici?.Where(r => r != null).Select(r => r.ID).ToList();
            UsiRisorsaIdricaId = sitoBl.UsiRisorsaIdrica?.Where(r => r != null).Select(r => r.ID).ToList();
            // The source collection is DistanzaCentroAbitato, singular, though it fills the plural
            // DistanzeCentroAbitatoId; the source order is kept.
            DistanzeCentroAbitatoId = sitoBl.DistanzaCentroAbitato?.Where(r => r != null).Select(r => r.ID).ToList();
            CriticitaAggiuntiveId = sitoBl.CriticitaAggiuntive?.Where(r => r != null).Select(r => r.ID).ToList();
            ContaminantiAcquaId = sitoBl.ContaminantiAcqua?.Where(r => r != null).Select(r => r.ID).ToList();
            ContaminantiTerrenoId = sitoBl.ContaminantiTerreno?.Where(r => r != null).Select(r => r.ID).ToList();
            // The ClassiContaminanti lists are copied independently of the Contaminanti lists
            // above, with no check that they agree.
            ClassiContaminantiAcquaId = sitoBl.ClassiContaminantiAcqua?.Where(r => r != null).Select(r => r.ID).ToList();
            ClassiContaminantiTerrenoId = sitoBl.ClassiContaminantiTerreno?.Where(r => r != null).Select(r => r.ID).ToList();
        }
    }
}
