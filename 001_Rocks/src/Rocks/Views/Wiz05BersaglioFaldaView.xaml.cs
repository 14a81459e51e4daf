namespace Rocks.Views
{
    /// <summary>
    /// Pagina "5. Bersaglio falda" dell'assistente
    /// </summary>
    public partial class Wiz05BersaglioFaldaView : System.Windows.Controls.UserControl
    {
        public Wiz05BersaglioFaldaView()
        {
            InitializeComponent();
        }
    }
}
