/*
 * Code-behind whose only work is building the XAML-defined control with InitializeComponent.
 */
using System.Windows.Controls;

namespace Rocks.Views
{
    public partial class UserRegistrationView : UserControl
    {
        public UserRegistrationView()
        {
            InitializeComponent();
        }
    }
}
