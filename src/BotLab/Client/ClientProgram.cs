/*
 * The program: its start on the console (net10.0), its folder under the user's local application
 * data with the settings, the online session key and the files found by hash, the check and
 * registration of the executable's folder on PATH, loading bot programs from a folder, a zip file
 * or a git hosting address, and the simulation replayed from a recorded session.
 */
using BotLab.Client.GUI;
using Pine;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace BotLab.Client;

/// <summary>
/// Settings the user keeps between runs; a null recording destination means the default folder.
/// </summary>
public record ClientSettings(string? playSessionRecordingDestination);

public static partial class ClientProgram
{
#if !WINDOWS
    /// <summary>
    /// Serves the GUI page with the bot acting on no real windows, prints the GUI address and runs
    /// until Ctrl+C; then stops the server and closes the process log.
    /// </summary>
    public static void Main(string[] args)
    {
        using var appClosedCancellation = new CancellationTokenSource();

        Console.CancelKeyPress += (_, cancelEvent) =>
        {
            cancelEvent.Cancel = true;
            appClosedCancellation.Cancel();
        };

        // A termination signal stops the program the same way.
        using var terminationSignal =
            System.Runtime.InteropServices.PosixSignalRegistration.Create(
                System.Runtime.InteropServices.PosixSignal.SIGTERM,
                signalContext =>
                {
                    signalContext.Cancel = true;
                    appClosedCancellation.Cancel();
                });

        var clientHttpApi = StartClientHttpApi(
            windowSetTitle: title => Console.WriteLine("Window title: " + title),
            appClosedCancellationToken: appClosedCancellation.Token,
            importArtifactPath: ReadImportPathFromConsole,
            startWindowsForPlayer: () => WindowsForPlayerStub.Instance);

        Console.WriteLine("BotLab client GUI at " + string.Join(", ", clientHttpApi.Urls) + " (Ctrl+C to stop)");

        appClosedCancellation.Token.WaitHandle.WaitOne();

        clientHttpApi.DisposeAsync().AsTask().Wait();

        ProcessLog.CloseLogFile(["Stopped by Ctrl+C or a termination signal"]);
    }

    /// <summary>
    /// Stands in for the import dialog: asks for a path on the console; an empty line or the end of
    /// input gives null.
    /// </summary>
    static string? ReadImportPathFromConsole()
    {
        Console.Write("Path to import: ");

        return Console.ReadLine()?.Trim() is { Length: > 0 } path ? path : null;
    }
#endif

    /// <summary>
    /// Starts the GUI server with the shipped GUI page, no start arguments and no bundled bots.
    /// </summary>
    internal static ClientHttpApi StartClientHttpApi(
        Action<string> windowSetTitle,
        CancellationToken appClosedCancellationToken,
        Func<string?> importArtifactPath,
        Func<IWindowsForPlayer> startWindowsForPlayer) =>
        new(
            frontendHtml: File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GUI", "frontend.html")),
            windowSetTitle: windowSetTitle,
            appClosedCancellationToken: appClosedCancellationToken,
            startArguments: null,
            bundledBotsTrees: [],
            importArtifactPath: importArtifactPath,
            startWindowsForPlayer: startWindowsForPlayer);

    /// <summary>
    /// Identifies this version of the program to other instances, in logs and in HTTP headers.
    /// </summary>
    public static string ClientVersionId => "2026-12-15";

    /// <summary>
    /// The program's folder under the user's local application data (on Linux under XDG_DATA_HOME).
    /// </summary>
    public static string LocalAppDataBotLabDirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BotLab");

    /// <summary>
    /// A new search for other running instances begins at most this often.
    /// </summary>
    public static TimeSpan InterProcessCommunicationSearchInstancesInterval => TimeSpan.FromSeconds(10);

    static string SettingsFilePath => Path.Combine(LocalAppDataBotLabDirectoryPath, "settings.json");

    static string DefaultOnlineSessionKeyFilePath => Path.Combine(LocalAppDataBotLabDirectoryPath, "default-online-session-key.txt");

    static string DefaultPlaySessionRecordingDestination => Path.Combine(LocalAppDataBotLabDirectoryPath, "play-session-recording");

