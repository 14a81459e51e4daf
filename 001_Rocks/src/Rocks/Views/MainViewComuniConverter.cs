/*
 * Turns a row proxy wrapping a Sito into a list of labelled municipalities for a XAML binding.
 * Convert unwraps the proxy, reloads the site with its Comuni from the current session's
 * DbContext, resolves each link to a BL Comune and wraps its formatted label in a ComuneClass.
 * ProvideValue returns the instance itself, so the converter can be written directly as a markup
 * extension. Binding back is not supported.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Markup;
using DevExpress.Data.Async.Helpers;
using Microsoft.EntityFrameworkCore;
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.ViewModels;
using Sito = Rocks.DL.Entities.Sito;
using Comune = Rocks.BL.Comune;

#endregion

namespace Rocks.Views;

internal class MainViewComuniConverter : MarkupExtension, IValueConverter
{
    #region Classi

    /// <summary>
    /// Holds one label, raising change notification through SetProperty when it is replaced.
    /// </summary>
    public class ComuneClass(string comune) : BaseRocksViewModel
    {
        private string _Comune = comune;

        public string Comune
        { 
            get => _Comune;
            set => SetProperty(ref _Comune, value);
        }
    }

    #endregion

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is ReadonlyThreadSafeProxyForObjectFromAnotherThread row)
        {
            if (row.OriginalRow is Sito sito)
            {
                List<ComuneClass> serieComuni = [];

                // Reloads the site by ID so Include fills Comuni; a missing site gives null and an
                // empty list.
                var comuni = WorkingSession.Current.DbContext.Siti.Where(r => r.ID == sito.ID).Include(r => r.Comuni).FirstOrDefault()?.Comuni;
                if (comuni != null)
                {
                    foreach (var sitoComune in comuni)
                    {
                        var comune = Comune.GetComune(sitoComune.ComuneId);

                        // Links whose ComuneId resolves to no municipality are skipped.
                        if (comune != null)
                        {
                            serieComuni.Add(new ($"{comune.Descrizione} ({comune.Provincia.codProvincia}) - cod. Istat: {comune.codIstat}"));
                        }
                    }
                }

                return serieComuni;
            }
        }

        // Any other value, including a proxy around a non-Sito row, yields null.
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }
}
