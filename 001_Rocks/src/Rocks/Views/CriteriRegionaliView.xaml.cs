/*
 * Loads the control's XAML-defined layout through InitializeComponent; holds no other logic.
 */
using System.Windows.Controls;

namespace Rocks.Views
{
    public partial class CriteriRegionaliView : UserControl
    {
        public CriteriRegionaliView()
        {
            InitializeComponent();
        }
    }
}
