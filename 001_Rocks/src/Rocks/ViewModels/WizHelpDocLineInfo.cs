namespace Rocks.ViewModels
{
    /// <summary>
    /// Riga della guida dell'assistente: intestazione del campo e valori ammessi
    /// </summary>
    public class WizHelpDocLineInfo
    {
        public WizHelpDocLineInfo(string titolo, string testo)
        {
            Titolo = titolo;
            Testo = testo;
        }

        public string Titolo { get; }
        public string Testo { get; }
    }
}
