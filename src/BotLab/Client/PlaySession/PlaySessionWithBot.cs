/*
 * Runs one play session of a bot program. The program is compiled into a process and driven
 * through a state shim with agent events on the "main" branch. The tasks that the bot's responses
 * start are performed, and their results come back to the bot as new events. PrepareBot and
 * PrepareRun build the process, set up session logging and an optional online session, then
 * initialize the bot state. After that, the host calls ContinueSession repeatedly. Each call
 * handles at most one queued event, keeps the online session alive and checks finish conditions
 * until FinishSessionWithReason ends the session.
 */
using BotLab.Client.Reactor;
using Pine;
using ElmTime;
using ElmTime.JavaScript;
using ElmTime.ProcessStore;
using ElmTime.StateShim;
using ElmTime.StateShim.InterfaceToHost;
using UserInterface;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System;
using Task = System.Threading.Tasks.Task;
using BotLab.Client.ClientEnvironment;
using BotLab.Client.Common;
using BotLab.Client.InterProcessCommunication;
using BotLab.Client.BotInterface;
using BotLab.Client.ProgramCodeModel;
using BotLab.Client.DotNetPlatform;
using static BotLab.Client.GUI.EventToElmApp;

namespace BotLab.Client.PlaySession;

/// <summary>
/// Owns the running bot process, its event queue, its recording store and the helper processes the
/// bot creates. Construction happens only through PrepareRun, which fills the init-only properties.
/// </summary>
public class PlaySessionWithBot : IDisposable
{
    /// <summary>
    /// Started at construction and never reset. Event times, the planned-duration checks, notify-at
    /// times and online keepalive spacing are all measured against this clock.
    /// </summary>
    readonly Stopwatch sessionClock = Stopwatch.StartNew();

    /// <summary>
    /// Whole seconds on the session clock at which the last continue-online-session request was
    /// sent. ContinueSession compares it against the current second to space out keepalive
    /// requests.
    /// </summary>
    long lastUpdateSessionRequestToReactorTimeInSeconds = 0;

    /// <summary>
    /// Results of keepalive requests, keyed by the session second at which each was sent. The
    /// dictionary is replaced rather than mutated, so readers always see a complete snapshot.
    /// </summary>
    ImmutableDictionary<long, ContinueOnlineSessionAttemptResult> attemptsToContinueOnlineSession = ImmutableDictionary<long, ContinueOnlineSessionAttemptResult>.Empty;

    /// <summary>
    /// Counter used to mint helper process ids. It is incremented atomically, so the first created
    /// process gets "1", the next "2", and so on.
    /// </summary>
    private int createVolatileProcessAttempts = 0;

    /// <summary>
    /// Live helper processes by id. Create-process tasks add entries, release tasks remove them,
    /// and request tasks look them up.
    /// </summary>
    readonly ConcurrentDictionary<string, VolatileProcess> volatileProcesses = new();

    /// <summary>
    /// Holds the most recent successful input focus acquisition. It is written after each
    /// successful acquire in the focus-aware request path.
    /// </summary>
    AcquireInputFocusSuccess? lastAcquireInputFocusSuccess = null;

    /// <summary>
    /// Cancelled when the session finishes, so that task work started with its token can observe
    /// the end of the session.
    /// </summary>
    readonly CancellationTokenSource appSessionTaskCancellationTokenSource = new();

    /// <summary>
    /// Bot-started tasks still being tracked, keyed by the StartTask that requested them.
    /// CleanUpBotTasksAndPropagateExceptions removes completed entries and rethrows the first
    /// failure it finds.
    /// </summary>
    readonly ConcurrentDictionary<StartTask, System.Threading.Tasks.Task> activeBotTasks = new();

    /// <summary>
    /// ContinueSession treats the user as having confirmed the session is not finished when this
    /// stopwatch shows less than 4 seconds elapsed. Restarting it keeps the bot stepping.
    /// </summary>
    public readonly Stopwatch uiConfirmedNotFinishedLastTime = Stopwatch.StartNew();

    /// <summary>
    /// Time since the last host process expenses snapshot was logged. Null means none has been
    /// logged yet, which makes the next ContinueSession log one.
    /// </summary>
    Stopwatch? lastOSProcessExpensesLogEntry = null;

    readonly ConcurrentQueue<int> ProcessAgentEventEstimatedResultingStateSizes = new();

    /// <summary>
    /// Restarted at the start of every ContinueSession call, so its elapsed time tells how long ago
    /// any session was last driven.
    /// </summary>
    public static Stopwatch? LastRunningBotStopwatch { get; private set; }

    /// <summary>
    /// Result of one processed agent event, stamped with wall-clock time and session age.
    /// LastBotStep holds the latest one, and both the finish checks and the 10-second idle check
    /// read it.
    /// </summary>
    public record BotStepReport(
        DateTimeOffset time,
        long sessionAgeMilliseconds,
        BotStepReportCore Core)
    {
        public string BotResponseStatusText => Core.ParsedBotResponse.StatusTextFromBot;
    }

    /// <summary>
    /// Everything derived from one event: the raw bot response, its parsed form, the state-size
    /// history carried to the next step, and the recording metrics written to the log.
    /// </summary>
    public record BotStepReportCore(
        AgentEventResponseStructure AgentResponse,
        ParsedBotResponse ParsedBotResponse,
        PlaySessionStateUpdatedWithAgentEvent StateAfterEvent,
        PlaySessionLogEntry.ProcessAgentEventRecordingReportStruct Recording);

    /// <summary>
    /// The bot's status text plus the tasks it asks to start. The task list is null when the bot
    /// answered with a finish response.
    /// </summary>
    public record ParsedBotResponse(
        string StatusTextFromBot,
        IReadOnlyList<StartTask> BotResponseStartTasks);

    /// <summary>
    /// State threaded from step to step. Each step takes the previous value, appends the new
    /// state-size estimate and hands the result on through BotStepReportCore.StateAfterEvent.
    /// </summary>
    public record PlaySessionStateUpdatedWithAgentEvent(
        IReadOnlyList<int> ProcessAgentEventEstimatedResultingStateSizes)
    {
        /// <summary>
        /// Starting value used when no bot step has happened yet, so the size history begins empty.
        /// </summary>
        public static PlaySessionStateUpdatedWithAgentEvent Init =>
            new(ProcessAgentEventEstimatedResultingStateSizes: []);
    }

    /// <summary>
    /// The shim exchange for one event: serialized request and response text, timings, and the
    /// deserialized bot response.
    /// </summary>
    public record ProcessAgentEventInElmOk(
        int serializeTimeInMilliseconds,
        string serializedRequest,
        string serializedResponse,
        AgentEventResponseStructure response,
        int processEventAndSerializeTimeInMilliseconds);

    public PreparedPlaySessionWithBot PreparedSession { init; get; }

    /// <summary>
    /// Copies the keys at the moment of the call, so the returned list does not change when tasks
    /// later complete or start.
    /// </summary>
    public IReadOnlyList<StartTask> ActiveBotTasksSnapshot() =>
        activeBotTasks.Select(t => t.Key).ToImmutableList();

    SessionPerformanceMetricsReporter performanceMetricsReporter { init; get; }

    public string? sessionCustomName { init; get; }

    Action<PlaySessionLogEntry> addSessionLogEntry { init; get; }

    public PlaySessionFinishReason? FinishReason { private set; get; }

