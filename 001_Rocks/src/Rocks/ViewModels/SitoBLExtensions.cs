/*
 * Builds a Sito entity from the view models of the seven wizard pages, mapping each page onto its
 * own block of properties. Single selections pass through Selezione, which turns the placeholder
 * entry with ID 0 into null. Multiple selections become ID arrays that are resolved through
 * Campo.GetFattori or the Contaminante lookups, while dates, notes and text are copied as they
 * are. The SIN record is then looked up through the SitoBL instance.
 */
using Rocks.BL;
using Rocks.Utils.Interfaces;

namespace Rocks.ViewModels
{
    /// <summary>
    /// Membri di SitoBL che richiedono i view model dell'assistente (assembly dell'applicazione)
    /// </summary>
    internal static class SitoBLExtensions
    {
        /// <summary>
        /// Compone il Sito dai dati delle sette pagine dell'assistente (inverso di Wizard.ResetToSiteId)
        /// </summary>
        internal static async Task<Sito> GetSitoFromViewModel(this SitoBL sitoBL, SitoModel sitoVm)
        {
            // Shorthands for the seven pages in wizard order. No page is checked for null, so all
            // seven must be set.
            var ident = sitoVm.Wiz01Identificativa;
            var amm = sitoVm.Wiz02Amministrativi;
            var caratt = sitoVm.Wiz03CaratteristicheSito;
            var pot = sitoVm.Wiz04CaratteristichePotenziale;
            var falda = sitoVm.Wiz05BersaglioFalda;
            var bers = sitoVm.Wiz06AltriBersagli;
            var crit = sitoVm.Wiz07AltreCriticita;

            // The awaits inside the initializer run one after another in the order written, never
            // concurrently. Contaminant lookups receive their ID arrays even when they are empty,
            // unlike Fattori, which skips its lookup for an empty selection.
            var sito = new Sito
            {
                ID = sitoVm.Id,

                #region Identificativa
                RuoloDiSoggetto = Selezione(ident.RuoloDiSoggetto),
                TipoDiSoggetto = Selezione(ident.TipoDiSoggetto),
                FonteFinanziamento = Selezione(ident.FonteDiFinanziamento),
                TipologiaAttivitaSemplificata = Selezione(ident.TipologiaAttivitaSemplificata),
                TipologiaAttivitaCompleta = Selezione(ident.TipologiaAttivitaCompleta),
                DataCompilazione = ident.DataCompilazione,
                Denominazione = ident.DenominazioneSito,
                Regione = ident.Regione,
                CodiceRegionale = ident.CodiceRegionale,
                Coordinate_N = ident.Coordinate_N,
                Coordinate_E = ident.Coordinate_E,
                SistemaDiRiferimentoCoordinate = Selezione(ident.SistemaDiRiferimentoCoordinate),
                ProprietaSito = Selezione(ident.ProprietaSito),
                DataAggiornamentoSezioneIdentificativa = ident.DataAggiornamentoSezione,
                NoteIdentificativa = ident.Note,
                #endregion

                #region Amministrativi
                AppartenenzaSin = Selezione(amm.AppartenenzaSin),
                AppartenenzaSir = Selezione(amm.AppartenenzaSir),
                Mise = Selezione(amm.Mise),
                SitoOrfano = Selezione(amm.SitoOrfano),
                StatoProcedurale = Selezione(amm.StatoProcedurale),
                DataAggiornamentoSezioneAmministrativa = amm.DataAggiornamentoSezione,
                NoteAmministrativa = amm.Note,
                #endregion

                #region Caratteristiche del sito
                SuperficieContaminazione = Selezione(caratt.SuperficieContaminazione),
                EventoInquinante = Selezione(caratt.EventoInquinante),
                UsoEffettivoSuolo = Selezione(caratt.UsoEffettivoSuolo),
                AccessibilitaSito = Selezione(caratt.AccessibilitaSito),
                PotenzialeRecuperoSito = Selezione(caratt.PotenzialeRecuperoSito),
                FonteDatoSuperficieContaminazione = Selezione(caratt.FonteDatoSuperficieContaminazione),
                FonteDatoEventoInquinante = Selezione(caratt.FonteDatoEventoInquinante),
                FonteDatoUsoEffettivoSuolo = Selezione(caratt.FonteDatoUsoEffettivoSuolo),
                FonteDatoAccessibilitaSito = Selezione(caratt.FonteDatoAccessibilitaSito),
                FonteDatoPotenzialeRecuperoSito = Selezione(caratt.FonteDatoPotenzialeRecuperoSito),
                NoteCaratteristicheSito = caratt.Note,
                #endregion

                #region Caratteristiche potenziale
                RilasciInquinanti = await Fattori(pot.SelectedRilascioInquinanti),
                MatriciContaminante = await Fattori(pot.SelectedMatriciContaminanti),
                AltreMatrici = await Fattori(pot.SelectedAltreMatrici),
                ComplessitaContaminazione = Selezione(pot.ComplessitaContaminazione),
                FonteDatoRilascioInquinante = Selezione(pot.FonteDatoRilascioInquinante),
                FonteDatoMatriceContaminante = Selezione(pot.FonteDatoMatriceContaminante),
                FonteDatoAltraMatrice = Selezione(pot.FonteDatoAltraMatrice),
                FonteDatoComplessitaContaminazione = Selezione(pot.FonteDatoComplessitaContaminazione),
                ClassiContaminantiAcqua = await BL.Contaminante.GetClassiContaminanteById(Ids(pot.SelectedClassiContaminantiAcque)),
                ContaminantiAcqua = await BL.Contaminante.GetContaminantiById(Ids(pot.SelectedContaminantiAcque)),
                ClassiContaminantiTerreno = await BL.Contaminante.GetClassiContaminanteById(Ids(pot.SelectedClassiContaminantiTerreni)),
                ContaminantiTerreno = await BL.Contaminante.GetContaminantiById(Ids(pot.SelectedContaminantiTerreni)),
                DataAccertamentoMatriceSuolo = pot.DataAccertamentoMatriceSuolo,
                DataAccertamentoMatriceAcqua = pot.DataAccertamentoMatriceAcqua,
                DataAccertamentoMaterialiRiporto = pot.DataAccertamentoMaterialiRiporto,
                NoteCaratteristichePotenziale = pot.Note,
                #endregion

                #region Bersaglio falda
                SoggiacenzaFalda = Selezione(falda.SoggiacenzaFalda),
                PresenzaImpermeabili = Selezione(falda.PresenzaImpermeabili),
                UsiRisorsaIdrica = await Fattori(falda.SelectedUsiRisorsaIdrica),
                DistanzaPozziSorgenti = Selezione(falda.DistanzaPozziSorgenti),
                FonteDatoSoggiacenzaFalda = Selezione(falda.FonteDatoSoggiacenzaFalda),
                FonteDatoPresenzaImpermeabili = Selezione(falda.FonteDatoPresenzaImpermeabili),
                FonteDatoUsoRisorsaIdrica = Selezione(falda.FonteDatoUsoRisorsaIdrica),
                FonteDatoDistanzaPozziSorgenti = Selezione(falda.FonteDatoDistanzaPozziSorgenti),
                NoteBersaglioFalda = falda.Note,
                #endregion

                #region Altri bersagli
                DistanzaMare = Selezione(bers.DistanzaMare),
                DistanzaAreeProtette = Selezione(bers.DistanzaAreeProtette),
                DistanzaCentroAbitato = await Fattori(bers.SelectedDistanzeCentroAbitato),
                FonteDatoDistanzaMare = Selezione(bers.FonteDatoDistanzaMare),
                FonteDatoDistanzaAreeProtette = Selezione(bers.FonteDatoDistanzaAreeProtette),
                FonteDatoDistanzaCentroAbitato = Selezione(bers.FonteDatoDistanzaCentroAbitato),
                NoteAltriBersagli = bers.Note,
                #endregion

                #region Ulteriori elementi critici
                SitoDissestoIdrogeologico = Selezione(crit.SitoDissestoIdrogeologico),
                DiffusioneContaminazione = Selezione(crit.DiffusioneContaminazione),
                CriticitaAggiuntive = await Fattori(crit.SelectedCriticitaAggiuntive),
                FonteDatoSitoDissestoIdrogeologico = Selezione(crit.FonteDatoSitoDissestoIdrogeologico),
                FonteDatoDiffusioneContaminazione = Selezione(crit.FonteDatoDiffusioneContaminazione),
                FonteDatoCriticitaAggiuntive = Selezione(crit.FonteDatoCriticitaAggiuntive),
                NoteAltreCriticita = crit.Note,
                #endregion
            };

            // Municipalities are added as they are, with no ID-0 filtering.
            sito.Comuni.AddRange(ident.ComuniSito);

            // With no SIN code selected, idSin stays null.
            var idSin = amm.AppartenenzaSinCodiceSin?.Id;
            // The SIN is matched by ID in the list returned by GetSin. It is looked up whenever a
            // code is chosen, whatever AppartenenzaSin holds, and stays null when no entry has
            // that ID.
            sito.AppartenenzaSin_Sito = idSin.HasValue ? (await sitoBL.GetSin()).FirstOrDefault(r => r.ID == idSin.Value) : null;

            return sito;
        }

        /// <summary>
        /// La voce "(nessuna selezione)" (ID 0) delle tendine equivale a nessun valore
        /// </summary>
        private static DL.Entities.Fattore Selezione(DL.Entities.Fattore fattore) => fattore == null || fattore.ID == 0 ? null : fattore;

        /// <summary>
        /// A null input gives an empty array. IDs keep their input order and any duplicates.
        /// </summary>
        private static int[] Ids(IEnumerable<IIdClass> items) => (items ?? Enumerable.Empty<IIdClass>()).Select(r => r.ID).ToArray();

        /// <summary>
        /// With nothing selected it returns a new empty list and does not call Campo.GetFattori.
        /// Otherwise the IDs go to that lookup, so items with IDs 3 and 7 send [3, 7].
        /// </summary>
        private static async Task<List<DL.Entities.Fattore>> Fattori(IEnumerable<IIdClass> items)
        {
            var ids = Ids(items);
            return ids.Length == 0 ? new List<DL.Entities.Fattore>() : await Campo.GetFattori(ids);
        }
    }
}
