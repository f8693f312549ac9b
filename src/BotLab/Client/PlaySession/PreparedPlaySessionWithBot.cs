/*
 * Groups the inputs for one play session: the prepared bot, initial settings, pause keys, time
 * limit, environment, a SHA-256 file lookup, initial agent events, recording and online-session
 * options.
 */
using Pine;
using System;
using System.Collections.Generic;

namespace BotLab.Client.PlaySession;

public record PreparedPlaySessionWithBot(
    PreparedBot bot,
    string initialBotSettings,
    IReadOnlyList<UserInterface.KeyboardKeyName> pauseBotKeys,
    TimeSpan sessionLengthLimit,
    EnvironmentProgram environmentProgram,
    Func<ReadOnlyMemory<byte>, byte[]> getFileFromHashSHA256,
    IEnumerable<BotInterface.AgentEvent> initialAgentEvents,
    bool? detailedSessionRecording,
    string keyToStartOnlineSession,
    Func<Func<string, string>, Func<string, string>> override_request_to_botlab_agent_host);
