// Stand-in for DevExpress.Data.Linq.EntityInstantFeedbackSource / GetQueryableEventArgs (DevExpress Data): serves a grid
// the rows of the query the owner hands over, sorted by DefaultSorting ("Field ASC|DESC; ..."), each row wrapped in a
// ReadonlyThreadSafeProxyForObjectFromAnotherThread; Refresh reads the query again and tells the grid.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using DevExpress.Data.Async.Helpers;

namespace DevExpress.Data.Linq
{
    public class GetQueryableEventArgs : EventArgs
    {
        public string KeyExpression { get; set; }
        public IQueryable QueryableSource { get; set; }
    }

    public class EntityInstantFeedbackSource : IEnumerable, INotifyCollectionChanged
    {
        private readonly Action<GetQueryableEventArgs> _GetQueryable;
        private List<ReadonlyThreadSafeProxyForObjectFromAnotherThread> _Rows;

        public EntityInstantFeedbackSource(Action<GetQueryableEventArgs> getQueryable)
        {
            _GetQueryable = getQueryable;
        }

        public string DefaultSorting { get; set; }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void Refresh()
        {
            _Rows = null;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            else
                dispatcher.Invoke(() => CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)));
        }

        public IEnumerator GetEnumerator()
        {
            return (_Rows ??= ReadRows()).GetEnumerator();
        }

        /// <summary>
        /// This stub runs the whole query synchronously on the enumerating thread and ignores
        /// KeyExpression. DevExpress instead loads instant feedback rows in the background and uses
        /// the key expression to identify them.
        /// </summary>
        private List<ReadonlyThreadSafeProxyForObjectFromAnotherThread> ReadRows()
        {
            var e = new GetQueryableEventArgs();
            _GetQueryable(e);
            IEnumerable<object> rows = e.QueryableSource.Cast<object>().ToList();
            IOrderedEnumerable<object> sorted = null;
            foreach (var sorting in (DefaultSorting ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = sorting.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var property = e.QueryableSource.ElementType.GetProperty(parts[0]);
                Func<object, object> key = r => property.GetValue(r);
                bool descending = parts.Length > 1 && parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
                sorted = sorted == null
                    ? (descending ? rows.OrderByDescending(key, Comparer<object>.Default) : rows.OrderBy(key, Comparer<object>.Default))
                    : (descending ? sorted.ThenByDescending(key, Comparer<object>.Default) : sorted.ThenBy(key, Comparer<object>.Default));
            }
            return (sorted ?? rows).Select(r => new ReadonlyThreadSafeProxyForObjectFromAnotherThread(r)).ToList();
        }
    }
}
