using QuasaZo.Shared;

namespace QuasaZo.ApiClient;

/// <summary>
/// A non-2xx answer from the API; carries the status code and the service's error body so callers
/// can tell a missing subscription (402) or a missing baseline (404) from other failures.
/// </summary>
public sealed class QuasaZoApiException : Exception
{
    public QuasaZoApiException(int statusCode, ApiErrorDto? error)
        : base(string.IsNullOrWhiteSpace(error?.Error) ? $"HTTP {statusCode}" : error.Error)
    {
        StatusCode = statusCode;
        Error = error;
    }

    public int StatusCode { get; }

    /// <summary>Null when the body was empty or not an <see cref="ApiErrorDto"/>.</summary>
    public ApiErrorDto? Error { get; }
}
