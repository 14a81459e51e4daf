/*
 * Tests the files the program writes. A .rck data file must import back to the exported sites and
 * be refused once one byte changes. The database must zip while the session holds it open. Zipping
 * the log folder must replace a file already at the zip path. Each test deletes what it made in a
 * finally block.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Rocks.BL;
using Rocks.Common.Utils;
using Rocks.DTS;
using Xunit;

namespace Rocks.Tests;

public class DataFileTests
{
    [Fact]
    public async Task DataFile_ImportGivesTheExportedSites_DamagedFileIsRefused()
    {
        using var db = await TestDb.CreateAsync();
        var siti = new[] { await ExcelTests.NewSito(0), await ExcelTests.NewSito(1) };
        var file = Path.ChangeExtension(db.FilePath, ".rck");
        try
        {
            await new DataExportImport().Export(file, siti);
            var result = await new DataExportImport().Import(file);
            // Imported sites must match the exported ones field by field, as ExcelTests.Values
            // reads them, and in the same order.
            Assert.Equal(siti.Select(ExcelTests.Values), result.Items.Select(i => ExcelTests.Values(i.Sito)));

            var bytes = File.ReadAllBytes(file);
            // Flipping the lowest bit of the middle byte, byte 500 of a 1000-byte file, must make
            // Import fail with a CryptographicException or a type derived from it, which
            // ThrowsAnyAsync accepts.
            bytes[bytes.Length / 2] ^= 0x01;
            File.WriteAllBytes(file, bytes);
            await Assert.ThrowsAnyAsync<CryptographicException>(() => new DataExportImport().Import(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task ExportDb_WhileTheSessionIsOpen_ZipHoldsTheSavedSites()
    {
        using var db = await TestDb.CreateAsync();
        var siti = new[] { await ExcelTests.NewSito(0), await ExcelTests.NewSito(1) };
        // Inserting through SitoBL puts the sites in the open session's database, the very file
        // compressed below.
        foreach (var sito in siti)
            Assert.True((await SitoBL.Current.Insert(sito)).IsOk);
        var zipPath = Path.ChangeExtension(db.FilePath, ".zip");
        var extracted = Path.ChangeExtension(db.FilePath, ".extracted");
        var copyPath = Path.Combine(extracted, Path.GetFileName(db.FilePath));
        try
        {
            Rocks.Helpers.Compression.CompressFile(WorkingSession.Current.GetDbFullPath(), zipPath);

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // The zip must hold one entry, named as the database file with no folder part.
                var entry = Assert.Single(zip.Entries);
                Assert.Equal(Path.GetFileName(db.FilePath), entry.FullName);
                Directory.CreateDirectory(extracted);
                entry.ExtractToFile(copyPath);
            }
            // The copy is opened and its sites are sorted by CodiceRegionale, so the check holds
            // only if the two sites' codes sort in the order they were created.
            using var copy = await TestDb.OpenAsync(copyPath);
            var saved = (await SitoBL.Current.GetSites(3)).OrderBy(s => s.CodiceRegionale);
            Assert.Equal(siti.Select(s => s.CodiceRegionale), saved.Select(s => s.CodiceRegionale));
        }
        finally
        {
            File.Delete(zipPath);
            if (Directory.Exists(extracted)) Directory.Delete(extracted, true);
        }
    }

    [Fact]
    public void ExportLog_ZipHoldsTheLogFiles_AndReplacesAnExistingZip()
    {
        var marker = Guid.NewGuid().ToString();
        var logFile = Path.Combine(Logger.Current.LogFolder, $"Log_{marker}.txt");
        File.WriteAllText(logFile, "riga di log " + marker);
        var zipPath = Path.Combine(Path.GetTempPath(), $"rocks-log-{marker}.zip");
        // A non-zip file at the zip path: OpenRead below succeeds only if CompressDirectory
        // replaced it.
        File.WriteAllText(zipPath, "file già presente");
        // The folder is listed before compressing; every zip entry must be one of these names, so
        // entries carry no folder part and nothing else is added.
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
