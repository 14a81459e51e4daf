/*
 * Lists the descriptions of a site's contaminant matrices for a grid cell. The bound value is a
 * DevExpress thread-safe row proxy. Only the ID of its OriginalRow, taken as a Sito, is used. The
 * site is fetched again from the working session's DbContext with MatriciContaminante included,
 * and each link id is resolved through Campo.GetFattore under the MatriceContaminante category.
 * The flow matches the other-matrices converter apart from the collection and the category. Any
 * input that is not a proxy over a Sito converts to null.
 */
using DevExpress.Data.Async.Helpers;
using Microsoft.EntityFrameworkCore;
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.Entities;
using Rocks.ViewModels;
using Sito = Rocks.DL.Entities.Sito;
using Campo = Rocks.BL.Campo;

namespace Rocks.Views.Converters
{
    class MainView04MatriciContaminantiConverter : System.Windows.Markup.MarkupExtension, System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// One bindable text line; changes to Line are announced through the base SetProperty.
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

            // Non-proxy values, including null, reach the final return null.
            if (value is ReadonlyThreadSafeProxyForObjectFromAnotherThread)
            {
                Sito? itm = ((ReadonlyThreadSafeProxyForObjectFromAnotherThread)value).OriginalRow as Sito;
                if (!(itm is null))
                {
                    List<ItemClass> items = new List<ItemClass>();

                    // The new query loads the contaminant links even if the proxied row has none
                    // loaded; FirstOrDefault gives null when the ID no longer exists.
                    var fat = Rocks.BL.WorkingSession.Current.DbContext.Siti.Where(r => r.ID == itm.ID)
                                .Include(r => r.MatriciContaminante)
                                .FirstOrDefault()?.MatriciContaminante;

                    if (fat is not null)
                    {
                        foreach (Sito_MatriceContaminante st in fat)
                        {
                            // A link id with no matching Fattore is skipped, and a missing
                            // description shows as an empty string.
                            Fattore f = Campo.GetFattore(CampoTypes.MatriceContaminante, st.MatriceContaminanteId);
                            if (f != null)
                                items.Add(new ItemClass(f.Descrizione ?? ""));
                        }
                    }

                    // Any valid site gives a list, which is empty when nothing resolved.
                    return items;

                }

            }
            return null;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding is one-way, so a write back throws.
            throw new System.NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The same instance serves as the markup extension's value.
            return this;
        }
    }

}
