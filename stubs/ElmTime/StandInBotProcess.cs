/*
 * Stand-in for a bot process that the outside runtime would run from compiled Elm code. No Elm
 * compiler can be had here, so this process ignores the bot's code and answers the state-shim
 * requests itself, as a small bot driven by its settings text (see "Stand-ins under `stubs/`" in
 * the README).
 */

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElmTime.StateShim.InterfaceToHost;
using Pine;

namespace ElmTime;

/// <summary>
/// The state of the stand-in bot on one branch. Its JSON text is the serialized state.
/// </summary>
record StandInBotState(
    long eventsReceivedCount,
    string? settingsText,
    string? lastEventCaseName,
    long? lastEventTimeInSessionMilli,
    int startTasksIssuedCount);

/// <summary>
/// Takes JSON-serialized StateShimRequestStruct and returns JSON-serialized StateShimResponseStruct,
/// keeping one state per branch name. It offers the functions "init" and "processEvent".
/// </summary>
class StandInBotProcess : IDisposableProcessWithStringInterface
{
    readonly Dictionary<string, StandInBotState> stateOnBranch = [];

    /// <summary>
    /// Answers one serialized state-shim request; requests are handled one at a time.
    /// </summary>
    public string ProcessRequest(string request)
    {
        lock (stateOnBranch)
        {
            return JsonSerializer.Serialize(Respond(JsonSerializer.Deserialize<StateShimRequestStruct>(request)!));
        }
    }

    StateShimResponseStruct Respond(StateShimRequestStruct request) =>
        request switch
        {
            StateShimRequestStruct.ApplyFunctionShimRequest apply =>
            new StateShimResponseStruct.ApplyFunctionShimResponse(ApplyFunction(apply.ApplyFunction)),

            StateShimRequestStruct.EstimateSerializedStateLengthShimRequest estimate =>
            new StateShimResponseStruct.EstimateSerializedStateLengthShimResponse(
                SerializedStateOnBranch(estimate.branchName).Map(json => (long)json.Length)),

            StateShimRequestStruct.GetSerializedStateShimRequest getState =>
            new StateShimResponseStruct.GetSerializedStateShimResponse(
                SerializedStateOnBranch(getState.branchName).Map(json => JsonSerializer.Deserialize<JsonElement>(json))),

            _ => throw new NotImplementedException("Unexpected request: " + request.GetType().FullName),
        };

    /// <summary>
    /// Computes the new state, writes it to every destination branch and returns the bot's reply.
    /// </summary>
    Result<string, FunctionApplicationResult> ApplyFunction(ApplyFunctionShimRequestStruct apply) =>
        NewState(apply)
        .Map(newState =>
        {
            foreach (var branchName in apply.stateDestinationBranches)
                stateOnBranch[branchName] = newState;

            return new FunctionApplicationResult(resultLessStateJson: Maybe<JsonElement>.just(BotResponse(newState)));
        });

    /// <summary>
    /// "init" gives a fresh state; "processEvent" applies the single event argument to the state
    /// read from the source branch.
    /// </summary>
    Result<string, StandInBotState> NewState(ApplyFunctionShimRequestStruct apply) =>
        apply.functionName switch
        {
            "init" =>
            Result<string, StandInBotState>.ok(
                new StandInBotState(
                    eventsReceivedCount: 0,
                    settingsText: null,
                    lastEventCaseName: null,
                    lastEventTimeInSessionMilli: null,
                    startTasksIssuedCount: 0)),

            "processEvent" =>
            apply.arguments.stateArgument switch
            {
                Maybe<StateSource>.Just { Value: StateSource.BranchStateSource source } =>
                StateOnBranch(source.branchName)
                .Map(state => ApplyEvent(state, apply.arguments.serializedArgumentsJson.Single())),

                _ => Result<string, StandInBotState>.err("processEvent needs a branch to read the state from"),
            },

            _ => Result<string, StandInBotState>.err(
                "Unknown function '" + apply.functionName + "': this bot offers 'init' and 'processEvent'"),
        };

