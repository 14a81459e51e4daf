/*
 * Code-behind whose constructor only builds the control defined in XAML, through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Rocks.Views
{
    public partial class ProxySettingsView : UserControl
    {
        public ProxySettingsView()
        {
            InitializeComponent();
        }
    }
}
