using Rocks.Interfaces;

namespace Rocks.Entities;

public enum FonteDatoTypes
{
    SitoSpecifico = 132,
    Sopralluogo = 133,
    DataBase = 134,
    FontiBibliografiche = 135,
    Default = 136,
    ValutazioneEsperto = 398,
    MappeProssimita = 399
}

public enum CampoTypes
{
    Regione = 1,
    CodiceRegionale = 2,
    Denominazione = 3,
    Bozza = 4,
    Punteggio = 5,
    DataCompilazione = 6,
    Comune = 7,
    CoordinateN = 8,
    CoordinateE = 9,
    TipoSoggetto = 10,
    RuoloSoggetto = 11,
    FonteFinanziamento = 12,
    DataAggiornamentoIdent = 13,
    Note = 14,
    Mise = 15,
    StatoProcedurale = 16,
    AppartenenzaSIN = 17,
    AppartenenzaSIR = 18,
    SitoOrfano = 19,
    DataAggiornamentoAmmin = 20,
    SuperficieContaminazione = 21,
    EventoInquinante = 22,
    UsoEffettivoSuolo = 23,
    AccessibilitaSito = 24,
    RilascioInquinanti = 25,
    MatriceContaminante = 26,
    AltraMatrice = 27,
    ContaminantiAcque = 44,
    ContaminantiTerreni = 45,
    ComplessitaContaminazione = 28,
    SoggiacenzaFalda = 29,
    PresenzaImpermeabili = 30,
    UsoRisorsaIdrica = 31,
    DistanzaPozziSorgenti = 32,
    DistanzaMare = 33,
    DistanzaCentroAbitato = 34,
    DistanzaAreeProtette = 35,
    SitoDissestoIdrogeologico = 36,
    DiffusioneContaminazione = 37,
    CriticitaAggiuntive = 38,
    FonteDato = 39,
    TipologieAttivitaSemplificate = 40,
    TipologieAttivitaComplete = 41,
    SistemaRiferimentoCoordinate = 42,
    ProprietaSito = 43,
    PotenzialeRecuperoSito = 46,
    DataAccertamentoMatriceSuolo = 51,
    DataAccertamentoMatriceAcqua = 52,
    DataAccertamentoMaterialiRiporto = 53
}
