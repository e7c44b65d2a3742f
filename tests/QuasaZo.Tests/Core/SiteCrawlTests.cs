using QuasaZo.Shared;

namespace QuasaZo.Tests.Core;

[Collection("TestSite")]
public sealed class SiteCrawlTests
{
    private const string Thin = "Warning Low Word Count";

    /// <summary>
    /// Every page of tests/site with the distinct findings it must carry, no more: the clean pages
    /// none, each fault page its own fault (plus Low Word Count, as fault pages carry no body
    /// text).
    /// </summary>
    private static readonly Dictionary<string, string[]> Expected = new()
    {
        ["/"] = [],
        ["/clean.html"] = [],
        ["/no-title.html"] = ["Error Title", Thin],
        ["/no-description.html"] = ["Error Meta Description", Thin],
        ["/headings.html"] = ["Error Heading H1", "Warning Heading Hierarchy", Thin],
        ["/no-alt.html"] = ["Warning Missing Alt Text", Thin],
        ["/no-canonical.html"] = ["Warning Canonical", Thin],
        ["/no-social.html"] = ["Warning Open Graph", "Warning Twitter Card", Thin],
        ["/bad-jsonld.html"] = ["Error Structured Data", Thin],
        ["/noindex.html"] = ["Warning NoIndex", "Error Nofollow", "Error Sitemap", "Info Outgoing Internal Links", Thin],
        ["/broken-link.html"] = ["Error Broken Internal Link", Thin],
        ["/dup/"] = ["Warning Duplicate Title", "Warning Duplicate Description", Thin],
        ["/dup/index.html"] = ["Warning Duplicate Title", "Warning Duplicate Description", Thin],
        ["/dup"] = ["Info Duplicate Path", "Info Redirect", "Warning Duplicate Title", "Warning Duplicate Description"],
        ["/orphan.html"] = ["Warning Orphan Page", Thin],
        ["/unlisted.html"] = ["Warning Incoming Internal Links", "Info Sitemap", Thin],
        ["/gone.html"] = ["Error HTTP Status"],
        ["http://127.0.0.1:9/private.html"] = ["Error Fetch"],
    };

    [Fact]
    public async Task Crawl_of_the_test_site_reports_each_fault_on_its_page_and_none_on_clean_pages()
    {
        var (results, summary) = await SiteCrawl.RunAsync(TestSiteFixture.SitemapUrl);

        var actual = results.ToDictionary(
            r => r.Url.AbsoluteUri.Replace(TestSiteFixture.Origin, string.Empty),
            r => r.Findings.Select(f => $"{f.Severity} {f.CheckName}").Distinct().Order().ToArray());
        Assert.Equal(Expected.ToDictionary(e => e.Key, e => e.Value.Order().ToArray()), actual);

        var findings = results.SelectMany(r => r.Findings).ToList();
        Assert.Equal(
            (Expected.Count, findings.Count(f => f.Severity == FindingSeverity.Error), findings.Count(f => f.Severity == FindingSeverity.Warning), findings.Count(f => f.Severity == FindingSeverity.Info)),
            (summary.TotalPages, summary.ErrorCount, summary.WarningCount, summary.InfoCount));
        Assert.Equal(TestSiteFixture.SitemapUrl, summary.SitemapUrl);

        var blocked = Assert.Single(results, r => r.StatusCode == 0).Findings.Single();
        Assert.Contains("Blocked request to private address 127.0.0.1", blocked.Message);
        Assert.Equal("http://198.51.100.2:8080/dup -> http://198.51.100.2:8080/dup/",
            results.Single(r => r.Url.AbsolutePath == "/dup").Findings.Single(f => f.CheckName == "Redirect").Detail);
    }
}
