/*
 * The main window's code-behind shows the view model's rows one page at a time. When the view
 * model raises a change for Source, it re-subscribes to that source's CollectionChanged, copies
 * all its rows into _Rows and slices the current page into SitesGrid. A PageSize change or a page
 * button only re-slices. It answers the view model's request for filtered rows with the whole
 * _Rows list. View model notifications are handled through Dispatcher.BeginInvoke, so the work
 * runs later on the window's thread.
 */
using DevExpress.Data.Linq;
using DevExpress.Mvvm;
using Rocks.Common.Utils;
using Rocks.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Rocks.Views
{
    /// <summary>
    /// Finestra principale: selezione di regione/provincia/comune, griglia dei siti a pagine, menu dei comandi e pannelli.
    /// </summary>
    public partial class MainView : Window
    {
        #region Variables

        private EntityInstantFeedbackSource _Source;
        private List<object> _Rows = new List<object>();
        /// <summary>
        /// Zero-based; the click handlers may push it out of range, and ShowPage clamps it back.
        /// </summary>
        private int _PageIndex;

        #endregion

        public MainView(MainViewModel viewModel)
        {
            InitializeComponent();
            ((ISupportServices)viewModel).ServiceContainer.RegisterService(new MessageBoxService(this));
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            ((IDataFiltering)viewModel).RequiresFilteredRows += ViewModel_RequiresFilteredRows;
            DataContext = viewModel;
        }

        private MainViewModel ViewModel => (MainViewModel)DataContext;

        #region Griglia dei siti

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.Source))
            {
                // Unhooks the previous source so its changes stop triggering reads, then starts
                // again from the first page.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_Source != null)
                        _Source.CollectionChanged -= Source_CollectionChanged;
                    _Source = ViewModel.Source;
                    if (_Source != null)
                        _Source.CollectionChanged += Source_CollectionChanged;
                    _PageIndex = 0;
                    ReadRows();
                }));
            }
            else if (e.PropertyName == nameof(MainViewModel.PageSize))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _PageIndex = 0;
                    ShowPage();
                }));
            }
        }

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ReadRows();
        }

        private void ViewModel_RequiresFilteredRows(object sender, EventArgs e)
        {
            // Hands over every row read, not just the current page.
            Dispatcher.BeginInvoke(new Action(() => ((IDataFiltering)ViewModel).FeedFilteredRows(_Rows)));
        }

        private void ReadRows()
        {
            try
            {
                // Enumerating the source runs the query. A failure leaves an empty grid, is logged
                // and is shown to the user.
                _Rows = _Source?.Cast<object>().ToList() ?? new List<object>();
            }
            catch (Exception ex)
            {
                _Rows = new List<object>();
                Logger.Current.Log("MainView.ReadRows", ex, Logger.LogTypes.Error);
                MessageBox.Show(this, "Si è verificato un errore durante il caricamento dei siti.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            ShowPage();
        }

        private void ShowPage()
        {
            // Example: 45 rows with PageSize 20 give (45+19)/20 = 3 pages, and index 5 is clamped
            // to 2, which shows rows 40 to 44. No rows still gives one empty page, and a PageSize
            // of 0 counts as 1.
            int pageSize = Math.Max(1, ViewModel.PageSize);
            int pages = Math.Max(1, (_Rows.Count + pageSize - 1) / pageSize);
            _PageIndex = Math.Max(0, Math.Min(_PageIndex, pages - 1));
            SitesGrid.ItemsSource = _Rows.Skip(_PageIndex * pageSize).Take(pageSize).ToList();
            PageText.Text = $"Pagina {_PageIndex + 1} di {pages} ({_Rows.Count} siti)";
        }

        private void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            _PageIndex--;
            ShowPage();
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            _PageIndex++;
            ShowPage();
        }

        #endregion
    }
}
