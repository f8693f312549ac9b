/*
 * Types of the communication between the instances running on this machine: the contact info each
 * instance answers on its IPC route, the JSON requests and responses of that route, the report of a
 * search for instances, and the input focus scheduling interface that play sessions use.
 */
using Pine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BotLab.Client.InterProcessCommunication;

/// <summary>
/// Grants input focus to one bot at a time across all instances on this machine.
/// </summary>
public interface IInputFocusScheduling
{
    /// <summary>
    /// How other instances reach this one.
    /// </summary>
    InstanceContactInfo SelfInstanceContactInfo { get; }

    /// <summary>
    /// The latest completed search for instances; null before the first one.
    /// </summary>
    Result<string, SearchInstancesReport>? LastSearchForInstances { get; }

    /// <summary>
    /// Waits at most the given time for the focus. A success carries the function that releases it.
    /// </summary>
    Result<string, RequestInputFocusResponse> RequestInputFocus(TimeSpan maximumWaitTime);
}

/// <summary>
/// Identifies a running instance and the port of its HTTP server.
/// </summary>
public record InstanceContactInfo(
    int processId,
    int httpPort,
    string versionId,
    DateTimeOffset timeOfStartUtc);

/// <summary>
/// The JSON body of a POST to an instance's IPC route.
/// </summary>
public record InterProcessRequestWithClientInfo(
    InstanceContactInfo clientInfo,
    InterProcessRequest request);

[JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
public abstract record InterProcessRequest
{
    /// <summary>
    /// The scheduling instance answers when it granted the focus or when the wait time is over.
    /// </summary>
    public record AcquireInputFocusRequest(long maximumWaitTimeMilliseconds) : InterProcessRequest;

    public record ReleaseInputFocusRequest(string acquisitionId) : InterProcessRequest;
}

/// <summary>
/// The success part of the answer to a POST to the IPC route; failures are the Err of the Result around it.
/// </summary>
[JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
public abstract record InterProcessResponse
{
    public record AcquiredInputFocus(AcquireInputFocusSuccess acquireInputFocusSuccess) : InterProcessResponse;

    public record ReleasedInputFocus(string acquisitionId) : InterProcessResponse;
}

/// <summary>
/// The answer to a GET on the IPC route.
/// </summary>
public record GetRequestResponse(
    InstanceContactInfo contactInfo,
    bool runningBot,
    bool requiringInputFocusSoon);

/// <summary>
/// The outcome of asking one port: the instance's answer, or the error when there was no valid answer.
/// </summary>
public record TestInstanceHttpPortReport(
    int httpPort,
    GetRequestResponse? response,
    string? error);

/// <summary>
/// Times are HighResTime milliseconds. The tested ports include this instance's own port.
/// </summary>
public record SearchInstancesReport(
    InstanceContactInfo selfContactInfo,
    IReadOnlyList<TestInstanceHttpPortReport> testedPorts,
    InstanceContactInfo? schedulingInstance,
    long beginTimeMilliseconds,
    long endTimeMilliseconds)
{
    public IEnumerable<(TestInstanceHttpPortReport report, InstanceContactInfo contactInfo)> GetInstancesWithValidResponse() =>
        testedPorts
        .Where(report => report.response is not null)
        .Select(report => (report, report.response!.contactInfo));
}

/// <summary>
/// remoteResponseString is the scheduling instance's answer when that is another instance. Without
/// success, the focus was not granted.
/// </summary>
public record RequestInputFocusResponse(
    string? remoteResponseString,
    RequestInputFocusSuccess? success,
    SearchInstancesReport? lastSearchInstancesReport);

/// <summary>
/// releaseInputFocus hands the focus on to the next waiting bot.
/// </summary>
public record RequestInputFocusSuccess(
    AcquireInputFocusSuccess acquireInputFocusSuccess,
    Action releaseInputFocus);

/// <summary>
/// Names one holding of the focus, as granted by the scheduling instance.
/// </summary>
public record AcquireInputFocusSuccess(
    string acquisitionId,
    InstanceContactInfo schedulingInstance);
