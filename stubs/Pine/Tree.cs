/*
 * Stands in for the outside library `Pine`: trees of named blobs, their flat form, their
 * SHA-256 hash, base-16 text and zip archives.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pine;

/// <summary>A blob, or a tree of named nodes.</summary>
public abstract record TreeNodeWithStringPath
{
    /// <summary>A file's content.</summary>
    public record BlobNode(ReadOnlyMemory<byte> Bytes) : TreeNodeWithStringPath;

    /// <summary>A folder: named child nodes.</summary>
    public record TreeNode(IImmutableList<(string name, TreeNodeWithStringPath component)> Elements) : TreeNodeWithStringPath;

    /// <summary>Builds a blob node.</summary>
    public static TreeNodeWithStringPath Blob(ReadOnlyMemory<byte> bytes) => new BlobNode(bytes);

    /// <summary>Builds a tree node with the elements sorted by name (ordinal).</summary>
    public static TreeNodeWithStringPath SortedTree(IEnumerable<(string name, TreeNodeWithStringPath component)> elements) =>
        new TreeNode(elements.OrderBy(element => element.name, StringComparer.Ordinal).ToImmutableList());

    /// <summary>Every blob at any depth, with its path from this node.</summary>
    public IEnumerable<(IImmutableList<string> path, ReadOnlyMemory<byte> blobContent)> EnumerateBlobsTransitive() =>
        this switch
        {
            BlobNode blob => [(ImmutableList<string>.Empty, blob.Bytes)],
            TreeNode tree =>
                tree.Elements.SelectMany(element =>
                    element.component.EnumerateBlobsTransitive()
                    .Select(child => ((IImmutableList<string>)child.path.Insert(0, element.name), child.blobContent))),
            _ => throw new NotSupportedException()
        };

    /// <summary>The node at the path, or null when there is none.</summary>
    public TreeNodeWithStringPath? GetNodeAtPath(IReadOnlyList<string> path) =>
        path.Count is 0 ? this :
        this is TreeNode tree && tree.Elements.FirstOrDefault(element => element.name == path[0]).component is { } child
        ? child.GetNodeAtPath([.. path.Skip(1)])
        : null;

    /// <summary>This tree without the node at the path (unchanged when there is none).</summary>
    public TreeNodeWithStringPath RemoveNodeAtPath(IReadOnlyList<string> path) =>
        path.Count is 0 || this is not TreeNode tree ? this :
        new TreeNode(
            path.Count is 1
            ? tree.Elements.RemoveAll(element => element.name == path[0])
            : [.. tree.Elements.Select(element =>
                element.name == path[0] ? (element.name, element.component.RemoveNodeAtPath([.. path.Skip(1)])) : element)]);

    /// <summary>This tree with the node set at the path; missing folders are created, the trees stay sorted.</summary>
    public TreeNodeWithStringPath SetNodeAtPathSorted(IReadOnlyList<string> path, TreeNodeWithStringPath node)
    {
        if (path.Count is 0)
            return node;

        var elements = this is TreeNode tree ? tree.Elements : [];
        var child = elements.FirstOrDefault(element => element.name == path[0]).component ?? SortedTree([]);

        return SortedTree(
            elements.Where(element => element.name != path[0])
            .Append((path[0], child.SetNodeAtPathSorted([.. path.Skip(1)], node))));
    }
}

/// <summary>Conversions between trees and flat sets of blobs.</summary>
public static class PineValueComposition
{
    /// <summary>A sorted tree from blobs whose paths are split on '/' and '\\'.</summary>
    public static TreeNodeWithStringPath SortedTreeFromSetOfBlobsWithCommonFilePath(
        IEnumerable<(string path, ReadOnlyMemory<byte> blobContent)> blobs) =>
        SortedTreeFromSetOfBlobsWithStringPath(
            blobs.Select(blob => ((IReadOnlyList<string>)blob.path.Split('/', '\\'), blob.blobContent)));

    /// <summary>A sorted tree from blobs with segment paths.</summary>
    public static TreeNodeWithStringPath SortedTreeFromSetOfBlobsWithStringPath(
        IEnumerable<(IReadOnlyList<string> path, ReadOnlyMemory<byte> blobContent)> blobs) =>
        blobs.Aggregate(
            TreeNodeWithStringPath.SortedTree([]),
            (tree, blob) => tree.SetNodeAtPathSorted(blob.path, TreeNodeWithStringPath.Blob(blob.blobContent)));

    /// <summary>Every blob of the tree keyed by its path.</summary>
    public static IImmutableDictionary<IReadOnlyList<string>, ReadOnlyMemory<byte>> TreeToFlatDictionaryWithPathComparer(
        TreeNodeWithStringPath tree) =>
        ToFlatDictionaryWithPathComparer(tree.EnumerateBlobsTransitive());

    /// <summary>The blobs keyed by path; keys compare element-wise and enumerate in path order.</summary>
    public static IImmutableDictionary<IReadOnlyList<string>, ReadOnlyMemory<byte>> ToFlatDictionaryWithPathComparer(
        IEnumerable<(IImmutableList<string> path, ReadOnlyMemory<byte> blobContent)> blobs) =>
        blobs.ToImmutableSortedDictionary(
            blob => (IReadOnlyList<string>)blob.path,
            blob => blob.blobContent,
            EnumerableExtension.Comparer<IReadOnlyList<string>>());
}

/// <summary>Hashes of trees.</summary>
public static class PineValueHashTree
{
    /// <summary>
    /// SHA-256 over the node: a blob hashes a blob prefix and its bytes; a tree hashes a tree prefix
    /// and each element's name and child hash, in element order (no sorting here).
    /// </summary>
    public static ReadOnlyMemory<byte> ComputeHashNotSorted(TreeNodeWithStringPath tree) =>
        tree switch
        {
            TreeNodeWithStringPath.BlobNode blob =>
                CommonConversion.HashSHA256(
                    (byte[])[.. Encoding.UTF8.GetBytes("blob " + blob.Bytes.Length + "\0"), .. blob.Bytes.Span]),
            TreeNodeWithStringPath.TreeNode treeNode =>
                CommonConversion.HashSHA256(
                    (byte[])[.. Encoding.UTF8.GetBytes("tree " + treeNode.Elements.Count + "\0"),
                     .. treeNode.Elements.SelectMany(element =>
                        Encoding.UTF8.GetBytes(element.name + "\0").Concat(ComputeHashNotSorted(element.component).ToArray()))]),
            _ => throw new NotSupportedException()
        };
}

/// <summary>Byte conversions.</summary>
public static class CommonConversion
{
    /// <summary>Lowercase hexadecimal text of the bytes.</summary>
    public static string StringBase16(ReadOnlyMemory<byte> bytes) => Convert.ToHexStringLower(bytes.Span);

    /// <summary>The SHA-256 hash of the input.</summary>
    public static byte[] HashSHA256(ReadOnlyMemory<byte> input) => SHA256.HashData(input.Span);
}

/// <summary>Deterministic zip archives: fixed entry timestamps, entries in the given order.</summary>
public static class ZipArchive
{
    static readonly DateTimeOffset EntryTime = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>A zip archive holding the entries in the given order.</summary>
    public static byte[] ZipArchiveFromEntries(
        IEnumerable<(string name, ReadOnlyMemory<byte> content)> entries, CompressionLevel compressionLevel)
    {
        using var stream = new MemoryStream();

        using (var archive = new System.IO.Compression.ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in entries)
            {
                var entry = archive.CreateEntry(name, compressionLevel);
                entry.LastWriteTime = EntryTime;
                using var entryStream = entry.Open();
                entryStream.Write(content.Span);
            }
        }

        return stream.ToArray();
    }

    /// <summary>A zip archive of path-keyed entries; the path segments are joined with '/'.</summary>
    public static byte[] ZipArchiveFromEntries(
        IReadOnlyDictionary<IReadOnlyList<string>, ReadOnlyMemory<byte>> entries, CompressionLevel compressionLevel) =>
        ZipArchiveFromEntries(entries.Select(entry => (string.Join('/', entry.Key), entry.Value)), compressionLevel);

    /// <summary>The file entries (no directories) of a zip archive.</summary>
    public static IEnumerable<(string name, ReadOnlyMemory<byte> content)> FileEntriesFromZipArchive(ReadOnlyMemory<byte> zipArchive)
    {
        using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(zipArchive.ToArray()), ZipArchiveMode.Read);

        return
            archive.Entries
            .Where(entry => !entry.FullName.EndsWith('/'))
            .Select(entry =>
            {
                using var entryStream = entry.Open();
                using var content = new MemoryStream();
                entryStream.CopyTo(content);
                return (entry.FullName, (ReadOnlyMemory<byte>)content.ToArray());
            })
            .ToImmutableList();
    }
}
