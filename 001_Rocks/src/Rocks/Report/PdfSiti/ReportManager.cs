/*
 * Exports the chosen sites to a landscape A4 PDF table, one row per site ordered by the requested
 * ranking. GetColonne turns the visibility settings into an ordered list of columns, each with a
 * header and a function reading the value from the list entity and from the full site that Export
 * reloads for every row. All cells are turned into strings before any drawing. Scrivi then splits
 * the columns into groups that fit the page width, repeating the first three columns of the base
 * section in each group, and breaks rows across pages, repeating the header on each page.
 */
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Snippets.Font;
using Rocks.Common.Utils;
using Rocks.DL.Entities;
using Rocks.Entities;

namespace Rocks.Report.PdfSiti
{
    /// <summary>
    /// Report PDF dei siti: una riga per sito in ordine di classifica, con le colonne delle sezioni visibili
    /// </summary>
    internal class ReportManager
    {
        #region Costanti

        /// <summary>
        /// Sizes are in PDF points: page margin, fixed width of every column and padding inside a
        /// cell.
        /// </summary>
        private const double Margine = 28;
        private const double LarghezzaColonna = 86;
        private const double Spaziatura = 2;

        /// <summary>
        /// Campi della sezione base, dopo la posizione in classifica
        /// </summary>
        private static readonly CampoTypes[] CampiBase = { CampoTypes.CodiceRegionale, CampoTypes.Denominazione, CampoTypes.Comune, CampoTypes.Punteggio };

        /// <summary>
        /// Colonne ripetute in ogni gruppo di colonne: posizione, codice regionale, denominazione
        /// </summary>
        private const int ColonneFisse = 3;

        #endregion

        #region Classi

        /// <summary>
        /// Valore receives the list entity, which holds ranks and normalised score, and the full
        /// site, which holds the field values.
        /// </summary>
        private record Colonna(string Intestazione, Func<Sito, BL.Sito, string?> Valore);

        #endregion

        static ReportManager()
        {
            // Senza font di sistema (Linux) PDFsharp usa i font Segoe WP forniti dal pacchetto
            GlobalFontSettings.FallbackFontResolver ??= new FailsafeFontResolver();
        }

        public async Task Export(string fileName, IEnumerable<Sito> sites, ColumnsVisibility columnsVisibility)
        {
            try
            {
                var colonne = await GetColonne(columnsVisibility);
                var righe = new List<string?[]>();
                // Sites without a rank for the chosen ranking go last; equal ranks are ordered by
                // normalised score, highest first.
                foreach (var site in sites.OrderBy(r => GetRank(r, columnsVisibility.RankingType) ?? int.MaxValue).ThenByDescending(r => r.PunteggioNormalizzato))
                {
                    // Every site is reloaded in full, one call per row, because the list entity
                    // does not carry all the field values.
                    var sito = await BL.SitoBL.Current.GetSite(site.ID);
                    righe.Add(colonne.Select(c => c.Valore(site, sito)).ToArray());
                }
                // Without the base section no column is repeated across page groups.
                Scrivi(fileName, colonne, righe, columnsVisibility.SezioneBase ? ColonneFisse : 0);
            }
            catch (Exception ex)
            {
                Logger.Current.Log("ReportManager.Export", ex, Logger.LogTypes.Error);
                throw;
            }
        }

        #region Colonne

