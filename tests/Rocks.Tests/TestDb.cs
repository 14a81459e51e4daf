using System.Security.Principal;
using Microsoft.EntityFrameworkCore;
using Rocks.BL;
using Rocks.DL;
using Xunit;

// WorkingSession.Current is one per process, as in the program: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rocks.Tests;

/// <summary>
/// A database file of its own, brought to the current schema and reference data, and the working session on it,
/// as the App builds them.
/// </summary>
public sealed class TestDb : IDisposable
{
    public string FilePath { get; }
    public RocksDbContext DbContext { get; private set; }
    public WorkingSession Session { get; private set; }

    private TestDb(string filePath)
    {
        FilePath = filePath;
    }

    /// <summary>
    /// A fresh file name for each instance keeps tests from sharing a database.
    /// </summary>
    public static Task<TestDb> CreateAsync(string userName = "tester") =>
        OpenAsync(Path.Combine(Path.GetTempPath(), "rocks-test-" + Guid.NewGuid().ToString("N") + ".db"), userName);

    /// <summary>The program started on the given database file.</summary>
    public static async Task<TestDb> OpenAsync(string filePath, string userName = "tester")
    {
        var db = new TestDb(filePath);
        await db.OpenSessionAsync(userName);
        return db;
    }

    /// <summary>A new context and working session on the same file: the program started again.</summary>
    public async Task OpenSessionAsync(string userName = "tester")
    {
        // The previous context is disposed before a new one opens the same file.
        DbContext?.Dispose();
        DbContext = NewContext();
        // The schema and reference data must be up to date before the session is built on this
        // context.
        await new DbVersioning(DbContext).UpgradeAll();
        Session = new WorkingSession(DbContext, new GenericIdentity(userName), new CloudIntegration());
    }

    public RocksDbContext NewContext() =>
        new(new DbContextOptionsBuilder<RocksDbContext>().UseSqlite("Data Source=" + FilePath + ";Pooling=False").Options);

    public void Dispose()
    {
        DbContext?.Dispose();
        // The file is deleted only after the context is disposed.
        File.Delete(FilePath);
    }
}
