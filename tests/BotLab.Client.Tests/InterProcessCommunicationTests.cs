/*
 * Tests of the search for instances and of input focus scheduling: two IPC states in this process,
 * each answering the IPC route of its own minimal ASP.NET Core app on a free localhost port.
 */
using BotLab.Client.InterProcessCommunication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Pine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace BotLab.Client.Tests;

/// <summary>
/// Each test runs two states in this process, each with its own app on its own port; both read the
/// same ports list, so a search from either contacts both.
/// </summary>
public class InterProcessCommunicationTests
{
    /// <summary>
    /// The first port from 7400 through 8400 (1001 ports) that can be bound on loopback right now;
    /// another process may take it before the app binds, and if none is free First throws.
    /// </summary>
    private static int FreePort() =>
        Enumerable.Range(7400, 1001).First(port =>
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                // Bind and release at once only to learn that the port is free.
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });

    /// <summary>
    /// Maps the IPC route as ClientHttpApi does: POST to PostRequest, GET to GetRequest.
    /// </summary>
    private static async Task<(InterProcessCommunicationState state, WebApplication app)> StartInstance(
        DateTimeOffset timeOfStartUtc, List<int> ports)
    {
        var port = FreePort();
        // occupiedPorts is read at each call, so ports added after this state is built are seen
        // too.
        var state = new InterProcessCommunicationState(
            occupiedPorts: () => ports,
            selfBaseAddressFromPort: p => "http://localhost:" + p + "/api/local-ipc",
            new InstanceContactInfo(Environment.ProcessId, port, "test-version", timeOfStartUtc),
            runningBot: () => false);
        var builder = WebApplication.CreateBuilder();
        // Keeps the apps' request logs out of the test output.
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add("http://localhost:" + port);
        app.MapGet("/api/local-ipc", (HttpContext context) => context.Response.WriteAsJsonAsync(state.GetRequest()));
        app.MapPost("/api/local-ipc", async (HttpContext context) => await context.Response.WriteAsJsonAsync(
            state.PostRequest(await context.Request.ReadFromJsonAsync<InterProcessRequestWithClientInfo>())));
        await app.StartAsync();
        // Added only after StartAsync, so a search never contacts a port with nothing listening
        // yet.
        ports.Add(port);
        return (state, app);
    }

    private static async Task<SearchInstancesReport> Search(InterProcessCommunicationState state)
    {
        var completion = new TaskCompletionSource<Result<string, SearchInstancesReport>>();
        // A zero minimum age lets every call begin a new search; the callback completes the task
        // with the report.
        state.BeginSearchInstancesIfLastSearchOldEnough(TimeSpan.Zero, completion.SetResult);
        // Casting to Ok makes an Err throw and fail the test.
        return ((Result<string, SearchInstancesReport>.Ok)await completion.Task).Value;
    }

    /// <summary>
    /// Focus is held only when Ok carries a non-null success; Ok with a null success is the remote
    /// scheduler's refusal.
    /// </summary>
    private static bool Acquired(Result<string, RequestInputFocusResponse> result) =>
        result is Result<string, RequestInputFocusResponse>.Ok { Value.success: not null };

    [Fact]
    public async Task Each_instance_finds_the_other_and_the_earlier_started_schedules()
    {
        var ports = new List<int>();
        // Started one minute earlier, so this instance becomes the scheduler.
        var (earlier, earlierApp) = await StartInstance(DateTimeOffset.UtcNow.AddMinutes(-1), ports);
        var (later, laterApp) = await StartInstance(DateTimeOffset.UtcNow, ports);
        await using var _ = earlierApp;
        await using var __ = laterApp;

        foreach (var state in new[] { earlier, later })
        {
            var report = await Search(state);
            var found = report.GetInstancesWithValidResponse().Select(i => i.contactInfo).ToList();
            Assert.Contains(earlier.SelfInstanceContactInfo, found);
            Assert.Contains(later.SelfInstanceContactInfo, found);
            // Both instances name the earlier-started one as the scheduling instance.
            Assert.Equal(earlier.SelfInstanceContactInfo, report.schedulingInstance);
            Assert.Equal(state.SelfInstanceContactInfo, report.selfContactInfo);
        }
    }

    [Fact]
    public async Task One_holds_focus_while_the_other_times_out_until_release()
    {
        var ports = new List<int>();
        var (earlier, earlierApp) = await StartInstance(DateTimeOffset.UtcNow.AddMinutes(-1), ports);
        var (later, laterApp) = await StartInstance(DateTimeOffset.UtcNow, ports);
        await using var _ = earlierApp;
        await using var __ = laterApp;
        // Both search first, so each knows the scheduler before asking for focus.
        await Search(earlier);
        await Search(later);

        // RequestInputFocus runs synchronously until it gets focus or times out, so it is run off
        // the test's thread.
        var earlierFocus = await Task.Run(() => earlier.RequestInputFocus(TimeSpan.FromSeconds(3)));
        Assert.True(Acquired(earlierFocus));

        // The later instance asks the scheduler remotely: the reply carries the scheduler's error.
        var laterWhileHeld = await Task.Run(() => later.RequestInputFocus(TimeSpan.FromMilliseconds(300)));
        // A refusal from the scheduler is still Ok here, with no success and the scheduler's reply
        // text.
        var laterWhileHeldResponse = Assert.IsType<Result<string, RequestInputFocusResponse>.Ok>(laterWhileHeld).Value;
        Assert.Null(laterWhileHeldResponse.success);
        Assert.Contains("Err", laterWhileHeldResponse.remoteResponseString);

        ((Result<string, RequestInputFocusResponse>.Ok)earlierFocus).Value.success!.releaseInputFocus();

        // After release the later one gets focus, and the success names the earlier instance as
        // scheduler.
        var laterFocus = await Task.Run(() => later.RequestInputFocus(TimeSpan.FromSeconds(3)));
        Assert.Equal(earlier.SelfInstanceContactInfo,
            ((Result<string, RequestInputFocusResponse>.Ok)laterFocus).Value.success?.acquireInputFocusSuccess.schedulingInstance);

        // Now the scheduler's own request times out with an error.
        var earlierWhileHeld = await Task.Run(() => earlier.RequestInputFocus(TimeSpan.FromMilliseconds(300)));
        // The scheduler's own timed-out request is Err, unlike the later instance's remote
        // refusal, which is Ok.
        Assert.IsType<Result<string, RequestInputFocusResponse>.Err>(earlierWhileHeld);

        ((Result<string, RequestInputFocusResponse>.Ok)laterFocus).Value.success!.releaseInputFocus();
        // After the later instance releases, the scheduler gets focus again.
        Assert.True(Acquired(await Task.Run(() => earlier.RequestInputFocus(TimeSpan.FromSeconds(3)))));
    }
}
