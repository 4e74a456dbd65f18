using System;

namespace Ixdalin.Foundation.Core;

/// <summary>
/// The outcome of an operation: either a value or an error, never both.
/// </summary>
public sealed class Result<TValue, TError>
{
    private readonly TValue value;
    private readonly TError? error;

    private Result(bool isOk, TValue value, TError? error)
    {
        IsOk = isOk;
        this.value = value;
        this.error = error;
    }

    public bool IsOk { get; }

    public TValue Value => IsOk ? value : throw new InvalidOperationException("A failed result has no value.");

    public TError Error => !IsOk ? error! : throw new InvalidOperationException("A successful result has no error.");

    public static Result<TValue, TError> Ok(TValue value) => new(true, value, default);

    public static Result<TValue, TError> Fail(TError error) => new(false, default!, error);

    /// <summary>
    /// Runs the given <paramref name="action"/> with the error if this result is a failure.
    /// </summary>
    public Result<TValue, TError> OnFailure(Action<TError> action)
    {
        if (!IsOk)
        {
            action(Error);
        }

        return this;
    }

    /// <summary>
    /// Returns the value, or <c>null</c> for a failure.
    /// </summary>
    public TValue? OrElseDefaultRef() => IsOk ? value : default;

    public static implicit operator bool(Result<TValue, TError> result) => result.IsOk;

    public static implicit operator Result<TValue, TError>(TValue value) => Ok(value);

    public static implicit operator Result<TValue, TError>(TError error) => Fail(error);
}
