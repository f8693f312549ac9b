/*
 * Stand-in for the outside runtime's JavaScript engine construction. The ElmTime stand-in runs no
 * JavaScript, so the engine is an empty marker.
 */

namespace ElmTime.JavaScript;

/// <summary>
/// A JavaScript engine that a process may run its compiled code on.
/// </summary>
public interface IJavaScriptEngine
{
}

/// <summary>
/// Constructs the JavaScript engine for bot processes.
/// </summary>
public static class JavaScriptEngineFromJavaScriptEngineSwitcher
{
    /// <summary>
    /// Returns a new engine that runs nothing.
    /// </summary>
    public static IJavaScriptEngine ConstructJavaScriptEngine() => new StandInJavaScriptEngine();

    record StandInJavaScriptEngine : IJavaScriptEngine;
}
