namespace Rocks.Entities;

/// <summary>
/// Sezioni (schede) dell'assistente di compilazione del sito, come riportate in Campo.Sezione
/// </summary>
public static class SezioneTypes
{
    /// <summary>
    /// Sezione 2: caratteristiche amministrative, pesate dai criteri regionali
    /// </summary>
    public const int Amministrativa = 2;
}

/// <summary>
/// Fattori della fonte dato (CampoTypes.FonteDato) usati per i punteggi delle fonti dati dichiarate
/// </summary>
public enum FattoriTypes
{
    /// <summary>
    /// Each member takes its number from FonteDatoTypes, so an int stored for one enum reads as the
    /// matching member of the other. Renumbering FonteDatoTypes changes these values as well.
    /// </summary>
    DatidichiaratidalproponenteRelazionetecnicaOK = FonteDatoTypes.SitoSpecifico,
    DatidichiaratidalproponenteRelazionetecnicaISO = FonteDatoTypes.Sopralluogo,
    DatidichiaratidalproponenteRelazionetecnicaKO = FonteDatoTypes.DataBase,
    DatidichiaratixsettoriispezionatiavivariL35e217 = FonteDatoTypes.FontiBibliografiche,
    DatidichiaratixsettoriispezionatiavivariL4938099e099 = FonteDatoTypes.Default,
    DatidichiaratidalproponenteRelazionetecnicaISOforniscenecessariadeterminareclasserischio2 = FonteDatoTypes.ValutazioneEsperto,
    DatidichiaratidalproponenteRelazionetecnicaKOnonfornisceISOforniscenecessariadeterminareclasserischio3 = FonteDatoTypes.MappeProssimita
}
