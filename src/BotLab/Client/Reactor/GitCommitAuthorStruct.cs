/*
 * The author of a git commit, as sent to the online-session server with a program's source.
 */
namespace BotLab.Client.Reactor;

public record GitCommitAuthorStruct(
    string name,
    string email)
{
    /// <summary>
    /// Takes name and email as they are.
    /// </summary>
    public static GitCommitAuthorStruct Convert(Pine.LoadFromGitHubOrGitLab.CommitParticipant author) =>
        new(author.name, author.email);
}
