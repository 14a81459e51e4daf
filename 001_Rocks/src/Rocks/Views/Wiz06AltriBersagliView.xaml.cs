namespace Rocks.Views
{
    /// <summary>
    /// Pagina "6. Altri bersagli" dell'assistente
    /// </summary>
    public partial class Wiz06AltriBersagliView : System.Windows.Controls.UserControl
    {
        public Wiz06AltriBersagliView()
        {
            InitializeComponent();
        }
    }
}
