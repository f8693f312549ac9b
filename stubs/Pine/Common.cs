/*
 * Stands in for the outside library `Pine`: sequence helpers and process interfaces.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Pine;

/// <summary>Helpers for sequences.</summary>
public static class EnumerableExtension
{
    /// <summary>Compares sequences element by element.</summary>
    public static IEqualityComparer<T> EqualityComparer<T>() where T : IEnumerable<object> =>
        System.Collections.Generic.EqualityComparer<T>.Create(
            equals: (x, y) => ReferenceEquals(x, y) || (x is not null && y is not null && x.SequenceEqual(y)),
            getHashCode: sequence => sequence.Aggregate(0, (hash, element) => HashCode.Combine(hash, element)));

    /// <summary>Orders sequences lexicographically (strings compare ordinally).</summary>
    public static IComparer<T> Comparer<T>() where T : IEnumerable<IComparable> =>
        System.Collections.Generic.Comparer<T>.Create((x, y) =>
        {
            using var xEnumerator = x.GetEnumerator();
            using var yEnumerator = y.GetEnumerator();

            while (true)
            {
                var (xHas, yHas) = (xEnumerator.MoveNext(), yEnumerator.MoveNext());

                if (!xHas || !yHas)
                    return xHas.CompareTo(yHas);

                var order =
                    xEnumerator.Current is string xString && yEnumerator.Current is string yString
                    ? string.CompareOrdinal(xString, yString)
                    : xEnumerator.Current.CompareTo(yEnumerator.Current);

                if (order is not 0)
                    return order;
            }
        });

    /// <summary>The elements that are not null.</summary>
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : class => source.OfType<T>();

    /// <summary>The sequence, or an empty one for null.</summary>
    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T>? source) => source ?? [];
}

/// <summary>Something that answers requests.</summary>
public interface IProcess<RequestT, ResponseT>
{
    /// <summary>Answers one request.</summary>
    ResponseT ProcessRequest(RequestT request);
}

/// <summary>A process with string requests and responses that holds resources.</summary>
public interface IDisposableProcessWithStringInterface : IProcess<string, string>, IDisposable
{
}

/// <summary>A result together with the log entries made while computing it.</summary>
public record ProcessWithLog<LogEntryT, ResultT>(IImmutableList<LogEntryT> LogEntries, ResultT Result);

/// <summary>Helpers for ProcessWithLog.</summary>
public static class ProcessWithLogExtension
{
    /// <summary>Hands each log entry to every action, then returns the result.</summary>
    public static ResultT LogToActions<LogEntryT, ResultT>(
        this ProcessWithLog<LogEntryT, ResultT> process, params Action<LogEntryT>[] logActions)
    {
        foreach (var logEntry in process.LogEntries)
            foreach (var logAction in logActions)
                logAction(logEntry);

        return process.Result;
    }
}