    /// <summary>
    /// Parses the code tree as a bot program and packages it with an id and a deferred build. The
    /// build itself runs only when the returned PreparedBot invokes the build delegate.
    /// </summary>
    public static Result<string, PreparedBot> PrepareBot(
        TreeNodeWithStringPath botCodeTree)
    {
        // The bot id is the base-16 text of the tree's hash. The same code tree always yields the
        // same id, which is used in file names and online session requests.
        var botId = CommonConversion.StringBase16(PineValueHashTree.ComputeHashNotSorted(botCodeTree));

        return
        BotProgramCode.ParseAsBotProgram(botCodeTree)
        .MapError(error => "Composition " + botId + " does not have structure of a bot program: " + error)
        .Map(parseAsBotProgramOk =>
        {
            // Lowers the program code, flattens the resulting blob tree into a path-keyed
            // dictionary, and builds a process with the JavaScript engine using src/Main.elm as
            // the entry module. Compile errors and thrown exceptions both end up in the error
            // branch instead of escaping.
            Result<string, ProcessFromElm019Code.PreparedProcess> buildLoweredBotCodeResult()
            {
                try
                {
                    return
                    BotProgramCode.GetLoweredProgramCodeToRun(botCodeTree)
                    .MapError(error => "Failed compiling the bot program code: " + error)
                    .Map(loweredBotCode =>
                    {
                        var loweredBotCodeFiles =
                            ImmutableList.ToImmutableList(loweredBotCode.EnumerateBlobsTransitive());

                        return
                        ProcessFromElm019Code.ProcessFromElmCodeFiles(
                            PineValueComposition.ToFlatDictionaryWithPathComparer(loweredBotCodeFiles),
                            new ElmAppInterfaceConfig(["src", "Main.elm"]),
                            JavaScriptEngineFromJavaScriptEngineSwitcher.ConstructJavaScriptEngine);
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions during lowering or engine construction are turned into an error
                    // result, so callers only ever see a Result.
                    return Result<string, ProcessFromElm019Code.PreparedProcess>.err("Runtime exception: " + ex.ToString());
                }
            }

            var task = Task.Run(buildLoweredBotCodeResult);

            // The build delegate is stored, not its result. PrepareRun later calls
            // BuildProcess(true) and waits on it.
            return new PreparedBot(
                botCodeTree: botCodeTree,
                botId: botId,
                botProgramProperties: parseAsBotProgramOk,
                buildLoweredBotCodeResult);
        });
    }

    /// <summary>
    /// Public entry that chains two steps. The first static overload builds the prepared session
    /// with its initial events. The second sets up logging, starts the optional online session,
    /// builds the process and initializes bot state.
    /// </summary>
    public static Result<string, PlaySessionWithBot> PrepareRun(
        PreparedBot bot,
        Func<ReadOnlyMemory<byte>, byte[]> getFileFromHashSHA256,
        string botSettings,
        string keyToStartOnlineSession,
        TimeSpan sessionLengthLimit,
        IReadOnlyList<KeyboardKeyName> pauseBotKeys,
        EnvironmentProgram? environmentProgram,
        bool? detailedSessionRecording,
        Func<Func<string, string>, Func<string, string>>? override_request_to_botlab_agent_host,
        string? sessionCustomName,
        IWindowsForPlayer? windowsForPlayer,
        IFileStore? sessionsFileStore,
        IInputFocusScheduling? interProcessCommunication) =>
        PrepareRun(
            PrepareRun(
                bot: bot,
                getFileFromHashSHA256: getFileFromHashSHA256,
                botSettings: botSettings,
                keyToStartOnlineSession: keyToStartOnlineSession,
                sessionLengthLimit: sessionLengthLimit,
                pauseBotKeys: pauseBotKeys,
                environmentProgram: environmentProgram,
                detailedSessionRecording: detailedSessionRecording,
                override_request_to_botlab_agent_host: override_request_to_botlab_agent_host),
            sessionCustomName: sessionCustomName,
            windowsForPlayer: windowsForPlayer,
            sessionsFileStore: sessionsFileStore,
            inputFocusScheduling: interProcessCommunication);

    /// <summary>
    /// Chooses the initial event stream. A simulation program supplies its own events; otherwise
    /// the session starts with a settings event and a planned-duration event, both at time 0.
    /// </summary>
    static PreparedPlaySessionWithBot PrepareRun(
        PreparedBot bot,
        Func<ReadOnlyMemory<byte>, byte[]> getFileFromHashSHA256,
        string botSettings,
        string keyToStartOnlineSession,
        TimeSpan sessionLengthLimit,
        IReadOnlyList<KeyboardKeyName> pauseBotKeys,
        EnvironmentProgram? environmentProgram,
        bool? detailedSessionRecording,
        Func<Func<string, string>, Func<string, string>>? override_request_to_botlab_agent_host = null)
    {
        // The startup iterator is materialized into an immutable list here, so it is enumerated
        // exactly once and the queue built from it later sees fixed events.
        IEnumerable<AgentEvent> initialAgentEvents =
            environmentProgram is not null
            ?
            environmentProgram.agentEvents
            :
            ImmutableList.ToImmutableList(
                getLiveRunStartupAgentEvents()
                .Select(agentEventAtTime => new AgentEvent(0, agentEventAtTime)));

        // Lazy sequence that yields the live-run startup events in order: settings first, then the
        // planned duration.
        IEnumerable<AgentEventAtTime> getLiveRunStartupAgentEvents()
        {
            // A null settings string is sent to the bot as an empty string.
            yield return new AgentEventAtTime.BotSettingsChangedEvent(botSettings ?? "");

            var sessionLengthLimitMinutes = sessionLengthLimit.TotalMinutes;

            // Converts the limit to milliseconds through minutes. For example, a 90-minute limit
            // gives 90 × 60 × 1000 = 5,400,000 ms in the event.
            yield return new AgentEventAtTime.SessionDurationPlannedEvent(
                new TimeStructure((long)(sessionLengthLimitMinutes * 60 * 1000)));
        }

        return new PreparedPlaySessionWithBot(
            bot,
            botSettings,
            pauseBotKeys,
            sessionLengthLimit,
            environmentProgram,
            getFileFromHashSHA256,
            initialAgentEvents,
            detailedSessionRecording: detailedSessionRecording,
            keyToStartOnlineSession,
            override_request_to_botlab_agent_host: override_request_to_botlab_agent_host);
    }

    /// <summary>
    /// Builds the runnable session from a prepared one. It writes the startup log entries and
    /// stores the bot code archive. It then starts the online session when a key is given,
    /// initializes the bot's "main" branch, and starts the tasks from the init response. Any
    /// failing step returns an error instead of a session.
    /// </summary>
    static Result<string, PlaySessionWithBot> PrepareRun(
        PreparedPlaySessionWithBot preparedPlaySession,
        string? sessionCustomName,
        IWindowsForPlayer? windowsForPlayer,
        IFileStore? sessionsFileStore,
        IInputFocusScheduling? inputFocusScheduling)
    {
        // Reader and writer are both scoped to a subdirectory named after the session, so all
        // recordings of one session sit together.
        var playRecordFileStore =
            ((IFileStoreReader)sessionsFileStore!).ForSubdirectory(sessionCustomName!);

        var playRecordFileWriter =
            ((IFileStoreWriter)sessionsFileStore).ForSubdirectory(sessionCustomName!);

        // One JSON-lines log file per session, named "session-<name>.jsonl" in that subdirectory.
        var logFilePath =
            ImmutableList.Create(
                "session-" + sessionCustomName + ".jsonl");

        // Each append is retried up to 3 times, 300 ms apart, when the file is locked. The caller
        // blocks until the append finishes.
        var logAppendDelegate = (ReadOnlyMemory<byte> bytesToAppend) =>
            FileSystemApi.RetryActionInCaseOfExceptionDueToFileLocked(
                () => playRecordFileWriter.AppendFileContent(
                    logFilePath,
                    bytesToAppend),
                3,
                TimeSpan.FromMilliseconds(300))
            .Wait();

        // Report of the previous batch write. It is embedded into every entry of the next batch,
        // so the log carries its own write-performance trail.
        LogBatchWriteReport? lastLogBatchWriteReport = null;

        // Serializes and appends a batch as one write. Writes are serialized by locking on the
        // append delegate. Entries are stamped with a shared write time and the previous batch's
        // report before serialization.
        void appendLogBatch(IReadOnlyList<PlaySessionLogEntry> logEntries)
        {
            var stopwatch = Stopwatch.StartNew();

            // Checked again inside the lock because another batch may have cleared the delegate
            // while this call waited.
            if (logAppendDelegate is null)
                return;

            lock (logAppendDelegate)
            {
                if (logAppendDelegate is null)
                    return;

                var serializationStopwatch = Stopwatch.StartNew();

                var logFileContentWriteTime = DateTimeOffset.UtcNow;

                // Mutating the entries here means the write time and previous-batch report are
                // part of the serialized JSON.
                foreach (var logEntry in logEntries)
                {
                    logEntry.writeTime = logFileContentWriteTime;
                    logEntry.previousLogBatchWriteReport = lastLogBatchWriteReport;
                }

                // Each entry becomes one JSON line terminated by CRLF. Null members are omitted
                // through PlaySessionLogJsonSerializeOptions.
                var bytesToAppend =
                Encoding.UTF8.GetBytes(string.Join("",
                    logEntries.Select(logEntry => JsonSerializer.Serialize(logEntry, PlaySessionLogJsonSerializeOptions) + "\r\n")));

                logAppendDelegate(bytesToAppend);

                // The total duration covers waiting for the lock plus serialization and append.
                // The serialization stopwatch starts only after the lock is held.
                lastLogBatchWriteReport =
                new LogBatchWriteReport(
                    appendedLogEntriesCount: logEntries.Count,
                    time: logFileContentWriteTime,
                    appendedContentSize: bytesToAppend.Length,
                    totalDuration: stopwatch.Elapsed,
                    otherProcessingDuration: serializationStopwatch.Elapsed);

                // A batch containing the session result entry is the last one written: clearing
                // the delegate makes every later batch a no-op.
                if (logEntries.Any(logEntry => logEntry.RunBotProcessResult is not null))
                {
                    logAppendDelegate = null;
                }
            }
        }

        // Synchronous single-entry write. It is used during setup, where entries must land in
        // order before the session exists.
        void appendLogEntry(PlaySessionLogEntry logEntry)
        {
            appendLogBatch([logEntry]);
        }

        // Pending log entries for asynchronous writes. Enqueue and drain both lock on the queue,
        // so a drain takes everything enqueued up to that moment.
        var logEntryQueue = new ConcurrentQueue<PlaySessionLogEntry>();

        // Used as the session's addSessionLogEntry. It records the enqueue time and schedules a
        // background drain, so callers never block on file I/O.
        void appendLogEntryToQueue(PlaySessionLogEntry logEntry)
        {
            logEntry.enqueueTime = DateTimeOffset.UtcNow;

            lock (logEntryQueue)
            {
                logEntryQueue.Enqueue(logEntry);
            }

            // Every enqueue schedules its own drain. An earlier drain may already have taken this
            // entry, which is why an empty batch is skipped.
            Task.Run(() =>
            {
                var batch = DequeueLogEntryBatch();

                if (batch.Count < 1)
                    return;

                appendLogBatch(batch);
            });
        }

        // Takes all currently queued entries in FIFO order as one immutable batch.
        IReadOnlyList<PlaySessionLogEntry> DequeueLogEntryBatch()
        {
            lock (logEntryQueue)
            {
                return logEntryQueue.TryDequeueEnumerable().ToImmutableList();
            }
        }

        // Serialized process-store composition records awaiting write, drained the same way as the
        // log queue.
        var processStoreCompositionRecordQueue = new ConcurrentQueue<byte[]>();

        // Detailed recording is off only when the flag is explicitly false; null keeps it on. When
        // on, records go under "bot-process-store" in the session directory.
        ProcessStoreWriterInFileStore? processStoreToFileWriter =
            preparedPlaySession.detailedSessionRecording is false
            ?
            null
            :
            new ProcessStoreWriterInFileStore(
                new FileStoreFromWriterAndReader(
                    writer: playRecordFileWriter.ForSubdirectory("bot-process-store"),
                    reader: playRecordFileStore.ForSubdirectory("bot-process-store")),
                getCurrentCompositionFilePath: () =>
                {
                    // Composition files are grouped in a UTC day directory named yyyy-MM-dd.
                    // Inside it, each file covers one minute and is named with the date, "T",
                    // HH-mm and ".composition.jsonl".
                    var currentTime = DateTimeOffset.UtcNow;
                    var datePart = currentTime.ToString("yyyy-MM-dd");

                    return ImmutableList.Create(datePart, datePart + "T" + currentTime.ToString("HH-mm") + ".composition.jsonl");
                });

        // Enqueues a record and drains the queue on a background task. The task logs only when it
        // fails, and writes nothing when detailed recording is off.
        void appendProcessStoreCompositionRecord(byte[] record)
        {
            lock (processStoreCompositionRecordQueue)
            {
                processStoreCompositionRecordQueue.Enqueue(record);
            }

            RunOtherTask(
                "process-store-composition-record-queue",
                action: () =>
                {
                    var batch = DequeueProcessStoreCompositionRecordBatch();

                    if (batch.Count < 1)
                        return;

                    foreach (var batchEntry in batch)
                    {
                        processStoreToFileWriter?.AppendSerializedCompositionRecord(batchEntry);
                    }
                },
                appendLogEntryOnlyIfTaskFails: true,
                appendLogEntry: appendLogEntry);
        }

        IReadOnlyList<byte[]> DequeueProcessStoreCompositionRecordBatch()
        {
            lock (processStoreCompositionRecordQueue)
            {
                return processStoreCompositionRecordQueue.TryDequeueEnumerable().ToImmutableList();
            }
        }

        // Looks up the public source address recorded for this bot id. Null when there is none;
        // the address is logged and decides whether the online session may receive it.
        var botSource =
            ClientHttpApi.LastPublicProgramSourceFromTreeHash(preparedPlaySession.bot.botId);

        // The first log entries record which program was loaded, by source address and hash, and
        // which client build and machine ran it.
        appendLogEntry(
            new PlaySessionLogEntry
            {
                LoadBotResult = new PlaySessionLogEntry.LoadBotResultStructure(
                    botSourceInputAddress: botSource?.inputAddress,
                    botId: preparedPlaySession.bot.botId)
            });

        // Stores the exact bot code as a zip named by its hash, so the recording can be replayed
        // against the same program.
        playRecordFileWriter.SetFileContent(
            ["component-from-zip-archive", preparedPlaySession.bot.botId + ".zip"],
            BotProgramCode.ZipArchiveFromComponent(preparedPlaySession.bot.botCodeTree));

        appendLogEntry(
            new PlaySessionLogEntry
            {
                EngineProperties = new PlaySessionLogEntry.EnginePropertiesStructure(ClientProgram.ClientVersionId,System.Environment.MachineName)
            });

        // Only simulated sessions record which environment program drove them.
        if (preparedPlaySession.environmentProgram is not null)
        {
            appendLogEntry(
                new PlaySessionLogEntry
                {
                    UsedSimulation = new PlaySessionLogEntry.UsedSimulationStructure(preparedPlaySession.environmentProgram.sourceName!)
                });
        }

        void processStoreWriterProc(ReductionRecord reduction)
        {
            processStoreToFileWriter?.StoreReduction(reduction);
        }

        // Routes composition records through the asynchronous queue, while reductions are written
        // directly and synchronously when detailed recording is on.
        var processStoreWriter = new DelegatingProcessStoreWriter(
            withCompositionRecord: appendProcessStoreCompositionRecord,
            withReduction: processStoreWriterProc);

        // Builds the process and waits for it; a build error becomes the returned error.
        return
            preparedPlaySession.bot.BuildProcess(true)
            .Result
            .AndThen(process =>
            {
                // The recording store gets its own process from a second build, separate from the
                // one that runs the bot. A failure of this build throws.
                var eventStore =
                new PlaySessionRecordingReducingStore(
                    preparedPlaySession.bot.BuildProcess(true).Result
                    .Extract(err => throw new Exception(err)));

                string? onlineSessionId = null;

                // A source counts as public only when its address starts with http: or https:.
                // Only then are the source and program properties sent to the server.
                var botSourceIsPublic =
                botSource is not null && SourceIsPublic(botSource.inputAddress);

                // An online session is started only when a non-empty key was given; otherwise
                // OnlineSessionId stays null and the offline duration limit applies later.
                if (0 < preparedPlaySession.keyToStartOnlineSession?.Length)
                {
                    var botProgramProperties =
                        Maybe.NothingFromNull(botSourceIsPublic ? AppPropertiesFromCode.Convert(preparedPlaySession.bot.botProgramProperties) : null);

                    try
                    {
                        var requestToReactorResult =
                        PlaySessionReactor.RequestToReactor(
                            new RunAppRequestStruct.StartOnlineSessionRequest(
                                new StartOnlineSessionRequestStruct(sessionCustomName: sessionCustomName, preparedPlaySession.bot.botId, botSource: Maybe.NothingFromNull(botSourceIsPublic ? botSource : null), preparedPlaySession.keyToStartOnlineSession, botProgramProperties))).Result;

                        // A server rejection aborts preparation with the server's error text,
                        // before any bot state is initialized.
                        if (requestToReactorResult is RunAppResponseStruct.FailedToStartOnlineSession failedToStartOnlineSession)
                        {
                            var message = "Error message from server: Failed to start online session: " + failedToStartOnlineSession.Failed.error;
                            return Result<string, PlaySessionWithBot>.err(message);
                        }

                        // Any response other than StartedOnlineSession, or one without an id,
                        // leaves the id null or empty and fails preparation below.
                        onlineSessionId = (requestToReactorResult as RunAppResponseStruct.StartedOnlineSession)?.Started?.onlineSessionId;

                        if (onlineSessionId == null || onlineSessionId.Length < 1)
                        {
                            return Result<string, PlaySessionWithBot>.err("Failed to read onlineSessionId: " + JsonSerializer.Serialize(requestToReactorResult));
                        }

                        appendLogEntry(
                            new PlaySessionLogEntry
                            {
                                StartedOnlineSession = new PlaySessionLogEntry.StartedOnlineSessionStructure(onlineSessionId: onlineSessionId)
                            });
                    }
                    catch (Exception startOnlineSessionException)
                    {
                        return Result<string, PlaySessionWithBot>.err("Failed to start online session: " + startOnlineSessionException.ToString());
                    }
                }

                // Logs whether an online session is active, not its id; the id was logged
                // separately above.
                appendLogEntry(
                    new PlaySessionLogEntry
                    {
                        RunBotConfiguration = new PlaySessionLogEntry.RunBotConfigurationStructure(
                            botSourceInputAddress: botSource?.inputAddress,
                            botSettings: preparedPlaySession.initialBotSettings,
                            onlineSession: onlineSessionId is not null,
                            detailedSessionRecording: preparedPlaySession.detailedSessionRecording)
                    });

                // The built-in host request handler always throws. An override receives it and may
                // call it as its fallback.
                Func<string, string> original_request_to_botlab_agent_host = (_) =>
                    throw new System.NotImplementedException("Version " + ClientProgram.ClientVersionId + " does not yet implement this interface.");

                var request_to_botlab_agent_host =
                preparedPlaySession.override_request_to_botlab_agent_host is null
                ?
                original_request_to_botlab_agent_host
                :
                preparedPlaySession.override_request_to_botlab_agent_host(original_request_to_botlab_agent_host);

                // Passed to every helper process created during the session, so scripts can reach
                // the agent host handler.
                var scriptGlobals = new VolatileProcessScriptGlobals(
                    ____request_to_rennodex_agent_host____: request_to_botlab_agent_host);

                // The event queue starts with the prepared initial events; live events are
                // appended behind them as the session runs.
                var playSession = new PlaySessionWithBot
                {
                    PreparedSession = preparedPlaySession,
                    sessionCustomName = sessionCustomName,
                    addSessionLogEntry = appendLogEntryToQueue,
                    process = process,
                    eventStore = eventStore,
                    queuedAgentEvents = new ConcurrentQueue<AgentEvent>(preparedPlaySession.initialAgentEvents),
                    inputFocusScheduling = new InputFocusSchedulingTracking(inputFocusScheduling),
                    performanceMetricsReporter = new SessionPerformanceMetricsReporter(preparedPlaySession.bot.botCodeTree),
                    OnlineSessionId = onlineSessionId,
                    ScriptGlobals = scriptGlobals,
                    WindowsForPlayer = windowsForPlayer!,
                    processStoreWriter = processStoreWriter
                };

                // Runs the bot's init on "main", then parses the response. Tasks requested at init
                // are started before the session is returned to the caller.
                return
                InitBotProcessStateInStateShim(
                    process,
                    stateDestinationBranches: [MainBranch])
                .MapError(err => "Failed to init main branch: " + err)
                .AndThen(ParseAgentEventResponse)
                .AndThen(parsedBotResponse =>
                {
                    playSession.MutateAfterProcessAgentEventResponse(parsedBotResponse);

                    return Result<string, PlaySessionWithBot>.ok(playSession);
                });
            });
    }

    /// <summary>
    /// Applies the program's "init" function with no source state and no arguments, writing the new
    /// state to the given branches. The raw shim reply is then parsed into a bot response.
    /// </summary>
    public static Result<string, ProcessAgentEventInElmOk> InitBotProcessStateInStateShim(
        IProcess<string, string> process,
        IReadOnlyList<string> stateDestinationBranches) =>
        StateShim.ProcessStateShimRequest(
            process: process,
            new StateShimRequestStruct.ApplyFunctionShimRequest(
                new ApplyFunctionShimRequestStruct(
                    "init",
                    new ApplyFunctionArguments<Maybe<StateSource>>(
                        Maybe<StateSource>.nothing(),
                        ImmutableList<System.Text.Json.JsonElement>.Empty),
                    stateDestinationBranches: stateDestinationBranches)))
        .AndThen(stateShimSuccess => ParseAgentResponseFromStateShimResponse(stateShimSuccess)
            .MapError(err => "Failed to parse agent response from state shim response: " + err));

    /// <summary>
    /// Ends the session; only the first call takes effect and later calls return at once. Order
    /// matters: it cancels task work, drains the recording store queue, disposes the store and logs
    /// the result entry, which stops further log writes. It then reports the finish to the server.
    /// </summary>
    public void FinishSessionWithReason(PlaySessionFinishReason finishReason)
    {
        if (FinishReason is not null)
            return;

        FinishReason = finishReason;

        appSessionTaskCancellationTokenSource.Cancel();

        // Loops until the store's queue is empty, reducing and storing in batches each time, so
        // the recording covers every processed event.
        while (0 < eventStore.QueueLength)
        {
            EventStoreReduceAndStoreNextAgentEventsFromQueue(storeAllRemaining : true);
        }

        Dispose();

        // This entry goes through the asynchronous queue. Once its batch is written,
        // appendLogBatch drops every later entry.
        addSessionLogEntry(
            new PlaySessionLogEntry
            {
                RunBotProcessResult = new PlaySessionLogEntry.SessionResultStructure(sessionCustomName, OnlineSessionId, finishReason)
            });

        if (0 < OnlineSessionId?.Length)
        {
            try
            {
                // Sends the last status text with the finish request and waits at most 3 seconds
                // for the request task.
                PlaySessionReactor.RequestToReactor(
                    new RunAppRequestStruct.FinishOnlineSessionRequest(
                        new UpdateOnlineSessionStruct(
                            SessionId: OnlineSessionId,
                            StatusText: LastBotStep?.Core.ParsedBotResponse.StatusTextFromBot ?? "",
                            Maybe.NothingFromNull<string>(null))))
                    .Wait(TimeSpan.FromSeconds(3));
            }
            catch
            {
                // Ignore exceptions as likely transient or irrelevant.
            }
        }
    }

    /// <summary>
    /// Performs a helper-process request, acquiring input focus first when the request demands it.
    /// The focus is requested with the bot's maximum delay. If acquiring took longer than that, the
    /// request is not run and a failure is returned. Whenever focus was granted, it is released and
    /// a release entry with hold and full-cycle durations is logged.
    /// </summary>
    Result<TaskResult.RequestToVolatileProcessError, TaskResult.RequestToVolatileProcessComplete> PerformTaskRequestToVolatileProcessConsideringInputFocus(
        string agentTaskId,
        BotInterface.Task.RequestToVolatileProcessConsideringInputFocusStructure requestToVolatileProcessConsideringInputFocus)
    {
        if (requestToVolatileProcessConsideringInputFocus is BotInterface.Task.RequestToVolatileProcessConsideringInputFocusStructure.RequestRequiringInputFocus requestRequiringInputFocus)
        {
            var acquireInputFocus = requestRequiringInputFocus.Value.acquireInputFocus;
            var requestToVolatileProcess = requestRequiringInputFocus.Value.request;

            // Both the focus settings and the inner request must be present; a request missing
            // either throws.
            if (acquireInputFocus is null || requestToVolatileProcess is null)
                throw new NotImplementedException("Unsupported shape of requestToVolatileProcessConsideringInputFocus");

            PlaySessionLogEntry.AcquiredInputFocusStructure? acquiredInputFocusLogEntry = null;

            // Machine-relative time is recorded so the release log can compute how long focus was
            // held.
            var acquireBeginMachineTimeMilli =
            (long)MachineClock.GetMachineRelativeTime().TotalMilliseconds;

            var acquireStopwatch = Stopwatch.StartNew();

            Result<string, RequestInputFocusResponse> requestInputFocus()
            {
                return inputFocusScheduling.RequestInputFocus(
                    TimeSpan.FromMilliseconds(acquireInputFocus.maximumDelayMilliseconds));
            }

            var requestFocusResult = requestInputFocus();

            acquireStopwatch.Stop();

            var acquireInputFocusDurationMilliseconds = acquireStopwatch.ElapsedMilliseconds;

            // Builds the failure result. The error text fills both message fields, and the remote
            // response string is included when the focus request itself succeeded.
            Result<TaskResult.RequestToVolatileProcessError, TaskResult.RequestToVolatileProcessComplete> failedToAcquireInputFocus(string error) =>
            Result<TaskResult.RequestToVolatileProcessError, TaskResult.RequestToVolatileProcessComplete>.err(new TaskResult.RequestToVolatileProcessError.FailedToAcquireInputFocus(
                new TaskResult.FailedToAcquireInputFocusStructure(
                error,
                error,
                requestFocusResult.Unpack(
                    fromErr: _ => "",
                    fromOk: ok => ok.remoteResponseString ?? ""),
                acquireStopwatch.ElapsedMilliseconds,
                null)));

            return
                requestFocusResult
                .Unpack(
                fromErr: error =>
                {
                    return failedToAcquireInputFocus(
                        "Failed to acquire input focus: " + error);
                },
                fromOk: ok =>
                {
                    // A successful transport reply without a success payload still counts as a
                    // failure to acquire.
                    if (ok.success is not { } requestInputFocusSuccess)
                    {
                        return failedToAcquireInputFocus(
                            "Response field success is null");
                    }

                    try
                    {
                        lastAcquireInputFocusSuccess = requestInputFocusSuccess.acquireInputFocusSuccess;

                        acquiredInputFocusLogEntry = new PlaySessionLogEntry.AcquiredInputFocusStructure(
                                agentTaskId,
                                requestInputFocusSuccess.acquireInputFocusSuccess,
                                acquireBeginMachineTimeMilli);

                        var acquireElapsedMilliseconds = acquireStopwatch.ElapsedMilliseconds;

                        // The limit is rechecked after focus was granted. For example, a 500 ms
                        // limit with a 620 ms acquire returns failure, and the finally block still
                        // releases focus.
                        if (acquireInputFocus.maximumDelayMilliseconds < acquireElapsedMilliseconds)
                        {
                            return
                                failedToAcquireInputFocus(
                                    "Exceeded time limit of " + acquireInputFocus.maximumDelayMilliseconds + " ms: Took " + acquireStopwatch.ElapsedMilliseconds + " ms");
                        }

                        var performTaskResult =
                        PerformTaskRequestToVolatileProcess(requestToVolatileProcess);

                        // Adds the time spent acquiring focus to the completed request result.
                        return
                        performTaskResult.Map(resultOk =>
                                resultOk with
                                {
                                    acquireInputFocusDurationMilliseconds = acquireInputFocusDurationMilliseconds
                                });
                    }
                    finally
                    {
                        // Runs for every outcome once focus was granted, so focus is never kept
                        // after this method returns.
                        var startReleaseMachineTime =
                            (long)MachineClock.GetMachineRelativeTime().TotalMilliseconds;

                        requestInputFocusSuccess.releaseInputFocus();

                        var releaseEndMachineTime =
                            (long)MachineClock.GetMachineRelativeTime().TotalMilliseconds;

                        addSessionLogEntry(
                            new PlaySessionLogEntry
                            {
                                ReleasedInputFocus = new PlaySessionLogEntry.ReleasedInputFocusStructure(
                                    acquisitionEntry: acquiredInputFocusLogEntry,
                                    releaseEndMachineTimeMilliseconds: releaseEndMachineTime,
                                    timespanFromAcquisitionToReleaseMinMilliseconds: startReleaseMachineTime - acquiredInputFocusLogEntry?.acquireBeginMachineTimeMilliseconds,
                                    timespanFromAcquisitionToReleaseMaxMilliseconds: releaseEndMachineTime - acquiredInputFocusLogEntry?.acquireBeginMachineTimeMilliseconds)
                            });
                    }
                });
        }

        // Any other shape is cast to the no-focus variant; a shape that is neither throws an
        // InvalidCastException.
        return PerformTaskRequestToVolatileProcess(
            ((BotInterface.Task.RequestToVolatileProcessConsideringInputFocusStructure.RequestNotRequiringInputFocus)requestToVolatileProcessConsideringInputFocus).Value);
    }

    /// <summary>
    /// Iterates over a copy so completed tasks can be removed during the loop. The first faulted
    /// task found is rethrown, which ContinueSession turns into a runtime-exception finish.
    /// </summary>
    void CleanUpBotTasksAndPropagateExceptions()
    {
        foreach (var (botTask, task) in activeBotTasks.ToList())
        {
            if (task.Exception is not null)
            {
                throw new Exception(
                    "Bot task '" + botTask.taskId + "' has failed with exception",
                    task.Exception);
            }

            if (task.IsCompleted)
                activeBotTasks.TryRemove(botTask, out _);
        }
    }

    /// <summary>
    /// The moving average of state-size estimates uses at most the 40 most recent samples.
    /// </summary>
    static int EstimatedResultingStateSizesSampleCountLimit => 40;

    /// <summary>
    /// Instance wrapper around the static step. On success it records the step as LastBotStep and
    /// starts the requested tasks. It also schedules a recording-store batch in the background and
    /// logs the step. On any exception it logs the exception text and returns an error instead of
    /// throwing.
    /// </summary>
    Result<string, BotStepReport> ProcessAgentEvent(AgentEvent agentEvent)
    {
        var eventTime = DateTimeOffset.UtcNow;

        try
        {
            // The first step starts from an empty size history.
            var stateBefore =
                LastBotStep?.Core.StateAfterEvent ?? PlaySessionStateUpdatedWithAgentEvent.Init;

            return
                ProcessAgentEvent(
                    agentEvent,
                    process,
                    eventStore,
                    stateBefore: stateBefore)
                .Map(botStepCore =>
                {
                    var stepReport =
                        new BotStepReport(
                            time: DateTimeOffset.UtcNow,
                            sessionAgeMilliseconds: sessionClock.ElapsedMilliseconds,
                            botStepCore);

                    // This must run before the step is returned. LastBotStep is read by the finish
                    // checks and the idle timer, and the bot's tasks start here.
                    MutateAfterProcessAgentEventResponse(stepReport);

                    // Reduces and stores only the next batch, not all remaining events, so a
                    // single step does not block on recording.
                    RunOtherTask(
                        "ProcessAgentEvent.InitStore",
                        () => EventStoreReduceAndStoreNextAgentEventsFromQueue(storeAllRemaining: false),
                        appendLogEntryOnlyIfTaskFails: true);

                    addSessionLogEntry(
                        new PlaySessionLogEntry
                        {
                            ProcessAgentEventReport = new PlaySessionLogEntry.ProcessAgentEventReportStruct(
                                timeInSessionMilli: sessionClock.ElapsedMilliseconds,
                                time: eventTime,
                                Recording: botStepCore.Recording,
                                exceptionToString: null)
                        });

                    return stepReport;
                });
        }
        catch (Exception exception)
        {
            addSessionLogEntry(
                new PlaySessionLogEntry
                {
                    ProcessAgentEventReport = new PlaySessionLogEntry.ProcessAgentEventReportStruct(
                        timeInSessionMilli: sessionClock.ElapsedMilliseconds,
                        time: eventTime,
                        Recording: null,
                        exceptionToString: exception.ToString())
                });

            return Result<string, BotStepReport>.err("Failed to process player agent event: " + exception.ToString());
        }
    }

    /// <summary>
    /// Applies one event on "main" and writes back to "main", then parses the response. It also
    /// estimates the resulting state size, updates the size history, and hands the event to the
    /// recording store. A failed apply throws; the instance wrapper catches it.
    /// </summary>
    public static Result<string, BotStepReportCore> ProcessAgentEvent(
        AgentEvent agentEvent,
        IDisposableProcessWithStringInterface process,
        PlaySessionRecordingReducingStore eventStore,
        PlaySessionStateUpdatedWithAgentEvent stateBefore)
    {
        var processingDurationMilliseconds = (int?)null;

        var processEventStopwatch = Stopwatch.StartNew();

        var processFromHostAppendResult =
            ApplyAgentEventOnBranch(agentEvent, MainBranch, [MainBranch], process);

        var processFromHostRequestOk =
            processFromHostAppendResult
            .Extract(err => throw new Exception("Failed processing agent event: " + err));

        processEventStopwatch.Stop();
        processingDurationMilliseconds = (int)processEventStopwatch.ElapsedMilliseconds;

        return ParseAgentEventResponse(processFromHostRequestOk)
            .Map(parsedBotResponse =>
            {
                var sizeEstimateStopwatch = Stopwatch.StartNew();

                // The size estimate may fail; in that case the size is null and the error text is
                // kept for the recording report.
                var sizeEstimate =
                    StateShim.EstimateSerializedStateLengthOnBranch(process, MainBranch);

                sizeEstimateStopwatch.Stop();

                var resultingStateSize =
                    sizeEstimate.Unpack(
                        fromErr: _ => (int?)null,
                        fromOk: ok => (int)ok);

                var resultingStateSizeMovingAverage = (int?)null;

                // When no size is available, the history passes through unchanged and the moving
                // average stays null.
                var processAgentEventEstimatedResultingStateSizes = stateBefore.ProcessAgentEventEstimatedResultingStateSizes;

                if (resultingStateSize is not null)
                {
                    // Keeps the last 40 previous samples and appends the new one. The list can
                    // hold 41 entries, but the average below uses only its last 40.
                    var resultingStateSizes = new List<int>();

                    foreach (var estimatedStateSize in processAgentEventEstimatedResultingStateSizes.TakeLast(EstimatedResultingStateSizesSampleCountLimit))
                    {
                        resultingStateSizes.Add(estimatedStateSize);
                    }

                    resultingStateSizes.Add(resultingStateSize.Value);

                    processAgentEventEstimatedResultingStateSizes = resultingStateSizes;

                    var sample =
                        processAgentEventEstimatedResultingStateSizes.TakeLast(EstimatedResultingStateSizesSampleCountLimit).ToImmutableList();

                    // Integer average with truncation. For example, previous sizes 100 and 200
                    // plus a new 301 sum to 601, and 601 / 3 gives 200.
                    resultingStateSizeMovingAverage = sample.Sum() / sample.Count;
                }

                // The event and the shim exchange are queued for reduction and storage. The
                // returned report goes into the step's recording entry.
                var eventStoreEnqueueReport = eventStore.Enqueue(
                    new PlaySessionRecordingReducingStore.ProcessedAgentEventToReduceAndStore(
                        originalAgentEvent: agentEvent,
                        processFromHostRequestToAppendEventOk: processFromHostRequestOk,
                        calculatedResultingState: resultingStateSize));

                var resultingStateSizeSerializationError =
                    sizeEstimate.Unpack(
                        fromErr: err => err,
                        fromOk: _ => (string?)null);

                // The size reported here is the length of the serialized request string.
                var serializedRequestLength = processFromHostRequestOk.serializedRequest.Length;

                var serializeRequestTimeInMilliseconds = processFromHostRequestOk.serializeTimeInMilliseconds;

                var stateAfter =
                    stateBefore with
                    {
                        ProcessAgentEventEstimatedResultingStateSizes =
                            processAgentEventEstimatedResultingStateSizes
                    };

                return new BotStepReportCore(
                    processFromHostRequestOk.response,
                    parsedBotResponse,
                    StateAfterEvent: stateAfter,
                    Recording:
                    new PlaySessionLogEntry.ProcessAgentEventRecordingReportStruct(
                        serializeRequestTimeInMilliseconds: serializeRequestTimeInMilliseconds,
                        serializedRequestLength: serializedRequestLength,
                        processEventTimeInMilliseconds: processingDurationMilliseconds,
                        estimatedSerializedStateLength: resultingStateSize,
                        estimateSerializedStateLengthTimeInMilliseconds: (int)sizeEstimateStopwatch.ElapsedMilliseconds,
                        estimateSerializedStateLengthError: resultingStateSizeSerializationError,
                        estimatedSerializedStateAverageLength: resultingStateSizeMovingAverage,
                        serializedResponse: processFromHostRequestOk?.serializedResponse,
                        EnqueueEventReport: eventStoreEnqueueReport));
            });
    }

    /// <summary>
    /// Records the step and applies its response under continueSessionLock, so ContinueSession
    /// never sees a new LastBotStep without its tasks started.
    /// </summary>
    void MutateAfterProcessAgentEventResponse(BotStepReport stepReport)
    {
        lock (continueSessionLock)
        {
            LastBotStep = stepReport;
            MutateAfterProcessAgentEventResponse(stepReport.Core.ParsedBotResponse);
        }
    }

    /// <summary>
    /// Adds performance metrics parsed from the status text, then starts each requested task. The
    /// lock is reentrant, so the nested call from the overload above is fine.
    /// </summary>
    void MutateAfterProcessAgentEventResponse(ParsedBotResponse parsedResponse)
    {
        lock (continueSessionLock)
        {
            performanceMetricsReporter.AddStepPerformanceMetrics([
                ..SimplePerformanceMetric.ParsePerformanceMetricsFromStatusText(parsedResponse.StatusTextFromBot)]);

            // In a simulation, requested tasks are never performed; the environment program
            // supplies all events instead.
            if (PreparedSession.environmentProgram is null)
            {
                foreach (var botResponseStartTask in
                    parsedResponse.BotResponseStartTasks ?? [])
                {
                    var botTask =
                        PerformAgentTaskAndEnqueueEvent(
                            botResponseStartTask,
                            appSessionTaskCancellationTokenSource.Token);

                    // A StartTask requested again replaces the earlier tracked entry.
                    activeBotTasks[botResponseStartTask] = botTask;
                }
            }
        }
    }

    /// <summary>
    /// Extracts status text and start tasks from the bot response. A finish response gives null
    /// tasks, and any other response type is an error.
    /// </summary>
    static Result<string, ParsedBotResponse> ParseAgentEventResponse(
        ProcessAgentEventInElmOk processFromHostRequestOk)
    {
        return
            processFromHostRequestOk.response switch
            {
                AgentEventResponseStructure.ContinueSession continueResponse =>
                Result<string, ParsedBotResponse>.ok(
                    new ParsedBotResponse(continueResponse.Continue.statusText, continueResponse.Continue.startTasks)),

                AgentEventResponseStructure.FinishSession finishResponse =>
                Result<string, ParsedBotResponse>.ok(
                    new ParsedBotResponse(
                        StatusTextFromBot: finishResponse.Finish.statusText,
                        BotResponseStartTasks: null)),

                _ => Result<string, ParsedBotResponse>.err("Unexpected kind of ApplyEventResponse: " + processFromHostRequestOk.response.GetType().FullName),
            };
    }

    /// <summary>
    /// Reduces the next queued events, then stores up to 5 entries through the process-store
    /// writer. Each step's outcome, including exceptions captured as text, is logged as its own
    /// entry.
    /// </summary>
    void EventStoreReduceAndStoreNextAgentEventsFromQueue(bool storeAllRemaining)
    {
        Result<string, PlaySessionLogEntry.ReduceAgentEventsReportStruct> reduceNextAgentEventsFromQueue()
        {
            try
            {
                return
                    Result<string, PlaySessionLogEntry.ReduceAgentEventsReportStruct>.ok(
                        eventStore.ReduceNextAgentEventsFromQueue(storeAllRemaining: storeAllRemaining));
            }
            catch (Exception ex)
            {
                return Result<string, PlaySessionLogEntry.ReduceAgentEventsReportStruct>.err("Failed with runtime exception:\n" + ex.ToString());
            }
        }

        Result<string, PlaySessionLogEntry.StoreAgentEventsReportStruct> storeNextAgentEventsFromQueue()
        {
            try
            {
                return
                    Result<string, PlaySessionLogEntry.StoreAgentEventsReportStruct>.ok(
                        eventStore.StoreNextAgentEventsFromQueue(storeEntryDelegate: processStoreWriter, maximumBatchSize: 5));
            }
            catch (Exception ex)
            {
                return Result<string, PlaySessionLogEntry.StoreAgentEventsReportStruct>.err("Failed with runtime exception:\n" + ex.ToString());
            }
        }

        addSessionLogEntry(
            new PlaySessionLogEntry
            {
                ReduceAgentEventsReport = reduceNextAgentEventsFromQueue()
            });

        addSessionLogEntry(
            new PlaySessionLogEntry
            {
                StoreAgentEventsReport = storeNextAgentEventsFromQueue()
            });
    }

    /// <summary>
    /// Instance shortcut that applies the event with this session's process.
    /// </summary>
    public Result<string, ProcessAgentEventInElmOk> ApplyAgentEventOnBranch(
        string sourceBranch,
        AgentEvent agentEvent,
        IReadOnlyList<string> destBranches)
    {
        return ApplyAgentEventOnBranch(agentEvent, sourceBranch, destBranches, process);
    }

    /// <summary>
    /// Calls the program's "processEvent" with the state read from sourceBranch and the event
    /// serialized to JSON as the single argument. The resulting state is written to every branch in
    /// destBranches.
    /// </summary>
    public static Result<string, ProcessAgentEventInElmOk> ApplyAgentEventOnBranch(
        AgentEvent agentEvent,
        string sourceBranch,
        IReadOnlyList<string> destBranches,
        IDisposableProcessWithStringInterface process)
    {
        var stateShimRequest = new StateShimRequestStruct.ApplyFunctionShimRequest(
                new ApplyFunctionShimRequestStruct(
                    "processEvent",
                    new ApplyFunctionArguments<Maybe<StateSource>>(
                        Maybe<StateSource>.just(new StateSource.BranchStateSource(sourceBranch)),
                        ImmutableList<JsonElement>.Empty.Add(
                            JsonSerializer.SerializeToElement(agentEvent))),
                    stateDestinationBranches: destBranches));

        return
            StateShim
            .ProcessStateShimRequest(process, stateShimRequest)
            .AndThen(ParseAgentResponseFromStateShimResponse);
    }

    /// <summary>
    /// Wraps the parsed bot response together with the shim's serialized texts and timings.
    /// </summary>
    static Result<string, ProcessAgentEventInElmOk> ParseAgentResponseFromStateShimResponse(ProcessStateShimRequestReport processStateShimRequestReport) =>
        ParseAgentResponseFromStateShimResponse(processStateShimRequestReport.Response)
        .Map(mapResponseOk =>
            new ProcessAgentEventInElmOk(
                processStateShimRequestReport.SerializeTimeInMilliseconds,
                processStateShimRequestReport.SerializedRequest,
                processStateShimRequestReport.SerializedResponse,
                mapResponseOk,
                processStateShimRequestReport.ProcessEventAndSerializeTimeInMilliseconds));

    /// <summary>
    /// Only apply-function replies are accepted. The bot response is read from resultLessStateJson,
    /// which must be present.
    /// </summary>
    static Result<string, AgentEventResponseStructure> ParseAgentResponseFromStateShimResponse(
        StateShimResponseStruct stateShimResponseStruct) =>
        stateShimResponseStruct switch
        {
            StateShimResponseStruct.ApplyFunctionShimResponse applyFunction =>
            applyFunction.Result
            .AndThen(stateShimResponseOk => stateShimResponseOk.resultLessStateJson
            .ToResult("Apply function response is missing resultLessStateJson")
            .AndThen(resultLessState =>
            {
                return
                Result<string, AgentEventResponseStructure>.ok(
                    AgentEventResponseFromJsonElement(resultLessState));
            })),

            _ => Result<string, AgentEventResponseStructure>.err("Unexpected kind of state shim response: " + stateShimResponseStruct.GetType().FullName),
        };

    /// <summary>
    /// Deserializes the JSON; only continue and finish responses pass. Anything else, including a
    /// null result, throws with the JSON text.
    /// </summary>
    internal static AgentEventResponseStructure AgentEventResponseFromJsonElement(JsonElement jsonElement)
    {
        var agentEventResponse = JsonSerializer.Deserialize<AgentEventResponseStructure>(jsonElement);

        return agentEventResponse switch
        {
            AgentEventResponseStructure.ContinueSession => agentEventResponse,

            AgentEventResponseStructure.FinishSession => agentEventResponse,

            _ => throw new NotImplementedException("Unexpected JSON for apply bot event response: " + jsonElement.ToString()),
        };
    }

    /// <summary>
    /// Live events are stamped with the session clock. In a simulation they are dropped, because
    /// only the environment program's events may reach the bot.
    /// </summary>
    void EnqueueAgentEventFromLiveRun(AgentEventAtTime eventAtTime)
    {
        if (PreparedSession.environmentProgram is not null)
            return;

        var botEvent =
            new AgentEvent(sessionClock.ElapsedMilliseconds,
            eventAtTime);

        queuedAgentEvents.Enqueue(botEvent);
    }

    /// <summary>
    /// The last inter-process search report that was logged. A report is logged again only when a
    /// different one appears.
    /// </summary>
    Result<string, SearchInstancesReport>? ipcSearchInstancesReportLastLogged = null;

    /// <summary>
    /// Newest first, because keys are session seconds.
    /// </summary>
    IEnumerable<KeyValuePair<long, ContinueOnlineSessionAttemptResult>> GetAttemptsToContinueOnlineSessionOrderedByTime() =>
        attemptsToContinueOnlineSession.OrderByDescending(timeAndResult => timeAndResult.Key);

    /// <summary>
    /// Checks the finish conditions in priority order: a finish response from the bot, then the
    /// configured length limit. After that, an online session is checked for keepalive failures,
    /// and an offline session for the 15-minute cap. Null means continue.
    /// </summary>
    PlaySessionFinishReason? GetSessionFinishReason()
    {
        var lastBotStepCore = LastBotStep?.Core;

        if (lastBotStepCore is not null)
        {
            if (GetSessionFinishReasonFromBotResponse(
                lastBotStepCore.AgentResponse)
                is { } finishReasonFromBot)
            {
                return finishReasonFromBot;
            }
        }

        if (PreparedSession.sessionLengthLimit.TotalMilliseconds <= sessionClock.ElapsedMilliseconds)
        {
            return new PlaySessionFinishReason.ConfiguredLengthLimitFinishReason();
        }

        // A session counts as online when it has a non-empty id.
        if (0 < OnlineSessionId?.Length)
        {
            // The checks below use only the newest 10 keepalive results.
            var last10AttemptsToContinueOnlineSession =
            ImmutableList.ToImmutableList(GetAttemptsToContinueOnlineSessionOrderedByTime().Take(10));

            var lastAttemptToContinueOnlineSessionResult =
            last10AttemptsToContinueOnlineSession.FirstOrDefault().Value;

            // Before any keepalive result has been recorded, the session is given 60 seconds of
            // session time before it finishes as unreachable.
            if (lastAttemptToContinueOnlineSessionResult == null)
            {
                if (60_000 < sessionClock.ElapsedMilliseconds)
                {
                    return new PlaySessionFinishReason.FailedToContinueOnlineSessionFinishReason("Failed to get response from server.");
                }

                return null;
            }

            // The most recent attempt succeeding is enough to continue, regardless of earlier
            // failures.
            if (!lastAttemptToContinueOnlineSessionResult.IsFailed)
            {
                return null;
            }

            // A rejection from the server ends the session immediately, unlike an exception.
            if (lastAttemptToContinueOnlineSessionResult.FailedWithResponseFromServer is not null)
            {
                return new PlaySessionFinishReason.FailedToContinueOnlineSessionFinishReason("Got response from server: " + lastAttemptToContinueOnlineSessionResult.FailedWithResponseFromServer.error);
            }

            // Counts only recorded attempts, so when fewer than 10 exist, all of them failing is
            // enough to finish.
            if (last10AttemptsToContinueOnlineSession.All(attemptResult => attemptResult.Value.IsFailed))
            {
                return new PlaySessionFinishReason.FailedToContinueOnlineSessionFinishReason(
                    "The last " + last10AttemptsToContinueOnlineSession.Count + " attempts to continue the online session failed. The last attempt failed with following exception:\n" + lastAttemptToContinueOnlineSessionResult.FailedWithException?.ToString());
            }
        }
        else
        {
            // Offline sessions stop after OfflineSessionMaximumDuration even when the configured
            // limit is longer.
            if (OfflineSessionMaximumDuration < sessionClock.Elapsed)
            {
                return new PlaySessionFinishReason.OfflineSessionLengthLimitFinishReason();
            }
        }

        return null;
    }

    /// <summary>
    /// Maps the bot response kind to a finish reason: none for continue, a bot finish for finish,
    /// and an exception for anything else.
    /// </summary>
    static PlaySessionFinishReason? GetSessionFinishReasonFromBotResponse(
        AgentEventResponseStructure response)
    {
        return response switch
        {
            AgentEventResponseStructure.ContinueSession => null,

            AgentEventResponseStructure.FinishSession => new PlaySessionFinishReason.BotResponseFinishReason(),

            _ => throw new NotImplementedException(),
        };
    }

    /// <summary>
    /// Outcome of one keepalive request. Exactly one field is set by ContinueSession: an exception,
    /// a server rejection, or a success marker.
    /// </summary>
    class ContinueOnlineSessionAttemptResult
    {
        public Exception? FailedWithException;

        public FailedToUpdateOnlineSessionStruct? FailedWithResponseFromServer;

        public object? Succeeded;

        /// <summary>
        /// Any result without the success marker is a failure, whether it came from an exception or
        /// from the server.
        /// </summary>
        public bool IsFailed => Succeeded is null;
    }

    public static TimeSpan OfflineSessionMaximumDuration => TimeSpan.FromMinutes(15);

    /// <summary>
    /// Sends a request to a helper process and times it. Exception and return value are reported as
    /// text, or as nothing when absent. An unknown id gives ProcessNotFound without running
    /// anything.
    /// </summary>
    Result<TaskResult.RequestToVolatileProcessError, TaskResult.RequestToVolatileProcessComplete> PerformTaskRequestToVolatileProcess(
        BotInterface.Task.RequestToVolatileProcessStructure requestToVolatileProcess)
    {
        if (!volatileProcesses.TryGetValue(requestToVolatileProcess.processId, out var volatileProcess))
            return Result<TaskResult.RequestToVolatileProcessError, TaskResult.RequestToVolatileProcessComplete>.err(
                new TaskResult.RequestToVolatileProcessError.ProcessNotFound());

        var processRequestStopwatch = Stopwatch.StartNew();

        var programReturnValue =
        volatileProcess.ProcessRequest(requestToVolatileProcess.request);

        processRequestStopwatch.Stop();

        return Result<TaskResult.RequestToVolatileProcessError, TaskResult.RequestToVolatileProcessComplete>.ok(
            new TaskResult.RequestToVolatileProcessComplete(
                Maybe.NothingFromNull(programReturnValue.Exception?.ToString()),
                Maybe.NothingFromNull(programReturnValue.ReturnValue?.ToString()),
                processRequestStopwatch.ElapsedMilliseconds,
                -1));
    }

    /// <summary>
    /// Serializes ContinueSession with the updates that follow each bot response.
    /// </summary>
    private readonly object continueSessionLock = new();

    public static string MainBranch => "main";

    /// <summary>
    /// Drives the session one tick. It logs process expenses at most about once a minute and logs
    /// new inter-process search reports. It sends keepalives when the user recently confirmed, then
    /// checks finish conditions. Finally it processes one queued event, or queues a time-arrived
    /// event when due. Exceptions inside the locked part finish the session.
    /// </summary>
    public void ContinueSession(bool pauseBot, Func<bool, bool>? overrideUserConfirmedNotFinished = null)
    {
        LastRunningBotStopwatch = Stopwatch.StartNew();

        // The "is not < 60" test is true when no snapshot was taken yet (null) or at least 60
        // seconds have passed. The check repeats inside the task because several ticks may
        // schedule it.
        if (lastOSProcessExpensesLogEntry?.Elapsed.TotalSeconds is not < 60)
        {
            RunOtherTask(
                "ContinueSession.RecordOSProcessExpenses",
                () =>
                {
                    if (lastOSProcessExpensesLogEntry?.Elapsed.TotalSeconds is not < 60)
                    {
                        lastOSProcessExpensesLogEntry = Stopwatch.StartNew();

                        // A snapshot is logged only when the platform returns one.
                        if (DotNetPlatform.DotNetPlatform.OSProcessExpensesSnapshot(Process.GetCurrentProcess()) is { } snapshot)
                        {
                            addSessionLogEntry(
                                new PlaySessionLogEntry
                                {
                                    HostProcessExpensesSnapshot = snapshot
                                });
                        }
                    }
                },
                appendLogEntryOnlyIfTaskFails: true);
        }

        lock (continueSessionLock)
        {
            // Confirmation counts when the UI touched the stopwatch in the last 4 seconds. The
            // optional override receives that value and may replace it.
            var overridableUserConfirmedNotFinished = uiConfirmedNotFinishedLastTime.Elapsed < TimeSpan.FromSeconds(4);

            if (overrideUserConfirmedNotFinished is not null)
                overridableUserConfirmedNotFinished = overrideUserConfirmedNotFinished(overridableUserConfirmedNotFinished);

            try
            {
                // Once finished, ticks do nothing.
                if (FinishReason is not null)
                    return;

                // Done before anything else, so a failed bot task finishes the session before more
                // events are processed.
                CleanUpBotTasksAndPropagateExceptions();

                {
                    if (inputFocusScheduling?.LastSearchForInstances is { } ipcSearchInstancesReport &&
                        ipcSearchInstancesReport != ipcSearchInstancesReportLastLogged)
                    {
                        addSessionLogEntry(
                            new PlaySessionLogEntry
                            {
                                SearchedInstancesForInterProcessCommunication = ipcSearchInstancesReport,
                                SessionInputFocusSchedulingReport = InputFocusSchedulingCompileReport()
                            });

                        ipcSearchInstancesReportLastLogged = ipcSearchInstancesReport;
                    }
                }

                // Keepalives are sent only for online sessions and only while the user is
                // confirmed present.
                if (0 < OnlineSessionId?.Length && overridableUserConfirmedNotFinished)
                {
                    var runSessionClockElapsedSeconds =
                        (long)sessionClock.Elapsed.TotalSeconds;

                    var sessionClockElapsedSecondsSinceLastUpdateSessionRequestToReactor =
                        runSessionClockElapsedSeconds - lastUpdateSessionRequestToReactorTimeInSeconds;

                    // The newest key in the attempt dictionary, or 0 when empty.
                    var indexOfLastAttempt =
                        attemptsToContinueOnlineSession.Keys.DefaultIfEmpty(0).Max();

                    var lastAttemptResult =
                        GetAttemptsToContinueOnlineSessionOrderedByTime().FirstOrDefault().Value;

                    var lastAttemptFailed =
                        lastAttemptResult?.IsFailed ?? false;

                    // True when the newest recorded result belongs to the most recently sent
                    // request.
                    var asapRetryGivenSuccess =
                        indexOfLastAttempt == lastUpdateSessionRequestToReactorTimeInSeconds;

                    // A 10-second gap applies when the newest request has a successful result;
                    // otherwise the gap is 60 seconds. At session start both values are 0 with no
                    // result, so the first keepalive goes out at 10 seconds.
                    var requestGap =
                        !lastAttemptFailed && asapRetryGivenSuccess ? 10 : 60;

                    if (requestGap <= sessionClockElapsedSecondsSinceLastUpdateSessionRequestToReactor)
                    {
                        // Set before the request runs, so ticks during a slow request do not send
                        // duplicates.
                        lastUpdateSessionRequestToReactorTimeInSeconds =
                            runSessionClockElapsedSeconds;

                        ContinueOnlineSessionAttemptResult requestToContinueSession()
                        {
                            try
                            {
                                // Waits at most the reactor timeout plus one second; a timeout or
                                // other exception becomes a failed attempt.
                                var requestToReactorResult =
                                PlaySessionReactor.RequestToReactor(
                                    new RunAppRequestStruct.ContinueOnlineSessionRequest(
                                        new UpdateOnlineSessionStruct(
                                            SessionId: OnlineSessionId,
                                            StatusText: PlaySessionReactor.TruncateWithEllipsis(LastBotStep?.Core?.ParsedBotResponse.StatusTextFromBot ?? "", 10000) ?? "",
                                            Maybe.NothingFromNull<string>(null))))
                                    .TimeoutAfter(PlaySessionReactor.RequestToReactorTimeout.Add(TimeSpan.FromSeconds(1))).Result;

                                // Unknown response shapes throw here and are recorded as a failed
                                // attempt through the catch below.
                                return
                                    requestToReactorResult switch
                                    {
                                        RunAppResponseStruct.FailedToUpdateOnlineSession failedToUpdateOnlineSession =>
                                        new ContinueOnlineSessionAttemptResult
                                        { FailedWithResponseFromServer = failedToUpdateOnlineSession.Failed },

                                        RunAppResponseStruct.UpdatedOnlineSession =>

                                        new ContinueOnlineSessionAttemptResult
                                        { Succeeded = new object() },

                                        _ =>
                                        throw new NotImplementedException("Unknown response shape: " + JsonSerializer.Serialize(requestToReactorResult))
                                    };
                            }
                            catch (Exception requestException)
                            {
                                return new ContinueOnlineSessionAttemptResult { FailedWithException = requestException };
                            }
                        }

                        RunOtherTask(
                            "ContinueSession.AttemptToContinueOnlineSession",
                            action: () =>
                            {
                                // The result is stored under the second the request was sent,
                                // which makes asapRetryGivenSuccess true once it arrives.
                                attemptsToContinueOnlineSession =
                                attemptsToContinueOnlineSession.SetItem(
                                    runSessionClockElapsedSeconds,
                                    requestToContinueSession());
                            },
                            appendLogEntryOnlyIfTaskFails: false);
                    }
                }

                // Pausing or lacking recent confirmation skips event processing, but keepalives
                // above still run.
                if (pauseBot || !overridableUserConfirmedNotFinished)
                    return;

                var timeNow = DateTimeOffset.UtcNow;

                var millisecondsSinceLastBotStep =
                    timeNow.ToUnixTimeMilliseconds() - LastBotStep?.time.ToUnixTimeMilliseconds();

                // Finish conditions are checked before each event, so a bot finish response or an
                // expired limit stops the session before more events reach the bot.
                var sessionFinishReason = GetSessionFinishReason();

                if (sessionFinishReason is not null)
                {
                    FinishSessionWithReason(sessionFinishReason);
                    return;
                }

                // At most one event is processed per tick; a failed step throws and finishes the
                // session with the runtime exception.
                if (queuedAgentEvents.TryDequeue(out var queuedAgentEvent))
                {
                    ProcessAgentEvent(queuedAgentEvent)
                        .Extract(err => throw new Exception(err));

                    return;
                }

                // A simulation finishes once its event queue is empty.
                if (PreparedSession.environmentProgram is not null)
                {
                    FinishSessionWithReason(
                        new PlaySessionFinishReason.SimulationCompleteFinishReason());
                    return;
                }

                // Due when the bot's last continue response named a notify time that the session
                // clock has passed. It is false when there is no step yet or after a finish
                // response.
                bool regularCheckDue()
                {
                    return
                    LastBotStep?.Core.AgentResponse switch
                    {
                        null =>
                        false,

                        AgentEventResponseStructure.FinishSession =>
                        false,

                        AgentEventResponseStructure.ContinueSession continueSessionResponse =>
                        continueSessionResponse.Continue.notifyWhenArrivedAtTime
                        .Map(notifyWhenArrivedAtTime => notifyWhenArrivedAtTime.timeInMilliseconds < sessionClock.ElapsedMilliseconds)
                        .WithDefault(false),

                        _ =>
                        throw new NotImplementedException()
                    };
                }

                // Also fires when no bot step exists, because the null difference fails "< 10000".
                // For example, 12 seconds since the last step with no notify time queues a
                // time-arrived event.
                if (regularCheckDue() || !(millisecondsSinceLastBotStep < 10000))
                {
                    EnqueueAgentEventFromLiveRun(
                        new AgentEventAtTime.TimeArrivedEvent());
                }
            }
            catch (Exception exception)
            {
                FinishSessionWithReason(
                    new PlaySessionFinishReason.RuntimeExceptionFinishReason(exception.ToString()));
            }
        }
    }

    /// <summary>
    /// A user stop goes through the same single-entry finish path as every other reason.
    /// </summary>
    public void UserStoppedSession()
    {
        FinishSessionWithReason(
            new PlaySessionFinishReason.UserStoppedFinishReason());
    }

    /// <summary>
    /// Runs one bot task, then queues its result to the bot as a task-completed event and logs the
    /// task's duration in session time. In a simulation the event is dropped.
    /// </summary>
    async System.Threading.Tasks.Task PerformAgentTaskAndEnqueueEvent(
        StartTask startTask,
        CancellationToken cancellationToken)
    {
        var startTimeInSessionMilli =
            sessionClock.ElapsedMilliseconds;

        var taskResult =
            await StartAgentTask(startTask, cancellationToken);

        EnqueueAgentEventFromLiveRun(
            new AgentEventAtTime.TaskCompletedEvent(
                new CompletedTaskStructure(
                    StartTaskId: startTask.taskId,
                    taskResult)));

        addSessionLogEntry(
            new PlaySessionLogEntry
            {
                PerformAgentTaskReport = new PlaySessionLogEntry.PerformAgentTaskReportStructure(
                    agentTaskId: startTask.taskId,
                    startTimeInSessionMilli: startTimeInSessionMilli,
                    totalDurationMilli: sessionClock.ElapsedMilliseconds - startTimeInSessionMilli)
            });
    }

    /// <summary>
    /// Starts the work for one bot task and returns its result as a task. Helper-process work runs
    /// on the thread pool, window calls go through WindowsForPlayer, and random bytes are produced
    /// synchronously. An unknown task shape throws.
    /// </summary>
    System.Threading.Tasks.Task<TaskResult> StartAgentTask(
        StartTask startTask,
        CancellationToken cancellationToken)
    {
        switch (startTask.task)
        {
            case BotInterface.Task.CreateVolatileProcess createVolatileProcess:
                return
                    Task.Run<TaskResult>(() =>
                    {
                        try
                        {
                            var volatileProcess =
                            new VolatileProcess(
                                getFileFromHashSHA256: hash => PreparedSession.getFileFromHashSHA256(hash),
                                programCode: createVolatileProcess.Value.programCode,
                                scriptGlobals: ScriptGlobals);

                            // The id is taken only after the process was built, so a failed build
                            // does not use up an id.
                            var volatileProcessId =
                            System.Threading.Interlocked.Increment(ref createVolatileProcessAttempts).ToString();

                            volatileProcesses[volatileProcessId] = volatileProcess;

                            return new TaskResult.CreateVolatileProcessResponse(
                                Pine.Result<TaskResult.CreateVolatileProcessErrorStructure, TaskResult.CreateVolatileProcessComplete>.ok(
                                    new TaskResult.CreateVolatileProcessComplete(volatileProcessId)));
                        }
                        catch (Exception createVolatileProcessError)
                        {
                            // Build failures are returned to the bot as an error result carrying
                            // the exception text.
                            return new TaskResult.CreateVolatileProcessResponse(
                            Result<TaskResult.CreateVolatileProcessErrorStructure, TaskResult.CreateVolatileProcessComplete>.err(
                            new TaskResult.CreateVolatileProcessErrorStructure(createVolatileProcessError.ToString())));
                        }
                    },
                    cancellationToken);

            case BotInterface.Task.ReleaseVolatileProcess releaseVolatileProcess:
                return
                    Task.Run<TaskResult>(() =>
                    {
                        // Releasing an unknown id has no effect and still completes.
                        volatileProcesses.TryRemove(releaseVolatileProcess.Value.processId, out _);

                        return new TaskResult.CompleteWithoutResult();
                    });

            case BotInterface.Task.RequestToVolatileProcess requestToVolatileProcess:
                return
                Task.Run<TaskResult>(() =>
                {
                    return new TaskResult.RequestToVolatileProcessResponse(
                        PerformTaskRequestToVolatileProcessConsideringInputFocus(
                            startTask.taskId,
                            requestToVolatileProcess.Value));
                });

            // Reading result.Result rethrows when the window call faulted, so that failure
            // surfaces through the bot task.
            case BotInterface.Task.OpenWindowRequest openWindowRequest:
                return
                WindowsForPlayer.OpenWindow(openWindowRequest.Request, cancellationToken)
                .ContinueWith(result => (TaskResult)new TaskResult.OpenWindowResponse(result.Result));

            case BotInterface.Task.InvokeMethodOnWindowRequest invokeMethodOnWindowRequest:
                return
                WindowsForPlayer.InvokeMethodOnWindow(invokeMethodOnWindowRequest.WindowId, invokeMethodOnWindowRequest.Method, cancellationToken)
                .ContinueWith(result => (TaskResult)new TaskResult.InvokeMethodOnWindowResponse(invokeMethodOnWindowRequest.WindowId, result.Result));

            case BotInterface.Task.RandomBytesRequest randomBytes:

                using (var rng = RandomNumberGenerator.Create())
                {
                    // One cryptographic random byte per requested count, each handed to the bot as
                    // an integer from 0 to 255.
                    byte[] randomBytesBuffer = new byte[randomBytes.Count];
                    rng.GetBytes(randomBytesBuffer);

                    var randomIntegers =
                    ImmutableArray.ToImmutableArray(randomBytesBuffer.Select(b => (int)b));

                    return System.Threading.Tasks.Task.FromResult((TaskResult)new TaskResult.RandomBytesResponse(randomIntegers));
                }

            default:
                throw new NotImplementedException("Unexpected task structure.");
        }
    }

    /// <summary>
    /// Applies new settings immediately on "main" at the current session time, bypassing the event
    /// queue.
    /// </summary>
    public Result<string, BotStepReport> ChangeBotSettings(
        string botSettings)
    {
        return ProcessAgentEvent(
            new AgentEvent(
                sessionClock.ElapsedMilliseconds,
                new AgentEventAtTime.BotSettingsChangedEvent(botSettings)));
    }

    /// <summary>
    /// Dry-runs the settings on a copy of "main" written only to the "discard" branch, so the
    /// session state is unchanged. Continue yields the status text as success; finish yields it as
    /// an error.
    /// </summary>
    public Result<string, Result<string, string>> TestBotSettingsBasedOnCurrentBotState(
        string botSettings) =>
        ApplyAgentEventOnBranch(
            sourceBranch: MainBranch,
            new AgentEvent(
                0,
                new AgentEventAtTime.BotSettingsChangedEvent(botSettings)),
            destBranches: ["discard"])
        .Map(applyEventOk =>
        {
            return applyEventOk.response switch
            {
                AgentEventResponseStructure.ContinueSession continueResponse =>
                Result<string, string>.ok(continueResponse.Continue.statusText),

                AgentEventResponseStructure.FinishSession finishResponse =>
                Result<string, string>.err(finishResponse.Finish.statusText),

                _ => Result<string, string>.err("Unexpected kind of apply event response: " + applyEventOk.GetType().FullName),
            };
        });

    /// <summary>
    /// Returns the JSON text of the state currently on "main".
    /// </summary>
    public Result<string, string> SerializeStateFromMainBranch() =>
        StateShim.GetSerializedState(process, MainBranch)
        .Map(asJson => asJson.ToString());

    /// <summary>
    /// Case-insensitive prefix check; a null source is never public.
    /// </summary>
    public static bool SourceIsPublic(string source) =>
        new[] { "http:", "https:" }.Any(publicPattern =>
            source?.ToLowerInvariant()?.StartsWith(publicPattern) ?? false);

    /// <summary>
    /// Fields are serialized and null members skipped, so each log line carries only the parts its
    /// entry set.
    /// </summary>
    public static readonly JsonSerializerOptions PlaySessionLogJsonSerializeOptions =
        new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

    public int QueuedAgentEventsCount => queuedAgentEvents.Count;

    PlaySessionRecordingReducingStore eventStore { init; get; }

    IDisposableProcessWithStringInterface process { init; get; }

    ConcurrentQueue<AgentEvent> queuedAgentEvents { init; get; }

    IProcessStoreWriter processStoreWriter { init; get; }

    /// <summary>
    /// Releases the recording store and the bot process; helper processes are not touched here.
    /// </summary>
    public void Dispose()
    {
        eventStore?.Dispose();
        process?.Dispose();
    }

    /// <summary>
    /// A store where every write is ignored and every read finds nothing, for running without
    /// recording.
    /// </summary>
    public static IFileStore DiscardingEmptyFileStore =>
        new FileStoreFromWriterAndReader(
            new DelegatingFileStoreWriter(
                SetFileContent: _ => { },
                DeleteFileAtPath: _ => { },
                AppendFileContent: _ => { }),
            new EmptyFileStoreReader());

    /// <summary>
    /// Wraps the caller's scheduling so acquisitions can be counted and reported in the session
    /// log.
    /// </summary>
    public InputFocusSchedulingTracking inputFocusScheduling { init; get; }

    public BotLab.Client.GUI.EventToElmApp.InputFocusSchedulingAggregateStats InputFocusSchedulingCompileReport() =>
        inputFocusScheduling.CompileReport();

    public string? OnlineSessionId { init; get; }

    public TimeSpan SessionClockElapsed => sessionClock.Elapsed;

    private VolatileProcessScriptGlobals ScriptGlobals { init; get; }

    private IWindowsForPlayer WindowsForPlayer { init; get; }

    /// <summary>
    /// Latest bot step; null until the first event after init has been processed.
    /// </summary>
    public BotStepReport? LastBotStep { set; get; }

    /// <summary>
    /// Runs the action on the thread pool and logs its completion through the session's queued log.
    /// </summary>
    public System.Threading.Tasks.Task RunOtherTask(string taskOrigin, Action action, bool appendLogEntryOnlyIfTaskFails) =>
        RunOtherTask(taskOrigin, action, appendLogEntryOnlyIfTaskFails, appendLogEntry: addSessionLogEntry);

    /// <summary>
    /// Starts the action and attaches a continuation that logs the origin, final status and
    /// exception text. With appendLogEntryOnlyIfTaskFails set, only faulted or cancelled runs are
    /// logged. The returned task is the action's own task, not the logging continuation.
    /// </summary>
    private static System.Threading.Tasks.Task RunOtherTask(string taskOrigin, Action action, bool appendLogEntryOnlyIfTaskFails, Action<PlaySessionLogEntry> appendLogEntry)
    {
        var task = Task.Run(action);

        task.ContinueWith(task =>
        {
            if (appendLogEntryOnlyIfTaskFails && task.IsCompletedSuccessfully)
                return;

            appendLogEntry(
            new PlaySessionLogEntry
            {
                OtherTaskCompleted =
                new PlaySessionLogEntry.OtherTaskCompletedStruct(taskOrigin, task.Status, task.Exception?.ToString())
            });
        });

        return task;
    }
}