    /// <summary>
    /// Reads an event like {"timeInSessionMilli":N,"eventAtTime":{"CaseName":[...]}}. The settings
    /// text is the first argument of a BotSettingsChangedEvent. A settings event issues the first of
    /// its start tasks, and each completed task issues the next one.
    /// </summary>
    static StandInBotState ApplyEvent(StandInBotState state, JsonElement agentEvent)
    {
        var eventAtTime = agentEvent.GetProperty("eventAtTime").EnumerateObject().Single();

        return state with
        {
            eventsReceivedCount = state.eventsReceivedCount + 1,
            settingsText =
                eventAtTime.Name is "BotSettingsChangedEvent" ? eventAtTime.Value[0].GetString() : state.settingsText,
            lastEventCaseName = eventAtTime.Name,
            lastEventTimeInSessionMilli = agentEvent.GetProperty("timeInSessionMilli").GetInt64(),
            startTasksIssuedCount =
                eventAtTime.Name switch
                {
                    "BotSettingsChangedEvent" => 1,
                    "TaskCompletedEvent" => state.startTasksIssuedCount + 1,
                    _ => state.startTasksIssuedCount,
                },
        };
    }

    /// <summary>
    /// FinishSession when the settings text is "finish", else ContinueSession with the status text,
    /// a notify time one second after the latest event, and the start task that the settings text
    /// (a JSON array of start tasks) holds at the place this event issues.
    /// </summary>
    static JsonElement BotResponse(StandInBotState state) =>
        JsonSerializer.SerializeToElement(
            state.settingsText is "finish"
            ?
            new JsonObject
            {
                ["FinishSession"] = new JsonArray(new JsonObject { ["statusText"] = StatusText(state) }),
            }
            :
            new JsonObject
            {
                ["ContinueSession"] = new JsonArray(
                    new JsonObject
                    {
                        ["statusText"] = StatusText(state),
                        ["startTasks"] =
                            state.lastEventCaseName is "BotSettingsChangedEvent" or "TaskCompletedEvent" &&
                            JsonArrayOrNull(state.settingsText)?.ElementAtOrDefault(state.startTasksIssuedCount - 1) is { } startTask
                            ?
                            new JsonArray(startTask.DeepClone())
                            :
                            new JsonArray(),
                        ["notifyWhenArrivedAtTime"] = new JsonObject
                        {
                            ["Just"] = new JsonArray(
                                new JsonObject { ["timeInMilliseconds"] = (state.lastEventTimeInSessionMilli ?? 0) + 1000 }),
                        },
                    }),
            });

    /// <summary>
    /// "label: value" pairs for the values present, e.g.
    /// "events received: 3, settings: a=1, last event: TaskCompletedEvent".
    /// </summary>
    static string StatusText(StandInBotState state) =>
        string.Join(
            ", ",
            new[]
            {
                ("events received", state.eventsReceivedCount.ToString()),
                ("settings", state.settingsText),
                ("last event", state.lastEventCaseName),
            }
            .Where(pair => pair.Item2 is not null)
            .Select(pair => pair.Item1 + ": " + pair.Item2));

    static JsonArray? JsonArrayOrNull(string? text)
    {
        try
        {
            return text is null ? null : JsonNode.Parse(text) as JsonArray;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    Result<string, string> SerializedStateOnBranch(string branchName) =>
        StateOnBranch(branchName).Map(state => JsonSerializer.Serialize(state));

    Result<string, StandInBotState> StateOnBranch(string branchName) =>
        stateOnBranch.TryGetValue(branchName, out var state)
        ?
        Result<string, StandInBotState>.ok(state)
        :
        Result<string, StandInBotState>.err("Found no state on branch '" + branchName + "'");

    /// <summary>
    /// Drops the state of every branch.
    /// </summary>
    public void Dispose()
    {
        lock (stateOnBranch)
        {
            stateOnBranch.Clear();
        }
    }
}
