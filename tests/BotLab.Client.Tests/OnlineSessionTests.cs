/*
 * Tests of online sessions against the stand-in online-session server, started in this process:
 * the server's refusal reaches the GUI, a start without a server fails with the connection error,
 * and a server that never answers fails the request after the timeout.
 */
using BotLab.Client.Reactor;
using OnlineSessionServer;
using Pine;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using static BotLab.Client.Tests.ClientTestHost;

namespace BotLab.Client.Tests;

public class OnlineSessionTests
{
    /// <summary>
    /// A localhost address on a port that was free when asked; sets the client's server setting to it.
    /// </summary>
    static string PointClientToFreeLocalPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("BOTLAB_ONLINE_SESSION_SERVER_URL", url);
        return url;
    }

    [Fact]
    public async Task Testing_a_key_answers_with_the_servers_refusal()
    {
        await using var server = OnlineSessionServerProgram.Build(PointClientToFreeLocalPort());
        await using var api = StartApi();

        var result = await Request(api, "TestOnlineSessionKeyResult", "TestOnlineSessionKey", "some-key");

        Assert.Equal("some-key", (string)result[0]!);
        Assert.Equal(OnlineSessionServerProgram.RefusalMessage, Err(result[1]));
    }

    [Fact]
    public async Task Online_session_start_fails_with_the_servers_refusal_and_without_server_with_the_connection_error()
    {
        var server = OnlineSessionServerProgram.Build(PointClientToFreeLocalPort());
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);

        var refused = Err(await StartSession(api, botFiles, NewSessionId(), "a=1", onlineSessionKey: "some-key"));
        await server.DisposeAsync();
        var unreachable = Err(await StartSession(api, botFiles, NewSessionId(), "a=1", onlineSessionKey: "some-key"));

        Assert.Equal("Error message from server: Failed to start online session: " + OnlineSessionServerProgram.RefusalMessage, refused);
        Assert.StartsWith("Failed to start online session: ", unreachable);
        Assert.Contains("HttpRequestException", unreachable);
    }

    [Fact]
    public async Task Request_to_a_server_that_never_answers_fails_after_the_timeout()
    {
        // Accepts connections (the system completes them) but never answers.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("BOTLAB_ONLINE_SESSION_SERVER_URL", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        try
        {
            var stopwatch = Stopwatch.StartNew();
            var request = PlaySessionReactor.RequestToReactor(new RunAppRequestStruct.ContinueOnlineSessionRequest(
                new UpdateOnlineSessionStruct(SessionId: "s", StatusText: "t", Detail: Maybe<string>.nothing())));

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                request.WaitAsync(PlaySessionReactor.RequestToReactorTimeout + TimeSpan.FromSeconds(10)));
            Assert.InRange(stopwatch.Elapsed, PlaySessionReactor.RequestToReactorTimeout - TimeSpan.FromSeconds(1),
                PlaySessionReactor.RequestToReactorTimeout + TimeSpan.FromSeconds(5));
        }
        finally
        {
            listener.Stop();
        }
    }
}
