using DevExpress.Mvvm.Xpf;
using Rocks.ViewModels;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Rocks.Views
{
    /// <summary>
    /// Testo di una cella della griglia dei siti scritto da MainViewModel.GridColumnDisplayText (valore, view model; parametro: nome del campo).
    /// </summary>
    public class ColumnDisplayTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var args = new ColumnDisplayTextArgs(parameter as string, values[0]);
            (values[1] as MainViewModel)?.GridColumnDisplayText(args);
            return args.DisplayText;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
