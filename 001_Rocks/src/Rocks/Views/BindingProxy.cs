using System.Windows;

namespace Rocks.Views
{
    /// <summary>
    /// Porta il DataContext della vista dove l'albero visuale non arriva (colonne della griglia, voci dei menu).
    /// </summary>
    public class BindingProxy : Freezable
    {
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy));

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
    }
}
