/*
 * Stand-in for the outside runtime's state shim: the host side that sends state-shim requests to a
 * process through its string interface and reads the responses.
 */

using System.Diagnostics;
using System.Text.Json;
using ElmTime.StateShim.InterfaceToHost;
using Pine;

namespace ElmTime.StateShim;

/// <summary>
/// The response with the serialized texts exchanged and their timings.
/// </summary>
public record ProcessStateShimRequestReport(
    StateShimResponseStruct Response,
    string SerializedRequest,
    string SerializedResponse,
    int SerializeTimeInMilliseconds,
    int ProcessEventAndSerializeTimeInMilliseconds);

/// <summary>
/// Sends state-shim requests to a process as JSON.
/// </summary>
public static class StateShim
{
    /// <summary>
    /// Serializes the request, passes it to the process and deserializes the response. The second
    /// timing covers the process's work and the response's deserialization.
    /// </summary>
    public static Result<string, ProcessStateShimRequestReport> ProcessStateShimRequest(
        IProcess<string, string> process,
        StateShimRequestStruct request)
    {
        var serializeStopwatch = Stopwatch.StartNew();

        var serializedRequest = JsonSerializer.Serialize(request);

        serializeStopwatch.Stop();

        var processStopwatch = Stopwatch.StartNew();

        var serializedResponse = process.ProcessRequest(serializedRequest);

        var response = JsonSerializer.Deserialize<StateShimResponseStruct>(serializedResponse);

        processStopwatch.Stop();

        return
            response is null
            ?
            Result<string, ProcessStateShimRequestReport>.err("Process returned a null response: " + serializedResponse)
            :
            Result<string, ProcessStateShimRequestReport>.ok(
                new ProcessStateShimRequestReport(
                    Response: response,
                    SerializedRequest: serializedRequest,
                    SerializedResponse: serializedResponse,
                    SerializeTimeInMilliseconds: (int)serializeStopwatch.ElapsedMilliseconds,
                    ProcessEventAndSerializeTimeInMilliseconds: (int)processStopwatch.ElapsedMilliseconds));
    }

    /// <summary>
    /// The length of the JSON text of the state on the branch; an error when the branch is missing.
    /// </summary>
    public static Result<string, long> EstimateSerializedStateLengthOnBranch(
        IProcess<string, string> process,
        string branchName) =>
        ProcessStateShimRequest(process, new StateShimRequestStruct.EstimateSerializedStateLengthShimRequest(branchName))
        .AndThen(report => report.Response switch
        {
            StateShimResponseStruct.EstimateSerializedStateLengthShimResponse estimate => estimate.Result,

            _ => Result<string, long>.err("Unexpected response: " + report.SerializedResponse),
        });

    /// <summary>
    /// The JSON of the state on the branch; an error when the branch is missing.
    /// </summary>
    public static Result<string, JsonElement> GetSerializedState(
        IProcess<string, string> process,
        string branchName) =>
        ProcessStateShimRequest(process, new StateShimRequestStruct.GetSerializedStateShimRequest(branchName))
        .AndThen(report => report.Response switch
        {
            StateShimResponseStruct.GetSerializedStateShimResponse serializedState => serializedState.Result,

            _ => Result<string, JsonElement>.err("Unexpected response: " + report.SerializedResponse),
        });
}
