using Microsoft.EntityFrameworkCore;
using Rocks.DL.Entities;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;


namespace Rocks.BL
{
    /// <summary>
    /// In-memory model of a site record. It is copied onto Rocks.DL.Entities.Sito by SitoBL, for
    /// example through RefreshDependenciesOnDb.
    /// </summary>
    public class Sito
    {
        /// <summary>
        /// This is a public field, not a property. Tools that list only properties, such as
        /// System.Text.Json by default, will not see it.
        /// </summary>
        public Sin AppartenenzaSin_Sito;

        /// <summary>
        /// Every list is created here, so a new Sito never has a null list. RefreshDependenciesOnDb
        /// loops over these lists without null checks. Assigning null through a public setter would
        /// make that loop throw.
        /// </summary>
        public Sito()
        {
            // One list per multi-choice code group. Each element becomes one link row when the
            // site is saved.
            RilasciInquinanti = new List<Fattore>();
            MatriciContaminante = new List<Fattore>();
            AltreMatrici = new List<Fattore>();
            UsiRisorsaIdrica = new List<Fattore>();
            DistanzaCentroAbitato = new List<Fattore>();
            CriticitaAggiuntive = new List<Fattore>();
            // Fully qualified to point at the data-layer Contaminante type.
            ContaminantiAcqua = new List<DL.Entities.Contaminante>();
            ContaminantiTerreno = new List<DL.Entities.Contaminante>();
            ClassiContaminantiAcqua = new List<ClasseContaminante>();
            ClassiContaminantiTerreno = new List<ClasseContaminante>();
            // Comuni has a private setter, so this list instance is the only one. Callers change
            // its contents, never the reference.
            Comuni = new List<Comune>();
        }

        #region "Identificativa"

        /// <summary>
        /// Identificativo univoco del sito
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Vero se la scheda risulta in stato di bozza.
        /// </summary>
        public bool IsDraft { get; set; }

        /// <summary>
        /// Vero se alcuni campi della scheda, relativi alle scelte precedenti, risultano disabilitati.
        /// </summary>
        public bool IsDisabledSelections { get; set; }

        /// <summary>
        /// Posizione in classifica regionale in base al punteggio ottenuto
        /// </summary>
        public int? RankRegione { get; set; }

        /// <summary>
        /// Posizione in classifica provinciale in base al punteggio ottenuto
        /// </summary>
        public int? RankProvincia { get; set; }

        /// <summary>
        /// Posizione in classifica comunale in base al punteggio ottenuto
        /// </summary>
        public int? RankComune { get; set; }


        /// <summary>
        /// Punteggio complessivo della scheda prioritaria
        /// </summary>
        public double Punteggio { get; set; }

        /// <summary>
        /// Punteggio salvato su database
        /// </summary>
        public double? PunteggioAmministrativo { get; set; }

        /// <summary>
        /// Punteggio salvato su database
        /// </summary>
        public double? PunteggioTecnico { get; set; }

        /// <summary>
        /// Punteggio fonte dato 1
        /// </summary>
        public double? PunteggioFonteDato1 { get; set; }

        /// <summary>
        /// Punteggio fonte dato 2
        /// </summary>
        public double? PunteggioFonteDato2 { get; set; }

        /// <summary>
        /// Punteggio fonte dato 3
        /// </summary>
        public double? PunteggioFonteDato3 { get; set; }

        /// <summary>
        /// Punteggio fonte dato 4
        /// </summary>
        public double? PunteggioFonteDato4 { get; set; }

        /// <summary>
        /// Punteggio fonte dato 5
        /// </summary>
        public double? PunteggioFonteDato5 { get; set; }

        /// <summary>
        /// Punteggio fonte dato 6
        /// </summary>
        public double? PunteggioFonteDato6 { get; set; }
        
        /// <summary>
        /// A non-nullable double, so it is 0 on a new instance. Unlike the nullable scores above, a
        /// 0 here cannot be told apart from a value that was never set.
        /// </summary>
        public double PunteggioNormalizzato { get; set; }
        /// <summary>
        /// Data di compilazione della scheda
        /// </summary>
        public DateTime? DataCompilazione { get; set; }

        /// <summary>
        /// Toponimo che individua in modo univoco il sito
        /// </summary>
        public string Denominazione { get; set; }

        /// <summary>
        /// Informazioni sulla regione in cui ricade il sito
        /// </summary>
        public Regione Regione { get; set; }

        /// <summary>
        /// Elenco dei comuni in cui il sito ricade, in genere uno solo, ma potrebbe essere più di uno se il sito è a cavallo di due o più comuni
        /// </summary>
        public List<Comune> Comuni { get; private set; }

        /// <summary>
        /// Codice identificativo in seno alla regione
        /// </summary>
        public string CodiceRegionale { get; set; }

        /// <summary>
        /// Coordinata N del sito
        /// </summary>
        public string Coordinate_N { get; set; }

        /// <summary>
        /// Coordinata E del sito
        /// </summary>
        public string Coordinate_E { get; set; }

