/*
 * Maps each wizard page view model to the data template assigned for its page type, so that a WPF
 * items control can show a different layout per step; items that are not pages get no template.
 */
using System.Windows;
using System.Windows.Controls;

namespace Rocks.ViewModels
{
    public class ItemTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each template property stays null until assigned, so a page whose type matches an
        /// unassigned property also gets null.
        /// </summary>
        public DataTemplate Wiz01Identificativa { get; set; }
        public DataTemplate Wiz02Amministrativi { get; set; }
        public DataTemplate Wiz03CaratteristicheSito { get; set; }
        public DataTemplate Wiz04CaratteristichePotenziale { get; set; }
        public DataTemplate Wiz05BersaglioFalda { get; set; }
        public DataTemplate Wiz06AltriBersagli { get; set; }
        public DataTemplate Wiz07AltreCriticita { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Any item that is not a PageViewModel, including null, returns null here.
            if (item is not PageViewModel page)
                return null;

            switch (page.Type)
            {
                case PageType.Wiz01Identificativa:
                    return Wiz01Identificativa;

                case PageType.Wiz02Amministrativi:
                    return Wiz02Amministrativi;

                case PageType.Wiz03CaratteristicheSito:
                    return Wiz03CaratteristicheSito;

                case PageType.Wiz04CaratteristichePotenziale:
                    return Wiz04CaratteristichePotenziale;

                case PageType.Wiz05BersaglioFalda:
                    return Wiz05BersaglioFalda;

                case PageType.Wiz06AltriBersagli:
                    return Wiz06AltriBersagli;

                case PageType.Wiz07AltreCriticita:
                    return Wiz07AltreCriticita;

                // A PageType value with no case above goes to the base selector, which returns
                // null.
                default:
                    return base.SelectTemplate(item, container);
            }
        }
    }
}
