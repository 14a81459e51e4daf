namespace Rocks.Views
{
    /// <summary>
    /// Pagina "1. Sezione identificativa" dell'assistente
    /// </summary>
    public partial class Wiz01IdentificativaView : System.Windows.Controls.UserControl
    {
        public Wiz01IdentificativaView()
        {
            InitializeComponent();
        }
    }
}
