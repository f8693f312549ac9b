/*
 * A high-resolution monotonic clock that starts with the program.
 */
using System.Diagnostics;

namespace BotLab.Client.DotNetPlatform;

/// <summary>
/// Milliseconds on a stopwatch that starts when this class is first used, early in the program.
/// </summary>
public static class HighResTime
{
    static readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>
    /// Milliseconds since the clock started; never decreases.
    /// </summary>
    public static long MillisecondsSinceStart() => clock.ElapsedMilliseconds;
}
