namespace Rocks.Views
{
    /// <summary>
    /// Pagina "7. Ulteriori elementi critici" dell'assistente
    /// </summary>
    public partial class Wiz07AltreCriticitaView : System.Windows.Controls.UserControl
    {
        public Wiz07AltreCriticitaView()
        {
            InitializeComponent();
        }
    }
}