        private async Task<List<Colonna>> GetColonne(ColumnsVisibility columnsVisibility)
        {
            var colonne = new List<Colonna>();
            if (columnsVisibility.SezioneBase)
            {
                // Header "Pos." plus the four base fields in CampiBase order keep regional code
                // and name at indices 1 and 2, matching ColonneFisse.
                colonne.Add(new Colonna("Pos.", (s, b) => GetRank(s, columnsVisibility.RankingType)?.ToString()));
                foreach (var campoType in CampiBase)
                {
                    colonne.Add(new Colonna((await BL.Campo.Get(campoType)).IntestazioneBreve, (s, b) => GetValore(b, campoType)));
                }
                colonne.Add(new Colonna("Punt. norm.", (s, b) => s.PunteggioNormalizzato.ToString("0.00")));
            }

            bool[] sezioni = { columnsVisibility.Sezione1, columnsVisibility.Sezione2, columnsVisibility.Sezione3, columnsVisibility.Sezione4,
                               columnsVisibility.Sezione5, columnsVisibility.Sezione6, columnsVisibility.Sezione7 };
            // Sections are numbered from 1, while the array is indexed from 0.
            for (int sezione = 1; sezione <= sezioni.Length; sezione++)
            {
                if (!sezioni[sezione - 1])
                    continue;
                foreach (var campo in await BL.Campo.GetCampiSezione(sezione))
                {
                    // Fields already shown in the base section are skipped so they do not appear
                    // twice; the local copy of campoType is what each column's lambda captures.
                    var campoType = (CampoTypes)campo.ID;
                    if (!columnsVisibility.SezioneBase || !CampiBase.Contains(campoType))
                        colonne.Add(new Colonna(campo.IntestazioneBreve, (s, b) => GetValore(b, campoType)));
                }
            }

            // Data-source columns all come after the section columns, one for each field of a
            // visible section that requires a source, showing the source's short description.
            if (columnsVisibility.FontiDato)
            {
                var fonteDato = await BL.Campo.Get(CampoTypes.FonteDato);
                for (int sezione = 1; sezione <= sezioni.Length; sezione++)
                {
                    if (!sezioni[sezione - 1])
                        continue;
                    foreach (var campo in (await BL.Campo.GetCampiSezione(sezione)).Where(r => r.IsFonteDatoRequired))
                    {
                        var campoType = (CampoTypes)campo.ID;
                        colonne.Add(new Colonna($"{campo.IntestazioneBreve} - {fonteDato.IntestazioneBreve}", (s, b) => GetFonteDato(b, campoType)?.DescrizioneShort));
                    }
                }
            }
            return colonne;
        }

        /// <summary>
        /// For provincial and communal rankings the site's best (lowest) rank among its
        /// municipalities in the working province or municipality is used; with no matching
        /// municipality Min returns null and the site counts as unranked.
        /// </summary>
        private static int? GetRank(Sito site, BL.RankingTypes rankingType) => rankingType switch
        {
            BL.RankingTypes.Provinciale => site.Comuni?.Where(r => r.ProvinciaId == BL.WorkingSession.Current.Provincia?.Id).Min(r => r.RankProvincia),
            BL.RankingTypes.Comunale => site.Comuni?.Where(r => r.ComuneId == BL.WorkingSession.Current.Comune?.Id).Min(r => r.RankComune),
            _ => site.RankRegione
        };

        /// <summary>
        /// A null list gives an empty string.
        /// </summary>
        private static string Elenco(IEnumerable<IEntityIdDescription>? valori) => string.Join(", ", valori?.Select(r => r.Descrizione) ?? []);

        private static string? Data(DateTime? data) => data?.ToString("dd/MM/yyyy");

