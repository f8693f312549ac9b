/*
 * Defines one log entry for a bot play session. It carries two time stamps and a set of optional
 * payload fields, each holding one kind of event such as bot loading, a session result, agent
 * event processing, an input focus change or a message from the bot. The payload shapes are nested
 * records, and some nest others: the reduce and store reports hold lists of per-event records that
 * carry an EnqueueReport, and a focus release embeds its matching acquisition. Null payloads are
 * marked to be left out of the JSON, so a written entry shows only what was set.
 */
using BotLab.Client.ClientEnvironment;
using BotLab.Client.GUI;
using BotLab.Client.InterProcessCommunication;
using Pine;
using System;
using System.Collections.Generic;


namespace BotLab.Client.PlaySession;

/// <summary>
/// Payload fields are independent, and nothing here stops more than one from being set, so readers
/// should check each field for null rather than assume one kind per entry.
/// </summary>
public class PlaySessionLogEntry
{
    /// <summary>
    /// Time stamp when the engine got aware of the need to append this entry.
    /// Should be as close as possible to the event that triggered the need to append this entry.
    /// </summary>
    public DateTimeOffset enqueueTime;

    /// <summary>
    /// Time stamp when the engine sent this entry to the log service.
    /// It can come before the actual write out if the log service's queue didn't have capacity.
    /// </summary>
    public DateTimeOffset writeTime;

    /// <summary>
    /// Unlike the payload fields below, this field has no JsonIgnore attribute, so when it is null
    /// it is written as an explicit null instead of being left out.
    /// </summary>
    public LogBatchWriteReport? previousLogBatchWriteReport;


    /// <summary>
    /// WhenWritingNull leaves this member out of the output when it is null, and every payload
    /// below repeats the same rule; when an entry is read back, a missing member leaves the field
    /// null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? BuildProcessLogEntry;

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public EnginePropertiesStructure? EngineProperties = null;

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public RunBotConfigurationStructure? RunBotConfiguration;

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public LoadBotResultStructure? LoadBotResult;

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public StartedOnlineSessionStructure? StartedOnlineSession;

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public SessionResultStructure? RunBotProcessResult;


    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ProcessAgentEventReportStruct? ProcessAgentEventReport;

    /// <summary>
    /// Has three states: null when no reduce pass is logged, otherwise a Result holding either a
    /// string or the report.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Result<string, ReduceAgentEventsReportStruct>? ReduceAgentEventsReport;

    /// <summary>
    /// Uses the same three-state pattern as ReduceAgentEventsReport.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Result<string, StoreAgentEventsReportStruct>? StoreAgentEventsReport;


    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PerformAgentTaskReportStructure? PerformAgentTaskReport;


    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public LogEntryFromBotStructure? LogEntryFromBot;
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public UsedSimulationStructure? UsedSimulation;

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Result<string, SearchInstancesReport>? SearchedInstancesForInterProcessCommunication;


    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public EventToElmApp.InputFocusSchedulingAggregateStats? SessionInputFocusSchedulingReport;

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public AcquiredInputFocusStructure? AcquiredInputFocus;

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ReleasedInputFocusStructure? ReleasedInputFocus;


    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public OSProcessExpensesSnapshot? HostProcessExpensesSnapshot;


    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public OtherTaskCompletedStruct? OtherTaskCompleted;


    /// <summary>
    /// These are positional records, so the parameter names, in the case written here, become the
    /// property names that serialization uses; renaming a parameter changes the JSON key.
    /// </summary>
    public record EnginePropertiesStructure(
        string clientVersion,
        string machineName);

    /// <summary>
    /// Because detailedSessionRecording is nullable, an unset value stays distinct from an explicit
    /// false.
    /// </summary>
    public record RunBotConfigurationStructure(
        string botSourceInputAddress,
        string botSettings,
        bool onlineSession,
        bool? detailedSessionRecording);

    public record LoadBotResultStructure(
        string botSourceInputAddress,
        string botId);

    public record SessionResultStructure(
        string? sessionCustomName,
        string? onlineSessionId,
        PlaySessionFinishReason finishReason);

