/*
 * Builds the static column layout for the Excel data sheet: a table of column letters from A
 * through IZ, and an ordered list of ColumnInfo entries with one entry per DataTypes field. Each
 * entry holds one or more ColumnDataInfo cells with header text. Two independent counters hand out
 * letters: one gives every cell its data-sheet position, and the other serves only cells that
 * carry an id/description lookup list loaded from Campo factors, Contaminante queries or the
 * regions table. Because letters come from running counters, the order of the Add calls defines
 * the layout, and moving, inserting or removing an entry shifts every later letter in both
 * sequences. All lookups are awaited one after another, so the method must complete before
 * ColumnInfos is read.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.DTS.Models;
using Rocks.Entities;
using Campo = Rocks.BL.Campo;
using Contaminante = Rocks.BL.Contaminante;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Rocks.DTS
{
    internal partial class ExcelExportImport : IExportImport
    {
        /// <summary>
        /// Static and async: every call rebuilds ExcelColumns and ColumnInfos from scratch and
        /// queries every lookup list again. Each await finishes before the next entry is built, so
        /// the database round trips run strictly in sequence.
        /// </summary>
        private static async Task InitializeColumnInfos()
        {
            #region Colonne foglio dati

            // Names are built as a prefix (none, then A through I) followed by A through Z, which
            // gives 10 × 26 = 260 names in spreadsheet order: index 0 is "A", 25 is "Z", 26 is
            // "AA", 52 is "BA" and 259 is "IZ".
            var columns = new List<string>();
            foreach (var colChar1 in new string[] { "", "A", "B", "C", "D", "E", "F", "G", "H", "I" })
                for (var colChar2 = 'A'; colChar2 <= 'Z'; colChar2++)
                    columns.Add(colChar1 + colChar2);
            // ExcelColumns receives an array with the same sequence as the local list, and the
            // list is still used for indexing below, so an index produced here maps to the same
            // letter through ExcelColumns.
            ExcelColumns = columns.ToArray();

            // colIndex is the next free data-sheet column. Every ColumnDataInfo below takes
            // columns[colIndex++], and C# evaluates arguments left to right, so cells get letters
            // in the order they appear in the source. The layout ends with 83 cells, A through CE,
            // well within the 260 names available.
            var colIndex = 0;
            // validationColIndex advances only for cells built with a lookup list, so it runs its
            // own sequence from "A". The 13 single lookups before Superficie contaminazione take A
            // to M, and the last Criticità aggiuntiva pair ends at BC, 55 letters in all. Plain
            // text and date cells never consume one.
            var validationColIndex = 0;
            // The data-source list is fetched once, and the same list instance is passed to every
            // "Fonte dato" cell below. Each of those cells still takes its own validation letter.
            var fontiDato = (await Campo.GetFattori(CampoTypes.FonteDato)).Cast<IEntityIdDescription>().ToList();

            // The static field is replaced by a new empty list before the awaited lookups that
            // follow. It therefore fills step by step while the method runs and is complete only
            // once the returned task finishes.
            ColumnInfos = new List<ColumnInfo>();
            // Regions come straight from the current session's DbContext rather than from Campo.
            // This first entry takes data letter A and validation letter A.
            ColumnInfos.Add(new ColumnInfo(DataTypes.Regione, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Regione", "regioni", columns[validationColIndex++],
                "Regioni", await WorkingSession.Current.DbContext.Regioni.Cast<IEntityIdDescription>().ToListAsync(), false)));
            // Header-only cells use the short constructor: they take a data letter (B here) but no
            // validation letter, so the validation counter stays at B for the next lookup.
            ColumnInfos.Add(new ColumnInfo(DataTypes.CodiceRegionale, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Codice Regionale", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.Denominazione, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Denominazione", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.Bozza, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Bozza", false)));
            // One DataTypes entry can span several adjacent cells; the three score headers take E,
            // F and G, assigned in list order.
            ColumnInfos.Add(new ColumnInfo(DataTypes.Punteggio, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Punteggio", false),
                                                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Punteggio sezione tecnica", false),
                                                new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Punteggio sezione amministrativa", false) }));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DataCompilazione, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Data compilazione (gg/mm/aaaa)", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.Comune, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Comune 1", false),
                                             new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Cod. Istat 1", false),
                                             new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Comune 2", false),
                                             new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Cod. Istat 2", false),
                                             new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Comune 3", false),
                                             new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Cod. Istat 3", false) }));
            // The two coordinate cells, O and P, are plain text; the reference system that follows
            // is a lookup and receives validation letter B.
            ColumnInfos.Add(new ColumnInfo(DataTypes.CoordinateN, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Coordinate N", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.coordinateE, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Coordinate E", false)));
            // Each Campo.GetFattori result is awaited and cast to IEntityIdDescription, so every
            // lookup list handed to ColumnDataInfo has that element type whatever the source
            // entity.
            ColumnInfos.Add(new ColumnInfo(DataTypes.SistemaRifCoordinate, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Sistema rif. coordinate", "sistRifCoord", columns[validationColIndex++],
                "Sistemi rif. coord.", (await Campo.GetFattori(CampoTypes.SistemaRiferimentoCoordinate)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.ProprietaSito, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Proprietà del sito", "proprietaSito", columns[validationColIndex++],
                "Proprietà sito", (await Campo.GetFattori(CampoTypes.ProprietaSito)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.TipoSoggetto, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Tipo di soggetto", "tipiSoggetto", columns[validationColIndex++],
                "Tipi soggetto", (await Campo.GetFattori(CampoTypes.TipoSoggetto)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.RuoloSoggetto, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Ruolo di soggetto", "ruoliSoggetto", columns[validationColIndex++],
                "Ruoli soggetto", (await Campo.GetFattori(CampoTypes.RuoloSoggetto)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.FonteFinanziamento, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Fonte di finanziamento", "fontiFinanziamento", columns[validationColIndex++],
                "Fonti finanziamento", (await Campo.GetFattori(CampoTypes.FonteFinanziamento)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.TipologiaAttivitaSemp, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Tipologia attività sintetica", "tipolAttivitaSemp", columns[validationColIndex++],
                "Tipologie attività sintetiche", (await Campo.GetFattori(CampoTypes.TipologieAttivitaSemplificate)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.TipologiaAttivitaComp, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Tipologia attività completa", "tipolAttivitaComp", columns[validationColIndex++],
                "Tipologie attività complete", (await Campo.GetFattori(CampoTypes.TipologieAttivitaComplete)).Cast<IEntityIdDescription>().ToList(), false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DataAggiornamentoIdent, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Data aggiornamento sezione identificativa (gg/mm/aaaa)", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteIdentificativa, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione identificativa", false)));
            // Mise, Stato procedurale and the next few entries wrap a single lookup cell in a
            // one-element List, a different ColumnInfo constructor shape from the direct
            // single-cell form used above. Each still uses one data letter (Z here) and one
            // validation letter.
            ColumnInfos.Add(new ColumnInfo(DataTypes.Mise, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Mise", "mise", columns[validationColIndex++],
                "Mise", (await Campo.GetFattori(CampoTypes.Mise)).Cast<IEntityIdDescription>().ToList(), false) }));
            ColumnInfos.Add(new ColumnInfo(DataTypes.StatoProcedurale, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Stato procedurale", "statiProcedurali",
                columns[validationColIndex++], "Stati procedurali", (await Campo.GetFattori(CampoTypes.StatoProcedurale)).Cast<IEntityIdDescription>().ToList(), false) }));
            // The SIN entry pairs a lookup cell (data AB, validation K) with a plain code cell
            // (AC) that has no list, so only the first advances the validation counter.
            ColumnInfos.Add(new ColumnInfo(DataTypes.AppartenenzaSIN, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Appartenenza SIN", "appartenenzeSin", columns[validationColIndex++],
                "Appartenenze SIN", (await Campo.GetFattori(CampoTypes.AppartenenzaSIN)).Cast<IEntityIdDescription>().ToList(), false),
                    new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Appartenenza SIN - Codice Sin", false) }));
            ColumnInfos.Add(new ColumnInfo(DataTypes.AppartenenzaSIR, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Appartenenza SIR", "appartenenzeSiR", columns[validationColIndex++],
                "Appartenenze SIR", (await Campo.GetFattori(CampoTypes.AppartenenzaSIR)).Cast<IEntityIdDescription>().ToList(), false) }));
            ColumnInfos.Add(new ColumnInfo(DataTypes.SitoOrfano, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Sito orfano", "sitiOrfani", columns[validationColIndex++],
                "Siti orfani", (await Campo.GetFattori(CampoTypes.SitoOrfano)).Cast<IEntityIdDescription>().ToList(), false) }));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DataAggiornamentoAmmin, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Data aggiornamento sezione amministrativa (gg/mm/aaaa)", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteAmministrativa, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione amministrativa", false)));
            // From here many entries pass two ColumnDataInfo arguments: a lookup cell and its
            // "Fonte dato" cell, which is built with an extra trailing true and the shared
            // fontiDato list. Each pair takes two data letters and two validation letters;
            // Superficie contaminazione uses AH/AI and N/O.
            ColumnInfos.Add(new ColumnInfo(DataTypes.SuperficieContaminazione, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Superficie contaminazione", "superficiContaminazione", columns[validationColIndex++],
                        "Superfici Contaminazione", (await Campo.GetFattori(CampoTypes.SuperficieContaminazione)).Cast<IEntityIdDescription>().ToList(), false),
                    new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Superficie contaminazione - Fonte dato",
                        "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            // Evento inquinante follows the same lookup-plus-source pattern, landing on data AJ/AK
            // and validation P/Q.
            ColumnInfos.Add(new ColumnInfo(DataTypes.EventoInquinante, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Evento inquinante", "eventiInquinanti", columns[validationColIndex++],
                        "Eventi inquinanti", (await Campo.GetFattori(CampoTypes.EventoInquinante)).Cast<IEntityIdDescription>().ToList(), false),
                    new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Evento inquinante - Fonte dato",
                        "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.UsoEffettivoSuolo, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Uso effettivo suolo", "usiEffettiviSuolo", columns[validationColIndex++],
                        "Usi effettivi suolo", (await Campo.GetFattori(CampoTypes.UsoEffettivoSuolo)).Cast<IEntityIdDescription>().ToList(), false),
                    new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Uso effettivo suolo - Fonte dato",
                        "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.AccessibilitaSito, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Accessibilità sito", "accessibilitaSito", columns[validationColIndex++],
                        "Accessibilità sito", (await Campo.GetFattori(CampoTypes.AccessibilitaSito)).Cast<IEntityIdDescription>().ToList(), false),
                    new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Accessibilità sito - Fonte dato",
                        "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.PotenzialeRecuperoSito, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Potenziale recupero sito", "potenzialeRecuperoSito", columns[validationColIndex++],
                        "Potenziale recupero sito", (await Campo.GetFattori(CampoTypes.PotenzialeRecuperoSito)).Cast<IEntityIdDescription>().ToList(), false),
                    new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Potenziale recupero sito - Fonte dato",
                        "fontiDato", columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            // The header-only note cell AR sits between the site-characteristics pairs and the
            // matrix pairs without consuming a validation letter.
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteCaratteristicheSito, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione caratteristiche sito", false)));
            // The matrix entries pass the lookup cell inside a one-element array followed by the
            // source cell, a third ColumnInfo constructor shape. Unlike the pairs above, the
            // lookup cell's last argument is true, while the source cell keeps false, true.
            ColumnInfos.Add(new ColumnInfo(DataTypes.MatriceContaminante, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Matrice contaminante", "matriciContaminante",
                        columns[validationColIndex++], "Matrici contaminante", (await Campo.GetFattori(CampoTypes.MatriceContaminante)).Cast<IEntityIdDescription>().ToList(), true) },
                                                           new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Matrice contaminante - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.AltraMatrice, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Altra matrice", "altreMatrici",
                        columns[validationColIndex++], "Altre matrici", (await Campo.GetFattori(CampoTypes.AltraMatrice)).Cast<IEntityIdDescription>().ToList(), true) },
                                                  new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Altra matrice - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.RilascioInquinanti, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Rilascio inquinanti", "rilasciInquinanti",
                        columns[validationColIndex++], "Rilascio inquinanti", (await Campo.GetFattori(CampoTypes.RilascioInquinanti)).Cast<IEntityIdDescription>().ToList(), true) },
                                                      new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Rilascio inquinanti - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            // Complessita Contaminazione uses a List instead of an array for the same
            // lookup-plus-source shape and passes false on the lookup cell. It closes this block
            // of pairs at data AY/AZ and validation AD/AE.
            ColumnInfos.Add(new ColumnInfo(DataTypes.ComplessitaContaminazione, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Complessita Contaminazione", "complessitaContaminazione",
                        columns[validationColIndex++], "Complessita Contaminazione", (await Campo.GetFattori(CampoTypes.ComplessitaContaminazione)).Cast<IEntityIdDescription>().ToList(), false) },
                                                              new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Complessita Contaminazione - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            // The four contaminant entries are single cells with true as the last argument.
            // Classes come from two separate GetClassiContaminante calls, so soils and waters each
            // receive their own list from their own query.
            ColumnInfos.Add(new ColumnInfo(DataTypes.ClassiContaminantiTerreni, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Classi contaminanti terreni", "ClassiContaminTerr", columns[validationColIndex++],
                        "Classi contaminanti terreni", (await Contaminante.GetClassiContaminante()).Cast<IEntityIdDescription>().ToList(), true)));
            // GetContaminantiByClasse is called with a null first argument here and for
            // ContaminantiAcque. The two calls differ only in the two flags: true/false here and
            // false/true there.
            ColumnInfos.Add(new ColumnInfo(DataTypes.ContaminantiTerreni, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Contaminanti terreni", "ContaminTerr", columns[validationColIndex++],
                        "Contaminanti terreni", (await Contaminante.GetContaminantiByClasse(null, true, false)).Cast<IEntityIdDescription>().ToList(), true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.ClassiContaminantiAcque, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Classi contaminanti acque", "ClassiContaminAcque", columns[validationColIndex++],
                        "Classi contaminanti acque", (await Contaminante.GetClassiContaminante()).Cast<IEntityIdDescription>().ToList(), true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.ContaminantiAcque, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Contaminanti acque", "ContaminAcque", columns[validationColIndex++],
                        "Contaminanti acque", (await Contaminante.GetContaminantiByClasse(null, false, true)).Cast<IEntityIdDescription>().ToList(), true)));
            // Three assessment dates and a note, BE to BH, are header-only, so the validation
            // counter is still at AJ when Soggiacenza falda starts.
            ColumnInfos.Add(new ColumnInfo(DataTypes.DataAccertamentoMatriceSuolo, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Data accertamento matrice suolo", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DataAccertamentoMatriceAcqua, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Data accertamento matrice acque sotterranee", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DataAccertamentoMaterialiRiporto, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Data accertamento materiali di riporto", false)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteCaratteristichePotenziale, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note caratteristiche potenziale contaminazione", false)));
            // The groundwater and target entries below alternate between the List and array forms
            // of the lookup-plus-source shape. In each pair the lookup cell takes the first of two
            // adjacent data and validation letters, here BI/BJ and AJ/AK.
            ColumnInfos.Add(new ColumnInfo(DataTypes.SoggiacenzaFalda, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Soggiacenza falda", "soggiacenzaFalda", columns[validationColIndex++],
                        "Soggiacenze falda", (await Campo.GetFattori(CampoTypes.SoggiacenzaFalda)).Cast<IEntityIdDescription>().ToList(), false) },
                                                      new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Soggiacenza falda - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.PresenzaImpermeabili, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Presenza impermeabili", "presenzaIpermeabili",
                        columns[validationColIndex++], "Presenze impermeabili", (await Campo.GetFattori(CampoTypes.PresenzaImpermeabili)).Cast<IEntityIdDescription>().ToList(), false) },
                                                           new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Presenza impermeabili - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            // Uso risorsa idrica, like Distanza centro abitato and Criticità aggiuntive, uses the
            // array form with true on the lookup cell.
            ColumnInfos.Add(new ColumnInfo(DataTypes.UsoRisorsaIdrica, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Uso risorsa idrica", "usoRisorsaIrica", columns[validationColIndex++],
                        "Usi risorsa idrica", (await Campo.GetFattori(CampoTypes.UsoRisorsaIdrica)).Cast<IEntityIdDescription>().ToList(), true) },
                                                           new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Uso risorsa idrica - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DistanzaPozziSorgenti, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza pozzi sorgenti", "distanzaPozziSorgenti", columns[validationColIndex++],
                        "Distanze pozzi sorgenti", (await Campo.GetFattori(CampoTypes.DistanzaPozziSorgenti)).Cast<IEntityIdDescription>().ToList(), false) },
                                                           new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza pozzi sorgenti - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteBersaglioFalda, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione bersaglio falda", false)));
            // Distanza mare comes after the header-only note BQ, so its pair lands on data BR/BS
            // and validation AR/AS.
            ColumnInfos.Add(new ColumnInfo(DataTypes.DistanzaMare, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza mare", "distanzeMare", columns[validationColIndex++],
                        "Distanze mare", (await Campo.GetFattori(CampoTypes.DistanzaMare)).Cast<IEntityIdDescription>().ToList(), false) },
                                            new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza mare - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DistanzaCentroAbitato, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza centro abitato", "distanzeCentroAbitato", columns[validationColIndex++],
                        "Distanze centro abitato", (await Campo.GetFattori(CampoTypes.DistanzaCentroAbitato)).Cast<IEntityIdDescription>().ToList(), true) },
                                                            new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza centro abitato - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DistanzaAreeProtette, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza aree protette", "distanzaAreeProtette", columns[validationColIndex++],
                        "Distanze aree protette", (await Campo.GetFattori(CampoTypes.DistanzaAreeProtette)).Cast<IEntityIdDescription>().ToList(), false) },
                                                           new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Distanza aree protette - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteAltriBersagli, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione altri bersagli", false)));
            // The dissesto and diffusione pairs take BY/BZ and CA/CB. They cross from the B block
            // into the C block with no special handling, because every letter comes from the
            // precomputed array.
            ColumnInfos.Add(new ColumnInfo(DataTypes.SitoDissestoIdrogeologico, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Sito dissesto idrogeologico", "sitoDissestoIdrogeologico",
                        columns[validationColIndex++], "Sito Dissesto Idrogeologico", (await Campo.GetFattori(CampoTypes.SitoDissestoIdrogeologico)).Cast<IEntityIdDescription>().ToList(), false) },
                                                           new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Sito dissesto idrogeologico - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            ColumnInfos.Add(new ColumnInfo(DataTypes.DiffusioneContaminazione, new List<ColumnInfo.ColumnDataInfo> { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Diffusione contaminazione", "diffusioneContaminazione",
                        columns[validationColIndex++], "Diffusione contaminazione", (await Campo.GetFattori(CampoTypes.DiffusioneContaminazione)).Cast<IEntityIdDescription>().ToList(), false) },
                                                           new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Diffusione contaminazione - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            // Criticità aggiuntive is the last lookup pair, with data CC/CD and validation BB/BC,
            // so the lookup sequence ends after 55 letters.
            ColumnInfos.Add(new ColumnInfo(DataTypes.CriticitaAggiuntive, new[] { new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Criticità aggiuntiva", "criticitaAggiuntive",
                        columns[validationColIndex++], "Criticità aggiuntive", (await Campo.GetFattori(CampoTypes.CriticitaAggiuntive)).Cast<IEntityIdDescription>().ToList(), true) },
                                                          new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Criticità aggiuntiva - Fonte dato", "fontiDato",
                        columns[validationColIndex++], "Fonti dati", fontiDato, false, true)));
            // The final note takes CE, index 82, which leaves the data counter at 83; any entry
            // appended after it would start at CF.
            ColumnInfos.Add(new ColumnInfo(DataTypes.NoteAltreCriticita, new ColumnInfo.ColumnDataInfo(columns[colIndex++], "Note sezione altre criticità", false)));

            #endregion
        }
    }
}
