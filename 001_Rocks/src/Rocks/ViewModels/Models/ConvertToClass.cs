/*
 * Bridges a list's multiple selection and the view model's typed collection: Convert copies any
 * enumerable into a new List of object, and ConvertBack keeps only items of ItemType and wraps
 * them in a new ObservableCollection of T.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Data;
using Rocks.Utils.Interfaces;

namespace Rocks.ViewModels.Models;

/// <summary>
/// Converte la selezione multipla di una lista (elementi object) nella collezione tipizzata del view model e viceversa
/// </summary>
public class ConvertToClass<T> : IValueConverter where T : IIdClass
{
    public ConvertToClass() : this(typeof(T))
    {
    }

    /// <summary>
    /// ItemType must be T or a type derived from it, because items that pass the ItemType filter
    /// are then cast to T.
    /// </summary>
    public ConvertToClass(Type itemType)
    {
        this.ItemType = itemType;
    }

    public Type ItemType { get; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-enumerable value gives an empty list rather than null.
        return (value as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Example: with ItemType Contaminante, the selection {Contaminante, string, null} keeps
        // only the Contaminante, because IsInstanceOfType is false for the string and for null.
        var items = (value as IEnumerable)?.Cast<object>().Where(r => ItemType.IsInstanceOfType(r)).Cast<T>() ?? Enumerable.Empty<T>();
        return new ObservableCollection<T>(items);
    }
}
