/*
 * Success pairs a value with no error, Failure an error with a default value; a default struct
 * instance reports failure with a null Error.
 */
namespace Elvilin.Core;

/// <summary>API 调用结果：成功时带值，失败时带错误。</summary>
public readonly record struct Result<T>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    public MagApiError? Error { get; }

    private Result(bool ok, T? value, MagApiError? error)
    {
        IsSuccess = ok;
        Value = value;
        Error = error;
    }

    public static Result<T> Success(T value) => new(true, value, null);

    public static Result<T> Failure(MagApiError error) => new(false, default, error);
}