        /// <summary>
        /// Every field a visible section can return must have a case here: any other field throws,
        /// which stops the whole export.
        /// </summary>
        private static string? GetValore(BL.Sito sito, CampoTypes campoType) => campoType switch
        {
            CampoTypes.Regione => sito.Regione?.Descrizione,
            CampoTypes.CodiceRegionale => sito.CodiceRegionale,
            CampoTypes.Denominazione => sito.Denominazione,
            CampoTypes.Bozza => sito.IsDraft ? "SI" : "NO",
            CampoTypes.Punteggio => sito.Punteggio.ToString("0.00"),
            CampoTypes.DataCompilazione => Data(sito.DataCompilazione),
            CampoTypes.Comune => string.Join(", ", sito.Comuni.Select(r => $"{r.Descrizione} ({r.Provincia?.codProvincia})")),
            CampoTypes.CoordinateN => sito.Coordinate_N,
            CampoTypes.CoordinateE => sito.Coordinate_E,
            CampoTypes.SistemaRiferimentoCoordinate => sito.SistemaDiRiferimentoCoordinate?.Descrizione,
            CampoTypes.ProprietaSito => sito.ProprietaSito?.Descrizione,
            CampoTypes.TipoSoggetto => sito.TipoDiSoggetto?.Descrizione,
            CampoTypes.RuoloSoggetto => sito.RuoloDiSoggetto?.Descrizione,
            CampoTypes.FonteFinanziamento => sito.FonteFinanziamento?.Descrizione,
            CampoTypes.TipologieAttivitaSemplificate => sito.TipologiaAttivitaSemplificata?.Descrizione,
            CampoTypes.TipologieAttivitaComplete => sito.TipologiaAttivitaCompleta?.Descrizione,
            CampoTypes.DataAggiornamentoIdent => Data(sito.DataAggiornamentoSezioneIdentificativa),
            CampoTypes.Note => sito.NoteIdentificativa,
            CampoTypes.Mise => sito.Mise?.Descrizione,
            CampoTypes.StatoProcedurale => sito.StatoProcedurale?.Descrizione,
            CampoTypes.AppartenenzaSIN => sito.AppartenenzaSin_Sito == null ? sito.AppartenenzaSin?.Descrizione : $"{sito.AppartenenzaSin?.Descrizione} - {sito.AppartenenzaSin_Sito.Codice}",
            CampoTypes.AppartenenzaSIR => sito.AppartenenzaSir?.Descrizione,
            CampoTypes.SitoOrfano => sito.SitoOrfano?.Descrizione,
            CampoTypes.DataAggiornamentoAmmin => Data(sito.DataAggiornamentoSezioneAmministrativa),
            CampoTypes.SuperficieContaminazione => sito.SuperficieContaminazione?.Descrizione,
            CampoTypes.EventoInquinante => sito.EventoInquinante?.Descrizione,
            CampoTypes.UsoEffettivoSuolo => sito.UsoEffettivoSuolo?.Descrizione,
            CampoTypes.AccessibilitaSito => sito.AccessibilitaSito?.Descrizione,
            CampoTypes.PotenzialeRecuperoSito => sito.PotenzialeRecuperoSito?.Descrizione,
            CampoTypes.RilascioInquinanti => Elenco(sito.RilasciInquinanti),
            CampoTypes.MatriceContaminante => Elenco(sito.MatriciContaminante),
            CampoTypes.AltraMatrice => Elenco(sito.AltreMatrici),
            CampoTypes.ContaminantiAcque => Elenco(sito.ContaminantiAcqua),
            CampoTypes.ContaminantiTerreni => Elenco(sito.ContaminantiTerreno),
            CampoTypes.ComplessitaContaminazione => sito.ComplessitaContaminazione?.Descrizione,
            CampoTypes.DataAccertamentoMatriceSuolo => Data(sito.DataAccertamentoMatriceSuolo),
            CampoTypes.DataAccertamentoMatriceAcqua => Data(sito.DataAccertamentoMatriceAcqua),
            CampoTypes.DataAccertamentoMaterialiRiporto => Data(sito.DataAccertamentoMaterialiRiporto),
            CampoTypes.SoggiacenzaFalda => sito.SoggiacenzaFalda?.Descrizione,
            CampoTypes.PresenzaImpermeabili => sito.PresenzaImpermeabili?.Descrizione,
            CampoTypes.UsoRisorsaIdrica => Elenco(sito.UsiRisorsaIdrica),
            CampoTypes.DistanzaPozziSorgenti => sito.DistanzaPozziSorgenti?.Descrizione,
            CampoTypes.DistanzaMare => sito.DistanzaMare?.Descrizione,
            CampoTypes.DistanzaCentroAbitato => Elenco(sito.DistanzaCentroAbitato),
            CampoTypes.DistanzaAreeProtette => sito.DistanzaAreeProtette?.Descrizione,
            CampoTypes.SitoDissestoIdrogeologico => sito.SitoDissestoIdrogeologico?.Descrizione,
            CampoTypes.DiffusioneContaminazione => sito.DiffusioneContaminazione?.Descrizione,
            CampoTypes.CriticitaAggiuntive => Elenco(sito.CriticitaAggiuntive),
            _ => throw new ArgumentOutOfRangeException(nameof(campoType), campoType, "Campo non previsto nel report.")
        };

