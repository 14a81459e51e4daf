/*
 * A multiple-selection ListBox keeps its selection in two-way sync with the bound Selezionati
 * value, optionally passing it through Converter, and matches items by IIdClass.ID rather than by
 * reference. A change of Selezionati or of Items rebuilds SelectedItems, and a user click builds a
 * new list that is written back. The _InAllineamento flag stops selection changes made during
 * syncing from being written back.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Rocks.Utils.Interfaces;

namespace Rocks.Views
{
    /// <summary>
    /// Lista a selezione multipla: la selezione è legata alla collezione del view model (Selezionati)
    /// attraverso il convertitore della classe degli elementi (ConvertToFattore, ConvertToContaminante, ...)
    /// </summary>
    public class ListBoxMultiSelezione : ListBox
    {
        /// <summary>
        /// Two-way by default, so a plain binding receives the user's selection, and every change
        /// of the value re-runs AllineaSelezione.
        /// </summary>
        public static readonly DependencyProperty SelezionatiProperty = DependencyProperty.Register(nameof(Selezionati), typeof(object), typeof(ListBoxMultiSelezione),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ListBoxMultiSelezione)d).AllineaSelezione()));

        private bool _InAllineamento;

        public ListBoxMultiSelezione()
        {
            SelectionMode = SelectionMode.Multiple;
        }

        public object Selezionati
        {
            get => GetValue(SelezionatiProperty);
            set => SetValue(SelezionatiProperty, value);
        }

        public IValueConverter Converter { get; set; }

        private List<IIdClass> SelezionatiCorrenti()
        {
            var items = Converter != null ? Converter.Convert(Selezionati, typeof(IList), null, CultureInfo.CurrentCulture) : Selezionati;
            // Elements that are not IIdClass are dropped, and a null or non-enumerable value gives
            // an empty list.
            return (items as IEnumerable)?.OfType<IIdClass>().ToList() ?? new List<IIdClass>();
        }

        /// <summary>
        /// Riporta sulla lista la selezione del view model (confronto per ID)
        /// </summary>
        private void AllineaSelezione()
        {
            _InAllineamento = true;
            try
            {
                var ids = SelezionatiCorrenti().Select(r => r.ID).ToHashSet();
                SelectedItems.Clear();
                foreach (var item in Items.OfType<IIdClass>().Where(r => ids.Contains(r.ID)))
                {
                    SelectedItems.Add(item);
                }
            }
            finally
            {
                _InAllineamento = false;
            }
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Changing Items can drop selected items and raise SelectionChanged, and the flag
            // keeps that from shrinking Selezionati. The selection is then rebuilt from
            // Selezionati.
            _InAllineamento = true;
            try
            {
                base.OnItemsChanged(e);
            }
            finally
            {
                _InAllineamento = false;
            }
            AllineaSelezione();
        }

        /// <summary>
        /// Riporta sul view model la scelta dell'utente: una nuova collezione, come si attendono i setter Selected... dei view model
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (_InAllineamento) return;

            // Example: Selezionati holds IDs 1 and 2, and the user deselects 2 and selects 3. ID 2
            // is removed and 3 is appended, giving 1 and 3. An added ID that is already present is
            // not repeated.
            var rimossi = e.RemovedItems.OfType<IIdClass>().Select(r => r.ID).ToHashSet();
            var selezione = SelezionatiCorrenti().Where(r => !rimossi.Contains(r.ID)).ToList();
            selezione.AddRange(e.AddedItems.OfType<IIdClass>().Where(r => !selezione.Any(s => s.ID == r.ID)));

            // A new collection is assigned instead of editing the old one. The property callback
            // then realigns the list while the flag is set.
            Selezionati = Converter != null ? Converter.ConvertBack(selezione, typeof(object), null, CultureInfo.CurrentCulture) : selezione;
        }
    }
}
