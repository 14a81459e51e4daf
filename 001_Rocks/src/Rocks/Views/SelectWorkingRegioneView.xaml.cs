/*
 * Code-behind that only builds its XAML-defined control in the constructor, through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Rocks.Views
{
    public partial class SelectWorkingRegioneView : UserControl
    {
        public SelectWorkingRegioneView()
        {
            InitializeComponent();
        }
    }
}
