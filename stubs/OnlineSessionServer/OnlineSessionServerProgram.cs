/*
 * Stand-in for the online-session server. Online sessions are a paid service that cannot be had
 * here, so this server refuses every key and every request, like a licence server would for an
 * unknown key. Its answers use the client's choice-type JSON, e.g.
 * {"FailedToStartOnlineSession":[{"error":"..."}]}.
 */

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace OnlineSessionServer;

/// <summary>
/// The stand-in online-session server program.
/// </summary>
public static class OnlineSessionServerProgram
{
    /// <summary>
    /// The address the server listens on when no --urls is given.
    /// </summary>
    public const string DefaultUrl = "http://localhost:7300";

    /// <summary>
    /// The error message of every refusal.
    /// </summary>
    public const string RefusalMessage = "This server does not accept any key: online sessions are not available.";

    /// <summary>
    /// Runs the server on the URL given by --urls (default http://localhost:7300) until shut down.
    /// </summary>
    public static void Main(string[] args) =>
        Build(url: new ConfigurationBuilder().AddCommandLine(args).Build()["urls"] ?? DefaultUrl)
        .WaitForShutdown();

    /// <summary>
    /// Builds the app, starts it listening on the given URL and returns it.
    /// POST /api/run-app answers a StartOnlineSessionRequest with FailedToStartOnlineSession and
    /// any other request with FailedToUpdateOnlineSession; POST /api/test-online-session-key
    /// answers Err.
    /// </summary>
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();

        builder.WebHost.UseUrls(url);

        var app = builder.Build();

        app.MapPost("/api/run-app", async (HttpRequest request) =>
        {
            using var requestJson = await JsonDocument.ParseAsync(request.Body);

            var requestCaseName = requestJson.RootElement.EnumerateObject().Select(property => property.Name).FirstOrDefault();

            return Refusal(
                caseName:
                requestCaseName is "StartOnlineSessionRequest"
                ? "FailedToStartOnlineSession"
                : "FailedToUpdateOnlineSession");
        });

        app.MapPost("/api/test-online-session-key", () => Refusal(caseName: "Err"));

        app.Start();

        return app;
    }

    /// <summary>
    /// A choice value {"caseName":[{"error":"..."}]} carrying the refusal message.
    /// </summary>
    static IResult Refusal(string caseName) =>
        Results.Text(
            new JsonObject { [caseName] = new JsonArray(new JsonObject { ["error"] = RefusalMessage }) }.ToJsonString(),
            contentType: "application/json");
}
