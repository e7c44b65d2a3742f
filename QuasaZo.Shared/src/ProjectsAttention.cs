namespace QuasaZo.Shared;

/// <summary>
/// Decides why a site needs attention on the console from its run history, checking the reasons
/// in <see cref="AttentionReasons"/> rank order so the most urgent one wins.
/// </summary>
public static class ProjectsAttention
{
    /// <summary>A site whose last finished run is older than this is stale.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(7);

    /// <summary>
    /// The site's state: <see cref="Job"/> is its latest run (null when it has none), the reason
    /// is an <see cref="AttentionReasons"/> value and the rank is that reason's rank.
    /// </summary>
    public sealed record Assessment(CrawlJobSummaryDto? Job, string Reason, string Summary)
    {
        public int Rank => AttentionReasons.Rank(Reason);
    }

    /// <summary>
    /// A latest run that failed wins. Otherwise the newest complete run is judged: a deploy grade
    /// of D or F, then a site grade of D or F, then any errors, then its age against
    /// <see cref="StaleAfter"/>. A site with no runs is stale; one whose only runs are still
    /// queued, running or cancelled is OK.
    /// </summary>
    public static Assessment AssessSiteJobs(IReadOnlyList<CrawlJobSummaryDto>? siteJobs, DateTimeOffset now)
    {
        if (siteJobs is null || siteJobs.Count == 0)
            return new Assessment(null, AttentionReasons.Stale, "No runs yet");

        // Input order is not trusted: the newest run by start time is the latest, and a run not
        // started yet (queued) counts as newer than any started one.
        var ordered = siteJobs
            .OrderByDescending(j => j.StartedAt ?? j.CompletedAt ?? DateTimeOffset.MaxValue)
            .ToList();
        var latest = ordered[0];
        if (latest.Status == CrawlJobStatus.Failed)
            return new Assessment(latest, AttentionReasons.Failed, "Last run failed");

        var finished = ordered.FirstOrDefault(j => j.Status == CrawlJobStatus.Complete);
        if (finished is null)
            return new Assessment(latest, AttentionReasons.Ok, latest.Status.ToString());

        if (finished.RunDiff?.DeployGrade is { Letter: >= QuasaZoGradeLetter.D } deploy)
            return new Assessment(latest, AttentionReasons.DeployRegression,
                $"Deploy grade {deploy.Letter}: {Count(finished.RunDiff.NewFindingCount, "new finding")}");

        if (finished.SiteGrade is { Letter: >= QuasaZoGradeLetter.D } site)
            return new Assessment(latest, AttentionReasons.SiteGrade, $"Site grade {site.Letter}");

        if (finished.ErrorCount > 0)
            return new Assessment(latest, AttentionReasons.HighFindings, Count(finished.ErrorCount, "error"));

        if ((finished.CompletedAt ?? finished.StartedAt) is { } finishedAt && now - finishedAt > StaleAfter)
            return new Assessment(latest, AttentionReasons.Stale, $"Last run {(int)(now - finishedAt).TotalDays} days ago");

        return new Assessment(latest, AttentionReasons.Ok, "OK");
    }

    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}
