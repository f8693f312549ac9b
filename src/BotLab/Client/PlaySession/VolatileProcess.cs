/*
 * A helper process that a bot creates during a play session: C# script code run with Roslyn
 * scripting, with the session's VolatileProcessScriptGlobals as its globals. The script may
 * reference assemblies by hash with '#r "sha256:<base16>"'; their bytes come from the session's
 * file lookup. Each request calls the script's function InterfaceToHost_Request with the request
 * text.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;

namespace BotLab.Client.PlaySession;

/// <summary>
/// Runs the program code once at construction; that throws on compile errors and on exceptions
/// from the script. Requests are handled one at a time.
/// </summary>
public class VolatileProcess
{
    readonly ScriptState<object> programState;

    /// <summary>
    /// Compiles and runs the program code with the given globals; references by hash are served
    /// through getFileFromHashSHA256.
    /// </summary>
    public VolatileProcess(
        Func<ReadOnlyMemory<byte>, byte[]> getFileFromHashSHA256,
        string programCode,
        VolatileProcessScriptGlobals scriptGlobals)
    {
        programState =
            CSharpScript.RunAsync(
                programCode,
                ScriptOptions.Default.WithMetadataResolver(
                    new MetadataResolverFromHashSHA256(getFileFromHashSHA256, ScriptOptions.Default.MetadataResolver)),
                globals: scriptGlobals,
                globalsType: typeof(VolatileProcessScriptGlobals))
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// Evaluates InterfaceToHost_Request(request) on the state the program code left. An exception
    /// from the script is caught into the returned state's Exception; a compile error throws.
    /// </summary>
    public ScriptState<object> ProcessRequest(string request)
    {
        lock (programState)
        {
            return
                programState.ContinueWithAsync(
                    "InterfaceToHost_Request(" + SymbolDisplay.FormatLiteral(request, quote: true) + ")",
                    catchException: _ => true)
                .GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Serves references of the form 'sha256:&lt;base16&gt;' with the file of that hash, written once to
    /// a file named by the hash so the script can load the assembly at run time. Other references
    /// go to the fallback resolver.
    /// </summary>
    class MetadataResolverFromHashSHA256(
        Func<ReadOnlyMemory<byte>, byte[]> getFileFromHashSHA256,
        MetadataReferenceResolver fallback) : MetadataReferenceResolver
    {
        const string Prefix = "sha256:";

        public override ImmutableArray<PortableExecutableReference> ResolveReference(
            string reference,
            string? baseFilePath,
            MetadataReferenceProperties properties) =>
            reference.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            ?
            [MetadataReference.CreateFromFile(FilePathFromHashBase16(reference[Prefix.Length..].ToLowerInvariant()), properties)]
            :
            fallback.ResolveReference(reference, baseFilePath, properties);

        string FilePathFromHashBase16(string hashBase16)
        {
            var filePath = Path.Combine(Path.GetTempPath(), "botlab-volatile-process-references", hashBase16 + ".dll");

            if (!File.Exists(filePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

                File.WriteAllBytes(filePath, getFileFromHashSHA256(Convert.FromHexString(hashBase16)));
            }

            return filePath;
        }

        public override bool Equals(object? other) => ReferenceEquals(this, other);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    }
}
