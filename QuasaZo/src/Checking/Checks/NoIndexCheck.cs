/*
 * Turns robots directives parsed from the page's meta robots tag and X-Robots-Tag header into
 * findings. It gives a separate noindex warning for each source, a nofollow finding, and an error
 * when a URL listed in the sitemap is noindex.
 */
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class NoIndexCheck : ICheck
{
    /// <summary>
    /// Public constant used as the name of the nofollow finding.
    /// </summary>
    public const string NofollowCheckName = "Nofollow";

    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        RobotsDirectives.ParseResult robots = RobotsDirectives.Parse(context);
        List<Finding> findings = [];

        if (robots.NoIndexFromMeta)
        {
            findings.Add(new Finding(
                Severity.Warning,
                "NoIndex",
                robots.NoFollow
                    ? "Page has noindex and nofollow"
                    : "Page has <meta name=\"robots\" content=\"noindex\">",
                robots.MetaContent));
        }

        if (robots.NoIndexFromHeader)
        {
            findings.Add(new Finding(
                Severity.Warning,
                "NoIndex",
                "Page has X-Robots-Tag: noindex response header",
                robots.HeaderValue));
        }

        if (robots.NoFollow)
        {
            // Nofollow becomes an error when the NoIndex flag is also set; its detail prefers the
            // meta content and falls back to the header value.
            findings.Add(new Finding(
                robots.NoIndex ? Severity.Error : Severity.Warning,
                NofollowCheckName,
                robots.NoIndex
                    ? "Page has nofollow together with noindex"
                    : "Page has nofollow (meta robots or X-Robots-Tag)",
                robots.MetaContent ?? robots.HeaderValue));
        }

        // Tested against the parse result's NoIndex flag rather than the per-source flags checked
        // above.
        if (context.ListedInSitemap && robots.NoIndex)
        {
            findings.Add(new Finding(
                Severity.Error,
                "Sitemap",
                "URL is listed in the sitemap but marked noindex"));
        }

        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }
}
