/*
 * Opens a recorded session from a file, a folder or a file store, and presents every file as a
 * lazy loader that shares one size-bounded content cache. The root log whose name starts with
 * "session" and ends in ".jsonl" is scanned for the first engine properties, program load result,
 * online session and simulation entries. Agent events are found by pairing two kinds of report in
 * that log by event index. Each event's content is read on demand from composition log lines,
 * which are indexed by the SHA-256 of their bytes and narrowed by the minute stamps in their file
 * names. A zip whose name contains the program id is accepted only if its tree hash equals that
 * id, and both the session and the program can be zipped again.
 */
using BotLab.Client.BotInterface;
using BotLab.Client.DotNetPlatform;
using BotLab.Client.PlaySession;
using Pine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace BotLab.Client;

/// <summary>
/// Entry points and helpers for opening recorded sessions; every public loader ends in the
/// dictionary overload of LoadSessionFromSourceFiles.
/// </summary>
public static class DevTools
{
    /// <summary>
    /// An existing file takes precedence and is read whole as a zip archive. A directory is listed
    /// recursively, and each file becomes a loader keyed by its path relative to the folder. Any
    /// other path returns an error and reads nothing.
    /// </summary>
    public static Result<string, LocalPlaySessionCachingProxy> LoadSessionFromSourcePath(
        string sourcePath,
        IConsoleUserInterface userInterface)
    {
        userInterface.WriteLine("Begin loading session from '" + sourcePath + "'");

        if (File.Exists(sourcePath))
        {
            userInterface.WriteLine("Looks like this path points to a file. I open this as zip-archive.");

            var file = File.ReadAllBytes(sourcePath);

            return LoadSessionFromSingleSourceFile(file, userInterface);
        }

        if (!Directory.Exists(sourcePath))
        {
            return Result<string, LocalPlaySessionCachingProxy>.err("Found nothing at " + sourcePath);
        }

        // Only the names are listed here; file contents are read later, through the cache, when a
        // loader runs.
        var filePaths =
            Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories);

