/*
 * Adds async chaining and unpacking for Pine Result values, a cache that stores only successful
 * results, and a draining enumerator for concurrent queues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pine;

namespace BotLab.Client.DotNetPlatform;

public static class Extension
{
    /// <summary>
    /// An Err is passed through without calling okMap; only an Ok value is mapped to the next async
    /// result.
    /// </summary>
    public static async Task<Result<ErrT, MappedOkT>> AndThenAsync<ErrT, OkT, MappedOkT>(
        this Result<ErrT, OkT> result,
        Func<OkT, Task<Result<ErrT, MappedOkT>>> okMap)
    {
        return
            result switch
            {
                Result<ErrT, OkT>.Err err =>
                Result<ErrT, MappedOkT>.err(err.Value),
                Result<ErrT, OkT>.Ok ok =>
                await okMap(ok.Value),
                _ =>
                throw new NotSupportedException()
            };
    }

    /// <summary>
    /// Exactly one of the two callbacks runs, chosen by the Result case.
    /// </summary>
    public static async Task<T> UnpackAsync<ErrT, OkT, T>(
        this Result<ErrT, OkT> result,
        Func<ErrT, Task<T>> fromErr,
        Func<OkT, Task<T>> fromOk)
    {
        return
            result switch
            {
                Result<ErrT, OkT>.Err err =>
                await fromErr(err.Value),
                Result<ErrT, OkT>.Ok ok =>
                await fromOk(ok.Value),
                _ =>
                throw new NotSupportedException()
            };
    }

    /// <summary>
    /// Both null and "" map to null; any other string is returned unchanged.
    /// </summary>
    public static string? StringNullIfEmpty(this string? s)
    {
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Errors are never cached, so a later call with the same key runs valueFactory again.
    /// </summary>
    public static Result<ErrT, OkT> CacheGetOrAddOnlyWhenOk<KeyT, ErrT, OkT>(
        this ConcurrentDictionary<KeyT, OkT> cache,
        KeyT key,
        Func<KeyT, Result<ErrT, OkT>> valueFactory)
    {
        if (cache.TryGetValue(key, out var value))
            return Result<ErrT, OkT>.ok(value);

        // Two concurrent callers can both run the factory; TryAdd keeps the first value, yet each
        // caller returns its own result.
        var newValue =
            valueFactory(key);

        // Map is used only for its side effect of caching the Ok value; its return value is
        // discarded.
        newValue.Map(ok =>
        {
            cache.TryAdd(key, ok);

            return ok;
        });

        return newValue;
    }

    /// <summary>
    /// Lazy: each step of the enumeration dequeues one item, and it ends at the first moment the
    /// queue is empty, even if items are added later.
    /// </summary>
    public static IEnumerable<T> TryDequeueEnumerable<T>(
        this ConcurrentQueue<T> queue)
    {
        while (true)
        {
            if (!queue.TryDequeue(out var item))
            {
                break;
            }

            yield return item;
        }
    }
}
