/*
 * The events the client sends back to the GUI page, one case per kind of reply, with their
 * payloads. JSON uses the choice-type format: {"CaseName":[arguments...]}.
 */
using Pine;
using Pine.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BotLab.Client.GUI;

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record EventToElmApp
{
    public record LoadedBundledBot(Result<string, LoadArtifactOk> Result) : EventToElmApp;

    public record StartArguments(StartArgumentsStruct Arguments) : EventToElmApp;

    public record LoadedOnlineSessionKey(string Key) : EventToElmApp;

    public record LocalBotLabInstancesSnapshotEvent(LocalBotLabInstancesSnapshot Snapshot) : EventToElmApp;

    public record CheckInstallStatusResponse(InstallStatus Status) : EventToElmApp;

    public record InstallResponse(Result<string, string> Result) : EventToElmApp;

    public record ReadClientSettingsEvent(Maybe<ClientSettings> Settings) : EventToElmApp;

    public record ListLocalFileSystemDirectoryContentsResponse(
        Maybe<IReadOnlyList<ContentWithFilePath<FileSystemDirectoryContent>>> Contents) : EventToElmApp;

    public record LoadArtifactResponse(Result<string, LoadArtifactOk> Result) : EventToElmApp;

    /// <summary>
    /// Echoes the requested configuration with the new session's status or the reason it did not
    /// start.
    /// </summary>
    public record StartPlaySessionResponse(
        MessageFromElmApp.PlaySessionConfig SessionConfig,
        Result<string, PlaySessionStatusStruct> Result) : EventToElmApp;

    public record PlaySessionStatus(Maybe<PlaySessionStatusEventStruct> Status) : EventToElmApp;

    public record TestOnlineSessionKeyResult(string Key, Result<string, int> Result) : EventToElmApp;

    public record ListArtifactNamesResponse(IReadOnlyList<string> Names) : EventToElmApp;

    public record ListLocalPlaySessionsNamesResponse(IReadOnlyList<string> Names) : EventToElmApp;

    public record LoadPlaySessionSummaryResult(string Name, Result<string, PlaySessionSummary> Result) : EventToElmApp;

    public record LoadSessionAgentEventByIndexResult(
        string SessionName,
        int EventIndex,
        Result<string, AgentEventContent> Result) : EventToElmApp;

    public record TestBotSettingsResponse(
        MessageFromElmApp.TestBotSettingsRequestStruct Request,
        Result<string, string> Result) : EventToElmApp;

    /// <summary>
    /// Arguments the program was started with; none are defined yet.
    /// </summary>
    public record StartArgumentsStruct();

    /// <summary>
    /// A loaded bot program: its id (the base-16 hash of its file tree) and its files, which the
    /// page sends back to start a session or test settings.
    /// </summary>
    public record LoadArtifactOk(string artifactId, IReadOnlyList<MessageFromElmApp.BotFile> botFiles)
    {
        public static LoadArtifactOk FromTree(TreeNodeWithStringPath tree) =>
            new(artifactId: CommonConversion.StringBase16(PineValueHashTree.ComputeHashNotSorted(tree)),
                botFiles:
                [.. tree.EnumerateBlobsTransitive()
                .Select(blob => new MessageFromElmApp.BotFile(blob.path, Convert.ToBase64String(blob.blobContent.Span)))]);
    }

    public record LocalBotLabInstanceContactInfo(int processId, int httpPort, string versionId);

    public record LocalBotLabInstanceInfo(
        LocalBotLabInstanceContactInfo ContactInfo,
        Maybe<string> BotState,
        bool IsRunning,
        bool RequestingInputFocusSoon,
        Maybe<long> InputFocusRequestTimeMilliseconds);

    /// <summary>
    /// The other instances found by one search, and the one that schedules input focus.
    /// </summary>
    public record LocalBotLabInstancesSnapshot(
        long beginTimeMilliseconds,
        long endTimeMilliseconds,
        IReadOnlyList<LocalBotLabInstanceInfo> instances,
        LocalBotLabInstanceContactInfo selfContactInfo,
        Maybe<LocalBotLabInstanceContactInfo> inputFocusScheduling);

    public record InstallStatus(bool executableIsRegisteredOnPath);

    public record ContentWithFilePath<T>(IReadOnlyList<string> path, T content);

    [JsonConverter(typeof(JsonConverterForChoiceType))]
    public abstract record FileSystemDirectoryContent
    {
        public record FileDirectoryContent() : FileSystemDirectoryContent;

        public record DirectoryDirectoryContent() : FileSystemDirectoryContent;
    }

    public record PlaySessionStatusStruct(
        string botStatusText,
        Maybe<string> onlineSessionState,
        SessionControlState sessionControlState,
        long lastBotStepUnixTimeMs,
        IReadOnlyList<string> activeBotTasks,
        int agentEventsInQueueCount,
        InputFocusSchedulingAggregateStats inputFocusScheduling);

    public record PlaySessionStatusEventStruct(string? playSessionSessionId, PlaySessionStatusStruct status);

    [JsonConverter(typeof(JsonConverterForChoiceType))]
    public abstract record SessionControlState
    {
        public record FinishedState(PlaySession.PlaySessionFinishReason Reason) : SessionControlState;

        public record PausedState() : SessionControlState;

        public record RunningState() : SessionControlState;
    }

    /// <summary>
    /// A recorded session in brief; restOfPathsDigest hashes the bot's files except Bot.elm.
    /// </summary>
    public record PlaySessionSummary(
        string clientVersion,
        string machineName,
        Result<string, string> loadBotResult,
        string restOfPathsDigest,
        Maybe<string> onlineSessionId,
        int agentEventsCount,
        bool botTreeComponentIsNotNull,
        Maybe<string> originalEnvironmentName,
        Result<string, LoadArtifactOk> botPackageToProvideFiles);

    public record AgentEventContent(
        Maybe<long> timeInSessionMilli,
        Result<string, string> agentEventString,
        Maybe<string> agentEventResponseString);

    public record InputFocusSchedulingAggregateStats(int requestCount, int successCount, int spentTimeMilliseconds);
}
