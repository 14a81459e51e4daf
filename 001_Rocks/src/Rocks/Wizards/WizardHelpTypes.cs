namespace Rocks.Wizards
{
    /// <summary>
    /// Pagine della guida dell'assistente
    /// </summary>
    public enum WizardHelpTypes
    {
        NONE = 0
    }
}
