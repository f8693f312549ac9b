/*
 * Stand-in for the outside runtime's state-shim interface: the requests a host sends to a process
 * and the responses it gets, as they travel as JSON through the process's string interface.
 */

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pine;

namespace ElmTime.StateShim.InterfaceToHost;

/// <summary>
/// A request to the state shim of a process.
/// </summary>
[JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
public abstract record StateShimRequestStruct
{
    /// <summary>
    /// Applies a function of the program and writes the resulting state to branches.
    /// </summary>
    public record ApplyFunctionShimRequest(ApplyFunctionShimRequestStruct ApplyFunction) : StateShimRequestStruct;

    /// <summary>
    /// Asks for the length of the serialized state on a branch.
    /// </summary>
    public record EstimateSerializedStateLengthShimRequest(string branchName) : StateShimRequestStruct;

    /// <summary>
    /// Asks for the serialized state on a branch.
    /// </summary>
    public record GetSerializedStateShimRequest(string branchName) : StateShimRequestStruct;
}

/// <summary>
/// Names the function to apply, its arguments and the branches that receive the new state.
/// </summary>
public record ApplyFunctionShimRequestStruct(
    string functionName,
    ApplyFunctionArguments<Maybe<StateSource>> arguments,
    IReadOnlyList<string> stateDestinationBranches);

/// <summary>
/// The state argument and the JSON arguments of a function application.
/// </summary>
public record ApplyFunctionArguments<T>(T stateArgument, IReadOnlyList<JsonElement> serializedArgumentsJson);

/// <summary>
/// Where a function application takes its state from.
/// </summary>
[JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
public abstract record StateSource
{
    /// <summary>
    /// The state stored on the named branch.
    /// </summary>
    public record BranchStateSource(string branchName) : StateSource;
}

/// <summary>
/// A response from the state shim of a process.
/// </summary>
[JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
public abstract record StateShimResponseStruct
{
    /// <summary>
    /// The outcome of a function application.
    /// </summary>
    public record ApplyFunctionShimResponse(Result<string, FunctionApplicationResult> Result) : StateShimResponseStruct;

    /// <summary>
    /// The length of the serialized state on a branch.
    /// </summary>
    public record EstimateSerializedStateLengthShimResponse(Result<string, long> Result) : StateShimResponseStruct;

    /// <summary>
    /// The serialized state on a branch.
    /// </summary>
    public record GetSerializedStateShimResponse(Result<string, JsonElement> Result) : StateShimResponseStruct;
}

/// <summary>
/// What a function application returned besides the new state.
/// </summary>
public record FunctionApplicationResult(Maybe<JsonElement> resultLessStateJson);
