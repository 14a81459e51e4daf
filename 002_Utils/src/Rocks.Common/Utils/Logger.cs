using System;
using System.Collections.Generic;
using System.IO;

namespace Rocks.Common.Utils;

public class Logger
{
    /// <summary>
    /// Created lazily on the first read of Current; the constructor is private, so Current is the
    /// only way to get an instance.
    /// </summary>
    private static Logger? _Current;
    /// <summary>
    /// Shared by CheckLogFile and Log, so switching to a new file name and appending lines happen
    /// under the same lock.
    /// </summary>
    private static readonly object _LogLock = new();

    public static Logger Current
    {
        get
        {
            if (_Current == null)
            {
                _Current = new Logger();
            }
            return _Current;
        }
    }

    public string LogFolder { get; private set; }
    public string LogFile { get; private set; }

    /// <summary>
    /// LogFile stays unset here; Log calls CheckLogFile before every write to fill it in.
    /// </summary>
    private Logger()
    {
        LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Rocks", "Logs");
        LogFileCheckedDate = null;

        if (!Directory.Exists(LogFolder))
        {
            Directory.CreateDirectory(LogFolder);
        }
    }

    /// <summary>
    /// Null until the first check, then compared by date only, so the file name is refreshed once
    /// per local calendar day.
    /// </summary>
    private DateTime? LogFileCheckedDate { get; set; }

    private void CheckLogFile()
    {
        DateTime currentDate = DateTime.Now;
        lock (_LogLock)
        if (!LogFileCheckedDate.HasValue || LogFileCheckedDate.Value.Date != currentDate.Date)
        {
            // The yyyyMMdd stamp gives one file per day, and the first call after midnight
            // switches LogFile to the new day's name.
            LogFile = Path.Combine(LogFolder, "Log_" + currentDate.ToString("yyyyMMdd") + ".txt");

            // The semicolon-separated header row is written only when the day's file is new, so
            // later appends never repeat it.
            if (!File.Exists(LogFile))
            {
                using (StreamWriter writer = new StreamWriter(LogFile))
                {
                    writer.WriteLine("Data/ora;IdCorr1;IdCorr2;Tipo log;Livello;Tipo eccezione;Messaggio");
                }
            }

            LogFileCheckedDate = currentDate;
        }
    }

    public void Log(string? message, LogTypes logType)
    {
        Log(message, null, logType);
    }

    public void Log(string? message, Exception? exception, LogTypes logType)
    {
        CheckLogFile();
        // One id per call ties the message row to every exception row written by the same call.
        Guid idCorrelazione = Guid.NewGuid();

        string dataOra = DateTime.Now.ToString("yyyy/MM/dd HH:mm.ss");

        List<Exception> exceptions = new();

        if (exception != null)
        {
            // Each inner exception of an AggregateException is logged as its own chain, and the
            // aggregate's own message is not written.
            if (exception is AggregateException aggregateException)
            {
                foreach (Exception innerException in aggregateException.InnerExceptions)
                {
                    exceptions.Add(innerException);
                }
            }
            else
            {
                exceptions.Add(exception);
            }
        }

        lock (_LogLock)
        using (StreamWriter writer = new StreamWriter(LogFile, true))
        {
            // A blank message writes no row, so a call with neither a message nor an exception
            // writes nothing.
            if (!string.IsNullOrWhiteSpace(message))
            {
                writer.WriteLine($"{dataOra};{idCorrelazione};;{logType};;;{message}");
            }

            foreach (var eccezione in exceptions)
            {
                Guid idCorrelazioneEccezione = Guid.NewGuid();
                // The level counts depth in the InnerException chain: an exception wrapping one
                // inner exception gives rows at levels 1 and 2 under the same per-exception id.
                int livello = 1;
                Exception? currentException = eccezione;
                while (currentException != null)
                {
                    writer.WriteLine($"{dataOra};{idCorrelazione};{idCorrelazioneEccezione};{logType};{livello};{currentException.GetType()};{currentException.Message}");

                    currentException = currentException.InnerException;
                    livello++;
                }
            }
        }
    }

    public enum LogTypes
    {
        Verbose,
        Info,
        Warning,
        Error,
        Critical
    }
}
