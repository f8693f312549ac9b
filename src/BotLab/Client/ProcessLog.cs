/*
 * Keeps one shared instance, built in the static constructor, that writes timestamped UTF-8 lines
 * to a new log file for this process. If building it throws, the error is displayed and the
 * instance stays null, so both static entry points do nothing and AppendLogEntryAsync returns
 * false. AppendLogEntryAsync writes on the thread pool and reports any exception only through the
 * callback. CloseLogFile writes the final entries, then flushes and closes the stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace BotLab.Client;

public class ProcessLog
{
    static readonly ProcessLog instance;

    readonly object _lock = new object();

    readonly FileStream fileStream;

    readonly Stopwatch flushStopwatch;

    static ProcessLog()
    {
        try
        {
            instance = new ProcessLog();
        }
        catch (Exception e)
        {
            App.DisplayUnhandledException(e, "Creating ProcessLog");
        }
    }

    public static void CloseLogFile(
        IReadOnlyList<string> lastEntries)
    {
        // Null when construction failed, so closing is then a no-op.
        instance?.Close(lastEntries);
    }

    public static async System.Threading.Tasks.Task<bool> AppendLogEntryAsync(
        string message,
        bool flush,
        Action<Exception>? onException = null)
    {
        try
        {
            if (instance == null)
                return false;

            // An exception thrown inside the task is rethrown by await and lands in the catch
            // below.
            await System.Threading.Tasks.Task.Run(() => instance.AppendLogEntry(message, flush));
            return true;
        }
        catch (Exception e)
        {
            onException?.Invoke(e);
            return false;
        }
    }

    public ProcessLog()
    {
        flushStopwatch = Stopwatch.StartNew();

        // Hyphens replace colons, which Windows forbids in file names; process 4321 gives
        // "...T14-05-09-proc-4321.log".
        var fileName =
            string.Join('-',
                DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss"),
                "proc",
                System.Environment.ProcessId) +
            ".log";

        var logFileFullPath =
            Path.Combine(
                ClientProgram.LocalAppDataBotLabDirectoryPath,
                "local-instance",
                fileName);

        Directory.CreateDirectory(Path.GetDirectoryName(logFileFullPath));

        // CreateNew throws if the file already exists; FileShare.Read lets other processes read
        // the log while it is open.
        fileStream = new FileStream(logFileFullPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
    }

    public void AppendLogEntry(
        string message,
        bool flush)
    {
        // Time of day only, such as "14-05-09.123"; the date is in the file name.
        var timeString = DateTimeOffset.UtcNow.ToString("HH-mm-ss.fff");

        var logLine = timeString + ": " + message + "\n";

        var logEntryBytes = System.Text.Encoding.UTF8.GetBytes(logLine);

        // Serializes writes so concurrent entries do not interleave their bytes.
        lock (_lock)
        {
            fileStream.Write(logEntryBytes);
        }

        if (flush)
        {
            lock (_lock)
            {
                fileStream.Flush();
            }
            flushStopwatch.Restart();
        }
        else
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                // Skipped once Close has closed the stream.
                lock (_lock)
                {
                    if (fileStream.CanWrite)
                        fileStream.Flush();
                }
                flushStopwatch.Stop();
            });
        }
    }

    public void Close(
        IReadOnlyList<string> lastEntries)
    {
        // A null list is skipped; entries use deferred flushes, and the explicit flush below
        // writes them out before closing.
        if (lastEntries != null)
            foreach (var entry in lastEntries)
                AppendLogEntry(entry, flush: false);

        lock (_lock)
        {
            fileStream.Flush();
            fileStream.Close();
        }
    }
}
