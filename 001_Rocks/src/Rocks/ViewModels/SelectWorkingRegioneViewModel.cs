/*
 * Lets the user pick the working region and, where needed, a province, and stores the choice in
 * WorkingSession.Current. LoadPanel clears both lists, fills Regioni sorted by description and
 * reselects the session's current choice. Setting Regione to a different Id reloads Province
 * through RegioneSelected. SaveAsync re-reads the entities from BL and checks that a region is
 * chosen and, for regions with acting provinces, that a valid province is chosen too. It then
 * writes the session and raises ClosePanel.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using DevExpress.Mvvm;

using Rocks.BL;
using Rocks.Common.Utils;
using Rocks.Utils;

namespace Rocks.ViewModels
{
    public class SelectWorkingRegioneViewModel : BaseRocksViewModel
    {
        public SelectWorkingRegioneViewModel()
        {
            Regioni = new ObservableCollection<MainViewModel.RegioneProvinciaData>();
            Province = new ObservableCollection<MainViewModel.RegioneProvinciaData>();
        }

        public ICommand SaveCommand { get => new DelegateCommand(Save); }


        private ObservableCollection<MainViewModel.RegioneProvinciaData> _Regioni;
        public ObservableCollection<MainViewModel.RegioneProvinciaData> Regioni
        {
            get { return _Regioni; }
            set { SetProperty(ref _Regioni, value, nameof(Regioni)); }
        }

        private ObservableCollection<MainViewModel.RegioneProvinciaData> _Province;
        public ObservableCollection<MainViewModel.RegioneProvinciaData> Province
        {
            get { return _Province; }
            set { SetProperty(ref _Province, value, nameof(Province)); }
        }

        private MainViewModel.RegioneProvinciaData _Regione;
        public MainViewModel.RegioneProvinciaData Regione
        {
            get { return _Regione; }
            set
            {
                // Compares by Id, so assigning another object with the same Id, or null over null,
                // neither notifies nor reloads the provinces.
                if (_Regione?.Id != value?.Id)
                {
                    SetProperty(ref _Regione, value, nameof(Regione));
                    // Runs after the field is set, because RegioneSelected reads Regione to load
                    // its provinces.
                    RegioneSelected();
                }
            }
        }

        private MainViewModel.RegioneProvinciaData _Provincia;
        public MainViewModel.RegioneProvinciaData Provincia
        {
            get { return _Provincia; }
            set
            {
                if (_Provincia?.Id != value?.Id)
                {
                    SetProperty(ref _Provincia, value, nameof(Provincia));
                }
            }
        }

        private bool _IsProvinciaVisible;

        public bool IsProvinciaVisible { get => _IsProvinciaVisible; set => SetProperty(ref _IsProvinciaVisible, value, nameof(IsProvinciaVisible)); }

        public event EventHandler ClosePanel;

        protected void OnClosePanel()
        {
            ClosePanel?.Invoke(this, EventArgs.Empty);
        }

        public async System.Threading.Tasks.Task LoadPanel()
        {
            // Clearing Regione triggers RegioneSelected only when a region was selected, which is
            // why Province and the visibility flag are cleared explicitly below.
            Regione = null;
            Provincia = null;
            IsProvinciaVisible = false;
            Regioni.Clear();
            Province.Clear();

            (await BL.Regione.GetRegioniAsync())
                .OrderBy(r => r.Descrizione)
                .ToList()
                .ForEach(r =>
                {
                    Regioni.Add(new MainViewModel.RegioneProvinciaData()
                    {
                        Id = r.Id,
                        Nome = r.Descrizione
                    });
                });

            if (WorkingSession.Current.IsRegioneSelected() && WorkingSession.Current.Regione != null)
            {
                // Order matters: assigning Regione fills Province through RegioneSelected, so the
                // province lookup below finds nothing unless it runs after this line. A session
                // region missing from the list leaves Regione null.
                Regione = Regioni.FirstOrDefault(r => r.Id == WorkingSession.Current.Regione.Id);

                if (WorkingSession.Current.Provincia != null)
                {
                    // If the session province is not among the provinces of that region, Provincia
                    // stays null.
                    Provincia = Province.FirstOrDefault(r => r.Id == WorkingSession.Current.Provincia.Id);
                }
            }
        }

        private void RegioneSelected()
        {
            // Provincia is cleared before the list so no selection from the previous region
            // survives; its Id check makes this a no-op when nothing was selected.
            Provincia = null;
            Province.Clear();

            if (Regione != null)
            {
                Rocks.BL.Provincia.GetProvince(Regione.Id)
                                        .OrderBy(r => r.Descrizione)
                                        .ToList()
                                        .ForEach(r =>
                                        {
                                            Province.Add(new MainViewModel.RegioneProvinciaData()
                                            {
                                                Id = r.Id,
                                                Nome = r.Descrizione
                                            });
                                        });

                var regione = BL.Regione.GetRegione(Regione.Id);
                // The province picker is shown only when the region's IsHasActingProvinces flag is
                // set; a region that BL cannot find counts as false.
                IsProvinciaVisible = regione?.IsHasActingProvinces ?? false;
            }
            else
            {
                IsProvinciaVisible = false;
            }

        }

        private void Save()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(SaveAsync(), this);
        }

        private async System.Threading.Tasks.Task SaveAsync()
        {
            // A missing selection maps to -1, so both a null selection and a negative Id fail
            // here.
            if ((Regione?.Id ?? -1) < 0)
            {
                _ = MessageBoxService.Show("Occorre selezionare una regione.", "", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var regione = BL.Regione.GetRegione(Regione.Id);
                Provincia provincia = null;

                if (regione == null)
                {
                    _ = MessageBoxService.Show("La regione selezionata non è valida.", "", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only regions with acting provinces use the selected province. For the other
                // regions provincia stays null, so a province picked there is not saved. A
                // province passes only if BL finds it and its IsActsAsRegione flag is set.
                if (regione.IsHasActingProvinces)
                {
                    if ((Provincia?.Id ?? -1) < 0)
                    {
                        _ = MessageBoxService.Show("La regione selezionata richiede di selezionare anche una provincia.", "", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    provincia = BL.Provincia.GetProvincia(Provincia.Id);

                    if (provincia == null || !provincia.IsActsAsRegione)
                    {
                        _ = MessageBoxService.Show("La provincia selezionata non è valida.", "", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // Both session values are written only after all checks pass, so a rejected save
                // leaves the session unchanged.
                WorkingSession.Current.Regione = regione;
                WorkingSession.Current.Provincia = provincia;

                _ = MessageBoxService.Show("Salvataggio effettuato.", "", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);

                OnClosePanel();
            }
            catch (Exception ex)
            {
                Logger.Current.Log("SelectWorkingRegioneViewModel.Save", ex, Logger.LogTypes.Error);
                _ = MessageBoxService.Show("Si è verificato un errore durante il salvataggio dei dati.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

    }
}
