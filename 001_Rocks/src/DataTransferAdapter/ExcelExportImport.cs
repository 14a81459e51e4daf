namespace Rocks.DTS;


using Microsoft.Extensions.Configuration;
using Rocks.DTS.Models;
using Rocks.Exceptions;


internal partial class ExcelExportImport : Rocks.DTS.Models.IExportImport
{

  public ExcelExportImport()
  {
  }

}
