namespace Rocks.Views
{
    /// <summary>
    /// Pagina "2. Sezione amministrativa" dell'assistente
    /// </summary>
    public partial class Wiz02AmministrativiView : System.Windows.Controls.UserControl
    {
        public Wiz02AmministrativiView()
        {
            InitializeComponent();
        }
    }
}
