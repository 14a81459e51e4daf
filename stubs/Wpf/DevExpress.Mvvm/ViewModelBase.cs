// Stand-in for DevExpress.Mvvm.ViewModelBase / ISupportParentViewModel / ISupportServices / ServiceContainer / ServiceSearchMode
// (DevExpress MVVM Framework): property-change notification, the parent view model and the services a view registers,
// found by the child view models through GetService<T>(ServiceSearchMode).
using System.ComponentModel;
using System.Linq.Expressions;

namespace DevExpress.Mvvm
{
    public enum ServiceSearchMode { PreferLocal, PreferParents, LocalOnly }

    public interface ISupportParentViewModel
    {
        object ParentViewModel { get; set; }
    }

    public interface ISupportServices
    {
        ServiceContainer ServiceContainer { get; }
    }

    public class ServiceContainer
    {
        private readonly object _Owner;
        private readonly List<object> _Services = new List<object>();

        public ServiceContainer(object owner)
        {
            _Owner = owner;
        }

        public void RegisterService(object service)
        {
            _Services.Remove(service);
            _Services.Insert(0, service);
        }

        public T GetService<T>(ServiceSearchMode searchMode) where T : class
        {
            T localService = _Services.OfType<T>().FirstOrDefault();
            if (searchMode == ServiceSearchMode.LocalOnly || (searchMode == ServiceSearchMode.PreferLocal && localService != null))
                return localService;
            var parent = ((_Owner as ISupportParentViewModel)?.ParentViewModel as ISupportServices)?.ServiceContainer;
            return parent?.GetService<T>(searchMode) ?? localService;
        }
    }

    public abstract class ViewModelBase : INotifyPropertyChanged, ISupportParentViewModel, ISupportServices
    {
        private ServiceContainer _ServiceContainer;

        public event PropertyChangedEventHandler PropertyChanged;

        public object ParentViewModel { get; set; }

        ServiceContainer ISupportServices.ServiceContainer => _ServiceContainer ??= new ServiceContainer(this);

        protected T GetService<T>(ServiceSearchMode searchMode) where T : class
        {
            return ((ISupportServices)this).ServiceContainer.GetService<T>(searchMode);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T storage, T value, Expression<Func<T>> expression)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(((MemberExpression)expression.Body).Member.Name);
            return true;
        }
    }
}
