/*
 * Contract for importing sites from a file, exporting sites to a file, and reporting progress
 * through an event.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Rocks.DTS.Models
{
    public interface IExportImport
    {
        public event ExportImportHandler RefreshProgress;
        public Task<ImportResultData> Import(string fileName);
        public Task Export(string fileName, IEnumerable<BL.Sito> sites);
    }
}
