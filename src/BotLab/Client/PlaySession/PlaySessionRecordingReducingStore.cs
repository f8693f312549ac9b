/*
 * Records the agent events of a play session. The session enqueues every processed event; the
 * store numbers them from 0. Reducing replays the next queued events, in order, on the store's own
 * bot process (init first) and compares the resulting state length with the one the session saw.
 * Storing writes one composition record per event through a process-store writer: a JSON line
 * {"ParentHashBase16":...,"AppendedEvents":[{"LiteralString":<agent event JSON>}]} chained to the
 * previous record by its hash. The base-16 SHA-256 of a record's bytes is the composition record
 * hash that the store report carries and that DevTools looks up. Every reduce or store call takes
 * its events off the queue before working on them, so the queue shrinks even when a call throws.
 */
using BotLab.Client.BotInterface;
using ElmTime.ProcessStore;
using ElmTime.StateShim;
using Pine;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace BotLab.Client.PlaySession;

/// <summary>
/// Thread-safe: events are enqueued from the session's step while reduce and store calls run on
/// other threads. Reduce calls run one at a time, and so do store calls.
/// </summary>
public class PlaySessionRecordingReducingStore(IDisposableProcessWithStringInterface process) : IDisposable
{
    /// <summary>
    /// An event the session processed, with the shim exchange and the estimated length of the state
    /// it led to (null when the estimate failed).
    /// </summary>
    public record ProcessedAgentEventToReduceAndStore(
        AgentEvent originalAgentEvent,
        PlaySessionWithBot.ProcessAgentEventInElmOk processFromHostRequestToAppendEventOk,
        int? calculatedResultingState);

    /// <summary>
    /// The running number of the event in the session, counted from 0.
    /// </summary>
    public record EnqueueReport(int EventIndex);

    record QueuedEvent(EnqueueReport Report, ProcessedAgentEventToReduceAndStore Event);

    /// <summary>
    /// Serialized shape of one composition record; the property names are the JSON keys.
    /// </summary>
    record CompositionRecord(string? ParentHashBase16, IReadOnlyList<CompositionRecordEvent> AppendedEvents);

    record CompositionRecordEvent(string LiteralString);

    /// <summary>
    /// A reduce call without storeAllRemaining takes at most this many events.
    /// </summary>
    static int ReduceBatchSizeLimit => 5;

    readonly object queueLock = new();

    readonly object reduceLock = new();

    readonly object storeLock = new();

    int enqueuedEventsCount = 0;

    ImmutableList<QueuedEvent> eventsToReduce = [];

    ImmutableList<QueuedEvent> eventsToStore = [];

    string? lastCompositionRecordHash = null;

    /// <summary>
    /// The store's process gets the bot's init once, before the first replayed event.
    /// </summary>
    readonly Lazy<Result<string, PlaySessionWithBot.ProcessAgentEventInElmOk>> initProcess =
        new(() => PlaySessionWithBot.InitBotProcessStateInStateShim(process, [PlaySessionWithBot.MainBranch]));

    /// <summary>
    /// Events enqueued and not yet stored.
    /// </summary>
    public int QueueLength
    {
        get
        {
            lock (queueLock)
            {
                return eventsToReduce.Count + eventsToStore.Count;
            }
        }
    }

    /// <summary>
    /// Queues the event for reducing and storing and gives it the next event index.
    /// </summary>
    public EnqueueReport Enqueue(ProcessedAgentEventToReduceAndStore processedAgentEvent)
    {
        lock (queueLock)
        {
            var report = new EnqueueReport(EventIndex: enqueuedEventsCount++);

            eventsToReduce = eventsToReduce.Add(new QueuedEvent(report, processedAgentEvent));

            return report;
        }
    }

    /// <summary>
    /// Replays the next queued events on the store's process: all of them with storeAllRemaining,
    /// otherwise at most five. The events move on to storing before the replay starts.
    /// </summary>
    public PlaySessionLogEntry.ReduceAgentEventsReportStruct ReduceNextAgentEventsFromQueue(bool storeAllRemaining)
    {
        lock (reduceLock)
        {
            var stopwatch = Stopwatch.StartNew();

            IReadOnlyList<QueuedEvent> batch;

            lock (queueLock)
            {
                batch = eventsToReduce.GetRange(0, storeAllRemaining ? eventsToReduce.Count : Math.Min(ReduceBatchSizeLimit, eventsToReduce.Count));
                eventsToReduce = eventsToReduce.RemoveRange(0, batch.Count);
                eventsToStore = eventsToStore.AddRange(batch);
            }

            var reducedEvents = batch.Select(ReplayEvent).ToImmutableList();

            return new PlaySessionLogEntry.ReduceAgentEventsReportStruct(
                reducedEvents: reducedEvents,
                testedVariantsCount: reducedEvents.Sum(reducedEvent => reducedEvent.testedVariantsCount),
                totalTimeInMilliseconds: (int)stopwatch.ElapsedMilliseconds,
                remainingQueueLength: QueueLength,
                javascriptRemainingBranchesCount: null);
        }
    }

