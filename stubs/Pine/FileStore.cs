/*
 * Stands in for the outside library `Pine`: file stores addressed by path segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pine;

/// <summary>Reads files by path.</summary>
public interface IFileStoreReader
{
    /// <summary>The file's content, or null when there is no such file.</summary>
    ReadOnlyMemory<byte>? GetFileContent(IReadOnlyList<string> path);

    /// <summary>Every file, recursively, as paths relative to the store.</summary>
    IEnumerable<IReadOnlyList<string>> ListFiles();
}

/// <summary>Writes files by path.</summary>
public interface IFileStoreWriter
{
    /// <summary>Replaces the file's content.</summary>
    void SetFileContent(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent);

    /// <summary>Appends to the file, creating it if needed.</summary>
    void AppendFileContent(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent);

    /// <summary>Deletes the file if it exists.</summary>
    void DeleteFileAtPath(IReadOnlyList<string> path);
}

/// <summary>Reads and writes files.</summary>
public interface IFileStore : IFileStoreReader, IFileStoreWriter
{
}

/// <summary>Scopes stores to a subdirectory.</summary>
public static class FileStoreExtension
{
    /// <summary>A reader of the files under the named directory.</summary>
    public static IFileStoreReader ForSubdirectory(this IFileStoreReader reader, string directoryName) =>
        new SubdirectoryReader(reader, directoryName);

    /// <summary>A writer to the files under the named directory.</summary>
    public static IFileStoreWriter ForSubdirectory(this IFileStoreWriter writer, string directoryName) =>
        new DelegatingFileStoreWriter(
            SetFileContent: file => writer.SetFileContent([directoryName, .. file.path], file.fileContent),
            DeleteFileAtPath: path => writer.DeleteFileAtPath([directoryName, .. path]),
            AppendFileContent: file => writer.AppendFileContent([directoryName, .. file.path], file.fileContent));

    class SubdirectoryReader(IFileStoreReader reader, string directoryName) : IFileStoreReader
    {
        public ReadOnlyMemory<byte>? GetFileContent(IReadOnlyList<string> path) =>
            reader.GetFileContent([directoryName, .. path]);

        public IEnumerable<IReadOnlyList<string>> ListFiles() =>
            reader.ListFiles()
            .Where(path => path.Count > 1 && path[0] == directoryName)
            .Select(path => (IReadOnlyList<string>)[.. path.Skip(1)]);
    }
}

/// <summary>A file store in a folder of the file system; writing creates directories.</summary>
public class FileStoreFromSystemIOFile(string directoryPath) : IFileStore
{
    string FilePath(IReadOnlyList<string> path) => Path.Combine([directoryPath, .. path]);

    /// <inheritdoc/>
    public ReadOnlyMemory<byte>? GetFileContent(IReadOnlyList<string> path) =>
        File.Exists(FilePath(path)) ? (ReadOnlyMemory<byte>?)File.ReadAllBytes(FilePath(path)) : null;

    /// <inheritdoc/>
    public IEnumerable<IReadOnlyList<string>> ListFiles() =>
        Directory.Exists(directoryPath)
        ? Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories)
          .Select(filePath => (IReadOnlyList<string>)Path.GetRelativePath(directoryPath, filePath).Split(Path.DirectorySeparatorChar))
        : [];

    /// <inheritdoc/>
    public void SetFileContent(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath(path))!);
        File.WriteAllBytes(FilePath(path), fileContent.ToArray());
    }

    /// <inheritdoc/>
    public void AppendFileContent(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath(path))!);
        using var stream = new FileStream(FilePath(path), FileMode.Append, FileAccess.Write);
        stream.Write(fileContent.Span);
    }

    /// <inheritdoc/>
    public void DeleteFileAtPath(IReadOnlyList<string> path) => File.Delete(FilePath(path));
}

/// <summary>A file store made of a separate writer and reader.</summary>
public class FileStoreFromWriterAndReader(IFileStoreWriter writer, IFileStoreReader reader) : IFileStore
{
    /// <inheritdoc/>
    public ReadOnlyMemory<byte>? GetFileContent(IReadOnlyList<string> path) => reader.GetFileContent(path);

    /// <inheritdoc/>
    public IEnumerable<IReadOnlyList<string>> ListFiles() => reader.ListFiles();

    /// <inheritdoc/>
    public void SetFileContent(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent) =>
        writer.SetFileContent(path, fileContent);

    /// <inheritdoc/>
    public void AppendFileContent(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent) =>
        writer.AppendFileContent(path, fileContent);

    /// <inheritdoc/>
    public void DeleteFileAtPath(IReadOnlyList<string> path) => writer.DeleteFileAtPath(path);
}

/// <summary>A writer that hands every write to the given actions.</summary>
public class DelegatingFileStoreWriter : IFileStoreWriter
{
    readonly Action<(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent)> setFileContent;
    readonly Action<IReadOnlyList<string>> deleteFileAtPath;
    readonly Action<(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent)> appendFileContent;

    /// <summary>Takes one action per kind of write.</summary>
    public DelegatingFileStoreWriter(
        Action<(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent)> SetFileContent,
        Action<IReadOnlyList<string>> DeleteFileAtPath,
        Action<(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent)> AppendFileContent) =>
        (setFileContent, deleteFileAtPath, appendFileContent) = (SetFileContent, DeleteFileAtPath, AppendFileContent);

    /// <inheritdoc/>
    public void SetFileContent(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent) =>
        setFileContent((path, fileContent));

    /// <inheritdoc/>
    public void AppendFileContent(IReadOnlyList<string> path, ReadOnlyMemory<byte> fileContent) =>
        appendFileContent((path, fileContent));

    /// <inheritdoc/>
    public void DeleteFileAtPath(IReadOnlyList<string> path) => deleteFileAtPath(path);
}

/// <summary>A reader that has no files.</summary>
public class EmptyFileStoreReader : IFileStoreReader
{
    /// <inheritdoc/>
    public ReadOnlyMemory<byte>? GetFileContent(IReadOnlyList<string> path) => null;

    /// <inheritdoc/>
    public IEnumerable<IReadOnlyList<string>> ListFiles() => [];
}
