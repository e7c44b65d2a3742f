using System.Diagnostics.CodeAnalysis;

namespace QuasaZo.Shared;

/// <summary>One crawler check as the docs and run summaries present it.</summary>
/// <param name="CheckName">The check name exactly as the crawler writes it on a finding.</param>
/// <param name="DocsAnchor">Fragment of the check's section on the docs page (no leading '#').</param>
/// <param name="TypicalFix">One-line fix that solves most findings of the check.</param>
public sealed record CheckCatalogEntry(string CheckName, string DocsAnchor, string TypicalFix);

/// <summary>
/// The checks the crawler emits, with a docs anchor and a typical fix for each, so run summaries
/// can point from a finding to what to do about it.
/// </summary>
public static class CheckCatalog
{
    private static readonly Dictionary<string, CheckCatalogEntry> Entries = new[]
    {
        Entry("Broken Internal Link", "Update or remove links to missing pages, or redirect the old URL to a live page."),
        Entry("Canonical", "Point rel=canonical at the page's own preferred URL, with a non-empty absolute href."),
        Entry("CSS File Size", "Minify stylesheets, drop unused rules or split large files."),
        Entry("Duplicate Description", "Write a distinct meta description for each page."),
        Entry("Duplicate Path", "Redirect or canonicalize duplicate URLs to one preferred URL."),
        Entry("Duplicate Title", "Give each page a unique, descriptive <title>."),
        Entry("Fetch", "Make the page reachable: check DNS, TLS, firewall rules and server timeouts."),
        Entry("Heading H1", "Use exactly one non-empty <h1> that names the page's topic."),
        Entry("Heading Hierarchy", "Nest headings in order (h1, h2, h3) without skipping levels."),
        Entry("HTTP Status", "Serve live pages with 200; fix server errors or redirect removed pages."),
        Entry("Incoming Internal Links", "Link to the page with followed links from other pages of the site."),
        Entry("Low Word Count", "Add useful visible text that answers what the page is about."),
        Entry("Meta Description", "Add one meta description of 50–160 characters that summarizes the page."),
        Entry("Missing Alt Text", "Add descriptive alt text to content images; use alt=\"\" only for decoration."),
        Entry("NoIndex", "Remove noindex from pages meant to rank, or take them out of the sitemap."),
        Entry("Nofollow", "Remove rel=nofollow from internal links you want crawled."),
        Entry("Off-Domain Redirect", "Keep redirects on your own domain, or drop the URL from the sitemap."),
        Entry("Open Graph", "Add og:title, og:type, og:description, og:image and an og:url equal to the canonical."),
        Entry("Orphan Page", "Link to the page from at least one other page of the site."),
        Entry("Outgoing Internal Links", "Remove rel=nofollow from links to your own pages."),
        Entry("Redirect", "Link to the final URL directly and collapse redirect chains into one hop."),
        Entry("Sitemap", "List every indexable page in the sitemap and leave noindex URLs out."),
        Entry("Slow Server Response", "Cut server response time with caching, a CDN or faster backend work."),
        Entry("Structured Data", "Fix the JSON-LD: valid JSON, a schema.org @context, an @type and required properties."),
        Entry("Title", "Add a unique <title> of 10–60 characters."),
        Entry("Twitter Card", "Add twitter:card, twitter:title, twitter:description and twitter:image meta tags."),
    }.ToDictionary(e => e.CheckName, StringComparer.OrdinalIgnoreCase);

    /// <summary>Null for a check the catalog does not know.</summary>
    public static string? TypicalFixFor(string checkName) =>
        TryGet(checkName, out var entry) ? entry.TypicalFix : null;

    /// <summary>Looks a check up by name, ignoring case as the CLI's check filter does.</summary>
    public static bool TryGet(string checkName, [NotNullWhen(true)] out CheckCatalogEntry? entry)
    {
        ArgumentNullException.ThrowIfNull(checkName);
        return Entries.TryGetValue(checkName.Trim(), out entry);
    }

    /// <summary>
    /// Derives an anchor from any check name by keeping only lower-cased letters and digits, so
    /// "JSON-LD Count" gives "jsonldcount"; unknown checks still get a stable docs link.
    /// </summary>
    public static string DocsAnchorForCheck(string checkName)
    {
        ArgumentNullException.ThrowIfNull(checkName);
        return string.Concat(checkName.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant));
    }

    private static CheckCatalogEntry Entry(string checkName, string typicalFix) =>
        new(checkName, DocsAnchorForCheck(checkName), typicalFix);
}
