using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ViewModels
{
    public static class ViewModelExtensions
    {
        /// <summary>
        /// Returns the first element of a sequence that matches the predicate or a Null value.
        /// </summary>
        public static KeyValuePair<int, string>? Lookup(this List<KeyValuePair<int, string>> item, Func<KeyValuePair<int, string>, bool> predicate)
        {
            // FirstOrDefault would return a default pair that looks like a real match, so Any
            // decides; an empty list returns null.
            if (!item.Any(predicate))
            {
                return null;
            }
            else
            {
                return item.First(predicate);
            }
        }
    }
}
