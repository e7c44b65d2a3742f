/*
 * Fetches web pages and probes URLs over a shared HttpClient, with bounded retries and a
 * per-attempt timeout. FetchAsync returns the body only for HTML responses, HeadAsync returns a
 * status code, and MeasureContentBytesAsync returns a body size. Each public method runs the same
 * loop: wait before every attempt after the first, link a timeout token to the caller's token, and
 * retry on a transient status or transient exception while attempts remain. Cancellation by the
 * caller is always rethrown rather than turned into a result.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace QuasaZo.Crawling;

public sealed class PageFetcher
{
    private readonly HttpClient _httpClient;
    private readonly int _maxFetchRetries;
    private readonly int _timeoutSeconds;

    public PageFetcher(HttpClient httpClient, int maxFetchRetries = 2, int timeoutSeconds = 15)
    {
        _httpClient = httpClient;
        // The value counts retries, so attempts are this plus one: the default 2 gives 3 attempts,
        // and -1 becomes 0, a single attempt.
        _maxFetchRetries = Math.Clamp(maxFetchRetries, 0, 10);
        // A timeout of 0 or less becomes 1 second, so CancelAfter always gets a positive delay.
        _timeoutSeconds = Math.Max(1, timeoutSeconds);
    }

    public async Task<PageFetchResult> FetchAsync(Uri url, CancellationToken ct = default)
    {
        string? lastNetworkError = null;

        for (var attempt = 0; attempt <= _maxFetchRetries; attempt++)
        {
            if (attempt > 0)
                await TransientFetchRetry.DelayBeforeRetryAsync(attempt - 1, ct).ConfigureAwait(false);

            try
            {
                // Either the caller's token or this attempt's timeout cancels the request; the
                // source is disposed at the end of each attempt, so no timer carries into the next
                // one.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(_timeoutSeconds));
                var attemptCt = attemptCts.Token;

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                var redirectHops = new List<RedirectHop>();
                // The same list object is attached to the request options and later placed in the
                // result.
                request.Options.Set(SsrfBlockingHandler.RedirectHopsKey, redirectHops);
                var stopwatch = Stopwatch.StartNew();
                // Reading headers only lets the content type be checked before any body is read;
                // the body read below uses the same token, so the timeout covers it too.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptCt).ConfigureAwait(false);

                var finalUrl = response.RequestMessage?.RequestUri ?? url;
                var statusCode = (int)response.StatusCode;

                // On the last attempt a transient status is not retried and is returned as a
                // normal result: with 2 retries, a 503 on attempts 0 and 1 loops, and on attempt 2
                // it falls through.
                if (attempt < _maxFetchRetries && TransientFetchRetry.IsTransientStatusCode(statusCode))
                {
                    lastNetworkError = $"HTTP {statusCode}";
                    continue;
                }

                var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
                // A missing Content-Type header gives an empty string here, so such a response is
                // treated as non-HTML and returned without a body.
                if (!contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase))
                {
                    return new PageFetchResult(finalUrl, statusCode, false, null, response.Headers, null,
                        redirectHops, ElapsedMs(stopwatch));
                }

                var html = await response.Content.ReadAsStringAsync(attemptCt).ConfigureAwait(false);
                return new PageFetchResult(finalUrl, statusCode, true, html, response.Headers, null,
                    redirectHops, ElapsedMs(stopwatch));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from the caller's token lands here; an expired per-attempt
                // timeout leaves ct uncancelled and is handled by the filters below.
                throw;
            }
            catch (Exception ex) when (TransientFetchRetry.IsTransientFailure(ex, ct) && attempt < _maxFetchRetries)
            {
                lastNetworkError = FormatNetworkError(ex);
            }
            catch (Exception ex) when (TransientFetchRetry.IsTransientFailure(ex, ct))
            {
                // Exceptions that the transient check rejects match no filter and propagate to the
                // caller.
                return new PageFetchResult(url, 0, false, null, null, FormatNetworkError(ex));
            }
        }

        return new PageFetchResult(url, 0, false, null, null, lastNetworkError ?? "Failed to fetch page");
    }

    /// <summary>
    /// HEAD probe. Returns 0 on failure.
    /// </summary>
    public async Task<int> HeadAsync(Uri url, CancellationToken ct = default)
    {
        for (var attempt = 0; attempt <= _maxFetchRetries; attempt++)
        {
            if (attempt > 0)
                await TransientFetchRetry.DelayBeforeRetryAsync(attempt - 1, ct).ConfigureAwait(false);

            try
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(_timeoutSeconds));
                var attemptCt = attemptCts.Token;

                var status = await ProbeHeadStatusAsync(url, attemptCt).ConfigureAwait(false);
                // A transient status on the final attempt is returned as is, not replaced with 0.
                if (attempt < _maxFetchRetries && TransientFetchRetry.IsTransientStatusCode(status))
                    continue;

                return status;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (TransientFetchRetry.IsTransientFailure(ex, ct) && attempt < _maxFetchRetries)
            {
            }
            catch (Exception ex) when (TransientFetchRetry.IsTransientFailure(ex, ct))
            {
                return 0;
            }
        }

        return 0;
    }

    /// <summary>
    /// Measures response body size; without a Content-Length header, reads at most readLimit bytes.
    /// Returns null when the probe fails or times out.
    /// </summary>
    public async Task<long?> MeasureContentBytesAsync(Uri url, long readLimit, CancellationToken ct = default)
    {
        // A limit below 1 would make CountBytesAsync return 0 without reading.
        if (readLimit < 1)
            throw new ArgumentOutOfRangeException(nameof(readLimit));

        string? lastNetworkError = null;

        for (var attempt = 0; attempt <= _maxFetchRetries; attempt++)
        {
            if (attempt > 0)
                await TransientFetchRetry.DelayBeforeRetryAsync(attempt - 1, ct).ConfigureAwait(false);

            try
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(_timeoutSeconds));
                var attemptCt = attemptCts.Token;

                using var response = await _httpClient.GetAsync(
                    url,
                    HttpCompletionOption.ResponseHeadersRead,
                    attemptCt).ConfigureAwait(false);

                var statusCode = (int)response.StatusCode;

                if (attempt < _maxFetchRetries && TransientFetchRetry.IsTransientStatusCode(statusCode))
                {
                    lastNetworkError = $"HTTP {statusCode}";
                    continue;
                }

                // Non-2xx statuses give null, including a transient status on the last attempt.
                if (statusCode is < 200 or > 299)
                    return null;

                var contentLength = response.Content.Headers.ContentLength;
                // A declared length is trusted and returned without reading the body, so it can
                // exceed readLimit.
                if (contentLength is >= 0)
                    return contentLength.Value;

                await using var stream = await response.Content.ReadAsStreamAsync(attemptCt).ConfigureAwait(false);
                // Without a usable length, the body is counted and the result is capped at
                // readLimit.
                return await CountBytesAsync(stream, readLimit, attemptCt).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (TransientFetchRetry.IsTransientFailure(ex, ct) && attempt < _maxFetchRetries)
            {
                lastNetworkError = FormatNetworkError(ex);
            }
            catch (Exception ex) when (TransientFetchRetry.IsTransientFailure(ex, ct))
            {
                return null;
            }
        }

        return null;
    }

    private static async Task<long> CountBytesAsync(Stream stream, long readLimit, CancellationToken ct)
    {
        var buffer = new byte[8192];
        long total = 0;

        while (total < readLimit)
        {
            // Each read is capped by what remains: with a limit of 10000, the first read asks for
            // 8192 and the second for 1808. The cast is safe because the value never exceeds the
            // buffer length.
            var toRead = (int)Math.Min(buffer.Length, readLimit - total);
            var read = await stream.ReadAsync(buffer.AsMemory(0, toRead), ct).ConfigureAwait(false);
            // Zero bytes means end of stream, so a body shorter than the limit returns its true
            // size.
            if (read == 0)
                break;

            total += read;
        }

        return total;
    }

    private async Task<int> ProbeHeadStatusAsync(Uri url, CancellationToken attemptCt)
    {
        using var headRequest = new HttpRequestMessage(HttpMethod.Head, url);
        using var headResponse = await _httpClient.SendAsync(headRequest, attemptCt).ConfigureAwait(false);
        // Servers that reject HEAD with 405 get a GET that reads headers only, and its status is
        // reported instead.
        if (headResponse.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            using var getResponse = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, attemptCt).ConfigureAwait(false);
            return (int)getResponse.StatusCode;
        }

        return (int)headResponse.StatusCode;
    }

    private static int ElapsedMs(Stopwatch stopwatch)
    {
        // Stopping here means the elapsed time for HTML pages includes reading the body.
        stopwatch.Stop();
        // Clamping keeps the conversion from overflowing on very long runs.
        return (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// A per-attempt timeout surfaces as TaskCanceledException and is reported as a timeout; a
    /// socket error wrapped in HttpRequestException gets its own message.
    /// </summary>
    private static string FormatNetworkError(Exception ex) =>
        ex is TaskCanceledException
            ? "Request timed out"
            : ex is HttpRequestException { InnerException: SocketException socket }
                ? $"Connection failed (DNS or network unreachable): {socket.Message}"
                : $"Network error: {ex.Message}";
}
