/*
 * Carries each check's input: final URL, headers, parsed document, sitemap flag, fetch time.
 */
using AngleSharp.Dom;
using System.Net.Http.Headers;

namespace QuasaZo.Models;

public sealed record PageContext(
    Uri Url,
    HttpResponseHeaders ResponseHeaders,
    IDocument Document,
    bool ListedInSitemap,
    int FetchElapsedMilliseconds = 0);
