/*
 * Empty UserControl whose constructor does nothing, with no added logic.
 */
using System.Windows.Controls;

namespace Rocks.Views
{
    public class WizardStylesResources : UserControl
    {
        public WizardStylesResources()
        {
        }
    }
}
