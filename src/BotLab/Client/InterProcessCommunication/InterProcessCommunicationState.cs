/*
 * The IPC state of one running instance. It answers the IPC route, searches the given ports for
 * other instances over HTTP on localhost, and schedules input focus. The scheduling instance is the
 * earliest started among this one and those found (ties: lower process id, then lower port). It
 * holds a single focus slot, which it grants to its own bots directly and to the bots of other
 * instances through POSTs to its IPC route.
 */
using BotLab.Client.DotNetPlatform;
using Pine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BotLab.Client.InterProcessCommunication;

/// <summary>
/// occupiedPorts gives the ports to ask in a search; selfBaseAddressFromPort turns a
/// port into the address of the IPC route there; runningBot tells whether this instance runs a bot.
/// </summary>
public class InterProcessCommunicationState(
    Func<IEnumerable<int>> occupiedPorts,
    Func<int, string> selfBaseAddressFromPort,
    InstanceContactInfo selfContactInfo,
    Func<bool> runningBot) : IInputFocusScheduling
{
    private static readonly HttpClient httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The web defaults, as the ASP.NET Core route uses them.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = JsonSerializerOptions.Web;

    private static TimeSpan TestPortTimeout => TimeSpan.FromSeconds(4);

    /// <summary>
    /// Added to the wait time when asking another instance for focus, for the HTTP round trip.
    /// </summary>
    private static TimeSpan RemoteTransportTimeAllowance => TimeSpan.FromSeconds(2);

    /// <summary>
    /// Focus counts as required soon after a focus request in the last 10 seconds.
    /// </summary>
    private static TimeSpan RequiringInputFocusSoonFocusRequestAge => TimeSpan.FromSeconds(10);

    private readonly SemaphoreSlim inputFocus = new(1, 1);

    /// <summary>
    /// Written and compared under a lock on inputFocus.
    /// </summary>
    private string? inputFocusHolderAcquisitionId;

    private long? lastInputFocusRequestTimeMilliseconds;

    private long? lastSearchBeginTimeMilliseconds;

    private readonly object searchLock = new();

    public InstanceContactInfo SelfInstanceContactInfo => selfContactInfo;

    public Result<string, SearchInstancesReport>? LastSearchForInstances { get; private set; }

    /// <summary>
    /// What this instance answers to a GET on its IPC route.
    /// </summary>
    public GetRequestResponse GetRequest() =>
        new(contactInfo: selfContactInfo,
            runningBot: runningBot(),
            requiringInputFocusSoon: InputFocusRequestedWithin(RequiringInputFocusSoonFocusRequestAge));

    private bool InputFocusRequestedWithin(TimeSpan age) =>
        HighResTime.MillisecondsSinceStart() - lastInputFocusRequestTimeMilliseconds < age.TotalMilliseconds;

    /// <summary>
    /// Serves another instance's focus request from this instance's focus slot. An acquire blocks
    /// until granted or until the request's wait time is over.
    /// </summary>
    public Result<string, InterProcessResponse> PostRequest(InterProcessRequestWithClientInfo? request) =>
        request?.request switch
        {
            InterProcessRequest.AcquireInputFocusRequest acquire =>
                AcquireInputFocusLocal(TimeSpan.FromMilliseconds(acquire.maximumWaitTimeMilliseconds))
                .Map(InterProcessResponse (success) => new InterProcessResponse.AcquiredInputFocus(success)),

            InterProcessRequest.ReleaseInputFocusRequest release =>
                ReleaseInputFocusLocal(release.acquisitionId)
                .Map(InterProcessResponse (acquisitionId) => new InterProcessResponse.ReleasedInputFocus(acquisitionId)),

            _ => Result<string, InterProcessResponse>.err("Missing request"),
        };

    /// <summary>
    /// Starts a search on the thread pool unless one began less than the interval ago, and hands
    /// its result to onSearchComplete.
    /// </summary>
    public void BeginSearchInstancesIfLastSearchOldEnough(
        TimeSpan interval,
        Action<Result<string, SearchInstancesReport>> onSearchComplete)
    {
        var now = HighResTime.MillisecondsSinceStart();

        lock (searchLock)
        {
            // Before the first search the difference is null, and the comparison is false.
            if (now - lastSearchBeginTimeMilliseconds < interval.TotalMilliseconds)
                return;

            lastSearchBeginTimeMilliseconds = now;
        }

        Task.Run(async () => onSearchComplete(await SearchInstancesAsync()));
    }

    /// <summary>
    /// Without a completed search, searches first. Asks the scheduling instance of the last search:
    /// this one directly, another one with a POST.
    /// </summary>
    public Result<string, RequestInputFocusResponse> RequestInputFocus(TimeSpan maximumWaitTime)
    {
        lastInputFocusRequestTimeMilliseconds = HighResTime.MillisecondsSinceStart();

        return
            (LastSearchForInstances ?? SearchInstancesAsync().GetAwaiter().GetResult())
            .AndThen(searchReport =>
                searchReport.schedulingInstance is not { } schedulingInstance || schedulingInstance == selfContactInfo
                ?
                AcquireInputFocusLocal(maximumWaitTime)
                .Map(success =>
                    new RequestInputFocusResponse(
                        remoteResponseString: null,
                        success: new RequestInputFocusSuccess(
                            success,
                            releaseInputFocus: () => ReleaseInputFocusLocal(success.acquisitionId)),
                        lastSearchInstancesReport: searchReport))
                :
                RequestInputFocusRemote(schedulingInstance, maximumWaitTime, searchReport));
    }

    private async Task<Result<string, SearchInstancesReport>> SearchInstancesAsync()
    {
        var beginTime = HighResTime.MillisecondsSinceStart();

        Result<string, SearchInstancesReport> result;

        try
        {
            var testedPorts = await Task.WhenAll(occupiedPorts().Select(TestInstanceHttpPortAsync));

            var schedulingInstance =
                testedPorts
                .Select(report => report.response?.contactInfo)
                .OfType<InstanceContactInfo>()
                .Append(selfContactInfo)
                .OrderBy(contactInfo => contactInfo.timeOfStartUtc)
                .ThenBy(contactInfo => contactInfo.processId)
                .ThenBy(contactInfo => contactInfo.httpPort)
                .First();

            result = Result<string, SearchInstancesReport>.ok(
                new SearchInstancesReport(
                    selfContactInfo: selfContactInfo,
                    testedPorts: testedPorts,
                    schedulingInstance: schedulingInstance,
                    beginTimeMilliseconds: beginTime,
                    endTimeMilliseconds: HighResTime.MillisecondsSinceStart()));
        }
        catch (Exception e)
        {
            result = Result<string, SearchInstancesReport>.err("Failed to search instances: " + e);
        }

        LastSearchForInstances = result;

        return result;
    }

    /// <summary>
    /// A valid answer is a JSON GetRequestResponse with contact info.
    /// </summary>
    private async Task<TestInstanceHttpPortReport> TestInstanceHttpPortAsync(int port)
    {
        try
        {
            using var cancellation = new CancellationTokenSource(TestPortTimeout);

            var responseString = await httpClient.GetStringAsync(selfBaseAddressFromPort(port), cancellation.Token);

            return
                JsonSerializer.Deserialize<GetRequestResponse>(responseString, jsonOptions) is { contactInfo: not null } response
                ?
                new TestInstanceHttpPortReport(httpPort: port, response: response, error: null)
                :
                new TestInstanceHttpPortReport(httpPort: port, response: null, error: "Not an instance answer: " + responseString);
        }
        catch (Exception e)
        {
            return new TestInstanceHttpPortReport(httpPort: port, response: null, error: e.Message);
        }
    }

    private Result<string, AcquireInputFocusSuccess> AcquireInputFocusLocal(TimeSpan maximumWaitTime)
    {
        if (!inputFocus.Wait(maximumWaitTime))
        {
            return Result<string, AcquireInputFocusSuccess>.err(
                "Input focus stayed with another bot for the maximum wait time of " + (long)maximumWaitTime.TotalMilliseconds + " ms");
        }

        var acquisitionId = Guid.NewGuid().ToString("N");

        lock (inputFocus)
            inputFocusHolderAcquisitionId = acquisitionId;

        return Result<string, AcquireInputFocusSuccess>.ok(
            new AcquireInputFocusSuccess(acquisitionId: acquisitionId, schedulingInstance: selfContactInfo));
    }

    /// <summary>
    /// Only the current holder's id releases, so a repeated release cannot free focus that was
    /// already handed on.
    /// </summary>
    private Result<string, string> ReleaseInputFocusLocal(string acquisitionId)
    {
        lock (inputFocus)
        {
            if (inputFocusHolderAcquisitionId is null || inputFocusHolderAcquisitionId != acquisitionId)
                return Result<string, string>.err("Input focus is not held under acquisition id " + acquisitionId);

            inputFocusHolderAcquisitionId = null;
        }

        inputFocus.Release();

        return Result<string, string>.ok(acquisitionId);
    }

    /// <summary>
    /// A reply that carries no granted focus, such as the scheduler's timeout error, is a response
    /// without success; failing to reach the scheduler is an error.
    /// </summary>
    private Result<string, RequestInputFocusResponse> RequestInputFocusRemote(
        InstanceContactInfo schedulingInstance,
        TimeSpan maximumWaitTime,
        SearchInstancesReport searchReport)
    {
        try
        {
            var remoteResponseString =
                PostToInstance(
                    schedulingInstance,
                    new InterProcessRequest.AcquireInputFocusRequest((long)maximumWaitTime.TotalMilliseconds),
                    timeout: maximumWaitTime + RemoteTransportTimeAllowance);

            var success =
                JsonSerializer.Deserialize<Result<string, InterProcessResponse>>(remoteResponseString, jsonOptions)
                is Result<string, InterProcessResponse>.Ok { Value: InterProcessResponse.AcquiredInputFocus acquired }
                ?
                new RequestInputFocusSuccess(
                    acquired.acquireInputFocusSuccess,
                    releaseInputFocus: () => ReleaseInputFocusRemote(schedulingInstance, acquired.acquireInputFocusSuccess.acquisitionId))
                :
                null;

            return Result<string, RequestInputFocusResponse>.ok(
                new RequestInputFocusResponse(
                    remoteResponseString: remoteResponseString,
                    success: success,
                    lastSearchInstancesReport: searchReport));
        }
        catch (Exception e)
        {
            return Result<string, RequestInputFocusResponse>.err(
                "Failed to ask the scheduling instance on port " + schedulingInstance.httpPort + ": " + e.Message);
        }
    }

    /// <summary>
    /// Failures are dropped: the release runs in the holder's cleanup, which has no use for them.
    /// </summary>
    private void ReleaseInputFocusRemote(InstanceContactInfo schedulingInstance, string acquisitionId)
    {
        try
        {
            PostToInstance(
                schedulingInstance,
                new InterProcessRequest.ReleaseInputFocusRequest(acquisitionId),
                timeout: RemoteTransportTimeAllowance);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the response text; a status other than success throws.
    /// </summary>
    private string PostToInstance(InstanceContactInfo instance, InterProcessRequest request, TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);

        using var response =
            httpClient.PostAsJsonAsync(
                selfBaseAddressFromPort(instance.httpPort),
                new InterProcessRequestWithClientInfo(clientInfo: selfContactInfo, request: request),
                jsonOptions,
                cancellation.Token)
            .GetAwaiter().GetResult();

        return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(cancellation.Token).GetAwaiter().GetResult();
    }
}
