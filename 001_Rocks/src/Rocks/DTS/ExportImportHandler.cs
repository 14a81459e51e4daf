using Azure.Identity;
using Rocks.DTS.Models;
using Rocks.Report;
using System.Net.Http;
using System.Text.Json;

namespace Rocks.DTS
{
    public delegate void ExportImportHandler(object sender, ExportImportEventArgs e);
}
