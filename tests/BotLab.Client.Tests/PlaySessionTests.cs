/*
 * Tests of play sessions with the stand-in bot through the GUI route: a live session and its
 * controls, its recording read back and exported, the bot's settings and tasks, volatile
 * processes, and the finish reasons; and the metrics read from a bot's status text.
 */
using Pine;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using static BotLab.Client.BotInterface.TaskResult;
using static BotLab.Client.Tests.ClientTestHost;

namespace BotLab.Client.Tests;

public class PlaySessionTests
{
    /// <summary>
    /// Reads the count from status text shaped like "events received: 3, settings: a=1": it takes
    /// the part before the first comma and drops the prefix, so it gives 3. Text without that
    /// prefix gives 0, which the polls below treat as no events yet. If a prefixed field does not
    /// hold an integer, int.Parse throws.
    /// </summary>
    static int EventsReceived(JsonNode status) =>
        BotStatusText(status).StartsWith("events received: ")
        ? int.Parse(BotStatusText(status).Split(',')[0]["events received: ".Length..])
        : 0;

    [Fact]
    public async Task Live_session_runs_pauses_continues_and_ends_when_the_user_stops_it()
    {
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();

        // Ok unwraps the start reply before its control state is read. The session must be running
        // before the pause below can be checked against it.
        Assert.Equal("RunningState", ControlState(Ok(await StartSession(api, botFiles, sessionId, "a=1"))));
        await Post(api, Msg("PausePlaySession"));
        // Polls until the pause shows, so that the counts in this snapshot are taken in the paused
        // state.
        var paused = await PollStatus(api, sessionId, status => ControlState(status) is "PausedState");
        // Long enough for the bot's next notify time (1 s after its latest event) to pass.
        await Task.Delay(1500);
        // A predicate that is always true takes the next status as it is after the delay.
        var stillPaused = await PollStatus(api, sessionId, _ => true);

        Assert.Equal("PausedState", ControlState(stillPaused));
        // Equal event counts and equal queue sizes before and after the delay show that nothing
        // was delivered or queued while paused.
        Assert.Equal(EventsReceived(paused), EventsReceived(stillPaused));
        Assert.Equal((int)paused["agentEventsInQueueCount"]!, (int)stillPaused["agentEventsInQueueCount"]!);

        await Post(api, Msg("ContinuePlaySession"));
        // Continuing is proven by a count higher than the paused one, not just by the control
        // state.
        var continued = await PollStatus(api, sessionId, status => EventsReceived(status) > EventsReceived(paused));
        Assert.Equal("RunningState", ControlState(continued));
        Assert.Contains("settings: a=1", BotStatusText(continued));

        // The end reply's PlaySessionStatus event wraps the status in an array, a "Just" object
        // and another array, and the path follows that nesting.
        var ended = Event(await Post(api, Msg("EndPlaySession")), "PlaySessionStatus")[0]!["Just"]![0]!["status"]!;
        Assert.Equal("UserStoppedFinishReason", FinishReason(ended));
    }

    /// <summary>
    /// Traced: "fuel: 40.5%" keeps its inner period because a digit follows it. Comma and newline
    /// separate the pairs. "idle. next" stops at the period before the space, so "next" is dropped.
    /// </summary>
    [Fact]
    public void Status_text_metrics_keep_a_decimal_value_whole_and_end_a_value_at_a_sentence_period() =>
        Assert.Equal(
            new PlaySession.SimplePerformanceMetric[] { new("fuel", "40.5%"), new("speed", "12 km/h"), new("state", "idle") },
            PlaySession.SimplePerformanceMetric.ParsePerformanceMetricsFromStatusText("fuel: 40.5%, speed: 12 km/h\nstate: idle. next"));

