/*
 * Turns bot code into a running process. The supplied build delegate runs once on a thread-pool
 * task, and that task is cached so later calls reuse its result. BuildProcess waits for the build,
 * optionally starts one fresh build after a failure, then starts the process and reports any
 * exception as an error string.
 */
using static ElmTime.ProcessFromElm019Code;
using Pine;
using System;
using System.Threading.Tasks;
using static BotLab.Client.DotNetPlatform.Extension;

namespace BotLab.Client.PlaySession;

public record PreparedBot(
    TreeNodeWithStringPath botCodeTree,
    string botId,
    ProgramCodeModel.ProgramPropertiesFromCode botProgramProperties,
    Func<Result<string, PreparedProcess>> buildJavaScript)
{
    /// <summary>
    /// Null until the first build starts; each retry replaces it, so later calls see the retry's
    /// result.
    /// </summary>
    private Task<Result<string, PreparedProcess>>? buildJavaScriptTask;

    private Task<Result<string, PreparedProcess>> GetOrStartBuildJavaScriptTask() =>
        buildJavaScriptTask ?? StartBuildJavaScriptTask();

    private Task<Result<string, PreparedProcess>> StartBuildJavaScriptTask()
    {
        return buildJavaScriptTask = Task.Run(buildJavaScript);
    }

    public async Task<Result<string, IDisposableProcessWithStringInterface>> BuildProcess(
        bool retryBuildJavaScriptIfFailed)
    {
        // If the first build fails with "x" and retry is on, a second build runs; its failure "y"
        // becomes "Failed building JavaScript on retry: y".
        var buildJavaScriptResult =
            await (await GetOrStartBuildJavaScriptTask())
            .UnpackAsync(
                async err => retryBuildJavaScriptIfFailed
                ?
                (await StartBuildJavaScriptTask()).MapError(err => "Failed building JavaScript on retry: " + err)
                :
                Result<string, PreparedProcess>.err("Failed building JavaScript without retry: " + err),
                async ok => Result<string, PreparedProcess>.ok(ok));

        // Build errors pass through unchanged; only exceptions from startProcess become "Runtime
        // exception" errors.
        return buildJavaScriptResult.AndThen(
            preparedProcess =>
            {
                try
                {
                    return Result<string, IDisposableProcessWithStringInterface>.ok(preparedProcess.startProcess());
                }
                catch (Exception e)
                {
                    return Result<string, IDisposableProcessWithStringInterface>.err("Runtime exception: " + e.ToString());
                }
            });
    }
}
