/*
 * The memory, processor time and handle counters of an operating-system process at one moment.
 */
namespace BotLab.Client.ClientEnvironment;

/// <summary>
/// Counters of a process as the platform reports them; memory sizes in bytes, processor time in
/// milliseconds.
/// </summary>
public record OSProcessExpensesSnapshot(
    long PrivateMemorySize64,
    long WorkingSet64,
    long PeakWorkingSet64,
    long VirtualMemorySize64,
    long TotalProcessorTimeMilli,
    int HandleCount);
