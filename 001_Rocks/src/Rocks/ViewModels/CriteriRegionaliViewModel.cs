/*
 * Edits the administrative-section scoring criteria of the current region, which is either a
 * weight for each field and a score for each of its factors, or a flag that gives the section no
 * score at all. LoadPanelData builds the grid rows once, fills them from the stored settings and
 * then clears every edit flag. Save and reset-to-default run the same chain: store the settings,
 * commit the context, refresh the normalization values, update every site of the region, commit
 * again, recompute the regional ranking, raise RefreshSiteList and reload. The commands start this
 * async work through FireAndForgetSafeAsync and do not await it.
 */
using DevExpress.Mvvm;
using Rocks.BL;
using Rocks.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using Rocks.Utils;
using Rocks.Views;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Rocks.ViewModels
{
    /// <summary>
    /// Holds the grid as field rows with nested factor rows, plus two mirrored flags for the score
    /// or no-score choice.
    /// </summary>
    public class CriteriRegionaliViewModel : BaseRocksViewModel
    {
        #region Commands

        /// <summary>
        /// Each read builds a new DelegateCommand around a synchronous handler, and that handler
        /// only starts the matching async method.
        /// </summary>
        public ICommand CloseCommand
        {
            get
            {
                return new DelegateCommand(Close);
            }
        }

        public ICommand SaveCommand
        {
            get
            {
                return new DelegateCommand(Save);
            }
        }

        public ICommand ResetDefaultCommand
        {
            get
            {
                return new DelegateCommand(ResetDefault);
            }
        }

        #endregion

        /// <summary>
        /// One factor row: the factor entity, its display text, the editable score and the upper
        /// bound that SaveAsync checks the score against.
        /// </summary>
        public class GridDataFattori : BaseRocksViewModel
        {
            Rocks.DL.Entities.Fattore _FattoreObj;

            public Rocks.DL.Entities.Fattore FattoreObj
            {
                get { return _FattoreObj; }
                set { SetProperty(ref _FattoreObj, value); }
            }

            string _FattoreNome;

            public string FattoreNome
            {
                get { return _FattoreNome; }
                set { SetProperty(ref _FattoreNome, value); }
            }

            int? _Punteggio;

            public int? Punteggio
            {
                get { return _Punteggio; }
                // Marks the row as edited only on a real change; LoadPanelData clears the flag
                // again after filling in the stored scores.
                set { if (value != _Punteggio) { SetProperty(ref _Punteggio, value); IsEdited = true; } }
            }

            /// <summary>
            /// Set by LoadPanelData to 10 for the factors of the Mise field and to 5 for all other
            /// factors.
            /// </summary>
            int _PunteggioMax;
            public int PunteggioMax
            {
                get { return _PunteggioMax; }
                set { SetProperty(ref _PunteggioMax, value); }
            }

            /// <summary>
            /// A plain flag with no change notification, read only by SaveAsync to decide whether
            /// anything needs saving.
            /// </summary>
            public bool IsEdited { get; set; }
        }

        /// <summary>
        /// One field row: the field entity, its short heading, its weight and the factor rows
        /// belonging to it.
        /// </summary>
        public class GridDataCampi : BaseRocksViewModel
        {
            public GridDataCampi()
            {
                _Fattori = new List<GridDataFattori>();
            }

            Rocks.DL.Entities.Campo _CampoObj;

            public Rocks.DL.Entities.Campo CampoObj
            {
                get { return _CampoObj; }
                set { SetProperty(ref _CampoObj, value); }
            }

            string _CampoNome;

            public string CampoNome
            {
                get { return _CampoNome; }
                set { SetProperty(ref _CampoNome, value); }
            }

            List<GridDataFattori> _Fattori;

            public List<GridDataFattori> Fattori
            {
                get { return _Fattori; }
                set { SetProperty(ref _Fattori, value); }
            }

            double? _Peso;

            public double? Peso
            {
                get { return _Peso; }
                // Same edit tracking as the factor score, so a weight changed in the grid makes
                // SaveAsync proceed.
                set { if (value != _Peso) { SetProperty(ref _Peso, value); IsEdited = true; } }
            }

            public bool IsEdited { get; set; }
        }

        #region Events
        /// <summary>
        /// Raised by CloseAsync so the host can close the panel.
        /// </summary>
        public event EventHandler ClosePanel;
        protected void OnClosePanel()
        {
            ClosePanel?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Raised after a successful save or reset so listeners can reload their site lists.
        /// </summary>
        public event EventHandler RefreshSiteList;
        protected void OnRefreshSiteList()
        {
            RefreshSiteList?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Properties

        ObservableCollection<GridDataCampi> _CriteriAmministrativi;

        public ObservableCollection<GridDataCampi> CriteriAmministrativi
        {
            get { return _CriteriAmministrativi; }
            set { SetProperty(ref _CriteriAmministrativi, value); }
        }
        public CriteriRegionaliViewModel()
        {
            // The collection is created once here, and LoadPanelData fills it only while it is
            // empty.
            CriteriAmministrativi = new ObservableCollection<GridDataCampi>();
        }

        bool _IsNoPunteggioSezAmmin;

        public bool IsNoPunteggioSezAmmin
        {
            get { return _IsNoPunteggioSezAmmin; }
            // Keeps the two flags opposite. For example, setting this to true sets
            // IsPunteggioSezAmmin to false, which sets this back to true; that value is unchanged,
            // so the inequality guard stops the recursion.
            set { if (value != _IsNoPunteggioSezAmmin) { SetProperty(ref _IsNoPunteggioSezAmmin, value); IsPunteggioSezAmmin = !value; IsEdited = true; } }
        }

        bool _IsPunteggioSezAmmin;

        public bool IsPunteggioSezAmmin
        {
            get { return _IsPunteggioSezAmmin; }
            set { if (value != _IsPunteggioSezAmmin) { SetProperty(ref _IsPunteggioSezAmmin, value); IsNoPunteggioSezAmmin = !value; IsEdited = true; } }
        }

        /// <summary>
        /// Set by the flag setters above and cleared by LoadPanelData and after a save or reset.
        /// </summary>
        public bool IsEdited { get;set; }
        public bool IsSaved { get; private set; }

        string _Regione;

        public string Regione
        {
            get { return _Regione; }
            set { SetProperty(ref _Regione, value); }
        }
        #endregion


        /// <summary>
        /// Can run again after a save, so the rows are built only once and after that only their
        /// values are refreshed.
        /// </summary>
        public async Task LoadPanelData()
        {
            // Resets the session context before the stored settings are read.
            WorkingSession.Current.ResetDbContext();
            var impostazioni = await new CriteriRegionali().Get();
            var lst = impostazioni.ElencoCriteri;

            // Either assignment already sets the other flag through the mirrored setters. Both
            // also set IsEdited, which is cleared below.
            IsPunteggioSezAmmin = !impostazioni.NonAssegnarePunteggio;
            IsNoPunteggioSezAmmin = impostazioni.NonAssegnarePunteggio;

            // With acting provinces, the label joins region and province as "region - province";
            // otherwise it shows the region alone.
            if (WorkingSession.Current.Regione.IsHasActingProvinces)
            {
                Regione = WorkingSession.Current.Regione?.Descrizione + " - " + WorkingSession.Current.Provincia?.Descrizione;
            }
            else
            {
                Regione = WorkingSession.Current.Regione?.Descrizione;
            }

            // Builds the rows only on the first load, from the fields of the administrative
            // section and the factors of each field.
            if (!CriteriAmministrativi.Any())
            {
                var campi = await Campo.GetCampiSezione(SezioneTypes.Amministrativa);

                foreach (var item in campi)
                {
                    var datiCampo = new GridDataCampi();
                    datiCampo.CampoObj = item;
                    datiCampo.CampoNome = item.IntestazioneBreve;
                    // Factors are looked up by casting the field's ID to CampoTypes.
                    var fattori = await Campo.GetFattori((Rocks.Entities.CampoTypes)item.ID);

                    foreach (var fattore in fattori)
                    {
                        var datiFattore = new GridDataFattori();
                        datiFattore.FattoreObj = fattore;
                        datiFattore.FattoreNome = fattore.Descrizione;
                        // The Mise field's factors allow scores up to 10; every other factor
                        // allows up to 5.
                        datiFattore.PunteggioMax = item.ID == (int)CampoTypes.Mise ? 10 : 5;
                        datiCampo.Fattori.Add(datiFattore);
                    }
                    // A field with no factors gets no row in the grid.
                    if (datiCampo.Fattori.Any())
                    {
                        CriteriAmministrativi.Add(datiCampo);
                    }
                }
            }

            //aggiorna dati su selezionato
            foreach (var campo in CriteriAmministrativi)
            {
                // Looks up the stored entry with this field's ID and takes its weight, falling
                // back to 1 when there is no entry or its weight is null. An empty stored list
                // therefore gives every field weight 1 and every factor score 0.
                campo.Peso = lst.FirstOrDefault(r => r.CampoId == campo.CampoObj.ID)?.Peso ?? 1;

                foreach (var fattore in campo.Fattori)
                {
                    fattore.Punteggio = lst.FirstOrDefault(r => r.FattoreId == fattore.FattoreObj.ID)?.Punteggio ?? 0;
                }
            }

            // Needed because the assignments above go through setters that set the row edit flags.
            IsSaved = false;
            IsEdited = false;
            foreach (var campo in CriteriAmministrativi)
            {
                campo.IsEdited = false;
                foreach (var fattore in campo.Fattori)
                {
                    fattore.IsEdited = false;
                }
            }
        }

        private void ResetDefault()
        {
            // The command handler returns at once, and errors from the async work go to
            // FireAndForgetSafeAsync.
            ResetDefaultAsync().FireAndForgetSafeAsync(this);
        }

        private async Task ResetDefaultAsync()
        {
            // Nothing is changed unless the user answers Yes.
            if (MessageBoxService.Show("Procedere con il ripristino dei valori predefiniti, e il ricalcolo dei punteggi di tutti i siti della regione?", "", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                // The wait splash stays visible for the whole recalculation, until the using block
                // is left.
                using (var splash = new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
                {
                    WorkingSession.Current.ResetDbContext();
                    // Only UtilizzaDefault is set here, and no criteria entries are added before
                    // Save.
                    var impostazioni = new CriteriRegionali.DatiImpostazioni();
                    impostazioni.UtilizzaDefault = true;

                    await new CriteriRegionali().Save(impostazioni);
                    // The settings are committed before normalization and the site updates run, so
                    // those later steps work from the new values.
                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                    await SitoBL.Current.AggiornaValoriNormalizzazionePunteggio(true);

                    var siti = await SitoBL.Current.GetSites(WorkingSession.Current.Regione.Id, true);

                    foreach (var item in siti)
                    {
                        // The first site that fails to update throws and stops the loop, but the
                        // settings committed above stay stored.
                        var res = await SitoBL.Current.Update(item, true);
                        if (!res.IsOk)
                        {
                            throw new Exception("Si è verificato un errore durante il ricalcolo punteggio dei siti.");
                        }
                    }

                    try
                    {
                        // A failed commit resets the context and is rethrown with a generic
                        // message.
                        await WorkingSession.Current.DbContext.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        WorkingSession.Current.ResetDbContext();
                        throw new Exception("Si è verificato un errore durante il salvataggio dei dati.");
                    }

                    try
                    {
                        // The ranking is recomputed only after all site updates have been
                        // committed.
                        await SitoBL.Current.RecalculateRegionalRanking();
                    }
                    catch (Exception ex)
                    {
                        WorkingSession.Current.ResetDbContext();
                        throw new Exception("Si è verificato un errore durante il salvataggio dei dati.");
                    }

                    // Clears the edit flags so that a later Save with no changes does nothing.
                    IsEdited = false;
                    foreach (var campo in CriteriAmministrativi)
                    {
                        campo.IsEdited = false;
                        foreach (var fattore in campo.Fattori)
                        {
                            fattore.IsEdited = false;
                        }
                    }

                    OnRefreshSiteList();
                    IsSaved = true;

                    // Reloads the panel so it shows the values as stored after the reset.
                    await LoadPanelData();
                }
            }
        }

        private void Close()
        {
            CloseAsync().FireAndForgetSafeAsync(this);
        }

        private async Task CloseAsync()
        {
            // Only raises ClosePanel; there is no check for unsaved edits.
            OnClosePanel();
        }

        private void Save()
        {
            SaveAsync().FireAndForgetSafeAsync(this);
        }

        private async Task SaveAsync()
        {
            // Does nothing unless the panel flag, a field weight or a factor score was edited.
            if (IsEdited || CriteriAmministrativi.Any(r=>r.IsEdited) || CriteriAmministrativi.SelectMany(r => r.Fattori).Any(r=>r.IsEdited))
            {
                //Check campo
                if (!IsNoPunteggioSezAmmin)
                {
                    foreach (var campo in CriteriAmministrativi)
                    {
                        // A weight must be null, 1, 1.5 or 2, compared as exact doubles, so a
                        // value such as 1.2 is rejected.
                        if (campo.Peso.HasValue && campo.Peso != 1 && campo.Peso != 1.5 && campo.Peso != 2)
                        {
                            MessageBoxService.Show("Attenzione: valore di peso non valido per '" + campo.CampoNome + "'.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            return;
                        }

                        foreach (var fattore in campo.Fattori)
                        {
                            // A null score passes, because comparisons with a null int? are false.
                            // With PunteggioMax 5, a score of 6 or -1 is rejected.
                            if (fattore.Punteggio < 0 || fattore.Punteggio > fattore.PunteggioMax)
                            {
                                MessageBoxService.Show("Attenzione: valore di punteggio non valido per '" + fattore.FattoreNome + "'.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                return;
                            }
                        }
                    }

                    // Refuses to save when all weights add up to 0 or all scores add up to 0,
                    // counting null as 0. For example, weights of 1 with every score at 0 are
                    // still rejected.
                    if (CriteriAmministrativi.Sum(r => r.Peso ?? 0) == 0 || CriteriAmministrativi.SelectMany(r => r.Fattori).Sum(r=>r.Punteggio ?? 0) == 0)
                    {
                        MessageBoxService.Show("Attenzione: sono stati impostati tutti i valori a 0. Per confermare questa impostazione, occorre selezionare la casella \"Non assegnare punteggio alla sezione amministrativa\".", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }
                }
                else if (MessageBoxService.Show("Attenzione! Non considerare la sezione amministrativa (punteggio 0) nell’IRR esclude parametri di valutazione del sito molto importanti (es. MISE). Si suggerisce di valutare con cautela questa esclusione ed in alternativa di utilizzare i default proposti da RENVINOR per tale sezione. Confermare la scelta e proseguire?", "", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    // Declining the warning about excluding the section cancels the save.
                    return;
                }

                // Asks a final confirmation, because the save recalculates every site in the
                // region.
                if (MessageBoxService.Show("Procedere con il salvataggio dei valori, e il ricalcolo dei punteggi di tutti i siti della regione?", "", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    using (var splash = new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
                    {
                        WorkingSession.Current.ResetDbContext();
                        var impostazioni = new CriteriRegionali.DatiImpostazioni();
                        // In no-score mode only NonAssegnarePunteggio is set and the criteria list
                        // stays empty.
                        if (IsNoPunteggioSezAmmin)
                        {
                            impostazioni.NonAssegnarePunteggio = true;
                        }
                        else
                        {
                            foreach (var campo in CriteriAmministrativi)
                            {
                                // Stores one entry per field, keyed by CampoId, followed by one
                                // entry per factor, keyed by FattoreId; LoadPanelData looks the
                                // values up again by these same IDs.
                                impostazioni.ElencoCriteri.Add(new Rocks.DL.Entities.CriteriRegionali() { CampoId = campo.CampoObj.ID, Peso = campo.Peso });

                                foreach (var fattore in campo.Fattori)
                                {
                                    impostazioni.ElencoCriteri.Add(new Rocks.DL.Entities.CriteriRegionali() { FattoreId = fattore.FattoreObj.ID, Punteggio = fattore.Punteggio });
                                }
                            }
                        }

                        await new CriteriRegionali().Save(impostazioni);

                        try
                        {
                            // Commits the new settings before normalization and the site updates,
                            // which depend on them.
                            await WorkingSession.Current.DbContext.SaveChangesAsync();
                        }
                        catch (Exception ex)
                        {
                            WorkingSession.Current.ResetDbContext();
                            throw new Exception("Si è verificato un errore durante il salvataggio dei dati.");
                        }

                        await SitoBL.Current.AggiornaValoriNormalizzazionePunteggio(true);

                        var siti = await SitoBL.Current.GetSites(WorkingSession.Current.Regione.Id, true);

                        foreach (var item in siti)
                        {
                            // A failed site update aborts the loop after the settings have already
                            // been committed.
                            var res = await SitoBL.Current.Update(item, true);
                            if (!res.IsOk)
                            {
                                throw new Exception("Si è verificato un errore durante il ricalcolo punteggio dei siti.");
                            }
                        }

                        try
                        {
                            await WorkingSession.Current.DbContext.SaveChangesAsync();
                        }
                        catch (Exception ex)
                        {
                            WorkingSession.Current.ResetDbContext();
                            throw new Exception("Si è verificato un errore durante il salvataggio dei dati.");
                        }

                        try
                        {
                            // Recomputed last, after the updated sites have been committed.
                            await SitoBL.Current.RecalculateRegionalRanking();
                        }
                        catch (Exception ex)
                        {
                            WorkingSession.Current.ResetDbContext();
                            throw new Exception("Si è verificato un errore durante il salvataggio dei dati.");
                        }

                        IsEdited = false;
                        foreach (var campo in CriteriAmministrativi)
                        {
                            campo.IsEdited = false;
                            foreach (var fattore in campo.Fattori)
                            {
                                fattore.IsEdited = false;
                            }
                        }

                        // Listeners are told to refresh before the panel reloads its own data.
                        OnRefreshSiteList();
                        IsSaved = true;

                        // Reloads the panel from storage, which also clears all edit flags again.
                        await LoadPanelData();
                    }
                }
            }
        }
    }
}
