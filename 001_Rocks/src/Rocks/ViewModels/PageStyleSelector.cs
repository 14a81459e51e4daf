/*
 * Chooses a WPF style for each page view model by its page type: welcome, start and common pages
 * all get CommonPageStyle, other page types defer to the base selector, and an item that is not a
 * PageViewModel gets null.
 */
using System.Windows;
using System.Windows.Controls;

using Rocks.Modules.Views;

namespace Rocks.ViewModels
{
    public class PageStyleSelector : StyleSelector
    {
        public Style WelcomePageStyle { get; set; }
        public Style CommonPageStyle { get; set; }

        public Style CompletionPageStyle { get; set; }
        public override Style SelectStyle(object item, DependencyObject container)
        {

            if (item is PageViewModel)
            {
                var type = (item as PageViewModel).Type;

                switch (type)
                {
                    case PageType.Welcome:
                    case PageType.Start:
                    case PageType.Common:
                        {
                            return CommonPageStyle;
                        }
                    default:
                        {
                            // Any page type not listed in the cases above reaches this branch.
                            return base.SelectStyle(item, container);
                        }
                }
            }
            else
            {
                return null;
            }

        }
    }
}
