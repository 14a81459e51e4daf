/*
 * Defines the import/export direction and the seven wizard pages, numbered 0 to 6 in step order.
 */
using Rocks.Entities;

namespace Rocks.ViewModels
{
    public enum ImportExportTypes { Import, Export}

    public enum PageType
    {

        Wiz01Identificativa = 0,
        Wiz02Amministrativi = 1,
        Wiz03CaratteristicheSito = 2,
        Wiz04CaratteristichePotenziale = 3,
        Wiz05BersaglioFalda = 4,
        Wiz06AltriBersagli = 5,
        Wiz07AltreCriticita = 6

}
}
