/*
 * Reads a JSON-lines log, first line first or last line first. The stream is read in pages, and
 * every enumeration opens the stream anew, so an enumeration sees the content at the time it
 * starts. Each non-empty line is parsed into T; a line that fails to parse comes back as an error
 * together with its location. Line locations cover the line's bytes without the line break
 * ("\n" or "\r\n").
 */
using Pine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BotLab.Client;

/// <summary>
/// openFileStream must give a readable, seekable stream; pages are at most lengthDefaultMaxPageSize
/// bytes long.
/// </summary>
public class JsonLinesLogFileProxy<T>(
    Func<Stream> openFileStream,
    int lengthDefaultMaxPageSize,
    JsonSerializerOptions options)
{
    /// <summary>
    /// Offset and length of a line in bytes.
    /// </summary>
    public record SpanLocation(int Start, int Length);

    /// <summary>
    /// The non-empty lines from first to last, parsed.
    /// </summary>
    public IEnumerable<(SpanLocation, Result<string, T>)> EnumerateLinesForward() =>
        EnumerateLines(forward: true);

    /// <summary>
    /// The non-empty lines from last to first, parsed.
    /// </summary>
    public IEnumerable<(SpanLocation, Result<string, T>)> EnumerateLinesBackward() =>
        EnumerateLines(forward: false);

    IEnumerable<(SpanLocation, Result<string, T>)> EnumerateLines(bool forward)
    {
        using var stream = openFileStream();

        foreach (var (start, length) in EnumerateLocationsOfNonEmptyLinesFromStream(stream, forward, leaveOpen: true, lengthDefaultMaxPageSize))
        {
            var lineBytes = new byte[length];

            stream.Position = start;
            stream.ReadExactly(lineBytes);

            yield return (new SpanLocation(start, length), ParseLine(lineBytes));
        }
    }

    Result<string, T> ParseLine(byte[] lineBytes)
    {
        try
        {
            return
                JsonSerializer.Deserialize<T>(lineBytes, options) is { } parsed
                ?
                Result<string, T>.ok(parsed)
                :
                Result<string, T>.err("The line parsed to null");
        }
        catch (Exception exception)
        {
            return Result<string, T>.err(exception.Message);
        }
    }

    /// <summary>
    /// Start and length of each non-empty line of the seekable stream, in the chosen direction. The
    /// stream is read in pages of pageSize bytes; it is repositioned before every page read, so the
    /// caller may move it between items. The stream is disposed at the end unless leaveOpen.
    /// </summary>
    public static IEnumerable<(int, int)> EnumerateLocationsOfNonEmptyLinesFromStream(
        Stream stream,
        bool forward,
        bool leaveOpen,
        int pageSize = 1_000_000)
    {
        try
        {
            var streamLength = stream.Length;
            var buffer = new byte[pageSize];

            // Forward: where the current line starts. Backward: where it ends.
            var lineBoundary = forward ? 0 : streamLength;
            var pagePosition = forward ? 0 : streamLength;

            while (forward ? pagePosition < streamLength : 0 < pagePosition)
            {
                var pageStart = forward ? pagePosition : Math.Max(0, pagePosition - pageSize);
                var pageLength = (int)(forward ? Math.Min(pageSize, streamLength - pagePosition) : pagePosition - pageStart);

                stream.Position = pageStart;
                stream.ReadExactly(buffer, 0, pageLength);

                var lineBreaks = new List<long>();

                for (var i = 0; i < pageLength; ++i)
                {
                    if (buffer[i] is (byte)'\n')
                        lineBreaks.Add(pageStart + i);
                }

                if (!forward)
                    lineBreaks.Reverse();

                foreach (var lineBreak in lineBreaks)
                {
                    var (lineStart, lineEnd) = forward ? (lineBoundary, lineBreak) : (lineBreak + 1, lineBoundary);

                    if (NonEmptyLineLocation(stream, lineStart, lineEnd) is { } location)
                        yield return location;

                    lineBoundary = forward ? lineBreak + 1 : lineBreak;
                }

                pagePosition = forward ? pageStart + pageLength : pageStart;
            }

            var (lastLineStart, lastLineEnd) = forward ? (lineBoundary, streamLength) : (0, lineBoundary);

            if (NonEmptyLineLocation(stream, lastLineStart, lastLineEnd) is { } lastLocation)
                yield return lastLocation;
        }
        finally
        {
            if (!leaveOpen)
                stream.Dispose();
        }
    }

    /// <summary>
    /// The location of the bytes from start to end without a trailing '\r', or null when none
    /// remain.
    /// </summary>
    static (int, int)? NonEmptyLineLocation(Stream stream, long start, long end)
    {
        if (start < end)
        {
            stream.Position = end - 1;

            if (stream.ReadByte() is '\r')
                --end;
        }

        return start < end ? ((int)start, (int)(end - start)) : null;
    }
}
