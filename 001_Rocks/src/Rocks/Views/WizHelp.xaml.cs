namespace Rocks.Views
{
    /// <summary>
    /// Pannello della guida dell'assistente
    /// </summary>
    public partial class WizHelp : System.Windows.Controls.UserControl
    {
        public WizHelp()
        {
            InitializeComponent();
        }
    }
}
