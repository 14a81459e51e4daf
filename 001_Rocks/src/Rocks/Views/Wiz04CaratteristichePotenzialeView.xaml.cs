namespace Rocks.Views
{
    /// <summary>
    /// Pagina "4. Caratteristiche potenziale contaminazione" dell'assistente
    /// </summary>
    public partial class Wiz04CaratteristichePotenzialeView : System.Windows.Controls.UserControl
    {
        public Wiz04CaratteristichePotenzialeView()
        {
            InitializeComponent();
        }
    }
}