        /// <summary>
        /// Only fields that have a data source are listed; any other field throws.
        /// </summary>
        private static Fattore? GetFonteDato(BL.Sito sito, CampoTypes campoType) => campoType switch
        {
            CampoTypes.SuperficieContaminazione => sito.FonteDatoSuperficieContaminazione,
            CampoTypes.EventoInquinante => sito.FonteDatoEventoInquinante,
            CampoTypes.UsoEffettivoSuolo => sito.FonteDatoUsoEffettivoSuolo,
            CampoTypes.AccessibilitaSito => sito.FonteDatoAccessibilitaSito,
            CampoTypes.PotenzialeRecuperoSito => sito.FonteDatoPotenzialeRecuperoSito,
            CampoTypes.RilascioInquinanti => sito.FonteDatoRilascioInquinante,
            CampoTypes.MatriceContaminante => sito.FonteDatoMatriceContaminante,
            CampoTypes.AltraMatrice => sito.FonteDatoAltraMatrice,
            CampoTypes.ComplessitaContaminazione => sito.FonteDatoComplessitaContaminazione,
            CampoTypes.SoggiacenzaFalda => sito.FonteDatoSoggiacenzaFalda,
            CampoTypes.PresenzaImpermeabili => sito.FonteDatoPresenzaImpermeabili,
            CampoTypes.UsoRisorsaIdrica => sito.FonteDatoUsoRisorsaIdrica,
            CampoTypes.DistanzaPozziSorgenti => sito.FonteDatoDistanzaPozziSorgenti,
            CampoTypes.DistanzaMare => sito.FonteDatoDistanzaMare,
            CampoTypes.DistanzaCentroAbitato => sito.FonteDatoDistanzaCentroAbitato,
            CampoTypes.DistanzaAreeProtette => sito.FonteDatoDistanzaAreeProtette,
            CampoTypes.SitoDissestoIdrogeologico => sito.FonteDatoSitoDissestoIdrogeologico,
            CampoTypes.DiffusioneContaminazione => sito.FonteDatoDiffusioneContaminazione,
            CampoTypes.CriticitaAggiuntive => sito.FonteDatoCriticitaAggiuntive,
            _ => throw new ArgumentOutOfRangeException(nameof(campoType), campoType, "Campo senza fonte dato.")
        };

        #endregion

        #region Pdf

        /// <summary>
        /// Scrive la tabella su pagine A4 orizzontali: le colonne che non stanno nella larghezza passano
        /// a un gruppo successivo di pagine, che ripete le colonne fisse; l'intestazione si ripete su ogni pagina.
        /// </summary>
        private static void Scrivi(string fileName, List<Colonna> colonne, List<string?[]> righe, int colonneFisse)
        {
            var opzioni = new XPdfFontOptions(PdfFontEncoding.WinAnsi);
            var font = new XFont("Arial", 7, XFontStyleEx.Regular, opzioni);
            var fontIntestazione = new XFont("Arial", 7, XFontStyleEx.Bold, opzioni);
            var intestazioni = colonne.Select(r => r.Intestazione).ToArray();

            using var documento = new PdfDocument();
            PdfPage NuovaPagina()
            {
                var nuova = documento.AddPage();
                nuova.Size = PageSize.A4;
                nuova.Orientation = PageOrientation.Landscape;
                return nuova;
            }

            var pagina = NuovaPagina();
            // The group width counts the fixed columns, but at least one other column is placed.
            // Example: if the page is 842 points wide, (842 − 56) / 86 gives 9 columns, so 6
            // besides the 3 fixed ones.
            int colonnePerGruppo = Math.Max(1, (int)((pagina.Width.Point - 2 * Margine) / LarghezzaColonna) - colonneFisse);
            var fisse = Enumerable.Range(0, colonneFisse);
            // The non-fixed column indices are chunked and each chunk is prefixed by the fixed
            // ones. Example: 3 fixed and 14 other columns, 6 per group, give groups of 9, 9 and 5
            // columns. DefaultIfEmpty keeps one group when there are only fixed columns.
            var gruppi = Enumerable.Range(colonneFisse, colonne.Count - colonneFisse).Chunk(colonnePerGruppo)
                                   .Select(r => fisse.Concat(r).ToArray()).DefaultIfEmpty(fisse.ToArray());
            bool primo = true;
            foreach (var gruppo in gruppi)
            {
                // The page created to measure the width is used by the first group; each later
                // group starts on a new page.
                if (!primo)
                    pagina = NuovaPagina();
                primo = false;
                var gfx = XGraphics.FromPdfPage(pagina);
                double y = ScriviRiga(gfx, gruppo.Select(i => intestazioni[i]), fontIntestazione, Margine);
                foreach (var riga in righe)
                {
                    var celle = gruppo.Select(i => riga[i]).ToArray();
                    // When the next row would cross the bottom margin, the current graphics are
                    // released, a new page starts and the header is drawn again at the top margin.
                    if (y + AltezzaRiga(gfx, celle, font) > pagina.Height.Point - Margine)
                    {
                        gfx.Dispose();
                        pagina = NuovaPagina();
                        gfx = XGraphics.FromPdfPage(pagina);
                        y = ScriviRiga(gfx, gruppo.Select(i => intestazioni[i]), fontIntestazione, Margine);
                    }
                    y = ScriviRiga(gfx, celle, font, y);
                }
                gfx.Dispose();
            }
            documento.Save(fileName);
        }

