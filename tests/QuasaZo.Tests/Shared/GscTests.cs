/*
 * Checks the search-traffic attribution helpers against small hand-built data sets whose expected
 * numbers can be traced by hand. Deploy windows around a deploy time feed query highlights and
 * path transfers, and canonical changes from a crawl pair old paths with new ones. Movers() builds
 * one traffic-mover response from page rows and crawl-diff evidence. Both the mover test and the
 * narrator test start from that response, and the narrator adds sitewide daily totals and a
 * question id. A theory covers the split of queries into brand and non-brand.
 */
using QuasaZo.Shared;
using static QuasaZo.Shared.DeployWindowAttributionBuilder;
using PageRow = QuasaZo.Shared.GscTrafficMoverBuilder.PageMetricRow;

namespace QuasaZo.Tests.Shared;

public class GscTests
{
    /// <summary>
    /// Every date in these tests falls in March 2024, so each row or window bound reads as a day
    /// number.
    /// </summary>
    private static DateOnly March(int day) => new(2024, 3, day);

    [Fact]
    public void Deploy_window_highlights_query_movers_with_brand_clusters()
    {
        // A deploy at noon on March 10 gives a seven-day pre window of March 3–9 and a seven-day
        // post window of March 13–19, so March 10, 11 and 12 fall in neither window.
        var window = ResolveDeployWindow(new DateTimeOffset(2024, 3, 10, 12, 0, 0, TimeSpan.Zero));
        Assert.Equal((March(3), March(9), March(13), March(19)), (window.PreStart, window.PreEnd, window.PostStart, window.PostEnd));

        // Both casings of the brand query are expected to merge into one row: 20 clicks before and
        // 5 after, a delta of -15. Running shoes goes from 0 to 10 clicks. The rare query, with 1
        // click, is expected to be dropped, which leaves two highlights.
        var highlights = BuildQueryHighlights(
        [
            new QueryMetricRow("Acme Shoes", March(5), 20, 100, 0.2, 2),
            new QueryMetricRow("acme shoes", March(14), 5, 100, 0.05, 4),
            new QueryMetricRow("running shoes", March(15), 10, 50, 0.2, 5),
            new QueryMetricRow("rare query", March(15), 1, 5, 0.2, 9),
        ], window, "https://www.acme.test/");

        Assert.Equal(2, highlights.Count);
        // The larger move is expected first, and the site URL passed above is the brand hint that
        // puts the shoe query in the Brand cluster.
        Assert.Equal((-15d, GscQueryClusterHelper.Brand), (highlights[0].DeltaClicks, highlights[0].Cluster));
        Assert.Equal((10d, GscQueryClusterHelper.NonBrand), (highlights[1].DeltaClicks, highlights[1].Cluster));
    }

    [Fact]
    public void Deploy_window_detects_clicks_moving_to_a_new_canonical_path()
    {
        var window = ResolveDeployWindow(new DateTimeOffset(2024, 3, 10, 0, 0, 0, TimeSpan.Zero));
        // Only the canonical change is expected to yield a pair. Its absolute before URL with a
        // trailing slash and its relative after path must reduce to /old and /new, or the pair
        // would not line up with the page rows.
        var pairs = ExtractCanonicalPathPairs(
        [
            new MatchedCrawlChangeDto { CheckName = "canonical", BeforeSnippet = "https://acme.test/old/", AfterSnippet = "/new" },
            new MatchedCrawlChangeDto { CheckName = "Title", BeforeSnippet = "/x", AfterSnippet = "/y" },
        ]);

        var transfer = Assert.Single(DetectPathTransfers(
        [
            new PageRow("https://acme.test/old", "/old", March(5), 20, 200, 0.1, 3),
            new PageRow("https://acme.test/old", "/old", March(14), 2, 50, 0.04, 8),
            new PageRow("https://acme.test/new", "/new", March(14), 15, 150, 0.1, 3),
        ], pairs, window));

        Assert.Equal(("https://acme.test/old", "https://acme.test/new"), (transfer.FromPageUrl, transfer.ToPageUrl));
        // /old falls from 20 to 2 clicks (-18), while /new has no pre-deploy row and rises from 0
        // to 15.
        Assert.Equal((-18d, 15d), (transfer.FromDeltaClicks, transfer.ToDeltaClicks));
    }

