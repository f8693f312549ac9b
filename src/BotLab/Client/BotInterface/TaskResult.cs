/*
 * The results of the tasks a bot started, sent back to it in a task-completed event.
 */
using Pine;
using Pine.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BotLab.Client.BotInterface;

/// <summary>
/// The result of one task, one case per kind of task.
/// </summary>
[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record TaskResult
{
    public record CreateVolatileProcessResponse(
        Result<CreateVolatileProcessErrorStructure, CreateVolatileProcessComplete> Result) : TaskResult;

    public record CompleteWithoutResult() : TaskResult;

    public record RequestToVolatileProcessResponse(
        Result<RequestToVolatileProcessError, RequestToVolatileProcessComplete> Result) : TaskResult;

    public record OpenWindowResponse(Result<string, OpenWindowSuccess> Result) : TaskResult;

    public record InvokeMethodOnWindowResponse(
        string WindowId,
        Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk> Result) : TaskResult;

    /// <summary>
    /// One integer from 0 to 255 per requested byte.
    /// </summary>
    public record RandomBytesResponse(IReadOnlyList<int> Bytes) : TaskResult;

    public record CreateVolatileProcessComplete(string processId);

    public record CreateVolatileProcessErrorStructure(string exceptionText);

    /// <summary>
    /// The script's exception and return value as text; acquireInputFocusDurationMilliseconds is -1
    /// when no input focus was acquired.
    /// </summary>
    public record RequestToVolatileProcessComplete(
        Maybe<string> exception,
        Maybe<string> returnValue,
        long durationMs,
        long acquireInputFocusDurationMilliseconds);

    /// <summary>
    /// Why input focus was not acquired, with the scheduler's response text and the time spent.
    /// </summary>
    public record FailedToAcquireInputFocusStructure(
        string error,
        string errorText,
        string remoteResponseString,
        long durationMilliseconds,
        string? lastSearchInstancesReport);

    [JsonConverter(typeof(JsonConverterForChoiceType))]
    public abstract record RequestToVolatileProcessError
    {
        public record ProcessNotFound() : RequestToVolatileProcessError;

        public record FailedToAcquireInputFocus(FailedToAcquireInputFocusStructure Value) : RequestToVolatileProcessError;
    }
}