        private static double AltezzaRiga(XGraphics gfx, IEnumerable<string?> celle, XFont font)
        {
            // A row is as tall as its cell with most wrapped lines, plus padding above and below.
            // Example: cells of 1 and 3 lines give 3 × font height + 4.
            return celle.Select(r => Righe(gfx, r, font).Count).DefaultIfEmpty().Max() * font.GetHeight() + 2 * Spaziatura;
        }

        private static double ScriviRiga(XGraphics gfx, IEnumerable<string?> celle, XFont font, double y)
        {
            // All cells in the row share the same height, so the rectangles line up.
            double altezza = AltezzaRiga(gfx, celle, font);
            double x = Margine;
            foreach (var cella in celle)
            {
                gfx.DrawRectangle(XPens.Gray, x, y, LarghezzaColonna, altezza);
                double yRiga = y + Spaziatura;
                foreach (var riga in Righe(gfx, cella, font))
                {
                    gfx.DrawString(riga, font, XBrushes.Black, new XRect(x + Spaziatura, yRiga, LarghezzaColonna - 2 * Spaziatura, font.GetHeight()), XStringFormats.TopLeft);
                    yRiga += font.GetHeight();
                }
                x += LarghezzaColonna;
            }
            // Returns the y where the next row starts.
            return y + altezza;
        }

        /// <summary>
        /// Divide il testo di una cella in righe che stanno nella larghezza della colonna
        /// </summary>
        private static List<string> Righe(XGraphics gfx, string? testo, XFont font)
        {
            double larghezza = LarghezzaColonna - 2 * Spaziatura;
            var righe = new List<string>();
            // Carriage returns are dropped and each line break starts a new paragraph; null text
            // gives one empty line, so every cell counts at least one line.
            foreach (var paragrafo in (testo ?? "").Replace("\r", "").Split('\n'))
            {
                string riga = "";
                foreach (var parola in paragrafo.Split(' '))
                {
                    string prova = riga.Length == 0 ? parola : riga + " " + parola;
                    // A word that would overflow the line closes the current line and starts the
                    // next one.
                    if (riga.Length > 0 && gfx.MeasureString(prova, font).Width > larghezza)
                    {
                        righe.Add(riga);
                        prova = parola;
                    }
                    riga = prova;
                    // A single word wider than the column is cut into the longest prefixes that
                    // fit, keeping at least one character per piece.
                    while (riga.Length > 1 && gfx.MeasureString(riga, font).Width > larghezza)
                    {
                        int n = riga.Length - 1;
                        while (n > 1 && gfx.MeasureString(riga[..n], font).Width > larghezza)
                            n--;
                        righe.Add(riga[..n]);
                        riga = riga[n..];
                    }
                }
                // The last line of each paragraph is always added, even when empty, so blank lines
                // in the text stay visible.
                righe.Add(riga);
            }
            return righe;
        }

        #endregion
    }
}
