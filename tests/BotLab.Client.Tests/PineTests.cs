/*
 * Tests of the stand-in for the outside library `Pine`: choice-type JSON, tree hash, zip, file
 * store, and loading from a git hosting address (a local repository).
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pine;
using Xunit;
using static BotLab.Client.Tests.ClientTestHost;

namespace BotLab.Client.Tests;

public class PineTests
{
    [JsonConverter(typeof(Pine.Json.JsonConverterForChoiceType))]
    public abstract record Shape
    {
        public record Circle(Point Center, Maybe<int> Radius) : Shape;
    }

    public record Point(int X, int Y);

    static T RoundTrip<T>(T value, JsonSerializerOptions options, string expectedJson)
    {
        var json = JsonSerializer.Serialize(value, options);
        Assert.Equal(expectedJson, json);
        return JsonSerializer.Deserialize<T>(json, options)!;
    }

    static TreeNodeWithStringPath Tree(params (string path, string content)[] files) =>
        PineValueComposition.SortedTreeFromSetOfBlobsWithCommonFilePath(
            files.Select(file => (file.path, (ReadOnlyMemory<byte>)System.Text.Encoding.UTF8.GetBytes(file.content))));

    static string Hash(TreeNodeWithStringPath tree) =>
        CommonConversion.StringBase16(PineValueHashTree.ComputeHashNotSorted(tree));

    [Fact]
    public void Choice_type_json_round_trips_with_default_and_web_options()
    {
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Shape circle = new Shape.Circle(new Point(1, 2), Maybe<int>.just(3));

        Assert.Equal(circle, RoundTrip(circle, JsonSerializerOptions.Default, """{"Circle":[{"X":1,"Y":2},{"Just":[3]}]}"""));
        Assert.Equal(circle, RoundTrip(circle, web, """{"Circle":[{"x":1,"y":2},{"Just":[3]}]}"""));
        Assert.Equal(Maybe<string>.nothing(), RoundTrip(Maybe<string>.nothing(), web, """{"Nothing":[]}"""));
        Assert.Equal(Result<string, int>.err("e"), RoundTrip(Result<string, int>.err("e"), web, """{"Err":["e"]}"""));
    }

    [Fact]
    public void Tree_hash_ignores_input_order_and_depends_on_content()
    {
        var tree = Tree(("Bot.elm", "a"), ("src/Main.elm", "b"), ("src/A.elm", "c"));

        Assert.Equal(Hash(tree), Hash(Tree(("src/A.elm", "c"), ("src/Main.elm", "b"), ("Bot.elm", "a"))));
        Assert.NotEqual(Hash(tree), Hash(Tree(("Bot.elm", "a"), ("src/Main.elm", "b"), ("src/A.elm", "x"))));
        Assert.Matches("^[0-9a-f]{64}$", Hash(tree));
    }

    [Fact]
    public void Zip_archive_round_trips_a_tree()
    {
        var tree = Tree(("Bot.elm", "a"), ("src/Main.elm", "b"));
        var zip = Pine.ZipArchive.ZipArchiveFromEntries(
            PineValueComposition.TreeToFlatDictionaryWithPathComparer(tree), CompressionLevel.Optimal);

        Assert.Equal(zip, Pine.ZipArchive.ZipArchiveFromEntries(
            PineValueComposition.TreeToFlatDictionaryWithPathComparer(tree), CompressionLevel.Optimal));
        Assert.Equal(Hash(tree), Hash(PineValueComposition.SortedTreeFromSetOfBlobsWithCommonFilePath(
            Pine.ZipArchive.FileEntriesFromZipArchive(zip))));
    }

    [Fact]
    public void File_store_in_a_folder_appends_lists_and_scopes_to_subdirectories()
    {
        var store = new FileStoreFromSystemIOFile(TempDirectory());

        ((IFileStoreWriter)store).ForSubdirectory("session").AppendFileContent(["logs", "a.jsonl"], "x"u8.ToArray());
        store.AppendFileContent(["session", "logs", "a.jsonl"], "y"u8.ToArray());
        store.SetFileContent(["top.txt"], "t"u8.ToArray());

        Assert.Equal(["session/logs/a.jsonl", "top.txt"], store.ListFiles().Select(path => string.Join('/', path)).Order());
        Assert.Equal("xy"u8.ToArray(), ((IFileStoreReader)store).ForSubdirectory("session").GetFileContent(["logs", "a.jsonl"])?.ToArray());
        Assert.Null(store.GetFileContent(["missing"]));
    }

    [Fact]
    public void Git_hosting_address_loads_the_tree_and_the_first_commit_with_the_same_tree()
    {
        var root = TempDirectory();
        var repository = Directory.CreateDirectory(Path.Combine(root, "owner", "repo")).FullName;
        Git(repository, "init", "-q", "-b", "main");
        new FileStoreFromSystemIOFile(repository).SetFileContent(["bot", "src", "Main.elm"], "b"u8.ToArray());
        File.WriteAllText(Path.Combine(repository, "bot", "Bot.elm"), "a");
        Git(repository, "add", "-A");
        Git(repository, "commit", "-q", "-m", "first");
        var firstCommit = Git(repository, "rev-parse", "HEAD");
        File.WriteAllText(Path.Combine(repository, "README.md"), "r");
        Git(repository, "add", "-A");
        Git(repository, "commit", "-q", "-m", "second");
        Environment.SetEnvironmentVariable("BOTLAB_GIT_HOSTING_ROOT", root);

        var loaded = LoadFromGitHubOrGitLab.LoadFromUrl("https://example.com/owner/repo/tree/main/bot").Extract(err => throw new Exception(err));

        Assert.Equal(Hash(Tree(("Bot.elm", "a"), ("src/Main.elm", "b"))), Hash(loaded.tree));
        Assert.Equal(new LoadFromGitHubOrGitLab.Commit(firstCommit,
            new("first", new("Tester", "t@example.org"))), loaded.firstParentCommitWithSameTree);
        Assert.Equal("https://example.com/owner/repo/tree/" + firstCommit + "/bot", loaded.urlInFirstParentCommitWithSameValueAtThisPath);
        Assert.IsType<Result<string, LoadFromGitHubOrGitLab.LoadFromUrlSuccess>.Err>(
            LoadFromGitHubOrGitLab.LoadFromUrl("https://example.com/owner/repo/-/tree/main/missing"));
    }
}