    public record StartedOnlineSessionStructure(
        string onlineSessionId);


    public record LogEntryFromBotStructure(
        string logEntry);

    /// <summary>
    /// The Recording parameter is capitalized, unlike its siblings, so its key differs in case from
    /// the others. The entry gives both a session-relative time in milliseconds and a wall-clock
    /// time.
    /// </summary>
    public record ProcessAgentEventReportStruct(
        long timeInSessionMilli,
        DateTimeOffset time,
        ProcessAgentEventRecordingReportStruct? Recording,
        string? exceptionToString);

    /// <summary>
    /// Every member is nullable, so an entry can record partial measurements, for example a length
    /// estimate that failed and left only estimateSerializedStateLengthError.
    /// </summary>
    public record ProcessAgentEventRecordingReportStruct(
        int? serializeRequestTimeInMilliseconds,
        int? serializedRequestLength,
        int? processEventTimeInMilliseconds,
        int? estimatedSerializedStateLength,
        int? estimateSerializedStateLengthTimeInMilliseconds,
        string? estimateSerializedStateLengthError,
        int? estimatedSerializedStateAverageLength,
        string? serializedResponse,
        PlaySessionRecordingReducingStore.EnqueueReport? EnqueueEventReport);

    /// <summary>
    /// testedVariantsCount here sits next to a per-event count of the same name in
    /// ReduceAgentEventsReportEventStruct. javascriptRemainingBranchesCount is a string, not a
    /// number.
    /// </summary>
    public record ReduceAgentEventsReportStruct(
        IReadOnlyList<ReduceAgentEventsReportEventStruct> reducedEvents,
        int testedVariantsCount,
        int totalTimeInMilliseconds,
        int remainingQueueLength,
        string? javascriptRemainingBranchesCount);

    public record ReduceAgentEventsReportEventStruct(
        PlaySessionRecordingReducingStore.EnqueueReport? enqueueEventReport,
        int originalRequestSerializedSize,
        int reducedRequestSerializedSize,
        int eventsUpToTargetStateCount,
        int generatedVariantsCount,
        int testedVariantsCount,
        string? testVariantsStopReason);

    public record StoreAgentEventsReportStruct(
        IReadOnlyList<StoreAgentEventsReportEventStruct> storedEvents,
        int totalTimeInMilliseconds,
        int remainingQueueLength);

    /// <summary>
    /// Unlike the reduce event record, enqueueEventReport is not nullable here, so every stored
    /// event carries one.
    /// </summary>
    public record StoreAgentEventsReportEventStruct(
        PlaySessionRecordingReducingStore.EnqueueReport enqueueEventReport,
        string compositionRecordHash);

    public record AcquiredInputFocusStructure(
        string agentTaskId,
        AcquireInputFocusSuccess acquireInputFocusSuccess,
        long acquireBeginMachineTimeMilliseconds);

    /// <summary>
    /// Holds the whole acquisition record rather than just its task id, so a release entry can be
    /// read without finding the earlier acquisition entry. The min and max timespans are nullable.
    /// </summary>
    public record ReleasedInputFocusStructure(
        AcquiredInputFocusStructure acquisitionEntry,
        long releaseEndMachineTimeMilliseconds,
        long? timespanFromAcquisitionToReleaseMinMilliseconds,
        long? timespanFromAcquisitionToReleaseMaxMilliseconds);

    public record UsedSimulationStructure(
        string simulationSourceName);

    /// <summary>
    /// The task's end in session time is start plus duration, so a start of 5000 with a duration of
    /// 120 ends at 5120 ms.
    /// </summary>
    public record PerformAgentTaskReportStructure(
        string agentTaskId,
        long startTimeInSessionMilli,
        long totalDurationMilli);

    /// <summary>
    /// dotnetTaskStatus is the standard TaskStatus value, such as RanToCompletion, Faulted or
    /// Canceled, and is written next to the exception text when there is one.
    /// </summary>
    public record OtherTaskCompletedStruct(
        string taskOrigin,
        System.Threading.Tasks.TaskStatus dotnetTaskStatus,
        string? exceptionToString);
}
