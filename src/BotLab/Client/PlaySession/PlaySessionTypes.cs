/*
 * Small records of a play session: why a session finished, the environment program that supplies
 * the events of a simulated session, the report of one write of log entries, and the summary of a
 * running session that the GUI exports as JSON.
 */
using BotLab.Client.BotInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BotLab.Client.PlaySession;

/// <summary>
/// Why a play session finished. A choice type: it reaches the session log and the GUI as JSON.
/// </summary>
[JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
public abstract record PlaySessionFinishReason
{
    /// <summary>The session reached the length limit configured for it.</summary>
    public record ConfiguredLengthLimitFinishReason() : PlaySessionFinishReason;

    /// <summary>Keeping the online session alive failed; the text tells how.</summary>
    public record FailedToContinueOnlineSessionFinishReason(string error) : PlaySessionFinishReason;

    /// <summary>A session without an online session reached the offline length limit.</summary>
    public record OfflineSessionLengthLimitFinishReason() : PlaySessionFinishReason;

    /// <summary>The bot answered with a finish response.</summary>
    public record BotResponseFinishReason() : PlaySessionFinishReason;

    /// <summary>A simulated session ran out of events.</summary>
    public record SimulationCompleteFinishReason() : PlaySessionFinishReason;

    /// <summary>Driving the session threw; the text is the exception.</summary>
    public record RuntimeExceptionFinishReason(string exceptionText) : PlaySessionFinishReason;

    /// <summary>The user stopped the session.</summary>
    public record UserStoppedFinishReason() : PlaySessionFinishReason;
}

/// <summary>
/// Supplies all events of a simulated session; the source name is recorded in the session log.
/// </summary>
public record EnvironmentProgram(
    string? sourceName,
    IReadOnlyList<AgentEvent> agentEvents);

/// <summary>
/// Report of one batch of log entries appended to the session log.
/// </summary>
public record LogBatchWriteReport(
    int appendedLogEntriesCount,
    DateTimeOffset time,
    int appendedContentSize,
    TimeSpan totalDuration,
    TimeSpan otherProcessingDuration);

/// <summary>
/// What the GUI exports about the running session.
/// </summary>
public record PlaySessionSummary(
    string? sessionCustomName,
    string botId,
    string? onlineSessionId,
    long sessionClockElapsedMilliseconds,
    PlaySessionSummary.BotStepSummary? lastBotStep,
    PlaySessionFinishReason? finishReason,
    int queuedAgentEventsCount,
    IReadOnlyList<string> activeBotTaskIds)
{
    /// <summary>
    /// The latest bot step: when it happened and the status text of the bot's response.
    /// </summary>
    public record BotStepSummary(
        DateTimeOffset time,
        long sessionAgeMilliseconds,
        string botResponseStatusText);

    /// <summary>
    /// Reads the public state of the session at the time of the call.
    /// </summary>
    public static PlaySessionSummary SummaryRecordFromSession(PlaySessionWithBot session) =>
        new(
            sessionCustomName: session.sessionCustomName,
            botId: session.PreparedSession.bot.botId,
            onlineSessionId: session.OnlineSessionId,
            sessionClockElapsedMilliseconds: (long)session.SessionClockElapsed.TotalMilliseconds,
            lastBotStep:
            session.LastBotStep is { } lastBotStep
            ?
            new BotStepSummary(
                time: lastBotStep.time,
                sessionAgeMilliseconds: lastBotStep.sessionAgeMilliseconds,
                botResponseStatusText: lastBotStep.BotResponseStatusText)
            :
            null,
            finishReason: session.FinishReason,
            queuedAgentEventsCount: session.QueuedAgentEventsCount,
            activeBotTaskIds: [.. session.ActiveBotTasksSnapshot().Select(startTask => startTask.taskId)]);
}