    [Fact]
    public async Task Recorded_session_is_listed_and_its_summary_and_events_load_back()
    {
        await using var api = StartApi();
        var (artifactId, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();
        // The session runs until the bot reports at least three events, so the recording has
        // enough to read back.
        var lastStatus = await RunRecordedSession(api, botFiles, sessionId, "a=1", status => EventsReceived(status) >= 3);

        var names = await Request(api, "ListLocalPlaySessionsNamesResponse", "ListLocalPlaySessionsNames");
        var summary = await LoadSummary(api, sessionId);
        // The result is the third element of the reply array. Index 0 must hold the first recorded
        // event.
        var firstEvent = Ok((await Request(api, "LoadSessionAgentEventByIndexResult", "LoadSessionAgentEventByIndex", sessionId, 0))[2]);
        var count = (int)summary["agentEventsCount"]!;
        // An index equal to the count is one past the last event, so it must be answered with an
        // error.
        var pastTheEnd = (await Request(api, "LoadSessionAgentEventByIndexResult", "LoadSessionAgentEventByIndex", sessionId, count))[2];

        Assert.Contains(sessionId, names[0]!.AsArray().GetValues<string>());
        Assert.Equal(ClientProgram.ClientVersionId, (string)summary["clientVersion"]!);
        Assert.Equal(Environment.MachineName, (string)summary["machineName"]!);
        Assert.Equal(artifactId, (string)Ok(summary["loadBotResult"])!);
        // The recording may hold one event more than the last status reported. With 3 received,
        // the count may be 3 or 4.
        Assert.InRange(count, EventsReceived(lastStatus), EventsReceived(lastStatus) + 1);
        // The first recorded event is the settings change carrying the settings the session
        // started with.
        Assert.Equal(
            new BotInterface.AgentEventAtTime.BotSettingsChangedEvent("a=1"),
            JsonSerializer.Deserialize<BotInterface.AgentEvent>((string)Ok(firstEvent["agentEventString"])!)!.eventAtTime);
        Assert.Contains("out of valid range", Err(pastTheEnd));
    }

    [Fact]
    public async Task Export_routes_give_the_current_summary_the_session_zip_and_the_bot_program_zip()
    {
        await using var api = StartApi();
        var (artifactId, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();
        Ok(await StartSession(api, botFiles, sessionId, "a=1"));
        await PollStatus(api, sessionId, status => EventsReceived(status) >= 1);

        // The summary is fetched while the session is still current, before it is ended below.
        var currentSummary = JsonNode.Parse(await Get(api, "/api/gui/current-play-session/export-session-summary.json"))!;
        await Post(api, Msg("EndPlaySession"));
        // The zip routes read the finished recording, so they wait until it is written.
        await WaitForRecording(sessionId);
        var sessionZip = Pine.ZipArchive.FileEntriesFromZipArchive(await Get(api, "/api/gui/session/" + sessionId + "/export-session-zip-archive"));
        var botZip = Pine.ZipArchive.FileEntriesFromZipArchive(await Get(api, "/api/gui/session/" + sessionId + "/export-bot-program-zip-archive"));

        Assert.Equal(sessionId, (string)currentSummary["sessionCustomName"]!);
        Assert.Equal(artifactId, (string)currentSummary["botId"]!);
        Assert.Contains(sessionZip, entry => entry.name.EndsWith("session-" + sessionId + ".jsonl"));
        // The artifact id is rebuilt from the exported files as the base-16 hash of their sorted
        // blob tree, so any changed, added or missing file would give another id.
        Assert.Equal(artifactId, CommonConversion.StringBase16(PineValueHashTree.ComputeHashNotSorted(
            PineValueComposition.SortedTreeFromSetOfBlobsWithCommonFilePath(botZip))));
    }

    [Fact]
    public async Task Settings_finish_ends_the_session_with_the_bots_finish_reason()
    {
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();
        // The settings text "finish" makes the bot end the session itself, which is the reason
        // checked below.
        Ok(await StartSession(api, botFiles, sessionId, "finish"));

        var finished = await PollStatus(api, sessionId, status => FinishReason(status) is not null);

        Assert.Equal("BotResponseFinishReason", FinishReason(finished));
    }

    [Fact]
    public async Task Configured_length_limit_finishes_the_session()
    {
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();
        // A limit of zero minutes is passed at once, so the session finishes without the user
        // stopping it.
        Ok(await StartSession(api, botFiles, sessionId, "a=1", sessionLengthLimitMinutes: 0));

        var finished = await PollStatus(api, sessionId, status => FinishReason(status) is not null);

        Assert.Equal("ConfiguredLengthLimitFinishReason", FinishReason(finished));
    }

    [Fact]
    public async Task Random_bytes_task_from_the_settings_completes_and_reaches_the_bot()
    {
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();
        // The settings carry a list of tasks, each with an id and a task. Here one task asks for 4
        // random bytes.
        var settings = """[{"taskId":"r1","task":{"RandomBytesRequest":[4]}}]""";

        await RunRecordedSession(api, botFiles, sessionId, settings,
            status => BotStatusText(status).EndsWith("last event: TaskCompletedEvent"));

        // Single requires exactly one completed task in the recording.
        var completed = CompletedTasks(await RecordedAgentEvents(api, sessionId)).Single();
        Assert.Equal("r1", completed.StartTaskId);
        Assert.Equal(4, Assert.IsType<RandomBytesResponse>(completed.taskResult).Bytes.Count);
    }

    [Fact]
    public async Task Volatile_process_runs_the_script_and_the_bot_receives_its_return_value()
    {
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();
        // Two tasks run in order. The first creates a process from a script that prefixes its
        // request with "echo:", and the second sends "hello" to process "1".
        var settings = new JsonArray(
            new JsonObject { ["taskId"] = "create", ["task"] = Msg("CreateVolatileProcess",
                new JsonObject { ["programCode"] = "string InterfaceToHost_Request(string r) => \"echo:\" + r;" }) },
            new JsonObject { ["taskId"] = "request", ["task"] = Msg("RequestToVolatileProcess",
                Msg("RequestNotRequiringInputFocus", new JsonObject { ["processId"] = "1", ["request"] = "hello" })) });

        // The last event alone could come from the first task. Waiting also for no active tasks
        // and an empty queue ensures both tasks are done before the recording is read.
        await RunRecordedSession(api, botFiles, sessionId, settings.ToJsonString(), status =>
            BotStatusText(status).EndsWith("last event: TaskCompletedEvent") &&
            status["activeBotTasks"]!.AsArray().Count is 0 && (int)status["agentEventsInQueueCount"]! is 0);

        var completed = CompletedTasks(await RecordedAgentEvents(api, sessionId)).ToDictionary(task => task.StartTaskId, task => task.taskResult);
        var created = Assert.IsType<CreateVolatileProcessResponse>(completed["create"]).Result;
        var response = Assert.IsType<RequestToVolatileProcessResponse>(completed["request"]).Result;
        // Process id "1" must match the id the request task addressed.
        Assert.Equal("1", Assert.IsType<Result<CreateVolatileProcessErrorStructure, CreateVolatileProcessComplete>.Ok>(created).Value.processId);
        var complete = Assert.IsType<Result<RequestToVolatileProcessError, RequestToVolatileProcessComplete>.Ok>(response).Value;
        // The script turns "hello" into "echo:hello" and throws nothing, so the exception is
        // empty.
        Assert.Equal(Maybe<string>.just("echo:hello"), complete.returnValue);
        Assert.Equal(Maybe<string>.nothing(), complete.exception);
    }

    [Fact]
    public async Task Volatile_process_whose_code_does_not_compile_answers_an_error()
    {
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();
        // Code that does not compile must come back as an error result, not as a created process.
        var settings = """[{"taskId":"bad","task":{"CreateVolatileProcess":[{"programCode":"this is not C#"}]}}]""";

        await RunRecordedSession(api, botFiles, sessionId, settings,
            status => BotStatusText(status).EndsWith("last event: TaskCompletedEvent"));

        var created = Assert.IsType<CreateVolatileProcessResponse>(CompletedTasks(await RecordedAgentEvents(api, sessionId)).Single().taskResult);
        Assert.Contains("CompilationErrorException",
            Assert.IsType<Result<CreateVolatileProcessErrorStructure, CreateVolatileProcessComplete>.Err>(created.Result).Value.exceptionText);
    }

    [Fact]
    public async Task Settings_test_accepts_settings_and_rejects_finish()
    {
        await using var api = StartApi();
        var (artifactId, botFiles) = await LoadBot(api);

        // DeepClone gives each request its own copy of the bot files, since a JsonNode can belong
        // to only one parent.
        Task<JsonArray> TestSettings(string settings) =>
            Request(api, "TestBotSettingsResponse", "TestBotSettingsRequest",
                new JsonObject { ["botId"] = artifactId, ["botSettings"] = settings, ["botFiles"] = botFiles.DeepClone() });

        // The second reply element holds the result: ordinary settings are accepted, while
        // "finish" is rejected.
        Assert.Contains("accepted these settings", (string)Ok((await TestSettings("x=2"))[1])!);
        Assert.Contains("rejected these settings", Err((await TestSettings("finish"))[1]));
    }
}
