/*
 * Stand-in for the outside runtime that compiles a bot's Elm code and runs it as a process.
 * No Elm compiler or Elm package can be had here, so this stand-in checks that the entry module is
 * present and starts a stand-in bot process (StandInBotProcess) instead of compiled Elm code.
 */

using System;
using System.Collections.Generic;
using System.Linq;
using Pine;

namespace ElmTime;

/// <summary>
/// Names the entry module of an Elm app by its file path, e.g. ["src", "Main.elm"].
/// </summary>
public record ElmAppInterfaceConfig(IReadOnlyList<string> compilationRootFilePath);

/// <summary>
/// Builds processes from a set of Elm code files.
/// </summary>
public static class ProcessFromElm019Code
{
    /// <summary>
    /// A built program; every call of startProcess starts a new, independent process.
    /// </summary>
    public record PreparedProcess(Func<IDisposableProcessWithStringInterface> startProcess);

    /// <summary>
    /// Throws when the entry module named by the config is not among the files. The stand-in runs
    /// no JavaScript, so the engine factory is not called.
    /// </summary>
    public static PreparedProcess ProcessFromElmCodeFiles(
        IReadOnlyDictionary<IReadOnlyList<string>, ReadOnlyMemory<byte>> elmCodeFiles,
        ElmAppInterfaceConfig elmAppInterfaceConfig,
        Func<JavaScript.IJavaScriptEngine> overrideJavaScriptEngineFactory) =>
        elmCodeFiles.Keys.Any(path => path.SequenceEqual(elmAppInterfaceConfig.compilationRootFilePath))
        ?
        new PreparedProcess(startProcess: () => new StandInBotProcess())
        :
        throw new Exception(
            "Did not find the entry module '" + string.Join("/", elmAppInterfaceConfig.compilationRootFilePath) +
            "' among the " + elmCodeFiles.Count + " files: " +
            string.Join(", ", elmCodeFiles.Keys.Select(path => string.Join("/", path))));
}
