/*
 * Delegate for export/import notifications, carrying the sender and an ExportImportEventArgs.
 */
namespace Rocks.DTS
{
    public delegate void ExportImportHandler(object sender, ExportImportEventArgs e);
}
