/*
 * Implements IInputFocusScheduling with fixed answers. Its contact info has ports -1 and the
 * minimum start time. The search result and every focus request return an error result at once,
 * without waiting for the given time.
 */
using System;
using Pine;

namespace BotLab.Client.InterProcessCommunication;

public class DiscardingInterProcessCommunication : IInputFocusScheduling
{
    public InstanceContactInfo SelfInstanceContactInfo =>
        new(
            processId: -1,
            httpPort: -1,
            versionId: "invalid-version-id",
            timeOfStartUtc: DateTimeOffset.MinValue);

    public Result<string, SearchInstancesReport> LastSearchForInstances =>
        Result<string, SearchInstancesReport>.err("Stub does not implement this method");

    public Result<string, RequestInputFocusResponse> RequestInputFocus(
        TimeSpan maximumWaitTime) =>
        Result<string, RequestInputFocusResponse>.err("Stub does not implement this method");
}
