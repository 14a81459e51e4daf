/*
 * Gives the partial export-import class a parameterless constructor that performs no
 * initialization.
 */
namespace Rocks.DTS;


using Microsoft.Extensions.Configuration;
using Rocks.DTS.Models;


internal partial class ExcelExportImport : Rocks.DTS.Models.IExportImport
{

  public ExcelExportImport()
  {
  }

}