        /// <summary>
        /// Codifica del sistema di riferimento delle coordinate
        /// </summary>
        public Fattore SistemaDiRiferimentoCoordinate { get; set; }

        /// <summary>
        /// Codifica delle possibili proprietà del sito
        /// </summary>
        public Fattore ProprietaSito { get; set; }

        /// <summary>
        /// Codifica del tipo di soggetto
        /// </summary>
        public Fattore TipoDiSoggetto { get; set; }

        /// <summary>
        /// Codifica del ruolo del soggetto
        /// </summary>
        public Fattore RuoloDiSoggetto { get; set; }

        /// <summary>
        /// Codifica della fonte di finanziamento
        /// </summary>
        public Fattore FonteFinanziamento { get; set; }

        /// <summary>
        /// Codifica della tipologia sintetica dell'attività svolta dal soggetto
        /// </summary>
        public Fattore TipologiaAttivitaSemplificata { get; set; }

        /// <summary>
        /// Codifica della tipologia di attività svolta dal soggetto
        /// </summary>
        public Fattore TipologiaAttivitaCompleta { get; set; }
        
        /// <summary>
        /// Data di aggiornamento della sezione identificativa
        /// </summary>
        public DateTime? DataAggiornamentoSezioneIdentificativa { get; set; }

        /// <summary>
        /// Note nella sezione identificativa
        /// </summary>
        public string NoteIdentificativa { get; set; }
        #endregion

        #region "Caratteristiche Amministrative"

        /// <summary>
        /// Note nella sezione amministrativa
        /// </summary>
        public string NoteAmministrativa { get; set; }

        /// <summary>
        /// Codifica relativa all'iter amministrativo
        /// </summary>
        public Fattore Mise { get; set; }

        /// <summary>
        /// Codifica relativa allo stato procedurale attuale del sito
        /// </summary>
        public Fattore StatoProcedurale { get; set; }
        /// <summary>
        /// Codifica relativa all'appartenenza del sito all'elenco dei siti di interesse nazionale
        /// </summary>
        public Fattore AppartenenzaSin { get; set; }
        /// <summary>
        /// Codifica relativa all'appartenenza del sito all'elenco dei siti di interesse regionale
        /// </summary>
        public Fattore AppartenenzaSir { get; set; }
        /// <summary>
        /// Codifica relativa all'essere o meno orfano
        /// </summary>
        public Fattore SitoOrfano { get; set; }
        /// <summary>
        /// Data di aggiornamento della sezione amministrativa
        /// </summary>
        public DateTime? DataAggiornamentoSezioneAmministrativa { get; set; }
        #endregion

        #region "Caratteristiche sito e potenziale caratteristiche"
        /// <summary>
        /// Note nella sezione caratteristiche del sito
        /// </summary>
        public string NoteCaratteristicheSito { get; set; }
        /// <summary>
        /// Note nella sezione caratteristiche del potenziale
        /// </summary>
        public string NoteCaratteristichePotenziale { get; set; }
        /// <summary>
        /// Codifica che identifica la superficie di contaminazione del sito
        /// </summary>
        public Fattore SuperficieContaminazione { get; set; }
        /// <summary>
        /// Codifica che identifica l'evento inquinante
        /// </summary>
        public Fattore EventoInquinante { get; set; }
        /// <summary>
        /// Codifica che identifica l'uso effettivo del suolo del sito
        /// </summary>
        public Fattore UsoEffettivoSuolo{ get; set; }
        /// <summary>
        /// Codifica che identifica l'accessibilità del sito
        /// </summary>
        public Fattore AccessibilitaSito { get; set; }
        /// <summary>
        /// Codifica che identifica il potenziale del recupero sito
        /// </summary>
        public Fattore PotenzialeRecuperoSito { get; set; }
        /// <summary>
        /// Codifiche che identificano i rilasci inquinanti
        /// </summary>
        public List<Fattore> RilasciInquinanti { get; set; }
        /// <summary>
        /// Codifiche che identificano la mtarice del contaminante
        /// </summary>
        public List<Fattore> MatriciContaminante { get; set; }
        /// <summary>
        /// Codifiche che identificano altre matrici
        /// </summary>
        public List<Fattore> AltreMatrici { get; set; }
        /// <summary>
        /// Codifica che identifica la complessità ella contaminazione
        /// </summary>
        public Fattore ComplessitaContaminazione { get; set; }
        /// <summary>
        /// Data dell'accertamento della matrice suolo
        /// </summary>
        public DateTime? DataAccertamentoMatriceSuolo { get; set; }
        /// <summary>
        /// Data dell'accertamento della matrice acqua
        /// </summary>
        public DateTime? DataAccertamentoMatriceAcqua { get; set; }
        /// <summary>
        /// Data dell'accertamento dei Materiali di riporto
        /// </summary>
        public DateTime? DataAccertamentoMaterialiRiporto { get; set; }
        #endregion

