namespace Rocks.Utils.Exceptions
{
    /// <summary>
    /// Eccezione il cui messaggio è destinato all'utente
    /// </summary>
    public class MsgException : Exception
    {
        public MsgException(string message) : base(message)
        {
        }
    }
}
