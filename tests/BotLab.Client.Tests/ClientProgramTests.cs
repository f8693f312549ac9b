/*
 * Tests of what ClientProgram does for the GUI route: settings and the recordings folder, the
 * online session key across a restart, the install status, loading bots from a folder, a zip file
 * or a git hosting address, importing, and replaying a recorded session.
 */
using Pine;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using static BotLab.Client.Tests.ClientTestHost;

namespace BotLab.Client.Tests;

/// <summary>
/// Each test starts its own ClientHttpApi through StartApi and talks to it only through the GUI
/// route, so every assertion reads the JSON events the page would get; settings, the stored key and
/// PATH outlive a single test in the process.
/// </summary>
public class ClientProgramTests
{
    [Fact]
    public async Task Stored_settings_read_back_and_the_next_session_records_into_their_destination()
    {
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);
        // A fresh folder, so the file check below cannot match a recording from another test.
        var destination = TempDirectory();
        var sessionId = NewSessionId();
        try
        {
            // Storing answers with the same ReadClientSettingsEvent as a read, so both replies are
            // checked the same way.
            var stored = await Request(api, "ReadClientSettingsEvent", "StoreClientSettingsRequest",
                new JsonObject { ["playSessionRecordingDestination"] = destination });
            var read = await Request(api, "ReadClientSettingsEvent", "ReadClientSettingsRequest");
            // Any non-empty bot status ends the wait (on two polls in a row), then
            // RunRecordedSession ends the session and waits until its log holds the result.
            await RunRecordedSession(api, botFiles, sessionId, "a=1", status => BotStatusText(status).Length > 0);

            // Path into the reply: first event argument, then the Maybe's "Just", then its one
            // argument, the settings object.
            Assert.Equal(destination, (string)stored[0]!["Just"]![0]!["playSessionRecordingDestination"]!);
            Assert.Equal(destination, (string)read[0]!["Just"]![0]!["playSessionRecordingDestination"]!);
            // Layout of a recording: for id test-abc the log is
            // destination/test-abc/session-test-abc.jsonl.
            Assert.True(File.Exists(Path.Combine(destination, sessionId, "session-" + sessionId + ".jsonl")));
            // The new id was recorded only into the stored destination, so finding it here shows
            // the listing reads that destination.
            Assert.Contains(sessionId, (await Request(api, "ListLocalPlaySessionsNamesResponse", "ListLocalPlaySessionsNames"))[0]!.AsArray().GetValues<string>());
        }
        finally
        {
            // Back to the default folder; the reply shows the absent destination as "".
            var reset = await Request(api, "ReadClientSettingsEvent", "StoreClientSettingsRequest",
                new JsonObject { ["playSessionRecordingDestination"] = null });
            // In finally so that, even after a failed assertion, later tests that read
            // ClientProgram.PlaySessionRecordingDestination get the default folder.
            Assert.Equal("", (string)reset[0]!["Just"]![0]!["playSessionRecordingDestination"]!);
        }
    }

    /// <summary>
    /// One instance stores the key and is disposed; a new instance must still read it, so the key
    /// outlives its instance.
    /// </summary>
    [Fact]
    public async Task Stored_online_session_key_is_loaded_after_a_restart()
    {
        var key = "key-" + Guid.NewGuid();
        await using (var api = StartApi())
        {
            // Storing the key answers with no events at all.
            Assert.Empty(await Post(api, Msg("StoreOnlineSessionKey", key)));
        }

        await using var restarted = StartApi();

        // The first argument of LoadedOnlineSessionKey is the key string itself.
        Assert.Equal(key, (string)(await Request(restarted, "LoadedOnlineSessionKey", "ReadInitialEvents"))[0]!);
    }

    [Fact]
    public async Task Install_status_follows_PATH_and_install_answers()
    {
        await using var api = StartApi();
        // PATH is process-wide, so it is saved here and restored in finally.
        var originalPath = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // Appending the folder the tests run from is enough for the check to report the
            // executable as registered.
            Environment.SetEnvironmentVariable("PATH", originalPath + Path.PathSeparator + AppContext.BaseDirectory);
            Assert.True((bool)(await Request(api, "CheckInstallStatusResponse", "CheckInstallStatus"))[0]!["executableIsRegisteredOnPath"]!);
            // With the executable registered, Install answers Ok with a text saying so.
            Assert.Contains("already registered", (string)Ok((await Request(api, "InstallResponse", "Install"))[0])!);

            Environment.SetEnvironmentVariable("PATH", originalPath);
            Assert.False((bool)(await Request(api, "CheckInstallStatusResponse", "CheckInstallStatus"))[0]!["executableIsRegisteredOnPath"]!);
            // Elsewhere than Windows, Install answers Err; on Windows its answer is not asserted.
            if (!OperatingSystem.IsWindows())
                Assert.Contains("only on Windows", Err((await Request(api, "InstallResponse", "Install"))[0]));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", originalPath);
        }
    }

    [Fact]
    public async Task Bot_loads_from_a_folder_and_from_a_zip_of_it_with_the_same_id_and_other_paths_fail()
    {
        await using var api = StartApi();
        var folder = WriteBotFolder();
        var zipPath = Path.Combine(TempDirectory(), "bot.zip");
        // The zip holds the folder's contents at its root, without the folder itself.
        ZipFile.CreateFromDirectory(folder, zipPath);
        var folderWithoutBot = TempDirectory();
        // Holds an Elm file but no Bot.elm, for the failing case below.
        File.WriteAllText(Path.Combine(folderWithoutBot, "Main.elm"), "module Main exposing (..)\n");

        var fromFolder = Ok(await LoadArtifact(api, folder));
        var fromZip = Ok(await LoadArtifact(api, zipPath));

        Assert.Matches("^[0-9a-f]{64}$", (string)fromFolder["artifactId"]!);
        // Equal ids from the folder and from its zip: the id follows from the files, not from the
        // container they came in.
        Assert.Equal((string)fromFolder["artifactId"]!, (string)fromZip["artifactId"]!);
        // The two files WriteBotFolder writes: Bot.elm and src/Helper.elm.
        Assert.Equal(2, fromFolder["botFiles"]!.AsArray().Count);
        Assert.Contains("Found no file or folder", Err(await LoadArtifact(api, Path.Combine(folder, "missing"))));
        Assert.Contains("Bot.elm", Err(await LoadArtifact(api, folderWithoutBot)));
    }

    [Fact]
    public async Task ImportArtifact_adds_the_picked_path_to_the_artifact_names()
    {
        // This path is never created, yet its last segment is listed as a name.
        var picked = Path.Combine(TempDirectory(), "imported-recording");
        await using var api = StartApi(importArtifactPath: () => picked);

        // ImportArtifact answers directly with the updated name list.
        var names = await Request(api, "ListArtifactNamesResponse", "ImportArtifact");

        Assert.Equal("imported-recording", (string)names[0]![0]!);
        // A later listing still has the name, so the import is kept past its own reply.
        Assert.Equal("imported-recording", (string)(await Request(api, "ListArtifactNamesResponse", "ListArtifactNames"))[0]![0]!);
    }

    [Fact]
    public async Task Session_from_a_recorded_session_replays_its_events_and_completes()
    {
        await using var api = StartApi();
        var (_, botFiles) = await LoadBot(api);
        var recordedId = NewSessionId();
        // Runs until the bot reports a TimeArrivedEvent, so the recording holds events to replay.
        await RunRecordedSession(api, botFiles, recordedId, "a=1", status => BotStatusText(status).Contains("TimeArrivedEvent"));
        var recordedCount = (int)(await LoadSummary(api, recordedId))["agentEventsCount"]!;
        var replayId = NewSessionId();
        // A path relative to the working directory, as a user may type it.
        var relativePath = Directory.CreateSymbolicLink("recording-" + recordedId, RecordingDirectory(recordedId)).Name;

        // Bot settings are empty here, yet the status checked below shows a=1, so the replay takes
        // the settings from the recording.
        Ok(await StartSession(api, botFiles, replayId, "",
            environment: Msg("FromPathAgentEnvironment", relativePath, new JsonObject())));
        var finished = await PollStatus(api, replayId, status => FinishReason(status) is not null);

        // The replay ends by itself with this reason, with no EndPlaySession sent.
        Assert.Equal("SimulationCompleteFinishReason", FinishReason(finished));
        // Every recorded event reached the bot: with 5 recorded the text starts "events received:
        // 5, settings: a=1,".
        Assert.StartsWith("events received: " + recordedCount + ", settings: a=1,", BotStatusText(finished));
        // Directory.Delete on the link removes only the link in the working directory; the
        // recording stays.
        Directory.Delete(relativePath);
    }

    [Fact]
    public async Task Bot_loads_from_a_git_hosting_address_with_the_same_id_as_from_disk_and_is_remembered_as_public()
    {
        var root = TempDirectory();
        var repository = Directory.CreateDirectory(Path.Combine(root, "owner", "repo")).FullName;
        // The branch is named main so the "tree/main" part of the address below names it.
        Git(repository, "init", "-q", "-b", "main");
        var botFolder = WriteBotFolder(Path.Combine(repository, "bot"));
        Git(repository, "add", "-A");
        Git(repository, "commit", "-q", "-m", "add bot");
        // Set before StartApi; the address maps its path owner/repo/tree/main/bot onto
        // root/owner/repo, branch main, folder bot.
        Environment.SetEnvironmentVariable("BOTLAB_GIT_HOSTING_ROOT", root);
        await using var api = StartApi();
        var address = "https://example.com/owner/repo/tree/main/bot";

        var fromGit = Ok(await LoadArtifact(api, address));
        var artifactId = (string)fromGit["artifactId"]!;

        // Loading the same files from disk gives the same id, so the id does not depend on git.
        Assert.Equal((string)Ok(await LoadArtifact(api, botFolder))["artifactId"]!, artifactId);
        // Keyed by the artifact id; it answers with the address the bot was last loaded from and
        // how it resolved.
        var source = ClientHttpApi.LastPublicProgramSourceFromTreeHash(artifactId);
        Assert.Equal(address, source?.inputAddress);
        // Each Maybe falls back to "" so a missing commit fails this comparison instead of
        // throwing.
        Assert.Equal(Git(repository, "rev-parse", "HEAD"),
            source!.resolution.Map(r => r.gitCommitCloserToSource.Map(c => c.hash).WithDefault("")).WithDefault(""));
        // A folder absent from the commit answers Err.
        Err(await LoadArtifact(api, "https://example.com/owner/repo/tree/main/missing"));
    }
}
