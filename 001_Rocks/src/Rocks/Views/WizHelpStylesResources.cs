/*
 * Empty UserControl; its constructor adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace Rocks.Views
{
    public class WizHelpStylesResources : UserControl
    {
        public WizHelpStylesResources()
        {
        }
    }
}
