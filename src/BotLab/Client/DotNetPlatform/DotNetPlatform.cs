/*
 * Provides a timeout wrapper for tasks and a snapshot of a process's memory, handle and CPU
 * counters.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System;
using System.Threading;

namespace BotLab.Client.DotNetPlatform;

internal static class CommonExtension
{
    /// <summary>
    /// Races the task against a delay; on timeout it throws TimeoutException while the original
    /// task keeps running uncancelled.
    /// </summary>
    public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout)
    {
        using var timeoutCancellationTokenSource = new CancellationTokenSource();

        var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));

        if (completedTask == task)
        {
            // Cancels the pending delay so its timer does not outlive the call.
            timeoutCancellationTokenSource.Cancel();
            return await task;  // Very important in order to propagate exceptions
        }
        else
        {
            throw new TimeoutException("The operation has timed out.");
        }
    }
}

public class DotNetPlatform
{
    /// <summary>
    /// Reads the counters from the given Process at call time.
    /// </summary>
    public static BotLab.Client.ClientEnvironment.OSProcessExpensesSnapshot OSProcessExpensesSnapshot(
        Process process)
    {
        return new BotLab.Client.ClientEnvironment.OSProcessExpensesSnapshot(
            PrivateMemorySize64: process.PrivateMemorySize64,
            WorkingSet64: process.WorkingSet64,
            PeakWorkingSet64: process.PeakWorkingSet64,
            VirtualMemorySize64: process.VirtualMemorySize64,
            TotalProcessorTimeMilli: (long)process.TotalProcessorTime.TotalMilliseconds,
            HandleCount: process.HandleCount);
    }
}
