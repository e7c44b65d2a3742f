using QuasaZo.Models;

namespace QuasaZo.Crawling;

/// <summary>
/// Reads the redirect hops that <see cref="SsrfBlockingHandler"/> recorded for a fetch and turns
/// them into the page's first findings.
/// </summary>
internal static class RedirectFindings
{
    private const string CheckName = "Redirect";

    /// <summary>A redirect stays on the site when it keeps the host or only upgrades to https.</summary>
    public static bool IsOnSiteRedirect(Uri requestedUrl, Uri finalUrl) =>
        UrlNormalizer.IsSameDomain(requestedUrl, finalUrl) || IsHttpToHttps(requestedUrl, finalUrl);

    public static bool IsHttpToHttps(Uri from, Uri to) =>
        from.Scheme == Uri.UriSchemeHttp
        && to.Scheme == Uri.UriSchemeHttps
        && UrlNormalizer.IsSameDomain(from, to);

    /// <summary>
    /// A redirect that did not end in a page is an error, a chain of several hops a warning and a
    /// single hop an info; the detail lists the chain.
    /// </summary>
    public static void Apply(PageResult result, Uri requestedUrl, PageFetchResult fetch)
    {
        var hops = fetch.RedirectHops ?? [];
        var chain = hops.Count == 0
            ? requestedUrl.AbsoluteUri
            : string.Join(" -> ", hops.Select(h => h.From.AbsoluteUri).Append(hops[^1].To.AbsoluteUri));

        if (fetch.StatusCode is >= 300 and < 400)
        {
            result.Findings.Add(new Finding(
                Severity.Error,
                CheckName,
                $"Redirect could not be followed to a page (HTTP {fetch.StatusCode})",
                chain));
        }
        else if (hops.Count > 1)
        {
            result.Findings.Add(new Finding(
                Severity.Warning,
                CheckName,
                $"Page redirects through a chain of {hops.Count} hops",
                chain));
        }
        else if (hops.Count == 1)
        {
            result.Findings.Add(new Finding(
                Severity.Info,
                CheckName,
                IsHttpToHttps(hops[0].From, hops[0].To)
                    ? "Page redirects from HTTP to HTTPS"
                    : $"Page redirects (HTTP {hops[0].StatusCode})",
                chain));
        }
    }
}
