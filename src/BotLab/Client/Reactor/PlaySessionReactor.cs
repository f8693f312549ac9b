/*
 * Client of the online-session server: starts, keeps alive and finishes online sessions and tests
 * online session keys. Each request is posted as JSON to the server whose address is the
 * environment variable BOTLAB_ONLINE_SESSION_SERVER_URL (default http://localhost:7300).
 */
using Pine;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BotLab.Client.Reactor;

[JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
public abstract record RunAppRequestStruct
{
    public record StartOnlineSessionRequest(StartOnlineSessionRequestStruct Request) : RunAppRequestStruct;

    public record ContinueOnlineSessionRequest(UpdateOnlineSessionStruct Request) : RunAppRequestStruct;

    public record FinishOnlineSessionRequest(UpdateOnlineSessionStruct Request) : RunAppRequestStruct;
}

[JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
public abstract record RunAppResponseStruct
{
    public record StartedOnlineSession(StartedOnlineSessionStruct Started) : RunAppResponseStruct;

    public record FailedToStartOnlineSession(FailedToStartOnlineSessionStruct Failed) : RunAppResponseStruct;

    public record UpdatedOnlineSession() : RunAppResponseStruct;

    public record FailedToUpdateOnlineSession(FailedToUpdateOnlineSessionStruct Failed) : RunAppResponseStruct;
}

public record StartedOnlineSessionStruct(string onlineSessionId);

public record FailedToStartOnlineSessionStruct(string error);

public record FailedToUpdateOnlineSessionStruct(string error);

/// <summary>
/// Keeps an online session alive or finishes it with the bot's latest status text.
/// </summary>
public record UpdateOnlineSessionStruct(
    string SessionId,
    string StatusText,
    Maybe<string> Detail);

public record TestOnlineSessionKeyError(string error);

public record TestOnlineSessionKeyOk();

public static class PlaySessionReactor
{
    /// <summary>
    /// Longest wait for an answer from the server.
    /// </summary>
    public static TimeSpan RequestToReactorTimeout => TimeSpan.FromSeconds(10);

    static readonly HttpClient httpClient = new() { Timeout = RequestToReactorTimeout };

    static string ServerUrl =>
        Environment.GetEnvironmentVariable("BOTLAB_ONLINE_SESSION_SERVER_URL") is { Length: > 0 } url
        ? url.TrimEnd('/')
        : "http://localhost:7300";

    /// <summary>
    /// Posts the request to the server's run-app route and reads its response. Any status code is
    /// read as a response; a failed connection or the timeout throws from the task.
    /// </summary>
    public static async Task<RunAppResponseStruct> RequestToReactor(RunAppRequestStruct request)
    {
        using var httpResponse = await httpClient.PostAsJsonAsync(ServerUrl + "/api/run-app", request);

        return
            await httpResponse.Content.ReadFromJsonAsync<RunAppResponseStruct>() ??
            throw new Exception("Server answered null");
    }

    /// <summary>
    /// Asks the server whether the key can start online sessions. A failed request gives an error
    /// with its message.
    /// </summary>
    public static Result<TestOnlineSessionKeyError, TestOnlineSessionKeyOk> TestOnlineSessionKey(string key)
    {
        try
        {
            using var httpResponse =
                httpClient.PostAsJsonAsync(ServerUrl + "/api/test-online-session-key", new { key }).Result;

            return
                httpResponse.Content.ReadFromJsonAsync<Result<TestOnlineSessionKeyError, TestOnlineSessionKeyOk>>().Result ??
                throw new Exception("Server answered null");
        }
        catch (Exception exception)
        {
            return Result<TestOnlineSessionKeyError, TestOnlineSessionKeyOk>.err(
                new TestOnlineSessionKeyError("Failed to test the key with the server at " + ServerUrl + ": " + exception.GetBaseException().Message));
        }
    }

    /// <summary>
    /// Cuts the text to at most maxLength characters, ending a cut text with "...".
    /// </summary>
    public static string? TruncateWithEllipsis(string? text, int maxLength) =>
        text is null || text.Length <= maxLength ? text : text[..Math.Max(0, maxLength - 3)] + "...";
}
