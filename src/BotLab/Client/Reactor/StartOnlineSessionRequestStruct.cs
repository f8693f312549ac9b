/*
 * Request record naming a session, the program id and key, plus optional source and code
 * properties.
 */
using System.Security.Cryptography;

namespace BotLab.Client.Reactor;

public record StartOnlineSessionRequestStruct(
    string sessionCustomName,
    string botId,
    Pine.Maybe<AppSourceStruct> botSource,
    string keyToStartOnlineSession,
    Pine.Maybe<AppPropertiesFromCode> botPropertiesFromCode);
