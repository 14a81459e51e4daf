/*
 * Writes sites to an encrypted, compressed file and reads them back. Export turns each BL.Sito
 * into an ExportSiteData record, serializes the list to JSON with Newtonsoft.Json, zips it with
 * Utils.Compression, encrypts it with Encryption.Current and writes the bytes. Import undoes those
 * steps in reverse order and rebuilds each record as a new BL.Sito. Regions and comuni are carried
 * by CloudId and mapped back to local rows through WorkingSession.Current.DbContext. Lookup values
 * and contaminants are carried by plain ID and resolved through Campo.GetFattori and
 * BL.Contaminante. Both methods report progress through RefreshProgress, and Import stops with an
 * exception at the first reference it cannot resolve.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.DTS.Models;
using Rocks.Entities;
using Campo = Rocks.BL.Campo;
using Rocks.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Rocks.DTS
{
    /// <summary>
    /// Keeps no state between calls other than the RefreshProgress subscribers, so Export and
    /// Import share nothing except that event and the global WorkingSession and Encryption
    /// singletons they read.
    /// </summary>
    internal class DataExportImport : Models.IExportImport
    {
        /// <summary>
        /// Subscribers receive a current position and a total in ExportImportEventArgs; both
        /// methods raise this event on the calling thread, between awaited steps.
        /// </summary>
        public event ExportImportHandler RefreshProgress;
        /// <summary>
        /// Raises RefreshProgress with this instance as sender. The null check skips the call when
        /// nobody has subscribed, which would otherwise throw a NullReferenceException.
        /// </summary>
        private void OnRefreshProgress(int currentRecord, int numRecords)
        {
            if (RefreshProgress != null)
            {
                RefreshProgress(this, new ExportImportEventArgs(currentRecord, numRecords));
            }
        }
        /// <summary>
        /// Produces the file in four stages: build the records, serialize, compress, encrypt. The
        /// file is written only after all of them succeed, so a failed database lookup or
        /// encryption step leaves any existing file at fileName untouched.
        /// </summary>
        public async Task Export(string fileName, IEnumerable<BL.Sito> sites)
        {
            // The total reported is the site count plus two, so the first two steps of the bar
            // stand for the setup work. With three sites the scale runs from 0 to 5.
            int numRow = 0, numRecords = sites?.Count() ?? 0;
            OnRefreshProgress(numRow, numRecords + 2);
            // Awaiting a delay after each report yields control, so progress handlers that run on
            // the caller's context get a chance to process before the loop continues.
            await Task.Delay(1);

            List<ExportSiteData> exportedSites = new List<ExportSiteData>();
            // The database is queried once per site, in two steps: first the comuni and then the
            // region. Each result is converted from a local key to a CloudId.
            foreach (var site in sites)
            {
                // These are the local keys of the site's comuni. They are used only to find the
                // matching database rows on the next line.
                var comuni_Id = site.Comuni?.Select(r => r.Id)?.ToArray();
                // Only comuni whose row has a CloudId are kept, so a comune without one is left
                // out of the file without any error. The resulting array follows the order of the
                // query, not the order of site.Comuni.
                var comuni_CloudId = (await (from r in WorkingSession.Current.DbContext.Comuni where r.CloudId.HasValue && comuni_Id.Contains(r.ID) select r.CloudId.Value).ToArrayAsync());
                // FirstAsync throws if the site's region has no row with a CloudId, which aborts
                // the whole export. The region is therefore required for every exported site,
                // while comuni are optional.
                var regione_CloudId = (await WorkingSession.Current.DbContext.Regioni.Where(r => r.CloudId.HasValue && r.ID == site.Regione.Id).FirstAsync()).CloudId.Value;
                // Models.Sito is the form that goes into JSON. Its lookup references are plain
                // IDs, which Import later resolves with Campo.GetFattori.
                exportedSites.Add(new ExportSiteData(new Models.Sito(site), comuni_CloudId, regione_CloudId));
            }

            // The property names of ExportSiteData and Models.Sito become the JSON keys, so
            // renaming any of them makes files written earlier unreadable to Import.
            string jsonText = JsonConvert.SerializeObject(exportedSites);

            Utils.Compression compressor = new Compression();
            // Compression comes before encryption. Import must apply the reverse order, decrypting
            // first and unzipping second.
            byte[] zipped = await compressor.Zip(jsonText);

            byte[] encrypted = Encryption.Current.Encrypt(zipped);

            // This loop runs after the file contents are already built and encrypted, and only
            // moves the progress bar. With three sites it reports 2, 3 and 4 out of 5, pausing 5
            // ms after each report.
            if (sites != null)
            {
                int numRecord = 0;

                foreach (var site in sites)
                {
                    OnRefreshProgress(numRow + 2 + numRecord, numRecords + 2);
                    numRecord++;

                    await Task.Delay(5);
                }
            }


            // WriteAllBytesAsync creates the file or replaces an existing one completely.
            await File.WriteAllBytesAsync(fileName, encrypted);

            // Reports completion. With three sites this is 0 + 2 + 3 = 5 out of 5, which matches
            // the total set at the start.
            OnRefreshProgress(numRow + 2 + (sites?.Count() ?? 0), numRecords + 2);
        }

        /// <summary>
        /// Holds one site record in the file. Sito carries the data and lookup IDs, while the two
        /// CloudId members carry the region and comuni as keys that Import maps back to local rows.
        /// </summary>
        private class ExportSiteData
        {
            /// <summary>
            /// The class has no parameterless constructor, so Json.NET deserializes through this
            /// constructor. It matches each parameter name to a property name, so the parameter
            /// names must stay in step with the properties.
            /// </summary>
            public ExportSiteData(Models.Sito sito, int[] comuni_CloudId, int regione_CloudId)
            {
                Sito = sito;
                Comuni_CloudId = comuni_CloudId;
                Regione_CloudId = regione_CloudId;
            }
            /// <summary>
            /// This is the serializable copy of the site. Import reads its scalar fields directly
            /// and resolves its ID fields against lookup data.
            /// </summary>
            public Models.Sito Sito
            {
                get;
                set;
            }

            /// <summary>
            /// Holds the CloudIds of the site's comuni. Import skips the list when it is null or
            /// empty and otherwise resolves each entry.
            /// </summary>
            public int[] Comuni_CloudId
            {
                get;
                set;
            }

            /// <summary>
            /// Import treats a value of zero or less as meaning no region, so a site rebuilt from
            /// such a record keeps whatever region a new BL.Sito starts with.
            /// </summary>
            public int Regione_CloudId
            {
                get;
                set;
            }
        }
        /// <summary>
        /// Returns one ImportResultDataItem per record in the file, in file order. The method only
        /// builds BL.Sito objects in memory and writes nothing to the database. Any unresolved
        /// reference throws, and the items already built are discarded.
        /// </summary>
        public async Task<ImportResultData> Import(string fileName)
        {
            // The result is filled item by item and returned only if every record resolves.
            ImportResultData resultData = new ImportResultData();

            // Reports 0 of 1 before the file is read, because the real number of records is not
            // known until the JSON is deserialized.
            OnRefreshProgress(0, 1);
            await Task.Delay(5);

            byte[] encrypted = await File.ReadAllBytesAsync(fileName);

            // Decrypting must happen before unzipping, because Export compressed the data first
            // and encrypted it afterwards.
            byte[] zipped = Encryption.Current.Decrypt(encrypted);

            Utils.Compression compressor = new Compression();

            string jsonText = await compressor.Unzip(zipped);

            // Deserializes into the same private ExportSiteData type that Export serialized, so
            // the two methods must agree on its shape.
            List<ExportSiteData> importedSites = JsonConvert.DeserializeObject<List<ExportSiteData>>(jsonText);


            // numRow is 1-based. It is used both as the progress position and as the NumRow stored
            // in each item, and numRow - 1 indexes the list.
            int numRow = 1;

            // Visits every record in order. With three records the loop runs for numRow = 1, 2 and
            // 3 and stops when numRow becomes 4.
            while (numRow <= importedSites.Count)
            {
                Models.Sito importedSite = importedSites[numRow - 1].Sito;

                // Reports progress against the real record count, so the 0 of 1 reported earlier
                // is replaced by 1 of N on the first pass.
                OnRefreshProgress(numRow, importedSites.Count);

                await Task.Delay(5);

                ImportResultData.ImportResultDataItem resultDataItem = new ImportResultData.ImportResultDataItem();

                // Starts each item with an empty WarningErrorData. Nothing in this method adds
                // warnings or errors to it.
                resultDataItem.Validazione = new WarningErrorData();

                // Each record becomes a new BL.Sito. The fields are copied one by one below, and
                // any field this method does not set keeps the default of BL.Sito.
                resultDataItem.Sito = new BL.Sito();

                resultDataItem.Sito.Denominazione = importedSite.Denominazione;
                resultDataItem.Sito.DataCompilazione = importedSite.DataCompilazione;

                // A region is resolved only for a positive CloudId. Export always writes a real
                // CloudId, so zero here means the record carries no region.
                if (importedSites[numRow - 1].Regione_CloudId > 0)
                {
                    int regione_CloudId = importedSites[numRow - 1].Regione_CloudId;

                    // Only regions that are enabled and have a matching CloudId count. If there is
                    // no match, FirstAsync throws before GetRegione runs, and the null check below
                    // covers GetRegione itself returning null.
                    var regione = BL.Regione.GetRegione((await WorkingSession.Current.DbContext.Regioni.Where(r => !r.IsDisabled && r.CloudId.HasValue && r.CloudId == regione_CloudId).FirstAsync()).ID);
                    if (regione == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.Regione = regione;
                }

                // Regional code and coordinates are plain values, copied as they are with no
                // checks.
                resultDataItem.Sito.CodiceRegionale = importedSite.CodiceRegionale;
                resultDataItem.Sito.Coordinate_N = importedSite.Coordinate_N;
                resultDataItem.Sito.Coordinate_E = importedSite.Coordinate_E;

                // The pattern that follows is repeated for each single-valued lookup. An absent ID
                // leaves the field unset. A present ID is searched for among the fattori of one
                // CampoTypes, and when no fattore has that ID an InvalidDataException stops the
                // whole import.
                if (importedSite.SistemaDiRiferimentoCoordinateId.HasValue)
                {

                    // The ID is matched as written in the file, with no CloudId translation, so it
                    // must exist among the local SistemaRiferimentoCoordinate fattori.
                    var sistemaDiRiferimentoCoordinate = (await Campo.GetFattori(CampoTypes.SistemaRiferimentoCoordinate)).FirstOrDefault(r => r.ID == importedSite.SistemaDiRiferimentoCoordinateId.Value);
                    if (sistemaDiRiferimentoCoordinate == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.SistemaDiRiferimentoCoordinate = sistemaDiRiferimentoCoordinate;
                }

                if (importedSite.ProprietaSitoId.HasValue)
                {

                    var proprietaSito = (await Campo.GetFattori(CampoTypes.ProprietaSito)).FirstOrDefault(r => r.ID == importedSite.ProprietaSitoId.Value);
                    if (proprietaSito == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.ProprietaSito = proprietaSito;
                }

                if (importedSite.TipoDiSoggettoId.HasValue)
                {

                    var tipoDiSoggetto = (await Campo.GetFattori(CampoTypes.TipoSoggetto)).FirstOrDefault(r => r.ID == importedSite.TipoDiSoggettoId.Value);
                    if (tipoDiSoggetto == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.TipoDiSoggetto = tipoDiSoggetto;
                }


                // Uses the same lookup pattern, this time against the RuoloSoggetto fattori.
                if (importedSite.RuoloDiSoggettoId.HasValue)
                {
                    var ruoloDiSoggetto = (await Campo.GetFattori(CampoTypes.RuoloSoggetto)).FirstOrDefault(r => r.ID == importedSite.RuoloDiSoggettoId.Value);
                    if (ruoloDiSoggetto == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.RuoloDiSoggetto = ruoloDiSoggetto;
                }

                if (importedSite.FonteFinanziamentoId.HasValue)
                {

                    var fonteFinanziamento = (await Campo.GetFattori(CampoTypes.FonteFinanziamento)).FirstOrDefault(r => r.ID == importedSite.FonteFinanziamentoId.Value);
                    if (fonteFinanziamento == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteFinanziamento = fonteFinanziamento;
                }

                if (importedSite.TipologiaAttivitaSemplificataId.HasValue)
                {

                    var tipologiaAttivitaSemplificata = (await Campo.GetFattori(CampoTypes.TipologieAttivitaSemplificate)).FirstOrDefault(r => r.ID == importedSite.TipologiaAttivitaSemplificataId.Value);
                    if (tipologiaAttivitaSemplificata == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.TipologiaAttivitaSemplificata = tipologiaAttivitaSemplificata;
                }

                if (importedSite.TipologiaAttivitaCompletaId.HasValue)
                {

                    var tipologiaAttivitaCompleta = (await Campo.GetFattori(CampoTypes.TipologieAttivitaComplete)).FirstOrDefault(r => r.ID == importedSite.TipologiaAttivitaCompletaId.Value);
                    if (tipologiaAttivitaCompleta == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.TipologiaAttivitaCompleta = tipologiaAttivitaCompleta;
                }

                // The dates and, below, the note texts are copied directly. A null in the file
                // stays null on the new site.
                resultDataItem.Sito.DataAccertamentoMatriceSuolo = importedSite.DataAccertamentoMatriceSuolo;
                resultDataItem.Sito.DataAccertamentoMatriceAcqua = importedSite.DataAccertamentoMatriceAcqua;
                resultDataItem.Sito.DataAccertamentoMaterialiRiporto = importedSite.DataAccertamentoMaterialiRiporto;
                resultDataItem.Sito.DataAggiornamentoSezioneIdentificativa = importedSite.DataAggiornamentoSezioneIdentificativa;


                resultDataItem.Sito.NoteIdentificativa = importedSite.NoteIdentificativa;

                resultDataItem.Sito.NoteAmministrativa = importedSite.NoteAmministrativa;

                resultDataItem.Sito.NoteCaratteristicheSito = importedSite.NoteCaratteristicheSito;

                resultDataItem.Sito.NoteCaratteristichePotenziale = importedSite.NoteCaratteristichePotenziale;

                resultDataItem.Sito.NoteBersaglioFalda = importedSite.NoteBersaglioFalda;
                resultDataItem.Sito.NoteAltriBersagli = importedSite.NoteAltriBersagli;
                resultDataItem.Sito.NoteAltreCriticita = importedSite.NoteAltreCriticita;

                // Mise, StatoProcedurale, AppartenenzaSIN and AppartenenzaSIR each use their own
                // CampoTypes list with the same pattern: an unset ID is skipped and an unknown ID
                // throws.
                if (importedSite.MiseId.HasValue)
                {
                    var mise = (await Campo.GetFattori(CampoTypes.Mise)).FirstOrDefault(r => r.ID == importedSite.MiseId.Value);
                    if (mise == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.Mise = mise;
                }

                if (importedSite.StatoProceduraleId.HasValue)
                {
                    var statoProcedurale = (await Campo.GetFattori(CampoTypes.StatoProcedurale)).FirstOrDefault(r => r.ID == importedSite.StatoProceduraleId.Value);
                    if (statoProcedurale == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.StatoProcedurale = statoProcedurale;
                }

                if (importedSite.AppartenenzaSinId.HasValue)
                {
                    var appartenenzaSin = (await Campo.GetFattori(CampoTypes.AppartenenzaSIN)).FirstOrDefault(r => r.ID == importedSite.AppartenenzaSinId.Value);
                    if (appartenenzaSin == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.AppartenenzaSin = appartenenzaSin;
                }



                // This reference is resolved against the Sin table through the DbContext rather
                // than through Campo.GetFattori. FirstOrDefaultAsync returns null when no row
                // matches, which then raises InvalidDataException.
                if (importedSite.AppartenenzaSinIdSin.HasValue)
                {
                    var appartenenzaSin_Sito = await WorkingSession.Current.DbContext.Sin.Where(r => r.ID == importedSite.AppartenenzaSinIdSin.Value).FirstOrDefaultAsync();
                    if (appartenenzaSin_Sito == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.AppartenenzaSin_Sito = appartenenzaSin_Sito;
                }

                if (importedSite.AppartenenzaSirId.HasValue)
                {
                    var appartenenzaSir = (await Campo.GetFattori(CampoTypes.AppartenenzaSIR)).FirstOrDefault(r => r.ID == importedSite.AppartenenzaSirId.Value);
                    if (appartenenzaSir == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.AppartenenzaSir = appartenenzaSir;
                }

                if (importedSite.SitoOrfanoId.HasValue)
                {

                    var sitoOrfano = (await Campo.GetFattori(CampoTypes.SitoOrfano)).FirstOrDefault(r => r.ID == importedSite.SitoOrfanoId.Value);
                    if (sitoOrfano == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.SitoOrfano = sitoOrfano;
                }

                // The administrative-section date is copied as is, with the same null handling as
                // the earlier dates.
                resultDataItem.Sito.DataAggiornamentoSezioneAmministrativa = importedSite.DataAggiornamentoSezioneAmministrativa;

                // The lookups from SuperficieContaminazione to PresenzaImpermeabili all follow the
                // single-value pattern, each against its own CampoTypes list.
                if (importedSite.SuperficieContaminazioneId.HasValue)
                {
                    var superficieContaminazione = (await Campo.GetFattori(CampoTypes.SuperficieContaminazione)).FirstOrDefault(r => r.ID == importedSite.SuperficieContaminazioneId.Value);
                    if (superficieContaminazione == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.SuperficieContaminazione = superficieContaminazione;
                }

                if (importedSite.EventoInquinanteId.HasValue)
                {
                    var eventoInquinante = (await Campo.GetFattori(CampoTypes.EventoInquinante)).FirstOrDefault(r => r.ID == importedSite.EventoInquinanteId.Value);
                    if (eventoInquinante == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.EventoInquinante = eventoInquinante;
                }

                if (importedSite.UsoEffettivoSuoloId.HasValue)
                {
                    var usoEffettivoSuolo = (await Campo.GetFattori(CampoTypes.UsoEffettivoSuolo)).FirstOrDefault(r => r.ID == importedSite.UsoEffettivoSuoloId.Value);
                    if (usoEffettivoSuolo == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.UsoEffettivoSuolo = usoEffettivoSuolo;
                }

                if (importedSite.AccessibilitaSitoId.HasValue)
                {
                    var accessibilitaSito = (await Campo.GetFattori(CampoTypes.AccessibilitaSito)).FirstOrDefault(r => r.ID == importedSite.AccessibilitaSitoId.Value);
                    if (accessibilitaSito == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.AccessibilitaSito = accessibilitaSito;
                }

                if (importedSite.PotenzialeRecuperoSitoId.HasValue)
                {

                    var potenzialeRecuperoSito = (await Campo.GetFattori(CampoTypes.PotenzialeRecuperoSito)).FirstOrDefault(r => r.ID == importedSite.PotenzialeRecuperoSitoId.Value);
                    if (potenzialeRecuperoSito == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.PotenzialeRecuperoSito = potenzialeRecuperoSito;
                }

                if (importedSite.ComplessitaContaminazioneId.HasValue)
                {
                    var complessitaContaminazione = (await Campo.GetFattori(CampoTypes.ComplessitaContaminazione)).FirstOrDefault(r => r.ID == importedSite.ComplessitaContaminazioneId.Value);
                    if (complessitaContaminazione == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.ComplessitaContaminazione = complessitaContaminazione;
                }

                if (importedSite.SoggiacenzaFaldaId.HasValue)
                {
                    var soggiacenzaFalda = (await Campo.GetFattori(CampoTypes.SoggiacenzaFalda)).FirstOrDefault(r => r.ID == importedSite.SoggiacenzaFaldaId.Value);
                    if (soggiacenzaFalda == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.SoggiacenzaFalda = soggiacenzaFalda;
                }

                if (importedSite.PresenzaImpermeabiliId.HasValue)
                {
                    var presenzaImpermeabili = (await Campo.GetFattori(CampoTypes.PresenzaImpermeabili)).FirstOrDefault(r => r.ID == importedSite.PresenzaImpermeabiliId.Value);
                    if (presenzaImpermeabili == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.PresenzaImpermeabili = presenzaImpermeabili;
                }

                // This is the first multi-valued lookup. A null or empty list is skipped, and each
                // ID is resolved and added in file order. A repeated ID is looked up again and
                // added a second time.
                if (importedSite.UsiRisorsaIdricaId != null && importedSite.UsiRisorsaIdricaId.Any())
                {
                    foreach (var id in importedSite.UsiRisorsaIdricaId)
                    {
                        // GetFattori is awaited again for each ID, and any ID missing from the
                        // UsoRisorsaIdrica list aborts the import.
                        var usoRisorsaIdrica = (await Campo.GetFattori(CampoTypes.UsoRisorsaIdrica)).FirstOrDefault(r => r.ID == id);
                        if (usoRisorsaIdrica == null)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.UsiRisorsaIdrica.Add(usoRisorsaIdrica);
                    }
                }

                // The distance and diffusion lookups below are single-valued again, following the
                // same pattern.
                if (importedSite.DistanzaPozziSorgentiId.HasValue)
                {

                    var distanzaPozziSorgenti = (await Campo.GetFattori(CampoTypes.DistanzaPozziSorgenti)).FirstOrDefault(r => r.ID == importedSite.DistanzaPozziSorgentiId.Value);
                    if (distanzaPozziSorgenti == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.DistanzaPozziSorgenti = distanzaPozziSorgenti;
                }

                if (importedSite.DistanzaMareId.HasValue)
                {
                    var distanzaMare = (await Campo.GetFattori(CampoTypes.DistanzaMare)).FirstOrDefault(r => r.ID == importedSite.DistanzaMareId.Value);
                    if (distanzaMare == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.DistanzaMare = distanzaMare;
                }

                if (importedSite.DistanzaAreeProtetteId.HasValue)
                {
                    var distanzaAreeProtette = (await Campo.GetFattori(CampoTypes.DistanzaAreeProtette)).FirstOrDefault(r => r.ID == importedSite.DistanzaAreeProtetteId.Value);
                    if (distanzaAreeProtette == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.DistanzaAreeProtette = distanzaAreeProtette;
                }

                if (importedSite.SitoDissestoIdrogeologicoId.HasValue)
                {
                    var sitoDissestoIdrogeologico = (await Campo.GetFattori(CampoTypes.SitoDissestoIdrogeologico)).FirstOrDefault(r => r.ID == importedSite.SitoDissestoIdrogeologicoId.Value);
                    if (sitoDissestoIdrogeologico == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.SitoDissestoIdrogeologico = sitoDissestoIdrogeologico;
                }

                if (importedSite.DiffusioneContaminazioneId.HasValue)
                {
                    var diffusioneContaminazione = (await Campo.GetFattori(CampoTypes.DiffusioneContaminazione)).FirstOrDefault(r => r.ID == importedSite.DiffusioneContaminazioneId.Value);
                    if (diffusioneContaminazione == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.DiffusioneContaminazione = diffusioneContaminazione;
                }

                // All of the FonteDato… fields from here on are resolved against the same
                // FonteDato list, and each one is checked separately. Because each is a different
                // property of the site, the same ID may appear in several of them.
                if (importedSite.FonteDatoSuperficieContaminazione.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoSuperficieContaminazione.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoSuperficieContaminazione = fonteDato;
                }

                if (importedSite.FonteDatoEventoInquinante.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoEventoInquinante.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoEventoInquinante = fonteDato;
                }

                if (importedSite.FonteDatoUsoEffettivoSuolo.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoUsoEffettivoSuolo.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoUsoEffettivoSuolo = fonteDato;
                }

                if (importedSite.FonteDatoAccessibilitaSito.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoAccessibilitaSito.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoAccessibilitaSito = fonteDato;
                }

                if (importedSite.FonteDatoPotenzialeRecuperoSito.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoPotenzialeRecuperoSito.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoPotenzialeRecuperoSito = fonteDato;
                }

                if (importedSite.FonteDatoRilascioInquinante.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoRilascioInquinante.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoRilascioInquinante = fonteDato;
                }

                if (importedSite.FonteDatoMatriceContaminante.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoMatriceContaminante.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoMatriceContaminante = fonteDato;
                }

                if (importedSite.FonteDatoAltraMatrice.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoAltraMatrice.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoAltraMatrice = fonteDato;
                }

                if (importedSite.FonteDatoComplessitaContaminazione.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoComplessitaContaminazione.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoComplessitaContaminazione = fonteDato;
                }

                if (importedSite.FonteDatoSoggiacenzaFalda.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoSoggiacenzaFalda.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoSoggiacenzaFalda = fonteDato;
                }

                if (importedSite.FonteDatoPresenzaImpermeabili.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoPresenzaImpermeabili.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoPresenzaImpermeabili = fonteDato;
                }

                if (importedSite.FonteDatoUsoRisorsaIdrica.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoUsoRisorsaIdrica.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoUsoRisorsaIdrica = fonteDato;
                }

                if (importedSite.FonteDatoDistanzaPozziSorgenti.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoDistanzaPozziSorgenti.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoDistanzaPozziSorgenti = fonteDato;
                }

                if (importedSite.FonteDatoDistanzaMare.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoDistanzaMare.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoDistanzaMare = fonteDato;
                }

                if (importedSite.FonteDatoDistanzaCentroAbitato.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoDistanzaCentroAbitato.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoDistanzaCentroAbitato = fonteDato;
                }

                if (importedSite.FonteDatoDistanzaAreeProtette.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoDistanzaAreeProtette.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoDistanzaAreeProtette = fonteDato;
                }

                if (importedSite.FonteDatoSitoDissestoIdrogeologico.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoSitoDissestoIdrogeologico.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoSitoDissestoIdrogeologico = fonteDato;
                }
                if (importedSite.FonteDatoDiffusioneContaminazione.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoDiffusioneContaminazione.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoDiffusioneContaminazione = fonteDato;
                }

                if (importedSite.FonteDatoCriticitaAggiuntive.HasValue)
                {
                    var fonteDato = (await Campo.GetFattori(CampoTypes.FonteDato)).FirstOrDefault(r => r.ID == importedSite.FonteDatoCriticitaAggiuntive.Value);
                    if (fonteDato == null)
                    {
                        throw new InvalidDataException();
                    }

                    resultDataItem.Sito.FonteDatoCriticitaAggiuntive = fonteDato;
                }

                // Comuni are resolved by CloudId like the region, and only enabled rows count. A
                // null or empty list leaves the site without comuni.
                if (importedSites[numRow - 1].Comuni_CloudId != null && importedSites[numRow - 1].Comuni_CloudId.Any())
                {
                    foreach (var cloudId in importedSites[numRow - 1].Comuni_CloudId)
                    {
                        // FirstAsync throws when no enabled comune has this CloudId. The null
                        // check then covers GetComune returning null for a row that was found.
                        var comune = BL.Comune.GetComune((await WorkingSession.Current.DbContext.Comuni.Where(r => !r.IsDisabled && r.CloudId.HasValue && r.CloudId == cloudId).FirstAsync()).ID);
                        if (comune == null)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.Comuni.Add(comune);
                    }
                }

                // The remaining fattore lists follow the same multi-valued pattern, each against
                // its own CampoTypes. This one appends to RilasciInquinanti.
                if (importedSite.RilascioInquinantiId != null && importedSite.RilascioInquinantiId.Any())
                {
                    foreach (var id in importedSite.RilascioInquinantiId)
                    {
                        var fattore = (await Campo.GetFattori(CampoTypes.RilascioInquinanti)).FirstOrDefault(r => r.ID == id);
                        if (fattore == null)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.RilasciInquinanti.Add(fattore);
                    }
                }

                // Matrices are resolved against MatriceContaminante and appended in file order.
                if (importedSite.MatriciContaminanteId != null && importedSite.MatriciContaminanteId.Any())
                {
                    foreach (var id in importedSite.MatriciContaminanteId)
                    {
                        var fattore = (await Campo.GetFattori(CampoTypes.MatriceContaminante)).FirstOrDefault(r => r.ID == id);
                        if (fattore == null)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.MatriciContaminante.Add(fattore);
                    }
                }

                // Other matrices are resolved against AltraMatrice.
                if (importedSite.AltreMatriciId != null && importedSite.AltreMatriciId.Any())
                {
                    foreach (var id in importedSite.AltreMatriciId)
                    {
                        var fattore = (await Campo.GetFattori(CampoTypes.AltraMatrice)).FirstOrDefault(r => r.ID == id);
                        if (fattore == null)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.AltreMatrici.Add(fattore);
                    }
                }

                // Distances to a populated centre are stored as a list, although the related
                // FonteDato field above holds a single value.
                if (importedSite.DistanzeCentroAbitatoId != null && importedSite.DistanzeCentroAbitatoId.Any())
                {
                    foreach (var id in importedSite.DistanzeCentroAbitatoId)
                    {
                        var fattore = (await Campo.GetFattori(CampoTypes.DistanzaCentroAbitato)).FirstOrDefault(r => r.ID == id);
                        if (fattore == null)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.DistanzaCentroAbitato.Add(fattore);
                    }
                }

                // Additional critical issues are resolved against CriticitaAggiuntive with the
                // same rules: a null or empty list is skipped and an unknown ID throws.
                if (importedSite.CriticitaAggiuntiveId != null && importedSite.CriticitaAggiuntiveId.Any())
                {
                    foreach (var id in importedSite.CriticitaAggiuntiveId)
                    {
                        var fattore = (await Campo.GetFattori(CampoTypes.CriticitaAggiuntive)).FirstOrDefault(r => r.ID == id);
                        if (fattore == null)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.CriticitaAggiuntive.Add(fattore);
                    }
                }

                // Contaminants are looked up through BL.Contaminante, one ID per call, by wrapping
                // the ID in a single-element array.
                if (importedSite.ContaminantiAcquaId != null && importedSite.ContaminantiAcquaId.Any())
                {
                    foreach (var id in importedSite.ContaminantiAcquaId)
                    {
                        var contaminanti = await BL.Contaminante.GetContaminantiById(new int[] { id });
                        // The lookup must return exactly one contaminant. An empty result, or more
                        // than one, throws, so Single below cannot fail.
                        if (!contaminanti.Any() || contaminanti.Count() > 1)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.ContaminantiAcqua.Add(contaminanti.Single());
                    }
                }

                // Soil contaminants use the same exactly-one rule as water contaminants.
                if (importedSite.ContaminantiTerrenoId != null && importedSite.ContaminantiTerrenoId.Any())
                {
                    foreach (var id in importedSite.ContaminantiTerrenoId)
                    {
                        var contaminanti = await BL.Contaminante.GetContaminantiById(new int[] { id });
                        if (!contaminanti.Any() || contaminanti.Count() > 1)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.ContaminantiTerreno.Add(contaminanti.Single());
                    }
                }

                // Contaminant classes use GetClassiContaminanteById with the same exactly-one
                // check, for water here and for soil below.
                if (importedSite.ClassiContaminantiAcquaId != null && importedSite.ClassiContaminantiAcquaId.Any())
                {
                    foreach (var id in importedSite.ClassiContaminantiAcquaId)
                    {
                        var contaminanti = await BL.Contaminante.GetClassiContaminanteById(new int[] { id });
                        if (!contaminanti.Any() || contaminanti.Count() > 1)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.ClassiContaminantiAcqua.Add(contaminanti.Single());
                    }
                }

                if (importedSite.ClassiContaminantiTerrenoId != null && importedSite.ClassiContaminantiTerrenoId.Any())
                {
                    foreach (var id in importedSite.ClassiContaminantiTerrenoId)
                    {
                        var contaminanti = await BL.Contaminante.GetClassiContaminanteById(new int[] { id });
                        if (!contaminanti.Any() || contaminanti.Count() > 1)
                        {
                            throw new InvalidDataException();
                        }

                        resultDataItem.Sito.ClassiContaminantiTerreno.Add(contaminanti.Single());
                    }
                }

                // NumRow records the 1-based position of the record in the file. The first site in
                // the file gets 1.
                resultDataItem.NumRow = numRow;

                // The item is added only after every reference on the record has resolved, so a
                // record that throws leaves no partial entry behind.
                resultData.Items.Add(resultDataItem);


                // Advancing numRow moves both the list index and the progress position for the
                // next pass.
                numRow++;
            }

            // Reports completion. Math.Max keeps the total at least 1, so an empty file reports 1
            // of 1 rather than 0 of 0, and three records report 3 of 3.
            OnRefreshProgress(Math.Max(1, importedSites.Count), Math.Max(1, importedSites.Count));

            await Task.Delay(5);

            // Items appear in file order, one for each record.
            return resultData;
        }
    }
}
