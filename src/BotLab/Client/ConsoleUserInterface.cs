/*
 * Where console text of the client goes: an interface for writing lines, optionally colored, and
 * an implementation that discards them.
 */
using System;

namespace BotLab.Client;

/// <summary>
/// Receives lines of text for the user.
/// </summary>
public interface IConsoleUserInterface
{
    /// <summary>
    /// Writes one line.
    /// </summary>
    void WriteLine(string text);

    /// <summary>
    /// Writes one line in the given color.
    /// </summary>
    void WriteLine(string text, ConsoleColor color);
}

/// <summary>
/// Discards every line.
/// </summary>
public class DiscardingConsoleUserInterface : IConsoleUserInterface
{
    /// <inheritdoc/>
    public void WriteLine(string text) { }

    /// <inheritdoc/>
    public void WriteLine(string text, ConsoleColor color) { }
}
