/*
 * Wraps another input-focus scheduler and forwards every call to it while counting requests,
 * successful acquisitions and total milliseconds spent waiting. RequestInputFocus updates these
 * counters through Interlocked, so concurrent callers are all counted, and CompileReport turns
 * them into an aggregate snapshot. The time of the latest request is kept in a static field, so it
 * is shared by every instance and is what LocalBotLabInstanceInfo reports alongside another
 * instance's port-test answer.
 */
using BotLab.Client.DotNetPlatform;
using static BotLab.Client.GUI.EventToElmApp;
using BotLab.Client.InterProcessCommunication;
using Pine;
using System;
using System.Diagnostics;
using System.Threading;

namespace BotLab.Client;

public class InputFocusSchedulingTracking(IInputFocusScheduling inputFocusScheduling) : IInputFocusScheduling
{
    private int acquisitionRequestCount;

    private int acquisitionSuccessCount;

    /// <summary>
    /// Added in the finally block, so failed and throwing requests also contribute their wait time.
    /// </summary>
    private long acquisitionRequestSumWaitMilliseconds;

    public SearchInstancesReport? LastRequestSearchInstancesReport { get; private set; }

    public Result<string, SearchInstancesReport>? LastSearchForInstances =>
        inputFocusScheduling.LastSearchForInstances;

    public InstanceContactInfo SelfInstanceContactInfo => inputFocusScheduling.SelfInstanceContactInfo;

    /// <summary>
    /// The counters are read without a lock, so the three numbers may come from slightly different
    /// moments.
    /// </summary>
    public InputFocusSchedulingAggregateStats CompileReport() =>
        new(requestCount: acquisitionRequestCount,
            successCount: acquisitionSuccessCount,
            spentTimeMilliseconds: (int)acquisitionRequestSumWaitMilliseconds);

    /// <summary>
    /// A missing response counts as neither running nor requesting focus, and the bot state is
    /// always nothing.
    /// </summary>
    public static LocalBotLabInstanceInfo LocalBotLabInstanceInfo(
        (TestInstanceHttpPortReport report, InstanceContactInfo contactInfo) reportAndContactInfo) =>
        new(ContactInfo: LocalBotLabInstanceContactInfo(reportAndContactInfo.contactInfo),
        BotState: Maybe<string>.nothing(),
        IsRunning: reportAndContactInfo.report.response?.runningBot is true,
        RequestingInputFocusSoon: reportAndContactInfo.report.response?.requiringInputFocusSoon is true,
        InputFocusRequestTimeMilliseconds: Maybe.NothingFromNull(lastInputFocusRequestTimeMilliseconds));

    public static LocalBotLabInstanceContactInfo LocalBotLabInstanceContactInfo(InstanceContactInfo contactInfo) =>
        new(contactInfo.processId, contactInfo.httpPort, contactInfo.versionId);

    public Result<string, RequestInputFocusResponse> RequestInputFocus(TimeSpan maximumWaitTime)
    {
        Interlocked.Increment(ref acquisitionRequestCount);

        lastInputFocusRequestTimeMilliseconds = HighResTime.MillisecondsSinceStart();

        var stopwatch = Stopwatch.StartNew();

        try
        {
            var response = inputFocusScheduling.RequestInputFocus(maximumWaitTime);

            // An error result yields null, which leaves the previously stored report in place
            // below.
            var searchInstancesReport = response.Unpack(_ => null, ok => ok.lastSearchInstancesReport);

            // Only an Ok result increments the success count; the values returned by both branches
            // are discarded.
            response.Unpack(
                _ => 0,
                _ => Interlocked.Increment(ref acquisitionSuccessCount));

            LastRequestSearchInstancesReport = searchInstancesReport ?? LastRequestSearchInstancesReport;

            return response;
        }
        finally
        {
            Interlocked.Add(ref acquisitionRequestSumWaitMilliseconds, stopwatch.ElapsedMilliseconds);
        }
    }

    private static long? lastInputFocusRequestTimeMilliseconds;
}
