/*
 * Helpers for the file system and the machine's clock: retrying a file operation while another
 * process holds the file locked, and a monotonic time shared by all processes on the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace BotLab.Client.Common;

/// <summary>
/// File system operations that tolerate short locks by other processes.
/// </summary>
public static class FileSystemApi
{
    /// <summary>
    /// Runs the action; when it fails because the file is locked (a sharing or lock violation), it
    /// runs it again after retryInterval, at most maxRetryCount more times. Other exceptions, and
    /// the last one, propagate through the returned task.
    /// </summary>
    public static async Task RetryActionInCaseOfExceptionDueToFileLocked(
        Action action,
        int maxRetryCount,
        TimeSpan retryInterval)
    {
        for (var retryCount = 0; ; ++retryCount)
        {
            try
            {
                action();
                return;
            }
            catch (IOException exception) when (retryCount < maxRetryCount && IsDueToFileLocked(exception))
            {
                await Task.Delay(retryInterval);
            }
        }
    }

    /// <summary>
    /// A file locked by another process shows as a plain IOException; its subtypes (file not found
    /// and the like) have other causes. The error codes differ between operating systems.
    /// </summary>
    static bool IsDueToFileLocked(IOException exception) =>
        exception.GetType() == typeof(IOException);
}

/// <summary>
/// Time on the machine's monotonic clock.
/// </summary>
public static class MachineClock
{
    /// <summary>
    /// Time since the machine's monotonic clock started (usually the system start). Readings from
    /// different processes on the same machine can be compared.
    /// </summary>
    public static TimeSpan GetMachineRelativeTime() =>
        TimeSpan.FromSeconds((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
}
