/*
 * Tests of Logger.Current. It writes semicolon-separated lines to LogFile inside LogFolder, with a
 * header line and one line per exception, numbered by depth. Calls made from many threads at once
 * must lose no entry. A fresh GUID marker picks out this run's lines, because the file can already
 * hold earlier ones.
 */
using Rocks.Common.Utils;
using Xunit;

namespace Rocks.Tests;

public class LoggerTests
{
    [Fact]
    public void Log_WritesEachKindIntoTheLogFolder()
    {
        var logger = Logger.Current;
        var marker = Guid.NewGuid().ToString();

        logger.Log("messaggio " + marker, Logger.LogTypes.Info);
        // The inner exception gets its own line at level 2, after the outer one at level 1.
        logger.Log("errore " + marker, new InvalidOperationException("esterna " + marker, new ArgumentException("interna")), Logger.LogTypes.Error);
        // With a null message and an AggregateException, each inner exception is still written at
        // level 1 with its own text.
        logger.Log(null, new AggregateException(new Exception("a " + marker), new Exception("b " + marker)), Logger.LogTypes.Critical);

        Assert.StartsWith(Path.GetFullPath(logger.LogFolder), Path.GetFullPath(logger.LogFile));
        var lines = File.ReadAllLines(logger.LogFile).Where(l => l.Contains(marker) || l.Contains("interna")).ToArray();
        Assert.Contains(lines, l => l.Contains(";Info;;;messaggio " + marker));
        Assert.Contains(lines, l => l.Contains(";Error;1;System.InvalidOperationException;esterna " + marker));
        Assert.Contains(lines, l => l.Contains(";Error;2;System.ArgumentException;interna"));
        Assert.Contains(lines, l => l.Contains(";Critical;1;System.Exception;a " + marker));
        Assert.Contains(lines, l => l.Contains(";Critical;1;System.Exception;b " + marker));
        Assert.Equal("Data/ora;IdCorr1;IdCorr2;Tipo log;Livello;Tipo eccezione;Messaggio", File.ReadLines(logger.LogFile).First());
    }

    [Fact]
    public void Log_FromSeveralThreadsAtOnce_KeepsEveryEntry()
    {
        var logger = Logger.Current;
        var marker = Guid.NewGuid().ToString();

        // 200 entries from up to 8 threads at once. Each message ends in ';', and that character
        // must still close the written line.
        Parallel.For(0, 200, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => logger.Log($"parallelo {marker} {i};", Logger.LogTypes.Info));

        var lines = File.ReadAllLines(logger.LogFile).Where(l => l.Contains(marker)).ToArray();
        // Each index must appear exactly once, so neither a lost line nor a doubled one passes.
        Assert.All(Enumerable.Range(0, 200), i => Assert.Single(lines, l => l.EndsWith($";Info;;;parallelo {marker} {i};")));
    }
}
