/*
 * Checks the page's first canonical link and reports a warning when it is missing or its href is
 * blank. When an absolute href names a different URL than the page, it reports an info finding
 * instead.
 */
using QuasaZo.Models;

namespace QuasaZo.Checking.Checks;

public sealed class CanonicalCheck : ICheck
{
    public Task<IReadOnlyList<Finding>> CheckAsync(PageContext context, CancellationToken ct = default)
    {
        var findings = new List<Finding>();

        // The selector matches only a rel value of exactly canonical, and QuerySelector returns
        // the first match, so later canonical tags are ignored.
        var canonical = context.Document.QuerySelector("link[rel='canonical']");

        if (canonical is null)
        {
            findings.Add(new Finding(
                Severity.Warning,
                "Canonical",
                "Missing <link rel=\"canonical\"> tag"));

            return Task.FromResult<IReadOnlyList<Finding>>(findings);
        }

        // A missing href and one of only whitespace both become an empty string and take the same
        // branch.
        var href = canonical.GetAttribute("href")?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(href))
        {
            findings.Add(new Finding(
                Severity.Warning,
                "Canonical",
                "Canonical tag has an empty href attribute"));

            return Task.FromResult<IReadOnlyList<Finding>>(findings);
        }

        // On Unix a rooted path such as "/page" parses as an absolute file URI; like any other
        // relative href it is not compared.
        if (Uri.TryCreate(href, UriKind.Absolute, out var canonicalUri) && !canonicalUri.IsFile &&
            !string.Equals(
                canonicalUri.AbsoluteUri.TrimEnd('/'),
                context.Url.AbsoluteUri.TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new Finding(
                Severity.Info,
                "Canonical",
                "Canonical tag points to a different URL",
                href));
        }

        return Task.FromResult<IReadOnlyList<Finding>>(findings);
    }
}
