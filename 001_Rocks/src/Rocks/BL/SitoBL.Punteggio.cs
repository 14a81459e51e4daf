/*
 * Computes a site's scores and writes them onto the passed Sito. The administrative score comes
 * from the regional criteria settings, and the technical score from the site's own weighted
 * factors. It also records what percentage of nineteen data-source factors fall into each source
 * category, and a total normalized against regional bounds. Drafts and sites with disabled
 * selections get their scores reset instead of computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rocks.DL.Entities;
using Rocks.Entities;

namespace Rocks.BL
{
    partial class SitoBL
    {

        /// <summary>
        /// Asynchronous because it awaits the regional settings and the normalization bounds. It
        /// mutates the given Sito in place and returns no value.
        /// </summary>
        public async Task CalcolaAggiornaPunteggio(Sito sito)
        {
            // Scoring only happens for a site that is neither a draft nor has selections disabled.
            // Every other site falls through to the reset branch at the end.
            if (!sito.IsDraft && !sito.IsDisabledSelections)
            {
                double punteggioTecnico = 0;
                double punteggioAmministrativo = 0;
                // The regional settings are loaded again on every call. They supply the criteria
                // list that the administrative score is built from.
                CriteriRegionali.DatiImpostazioni datiImpostazioni = await new CriteriRegionali().Get();
                // When the settings are missing or NonAssegnarePunteggio is set, the
                // administrative score stays 0, but the technical score below is still computed.
                if(datiImpostazioni != null && !datiImpostazioni.NonAssegnarePunteggio)
                {
                    // Distinct CampoId values ensure each field is scored once, even when several
                    // criteria rows share the same field.
                    foreach (int campoId in datiImpostazioni.ElencoCriteri.Where(r => r.CampoId != null).Select(r => (int)r.CampoId).Distinct())
                    {
                        // Field ids without a case here add nothing to the administrative score.
                        switch ((CampoTypes)campoId)
                        {
                            case CampoTypes.Mise:
                                // The weight is the Peso of the first criterion for this field,
                                // and the points are the Punteggio of the first criterion whose
                                // FattoreId equals the site's chosen factor. If either lookup
                                // finds nothing it counts as 0. For example, Peso 2 and Punteggio
                                // 3 add 6.
                                punteggioAmministrativo += (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.CampoId == campoId)?.Peso ?? 0) * (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.FattoreId == sito.Mise?.ID)?.Punteggio ?? 0);
                                break;
                            case CampoTypes.AppartenenzaSIN:
                                punteggioAmministrativo += (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.CampoId == campoId)?.Peso ?? 0) * (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.FattoreId == sito.AppartenenzaSin?.ID)?.Punteggio ?? 0);
                                break;
                            case CampoTypes.AppartenenzaSIR:
                                punteggioAmministrativo += (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.CampoId == campoId)?.Peso ?? 0) * (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.FattoreId == sito.AppartenenzaSir?.ID)?.Punteggio ?? 0);
                                break;
                            case CampoTypes.SitoOrfano:
                                punteggioAmministrativo += (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.CampoId == campoId)?.Peso ?? 0) * (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.FattoreId == sito.SitoOrfano?.ID)?.Punteggio ?? 0);
                                break;
                            case CampoTypes.StatoProcedurale:
                                punteggioAmministrativo += (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.CampoId == campoId)?.Peso ?? 0) * (datiImpostazioni.ElencoCriteri.FirstOrDefault(r => r.FattoreId == sito.StatoProcedurale?.ID)?.Punteggio ?? 0);
                                break;
                        }
                    }
                }
                // Each single-valued technical factor adds its own Peso times Punteggio. A factor
                // left unset is skipped and contributes nothing.
                if (sito.SuperficieContaminazione != null)
                    punteggioTecnico += sito.SuperficieContaminazione.Peso * sito.SuperficieContaminazione.Punteggio;
                if (sito.EventoInquinante != null)
                    punteggioTecnico += sito.EventoInquinante.Peso * sito.EventoInquinante.Punteggio;
                if (sito.UsoEffettivoSuolo != null)
                    punteggioTecnico += sito.UsoEffettivoSuolo.Peso * sito.UsoEffettivoSuolo.Punteggio;
                if (sito.AccessibilitaSito != null)
                    punteggioTecnico += sito.AccessibilitaSito.Peso * sito.AccessibilitaSito.Punteggio;
                if (sito.PotenzialeRecuperoSito != null)
                    punteggioTecnico += sito.PotenzialeRecuperoSito.Peso * sito.PotenzialeRecuperoSito.Punteggio;
                // Multi-valued factors are summed and then capped at 15. For example, products of
                // 9 and 8 total 17, which becomes 15.
                if (sito.RilasciInquinanti.Any())
                    punteggioTecnico += Math.Min(15, sito.RilasciInquinanti.Sum(i => i.Peso * i.Punteggio)); //Sommatoria Pesi*Punteggi (max 15 punti)
                if (sito.MatriciContaminante.Any())
                    punteggioTecnico += Math.Min(15, sito.MatriciContaminante.Sum(i => i.Peso * i.Punteggio));  //Sommatoria Pesi*Punteggi (max 15 punti)

                if (sito.AltreMatrici.Any())
                    punteggioTecnico += Math.Min(15, sito.AltreMatrici.Sum(i => i.Peso * i.Punteggio));  //Sommatoria Pesi*Punteggi (max 15 punti)
                if (sito.ComplessitaContaminazione != null)
                    punteggioTecnico += sito.ComplessitaContaminazione.Peso * sito.ComplessitaContaminazione.Punteggio;
                if (sito.SoggiacenzaFalda != null)
                    punteggioTecnico += sito.SoggiacenzaFalda.Peso * sito.SoggiacenzaFalda.Punteggio;
                if (sito.PresenzaImpermeabili != null)
                    punteggioTecnico += sito.PresenzaImpermeabili.Peso * sito.PresenzaImpermeabili.Punteggio;
                // Only the largest Peso times Punteggio counts here, not the sum. For example,
                // products of 4 and 6 add 6.
                if (sito.UsiRisorsaIdrica.Any())
                    punteggioTecnico += sito.UsiRisorsaIdrica.Max(i => i.Peso * i.Punteggio);  //Max Pesi*Punteggi 
                if (sito.DistanzaPozziSorgenti != null)
                    punteggioTecnico += sito.DistanzaPozziSorgenti.Peso * sito.DistanzaPozziSorgenti.Punteggio;
                if (sito.DistanzaMare != null)
                    punteggioTecnico += sito.DistanzaMare.Peso * sito.DistanzaMare.Punteggio;
                // As with water uses, only the highest product among the distances counts.
                if (sito.DistanzaCentroAbitato.Any())
                    punteggioTecnico += sito.DistanzaCentroAbitato.Max(i => i.Peso * i.Punteggio); //Max Pesi*Punteggi 
                if (sito.DistanzaAreeProtette != null)
                    punteggioTecnico += sito.DistanzaAreeProtette.Peso * sito.DistanzaAreeProtette.Punteggio;
                if (sito.SitoDissestoIdrogeologico != null)
                    punteggioTecnico += sito.SitoDissestoIdrogeologico.Peso * sito.SitoDissestoIdrogeologico.Punteggio;
                if (sito.DiffusioneContaminazione != null)
                    punteggioTecnico += sito.DiffusioneContaminazione.Peso * sito.DiffusioneContaminazione.Punteggio;
                // Additional critical issues are summed and capped at 15, like the other
                // multi-valued lists.
                if (sito.CriticitaAggiuntive.Any())
                    punteggioTecnico += Math.Min(15, sito.CriticitaAggiuntive.Sum(i => i.Peso * i.Punteggio)); //Sommatoria Pesi*Punteggi (max 15 punti)

                sito.PunteggioAmministrativo = punteggioAmministrativo;
                sito.PunteggioTecnico = punteggioTecnico;
                // The total score is the unnormalized sum of both components. It is the value that
                // gets normalized further down.
                sito.Punteggio = punteggioAmministrativo + punteggioTecnico;

                //Fonte Dati Dichiarazioni
                var lstFattoriDatiDichiarati = new List<Fattore>();
                // Null entries are added on purpose. The denominator of every percentage below is
                // the full count of 19, and PunteggioFonteDato6 measures the share of nulls.
                lstFattoriDatiDichiarati.Add(sito.FonteDatoAccessibilitaSito);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoAltraMatrice);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoComplessitaContaminazione);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoCriticitaAggiuntive);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoDiffusioneContaminazione);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoDistanzaAreeProtette);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoDistanzaCentroAbitato);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoDistanzaMare);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoDistanzaPozziSorgenti);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoEventoInquinante);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoMatriceContaminante);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoPotenzialeRecuperoSito);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoPresenzaImpermeabili);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoRilascioInquinante);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoSitoDissestoIdrogeologico);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoSoggiacenzaFalda);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoSuperficieContaminazione);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoUsoEffettivoSuolo);
                lstFattoriDatiDichiarati.Add(sito.FonteDatoUsoRisorsaIdrica);

                // Each percentage is 100 times the matching count divided by 19, rounded to two
                // decimals. For example, 5 matching sources give 500 / 19 = 26.32. Null entries
                // are filtered out before the ID is read.
                sito.PunteggioFonteDato1 = Math.Round(((double)100 * lstFattoriDatiDichiarati.Where(r => r != null).Count(r => r.ID == (int)FattoriTypes.DatidichiaratidalproponenteRelazionetecnicaOK)) / (double)lstFattoriDatiDichiarati.Count, 2); //Dati dichiarati dal proponente – Relazione tecnica OK – punti 100
                // Two different factor IDs are counted into this same bucket.
                sito.PunteggioFonteDato2 = Math.Round(((double)100 * lstFattoriDatiDichiarati.Where(r => r != null).Count(r => r.ID == (int)FattoriTypes.DatidichiaratidalproponenteRelazionetecnicaISOforniscenecessariadeterminareclasserischio2 || r.ID == (int)FattoriTypes.DatidichiaratidalproponenteRelazionetecnicaISO)) / (double)lstFattoriDatiDichiarati.Count, 2);//Dati dichiarati dal proponente – Relazione tecnica non OK/ISO/non fornisce (solo per i parametri necessari ai fini della determinazione della classe di rischio) – punti 30
                // This bucket also counts two factor IDs together.
                sito.PunteggioFonteDato3 = Math.Round(((double)100 * lstFattoriDatiDichiarati.Where(r => r != null).Count(r => r.ID == (int)FattoriTypes.DatidichiaratidalproponenteRelazionetecnicaKOnonfornisceISOforniscenecessariadeterminareclasserischio3 || r.ID == (int)FattoriTypes.DatidichiaratidalproponenteRelazionetecnicaKO)) / (double)lstFattoriDatiDichiarati.Count, 2); //Dati dichiarati dal proponente - relazione tecnica KO/non fornisce (solo per i parametri necessari ai fini della determinazione della classe di rischio) – punti 10  
                sito.PunteggioFonteDato4 = Math.Round(((double)100 * lstFattoriDatiDichiarati.Where(r => r != null).Count(r => r.ID == (int)FattoriTypes.DatidichiaratixsettoriispezionatiavivariL35e217)) / (double)lstFattoriDatiDichiarati.Count, 2); //Dati dichiarati x settori ispezionati (a vari l 35/7 e 217)  punti 10
                sito.PunteggioFonteDato5 = Math.Round(((double)100 * lstFattoriDatiDichiarati.Where(r => r != null).Count(r => r.ID == (int)FattoriTypes.DatidichiaratixsettoriispezionatiavivariL4938099e099)) / (double)lstFattoriDatiDichiarati.Count, 2); //Dati dichiarati x settori ispezionati (a vari l 49 38 099 e  099) – punti 20
                // A non-null source whose ID matches none of the IDs listed above is counted in no
                // bucket. In that case the six percentages add up to less than 100.
                sito.PunteggioFonteDato6 = Math.Round(((double)100 * lstFattoriDatiDichiarati.Count(r => r == null)) / (double)lstFattoriDatiDichiarati.Count, 2); //Non fornisce le informazioni richieste o non necessario – punti 50

                // A missing Regione makes this comparison false, so that site's normalized score
                // is 0.
                if (sito.Regione?.Id > 0)
                {
                    NormalizzazionePunteggio? datiNormalizzazione = await GetNormalizzazionePunteggio();
                    // The effective bounds add the technical and administrative minimums together,
                    // and the maximums together.
                    var PEffettiviMin = datiNormalizzazione.PminTecnica + datiNormalizzazione.PminAmministrativa;
                    var PEffettiviMax = datiNormalizzazione.PmaxTecnica + datiNormalizzazione.PmaxAmministrativa;
                    // This guards against dividing by zero when the range is empty. In that case
                    // the normalized score is 0.
                    if (PEffettiviMax == 0 || PEffettiviMax == PEffettiviMin)
                    {
                        sito.PunteggioNormalizzato = 0;
                    }
                    else
                    {
                        // A linear rescale of the total into the range from the minimum to the
                        // maximum. For example, with min 10, max 110 and a total of 60, the result
                        // is (50 * 100) / 100 = 50. The result is not clamped, so totals outside
                        // the bounds give values below 0 or above 100.
                        sito.PunteggioNormalizzato = ((sito.Punteggio - PEffettiviMin) * 100) / (PEffettiviMax - PEffettiviMin);
                    }
                }
                else
                {
                    sito.PunteggioNormalizzato = 0;
                }

            }
            else
            {
                // The components and source percentages become null, while the total and the
                // normalized score are set to 0 rather than null.
                sito.PunteggioAmministrativo = null;
                sito.PunteggioTecnico = null;
                sito.PunteggioNormalizzato = 0;
                sito.Punteggio = 0;
                sito.PunteggioFonteDato1 = null;
                sito.PunteggioFonteDato2 = null;
                sito.PunteggioFonteDato3 = null;
                sito.PunteggioFonteDato4 = null;
                sito.PunteggioFonteDato5 = null;
                sito.PunteggioFonteDato6 = null;
            }
        }
    }
}