    /// <summary>
    /// With 7-day periods ending March 28, the March 22 row lands in the current period and the
    /// March 15 row in the prior one. The crawl diff is keyed by a full URL with a trailing slash,
    /// yet it is expected to match the /pricing row.
    /// </summary>
    private static GscTrafficMoversResponseDto Movers() => GscTrafficMoverBuilder.Build(
        [
            new PageRow("https://acme.test/pricing", "/pricing", March(15), 100, 1000, 0.1, 3),
            new PageRow("https://acme.test/pricing", "/pricing", March(22), 40, 900, 0.044, 4),
            new PageRow("https://acme.test/tiny", "/tiny", March(22), 1, 10, 0.1, 9),
        ],
        [
            new GscTrafficMoverBuilder.CrawlDiffEvidence("j1", "j2", null,
            [
                new CrawlRunPageDiffDto
                {
                    Path = "https://acme.test/pricing/",
                    Kind = CrawlRunPageDiffKind.Changed,
                    NewFindings = [new() { CheckName = "NoIndex", Severity = FindingSeverity.Error, Message = "noindex" }],
                },
            ]),
        ],
        periodDays: 7,
        referenceEndDate: March(28));

    [Fact]
    public void Traffic_movers_match_crawl_changes_by_path_and_score_confidence()
    {
        var movers = Movers();

        Assert.Equal((March(22), March(15)), (movers.CurrentPeriodStart, movers.PriorPeriodStart));
        var insight = Assert.Single(movers.Insights);
        // Clicks go from 100 to 40 and impressions from 1000 to 900. /tiny, with a single click,
        // is expected to produce no insight.
        Assert.Equal((-60d, -100d), (insight.DeltaClicks, insight.DeltaImpressions));
        Assert.Equal("NoIndex", Assert.Single(insight.MatchedCrawlChanges).CheckName);
        Assert.Equal(("j1", "j2"), (insight.BaselineJobId, insight.CurrentJobId));
        // An error-level NoIndex finding on a page that lost clicks is the case this test expects
        // to score High.
        Assert.Equal(GscInsightConfidence.High, insight.Confidence);
        Assert.StartsWith("Strong overlap: NoIndex changed while the page lost clicks", insight.Narrative);
    }

    [Fact]
    public void Insight_narrator_answers_clicks_drop_with_claims_and_evidence()
    {
        List<GscDailySiteMetricsDto> site =
        [
            new() { Date = March(15), Clicks = 500, Impressions = 5000 },
            new() { Date = March(22), Clicks = 300, Impressions = 4000 },
        ];

        // The question id is given in mixed case here and in lower case further down, and both are
        // expected to resolve to the clicks-drop question.
        var summary = GscTrafficInsightNarrator.Build(site, Movers(), "Clicks-Drop");

        // Site clicks go from 500 on March 15 (prior period) to 300 on March 22 (current period).
        Assert.Equal(-200, summary.SiteDeltaClicks);
        var answer = summary.Answer!;
        Assert.Equal(GscTrafficInsightNarrator.QuestionClicksDrop, answer.QuestionId);
        Assert.StartsWith("Sitewide clicks declined by 200", answer.Claims[0].Text);
        Assert.Contains("NoIndex changed", answer.Claims[1].Text);
        // The second claim cites the first mover insight and the diff of current job j2 by key,
        // and the evidence list must hold an entry for that same diff key.
        Assert.Equal(new[] { "mover-0", "diff-j2" }, answer.Claims[1].EvidenceKeys);
        Assert.Contains(answer.Evidence, e => e.Key == "diff-j2" && e.JobId == "j2");
        Assert.Null(GscTrafficInsightNarrator.Build(site, Movers(), "unknown").Answer);

        var gainer = new GscTrafficMoversResponseDto
        {
            PeriodDays = 7,
            CurrentPeriodEnd = March(28),
            Insights = [new() { PageUrl = "https://acme.test/faq", DeltaClicks = 10, DeltaImpressions = -50 }],
        };
        // Moving the end date to March 21 makes March 15–21 the current period. The 500-click day
        // then counts as current with no earlier data, so the delta is +500 instead of -200.
        var overridden = GscTrafficInsightNarrator.Build(site, gainer, "clicks-drop", referenceEndDate: March(21));
        Assert.Equal((March(15), March(21), 500d), (overridden.CurrentPeriodStart, overridden.CurrentPeriodEnd, overridden.SiteDeltaClicks));
        // The page URL is shown as its path, and a mover that gained clicks gets a claim worded as
        // a gain.
        Assert.StartsWith("/faq gained 10 clicks and lost 50 impressions", Assert.Single(overridden.Answer!.Claims).Text);
    }

    /// <summary>
    /// The hint may be a bare name or a site URL, and a hyphen inside the query still matches the
    /// brand. With no hint, even the bare brand word is non-brand.
    /// </summary>
    [Theory]
    [InlineData("acme login", "Acme", "brand")]
    [InlineData("ac-me pricing", "https://www.acme.test", "brand")]
    [InlineData("running shoes", "acme.test", "non-brand")]
    [InlineData("acme", null, "non-brand")]
    public void Query_clusters_split_brand_from_non_brand(string query, string? hint, string expected) =>
        Assert.Equal(expected, GscQueryClusterHelper.Classify(query, hint));
}
