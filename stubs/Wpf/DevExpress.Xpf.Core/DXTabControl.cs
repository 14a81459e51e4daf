// Stand-in for DevExpress.Xpf.Core.DXTabControl and its SelectionChanged arguments (DevExpress WPF controls): a WPF
// TabControl whose SelectionChanged event hands a TabControlSelectionChangedEventArgs; reachable from the DevExpress
// XAML namespace "http://schemas.devexpress.com/winfx/2008/xaml/core".
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]

namespace DevExpress.Xpf.Core
{
    public class TabControlSelectionChangedEventArgs : EventArgs
    {
    }

    public delegate void TabControlSelectionChangedEventHandler(object sender, TabControlSelectionChangedEventArgs e);

    public class DXTabControl : TabControl
    {
        public new event TabControlSelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (e.OriginalSource == this)
                SelectionChanged?.Invoke(this, new TabControlSelectionChangedEventArgs());
        }
    }
}
