/*
 * The shape of a bot program's code: a bot program has the file 'Bot.elm' at its root, and its
 * descriptive properties come from lines in that file's leading '{- ... -}' comment, such as
 * 'catalog-tags: a, b' or 'main-file: path/to/file'. Lowering adds the entry module 'src/Main.elm'
 * that the runtime builds the bot process from, and a program zips to a zip archive of its files.
 */
using Pine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BotLab.Client.ProgramCodeModel;

/// <summary>
/// Properties read from the leading comment of the program's 'Bot.elm'. Each is nothing when its
/// line is missing.
/// </summary>
public record ProgramPropertiesFromCode(
    Maybe<IReadOnlyList<string>> catalogTags,
    Maybe<IReadOnlyList<string>> authors,
    Maybe<IReadOnlyList<string>> authorsForumUsernames,
    Maybe<string> descriptionText,
    Maybe<string> frameworkId,
    Maybe<IReadOnlyList<string>> pathToMainFile);

/// <summary>
/// Reads, lowers and packs the code of bot programs.
/// </summary>
public static class BotProgramCode
{
    /// <summary>
    /// Path of the file that every bot program has at its root.
    /// </summary>
    static IReadOnlyList<string> BotFilePath => ["Bot.elm"];

    /// <summary>
    /// Path of the entry module that lowering adds.
    /// </summary>
    static IReadOnlyList<string> EntryModuleFilePath => ["src", "Main.elm"];

    /// <summary>
    /// Checks that the tree has a file 'Bot.elm' at its root and reads the program properties from
    /// that file's leading comment.
    /// </summary>
    public static Result<string, ProgramPropertiesFromCode> ParseAsBotProgram(TreeNodeWithStringPath programCode) =>
        programCode.GetNodeAtPath(BotFilePath) is TreeNodeWithStringPath.BlobNode botFile
        ?
        Result<string, ProgramPropertiesFromCode>.ok(
            PropertiesFromLeadingComment(Encoding.UTF8.GetString(botFile.Bytes.Span)))
        :
        Result<string, ProgramPropertiesFromCode>.err("Did not find a file 'Bot.elm' at the root");

    /// <summary>
    /// Adds the generated entry module 'src/Main.elm', which imports the module Bot and exposes its
    /// functions init and processEvent to the runtime. Code that is not a bot program gives an error.
    /// </summary>
    public static Result<string, TreeNodeWithStringPath> GetLoweredProgramCodeToRun(TreeNodeWithStringPath programCode) =>
        ParseAsBotProgram(programCode)
        .Map(_ => programCode.SetNodeAtPathSorted(
            EntryModuleFilePath,
            TreeNodeWithStringPath.Blob(Encoding.UTF8.GetBytes(EntryModuleText))));

    /// <summary>
    /// Zips every file of the tree under its path segments joined with '/'.
    /// </summary>
    public static byte[] ZipArchiveFromComponent(TreeNodeWithStringPath component) =>
        Pine.ZipArchive.ZipArchiveFromEntries(
            PineValueComposition.TreeToFlatDictionaryWithPathComparer(component),
            System.IO.Compression.CompressionLevel.Optimal);

    static string EntryModuleText =>
        string.Join("\n",
            "module Main exposing (init, processEvent)",
            "",
            "{-| Entry module added by the client: the runtime starts the bot program from here.",
            "-}",
            "",
            "import Bot",
            "",
            "",
            "init =",
            "    Bot.init",
            "",
            "",
            "processEvent =",
            "    Bot.processEvent",
            "");

    /// <summary>
    /// Reads 'label: value' lines from a '{- ... -}' comment at the start of the file; the first line
    /// with a label wins. List values are separated by commas, and the main file path by '/'.
    /// </summary>
    static ProgramPropertiesFromCode PropertiesFromLeadingComment(string fileText)
    {
        var text = fileText.TrimStart();

        var commentEnd = text.IndexOf("-}", StringComparison.Ordinal);

        var commentLines =
            text.StartsWith("{-", StringComparison.Ordinal) && 0 < commentEnd
            ?
            text[2..commentEnd].Split('\n').Select(line => line.Trim()).ToArray()
            :
            [];

        Maybe<string> valueOf(string label) =>
            Maybe.NothingFromNull(
                commentLines
                .Where(line => line.StartsWith(label + ":", StringComparison.OrdinalIgnoreCase))
                .Select(line => line[(label.Length + 1)..].Trim())
                .FirstOrDefault());

        Maybe<IReadOnlyList<string>> listOf(string label, char separator) =>
            valueOf(label).Map(value =>
                (IReadOnlyList<string>)
                [.. value.Split(separator).Select(item => item.Trim()).Where(item => 0 < item.Length)]);

        return new ProgramPropertiesFromCode(
            catalogTags: listOf("catalog-tags", ','),
            authors: listOf("authors", ','),
            authorsForumUsernames: listOf("authors-forum-usernames", ','),
            descriptionText: valueOf("description"),
            frameworkId: valueOf("framework-id"),
            pathToMainFile: listOf("main-file", '/'));
    }
}