        return LoadSessionFromSourceFiles(
            filePaths.ToImmutableDictionary(
                filePath => Path.GetRelativePath(sourcePath, filePath),
                filePath => (Func<byte[]>)(() =>
                {
                    // Runs whenever the cache lacks this file, which includes the first access and
                    // any access after the file was evicted.
                    userInterface.WriteLine("Cache miss: Loading file " + filePath + " from file system.");
                    return File.ReadAllBytes(filePath);
                })),
            userInterface: userInterface);
    }

    /// <summary>
    /// The whole archive stays in memory as bytes. Entry names are read once up front, and each
    /// loader reopens the archive from those bytes to extract only its own entry.
    /// </summary>
    public static Result<string, LocalPlaySessionCachingProxy> LoadSessionFromSingleSourceFile(
        byte[] file,
        IConsoleUserInterface userInterface)
    {
        // Any exception while reading the archive, for example on bytes that are not a zip,
        // becomes an error result instead of propagating.
        Result<string, IReadOnlyList<string>> loadEntryNames()
        {
            try
            {
                using var memoryStream = new MemoryStream(file);

                using var archive = new System.IO.Compression.ZipArchive(memoryStream, ZipArchiveMode.Read);

                return
                    Result<string, IReadOnlyList<string>>.ok(
                    [.. archive.Entries
                    .Select(entry => entry.FullName)
                    .Where(entryName => !entryName.Replace('\\', '/').EndsWith('/'))]);
            }
            catch (Exception e)
            {
                return Result<string, IReadOnlyList<string>>.err("Runtime exception: " + e.ToString());
            }
        }

        var entryNamesResult = loadEntryNames();

        // The error message is passed through; the second unpack branch is never taken here.
        if (entryNamesResult is not Result<string, IReadOnlyList<string>>.Ok entryNamesOk)
        {
            return
                Result<string, LocalPlaySessionCachingProxy>.err(
                    "Failed to parse file names from zip archive: " +
                    entryNamesResult.Unpack(err => err, _ => ""));
        }

        return
            LoadSessionFromSourceFiles(
                entryNamesOk.Value.ToImmutableDictionary(
                    fileName => fileName,
                    fileName => (Func<byte[]>)(() =>
                    {
                        userInterface.WriteLine("Cache miss: Loading file " + fileName + " from zip archive.");

                        using var memoryStream = new MemoryStream(file);

                        using var archive = new System.IO.Compression.ZipArchive(memoryStream, ZipArchiveMode.Read);

                        // The name comes from the same archive's entry list, so GetEntry finds the
                        // entry that was listed.
                        var peekedEntry = archive.GetEntry(fileName);

                        using var peekedStream = peekedEntry.Open();

                        using var contentMemoryStream = new MemoryStream();

                        peekedStream.CopyTo(contentMemoryStream);

                        return contentMemoryStream.ToArray();
                    })),
                userInterface: userInterface);
    }

    /// <summary>
    /// Store paths arrive as segment lists and are joined with '/' so they match the shape of the
    /// other loaders' keys. A missing file's content becomes null through the conditional call.
    /// </summary>
    public static Result<string, LocalPlaySessionCachingProxy> LoadSessionFromSourceFiles(
        IFileStoreReader fileStoreReader,
        IConsoleUserInterface userInterface)
    {
        var files = fileStoreReader.ListFiles();

        return LoadSessionFromSourceFiles(
            files.ToImmutableDictionary(
                fileName => string.Join('/', fileName),
                fileName => (Func<byte[]>)(() => fileStoreReader.GetFileContent(fileName)?.ToArray())),
            userInterface);
    }

    /// <summary>
    /// Wraps every loader in the shared cache, locates the main log and the composition logs, and
    /// builds the lookup closures that the returned proxy uses later. Nothing beyond the main log
    /// and any candidate program archive is read here.
    /// </summary>
    public static Result<string, LocalPlaySessionCachingProxy> LoadSessionFromSourceFiles(
        IImmutableDictionary<string, Func<byte[]>> sourceFiles,
        IConsoleUserInterface userInterface)
    {
        // Total cached bytes allowed before eviction starts, in bytes.
        var cachedFilesMaxSize = 100_000_000;

        // Keyed by the original key string. Each value stores the content and the stopwatch time
        // of its last access, and eviction uses that time.
        var sourceFileContentCache = new ConcurrentDictionary<string, (byte[] content, TimeSpan accessTime)>();

        var cacheClock = Stopwatch.StartNew();

        var sourceFilesWithCachedContent =
            sourceFiles.ToImmutableDictionary(
                sourceFile => (IReadOnlyList<string>)sourceFile.Key.Split('/', '\\'),
                LoadWithCache,
                EnumerableExtension.EqualityComparer<IReadOnlyList<string>>());

        userInterface.WriteLine("Found " + sourceFiles.Count + " source files.");

        // Files at the root are the ones whose path has exactly one segment.
        var sourceFilesInRoot =
            sourceFilesWithCachedContent
            .Where(entry => entry.Key.Count is 1)
            .ToDictionary(
                keySelector: e => e.Key.Single(),
                elementSelector: e => e.Value);

        // If several root files match, FirstOrDefault takes whichever one the dictionary
        // enumerates first.
        var mainLogFile =
            sourceFilesInRoot
            .FirstOrDefault(
                entry =>
                Path.GetFileName(entry.Key).StartsWith("session") &&
                entry.Key.EndsWith(".jsonl"));

        // With no match, FirstOrDefault yields a default pair whose loader is null.
        if (mainLogFile.Value is null)
        {
            return Result<string, LocalPlaySessionCachingProxy>.err(
                "Did not find the main log file at the root level. There are " + sourceFilesInRoot.Count +
                " files at the root: " + string.Join(", ", sourceFilesInRoot.Keys));
        }

        // Composition logs may sit at any depth. They are sorted by path segments, and that order
        // is the scan order used below. Each file's record index is built lazily, so a file is
        // read and hashed only the first time a lookup scans it.
        var compositionLogFiles =
            sourceFilesWithCachedContent
            .Select(entry => new LogFileReference(entry.Key, entry.Value))
            .Where(entry => entry.FilePath.Last().EndsWith("composition.jsonl"))
            .OrderBy(entry => entry.FilePath, EnumerableExtension.Comparer<IReadOnlyList<string>>())
            .Select(fileRef => new CompositionLogFileReference(
                fileRef,
                Records: new Lazy<IReadOnlyDictionary<string, CompositionLogRecordRefFile>>(
                    () => GetCompositionLogRecordRefs(fileRef))))
            .ToImmutableList();

        userInterface.WriteLine(
            "Found " + compositionLogFiles.Count + " composition log files: " +
            string.Join(", ", compositionLogFiles.Select(entry => "'" + string.Join("/", entry.File.FilePath) + "'")));

        // Shared index from record hash to line location. It is filled with every record of every
        // composition file scanned, so later lookups can skip scanning.
        var parsedCompositionLogLineLocationsFromCompositionRecordHash =
            new ConcurrentDictionary<string, CompositionLogRecordRefFile>();

        // Without a time, every composition file is a candidate. With a time, it formats that time
        // and the times one and two minutes on either side as "yy-MM-ddTHH-mm". It then keeps the
        // files whose name contains any of those stamps, so a time at 14:37 accepts names stamped
        // 14:35 through 14:39. If no name matches, the list is empty and the lookup reports not
        // found without scanning other files.
        ImmutableList<CompositionLogFileReference> FilterCompositionLogFiles(
            DateTimeOffset? dateTimeOffset)
        {
            if (dateTimeOffset is not { } recordTime)
            {
                return compositionLogFiles;
            }

            var searchedDateTimeOffsets =
            new[] { 0, -1, +1, -2, +2 }
            .Select(offsetMinutes => recordTime + TimeSpan.FromMinutes(offsetMinutes))
            .ToImmutableList();

            var searchedStrings = searchedDateTimeOffsets.Select(time => time.ToString("yy-MM-ddTHH-mm")).ToImmutableList();

            return
                compositionLogFiles.Where(logFile =>
                searchedStrings.Any(timeText =>
                logFile.File.FilePath.Last().Contains(timeText)))
                .ToImmutableList();
        }

        // Checks the shared index first, regardless of the time. Otherwise it scans the candidate
        // files in path order, merges each file's whole record index into the shared index, and
        // returns as soon as a file holds the hash.
        Result<string, CompositionLogRecordRefFile> GetCompositionLogRecordRef(
            string hashBase16,
            DateTimeOffset? dateTimeOffset)
        {
            if (parsedCompositionLogLineLocationsFromCompositionRecordHash.TryGetValue(hashBase16, out var cachedRef) &&
                cachedRef is not null)
            {
                return Result<string, CompositionLogRecordRefFile>.ok(cachedRef);
            }

            var candidateCompositionLogFiles = FilterCompositionLogFiles(dateTimeOffset);

            foreach (var compositionLogFile in candidateCompositionLogFiles)
            {
                var recordRefs = compositionLogFile.Records.Value;

                foreach (var recordRef in recordRefs)
                {
                    // When two files contain the same hash, the entry from the file scanned last
                    // replaces the earlier one.
                    parsedCompositionLogLineLocationsFromCompositionRecordHash.AddOrUpdate(
                    recordRef.Key,
                        recordRef.Value,
                        (key, value) => recordRef.Value);
                }

                if (recordRefs.TryGetValue(hashBase16, out var foundRecordRef))
                {
                    return Result<string, CompositionLogRecordRefFile>.ok(foundRecordRef);
                }
            }

            // The error lists the candidates so the message shows which files the time filter
            // allowed.
            return
                Result<string, CompositionLogRecordRefFile>.err(
                    "Did not find record with this hash in the " + candidateCompositionLogFiles.Count +
                    " candidate files (" +
                    string.Join(", ", candidateCompositionLogFiles.Select(cf => string.Join("/", cf.File.FilePath))) + ")");
        }

        // Throws when the record cannot be found. Otherwise it loads the file through the cache
        // again and cuts out the bytes from Start to Start + Length, for example bytes 120 to 170
        // for a line at 120 with length 50.
        ReadOnlyMemory<byte> LoadCompositionLogEntry(string compositionRecordHash, DateTimeOffset? dateTimeOffset)
        {
            var fileAndLine =
            GetCompositionLogRecordRef(compositionRecordHash, dateTimeOffset)
            .Extract(err => throw new Exception("Did not find a log entry for " + compositionRecordHash + ": " + err));

            return
                new ReadOnlyMemory<byte>(
                    fileAndLine.File.LoadFile())[
                        fileAndLine.LineLocation.Start..(fileAndLine.LineLocation.Start + fileAndLine.LineLocation.Length)];
        }

        CompositionLogFileEntry LoadCompositionLogEntryParsed(string compositionRecordHash, DateTimeOffset? dateTimeOffset) =>
            JsonSerializer.Deserialize<CompositionLogFileEntry>(
                LoadCompositionLogEntry(compositionRecordHash, dateTimeOffset).Span);

        // AppendedEvents must hold exactly one element, because Single throws on zero or several.
        // The event text is deserialized into StringBasedAgentEvent and serialized again, so
        // callers receive that type's JSON form. Only a missing literal string yields an error
        // result.
        Result<string, string> LoadAgentEvent(string compositionRecordHash, DateTimeOffset? dateTimeOffset)
        {
            var compositionLogEntry = LoadCompositionLogEntryParsed(compositionRecordHash, dateTimeOffset);

            var appendedEvent = compositionLogEntry?.AppendedEvents?.Single()?.LiteralString;

            if (appendedEvent is null)
                return Result<string, string>.err("Appended event is null");

            var agentEvent = JsonSerializer.Deserialize<StringBasedAgentEvent>(appendedEvent);

            return Result<string, string>.ok(JsonSerializer.Serialize(agentEvent));
        }

        // Each call wraps the current cached main log bytes in a new stream, so the log proxy can
        // reopen the file for every scan.
        Stream openMainLogFileStream() => new MemoryStream(mainLogFile.Value());

        // The constructor already scans the main log backward to count the agent events.
        var localPlaySessionAgentEvents =
            new LocalPlaySessionAgentEventsSnapshotProxyFromFile(openMainLogFileStream, LoadAgentEvent);

        // This query is lazy, so each of the four lookups below enumerates the log again from the
        // start. Lines that fail to parse are dropped.
        var mainLogEntries =
            localPlaySessionAgentEvents
            .EnumerateLogEntriesForward()
            .SelectMany(logEntryResult => logEntryResult.Unpack<ImmutableList<PlaySessionLogEntry>>(
                _ => [],
                ok => [ok]));

        var engineProperties =
            mainLogEntries
            .Select(logEntry => logEntry.EngineProperties)
            .WhereNotNull()
            .FirstOrDefault();

        var loadBotResult =
            mainLogEntries
            .Select(logEntry => logEntry.LoadBotResult)
            .WhereNotNull()
            .FirstOrDefault();

        var startedOnlineSession =
            mainLogEntries
            .Select(logEntry => logEntry.StartedOnlineSession)
            .WhereNotNull()
            .FirstOrDefault();

        var usedSimulation =
            mainLogEntries
            .Select(logEntry => logEntry.UsedSimulation)
            .WhereNotNull()
            .FirstOrDefault();

        // Stays null unless some archive's tree hash matches the program id.
        TreeNodeWithStringPath? botProgramTreeComponent = null;

        // Every file whose last path segment contains the program id, ignoring case, is tried. The
        // loop does not stop at the first match, so when several archives verify, the last one
        // wins.
        if (loadBotResult?.botId is { } selectedSourceId)
        {
            foreach (var sourceFile in sourceFilesWithCachedContent)
            {
                if (sourceFile.Key.Last().ToLowerInvariant().Contains(selectedSourceId.ToLowerInvariant()))
                {
                    try
                    {
                        var sourceFileBlob = sourceFile.Value();

                        // The archive entries are arranged into a sorted tree, and the hash below
                        // is computed over that tree.
                        var sourceFileTree =
                            PineValueComposition.SortedTreeFromSetOfBlobsWithCommonFilePath(
                                Pine.ZipArchive.FileEntriesFromZipArchive(sourceFileBlob));

                        var sourceFileTreeHash =
                            CommonConversion.StringBase16(PineValueHashTree.ComputeHashNotSorted(sourceFileTree))
                            .ToLowerInvariant();

                        // A name that contains the id is not enough on its own. The content hash
                        // must equal the id as well, otherwise the file is reported in red and
                        // skipped.
                        if (sourceFileTreeHash != loadBotResult?.botId?.ToLowerInvariant())
                        {
                            userInterface.WriteLine(
                                "Unexpected content in '" + sourceFile.Key + "': " + sourceFileTreeHash,
                                ConsoleColor.Red);
                            continue;
                        }

                        botProgramTreeComponent = sourceFileTree;
                    }
                    catch (Exception ex)
                    {
                        userInterface.WriteLine(
                            ex.ToString(),
                            ConsoleColor.Red);
                    }
                }
            }
        }

        // Success does not depend on finding the program archive. Both export functions run only
        // when the caller invokes them.
        return
            Result<string, LocalPlaySessionCachingProxy>.ok(
                new LocalPlaySessionCachingProxy(
                    mainLogFile: mainLogFile,
                    exportSessionZipArchive: ExportSessionZipArchive,
                    exportBotProgramZipArchive: () => (loadBotResult?.botId.ToLowerInvariant(), ExportBotZipArchive()),
                    engineProperties: engineProperties,
                    loadBotResult: loadBotResult,
                    startedOnlineSession: startedOnlineSession,
                    usedSimulation: usedSimulation,
                    agentEvents: localPlaySessionAgentEvents,
                    botTreeComponent: botProgramTreeComponent));

        // Builds one file's record index. Each non-empty line's start and length are mapped under
        // the base-16 SHA-256 of that line's bytes, so a composition record hash is the hash of
        // its own log line.
        IReadOnlyDictionary<string, CompositionLogRecordRefFile> GetCompositionLogRecordRefs(
            LogFileReference logFile)
        {
            var lineLocations =
                JsonLinesLogFileProxy<int>.EnumerateLocationsOfNonEmptyLinesFromStream(
                    new MemoryStream(logFile.LoadFile()),
                    true,
                    false)
                .ToImmutableArray();

            return
                lineLocations.Select(lineLocation => new CompositionLogRecordRefFile(
                    logFile,
                    new JsonLinesLogFileProxy<int>.SpanLocation(lineLocation.Item1, lineLocation.Item2)))
                .ToImmutableDictionary(
                    keySelector: compositionLogLineWithLocation =>
                    {
                        // Every line reloads the file through the cache, so large files are served
                        // from cached content instead of the original source.
                        var compositionLogLine =
                        new ReadOnlyMemory<byte>(compositionLogLineWithLocation.File.LoadFile())
                        .Slice(
                            compositionLogLineWithLocation.LineLocation.Start,
                            compositionLogLineWithLocation.LineLocation.Length);

                        return CommonConversion.StringBase16(CommonConversion.HashSHA256(compositionLogLine));
                    },
                    elementSelector: compositionLogLineWithLocation => compositionLogLineWithLocation);
        }

        // Loads every source file through the cache, which can evict other entries, and zips them
        // under their segment paths joined with '/'.
        byte[] ExportSessionZipArchive()
        {
            var entries =
                sourceFilesWithCachedContent
                .Select(sourceFile =>
                ((string filePathStr, ReadOnlyMemory<byte> contentMemory))
                (string.Join("/", sourceFile.Key), sourceFile.Value()))
                .ToImmutableList();

            return Pine.ZipArchive.ZipArchiveFromEntries(entries, System.IO.Compression.CompressionLevel.Optimal);
        }

        // Flattens the verified program tree into path and content entries and zips them.
        byte[] ExportBotZipArchive()
        {
            var entries =
                PineValueComposition.TreeToFlatDictionaryWithPathComparer(
                    botProgramTreeComponent!)!;

            return Pine.ZipArchive.ZipArchiveFromEntries(entries, System.IO.Compression.CompressionLevel.Optimal);
        }

        // Returns a loader that, on each call, either stores new content or keeps the existing
        // content and refreshes its access time. A null content is loaded again. Afterward it
        // evicts the least recently accessed entries while more than two remain and their total
        // length exceeds the limit.
        Func<byte[]> LoadWithCache(KeyValuePair<string, Func<byte[]>> sourceFile)
        {
            return () =>
            {
                // ConcurrentDictionary.AddOrUpdate may run its factories more than once when
                // called concurrently, so the source can be read again.
                var content =
                sourceFileContentCache.AddOrUpdate(
                    sourceFile.Key,
                    _ => (sourceFile.Value(), cacheClock.Elapsed),
                    (_, valueBefore) =>
                    {
                        var content = valueBefore.content ?? sourceFile.Value();

                        return (content, cacheClock.Elapsed);
                    })
                    .content;

                // Nullable Sum skips null contents. For example, three cached 40 MB files total
                // 120 MB, so the oldest is removed and 80 MB remain. Because the loop stops at two
                // entries, two files can stay cached above the limit.
                while (
                    2 < sourceFileContentCache.Count &&
                    cachedFilesMaxSize < (sourceFileContentCache.Sum(entry => (long?)entry.Value.content?.Length)))
                {
                    var itemToRemove =
                    sourceFileContentCache.OrderBy(entry => entry.Value.accessTime).First();

                    sourceFileContentCache.TryRemove(itemToRemove.Key, out var removedItem);
                }

                // The content returned to the caller is kept even if this same entry was evicted
                // above.
                return content;
            };
        }
    }

    /// <summary>
    /// A file's path segments together with its cached loader.
    /// </summary>
    private record LogFileReference(
        IReadOnlyList<string> FilePath,
        Func<byte[]> LoadFile);

    /// <summary>
    /// A composition log and its record index, built on first use.
    /// </summary>
    private record CompositionLogFileReference(
        LogFileReference File,
        Lazy<IReadOnlyDictionary<string, CompositionLogRecordRefFile>> Records);

    /// <summary>
    /// Where one composition record's line lies inside its file.
    /// </summary>
    private record CompositionLogRecordRefFile(
        LogFileReference File,
        JsonLinesLogFileProxy<int>.SpanLocation LineLocation);


    /// <summary>
    /// Result of loading a session. The four log entry fields are null when the main log holds no
    /// such entry, and botTreeComponent is null when no archive verified.
    /// </summary>
    public record LocalPlaySessionCachingProxy(
        KeyValuePair<string, Func<byte[]>> mainLogFile,
        Func<byte[]> exportSessionZipArchive,
        Func<(string? botHashBase16, byte[] exportedZipArchive)> exportBotProgramZipArchive,
        PlaySessionLogEntry.EnginePropertiesStructure engineProperties,
        PlaySessionLogEntry.LoadBotResultStructure loadBotResult,
        PlaySessionLogEntry.StartedOnlineSessionStructure startedOnlineSession,
        PlaySessionLogEntry.UsedSimulationStructure usedSimulation,
        LocalPlaySessionAgentEventsSnapshotProxyFromFile agentEvents,
        TreeNodeWithStringPath botTreeComponent);

    /// <summary>
    /// Read-only list of agent events backed by the main log. Each uncached index lookup rescans
    /// the log, and only successful lookups are cached by index.
    /// </summary>
    public class LocalPlaySessionAgentEventsSnapshotProxyFromFile
    : IReadOnlyList<DevTools.AgentEventDelegate>
    {
        private readonly JsonLinesLogFileProxy<PlaySessionLogEntry> logProxy;

        private readonly Func<string, DateTimeOffset?, Result<string, string>> loadAgentEventStringByCompositionRecordHash;

        private readonly int agentEventsCount;

        /// <summary>
        /// Filled only with successful results, so a failed index is retried on the next access.
        /// </summary>
        private readonly ConcurrentDictionary<int, DevTools.AgentEventDelegate> agentEventCache = new();

        public LocalPlaySessionAgentEventsSnapshotProxyFromFile(
            Func<Stream> openFileStream,
            Func<string, DateTimeOffset?, Result<string, string>> loadAgentEventStringByCompositionRecordHash)
        {
            this.loadAgentEventStringByCompositionRecordHash = loadAgentEventStringByCompositionRecordHash;

            logProxy =
                new(openFileStream,
                lengthDefaultMaxPageSize: 1_000_000,
                options: PlaySessionWithBot.PlaySessionLogJsonSerializeOptions);

            // Count is the index of the first complete event found when scanning backward, plus
            // one. A last event index of 41 gives 42, and a log without events gives 0.
            var lastAgentEvents = EnumerateAgentEventsReverse().Take(1).ToImmutableList();

            agentEventsCount = lastAgentEvents.Any() ? lastAgentEvents.First().eventIndex + 1 : 0;
        }

        /// <summary>
        /// Throws with the error text when an index cannot be loaded.
        /// </summary>
        public DevTools.AgentEventDelegate this[int index] =>
            LoadAgentEventByIndex(index)
            .Extract(err => throw new Exception("Failed to load for index " + index + ": " + err));

        public int Count => agentEventsCount;

        public Result<string, DevTools.AgentEventDelegate> LoadAgentEventByIndex(int agentEventIndex) =>
            agentEventCache.CacheGetOrAddOnlyWhenOk(
                agentEventIndex,
                LoadAgentEventByIndexWithoutCache);

        private Result<string, DevTools.AgentEventDelegate> LoadAgentEventByIndexWithoutCache(int agentEventIndex)
        {
            if (agentEventIndex < 0 || !(Count > agentEventIndex))
            {
                return
                    Result<string, DevTools.AgentEventDelegate>.err(
                    "Index " + agentEventIndex + " is out of valid range (0 - " + (Count - 1) + ")");
            }

            // Starts from the nearer end of the log. With a Count of 10, index 4 scans forward and
            // index 5 scans backward.
            var enumerateForward = agentEventIndex < (Count / 2);

            var eventsEnumerable =
                enumerateForward
                ?
                EnumerateAgentEvents()
                :
                EnumerateAgentEventsReverse();

            foreach (var (index, agentEvent) in eventsEnumerable)
            {
                if (index == agentEventIndex)
                {
                    return Result<string, DevTools.AgentEventDelegate>.ok(agentEvent);
                }
            }

            return
                Result<string, DevTools.AgentEventDelegate>.err(
                    "Did not find agent event with index " + agentEventIndex);
        }

        private IEnumerable<(int eventIndex, DevTools.AgentEventDelegate agentEvent)> EnumerateAgentEvents()
        {
            return EnumerateAgentEventsFromLogEntries(EnumerateLogEntriesForward());
        }

        private IEnumerable<(int eventIndex, DevTools.AgentEventDelegate agentEvent)> EnumerateAgentEventsReverse()
        {
            return EnumerateAgentEventsFromLogEntries(EnumerateLogEntriesBackward());
        }

        /// <summary>
        /// An event is complete once both its ProcessAgentEventReport, carrying a recorded enqueue
        /// report, and its entry in a StoreAgentEventsReport have been seen. Pairing waits for both
        /// halves, so the same code works in either scan direction. Unparsable lines are skipped.
        /// </summary>
        private IEnumerable<(int eventIndex, DevTools.AgentEventDelegate agentEvent)> EnumerateAgentEventsFromLogEntries(
            IEnumerable<Result<string, PlaySessionLogEntry>> logEntries)
        {
            var agentEventsFromLogEntry =
                new Dictionary<int, PlaySessionLogEntry.ProcessAgentEventReportStruct>();

            var storeAgentEventReports =
                new Dictionary<int, (PlaySessionLogEntry, PlaySessionLogEntry.StoreAgentEventsReportEventStruct)>();

            // Indexes already yielded, so an index reported again later is not returned twice.
            var yieldedEventIndexes = new HashSet<int>();

            foreach (var logEntryResult in logEntries)
            {
                foreach (var logEntry in
                    logEntryResult.Unpack<ImmutableList<PlaySessionLogEntry>>(_ => [], ok => [ok]))
                {
                    if (logEntry.ProcessAgentEventReport is { } processAgentEvent)
                    {
                        if (processAgentEvent.Recording?.EnqueueEventReport is { } recordedEnqueueEvent)
                        {
                            agentEventsFromLogEntry[recordedEnqueueEvent.EventIndex] =
                                logEntry.ProcessAgentEventReport;
                        }
                    }

                    // Map is used only for its side effect, and its result is ignored.
                    logEntry.StoreAgentEventsReport?.Map(storeAgentEventsReport =>
                    {
                        foreach (var storedEvent in storeAgentEventsReport.storedEvents)
                        {
                            storeAgentEventReports[storedEvent.enqueueEventReport.EventIndex] =
                                (logEntry, storedEvent);
                        }

                        return 0;
                    });
                }

                // A snapshot is taken because the loop below removes entries from the dictionary
                // it would otherwise be enumerating.
                var storeAgentEventReportsReady =
                    storeAgentEventReports.ToList();

                foreach (var storeAgentEventReport in storeAgentEventReportsReady)
                {
                    if (yieldedEventIndexes.Contains(storeAgentEventReport.Key))
                        continue;

                    if (!agentEventsFromLogEntry.TryGetValue(storeAgentEventReport.Key, out var agentEventFromLogEntry))
                        continue;

                    // The enqueue time of the store log entry is passed as the time hint, so the
                    // composition lookup can narrow files by minute.
                    var recordTime = storeAgentEventReport.Value.Item1.enqueueTime;

                    yield return
                        (storeAgentEventReport.Key,
                        new AgentEventDelegate(
                            timeInSessionMilli: agentEventFromLogEntry.timeInSessionMilli,
                            loadAgentEventString: () =>
                            {
                                return
                                loadAgentEventStringByCompositionRecordHash(
                                    storeAgentEventReport.Value.Item2.compositionRecordHash,
                                    recordTime)
                                .MapError(
                                    err => "Failed for composition hash " + storeAgentEventReport.Value.Item2.compositionRecordHash + ": " + err);
                            },
                            agentEventResponseString: agentEventFromLogEntry.Recording?.serializedResponse));

                    yieldedEventIndexes.Add(storeAgentEventReport.Key);

                    storeAgentEventReports.Remove(storeAgentEventReport.Key);
                }
            }
        }

        /// <summary>
        /// Errors are prefixed with the location the log proxy reports for the failing line.
        /// </summary>
        public IEnumerable<Result<string, PlaySessionLogEntry>> EnumerateLogEntriesForward() =>
            logProxy
            .EnumerateLinesForward()
            .Select(line => line.Item2.MapError(err => "Failed parsing at " + line.Item1 + ": " + err));

        public IEnumerable<Result<string, PlaySessionLogEntry>> EnumerateLogEntriesBackward() =>
            logProxy
            .EnumerateLinesBackward()
            .Select(line => line.Item2.MapError(err => "Failed parsing at " + line.Item1 + ": " + err));

        /// <summary>
        /// Enumerates the events in forward log order on every call, without using or filling the
        /// index cache.
        /// </summary>
        public IEnumerator<DevTools.AgentEventDelegate> GetEnumerator() =>
            EnumerateAgentEvents().Select(eventWithIndex => eventWithIndex.agentEvent).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }


    /// <summary>
    /// Shape of one composition log line, of which only each appended event's literal string is
    /// read here.
    /// </summary>
    private class CompositionLogFileEntry
    {
        public string ParentHashBase16 { get; set; }

        public IReadOnlyList<EventStructure> AppendedEvents { get; set; }

        public class EventStructure
        {
            public string LiteralString { get; set; }
        }
    }

    /// <summary>
    /// Snapshot of an agent event after its content has been loaded.
    /// </summary>
    public record AgentEventContent(
        long? timeInSessionMilli,
        Result<string, string> loadAgentEventResult,
        string agentEventResponseString);

    /// <summary>
    /// An agent event whose content is loaded on demand. LoadContent calls the loader each time it
    /// runs, with no caching.
    /// </summary>
    public record AgentEventDelegate(
        long? timeInSessionMilli,
        Func<Result<string, string>> loadAgentEventString,
        string agentEventResponseString)
    {
        public AgentEventContent LoadContent() =>
            new(timeInSessionMilli, loadAgentEventString(), agentEventResponseString);
    }
}
