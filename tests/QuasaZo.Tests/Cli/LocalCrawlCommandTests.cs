/*
 * Runs the root command's local crawl of the test site's sitemap, which writes an HTML report and
 * a snapshot next to it. Because the snapshot is there, a second run into the same report path
 * prints a comparison with the first. Every test writes under a temp folder that Dispose deletes.
 * The other tests cover input the root command refuses: a loopback sitemap, --json with a local
 * crawl, and no arguments at all.
 */
using QuasaZo.Reporting;

namespace QuasaZo.Tests.Cli;

[Collection("TestSite")]
public sealed class LocalCrawlCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("qz-cli-crawl-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Crawl_writes_report_and_snapshot_and_compares_the_second_run()
    {
        // The out folder does not exist yet; the crawl still writes the report and snapshot there.
        var report = Path.Combine(_dir, "out", "report.html");

        var first = await CliRun.RunAsync(CliRun.NewHost(), "--sitemap", TestSiteFixture.SitemapUrl, "--output", report);

        // The test site has pages with error findings, so a pipeline step would fail.
        Assert.Equal(1, first.Exit);
        Assert.Contains("Crawl complete:", first.Out);
        // The sitemap's 127.0.0.1 page is refused by the address guard and reported as a Fetch error.
        Assert.Contains("Fetch", File.ReadAllText(report));
        Assert.True(File.Exists(SeoReportSnapshotBuilder.GetSnapshotPath(report)));
        Assert.DoesNotContain("vs previous", first.Out);

        var second = await CliRun.RunAsync(CliRun.NewHost(), "--sitemap", TestSiteFixture.SitemapUrl, "--output", report);

        Assert.Equal(1, second.Exit);
        Assert.Contains("vs previous (", second.Out);
        // The second crawl of the same site finds the same issues, so nothing is new or resolved.
        Assert.Contains("new 0, resolved 0", second.Out);
    }

    [Fact]
    public async Task Loopback_sitemap_is_refused_by_the_address_guard()
    {
        var report = Path.Combine(_dir, "loopback.html");

        var result = await CliRun.RunAsync(CliRun.NewHost(), "--sitemap", "http://127.0.0.1:9/sitemap.xml", "--output", report, "--quiet");

        Assert.Equal(1, result.Exit);
        Assert.Contains("Error: Blocked request to private address 127.0.0.1", result.Error);
        // The crawl fails before writing, so no report file is created.
        Assert.False(File.Exists(report));
    }

    [Theory]
    [InlineData(new[] { "--sitemap", TestSiteFixture.SitemapUrl, "--json" }, "--json is not supported with local --sitemap crawls")]
    [InlineData(new string[0], "Usage: quasazo --sitemap <url>")]
    public async Task Root_command_refuses_what_it_cannot_crawl(string[] args, string message)
    {
        var result = await CliRun.RunAsync(CliRun.NewHost(), args);

        Assert.Equal(1, result.Exit);
        Assert.Contains(message, result.Error);
    }
}
