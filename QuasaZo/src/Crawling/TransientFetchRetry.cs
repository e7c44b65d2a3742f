namespace QuasaZo.Crawling;

/// <summary>
/// Which fetch failures are worth another attempt, and how long to wait before it.
/// </summary>
internal static class TransientFetchRetry
{
    /// <summary>Backs off 500 ms, 1 s, 2 s, ... (capped at 8 s) for retry index 0, 1, 2, ...</summary>
    public static Task DelayBeforeRetryAsync(int retryIndex, CancellationToken ct) =>
        Task.Delay(TimeSpan.FromMilliseconds(500 * (1 << Math.Clamp(retryIndex, 0, 4))), ct);

    public static bool IsTransientStatusCode(int status) =>
        status is 408 or 429 or 500 or 502 or 503 or 504;

    /// <summary>
    /// Network errors and attempt timeouts; a cancellation the caller asked for is not one.
    /// </summary>
    public static bool IsTransientFailure(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException or IOException
        || (ex is OperationCanceledException && !ct.IsCancellationRequested);
}
