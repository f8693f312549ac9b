/*
 * Carries the descriptive properties read from a program's code, each optional, for a session
 * request.
 */
using System.Collections.Generic;

namespace BotLab.Client.Reactor;

public record AppPropertiesFromCode(
    Pine.Maybe<IReadOnlyList<string>> tags,
    Pine.Maybe<IReadOnlyList<string>> authors,
    Pine.Maybe<IReadOnlyList<string>> authorsForumUsernames,
    Pine.Maybe<string> descriptionText,
    Pine.Maybe<string> frameworkId,
    Pine.Maybe<IReadOnlyList<string>> pathToMainFile)
{
    /// <summary>
    /// Builds the record field by field from program properties; catalogTags becomes tags, and
    /// every other value passes across unchanged in the same order.
    /// </summary>
    public static AppPropertiesFromCode Convert(
        ProgramCodeModel.ProgramPropertiesFromCode programProperties) =>
        new(programProperties.catalogTags,
            programProperties.authors,
            programProperties.authorsForumUsernames,
            programProperties.descriptionText,
            programProperties.frameworkId,
            programProperties.pathToMainFile);
}
