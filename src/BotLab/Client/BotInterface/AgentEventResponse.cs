/*
 * The bot's answer to an event: continue, with a status text, tasks to start and a time to be
 * notified at, or finish, with a status text. Read from the bot's JSON with default serializer
 * options.
 */
using Pine;
using Pine.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BotLab.Client.BotInterface;

/// <summary>
/// The bot's response to one agent event.
/// </summary>
[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record AgentEventResponseStructure
{
    public record ContinueSession(ContinueSessionStructure Continue) : AgentEventResponseStructure;

    public record FinishSession(FinishSessionStructure Finish) : AgentEventResponseStructure;
}

/// <summary>
/// Keeps the session going; notifyWhenArrivedAtTime is in session time.
/// </summary>
public record ContinueSessionStructure(
    string statusText,
    IReadOnlyList<StartTask> startTasks,
    Maybe<TimeStructure> notifyWhenArrivedAtTime);

public record FinishSessionStructure(string statusText);

/// <summary>
/// A task the bot asks the host to perform; its result comes back with the same taskId.
/// </summary>
public record StartTask(string taskId, Task task);
