/*
 * Builds a page from an HTML fragment, the response headers and a timing value, then runs every
 * check of CrawlCheckSet.CreateDefault on it in turn, as the crawler does. Findings are flattened
 * to text such as "Severity CheckName: Message" and matched against expected lines. An optional
 * StubSite serves linked resources, such as a stylesheet, through the client that is built from
 * it. The tests cover single checks, JSON-LD validation against schema.org, and findings driven by
 * headers, timing and resource size.
 */
using AngleSharp.Html.Parser;
using QuasaZo.Checking;
using QuasaZo.Crawling;
using QuasaZo.Models;

namespace QuasaZo.Tests.Core;

/// <summary>
/// The branches of the 13 checks of CrawlCheckSet that the test site does not show, each run
/// through the whole default set as the crawler runs it.
/// </summary>
public sealed class CheckTests
{
    /// <summary>
    /// The page's own URL; a canonical or og:url pointing elsewhere is compared against it.
    /// </summary>
    private const string PageUrl = "http://198.51.100.7/p";
    /// <summary>
    /// Longer than the 50-character minimum, so in the duplicate case only the count of description
    /// tags is reported.
    /// </summary>
    private const string Long = "A description long enough for the check, well over fifty characters.";

    /// <summary>
    /// When expected is null, absentCheck names a check that must not report anything; an image
    /// with role=presentation is not flagged for alt text.
    /// </summary>
    [Theory]
    [InlineData("<title>Short</title>", "Warning Title: Title is too short (5 chars; minimum 10)")]
    [InlineData("<meta name=description content='Too short.'>", "Warning Meta Description: Meta description is too short (10 chars; minimum 50)")]
    [InlineData("<meta name=description content='" + Long + "'><meta name=description content=x>", "Error Meta Description: Page has 2 <meta name=\"description\"> tags; only one is expected")]
    [InlineData("<h1>One</h1><h1>Two</h1>", "Warning Heading H1: Page has 2 <h1> tags; only one is expected")]
    [InlineData("<img src=a.png alt=' '>", "Warning Missing Alt Text: Image has empty alt text")]
    [InlineData("<img src=a.png role=presentation>", null, "Missing Alt Text")]
    [InlineData("<link rel=canonical href=http://198.51.100.7/other>", "Info Canonical: Canonical tag points to a different URL")]
    [InlineData("<link rel=canonical href=/p><meta property=og:url content=/other>", "Warning Open Graph: Open Graph URL does not match canonical")]
    [InlineData("<meta name=twitter:card content=summary>", "Warning Twitter Card: Missing Twitter Card tags: twitter:title, twitter:description, twitter:image")]
    [InlineData("<meta name=robots content=nofollow>", "Warning Nofollow: Page has nofollow (meta robots or X-Robots-Tag)")]
    public async Task Check_reports_its_finding(string html, string? expected, string? absentCheck = null)
    {
        var findings = (await RunChecksAsync(html)).Select(f => $"{f.Severity} {f.CheckName}: {f.Message}").ToList();

        if (expected is not null)
            Assert.Contains(expected, findings);
        else
            Assert.DoesNotContain(findings, f => f.Contains(absentCheck!));
    }

    /// <summary>Validated against the embedded schema.org vocabulary, its ranges and its class tree.</summary>
    [Theory]
    [InlineData("{\"@context\":\"https://schema.org\",\"@type\":\"Recipie\"}", "Error: JSON-LD block #1 @type \"Recipie\" is not a recognised schema.org type (schema.org validation)")]
    [InlineData("{\"@type\":\"CreativeWork\"}", "Warning: JSON-LD block #1 is missing @context")]
    [InlineData("{\"@context\":\"https://schema.org\",\"@type\":\"Product\",\"offers\":{\"@type\":\"Offer\"}}", "Error: JSON-LD block #1 (Product) is missing required property \"name\" (Google rich results validation)")]
    [InlineData("{\"@context\":\"https://schema.org\",\"@type\":\"CreativeWork\",\"colour\":\"red\"}", "Warning: JSON-LD block #1 uses unrecognised schema.org property \"colour\" (schema.org validation)")]
    [InlineData("{\"@context\":\"https://schema.org\",\"@type\":\"CreativeWork\",\"author\":{\"@type\":\"Product\"}}", "Error: Unexpected type for author. Expected types: Organization, Person.")]
    [InlineData("{\"@context\":\"https://schema.org\",\"@type\":\"CreativeWork\",\"author\":{\"@type\":\"Restaurant\",\"name\":\"A\"}}", null)]
    public async Task Structured_data_is_checked_against_the_schema_org_vocabulary(string json, string? expected)
    {
        // Only the Structured Data check's findings are kept, so other checks reacting to the bare
        // page do not interfere.
        var findings = (await RunChecksAsync($"<script type=application/ld+json>{json}</script>"))
            .Where(f => f.CheckName == "Structured Data")
            .Select(f => $"{f.Severity}: {f.Message}");

        if (expected is null)
            Assert.Empty(findings);
        else
            Assert.Contains(expected, findings);
    }

    [Fact]
    public async Task Header_noindex_slow_response_and_large_stylesheet_are_reported()
    {
        // 102,400 ASCII characters are 100 × 1024 bytes, shown as 100 KB in the message.
        var site = new StubSite().Add("http://198.51.100.7/big.css", new string('a', 102_400), "text/css");

        // A 2000 ms response, a noindex header and ListedInSitemap set in RunChecksAsync give the
        // slow-response, noindex and sitemap findings.
        var findings = (await RunChecksAsync("<link rel=stylesheet href=/big.css>", site, elapsedMs: 2000, robotsHeader: "noindex"))
            .Select(f => $"{f.Severity} {f.CheckName}: {f.Message}").ToList();

        Assert.Contains("Warning NoIndex: Page has X-Robots-Tag: noindex response header", findings);
        Assert.Contains("Error Sitemap: URL is listed in the sitemap but marked noindex", findings);
        Assert.Contains(findings, f => f.StartsWith("Warning Slow Server Response: Slow server response for crawlers (2000 ms"));
        Assert.Contains("Warning CSS File Size: Stylesheet is too large (100 KB; maximum 100 KB)", findings);
    }

    private static async Task<List<Finding>> RunChecksAsync(string html, StubSite? site = null, int elapsedMs = 0, string? robotsHeader = null)
    {
        // Without a site, the client serves from an empty StubSite.
        using var client = SiteCrawl.CreateClient(site ?? new StubSite());
        using var response = new HttpResponseMessage();
        if (robotsHeader is not null)
            response.Headers.Add("X-Robots-Tag", robotsHeader);
        var document = await new HtmlParser().ParseDocumentAsync(html);
        // The context is built directly, so no request is made for the page itself; the checks
        // read its headers, parsed document, sitemap flag and elapsed time.
        var context = new PageContext(new Uri(PageUrl), response.Headers, document, ListedInSitemap: true, elapsedMs);

        var findings = new List<Finding>();
        foreach (var check in CrawlCheckSet.CreateDefault(new PageFetcher(client, 0, 5), 8))
            findings.AddRange(await check.CheckAsync(context));
        return findings;
    }
}
