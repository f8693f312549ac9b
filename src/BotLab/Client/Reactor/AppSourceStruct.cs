/*
 * Describes where a program's source came from: the address given, and optionally how it was
 * resolved toward a git commit with its hash, message and author.
 */
using System;
using System.Collections.Generic;

namespace BotLab.Client.Reactor;

public record AppSourceStruct(
    string inputAddress,
    Pine.Maybe<AppSourceResolutionStruct> resolution);

public record AppSourceResolutionStruct(
    IReadOnlyList<string> addressesCloserToSource,
    Pine.Maybe<GitCommitContentWithHashStruct> gitCommitCloserToSource);

public record GitCommitContentWithHashStruct(
    string hash,
    GitCommitContentStruct content);

public record GitCommitContentStruct(
    string message,
    GitCommitAuthorStruct author)
{
    /// <summary>
    /// Takes the message as is and hands the commit author to GitCommitAuthorStruct.Convert.
    /// </summary>
    public static GitCommitContentStruct Convert(
        Pine.LoadFromGitHubOrGitLab.CommitContent commitContent) =>
        new(commitContent.message, GitCommitAuthorStruct.Convert(commitContent.author));
}
