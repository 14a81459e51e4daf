/*
 * Contract for a view that requests filtered rows through an event and receives them as a list.
 */
using System;
using System.Collections.Generic;

namespace Rocks.Views
{
    interface IDataFiltering
    {
        event EventHandler RequiresFilteredRows;
        void FeedFilteredRows(System.Collections.IList rows);
    }
}
