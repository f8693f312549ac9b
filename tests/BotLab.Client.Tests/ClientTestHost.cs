/*
 * What the job tests share: the program's folder in a fresh temp folder, the real ClientHttpApi
 * started through ClientProgram's own start, requests posted to the GUI route as the page posts
 * them, a bot folder, and polling of a running session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Sdk;

// The tests share process-wide state: the program's folder and settings, environment variables,
// the ports from 7400. They run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BotLab.Client.Tests;

static class ClientTestHost
{
    /// <summary>
    /// Points the program's folder (under XDG_DATA_HOME on Linux) to a fresh temp folder before any
    /// test touches ClientProgram.
    /// </summary>
    [ModuleInitializer]
    internal static void UseFreshLocalAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDirectory());

    internal static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// All temp folders of one test run sit in one folder.
    /// </summary>
    static readonly string runDirectory = Path.Combine(Path.GetTempPath(), "botlab-tests-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-") + Environment.ProcessId);

    public static string TempDirectory() =>
        Directory.CreateDirectory(Path.Combine(runDirectory, Guid.NewGuid().ToString("N")[..12])).FullName;

    /// <summary>
    /// Runs git in the folder as a committer of its own; gives the trimmed output.
    /// </summary>
    public static string Git(string directory, params string[] arguments)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git",
            ["-C", directory, "-c", "user.name=Tester", "-c", "user.email=t@example.org", .. arguments]) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>
    /// Starts the GUI server as Main does, through ClientProgram.StartClientHttpApi.
    /// </summary>
    public static ClientHttpApi StartApi(
        Func<string?>? importArtifactPath = null,
        Action<string>? windowSetTitle = null,
        Func<IWindowsForPlayer>? startWindowsForPlayer = null) =>
        ClientProgram.StartClientHttpApi(
            windowSetTitle: windowSetTitle ?? (_ => { }),
            appClosedCancellationToken: CancellationToken.None,
            importArtifactPath: importArtifactPath ?? (() => null),
            startWindowsForPlayer: startWindowsForPlayer ?? (() => WindowsForPlayerStub.Instance));

    public static async Task<HttpResponseMessage> PostRaw(ClientHttpApi api, string body, string contentType = "application/json") =>
        await http.PostAsync(api.Urls.Single() + "/api/gui/request", new StringContent(body, Encoding.UTF8, contentType));

    /// <summary>
    /// Posts one message and returns the events of the answer, which must be 200.
    /// </summary>
    public static async Task<JsonArray> Post(ClientHttpApi api, JsonNode message)
    {
        using var response = await PostRaw(api, message.ToJsonString());
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode is HttpStatusCode.OK, message.ToJsonString() + " answered " + (int)response.StatusCode + ": " + body);
        return JsonNode.Parse(body)!.AsArray();
    }

    public static Task<byte[]> Get(ClientHttpApi api, string path) => http.GetByteArrayAsync(api.Urls.Single() + path);

    /// <summary>
    /// A message in the choice-type format: {"CaseName":[arguments...]}.
    /// </summary>
    public static JsonObject Msg(string caseName, params JsonNode?[] arguments) =>
        new() { [caseName] = new JsonArray(arguments) };

    /// <summary>
    /// The arguments of the one event with this case name.
    /// </summary>
    public static JsonArray Event(JsonArray events, string caseName) =>
        events.Select(e => e![caseName]).OfType<JsonArray>().SingleOrDefault() ??
        throw new XunitException("No " + caseName + " in " + events.ToJsonString());

    public static async Task<JsonArray> Request(ClientHttpApi api, string responseCase, string caseName, params JsonNode?[] arguments) =>
        Event(await Post(api, Msg(caseName, arguments)), responseCase);

    public static JsonNode Ok(JsonNode? result) =>
        result?["Ok"]?[0] ?? throw new XunitException("Expected Ok: " + result?.ToJsonString());

    public static string Err(JsonNode? result) =>
        (string?)result?["Err"]?[0] ?? throw new XunitException("Expected Err: " + result?.ToJsonString());

    public static string CaseName(JsonNode? node) => node!.AsObject().Single().Key;

    /// <summary>
    /// Writes a bot program folder: Bot.elm with its leading comment, and one more file.
    /// </summary>
    public static string WriteBotFolder(string? directory = null)
    {
        directory ??= TempDirectory();
        Directory.CreateDirectory(Path.Combine(directory, "src"));
        File.WriteAllText(Path.Combine(directory, "Bot.elm"),
            "{- A test bot.\ncatalog-tags: test\n-}\nmodule Bot exposing (init, processEvent)\n");
        File.WriteAllText(Path.Combine(directory, "src", "Helper.elm"), "module Helper exposing (..)\n");
        return directory;
    }

    public static async Task<JsonNode> LoadArtifact(ClientHttpApi api, string sourcePath) =>
        (await Request(api, "LoadArtifactResponse", "LoadArtifactFromPath", sourcePath))[0]!;

    /// <summary>
    /// Loads a bot folder written for the test; gives its artifact id and files.
    /// </summary>
    public static async Task<(string artifactId, JsonNode botFiles)> LoadBot(ClientHttpApi api)
    {
        var loaded = Ok(await LoadArtifact(api, WriteBotFolder()));
        return ((string)loaded["artifactId"]!, loaded["botFiles"]!);
    }

    public static string NewSessionId() => "test-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Starts a session as the page's template does; gives the result of StartPlaySessionResponse.
    /// </summary>
    public static async Task<JsonNode> StartSession(
        ClientHttpApi api, JsonNode botFiles, string sessionId, string botSettings,
        JsonNode? environment = null, string? onlineSessionKey = null, int sessionLengthLimitMinutes = 15) =>
        (await Request(api, "StartPlaySessionResponse", "StartPlaySession", new JsonObject
        {
            ["botFiles"] = botFiles.DeepClone(),
            ["config"] = new JsonObject
            {
                ["onlineSession"] = onlineSessionKey is not null,
                ["environment"] = environment ?? Msg("LiveAgentEnvironment"),
                ["botSettings"] = botSettings,
                ["sessionLengthLimitMinutes"] = sessionLengthLimitMinutes,
                ["pauseBotKeyCodes"] = new JsonArray(17, 18),
                ["detailedSessionRecording"] = true,
            },
            ["onlineSessionKey"] = onlineSessionKey is null ? Msg("Nothing") : Msg("Just", onlineSessionKey),
            ["sessionId"] = sessionId,
        }))[1]!;

    /// <summary>
    /// Confirms the session every 50 ms until its status meets the condition on two polls in a row;
    /// fails after 30 s with the last status.
    /// </summary>
    public static async Task<JsonNode> PollStatus(ClientHttpApi api, string sessionId, Func<JsonNode, bool> until)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        var metBefore = false;
        while (true)
        {
            var status = (await Request(api, "PlaySessionStatus", "ConfirmPlaySessionNotFinished", sessionId))[0]!["Just"]![0]!["status"]!;
            var met = until(status);
            if (met && metBefore)
                return status;
            if (deadline < DateTime.UtcNow)
                throw new XunitException("Session did not reach the expected status: " + status.ToJsonString());
            metBefore = met;
            await Task.Delay(50);
        }
    }

    public static string BotStatusText(JsonNode status) => (string)status["botStatusText"]!;

    public static string ControlState(JsonNode status) => CaseName(status["sessionControlState"]);

    public static string? FinishReason(JsonNode status) =>
        status["sessionControlState"]!["FinishedState"] is { } finished ? CaseName(finished[0]) : null;

    public static string RecordingDirectory(string sessionId) =>
        Path.Combine(ClientProgram.PlaySessionRecordingDestination, sessionId);

    /// <summary>
    /// Waits until the session log holds its last entry, the session result.
    /// </summary>
    public static async Task WaitForRecording(string sessionId)
    {
        var logPath = Path.Combine(RecordingDirectory(sessionId), "session-" + sessionId + ".jsonl");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!(File.Exists(logPath) && File.ReadAllText(logPath).Contains("RunBotProcessResult")))
        {
            Assert.True(DateTime.UtcNow < deadline, "No session result in " + logPath);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Runs a live session until its status meets the condition, ends it and waits for its
    /// recording; gives the last status before the end.
    /// </summary>
    public static async Task<JsonNode> RunRecordedSession(
        ClientHttpApi api, JsonNode botFiles, string sessionId, string botSettings, Func<JsonNode, bool> until)
    {
        Ok(await StartSession(api, botFiles, sessionId, botSettings));
        var status = await PollStatus(api, sessionId, until);
        await Post(api, Msg("EndPlaySession"));
        await WaitForRecording(sessionId);
        return status;
    }

    public static async Task<JsonNode> LoadSummary(ClientHttpApi api, string sessionId) =>
        Ok((await Request(api, "LoadPlaySessionSummaryResult", "LoadPlaySessionSummary", sessionId))[1]);

    /// <summary>
    /// The recorded agent events of a session, read back through the GUI route.
    /// </summary>
    public static async Task<IReadOnlyList<BotInterface.AgentEvent>> RecordedAgentEvents(ClientHttpApi api, string sessionId)
    {
        var count = (int)(await LoadSummary(api, sessionId))["agentEventsCount"]!;
        var events = new List<BotInterface.AgentEvent>();
        for (var index = 0; index < count; index++)
        {
            var content = Ok((await Request(api, "LoadSessionAgentEventByIndexResult", "LoadSessionAgentEventByIndex", sessionId, index))[2]);
            events.Add(JsonSerializer.Deserialize<BotInterface.AgentEvent>((string)Ok(content["agentEventString"])!)!);
        }
        return events;
    }

    public static IEnumerable<BotInterface.CompletedTaskStructure> CompletedTasks(IEnumerable<BotInterface.AgentEvent> events) =>
        events.Select(e => e.eventAtTime).OfType<BotInterface.AgentEventAtTime.TaskCompletedEvent>().Select(e => e.CompletedTask);
}
