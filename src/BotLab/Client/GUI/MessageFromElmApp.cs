/*
 * The messages the GUI page posts to /api/gui/request, one case per kind of request, with their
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
public abstract record MessageFromElmApp
{
    public record ReadInitialEvents() : MessageFromElmApp;

    public record CheckInstallStatus() : MessageFromElmApp;

    public record ReadClientSettingsRequest() : MessageFromElmApp;

    public record StoreClientSettingsRequest(ClientSettings ClientSettings) : MessageFromElmApp;

    public record Install() : MessageFromElmApp;

    /// <summary>
    /// Loads a bot program from a folder, a zip file or an http(s) address.
    /// </summary>
    public record LoadArtifactFromPath(string sourcePath) : MessageFromElmApp;

    public record StartPlaySession(PlaySessionConfig sessionConfig) : MessageFromElmApp;

    /// <summary>
    /// Sent periodically while the page shows the session; a different id ends the running session.
    /// </summary>
    public record ConfirmPlaySessionNotFinished(string SessionId) : MessageFromElmApp;

    public record EndPlaySession() : MessageFromElmApp;

    public record PausePlaySession() : MessageFromElmApp;

    public record ContinuePlaySession() : MessageFromElmApp;

    public record SetAppWindowTitle(string? Title) : MessageFromElmApp;

    public record TestOnlineSessionKey(string Key) : MessageFromElmApp;

    public record StoreOnlineSessionKey(string Key) : MessageFromElmApp;

    public record ListArtifactNames() : MessageFromElmApp;

    public record ListLocalPlaySessionsNames() : MessageFromElmApp;

    public record ImportArtifact() : MessageFromElmApp;

    public record LoadPlaySessionSummary(string Name) : MessageFromElmApp;

    public record LoadSessionAgentEventByIndex(string SessionName, int EventIndex) : MessageFromElmApp;

    public record TestBotSettingsRequest(TestBotSettingsRequestStruct Request) : MessageFromElmApp;

    public record ListLocalFileSystemDirectoryContentsRequest(string? DirectoryPath) : MessageFromElmApp;

    /// <summary>
    /// One file of a bot program: its path segments and its content in base64.
    /// </summary>
    public record BotFile(IReadOnlyList<string> path, string contentBase64);

    /// <summary>
    /// sessionId names the session and its recording directory.
    /// </summary>
    public record PlaySessionConfig(
        IReadOnlyList<BotFile> botFiles,
        BotSessionConfig config,
        Maybe<string> onlineSessionKey,
        string sessionId);

    public record BotSessionConfig(
        bool onlineSession,
        AgentEnvironment environment,
        string botSettings,
        int sessionLengthLimitMinutes,
        IReadOnlyList<int> pauseBotKeyCodes,
        bool? detailedSessionRecording);

    /// <summary>
    /// Where the bot's events come from: the live machine, or a recorded session replayed from a path.
    /// </summary>
    [JsonConverter(typeof(JsonConverterForChoiceType))]
    public abstract record AgentEnvironment
    {
        public record LiveAgentEnvironment() : AgentEnvironment;

        public record FromPathAgentEnvironment(string Path, FromPathAgentEnvironmentConfig Config) : AgentEnvironment;
    }

    public record FromPathAgentEnvironmentConfig();

    /// <summary>
    /// botId is the artifact id of the bot whose files are given.
    /// </summary>
    public record TestBotSettingsRequestStruct(
        string botId,
        string botSettings,
        IReadOnlyList<BotFile> botFiles);

    /// <summary>
    /// Builds the sorted file tree of a bot program from its files.
    /// </summary>
    public static TreeNodeWithStringPath TreeFromElmAppInterfaceFiles(IReadOnlyList<BotFile> files) =>
        PineValueComposition.SortedTreeFromSetOfBlobsWithStringPath(
            files.Select(file =>
            (file.path, (ReadOnlyMemory<byte>)Convert.FromBase64String(file.contentBase64))));
}
