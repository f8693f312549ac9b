/*
 * Stands in for the outside library `Pine`: loading a file tree from a git hosting address.
 * Hosting servers are never contacted: an address maps to a git repository in the folder named
 * by the environment variable BOTLAB_GIT_HOSTING_ROOT, read with the `git` command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Pine;

/// <summary>Loads trees from addresses like https://host/owner/repo/tree/ref/path (also /-/tree/).</summary>
public static class LoadFromGitHubOrGitLab
{
    /// <summary>Author or committer of a commit.</summary>
    public record CommitParticipant(string name, string email);

    /// <summary>Message and author of a commit.</summary>
    public record CommitContent(string message, CommitParticipant author);

    /// <summary>A commit with its hash.</summary>
    public record Commit(string commitHash, CommitContent content);

    /// <summary>The tree loaded and where it comes from.</summary>
    public record LoadFromUrlSuccess(
        TreeNodeWithStringPath tree,
        string urlInFirstParentCommitWithSameValueAtThisPath,
        Commit firstParentCommitWithSameTree);

    /// <summary>
    /// Loads the tree at the address's path and ref from the repository
    /// &lt;BOTLAB_GIT_HOSTING_ROOT&gt;/&lt;owner&gt;/&lt;repo&gt;, and finds the oldest commit of the
    /// first-parent history that still has the same tree at that path.
    /// </summary>
    public static Result<string, LoadFromUrlSuccess> LoadFromUrl(string sourceUrl)
    {
        if (Environment.GetEnvironmentVariable("BOTLAB_GIT_HOSTING_ROOT") is not { Length: > 0 } hostingRoot)
            return Result<string, LoadFromUrlSuccess>.err("The environment variable BOTLAB_GIT_HOSTING_ROOT is not set.");

        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return Result<string, LoadFromUrlSuccess>.err("Not an http(s) address: " + sourceUrl);

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var refIndex = segments.Length > 4 && segments[2..4] is ["-", "tree"] ? 4 : segments.Length > 3 && segments[2] is "tree" ? 3 : -1;

        if (refIndex < 0)
            return Result<string, LoadFromUrlSuccess>.err(
                "Unsupported address (expected https://<host>/<owner>/<repo>/tree/<ref>/<path>): " + sourceUrl);

        var repositoryPath = Path.Combine(hostingRoot, Uri.UnescapeDataString(segments[0]), Uri.UnescapeDataString(segments[1]));
        var gitRef = Uri.UnescapeDataString(segments[refIndex]);
        var pathInRepository = string.Join('/', segments.Skip(refIndex + 1).Select(Uri.UnescapeDataString));

        if (!Directory.Exists(repositoryPath))
            return Result<string, LoadFromUrlSuccess>.err("Did not find a repository at " + repositoryPath);

        Result<string, string> Git(params string[] arguments) =>
            RunGit(repositoryPath, arguments).Map(output => Encoding.UTF8.GetString(output).Trim());

        Result<string, string> TreeIdAtPath(string commit) =>
            Git("rev-parse", "--verify", "--quiet", commit + ":" + pathInRepository);

        Result<string, Commit> LoadCommit(string commitHash) =>
            Git("show", "-s", "--format=%an%x00%ae%x00%B", commitHash)
            .Map(output => output.Split('\0'))
            .Map(parts => new Commit(commitHash, new CommitContent(parts[2].Trim(), new CommitParticipant(parts[0], parts[1]))));

        return
            Git("rev-parse", "--verify", "--quiet", gitRef + "^{commit}")
            .MapError(_ => "Did not find ref '" + gitRef + "' in " + repositoryPath)
            .AndThen(rootCommitHash =>
                TreeIdAtPath(rootCommitHash)
                .MapError(_ => "Did not find path '" + pathInRepository + "' at ref '" + gitRef + "'")
                .AndThen(treeId =>
                    LoadTree(repositoryPath, treeId)
                    .AndThen(tree =>
                        Git("rev-list", "--first-parent", rootCommitHash)
                        .AndThen(revList =>
                        {
                            var firstCommitHash =
                                revList.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                .TakeWhile(commit => TreeIdAtPath(commit) is Result<string, string>.Ok sameTree && sameTree.Value == treeId)
                                .Last();

                            var firstCommitUrl =
                                uri.GetLeftPart(UriPartial.Authority) + "/" +
                                string.Join('/', segments.Select((segment, index) => index == refIndex ? firstCommitHash : segment));

                            return
                                LoadCommit(firstCommitHash)
                                .Map(firstCommit => new LoadFromUrlSuccess(tree, firstCommitUrl, firstCommit));
                        }))));
    }

    /// <summary>Builds the sorted tree of every blob under the git tree object.</summary>
    static Result<string, TreeNodeWithStringPath> LoadTree(string repositoryPath, string treeId) =>
        RunGit(repositoryPath, "ls-tree", "-r", "-z", treeId)
        .AndThen(listing =>
            Encoding.UTF8.GetString(listing).Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => (info: line.Split('\t', 2)[0].Split(' '), path: line.Split('\t', 2)[1]))
            .Where(entry => entry.info[1] is "blob")
            .Aggregate(
                Result<string, IReadOnlyList<(IReadOnlyList<string> path, ReadOnlyMemory<byte> blobContent)>>.ok([]),
                (blobs, entry) =>
                    blobs.AndThen(blobsBefore =>
                        RunGit(repositoryPath, "cat-file", "blob", entry.info[2])
                        .Map(content =>
                            (IReadOnlyList<(IReadOnlyList<string> path, ReadOnlyMemory<byte> blobContent)>)
                            [.. blobsBefore, (entry.path.Split('/'), content)]))))
        .Map(PineValueComposition.SortedTreeFromSetOfBlobsWithStringPath);

    /// <summary>Runs git in the repository; Ok with the standard output when it exits with 0.</summary>
    static Result<string, byte[]> RunGit(string repositoryPath, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };

        foreach (var argument in (string[])["-C", repositoryPath, .. arguments])
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo)!;
        var standardError = process.StandardError.ReadToEndAsync();
        using var standardOutput = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(standardOutput);
        process.WaitForExit();

        return
            process.ExitCode is 0
            ? Result<string, byte[]>.ok(standardOutput.ToArray())
            : Result<string, byte[]>.err("git " + string.Join(' ', arguments) + " failed: " + standardError.Result);
    }
}