    /// <summary>
    /// The stored settings, read from the settings file on each access; null when none are stored.
    /// </summary>
    public static ClientSettings? Settings =>
        File.Exists(SettingsFilePath) ? JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsFilePath)) : null;

    /// <summary>
    /// Writes the settings to the settings file and returns them.
    /// </summary>
    public static ClientSettings StoreSettings(ClientSettings settings)
    {
        Directory.CreateDirectory(LocalAppDataBotLabDirectoryPath);

        File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(settings));

        return settings;
    }

    /// <summary>
    /// The folder that play sessions record into: the stored setting if not empty, else the default
    /// folder in the program's folder.
    /// </summary>
    public static string PlaySessionRecordingDestination =>
        Settings?.playSessionRecordingDestination is { Length: > 0 } destination ? destination : DefaultPlaySessionRecordingDestination;

    /// <summary>
    /// Folders holding recorded sessions: the current destination and the default folder.
    /// </summary>
    public static IEnumerable<string> PlayRecordingsDirectories =>
        new[] { PlaySessionRecordingDestination, DefaultPlaySessionRecordingDestination }.Distinct();

    /// <summary>
    /// The stored online session key, or null when none is stored.
    /// </summary>
    public static string? LoadDefaultOnlineSessionKey() =>
        File.Exists(DefaultOnlineSessionKeyFilePath) ? File.ReadAllText(DefaultOnlineSessionKeyFilePath) : null;

    public static void StoreDefaultOnlineSessionKey(string key)
    {
        Directory.CreateDirectory(LocalAppDataBotLabDirectoryPath);

        File.WriteAllText(DefaultOnlineSessionKeyFilePath, key);
    }

    /// <summary>
    /// Whether the executable's folder is on PATH, and the function that registers it on the user's
    /// PATH.
    /// </summary>
    public record ExecutableOnPathStatus(
        bool executableIsRegisteredOnPath,
        Func<Result<string, string>> registerExecutableDirectoryOnPath);

    /// <summary>
    /// Looks for the executable's folder in the process's PATH and, on Windows, in the user's PATH.
    /// Registering appends it to the user's PATH, which only Windows supports.
    /// </summary>
    public static ExecutableOnPathStatus CheckIfExecutableIsRegisteredOnPath()
    {
        var executableDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

        var userPath =
            OperatingSystem.IsWindows() ? Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "" : "";

        var isRegistered =
            ((Environment.GetEnvironmentVariable("PATH") ?? "") + Path.PathSeparator + userPath)
            .Split(Path.PathSeparator)
            .Any(directory => Path.TrimEndingDirectorySeparator(directory.Trim()).Equals(
                executableDirectory,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        return new ExecutableOnPathStatus(
            executableIsRegisteredOnPath: isRegistered,
            registerExecutableDirectoryOnPath: () =>
            {
                if (isRegistered)
                    return Result<string, string>.ok(executableDirectory + " is already registered on PATH.");

                if (!OperatingSystem.IsWindows())
                    return Result<string, string>.err("Registering on PATH is supported only on Windows. Add " + executableDirectory + " to PATH in your shell's profile.");

                Environment.SetEnvironmentVariable(
                    "PATH",
                    string.Join(Path.PathSeparator, new[] { userPath, executableDirectory }.Where(part => part.Length > 0)),
                    EnvironmentVariableTarget.User);

                return Result<string, string>.ok("Registered " + executableDirectory + " on the user's PATH.");
            });
    }

    /// <summary>
    /// A bot program loaded and checked: its artifact id (the base-16 hash of its file tree), the
    /// tree, and where it came from when that was a git hosting address.
    /// </summary>
    public record LoadForPlayOk(
        string ArtifactId,
        TreeNodeWithStringPath treeComponentFromSource,
        LoadForPlayOrigin? origin);

    public record LoadForPlayOrigin(LoadFromGitHubOrGitLab.LoadFromUrlSuccess? FromGit);

    /// <summary>
    /// Loads a bot program from an http(s) address of a git hosting service, a folder (all files,
    /// at paths relative to it) or a zip file, and checks that it is a bot program. The start of
    /// each step goes to <paramref name="log"/> as it happens; the outcome of each step is in the
    /// returned log.
    /// </summary>
    public static ProcessWithLog<string, Result<string, LoadForPlayOk>> LoadBotProgramFromSourceAndCheckContents(
        string sourcePath,
        Action<string> log)
    {
        var logEntries = new List<string>();

        log("Loading files from '" + sourcePath + "'...");

        var loadTreeResult = LoadTreeFromSource(sourcePath);

        logEntries.Add(loadTreeResult.Unpack(
            fromErr: err => "Failed to load files from '" + sourcePath + "': " + err,
            fromOk: loaded =>
                "Loaded " + loaded.tree.EnumerateBlobsTransitive().Count() + " files from '" + sourcePath + "'" +
                (loaded.origin?.FromGit is { } fromGit ? " (commit " + fromGit.firstParentCommitWithSameTree.commitHash + ")" : "")));

        var result =
            loadTreeResult.AndThen(loaded =>
            {
                log("Checking the files as a bot program...");

                var parseResult = ProgramCodeModel.BotProgramCode.ParseAsBotProgram(loaded.tree);

                var artifactId = CommonConversion.StringBase16(PineValueHashTree.ComputeHashNotSorted(loaded.tree));

                logEntries.Add(parseResult.Unpack(
                    fromErr: err => "Not a bot program: " + err,
                    fromOk: _ => "Checked as bot program with artifact id " + artifactId));

                return parseResult
                    .MapError(err => "Not a bot program: " + err)
                    .Map(_ => new LoadForPlayOk(ArtifactId: artifactId, treeComponentFromSource: loaded.tree, origin: loaded.origin));
            });

        return new ProcessWithLog<string, Result<string, LoadForPlayOk>>(logEntries.ToImmutableList(), result);
    }

    static Result<string, (TreeNodeWithStringPath tree, LoadForPlayOrigin? origin)> LoadTreeFromSource(string sourcePath) =>
        PlaySession.PlaySessionWithBot.SourceIsPublic(sourcePath)
        ?
        LoadFromGitHubOrGitLab.LoadFromUrl(sourcePath)
        .Map(fromGit => (fromGit.tree, (LoadForPlayOrigin?)new LoadForPlayOrigin(FromGit: fromGit)))
        :
        Directory.Exists(sourcePath)
        ?
        Result<string, (TreeNodeWithStringPath, LoadForPlayOrigin?)>.ok(
            (PineValueComposition.SortedTreeFromSetOfBlobsWithCommonFilePath(
                Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories)
                .Select(filePath => (Path.GetRelativePath(sourcePath, filePath), (ReadOnlyMemory<byte>)File.ReadAllBytes(filePath)))),
            null))
        :
        File.Exists(sourcePath)
        ?
        Result<string, (TreeNodeWithStringPath, LoadForPlayOrigin?)>.ok(
            (PineValueComposition.SortedTreeFromSetOfBlobsWithCommonFilePath(
                Pine.ZipArchive.FileEntriesFromZipArchive(File.ReadAllBytes(sourcePath))),
            null))
        :
        Result<string, (TreeNodeWithStringPath, LoadForPlayOrigin?)>.err("Found no file or folder at '" + sourcePath + "'");

    /// <summary>
    /// The simulation from a recorded session: the session's agent events, replayed in order.
    /// </summary>
    public static Result<string, PlaySession.EnvironmentProgram> EnvironmentProgramFromPath(
        string path,
        MessageFromElmApp.FromPathAgentEnvironmentConfig config) =>
        DevTools.LoadSessionFromSourcePath(path, new DiscardingConsoleUserInterface())
        .AndThen(session =>
            Enumerable.Range(0, session.agentEvents.Count)
            .Aggregate(
                Result<string, ImmutableList<BotInterface.AgentEvent>>.ok(ImmutableList<BotInterface.AgentEvent>.Empty),
                (aggregate, eventIndex) => aggregate.AndThen(agentEvents =>
                    session.agentEvents.LoadAgentEventByIndex(eventIndex)
                    .AndThen(agentEvent => agentEvent.loadAgentEventString())
                    .Map(agentEventJson => agentEvents.Add(JsonSerializer.Deserialize<BotInterface.AgentEvent>(agentEventJson)!))
                    .MapError(err => "Failed to load agent event " + eventIndex + ": " + err))))
        .Map(agentEvents => new PlaySession.EnvironmentProgram(sourceName: path, agentEvents: agentEvents));

    /// <summary>
    /// A file from the folder 'file-from-hash' in the program's folder whose SHA-256 equals the
    /// given hash, or null when there is none.
    /// </summary>
    public static byte[]? GetFileFromHashSHA256(ReadOnlyMemory<byte> hash)
    {
        var directoryPath = Path.Combine(LocalAppDataBotLabDirectoryPath, "file-from-hash");

        return
            Directory.Exists(directoryPath)
            ?
            Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories)
            .Select(File.ReadAllBytes)
            .FirstOrDefault(fileContent => CommonConversion.HashSHA256(fileContent).AsSpan().SequenceEqual(hash.Span))
            :
            null;
    }
}
