/*
 * Turns a grid row into at most one text line built from the site's AppartenenzaSinSin reference.
 * The bound value must be a DevExpress thread-safe row proxy whose OriginalRow is a Sito. Unlike
 * the other converters, it reads the navigation already on the row and sends no database query.
 * Any other input yields null.
 */
using DevExpress.Data.Async.Helpers;
using DevExpress.Mvvm;
using Microsoft.EntityFrameworkCore;
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.Entities;
using Rocks.ViewModels;
using Sito = Rocks.DL.Entities.Sito;

namespace Rocks.Views.Converters
{
    class MainView02CodiceSin : System.Windows.Markup.MarkupExtension, System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Holds one display line; setting Line raises change notification through the base
        /// SetProperty.
        /// </summary>
        public class ItemClass : Rocks.ViewModels.BaseRocksViewModel
        {
            private string _Line;

            public string Line
            {
                get { return this._Line; }
                set
                {
                    SetProperty(ref _Line, value, nameof(Line));
                }
            }

            public ItemClass(string line)
            {
                Line = line;
            }

        }
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            if (value is ReadonlyThreadSafeProxyForObjectFromAnotherThread)
            {
                Sito? itm = ((ReadonlyThreadSafeProxyForObjectFromAnotherThread)value).OriginalRow as Sito;
                if (!(itm is null))
                {
                    List<ItemClass> items = new List<ItemClass>();

                    // If the reference is null, for example when it was never loaded, the list
                    // stays empty. A code "A1" with name "Nord" gives the line "A1: Nord".
                    if (itm.AppartenenzaSinSin != null)
                        items.Add(new ItemClass(itm.AppartenenzaSinSin.Codice + ": " + itm.AppartenenzaSinSin.Denominazione));

                    return items;
                }
            }
            return null;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion is one-way; writing back throws.
            throw new System.NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Returns itself, so XAML can use the converter inline without a resource.
            return this;
        }
    }
}