        #region "Caratteristiche potenziale bersaglio falda"
        /// <summary>
        /// Note nella sezione bersaglio falda
        /// </summary>
        public string NoteBersaglioFalda { get; set; }
        /// <summary>
        /// Codifica che identifica la soggiacenza della falda
        /// </summary>
        public Fattore SoggiacenzaFalda { get; set; }
        /// <summary>
        /// Codifica che identifica la presenza di impermeabili
        /// </summary>
        public Fattore PresenzaImpermeabili { get; set; }
        /// <summary>
        /// Codifica che identifica l'uso della risorsa idrica
        /// </summary>
        public List<Fattore> UsiRisorsaIdrica { get; set; }
        /// <summary>
        /// Codifica che identifica la distanza dei pozzi/sorgenti
        /// </summary>
        public Fattore DistanzaPozziSorgenti { get; set; }
        #endregion

        #region "Caratteristiche potenziale bersagli"
        /// <summary>
        /// Note nella sezione testi bersaglio
        /// </summary>
        public string NoteAltriBersagli { get; set; }
        /// <summary>
        /// Codifica che identifica la distanza dal mare
        /// </summary>
        public Fattore DistanzaMare { get; set; }
        /// <summary>
        /// Codifica che identifica la distanza dal centro abitato
        /// </summary>
        public List<Fattore> DistanzaCentroAbitato { get; set; }
        /// <summary>
        /// Codifica che identifica la distanza da aree protette
        /// </summary>
        public Fattore DistanzaAreeProtette { get; set; }
        #endregion

        #region "Altre criticità"
        /// <summary>
        /// Note nella sezione altre criticità
        /// </summary>
        public string NoteAltreCriticita { get; set; }
        /// <summary>
        /// Codifica che identifica il dissesto idrogeologico nel sito
        /// </summary>
        public Fattore SitoDissestoIdrogeologico { get; set; }
        /// <summary>
        /// Codifica che identifica la diffusione inquinante
        /// </summary>
        public Fattore DiffusioneContaminazione { get; set; }
        /// <summary>
        /// Codifica che identifica le criticità aggiuntive
        /// </summary>
        public List<Fattore> CriticitaAggiuntive { get; set; }
        /// <summary>
        /// Codifica che identifica i contaminanti rilevati nell'acqua
        /// </summary>
        public List<DL.Entities.Contaminante> ContaminantiAcqua { get; set; }
        /// <summary>
        /// Codifica che identifica i contaminanti rilevati nel terreno
        /// </summary>
        public List<DL.Entities.Contaminante> ContaminantiTerreno { get; set; }
        /// <summary>
        /// Codifica che identifica le classi di contaminanti rilevati nell'acqua
        /// </summary>
        public List<ClasseContaminante> ClassiContaminantiAcqua { get; set; }
        /// <summary>
        /// Codifica che identifica le classi di contaminanti rilevati nel terreno
        /// </summary>
        public List<ClasseContaminante> ClassiContaminantiTerreno { get; set; }
        #endregion

        #region "Fonti di dati"
        /// <summary>
        /// Codifica sulla fonte dato della superficie di contaminazione
        /// </summary>
        public Fattore FonteDatoSuperficieContaminazione { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato dell'evento inquinante
        /// </summary>
        public Fattore FonteDatoEventoInquinante { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato dell'uso effettivo del suolo
        /// </summary>
        public Fattore FonteDatoUsoEffettivoSuolo { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato dell'accessibilita del sito
        /// </summary>
        public Fattore FonteDatoAccessibilitaSito { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato del potenziale recupero sito
        /// </summary>
        public Fattore FonteDatoPotenzialeRecuperoSito { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato dei rilasci indicanti
        /// </summary>
        public Fattore FonteDatoRilascioInquinante { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato della matrice contaminante
        /// </summary>
        public Fattore FonteDatoMatriceContaminante { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato delle altre matrici
        /// </summary>
        public Fattore FonteDatoAltraMatrice { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato della complessità della contaminazione
        /// </summary>
        public Fattore FonteDatoComplessitaContaminazione { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato della soggiacenza della falda
        /// </summary>
        public Fattore FonteDatoSoggiacenzaFalda { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato della presenza di impermeabili
        /// </summary>
        public Fattore FonteDatoPresenzaImpermeabili { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato dell'uso della risorsa idrica
        /// </summary>
        public Fattore FonteDatoUsoRisorsaIdrica { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato della distanza dai pozzi o sorgenti
        /// </summary>
        public Fattore FonteDatoDistanzaPozziSorgenti { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato della distanza dal mare
        /// </summary>
        public Fattore FonteDatoDistanzaMare { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato della distanza dal centro abitato
        /// </summary>
        public Fattore FonteDatoDistanzaCentroAbitato { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato della distanza dalle aree protette
        /// </summary>
        public Fattore FonteDatoDistanzaAreeProtette { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato del dissesto idrogeologico
        /// </summary>
        public Fattore FonteDatoSitoDissestoIdrogeologico { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato della diffusione della contaminazione
        /// </summary>
        public Fattore FonteDatoDiffusioneContaminazione { get; set; }
        /// <summary>
        /// Codifica sulla fonte dato delle criticità aggiuntive
        /// </summary>
        public Fattore FonteDatoCriticitaAggiuntive { get; set; }
        #endregion
    }
}
