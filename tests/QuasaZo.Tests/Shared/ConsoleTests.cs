using QuasaZo.Shared;

namespace QuasaZo.Tests.Shared;

public class ConsoleTests
{
    private static readonly DateTimeOffset Now = new(2024, 6, 1, 0, 0, 0, TimeSpan.Zero);

    private static CrawlJobSummaryDto Job(string site, CrawlJobStatus status, double daysAgo, int errors = 0) => new()
    {
        SiteKey = site,
        Status = status,
        StartedAt = Now.AddDays(-daysAgo),
        CompletedAt = status is CrawlJobStatus.Complete or CrawlJobStatus.Failed ? Now.AddDays(-daysAgo).AddHours(1) : null,
        ErrorCount = errors,
    };

    private static readonly List<CrawlJobSummaryDto> Jobs =
    [
        Job("a.test", CrawlJobStatus.Complete, 2),
        Job("A.test", CrawlJobStatus.Failed, 1),
        Job("b.test", CrawlJobStatus.Complete, 1, errors: 3),
        new() { Status = CrawlJobStatus.Complete, StartedAt = Now.AddDays(-30), Options = new() { SitemapUrl = "https://C.test/sitemap.xml" } },
    ];

    private static readonly List<JobSiteDirectoryItemDto> Directory =
        [new() { SiteKey = "c.test", JobCount = 1 }, new() { SiteKey = "b.test", JobCount = 1 }, new() { SiteKey = "a.test", JobCount = 2 }];

    [Fact]
    public void Overview_ranks_monitors_by_attention_and_recommends_the_most_urgent()
    {
        var overview = ProjectsOverviewBuilder.Build([], Directory, Jobs, hasPaidEntitlement: false, Now);

        Assert.Equal(new[] { "a.test", "b.test", "c.test" }, overview.Monitors.Select(m => m.SiteKey));
        Assert.Equal(
            new[] { AttentionReasons.Failed, AttentionReasons.HighFindings, AttentionReasons.Stale },
            overview.Monitors.Select(m => m.AttentionReason));
        Assert.Equal("3 errors", overview.Monitors[1].AttentionSummary);
        Assert.Equal((AttentionReasons.Failed, "a.test"), (overview.RecommendedAttention!.Reason, overview.RecommendedAttention.SiteKey));
    }

    [Fact]
    public void Paid_overview_rolls_projects_up_and_prefers_them_for_the_recommendation()
    {
        var project = new EnvironmentGroupDefinition
        {
            Name = "Shop",
            Members = [new() { SiteKey = "C.test", Label = "Staging", SortOrder = 1 }, new() { SiteKey = "b.test", Label = "Prod" }],
        };

        var overview = ProjectsOverviewBuilder.Build([project], Directory, Jobs, hasPaidEntitlement: true, Now);

        var rolled = Assert.Single(overview.Projects);
        Assert.Equal((AttentionReasons.HighFindings, "Prod"), (rolled.AttentionReason, rolled.WorstEnvironmentLabel));
        Assert.Equal("a.test", Assert.Single(overview.UnassignedMonitors).SiteKey);
        Assert.Equal(("Shop", "Prod: 3 errors"), (overview.RecommendedAttention!.Title, overview.RecommendedAttention.Detail));
    }

    [Fact]
    public void Attention_assessment_picks_the_most_urgent_reason_of_the_latest_runs()
    {
        static string Reason(params CrawlJobSummaryDto[] jobs) => ProjectsAttention.AssessSiteJobs(jobs, Now).Reason;
        var grade = (QuasaZoGradeLetter letter) => new QuasaZoGrade { Letter = letter };

        Assert.Equal(AttentionReasons.Stale, ProjectsAttention.AssessSiteJobs(null, Now).Reason);
        Assert.Equal(AttentionReasons.Ok, Reason(Job("s", CrawlJobStatus.Complete, 1)));

        var regressed = Job("s", CrawlJobStatus.Complete, 1, errors: 2);
        regressed.SiteGrade = grade(QuasaZoGradeLetter.F);
        regressed.RunDiff = new CrawlRunDiffDto { DeployGrade = grade(QuasaZoGradeLetter.D) };
        Assert.Equal(AttentionReasons.DeployRegression, Reason(regressed));
        regressed.RunDiff.DeployGrade = grade(QuasaZoGradeLetter.C);
        Assert.Equal(AttentionReasons.SiteGrade, Reason(regressed));

        // A queued run newer than a clean finished one is the latest job, and the site stays OK.
        var queued = new CrawlJobSummaryDto { SiteKey = "s", Status = CrawlJobStatus.Queued };
        var assessment = ProjectsAttention.AssessSiteJobs([Job("s", CrawlJobStatus.Complete, 1), queued], Now);
        Assert.Same(queued, assessment.Job);
        Assert.Equal(AttentionReasons.Ok, assessment.Reason);
        Assert.Equal(AttentionReasons.Rank(AttentionReasons.Ok), assessment.Rank);
    }

    [Fact]
    public void Attention_reasons_rank_failures_first_and_ok_last()
    {
        string[] ordered =
        [
            AttentionReasons.Failed, AttentionReasons.DeployRegression, AttentionReasons.SiteGrade,
            AttentionReasons.HighFindings, AttentionReasons.Stale, AttentionReasons.Ok,
        ];

        Assert.Equal(Enumerable.Range(0, 6), ordered.Select(AttentionReasons.Rank));
        Assert.Equal(4, AttentionReasons.Rank("something-new"));
        Assert.True(AttentionReasons.NeedsAttention("something-new"));
        Assert.False(AttentionReasons.NeedsAttention(AttentionReasons.Ok));
        Assert.Equal("Deploy regression", AttentionReasons.DisplayLabel(AttentionReasons.DeployRegression));
    }

    [Fact]
    public void Environment_compare_pairs_members_by_sort_order()
    {
        var group = new EnvironmentGroupDefinition
        {
            Members = [new() { SiteKey = "dev", SortOrder = 2 }, new() { SiteKey = "prod", SortOrder = 0 }, new() { SiteKey = "stage", SortOrder = 1 }],
        };

        Assert.Equal(("prod", "stage"), EnvironmentGroupCompareDefaults.ResolvePair(group, 0, 1));
        Assert.Equal(("dev", "prod"), EnvironmentGroupCompareDefaults.ResolvePair(group, 9, 9));
        Assert.Throws<InvalidOperationException>(() => EnvironmentGroupCompareDefaults.ResolvePair(new EnvironmentGroupDefinition(), 0, 1));
    }
}
