/*
 * Stand-in for the outside runtime's process store: writers that record a process's composition
 * records and reductions.
 */

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Pine;

namespace ElmTime.ProcessStore;

/// <summary>
/// Receives serialized composition records and reductions of a process.
/// </summary>
public interface IProcessStoreWriter
{
    /// <summary>
    /// Records one serialized composition record.
    /// </summary>
    void AppendSerializedCompositionRecord(byte[] record);

    /// <summary>
    /// Records one reduction.
    /// </summary>
    void StoreReduction(ReductionRecord reductionRecord);
}

/// <summary>
/// The state reached at a composition record, with the hash of that record.
/// </summary>
public record ReductionRecord(string reducedCompositionHashBase16, string? reducedValueLiteralString);

/// <summary>
/// Hands every record and reduction to the given delegates.
/// </summary>
public class DelegatingProcessStoreWriter(
    Action<byte[]> withCompositionRecord,
    Action<ReductionRecord> withReduction) : IProcessStoreWriter
{
    /// <inheritdoc/>
    public void AppendSerializedCompositionRecord(byte[] record) => withCompositionRecord(record);

    /// <inheritdoc/>
    public void StoreReduction(ReductionRecord reductionRecord) => withReduction(reductionRecord);
}

/// <summary>
/// Appends each composition record plus "\n" as one line to the file that
/// getCurrentCompositionFilePath names, and writes each reduction as its own file
/// "reduction/&lt;reducedCompositionHashBase16&gt;.json".
/// </summary>
public class ProcessStoreWriterInFileStore(
    IFileStore fileStore,
    Func<IReadOnlyList<string>> getCurrentCompositionFilePath) : IProcessStoreWriter
{
    /// <inheritdoc/>
    public void AppendSerializedCompositionRecord(byte[] record)
    {
        lock (fileStore)
        {
            fileStore.AppendFileContent(getCurrentCompositionFilePath(), record.Append((byte)'\n').ToArray());
        }
    }

    /// <inheritdoc/>
    public void StoreReduction(ReductionRecord reductionRecord) =>
        fileStore.SetFileContent(
            ["reduction", reductionRecord.reducedCompositionHashBase16 + ".json"],
            JsonSerializer.SerializeToUtf8Bytes(reductionRecord));
}
