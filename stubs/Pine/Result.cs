/*
 * Stands in for the outside library `Pine`: the choice types Result and Maybe.
 * Value equality comes from records; JSON goes through JsonConverterForChoiceType.
 */
using System;
using System.Text.Json.Serialization;

namespace Pine;

/// <summary>Either an error (Err) or a success value (Ok).</summary>
[JsonConverter(typeof(Json.JsonConverterForChoiceType))]
public abstract record Result<ErrT, OkT>
{
    /// <summary>The error case.</summary>
    public record Err(ErrT Value) : Result<ErrT, OkT>;

    /// <summary>The success case.</summary>
    public record Ok(OkT Value) : Result<ErrT, OkT>;

    /// <summary>Builds the error case.</summary>
    public static Result<ErrT, OkT> err(ErrT err) => new Err(err);

    /// <summary>Builds the success case.</summary>
    public static Result<ErrT, OkT> ok(OkT ok) => new Ok(ok);

    /// <summary>Maps the success value; an error passes through.</summary>
    public Result<ErrT, NewOkT> Map<NewOkT>(Func<OkT, NewOkT> okMap) =>
        Unpack(fromErr: Result<ErrT, NewOkT>.err, fromOk: ok => Result<ErrT, NewOkT>.ok(okMap(ok)));

    /// <summary>Maps the error value; a success passes through.</summary>
    public Result<NewErrT, OkT> MapError<NewErrT>(Func<ErrT, NewErrT> errMap) =>
        Unpack(fromErr: err => Result<NewErrT, OkT>.err(errMap(err)), fromOk: Result<NewErrT, OkT>.ok);

    /// <summary>Chains a step that runs only on success.</summary>
    public Result<ErrT, NewOkT> AndThen<NewOkT>(Func<OkT, Result<ErrT, NewOkT>> andThen) =>
        Unpack(fromErr: Result<ErrT, NewOkT>.err, fromOk: andThen);

    /// <summary>Runs exactly one of the two functions, chosen by the case.</summary>
    public T Unpack<T>(Func<ErrT, T> fromErr, Func<OkT, T> fromOk) =>
        this switch
        {
            Err err => fromErr(err.Value),
            Ok ok => fromOk(ok.Value),
            _ => throw new NotSupportedException(GetType().FullName)
        };

    /// <summary>The success value, or the value computed from the error.</summary>
    public OkT Extract(Func<ErrT, OkT> fromErr) => Unpack(fromErr: fromErr, fromOk: ok => ok);
}

/// <summary>Either nothing or just a value.</summary>
[JsonConverter(typeof(Json.JsonConverterForChoiceType))]
public abstract record Maybe<JustT>
{
    /// <summary>No value.</summary>
    public record Nothing() : Maybe<JustT>;

    /// <summary>A value.</summary>
    public record Just(JustT Value) : Maybe<JustT>;

    /// <summary>Builds the Nothing case.</summary>
    public static Maybe<JustT> nothing() => new Nothing();

    /// <summary>Builds the Just case.</summary>
    public static Maybe<JustT> just(JustT value) => new Just(value);

    /// <summary>Maps the value if there is one.</summary>
    public Maybe<NewT> Map<NewT>(Func<JustT, NewT> map) =>
        this is Just just ? Maybe<NewT>.just(map(just.Value)) : Maybe<NewT>.nothing();

    /// <summary>The value, or the given default for Nothing.</summary>
    public JustT WithDefault(JustT defaultIfNothing) => this is Just just ? just.Value : defaultIfNothing;

    /// <summary>Ok with the value, or Err with the given error for Nothing.</summary>
    public Result<ErrT, JustT> ToResult<ErrT>(ErrT error) =>
        this is Just just ? Result<ErrT, JustT>.ok(just.Value) : Result<ErrT, JustT>.err(error);
}

/// <summary>Builds Maybe values from nullable ones.</summary>
public static class Maybe
{
    /// <summary>Nothing for null, else Just the value.</summary>
    public static Maybe<T> NothingFromNull<T>(T? maybeNull) where T : class =>
        maybeNull is null ? Maybe<T>.nothing() : Maybe<T>.just(maybeNull);

    /// <summary>Nothing for null, else Just the value.</summary>
    public static Maybe<T> NothingFromNull<T>(T? maybeNull) where T : struct =>
        maybeNull is { } value ? Maybe<T>.just(value) : Maybe<T>.nothing();
}
