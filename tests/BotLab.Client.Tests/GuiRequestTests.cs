/*
 * Tests of the GUI route: a message kind answers with its handler's events, and messages that the
 * route or the handler cannot take answer with an error status.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;
using static BotLab.Client.Tests.ClientTestHost;

namespace BotLab.Client.Tests;

/// <summary>
/// Each test starts its own API and checks one message kind, or a message the route rejects,
/// through the GUI route.
/// </summary>
public class GuiRequestTests
{
    [Fact]
    public async Task ListArtifactNames_answers_with_the_names_of_the_recorded_sessions()
    {
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();
        // The session is ended and its recording finished before the names are listed.
        await RunRecordedSession(api, botFiles, sessionId, "a=1", status => BotStatusText(status).Length > 0);

        var names = await Request(api, "ListArtifactNamesResponse", "ListArtifactNames");

        Assert.Contains(sessionId, names[0]!.AsArray().GetValues<string>());
    }

    [Fact]
    public async Task SetAppWindowTitle_sets_the_window_title_and_answers_no_events()
    {
        var titles = new List<string>();
        // titles.Add receives each title the program sets.
        await using var api = StartApi(windowSetTitle: titles.Add);

        var events = await Post(api, Msg("SetAppWindowTitle", "My bot"));

        // The title reaches the callback, and the answer carries no event of that kind.
        Assert.DoesNotContain(events, e => CaseName(e) is "SetAppWindowTitle");
        Assert.Equal(["My bot"], titles);
    }

    [Fact]
    public async Task Directory_listing_tells_files_from_folders_and_a_missing_folder_answers_Nothing()
    {
        await using var api = StartApi();
        var directory = TempDirectory();
        File.WriteAllText(Path.Combine(directory, "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(directory, "sub"));

        var listed = await Request(api, "ListLocalFileSystemDirectoryContentsResponse", "ListLocalFileSystemDirectoryContentsRequest", directory);
        var missing = await Request(api, "ListLocalFileSystemDirectoryContentsResponse", "ListLocalFileSystemDirectoryContentsRequest", Path.Combine(directory, "none"));

        // Keys are each entry's path as JSON text, an array of segments relative to the listed
        // folder, such as ["a.txt"]; values are the content case names.
        var entries = listed[0]!["Just"]![0]!.AsArray().ToDictionary(e => e!["path"]!.ToJsonString(), e => CaseName(e!["content"]));
        Assert.Equal(new Dictionary<string, string> { ["[\"a.txt\"]"] = "FileDirectoryContent", ["[\"sub\"]"] = "DirectoryDirectoryContent" }, entries);
        // A missing folder answers 200 with Nothing, not an error status.
        Assert.Equal("Nothing", CaseName(missing[0]));
    }

    [Fact]
    public async Task Messages_that_cannot_be_handled_answer_with_an_error_status()
    {
        await using var api = StartApi();

        // An unknown case, and a body that is not JSON.
        using var unknown = await PostRaw(api, Msg("NoSuchMessage").ToJsonString());
        // A valid message sent as text/plain is rejected for its content type.
        using var notJson = await PostRaw(api, Msg("ListArtifactNames").ToJsonString(), contentType: "text/plain");

        // An unknown case answers 514, outside the standard HTTP status codes.
        Assert.Equal(514, (int)unknown.StatusCode);
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, notJson.StatusCode);
    }
}
