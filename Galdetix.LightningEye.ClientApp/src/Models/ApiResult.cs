/*
 * Wraps an API call's outcome as an HTTP status plus an optional value.
 */
using System.Net;

namespace Galdetix.LightningEye.ClientApp.Models;

public sealed class ApiResult<T>
{
    public HttpStatusCode Status { get; }

    public T? Value { get; }

    private ApiResult(HttpStatusCode status, T? value)
    {
        Status = status;
        Value = value;
    }

    public static ApiResult<T> Success(T value)
        => new(HttpStatusCode.OK, value);

    /// <summary>
    /// Failures carry no value, so Value is default for the type.
    /// </summary>
    public static ApiResult<T> Failed(HttpStatusCode status)
        => new(status, default);

    /// <summary>
    /// OK and Created both count as success.
    /// </summary>
    public bool IsSuccess => Status is HttpStatusCode.OK or HttpStatusCode.Created;
}
