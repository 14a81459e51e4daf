/*
 * Collects per-row import outcomes: each item pairs a row number with a BL.Sito and its
 * WarningErrorData, and Items is created in the constructor and read-only outside.
 */
using Rocks.BL;
using Rocks.DL.Entities;
using Rocks.Entities;
using Rocks.Helpers;

namespace Rocks.DTS
{
    public class ImportResultData
    {
        public ImportResultData()
        {
            Items = new List<ImportResultDataItem>();
        }

        public List<ImportResultDataItem> Items { get; private set; }

        public class ImportResultDataItem
        {
            public ImportResultDataItem()
            {
            }

            public int NumRow { get; set; }
            public BL.Sito Sito { get; set; }
            public WarningErrorData Validazione { get; set; }
        }
    }
}
