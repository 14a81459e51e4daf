using System.IO.Compression;
using Rocks.Common.Utils;
using Xunit;

namespace Rocks.Tests;

public class DataFileTests
{
    [Fact]
    public void ExportLog_ZipHoldsTheLogFiles_AndReplacesAnExistingZip()
    {
        var marker = Guid.NewGuid().ToString();
        var logFile = Path.Combine(Logger.Current.LogFolder, $"Log_{marker}.txt");
        File.WriteAllText(logFile, "riga di log " + marker);
        var zipPath = Path.Combine(Path.GetTempPath(), $"rocks-log-{marker}.zip");
        File.WriteAllText(zipPath, "file già presente");
        var logFiles = Directory.GetFiles(Logger.Current.LogFolder).Select(Path.GetFileName).ToHashSet();
        try
        {
            Rocks.Helpers.Compression.CompressDirectory(Logger.Current.LogFolder, zipPath);

            using var zip = ZipFile.OpenRead(zipPath);
            Assert.Subset(zip.Entries.Select(e => e.FullName).ToHashSet(), logFiles);
            using var reader = new StreamReader(zip.GetEntry(Path.GetFileName(logFile))!.Open());
            Assert.Equal("riga di log " + marker, reader.ReadToEnd());
        }
        finally
        {
            File.Delete(zipPath);
            File.Delete(logFile);
        }
    }
}
