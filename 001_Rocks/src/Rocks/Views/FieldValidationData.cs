namespace Rocks.Views
{
    /// <summary>
    /// Stato di validazione di un campo dell'assistente (errore, bozza o dato mancante) con il relativo messaggio
    /// </summary>
    public class FieldValidationData
    {
        public FieldValidationData(bool isError, bool isDraft, bool isMissing, string message)
        {
            IsError = isError;
            IsDraft = isDraft;
            IsMissing = isMissing;
            Message = message;
        }

        public bool IsError { get; }
        public bool IsDraft { get; }
        public bool IsMissing { get; }
        public string Message { get; }
    }
}
