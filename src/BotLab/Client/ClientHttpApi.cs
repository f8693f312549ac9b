/*
 * Runs a localhost web server that serves the frontend HTML and takes JSON messages from the Elm
 * interface. Each message goes through HandleMessageFromElmApp, and the response also carries any
 * events queued in the meantime. Handlers share the current play session and the pause flag with a
 * 50 ms timer, which advances that session on the thread pool. Bot preparation and session loading
 * are cached as tasks, keyed by tree hash and by session name, so repeated requests reuse earlier
 * work. A second route under the IPC prefix answers other running instances, and a middleware on
 * every request starts periodic searches for them, whose results reach the interface through the
 * event queue.
 */
using BotLab.Client.DotNetPlatform;
using BotLab.Client.GUI;
using BotLab.Client.PlaySession;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Timers;
using Pine;
using System.Runtime.InteropServices;

namespace BotLab.Client;

/// <summary>
/// Owns the running web application and the session timer; DisposeAsync stops the server and then
/// disposes the timer.
/// </summary>
public class ClientHttpApi : IAsyncDisposable
{
    /// <summary>
    /// Static, so shared by every instance in the process: maps an artifact id to the last public
    /// source it was loaded from. MessageFromElmAppLoadArtifactFromPath writes it and
    /// LastPublicProgramSourceFromTreeHash reads it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Reactor.AppSourceStruct> LastPublicProgramSourceFromTreeHashDict = new();

    /// <summary>
    /// UpdateWindowTitle calls this with the composed title, or with null when that title would be
    /// empty.
    /// </summary>
    private readonly Action<string> windowSetTitle;

    /// <summary>
    /// Checked on each timer tick; once cancellation is requested, the next tick that sees a
    /// session stops the timer.
    /// </summary>
    private readonly CancellationToken appClosedCancellationToken;

    /// <summary>
    /// Returns the path the user picked for import, or null; only non-null results are queued in
    /// explicitSourcePaths.
    /// </summary>
    private readonly Func<string?> importArtifactPath;

    /// <summary>
    /// Called once per session start, inside the preparation continuation, so it only runs when bot
    /// preparation succeeded.
    /// </summary>
    private readonly Func<IWindowsForPlayer> startWindowsForPlayer;

    private readonly WebApplication app;

    /// <summary>
    /// Built with this server's port and process id, answers the IPC route, and is handed to each
    /// real play session as its input focus scheduling.
    /// </summary>
    private readonly InterProcessCommunication.InterProcessCommunicationState interProcessCommunication;

    private readonly System.Timers.Timer continueSessionTimer;

    /// <summary>
    /// Computed once in the constructor and returned unchanged for every ReadInitialEvents message.
    /// </summary>
    private readonly IImmutableList<EventToElmApp> initEventsToElmApp;

    /// <summary>
    /// Holds events produced outside a GUI request, such as instance search snapshots; the next
    /// POST to the GUI route drains them into its response.
    /// </summary>
    private readonly ConcurrentQueue<EventToElmApp> queuedEventsToElmApp = new();

    /// <summary>
    /// Last title sent by the Elm app; UpdateWindowTitle joins it with the process id.
    /// </summary>
    private string? ElmAppLastSetWindowTitle = null;

    /// <summary>
    /// One load task per session name, kept for the life of this object; a failed load stays cached
    /// too, so later requests for that name get the same error.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<Result<string, DevTools.LocalPlaySessionCachingProxy>>> loadSessionsTasks = new();

    /// <summary>
    /// The running session, replaced on start; timer callbacks and request handlers both read it,
    /// so readers copy it to a local before checking for null.
    /// </summary>
    private PlaySessionWithBot? playSession = null;

    /// <summary>
    /// Passed to ContinueSession on every tick. The pause message and held pause keys set it; the
    /// continue message and a newly started session clear it.
    /// </summary>
    private bool pauseBot = false;

    /// <summary>
    /// Lowest port tried for this server, and the start of the 1000-port range scanned for other
    /// instances.
    /// </summary>
    private static int DefaultHttpPortBase => 7400;

    private static string InterProcessCommunicationRoutePrefix => "/api/local-ipc";

    /// <summary>
    /// Holds the single localhost URL added in the constructor.
    /// </summary>
    public ICollection<string> Urls => app.Urls;

