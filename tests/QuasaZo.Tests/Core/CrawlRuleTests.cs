/*
 * Exercises redirect handling, the private-address guard and sitemap parsing, using StubSite pages
 * held in memory and served through SiteCrawl.CreateClient. The redirect test crawls a sitemap and
 * looks up each result by path. The guard test compares a guarded client with an AllowAll one for
 * each address. The sitemap tests call SitemapParser directly and count the requests the stub
 * sees, with FlakyHandler placed in front of it to inject a 503.
 */
using QuasaZo.Crawling;

namespace QuasaZo.Tests.Core;

/// <summary>Redirects, the address guard and sitemaps, over pages served from memory.</summary>
public sealed class CrawlRuleTests
{
    private const string Site = "http://198.51.100.7";
    private const string Page = "<title>A page of the stub site</title>";

    [Fact]
    public async Task Redirects_are_followed_hop_by_hop_and_each_target_is_checked()
    {
        // Five sitemap entries: a two-hop chain, an off-domain target, a redirect to a private
        // address, a page that redirects to itself, and an HTTP-to-HTTPS move.
        var site = new StubSite()
            .Sitemap(Site + "/sitemap.xml", Site + "/chain", Site + "/off", Site + "/private", Site + "/loop", Site + "/up")
            .Redirect(Site + "/chain", "/chain2").Redirect(Site + "/chain2", Site + "/final", 302).Add(Site + "/final", Page)
            .Redirect(Site + "/off", "http://203.0.113.9/").Add("http://203.0.113.9/", Page)
            .Redirect(Site + "/private", "http://10.1.2.3/admin", 302)
            .Redirect(Site + "/loop", "/loop", 302)
            .Redirect(Site + "/up", "https://198.51.100.7/up").Add("https://198.51.100.7/up", Page);

        var (results, _) = await SiteCrawl.RunAsync(Site + "/sitemap.xml", site);
        var byPath = results.ToDictionary(r => r.Url.AbsolutePath);

        var chain = byPath["/chain"].Findings[0];
        // The finding's detail lists every hop joined by arrows, starting with the requested URL.
        Assert.Equal(("Redirect", "Page redirects through a chain of 2 hops", $"{Site}/chain -> {Site}/chain2 -> {Site}/final"),
            (chain.CheckName, chain.Message, chain.Detail));
        Assert.Contains("Info Off-Domain Redirect: Page redirects to a different domain: http://203.0.113.9/", byPath["/off"].Describe());
        // Only the redirect finding is reported; the off-domain target gets no page findings here.
        Assert.Single(byPath["/off"].Findings);
        // The guarded redirect yields status 0 and a single Fetch finding naming the address, and
        // the stub never receives the request, so the guard refuses before anything is sent.
        Assert.Equal((0, "Fetch"), (byPath["/private"].StatusCode, byPath["/private"].Findings.Single().CheckName));
        Assert.Contains("10.1.2.3", byPath["/private"].Findings.Single().Message);
        Assert.DoesNotContain(site.Requests, u => u.Contains("10.1.2.3"));
        // A page that redirects to itself yields exactly one error, naming the last status code.
        Assert.Equal("Error Redirect: Redirect could not be followed to a page (HTTP 302)", Assert.Single(byPath["/loop"].Describe()));
        Assert.Contains("Info Redirect: Page redirects from HTTP to HTTPS", byPath["/up"].Describe());
        // The final page of an on-site redirect is audited under the requested URL.
        Assert.Contains(byPath["/up"].Findings, f => f.CheckName == "Meta Description");
    }

    [Theory]
    [InlineData("http://localhost/", true)]
    [InlineData("http://10.0.0.1/", true)]
    [InlineData("http://172.16.0.1/", true)]
    [InlineData("http://192.168.1.1/", true)]
    [InlineData("http://169.254.169.254/", true)]
    [InlineData("http://[::ffff:127.0.0.1]/", true)]
    [InlineData("http://[fd00::1]/", true)]
    [InlineData("http://[fe80::1]/", true)]
    [InlineData("http://198.51.100.2/", false)]
    public async Task BlockPrivate_refuses_loopback_private_link_local_and_unique_local_addresses(string url, bool blocked)
    {
        using var guarded = SiteCrawl.CreateClient(new StubSite().Add(url, Page));
        using var open = SiteCrawl.CreateClient(new StubSite().Add(url, Page), UrlGuardMode.AllowAll);

        // Blocked addresses throw HttpRequestException on the guarded client, while the AllowAll
        // client fetches every one of them.
        if (blocked)
            await Assert.ThrowsAsync<HttpRequestException>(() => guarded.GetAsync(url));
        else
            (await guarded.GetAsync(url)).EnsureSuccessStatusCode();
        (await open.GetAsync(url)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Sitemap_index_is_read_through_each_nested_sitemap_once()
    {
        // The index lists a.xml twice and also itself; the parser reads index.xml, a.xml and b.xml
        // once each, hence three requests.
        const string index = "<sitemapindex xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">"
            + "<sitemap><loc>http://198.51.100.7/a.xml</loc></sitemap><sitemap><loc>http://198.51.100.7/index.xml</loc></sitemap>"
            + "<sitemap><loc>http://198.51.100.7/b.xml</loc></sitemap><sitemap><loc>http://198.51.100.7/a.xml</loc></sitemap></sitemapindex>";
        var site = new StubSite()
            .Add(Site + "/index.xml", index, "application/xml")
            .Sitemap(Site + "/a.xml", Site + "/1", "mailto:someone@example.test", Site + "/2")
            .Sitemap(Site + "/b.xml", Site + "/3");
        using var client = SiteCrawl.CreateClient(site);

        var urls = await new SitemapParser(client, 0, 5).ParseAsync(new Uri(Site + "/index.xml"), CancellationToken.None);

        // The mailto entry in a.xml is dropped, so only the three http URLs remain, in the order
        // listed.
        Assert.Equal([Site + "/1", Site + "/2", Site + "/3"], urls.Select(u => u.AbsoluteUri));
        Assert.Equal(3, site.Requests.Count);
    }

    [Fact]
    public async Task Sitemap_retries_a_transient_status_and_throws_on_a_page_that_is_no_sitemap()
    {
        var calls = 0;
        var site = new StubSite().Add(Site + "/page", Page).Sitemap(Site + "/ok.xml", Site + "/1");
        // The condition holds only on the first call, so only the first request gets a 503.
        var flaky = new FlakyHandler(site, () => ++calls == 1);
        using var client = SiteCrawl.CreateClient(flaky);
        var parser = new SitemapParser(client, 1, 5);

        Assert.Single(await parser.ParseAsync(new Uri(Site + "/ok.xml"), CancellationToken.None));
        // With this parser the 503 is retried once, so the sitemap is fetched twice in all.
        Assert.Equal(2, calls);
        // A page with a title element and no sitemap root is refused with
        // InvalidOperationException.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => parser.ParseAsync(new Uri(Site + "/page"), CancellationToken.None));
        Assert.Contains("is not a sitemap", error.Message);
    }

    /// <summary>Answers 503 while <c>fail</c> says so, then hands on to the inner handler.</summary>
    private sealed class FlakyHandler(HttpMessageHandler inner, Func<bool> fail) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            fail()
                ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable))
                : base.SendAsync(request, cancellationToken);
    }
}