    /// <summary>
    /// Writes one composition record for each of the next reduced events, at most maximumBatchSize,
    /// and reports the hash of each record.
    /// </summary>
    public PlaySessionLogEntry.StoreAgentEventsReportStruct StoreNextAgentEventsFromQueue(
        IProcessStoreWriter storeEntryDelegate,
        int maximumBatchSize)
    {
        lock (storeLock)
        {
            var stopwatch = Stopwatch.StartNew();

            IReadOnlyList<QueuedEvent> batch;

            lock (queueLock)
            {
                batch = eventsToStore.GetRange(0, Math.Min(maximumBatchSize, eventsToStore.Count));
                eventsToStore = eventsToStore.RemoveRange(0, batch.Count);
            }

            var storedEvents =
                batch
                .Select(queuedEvent => new PlaySessionLogEntry.StoreAgentEventsReportEventStruct(
                    enqueueEventReport: queuedEvent.Report,
                    compositionRecordHash: StoreCompositionRecord(storeEntryDelegate, queuedEvent.Event.originalAgentEvent)))
                .ToImmutableList();

            return new PlaySessionLogEntry.StoreAgentEventsReportStruct(
                storedEvents: storedEvents,
                totalTimeInMilliseconds: (int)stopwatch.ElapsedMilliseconds,
                remainingQueueLength: QueueLength);
        }
    }

    /// <summary>
    /// The replay counts as one generated and tested variant; it stops with a reason when it fails
    /// or leads to a state of another length than the session's.
    /// </summary>
    PlaySessionLogEntry.ReduceAgentEventsReportEventStruct ReplayEvent(QueuedEvent queuedEvent)
    {
        Result<string, (int requestLength, long stateLength)> replay()
        {
            try
            {
                return
                    initProcess.Value
                    .AndThen(_ => PlaySessionWithBot.ApplyAgentEventOnBranch(
                        queuedEvent.Event.originalAgentEvent,
                        PlaySessionWithBot.MainBranch,
                        [PlaySessionWithBot.MainBranch],
                        process))
                    .AndThen(applyOk =>
                        StateShim.EstimateSerializedStateLengthOnBranch(process, PlaySessionWithBot.MainBranch)
                        .Map(stateLength => (applyOk.serializedRequest.Length, stateLength)));
            }
            catch (Exception exception)
            {
                return Result<string, (int, long)>.err("Runtime exception: " + exception);
            }
        }

        var originalRequestLength = queuedEvent.Event.processFromHostRequestToAppendEventOk.serializedRequest.Length;

        var replayResult = replay();

        return new PlaySessionLogEntry.ReduceAgentEventsReportEventStruct(
            enqueueEventReport: queuedEvent.Report,
            originalRequestSerializedSize: originalRequestLength,
            reducedRequestSerializedSize: replayResult.Unpack(fromErr: _ => originalRequestLength, fromOk: ok => ok.requestLength),
            eventsUpToTargetStateCount: queuedEvent.Report.EventIndex + 1,
            generatedVariantsCount: 1,
            testedVariantsCount: replayResult.Unpack(fromErr: _ => 0, fromOk: _ => 1),
            testVariantsStopReason:
            replayResult.Unpack(
                fromErr: err => "Failed to replay the event: " + err,
                fromOk: ok =>
                queuedEvent.Event.calculatedResultingState is { } expectedLength && ok.stateLength != expectedLength
                ?
                "Replay led to a state of length " + ok.stateLength + " instead of " + expectedLength
                :
                null));
    }

    /// <summary>
    /// Serializes the record with default options, hands its bytes to the writer (which ends the
    /// line) and chains the next record to its hash.
    /// </summary>
    string StoreCompositionRecord(IProcessStoreWriter storeEntryDelegate, AgentEvent agentEvent)
    {
        var recordBytes =
            JsonSerializer.SerializeToUtf8Bytes(
                new CompositionRecord(
                    ParentHashBase16: lastCompositionRecordHash,
                    AppendedEvents: [new CompositionRecordEvent(LiteralString: JsonSerializer.Serialize(agentEvent))]));

        storeEntryDelegate.AppendSerializedCompositionRecord(recordBytes);

        return lastCompositionRecordHash = CommonConversion.StringBase16(CommonConversion.HashSHA256(recordBytes));
    }

    /// <summary>
    /// Ends the store's process once no replay is running.
    /// </summary>
    public void Dispose()
    {
        lock (reduceLock)
        {
            process.Dispose();
        }
    }
}