    /// <summary>
    /// Order matters here: initial events are fixed first, then a free port is chosen, all routes
    /// and middleware are registered, the app is started, and only then does the session timer
    /// begin.
    /// </summary>
    public ClientHttpApi(
        string frontendHtml,
        Action<string> windowSetTitle,
        CancellationToken appClosedCancellationToken,
        EventToElmApp.StartArgumentsStruct? startArguments,
        IReadOnlyList<TreeNodeWithStringPath> bundledBotsTrees,
        Func<string?> importArtifactPath,
        Func<IWindowsForPlayer> startWindowsForPlayer)
    {
        this.windowSetTitle = windowSetTitle;
        this.appClosedCancellationToken = appClosedCancellationToken;
        this.importArtifactPath = importArtifactPath;
        this.startWindowsForPlayer = startWindowsForPlayer;

        // Each bundled bot is turned into a load result, and its preparation starts at once so a
        // later session with the same files reuses the cached task.
        var bundledBots =
            bundledBotsTrees
            .EmptyIfNull()
            .Select(bundledBotTree =>
            {
                var loadArtifactOk = EventToElmApp.LoadArtifactOk.FromTree(bundledBotTree);

                PrepareBotTaskFromCacheOrStartNew(bundledBotTree);

                return new EventToElmApp.LoadedBundledBot(
                    Result<string, EventToElmApp.LoadArtifactOk>.ok(loadArtifactOk));
            })
            .ToImmutableList();

        IImmutableList<EventToElmApp> startArgumentsEvents =
            startArguments is null ? [] :
            [new EventToElmApp.StartArguments(startArguments)];

        var loadedOnlineSessionKey = ClientProgram.LoadDefaultOnlineSessionKey();

        IImmutableList<EventToElmApp> loadedOnlineSessionKeyEvents =
            loadedOnlineSessionKey is null ? [] :
            [new EventToElmApp.LoadedOnlineSessionKey(loadedOnlineSessionKey)];

        // Sent in this order: the stored online session key, then start arguments, then one event
        // per bundled bot.
        initEventsToElmApp =
            loadedOnlineSessionKeyEvents
            .AddRange(startArgumentsEvents)
            .AddRange(bundledBots);

        // Takes the lowest port from 7400 upward that is not in use when checked; the occupied set
        // is discarded here.
        var (httpPort, _) =
            GetFreeNetworkPortInRange(portMinimum: DefaultHttpPortBase);

        var httpUrl = "http://localhost:" + httpPort;

        var builder = WebApplication.CreateBuilder();

        this.app = builder.Build();

        // Binds only to localhost, so other machines cannot reach these routes.
        app.Urls.Add(httpUrl);

        if (app.Environment.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        app.MapGet(
            "/",
            () =>
            {
                AppendLogEntry("HTTP Request response with frontend HTML", flush: true);

                return Results.Content(frontendHtml, "text/html");
            });

        // Lazy with its default thread-safe mode runs the factory once, so only the first GUI
        // request writes this log entry; the returned 0 is never used.
        var anyGuiRequestLogged = new Lazy<int>(() =>
        {
            AppendLogEntry("First GUI HTTP request", flush: true);
            return 0;
        });

        app.MapPost(
            "/api/gui/request",
            async (HttpContext context) =>
            {
                // Reading Value triggers the one-time log entry.
                _ = anyGuiRequestLogged.Value;

                try
                {
                    // Bodies without a JSON content type get 415 and no events, and they leave
                    // queued events in place.
                    if (!context.Request.HasJsonContentType())
                    {
                        context.Response.StatusCode = 415;
                        return;
                    }

                    var messageFromElmApp =
                        await context.Request.ReadFromJsonAsync<MessageFromElmApp>();

                    // Handler events come first, then all queued events; a null handler result
                    // counts as empty. Example: one handler event and two queued snapshots give a
                    // three-element array, with the handler event first.
                    var responseEvents =
                        (HandleMessageFromElmApp(messageFromElmApp)?.ToImmutableArray() ?? ImmutableArray<EventToElmApp>.Empty)
                        .Concat(queuedEventsToElmApp.TryDequeueEnumerable())
                        .ToImmutableArray();

                    context.Response.StatusCode = 200;

                    await context.Response.WriteAsJsonAsync(responseEvents);
                }
                catch (Exception e)
                {
                    // Any failure, including a body that does not deserialize or an unknown
                    // message type, becomes status 514 with the exception text.
                    context.Response.StatusCode = 514;

                    await context.Response.WriteAsync(
                        "Runtime exception:\n" + e);
                }
            });

        // Serves a zip of a recorded session's files; it blocks on the cached load task for that
        // name.
        app.MapGet(
            "/api/gui/session/{sessionName}/export-session-zip-archive",
            (string sessionName) =>
            ExceptionAsStatusCode(() =>
            {
                var loadResult = TaskToLoadSessionByNameOrGetFromCache(sessionName).Result;

                return loadResult.Unpack(
                    fromErr: err => Results.BadRequest("Failed to load session: " + err),
                    fromOk: foundSession =>
                    {
                        var fileContent = foundSession.exportSessionZipArchive();

                        return Results.File(
                            fileContent,
                            contentType: "application/zip",
                            fileDownloadName: "session-recording-" + sessionName + ".zip");
                    });
            }));

        // Summary of the live session as indented JSON; returns 404 when no session is running.
        app.MapGet(
            "/api/gui/current-play-session/export-session-summary.json",
            () =>
            ExceptionAsStatusCode(() =>
            {
                // Copied to a local because the timer and other requests may replace the field
                // meanwhile.
                var playSessionNotNull = playSession;

                if (playSessionNotNull is null)
                {
                    return Results.NotFound(null);
                }

                var sessionSummaryRecord =
                    PlaySessionSummary.SummaryRecordFromSession(playSessionNotNull);

                var sessionSummaryRecordJson =
                    JsonSerializer.Serialize(
                        sessionSummaryRecord,
                        new JsonSerializerOptions { WriteIndented = true });

                // Don't include paths because they might leak the user's name:
                var downloadName =
                    string.Join(
                        "-",
                        "play-session",
                        sessionSummaryRecord.sessionCustomName,
                        "at",
                        sessionSummaryRecord.lastBotStep?.sessionAgeMilliseconds,
                        "ms-summary.json");

                // Example: session name "a" at 1500 ms gives
                // "play-session-a-at-1500-ms-summary.json"; a null name or a missing last step
                // turns into an empty segment between the hyphens.
                return Results.File(
                    System.Text.Encoding.UTF8.GetBytes(sessionSummaryRecordJson),
                    contentType: "application/json",
                    fileDownloadName: downloadName);
            }));

        // Zips the bot program stored in a recorded session: the tree is flattened to path entries
        // and compressed; returns 404 when the session has no bot tree.
        app.MapGet(
            "/api/gui/session/{sessionName}/export-bot-program-zip-archive",
            (string sessionName) =>
            ExceptionAsStatusCode(()
            => TaskToLoadSessionByNameOrGetFromCache(sessionName).Result.Unpack(
                fromErr: err => Results.BadRequest("Failed to load session: " + err),
                fromOk: foundSession =>
                {
                    var botTree = foundSession.botTreeComponent;

                    if (botTree is null)
                    {
                        return Results.NotFound(null);
                    }

                    var botTreeFlatEntries =
                        PineValueComposition.TreeToFlatDictionaryWithPathComparer(botTree);

                    var zipArchive =
                        Pine.ZipArchive.ZipArchiveFromEntries(botTreeFlatEntries, CompressionLevel.Optimal);

                    return Results.File(
                        zipArchive,
                        contentType: "application/zip",
                        fileDownloadName: "bot-" + foundSession.loadBotResult?.botId + ".zip");
                })));

        // General export driven by a JSON query in the queryJson parameter; an optional filename
        // parameter sets the download name.
        app.MapGet(
            "/api/gui/session/{sessionName}/export",
            (string sessionName, HttpContext context) =>
            ExceptionAsStatusCode(()
            => TaskToLoadSessionByNameOrGetFromCache(sessionName).Result.Unpack(
                fromErr: err => Results.BadRequest("Failed to load session: " + err),
                fromOk: foundSession =>
                {
                    context.Request.Query.TryGetValue("queryJson", out var values);

                    context.Request.Query.TryGetValue("filename", out var fileDownloadNameValues);

                    var fileDownloadName = fileDownloadNameValues.FirstOrDefault();

                    var queryJson = values.FirstOrDefault();

                    // Both a missing and an empty queryJson give 400.
                    if (!(queryJson?.Length > 0))
                    {
                        return Results.BadRequest("Missing query parameter queryJson");
                    }

                    GuiExport.FromGuiSessionExportQuery? query = null;

                    // Malformed query JSON gives 400 with the exception text here, instead of the
                    // 513 that ExceptionAsStatusCode would return.
                    try
                    {
                        query = JsonSerializer.Deserialize<GuiExport.FromGuiSessionExportQuery>(queryJson);
                    }
                    catch (Exception e)
                    {
                        return Results.BadRequest("Invalid query structure:\n" + e);
                    }

                    // The default name is deterministic per query: session "s" gives "s-export-"
                    // plus the first 10 hex characters of the SHA-256 of the queryJson text.
                    fileDownloadName ??=
                         string.Join('-',
                            sessionName,
                            "export",
                            CommonConversion.StringBase16(CommonConversion.HashSHA256(Encoding.UTF8.GetBytes(queryJson))).Substring(0, 10));

                    // Export errors from GuiExport become 400; on success its bytes and content
                    // type go out unchanged.
                    return GuiExport.ExportFromSession(foundSession, query).Unpack(
                        fromErr: err => Results.BadRequest(err),
                        fromOk: file =>
                            Results.File(file.fileContents.ToArray(), contentType: file.contentType, fileDownloadName: fileDownloadName));
                })));

        // The port lambda reports occupied ports in 7400 to 8400, which are the candidates where
        // other instances may listen; each one is turned into an IPC URL by the second lambda.
        this.interProcessCommunication =
            new InterProcessCommunication.InterProcessCommunicationState(
                occupiedPorts: () => GetFreeNetworkPortInRange(portMinimum: DefaultHttpPortBase, portMaximum: DefaultHttpPortBase + 1000).occupied,
                selfBaseAddressFromPort: (httpPort) => "http://localhost:" + httpPort + InterProcessCommunicationRoutePrefix,
                new InterProcessCommunication.InstanceContactInfo(
                    Environment.ProcessId,
                    httpPort,
                    ClientProgram.ClientVersionId,
                    DateTimeOffset.UtcNow),
                runningBot: () => playSession is { FinishReason: null });


        // Map accepts every HTTP method: POST with a JSON body goes to PostRequest, and any other
        // method falls through to GetRequest.
        app.Map(
            InterProcessCommunicationRoutePrefix,
            async (HttpContext context) =>
            {
                if (context.Request.Method.ToLower() is "post")
                {
                    // A non-JSON POST gets 415 and does not fall through to the GET handling.
                    if (!context.Request.HasJsonContentType())
                    {
                        context.Response.StatusCode = 415;
                        return;
                    }

                    var requestStructure =
                        await context.Request.ReadFromJsonAsync<InterProcessCommunication.InterProcessRequestWithClientInfo>();

                    var response = this.interProcessCommunication.PostRequest(requestStructure);

                    context.Response.StatusCode = 200;

                    await context.Response.WriteAsJsonAsync(response);

                    return;
                }

                {
                    var response = this.interProcessCommunication.GetRequest();

                    context.Response.StatusCode = 200;

                    await context.Response.WriteAsJsonAsync(response);
                }
            });

        // Runs for every request, GUI and IPC alike. Each pass asks the IPC state to begin a new
        // instance search, passing ClientProgram's interval, and adds server identification
        // headers.
        app.Use(
            (context, next) =>
            {
                interProcessCommunication.BeginSearchInstancesIfLastSearchOldEnough(
                    ClientProgram.InterProcessCommunicationSearchInstancesInterval,
                    searchResult =>
                {
                    // Only successful searches produce an event; failed searches are dropped
                    // without notice.
                    if (searchResult is Result<string, InterProcessCommunication.SearchInstancesReport>.Ok searchSuccess)
                    {
                        // This process is removed from the list by comparing process ids with the
                        // search's self contact info.
                        var foundInstances =
                            ImmutableList.ToImmutableList(
                                searchSuccess.Value
                                .GetInstancesWithValidResponse()
                                .Where(instance => instance.contactInfo.processId != searchSuccess.Value.selfContactInfo.processId)
                                .Select(InputFocusSchedulingTracking.LocalBotLabInstanceInfo));

                        var schedulingInstance =
                            (searchSuccess.Value.schedulingInstance is { } schedulingInstanceStruct)
                            ?
                            Maybe<EventToElmApp.LocalBotLabInstanceContactInfo>.just(
                                InputFocusSchedulingTracking.LocalBotLabInstanceContactInfo(schedulingInstanceStruct))
                            :
                            Maybe<EventToElmApp.LocalBotLabInstanceContactInfo>.nothing();

                        // Enqueued rather than returned, because the search completes outside any
                        // GUI request; the next GUI response carries it.
                        queuedEventsToElmApp.Enqueue(
                            new EventToElmApp.LocalBotLabInstancesSnapshotEvent(
                                new EventToElmApp.LocalBotLabInstancesSnapshot(
                                    beginTimeMilliseconds: searchSuccess.Value.beginTimeMilliseconds,
                                    endTimeMilliseconds: searchSuccess.Value.endTimeMilliseconds,
                                    instances: foundInstances,
                                    selfContactInfo: InputFocusSchedulingTracking.LocalBotLabInstanceContactInfo(searchSuccess.Value.selfContactInfo),
                                    inputFocusScheduling: schedulingInstance)));
                    }
                });

                // The same value goes into both the Server and X-Powered-By headers of every
                // response.
                var httpServerId = new Microsoft.Extensions.Primitives.StringValues("BotLab-client/" + ClientProgram.ClientVersionId);

                context.Response.Headers.Server = httpServerId;
                context.Response.Headers.XPoweredBy = httpServerId;

                return next.Invoke(context);
            });

        // Start returns once the server is listening; every route and middleware must be
        // registered before this call.
        app.Start();

        AppendLogEntry("Started", flush: true);

        // Ticks every 50 ms; each tick returns early while no play session exists.
        this.continueSessionTimer = new System.Timers.Timer(50);
        this.continueSessionTimer.Elapsed += (_, _) => ContinuePlaySessionTimerElapsed();

        continueSessionTimer.Start();
    }

    public async ValueTask DisposeAsync()
    {
        await app.DisposeAsync();

        continueSessionTimer?.Dispose();
    }

    /// <summary>
    /// Takes one snapshot of active TCP listeners, UDP listeners and TCP connections, and returns
    /// the lowest port in the range found in none of them, plus the occupied ports inside the
    /// range. Example: minimum 7400 with 7400 and 7401 in use gives port 7402 and occupied {7400,
    /// 7401}. Throws when every port in the range is taken.
    /// </summary>
    public static (int port, IImmutableSet<int> occupied) GetFreeNetworkPortInRange(
        int portMinimum,
        int? portMaximum = null)
    {
        var ipGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();

        var tcpListeners = ipGlobalProperties.GetActiveTcpListeners();

        var udpListeners = ipGlobalProperties.GetActiveUdpListeners();

        var tcpConnections = ipGlobalProperties.GetActiveTcpConnections();

        // Local ports of established TCP connections and of UDP listeners also count as occupied,
        // not only TCP listeners.
        var occupiedPorts =
            ImmutableHashSet.ToImmutableHashSet(
                tcpListeners.Concat(udpListeners).Select(listener => listener.Port)
                .Concat(tcpConnections.Select(tcpConnection => tcpConnection.LocalEndPoint.Port)));

        // Without a maximum, the scan runs up to 65535.
        var portMaximumLimit = portMaximum ?? UInt16.MaxValue;

        // Count is maximum minus minimum plus one, so 7400 to 8400 covers 1001 ports in ascending
        // order; Except keeps that order.
        var freePorts =
            Enumerable.Range(portMinimum, portMaximumLimit - portMinimum + 1)
            .Except(occupiedPorts);

        if (!freePorts.Any())
        {
            throw new Exception(
                "No free port found in range from " + portMinimum + " to " + portMaximumLimit);
        }

        var freePort = freePorts.First();

        // With a null maximum, the lifted comparison is false, so no upper cut applies; every port
        // is at most 65535 anyway, so the result matches the default limit.
        var occupied = occupiedPorts.Where(port => port >= portMinimum && !(port > portMaximum));

        return (freePort, occupied.ToImmutableHashSet());
    }

    /// <summary>
    /// Maps each message type to its handler; handlers return the events for the response. An
    /// unmatched type throws NotImplementedException, which the GUI route turns into status 514.
    /// </summary>
    public IEnumerable<EventToElmApp> HandleMessageFromElmApp(
        MessageFromElmApp messageFromElmApp) =>
        messageFromElmApp switch
        {
            MessageFromElmApp.ReadInitialEvents =>
            initEventsToElmApp,

            MessageFromElmApp.CheckInstallStatus =>
            MessageFromElmAppCheckInstallStatus(),

            MessageFromElmApp.ReadClientSettingsRequest =>
            MessageFromElmAppReadClientSettings(),

            MessageFromElmApp.StoreClientSettingsRequest request =>
            MessageFromElmAppStoreClientSettings(request),

            MessageFromElmApp.ListLocalFileSystemDirectoryContentsRequest request =>
            MessageFromElmAppListLocalFileSystemDirectoryContents(request),

            MessageFromElmApp.Install =>
            MessageFromElmAppInstall(),

            MessageFromElmApp.LoadArtifactFromPath loadArtifactFromPath =>
            MessageFromElmAppLoadArtifactFromPath(loadArtifactFromPath),

            MessageFromElmApp.StartPlaySession startPlaySession =>
            MessageFromElmAppStartPlaySession(startPlaySession),

            MessageFromElmApp.ConfirmPlaySessionNotFinished confirmPlaySessionNotFinished =>
            MessageFromElmAppConfirmPlaySessionNotFinished(confirmPlaySessionNotFinished),

            MessageFromElmApp.EndPlaySession =>
            MessageFromElmAppEndPlaySession(),

            MessageFromElmApp.PausePlaySession =>
            MessageFromElmAppPausePlaySession(),

            MessageFromElmApp.ContinuePlaySession =>
            MessageFromElmAppContinuePlaySession(),

            MessageFromElmApp.SetAppWindowTitle setTitle =>
            MessageFromElmAppSetAppWindowTitle(setTitle),

            MessageFromElmApp.TestOnlineSessionKey testOnlineSessionKey =>
            MessageFromElmAppTestOnlineSessionKey(testOnlineSessionKey),

            MessageFromElmApp.StoreOnlineSessionKey storeKey =>
            MessageFromElmAppStoreOnlineSessionKey(storeKey),

            MessageFromElmApp.ListArtifactNames =>
            MessageFromElmAppListArtifactNames(),

            MessageFromElmApp.ListLocalPlaySessionsNames =>
            MessageFromElmAppListLocalPlaySessionsNames(),

            MessageFromElmApp.ImportArtifact =>
            MessageFromElmAppImportArtifact(),

            MessageFromElmApp.LoadPlaySessionSummary loadSession =>
            MessageFromElmAppLoadPlaySessionSummary(loadSession),

            MessageFromElmApp.LoadSessionAgentEventByIndex loadSessionAgentEvent =>
            MessageFromElmAppLoadSessionAgentEventByIndex(loadSessionAgentEvent),

            MessageFromElmApp.TestBotSettingsRequest testBotSettingsRequest =>
            MessageFromElmAppTestBotSettingsRequest(testBotSettingsRequest.Request),

            _ =>
            throw new NotImplementedException()
        };

    /// <summary>
    /// Reports only whether the executable's directory is registered on the path.
    /// </summary>
    static IEnumerable<EventToElmApp> MessageFromElmAppCheckInstallStatus()
    {
        var checkInstallStatus = ClientProgram.CheckIfExecutableIsRegisteredOnPath();

        return
        [
            new EventToElmApp.CheckInstallStatusResponse(
                new EventToElmApp.InstallStatus(
                    executableIsRegisteredOnPath: checkInstallStatus.executableIsRegisteredOnPath))
        ];
    }

    static IEnumerable<EventToElmApp> MessageFromElmAppInstall()
    {
        var installResult = ClientHttpApi.Install();

        return
        [
            new EventToElmApp.InstallResponse(installResult)
        ];
    }

    static IEnumerable<EventToElmApp> MessageFromElmAppReadClientSettings()
    {
        // A null settings object becomes Nothing in the event.
        var clientSettingsMaybe = Maybe.NothingFromNull(ClientProgram.Settings);

        return
        [
            new EventToElmApp.ReadClientSettingsEvent(clientSettingsMaybe)
        ];
    }

    /// <summary>
    /// Stores the settings, then replies with what was stored, in the same shape as a read request.
    /// </summary>
    static IEnumerable<EventToElmApp> MessageFromElmAppStoreClientSettings(MessageFromElmApp.StoreClientSettingsRequest request)
    {
        var updatedSettings = ClientProgram.StoreSettings(request.ClientSettings);

        // A null recording destination becomes an empty string. This happens after StoreSettings
        // returns, so it only changes the copy sent back.
        var updatedSettingsDefaultsNormalized = updatedSettings with
        {
            playSessionRecordingDestination = updatedSettings.playSessionRecordingDestination ?? ""
        };

        var updatedSettingsMaybe = Maybe.NothingFromNull(updatedSettingsDefaultsNormalized);

        return
        [
            new EventToElmApp.ReadClientSettingsEvent(updatedSettingsMaybe)
        ];
    }

    static IEnumerable<EventToElmApp> MessageFromElmAppListLocalFileSystemDirectoryContents(MessageFromElmApp.ListLocalFileSystemDirectoryContentsRequest request)
    {
        var fileSystemDirectoryContent = ListLocalFileSystemDirectoryContents(request.DirectoryPath);

        return new EventToElmApp[] { new EventToElmApp.ListLocalFileSystemDirectoryContentsResponse(Maybe.NothingFromNull(fileSystemDirectoryContent)) };
    }

    /// <summary>
    /// Lists only the direct children of the directory; returns null when the path is null or does
    /// not exist. Each entry's path is relative and split into segments, e.g. "C:\a\b.txt" under
    /// "C:\a" gives ["b.txt"]. Entries for which File.Exists is false are reported as directories.
    /// </summary>
    static IReadOnlyList<EventToElmApp.ContentWithFilePath<EventToElmApp.FileSystemDirectoryContent>>? ListLocalFileSystemDirectoryContents(string? directoryPath)
    {
        if (directoryPath is null ||
            !System.IO.Directory.Exists(directoryPath))
        {
            return null;
        }

        var directoryEntries =
            new List<EventToElmApp.ContentWithFilePath<EventToElmApp.FileSystemDirectoryContent>>();

        foreach (var directoryEntry in System.IO.Directory.EnumerateFileSystemEntries(directoryPath, "*", SearchOption.TopDirectoryOnly)
            .Select(entry =>
                new EventToElmApp.ContentWithFilePath<EventToElmApp.FileSystemDirectoryContent>(
                    System.IO.Path.GetRelativePath(directoryPath, entry).Replace('\\', '/').Split('/'),
                    System.IO.File.Exists(entry) ?
                    new EventToElmApp.FileSystemDirectoryContent.FileDirectoryContent() :
                    new EventToElmApp.FileSystemDirectoryContent.DirectoryDirectoryContent())))
        {
            directoryEntries.Add(directoryEntry);
        }

        return directoryEntries;
    }

    /// <summary>
    /// Registers the executable's directory on the path; an exception becomes an error result
    /// carrying its text.
    /// </summary>
    static Result<string, string> Install()
    {
        try
        {
            var pathResult = ClientProgram.CheckIfExecutableIsRegisteredOnPath();

            return pathResult.registerExecutableDirectoryOnPath();
        }
        catch (Exception e)
        {
            return Result<string, string>.err("Runtime exception:\n" + e);
        }
    }

    /// <summary>
    /// Returns null when no public source has been recorded for this hash.
    /// </summary>
    public static Reactor.AppSourceStruct? LastPublicProgramSourceFromTreeHash(string treeHash)
    {
        LastPublicProgramSourceFromTreeHashDict.TryGetValue(treeHash, out var source);

        return source;
    }

    /// <summary>
    /// Loads a bot program from a path and logs into a local list. On success it records public
    /// sources, starts preparation early, and replies with the artifact description.
    /// </summary>
    IEnumerable<EventToElmApp> MessageFromElmAppLoadArtifactFromPath(
        MessageFromElmApp.LoadArtifactFromPath load)
    {
        var logEntries = new List<string>();

        var loadResult =
            ClientProgram.LoadBotProgramFromSourceAndCheckContents(load.sourcePath, logEntries.Add)
            .LogToActions(logEntries.Add)
            .Map(loadOk =>
            {
                // Only programs whose origin is a git source get resolution data: the URL and
                // content of the first parent commit with the same tree. Other origins leave it
                // null.
                var resolutionStruct =
                    loadOk.origin?.FromGit is { } originFromGit
                    ?
                    new Reactor.AppSourceResolutionStruct(
                        addressesCloserToSource: [originFromGit.urlInFirstParentCommitWithSameValueAtThisPath],
                        gitCommitCloserToSource:
                            Maybe.NothingFromNull(
                                new Reactor.GitCommitContentWithHashStruct(
                                    hash: originFromGit.firstParentCommitWithSameTree.commitHash,
                                    content: Reactor.GitCommitContentStruct.Convert(originFromGit.firstParentCommitWithSameTree.content))))
                    :
                    null;

                var botSource = new Reactor.AppSourceStruct(load.sourcePath, Maybe.NothingFromNull(resolutionStruct));

                // Only public sources are remembered; a later load of the same artifact id
                // replaces the earlier source.
                if (PlaySessionWithBot.SourceIsPublic(botSource.inputAddress))
                {
                    LastPublicProgramSourceFromTreeHashDict.AddOrUpdate(
                        key: loadOk.ArtifactId,
                        addValue: botSource,
                        updateValueFactory: (hash, previousSource) => botSource);
                }

                // Started now so a session start with the same files finds the task in the cache.
                PrepareBotTaskFromCacheOrStartNew(loadOk.treeComponentFromSource);

                return EventToElmApp.LoadArtifactOk.FromTree(loadOk.treeComponentFromSource);
            });

        return
        [
            new EventToElmApp.LoadArtifactResponse(loadResult)
        ];
    }

    /// <summary>
    /// Keyed by the hex text of the tree hash, so identical file trees share one preparation task;
    /// when the key exists, the stored task is kept.
    /// </summary>
    Task<Result<string, PlaySession.PreparedBot>> PrepareBotTaskFromCacheOrStartNew(TreeNodeWithStringPath artifactTree)
    {
        var artifactTreeId = CommonConversion.StringBase16(PineValueHashTree.ComputeHashNotSorted(artifactTree));

        return preparationTaskFromBotId.AddOrUpdate(
            artifactTreeId,
            addValue: Task.Run(() => PlaySessionWithBot.PrepareBot(artifactTree)),
            updateValueFactory: (_, prepareTaskBefore) => prepareTaskBefore);
    }

    /// <summary>
    /// Starts a new play session. The previous session is disposed before anything else, and the
    /// request blocks until bot preparation and session setup finish.
    /// </summary>
    IEnumerable<EventToElmApp> MessageFromElmAppStartPlaySession(
        MessageFromElmApp.StartPlaySession startPlaySession)
    {
        this.playSession?.Dispose();
        this.playSession = null;

        var botFilesCompositionTree =
            MessageFromElmApp.TreeFromElmAppInterfaceFiles(startPlaySession.sessionConfig.botFiles);

        var prepareBotTask = PrepareBotTaskFromCacheOrStartNew(botFilesCompositionTree);

        // A local function, so windows, key and environment are only set up once preparation
        // succeeded; an error at any step skips the rest.
        Result<string, EventToElmApp.PlaySessionStatusStruct> statusEventResult()
        =>
        prepareBotTask.Result.AndThen(prepareBotOk =>
        {
            IWindowsForPlayer windowsForPlayer = startWindowsForPlayer();

            // The stored key is used only when the config asks for an online session; otherwise
            // the session starts without one.
            var keyToStartOnlineSession =
                startPlaySession.sessionConfig.config.onlineSession
                ?
                startPlaySession.sessionConfig.onlineSessionKey.WithDefault(null)
                :
                null;

            // Environment load errors get a prefix, so the reply shows which step failed.
            return LoadEnvironmentProgram(startPlaySession.sessionConfig.config.environment)
            .MapError(err => "Failed to load the environment program: " + err)
            .AndThen(environmentProgram => PlaySessionWithBot.PrepareRun(
                prepareBotOk,
                ClientProgram.GetFileFromHashSHA256,
                startPlaySession.sessionConfig.config.botSettings,
                keyToStartOnlineSession,
                sessionLengthLimit:
                TimeSpan.FromMinutes(startPlaySession.sessionConfig.config.sessionLengthLimitMinutes),
                pauseBotKeys:
                [.. startPlaySession.sessionConfig.config.pauseBotKeyCodes.Cast<UserInterface.KeyboardKeyName>()],
                environmentProgram: environmentProgram,
                detailedSessionRecording: startPlaySession.sessionConfig.config.detailedSessionRecording,
                override_request_to_botlab_agent_host: null,
                sessionCustomName: startPlaySession.sessionConfig.sessionId,
                windowsForPlayer: windowsForPlayer,
                sessionsFileStore: new FileStoreFromSystemIOFile(ClientProgram.PlaySessionRecordingDestination),
                interProcessCommunication: interProcessCommunication))
            .Map(session =>
            {
                // Disposed again because the field is read here, after the possibly long
                // preparation.
                this.playSession?.Dispose();

                this.playSession = session;

                // A new session always starts unpaused, whatever the previous session left.
                this.pauseBot = false;

                return StatusReport(session);
            });
        });

        var statusEvent = statusEventResult();

        // Runs after the session is set, so the title gains the process id once a session exists.
        UpdateWindowTitle();

        return
        [
            new EventToElmApp.StartPlaySessionResponse(startPlaySession.sessionConfig, statusEvent)
        ];
    }

    /// <summary>
    /// The live environment is signalled by an ok result holding null; a path environment is loaded
    /// from disk; any other variant throws.
    /// </summary>
    private static Result<string, PlaySession.EnvironmentProgram> LoadEnvironmentProgram(
        MessageFromElmApp.AgentEnvironment agentEnvironment) =>
        agentEnvironment switch
        {
            MessageFromElmApp.AgentEnvironment.LiveAgentEnvironment =>
            Result<string, PlaySession.EnvironmentProgram>.ok(null),

            MessageFromElmApp.AgentEnvironment.FromPathAgentEnvironment fromPath =>
            ClientProgram.EnvironmentProgramFromPath(fromPath.Path, fromPath.Config),

            _ =>
            throw new NotImplementedException()
        };

    /// <summary>
    /// When the current session's name differs from the confirmed id, or there is no session, the
    /// current session is disposed. When they match, its uiConfirmedNotFinishedLastTime stopwatch
    /// restarts. Both paths reply with the status.
    /// </summary>
    IEnumerable<EventToElmApp> MessageFromElmAppConfirmPlaySessionNotFinished(
        MessageFromElmApp.ConfirmPlaySessionNotFinished confirmPlaySessionNotFinished)
    {
        var currentPlaySession = playSession;

        if (currentPlaySession?.sessionCustomName != confirmPlaySessionNotFinished.SessionId)
        {
            currentPlaySession?.Dispose();

            return MessageFromElmAppGetPlaySessionStatus();
        }
        else
        {
            currentPlaySession?.uiConfirmedNotFinishedLastTime.Restart();

            return MessageFromElmAppGetPlaySessionStatus();
        }
    }

    /// <summary>
    /// Replies with Nothing when no session is set, otherwise with the session's name and its
    /// status report.
    /// </summary>
    IEnumerable<EventToElmApp> MessageFromElmAppGetPlaySessionStatus()
    {
        var playSessionEventStatus =
            playSession is { } playSessionNotNull
            ?
            Maybe<EventToElmApp.PlaySessionStatusEventStruct>.just(
                new EventToElmApp.PlaySessionStatusEventStruct(
                    playSessionSessionId: playSessionNotNull.sessionCustomName,
                    status: StatusReport(playSessionNotNull)))
            :
            Maybe<EventToElmApp.PlaySessionStatusEventStruct>.nothing();

        return
        [
            new EventToElmApp.PlaySessionStatus(playSessionEventStatus),
        ];
    }

    /// <summary>
    /// Only signals the stop; the field keeps the session, so the status can show its finished
    /// state.
    /// </summary>
    IEnumerable<EventToElmApp> MessageFromElmAppEndPlaySession()
    {
        playSession?.UserStoppedSession();

        return MessageFromElmAppGetPlaySessionStatus();
    }

    /// <summary>
    /// Only sets the flag; the next timer tick passes it to ContinueSession.
    /// </summary>
    IEnumerable<EventToElmApp> MessageFromElmAppPausePlaySession()
    {
        this.pauseBot = true;

        return MessageFromElmAppGetPlaySessionStatus();
    }

    IEnumerable<EventToElmApp> MessageFromElmAppContinuePlaySession()
    {
        this.pauseBot = false;

        return MessageFromElmAppGetPlaySessionStatus();
    }

    IEnumerable<EventToElmApp> MessageFromElmAppSetAppWindowTitle(
        MessageFromElmApp.SetAppWindowTitle setTitle)
    {
        this.ElmAppLastSetWindowTitle = setTitle.Title;

        UpdateWindowTitle();

        // Returns no events; the title change is the only effect.
        return ImmutableList<EventToElmApp>.Empty;
    }

    static IEnumerable<EventToElmApp> MessageFromElmAppTestOnlineSessionKey(
        MessageFromElmApp.TestOnlineSessionKey testOnlineSessionKey)
    {
        var testResult = Reactor.PlaySessionReactor.TestOnlineSessionKey(testOnlineSessionKey.Key);

        // Success is reduced to 0 and errors to their message text, so the reply says only whether
        // the key passed.
        var testResultEvent =
            new EventToElmApp.TestOnlineSessionKeyResult(
                testOnlineSessionKey.Key,
                testResult.MapError(err => err.error).Map(_ => 0));

        return
        [
            testResultEvent
        ];
    }

    static IEnumerable<EventToElmApp> MessageFromElmAppStoreOnlineSessionKey(
        MessageFromElmApp.StoreOnlineSessionKey storeKey)
    {
        ClientProgram.StoreDefaultOnlineSessionKey(storeKey.Key);

        // Stores the key and returns no events.
        return [];
    }

    IEnumerable<EventToElmApp> MessageFromElmAppListArtifactNames()
    {
        return
            [
            new EventToElmApp.ListArtifactNamesResponse(
                ListArtifactNames())
        ];
    }

    /// <summary>
    /// Names of recorded sessions in the reverse of the default string order.
    /// </summary>
    static IEnumerable<EventToElmApp> MessageFromElmAppListLocalPlaySessionsNames()
    {
        var sessionsNames =
            EnumerateLocalPlaySessions()
            .Select(playSession => playSession.sessionName)
            .OrderDescending()
            .ToImmutableList();

        return
            [
            new EventToElmApp.ListLocalPlaySessionsNamesResponse(sessionsNames)
        ];
    }

    /// <summary>
    /// A picked path is queued in explicitSourcePaths so it lists ahead of recorded sessions; the
    /// reply is the refreshed artifact name list either way.
    /// </summary>
    IEnumerable<EventToElmApp> MessageFromElmAppImportArtifact()
    {
        var importedPath = importArtifactPath();

        if (importedPath is not null)
        {
            explicitSourcePaths.Enqueue(importedPath);
        }

        return
            [
            new EventToElmApp.ListArtifactNamesResponse(
                ListArtifactNames())
        ];
    }

    /// <summary>
    /// Loads a recorded session through the cache and condenses it into a summary; the elapsed time
    /// and the outcome are logged.
    /// </summary>
    IEnumerable<EventToElmApp> MessageFromElmAppLoadPlaySessionSummary(
        MessageFromElmApp.LoadPlaySessionSummary loadSession)
    {
        var operationStopwatch = System.Diagnostics.Stopwatch.StartNew();

        AppendLogEntry("Starting to load summary of play session '" + loadSession.Name + "'...", flush: false);

        Result<string, EventToElmApp.PlaySessionSummary> result;

        try
        {
            result =
                TaskToLoadSessionByNameOrGetFromCache(loadSession.Name).Result
                .AndThen(loadedSession =>
                {
                    // Hash of the bot tree with Bot.elm removed, so it compares bots by everything
                    // except that file; a fixed text stands in when there is no tree.
                    var restOfPathsDigest =
                        loadedSession.botTreeComponent is null
                        ?
                        "missing-bot-tree-component"
                        :
                        CommonConversion.StringBase16(
                            Pine.PineValueHashTree.ComputeHashNotSorted(
                                loadedSession.botTreeComponent.RemoveNodeAtPath(["Bot.elm"])));

                    var loadArtifactResult =
                        loadedSession.botTreeComponent is { } treeComponent
                        ? Result<string, EventToElmApp.LoadArtifactOk>.ok(EventToElmApp.LoadArtifactOk.FromTree(treeComponent))
                        : Result<string, EventToElmApp.LoadArtifactOk>.err("Bot not found");

                    return Result<string, EventToElmApp.PlaySessionSummary>.ok(
                        new EventToElmApp.PlaySessionSummary(
                            loadedSession.engineProperties.clientVersion,
                            machineName: loadedSession.engineProperties.machineName,
                            loadBotResult: Maybe.NothingFromNull(loadedSession.loadBotResult).ToResult("Did not find load bot log entry").Map(r => r.botId),
                            restOfPathsDigest: restOfPathsDigest,
                            onlineSessionId: Maybe.NothingFromNull(loadedSession.startedOnlineSession?.onlineSessionId),
                            agentEventsCount: loadedSession.agentEvents.Count,
                            botTreeComponentIsNotNull: loadedSession.botTreeComponent is not null,
                            originalEnvironmentName: Maybe.NothingFromNull(loadedSession.usedSimulation?.simulationSourceName),
                            botPackageToProvideFiles: loadArtifactResult));
                });
        }
        catch (Exception exception)
        {
            result =
                Result<string, EventToElmApp.PlaySessionSummary>.err(
                    "Failed with runtime exception:\n" + exception);
        }

        AppendLogEntry("Loaded summary of play session '" + loadSession.Name + "' in " + operationStopwatch.ElapsedMilliseconds + " ms : " + result.Unpack(fromErr: err => "Error: " + err, fromOk: _ => "Ok"), flush: false);

        return
            [
                new EventToElmApp.LoadPlaySessionSummaryResult(loadSession.Name, result)
            ];
    }

    /// <summary>
    /// Loads one agent event of a recorded session by index; load errors and index errors both come
    /// back as the error of the result.
    /// </summary>
    IEnumerable<EventToElmApp> MessageFromElmAppLoadSessionAgentEventByIndex(
        MessageFromElmApp.LoadSessionAgentEventByIndex load)
    {
        var eventContent =
            TaskToLoadSessionByNameOrGetFromCache(load.SessionName).Result.AndThen(loadedSession =>
            loadedSession.agentEvents.LoadAgentEventByIndex(load.EventIndex)
            .Map(agentEvent =>
            {
                return new EventToElmApp.AgentEventContent(
                    timeInSessionMilli: Maybe.NothingFromNull(agentEvent.timeInSessionMilli),
                    agentEventString: agentEvent.loadAgentEventString(),
                    agentEventResponseString: Maybe.NothingFromNull(agentEvent.agentEventResponseString));
            }));

        return
            [
                new EventToElmApp.LoadSessionAgentEventByIndexResult(load.SessionName, load.EventIndex, eventContent)
            ];
    }

    /// <summary>
    /// GetOrAdd keeps one task per session name; loading runs on the thread pool and discards
    /// console output.
    /// </summary>
    Task<Result<string, DevTools.LocalPlaySessionCachingProxy>> TaskToLoadSessionByNameOrGetFromCache(string sessionName) =>
        loadSessionsTasks.GetOrAdd(
            sessionName,
            _ => Task.Run(() =>
            SelectArtifactPathFromName(sessionName)
            .AndThen(artifactPath => DevTools.LoadSessionFromSourcePath(artifactPath, new DiscardingConsoleUserInterface()))));

    /// <summary>
    /// Name and directory path of one recording directory; the name is the directory's last
    /// segment.
    /// </summary>
    record LocalPlaySession(string sessionName, string sourcePath);

    /// <summary>
    /// Shared by bundled bots, loaded artifacts, session starts and settings tests.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<Result<string, PlaySession.PreparedBot>>> preparationTaskFromBotId = new();

    IEnumerable<EventToElmApp> MessageFromElmAppTestBotSettingsRequest(
        MessageFromElmApp.TestBotSettingsRequestStruct request)
    =>
    [
        new EventToElmApp.TestBotSettingsResponse(request, TestBotSettings(request))
    ];

    /// <summary>
    /// Tests settings against a separate session for the selected bot. The lock lets only one test
    /// at a time create or use that session. Requires a bot id of at least 8 characters for the
    /// display text.
    /// </summary>
    Result<string, string> TestBotSettings(
        MessageFromElmApp.TestBotSettingsRequestStruct request)
    {
        var botId = request.botId;

        var botIdDisplayText = botId[..8];

        lock (testBotSettingsLock)
        {
            // An outer error means the test could not run; an inner error means the bot rejected
            // the settings; the flattening turns both into one error.
            return GetOrStartTestSession()
                .AndThen(playSession =>
                playSession.TestBotSettingsBasedOnCurrentBotState(request.botSettings)
                .MapError(err => "Failed to test these settings:\n" + err)
                .AndThen(wrappedResult => wrappedResult)
                .MapError(err => "Selected bot " + botIdDisplayText + " rejected these settings:\n" + err)
                .Map(ok => "Selected bot " + botIdDisplayText + " accepted these settings:\n" + ok));
        }

        // Reuses the stored test session only when its bot id equals the requested one; otherwise
        // it prepares a new one and stores it.
        Result<string, PlaySessionWithBot> GetOrStartTestSession()
        {
            var existingPlaySession = this.PlaySessionForTestingBotSettings;

            if (existingPlaySession is { } existingPlaySessionNotNull)
            {
                if (existingPlaySessionNotNull.PreparedSession.bot.botId == botId)
                {
                    return Result<string, PlaySessionWithBot>.ok(existingPlaySessionNotNull);
                }
            }

            var prepareBotTask =
                PrepareBotTaskFromCacheOrStartNew(
                    MessageFromElmApp.TreeFromElmAppInterfaceFiles(request.botFiles));

            // The test session gets a stub window set, a discarding file store and discarding IPC,
            // so it cannot act on real windows, write recordings or take input focus.
            return prepareBotTask.Result.AndThen(prepareBotOk =>
                PlaySession.PlaySessionWithBot.PrepareRun(
                    prepareBotOk,
                    ClientProgram.GetFileFromHashSHA256,
                    botSettings: "",
                    keyToStartOnlineSession: null,
                    sessionLengthLimit: System.TimeSpan.FromMinutes(9999), // play a very long time
                    pauseBotKeys: [UserInterface.KeyboardKeyName.CTRL], // use CTRL key to pause the session after the client and the game lost focus
                    new PlaySession.EnvironmentProgram(
                        "environment-to-ignore-bot-actions",
                        [new BotInterface.AgentEvent(0, new BotInterface.AgentEventAtTime.BotSettingsChangedEvent(""))]),
                    detailedSessionRecording: false, // no need to store session time line images.
                    override_request_to_botlab_agent_host: null,
                    "fake-session-to-test-bot-settings-" + botIdDisplayText + "-" + DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss"),
                    windowsForPlayer: WindowsForPlayerStub.Instance,
                    sessionsFileStore: PlaySessionWithBot.DiscardingEmptyFileStore,
                    interProcessCommunication: new InterProcessCommunication.DiscardingInterProcessCommunication()
                    ))
                .Map(newPlaySession =>
                {
                    // Stored under testBotSettingsLock, so the next test of the same bot reuses
                    // this session.
                    this.PlaySessionForTestingBotSettings = newPlaySession;
                    return newPlaySession;
                });
        }
    }

    /// <summary>
    /// Joins the app title and "pid N" with " - ", e.g. "BotLab - pid 1234"; the pid part is
    /// present only while a session is set.
    /// </summary>
    void UpdateWindowTitle()
    {
        var processId = playSession is not null ? "pid " + Environment.ProcessId : null;

        string? applicationName = ElmAppLastSetWindowTitle is not { Length: > 0 } ? null : ElmAppLastSetWindowTitle;

        var title =
            string.Join(" - ", new[] { applicationName, processId }.WhereNotNull());

        // With neither part present the joined text is empty, and the callback receives null.
        windowSetTitle(title?.Length is > 0 ? title : null);
    }

    /// <summary>
    /// Builds the status for the interface from the session's last step, online id, active tasks
    /// and queue count.
    /// </summary>
    EventToElmApp.PlaySessionStatusStruct StatusReport(
        PlaySessionWithBot playSession)
    {
        var botStatus = playSession.LastBotStep?.Core.ParsedBotResponse.StatusTextFromBot ?? "";
        var onlineSessionIdMaybe =
            playSession.OnlineSessionId is { } onlineSessionId
            ?
            Maybe<string>.just(onlineSessionId)
            :
            Maybe<string>.nothing();

        // Finished wins over paused, which wins over running, so a finished session is reported
        // finished even if the pause flag is set.
        var sessionControlState =
            (playSession.FinishReason is { } finishReason)
            ?
            (EventToElmApp.SessionControlState)
            new EventToElmApp.SessionControlState.FinishedState(finishReason)
            :
            (pauseBot
            ?
            new EventToElmApp.SessionControlState.PausedState() :
            new EventToElmApp.SessionControlState.RunningState());

        // 0 stands in when the bot has not stepped yet.
        var lastStepTimeUnixTimeMilliseconds = playSession.LastBotStep?.time.ToUnixTimeMilliseconds() ?? 0;

        var activeBotTasks = new List<string>();

        // A task without an id shows as "error".
        foreach (var id in playSession.ActiveBotTasksSnapshot().Select(t => t.taskId ?? "error"))
        {
            activeBotTasks.Add(id);
        }

        return new EventToElmApp.PlaySessionStatusStruct(
            botStatusText: botStatus,
            onlineSessionState: onlineSessionIdMaybe,
            sessionControlState: sessionControlState,
            lastBotStepUnixTimeMs: lastStepTimeUnixTimeMilliseconds,
            activeBotTasks: [.. activeBotTasks],
            agentEventsInQueueCount: playSession.QueuedAgentEventsCount,
            inputFocusScheduling: playSession.InputFocusSchedulingCompileReport());
    }

    /// <summary>
    /// Runs on a timer thread every 50 ms. It copies the session field, stops the timer once the
    /// app is closing, and pauses when the pause keys are held.
    /// </summary>
    void ContinuePlaySessionTimerElapsed()
    {
        var playSessionNotNull = playSession;

        if (playSessionNotNull is null)
        {
            return;
        }

        if (appClosedCancellationToken.IsCancellationRequested)
        {
            continueSessionTimer.Stop();
            return;
        }

        // Every pause key must be down at the same time, e.g. CTRL and ALT both pressed; releasing
        // the keys never clears the flag.
        if (playSessionNotNull.PreparedSession.pauseBotKeys.All(key => WindowsApi.User32.IsKeyDown((int)key)))
        {
            this.pauseBot = true;
        }

        // The step runs on the thread pool so the tick returns at once; the field is read again
        // because it may have been replaced since the check above.
        Task.Run(() =>
        {
            var playSessionBetweenSteps = playSession;

            // Every tick runs under the same task origin and is logged only when it fails.
            playSessionBetweenSteps?.RunOtherTask(
                taskOrigin: "continue-session-timer",
                action: () => playSessionBetweenSteps.ContinueSession(this.pauseBot, overrideUserConfirmedNotFinished: null),
                appendLogEntryOnlyIfTaskFails: true);
        });
    }

    /// <summary>
    /// Compares file names case-insensitively and returns the first match; explicit imports come
    /// first, so they win over a recording with the same name.
    /// </summary>
    Result<string, string> SelectArtifactPathFromName(
        string artifactName)
    {
        var artifactsPaths = ListArtifactPaths();

        foreach (var artifactPath in artifactsPaths)
        {
            if (artifactName.Equals(System.IO.Path.GetFileName(artifactPath), StringComparison.OrdinalIgnoreCase))
                return Result<string, string>.ok(artifactPath);
        }

        // The error text includes how many artifacts were searched.
        return Result<string, string>.err(
            "Did not find an artifact matching '" + artifactName + "'. (Found " + artifactsPaths.Count + " other artifacts)");
    }

    IReadOnlyList<string> ListArtifactNames()
    {
        var artifactNames = new List<string>();

        foreach (var artifactName in ListArtifactPaths().Select(sourcePath => System.IO.Path.GetFileName(sourcePath)))
        {
            artifactNames.Add(artifactName);
        }

        return artifactNames;
    }

    /// <summary>
    /// Imported paths come first in import order, then recording directories not already imported,
    /// in the reverse of the default string order.
    /// </summary>
    IReadOnlyList<string> ListArtifactPaths()
    {
        var sessionSourcePaths =
        EnumerateLocalPlaySessions()
            .Select(playSession => playSession.sourcePath)
            .Except(explicitSourcePaths)
            .OrderDescending()
            .ToImmutableList();

        return
            [
            .. explicitSourcePaths.Concat(sessionSourcePaths)
        ];
    }

    /// <summary>
    /// Paths are only ever added here; a path imported twice appears twice.
    /// </summary>
    readonly ConcurrentQueue<string> explicitSourcePaths = new();

    /// <summary>
    /// Each subdirectory of an existing recordings directory is one session; recordings directories
    /// that do not exist are skipped.
    /// </summary>
    static IEnumerable<LocalPlaySession> EnumerateLocalPlaySessions() =>
        ClientProgram.PlayRecordingsDirectories.SelectMany(
            playRecordingsDirectory =>
            {
                if (!Directory.Exists(playRecordingsDirectory))
                    return Enumerable.Empty<LocalPlaySession>();

                return
                    Directory.EnumerateDirectories(playRecordingsDirectory, "*", SearchOption.TopDirectoryOnly)
                    .Select(directoryPath =>
                    new LocalPlaySession(
                        Path.GetFileName(directoryPath),
                        directoryPath));
            });

    /// <summary>
    /// Test session, kept separate from playSession so settings tests never touch the live session;
    /// guarded by testBotSettingsLock.
    /// </summary>
    private PlaySessionWithBot? PlaySessionForTestingBotSettings = null;

    private readonly object testBotSettingsLock = new();

    /// <summary>
    /// Any exception becomes status 513 with the exception text as plain text.
    /// </summary>
    static IResult ExceptionAsStatusCode(Func<IResult> happyPath)
    {
        try
        {
            return happyPath();
        }
        catch (Exception e)
        {
            return Results.Text("Runtime exception:\n" + e, statusCode: 513);
        }
    }

    /// <summary>
    /// Every entry gets the "ClientHttpApi: " prefix; flush is passed through unchanged.
    /// </summary>
    private static Task AppendLogEntry(string message, bool flush) =>
        ProcessLog.AppendLogEntryAsync(
            "ClientHttpApi: " + message,
            flush: flush);
}
