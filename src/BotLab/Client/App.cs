/*
 * The application's last resort for errors that no caller can handle: they are written to
 * standard error with the context in which they happened.
 */
using System;

namespace BotLab.Client;

public partial class App
{
    /// <summary>
    /// Writes the context and the exception text to standard error.
    /// </summary>
    public static void DisplayUnhandledException(Exception exception, string context) =>
        Console.Error.WriteLine("Unhandled exception in " + context + ":\n" + exception);
}
