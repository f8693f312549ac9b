/*
 * The events the host sends to a bot: each carries its time in the session and one of the event
 * kinds (settings changed, planned session duration, time arrived, task completed). They reach the
 * bot and the recordings as JSON with default serializer options, choice types in the case-name
 * format.
 */
using Pine.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BotLab.Client.BotInterface;

/// <summary>
/// One event for the bot, stamped with milliseconds since the session started.
/// </summary>
public record AgentEvent(
    long timeInSessionMilli,
    AgentEventAtTime eventAtTime);

/// <summary>
/// The kinds of events a bot receives.
/// </summary>
[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record AgentEventAtTime
{
    /// <summary>
    /// The settings text from the user, sent at the start and whenever it changes.
    /// </summary>
    public record BotSettingsChangedEvent(string Settings) : AgentEventAtTime;

    /// <summary>
    /// The length the session is planned to last.
    /// </summary>
    public record SessionDurationPlannedEvent(TimeStructure Duration) : AgentEventAtTime;

    /// <summary>
    /// Sent when the notify time the bot asked for has arrived, or when the bot was quiet for long.
    /// </summary>
    public record TimeArrivedEvent() : AgentEventAtTime;

    /// <summary>
    /// Carries the result of a task the bot started.
    /// </summary>
    public record TaskCompletedEvent(CompletedTaskStructure CompletedTask) : AgentEventAtTime;
}

/// <summary>
/// A time in milliseconds: a point in session time, or a duration.
/// </summary>
public record TimeStructure(long timeInMilliseconds);

/// <summary>
/// The result of the task that the bot started under the id StartTaskId.
/// </summary>
public record CompletedTaskStructure(
    string StartTaskId,
    TaskResult taskResult);

/// <summary>
/// An agent event whose event part stays raw JSON, so a recorded event reads and writes back in
/// the same shape as AgentEvent without interpreting its case.
/// </summary>
public record StringBasedAgentEvent(
    long timeInSessionMilli,
    JsonElement eventAtTime);
