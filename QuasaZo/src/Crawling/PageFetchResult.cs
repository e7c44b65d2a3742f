using System.Net.Http.Headers;

namespace QuasaZo.Crawling;

/// <summary>
/// The outcome of one page fetch. A StatusCode of 0 means no response arrived and ErrorMessage
/// says why; FinalUrl is the address after redirects.
/// </summary>
public sealed record PageFetchResult(
    Uri FinalUrl,
    int StatusCode,
    bool IsHtml,
    string? HtmlContent,
    HttpResponseHeaders? ResponseHeaders,
    string? ErrorMessage,
    IReadOnlyList<RedirectHop>? RedirectHops = null,
    int ElapsedMilliseconds = 0);

/// <summary>
/// One redirect followed by <see cref="SsrfBlockingHandler"/>: the response at From with
/// StatusCode sent the request on to To.
/// </summary>
public sealed record RedirectHop(Uri From, Uri To, int StatusCode);
