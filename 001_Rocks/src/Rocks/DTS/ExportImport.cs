using Azure.Identity;
using Rocks.DTS.Models;
using Rocks.Entities.Cloud;
using Rocks.Misc;
using Rocks.Misc.Cloud;
using Rocks.Report;
using Rocks.ViewModels;
using System.Net.Http;
using System.Text.Json;
using static Rocks.Misc.Cloud.AzureFilesManager;
using static Rocks.Misc.Utils;

namespace Rocks.DTS
{
    public delegate void ExportImportHandler(object sender, ExportImportEventArgs e);
}
