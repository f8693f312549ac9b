/*
 * The tasks a bot can ask the host to perform: create, release and send requests to volatile
 * processes (with or without input focus), open windows, invoke methods on them, and produce
 * random bytes.
 */
using Pine.Json;
using System.Text.Json.Serialization;

namespace BotLab.Client.BotInterface;

/// <summary>
/// One task a bot starts. Files that also import System.Threading.Tasks alias that Task.
/// </summary>
[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record Task
{
    public record CreateVolatileProcess(CreateVolatileProcessStructure Value) : Task;

    public record ReleaseVolatileProcess(ReleaseVolatileProcessStructure Value) : Task;

    public record RequestToVolatileProcess(RequestToVolatileProcessConsideringInputFocusStructure Value) : Task;

    public record OpenWindowRequest(OpenWindowRequestStruct Request) : Task;

    public record InvokeMethodOnWindowRequest(string WindowId, MethodOnWindow Method) : Task;

    public record RandomBytesRequest(int Count) : Task;

    /// <summary>
    /// C# script code run as the volatile process.
    /// </summary>
    public record CreateVolatileProcessStructure(string programCode);

    public record ReleaseVolatileProcessStructure(string processId);

    /// <summary>
    /// The request text handed to the volatile process with the given id.
    /// </summary>
    public record RequestToVolatileProcessStructure(string processId, string request);

    /// <summary>
    /// A request that either needs input focus first or goes to the process at once.
    /// </summary>
    [JsonConverter(typeof(JsonConverterForChoiceType))]
    public abstract record RequestToVolatileProcessConsideringInputFocusStructure
    {
        public record RequestRequiringInputFocus(RequestRequiringInputFocusStructure Value)
            : RequestToVolatileProcessConsideringInputFocusStructure;

        public record RequestNotRequiringInputFocus(RequestToVolatileProcessStructure Value)
            : RequestToVolatileProcessConsideringInputFocusStructure;
    }

    /// <summary>
    /// Both parts must be present; the session rejects a request that lacks one.
    /// </summary>
    public record RequestRequiringInputFocusStructure(
        AcquireInputFocusStructure? acquireInputFocus,
        RequestToVolatileProcessStructure? request);

    /// <summary>
    /// The longest the bot accepts waiting for input focus; a later grant fails the request.
    /// </summary>
    public record AcquireInputFocusStructure(long maximumDelayMilliseconds);
}
