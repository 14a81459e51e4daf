namespace Rocks.Views
{
    /// <summary>
    /// Pagina "3. Caratteristiche sito" dell'assistente
    /// </summary>
    public partial class Wiz03CaratteristicheSitoView : System.Windows.Controls.UserControl
    {
        public Wiz03CaratteristicheSitoView()
        {
            InitializeComponent();
        }
    }
}
