namespace Rocks.BL
{
    /// <summary>
    /// Sessione di lavoro dell'utente, registrata nel service provider dell'applicazione
    /// </summary>
    public interface IWorkingSession
    {
    }
}
